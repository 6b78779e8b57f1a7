/*
 * Offers one scene-persistent service that prepares a GameObject for highlighting: it makes sure
 * the object has an Outline component, turned off and coloured yellow.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class OutlineManager : MonoBehaviour
    {
        public static OutlineManager Instance { get; private set; } // 設為 static 的物件服務全域使用

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        public void OutlineInitialization(GameObject gameObject)
        {
            Outline outline = gameObject.GetComponent<Outline>();
            // An existing Outline is reused, so calling this twice adds no second component.
            if (outline == null)
            {
                try
                {
                    outline = gameObject.AddComponent<Outline>();

                }
                catch (System.Exception e)
                {
                    // On failure the object is left without an outline and only an error is
                    // logged, so the caller goes on.
                    Debug.LogError("[OutlineManager] 無法新增 Outline 元件，請確認是否有導入相關組件！錯誤：" + e.Message);
                    return;
                }
            }

            outline.enabled = false; // 預設關閉 Outline
            outline.OutlineColor = Color.yellow; // 設定 Outline 顏色為黃色
        }
    }
}
