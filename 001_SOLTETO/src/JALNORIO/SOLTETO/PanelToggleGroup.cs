/*
 * Gives each configured panel its own independent open or closed state rather than an exclusive
 * group: on Start each entry's content is set from its startOpen flag, and its header button is
 * wired to flip only that content's active state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 自訂面板展開/收合群組
    /// 管理多個面板各自獨立的展開/收合狀態
    /// </summary>
    public class PanelToggleGroup : MonoBehaviour
    {
        [System.Serializable]
        public class PanelEntry
        {
            /// <summary>觸發展開/收合的 Button（面板標題列）</summary>
            public Button toggleButton;
            /// <summary>要展開/收合的面板內容根物件</summary>
            public GameObject panelContent;
            /// <summary>預設是否展開（Inspector 可覆寫 Runtime setActive 狀態）</summary>
            public bool startOpen = true;
        }

        [SerializeField]
        private PanelEntry[] panels;

        /// <summary>
        /// Start runs once per component, so each button gets exactly one listener; wiring the same
        /// buttons again elsewhere would make one click toggle twice.
        /// </summary>
        void Start()
        {
            // 依 Inspector 設定初始化各面板狀態，不依 Runtime hierarchy
            foreach (var entry in panels)
            {
                // The per-entry copy keeps each lambda tied to its own entry's content.
                var captured = entry;
                if (captured.panelContent != null)
                    captured.panelContent.SetActive(captured.startOpen);

                if (captured.toggleButton != null)
                    captured.toggleButton.onClick.AddListener(() =>
                    {
                        captured.panelContent.SetActive(!captured.panelContent.activeSelf);
                    });
            }
        }
    }
}
