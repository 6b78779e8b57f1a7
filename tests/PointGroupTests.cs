/*
 * Checks point-group identification in two ways. Through the running scene, the examples button
 * fills an operation list whose class rows fold open, show symmetry-element visuals, and play
 * ghost animations. Separately, MoleculeData is built from hand-placed coordinates, and a
 * PointGroup is asked for its symbol and class table. The scene tests drive controls by path
 * strings, in which the number after # counts the shown cells in row order, headers and opened
 * items alike; opening a header therefore renumbers every row below it. The coordinate tests build
 * molecules from small helpers for single atoms, rings and inversion copies, and identify them
 * with a tolerance of 0.05.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;
using static JALNORIO.SOLTETO.PointGroup;

namespace Tests
{
    public class PointGroupTests
    {
        /// <summary>
        /// Path prefix for the operation list's cells; the test appends a row number and the part
        /// to press.
        /// </summary>
        const string Ops = "OperationListDataSource/scrollRect/Content/Cell(Clone)#";
        /// <summary>
        /// Path prefix for the example catalog's cells, used the same way as Ops.
        /// </summary>
        const string Examples = "PointGroupListDataSource.scrollRect/Content/Cell(Clone)#";

        /// <summary>
        /// The slot-0 molecule's transform, the parent under which element visuals named
        /// Ghost_SymVis_… are looked for.
        /// </summary>
        static Transform Molecule => FileIOReader.Instance.MoleculeConfigs[0].molecules.transform;
        /// <summary>
        /// Looked up anew on each use, so once the played ghost is destroyed, Find returns null and
        /// Assert.Null can see it is gone.
        /// </summary>
        static Transform Ghost => FileIOReader.Instance.MoleculeConfigs[0].atomsParentRoots.transform.Find("SymmetryGhost");

        /// <summary>The texts of the shown cells' labels of that name, in row order.</summary>
        static string[] Rows(string list, string label) =>
            Actions.Find(list).GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == label).Select(t => t.text).ToArray();

        /// <summary>
        /// Casting a Transform to its children lists only direct children, so visuals nested deeper
        /// are not counted.
        /// </summary>
        static List<Transform> Shown() => Molecule.Cast<Transform>().Where(t => t.name.StartsWith("Ghost_SymVis_")).ToList();

        /// <summary>
        /// A visual's name carries the class label, the element index and its shape (Axis, Plane or
        /// Center), so comparing names checks all three.
        /// </summary>
        static string[] Visuals() => Shown().Select(t => t.name).ToArray();

        // ---------- the jobs, through the scene ----------

        [Fact]
        public void LoadFillsOperationRowsThatFoldAndShowTheirElements()
        {
            Run.Start(); // formaldehyde, C2v
            // Opening the examples fills the operation list with one folded header per class, each
            // reading its element count followed by its label.
            Run.Do("click _buttonOpenPointGroupExamples");
            Assert.Equal(new[] { "1E", "1C<sub>2</sub>", "1σ<sub>v</sub>", "1σ<sub>d</sub>" }, Rows("OperationListDataSource", "headerLabel"));

            // Opening the C2 header inserts its single element as the next row, so the item
            // becomes cell 3.
            Run.Do($"click {Ops}2/headerPanel/headerButton");
            Assert.Equal(new[] { "C<sub>2</sub>" }, Rows("OperationListDataSource", "itemLabel"));
            // The axis button toggles: this click adds the axis visual, and the same click again
            // removes it.
            Run.Do($"click {Ops}3/itemPanel/axisButton");
            Assert.Equal(new[] { "Ghost_SymVis_C<sub>2</sub>_0_Axis" }, Visuals());
            Run.Do($"click {Ops}3/itemPanel/axisButton");
            Assert.Empty(Visuals());
            // Clicking an open header folds it, removing its item rows.
            Run.Do($"click {Ops}2/headerPanel/headerButton");
            Assert.Empty(Rows("OperationListDataSource", "itemLabel"));

            // A header's toggle shows every element of its class without opening the header; σd
            // has one element, so exactly one plane appears.
            Run.Do($"toggle {Ops}4/headerPanel/headerToggle on");
            Assert.Equal(new[] { "Ghost_SymVis_σ<sub>d</sub>_0_Plane" }, Visuals());
        }

        [Fact]
        public void ElementVisualsPassThroughAnOffCentreMoleculesCentre()
        {
            Run.Start();
            // LoadFileFromPath replaces the default molecule, and the wait lets the load finish
            // before the list is opened.
            Run.Do($"call FileIOReader LoadFileFromPath {Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "bf3_shift.xyz")}", "wait 1");
            Run.Do("click _buttonOpenPointGroupExamples");
            // With all headers folded, cells 2 to 6 are the class headers after 1E, so this
            // switches on the visuals of every non-identity class.
            for (int i = 2; i <= 6; i++) Run.Do($"toggle {Ops}{i}/headerPanel/headerToggle on");
            // BF3 (D3h) moved by (2,1,0.5) Å: every axis and plane goes through B at (2,0.5,1) in the root's frame.
            var shown = Shown();
            // The count checks that each class's elements were all created, not only the first.
            Assert.Equal(13, shown.Count);
            // The failure message names the visual and its position, so an off-centre element can
            // be identified.
            Assert.All(shown, t => Assert.True(Vector3.Distance(new Vector3(2, 0.5f, 1), t.localPosition) < 1e-3f, t.name + " " + t.localPosition));
        }

        [Fact]
        public void PlaysMoveAGhostThroughTheOperationAndRemoveIt()
        {
            Run.Start();
            // Checked right after the clicks, the ghost should be partway through the C2 half
            // turn, more than 10° from its start but short of 170°.
            Run.Do("click _buttonOpenPointGroupExamples", $"click {Ops}2/headerPanel/headerButton", $"click {Ops}3/itemPanel/playButton");
            Assert.InRange(Quaternion.Angle(Quaternion.identity, Ghost.localRotation), 10f, 170f);
            // Three seconds is enough for the turn to end and the ghost to be destroyed.
            Run.Do("wait 3");
            Assert.Null(Ghost);

            // CO2: the ∞ classes become sample rows; the inversion and a σv sample play.
            Run.Do($"call FileIOReader LoadFileFromPath {Path.Combine(Application.streamingAssetsPath, "PointGroup", "Dinfh_CO2.xyz")}", "wait 1");
            // For CO2 the infinite classes are listed with ∞ counts, and their rows offer sample
            // elements to show and play.
            Assert.Equal(new[] { "1E", "∞σv", "1i", "2C∞", "2S∞", "∞C2" }, Rows("OperationListDataSource", "headerLabel"));
            // Header 3 is the inversion class, and once it is open, cell 4 is its element, played
            // here at slow speed.
            Run.Do($"click {Ops}3/headerPanel/headerButton", $"click {Ops}4/itemPanel/slowPlayButton");
            var o = Ghost.Find("Ghost_O1");
            // The starting height of the O1 ghost, so the next check measures how far it has
            // moved.
            float y = o.localPosition.y;
            Run.Do("wait 0.5");
            // After half a second of slow inversion, O1 must have moved between 0.2 and 2 units
            // upward along y.
            Assert.InRange(o.localPosition.y - y, 0.2f, 2f);
            // The slow play needs well over 3 seconds; six more seconds let it finish and remove
            // the ghost.
            Run.Do("wait 6");
            Assert.Null(Ghost);
            // Header 2 is the σv class, and cell 3 becomes its sample element once that header is
            // open.
            Run.Do($"click {Ops}2/headerPanel/headerButton", $"click {Ops}3/itemPanel/playButton");
            Assert.NotNull(Ghost);
            Run.Do("wait 3");
            Assert.Null(Ghost);
            // Afterwards exactly the inversion centre and one σv plane are shown; the names are
            // sorted first so their creation order does not matter.
            Assert.Equal(new[] { "Ghost_SymVis_i_0_Center", "Ghost_SymVis_σ<sub>v</sub>_0_Plane" }, Visuals().OrderBy(n => n).ToArray());
        }

        [Fact]
        public void TheExampleCatalogFoldsAndLoadsItsFiles()
        {
            Run.Start();
            // The catalog's list is inactive until the examples button is pressed.
            Assert.False(Actions.Find("PointGroupListDataSource").activeInHierarchy);
            Run.Do("click _buttonOpenPointGroupExamples");
            // The catalog's headers follow GameDefinition.CATEGORYORDER, all starting folded with
            // no item rows.
            Assert.Equal(GameDefinition.CATEGORYORDER, Rows("PointGroupListDataSource", "headerLabel"));
            Assert.Empty(Rows("PointGroupListDataSource", "itemLabel"));
            // Opening the first category lists its three examples directly under it.
            Run.Do($"click {Examples}1/button");
            Assert.Equal(new[] { "C<sub>1</sub> — CHFClBr", "C<sub>i</sub> — meso-CHFCl–CHFCl", "C<sub>s</sub> — CH<sub>2</sub>FCl" },
                Rows("PointGroupListDataSource", "itemLabel"));
            // Cell 4 is the third example of the open first category; clicking it loads that file,
            // and the wait lets identification run.
            Run.Do($"click {Examples}4/button", "wait 1");
            Assert.Equal(Symbol.Cs, UnityEngine.Object.FindFirstObjectByType<AutoPointGroupIdentifier>().CurrentSymbol);
            // The operation list is rebuilt for the new group; Cs reads its plane as σh, as shown
            // here.
            Assert.Equal(new[] { "1E", "1σ<sub>h</sub>" }, Rows("OperationListDataSource", "headerLabel"));
            // Clicking the category header again folds its examples away.
            Run.Do($"click {Examples}1/button");
            Assert.Empty(Rows("PointGroupListDataSource", "itemLabel"));
        }

        /// <summary>
        /// The field names must match the JSON keys, since JsonUtility fills only serializable
        /// fields of the same name.
        /// </summary>
        [Serializable] class Result { public string fileName = null, symbol = null; }
        [Serializable] class Results { public List<Result> items = null; }

        [Fact]
        public void TheBatchClassifierWritesEachExampleWithItsSymbol()
        {
            Run.Start();
            // The results file is deleted first, so a file left by an earlier run cannot make the
            // checks pass.
            string json = Path.Combine(Application.dataPath, "BatchClassifyResults.json");
            File.Delete(json);
            // The batch classifier gets ten seconds to classify and write every example.
            Run.Do("call PointGroupBatchClassifier RunBatchClassify", "wait 10");
            var items = JsonUtility.FromJson<Results>(File.ReadAllText(json)).items;
            // One result is expected for each file in the PointGroup folder, so every file there
            // must be classified.
            Assert.Equal(Directory.GetFiles(Path.Combine(Application.streamingAssetsPath, "PointGroup")).Length, items.Count);
            // Each example's file name begins with its group's symbol and an underscore, as in
            // Dinfh_CO2.xyz; the reported symbol must match that prefix.
            Assert.All(items, r => Assert.StartsWith(r.symbol + "_", r.fileName));
        }

        [Fact]
        public void TheTestEntryLogsThePointGroup()
        {
            Run.Start();
            // Console output is redirected to capture the log, and the finally block restores it
            // even if the call throws.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { Run.Do("call UIUpdater TestMoleculePointGroup"); }
            finally { Console.SetOut(console); }
            // The test entry must log the default molecule's group, C2v.
            Assert.Contains("這個分子的對稱點群是：C2v", log.ToString());
        }

        // ---------- the identification rules, on hand-made coordinates (scene axes, y up) ----------

        /// <summary>The group, and its classes as the list's headers read ("1E 2C3 …").</summary>
        static (Symbol, string) Identify(IEnumerable<(string, Vector3)> atoms) => Identify(atoms, out _);

        /// <summary>
        /// Atoms are numbered in enumeration order, from 0. The class string joins each class's
        /// element count and key in table order, so methane gives "1E 8C&lt;sub&gt;3&lt;/sub&gt;
        /// 3C&lt;sub&gt;2&lt;/sub&gt; …".
        /// </summary>
        static (Symbol, string) Identify(IEnumerable<(string, Vector3)> atoms, out PointGroup pg)
        {
            var data = new MoleculeData();
            int i = 0;
            foreach (var (el, p) in atoms) data.AddOrUpdateAtom(new Atom(i++, el, p));
            pg = new PointGroup();
            pg.Setup(data);
            // 0.05 is the tolerance passed to identification; atoms must land within it for an
            // operation to count.
            var s = pg.IdentifyPointGroupSymbol(0.05);
            return (s, string.Join(" ", pg.SymmetryClassTable[s].Select(kv => kv.Value.Count + kv.Key)));
        }

        /// <summary>
        /// Concatenates any number of atom groups and returns only the symbol.
        /// </summary>
        static Symbol Sym(params IEnumerable<(string, Vector3)>[] parts) => Identify(parts.SelectMany(p => p)).Item1;

        /// <summary>
        /// A one-atom sequence, so that single atoms can be chained with Concat.
        /// </summary>
        static IEnumerable<(string, Vector3)> A(string el, float x, float y, float z) { yield return (el, new Vector3(x, y, z)); }

        /// <summary>n atoms on a circle of radius r around the y axis at height y, starting at phase degrees.</summary>
        static IEnumerable<(string, Vector3)> Ring(string el, int n, float r, float y, float phase = 0f) =>
            Enumerable.Range(0, n).Select(k => (el, Quaternion.AngleAxis(phase + 360f * k / n, Vector3.up) * new Vector3(r, y, 0f)));

        /// <summary>
        /// Adds the mirror image through the origin of each atom, making the origin a centre of
        /// inversion. The input is enumerated twice, so it must give the same atoms each time.
        /// </summary>
        static IEnumerable<(string, Vector3)> Inverted(IEnumerable<(string, Vector3)> atoms) =>
            atoms.Concat(atoms.Select(a => (a.Item1, -a.Item2)));

        [Fact]
        public void LowSymmetryGroupsGetTheirTables()
        {
            // Five different atoms around a carbon leave only the identity.
            Assert.Equal((Symbol.C1, "1E"), Identify(A("C", 0, 0, 0).Concat(A("H", 0, 1.09f, 0)).Concat(A("F", 1.27f, -0.45f, 0))
                .Concat(A("Cl", -0.83f, -0.59f, 1.45f)).Concat(A("Br", -0.91f, -0.65f, -1.58f))));
            // Three distinct atoms and their inverses share only an inversion centre.
            Assert.Equal((Symbol.Ci, "1E 1i"), Identify(Inverted(A("H", 1f, 0.2f, 0.3f).Concat(A("F", 0.3f, 1.1f, -0.4f)).Concat(A("Cl", -0.5f, 0.4f, 1.2f)))));
            // The two H atoms at y = ±0.9 mirror each other and the rest lie at y = 0, so the only
            // element is the plane y = 0.
            Assert.Equal((Symbol.Cs, "1E 1σ<sub>h</sub>"), Identify(A("C", 0, 0, 0).Concat(A("F", 0.3f, 0, 1.3f)).Concat(A("Cl", 1.5f, 0, -0.6f))
                .Concat(A("H", -0.5f, 0.9f, -0.4f)).Concat(A("H", -0.5f, -0.9f, -0.4f))));
        }

        [Fact]
        public void StraightMoleculesAreLinearGroups()
        {
            // A tilted axis, so the linear cases do not rely on lining up with a scene axis.
            var axis = new Vector3(0.3f, 0.8f, -0.5f).normalized;
            // HCN has different ends and is C∞v; OCO has equal ends about its centre and is D∞h.
            Assert.Equal(Symbol.Cinfv, Sym(new[] { ("H", -1.07f * axis), ("C", Vector3.zero), ("N", 1.16f * axis) }));
            Assert.Equal(Symbol.Dinfh, Sym(new[] { ("O", -1.16f * axis), ("C", Vector3.zero), ("O", 1.16f * axis) }));
        }

        [Fact]
        public void OneAxisGroupsByTheirPlanes()
        {
            // Turning the upper ring by 20° removes the vertical mirror planes and leaves C3; with
            // aligned rings the planes stay, giving C3v.
            Assert.Equal(Symbol.C3, Sym(Ring("H", 3, 1f, 0f), Ring("F", 3, 1.5f, 1f, 20f)));
            Assert.Equal(Symbol.C3v, Sym(Ring("H", 3, 1f, 0f), Ring("F", 3, 1.5f, 1f)));
            // trans-N2F2 lies in the plane y = 0, with an inversion centre and a C2 axis normal to
            // that plane: C2h.
            Assert.Equal(Symbol.C2h, Sym(Inverted(A("N", 0.61f, 0, 0).Concat(A("F", 0.98f, 0, 1.35f)))));
            // A flat pinwheel: C5 and σh make S5.
            Assert.Equal(Symbol.C5h, Sym(Ring("C", 5, 1.4f, 0f), Ring("H", 5, 2.4f, 0f, 15f)));
        }

        [Fact]
        public void DihedralGroupsByTheTwistOfTwoEnds()
        {
            // Two carbons on the y axis; the rings of H above and below, and their twist, set the
            // group.
            var carbons = A("C", 0, 0.77f, 0).Concat(A("C", 0, -0.77f, 0));
            // A 40° twist leaves only rotations (D3); 60° is staggered (D3d); 0° is eclipsed
            // (D3h).
            Assert.Equal(Symbol.D3, Sym(carbons, Ring("H", 3, 1.02f, 1.16f), Ring("H", 3, 1.02f, -1.16f, 40f)));
            Assert.Equal(Symbol.D3d, Sym(carbons, Ring("H", 3, 1.02f, 1.16f), Ring("H", 3, 1.02f, -1.16f, 60f)));
            Assert.Equal(Symbol.D3h, Sym(carbons, Ring("H", 3, 1.02f, 1.16f), Ring("H", 3, 1.02f, -1.16f)));

            // Allene along y with its C2' axes on x and z: the S4 elements lie on the C=C=C axis.
            var allene = A("C", 0, 0, 0).Concat(A("C", 0, 1.31f, 0)).Concat(A("C", 0, -1.31f, 0)).Concat(A("H", 0.66f, 1.87f, 0.66f))
                .Concat(A("H", -0.66f, 1.87f, -0.66f)).Concat(A("H", 0.66f, -1.87f, -0.66f)).Concat(A("H", -0.66f, -1.87f, 0.66f));
            // The out parameter exposes the PointGroup, so that the S4 elements it found can be
            // inspected.
            Assert.Equal(Symbol.D2d, Identify(allene, out var pg).Item1);
            // Every S4 element must lie along y, the C=C=C axis, not along the C2' axes on x and
            // z.
            Assert.All(pg.SymmetryClassTable[Symbol.D2d]["S<sub>4</sub>"], e => Assert.True(Mathf.Abs(e.Axis.y) > 0.99f));
        }

        [Fact]
        public void RotoreflectionWithoutPlanesIsS4()
        {
            // Four atoms at 90° steps whose heights alternate +h, −h. S4 about y carries each one
            // to the next, while C4 alone does not.
            IEnumerable<(string, Vector3)> Alternating(string el, float r, float h, float phase) => Enumerable.Range(0, 4)
                .Select(k => (el, Quaternion.AngleAxis(phase + 90f * k, Vector3.up) * new Vector3(r, k % 2 == 0 ? h : -h, 0f)));
            // The H set is turned by 20° so that no mirror plane or C2' axis fits both sets,
            // leaving only S4.
            Assert.Equal(Symbol.S4, Sym(Alternating("O", 1.1f, 0.8f, 0f), Alternating("H", 1.8f, 0.5f, 20f)));
        }

        [Fact]
        public void CubicAndIcosahedralGroups()
        {
            // s = 1.087/√3 puts H at s·(±1,±1,±1), 1.087 Å from the carbon; phi is the golden
            // ratio used for the icosahedron.
            float s = 1.087f / Mathf.Sqrt(3f), phi = (1f + Mathf.Sqrt(5f)) / 2f;
            // Four alternate corners of a cube form a tetrahedron around the carbon.
            var methane = A("C", 0, 0, 0).Concat(new[] { (1, 1, 1), (-1, -1, 1), (1, -1, -1), (-1, 1, -1) }.Select(v => ("H", s * new Vector3(v.Item1, v.Item2, v.Item3))));
            Assert.Equal((Symbol.Td, "1E 8C<sub>3</sub> 3C<sub>2</sub> 6S<sub>4</sub> 6σ<sub>d</sub>"), Identify(methane));
            // S at the origin with F at ±1.56 on each axis is octahedral SF6.
            Assert.Equal(Symbol.Oh, Sym(A("S", 0, 0, 0), Inverted(A("F", 1.56f, 0, 0).Concat(A("F", 0, 1.56f, 0)).Concat(A("F", 0, 0, 1.56f)))));
            // These six points and their inverses are the twelve vertices (0,±1,±phi) and their
            // cyclic shifts: a regular icosahedron.
            var icosahedron = new[] { (0f, 1f, phi), (1f, phi, 0f), (phi, 0f, 1f), (0f, -1f, phi), (-1f, phi, 0f), (phi, 0f, -1f) }
                .Select(v => ("B", new Vector3(v.Item1, v.Item2, v.Item3)));
            Assert.Equal(Symbol.Ih, Sym(Inverted(icosahedron)));
        }
    }
}
