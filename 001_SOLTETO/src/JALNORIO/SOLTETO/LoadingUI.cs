/*
 * Full-screen loading overlay reached through a static Instance. Awake keeps the first copy and
 * hides the root. Show and Hide switch the root on and off, and Update spins the spinner only
 * while the root is active. SetProgress writes a rounded percentage to the optional text.
 */
using UnityEngine;
using TMPro;

namespace JALNORIO.SOLTETO
{
public class LoadingUI : MonoBehaviour
{
    [Header("Root")]
    [Tooltip("整個 Loading 畫面的根物件（通常是一個蓋版 Panel），Show/Hide 只是切換這個物件的 active")]
    public GameObject root;

    [Header("Spinner (轉圈圈圖示)")]
    [Tooltip("要旋轉的 Image/RectTransform，留空則不旋轉")]
    public RectTransform spinner;
    public float spinSpeedDegPerSec = 220f;

    [Header("Progress Text (可選)")]
    [Tooltip("進度文字，例如 '載入中... 42%'，留空則不使用")]
    public TMP_Text progressText;

    // 全域 singleton —— 場景內任何地方都可以透過 LoadingUI.Instance.Show() 呼叫
    public static LoadingUI Instance { get; private set; }

    private void Awake()
    {
        // 簡單 singleton guard：重複的副本會被銷毀
        if (Instance != null && Instance != this)
        {
            // The whole duplicate GameObject is destroyed, not just this component, and the return
            // skips hiding its root.
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // 預設藏起來，避免一開場就看到 loading UI
        if (root != null) root.SetActive(false);
    }

    private void Update()
    {
        // 只在顯示中、且有 spinner 時才轉
        if (root != null && root.activeSelf && spinner != null)
        {
            // Scaling by deltaTime keeps the turn rate at spinSpeedDegPerSec degrees per second
            // whatever the frame rate.
            spinner.Rotate(0f, 0f, -spinSpeedDegPerSec * Time.deltaTime);
        }
    }

    /// <summary>顯示 loading UI（進度歸零，然後開始轉圈）。</summary>
    public void Show()
    {
        if (root != null) root.SetActive(true);
        SetProgress(0f);
    }

    /// <summary>關閉 loading UI。</summary>
    public void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    /// <summary>
    /// 更新百分比文字。t01 為 0.0 ~ 1.0。
    /// </summary>
    public void SetProgress(float t01)
    {
        t01 = Mathf.Clamp01(t01);

        if (progressText != null)
        {
            // E.g. 0.426 becomes 42.6 and rounds to 43%; inputs above 1 show 100% and negatives
            // show 0%.
            progressText.text = $"Loading... {Mathf.RoundToInt(t01 * 100f)}%";
        }
    }
}
}
