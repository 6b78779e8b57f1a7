/*
 * Turns UI events into changes on the loaded molecule, its symmetry previews, its files and the
 * command window. Notifications from two subjects arrive through the OnNotify overloads and are
 * looked up in three dictionaries keyed by action enums, which are built in Awake. The
 * render-style toggles all lead back to one rebuild. It first resets the active molecule, or its
 * mirror ghost, to plain ball-and-stick, then applies at most one base style and then hydrogen
 * hiding. The cache of original atom scales is shared by the main and mirror paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Observer that UIActionHandler-driven subjects notify. It reads toggle states straight from
    /// UIActionHandler.Instance, so that singleton must exist before any style handler runs.
    /// </summary>
    public class UIUpdater : MonoBehaviour, IObserver
    {
        /// <summary>
        /// Both subjects are serialized references and are used without null checks in OnEnable and
        /// OnDisable, so each must be assigned in the inspector.
        /// </summary>
        [SerializeField] private Subject _uiActionSubject;
        [SerializeField] private Subject _xyzReaderSubject;

        [SerializeField] private ChiralCenterViewer _chiralCenterViewer;

        /// <summary>
        /// Each map turns an action enum into a handler that takes the untyped notification
        /// payload. The lambdas cast that payload, so the sender must pass the matching type: int
        /// for the dropdown, float for the sliders and bool for toggles.
        /// </summary>
        private Dictionary<UIDefinition.UiGeneralAction, Action<object>> _uiGeneralActionHandlers;
        private Dictionary<UIDefinition.UiButtonAction, Action<object>> _uiButtonActionHandlers;
        private Dictionary<UIDefinition.UiToggleAction, Action<object>> _uiToggleActionHandlers;

        /// <summary>
        /// Set by the coordinate-change toggle. No other code in this class reads it.
        /// </summary>
        private bool IsCalculatedPerSecond = false;

        /// <summary>
        /// While true, the style toggle handlers return at once, so toggles switched from code
        /// during SetExclusiveBaseStyle do not start nested rebuilds.
        /// </summary>
        private bool _suppressStyleEvents = false;

        /// <summary>
        /// Appends one entry per call, with the local time in the round-trip "o" format, and also
        /// keeps the latest index and value in fields. The list is never trimmed here, so it grows
        /// by one with every slider change.
        /// </summary>
        private void RecordReactionSliderSnapshot(int moleculeIndex, float sliderValue)
        {
            _lastRecordedMoleculeIndex = moleculeIndex;
            _lastRecordedSliderValue = sliderValue;

            _sliderSnapshots.Add(new ReactionSliderSnapshot
            {
                timestampIso8601 = System.DateTime.Now.ToString("o"),
                moleculeIndex = moleculeIndex,
                sliderValue = sliderValue
            });
        }

        /// <summary>
        /// The handler maps are built here because Unity runs Awake before OnEnable. Notifications
        /// can only arrive after OnEnable registers with the subjects, and by then the maps already
        /// exist.
        /// </summary>
        private void Awake()
        {
            InitializeGeneralHandlers();
            InitializeButtonHandlers();
            InitializeToggleHandlers();
        }

        /// <summary>
        /// Registers for molecule-load events so that every newly loaded molecule gets the style
        /// currently chosen in the toggles. If FileIOReader has no instance yet when Start runs, no
        /// subscription is made.
        /// </summary>
        private void Start() 
        {
        
            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.OnMoleculeLoaded += ApplyCurrentRenderState;
            }

        }

        /// <summary>
        /// Removes the same handler that Start added, so the reader does not keep calling into a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
        
            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.OnMoleculeLoaded -= ApplyCurrentRenderState;
            }

        }

        /// <summary>
        /// The dropdown, reaction-coordinate slider and vibration slider each forward their unboxed
        /// payload to their own handler.
        /// </summary>
        private void InitializeGeneralHandlers()
        {
            _uiGeneralActionHandlers = new()
            {
                [UIDefinition.UiGeneralAction.FileDropdownChanged] = (value) => HandleDropDownFileMenu((int)value),
                [UIDefinition.UiGeneralAction.ReactionCoordinateSliderChanged] = (value) => HandleReactionCoordinateAnimationSlider((float)value),
                [UIDefinition.UiGeneralAction.VibrationAmplitudeSliderChanged] = (value) => HandleVibrationAmplitude((float)value),
            };
        }

        /// <summary>
        /// Button payloads are ignored, so senders may pass null. SlowSymmetryRotation goes through
        /// the same path as SymmetryRotation, with the slow flag set.
        /// </summary>
        private void InitializeButtonHandlers()
        {
            _uiButtonActionHandlers = new()
            {
                [UIDefinition.UiButtonAction.SymmetryRotation] = (_) => SymmetryRotation(),
                [UIDefinition.UiButtonAction.SlowSymmetryRotation] = (_) => SlowSymmetryRotation(),
                [UIDefinition.UiButtonAction.SymmetryRotationCancel] = (_) => SymmetryRotationCancel(),
                [UIDefinition.UiButtonAction.SymmetryMirror] = (_) => SymmetryMirror(),
                [UIDefinition.UiButtonAction.SymmetryMirrorCancel] = (_) => SymmetryMirrorCancel(),
                [UIDefinition.UiButtonAction.SymmetryPairDebugger] = (_) => SymmetryPairDebugger(),
                [UIDefinition.UiButtonAction.SymmetryPairDebuggerRevert] = (_) => SymmetryPairDebuggerRevert(),
                [UIDefinition.UiButtonAction.OpenFileBrowser] = (_) => HandleOpenFilesBrowser(),
                [UIDefinition.UiButtonAction.SendCommand] = (_) => HandleSendCommand(),
                [UIDefinition.UiButtonAction.CloseWindow] = (_) => HandleCloseCommandWindow(),
                [UIDefinition.UiButtonAction.OpenWindow] = (_) => HandleOpenCommandWindow(),
                [UIDefinition.UiButtonAction.SaveAsXyzFile] = (_) => HandleSaveAsXYZFiles(),
                [UIDefinition.UiButtonAction.ConfirmSaveXyzFile] = (_) => HandleConfirmSaveXYZFiles(),
                [UIDefinition.UiButtonAction.CancelSaveXyzFile] = (_) => HandleCancelSaveXYZFiles(),
                [UIDefinition.UiButtonAction.OpenPointGroupExamples] = (_) => HandleOpenPointGroupExamples(),
                [UIDefinition.UiButtonAction.SetBondType] = (_) => HandleSetBondTypes(),
                [UIDefinition.UiButtonAction.CloseApplication] = (_) => HandleCloseApplication(),
                [UIDefinition.UiButtonAction.SwapDisplays] = (_) => HandleSwapDisplays(),
            };
        }

        private void InitializeToggleHandlers()
        {
        
            // View mode is only set when its toggle turns on, and switching it off does nothing.
            // Reaction mode falls back to view mode when switched off, so turning reaction mode
            // off always lands in view mode.
            _uiToggleActionHandlers = new()
            {
                [UIDefinition.UiToggleAction.ToggleAtomLabels] = (value) => HandleAtomsNameToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleBondDistances] = (value) => HandleAtomsMeasureActiveToolsToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleCoordinateChange] = (value) => HandleCoordinateChangeToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleViewMode] = (value) => { if ((bool)value) GameManager.Instance.SetStateOfTheGameMode(GameManager.CurrentStateOfTheGame.ViewMode); },
                [UIDefinition.UiToggleAction.ToggleReactionMode] = (value) => GameManager.Instance.SetStateOfTheGameMode((bool)value ? GameManager.CurrentStateOfTheGame.ReactionMode : GameManager.CurrentStateOfTheGame.ViewMode),
                [UIDefinition.UiToggleAction.HandleSwitchAxisToggle] = (value) => HandleSwitchAxisToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleReactionInteractables] = (value) => HandleReactionModeInteractable((bool)value),
                [UIDefinition.UiToggleAction.ToggleHideHydrogenMode] = (value) => HandleHideHydrogenToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleSpaceFillMode] = (value) => HandleSpaceFillingToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleWireFrameMode] = (value) => HandleWireFrameToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleRibbonMode] = (value) => HandleRibbonToggle((bool)value),
                [UIDefinition.UiToggleAction.ToggleMirrorWireFrameMode] = (value) => HandleMirrorWireFrameToggle((bool)value)
            };
        }

        /// <summary>
        /// Saves the flag on the active molecule's data and then shows or hides the first child of
        /// each given transform. Every transform in the list needs at least one child, or
        /// GetChild(0) throws.
        /// </summary>
        private void HandleToggle(bool isOn, List<Transform> targetList)
        {
        
            FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex].atomsNameDisplay = isOn;
            foreach (var t in targetList)
            {
                t.GetChild(0).gameObject.SetActive(isOn);
            }

        }

        /// <summary>
        /// Builds a fresh list of the transforms of all atoms known to AtomsManager. The first
        /// child of each atom transform is taken to be its label object.
        /// </summary>
        private void HandleAtomsNameToggle(bool isOn)
        {
        
            HandleToggle(isOn, AtomsManager.Instance.Atoms.Select(atom => atom.GetGameObject().transform).ToList());

        }

        /// <summary>
        /// The reader flag is stored before the null check, so it is kept even when no
        /// RaycastDetector exists. Turning on cancels any half-made selection and enters distance
        /// mode. Turning off only clears the pending selection and its outlines.
        /// </summary>
        private void HandleAtomsMeasureActiveToolsToggle(bool isOn)
        {
            FileIOReader.Instance.RaycastDetectorDistance = isOn;

            if (RaycastDetector.Instance == null) return;

            if (isOn)
                RaycastDetector.Instance.SetMeasureMode(RaycastDetector.MeasureMode.Distance, cancelCurrentSelection: true);
            else
                RaycastDetector.Instance.ClearPendingSelectionOnly(alsoDisableOutlines: true);
        }

        private void HandleCoordinateChangeToggle(bool isOn)
        {
        
            IsCalculatedPerSecond = isOn;

        }

        /// <summary>
        /// Shows or hides the axis object of the active molecule only. Molecules without an axis
        /// object are skipped.
        /// </summary>
        private void HandleSwitchAxisToggle(bool isOn)
        {
        
            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            if (FileIOReader.Instance.MoleculeConfigs[index].moleculesAxis != null)
            {
                FileIOReader.Instance.MoleculeConfigs[index].moleculesAxis.SetActive(isOn);
            }

        }

        /// <summary>
        /// Sets the base-style toggles so that exactly the chosen one is on. For example, picking
        /// WireFrame sets BallStick, SpaceFill and Ribbon off and WireFrame on. The flag is cleared
        /// in finally so a failing setter cannot leave every style handler muted. The rebuild runs
        /// once, after all toggles agree.
        /// </summary>
        private void SetExclusiveBaseStyle(MoleculeUIState.MoleculeRenderStyle style)
        {
            _suppressStyleEvents = true;
            try
            {
                UIActionHandler.Instance._toggleBallStickMode.isOn = style == MoleculeUIState.MoleculeRenderStyle.BallStick;
                UIActionHandler.Instance._toggleSpaceFillMode.isOn = style == MoleculeUIState.MoleculeRenderStyle.SpaceFill;
                UIActionHandler.Instance._toggleWireFillMode.isOn = style == MoleculeUIState.MoleculeRenderStyle.WireFrame;

                if (UIActionHandler.Instance._toggleRibbonMode != null)
                    UIActionHandler.Instance._toggleRibbonMode.isOn = style == MoleculeUIState.MoleculeRenderStyle.Ribbon;
            }
            finally
            {
                _suppressStyleEvents = false;
            }

            // Runs after the flag is cleared and the toggles are consistent, so the rebuild reads
            // the final selection.
            ApplyRoutedRenderState();
        }

        /// <summary>
        /// Rebuilds the active molecule's display from the toggles alone, so it gives the same
        /// result whatever ran before. It is also the OnMoleculeLoaded handler.
        /// </summary>
        private void ApplyCurrentRenderState() 
        {
        
            if (FileIOReader.Instance == null || AtomsManager.Instance == null)
                return;

            // When the loaded molecule has no ribbon model, the ribbon toggle is made
            // non-interactable. If that toggle was on, ball-and-stick is switched on in its place.
            if (UIActionHandler.Instance._toggleRibbonMode != null)
            {
                bool ribbonAvailable = FileIOReader.Instance.HasRibbonModel();
                UIActionHandler.Instance._toggleRibbonMode.interactable = ribbonAvailable;

                if (!ribbonAvailable && UIActionHandler.Instance._toggleRibbonMode.isOn)
                {
                    UIActionHandler.Instance._toggleBallStickMode.isOn = true;
                }
            }

            // The reset below puts the molecule back to ball-and-stick: every atom is active at
            // its cached original scale with renderers on, every bond is active and the ribbon is
            // hidden. Each style then starts from this known base.
            FileIOReader.Instance.ClearRenderStyleFlags();

            RestoreAllAtoms();
            RestoreAllAtomScales();
            SetAllAtomRenderersVisible(true);
            SetAllBondsActive(true);
            SetRibbonVisible(false);

            // Toggle states are read after the ribbon fallback above, so that fallback is already
            // part of what is read here.
            bool spaceFillOn = UIActionHandler.Instance._toggleSpaceFillMode.isOn;
            bool wireFrameOn = UIActionHandler.Instance._toggleWireFillMode.isOn;
            bool ribbonOn = UIActionHandler.Instance._toggleRibbonMode != null && UIActionHandler.Instance._toggleRibbonMode.isOn;
            bool hideHydrogenOn = UIActionHandler.Instance._toggleHideHydrogenMode.isOn;

            // Only one base style is applied, in priority order space fill, then wireframe, then
            // ribbon. If space fill and ribbon were both on, only space fill would show.
            if (spaceFillOn)
            {
                ApplySpaceFill();
            }
            else if (wireFrameOn)
            {
                ApplyWireframe();
            }
            else if (ribbonOn)
            {
                ApplyRibbon();
            }

            // Hydrogen hiding comes after the base style because wireframe reactivates bonds. If
            // the order were swapped, hydrogen bonds would come back. The reader flag is set here,
            // after ClearRenderStyleFlags has reset it.
            if (hideHydrogenOn)
            {
                FileIOReader.Instance.HideHydrogenEnabled = true;
                ApplyHideHydrogen();
            }

        }

        /// <summary>
        /// When the mirror wireframe toggle is on, the rebuild targets the mirror ghost instead of
        /// the active molecule. In that case the main molecule is left as it is.
        /// </summary>
        private void ApplyRoutedRenderState()
        {
        
            bool mirrorWireFrameOn = UIActionHandler.Instance._mirrorToggleWireFillMode != null && UIActionHandler.Instance._mirrorToggleWireFillMode.isOn;
            int activeIndex = FileIOReader.Instance.ActiveMoleculeIndex;

            if (mirrorWireFrameOn)
                ApplyMirrorRenderState_Full(activeIndex);
            else
                ApplyCurrentRenderState();
        }

        /// <summary>
        /// Works like the main rebuild but on the ghost atoms and bonds for the active molecule
        /// index. It does nothing when there is no ghost. Ribbon has no mirror counterpart here, so
        /// with ribbon selected the ghost stays in ball-and-stick.
        /// </summary>
        private void ApplyMirrorRenderState_Full(int activeIndex)
        {
            if (MirrorManager.Instance == null || MirrorManager.Instance.ghostMolecule == null)
                return;

            // Resets the ghost to plain ball-and-stick before any style is layered on, in the same
            // way as the main path.
            RestoreMirrorAtoms();
            RestoreMirrorAtomScales();
            SetMirrorAtomRenderersVisible(true);
            SetMirrorBondsActive(true);

            bool spaceFillOn = UIActionHandler.Instance._toggleSpaceFillMode.isOn;
            bool wireFrameOn = UIActionHandler.Instance._toggleWireFillMode.isOn;
            bool hideHydrogenOn = UIActionHandler.Instance._toggleHideHydrogenMode.isOn;

            if (spaceFillOn)
                ApplyMirrorSpaceFill();
            else if (wireFrameOn)
                ApplyMirrorWireframe();

            if (hideHydrogenOn)
                ApplyMirrorHideHydrogen();
        }

        /// <summary>
        /// GetComponentsInChildren is called with true so that atoms earlier deactivated by
        /// hydrogen hiding are found and turned back on.
        /// </summary>
        private void RestoreMirrorAtoms()
        {
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (MirrorManager.Instance.ghostAtomsGroup == null)
                return;

            foreach (AtomInfo atom in MirrorManager.Instance.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom != null)
                    atom.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Adds ghost atoms to the scale cache that the main molecule also uses. An entry is only
        /// written if the key is absent, so the first recorded scale is kept.
        /// </summary>
        private void CacheMirrorOriginalAtomScales()
        {
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (MirrorManager.Instance.ghostAtomsGroup == null)
                return;

            foreach (AtomInfo atom in MirrorManager.Instance.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom == null)
                    continue;

                // Writing only when the key is missing keeps the true original. For example, an
                // atom at scale 1 becomes 2.5 after space fill. If the cache were overwritten
                // then, a second space fill would give 6.25.
                if (!_originalAtomScales.ContainsKey(atom.gameObject))
                    _originalAtomScales[atom.gameObject] = atom.transform.localScale;
            }
        }

        /// <summary>
        /// Only atoms already in the cache are reset. An atom that was never space-filled keeps
        /// whatever scale it has.
        /// </summary>
        private void RestoreMirrorAtomScales()
        {
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (MirrorManager.Instance.ghostAtomsGroup == null)
                return;

            foreach (AtomInfo atom in MirrorManager.Instance.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom != null && _originalAtomScales.TryGetValue(atom.gameObject, out var originalScale))
                {
                    atom.transform.localScale = originalScale;
                }
            }
        }

        /// <summary>
        /// Turns off every renderer under each ghost atom, including inactive children, but leaves
        /// the atom GameObjects active.
        /// </summary>
        private void SetMirrorAtomRenderersVisible(bool isVisible)
        {
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (MirrorManager.Instance.ghostAtomsGroup == null)
                return;

            foreach (AtomInfo atom in MirrorManager.Instance.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom == null)
                    continue;

                Renderer[] renderers = atom.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    r.enabled = isVisible;
                }
            }
        }

        /// <summary>
        /// Same rule as SetAllBondsActive, applied to the ghost bonds of the active molecule index.
        /// </summary>
        private void SetMirrorBondsActive(bool isActive, bool forceSingleBond = false)
        {
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (MirrorManager.Instance.ghostBondsGroup == null)
                return;

            foreach (BondMetadata bond in MirrorManager.Instance.ghostBondsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<BondMetadata>(true))
            {
                if (bond == null)
                    continue;

                if (isActive)
                {
                    // With forceSingleBond, only the bond with indexInGroup 0 stays active in each
                    // group. For a group with indices 0, 1 and 2, only index 0 shows.
                    if (forceSingleBond && bond.indexInGroup > 0)
                        bond.gameObject.SetActive(false);
                    else
                        bond.gameObject.SetActive(true);
                }
                else
                {
                    bond.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The cache is filled before scaling so that the multiplier always applies to the original
        /// size, never to an already enlarged one. Bonds are then hidden so that only the spheres
        /// show.
        /// </summary>
        private void ApplyMirrorSpaceFill()
        {
            FileIOReader fileIOReader = FileIOReader.Instance;
            CacheMirrorOriginalAtomScales();

            if (MirrorManager.Instance.ghostAtomsGroup == null)
                return;

            foreach (AtomInfo atom in MirrorManager.Instance.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom == null)
                    continue;

                // Example with the default multiplier of 2.5: an original scale of 0.4 becomes
                // 1.0.
                if (_originalAtomScales.TryGetValue(atom.gameObject, out var originalScale))
                {
                    atom.transform.localScale = originalScale * _spaceFillScaleMultiplier;
                }
            }

            SetMirrorBondsActive(false);
        }

        /// <summary>
        /// Wireframe keeps atoms at their original size but hides their renderers, and shows one
        /// line per bond group.
        /// </summary>
        private void ApplyMirrorWireframe()
        {
            RestoreMirrorAtomScales();
            SetMirrorAtomRenderersVisible(false);
            SetMirrorBondsActive(true, forceSingleBond: true);
        }

        /// <summary>
        /// Deactivates ghost atoms whose Element is "H" and every ghost bond with a hydrogen at
        /// either end. Bonds with a missing end are skipped.
        /// </summary>
        private void ApplyMirrorHideHydrogen()
        {
            MirrorManager mirrorManager = MirrorManager.Instance;
            FileIOReader fileIOReader = FileIOReader.Instance;

            if (mirrorManager?.ghostAtomsGroup == null || mirrorManager?.ghostBondsGroup == null)
                return;

            foreach (AtomInfo atom in mirrorManager.ghostAtomsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom != null && atom.Element == "H")
                {
                    atom.gameObject.SetActive(false);
                }
            }

            foreach (BondMetadata bond in mirrorManager.ghostBondsGroup[fileIOReader.ActiveMoleculeIndex].GetComponentsInChildren<BondMetadata>(true))
            {
                if (bond == null || bond.startAtomInfo == null || bond.endAtomInfo == null)
                    continue;

                // The bond ends are read through GetComponent<AtomInfo>() on the stored references
                // before their elements are compared.
                AtomInfo startAtomInfo = bond.startAtomInfo.GetComponent<AtomInfo>();
                AtomInfo endAtomInfo = bond.endAtomInfo.GetComponent<AtomInfo>();
                if (startAtomInfo != null && endAtomInfo != null)
                {
                    if (startAtomInfo.Element == "H" || endAtomInfo.Element == "H")
                    {
                        bond.gameObject.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Ribbon shows only the ribbon mesh. Atoms keep their original scale but are invisible,
        /// and all bonds are inactive.
        /// </summary>
        private void ApplyRibbon()
        {
            RestoreAllAtomScales();
            SetAllAtomRenderersVisible(false);
            SetAllBondsActive(false);
            SetRibbonVisible(true);
        }

        /// <summary>
        /// Only direct children of the active molecule's atom parent root are searched. Every child
        /// named "Ribbon_Mesh" is switched, and deeper descendants are not searched.
        /// </summary>
        private void SetRibbonVisible(bool isVisible)
        {
            if (FileIOReader.Instance == null) return;

            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject atomParentRoot = FileIOReader.Instance.MoleculeConfigs[index].atomsParentRoots;
            if (atomParentRoot == null) return;

            foreach (Transform child in atomParentRoot.transform)
            {
                if (child.name == "Ribbon_Mesh")
                {
                    child.gameObject.SetActive(isVisible);
                }
            }
        }

        /// <summary>
        /// Adds the active molecule's atoms to the shared cache without overwriting existing
        /// entries, for the same reason as the mirror version.
        /// </summary>
        private void CacheOriginalAtomScales()
        {
            foreach (GameObject atomObj in GetActiveMoleculeAtomObjects())
            {
                if (atomObj == null) continue;
                if (!_originalAtomScales.ContainsKey(atomObj))
                    _originalAtomScales[atomObj] = atomObj.transform.localScale;
            }
        }

        /// <summary>
        /// Resets only the atoms that have a cached scale. An atom that was never cached keeps its
        /// current scale.
        /// </summary>
        private void RestoreAllAtomScales()
        {
            foreach (GameObject atomObj in GetActiveMoleculeAtomObjects())
            {
                if (atomObj == null) continue;

                if (_originalAtomScales.TryGetValue(atomObj, out var originalScale))
                {
                    atomObj.transform.localScale = originalScale;
                }
            }
        }



        /// <summary>
        /// Reactivates every AtomInfo object of the active molecule, including inactive ones, which
        /// undoes hydrogen hiding.
        /// </summary>
        private void RestoreAllAtoms()
        {
            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject molecules = FileIOReader.Instance.MoleculeConfigs[index].molecules;

            if (molecules == null) return;

            foreach (AtomInfo atom in molecules.GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom != null)
                {
                    atom.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Deactivates the active molecule's hydrogen atoms, then every bond with a hydrogen at
        /// either end. Bonds with a missing end are skipped, so they stay as they are.
        /// </summary>
        private void ApplyHideHydrogen()
        {
            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject molecules = FileIOReader.Instance.MoleculeConfigs[index].molecules;

            if (molecules == null) return;

            foreach (AtomInfo atom in molecules.GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom != null && atom.Element == "H")
                {
                    atom.gameObject.SetActive(false);
                }
            }

            // Bonds are checked separately because deactivating an atom does not deactivate bond
            // objects that live elsewhere under the molecule.
            foreach (BondMetadata bond in molecules.GetComponentsInChildren<BondMetadata>(true))
            {
                if (bond == null || bond.startAtomInfo == null || bond.endAtomInfo == null)
                    continue;

                if (bond.startAtomInfo.Element == "H" || bond.endAtomInfo.Element == "H")
                {
                    bond.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Enlarges the active molecule's atoms from their cached originals and hides every bond.
        /// Nothing happens when no reader instance exists.
        /// </summary>
        private void ApplySpaceFill()
        {
            if (FileIOReader.Instance == null)
                return;

            CacheOriginalAtomScales();

            foreach (GameObject atomObj in GetActiveMoleculeAtomObjects())
            {
                if (atomObj == null) continue;

                if (_originalAtomScales.TryGetValue(atomObj, out var originalScale))
                {
                    atomObj.transform.localScale = originalScale * _spaceFillScaleMultiplier;
                }
            }

            SetAllBondsActive(false);
        }

        /// <summary>
        /// Returns a new list of the active molecule's atom GameObjects, inactive ones included.
        /// The list is empty when there is no reader or no molecule object, so callers can loop
        /// over it without checks.
        /// </summary>
        private List<GameObject> GetActiveMoleculeAtomObjects()
        {
            var result = new List<GameObject>();

            if (FileIOReader.Instance == null)
                return result;

            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject molecules = FileIOReader.Instance.MoleculeConfigs[index].molecules;

            if (molecules == null)
                return result;

            foreach (AtomInfo atom in molecules.GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom == null) continue;
                result.Add(atom.gameObject);
            }

            return result;
        }

        /// <summary>
        /// Switches every renderer under each atom, including inactive children. The atom
        /// GameObjects stay active, so their positions and labels are kept.
        /// </summary>
        private void SetAllAtomRenderersVisible(bool isVisible)
        {
            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject molecules = FileIOReader.Instance.MoleculeConfigs[index].molecules;

            if (molecules == null) return;

            foreach (AtomInfo atom in molecules.GetComponentsInChildren<AtomInfo>(true))
            {
                if (atom == null) continue;

                Renderer[] renderers = atom.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    r.enabled = isVisible;
                }
            }
        }

        /// <summary>
        /// Atoms keep their original size but are hidden, and bonds are shown with one line per
        /// group, so the molecule appears as lines.
        /// </summary>
        private void ApplyWireframe()
        {
            RestoreAllAtomScales();
            SetAllAtomRenderersVisible(false);
            SetAllBondsActive(true, true);
        }

        /// <summary>
        /// With isActive false, every bond is hidden. With true, bonds are shown, and
        /// forceSingleBond keeps only index 0 of each group active.
        /// </summary>
        private void SetAllBondsActive(bool isActive, bool forceSingleBond = false)
        {
            int index = FileIOReader.Instance.ActiveMoleculeIndex;
            GameObject molecules = FileIOReader.Instance.MoleculeConfigs[index].molecules;

            if (molecules == null) return;

            foreach (BondMetadata bond in molecules.GetComponentsInChildren<BondMetadata>(true))
            {
                if (bond == null) continue;

                if (isActive)
                {
                    if (forceSingleBond && bond.indexInGroup > 0)
                        bond.gameObject.SetActive(false);
                    else
                        bond.gameObject.SetActive(true);
                }
                else
                {
                    bond.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Any change to hydrogen hiding triggers a full rebuild, because the rebuild decides
        /// whether to hide from the toggle state.
        /// </summary>
        private void HandleHideHydrogenToggle(bool isOn)
        {
            if (_suppressStyleEvents) return;
            ApplyRoutedRenderState();
        }

        /// <summary>
        /// Turning space fill on goes through SetExclusiveBaseStyle, which turns the other base
        /// styles off and then rebuilds. Turning it off just rebuilds with whatever toggles remain
        /// on.
        /// </summary>
        private void HandleSpaceFillingToggle(bool isOn)
        {
            if (_suppressStyleEvents) return;

            if (isOn)
            {
                SetExclusiveBaseStyle(MoleculeUIState.MoleculeRenderStyle.SpaceFill);
            }
            else
            {
                ApplyRoutedRenderState();
            }
        }

        private void HandleWireFrameToggle(bool isOn)
        {
            if (_suppressStyleEvents) return;

            if (isOn)
            {
                SetExclusiveBaseStyle(MoleculeUIState.MoleculeRenderStyle.WireFrame);
            }
            else
            {
                ApplyRoutedRenderState();
            }
        }

        /// <summary>
        /// Switching the mirror wireframe toggle decides whether the rebuild targets the ghost or
        /// the main molecule.
        /// </summary>
        private void HandleMirrorWireFrameToggle(bool isOn)
        {
            if (_suppressStyleEvents) return;
            ApplyRoutedRenderState();
        }

        /// <summary>
        /// Unlike the space-fill and wireframe handlers, this one always reaches the rebuild at the
        /// end.
        /// </summary>
        private void HandleRibbonToggle(bool isOn)
        {
            if (_suppressStyleEvents) return;

            if (isOn)
            {
                SetExclusiveBaseStyle(MoleculeUIState.MoleculeRenderStyle.Ribbon);
            }

            // When the toggle turned on, this rebuild runs a second time after the one inside
            // SetExclusiveBaseStyle and reads the same toggle states.
            ApplyRoutedRenderState();
        }

        /// <summary>
        /// Only sets whether the reaction-mode toggle can be clicked. Its current value is not
        /// changed.
        /// </summary>
        private void HandleReactionModeInteractable(bool isOn)
        {
        
            UIActionHandler.Instance._toggleReactionMode.interactable = isOn;

        }

        /// <summary>
        /// Loads the file picked in the dropdown. Dotted lines are cleared first, the mode is reset
        /// to view, and the style is then reapplied to the new molecule.
        /// </summary>
        private void HandleDropDownFileMenu(int value) 
        {
        
            if (DottedLinePoolManager.Instance != null)
            {
                DottedLinePoolManager.Instance.ClearAllLines();
            }

            // Setting view on and reaction off makes every file change start in view mode.
            UIActionHandler.Instance._toggleViewMode.isOn = true;
            UIActionHandler.Instance._toggleReactionMode.isOn = false;

            FileIOReader.Instance.SelectedFileIndex = value;
            FileIOReader.Instance.ReloadXYZFile(FileIOReader.Instance.SelectedFileIndex);

            string ext = Path.GetExtension(GameDefinition.FILE_DIRECTORY + FileIOReader.Instance.FilesName[FileIOReader.Instance.SelectedFileIndex]).ToLower();

            // Ribbon availability is checked again against the newly loaded file before the
            // rebuild below.
            if (UIActionHandler.Instance._toggleRibbonMode != null)
            {
            
                bool ribbonAvailable = FileIOReader.Instance.HasRibbonModel();
                UIActionHandler.Instance._toggleRibbonMode.interactable = ribbonAvailable;

                if (!ribbonAvailable && UIActionHandler.Instance._toggleRibbonMode.isOn)
                {
                    UIActionHandler.Instance._toggleBallStickMode.isOn = true;
                }

            }

            ApplyCurrentRenderState();

        }

        /// <summary>
        /// Records the value and, for molecule indices 0 and 1 only, keeps it as that molecule's
        /// current slider value. The atoms are updated for any index.
        /// </summary>
        private void HandleReactionCoordinateAnimationSlider(float value)
        {
        
            int currentIndex = FileIOReader.Instance.ActiveMoleculeIndex;

            RecordReactionSliderSnapshot(currentIndex, value);

            // Only indices 0 and 1 have a stored value. Any other index skips the switch and still
            // updates the atoms.
            switch (currentIndex)
            {
                case 0:
                    UIActionHandler.Instance.molecule1CurrentValue = value;
                    break;

                case 1:
                    UIActionHandler.Instance.molecule2CurrentValue = value;
                    break;
            }
            TimeBasedXYZParser.Instance.UpdateAtoms(value);

        }

        /// <summary>
        /// The new amplitude is ignored when no VibrationPlayer exists.
        /// </summary>
        private void HandleVibrationAmplitude(float value)
        {
        
            if (VibrationPlayer.Instance != null)
                VibrationPlayer.Instance.Amplitude = value;

        }

        /// <summary>
        /// Finds the point group of the active molecule, turns its main rotation order into a
        /// preview angle, and starts a slow or fast ghost rotation. For example, a Td result gives
        /// order 3, so the angle is 120 degrees.
        /// </summary>
        private void SymmetryRotation(bool slow = false)
        {
        
            var fileIOReader = FileIOReader.Instance;
            var moleculeConfig = fileIOReader.MoleculeConfigs[fileIOReader.ActiveMoleculeIndex];
            var rotationManager = RotationManager.Instance;
            MoleculeData md = FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex];
            var pg = new PointGroup();
            pg.Setup(md);
            // The threshold of 0.05 is the tolerance given to the point-group search. The order
            // found sets the ghost preview's angle, 360 / order.
            PointGroup.Symbol detectedSymbol = pg.IdentifyPointGroupSymbol(tolerance: 0.05);
            // A result of 1 gives a full 360-degree turn, so the ghost returns to where it
            // started.
            int rotationOrder = GetRotationOrderFromPointGroup(detectedSymbol);
            rotationManager.rotationAngle = 360f / rotationOrder;
            rotationManager.sourceMolecule = moleculeConfig.molecules;
            UIActionHandler.Instance._buttonSymmetryRotationCancel.gameObject.SetActive(true);

            // The cancel button is shown before the rotation starts, so the preview can be stopped
            // while it runs.
            if (slow) rotationManager.SlowRotation(); else rotationManager.FastRotation();
            Debug.Log($"<color=cyan>自動偵測到點群 {detectedSymbol}，主軸為 C{rotationOrder}，設定旋轉角度為 {rotationManager.rotationAngle} 度</color>");
        }

        private void SlowSymmetryRotation() => SymmetryRotation(slow: true);

        /// <summary>
        /// When MirrorManager steps back, the revert button is hidden and the step-forward button
        /// is shown again. If the step fails, both buttons stay as they are.
        /// </summary>
        private void SymmetryPairDebuggerRevert()
        {
        
            if (MirrorManager.Instance.StepBackward())
            {
                if (UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert != null)
                    UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
                if (UIActionHandler.Instance._buttonSymmetryPairDebugger != null)
                    UIActionHandler.Instance._buttonSymmetryPairDebugger.gameObject.SetActive(true);
            }

        }

        private void HandleSwapDisplays()
        {
            DisplaySwapper.Instance.SwapDisplays();
        }

        /// <summary>
        /// Cubic and icosahedral groups use fixed orders of 4, 3 or 5. K and Kh give 1. Any other
        /// symbol name is parsed: a name containing "inf" gives 1, otherwise the first digit is
        /// used, so "C2v" gives 2 and "D3h" gives 3. A name with no digit gives 1.
        /// </summary>
        public int GetRotationOrderFromPointGroup(PointGroup.Symbol symbol)
        {
            return symbol switch
            {
                PointGroup.Symbol.Oh => 4,
                PointGroup.Symbol.O => 4,
                PointGroup.Symbol.Td => 3,
                PointGroup.Symbol.T => 3,
                PointGroup.Symbol.Th => 3,
                PointGroup.Symbol.Ih => 5,
                PointGroup.Symbol.I => 5,
                PointGroup.Symbol.Kh => 1,
                PointGroup.Symbol.K => 1,
                _ => TryParseOrder(symbol.ToString())
            };

            // Reads a single character only, so the result is the first digit of the name, from 0
            // to 9.
            int TryParseOrder(string symbolStr)
            {
                if (symbolStr.Contains("inf"))
                    return 1;

                foreach (char c in symbolStr)
                {
                    if (char.IsDigit(c))
                        return c - '0';
                }

                return 1;
            }
        }

        /// <summary>
        /// Only hides the rotation ghost. The cancel button's own visibility is not changed here.
        /// </summary>
        private void SymmetryRotationCancel()
        {
        
            var fileIOReader = FileIOReader.Instance;
            var rotationManager = RotationManager.Instance;
            rotationManager.HideGhost();
        }

        /// <summary>
        /// Resets the active molecule to its plain display before giving it to MirrorManager as the
        /// source, with its position as the mirror centre. The chosen style is then reapplied, and
        /// the buttons are set for pair stepping.
        /// </summary>
        private void SymmetryMirror()
        {
            var fileIOReader = FileIOReader.Instance;
            var moleculeConfig = fileIOReader.MoleculeConfigs[fileIOReader.ActiveMoleculeIndex];

            RestoreAllAtoms();
            RestoreAllAtomScales();
            SetAllAtomRenderersVisible(true);
            SetAllBondsActive(true);
            SetRibbonVisible(false);

            var mirrorManager = MirrorManager.Instance;
            mirrorManager.mirrorCenter = moleculeConfig.molecules.transform.position;
            mirrorManager.sourceMolecule = moleculeConfig.molecules;

            // Reapplies the toggled style after the plain reset above, so the source stays in the
            // user's chosen style.
            ApplyCurrentRenderState();

            if (UIActionHandler.Instance._buttonSymmetryPairDebugger != null)
                UIActionHandler.Instance._buttonSymmetryPairDebugger.gameObject.SetActive(true);
            if (UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert != null)
                UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
            UIActionHandler.Instance._buttonSymmetryMirrorCancel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Only hides the mirror ghost. The buttons and the source molecule are left as they are.
        /// </summary>
        private void SymmetryMirrorCancel()
        {
            var fileIOReader = FileIOReader.Instance;
            var mirrorManager = MirrorManager.Instance;
            mirrorManager.HideGhost();
        }

        private void HandleSaveAsXYZFiles()
        {
            UIActionHandler.Instance.saveFilesUI.SetActive(true);
        }

        private void HandleCloseApplication()
        {
            Application.Quit();
        }

        /// <summary>
        /// Steps the symmetry-pair view forward. The first time, when no ghost exists, it also sets
        /// the mirror source and centre from the active molecule.
        /// </summary>
        private void SymmetryPairDebugger()
        {
            var mirrorManager = MirrorManager.Instance;
            var fileIO = FileIOReader.Instance;
            var moleculeConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];

            // The source and centre are set only while no ghost exists, so later steps keep the
            // first setup even if the molecule moves.
            if (mirrorManager.ghostMolecule == null)
            {
                mirrorManager.mirrorCenter = moleculeConfig.molecules.transform.position;
                mirrorManager.sourceMolecule = moleculeConfig.molecules;
            }

            // The buttons swap only when the step succeeds, in the same way as the revert handler.
            if (mirrorManager.StepForward())
            {
                if (UIActionHandler.Instance._buttonSymmetryPairDebugger != null)
                    UIActionHandler.Instance._buttonSymmetryPairDebugger.gameObject.SetActive(false);
                if (UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert != null)
                    UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// An empty or whitespace-only name shows a warning and leaves the save panel open with its
        /// text kept.
        /// </summary>
        private void HandleConfirmSaveXYZFiles()
        {

            string fileName = UIActionHandler.Instance.inputfieldFilename.text.Trim();
            if (string.IsNullOrEmpty(fileName))
            {
                UIWarningManager.Instance.ShowWarning("Please enter a filename!");
                return;
            }

            // Moved atom positions are recorded first, so both writers save the edited
            // coordinates.
            FileIOReader.Instance.RecordAndApplyMovedLocalPositions();
            // Both writes use molecule index 0, whichever molecule is active.
            FileIOWriter.Instance.SaveToFile(moleculeIndex: 0, fileName: fileName);
            FileIOWriter.Instance.SaveToFileWithMark(moleculeIndex: 0, fileName: fileName);

            UIActionHandler.Instance.inputfieldFilename.text = string.Empty;
            UIActionHandler.Instance.saveFilesUI.SetActive(false);



        }

        /// <summary>
        /// Clears the name and closes the panel without writing anything.
        /// </summary>
        private void HandleCancelSaveXYZFiles()
        {
        
            UIActionHandler.Instance.inputfieldFilename.text = string.Empty;
            UIActionHandler.Instance.saveFilesUI.SetActive(false);

        }

        private void HandleOpenPointGroupExamples()
        {
        
            UIActionHandler.Instance._pointGroupContainer.SetActive(true);
            UIActionHandler.Instance._operationPanel.SetActive(true);

        }

        private void HandleOpenFilesBrowser()
        {
        
            FileBrowserManager.Instance.OpenFileBrowser();

        }

        /// <summary>
        /// Whitespace-only input is ignored. Otherwise the command is echoed into the message list
        /// with a ": " prefix, executed, and the field is cleared and refocused for the next
        /// command.
        /// </summary>
        private void HandleSendCommand()
        {
        
            string commandText = UIActionHandler.Instance.inputfieldCommandBlock.text.Trim();
            if (string.IsNullOrEmpty(commandText)) return;

            CommandBlock.Instance.messageDataSource.AddMessage($": {commandText}");
            CommandBlock.Instance.ParseAndExecuteCommand(commandText);

            UIActionHandler.Instance.inputfieldCommandBlock.text = string.Empty;
            UIActionHandler.Instance.inputfieldCommandBlock.ActivateInputField();

        }

        private void HandleCloseCommandWindow()
        {
        
            UIActionHandler.Instance.commandBlockUI.gameObject.SetActive(false);

        }

        private void HandleOpenCommandWindow()
        {
        
            UIActionHandler.Instance.commandBlockUI.gameObject.SetActive(true);

        }

        private void HandleSetBondTypes()
        {
        
            GeometryMeasurementPanelManager.Instance.ApplyModifiedBondTypes();

        }

        /// <summary>
        /// Public point-group check that writes its result to the Unity log. It stops early when
        /// the active molecule has no data or no parsed atoms.
        /// </summary>
        public void TestMoleculePointGroup()
        {
            Debug.LogWarning("<color=orange>【測試】按鈕確實被按下了！</color>");

            int currentIndex = FileIOReader.Instance.ActiveMoleculeIndex;

            MoleculeData moleculeData = FileIOReader.Instance.MoleculeDatas[currentIndex];

            if (moleculeData == null || moleculeData.MoleculeParsedAtomList.Count == 0)
            {
                Debug.LogWarning("畫面上沒有分子，無法計算點群！");
                return;
            }

            var pointGroupInstance = new PointGroup();
            pointGroupInstance.Setup(moleculeData);
            string result = pointGroupInstance.IdentifyPointGroup(0.05);

            Debug.LogWarning("<color=cyan>================================</color>");
            Debug.LogWarning("<color=yellow>計算成功！</color>");

            Debug.LogWarning($"<color=lime>這個分子的對稱點群是：{result}</color>");
            Debug.LogWarning("<color=cyan>================================</color>");
            Debug.LogWarning($"<color=lime>這個分子的對稱點群是：{result}</color>");
        }

        /// <summary>
        /// Actions with no entry in the map are ignored without error. A payload of the wrong type
        /// makes the handler's cast throw.
        /// </summary>
        public void OnNotify(UIDefinition.UiGeneralAction action, object data = null)
        {
            if (_uiGeneralActionHandlers.TryGetValue(action, out var handler))
            {
                handler(data);
            }
        }

        /// <summary>
        /// A null payload for a toggle action throws when it is unboxed to bool.
        /// </summary>
        public void OnNotify(UIDefinition.UiToggleAction action, object data = null)
        {
            if (_uiToggleActionHandlers.TryGetValue(action, out var handler))
            {
                handler(data);
            }
        }

        public void OnNotify(UIDefinition.UiButtonAction action, object data = null)
        {
            if (_uiButtonActionHandlers.TryGetValue(action, out var handler))
            {
                handler(data);
            }
        }

        /// <summary>
        /// Registers with both subjects whenever the component is enabled. OnDisable removes it
        /// again, so a disabled component gets no notifications.
        /// </summary>
        private void OnEnable()
        {
            _uiActionSubject.AddObserver(this);
            _xyzReaderSubject.AddObserver(this);
        }

        private void OnDisable()
        {
            _uiActionSubject.RemoveObserver(this);
            _xyzReaderSubject.RemoveObserver(this);
        }
    
        /// <summary>
        /// One recorded slider change. The Serializable attribute lets Unity serialize the list of
        /// these entries.
        /// </summary>
        [System.Serializable]
        private struct ReactionSliderSnapshot
        {
            public string timestampIso8601;
            public int moleculeIndex;
            public float sliderValue;
        }

        /// <summary>
        /// Factor applied to each cached original atom scale in space-fill mode, for both the main
        /// molecule and the mirror ghost.
        /// </summary>
        [SerializeField] private float _spaceFillScaleMultiplier = 2.5f;
        /// <summary>
        /// Original scales keyed by atom object, shared by the main and mirror paths. Entries are
        /// only added and are never removed in this class.
        /// </summary>
        private readonly Dictionary<GameObject, Vector3> _originalAtomScales = new();
        private List<ReactionSliderSnapshot> _sliderSnapshots = new();
        private int _lastRecordedMoleculeIndex;
        private float _lastRecordedSliderValue;
    }
}
