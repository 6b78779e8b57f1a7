/*
 * Tests the symmetry-rotation buttons. One spins the molecule about x, y and z with grabbing and
 * dragging off, then restores its pose. Another turns a ghost copy by the found rotation order
 * about the atoms' centroid, with a dropdown to change the order and a cancel button to hide it.
 * The ghost is the first child of a slot's ghostRotation object, and OffBy and AssertCentroidKept
 * compare its local rotation and position with the expected turn.
 */
using System.Linq;
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RotationTests
    {
        /// <summary>
        /// The slot's MoleculeConfig; slot 0 is molecule 1 and slot 1 is molecule 2.
        /// </summary>
        private static MoleculeConfig Config(int slot = 0) => FileIOReader.Instance.MoleculeConfigs[slot];

        private static Transform Ghost(int slot = 0) => Config(slot).ghostRotation.transform.GetChild(0);

        /// <summary>Degrees between the ghost's turn and angle° about the arrow (+Z).</summary>
        private static float OffBy(float angle, int slot = 0) =>
            Quaternion.Angle(Ghost(slot).localRotation, Quaternion.AngleAxis(angle, Vector3.forward));

        /// <summary>The atoms' centroid, which the ghost's turn must leave in place.</summary>
        private static void AssertCentroidKept(int slot = 0)
        {
            // Positions are local, so the centroid is in the same frame as the ghost's local
            // transform.
            var atoms = Run.Atoms(slot).Select(t => t.localPosition).ToList();
            var c = atoms.Aggregate(Vector3.zero, (s, p) => s + p) / atoms.Count;
            var g = Ghost(slot);
            // The ghost maps a point p to localPosition + localRotation·p; the centroid must map
            // to itself, or the ghost turned about the wrong pivot.
            Assert.True(Vector3.Distance(g.localPosition + g.localRotation * c, c) < 1e-3f);
        }

        [Fact]
        public void TheSpinTurnsAboutXYZWithInputOffAndRestoresThePose()
        {
            Run.Start();
            var mol = Config().molecules.transform;
            Vector3 pos = mol.position;
            // Half a second into the spin, the molecule should be a quarter turn about x, within
            // 3°.
            Run.Do("click _buttonSymmetryRotation");
            Run.Do("wait 0.5");
            Assert.InRange(Quaternion.Angle(mol.rotation, Quaternion.AngleAxis(90f, Vector3.right)), 0f, 3f);
            // While spinning, drag rotation and grabbing are switched off, so input cannot fight
            // the animation.
            Assert.False(Config().mouseDragRotate.enabled);
            Assert.False(Config().grabTransformer.enabled);
            // After fourteen more seconds the spin has ended: rotation and position are back where
            // they were, and input is on again.
            Run.Do("wait 14");
            Assert.True(Quaternion.Angle(mol.rotation, Quaternion.identity) < 0.1f);
            Assert.True(Vector3.Distance(mol.position, pos) < 1e-4f);
            Assert.True(Config().mouseDragRotate.enabled && Config().grabTransformer.enabled);

            // At 3.5 seconds the slow spin should have reached a half turn about x.
            Run.Do("click _buttonSlowSymmetryRotation", "wait 3.5");
            Assert.InRange(Quaternion.Angle(mol.rotation, Quaternion.AngleAxis(180f, Vector3.right)), 0f, 3f);
        }

        [Fact]
        public void TheGhostTurnsToTheFoundOrderAboutItsOwnCentroid()
        {
            Run.Start();
            // For this methane file, the ghost must come to rest at 120°.
            Run.Load("methane_P-4.cif");
            // Atom names are switched on before the rotation, and the ghost must still be taken as
            // the first child.
            Run.Do("toggle _toggleAtomsNames on", "click _buttonSymmetryRotation", "wait 4");
            Assert.Equal("Ghost_Molecule_1", Ghost().name);
            Assert.True(OffBy(120f) < 0.1f);
            AssertCentroidKept();

            // A ghost made for the other slot must not lend its pivot to this one when it is reused.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1", "select _dropDownUIFilesMenu 1", "wait 1",
                "click _buttonSymmetryRotation", "toggle _toggleSwitchMolecule_1 on", "click _buttonSymmetryRotation", "wait 4");
            // After the other slot's ghost is reused for slot 1, the turn and the centroid must
            // still match this molecule.
            Assert.True(OffBy(120f) < 0.1f);
            AssertCentroidKept();
        }

        [Fact]
        public void TheOrderDropdownSetsTheGhostAngle()
        {
            Run.Start();
            // The order dropdown stays hidden until a rotation has been shown.
            var dropdown = UIActionHandler.Instance._dropDownUISymmetryOrder.gameObject;
            Assert.False(dropdown.activeSelf);
            Run.Do("click _buttonSymmetryRotation", "wait 4");
            Assert.True(dropdown.activeSelf);
            // For the default molecule the ghost's first turn is 180°.
            Assert.True(OffBy(180f) < 0.1f);
            // Dropdown entry 3 resets the ghost's turn to 90°, still about the centroid.
            Run.Do("select _dropDownUISymmetryOrder 3");
            Assert.True(OffBy(90f) < 0.1f);
            AssertCentroidKept();
        }

        [Fact]
        public void CancelHidesTheGhostAndIsHarmlessWithoutOne()
        {
            Run.Start();
            // A ghost is made for molecule 2 (slot 1), then molecule 1 is made active again, which
            // has none.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1", "click _buttonSymmetryRotation", "toggle _toggleSwitchMolecule_1 on");
            // Slot 1 has no ghost, yet the button is still shown: the click only hides the button.
            var cancel = UIActionHandler.Instance._buttonSymmetryRotationCancel.gameObject;
            Assert.Contains("clicked", Run.Do("click _buttonSymmetryRotationCancel"));
            Assert.False(cancel.activeSelf);
            // Slot 0 never got a ghost, and slot 1's ghost stays active, since the cancel acted on
            // slot 0.
            Assert.Null(Config(0).ghostRotation);
            Assert.True(Config(1).ghostRotation.activeSelf);

            // With molecule 2 active again, cancel hides its ghost as well as the button.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "click _buttonSymmetryRotation", "click _buttonSymmetryRotationCancel");
            Assert.False(Config(1).ghostRotation.activeSelf);
            Assert.False(cancel.activeSelf);
        }
    }
}
