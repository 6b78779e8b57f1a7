/*
 * Feeds a recycling scroll view from a BondedAngleInfo list; a null list counts as zero rows.
 */
using System.Collections.Generic;
using PolyAndCode.UI;
using UnityEngine;
namespace JALNORIO.SOLTETO
{
    public class AutoAngleListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<BondedAngleInfo> _data;
        public AutoAngleListDataSource(List<BondedAngleInfo> data)
        {
            _data = data;
        }
        public int GetItemCount()
        {
            return _data != null ? _data.Count : 0;
        }
        /// <summary>
        /// Skips a null list, an index out of range, or a cell that is not an AutoAngleItemCell.
        /// </summary>
        public void SetCell(ICell cell, int index)
        {
            if (_data == null) return;
            if (index < 0 || index >= _data.Count) return;
            var item = cell as AutoAngleItemCell;
            if (item == null) return;
            item.Configure(_data[index]);
        }
    }
}
