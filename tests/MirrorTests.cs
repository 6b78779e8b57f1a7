/*
 * Drives the app with Run.Do command strings (menu picks, clicks, mouse drags, waits) and checks
 * the mirror ghost, its plane, the pair debugger and the chiral-centre rows against geometry
 * worked out from the scene. The static helpers look up the first molecule's config, the first
 * ghost group and the plane anchor again on every access, so they follow whatever the latest load
 * created. AssertReflected pairs ghost and source atoms by child index, while AssertLanded only
 * needs some source atom of the same first letter at each ghost's spot. Each test begins with
 * Run.Start and most then load a sample by its place in the file menu.
 */
using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The mirror ghost and its plane, the pair debugger, and the chiral centre rows.</summary>
    public class MirrorTests
    {
        private static MoleculeConfig Config => FileIOReader.Instance.MoleculeConfigs[0];
        private static Transform GhostAtoms => MirrorManager.Instance.ghostAtomsGroup[0];
        private static Transform Plane => Actions.Find("MirrorPlaneAnchor").transform;
        /// <summary>
        /// The canvas group's interactable flag shows whether the UI is unlocked; the pair-debugger
        /// tests expect it false while a step runs.
        /// </summary>
        private static bool UiUnlocked => Actions.Find("Canvas").GetComponent<CanvasGroup>().interactable;

        /// <summary>Ghost atom i is source atom i reflected through the plane (normal: the plane's right).</summary>
        private static void AssertReflected()
        {
            // A reflection of p through a plane at q with unit normal n is p - 2((p - q)·n)n. For
            // example, with q at the origin, n = (1,0,0) and p = (2,1,0), the ghost must be at
            // (-2,1,0). Transform.right is already unit length, so n needs no normalising.
            Vector3 n = Plane.right;
            for (int i = 0; i < GhostAtoms.childCount; i++)
            {
                // World positions are compared, so the check still holds after the molecule and
                // the plane have been turned.
                Vector3 p = Config.atomsParentRoots.transform.GetChild(i).position;
                Vector3 want = p - 2f * Vector3.Dot(p - Plane.position, n) * n;
                Assert.True(Vector3.Distance(want, GhostAtoms.GetChild(i).position) < 1e-3f, GhostAtoms.GetChild(i).name);
            }
        }

        /// <summary>Each ghost atom lies on a source atom of its element.</summary>
        private static void AssertLanded()
        {
            // Unlike AssertReflected, this ignores order: a ghost passes if any source atom whose
            // name starts with the same character is within 1e-3 of it.
            var src = Config.atomsParentRoots.transform.Cast<Transform>().ToList();
            foreach (Transform g in GhostAtoms)
                Assert.True(src.Any(s => s.name[0] == g.name[0] && Vector3.Distance(s.position, g.position) < 1e-3f), g.name);
        }

        /// <summary>
        /// Distance between source atom i and ghost atom i; near zero means that pair overlaps.
        /// </summary>
        private static float Gap(int i) =>
            Vector3.Distance(Config.atomsParentRoots.transform.GetChild(i).position, GhostAtoms.GetChild(i).position);

        [Fact]
        public void TheGhostIsTheReflectionThroughThePlaneItsStyleFollowsTheMirrorToggleAndCancelAndReloadRemoveIt()
        {
            Run.Start();
            // Cancel before any ghost exists must not report a failure; only the command output is
            // searched for "failed".
            Assert.DoesNotContain("failed", Run.Do("call UIUpdater SymmetryMirrorCancel")); // no ghost yet
            Run.Do("select _dropDownUIFilesMenu 2", "wait 1", "click _buttonSymmetryMirror", "wait 1");
            AssertReflected();
            Assert.False(GhostAtoms.GetChild(0).GetComponent<Renderer>().enabled); // the mirror toggle sends wireframe to the ghost
            Run.Do("toggle _toggleBallStickMode on");
            Assert.True(GhostAtoms.GetChild(0).GetComponent<Renderer>().enabled);

            // A left drag on the plane (its centre on screen) turns it, and the molecule with it.
            Run.Do("mouse 1170 462", "mouse down 0", "mouse 1250 462", "mouse up 0", "wait 2");
            // More than 5 degrees shows that the drag turned the plane. Under 0.1 degrees between
            // the plane and the molecule shows that they turned together. The reflection must
            // still hold afterwards.
            Assert.True(Quaternion.Angle(Plane.rotation, Quaternion.identity) > 5f);
            Assert.True(Quaternion.Angle(Plane.rotation, Config.molecules.transform.rotation) < 0.1f);
            AssertReflected();

            Run.Do("click _buttonSymmetryMirrorCancel");
            // Cancel only deactivates the ghost and the plane.
            Assert.False(Config.ghostMirror.activeSelf);
            Assert.False(Plane.gameObject.activeSelf);
            // After mirroring again, loading file 1 must remove the ghost and the plane outright,
            // not just hide them.
            Run.Do("click _buttonSymmetryMirror", "select _dropDownUIFilesMenu 1", "wait 1");
            Assert.True(Config.ghostMirror == null);
            Assert.Null(Actions.Find("MirrorPlaneAnchor"));
        }

        [Fact]
        public void PairDebuggerLandsAnAchiralGhostAlignsAChiralOneByItsOverlappingAtomsAndReverts()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 1", "wait 1", "click _buttonSymmetryMirror", "wait 1", "click _buttonSymmetryPairDebugger");
            // The canvas stays locked while a pair step runs. Two presses, each followed by a
            // wait, take the achiral ghost fully onto the molecule and unlock the UI again.
            Assert.False(UiUnlocked);
            Run.Do("wait 2", "click _buttonSymmetryPairDebugger", "wait 2");
            Assert.True(UiUnlocked);
            AssertLanded();

            // CHFClBr overlaps atoms 1 2 3; Cl and Br stay on the wrong sides.
            Run.Do("select _dropDownUIFilesMenu 2", "wait 1", "click _buttonSymmetryMirror", "wait 1",
                   "click _buttonSymmetryPairDebugger", "wait 2", "click _buttonSymmetryPairDebugger", "wait 2");
            // For the chiral molecule, only the three overlapping atoms (0 to 2) coincide after
            // both steps, atom 3 stays over 0.1 away, and the debugger button ends up hidden.
            Assert.All(new[] { 0, 1, 2 }, i => Assert.True(Gap(i) < 1e-3f));
            Assert.True(Gap(3) > 0.1f);
            Assert.False(Actions.Find("_buttonSymmetryPairDebugger").activeSelf);
            // Revert also takes two presses with waits; it restores the plain reflection and swaps
            // the two buttons back.
            Run.Do("click _buttonSymmetryPairDebuggerRevert", "wait 2", "click _buttonSymmetryPairDebuggerRevert", "wait 2");
            AssertReflected();
            Assert.True(Actions.Find("_buttonSymmetryPairDebugger").activeSelf);
            Assert.False(Actions.Find("_buttonSymmetryPairDebuggerRevert").activeSelf);
        }

        [Fact]
        public void ChiralRowOrientsTheLowestGroupAwayHighlightsInOrderAndLabelsTheCentreS()
        {
            Run.Start();
            // The start-up molecule has no chiral centre, so the hint shows; file 2 has one, so
            // loading it hides the hint and adds a row.
            Assert.True(Actions.Find("_noChiralHint").activeSelf);
            Run.Do("select _dropDownUIFilesMenu 2", "wait 1");
            Assert.False(Actions.Find("_noChiralHint").activeSelf);
            const string row = "ChiralButtonSpawner/_content/Chiral Row(Clone)/";
            Assert.Contains("\"C1 Chiral Orient\"", Run.Do("show " + row + "_orientButton"));

            Run.Do("click " + row + "_orientButton", "wait 1");
            var atoms = Run.Data().atomIndexToObject;
            // atomIndexToObject is keyed from 1: atom 1 is the centre and atom 2 its H. Orienting
            // must point the centre-to-H bond along the camera's forward, away from the viewer,
            // within half a degree.
            Vector3 toH = atoms[2].transform.position - atoms[1].transform.position;
            Assert.True(Vector3.Angle(toH, Camera.main.transform.forward) < 0.5f);

            Run.Do("click " + row + "_highlightButton", "wait 1.2"); // centre, groups 1 (Br) and 2 (Cl) so far
            // Ids 5, 4, 3, 2 are listed from highest to lowest priority. At 1.2 s only the first
            // two are outlined, so the outlines come on one group at a time in that order.
            Assert.Equal(new[] { true, true, false, false }, new[] { 5, 4, 3, 2 }.Select(id => atoms[id].GetComponent<Outline>().enabled));
            Run.Do("wait 2");
            Assert.All(new[] { 5, 4, 3, 2 }, id => Assert.True(atoms[id].GetComponent<Outline>().enabled));
            // Br > Cl > F > H; with H away, Br -> Cl -> F runs anticlockwise: S.
            Assert.Equal("S", atoms[1].transform.Find("__RSLabel").GetComponent<TMPro.TMP_Text>().text);

            // Loading achiral file 1 must clear the rows and the R/S label and bring the hint
            // back.
            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            Assert.Equal(0, Actions.Find("ChiralButtonSpawner/_content").transform.childCount);
            Assert.True(Actions.Find("_noChiralHint").activeSelf);
            Assert.Null(Actions.Find("__RSLabel"));
        }

        [Fact]
        public void AnAchiralGhostLandedByTheChiralityCheckFollowsTheMolecule()
        {
            Run.Start();
            // Calling the chirality check directly on achiral file 1 must land the ghost. A later
            // drag that turns the molecule by more than 5 degrees must carry the ghost along.
            Run.Do("select _dropDownUIFilesMenu 1", "wait 1", "click _buttonSymmetryMirror", "wait 1",
                "call MirrorManager CheckMoleculeChirality", "wait 3");
            AssertLanded();
            Run.Do("mouse 960 540", "mouse down 0", "mouse 1040 540", "mouse up 0", "wait 1");
            Assert.True(Quaternion.Angle(Config.molecules.transform.rotation, Quaternion.identity) > 5f);
            AssertLanded();
        }

        [Fact]
        public void AutomaticOrientAndHighlightBothFinishAndTheRowsComeBackWhenThePanelIsEnabledAgain()
        {
            Run.Start();
            // Both flags are set before the load so that orienting and highlighting start on their
            // own; 4 s lets both finish.
            Run.Do("call ChiralCenterViewer autoOrientOnLoad true", "call ChiralCenterViewer autoHighlightOnLoad true",
                "select _dropDownUIFilesMenu 2", "wait 4");
            var atoms = Run.Data().atomIndexToObject;
            Assert.True(Vector3.Angle(atoms[2].transform.position - atoms[1].transform.position, Camera.main.transform.forward) < 0.5f);
            Assert.All(new[] { 5, 4, 3, 2 }, id => Assert.True(atoms[id].GetComponent<Outline>().enabled));

            var spawner = Actions.Find("ChiralButtonSpawner");
            // Turning the spawner off and on again must rebuild its single row within 0.1 s.
            spawner.SetActive(false);
            spawner.SetActive(true);
            Run.Do("wait 0.1");
            Assert.Equal(1, spawner.transform.Find("_content").childCount);
        }

        [Fact]
        public void FourOverlappingAtomsGetTheBestProperRotation()
        {
            // Atom 4 lies 0.1 A off the plane of 1 2 3, so the best fit puts all four within ~0.1 A.
            Run.Start();
            Run.Load(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "chiral_four_anchors.xyz"));
            Run.Do("click _buttonSymmetryMirror", "wait 1", "click _buttonSymmetryPairDebugger", "wait 2", "click _buttonSymmetryPairDebugger", "wait 2");
            Assert.All(new[] { 0, 1, 2, 3 }, i => Assert.True(Gap(i) < 0.015f));
        }

        [Fact]
        public void AReloadDuringAPairStepLeavesTheUiAndTheDragUsable()
        {
            Run.Start();
            // A new file is chosen while a pair step is running. After the reload to water (3
            // atoms), the canvas must be unlocked and both the drag rotation and the grab
            // transformer enabled again.
            Run.Do("select _dropDownUIFilesMenu 2", "wait 1", "click _buttonSymmetryMirror", "wait 1", "click _buttonOpen2DFilesBrowser",
                   "click _buttonSymmetryPairDebugger", "choose " + Run.Sample("02_water.xyz"), "wait 3");
            Assert.Equal(3, Run.Atoms().Count);
            Assert.True(UiUnlocked);
            Assert.True(Config.mouseDragRotate.enabled && Config.grabTransformer.enabled);
        }
    }
}
