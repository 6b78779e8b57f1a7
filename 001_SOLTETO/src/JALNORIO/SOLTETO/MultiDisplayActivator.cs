/*
 * At startup, activates every secondary display Unity reports, from index 1 upward, leaving the
 * main display as it is.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class MultiDisplayActivator : MonoBehaviour
    {
        void Awake()
        {
            // 從 Display 1 開始啟動（Display 0 是主螢幕，通常已啟動）
            for (int i = 1; i < Display.displays.Length; i++)
            {
                Display.displays[i].Activate();
            }

            Debug.Log($"[MultiDisplayActivator] 偵測到 {Display.displays.Length} 台螢幕，已啟動全部。");
        }
    }

}
