/*
 * Keeps two lists of bond angles, one per molecule slot, and shows each in its own recyclable
 * scroll view. Each list is rebuilt from the loaded molecule data and handed to the view through a
 * data source built once in Awake. Any later change goes through SafeReloadOrMark, and a reload
 * asked for while a view is inactive is held in a flag until OnEnable or LateUpdate finds it
 * active. Selection flips the isSelected flags, highlights the matching atom visuals in the scene
 * and restyles the existing cells. Applying a new angle moves atoms, updates bonds, then rebuilds
 * that molecule's list.
 */
using System.Collections.Generic;
using UnityEngine;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class AutoAnglePanelManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later instances destroy their own GameObject.
        /// </summary>
        public static AutoAnglePanelManager Instance { get; private set; }

        [SerializeField] private RecyclableScrollRect _autoAngleRecyclableScrollRect_1;
        [SerializeField] private RecyclableScrollRect _autoAngleRecyclableScrollRect_2;

        /// <summary>
        /// Each data source wraps the matching readonly list below, so clearing or refilling that
        /// list in place is what the view shows on its next reload.
        /// </summary>
        private AutoAngleListDataSource _dataSource_1;
        private AutoAngleListDataSource _dataSource_2;

        private readonly List<BondedAngleInfo> _autoAngleList_1 = new List<BondedAngleInfo>();
        private readonly List<BondedAngleInfo> _autoAngleList_2 = new List<BondedAngleInfo>();

        /// <summary>
        /// True when a reload was asked for while that scroll view was inactive in the hierarchy.
        /// </summary>
        private bool _pendingReload1;
        private bool _pendingReload2;

        private void Awake()
        {
            if (Instance == null) Instance = this;
            else
            {
                Destroy(gameObject);
                return;
            }

            // The data sources must exist before any reload, because each scroll view reads its
            // data source when it reloads.
            _dataSource_1 = new AutoAngleListDataSource(_autoAngleList_1);
            _dataSource_2 = new AutoAngleListDataSource(_autoAngleList_2);

            if (_autoAngleRecyclableScrollRect_1 != null)
            {
                // Do not call ReloadData here, the panel may be inactive and throw in parent's Awake
                _autoAngleRecyclableScrollRect_1.DataSource = _dataSource_1;
            }
            if (_autoAngleRecyclableScrollRect_2 != null)
            {
                _autoAngleRecyclableScrollRect_2.DataSource = _dataSource_2;
            }

            // If something was added before Awake (unlikely), trigger deferred reload
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_2, ref _pendingReload2);
        }

        /// <summary>
        /// A reload postponed while the panel was off is done as soon as it comes back on.
        /// </summary>
        private void OnEnable()
        {
            // Complete any deferred reload when activated
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_2, ref _pendingReload2);
        }

        /// <summary>
        /// Catches a scroll view that became active during this frame without OnEnable on this
        /// component running.
        /// </summary>
        private void LateUpdate()
        {
            TryFlushPending(_autoAngleRecyclableScrollRect_1, ref _pendingReload1);
            TryFlushPending(_autoAngleRecyclableScrollRect_2, ref _pendingReload2);
        }

        // ---------- Reload guards ----------

        private void SafeReloadOrMark(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            if (scroll == null) return;
            // Defer reload while the scroll view is inactive
            if (!scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = true;
                return;
            }
            pendingFlag = false;
            scroll.ReloadData();
        }

        /// <summary>
        /// Does nothing unless a reload is pending; a view that is gone drops the flag so it is not
        /// checked again, and an inactive view keeps it set for the next frame.
        /// </summary>
        private void TryFlushPending(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            if (!pendingFlag) return;
            if (scroll == null)
            {
                pendingFlag = false;
                return;
            }
            if (scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = false;
                scroll.ReloadData();
            }
        }

        // ---------- Core sync ----------

        /// <summary> 依分子重建整個角度列表。 </summary>
        public void RebuildFromMolecule(int moleculeIndex)
        {
            // The index is used without a range check, unlike ApplyAngleChange.
            var molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            var built = AngleBuilder.BuildAllAngles(molecule, moleculeIndex);

            // Every fresh entry is tagged with its molecule and starts unselected, so a rebuild
            // always drops any current selection.
            for (int i = 0; i < built.Count; i++)
            {
                built[i].moleculeIndex = moleculeIndex;
                built[i].isSelected = false;
            }

            // Index 0 fills the first list and view; any other index fills the second.
            if (moleculeIndex == 0)
            {
                _autoAngleList_1.Clear();
                _autoAngleList_1.AddRange(built);
                SafeReloadOrMark(_autoAngleRecyclableScrollRect_1, ref _pendingReload1);
            }
            else
            {
                _autoAngleList_2.Clear();
                _autoAngleList_2.AddRange(built);
                SafeReloadOrMark(_autoAngleRecyclableScrollRect_2, ref _pendingReload2);
            }
        }

        public void ClearAllEntries()
        {
            _autoAngleList_1.Clear();
            _autoAngleList_2.Clear();
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoAngleRecyclableScrollRect_2, ref _pendingReload2);
        }

        // ---------- Selection / Style ----------

        public void SelectAngleTriplet(int moleculeIndex, int atomA, int atomB, int atomC)
        {
            var list = (moleculeIndex == 0) ? _autoAngleList_1 : _autoAngleList_2;

            // Atom B is the vertex and must match exactly, while A and C may come in either order:
            // selecting (3, 1, 5) marks a stored (5, 1, 3) but not (1, 3, 5). Every other entry in
            // the list is unselected.
            for (int i = 0; i < list.Count; i++)
            {
                bool hit =
                    (list[i].atomB == atomB && ((list[i].atomA == atomA && list[i].atomC == atomC) || (list[i].atomA == atomC && list[i].atomC == atomA)));

                list[i].isSelected = hit;
            }

            // Scene highlight first, then the list cells, which read the flags set above.
            UpdateSceneSelectionVisuals(moleculeIndex, atomA, atomB, atomC);
            RefreshVisibleItemStyles(moleculeIndex);
        }

        public void ClearAngleSelection(int moleculeIndex)
        {
            var list = (moleculeIndex == 0) ? _autoAngleList_1 : _autoAngleList_2;
            for (int i = 0; i < list.Count; i++)
                list[i].isSelected = false;

            ClearSceneSelectionVisuals(moleculeIndex);
            RefreshVisibleItemStyles(moleculeIndex);
        }

        // ---------- Apply / Update ----------

        public bool ApplyAngleChange(int moleculeIndex, int atomA, int atomB, int atomC, float targetAngle, int bendDirection)
        {
            // Returns false, leaving atoms and list untouched, if there is no reader, the index is
            // out of range or the molecule has no atom map.
            if (FileIOReader.Instance == null) return false;
            if (moleculeIndex < 0 || moleculeIndex >= FileIOReader.Instance.MoleculeDatas.Length) return false;

            var molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null || molecule.atomIndexToObject == null) return false;

            // When the move fails, nothing below runs, so bonds and list keep their old state.
            bool ok = AngleMoveUtility.TryApplyAngleChangeByRotatingCSide(molecule, atomA, atomB, atomC, targetAngle, bendDirection);
            if (!ok) return false;

            // Update bond transforms, with the molecule scales the offsets of multiple bonds need
            BondBuilder.UpdateAllBondTransforms(moleculeIndex, FileIOReader.Instance.MoleculeDatas[0].scale, FileIOReader.Instance.MoleculeDatas[1].scale);

            // The rebuild that follows replaces the whole list from the molecule, so it also
            // clears the selection flag of the edited angle.
            UpdateStoredAngleValue(moleculeIndex, atomA, atomB, atomC);
            RebuildFromMolecule(moleculeIndex);
            return true;
        }

        private void UpdateStoredAngleValue(int moleculeIndex, int atomA, int atomB, int atomC)
        {
            var list = (moleculeIndex == 0) ? _autoAngleList_1 : _autoAngleList_2;
            var molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null || molecule.atomIndexToObject == null) return;

            // Gives up quietly if any of the three atoms has no live GameObject.
            if (!molecule.atomIndexToObject.TryGetValue(atomA, out var goA) || goA == null) return;
            if (!molecule.atomIndexToObject.TryGetValue(atomB, out var goB) || goB == null) return;
            if (!molecule.atomIndexToObject.TryGetValue(atomC, out var goC) || goC == null) return;

            // Measured from local positions, so the angle is within the molecule's own space.
            var newAngle = AngleCalculator.AngleDegrees(goA.transform.localPosition, goB.transform.localPosition, goC.transform.localPosition);

            for (int i = 0; i < list.Count; i++)
            {
                var info = list[i];
                bool same =
                    (info.atomB == atomB &&
                     (
                         (info.atomA == atomA && info.atomC == atomC) ||
                         (info.atomA == atomC && info.atomC == atomA)
                     ));

                // Only the first entry matching the vertex and its end pair in either order is
                // changed.
                if (same)
                {
                    info.angle = newAngle;
                    break;
                }
            }
        }

        // ---------- Conformer helpers ----------

        public BondedAngleInfo GetAngleInfo(int moleculeIndex, int atomA, int atomB, int atomC)
        {
            var list = (moleculeIndex == 0) ? _autoAngleList_1 : _autoAngleList_2;

            for (int i = 0; i < list.Count; i++)
            {
                var a = list[i];
                bool same =
                    (a.atomB == atomB &&
                     ((a.atomA == atomA && a.atomC == atomC) ||
                      (a.atomA == atomC && a.atomC == atomA)));
                if (same) return a;
            }
            return null;
        }

        // ---------- Visual sync ----------

        private void RefreshVisibleItemStyles(int moleculeIndex)
        {
            RecyclableScrollRect scroll = (moleculeIndex == 0)
                ? _autoAngleRecyclableScrollRect_1
                : _autoAngleRecyclableScrollRect_2;

            if (scroll == null) return;
            // Includes inactive cells and only calls RefreshVisualOnly on the cells that exist,
            // without reloading the data.
            var cells = scroll.GetComponentsInChildren<AutoAngleItemCell>(true);
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null) continue;

                cells[i].RefreshVisualOnly();
            }
        }

        private void UpdateSceneSelectionVisuals(int moleculeIndex, int atomA, int atomB, int atomC)
        {
            // Scans every PairSelectionVisual in the scene, inactive ones too. Atom visuals of
            // this molecule whose atomA is one of the three ids are selected; every other visual,
            // including those of the other molecule and non-atom visuals, is deselected.
            var visuals = FindObjectsOfType<PairSelectionVisual>(true);

            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] == null) continue;

                bool highlighted = false;
                if (visuals[i].moleculeIndex == moleculeIndex && visuals[i].isAtom)
                {
                    highlighted =
                        visuals[i].atomA == atomA ||
                        visuals[i].atomA == atomB ||
                        visuals[i].atomA == atomC;
                }

                visuals[i].SetSelected(highlighted);
            }
        }

        /// <summary>
        /// Unlike the update above, only this molecule's atom visuals are touched; the other
        /// molecule's highlights stay as they were.
        /// </summary>
        private void ClearSceneSelectionVisuals(int moleculeIndex)
        {
            var visuals = FindObjectsOfType<PairSelectionVisual>(true);

            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] == null) continue;
                if (visuals[i].moleculeIndex != moleculeIndex) continue;
                if (!visuals[i].isAtom) continue;

                visuals[i].SetSelected(false);
            }
        }
    }
}
