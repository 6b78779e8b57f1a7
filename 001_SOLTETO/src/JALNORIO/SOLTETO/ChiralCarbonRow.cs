/*
 * Binds a prefab row's two buttons to actions supplied by the caller for one carbon. Setup removes
 * existing listeners first, so calling it again rebinds the buttons instead of stacking handlers.
 * Only the orient button gets a label, written to the first TMP_Text found under it; id 5 gives
 * "C5 Chiral Orient". A button that is not assigned is skipped, and a null action makes its click
 * do nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 代表「一個手性碳」的按鈕列。由 <see cref="ChiralButtonSpawner"/> 在執行時依分子動態生成，
    /// 一個分子有 N 個手性碳就會生成 N 個，所以任何分子都適用。
    ///
    /// 這支指令碼掛在「按鈕列預製件」的根物件上。
    /// </summary>
    public class ChiralCarbonRow : MonoBehaviour
    {
        [SerializeField] private Button _orientButton;
        [SerializeField] private Button _highlightButton;

        /// <summary>填入按鈕文字與點擊行為（由 Spawner 呼叫）。</summary>
        public void Setup(int carbonId, Action onOrient, Action onHighlight)
        {
            if (_orientButton != null)
            {
                var label = _orientButton.GetComponentInChildren<TMP_Text>();
                if (label != null) label.text = $"C{carbonId} Chiral Orient";

                _orientButton.onClick.RemoveAllListeners();
                _orientButton.onClick.AddListener(() => onOrient?.Invoke());
            }

            if (_highlightButton != null)
            {
                _highlightButton.onClick.RemoveAllListeners();
                _highlightButton.onClick.AddListener(() => onHighlight?.Invoke());
            }
        }
    }
}
