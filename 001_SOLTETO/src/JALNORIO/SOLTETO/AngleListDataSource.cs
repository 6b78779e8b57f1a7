/*
 * Feeds a recycling scroll view from a shared AngleInfo list. The item count is the list's current
 * size, and each reused cell is configured for its row and given the same remove callback.
 */
using PolyAndCode.UI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class AngleListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<AngleInfo> _angles;
        private readonly Action<GameObject, GameObject, GameObject> _removeCallback;

        public AngleListDataSource(List<AngleInfo> angles, Action<GameObject, GameObject, GameObject> removeCallback)
        {
            // Only the list reference is kept, so later changes to the list appear on the next
            // refresh.
            _angles = angles;
            _removeCallback = removeCallback;
        }

        public int GetItemCount()
        {
            return _angles.Count;
        }

        public void SetCell(ICell cell, int index)
        {
            var angleCell = cell as AngleItemCell;
            angleCell.ConfigureCell(_angles[index], index);
            angleCell.SetRemoveCallback(_removeCallback);
        }
    }
}
