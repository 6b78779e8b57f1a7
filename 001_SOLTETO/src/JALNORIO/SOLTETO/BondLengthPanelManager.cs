/*
 * Shows one bonded atom pair per row with an editable bond order, and supplies those rows to a
 * recyclable scroll view. The field accepts only 1, 1.5, 2 or 3. An accepted value is written into
 * the shared BondTypeInfo, passed to BondTypePanelManager, and followed by a bond update request
 * to FileIOReader; any other value restores the previous text. A set button, found by name inside
 * the row, applies the field, and clicking the row toggles the pair's selection.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class BondTypeItemCell : MonoBehaviour, ICell, IXRKeyboardTarget
    {
        [SerializeField] private TMP_Text atomAText;
        [SerializeField] private TMP_Text atomBText;
        [SerializeField] private TMP_InputField tMP_InputField;
        [SerializeField] private Button button;
        [SerializeField] private Image background;
        /// <summary>
        /// Not assigned in the inspector; it is found at runtime by name and cached once found.
        /// </summary>
        private Button buttonSet;

        private int _moleculeIndex;
        /// <summary>
        /// Shared BondTypeInfo object; an accepted edit writes bondType into it directly.
        /// </summary>
        private BondTypeInfo _data;

        private void Awake()
        {
            // Runs here and again in Configure, so a set button that was not found in Awake can
            // still be picked up later.
            TryFindButtons();

            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnInputSelected);
                tMP_InputField.onSelect.AddListener(OnInputSelected);
            }
        }

        private void OnDestroy()
        {
            if (tMP_InputField != null)
            {
                tMP_InputField.onSelect.RemoveListener(OnInputSelected);
                tMP_InputField.onEndEdit.RemoveListener(OnInputEndEdit);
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

        /// <summary>
        /// Runs on every reuse of the cell. Both buttons are cleared and rebound each time, so a
        /// recycled row acts only on its current data.
        /// </summary>
        public void Configure(int moleculeIndex, BondTypeInfo data)
        {
            _moleculeIndex = moleculeIndex;
            _data = data;

            TryFindButtons();

            if (atomAText != null)
            {
                // The name and the atom value are joined with no separator, so atomAName "C"
                // followed by atomA 4 gives "C4".
                atomAText.text = $"{data.atomAName}{data.atomA}";
            }

            if (atomBText != null)
            {
                atomBText.text = $"{data.atomBName}{data.atomB}";
            }

            if (tMP_InputField != null)
            {
                tMP_InputField.onEndEdit.RemoveListener(OnInputEndEdit);
                tMP_InputField.text = FormatBondTypeText(data.bondType);
                tMP_InputField.onEndEdit.AddListener(OnInputEndEdit);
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
                buttonSet.onClick.AddListener(ApplyCurrentSelectedInput);
            }
        }

        /// <summary>
        /// Checks direct children first with transform.Find, then the whole subtree, and takes the
        /// first object named _buttonSetBondType. If none exists, buttonSet stays null and no set
        /// button is wired.
        /// </summary>
        private void TryFindButtons()
        {
            if (buttonSet != null) return;

            Transform target = transform.Find("_buttonSetBondType");
            if (target == null)
            {
                target = FindDeepChild(transform, "_buttonSetBondType");
            }

            if (target != null)
            {
                buttonSet = target.GetComponent<Button>();
            }
        }

        /// <summary>
        /// Pre-order search: each child is tested before its own descendants, and the parent itself
        /// is never tested.
        /// </summary>
        private Transform FindDeepChild(Transform parent, string targetName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == targetName)
                    return child;

                Transform found = FindDeepChild(child, targetName);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void OnInputSelected(string value)
        {
            if (XRKeyboardBridge.Instance == null || tMP_InputField == null)
                return;

            XRKeyboardBridge.Instance.OpenFor(tMP_InputField, this, false);
        }

        /// <summary>
        /// Wired to the set button. Applies the field if it has focus or the XR keyboard is editing
        /// it, and otherwise only logs a warning.
        /// </summary>
        public void ApplyCurrentSelectedInput()
        {
            if (tMP_InputField != null && tMP_InputField.isFocused)
            {
                ApplyBondTypeFromInput();
                return;
            }

            if (XRKeyboardBridge.Instance != null &&
                XRKeyboardBridge.Instance.IsCurrentInput(tMP_InputField))
            {
                ApplyBondTypeFromInput();
                return;
            }

            Debug.LogWarning("[BondTypeItemCell] 沒有可套用的輸入框");
        }

        public void ApplyBondTypeFromInput()
        {
            if (tMP_InputField == null) return;
            OnInputEndEdit(tMP_InputField.text);
        }

        /// <summary>
        /// Works as a toggle. A selected row clears the molecule's bond selection, and any other
        /// row asks the panel manager to select its atom pair.
        /// </summary>
        private void OnClicked()
        {
            if (BondTypePanelManager.Instance == null) return;
            if (_data == null) return;

            if (_data.isSelected)
            {
                BondTypePanelManager.Instance.ClearBondSelection(_moleculeIndex);
                return;
            }

            BondTypePanelManager.Instance.SelectBondPair(_moleculeIndex, _data.atomA, _data.atomB);
        }

        /// <summary>
        /// Validates and applies a bond order. Parsing uses the invariant culture, so "1.5" is
        /// accepted and "1,5" fails. A parsed value must also be within Mathf.Approximately of 1,
        /// 1.5, 2 or 3, so "2.5" is rejected and the previous value is restored.
        /// </summary>
        private void OnInputEndEdit(string value)
        {
            Debug.Log($"[BondTypeItemCell] OnInputEndEdit CALLED, value={value}");

            if (_data == null) return;

            if (!float.TryParse(
                    value.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float bondOrder))
            {
                RestorePreviousInputValue();
                Debug.LogWarning($"[BondTypeItemCell] 無法解析 bondType: {value}");
                return;
            }

            if (!(Mathf.Approximately(bondOrder, 1.0f) ||
                Mathf.Approximately(bondOrder, 1.5f) ||
                Mathf.Approximately(bondOrder, 2.0f) ||
                Mathf.Approximately(bondOrder, 3.0f)))
            {
                RestorePreviousInputValue();
                Debug.LogWarning($"[BondTypeItemCell] 非法 bondType: {value}，只允許 1 / 1.5 / 2 / 3");
                return;
            }

            // Stored before the manager call, so later restores show the new order even when no
            // panel manager exists.
            _data.bondType = bondOrder;

            if (BondTypePanelManager.Instance != null)
            {
                BondTypePanelManager.Instance.ApplyBondTypeChange(
                    _moleculeIndex,
                    _data.atomA,
                    _data.atomB,
                    bondOrder
                );
            }

            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.RequestBondUpdate();
            }

            if (tMP_InputField != null)
            {
                // Rewrites the field in canonical form without re-triggering onEndEdit, so " 2 "
                // shows as "2".
                tMP_InputField.SetTextWithoutNotify(FormatBondTypeText(bondOrder));
            }
        }

        private void RestorePreviousInputValue()
        {
            if (tMP_InputField != null && _data != null)
            {
                tMP_InputField.SetTextWithoutNotify(FormatBondTypeText(_data.bondType));
            }
        }

        /// <summary>
        /// Values close to 1, 1.5, 2 or 3 are snapped to the exact number before printing, so
        /// 1.4999999 prints "1.5". Invariant formatting drops the trailing zero, giving "1" rather
        /// than "1.0".
        /// </summary>
        private string FormatBondTypeText(float bondType)
        {
            if (Mathf.Approximately(bondType, 1.5f))
                return 1.5f.ToString(CultureInfo.InvariantCulture);

            if (Mathf.Approximately(bondType, 1.0f))
                return 1.0f.ToString(CultureInfo.InvariantCulture);

            if (Mathf.Approximately(bondType, 2.0f))
                return 2.0f.ToString(CultureInfo.InvariantCulture);
            
            if (Mathf.Approximately(bondType, 3.0f))
                return 3.0f.ToString(CultureInfo.InvariantCulture);

            return bondType.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same translucent cyan and transparent colours as the dihedral row; nothing
        /// changes until data is bound.
        /// </summary>
        public void RefreshVisualOnly()
        {
            if (_data == null) return;

            if (background != null)
            {
                background.color = _data.isSelected
                    ? new Color(0.2f, 0.8f, 1f, 0.35f)
                    : new Color(1f, 1f, 1f, 0f);
            }
        }
    }

    /// <summary>
    /// Binds every row to the one molecule index given at construction. A null list gives zero
    /// rows, and out-of-range indices or cells of another type are ignored.
    /// </summary>
    public class BondTypeListDataSource : IRecyclableScrollRectDataSource
    {
        private readonly List<BondTypeInfo> _data;
        private readonly int _moleculeIndex;

        public BondTypeListDataSource(List<BondTypeInfo> data, int moleculeIndex)
        {
            _data = data;
            _moleculeIndex = moleculeIndex;
        }

        public int GetItemCount()
        {
            return _data == null ? 0 : _data.Count;
        }

        public void SetCell(ICell cell, int index)
        {
            if (_data == null) return;
            if (index < 0 || index >= _data.Count) return;

            BondTypeItemCell item = cell as BondTypeItemCell;
            if (item == null) return;

            item.Configure(_moleculeIndex, _data[index]);
        }
    }
}
