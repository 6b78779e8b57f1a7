/*
 * Builds a double-sided quad from four points on each call, replacing the previous geometry of the
 * mesh created in Awake.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class PlaneTriangleRenderer : MonoBehaviour
{
    private Mesh _mesh;

    void Awake()
    {
        _mesh = new Mesh();
        _mesh.name = "DihedralPlaneMesh";
        GetComponent<MeshFilter>().sharedMesh = _mesh;
    }

    // 命令 Mesh 去清除所有舊資料
    public void Clear()
    {
        if (_mesh != null)
        {
            _mesh.Clear();
        }
    }

    // 傳入四個點的座標，用8個頂點（雙面支援）把四邊形填滿
    public void SetQuad(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
    {
        _mesh.Clear();
        
        // Vertices are duplicated so back faces get their own normals; shared vertices would
        // average front and back normals to zero.
        _mesh.vertices = new Vector3[] { p1, p2, p3, p4, p1, p2, p3, p4 };
        
        // 加入反面的三角形 (6,5,4 與 7,6,4)，確保在 VR/PC 任何角度都明顯可見
        _mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3, 6, 5, 4, 7, 6, 4 };
        
        _mesh.RecalculateNormals();
        _mesh.RecalculateBounds(); // 確保 Unity 會正確畫出來
    }
}
