/*
 * Draws one row of the symmetry-operation list, either as a collapsible group header or as a
 * single operation, depending on row.IsHeader. Each bind switches which panel is visible and
 * rewires the buttons and toggle to callbacks supplied by the owning list.
 */
using System;
using PolyAndCode.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    public class OperationCell : MonoBehaviour, ICell
    {
        [Header("UI")]
        public GameObject headerPanel;
        public Button headerButton;
        public TextMeshProUGUI headerLabel;
        public Toggle headerToggle;
        public RectTransform arrow;

        public GameObject itemPanel;
        public TextMeshProUGUI itemLabel;
        public Button playButton;
        public Button axisButton;
        public Button slowPlayButton;

        public GameObject axisIndicator;

        public void ConfigureCell(OperationRow row, Action<OperationRow> onPlayClicked, Action<OperationRow> onSlowPlayClicked, Action<string> onHeaderClicked, Action<OperationRow> onAxisToggled, Action<string, bool> onHeaderToggleChanged, bool headerToggleIsOn, bool isVisualShown)
        {
            if (row.IsHeader)
            {
                headerPanel.SetActive(true);
                itemPanel.SetActive(false);

                headerLabel.text = row.HeaderName;
                // The arrow is turned 180 degrees while the group is expanded and 0 degrees while
                // it is collapsed.
                arrow.localRotation = Quaternion.Euler(0, 0, row.IsExpanded ? 180 : 0);

                // Cells are reused, so the old listeners are cleared before new lambdas are added
                // that capture the current row.
                headerButton.onClick.RemoveAllListeners();
                headerButton.onClick.AddListener(() => { onHeaderClicked?.Invoke(row.GroupName); });

                headerToggle.onValueChanged.RemoveAllListeners();
                // The toggle state is set while it has no listeners and without notification, so
                // restoring it never reports a change.
                headerToggle.SetIsOnWithoutNotify(headerToggleIsOn);
                headerToggle.onValueChanged.AddListener((bool isOn) =>
                {
                    onHeaderToggleChanged?.Invoke(row.GroupName, isOn);
                });

                if (axisIndicator != null)
                {
                    axisIndicator.SetActive(false);
                }
            }
            else
            {
                headerPanel.SetActive(false);
                itemPanel.SetActive(true);

                itemLabel.text = row.Element.Name;

                // An operation counts as the identity only when its Type is exactly "Identity".
                // That disables all three buttons and hides the axis indicator.
                bool isIdentity = (row.Element.Type == "Identity");
                playButton.interactable = !isIdentity;
                axisButton.interactable = !isIdentity;
                slowPlayButton.interactable = !isIdentity;

                playButton.onClick.RemoveAllListeners();
                playButton.onClick.AddListener(() => { onPlayClicked?.Invoke(row); });

                axisButton.onClick.RemoveAllListeners();
                axisButton.onClick.AddListener(() => { onAxisToggled?.Invoke(row); });

                slowPlayButton.onClick.RemoveAllListeners();
                slowPlayButton.onClick.AddListener(() => { onSlowPlayClicked?.Invoke(row); });

                if (axisIndicator != null)
                {
                    // The indicator shows only for a non-identity operation when the caller says
                    // its visual is shown.
                    axisIndicator.SetActive(!isIdentity && isVisualShown);
                }
            }
        }
    }
}
