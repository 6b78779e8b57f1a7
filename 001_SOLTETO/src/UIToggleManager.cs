using UnityEngine;
using UnityEngine.XR;
using System.Collections.Generic;

/// <summary>
/// Shows or hides three panels together with a scale animation, toggled by a key or the right
/// controller's secondary button; all panels share one visibility flag, so they always flip
/// together.
/// </summary>
public class UIToggleManager : MonoBehaviour
{
    [Header("UI Panels")]
    public GameObject mainInteractionUI;    // 選單 (Main Menu)
    public GameObject dataAndMeasurementUI; // 精密數據面板
    public GameObject bondAngleUI;          // AI 面板

    [Header("Input Settings")]
    public KeyCode pcToggleKey = KeyCode.Tab;

    // VR 輸入狀態
    private bool lastButtonPressed = false;
    private InputDevice rightController;
    private InputDevice leftController;
    private bool controllersInitialized = false;

    /// <summary>
    /// Panels start counted as visible, so the first toggle hides them.
    /// </summary>
    private bool isUIVisible = true;
    
    // 用來保存原始大小
    private Vector3 mainOriginalScale;
    /// <summary>
    /// Captured once in Start; panels assigned later would animate to a zero scale.
    /// </summary>
    private Vector3 dataOriginalScale;
    private Vector3 bondOriginalScale;

    void Start()
    {
        // 1. 初始化大小記憶 (記住你在編輯器裡設定的大小)
        if (mainInteractionUI != null) mainOriginalScale = mainInteractionUI.transform.localScale;
        if (dataAndMeasurementUI != null) dataOriginalScale = dataAndMeasurementUI.transform.localScale;
        if (bondAngleUI != null) bondOriginalScale = bondAngleUI.transform.localScale;

        // 2. 嘗試初始化手把 (VR)
        TryInitializeControllers();
    }

    /// <summary>
    /// Picks the first device of each hand; retried every frame from Update until the right one is
    /// valid.
    /// </summary>
    private void TryInitializeControllers()
    {
        List<InputDevice> devices = new List<InputDevice>();
        InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.Right | InputDeviceCharacteristics.Controller, devices);
        if (devices.Count > 0) rightController = devices[0];

        List<InputDevice> leftDevices = new List<InputDevice>();
        InputDevices.GetDevicesWithCharacteristics(InputDeviceCharacteristics.Left | InputDeviceCharacteristics.Controller, leftDevices);
        if (leftDevices.Count > 0) leftController = leftDevices[0];

        // Only the right controller is read for input, so only a valid right one stops the
        // retries.
        controllersInitialized = rightController.isValid;
    }

    void Update()
    {
        // 1. 偵測電腦鍵盤 (測試用)
        if (Input.GetKeyDown(pcToggleKey))
        {
            ToggleUI();
        }

        // 2. 偵測 VR 手把
        if (!controllersInitialized) TryInitializeControllers();
        CheckVRInput();
    }

    private void CheckVRInput()
    {
        // Returns early when the right controller is missing, so a left-only setup never toggles
        // from the controller.
        if (!rightController.isValid) return;

        // 偵測 B 鍵 (secondaryButton)
        bool buttonPressed = false;
        rightController.TryGetFeatureValue(CommonUsages.secondaryButton, out buttonPressed);

        // 只有在「剛按下的瞬間」觸發
        if (buttonPressed && !lastButtonPressed)
        {
            ToggleUI();
        }
        // Kept each frame so a held button toggles once on the press edge, not every frame.
        lastButtonPressed = buttonPressed;
    }

    // 公開方法：切換 UI 開關
    public void ToggleUI()
    {
        // Toggling quickly stops any running animation before the new one starts.
        StopAllCoroutines();
        isUIVisible = !isUIVisible;

        // 主選單
        if (mainInteractionUI != null)
            StartCoroutine(AnimatePanel(mainInteractionUI, isUIVisible, mainOriginalScale));

        // 數據面板
        if (dataAndMeasurementUI != null)
            StartCoroutine(AnimatePanel(dataAndMeasurementUI, isUIVisible, dataOriginalScale));

        // AI 面板
        if (bondAngleUI != null)
            StartCoroutine(AnimatePanel(bondAngleUI, isUIVisible, bondOriginalScale));
    }

    // 動畫協程 (Scale 0 <-> Original Size)
    private System.Collections.IEnumerator AnimatePanel(GameObject panel, bool show, Vector3 originalScale)
    {
        // Activated before scaling up so the coroutine's visible growth is seen; deactivated only
        // after shrinking, at the end.
        if (show) panel.SetActive(true);

        float duration = 0.3f;
        float elapsed = 0f;

        Vector3 startScale = show ? Vector3.zero : originalScale;
        Vector3 endScale = show ? originalScale : Vector3.zero;

        // Snaps to the start scale, so a toggle mid-animation restarts from zero or full size
        // rather than the current size.
        panel.transform.localScale = startScale;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // t can pass 1 on the last frame, where the curve slightly overshoots; the scale is
            // forced to endScale after the loop.
            float t = elapsed / duration;
            // EaseOutCubic 彈性公式
            float curve = 1f - Mathf.Pow(1f - t, 3f);

            panel.transform.localScale = Vector3.Lerp(startScale, endScale, curve);
            yield return null;
        }

        panel.transform.localScale = endScale;

        if (!show) panel.SetActive(false);
    }
}
