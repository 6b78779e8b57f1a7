/*
 * Tests measuring by driving picks, tab clicks, typed fields and row buttons through Run.Do, then
 * reading the result back from the scene by hierarchy path: label texts, line renderers, meshes
 * and the texts of list cells. Tests that need the four-carbon chain start the program and then
 * load it through StartWith, which runs 1.5 seconds of frames so the load has finished before the
 * next command. Positions are compared in chemical coordinates through Chem. Atoms are addressed
 * by their key in atomIndexToObject, which starts at 1 in these files. Slot 0 is molecule 1 and
 * slot 1 is molecule 2.
 */
using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The measuring jobs, run with the controller ray and the panels. Expected values are worked out
    /// by hand from the files: formaldehyde (start-up sample), the HCN trajectory, and
    /// tests/data/c4_chain.xyz (C-C 1.54 Å, C-C-C 111°, C-C-C-C dihedral 60°).
    /// </summary>
    public class MeasureTests
    {
        /// <summary>
        /// Paths of the first cell of each list for molecule 1; the tests add #1, #2 or #3 to pick
        /// among several cells that share the name Cell(Clone).
        /// </summary>
        private const string DistanceRow = "_distanceRecyclableScrollRect_1/Content/Cell(Clone)";
        private const string BondRows = "_bondRecyclableScrollRect_1/Content/Cell(Clone)";
        private const string AutoAngleRows = "_autoAngleRecyclableScrollRect_1/Content/Cell(Clone)";
        private const string AutoDihedralRow = "_autoDihedralRecyclableScrollRect_1/Content/Cell(Clone)";

        [Fact]
        public void TwoPicksGiveALabelADashedLineAndARowWithTheBondType()
        {
            Run.Start();
            Run.Do("toggle _toggleMeasureAction on", "pick 1", "pick 2");
            // C at z = -0.603171, O at 0.601829: 1.205 Å, a double bond.
            Assert.Equal(new[] { "1.20 Å" }, Labels());
            // Single() also requires exactly one dashed line under the molecule. Its two positions
            // make one straight segment between the picked atoms.
            Assert.Equal(2, Actions.Find("Molecule_1/Dashed Lines").GetComponentsInChildren<LineRenderer>().Single().positionCount);
            Assert.Equal("C1-O2", Text(DistanceRow + "/atomsNamePairingLabel"));
            // The bond type field shows 2 because C=O in the start-up sample is double.
            Assert.Equal("2", Field(DistanceRow + "/bondTypeInputfield"));
        }

        [Fact]
        public void ThreeAndFourPicksGiveAngleAndDihedralWithTheirVisualsAndRows()
        {
            StartWith(C4Chain);
            // Each tab click switches the tool's mode, so the three picks form one angle and the
            // four picks that follow form one dihedral.
            Run.Do("toggle _toggleMeasureAction on", "click _angleToggleTab", "pick 1", "pick 2", "pick 3",
                "click _dihedralAngleToggleTab", "pick 1", "pick 2", "pick 3", "pick 4");
            Assert.Equal(new[] { "Angle = 111.00°", "Dihedral = 60.00°" }, Labels());
            var visual = Actions.Find("Molecule_1/AngleVisual_1").transform;
            // The arc is drawn with 41 points and each leg with 2, so a change in arc resolution
            // changes this count.
            Assert.Equal(41, visual.Find("AngleArc").GetComponent<LineRenderer>().positionCount);
            Assert.Equal(2, visual.Find("AngleLeg_BC").GetComponent<LineRenderer>().positionCount);
            // Front and back faces have their own vertices, so every normal is a unit vector.
            var normals = Actions.Find("Molecule_1/DihedralPlanes_Molecule_1_0/Plane_BCD").GetComponent<MeshFilter>().sharedMesh.normals;
            // 8 normals means four vertices for each of the two faces.
            Assert.Equal(8, normals.Length);
            Assert.All(normals, n => Assert.Equal(1f, n.magnitude, 3));
            Assert.Equal("C1-C2-C3", Text("_angleRecyclableScrollRect_1/Content/Cell(Clone)/atomsNamePairingLabel"));
            // The dihedral row's label joins the atom names and the value with a comma.
            Assert.Equal("C1-C2-C3-C4,60.00", Text("_dihedralRecyclableScrollRect_1/Content/Cell(Clone)/atomsNamePairingLabel"));
        }

        [Fact]
        public void RemovingARowTakesItsOwnLabelLineOrVisualAndTheToolForgetsIt()
        {
            StartWith(C4Chain);
            // Removing the only distance row must also remove its label, its dashed line and the
            // tool's record of the pair.
            Run.Do("toggle _toggleMeasureAction on", "pick 1", "pick 2", $"click {DistanceRow}/removeButton");
            Assert.Empty(Labels());
            // The label is back, hidden, in molecule 1's own pool.
            Assert.Equal(5, Actions.Find("Molecule_1/Texts").transform.childCount);
            Assert.Empty(Actions.Find("Molecule_1/Dashed Lines").GetComponentsInChildren<LineRenderer>());
            Assert.Empty(RaycastDetector.Instance.distanceTool.ActiveDistances);

            // Angles 2-3-4 and 1-2-3, the first removed, then 1-2-4: each visual keeps its own name,
            // and removing 1-2-4 leaves exactly the visual of 1-2-3, whose second leg points at C3.
            const string angleRows = "_angleRecyclableScrollRect_1/Content/Cell(Clone)";
            // Trace: 2-3-4 is row 1 and 1-2-3 row 2. Removing #1 leaves 1-2-3 as #1, and 1-2-4
            // then becomes #2, so the later click on #2 removes 1-2-4.
            Run.Do("click _angleToggleTab", "pick 2", "pick 3", "pick 4", "pick 1", "pick 2", "pick 3",
                $"click {angleRows}#1/removeButton", "pick 1", "pick 2", "pick 4");
            // Two distinct names show that the new visual did not take the name of one still in
            // use after a row was removed.
            Assert.Equal(2, AngleVisuals().Select(t => t.name).Distinct().Count());
            Run.Do($"click {angleRows}#2/removeButton");
            var leg = AngleVisuals().Single().Find("AngleLeg_BC").GetComponent<LineRenderer>();
            // In this file the direction from C2 to C3 is local +x, so the remaining leg's
            // direction shows it belongs to 1-2-3; a leg toward C4 would point elsewhere.
            Assert.Equal(Vector3.right, (leg.GetPosition(1) - leg.GetPosition(0)).normalized);
            Assert.Equal(new[] { "Angle = 111.00°" }, Labels());
        }

        [Fact]
        public void ARemovedDihedralCanBeMeasuredAgainAndAReloadTakesAngleAndDihedralRows()
        {
            StartWith(C4Chain);
            // The dihedral is measured, removed by its row button and measured again on the same
            // four atoms. Both labels showing proves the removed dihedral was forgotten rather
            // than refused as a duplicate.
            Run.Do("toggle _toggleMeasureAction on", "click _dihedralAngleToggleTab", "pick 1", "pick 2", "pick 3", "pick 4",
                "click _dihedralRecyclableScrollRect_1/Content/Cell(Clone)/removeButton", "pick 1", "pick 2", "pick 3", "pick 4",
                "click _angleToggleTab", "pick 1", "pick 2", "pick 3");
            Assert.Equal(new[] { "Angle = 111.00°", "Dihedral = 60.00°" }, Labels());

            // Reloading the same file into the slot must clear every label, angle visual and angle
            // or dihedral row.
            Load(C4Chain);
            Assert.Empty(Labels());
            Assert.Empty(AngleVisuals());
            Assert.Equal(0, Rows("_angleRecyclableScrollRect_1"));
            Assert.Equal(0, Rows("_dihedralRecyclableScrollRect_1"));
        }

        [Fact]
        public void ATypedDistanceMovesTheAtomsAndNonsenseIsRefused()
        {
            Run.Start();
            // Typing a distance moves the atoms to that separation in chemical units.
            Run.Do("toggle _toggleMeasureAction on", "pick 1", "pick 2", $"type {DistanceRow}/distanceInputfield 1.5");
            Assert.Equal(1.5f, Vector3.Distance(Chem(1), Chem(2)), 3);
            // The hydrogens move with the carbon (C-H 1.101 Å), and the C=O cylinders span 1.5 Å.
            Assert.Equal(1.101f, Vector3.Distance(Chem(1), Chem(3)), 3);
            // A Unity cylinder mesh is two units tall, so a y scale of 0.75 spans the 1.5 Å bond.
            Assert.Equal(0.75f, Run.Data().bondObjects[(1, 2)][0].transform.localScale.y, 3);
            Assert.Equal(new[] { "1.50 Å" }, Labels());

            // "abc" does not parse and -1 is negative; both are refused, and the field falls back
            // to the current 1.50.
            Run.Do($"type {DistanceRow}/distanceInputfield abc", $"type {DistanceRow}/distanceInputfield -1");
            Assert.Equal("1.50", Field(DistanceRow + "/distanceInputfield"));
            // Focusing the field and typing on the keyboard is a second input route, and it
            // applies the same change.
            Run.Do($"click {DistanceRow}/distanceInputfield", "keyboard 1.3");
            Assert.Equal(1.3f, Vector3.Distance(Chem(1), Chem(2)), 3);

            Run.Do($"type {DistanceRow}/bondTypeInputfield 2.5");
            Assert.Equal("Invalid bond type input: 2.5. Only 1, 1.5, 2, or 3 are allowed.", Text("warningText"));
            // The refused 2.5 leaves the stored double bond in the field.
            Assert.Equal("2", Field(DistanceRow + "/bondTypeInputfield"));
        }

        [Fact]
        public void ADihedralEditLandsOnTheTypedValue()
        {
            StartWith(C4Chain);
            // In c4_chain the automatic dihedral list has one row, C1-C2-C3-C4, so the unsuffixed
            // path names it.
            Run.Do($"type {AutoDihedralRow}/tMP_InputField 90");
            Assert.Equal(90f, DihedralAngleCalculator.DihedralDegrees(Chem(1), Chem(2), Chem(3), Chem(4)), 2);
            // The C3-C4 length stays 1.54 Å, so the edit turned the moving side rather than
            // stretching a bond.
            Assert.Equal(1.54f, Vector3.Distance(Chem(3), Chem(4)), 3);
            Assert.Equal("90.00", Field(AutoDihedralRow + "/tMP_InputField"));
        }

        [Fact]
        public void AnAngleEditTurnsARingOnTheMovingSideWholeAndARingBondsDihedralIsRefused()
        {
            StartWith(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "ring_substituent.xyz"));
            // Row #1 of the automatic angle list is C1-C2-C3 in this file, as the next assertion
            // measures.
            Run.Do($"type {AutoAngleRows}#1/tMP_InputField 100");
            Assert.Equal(100f, AngleCalculator.AngleDegrees(Chem(1), Chem(2), Chem(3)), 2);
            // The cyclopropane ring on C3 turns with it, so its bonds keep 1.51 A.
            Assert.All(new[] { (3, 4), (3, 5), (4, 5) }, b => Assert.Equal(1.51f, Vector3.Distance(Chem(b.Item1), Chem(b.Item2)), 3));

            // C3-C4 lies in the ring: the row C2-C3-C4-C5 keeps 180 and no atom moves.
            var before = Enumerable.Range(1, 5).Select(i => Chem(i)).ToArray();
            // Row #3 is the dihedral across the ring bond named in the comment above.
            Run.Do($"type {AutoDihedralRow}#3/tMP_InputField 150");
            Assert.Equal("180.00", Field(AutoDihedralRow + "#3/tMP_InputField"));
            // Vector3 arrays are compared element by element, so any movement of any of the five
            // atoms fails the test.
            Assert.Equal(before, Enumerable.Range(1, 5).Select(i => Chem(i)).ToArray());
        }

        [Fact]
        public void AnAngleEditKeepsDoubleBondCylindersAtTheMoleculeScale()
        {
            Run.Start();
            // In formaldehyde row #1 is the angle at C1 between O2 and H3.
            Run.Do($"type {AutoAngleRows}#1/tMP_InputField 110");
            Assert.Equal(110f, AngleCalculator.AngleDegrees(Chem(2), Chem(1), Chem(3)), 2);
            // 0.15 apart at scale 1, so 0.015 at the molecule's scale 0.1.
            var co = Run.Data().bondObjects[(1, 2)];
            // The two cylinders of the double bond are compared by local position, which is
            // already at the molecule's scale.
            Assert.Equal(0.015f, Vector3.Distance(co[0].transform.localPosition, co[1].transform.localPosition), 4);
        }

        [Fact]
        public void SecondMoleculeRowsUseTheirOwnMoleculesBondsAndAtoms()
        {
            Run.Start();
            // A distance is made on molecule 1 before the switch to slot 2, so both molecules have
            // a distance row.
            Run.Do("toggle _toggleMeasureAction on", "pick 1", "pick 2", "toggle _toggleSwitchMolecule_2 on", "wait 1");
            Load(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "stated_bonds.xyz"));
            Run.Do("toggle _toggleMeasureAction on", "pick 1", "pick 2");
            // The same C1-O2 is stated single here and is a double in molecule 1.
            const string row2 = "_distanceRecyclableScrollRect_2/Content/Cell(Clone)";
            // The row for molecule 2 reads that molecule's stated bond type, not molecule 1's.
            Assert.Equal("1", Field(row2 + "/bondTypeInputfield"));

            Run.Do("toggle _toggleSwitchMolecule_1 on", "wait 1", $"type {row2}/distanceInputfield 1.4");
            // The molecule 2 row is edited while molecule 1 is shown. Only slot 1's atoms move,
            // and slot 0 keeps the file's 1.205 Å.
            Assert.Equal(1.4f, Vector3.Distance(Chem(1, 1), Chem(2, 1)), 3);
            Assert.Equal(1.205f, Vector3.Distance(Chem(1), Chem(2)), 3);
        }

        [Fact]
        public void APairOnATrajectoryPlotsDistanceAndBondOrderOverTime()
        {
            Run.Start();
            Run.Do("select _dropDownUIFilesMenu 3", "wait 1", "toggle _toggleMeasureAction on", "pick 2", "pick 3");
            // C-N is 1.156, 1.22, 1.28 Å at t = 0, 1, 2: distance axis 1..2, bond axis 0..3, time by 0.2.
            var labels = Actions.Find("DistanceGraph2D/labelRoot").GetComponentsInChildren<TMP_Text>().Select(t => t.text);
            // The labels read as the distance axis ticks (1, 2), then the bond axis ticks (0 to
            // 3), then eleven time ticks from 0 to 2 in steps of 0.2.
            Assert.Equal("1 2 0 1 2 3 0 0.2 0.4 0.6 0.8 1 1.2 1.4 1.6 1.8 2", string.Join(" ", labels));
            // On the 800x380 canvas (margin 40): the key point of t = 1 at x 400, y 40 + 300 * 0.22;
            // the bond track triple (top, y 340) until t = 1.5 (x 580), then double (y 240).
            var graph = Actions.Find("DistanceGraph2D").GetComponent<DistanceGraph2D>();
            // The pixel buffer is a private field, so it is read by reflection. It is indexed row
            // by row as y * 800 + x.
            var pixels = (Color[])typeof(DistanceGraph2D).GetField("_pixels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(graph);
            // Plot width 800 - 2 * 40 = 720, so t = 1 of 0..2 is x = 40 + 360 = 400. Distance 1.22
            // on the 1..2 axis is y = 40 + 300 * 0.22 = 106.
            Assert.Equal(new Color(1f, 0.9f, 0.2f, 1f), pixels[106 * 800 + 400]);
            // x 300 is t = 260 / 720 * 2 ≈ 0.72, before the change at 1.5. Triple is the top of
            // the 0..3 axis, y = 40 + 300 = 340.
            Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 1f), pixels[340 * 800 + 300]);
            // x 700 is t ≈ 1.83, after the change. Double is y = 40 + 300 * 2 / 3 = 240.
            Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 1f), pixels[240 * 800 + 700]);

            // Seven seconds get whole-second time ticks, not 71 ticks 0.1 apart.
            Load(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "two_atoms_7s.xyz"));
            Run.Do("pick 1", "pick 2");
            labels = Actions.Find("DistanceGraph2D/labelRoot").GetComponentsInChildren<TMP_Text>().Select(t => t.text);
            // Over 0..7 s the time axis has eight whole-second labels.
            Assert.Equal("1 2 0 1 2 3 0 1 2 3 4 5 6 7", string.Join(" ", labels));

            // With thousand separators the 0.2 steps keep one decimal.
            Run.Do("call DistanceGraph2D timeThousandSeparators true");
            Load(Run.Sample("04_HCN_trajectory.xyz"));
            Run.Do("pick 2", "pick 3");
            labels = Actions.Find("DistanceGraph2D/labelRoot").GetComponentsInChildren<TMP_Text>().Select(t => t.text);
            // EndsWith skips the distance and bond axis labels and checks only the time ticks.
            Assert.EndsWith("0.0 0.2 0.4 0.6 0.8 1.0 1.2 1.4 1.6 1.8 2.0", string.Join(" ", labels));
        }

        [Fact]
        public void BondRowsSelectOutlineAndRedrawTheirBondAndABondPickSelectsItsRow()
        {
            Run.Start();
            // Formaldehyde has three bonds, C=O and two C-H, so there is one row each.
            Assert.Equal(3, Rows("_bondRecyclableScrollRect_1"));
            Assert.Equal("O2 2", Text(BondRows + "#1/atomBText") + " " + Field(BondRows + "#1/tMP_InputField"));
            // Selecting a row outlines both of its atoms and every cylinder of the bond, and tints
            // the row background.
            Run.Do($"click {BondRows}#1/button");
            Assert.True(Outlined(Atom(1)) && Outlined(Atom(2)) && !Outlined(Atom(3)));
            Assert.All(Run.Data().bondObjects[(1, 2)], b => Assert.True(Outlined(b)));
            Assert.True(Tinted(BondRows + "#1/background"));

            Run.Do($"type {BondRows}#1/tMP_InputField 1.5");
            // 1.5: one solid cylinder and one drawn as five dashes.
            var co = Run.Data().bondObjects[(1, 2)];
            // At order 1.5 the first cylinder keeps its renderer, and the second is hidden and
            // shown as DashSegment children.
            Assert.Equal(new[] { true, false }, co.Select(b => b.GetComponent<Renderer>().enabled));
            Assert.Equal(5, co[1].transform.Cast<Transform>().Count(t => t.name == "DashSegment"));
            // 4 is not an allowed order, so the field and the stored bond type stay at 1.5.
            Run.Do($"type {BondRows}#1/tMP_InputField 4");
            Assert.Equal("1.5", Field(BondRows + "#1/tMP_InputField"));
            Assert.Equal(1.5f, Run.Data().bondTypes[(1, 2)]);

            // With the measure tool on, picking the bond 1-3 selects its row #2 and clears #1, and
            // makes no measure label.
            Run.Do("toggle _toggleMeasureAction on", "pick 1-3");
            Assert.True(Tinted(BondRows + "#2/background") && !Tinted(BondRows + "#1/background"));
            Assert.True(Outlined(Run.Data().bondObjects[(1, 3)][0]));
            Assert.Empty(Labels());
        }

        [Fact]
        public void AutomaticListsHaveARowPerBondedTripleAndQuadrupleThatSelectsAndEdits()
        {
            StartWith(C4Chain);
            // The chain C1-C2-C3-C4 has two bonded triples, so there are two automatic angle rows
            // and one dihedral row.
            Assert.Equal(2, Rows("_autoAngleRecyclableScrollRect_1"));
            Assert.Equal("C2 C3 C4 111.00", string.Join(" ", new[] { "atomAText", "atomBText", "atomCText" }
                .Select(n => Text($"{AutoAngleRows}#2/{n}"))) + " " + Field(AutoAngleRows + "#2/tMP_InputField"));
            Assert.Equal("C1-C2-C3-C4 60.00", Text(AutoDihedralRow + "/atomsNamePairingLabel") + " " + Field(AutoDihedralRow + "/tMP_InputField"));

            // Clicking the dihedral cell itself outlines all four of its atoms.
            Run.Do($"click {AutoDihedralRow}");
            Assert.All(Enumerable.Range(1, 4), i => Assert.True(Outlined(Atom(i))));
            Run.Do($"click {AutoAngleRows}#2/button");
            // Selecting the angle row clears the dihedral's outlines, so C1 is no longer outlined
            // while C4 is.
            Assert.True(!Outlined(Atom(1)) && Outlined(Atom(4)) && Tinted(AutoAngleRows + "#2/background"));

            Run.Do($"type {AutoAngleRows}#1/tMP_InputField 100");
            Assert.Equal(100f, AngleCalculator.AngleDegrees(Chem(1), Chem(2), Chem(3)), 2);
            Assert.Equal("100.00", Field(AutoAngleRows + "#1/tMP_InputField"));

            Load(Run.Sample("01_formaldehyde.xyz"));
            // Formaldehyde's three angles all meet at C, two O-C-H and one H-C-H, so the list is
            // rebuilt with three rows.
            Assert.Equal(3, Rows("_autoAngleRecyclableScrollRect_1"));
        }

        // ---------- helpers ----------

        private static string C4Chain => Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "c4_chain.xyz");

        /// <summary>
        /// Starts the program and then loads the given file in place of the start-up sample.
        /// </summary>
        private static void StartWith(string file)
        {
            Run.Start();
            Load(file);
        }

        /// <summary>
        /// Calls the reader directly rather than through Run.Do, and runs 1.5 seconds of frames so
        /// that loading and list rebuilding finish.
        /// </summary>
        private static void Load(string path)
        {
            FileIOReader.Instance.LoadFileFromPath(path);
            FrameRunner.RunSeconds(1.5f);
        }

        /// <summary>The measure labels shown on a molecule, sorted.</summary>
        private static string[] Labels(string molecule = "Molecule_1") =>
            Actions.Find(molecule + "/Texts").GetComponentsInChildren<TMP_Text>().Select(t => t.text).OrderBy(s => s).ToArray();

        /// <summary>
        /// Only direct children of Molecule_1 are scanned, which is where the angle visuals are
        /// looked for.
        /// </summary>
        private static Transform[] AngleVisuals() =>
            Actions.Find("Molecule_1").transform.Cast<Transform>().Where(t => t.name.StartsWith("AngleVisual")).ToArray();

        /// <summary>
        /// Only active cells are counted, because the list can keep inactive Cell(Clone) objects
        /// under Content.
        /// </summary>
        private static int Rows(string list) =>
            Actions.Find(list + "/Content").transform.Cast<Transform>().Count(t => t.name == "Cell(Clone)" && t.gameObject.activeSelf);

        private static string Text(string path) => Actions.Find(path).GetComponent<TMP_Text>().text;

        private static string Field(string path) => Actions.Find(path).GetComponent<TMP_InputField>().text;

        /// <summary>
        /// A row counts as tinted when its background image has any alpha.
        /// </summary>
        private static bool Tinted(string path) => Actions.Find(path).GetComponent<UnityEngine.UI.Image>().color.a > 0f;

        /// <summary>
        /// Slot 0 is the default, so atom lookups read molecule 1 unless a slot is given.
        /// </summary>
        private static GameObject Atom(int id, int slot = 0) => Run.Data(slot).atomIndexToObject[id];

        /// <summary>
        /// Converts the atom's local position back to chemical axes, so expected values can be
        /// written as in the files.
        /// </summary>
        private static Vector3 Chem(int id, int slot = 0) => AtomsManager.Instance.UnityToChemical(Atom(id, slot).transform.localPosition);

        /// <summary>
        /// The pattern match is false when there is no Outline component, so a missing outline
        /// counts as not outlined.
        /// </summary>
        private static bool Outlined(GameObject go) => go.GetComponent<Outline>() is Outline o && o.enabled;
    }
}
