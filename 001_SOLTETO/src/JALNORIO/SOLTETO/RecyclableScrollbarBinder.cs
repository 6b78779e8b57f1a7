/*
 * On each enable, waits until the end of the frame and then gives the inspector-assigned vertical
 * Scrollbar to the RecyclableScrollRect on the same GameObject. If either one is missing, it logs
 * a warning and does nothing.
 */
using PolyAndCode.UI;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    [RequireComponent(typeof(RecyclableScrollRect))]
    public class RecyclableScrollbarBinder : MonoBehaviour
    {
        [Tooltip("右側那條垂直捲軸。留空則不接。")]
        public Scrollbar verticalScrollbar;

        private void OnEnable()
        {
            StartCoroutine(BindAfterInit());
        }

        private IEnumerator BindAfterInit()
        {
            // Waiting until the end of the frame means the assignment happens after this frame's
            // Start calls have run.
            yield return new WaitForEndOfFrame();

            var recycler = GetComponent<RecyclableScrollRect>();
            if (recycler == null)
            {
                Debug.LogWarning("[RecyclableScrollbarBinder] 找不到 RecyclableScrollRect。", this);
                yield break;
            }

            if (verticalScrollbar == null)
            {
                Debug.LogWarning("[RecyclableScrollbarBinder] verticalScrollbar 未指定，捲軸不會連動。", this);
                yield break;
            }

            recycler.verticalScrollbar = verticalScrollbar;
        }
    }
}
