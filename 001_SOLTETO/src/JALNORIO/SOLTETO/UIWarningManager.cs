/*
 * Shows a text warning panel for a limited time through one shared instance. A new warning stops
 * any countdown still running, so the latest message replaces the old one and gets a full new
 * duration. The coroutine sets the text, shows the panel, waits, then hides it and clears its
 * handle.
 */
using UnityEngine;
using TMPro;
using System.Collections;

namespace JALNORIO.SOLTETO
{ 
    public class UIWarningManager : MonoBehaviour
    {
        [SerializeField] private GameObject warningPanel; // 提示框 Panel 物件
        [SerializeField] private TextMeshProUGUI warningText; // 提示框上顯示的文字

        [SerializeField] private float displayDuration = 3f; // 提示框預設顯示時間

        private Coroutine currentRoutine;

        public static UIWarningManager Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            if (warningPanel != null)
            {
                warningPanel.SetActive(false);
            }
        }

        public void ShowWarning(string message, float? customDuration = null)
        {
            if (currentRoutine != null) StopCoroutine(currentRoutine);
            // A null duration falls back to displayDuration, for example 3 seconds by default,
            // while ShowWarning(msg, 1.5f) waits 1.5 seconds.
            currentRoutine = StartCoroutine(ShowWarningRoutine(message, customDuration ?? displayDuration));
        }

        /// <summary>
        /// 顯示提示框的協程方法
        /// </summary>
        /// <param name="message"></param>
        /// <param name="duration"></param>
        /// <returns></returns>
        private IEnumerator ShowWarningRoutine(string message, float duration)
        {
            warningText.text = message; // 設定提示文字
            warningPanel.SetActive(true); // 顯示提示框

            yield return new WaitForSeconds(duration); // 等待指定時間

            warningPanel.SetActive(false); // 隱藏提示框
            // Clearing the handle marks that nothing is counting down, so the next call has
            // nothing to stop.
            currentRoutine = null;
        }
    }
}
