/*
 * Supplies measured dihedrals to a recyclable scroll view and hands every cell the same removal
 * callback given at construction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class DihedralListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<DihedralInfo> _dihedrals;
        private readonly Action<GameObject, GameObject, GameObject, GameObject> _removeCallback;

        public DihedralListDataSource(List<DihedralInfo> dihedrals,
                                      Action<GameObject, GameObject, GameObject, GameObject> removeCallback)
        {
            _dihedrals = dihedrals;
            _removeCallback = removeCallback;
        }

        public int GetItemCount()
        {
            return _dihedrals.Count;
        }

        /// <summary>
        /// Configures the cell before setting the callback. This order works because the remove
        /// handler looks the callback up only when it is clicked.
        /// </summary>
        public void SetCell(ICell cell, int index)
        {
            (cell as DihedralItemCell).ConfigureCell(_dihedrals[index], index);
            (cell as DihedralItemCell).SetRemoveCallback(_removeCallback);
        }
    }
}
