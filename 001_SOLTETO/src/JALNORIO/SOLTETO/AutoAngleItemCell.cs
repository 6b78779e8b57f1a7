/*
 * Drives one row of the bonded-angle list: labels for the three atoms, an editable angle field, a
 * row button that toggles selection of the triplet, and a background highlight. Selecting the
 * field opens the XR keyboard. Ending an edit, or pressing the "_buttonSetBondType" child button,
 * parses the text and asks AutoAnglePanelManager to apply the angle. After a successful change the
 * cell replaces its data with the manager's current BondedAngleInfo, clears the angle selection
 * and any pending raycast selection, and redraws. This cell never sets isSelected; it only reads
 * it to colour its background.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class AutoAngleItemCell : MonoBehaviour, ICell, IXRKeyboardTarget
    {
        [SerializeField] private TMP_Text atomAText;
        [SerializeField] private TMP_Text atomBText;
        //Here, we classify the atomC to atomA is because of unifying atomA is env/surface and atomC is ligand
        [SerializeField] private TMP_Text atomCText;
        [SerializeField] private TMP_InputField tMP_InputField;
        [SerializeField] private Button button;
        [SerializeField] private Image background;

        /// <summary>
        /// Not serialized; TryFindButtons locates it by name under this transform.
        /// </summary>
        private Button buttonSet;
        private BondedAngleInfo _data;
        void Awake()
        {
            // Called here and again in Configure, so whichever runs first binds the set button.
            TryFindButtons();

            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnAngleInputSelected);
                tMP_InputField.onSelect.AddListener(OnAngleInputSelected);
            }
        }

        private void OnDestroy()
        {
            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnAngleInputSelected);
                tMP_InputField.onEndEdit.RemoveListener(OnAngleEndEdit);
            }
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
            }
            if (buttonSet != null)
            {
                buttonSet.onClick.RemoveAllListeners();
            }
        }

        public void Configure(BondedAngleInfo data)
        {
            _data = data;

            TryFindButtons();
            if (atomAText != null)
            {
                // Labels join element and index, so "N" and 4 show "N4".
                atomAText.text = data.atomAElement + data.atomA;
            }
            if (atomBText != null)
            {
                atomBText.text = data.atomBElement + data.atomB;
            }
            if (atomCText != null)
            {
                atomCText.text = data.atomCElement + data.atomC;
            }
            if (tMP_InputField != null)
            {
                tMP_InputField.onEndEdit.RemoveListener(OnAngleEndEdit);
                // The angle is shown with two decimals, so 109.4712 shows "109.47"; the handler is
                // removed first so a recycled cell keeps a single end-edit handler.
                tMP_InputField.text = string.Format("{0:F2}", data.angle);
                tMP_InputField.onEndEdit.AddListener(OnAngleEndEdit);
            }
            RefreshVisualOnly();

            if (button != null)
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnClicked);
            }
            if (buttonSet != null)
            {
                buttonSet.onClick.RemoveAllListeners();
                // The set button applies whatever this cell's field holds, by the same path as
                // ending an edit.
                buttonSet.onClick.AddListener(ApplyCurrentSelectedInput);
            }
        }

        public void ConfigureCell(BondedAngleInfo data, int cellIndex)
        {
            Configure(data);
        }
        
        /// <summary>
        /// Returns at once when buttonSet is already found. Otherwise it tries a direct child named
        /// "_buttonSetBondType", then searches all descendants depth-first, and leaves buttonSet
        /// null if none exists.
        /// </summary>
        void TryFindButtons()
        {
            if (buttonSet != null)
                return;

            Transform buttonSettransform = transform.Find("_buttonSetBondType");
            if (buttonSettransform == null)
            {
                buttonSettransform = FindDeepChild(transform, "_buttonSetBondType");
            }

            if (buttonSettransform != null)
            {
                buttonSet = buttonSettransform.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant with the exact name, checking each
        /// child and its whole subtree before the next sibling, or null when there is none.
        /// </summary>
        Transform FindDeepChild(Transform parent, string targetName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);

                if (child.name == targetName)
                    return child;

                Transform result = FindDeepChild(child, targetName);
                if (result != null)
                    return result;
            }

            return null;
        }
        
        private void OnAngleInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || tMP_InputField == null)
            {
                return;
            }

            XRKeyboardBridge.Instance.OpenFor(
                tMP_InputField,
                this,
                true
            );
        }

        // ------------------------------------------------------------
        // Apply current selected input
        // 給 Keyboard Confirm/Apply 按鈕或手動呼叫用
        // ------------------------------------------------------------
        public void ApplyCurrentSelectedInput()
        {
            // 優先：如果這個 cell 自己 focus 著，直接套用
            if (tMP_InputField != null && tMP_InputField.isFocused)
            {
                ApplyAngleFromInput();
                return;
            }

            // 其次：如果 bridge 正在使用這個 input，也套用
            if (XRKeyboardBridge.Instance != null &&
                XRKeyboardBridge.Instance.IsCurrentInput(tMP_InputField))
            {
                ApplyAngleFromInput();
                return;
            }

            // Reached when this field is neither focused nor the bridge's current input, so
            // nothing is applied.
            Debug.LogWarning("[AutoAngleItemCell] 沒有可套用的輸入框");
        }

        public void ApplyAngleFromInput()
        {
            if (tMP_InputField == null)
            {
                return;
            }

            OnAngleEndEdit(tMP_InputField.text);
        }

        /// <summary>
        /// it is end edit or keyboard click to update the angle but not value change
        /// </summary>
        /// <param name="newValue"></param>
        private void OnAngleEndEdit(string newValue)
        {
            if (_data == null)
                return;

            string numerical = newValue.Replace("°", "").Trim();

            int angleStateSign = 1;
            // A trailing + or - is split off as angleStateSign: "45+" gives 45 with sign 1, "45 -"
            // gives 45 with sign -1, and text with neither keeps sign 1.
            if (numerical.EndsWith("+"))
            {
                angleStateSign = 1;
                numerical = numerical.Substring(0, numerical.Length - 1).Trim();//去掉符號
            }
            else if (numerical.EndsWith("-"))
            {
                angleStateSign = -1;
                numerical = numerical.Substring(0, numerical.Length - 1).Trim();//去掉符號
            }

            // Unparseable text puts the stored angle back, with two decimals, without raising
            // events.
            if (!float.TryParse(numerical, out float newAngleValue))
            {
                tMP_InputField.SetTextWithoutNotify(string.Format("{0:F2}", _data.angle));
                return;
            }

            // Values outside 0 to 180 are pinned, so 200 becomes 180 and -30 becomes 0.
            newAngleValue = Mathf.Clamp(newAngleValue, 0f, 180f);

            // Atom indices are passed straight from the stored data.
            bool ok = AutoAnglePanelManager.Instance.ApplyAngleChange(
                _data.moleculeIndex,
                _data.atomA,
                _data.atomB,
                _data.atomC,
                newAngleValue,
                angleStateSign
            );

            if (!ok)
            {
                tMP_InputField.SetTextWithoutNotify(string.Format("{0:F2}", _data.angle));
                return;
            }

            // The stored data is refreshed from the manager so the field shows the angle the
            // manager now reports; if none is returned, the clamped entered value is shown
            // instead.
            BondedAngleInfo newData = AutoAnglePanelManager.Instance.GetAngleInfo(
                _data.moleculeIndex,
                _data.atomA,
                _data.atomB,
                _data.atomC
            );
            if (newData != null)
            {
                _data = newData;
                tMP_InputField.SetTextWithoutNotify(string.Format("{0:F2}", _data.angle));
            }
            else
            {
                tMP_InputField.SetTextWithoutNotify(string.Format("{0:F2}", newAngleValue));
            }

            // After a successful change the triplet is deselected, any pending raycast pick is
            // dropped, and the highlight is redrawn.
            AutoAnglePanelManager.Instance?.ClearAngleSelection(_data.moleculeIndex);
            RaycastDetector.Instance?.ClearPendingSelectionOnly(true);
            RefreshVisualOnly();
        }

        /// <summary>
        /// highlight the background when this angle is selected
        /// </summary>
        public void RefreshVisualOnly()
        {
            if (background != null)
            {
                // A selected row gets a translucent cyan tint; any other row gets a fully
                // transparent colour, so its background is invisible.
                background.color = (_data != null && _data.isSelected)
                    ? new Color(0.2f, 0.8f, 1f, 0.35f)
                    : new Color(1f, 1f, 1f, 0f);
            }
        }

        /// <summary>
        /// Toggles selection. A selected row clears the molecule's angle selection; an unselected
        /// row first drops any pending raycast pick, then asks the manager to select this triplet.
        /// This method does not set isSelected or redraw, so the highlight changes only when
        /// RefreshVisualOnly or Configure runs again.
        /// </summary>
        private void OnClicked()
        {
            if (_data == null)
                return;

            if (_data.isSelected)
            {
                AutoAnglePanelManager.Instance?.ClearAngleSelection(_data.moleculeIndex);
                RaycastDetector.Instance?.ClearPendingSelectionOnly(true);
                return;
            }

            //先把上一個殘留的 pending 清乾淨
            RaycastDetector.Instance?.ClearPendingSelectionOnly(true);

            AutoAnglePanelManager.Instance?.SelectAngleTriplet(
                _data.moleculeIndex,
                _data.atomA,
                _data.atomB,
                _data.atomC
            );
        }
    }
}
