using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace Tests
{
    public class BondRuleTests
    {
        [Fact]
        public void PlainXyzGetsExactlyItsChemicalBondsWithOrdersFromDistance()
        {
            Run.Start();
            // Formaldehyde: C=O is drawn as two cylinders, the C-H bonds as one; no O-H or H-H.
            var drawn = Run.Drawn();
            Assert.Equal(new[] { (1, 2), (1, 3), (1, 4) }, drawn.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(2, drawn[(1, 2)]);
            Assert.Equal(2f, Run.Data().bondTypes[(1, 2)]);
            Assert.Equal(1, drawn[(1, 3)]);

            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            Assert.Equal(new[] { (1, 2), (1, 3) }, Run.Drawn().Keys.OrderBy(k => k).ToArray());
        }

        [Fact]
        public void StatedBondsWinOverTheDistancePass()
        {
            Run.Start();
            FileIOReaderLoad(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "stated_bonds.xyz"));
            var drawn = Run.Drawn();
            // C-O is stated single although its length says double; H-H is stated although too
            // long for the distance rule; the unstated C-H bonds still come from distance.
            Assert.Equal(1, drawn[(1, 2)]);
            Assert.Equal(1f, Run.Data().bondTypes[(1, 2)]);
            Assert.True(drawn.ContainsKey((3, 4)));
            Assert.True(drawn.ContainsKey((1, 3)) && drawn.ContainsKey((1, 4)));
            Assert.Equal(4, drawn.Count);
        }

        [Fact]
        public void RingBondsBetweenSingleAndDoubleLengthAreAromatic()
        {
            Run.Start();
            FileIOReaderLoad(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "benzene.xyz"));
            var types = Run.Data().bondTypes;
            // Six ring C-C at 1.39 Å get 1.5 (two cylinders, one dashed); six C-H get 1.
            Assert.Equal(12, Run.Drawn().Count);
            Assert.All(Enumerable.Range(1, 6), i => Assert.Equal(1.5f, types[(System.Math.Min(i, i % 6 + 1), System.Math.Max(i, i % 6 + 1))]));
            Assert.All(Enumerable.Range(1, 6), i => Assert.Equal(1f, types[(i, i + 6)]));
        }

        private static void FileIOReaderLoad(string path)
        {
            JALNORIO.SOLTETO.FileIOReader.Instance.LoadFileFromPath(path);
            UnityEngine.FrameRunner.RunSeconds(1.5f);
        }
    }
}
