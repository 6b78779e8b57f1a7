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
            var cas = Run.Atoms().Where(a => a.name.StartsWith("C")).Select(a => a.localPosition).ToList();
            // Every ribbon vertex lies within a ribbon's half-width of the CA trace's atoms.
            Assert.All(mesh.vertices, v => Assert.True(cas.Min(p => Vector3.Distance(p, v)) < 2f));
            Assert.False(Run.Atoms()[0].GetComponent<Renderer>().enabled);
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
