/*
 * Samples a wavefunction, built as a radial factor times an angular factor for the chosen n, l and
 * m, on a uniform 3D grid, and turns it into a mesh with marching cubes. Start runs IsoSurface
 * twice on the same grid: once for the surface at +isoValue and once at −isoValue, so the positive
 * and negative lobes come out separately. Each pass goes GridValue, then MarchCubes, then SetMesh,
 * and all three share the listX/Y/Z, value, vertices and triangles fields. Those steps must run in
 * that order, and each pass overwrites what the last one left. Finally, CombineTwoMeshes merges
 * both lobes into one mesh with one submesh and one material per lobe.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// 一個用於 3D 等值面 的一個簡單實現.
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class MarchingCube : MonoBehaviour
{

    /// <summary>
    /// SetMesh reads this field, not the normalDirection argument given to IsoSurface. Increasing
    /// keeps the table's winding, Decreasing reverses it, and DoubleSided builds both windings.
    /// </summary>
    [SerializeField] MeshNormalDirection normalDirection = MeshNormalDirection.DoubleSided;
    public enum MeshNormalDirection { Increasing, Decreasing, DoubleSided }

    /// <summary>
    /// A grid corner counts as above the surface only when its sample is strictly greater than this
    /// value; Start uses the negated value for the second lobe.
    /// </summary>
    [SerializeField] float isoValue = 0.05f;  // 等值面的值
    // 表輪廓面的 Mesh 頂點與三角形
    List<Vector3> vertices = new();
    /// <summary>
    /// MarchCubes appends a fresh vertex for every triangle corner, so triangles[i] always equals i
    /// and no vertex is shared.
    /// </summary>
    List<int> triangles = new();

    [Header("Orbital Settings")] // ⚠ 請不要在更改任何值了！！！！
    [SerializeField, Range(1, 3)] int n = 2;
    [SerializeField, Range(0, 2)] int l = 1;
    [SerializeField, Range(-2, 2)] int m;

    [Header("XYZ 範圍")]
    [SerializeField] float min_x = -15f;
    [SerializeField] float max_x = 15f;
    /// <summary>
    /// Sample count per axis, including both ends: 75 samples over [-15, 15] are 30/74 ≈ 0.405
    /// apart. Fewer than 2 on any axis leaves no cells and an empty mesh.
    /// </summary>
    [SerializeField] int num_x = 75;
    [SerializeField] float min_y = -15f;
    [SerializeField] float max_y = 15f;
    [SerializeField] int num_y = 75;
    [SerializeField] float min_z = -15f;
    [SerializeField] float max_z = 15f;
    [SerializeField] int num_z = 75;

    /// <summary>
    /// Sample coordinates from GridList. Their counts bound the cell loops and InBounds, and they
    /// map grid indices back to positions during interpolation.
    /// </summary>
    private List<float> listX = new();
    private List<float> listY = new();
    private List<float> listZ = new();

    // 存放 SDF 的 xyz 座標 與 所在位置的 SDF 值.
    // 一開始在模擬空間會是一個保存均勻網格點的矩陣
    // 以及密度場對應的密度 (scale).
    private float[,,] value;
    // MarchingCube 存放 3D Mesh 的南瓜
    private MeshFilter meshFilter;

    public Material MaterialRed;
    public Material MaterialBlue;

    private void Start()
    {
        meshFilter = GetComponent<MeshFilter>();

        // Every SetSingleMesh call builds a new Mesh, so mesh1 stays intact when the second
        // IsoSurface call assigns another mesh to the filter.
        Mesh mesh1, mesh2;
        // 2px+mx
        mesh1 = IsoSurface(OrbitalFunction(n, l, m), isoValue, MaterialRed,
        new float[] { min_x, max_x, num_x },
        new float[] { min_y, max_y, num_y },
        new float[] { min_z, max_z, num_z },
        normalDirection);
        // Each lobe keeps the material its IsoSurface call left on the renderer (the double-sided copy).
        Material red = GetComponent<MeshRenderer>().sharedMaterial;
        // 2px-mx
        mesh2 = IsoSurface(OrbitalFunction(n, l, m), -isoValue, MaterialBlue,
            new float[] { min_x, max_x, num_x },
            new float[] { min_y, max_y, num_y },
            new float[] { min_z, max_z, num_z },
        normalDirection);

        // With DoubleSided, each IsoSurface call has already merged its two faces into one
        // submesh, so the result here holds one submesh per lobe.
        CombineTwoMeshes(mesh1, mesh2, red, GetComponent<MeshRenderer>().sharedMaterial);
    }

    // x, y, z 是 SDF 空間
    // valueFunc 是一個 SDF 要對應的 func
    // isoValue 是我們關注的輪廓值
    // meterial 是要為新舊網格上色的材質
    public Mesh IsoSurface(Func<float, float, float, float> valueFunc, float isoValue, Material meterial, float[] X, float[] Y, float[] Z, MeshNormalDirection normalDirection)
    {
        // Both lobes reuse these field lists, so without clearing, the second mesh would also
        // contain the first lobe's triangles.
        vertices.Clear(); triangles.Clear();

        meshFilter = GetComponent<MeshFilter>();

        // The grid must be sampled first, because MarchCubes and the interpolation read value and
        // listX/Y/Z.
        GridValue(valueFunc, X, Y, Z);

        MarchCubes(isoValue, vertices, triangles);

        SetMesh(meterial);

        MeshRenderer mr = GetComponent<MeshRenderer>();
        if (mr != null)
        {
            // Sets _Cull to Off on each of the renderer's materials, which turns off back-face
            // culling in any shader that reads that property.
            foreach (Material mat in mr.materials)
            {
                mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            }
        }

        // Returns the mesh SetMesh assigned last; in DoubleSided mode that is the merged mesh with
        // both windings.
        return meshFilter.mesh;
    }

    private void Update()
    {
        // MarchingCube 數據不會動態更改
    }


    private void SetMesh(Material material)
    {
        switch (normalDirection)
        {
            case MeshNormalDirection.Increasing:
                SetSingleMesh(vertices, triangles, false, material);
                break;
            case MeshNormalDirection.Decreasing:
                SetSingleMesh(vertices, triangles, true, material);
                break;
            case MeshNormalDirection.DoubleSided:
                // 準備雙面外觀材質
                Color baseColor = material.color;
                // Each call creates a new material, so the two calls in Start give two distinct
                // materials, and Start's CombineTwoMeshes keeps two submeshes.
                material = new Material(Shader.Find("Custom/DoubleSideUnlit"));
                material.color = baseColor;

                SetSingleMesh(vertices, triangles, false, material);
                // The next SetSingleMesh call replaces meshFilter.mesh, so a copy keeps the first
                // winding.
                Mesh m1 = Instantiate(meshFilter.mesh);

                SetSingleMesh(vertices, triangles, true, material);
                Mesh m2 = Instantiate(meshFilter.mesh);

                // Passing the same material twice makes CombineTwoMeshes merge both windings into
                // a single submesh.
                CombineTwoMeshes(m1, m2, material, material);
                break;

        }
    }

    /// <summary>
    /// Builds a new mesh from the lists, optionally with reversed winding, and puts it and the
    /// material on this object's filter and renderer.
    /// </summary>
    void SetSingleMesh(List<Vector3> verts, List<int> tris, bool flip, Material mat)
    {
        var m = new Mesh();
        // Vertices are never shared, so the vertex count is three per triangle; 21,846 triangles
        // already exceed the 65,535 vertices that 16-bit indices can address.
        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = verts.ToArray();

        List<int> rTris = new(tris.Count);
        if (flip)
        {
            // Swapping the second and third index turns (a, b, c) into (a, c, b), which reverses
            // the winding so RecalculateNormals points the other way.
            for (int i = 0; i < tris.Count; i += 3)
            {
                rTris.Add(tris[i]);
                rTris.Add(tris[i + 2]);
                rTris.Add(tris[i + 1]);
            }
            m.triangles = rTris.ToArray();
        }
        else
        {
            m.triangles = tris.ToArray();
        }

        // With no shared vertices, each vertex normal equals its face normal, so the surface
        // shades as flat facets.
        m.RecalculateNormals();
        m.RecalculateBounds();
        meshFilter.mesh = m;
        GetComponent<MeshRenderer>().material = mat;
    }

    /// <summary>
    /// Combines submesh 0 of each input, the CombineInstance default, with identity transforms, so
    /// vertex positions stay as they are.
    /// </summary>
    void CombineTwoMeshes(Mesh m1, Mesh m2, Material mat1, Material mat2)
    {
        Mesh mesh = new Mesh();
        CombineInstance[] combine = new CombineInstance[2];
        combine[0].mesh = m1;
        combine[0].transform = Matrix4x4.identity;
        combine[1].mesh = m2;
        combine[1].transform = Matrix4x4.identity;
        // Keeping the submeshes separate lets each one take its own material, in the same order as
        // the materials array set below; halves of one material become one submesh.
        mesh.CombineMeshes(combine, mergeSubMeshes: mat1 == mat2, useMatrices: true);

        meshFilter.mesh = mesh;

        // The materials array must match the submesh count: one entry when the submeshes were
        // merged, two otherwise.
        GetComponent<MeshRenderer>().materials = mat1 == mat2 ? new Material[] { mat1 } : new Material[] { mat1, mat2 };
    }

    // 給定 x,y,z 範圍
    // 推出均勻網絡
    // 把 SDF 值存成 float[,,]
    // 函數只進來給 func，GridValue 來產生取樣
    void GridValue(Func<float, float, float, float> valueFunc, float[] X, float[] Y, float[] Z)
    {
        // On a null function, the grid fields keep whatever the previous call stored.
        if (valueFunc == null)
        {
            Debug.LogError("valueFunc is null!");
            return;
        }

        listX = GridList(X);
        listY = GridList(Y);
        listZ = GridList(Z);

        // 根據每軸取得採樣數量
        int numX = (int)X[2];
        int numY = (int)Y[2];
        int numZ = (int)Z[2];

        // For whole counts of 2 or more, these dimensions equal the GridList counts that
        // MarchCubes and InBounds use.
        value = new float[numX, numY, numZ];

        for (int i = 0; i < numX; i++)
        {
            for (int j = 0; j < numY; j++)
            {
                for (int k = 0; k < numZ; k++)
                {
                    // valueFunc receives (x, z, y), so the grid's second axis, the Y range, is the
                    // function's z. The orbital's θ = 0 axis therefore lies along the mesh's y
                    // axis.
                    float x = listX[i];
                    float y = listY[j];
                    float z = listZ[k];

                    // 計算 SDF 並寫入三維陣列
                    value[i, j, k] = valueFunc(x, z, y); // ⚠ 這裡的 valueFunc 意義是 (x, z, y)
                }
            }
        }
    }

    List<float> GridList(float[] range)
    {
        List<float> list = new List<float>();

        float min = range[0];
        float max = range[1]; // range[2] 是 num 不要混淆。
        float num = range[2];

        // With fewer than 2 samples no spacing exists, so the axis holds min alone.
        if (num < 2)
        {
            list.Add(min);
            return list;
        }

        // Example: min −15, max 15 and num 75 give dx = 30 / 74 ≈ 0.4054.
        float dx = (max - min) / (num - 1);

        for (int i = 0; i < num; i++)
        {
            float v = min + i * dx;
            // min + i·dx can miss max by float rounding, so the last sample is set to max itself.
            if (i == num - 1)
            {
                // force the last grid‐line to max exactly
                v = max;
            }
            list.Add(v);
        }

        return list;
    }

    // 傳進來 Unity 的 3D 數學佇列(立方體 8 角度數值)，
    // 與我們要關注的輪廓值，找出 猜測表 的 index。
    int GetConfigIndex(float[] cubeCorners, float isoValue)
    {
        // Bit i marks corner i as above the iso value; if only corners 0 and 3 are above, index =
        // 1 + 8 = 9.
        int index = 0;
        for (int i = 0; i < 8; i++)
        {
            if (cubeCorners[i] > isoValue)
            {
                index |= 1 << i;
            }
        }
        return index;
    }

    // vertsList 和 trisList
    // 作為外面兩個 list 被放在 MarchCubes(...) 裡面去看看一個新的 vertex
    // 和每個 tri 要放到哪
    void MarchCubes(float iso_Value, List<Vector3> vertsList, List<int> trisList)
    {
        int numX = listX.Count;
        int numY = listY.Count;
        int numZ = listZ.Count;

        // The InBounds check below skips any cell that has a corner outside the grid.
        for (int i = 0; i < numX - 1; i++)
        {
            for (int j = 0; j < numY - 1; j++)
            {
                for (int k = 0; k < numZ - 1; k++)
                {
                    // 要處理這個 cubeCorners 了
                    float[] cubeCorners = new float[8];
                    bool outOfBounds = false;
                    for (int idx = 0; idx < 8; idx++)
                    {
                        Vector3Int offset = MarchingTable.Corners[idx];
                        Vector3Int check = new(i, j, k);
                        check += offset;

                        if (!InBounds(check))
                        {
                            outOfBounds = true;
                            break;
                        }

                        cubeCorners[idx] = value[check.x, check.y, check.z];
                    }

                    if (outOfBounds) continue;

                    int configIndex = GetConfigIndex(cubeCorners, iso_Value);
                    // A cell with all corners on one side has no crossing, so it adds nothing.
                    switch (configIndex)
                    {
                        case 0: // 全部在外面
                        case 255: // 全部在裡面
                            continue;
                    }
                    // Draw the triangles that were found.  There can be up to five per cube
                    for (int i_tris = 0; i_tris < 16; i_tris++)
                    {
                        // Each table row lists edge indices and ends early at −1; every edge gives
                        // one vertex, and three in a row form a triangle.
                        int edgeIndex = MarchingTable.Triangles[configIndex, i_tris];

                        if (edgeIndex == -1)
                        {
                            break;
                        }

                        int idxA = MarchingTable.EdgeIndexPairs[edgeIndex, 0];
                        int idxB = MarchingTable.EdgeIndexPairs[edgeIndex, 1];

                        Vector3Int p1 = new Vector3Int(i, j, k) + MarchingTable.Corners[idxA];
                        Vector3Int p2 = new Vector3Int(i, j, k) + MarchingTable.Corners[idxB];

                        // The vertex sits on the cell edge between the two corners, where the
                        // interpolated value equals the iso value.
                        Vector3 vert =
                        InterpolateIsoSurfaceVertex(p1, p2,
                        value[p1.x, p1.y, p1.z],
                        value[p2.x, p2.y, p2.z],
                        iso_Value);

                        // Set the triangle and vertex indices for this triangle.
                        vertsList.Add(vert);
                        // Points to the vertex just added; vertices are never looked up or reused.
                        trisList.Add(vertsList.Count - 1);


                    }
                }
            }
        }
    }


    // ========= 插值取點 =========

    // 在兩個網格點之間，依 isoValue 在兩端數值中的比例做線性插值
    Vector3 InterpolateIsoSurfaceVertex(Vector3Int idxA, Vector3Int idxB, float valueA, float valueB, float isoValue)
    {
        Vector3 v1 = new Vector3(listX[idxA.x], listY[idxA.y], listZ[idxA.z]);
        Vector3 v2 = new Vector3(listX[idxB.x], listY[idxB.y], listZ[idxB.z]);
        // InverseLerp clamps t to [0, 1]. With values 0.02 and 0.08 and iso 0.05, t = 0.5 gives
        // the midpoint; if both values are equal, t = 0 and the vertex sits at the first corner.
        float t = Mathf.InverseLerp(valueA, valueB, isoValue);
        return Vector3.Lerp(v1, v2, t);
    }

    bool InBounds(Vector3Int p)
    {
        return p.x >= 0 && p.x < listX.Count && p.y >= 0 && p.y < listY.Count && p.z >= 0 && p.z < listZ.Count;
    }


    // 角度部分：θ, φ
    Func<float, float, float> Angular(int l, int m)
    {
        // Any (l, m) not listed below, such as l = 1 with m = 2, gets a zero function. Every
        // sample is then 0, so the grid gives case 0 for +isoValue and case 255 for −isoValue, and
        // both meshes come out empty.
        switch (l)
        {
            case 0:
                return (θ, φ) => 1f / Mathf.Sqrt(4f * Mathf.PI);
            case 1:
                switch (m)
                {
                    case 0:
                        return (θ, φ) => Mathf.Sqrt(3f / (4f * Mathf.PI)) * Mathf.Cos(θ);
                    case 1:
                        return (θ, φ) => Mathf.Sqrt(3f / (4f * Mathf.PI)) * Mathf.Sin(θ) * Mathf.Cos(φ);
                    case -1:
                        return (θ, φ) => Mathf.Sqrt(3f / (4f * Mathf.PI)) * Mathf.Sin(θ) * Mathf.Sin(φ);
                }
                break;
            case 2:
                switch (m)
                {
                    case 0:
                        return (θ, φ) => Mathf.Sqrt(5f / (16f * Mathf.PI)) * (3f * Mathf.Pow(Mathf.Cos(θ), 2f) - 1f);
                    case 1:
                        return (θ, φ) => Mathf.Sqrt(15f / (4f * Mathf.PI)) * Mathf.Sin(θ) * Mathf.Cos(θ) * Mathf.Cos(φ);
                    case -1:
                        return (θ, φ) => Mathf.Sqrt(15f / (4f * Mathf.PI)) * Mathf.Sin(θ) * Mathf.Cos(θ) * Mathf.Sin(φ);
                    case 2:
                        return (θ, φ) => Mathf.Sqrt(15f / (16f * Mathf.PI)) * Mathf.Pow(Mathf.Sin(θ), 2f) * Mathf.Cos(2f * φ);
                    case -2:
                        return (θ, φ) => Mathf.Sqrt(15f / (16f * Mathf.PI)) * Mathf.Pow(Mathf.Sin(θ), 2f) * Mathf.Sin(2f * φ);
                }
                break;
        }
        return (_1, _2) => 0f;
    }

    // 徑向部分：r
    Func<float, float> Radial(int n, int l)
    {
        float a0 = 1f;
        // The radius is always scaled by u, as r·u, in the formulas below.
        float u = a0 / 0.5291772f;
        // f_n,l(r)
        // the first case is just l = 0
        switch (n)
        {
            // Only pairs with l < n have a formula; others, such as n = 1 with l = 1, fall through
            // to the zero function.
            case 1:
                if (l == 0)
                {
                    return (r) => 2f * Mathf.Pow(u, 1.5f) * Mathf.Exp(-r * u);
                }
                break;
            case 2:
                if (l == 0)
                {
                    return (r) => 2f * Mathf.Pow(u / 2f, 1.5f) * (1f - r * u / 2f) * Mathf.Exp(-r * u / 2f);
                }
                else if (l == 1)
                {
                    return (r) => 1f / Mathf.Sqrt(3f) * (r * u) * Mathf.Pow(u / 2f, 1.5f) * Mathf.Exp(-r * u / 2f);
                }
                break;
            case 3:
                if (l == 0)
                {
                    return (r) => 2f * Mathf.Pow(u / 3f, 1.5f) * (1f - 2f * r * u / 3f + Mathf.Pow(u * r, 2f) * (2f / 27f)) * Mathf.Exp(-r * u / 3f);
                }
                else if (l == 1)
                {
                    return (r) => 4f * Mathf.Sqrt(2f) / 3f * Mathf.Pow(u / 3f, 1.5f) * r * u / 3f * (1f - r * u / 6f) * Mathf.Exp(-r * u / 3f);
                }
                else if (l == 2)
                {
                    return (r) => 2f * Mathf.Sqrt(2f) / (27f * Mathf.Sqrt(5f)) * Mathf.Pow(u / 3f, 1.5f) * r * r * u * u * Mathf.Exp(-r * u / 3f);
                }
                break;
        }
        return (_) => 0f;
    }

    // 根據 given n, l, m 回傳 ψ_nlm(r) 的數詞
    // return type is (float, float, float) -> float
    Func<float, float, float, float> OrbitalFunction(int n, int l, int m)
    {
        // Radial and Angular are resolved again for every sample, so each grid point builds two
        // new delegates.
        return (x, y, z) =>
        {
            Vector3 pos = new(x, y, z);

            Vector2 pos_xy = new(x, y);

            float r = pos.magnitude;
            // θ is the polar angle from +z in [0, π], and φ = Atan2(y, x) lies in (−π, π]; at the
            // origin both are 0.
            float θ = Mathf.Atan2(pos_xy.magnitude, z);
            float φ = Mathf.Atan2(y, x);

            // The sign of this product decides the lobe: with l = 1 and m = 0 the angular factor
            // is cos θ, so the positive lobe lies on the +z side of the function's axes.
            return Radial(n, l)(r) * Angular(l, m)(θ, φ);
        };
    }

    void OnDrawGizmosSelected()
    {
    }

}
