/*
 * Feeds a List<DistanceInfo> to a recyclable scroll rect. The row count comes straight from the
 * list, and SetCell binds each reused DistanceItemCell to its entry, then attaches the shared
 * remove callback. The list is kept by reference, so its contents at bind time are what the rows
 * show.
 */
using System;
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class DistanceListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<DistanceInfo> _distances;
        private readonly Action<GameObject, GameObject> _removeCallback;

        public DistanceListDataSource(List<DistanceInfo> distances, Action<GameObject, GameObject> removeCallback)
        {
            _distances = distances;
            _removeCallback = removeCallback;
        }

        public int GetItemCount() => _distances.Count;

        public void SetCell(ICell cell, int index)
        {
            var distanceCell = (cell as DistanceItemCell);
            distanceCell.ConfigureCell(_distances[index], index);
            distanceCell.SetRemoveCallback(_removeCallback);
        }
    }
}
