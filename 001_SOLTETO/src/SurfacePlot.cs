/*
 * Builds a closed unit-sphere mesh at start and attaches it to this object with a Standard-shader
 * material. Vertices are laid out as width rings of height points each. Neighbouring rings are
 * then stitched together with two triangles per quad.
 */
using UnityEngine;

public class SurfacePlot : MonoBehaviour
{
    public int width = 100;
    public int height = 100;
    public float scale = 20f;

    private float x0 = 1, y0 = 2, z0 = 3;
    
    public float[,] Z;
    void Start()
    {
        Z = new float[width, height];
        
        for (int i = 0; i < width; i++)
        {
            for (int k = 0; k < height; k++)
            {
                Z[i, k] = Mathf.Sin(i * 0.1f) * Mathf.Sin(k * 0.1f) * scale;
            }
        }

        Mesh mesh = new Mesh();
        Vector3[] vertices = new Vector3[width * height];
        Vector2[] uv = new Vector2[vertices.Length];
        // Sized for width-1 bands of height quads each, matching the loop below.
        int[] triangles = new int[(width - 1) * (height) * 6];

        int vertIndex = 0;
        for (int i = 0; i < width; i++)
        {
            // theta runs from 0 to π across i, so each ring is placed once from pole to pole.
            float theta = (Mathf.PI * i) / (width - 1);
            for (int k = 0; k < height; k++)
            {
                // With height 100, k=25 gives phi=π/2, a quarter turn around the ring.
                float phi = (2 * Mathf.PI * k) / height;
                    
                float xVal = Mathf.Sin(theta) * Mathf.Cos(phi) + x0;
                float yVal = Mathf.Sin(theta) * Mathf.Sin(phi) + y0;
                float zVal = Mathf.Cos(theta) + z0;
                
                // y and z are swapped so the sphere's pole axis is Unity's vertical. With x0, y0,
                // z0 = 1, 2, 3, the center lands at (1,3,2) with radius 1.
                vertices[vertIndex] = new Vector3(xVal, zVal, yVal);
                uv[vertIndex] = new Vector2((float)i / width, (float)k / height);
                vertIndex++;
            }
        }

        int triIndex = 0;
        // At i=0 and i=width-1, sin(theta) is 0, so every vertex of those rings coincides at a
        // pole. In the bands touching a pole, one of the two triangles per quad has zero area.
        for (int i = 0; i < width - 1; i++)
        {
            for (int k = 0; k < height; k++)
            {
                // Vertex (i,k) sits at i*height+k. The modulo wraps the last column back to k=0,
                // so with height 100, k=99 joins k=0 and the ring closes.
                int v0 = i * height + k;
                int v1 = (i + 1) * height + k;
                int v2 = i * height + (k + 1) % height;
                int v3 = (i + 1) * height + (k + 1) % height;

                triangles[triIndex++] = v0;
                triangles[triIndex++] = v2;
                triangles[triIndex++] = v1;

                triangles[triIndex++] = v1;
                triangles[triIndex++] = v2;
                triangles[triIndex++] = v3;
            }
        }

        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.uv = uv;

        MeshFilter meshFilterObj = gameObject.AddComponent<MeshFilter>();
        meshFilterObj.mesh = mesh;

        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.material = new Material(Shader.Find("Standard"));
    }
}
