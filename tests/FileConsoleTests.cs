/*
 * Tests that drive the running app through the host's scripted steps (click, type, toggle, select,
 * choose, submit, wait) and then check saved XYZ files, the active molecule's atoms and bonds, and
 * the command-block chat. Each test calls Run.Start first and reads state back through Run and
 * Host.Actions. The helpers read the chat log, send console lines, parse a saved file's bond
 * section and build paths in the save folder. Some tests delete their target file first, so a file
 * left by an earlier run cannot satisfy the existence checks.
 */
using System.IO;
using System.Linq;
using JALNORIO.SOLTETO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FileConsoleTests
    {
        /// <summary>
        /// Joins every message's text with newlines, so the EndsWith checks match the last lines of
        /// the log in the order they were posted.
        /// </summary>
        private static string Chat() => string.Join("\n", CommandBlock.Instance.messageDataSource.messages.Select(m => m.commandTexts));

        /// <summary>
        /// Each console line becomes one submit step on the command input field, and all of them
        /// run in the given order within a single Run.Do call.
        /// </summary>
        private static void Console(params string[] commands) =>
            Run.Do(commands.Select(c => "submit inputfieldCommandBlock " + c).ToArray());

        /// <summary>The lines after ":BOND" in a saved file, sorted.</summary>
        private static string[] Bonds(string file) => File.ReadAllLines(file).SkipWhile(l => l != ":BOND").Skip(1).OrderBy(l => l).ToArray();

        /// <summary>A file of the save folder, DefaultXYZFile in the user's documents.</summary>
        private static string Saved(string name) => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "DefaultXYZFile", name);

        /// <summary>
        /// Passes when the points are less than 0.001 apart; the failure message prints both
        /// vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{expected} != {actual}");

        [Fact]
        public void SaveAsXyzRenumbersMoleculeOneLikeMoleculeTwoAndReloads()
        {
            Run.Start();
            string saved = Saved("fc_order.xyz");
            // Needed because the check after the blank-name attempt expects this file not to
            // exist.
            if (File.Exists(saved)) File.Delete(saved);
            // Molecule 2 holds formaldehyde as C O H H; molecule 1 the same molecule as H C O H.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1", "toggle _toggleSwitchMolecule_1 on");
            // The load goes into molecule 1, because its toggle was switched on last.
            Run.Load(Path.Combine(Host.SceneBuilder.RepoRoot, "tests", "data", "formaldehyde_HCOH.xyz"));

            // Types a blank name, which the save must reject with a warning and no file.
            Run.Do("click _buttonSaveAsXYZFile", "type inputfieldFilename  ", "click _buttonConfirmXYZFile");
            Assert.Equal("Please enter a filename!", Host.Actions.Find("warningText").GetComponent<TMPro.TMP_Text>().text);
            Assert.False(File.Exists(saved));

            Run.Do("type inputfieldFilename fc_order", "click _buttonConfirmXYZFile");
            Assert.False(UIActionHandler.Instance.saveFilesUI.activeSelf);
            // A second file with the same name plus "_mark" is written beside the save.
            Assert.True(File.Exists(saved.Replace(".xyz", "_mark.xyz")));
            // Bond lines are tab-separated as first atom, second atom, order, sorted as strings;
            // the C=O bond keeps order 2.
            Assert.Equal(new[] { "1\t2\t2", "1\t3\t1", "1\t4\t1" }, Bonds(saved));
            Run.Do("click _buttonOpen2DFilesBrowser", "choose " + saved, "wait 1");
            // Numbered like molecule 2, the hydrogen at +x third, with the same bonds and orders.
            Assert.Equal(new[] { "C1", "O2", "H3", "H4" }, Run.Atoms().Select(a => a.name).ToArray());
            // H3 sitting at larger x than H4 shows the reload follows molecule 2's atom order.
            Assert.True(Run.Local("H3").x > Run.Local("H4").x);
            Assert.Equal(new[] { (1, 2), (1, 3), (1, 4) }, Run.Data().BondTypesView.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(2, Run.Drawn()[(1, 2)]);

            // The cancel path must clear the typed name and close the panel without saving.
            Run.Do("click _buttonSaveAsXYZFile", "type inputfieldFilename fc_never", "click _buttonCancelSaveXYZFile");
            Assert.Equal("", UIActionHandler.Instance.inputfieldFilename.text);
            Assert.False(UIActionHandler.Instance.saveFilesUI.activeSelf);
        }

        [Fact]
        public void SaveRenumberingOfSeveralSwapsKeepsEveryBond()
        {
            Run.Start();
            string saved = Saved("fc_swaps.xyz");
            // The same ethylene in two atom orders: molecule 1 C C H H H H with stated single bonds, molecule 2 H C H C H H.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1");
            Run.Load(Path.Combine(Host.SceneBuilder.RepoRoot, "tests", "data", "eth_perm.xyz"));
            Run.Do("toggle _toggleSwitchMolecule_1 on");
            Run.Load(Path.Combine(Host.SceneBuilder.RepoRoot, "tests", "data", "eth_tag.xyz"));
            Run.Do("click _buttonSaveAsXYZFile", "type inputfieldFilename fc_swaps", "click _buttonConfirmXYZFile");
            // Indices follow molecule 2's order (H C H C H H), so the C-C bond is written as 2-4.
            Assert.Equal(new[] { "1\t2\t1", "2\t4\t1", "2\t5\t1", "3\t4\t1", "4\t6\t1" }, Bonds(saved));
            // The C-C is stated single while its length reads double.
            Assert.Equal(new[] { "2\t4\t1" }, Bonds(saved.Replace(".xyz", "_mark.xyz")));
        }

        [Fact]
        public void SaveWithMoleculeTwoActiveWritesMoleculeOneAndLeavesTwoAlone()
        {
            Run.Start();
            string saved = Saved("fc_two.xyz");
            if (File.Exists(saved)) File.Delete(saved);
            // Selecting dropdown entry 1 while molecule 2 is active loads water into molecule 2.
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1", "select _dropDownUIFilesMenu 1", "wait 1");
            Run.Do("click _buttonSaveAsXYZFile", "type inputfieldFilename fc_two", "click _buttonConfirmXYZFile");
            // Molecule 1's formaldehyde: four atoms and three bonds; molecule 2's water keeps its bonds.
            var lines = File.ReadAllLines(saved);
            // ":BOND" at index 5 in a nine-line file leaves three bond lines after it.
            Assert.Equal(new[] { 5, 9 }, new[] { System.Array.IndexOf(lines, ":BOND"), lines.Length });
            Assert.Equal(new[] { (1, 2), (1, 3) }, Run.Data(1).BondTypesView.Keys.OrderBy(k => k).ToArray());
        }

        [Fact]
        public void ConsoleCommandsEditTheActiveMolecule()
        {
            Run.Start();
            Run.Do("click _buttonOpen2DCommandBlockWindow");
            // Both commands are submitted in one step; the move then runs over time, so the waits
            // below sample it partway and after it ends.
            Console("help", "move 3 (1,2,3) 2");
            Assert.Contains("=== Commands ===", Chat());
            Run.Do("wait 0.5");
            // On the way it stays on the straight line, then it ends at the typed local position.
            Vector3 start = new Vector3(0.936238f, -1.182532f, 0f), way = new Vector3(1, 2, 3) - start, now = Run.Local("H3") - start;
            // Projecting the offset on the path gives the fraction covered, which must lie between
            // 0.3 and 0.7; a near-zero cross product means no sideways drift.
            Assert.InRange(Vector3.Dot(now, way) / way.sqrMagnitude, 0.3f, 0.7f);
            Assert.True(Vector3.Cross(now, way).magnitude < 1e-3f);
            Run.Do("wait 1");
            Near(new Vector3(1, 2, 3), Run.Local("H3"));

            // Deleting H4 frees id 4 for the new N, so "bond 2-4, 3" makes a triple O-N bond; the
            // last two commands must fail with errors in the chat.
            Console("del 4", "atom N 0 2 0", "bond 2-4, 3", "frobnicate", "del 99");
            Assert.Equal(new[] { "C1", "O2", "H3", "N4" }, Run.Atoms().Select(a => a.name).ToArray());
            Near(new Vector3(0, 2, 0), Run.Local("N4"));
            Assert.Equal(3, Run.Drawn()[(2, 4)]);
            // The old C1-H4 bond must not carry over to the new atom 4.
            Assert.False(Run.Drawn().ContainsKey((1, 4)));
            Assert.EndsWith("[Done] bond N4-O2 = 3\n: frobnicate\n[Error] Invalid command. Type 'help'.\n: del 99\n[Error] delete: AtomID=99 not found.", Chat());
            Run.Do("toggle _toggleMeasureAction on");
            // In measure mode, picking atom 4 answers with its name.
            Assert.Equal("picked N4", Run.Do("pick 4").Trim());
        }

        [Fact]
        public void ConsoleAppliesALoadedCifSymmetryOperation()
        {
            Run.Start();
            Run.Load("methane_P-4.cif");
            Run.Do("click _buttonOpen2DCommandBlockWindow");
            // Applies matrix 1 with a one-cell shift, then the identity, then a matrix index the
            // loaded file lacks.
            Console("1 (1,0,0)", "0 (0,0,0)", "4 (0,0,0)");
            // -x,-y,z maps C (1/2,1/2,1/2) and H (0.626,0.626,0.626) into the home cell; (1,0,0) adds a = 5 Å.
            // The identity's images land on filled sites, so it adds nothing.
            var added = Run.Atoms().Skip(5).Select(a => a.localPosition).ToArray();
            Assert.Equal(2, added.Length);
            // C in the home cell is (1/2,1/2,1/2); shifted by (1,0,0) it becomes (3/2,1/2,1/2),
            // which times a = 5 gives (7.5, 2.5, 2.5).
            Near(new Vector3(7.5f, 2.5f, 2.5f), added[0]);
            Near(new Vector3(6.8707f, 3.1293f, 1.8707f), added[1]);
            Assert.EndsWith("[Done] Applied symmetry matrix 1 with offset (1, 0, 0)\n: 0 (0,0,0)\n[Done] Applied symmetry matrix 0 with offset (0, 0, 0)\n: 4 (0,0,0)\n[Error] Symmetry matrix 4 not found. Load a CIF file first.", Chat());
            // A new load starts from an empty record of filled sites.
            Run.Load("methane_P-4.cif");
            // Only the five loaded atoms remain after the reload, so the earlier additions are
            // gone.
            Assert.Equal(5, Run.Atoms().Count);
        }

        [Fact]
        public void SymmetryExampleTabsListTheirFilesAndARowClickLoadsIt()
        {
            Run.Start();
            Run.Do("click _achiralToggleTab");
            var row = Host.Actions.Find("AchiralFileList/recyclableScrollRect/Content/Cell(Clone)").GetComponent<MoleculeFileCell>();
            // The row shows the name with rich-text subscript tags.
            Assert.Equal("H<sub>2</sub>O", row.fileNameText.text);
            Run.Do("click AchiralFileList/recyclableScrollRect/Content/Cell(Clone)/loadButton", "wait 1");
            Assert.Equal(new[] { "O1", "H2", "H3" }, Run.Atoms().Select(a => a.name).ToArray());
            // The row whose file was loaded is tinted with this translucent colour.
            Assert.Equal(new Color(0.2f, 0.8f, 1f, 0.35f), Host.Actions.Find("AchiralFileList/recyclableScrollRect/Content/Cell(Clone)/background").GetComponent<UnityEngine.UI.Image>().color);

            Run.Do("click _chiralToggleTab", "click ChiralFileList/recyclableScrollRect/Content/Cell(Clone)/loadButton", "wait 1");
            // Switching to the chiral tab hides the achiral list.
            Assert.False(Host.Actions.Find("AchiralFileList").activeInHierarchy);
            Assert.Equal(new[] { "C1", "H2", "F3", "Cl4", "Br5" }, Run.Atoms().Select(a => a.name).ToArray());
        }
    }
}
