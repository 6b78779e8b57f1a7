/*
 * List cell that shows either a header or an item row, and keeps one item selection highlighted
 * across all cells. ConfigureCell switches views, sets the text and arrow, and binds the button to
 * a single listener. Clicking an item records its label in a static field, redraws every
 * PointGroupCell in the scene, then calls the item callback.
 */
using System;
using PolyAndCode.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    public class PointGroupCell : MonoBehaviour, ICell
    {
        [Header("Containers")]
        public GameObject headerView, itemView;
        [Header("Header UI")]
        public TextMeshProUGUI headerLabel;
        public RectTransform arrow;
        [Header("Item UI")]
        public TextMeshProUGUI itemLabel;
        [Header("Click")]
        public Button button;
        [Header("Highlight")]
        [SerializeField] private Image background;

        /// <summary>
        /// Shared by all cells. Selection is matched by label, so items with the same label
        /// highlight together.
        /// </summary>
        private static string currentSelectedLabel;

        private RowData currentRow;
        private Action<RowData> onClickHeader, onClickItem;

        void Awake()
        {
            // 清掉 prefab 上可能預設綁定的事件，確保入口只有一個
            if (button != null)
                button.onClick.RemoveAllListeners();
        }

        public void ConfigureCell(RowData row, Action<RowData> headerClick, Action<RowData> itemClick)
        {
            currentRow = row;
            onClickHeader = headerClick;
            onClickItem = itemClick;

            bool isHeader = (row.type == RowType.Header);
            headerView.SetActive(isHeader);
            itemView.SetActive(!isHeader);

            if (isHeader)
            {
                headerLabel.text = row.label;
                // The arrow turns 180° around Z while the header is expanded.
                arrow.localRotation = Quaternion.Euler(0, 0, row.isExpanded ? 180 : 0);
            }
            else
            {
                itemLabel.text = row.label;
            }

            RefreshVisualOnly();

            // 無論 item 還是 header，都掛上兩件事
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // The listener reads the currentRow field, not the row parameter, so it always
                // acts on the row this cell holds now.
                if (currentRow.type == RowType.Header) { onClickHeader?.Invoke(currentRow); return; }
                currentSelectedLabel = currentRow.label;
                foreach (var c in FindObjectsOfType<PointGroupCell>())
                    c.RefreshVisualOnly();
                onClickItem?.Invoke(currentRow);
            });
        }

        public void RefreshVisualOnly()
        {
            if (background == null) return;
            // Headers are never highlighted. A selected item gets a translucent tint, and every
            // other cell gets a fully transparent background.
            bool isSelected = currentRow.type == RowType.Item && currentRow.label == currentSelectedLabel;
            background.color = isSelected ? new Color(0.2f, 0.8f, 1f, 0.35f) : new Color(1f, 1f, 1f, 0f);
        }
    }
}
