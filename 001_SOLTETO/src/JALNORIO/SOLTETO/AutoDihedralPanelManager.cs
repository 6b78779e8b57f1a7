/*
 * Keeps two lists of dihedral angles, one per molecule slot, and shows each in its own recyclable
 * scroll view through a data source wrapping that list. The lists are filled from outside with
 * prebuilt entries, which hold the four atoms as GameObjects, while selection and lookup compare
 * the AtomID read from each atom's AtomInfo. Reloads asked for while a view is inactive are
 * deferred with a flag and completed in OnEnable or LateUpdate. Applying a change rotates the
 * molecule, updates its bonds and writes the requested value into the stored entry, without
 * rebuilding the list.
 */
using System.Collections.Generic;
using UnityEngine;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class AutoDihedralPanelManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; a later instance removes this component and returns
        /// before any setup.
        /// </summary>
        public static AutoDihedralPanelManager Instance { get; private set; }

        [SerializeField] private RecyclableScrollRect _autoDihedralRecyclableScrollRect_1;
        [SerializeField] private RecyclableScrollRect _autoDihedralRecyclableScrollRect_2;

        /// <summary>
        /// Each data source holds the matching readonly list, so the lists are always changed in
        /// place and never replaced.
        /// </summary>
        private AutoDihedralListDataSource _dataSource_1;
        private AutoDihedralListDataSource _dataSource_2;
        private readonly List<AutoDihedralInfo> _autoDihedralList_1 = new List<AutoDihedralInfo>();
        private readonly List<AutoDihedralInfo> _autoDihedralList_2 = new List<AutoDihedralInfo>();

        // Flush state for deferred reloads
        private bool _pendingReload1;
        private bool _pendingReload2;

        /// <summary>
        /// Data sources are attached here but no reload is forced; SafeReloadOrMark below reloads
        /// only views that are already active.
        /// </summary>
        private void Awake()
        {
            if (Instance == null) Instance = this;
            else { Destroy(this); return; }

            _dataSource_1 = new AutoDihedralListDataSource(_autoDihedralList_1);
            _dataSource_2 = new AutoDihedralListDataSource(_autoDihedralList_2);

            if (_autoDihedralRecyclableScrollRect_1 != null)
            {
                _autoDihedralRecyclableScrollRect_1.DataSource = _dataSource_1;
            }
            if (_autoDihedralRecyclableScrollRect_2 != null)
            {
                _autoDihedralRecyclableScrollRect_2.DataSource = _dataSource_2;
            }

            // If anything got added before Awake, try to flush if we are active
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_2, ref _pendingReload2);
        }

        private void OnEnable()
        {
            // When turned on, finish any deferred reload
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_2, ref _pendingReload2);
        }

        private void LateUpdate()
        {
            // Frame-end try again in case the panel was activated during this frame
            TryFlushPending(_autoDihedralRecyclableScrollRect_1, ref _pendingReload1);
            TryFlushPending(_autoDihedralRecyclableScrollRect_2, ref _pendingReload2);
        }

        // ------------ Reload guards ------------

        private void SafeReloadOrMark(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            // With no view, nothing happens and the flag is left as it is.
            if (scroll == null) return;
            // While the scroll view is inactive, defer instead of calling ReloadData()
            if (!scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = true;
                return;
            }
            pendingFlag = false;
            scroll.ReloadData();
        }

        private void TryFlushPending(RecyclableScrollRect scroll, ref bool pendingFlag)
        {
            // A vanished view clears the flag for good; an inactive one keeps it until a later
            // frame finds it active.
            if (!pendingFlag) return;
            if (scroll == null) { pendingFlag = false; return; }
            if (scroll.gameObject.activeInHierarchy)
            {
                pendingFlag = false;
                scroll.ReloadData();
            }
        }

        /// <summary>
        /// The entries passed in are themselves added to the list, and their selection flags are
        /// reset first. Index 0 fills the first list and any other index the second.
        /// </summary>
        public void SetDihedralsFromTool(int moleculeIndex, List<AutoDihedralInfo> builtDihedrals)
        {
            for (int i = 0; i < builtDihedrals.Count; i++)
                builtDihedrals[i].isSelected = false;

            if (moleculeIndex == 0)
            {
                _autoDihedralList_1.Clear();
                _autoDihedralList_1.AddRange(builtDihedrals);
                SafeReloadOrMark(_autoDihedralRecyclableScrollRect_1, ref _pendingReload1);
            }
            else
            {
                _autoDihedralList_2.Clear();
                _autoDihedralList_2.AddRange(builtDihedrals);
                SafeReloadOrMark(_autoDihedralRecyclableScrollRect_2, ref _pendingReload2);
            }
        }

        public void ClearAllEntries()
        {
            _autoDihedralList_1.Clear();
            _autoDihedralList_2.Clear();
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_1, ref _pendingReload1);
            SafeReloadOrMark(_autoDihedralRecyclableScrollRect_2, ref _pendingReload2);
        }

        /// <summary>
        /// Turns the four atom GameObjects into AtomIDs and reuses the id-based selection; an entry
        /// with any missing atom is ignored.
        /// </summary>
        private void OnDihedralCellSelected(int moleculeIndex, AutoDihedralInfo info)
        {
            if (info == null || info.atomA == null || info.atomB == null || info.atomC == null || info.atomD == null)
                return;

            int a = info.atomA.GetComponent<AtomInfo>().AtomID;
            int b = info.atomB.GetComponent<AtomInfo>().AtomID;
            int c = info.atomC.GetComponent<AtomInfo>().AtomID;
            int d = info.atomD.GetComponent<AtomInfo>().AtomID;

            SelectDihedralQuad(moleculeIndex, a, b, c, d);
        }

        public void SelectDihedralQuad(int moleculeIndex, int atomA, int atomB, int atomC, int atomD)
        {
            var list = (moleculeIndex == 0) ? _autoDihedralList_1 : _autoDihedralList_2;

            // Each entry's atoms need an AtomInfo, since their ids are read on every pass.
            for (int i = 0; i < list.Count; i++)
            {
                int ia = list[i].atomA.GetComponent<AtomInfo>().AtomID;
                int ib = list[i].atomB.GetComponent<AtomInfo>().AtomID;
                int ic = list[i].atomC.GetComponent<AtomInfo>().AtomID;
                int id = list[i].atomD.GetComponent<AtomInfo>().AtomID;

                // A match is the same quad in the same order or fully reversed: selecting (1, 2,
                // 3, 4) marks a stored (4, 3, 2, 1) but not (2, 1, 3, 4). All other entries are
                // unselected.
                bool same =
                    (ia == atomA && ib == atomB && ic == atomC && id == atomD) ||
                    (ia == atomD && ib == atomC && ic == atomB && id == atomA);

                list[i].isSelected = same;
            }

            // Scene highlight first, then the visible cells, which read the flags set above.
            UpdateSceneSelectionVisuals(moleculeIndex, atomA, atomB, atomC, atomD);
            RefreshVisibleItemStyles(moleculeIndex);
        }

        public void ClearDihedralSelection(int moleculeIndex)
        {
            var list = (moleculeIndex == 0) ? _autoDihedralList_1 : _autoDihedralList_2;
            for (int i = 0; i < list.Count; i++)
                list[i].isSelected = false;

            ClearSceneSelectionVisuals(moleculeIndex);
            RefreshVisibleItemStyles(moleculeIndex);
        }

        private void RefreshVisibleItemStyles(int moleculeIndex)
        {
            RecyclableScrollRect scroll = (moleculeIndex == 0)
                ? _autoDihedralRecyclableScrollRect_1
                : _autoDihedralRecyclableScrollRect_2;

            if (scroll == null) return;

            // Includes inactive cells; only their styling is refreshed, without reloading the data
            // source.
            var cells = scroll.GetComponentsInChildren<AutoDihedralItemCell>(true);
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null) continue;

                cells[i].RefreshVisualOnly();
            }
        }

        private void UpdateSceneSelectionVisuals(int moleculeIndex, int atomA, int atomB, int atomC, int atomD)
        {
            // Scans every PairSelectionVisual, inactive ones too. An atom visual of this molecule
            // is selected when its atomA is any of the four ids; every other visual, including the
            // other molecule's, is deselected.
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
                        visuals[i].atomA == atomC ||
                        visuals[i].atomA == atomD;
                }

                visuals[i].SetSelected(highlighted);
            }
        }

        private void ClearSceneSelectionVisuals(int moleculeIndex)
        {
            // Only this molecule's atom visuals are deselected; the other molecule's highlights
            // are left alone.
            var visuals = FindObjectsOfType<PairSelectionVisual>(true);

            for (int i = 0; i < visuals.Length; i++)
            {
                if (visuals[i] == null) continue;
                if (visuals[i].moleculeIndex != moleculeIndex) continue;
                if (!visuals[i].isAtom) continue;

                visuals[i].SetSelected(false);
            }
        }

        /// <summary>
        /// Returns the first entry matching in forward or reversed order, or null.
        /// </summary>
        public AutoDihedralInfo GetDihedralInfo(int moleculeIndex, int atomA, int atomB, int atomC, int atomD)
        {
            var list = (moleculeIndex == 0) ? _autoDihedralList_1 : _autoDihedralList_2;

            for (int i = 0; i < list.Count; i++)
            {
                var info = list[i];
                int ia = info.atomA.GetComponent<AtomInfo>().AtomID;
                int ib = info.atomB.GetComponent<AtomInfo>().AtomID;
                int ic = info.atomC.GetComponent<AtomInfo>().AtomID;
                int id = info.atomD.GetComponent<AtomInfo>().AtomID;

                bool same =
                    (ia == atomA && ib == atomB && ic == atomC && id == atomD) ||
                    (ia == atomD && ib == atomC && ic == atomB && id == atomA);

                if (same) return info;
            }
            return null;
        }

        /// <summary>
        /// Returns false without changes when the reader, molecule index or atom map is missing, or
        /// when the rotation cannot be applied, which is logged.
        /// </summary>
        public bool ApplyDihedralChange(int moleculeIndex, int atomA, int atomB, int atomC, int atomD, float targetAngle, int bendDirection)
        {
            if (FileIOReader.Instance == null) return false;
            if (moleculeIndex < 0 || moleculeIndex >= FileIOReader.Instance.MoleculeDatas.Length) return false;

            var molecule = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            if (molecule == null || molecule.atomIndexToObject == null) return false;

            bool ok = DihedralMoveUtility.TryApplyDihedralChange(molecule, atomA, atomB, atomC, atomD, targetAngle);
            if (!ok)
            {
                Debug.LogWarning($"[AutoDihedral] 無法轉動二面角 {atomA}-{atomB}-{atomC}-{atomD}");
                return false;
            }

            // The list itself is not rebuilt here, so the entry and its selection state stay in
            // place.
            BondBuilder.UpdateAllBondTransforms(moleculeIndex, FileIOReader.Instance.MoleculeDatas[0].scale, FileIOReader.Instance.MoleculeDatas[1].scale);
            UpdateStoredDihedralValue(moleculeIndex, atomA, atomB, atomC, atomD, targetAngle);
            return true;
        }

        /// <summary>
        /// Writes the requested target rather than a value measured from the moved atoms; no entry
        /// found means nothing is stored.
        /// </summary>
        private void UpdateStoredDihedralValue(int moleculeIndex, int atomA, int atomB, int atomC, int atomD, float newAngle)
        {
            var info = GetDihedralInfo(moleculeIndex, atomA, atomB, atomC, atomD);
            if (info != null)
            {
                info.dihedral = newAngle;
            }
        }
    }
}
