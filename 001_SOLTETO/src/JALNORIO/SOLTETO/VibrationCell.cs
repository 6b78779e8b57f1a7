/*
 * Displays one vibration mode as a list row: index, symmetry, frequency and IR intensity. The row
 * is highlighted when its mode's index matches a selection held in a static field that every cell
 * shares. ConfigureCell runs each time the scroller reuses the cell for another row. It refills
 * the labels, repaints the highlight and rewires the button. A click stores the mode's index as
 * the shared selection, repaints every VibrationCell found in the scene, then passes the row's
 * list position to the callback.
 */
using PolyAndCode.UI;
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JALNORIO.SOLTETO
{
    public class VibrationCell : MonoBehaviour, ICell
    {
        [Header("Item UI")]
        public TextMeshProUGUI indexLabel;
        public TextMeshProUGUI symLabel;
        public TextMeshProUGUI freqLabel;
        public TextMeshProUGUI irLabel;

        [Header("Click")]
        public Button button;

        [Header("Highlight")]
        [SerializeField] private Image background;

        private VibrationMode currentMode;
        private int currentListIndex;
        private Action<int> onClickItem;

        // 記錄目前選中的 mode.index（靜態讓所有 cell 共享狀態）
        private static int currentSelectedModeIndex = -1;

        private void Awake()
        {
            if (button != null)
                button.onClick.RemoveAllListeners();
        }

        public void ConfigureCell(VibrationMode mode, int listIndex, Action<int> itemClick)
        {
            currentMode = mode;
            currentListIndex = listIndex;
            onClickItem = itemClick;

            // Missing symmetry shows "-". Frequency is shown with one decimal (1234.567 becomes
            // "1234.6") and IR intensity with two.
            string sym = string.IsNullOrEmpty(mode.symmetry) ? "-" : mode.symmetry;

            if (indexLabel != null)
                indexLabel.text = $"{mode.index}";

            if (symLabel != null)
                symLabel.text = sym;

            if (freqLabel != null)
                freqLabel.text = $"{mode.frequency:0.0}";

            if (irLabel != null)
                irLabel.text = $"{mode.irIntensity:0.00}";

            RefreshVisualOnly();

            // Old listeners are cleared first because a reused cell would otherwise fire the
            // callbacks of every row it showed before.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // 更新全域選中狀態
                currentSelectedModeIndex = currentMode.index;

                // 批量刷新所有可見的 VibrationCell
                var allCells = FindObjectsOfType<VibrationCell>();
                foreach (var c in allCells)
                    c.RefreshVisualOnly();

                onClickItem?.Invoke(currentListIndex);
            });
        }

        public void RefreshVisualOnly()
        {
            if (background == null) return;

            // Selection compares mode.index, not the list position, so the highlight follows the
            // mode. With the starting value of -1, no row is lit until the first click.
            bool isSelected = currentMode != null && currentMode.index == currentSelectedModeIndex;
            background.color = isSelected
                ? new Color(0.2f, 0.8f, 1f, 0.35f)
                : new Color(1f, 1f, 1f, 0f);
        }
    }
}
