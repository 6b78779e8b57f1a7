/*
 * Interface tests that each build a fresh scene, drive named controls through Run.Do and check the
 * GameObjects found by name. Lines such as "wait 1" advance time so loads and animations finish
 * before the asserts. Several tests switch between the two molecule slots to show that file,
 * style, tab, slider and measuring state are kept per slot and restored on return.
 */
using System.IO;
using System.Linq;
using Host;
using JALNORIO.SOLTETO;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

namespace Tests
{
    /// <summary>The view jobs: styles, axis, molecule slots, scale, panels, tabs, menu, haptics, notices, modes.</summary>
    public class ViewTests
    {
        /// <summary>
        /// Name lookup goes through Actions.Find, the same resolver the typed actions use.
        /// </summary>
        static GameObject Go(string name) => Actions.Find(name);
        static bool Shown(string name) => Go(name).activeInHierarchy;
        static Toggle Toggle(string name) => Go(name).GetComponent<Toggle>();
        static Color Colour(string name) => Go(name).GetComponent<Graphic>().color;

        [Fact]
        public void StylesApplyWhenToggledAndAfterEveryLoad()
        {
            Run.Start();
            Run.Do("toggle _toggleSpaceFillMode on");
            // Space fill scales an atom to 1.25, removes every bond and turns ball-and-stick off.
            Assert.Equal(1.25f, Go("C1").transform.localScale.x, 3);
            Assert.Empty(Run.Drawn());
            Assert.False(Toggle("_toggleBallStickMode").isOn);

            Run.Do("toggle _toggleWireFillMode on", "toggle _toggleHideHydrogenMode on");
            // Wire fill shrinks atoms to 0.5 and hides their renderers; hiding hydrogens leaves
            // only C1 and O2 active.
            Assert.Equal(0.5f, Go("C1").transform.localScale.x, 3);
            Assert.False(Go("C1").GetComponent<Renderer>().enabled);
            Assert.Equal(1, Assert.Single(Run.Drawn()).Value); // the C=O pair, one cylinder; C–H bonds off
            Assert.Equal(new[] { "C1", "O2" }, Run.Atoms().Select(a => a.name));
            // The toggle's own On and Off backgrounds follow its state.
            Assert.True(Shown("_toggleWireFillMode/Image/On Background"));
            Assert.False(Shown("_toggleWireFillMode/Image/Off Background"));

            // Loading dropdown row 1 reapplies both styles: only O1 stays active, and it is not
            // rendered.
            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            Assert.Equal(new[] { "O1" }, Run.Atoms().Select(a => a.name));
            Assert.False(Go("O1").GetComponent<Renderer>().enabled);
        }

        [Fact]
        public void AxisToggleShowsAndHidesTheActiveMoleculesAxis()
        {
            Run.Start();
            // Slot 1's axis is shown after start and hidden when the axis toggle is turned off.
            Assert.True(Shown("Molecule_1/Axis"));
            Run.Do("toggle _toggleSwitchAxis off");
            Assert.False(Shown("Molecule_1/Axis"));
        }

        [Fact]
        public void EachSlotKeepsItsFileStylesTabSliderAndMeasuring()
        {
            Run.Start();
            // Gives slot 1 a non-default state: file row 3, slider at 0.5, space fill, measuring
            // on, and the dihedral tab in the bond-order panel.
            Run.Do("select _dropDownUIFilesMenu 3", "wait 1", "slide _sliderAtomsAnimation 0.5", "toggle _toggleSpaceFillMode on", "toggle _toggleMeasureAction on",
                "click _toggleBondOrderAndAngleData", "click _allDihedralToggleTab");

            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1");
            Assert.Equal(4, Run.Atoms(1).Count); // the empty slot loaded the file its dropdown row shows
            // Slot 2 starts at the defaults: ball-and-stick, no measuring, no slider, dropdown row
            // 0.
            Assert.True(Toggle("_toggleBallStickMode").isOn);
            Assert.False(FileIOReader.Instance.RaycastDetectorDistance);
            Assert.False(Shown("_sliderAtomsAnimation"));
            Assert.Equal(0, Go("_dropDownUIFilesMenu").GetComponent<Dropdown>().value);

            // Returning to slot 1 restores every setting made above, including the open dihedral
            // panel and slot 1's three atoms.
            Run.Do("toggle _toggleSwitchMolecule_1 on");
            Assert.Equal(3, Go("_dropDownUIFilesMenu").GetComponent<Dropdown>().value);
            Assert.True(Shown("_sliderAtomsAnimation"));
            Assert.Equal(0.5f, Go("_sliderAtomsAnimation").GetComponent<Slider>().value);
            Assert.True(Toggle("_toggleSpaceFillMode").isOn);
            Assert.True(FileIOReader.Instance.RaycastDetectorDistance);
            Assert.True(Shown("_allDihedralDataPanel"));
            Assert.False(Shown("_allAngleDataPanel"));
            Assert.Equal(3, Run.Atoms(0).Count);
        }

        [Fact]
        public void RibbonStaysWithItsSlot()
        {
            Run.Start();
            // Ribbon mode turned on for the row 5 file in slot 1 stays off in slot 2, where the
            // first atom is still rendered.
            Run.Do("select _dropDownUIFilesMenu 5", "wait 1", "toggle _toggleRibbonMode on", "toggle _toggleSwitchMolecule_2 on", "wait 1");
            Assert.False(Toggle("_toggleRibbonMode").isOn);
            Assert.True(Run.Atoms(1)[0].GetComponent<Renderer>().enabled);

            Run.Do("toggle _toggleSwitchMolecule_1 on");
            // Back in slot 1, ribbon is on again and can still be changed.
            Assert.True(Toggle("_toggleRibbonMode").isOn);
            Assert.True(Toggle("_toggleRibbonMode").interactable);
        }

        [Fact]
        public void AHeaderPickReturnsToTheActiveSlotsOwnFile()
        {
            // A folder named Example_babelFormat gives the preset list with its header rows.
            Host.SceneBuilder.Build();
            // The preset files are copies of two samples under preset names, in a temporary folder
            // that replaces the streaming assets path.
            string dir = Path.Combine(Application.temporaryCachePath, "Example_babelFormat");
            Directory.CreateDirectory(Path.Combine(dir, "Molecules"));
            File.Copy(Run.Sample("01_formaldehyde.xyz"), Path.Combine(dir, "Molecules", "Benzene.xyz"), true);
            File.Copy(Run.Sample("02_water.xyz"), Path.Combine(dir, "Molecules", "D-Glucose.xyz"), true);
            Application.streamingAssetsPath = dir;
            FrameRunner.RunSeconds(1f);

            // Slot 1 loads row 3 (3 atoms); slot 2 then loads its own shown row (4 atoms).
            Run.Do("select _dropDownUIFilesMenu 3", "wait 1", "toggle _toggleSwitchMolecule_2 on", "wait 1");
            Assert.Equal(4, Run.Atoms(1).Count);
            // Row 0 is a header, so the pick is undone: the dropdown goes back to row 1, slot 2's
            // file, and neither slot reloads.
            Run.Do("select _dropDownUIFilesMenu 0", "wait 1");
            Assert.Equal(1, Go("_dropDownUIFilesMenu").GetComponent<Dropdown>().value);
            Assert.Equal(4, Run.Atoms(1).Count);
            Assert.Equal(3, Run.Atoms(0).Count);
        }

        [Fact]
        public void ScaleSliderScalesAboutTheCentroidAndALoadResetsIt()
        {
            Run.Start();
            var mol = Go("Molecule_1").transform;
            Vector3 Centroid() => Run.Atoms().Aggregate(Vector3.zero, (s, a) => s + a.position) / Run.Atoms().Count;
            var before = Centroid();
            Run.Do("slide moleculeScaleSlider 0.75");
            Assert.Equal("1.69x", Go("valueLabel").GetComponent<TMPro.TMP_Text>().text);
            // The label compares the scale with the base of 0.1: 0.1687 / 0.1 = 1.687, shown as
            // "1.69x". The atoms' centroid stays put.
            Assert.Equal(0.1687f, mol.localScale.x, 3);
            Assert.True(Vector3.Distance(before, Centroid()) < 1e-4f);

            Run.Do("select _dropDownUIFilesMenu 1", "wait 1");
            // A new load resets both the label and the scale.
            Assert.Equal("1.00x", Go("valueLabel").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal(0.1f, mol.localScale.x, 4);
        }

        [Fact]
        public void TabKeyAndSecondaryButtonHideAndShowTheUiAndPanelsFold()
        {
            Run.Start();
            Run.Do("key Tab");
            // Tab hides both the action UI and the bond type panel; the secondary button brings
            // the UI back at full scale.
            Assert.False(Shown("UIActionHandler"));
            Assert.False(Shown("BondTypePanelManager"));
            Run.Do("xr secondaryButton");
            Assert.True(Shown("UIActionHandler"));
            Assert.Equal(Vector3.one, Go("GeometryMeasurementPanelManager").transform.localScale);
            // Hidden and shown again within the 0.3 s animation: the second press wins.
            Input.HostKey(KeyCode.Tab);
            FrameRunner.RunSeconds(0.1f);
            Input.HostKey(KeyCode.Tab);
            FrameRunner.RunSeconds(0.5f);
            Assert.True(Shown("UIActionHandler"));

            // Group 1's panel starts open. A click on header 2 opens group 2, and toggleButton
            // folds panelContent.
            Assert.True(Shown("groupPanel_1"));
            Assert.False(Shown("groupPanel_2"));
            Run.Do("click groupHeader_2", "click toggleButton");
            Assert.True(Shown("groupPanel_2"));
            Assert.False(Shown("panelContent"));
        }

        [Fact]
        public void TabsShowTheirPanelsAndColourTheSelectedTab()
        {
            Run.Start();
            Run.Do("click _angleToggleTab");
            Assert.True(Shown("_panelAngle"));
            Assert.False(Shown("_panelDistance"));
            // The selected tab turns light green and an unselected tab's text turns gray.
            Assert.Equal(new Color(0.6f, 1f, 0.6f), Colour("_angleToggleTab"));
            Assert.Equal(Color.gray, Colour("_distanceToggleTab/Text"));

            Run.Do("click _toggleBondOrderAndAngleData", "click _allAngleToggleTab");
            Assert.True(Shown("_bondOrderAndAngleDataPanel"));
            Assert.False(Shown("_dataAndMeasurementPanel"));
            Assert.True(Shown("_allAngleDataPanel"));
            Assert.False(Shown("_bondOrderPanel"));
            // In the bond-order panel the top tab turns dark gray and the selected sub-tab's text
            // turns black.
            Assert.Equal(new Color(0.25f, 0.25f, 0.25f), Colour("_toggleBondOrderAndAngleData"));
            Assert.Equal(Color.black, Colour("_allAngleToggleTab/Text"));
        }

        [Fact]
        public void MenuButtonShowsAndHidesTheVrMenu()
        {
            Run.Start();
            Assert.False(Shown("_vrMenuUIPanel"));
            // Each press of the menu button flips the VR menu panel.
            Run.Do("xr menu");
            Assert.True(Shown("_vrMenuUIPanel"));
            Run.Do("xr menu");
            Assert.False(Shown("_vrMenuUIPanel"));
        }

        [Fact]
        public void AClickOnAMappedControlPulsesTheClickingController()
        {
            Run.Start();
            var right = Go("Right Controller").GetComponent<XRBaseController>();
            // toggleButton makes no pulse; the angle tab does, (0.5, 0.1), on the right controller
            // only.
            Run.Do("click toggleButton");
            Assert.Null(right.LastHapticImpulse);
            Run.Do("click _angleToggleTab");
            Assert.Equal((0.5f, 0.1f), right.LastHapticImpulse);
            Assert.Null(Go("Left Controller").GetComponent<XRBaseController>().LastHapticImpulse);
        }

        [Fact]
        public void WarningShowsForItsTimeAndLoadingShowsProgress()
        {
            Run.Start();
            // Confirming with no filename shows the warning, and it is gone once 3 seconds have
            // passed.
            Run.Do("click _buttonSaveAsXYZFile", "click _buttonConfirmXYZFile");
            Assert.True(Shown("warningPanel"));
            Assert.Equal("Please enter a filename!", Go("warningText").GetComponent<TMPro.TMP_Text>().text);
            Run.Do("wait 3");
            Assert.False(Shown("warningPanel"));

            // Setting the value directly and stepping only 4 frames catches the load before it
            // ends, while the progress text shows a percentage.
            Go("_dropDownUIFilesMenu").GetComponent<Dropdown>().value = 1;
            for (int i = 0; i < 4; i++) FrameRunner.Step();
            Assert.True(Shown("LoadingUI/root"));
            Assert.Matches(@"^Loading\.\.\. \d+%$", Go("progressText").GetComponent<TMPro.TMP_Text>().text);
            Run.Do("wait 1");
            Assert.False(Shown("LoadingUI/root"));
        }

        [Fact]
        public void ViewAndReactionTogglesSetTheGameMode()
        {
            Run.Start();
            // The view and reaction toggles each set the game state. Loading row 0 returns to view
            // mode and makes the reaction toggle unusable again.
            Assert.False(Toggle("_toggleReactionMode").interactable); // only a CIF load enables reaction mode
            Run.Do("select _dropDownUIFilesMenu 4", "wait 1", "toggle _toggleReactionMode on");
            Assert.Equal(GameManager.CurrentStateOfTheGame.ReactionMode, GameManager.Instance.GetCurrentState());
            // View off then on, and reaction off then on, each end in that toggle's own mode.
            Run.Do("toggle _toggleViewMode off", "toggle _toggleViewMode on");
            Assert.Equal(GameManager.CurrentStateOfTheGame.ViewMode, GameManager.Instance.GetCurrentState());
            Run.Do("toggle _toggleReactionMode off", "toggle _toggleReactionMode on");
            Assert.Equal(GameManager.CurrentStateOfTheGame.ReactionMode, GameManager.Instance.GetCurrentState());
            Run.Do("select _dropDownUIFilesMenu 0", "wait 1");
            Assert.Equal(GameManager.CurrentStateOfTheGame.ViewMode, GameManager.Instance.GetCurrentState());
            Assert.False(Toggle("_toggleReactionMode").interactable);
        }
    }
}
