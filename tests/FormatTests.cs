using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Each other sample format, picked from the file list as a user does.</summary>
    public class FormatTests
    {
        [Fact]
        public void CifLoadsItsSymmetryCopies()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 4", "wait 1");
            // One carbon and four hydrogens made by the four operations, two of which swap axes.
            var atoms = Run.Atoms();
            Assert.Equal(5, atoms.Count);
            var c = atoms[0].localPosition;
            Assert.All(atoms.Skip(1), h => Assert.Equal(1.09f, Vector3.Distance(c, h.localPosition), 2));
            Assert.Equal(4, Run.Drawn().Count);
        }

        [Fact]
        public void PdbLoadsAtomsBondsAndARibbonAlongTheCaTrace()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 5", "wait 1");
            Assert.Equal(27, Run.Atoms().Count);
            Assert.Equal(26, Run.Drawn().Count);

            Run.Do("toggle _toggleRibbonMode on");
            var ribbon = Actions.Find("Ribbon_Mesh");
            Assert.True(ribbon.activeInHierarchy);
            var mesh = ribbon.GetComponent<MeshFilter>().sharedMesh;
            Assert.True(mesh.vertexCount > 0);
            // The CA trace from the file (chemical x y z is Unity-local x z y).
            var cas = File.ReadLines(Run.Sample("helix_AGAGAG.pdb"))
                .Where(l => l.StartsWith("ATOM") && l.Substring(12, 4) == " CA ")
                .Select(l => new Vector3(F(l, 30), F(l, 46), F(l, 38))).ToList();
            Assert.Equal(6, cas.Count);
            // Every ribbon vertex lies within about a ribbon's half-width of the trace.
            Assert.All(mesh.vertices, v => Assert.True(DistanceToTrace(cas, v) < 1.5f));
            Assert.False(Run.Atoms()[0].GetComponent<Renderer>().enabled);
        }

        private static float F(string line, int col) => float.Parse(line.Substring(col, 8), CultureInfo.InvariantCulture);

        private static float DistanceToTrace(List<Vector3> trace, Vector3 p)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < trace.Count; i++)
            {
                Vector3 a = trace[i], ab = trace[i + 1] - a;
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
                best = Mathf.Min(best, Vector3.Distance(p, a + ab * t));
            }
            return best;
        }

        [Fact]
        public void GaussianLogLoadsUnmirroredWithItsModes()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 6", "wait 1");
            // File (chemical) x y z = 0, 0.759062, -0.521953 is Unity x z y.
            Assert.True(Vector3.Distance(new Vector3(0f, -0.521953f, 0.759062f), Run.Local("H2")) < 1e-4f);
            var modes = Run.Data().vibrationModes;
            Assert.Equal(new[] { 1597.4f, 3652.8f, 3758.3f }, modes.Select(m => m.frequency).ToArray());
            Assert.Equal(3, Actions.Find("VibrationListDataSource.scrollRect").GetComponent<PolyAndCode.UI.RecyclableScrollRect>().Cells.Count);
        }
    }
}
