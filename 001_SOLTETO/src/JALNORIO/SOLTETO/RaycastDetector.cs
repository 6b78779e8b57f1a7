/*
 * Each frame, a ray is cast from the XR ray interactor against the "AtomSelectable" layer.
 * Whatever it hits in the active molecule gets its collider drawn and its hover state set, and the
 * visible ray line is stretched to the hit. A rising edge on the controller's activate trigger
 * either selects a bond pair or hands the last hit object to the measurement tool for the current
 * mode, while the menu action toggles the VR menu panel. The shared state between hover and
 * selection is lastHitObject: RaycastDetectCheck writes it and TrySelectAtom reads it. Hover exit
 * is withheld from atoms that any tool holds as pending or measured, so their highlight stays.
 */
using ColliderVisualizer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit;

namespace JALNORIO.SOLTETO
{
    public class RaycastDetector : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake without checking for an existing instance, so with several detectors
        /// the one that woke last is returned.
        /// </summary>
        public static RaycastDetector Instance { get; private set; }

        [Header("XR Ray Interactor")]
        [SerializeField] private XRRayInteractor rayInteractor;
        /// <summary>
        /// UpdateRayLine writes positions 0 and 1 only, so the renderer is expected to hold two
        /// points.
        /// </summary>
        [SerializeField] private LineRenderer rayLineRenderer;
        [SerializeField] private ActionBasedController controller;
        /// <summary>
        /// Enabled and disabled together with this component and polled in Update for a press on
        /// the current frame.
        /// </summary>
        [SerializeField] private InputActionProperty menuAction;

        [Header("Measure Text Settings")]
        [SerializeField] private bool billboardToCamera = true;

        [Header("Materials (供 Tools 存取)")]
        [SerializeField] private Material dottedLineMaterial;
        [SerializeField] private Material angleLineMaterial;
        [SerializeField] private Material dihedralPlaneMaterial;

        [Header("Debug")]
        [SerializeField] private bool debugLogMode = true;

        public enum MeasureMode { Distance, Angle, Dihedral }

        // ===== Tools =====
        public DistanceTool distanceTool = new DistanceTool();
        public AngleTool angleTool = new AngleTool();
        public DihedralTool dihedralTool = new DihedralTool();

        // ===== 狀態 =====
        private ISelectable _currentHoveredSelectable;
        /// <summary>
        /// The last object hit in the active molecule. It is cleared when the ray misses or lands
        /// on another molecule, and TrySelectAtom acts on it.
        /// </summary>
        private GameObject lastHitObject;
        /// <summary>
        /// Holds the previous frame's trigger state for edge detection. ClearAllForMoleculeSwitch
        /// resets it, so a trigger still held after a switch counts as a new press.
        /// </summary>
        private bool triggerPressedLastFrame;
        private int _lastActiveIndex = -1;

        // ===== hovered visualizer 用於控制碰撞體可視化 =====
        private ColliderVisualizer.ColliderVisualizer _hoveredVisualizer;

        // ===== 當前活動工具 =====
        private IMeasurementTool _currentTool;
        
        [Header("Measure Mode (Runtime)")]
        [SerializeField] private MeasureMode measureMode = MeasureMode.Distance;

        #region Unity Lifecycle

        void Awake()
        {
            Instance = this;
            // Follows the serialized mode, so a value set in the inspector starts with its
            // matching tool.
            _currentTool = ToolFor(measureMode);
        }

        void OnEnable()
        {
            menuAction.action?.Enable();
        }

        void OnDisable()
        {
            menuAction.action?.Disable();
        }

        void Update()
        {
            // Detection runs first so that the trigger check below picks the object hit in this
            // same frame.
            RaycastDetectCheck();
            UpdateRayLine();

            if (controller != null)
            {
                var activateAction = controller.activateAction;
                if (activateAction.action != null)
                {
                    // The analog trigger counts as pressed above 0.1, and a pick fires only on the
                    // false-to-true transition. For example, values 0.0, 0.5, 0.8 over three
                    // frames select once, on the second frame.
                    bool triggerPressed = activateAction.action.ReadValue<float>() > 0.1f;

                    if (triggerPressed && !triggerPressedLastFrame)
                    {
                        TrySelectAtom();
                    }

                    triggerPressedLastFrame = triggerPressed;
                }
            }

            if (menuAction.action != null && menuAction.action.WasPressedThisFrame())
            {
                OnMenuPressed();
            }
        }

        void LateUpdate()
        {
            // Runs after every Update, so the measurement texts turn toward the camera in the
            // frame's final positions.
            if (!billboardToCamera || Camera.main == null) return;

            distanceTool.UpdateTextRotations();
            angleTool.UpdateTextRotations();
            dihedralTool.UpdateTextRotations();
        }

        #endregion

        #region Public API

        /// <summary>
        /// 設置測量模式，會自動切換工具
        /// </summary>
        public void SetMeasureMode(MeasureMode mode, bool cancelCurrentSelection = true)
        {
            // Choosing the current mode again returns here, with no log and no selection cleared.
            if (measureMode == mode) return;

            measureMode = mode;

            // 切換當前工具
            _currentTool = ToolFor(mode);

            if (debugLogMode)
                Debug.Log($"[RaycastDetector] SetMeasureMode -> {measureMode}");

            // With true, every tool's pending picks are cancelled and their pending lists emptied,
            // not just the old mode's.
            if (cancelCurrentSelection)
                ClearPendingSelectionOnly(true);
        }

        private IMeasurementTool ToolFor(MeasureMode mode)
        {
            // Any value other than Angle or Dihedral falls to the distance tool.
            switch (mode)
            {
                case MeasureMode.Angle:
                    return angleTool;
                case MeasureMode.Dihedral:
                    return dihedralTool;
                default:
                    return distanceTool;
            }
        }

        #endregion

        #region Atom Selection and Measurement

        /// <summary>
        /// 嘗試選擇原子，委派給當前的工具處理
        /// </summary>
        private void TrySelectAtom()
        {
            if (lastHitObject == null) return;

            string lastHit_rootTransform_objName = lastHitObject.transform.root.name;
            // Only objects whose root is named after the active molecule count, with a 1-based
            // number. For example, ActiveMoleculeIndex 0 expects "Molecule_1". A hit elsewhere
            // only gets OnHoverExit and returns before the haptic pulse.
            string currentMol_objName = "Molecule_" + (FileIOReader.Instance.ActiveMoleculeIndex + 1);
            
            if (lastHit_rootTransform_objName != currentMol_objName)
            {
                ISelectable selectable = lastHitObject.GetComponentInParent<ISelectable>();
                if (selectable != null)
                {
                    selectable.OnHoverExit();
                }
                return;
            }
            
            // Pulses at half amplitude for 0.1 s before the branches below, so bond picks and bare
            // visualizer hits also vibrate.
            HapticPulse(0.5f, 0.1f);

            // ===== 處理鍵結選取（偵測鍵結 collider） =====
            ISelectable selectableCheck = lastHitObject.GetComponentInParent<ISelectable>();
            // A bond goes to the bond type panel and skips the measurement tool. If no
            // PairSelectionVisual is found above the hit, the bond falls through to the atom path
            // below.
            if (selectableCheck != null && selectableCheck.IsBond && BondTypePanelManager.Instance != null)
            {
                PairSelectionVisual pairVisual = lastHitObject.GetComponentInParent<PairSelectionVisual>();
                if (pairVisual != null)
                {
                    BondTypePanelManager.Instance.SelectBondPair(
                        pairVisual.moleculeIndex,
                        pairVisual.atomA,
                        pairVisual.atomB
                    );
                    return;
                }
            }

            // ===== 在調用 OnAtomPicked 之前先執行 OnHoverEnter =====
            if (selectableCheck != null)
            {
                selectableCheck.OnHoverEnter(); // ← 手動執行 hover 效果
            }

            // 取消其他工具的 pending 選取
            CancelInactiveToolsPending();

            // 判断是否是 visualizer（不是原子也不是鍵）
            var visComp = lastHitObject.GetComponent<ColliderVisualizer.ColliderVisualizer>();
            // An object carrying only a collider visualizer, with no ISelectable on it or above
            // it, is never passed to a tool.
            if (visComp != null && selectableCheck == null)
            {
                return;
            }

            // 委派給當前工具
            _currentTool?.OnAtomPicked(lastHitObject);
        }

        private void OnMenuPressed()
        {
            if (debugLogMode)
                Debug.Log("[RaycastDetector] Menu button pressed");

            if (UIActionHandler.Instance != null && UIActionHandler.Instance._vrMenuUIPanel != null)
            {
                GameObject menuPanel = UIActionHandler.Instance._vrMenuUIPanel;
                // Toggles the panel's own active flag, so each press flips it between shown and
                // hidden.
                menuPanel.SetActive(!menuPanel.activeSelf);
            }
        }

        private void CancelInactiveToolsPending()
        {
            // 取消所有非當前工具的 pending 選取並禁用 outline
            if (measureMode != MeasureMode.Distance)
                distanceTool.CancelPendingSelection();
            if (measureMode != MeasureMode.Angle)
                angleTool.CancelPendingSelection();
            if (measureMode != MeasureMode.Dihedral)
                dihedralTool.CancelPendingSelection();
        }

        #endregion

        #region Raycast Detection and Hover

        public void RaycastDetectCheck()
        {
            // When the reader's flag is off, this returns without clearing anything, so the last
            // hover and visualizer state stays as it was.
            if (!FileIOReader.Instance.RaycastDetectorDistance) return;
            if (rayInteractor == null || rayInteractor.rayOriginTransform == null) return;

            Ray ray = new Ray(
                rayInteractor.rayOriginTransform.position,
                rayInteractor.rayOriginTransform.forward
            );

            // Hover reaches 100 units, but UpdateRayLine stops the drawn line at 3. An atom
            // between 3 and 100 units can therefore be hovered while the line ends short of it.
            int layerMask = LayerMask.GetMask("AtomSelectable");

            if (Physics.Raycast(ray, out RaycastHit hit, 100f, layerMask))
            {
                GameObject hitObj = hit.collider.gameObject;
                
                string lastHit_rootTransform_objName = hitObj.transform.root.name;
                string currentMol_objName = "Molecule_" + (FileIOReader.Instance.ActiveMoleculeIndex + 1);

                if (lastHit_rootTransform_objName != currentMol_objName)
                {
                    ClearHoveredVisualizer();
                    ClearHoveredSelectable();
                    return;
                }
                
                var visualizer = hitObj.GetComponent<ColliderVisualizer.ColliderVisualizer>();
                
                if (visualizer != null)
                {
                    // Switching to another visualizer turns the previous one off, so at most one
                    // collider is drawn.
                    if (_hoveredVisualizer != null && _hoveredVisualizer != visualizer)
                    {
                        _hoveredVisualizer.NeedDrawSolid = false;
                        _hoveredVisualizer.NeedDrawWire = false;
                    }
                    visualizer.NeedDrawSolid = true;
                    visualizer.NeedDrawWire = true;
                    _hoveredVisualizer = visualizer;
                }
                else
                {
                    ClearHoveredVisualizer();
                }

                //Hover UI State update
                ISelectable selectable = hitObj.GetComponent<ISelectable>()
                                         ?? hitObj.GetComponentInParent<ISelectable>()
                                         ?? hitObj.GetComponentInChildren<ISelectable>();
                
                if (selectable != null)
                {
                    // Called on every frame the ray rests on the selectable, not only when the
                    // hover target changes.
                    selectable.OnHoverEnter();

                    if (_currentHoveredSelectable != selectable)
                    {
                        if (_currentHoveredSelectable != null)
                        {
                            // lastHitObject still holds the previous frame's hit here, since it is
                            // updated only below. The old selectable keeps its highlight if that
                            // object is pending or measured in any tool.
                            if (lastHitObject != null && !IsAtomSelectedOrMeasured(lastHitObject))
                            {
                                _currentHoveredSelectable.OnHoverExit();
                            }
                        }
                        _currentHoveredSelectable = selectable;
                    }
                }

                // Recorded even when no selectable was found, so TrySelectAtom can still see bare
                // visualizer hits.
                lastHitObject = hitObj;
            }
            else
            {
                ClearHoveredVisualizer();
                ClearHoveredSelectable();
            }
        }

        private void ClearHoveredVisualizer()
        {
            if (_hoveredVisualizer != null)
            {
                _hoveredVisualizer.NeedDrawSolid = false;
                _hoveredVisualizer.NeedDrawWire = false;
                _hoveredVisualizer = null;
            }
        }

        private void ClearHoveredSelectable()
        {
            // Hover exit needs both a hovered selectable and a previous hit. lastHitObject is
            // cleared in every case.
            if (_currentHoveredSelectable != null && lastHitObject != null)
            {
                if (!IsAtomSelectedOrMeasured(lastHitObject))
                {
                    _currentHoveredSelectable.OnHoverExit();
                }
                _currentHoveredSelectable = null;
            }
            lastHitObject = null;
        }

        private void UpdateRayLine()
        {
            if (rayLineRenderer == null || rayInteractor == null || rayInteractor.rayOriginTransform == null)
                return;

            Vector3 start = rayInteractor.rayOriginTransform.position;
            Vector3 forward = rayInteractor.rayOriginTransform.forward;

            rayLineRenderer.SetPosition(0, start);

            // The endpoint is the hit point within 3 units, otherwise a point 3 units along the
            // ray.
            if (Physics.Raycast(start, forward, out RaycastHit hit, 3f,
                              LayerMask.GetMask("AtomSelectable")))
            {
                rayLineRenderer.SetPosition(1, hit.point);
            }
            else
            {
                rayLineRenderer.SetPosition(1, start + forward * 3f);
            }
        }

        /// <summary>
        /// 检查原子是否被任何工具选中或测量
        /// </summary>
        private bool IsAtomSelectedOrMeasured(GameObject go)
        {
            if (go == null) return false;

            // A pending pick in any tool counts, whatever the current mode.
            if (distanceTool.IsAtomPending(go) || angleTool.IsAtomPending(go) || dihedralTool.IsAtomPending(go))
                return true;

            return IsAtomMeasured(go);
        }

        private bool IsAtomMeasured(GameObject go)
        {
            return distanceTool.IsAtomMeasured(go) ||
                   angleTool.IsAtomMeasured(go) ||
                   dihedralTool.IsAtomMeasured(go);
        }

        #endregion

        #region Clean Function

        /// <summary>
        /// 清除待选取状态
        /// </summary>
        public void ClearPendingSelectionOnly(bool alsoDisableOutlines = true)
        {
            // With false, only the pending lists are emptied and CancelPendingSelection is
            // skipped.
            if (alsoDisableOutlines)
            {
                distanceTool.CancelPendingSelection();
                angleTool.CancelPendingSelection();
                dihedralTool.CancelPendingSelection();
            }

            // 清除所有待选取列表
            distanceTool.ClearPendingList();
            angleTool.ClearPendingList();
            dihedralTool.ClearPendingList();
        }

        public void ClearAllForMoleculeSwitch()
        {
            // Hover state is cleared first, while lastHitObject still refers to the old molecule.
            // Each tool and the geometry panel then drop their active-molecule data.
            ClearHoveredVisualizer();
            ClearHoveredSelectable();
            
            distanceTool.ClearActiveMolecule();
            angleTool.ClearActiveMolecule();
            dihedralTool.ClearActiveMolecule();
            
            if (GeometryMeasurementPanelManager.Instance != null)
            {
                GeometryMeasurementPanelManager.Instance.ClearActiveMolecule();
            }

            triggerPressedLastFrame = false;
        }

        #endregion

        #region Controller Haptic Feedback

        void HapticPulse(float amplitude, float duration)
        {
            if (controller == null) return;
            // Amplitude ranges from 0 to 1, and duration is in seconds.
            controller.SendHapticImpulse(amplitude, duration);
        }

        #endregion

        #region Material Getters (供 Tools 使用)

        /// <summary>
        /// The getters expose the serialized materials to the tools.
        /// </summary>
        public Material GetAngleLineMaterial()
        {
            return angleLineMaterial;
        }

        public Material GetDottedLineMaterial()
        {
            return dottedLineMaterial;
        }

        public Material GetDihedralPlaneMaterial()
        {
            return dihedralPlaneMaterial;
        }

        #endregion
        
        #region New Function
        
        /// <summary>
        /// Forwards to the distance tool, which holds the record for this atom pair.
        /// </summary>
        public void RemoveActiveDistanceRecord(GameObject atomA, GameObject atomB)
        {
            distanceTool.RemoveActiveDistanceRecord(atomA, atomB);
        }

        public void RemoveActiveAngleRecord(GameObject atomA, GameObject atomB, GameObject atomC)
        {
            // Forwards the three atoms to the angle tool's record removal.
            angleTool.RemoveActiveAngleRecord(atomA, atomB, atomC);
        }

        public void DestroyAngleVisualByName(string rootName)
        {
            // Forwards to the angle tool, which finds the visual by its root name.
            angleTool.DestroyAngleVisualByName(rootName);
        }
    }
    #endregion
}
