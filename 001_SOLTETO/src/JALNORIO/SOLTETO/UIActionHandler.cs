/*
 * Drives the two-molecule viewer's control panel. It wires Unity buttons, toggles, sliders,
 * dropdowns and the command field to action values, and forwards each one through NotifyObservers
 * from the Subject base. Awake builds the singleton and the control-to-action maps.
 * UIInitialization must run after it to fill the file dropdown, register every listener and seed
 * one saved UI state per molecule. The molecule pair and the render-style toggles behave as radio
 * groups, and tab buttons switch panels and colours. Switching molecule saves the current control
 * values and restores the other molecule's, with handlers held off by _isRestoringUIState while
 * values are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static JALNORIO.SOLTETO.UIDefinition;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Single scene instance reached through Instance. Its notices carry UiButtonAction,
    /// UiToggleAction or UiGeneralAction values, sometimes with a bool, int or float payload.
    /// </summary>
    public class UIActionHandler : Subject
    {
        /// <summary>
        /// Whole-panel group switched by SetUIInteractable; when it is unassigned, that call does
        /// nothing.
        /// </summary>
        [Header("=== UI Groups ===")]
        [SerializeField]
        private CanvasGroup _uiCanvasGroup;

        /// <summary>
        /// One saved control snapshot per molecule, keyed 0 or 1 like FileIOReader's
        /// ActiveMoleculeIndex. UIInitialization seeds both keys, and each molecule switch
        /// overwrites the key of the molecule being left before the other key is applied.
        /// </summary>
        private readonly Dictionary<int, MoleculeUIState> _moleculeUIStates =
            new Dictionary<int, MoleculeUIState>();

        /// <summary>
        /// True only while ApplyUIState writes saved values back to the controls. The toggle and
        /// file-dropdown handlers return early during that time instead of treating the writes as
        /// user input.
        /// </summary>
        private bool _isRestoringUIState;

        [SerializeField]
        private Dropdown _dropDownUIFilesMenu;
        /// <summary>
        /// For each dropdown row: true when the row cannot be chosen, which covers both '---'
        /// headers and preset names with no matching file; false for a loadable row. A row missing
        /// from this map passes the unselectable checks below as if it were loadable.
        /// </summary>
        private Dictionary<int, bool> _isCategoryItem = new();
        /// <summary>
        /// Names of the loadable rows in dropdown order, cleared and rebuilt by every
        /// UIInitialization call.
        /// </summary>
        private List<string> _actualFilesOnly = new();
        public Transform[] atomsGroup = new Transform[2];

        /// <summary>
        /// Rotation-order picker; UIInitialization attaches its listener and then hides it.
        /// </summary>
        [Header("=== Dropdowns ===")]
        [SerializeField]
        public Dropdown _dropDownUISymmetryOrder;

        /// <summary>
        /// Reaction-coordinate slider, set to a 0 to 1 range. ApplyUIState shows it only for a
        /// molecule whose data has more than one frame.
        /// </summary>
        [Header("==== Incale2D Input Section ====")]
        [SerializeField]
        public Slider _sliderAtomsAnimation;

        [SerializeField]
        public Slider _sliderVibrationAmplitude;

        [SerializeField]
        private TMP_Text _labelVibrationAmplitude;

        [Header("=== Visualization Toggles ===")]
        public Toggle _toggleAtomsNames;

        [SerializeField]
        private Toggle _toggleMeasureAction;
        /// <summary>
        /// View-mode and reaction-mode toggles notify through the generic path of OnToggleChanged
        /// and are saved in each molecule's snapshot.
        /// </summary>
        public Toggle _toggleViewMode;
        public Toggle _toggleReactionMode;

        [SerializeField]
        private Toggle _toggleSwitchMolecule_1;

        [SerializeField]
        private Toggle _toggleSwitchMolecule_2;

        [SerializeField]
        private Toggle _toggleSwitchAxis;

        /// <summary>
        /// Ball-and-stick, space-fill, wireframe and ribbon form one exclusive group in
        /// OnToggleChanged; ribbon is optional and is skipped wherever it is null.
        /// </summary>
        [Header("=== Render Style Toggles ===")]
        public Toggle _toggleHideHydrogenMode;
        public Toggle _toggleBallStickMode;
        public Toggle _toggleSpaceFillMode;
        public Toggle _toggleWireFillMode;
        public Toggle _toggleRibbonMode;

        /// <summary>
        /// Shown only while the current molecule has an active ghost mirror; see
        /// UpdateMirrorButtonsVisibility.
        /// </summary>
        [Header("=== Mirror Mode Toggles ===")]
        public Toggle _mirrorToggleWireFillMode;

        [Header("=== Symmetry Buttons ===")]
        [SerializeField]
        public Button _buttonSymmetryRotation;

        [SerializeField]
        public Button _buttonSlowSymmetryRotation;

        [SerializeField]
        public Button _buttonSymmetryRotationCancel;

        [SerializeField]
        public Button _buttonSymmetryMirror;

        [SerializeField]
        public Button _buttonSymmetryMirrorCancel;

        [SerializeField]
        public Button _buttonSymmetryPairDebugger;

        [SerializeField]
        public Button _buttonSymmetryPairDebuggerRevert;

        [SerializeField]
        public Button _buttonSendCommandMessage;

        [Header("=== File I/O Buttons ===")]
        [SerializeField]
        public Button _buttonCloseCommandBlockWindow;

        [SerializeField]
        public Button _buttonSaveAsXYZFile;

        [SerializeField]
        public Button _buttonConfirmXYZFile;

        [SerializeField]
        public Button _buttonCancelSaveXYZFile;

        [SerializeField]
        public Button _buttonOpenPointGroupExamples;

        [Header("=== Data Panel Top Tabs ===")]
        [SerializeField]
        private Button _distanceToggleTab;

        [SerializeField]
        private Button _angleToggleTab;

        [SerializeField]
        private Button _dihedralAngleToggleTab;

        public Button _toggleDataAndMeasurement;
        public Button _toggleBondOrderAndAngleData;

        /// <summary>
        /// Tab currently shown in each tab group. The button handler compares against these to
        /// ignore a click on the tab already open, and the UI snapshot stores the first two.
        /// </summary>
        private UIDefinition.UiButtonAction _currentMeasurementTab =
            UIDefinition.UiButtonAction.ToggleDistanceTab;
        private UIDefinition.UiButtonAction _currentBondOrderDataTab =
            UIDefinition.UiButtonAction.ToggleDataAndMeasurementTab;
        private UIDefinition.UiButtonAction _currentFileBrowserTab =
            UIDefinition.UiButtonAction.ToggleAchiralTab;
        /// <summary>
        /// Top tabs (file browser and data/bond-order) use a dark fill with white text when
        /// selected. Bottom tabs (measurement and bond-order sub tabs) use a light green fill with
        /// black text when selected, and grey text otherwise.
        /// </summary>
        private Color _topTabSelectedColor = new Color(0.25f, 0.25f, 0.25f);
        private Color _topTabUnselectedColor = new Color(0.85f, 0.85f, 0.85f);
        private Color _topTabSelectedTextColor = Color.white;
        private Color _topTabUnselectedTextColor = Color.black;
        private Color _bottomTabSelectedColor = new Color(0.6f, 1f, 0.6f);
        private Color _bottomTabUnselectedColor = new Color(0.85f, 0.85f, 0.85f);
        private Color _bottomTabSelectedTextColor = Color.black;
        private Color _bottomTabUnselectedTextColor = Color.gray;

        [Header("=== Bond Order Sub Tabs ===")]
        public Button _bondOrderToggleTab;
        public Button _allAngleToggleTab;
        public Button _allDihedralToggleTab;

        [SerializeField]
        public Button _buttonOpen2DFilesBrowser;

        [SerializeField]
        public Button _buttonOpen2DCommandBlockWindow;

        [SerializeField]
        public Button _buttonCloseApplication;

        [Header("=== Achiral Tabs ===")]
        public Button _achiralToggleTab;
        public Button _chiralToggleTab;

        [Header("=== Command Menu Window ===")]
        public TMP_InputField inputfieldCommandBlock;
        public TMP_InputField inputfieldFilename;

        [Header("=== Switch Left-Right Panel ===")]
        [SerializeField]
        public Button _buttonSwapDisplays;

        // View file
        public float molecule1CurrentValue;
        public float molecule2CurrentValue;
        /// <summary>
        /// Range and start value of the reaction-coordinate slider. They are applied in
        /// UIInitialization, and the default value is reused in the default molecule snapshot.
        /// </summary>
        public const int SLIDER_MAX_VALUE = 1;
        public const int SLIDER_MIN_VALUE = 0;
        public const int SLIDER_DEFAULT_VALUE = 0;
        /// <summary>
        /// Control-to-action tables built in Awake. The haptic setup and every register method walk
        /// these, so a control left out of them gets neither a listener nor a UIHapticResponder.
        /// </summary>
        private Dictionary<Toggle, UiToggleAction> _toggleMap;
        private Dictionary<Button, UiButtonAction> _buttonMap;

        /// <summary>
        /// Command window root, hidden by UIInitialization until an OpenWindow button notice is
        /// handled elsewhere.
        /// </summary>
        public GameObject commandBlockUI;
        public GameObject saveFilesUI;

        [Header("=== Data Panel & Bond Order ===")]
        [SerializeField]
        private GameObject _panelDistance;

        [SerializeField]
        private GameObject _panelAngle;

        [SerializeField]
        private GameObject _panelDihedral;

        [SerializeField]
        private GameObject _dataAndMeasurementPanel;

        [SerializeField]
        private GameObject _bondOrderAndAngleDataPanel;

        [SerializeField]
        private GameObject _bondOrderPanel;

        [SerializeField]
        private GameObject _allAngleDataPanel;

        [SerializeField]
        private GameObject _allDihedralDataPanel;

        /// <summary>
        /// The point-group container, operation panel and VR menu all start hidden after
        /// UIInitialization.
        /// </summary>
        [SerializeField]
        public GameObject _pointGroupContainer;

        [SerializeField]
        public GameObject _operationPanel;

        [SerializeField]
        public GameObject _vrMenuUIPanel;

        // Show file browser for achiral or chiral

        public GameObject _achiralContentPanel;
        public GameObject _chiralContentPanel;

        /// <summary>
        /// Set by the first Awake to run and never cleared here; later copies destroy themselves.
        /// </summary>
        public static UIActionHandler Instance { get; private set; }

        /// <summary>
        /// Last loadable file-dropdown row chosen for each molecule, at index 0 or 1. A pick of a
        /// header or missing-file row jumps back to the entry for the active molecule.
        /// </summary>
        private readonly int[] _lastValidDropdownIndex = new int[2];

        // 開關整個 UI 是否可互動
        public void SetUIInteractable(bool isInteractable)
        {
            if (_uiCanvasGroup != null)
                _uiCanvasGroup.interactable = isInteractable;
        }

        /// <summary>
        /// Maps a loadable dropdown row to its index in the filesName list given to
        /// UIInitialization. Header and missing-file rows have no entry, so a lookup on them fails
        /// and nothing is loaded.
        /// </summary>
        private Dictionary<int, int> _uiIndexToFileIndex = new Dictionary<int, int>();
        /// <summary>
        /// Rotation order taken from the symmetry dropdown as row index plus one. It stays 2 until
        /// the dropdown first reports a change.
        /// </summary>
        public int _dropdownSymmetryOrder = 2;

        /// <summary>
        /// A second copy destroys its own GameObject and returns before building any map, so only
        /// the kept instance ever registers listeners.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            // Both maps below are built with collection initializers, which call Add. Two fields
            // referring to the same control would therefore throw here, so each listed field needs
            // its own object.
            Instance = this;

            // =====================
            //   註冊 Buttons
            // =====================

            _buttonMap = new Dictionary<Button, UiButtonAction>
            {
                // Rotation/Mirror
                { _buttonSymmetryRotation, UiButtonAction.SymmetryRotation },
                { _buttonSlowSymmetryRotation, UiButtonAction.SlowSymmetryRotation },
                { _buttonSymmetryRotationCancel, UiButtonAction.SymmetryRotationCancel },
                { _buttonSymmetryMirror, UiButtonAction.SymmetryMirror },
                { _buttonSymmetryMirrorCancel, UiButtonAction.SymmetryMirrorCancel },
                { _buttonSymmetryPairDebugger, UiButtonAction.SymmetryPairDebugger },
                { _buttonSymmetryPairDebuggerRevert, UiButtonAction.SymmetryPairDebuggerRevert },
                // File
                { _buttonOpen2DFilesBrowser, UiButtonAction.OpenFileBrowser },
                { _buttonSendCommandMessage, UiButtonAction.SendCommand },
                { _buttonCloseCommandBlockWindow, UiButtonAction.CloseWindow },
                { _buttonOpen2DCommandBlockWindow, UiButtonAction.OpenWindow },
                { _buttonSaveAsXYZFile, UiButtonAction.SaveAsXyzFile },
                { _buttonConfirmXYZFile, UiButtonAction.ConfirmSaveXyzFile },
                { _buttonCancelSaveXYZFile, UiButtonAction.CancelSaveXyzFile },
                { _buttonOpenPointGroupExamples, UiButtonAction.OpenPointGroupExamples },
                // Panels & Tabs
                { _achiralToggleTab, UiButtonAction.ToggleAchiralTab },
                { _chiralToggleTab, UiButtonAction.ToggleChiralTab },
                { _distanceToggleTab, UiButtonAction.ToggleDistanceTab },
                { _angleToggleTab, UiButtonAction.ToggleAngleTab },
                { _dihedralAngleToggleTab, UiButtonAction.ToggleDihedralAngleTab },
                { _toggleDataAndMeasurement, UiButtonAction.ToggleDataAndMeasurementTab },
                { _toggleBondOrderAndAngleData, UiButtonAction.ToggleBondOrderAndAngleDataTab },
                { _bondOrderToggleTab, UiButtonAction.ToggleBondOrderTab },
                { _allAngleToggleTab, UiButtonAction.ToggleAllAngleTab },
                { _allDihedralToggleTab, UiButtonAction.ToggleAllDihedralTab },
                // Others
                { _buttonCloseApplication, UiButtonAction.CloseApplication },
                { _buttonSwapDisplays, UiButtonAction.SwapDisplays },
            };

            // =====================
            //   註冊 Toggles
            // =====================

            _toggleMap = new Dictionary<Toggle, UiToggleAction>
            {
                { _toggleAtomsNames, UiToggleAction.ToggleAtomLabels },
                { _toggleMeasureAction, UiToggleAction.ToggleBondDistances },
                { _toggleViewMode, UiToggleAction.ToggleViewMode },
                { _toggleReactionMode, UiToggleAction.ToggleReactionMode },
                { _toggleSwitchMolecule_1, UiToggleAction.ToggleMolecule1 },
                { _toggleSwitchMolecule_2, UiToggleAction.ToggleMolecule2 },
                { _toggleSwitchAxis, UiToggleAction.HandleSwitchAxisToggle },
                { _toggleHideHydrogenMode, UiToggleAction.ToggleHideHydrogenMode },
                { _toggleSpaceFillMode, UiToggleAction.ToggleSpaceFillMode },
                { _toggleWireFillMode, UiToggleAction.ToggleWireFrameMode },
                { _mirrorToggleWireFillMode, UiToggleAction.ToggleMirrorWireFrameMode },
                { _toggleBallStickMode, UiToggleAction.ToggleBallStickMode },
                { _toggleRibbonMode, UiToggleAction.ToggleRibbonMode },
            };

            // Gives each mapped button and toggle one UIHapticResponder. The GetComponent check
            // stops a control that already has one from getting a second.
            foreach (var btn in _buttonMap.Keys)
            {
                if (btn != null && btn.GetComponent<UIHapticResponder>() == null)
                    btn.gameObject.AddComponent<UIHapticResponder>();
            }

            foreach (var toggle in _toggleMap.Keys)
            {
                if (
                    toggle != null
                    && toggle.GetComponent<UIHapticResponder>() == null
                )
                    toggle.gameObject.AddComponent<UIHapticResponder>();
            }

            // Keeps the handler, its maps and its listeners alive across scene loads, matching the
            // static Instance that other code uses to reach it.
            DontDestroyOnLoad(gameObject);
        }

        // selectedFileIndex: 預設打開的檔案索引
        // filesName: 所有檔案的名稱
        // isManualList: 是否使用手動清單?
        public void UIInitialization(
            int selectedFileIndex,
            List<string> filesName,
            bool isManualList
        )
        {
            // Populate dropdown ui, Current use in Panel I
            _dropDownUIFilesMenu.onValueChanged.RemoveAllListeners();
            // Listeners are removed before the options are rebuilt, so neither the rebuild nor the
            // later value assignment runs OnFileDropdownChanged. All three row tables are cleared,
            // so a repeated call starts from empty rather than mixing two lists.
            _dropDownUIFilesMenu.ClearOptions();
            _isCategoryItem.Clear();
            _actualFilesOnly.Clear();
            _uiIndexToFileIndex.Clear();

            // Resets the reaction slider to its start value and 0 to 1 range. Any listener left
            // from an earlier call is still attached at this point, because RegisterSlider only
            // replaces it further down.
            if (_sliderAtomsAnimation != null)
            {
                _sliderAtomsAnimation.value = SLIDER_DEFAULT_VALUE;
                _sliderAtomsAnimation.minValue = SLIDER_MIN_VALUE;
                _sliderAtomsAnimation.maxValue = SLIDER_MAX_VALUE;
            }

            // The amplitude slider spans 0 to 3 and starts at 1. Its label is written here
            // directly instead of waiting for the slider listener, which RegisterSlider attaches
            // only later.
            if (_sliderVibrationAmplitude != null)
            {
                _sliderVibrationAmplitude.minValue = 0f; // ✅ 最左邊靜止0~1
                _sliderVibrationAmplitude.maxValue = 3f; // ✅ 最右邊振幅是 3 倍
                _sliderVibrationAmplitude.value = 1f; // ✅ 預設 1 倍振幅

                // ✅ 強制一開始更新文字
                if (_labelVibrationAmplitude != null)
                    _labelVibrationAmplitude.text =
                        $"Amplitude: {_sliderVibrationAmplitude.value:0.00}";
            }

            List<Dropdown.OptionData> optionsUI = new();

            // In the preset list, a row starting with '---' is a header, and a preset name is
            // loadable only if filesName holds it under a case-insensitive match. Example: with
            // filesName ["benzene.xyz", "Test.pdb"], row 0 is a header, row 1 'Benzene.xyz' maps
            // to file 0, row 21 'Test.pdb' maps to file 1, and every other file row is
            // unselectable.
            if (isManualList)
            {
                // ================================================
                //  依內容分段（以 --- 開頭的項目為分類標題，找不到的檔案也不可選）
                // ================================================
                string[] presetMoleculeFilesName =
                {
                    "--- Essentials-Sugar ---",
                    "Benzene.xyz",
                    "D-Galactose.xyz",
                    "D-Glucose.xyz",
                    "D-Mannose.xyz",
                    "D-Xylose.xyz",
                    "L-Fucose.xyz",
                    "N-acetyl-D-Neuraminic.xyz",
                    "N-acetyl-D-Galactosamine.xyz",
                    "N-acetyl-D-Glucosamine.xyz",
                    "SodiumBicarbonate.xyz",
                    "MagnesiumSulfate.xyz",
                    "--- Diels-Alder ---",
                    "DielsAlder_1.xyz",
                    "cyclopentadiene_endo.xyz",
                    "cyclopentadiene_endo2.xyz",
                    "cyclopentadiene_exo.xyz",
                    "cyclopentadiene_exo2.xyz",
                    "--- Solid-State Chem ---",
                    "1G_output.xyz",
                    "1Y_output.xyz",
                    "Test.pdb",
                    "1CRN.pdb",
                    "ala_phe_ala.pdb",
                };

                foreach (var item in presetMoleculeFilesName)
                {
                    bool isCatHeader = item.StartsWith("---");
                    optionsUI.Add(new Dropdown.OptionData(item));
                    // The row index is read after Add, so it equals the position the dropdown
                    // gives this option once AddOptions runs.
                    int uiIdx = optionsUI.Count - 1;

                    if (isCatHeader)
                    {
                        _isCategoryItem[uiIdx] = true;
                        continue;
                    }

                    // FindIndex returns the first match. If filesName holds two names that differ
                    // only by case, the earlier one wins; -1 means the file is absent.
                    int actualIdx = filesName.FindIndex(fn =>
                        string.Equals(fn, item, StringComparison.OrdinalIgnoreCase)
                    );

                    if (actualIdx >= 0)
                    {
                        _isCategoryItem[uiIdx] = false;
                        _uiIndexToFileIndex[uiIdx] = actualIdx;
                        _actualFilesOnly.Add(item);
                    }
                    else
                    {
                        // Missing files stay visible in the list but are flagged like headers, so
                        // a pick of one is reverted by OnFileDropdownChanged.
                        _isCategoryItem[uiIdx] = true;
                    }
                }
            }
            else
            {
                // Without the preset list, each file gets its own row and row i maps to file i.
                // Nothing is flagged, and an empty filesName gives an empty dropdown.
                for (int i = 0; i < filesName.Count; i++)
                {
                    var name = filesName[i];
                    optionsUI.Add(new Dropdown.OptionData(name));
                    _isCategoryItem[i] = false;
                    _uiIndexToFileIndex[i] = i;
                    _actualFilesOnly.Add(name);
                }
            }
            _dropDownUIFilesMenu.AddOptions(optionsUI);

            // 找規劃表裡面的檔案的下拉選單位置
            int initialUIIndex = 0;

            // Finds the row whose file index equals selectedFileIndex. If none matches,
            // initialUIIndex stays 0.
            foreach (var kvp in _uiIndexToFileIndex)
            {
                if (kvp.Value == selectedFileIndex)
                {
                    initialUIIndex = kvp.Key;
                    break;
                }
            }

            // 保底：如果在規劃表裡面的檔案沒有在下拉選單中選到...
            if (_isCategoryItem.ContainsKey(initialUIIndex) && _isCategoryItem[initialUIIndex])
            {
                // If the chosen row is unselectable, the first entry the mapping enumerates is
                // used instead. This happens, for example, when selectedFileIndex was not found
                // and row 0 is a preset header. With no loadable rows at all, the row is left
                // unchanged.
                foreach (var kvp in _uiIndexToFileIndex)
                {
                    initialUIIndex = kvp.Key;
                    break;
                }
            }

            // Remembered so a later pick of a header or missing-file row can snap the dropdown
            // back to this entry; each molecule keeps its own.
            _lastValidDropdownIndex[0] = _lastValidDropdownIndex[1] = initialUIIndex;
            // Assigned while the dropdown has no listener, so no FileDropdownChanged notice goes
            // out for the initial row.
            _dropDownUIFilesMenu.value = initialUIIndex;
            _dropDownUIFilesMenu.RefreshShownValue();

            RegisterFileDropdownListener();

            // 設定對稱軸階數
            _dropDownUISymmetryOrder.onValueChanged.RemoveAllListeners();
            _dropDownUISymmetryOrder.RefreshShownValue();
            // Row i selects rotation order i+1 and sets the ghost RotationAnimator's target angle
            // to 360 divided by that order, using integer arithmetic. Row 1 gives order 2 and 180,
            // row 4 gives order 5 and 72, and row 6 gives order 7 and 51 with the fraction
            // dropped. RotationManager.Instance and its ghost are read each time the listener
            // fires, so they must exist by then.
            _dropDownUISymmetryOrder.onValueChanged.AddListener(uiIndex =>
            {
                _dropdownSymmetryOrder = uiIndex + 1; // dropdown index 0 對應軸次 1
                RotationManager.Instance.ghostInstance.GetComponent<RotationAnimator>().targetAngle =
                    360 / _dropdownSymmetryOrder; // 示意旋轉的目標角度
            });
            _dropDownUISymmetryOrder.gameObject.SetActive(false);

            // These walk the maps built in Awake, so Awake must have run first. Because they run
            // before the assignments below, every value change that follows passes through the
            // registered handlers.
            RegisterToggles();
            RegisterButtons();
            RegisterInputFields();
            RegisterSlider();

            // Assigned after registration, so each isOn change here runs OnToggleChanged and sends
            // its notice as a click would; an assignment that leaves the value unchanged sends
            // nothing. Ball-and-stick is left on so the render-style group starts with exactly one
            // member on.
            _toggleMeasureAction.isOn = false;

            _toggleBallStickMode.isOn = true;
            _toggleSpaceFillMode.isOn = false;
            _toggleWireFillMode.isOn = false;
            if (_mirrorToggleWireFillMode != null)
            {
                _mirrorToggleWireFillMode.isOn = false;
                _mirrorToggleWireFillMode.gameObject.SetActive(false);
            }

            // 根據當前活躍的分子判斷初始鏡像按鈕顯示狀態
            UpdateMirrorButtonsVisibility(0);

            // The VR menu, reaction slider and command window start hidden. ApplyUIState later
            // shows the slider only for a molecule with more than one frame.
            _vrMenuUIPanel.gameObject.SetActive(false);
            _sliderAtomsAnimation.gameObject.SetActive(false);
            // Molecule 1 starts as the active switch, and the axis display starts on.
            _toggleSwitchMolecule_1.isOn = true;
            _toggleSwitchMolecule_2.isOn = false;
            _toggleSwitchAxis.isOn = true;
            commandBlockUI.gameObject.SetActive(false);

            // Tabs are set without notices. The start layout is the distance tab, the
            // data-and-measurement top tab, the bond-order sub tab and the chiral file tab.
            SelectMeasurementDataTab(UiButtonAction.ToggleDistanceTab, false);
            SelectBondOrderDataTab(UiButtonAction.ToggleDataAndMeasurementTab, false);
            SelectBondOrderSubTab(UiButtonAction.ToggleBondOrderTab, false);
            SelectFileBrowserTab(UiButtonAction.ToggleChiralTab, false);

            // Molecule 0 is seeded from the controls as just set, and molecule 1 from fixed
            // defaults. Both keys are needed before the first switch, because ApplyUIState does
            // nothing for a missing key.
            _moleculeUIStates[0] = CreateCurrentUIStateSnapshot();
            _moleculeUIStates[1] = CreateDefaultUIStateSnapshot();

            _pointGroupContainer.SetActive(false);
            _operationPanel.SetActive(false);
        }

        /// <summary>
        /// 根據指定分子配置的鏡像像幽靈狀態，動態顯示或隱藏鏡像控制按鈕。
        /// moleculeIndex: 指定哪個分子的鏡像幽靈狀態作為判斷依據。
        /// </summary>
        private void UpdateMirrorButtonsVisibility(int moleculeIndex)
        {
            // Mirror controls are shown only when the given molecule's ghostMirror exists and is
            // active. An index outside 0 to 1, or a missing FileIOReader, counts as no mirror and
            // hides them.
            var fileReader = FileIOReader.Instance;
            bool hasActiveMirror = false;

            if (
                fileReader != null
                && moleculeIndex >= 0
                && moleculeIndex < 2
            )
            {
                var config = fileReader.MoleculeConfigs[moleculeIndex];
                hasActiveMirror = config.ghostMirror != null && config.ghostMirror.activeSelf;
            }

            if (_buttonSymmetryMirrorCancel != null)
                _buttonSymmetryMirrorCancel.gameObject.SetActive(hasActiveMirror);
            if (_buttonSymmetryPairDebugger != null)
                _buttonSymmetryPairDebugger.gameObject.SetActive(hasActiveMirror);
            // The revert button is hidden first and shown again below only in the matched case,
            // where it takes the pair-debugger button's place.
            _buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);

            if (_mirrorToggleWireFillMode != null)
                _mirrorToggleWireFillMode.gameObject.SetActive(hasActiveMirror);

            // Because && stops at the first false term, MirrorManager.Instance is read only when a
            // mirror is active. The revert button replaces the debugger when that molecule's
            // _matching flag is set and its _alignStep is not 1.
            if (
                hasActiveMirror
                && MirrorManager.Instance._matching[moleculeIndex]
                && MirrorManager.Instance._alignStep[moleculeIndex] != 1
            )
            {
                _buttonSymmetryPairDebugger.gameObject.SetActive(false);
                _buttonSymmetryPairDebuggerRevert.gameObject.SetActive(true);
            }
            else if (hasActiveMirror)
            {
                _buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Forwards the reaction-coordinate value, which lies between 0 and 1 given the slider's
        /// range, as a general notice.
        /// </summary>
        private void SliderAnimation(float value)
        {
            NotifyObservers(UiGeneralAction.ReactionCoordinateSliderChanged, value);
        }

        /// <summary>
        /// One handler for every mapped toggle. The molecule pair and the render styles act as
        /// radio groups in which unticking the lone active member is undone; other toggles just
        /// notify. It returns at once while ApplyUIState is writing saved values.
        /// </summary>
        private void OnToggleChanged(Toggle toggle, UiToggleAction action, bool isOn)
        {
            if (_isRestoringUIState)
                return;

            if (action == UiToggleAction.ToggleMolecule1 || action == UiToggleAction.ToggleMolecule2)
            {
                // Read before any switch changes it, so the snapshot below goes to the molecule
                // being left.
                int prevIndex = FileIOReader.Instance.ActiveMoleculeIndex;
                if (isOn)
                {
                    // The molecule being left is saved before any control changes, so its snapshot
                    // holds its own settings rather than the incoming molecule's.
                    SaveCurrentUIState(prevIndex);

                    // Clearing the other switch re-enters this method with isOn false. That nested
                    // call finds one switch still on and runs the shared tail below for the same
                    // new index.
                    _toggleSwitchMolecule_1.isOn = action == UiToggleAction.ToggleMolecule1;
                    _toggleSwitchMolecule_2.isOn = action == UiToggleAction.ToggleMolecule2;

                    // Returning to molecule 1 re-ticks the mirror wireframe toggle only if it is
                    // still shown. Moving to molecule 2 turns it off and hides it along with the
                    // revert button, before UpdateMirrorButtonsVisibility recomputes both for the
                    // new index.
                    if (action == UiToggleAction.ToggleMolecule1 && _mirrorToggleWireFillMode != null)
                    {
                        if (_mirrorToggleWireFillMode.gameObject.activeSelf)
                            _mirrorToggleWireFillMode.isOn = true;
                    }
                    else if (action == UiToggleAction.ToggleMolecule2 && _mirrorToggleWireFillMode != null)
                    {
                        _mirrorToggleWireFillMode.isOn = false;
                        _mirrorToggleWireFillMode.gameObject.SetActive(false);
                        if (_buttonSymmetryPairDebuggerRevert != null)
                            _buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // Unticking the only ticked molecule switch turns it back on. That assignment
                    // re-enters with isOn true and does the switching, so this call stops here.
                    if (!_toggleSwitchMolecule_1.isOn && !_toggleSwitchMolecule_2.isOn)
                    {
                        toggle.isOn = true;
                        return;
                    }
                }

                // Molecule 1's switch decides the index: on gives 0, otherwise 1.
                int newIndex = _toggleSwitchMolecule_1.isOn ? 0 : 1;
                FileIOReader.Instance.ActiveMoleculeIndex = newIndex;

                UpdateMirrorButtonsVisibility(newIndex);

                // Restores the incoming molecule's controls after the mirror buttons are set. It
                // also sends that molecule's axis, measuring and measurement-tab notices.
                ApplyUIState(newIndex);

                // A molecule with no atom objects yet loads whatever file row the restored
                // dropdown now shows.
                if (
                    FileIOReader.Instance.MoleculeDatas[newIndex].atomIndexToObject == null
                    || FileIOReader.Instance.MoleculeDatas[newIndex].atomIndexToObject.Count == 0
                )
                    TriggerLoadForCurrentDropdownSelection();

                RotationManager.Instance.CheckSymmetryActive();
                NotifyObservers(action, isOn);
                UpdateToggleVisuals(_toggleSwitchMolecule_1);
                UpdateToggleVisuals(_toggleSwitchMolecule_2);
            }
            else if (
                action == UiToggleAction.ToggleBallStickMode
                || action == UiToggleAction.ToggleSpaceFillMode
                || action == UiToggleAction.ToggleWireFrameMode
                || action == UiToggleAction.ToggleRibbonMode
            )
            {
                // Turning one style on clears the others, ribbon included when it exists. Each
                // cleared toggle re-enters with isOn false and, since another style is still on,
                // also sends the style notices.
                if (isOn)
                {
                    _toggleBallStickMode.isOn = action == UiToggleAction.ToggleBallStickMode;
                    _toggleSpaceFillMode.isOn = action == UiToggleAction.ToggleSpaceFillMode;
                    _toggleWireFillMode.isOn = action == UiToggleAction.ToggleWireFrameMode;
                    if (_toggleRibbonMode != null)
                        _toggleRibbonMode.isOn = action == UiToggleAction.ToggleRibbonMode;
                }
                else
                {
                    // With no style left on, the toggle just unticked is turned back on. The
                    // re-entry with isOn true sends the notices, so this call stops.
                    if (
                        !_toggleBallStickMode.isOn
                        && !_toggleSpaceFillMode.isOn
                        && !_toggleWireFillMode.isOn
                        && (_toggleRibbonMode == null || !_toggleRibbonMode.isOn)
                    )
                    {
                        toggle.isOn = true;
                        return;
                    }
                }
                RotationManager.Instance.CheckSymmetryActive();
                // All style states are sent, not just the changed one, so observers always receive
                // the full exclusive set. Ribbon is sent only when its toggle exists.
                NotifyObservers(UiToggleAction.ToggleBallStickMode, _toggleBallStickMode.isOn);
                NotifyObservers(UiToggleAction.ToggleSpaceFillMode, _toggleSpaceFillMode.isOn);
                NotifyObservers(UiToggleAction.ToggleWireFrameMode, _toggleWireFillMode.isOn);
                if (_toggleRibbonMode != null)
                    NotifyObservers(UiToggleAction.ToggleRibbonMode, _toggleRibbonMode.isOn);

                UpdateToggleVisuals(_toggleBallStickMode);
                UpdateToggleVisuals(_toggleSpaceFillMode);
                UpdateToggleVisuals(_toggleWireFillMode);
                if (_toggleRibbonMode != null)
                    UpdateToggleVisuals(_toggleRibbonMode);
            }
            else
            {
                // Every other mapped toggle goes straight to observers with its own action and
                // state, after the symmetry check.
                RotationManager.Instance.CheckSymmetryActive();
                NotifyObservers(action, isOn);
                UpdateToggleVisuals(toggle);
            }
        }

        /// <summary>
        /// Removing and then adding listeners leaves exactly one listener per button, even when
        /// UIInitialization runs more than once.
        /// </summary>
        private void RegisterButtons()
        {
            // 先移除舊的 Listener 避免重複呼叫
            // Loop through the map directly
            foreach (var button in _buttonMap.Keys)
            {
                if (button != null)
                    button.onClick.RemoveAllListeners();
            }

            foreach (var (button, action) in _buttonMap)
            {
                if (button == null)
                    continue;
                // Copying the loop variable gives each listener its own action value to dispatch
                // on.
                var capturedAction = action;
                button.onClick.AddListener(
                    () =>
                    {
                        // Tab groups are checked before the generic path and never reach the final
                        // else, so a tab click sends only the notice its Select method sends. A
                        // click on the file-browser, measurement or top data tab already shown is
                        // ignored, while sub tabs have no such check and reselect every time.
                        if (IsFileBrowserTabAction(capturedAction))
                        {
                            if (_currentFileBrowserTab == capturedAction)
                                return;
                            SelectFileBrowserTab(capturedAction, true);
                        }
                        else if (IsTabAction(capturedAction))
                        {
                            // Any measurement tab click first turns measuring on. That change runs
                            // OnToggleChanged and sends its ToggleBondDistances notice before the
                            // tab notice.
                            if (_toggleMeasureAction != null && !_toggleMeasureAction.isOn)
                                _toggleMeasureAction.isOn = true;

                            if (_currentMeasurementTab == capturedAction)
                                return;
                            SelectMeasurementDataTab(capturedAction, true);
                        }
                        else if (IsBondOrderDataTabAction(capturedAction))
                        {
                            if (_currentBondOrderDataTab == capturedAction)
                                return;
                            SelectBondOrderDataTab(capturedAction, true);
                        }
                        else if (IsBondOrderSubTabAction(capturedAction))
                        {
                            SelectBondOrderSubTab(capturedAction, true);
                        }
                        else
                        {
                            // Every other action is forwarded first. The mirror branches adjust
                            // their controls after NotifyObservers returns, so the visibility
                            // check reads the ghost mirror's state as it stands at that point.
                            NotifyObservers(capturedAction);

                            // Starting a mirror shows and ticks the mirror wireframe toggle and
                            // ticks the main wireframe toggle. The main toggle goes through the
                            // render-style group, which clears the other styles and notifies.
                            if (capturedAction == UiButtonAction.SymmetryMirror)
                            {
                                if (_mirrorToggleWireFillMode != null)
                                {
                                    _mirrorToggleWireFillMode.gameObject.SetActive(true);
                                    _mirrorToggleWireFillMode.isOn = true;
                                }
                                    if (_toggleWireFillMode != null)
                                        _toggleWireFillMode.isOn = true;
                                UpdateMirrorButtonsVisibility(
                                    FileIOReader.Instance.ActiveMoleculeIndex
                                );
                            }
                            else if (capturedAction == UiButtonAction.SymmetryMirrorCancel)
                            {
                                // Cancelling a mirror unticks and hides the mirror wireframe
                                // toggle and the revert button before the visibility pass for the
                                // active molecule.
                                if (_mirrorToggleWireFillMode != null)
                                {
                                    _mirrorToggleWireFillMode.isOn = false;
                                    _mirrorToggleWireFillMode.gameObject.SetActive(false);
                                }
                                if (_buttonSymmetryPairDebuggerRevert != null)
                                    _buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
                                UpdateMirrorButtonsVisibility(
                                    FileIOReader.Instance.ActiveMoleculeIndex
                                );
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Same remove-then-add pattern as RegisterButtons. Each listener carries its own toggle
        /// and action, so OnToggleChanged knows which control fired.
        /// </summary>
        private void RegisterToggles()
        {
            // 先移除舊的
            foreach (var toggle in _toggleMap.Keys)
                toggle.onValueChanged.RemoveAllListeners();

            // 設置新的 Listener
            foreach (var (toggle, action) in _toggleMap)
            {
                var capturedToggle = toggle;
                var capturedAction = action;
                capturedToggle.onValueChanged.AddListener(isOn =>
                    OnToggleChanged(capturedToggle, capturedAction, isOn)
                );
            }
        }

        /// <summary>
        /// Both listeners read the slider's value rather than the callback argument, and the two
        /// hold the same number.
        /// </summary>
        private void RegisterSlider()
        {
            _sliderAtomsAnimation.onValueChanged.RemoveAllListeners();
            _sliderAtomsAnimation.onValueChanged.AddListener(a =>
                SliderAnimation(_sliderAtomsAnimation.value)
            );

            if (_sliderVibrationAmplitude != null)
            {
                _sliderVibrationAmplitude.onValueChanged.RemoveAllListeners();
                // The label shows two decimals, for example 'Amplitude: 1.50' for 1.5, and the
                // same value is sent as a general notice.
                _sliderVibrationAmplitude.onValueChanged.AddListener(a =>
                {
                    float amp = _sliderVibrationAmplitude.value;
                    if (_labelVibrationAmplitude != null)
                        _labelVibrationAmplitude.text = $"Amplitude: {amp:0.00}";

                    // 發送振幅變更給 Observer
                    NotifyObservers(
                        UiGeneralAction.VibrationAmplitudeSliderChanged,
                        amp
                    );
                });
            }
        }

        /// <summary>
        /// Submitting the command field routes to OnCommandSubmit. If no field is assigned, nothing
        /// is registered.
        /// </summary>
        private void RegisterInputFields()
        {
            if (inputfieldCommandBlock != null)
            {
                inputfieldCommandBlock.onSubmit.RemoveAllListeners();
                inputfieldCommandBlock.onSubmit.AddListener(OnCommandSubmit);
            }
        }

        /// <summary>
        /// Empty or whitespace-only text is ignored. The notice carries no text, so observers must
        /// read the field during NotifyObservers; the field is cleared only after that call
        /// returns, and focus is restored for the next command.
        /// </summary>
        private void OnCommandSubmit(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            NotifyObservers(UiButtonAction.SendCommand);

            // 自動清空並保持 focus
            inputfieldCommandBlock.text = string.Empty;
            inputfieldCommandBlock.ActivateInputField();
        }

        /// <summary>
        /// Under the toggle's 'Image' child, shows 'Off Background' or 'On Background' to match
        /// isOn. Any missing node is skipped.
        /// </summary>
        private void UpdateToggleVisuals(Toggle toggle)
        {
            var image = toggle.transform.Find("Image");
            if (image == null)
                return;

            // 依照你的 UI 命名調整，如果你用一個背景圖切換兩種狀態（如背景資料夾）
            var offBg = image.Find("Off Background")?.gameObject;
            var onBg = image.Find("On Background")?.gameObject;

            if (offBg != null)
                offBg.SetActive(!toggle.isOn);
            if (onBg != null)
                onBg.SetActive(toggle.isOn);
        }

        /// <summary>
        /// True only for the three measurement tabs: distance, angle and dihedral.
        /// </summary>
        private bool IsTabAction(UIDefinition.UiButtonAction action)
        {
            return action == UiButtonAction.ToggleDistanceTab
                || action == UiButtonAction.ToggleAngleTab
                || action == UiButtonAction.ToggleDihedralAngleTab;
        }

        /// <summary>
        /// Records the tab, shows only its panel and colours the three bottom tabs. With
        /// notifyObservers false, as at startup and during restore, neither the raycast mode nor
        /// the observers are told.
        /// </summary>
        private void SelectMeasurementDataTab(UiButtonAction tabAction, bool notifyObservers)
        {
            _currentMeasurementTab = tabAction;

            if (_panelDistance != null)
                _panelDistance.SetActive(tabAction == UiButtonAction.ToggleDistanceTab);
            if (_panelAngle != null)
                _panelAngle.SetActive(tabAction == UiButtonAction.ToggleAngleTab);
            if (_panelDihedral != null)
                _panelDihedral.SetActive(tabAction == UiButtonAction.ToggleDihedralAngleTab);

            SetTabVisual(
                _distanceToggleTab,
                tabAction == UiButtonAction.ToggleDistanceTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );
            SetTabVisual(
                _angleToggleTab,
                tabAction == UiButtonAction.ToggleAngleTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );
            SetTabVisual(
                _dihedralAngleToggleTab,
                tabAction == UiButtonAction.ToggleDihedralAngleTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );

            if (notifyObservers && RaycastDetector.Instance != null)
            {
                // Maps each tab to a measure mode; any other action falls back to distance.
                var rayMode = tabAction switch
                {
                    UiButtonAction.ToggleDistanceTab => RaycastDetector.MeasureMode.Distance,
                    UiButtonAction.ToggleAngleTab => RaycastDetector.MeasureMode.Angle,
                    UiButtonAction.ToggleDihedralAngleTab => RaycastDetector.MeasureMode.Dihedral,
                    _ => RaycastDetector.MeasureMode.Distance,
                };
                RaycastDetector.Instance.SetMeasureMode(rayMode, true);
            }
            if (notifyObservers)
                NotifyObservers(tabAction);
        }

        private bool IsFileBrowserTabAction(UiButtonAction action)
        {
            return action == UiButtonAction.ToggleAchiralTab
                || action == UiButtonAction.ToggleChiralTab;
        }

        /// <summary>
        /// Shows the achiral or chiral file panel and colours the two top tabs. Any other action
        /// hides both panels and marks neither tab as selected.
        /// </summary>
        private void SelectFileBrowserTab(UiButtonAction tabAction, bool notifyObservers)
        {
            _currentFileBrowserTab = tabAction;

            if (_achiralContentPanel != null)
                _achiralContentPanel.SetActive(tabAction == UiButtonAction.ToggleAchiralTab);

            if (_chiralContentPanel != null)
                _chiralContentPanel.SetActive(tabAction == UiButtonAction.ToggleChiralTab);

            SetTabVisual(
                _achiralToggleTab,
                tabAction == UiButtonAction.ToggleAchiralTab,
                _topTabSelectedColor,
                _topTabUnselectedColor,
                _topTabSelectedTextColor,
                _topTabUnselectedTextColor
            );

            SetTabVisual(
                _chiralToggleTab,
                tabAction == UiButtonAction.ToggleChiralTab,
                _topTabSelectedColor,
                _topTabUnselectedColor,
                _topTabSelectedTextColor,
                _topTabUnselectedTextColor
            );

            if (notifyObservers)
                NotifyObservers(tabAction);
        }

        /// <summary>
        /// Switches between the data-and-measurement panel and the bond-order-and-angle panel.
        /// </summary>
        private void SelectBondOrderDataTab(UIDefinition.UiButtonAction tabAction, bool notifyObservers)
        {
            _currentBondOrderDataTab = tabAction;

            bool isData = tabAction == UiButtonAction.ToggleDataAndMeasurementTab;
            bool isBondOrder = tabAction == UiButtonAction.ToggleBondOrderAndAngleDataTab;

            if (_dataAndMeasurementPanel != null)
                _dataAndMeasurementPanel.SetActive(isData);
            if (_bondOrderAndAngleDataPanel != null)
                _bondOrderAndAngleDataPanel.SetActive(isBondOrder);

            SetTabVisual(
                _toggleDataAndMeasurement,
                isData,
                _topTabSelectedColor,
                _topTabUnselectedColor,
                _topTabSelectedTextColor,
                _topTabUnselectedTextColor
            );
            SetTabVisual(
                _toggleBondOrderAndAngleData,
                isBondOrder,
                _topTabSelectedColor,
                _topTabUnselectedColor,
                _topTabSelectedTextColor,
                _topTabUnselectedTextColor
            );

            // Opening the bond-order top tab always resets its sub tab to bond order without a
            // notice, so the bond-order panel shows first.
            if (isBondOrder)
                SelectBondOrderSubTab(UiButtonAction.ToggleBondOrderTab, false);

            if (notifyObservers)
                NotifyObservers(tabAction);
        }

        /// <summary>
        /// Keeps no current-tab field; CreateCurrentUIStateSnapshot reads the sub panels'
        /// activeSelf instead.
        /// </summary>
        private void SelectBondOrderSubTab(UIDefinition.UiButtonAction tabAction, bool notifyObservers)
        {
            if (_bondOrderPanel != null)
                _bondOrderPanel.SetActive(tabAction == UiButtonAction.ToggleBondOrderTab);
            if (_allAngleDataPanel != null)
                _allAngleDataPanel.SetActive(tabAction == UiButtonAction.ToggleAllAngleTab);
            if (_allDihedralDataPanel != null)
                _allDihedralDataPanel.SetActive(tabAction == UiButtonAction.ToggleAllDihedralTab);

            SetTabVisual(
                _bondOrderToggleTab,
                tabAction == UiButtonAction.ToggleBondOrderTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );
            SetTabVisual(
                _allAngleToggleTab,
                tabAction == UiButtonAction.ToggleAllAngleTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );
            SetTabVisual(
                _allDihedralToggleTab,
                tabAction == UiButtonAction.ToggleAllDihedralTab,
                _bottomTabSelectedColor,
                _bottomTabUnselectedColor,
                _bottomTabSelectedTextColor,
                _bottomTabUnselectedTextColor
            );

            if (notifyObservers)
                NotifyObservers(tabAction);
        }

        private bool IsBondOrderDataTabAction(UIDefinition.UiButtonAction action)
        {
            return action == UiButtonAction.ToggleDataAndMeasurementTab
                || action == UiButtonAction.ToggleBondOrderAndAngleDataTab;
        }

        private bool IsBondOrderSubTabAction(UIDefinition.UiButtonAction action)
        {
            return action == UiButtonAction.ToggleBondOrderTab
                || action == UiButtonAction.ToggleAllAngleTab
                || action == UiButtonAction.ToggleAllDihedralTab;
        }

        /// <summary>
        /// Colours the button's own Image and the first TMP_Text beneath it, searching inactive
        /// children too. A missing button, image or text is skipped.
        /// </summary>
        private void SetTabVisual(
            Button btn,
            bool selected,
            Color selectedBgColor,
            Color unselectedBgColor,
            Color selectedTextColor,
            Color unselectedTextColor
        )
        {
            if (btn == null)
                return;

            var img = btn.GetComponent<Image>();
            if (img != null)
                img.color = selected ? selectedBgColor : unselectedBgColor;

            var text = btn.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
                text.color = selected ? selectedTextColor : unselectedTextColor;
        }

        /// <summary>
        /// Reads each control into a new state, using a default for any unassigned control; axis2
        /// is always false. The sub tab is inferred from activeSelf: bond-order panel first, then
        /// all-dihedral, otherwise all-angle, which also covers no panel active. activeSelf ignores
        /// parent state, so the inference holds while the bond-order top panel is hidden.
        /// </summary>
        private MoleculeUIState CreateCurrentUIStateSnapshot()
        {
            return new MoleculeUIState
            {
                fileDropdownUIIndex = _dropDownUIFilesMenu != null ? _dropDownUIFilesMenu.value : 0,
                reactionSliderValue = _sliderAtomsAnimation != null
                    ? _sliderAtomsAnimation.value
                    : 0f,
                atomsNames = _toggleAtomsNames != null && _toggleAtomsNames.isOn,
                atomsDistance = _toggleMeasureAction != null && _toggleMeasureAction.isOn,
                viewMode = _toggleViewMode != null && _toggleViewMode.isOn,
                reactionMode = _toggleReactionMode != null && _toggleReactionMode.isOn,
                axis1 = _toggleSwitchAxis != null && _toggleSwitchAxis.isOn,
                axis2 = false,
                baseRenderStyle = GetCurrentRenderStyleSnapshot(),
                hideHydrogen = _toggleHideHydrogenMode != null && _toggleHideHydrogenMode.isOn,
                measurementTab = _currentMeasurementTab,
                topTab = _currentBondOrderDataTab,
                subTab =
                    (_bondOrderPanel != null && _bondOrderPanel.activeSelf)
                        ? UiButtonAction.ToggleBondOrderTab
                        : (_allDihedralDataPanel != null && _allDihedralDataPanel.activeSelf)
                        ? UiButtonAction.ToggleAllDihedralTab
                        : UiButtonAction.ToggleAllAngleTab,
                commandText =
                    inputfieldCommandBlock != null ? inputfieldCommandBlock.text : "",
            };
        }

        /// <summary>
        /// Checked in a fixed order; Ball-and-Stick is also the result when no style toggle is on.
        /// </summary>
        private MoleculeUIState.MoleculeRenderStyle GetCurrentRenderStyleSnapshot()
        {
            if (_toggleBallStickMode != null && _toggleBallStickMode.isOn)
                return MoleculeUIState.MoleculeRenderStyle.BallStick;
            if (_toggleSpaceFillMode != null && _toggleSpaceFillMode.isOn)
                return MoleculeUIState.MoleculeRenderStyle.SpaceFill;
            if (_toggleWireFillMode != null && _toggleWireFillMode.isOn)
                return MoleculeUIState.MoleculeRenderStyle.WireFrame;
            if (_toggleRibbonMode != null && _toggleRibbonMode.isOn)
                return MoleculeUIState.MoleculeRenderStyle.Ribbon;
            return MoleculeUIState.MoleculeRenderStyle.BallStick;
        }

        /// <summary>
        /// Called only for molecule 1 at startup. It copies the current file row, so both molecules
        /// begin on the same dropdown entry; every other field is fixed: view mode on, axis off,
        /// ball-and-stick, distance tab and empty text.
        /// </summary>
        private MoleculeUIState CreateDefaultUIStateSnapshot()
        {
            return new MoleculeUIState
            {
                fileDropdownUIIndex = _dropDownUIFilesMenu != null ? _dropDownUIFilesMenu.value : 0,
                reactionSliderValue = SLIDER_DEFAULT_VALUE,
                atomsNames = false,
                atomsDistance = false,
                viewMode = true,
                reactionMode = false,
                axis1 = false,
                axis2 = false,
                baseRenderStyle = MoleculeUIState.MoleculeRenderStyle.BallStick,
                hideHydrogen = false,
                measurementTab = UiButtonAction.ToggleDistanceTab,
                topTab = UiButtonAction.ToggleDataAndMeasurementTab,
                subTab = UiButtonAction.ToggleBondOrderTab,
                atomIndexA = "",
                atomIndexB = "",
                commandText = "",
            };
        }

        /// <summary>
        /// Replaces any earlier snapshot for that index; it is called only with the index of the
        /// molecule being left.
        /// </summary>
        private void SaveCurrentUIState(int moleculeIndex)
        {
            _moleculeUIStates[moleculeIndex] = CreateCurrentUIStateSnapshot();
        }

        /// <summary>
        /// Writes a saved snapshot back to the controls; a missing or null entry leaves everything
        /// unchanged. The restore flag covers every write up to UpdateAllToggleVisuals, so no
        /// toggle or file-dropdown handler runs and no file loads from the restored row.
        /// </summary>
        private void ApplyUIState(int moleculeIndex)
        {
            if (!_moleculeUIStates.TryGetValue(moleculeIndex, out var state) || state == null)
                return;

            _isRestoringUIState = true;

            if (_dropDownUIFilesMenu != null)
            {
                _dropDownUIFilesMenu.value = state.fileDropdownUIIndex;
                _dropDownUIFilesMenu.RefreshShownValue();
            }
            if (_sliderAtomsAnimation != null)
            {
                // The slider listener has no restore check, so a changed value still sends
                // ReactionCoordinateSliderChanged.
                _sliderAtomsAnimation.value = state.reactionSliderValue;
                // Shown only for a molecule with a trajectory, as after its load.
                var frames = FileIOReader.Instance.MoleculeDatas[moleculeIndex].atomPositionsByKeysFrame;
                _sliderAtomsAnimation.gameObject.SetActive(frames != null && frames.Count > 1);
            }
            if (_toggleAtomsNames != null)
                _toggleAtomsNames.isOn = state.atomsNames;
            if (_toggleMeasureAction != null)
                _toggleMeasureAction.isOn = state.atomsDistance;
            if (_toggleViewMode != null)
                _toggleViewMode.isOn = state.viewMode;
            if (_toggleReactionMode != null)
                _toggleReactionMode.isOn = state.reactionMode;
            if (_toggleSwitchAxis != null)
                _toggleSwitchAxis.isOn = state.axis1;

            if (_toggleHideHydrogenMode != null)
                _toggleHideHydrogenMode.isOn = state.hideHydrogen;

            if (_toggleBallStickMode != null)
                _toggleBallStickMode.isOn =
                    state.baseRenderStyle == MoleculeUIState.MoleculeRenderStyle.BallStick;
            if (_toggleSpaceFillMode != null)
                _toggleSpaceFillMode.isOn =
                    state.baseRenderStyle == MoleculeUIState.MoleculeRenderStyle.SpaceFill;
            if (_toggleWireFillMode != null)
                _toggleWireFillMode.isOn =
                    state.baseRenderStyle == MoleculeUIState.MoleculeRenderStyle.WireFrame;
            if (_toggleRibbonMode != null)
            {
                // Ribbon can be chosen only when FileIOReader reports a ribbon model. This is
                // rechecked on every restore, as each molecule may hold a different file.
                _toggleRibbonMode.isOn =
                    state.baseRenderStyle == MoleculeUIState.MoleculeRenderStyle.Ribbon;
                _toggleRibbonMode.interactable = FileIOReader.Instance.HasRibbonModel();
            }

            if (inputfieldCommandBlock != null)
                inputfieldCommandBlock.text = state.commandText;

            // Tabs are selected silently here. The measurement tab's raycast mode and notice
            // follow once the flag is cleared.
            SelectMeasurementDataTab(state.measurementTab, false);
            SelectBondOrderDataTab(state.topTab, false);
            SelectBondOrderSubTab(state.subTab, false);

            UpdateAllToggleVisuals();

            _isRestoringUIState = false;

            // The axis, measuring and measurement-tab notices are sent once here, since the
            // suppressed toggle handlers did not send them for the restored molecule.
            NotifyObservers(UiToggleAction.HandleSwitchAxisToggle, state.axis1);
            NotifyObservers(UiToggleAction.ToggleBondDistances, state.atomsDistance);

            if (RaycastDetector.Instance != null)
            {
                // Same mapping as SelectMeasurementDataTab: angle, dihedral, otherwise distance.
                var rayMode = state.measurementTab == UiButtonAction.ToggleAngleTab
                    ? RaycastDetector.MeasureMode.Angle
                    : state.measurementTab == UiButtonAction.ToggleDihedralAngleTab
                    ? RaycastDetector.MeasureMode.Dihedral
                    : RaycastDetector.MeasureMode.Distance;
                RaycastDetector.Instance.SetMeasureMode(rayMode, true);
            }
            NotifyObservers(state.measurementTab);
        }

        /// <summary>
        /// Starts a load for the dropdown's current row. If that row is unselectable, the dropdown
        /// first moves to the first mapped row; if no row is mapped, nothing is loaded.
        /// </summary>
        private void TriggerLoadForCurrentDropdownSelection()
        {
            if (_dropDownUIFilesMenu == null)
                return;

            int uiIdx = _dropDownUIFilesMenu.value;

            if (_isCategoryItem.ContainsKey(uiIdx) && _isCategoryItem[uiIdx])
            {
                foreach (var kvp in _uiIndexToFileIndex)
                {
                    uiIdx = kvp.Key;
                    break;
                }
                _dropDownUIFilesMenu.value = uiIdx;
                _dropDownUIFilesMenu.RefreshShownValue();
            }

            // FileIOReader's selected index is set before the FileDropdownChanged notice goes out
            // with the same index.
            if (_uiIndexToFileIndex.TryGetValue(uiIdx, out int fileIdx))
            {
                FileIOReader.Instance.SelectedFileIndex = fileIdx;
                NotifyObservers(
                    UiGeneralAction.FileDropdownChanged,
                    fileIdx
                );
            }
        }

        /// <summary>
        /// Refreshes the on and off backgrounds after a restore, because the suppressed toggle
        /// handlers skipped UpdateToggleVisuals. Ribbon and mirror wireframe are optional and
        /// checked for null.
        /// </summary>
        private void UpdateAllToggleVisuals()
        {
            UpdateToggleVisuals(_toggleAtomsNames);
            UpdateToggleVisuals(_toggleMeasureAction);
            UpdateToggleVisuals(_toggleViewMode);
            UpdateToggleVisuals(_toggleReactionMode);
            UpdateToggleVisuals(_toggleSwitchMolecule_1);
            UpdateToggleVisuals(_toggleSwitchMolecule_2);
            UpdateToggleVisuals(_toggleSwitchAxis);
            UpdateToggleVisuals(_toggleHideHydrogenMode);
            UpdateToggleVisuals(_toggleBallStickMode);
            UpdateToggleVisuals(_toggleSpaceFillMode);
            UpdateToggleVisuals(_toggleWireFillMode);
            if (_toggleRibbonMode != null)
                UpdateToggleVisuals(_toggleRibbonMode);
            if (_mirrorToggleWireFillMode != null)
                UpdateToggleVisuals(_mirrorToggleWireFillMode);
        }

        /// <summary>
        /// Handles a pick in the file dropdown. An unselectable row puts the dropdown back on the
        /// active molecule's last valid row. A loadable row becomes that molecule's last valid row
        /// and its saved state's file row, and then its file index is selected and announced.
        /// </summary>
        private void OnFileDropdownChanged(int uiIndex)
        {
            if (_isRestoringUIState)
                return;

            if (_isCategoryItem.ContainsKey(uiIndex) && _isCategoryItem[uiIndex])
            {
                // ActiveMoleculeIndex indexes a two-element array here, so it must be 0 or 1.
                _dropDownUIFilesMenu.value = _lastValidDropdownIndex[FileIOReader.Instance.ActiveMoleculeIndex];
                _dropDownUIFilesMenu.RefreshShownValue();
                return;
            }

            int molIdx = FileIOReader.Instance.ActiveMoleculeIndex;
            _lastValidDropdownIndex[molIdx] = uiIndex;
            // Updating the stored state keeps a later ApplyUIState, after switching away and back,
            // from restoring the older row.
            if (_moleculeUIStates.TryGetValue(molIdx, out var molState) && molState != null)
                molState.fileDropdownUIIndex = uiIndex;

            if (_uiIndexToFileIndex.TryGetValue(uiIndex, out int fileIdx))
            {
                FileIOReader.Instance.SelectedFileIndex = fileIdx;
                NotifyObservers(UiGeneralAction.FileDropdownChanged, fileIdx);
            }
        }

        /// <summary>
        /// Replaces every listener, so OnFileDropdownChanged is the dropdown's only handler. A
        /// missing dropdown is skipped.
        /// </summary>
        private void RegisterFileDropdownListener()
        {
            if (_dropDownUIFilesMenu == null)
                return;
            _dropDownUIFilesMenu.onValueChanged.RemoveAllListeners();
            _dropDownUIFilesMenu.onValueChanged.AddListener(OnFileDropdownChanged);
        }
    }
}
