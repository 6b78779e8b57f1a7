using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Files laid out as other programs write them, loaded through the file dialog.</summary>
    public class ParserTests
    {
        private static string Data(string name) => Path.Combine(SceneBuilder.RepoRoot, "tests", "data", name);

        private static void Open(string name) =>
            Run.Do("click _buttonOpen2DFilesBrowser", "choose " + Data(name), "wait 1");

        [Fact]
        public void PdbEndingInBareEndKeepsConectOrdersListedFromBothAtoms()
        {
            Run.Start();
            Open("formaldehyde_conect.pdb");
            Assert.Equal(new[] { "C1", "O2", "H3", "H4" }, Run.Atoms().Select(a => a.name).ToArray());
            // C=O is listed twice from each end (order 2); each C-H once from each end (order 1).
            Assert.Equal(new[] { 2f, 1f, 1f }, new[] { (1, 2), (1, 3), (1, 4) }
                .Select(p => Run.Data().TryGetBondType(p, out float t) ? t : 0f).ToArray());
            Assert.Equal(2, Run.Drawn()[(1, 2)]);
        }

        [Fact]
        public void ChainsWithOverlappingResidueNumbersGetARibbonEach()
        {
            Run.Start();
            Open("two_chains.pdb");
            Assert.Equal(24, Run.Atoms().Count);
            var ribbons = FileIOReader.Instance.MoleculeConfigs[0].atomsParentRoots.transform.Cast<Transform>()
                .Where(t => t.name == "Ribbon_Mesh").ToList();
            Assert.Equal(2, ribbons.Count);
            // Chain B is chain A moved 10 Å along x: each ribbon stays on its own side.
            Assert.All(ribbons[0].GetComponent<MeshFilter>().sharedMesh.vertices, v => Assert.True(v.x < 5f));
            Assert.All(ribbons[1].GetComponent<MeshFilter>().sharedMesh.vertices, v => Assert.True(v.x > 5f));
        }

        [Fact]
        public void CifWithSymopIdsOrTabsMakesTheSymmetryCopies()
        {
            Run.Start();
            foreach (var file in new[] { "methane_symop_id.cif", "methane_tabs.cif" })
            {
                Open(file);
                var atoms = Run.Atoms();
                Assert.Equal(5, atoms.Count);
                Assert.All(atoms.Skip(1), h => Assert.Equal(1.09f, Vector3.Distance(atoms[0].localPosition, h.localPosition), 2));
            }
        }

        [Fact]
        public void GaussianOptFreqLogLoadsTheLastGeometryAndEveryMode()
        {
            Run.Start();
            Run.Do("call FileIOReader LoadFileFromPath " + Data("formaldehyde_optfreq.log"), "wait 1");
            // The second (optimised) standard orientation, chemical x y z = Unity x z y.
            Assert.True(Vector3.Distance(new Vector3(0f, -1.1144f, 0.9349f), Run.Local("H3")) < 1e-4f);
            var modes = Run.Data().vibrationModes;
            Assert.Equal(new[] { "B1", "B2", "A1", "A1", "A1", "B2" }, modes.Select(m => m.symmetry).ToArray());
            Assert.Equal(2974.6245f, modes[5].frequency, 3);
            Assert.All(modes, m => Assert.Equal(4, m.displacements.Count));
        }
    }
}
