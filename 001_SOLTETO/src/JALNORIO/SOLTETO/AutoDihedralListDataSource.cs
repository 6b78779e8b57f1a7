/*
 * Feeds a shared list of auto-detected dihedrals to a recyclable scroll view. Each reused
 * AutoDihedralItemCell is configured with the entry at its index, and cells of any other type are
 * skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class AutoDihedralListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<AutoDihedralInfo> _dihedrals;

        public AutoDihedralListDataSource(List<AutoDihedralInfo> dihedrals)
        {
            _dihedrals = dihedrals;
        }

        public int GetItemCount()
        {
            return _dihedrals.Count;
        }

        public void SetCell(ICell cell, int index)
        {
            AutoDihedralItemCell item = cell as AutoDihedralItemCell;
            if (item != null)
            {
                item.ConfigureCell(_dihedrals[index], index);
            }
        }
    }
}
