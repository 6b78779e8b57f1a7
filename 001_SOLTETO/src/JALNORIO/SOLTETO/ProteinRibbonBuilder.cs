using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Builds the cartoon ribbon of a protein chain: a strip with a rectangular cross-section swept
    /// along a Catmull-Rom curve through the residues' CA atoms. The C=O direction of each residue
    /// gives the strip's side; helices and strands are wide, coils narrow, each in its own colour.
    /// </summary>
    public static class ProteinRibbonBuilder
    {
        /// <summary>Rings sampled along the curve between two neighbouring CA atoms.</summary>
        const int SEGMENTS_PER_RESIDUE = 6;
        /// <summary>Each ring has four faces (top, left, bottom, right) with two vertices each.</summary>
        const int VERTS_PER_RING = 8;

        static readonly Color32 HELIX_COLOR = new Color32(230, 70, 100, 255);
        static readonly Color32 SHEET_COLOR = new Color32(245, 200, 50, 255);
        static readonly Color32 COIL_COLOR = new Color32(200, 200, 200, 255);

        enum Shape { Coil, Helix, Sheet }

        static Shape GetShape(ProteinResidue.SSType type)
        {
            if (type >= ProteinResidue.SSType.Helix && type <= ProteinResidue.SSType.Helix27) return Shape.Helix;
            if (type == ProteinResidue.SSType.Strand || type == ProteinResidue.SSType.SheetStart || type == ProteinResidue.SSType.StrandA)
                return Shape.Sheet;
            return Shape.Coil;
        }

        /// <summary>
        /// Returns the ribbon through the residues that have a CA atom, in the same local space as
        /// the atom positions (ProteinAtom.position), or null when fewer than two residues have one.
        /// scale multiplies the ribbon's width and thickness. residueToVerts receives the indices
        /// of the vertices nearest each residue. PdbParser passes frame -1 and false for the flags,
        /// which this builder does not use.
        /// </summary>
        public static RibbonMeshData createChainMesh(int frame, ProteinSelection sel, List<ProteinResidue> residues,
            ref Dictionary<ProteinResidue, List<int>> residueToVerts, float scale, bool useBFactor, bool flat, bool uniformColor)
        {
            Vector3 PositionOf(ProteinAtom atom) => atom.position;

            // 1. Residues with a CA atom, in chain order
            var used = new List<ProteinResidue>();
            var points = new List<Vector3>();
            foreach (var res in residues)
            {
                if (!res.atoms.TryGetValue("CA", out var ca)) continue;
                used.Add(res);
                points.Add(PositionOf(ca));
            }
            int count = points.Count;
            if (count < 2) return null;

            // 2. Side vector per residue: CA→O made perpendicular to the chain, flipped to stay on
            //    the same side as the previous residue's
            var sides = new Vector3[count];
            Vector3 previousSide = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                Vector3 tangent = (points[Mathf.Min(i + 1, count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
                Vector3 side = previousSide;
                if (used[i].atoms.TryGetValue("O", out var o))
                {
                    Vector3 co = PositionOf(o) - points[i];
                    co -= tangent * Vector3.Dot(co, tangent);
                    if (co.sqrMagnitude > 1e-6f) side = co.normalized;
                }
                if (side == Vector3.zero)
                    side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                if (i > 0 && Vector3.Dot(side, previousSide) < 0f) side = -side;
                sides[i] = side;
                previousSide = side;
            }

            // 3. Sweep the cross-section along the curve
            int ringCount = (count - 1) * SEGMENTS_PER_RESIDUE + 1;
            var vertices = new Vector3[ringCount * VERTS_PER_RING];
            var normals = new Vector3[vertices.Length];
            var colors = new Color32[vertices.Length];
            var triangles = new List<int>((ringCount - 1) * 4 * 6);
            var corners = new Vector3[4];
            var faceNormals = new Vector3[4];
            Vector3 lastSide = sides[0];

            for (int ring = 0; ring < ringCount; ring++)
            {
                int seg = Mathf.Min(ring / SEGMENTS_PER_RESIDUE, count - 2);
                float t = (ring - seg * SEGMENTS_PER_RESIDUE) / (float)SEGMENTS_PER_RESIDUE;
                Vector3 p0 = points[Mathf.Max(seg - 1, 0)], p1 = points[seg], p2 = points[seg + 1], p3 = points[Mathf.Min(seg + 2, count - 1)];

                // Uniform Catmull-Rom point and derivative
                Vector3 center = 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (t * t) + (3f * p1 - p0 - 3f * p2 + p3) * (t * t * t));
                Vector3 tangent = (0.5f * ((p2 - p0) + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * t + 3f * (3f * p1 - p0 - 3f * p2 + p3) * (t * t))).normalized;
                if (tangent == Vector3.zero) tangent = (p2 - p1).normalized;

                Vector3 side = Vector3.Lerp(sides[seg], sides[seg + 1], t);
                side -= tangent * Vector3.Dot(side, tangent);
                side = side.sqrMagnitude > 1e-6f ? side.normalized : lastSide;
                lastSide = side;
                Vector3 normal = Vector3.Cross(tangent, side);

                // The ring belongs to the nearer residue, which gives its shape and colour
                ProteinResidue owner = used[t < 0.5f ? seg : seg + 1];
                Shape shape = GetShape(owner.secondaryStructure);
                float halfWidth = (shape == Shape.Coil ? 0.2f : shape == Shape.Helix ? 0.7f : 0.8f) * scale;
                float halfThickness = (shape == Shape.Sheet ? 0.1f : shape == Shape.Helix ? 0.15f : 0.2f) * scale;
                Color32 color = shape == Shape.Helix ? HELIX_COLOR : shape == Shape.Sheet ? SHEET_COLOR : COIL_COLOR;

                // Corners in order (+side, top), (-side, top), (-side, bottom), (+side, bottom);
                // face f runs from corner f to corner f + 1
                corners[0] = center + side * halfWidth + normal * halfThickness;
                corners[1] = center - side * halfWidth + normal * halfThickness;
                corners[2] = center - side * halfWidth - normal * halfThickness;
                corners[3] = center + side * halfWidth - normal * halfThickness;
                faceNormals[0] = normal;
                faceNormals[1] = -side;
                faceNormals[2] = -normal;
                faceNormals[3] = side;

                if (!residueToVerts.TryGetValue(owner, out var indices))
                    residueToVerts[owner] = indices = new List<int>();

                int baseIndex = ring * VERTS_PER_RING;
                for (int f = 0; f < 4; f++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        int v = baseIndex + f * 2 + k;
                        vertices[v] = corners[(f + k) % 4];
                        normals[v] = faceNormals[f];
                        colors[v] = color;
                        indices.Add(v);
                    }

                    if (ring == 0) continue;
                    // Quad between the previous ring and this one, wound so its front faces outwards
                    int a = baseIndex - VERTS_PER_RING + f * 2, b = a + 1, c = baseIndex + f * 2, d = c + 1;
                    triangles.Add(a); triangles.Add(b); triangles.Add(c);
                    triangles.Add(b); triangles.Add(d); triangles.Add(c);
                }
            }

            return new RibbonMeshData
            {
                vertices = vertices,
                triangles = triangles.ToArray(),
                colors = colors,
                normals = normals
            };
        }
    }
}
