/*
 * Checks how XYZ sample files load: atom names are the element plus a 1-based index, bond pairs
 * come from the file, and chiral centres and overlap atoms are stored in MoleculeData. For a
 * trajectory, the slider moves atoms and changes bond counts. Each test starts a fresh scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class XyzFormatTests
    {
        [Fact]
        public void TaggedFileKeepsItsBondsChiralCentreAndOverlapAtoms()
        {
            Run.Start();
            Run.Load("03_CHFClBr_tagged.xyz");
            Assert.Equal(new[] { "C1", "H2", "F3", "Cl4", "Br5" }, Run.Atoms().Select(a => a.name).ToArray());
            var drawn = Run.Drawn();
            // Only the four carbon pairs are drawn, each as a single cylinder.
            Assert.Equal(new[] { (1, 2), (1, 3), (1, 4), (1, 5) }, drawn.Keys.OrderBy(k => k).ToArray());
            Assert.All(drawn.Values, n => Assert.Equal(1, n));
            // Centre atom 1 keeps its neighbours in the order 5, 4, 3, 2.
            Assert.Equal(new[] { 5, 4, 3, 2 }, Run.Data().chiralCarbons[1]);
            Assert.Equal(new[] { 1, 2, 3 }, Run.Data().mirrorImageOverlappingAtoms);
            // Chemical z is Unity y: H2 sits 1.09 Å above the carbon.
            Assert.Equal(1.09f, Run.Local("H2").y, 3);
        }

        [Fact]
        public void TrajectorySliderMovesAtomsAndSwitchesBonds()
        {
            Run.Start();
            Run.Load("04_HCN_trajectory.xyz");
            // Three frames, keyed 0, 1 and 2, show the slider; pair (2, 3) starts with three
            // cylinders.
            Assert.Equal(new[] { 0f, 1f, 2f }, Run.Data().sortedKeysFrame);
            Assert.True(Host.Actions.Find("_sliderAtomsAnimation").activeInHierarchy);
            Assert.Equal(3, Run.Drawn()[(2, 3)]);

            // At 0.5, H1 moves to (-1.5, 0, 0.3) and pair (1, 2) gains one cylinder.
            Run.Do("slide _sliderAtomsAnimation 0.5");
            Assert.Equal(new Vector3(-1.5f, 0f, 0.3f), Run.Local("H1"));
            Assert.Equal(1, Run.Drawn()[(1, 2)]);

            // At 1, H1 is at (-2.6, 0, 0.8), pair (1, 2) loses its bond, and pair (2, 3) drops to
            // two cylinders.
            Run.Do("slide _sliderAtomsAnimation 1");
            Assert.Equal(new Vector3(-2.6f, 0f, 0.8f), Run.Local("H1"));
            Assert.Equal(Vector3.zero, Run.Local("C2"));
            Assert.False(Run.Drawn().ContainsKey((1, 2)));
            Assert.Equal(2, Run.Drawn()[(2, 3)]);
        }

        [Fact]
        public void ANewFileDoesNotInheritTheChiralCentres()
        {
            Run.Start();
            Run.Load("03_CHFClBr_tagged.xyz");
            Run.Load("02_water.xyz");
            // Either a null or an empty list counts as no chiral centres.
            Assert.True(Run.Data().chiralCarbons == null || Run.Data().chiralCarbons.Count == 0);
        }
    }
}
