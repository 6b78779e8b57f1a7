/*
 * Fills a RecyclableScrollRect with the vibration modes of the molecule that FileIOReader marks as
 * active. On enable it subscribes to OnMoleculeLoaded, retrying every frame until a FileIOReader
 * instance exists. Each load rebuilds the mode list and reloads the scroller. Cell clicks are sent
 * to VibrationPlayer as the molecule index plus the position in the list.
 */
using PolyAndCode.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class VibrationListDataSource : MonoBehaviour, IRecyclableScrollRectDataSource
    {
        [Header("Recycler")]
        public RecyclableScrollRect scrollRect;

        private List<VibrationMode> _modes = new List<VibrationMode>();
        private int _moleculeIndex = -1;

        private void Start()
        {
            scrollRect.DataSource = this;
            scrollRect.ReloadData();
        }

        private void OnEnable()
        {
            if (!TrySubscribe())
                StartCoroutine(SubscribeWhenReady());
        }

        private void OnDisable()
        {
            var io = FileIOReader.Instance;
            if (io != null)
                io.OnMoleculeLoaded -= HandleMoleculeLoaded;
        }

        private IEnumerator SubscribeWhenReady()
        {
            // Each failed attempt yields one frame, so the loop ends on the first frame the
            // instance appears.
            while (!TrySubscribe())
                yield return null;
        }

        private bool TrySubscribe()
        {
            var io = FileIOReader.Instance;
            if (io == null)
                return false;

            // Removing before adding keeps exactly one subscription, even when OnEnable runs
            // repeatedly, so each load is handled once.
            io.OnMoleculeLoaded -= HandleMoleculeLoaded;
            io.OnMoleculeLoaded += HandleMoleculeLoaded;
            return true;
        }

        private void HandleMoleculeLoaded()
        {
            var io = FileIOReader.Instance;
            int active = io.ActiveMoleculeIndex;

            // The list is cleared first. An out-of-range active index, or a molecule without
            // modes, therefore shows an empty list, and _moleculeIndex keeps its previous value.
            _modes.Clear();

            if (io.MoleculeDatas != null &&
                active >= 0 &&
                active < io.MoleculeDatas.Length)
            {
                var mol = io.MoleculeDatas[active];
                if (mol != null && mol.vibrationModes != null)
                {
                    _modes.AddRange(mol.vibrationModes);
                    _moleculeIndex = active;
                }
            }

            scrollRect.ReloadData();
        }

        private void OnItemClicked(int listIndex)
        {
            // This drops clicks whose list position is outside the current list.
            if (listIndex < 0 || listIndex >= _modes.Count)
                return;

            VibrationPlayer.Instance.Play(_moleculeIndex, listIndex);
        }


        // ============================================================
        // IRecyclableScrollRectDataSource
        // ============================================================

        public int GetItemCount()
        {
            return _modes.Count;
        }

        public void SetCell(ICell cell, int index)
        {
            var item = cell as VibrationCell;
            // The cast expects the scroller's cell prefab to carry VibrationCell. The index passed
            // to the cell is the same position into _modes that OnItemClicked later hands to Play.
            item.ConfigureCell(_modes[index], index, OnItemClicked);
        }
    }
}
