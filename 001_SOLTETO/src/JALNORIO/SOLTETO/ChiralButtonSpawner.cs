/*
 * Builds one button row per chiral carbon of the active molecule and rebuilds whenever the shared
 * reader raises its molecule-loaded event. On enable it subscribes at once, or, if the reader
 * singleton does not exist yet, a coroutine retries every frame until it does, then builds.
 * Disabling unsubscribes and destroys the spawned rows. Each row's buttons call the viewer with
 * that row's carbon id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 依目前載入的分子資料，在面板（Scroll View / Content）裡"動態生成"每一個手性碳的按鈕，
    /// 不管這個分子有幾個手性碳都看得到。
    ///
    /// 使用前請在 Inspector 裡指定 Viewer、按鈕預製件、以及放按鈕的父物件（Content）。
    /// </summary>
    public class ChiralButtonSpawner : MonoBehaviour
    {
        [Header("依賴")]
        [Tooltip("實際執行對齊/高亮的元件")]
        [SerializeField] private ChiralCenterViewer _viewer;

        [Header("生成設定")]
        [Tooltip("每一列按鈕的預製件（見下方說明），或留空用程式生成簡易按鈕")]
        [SerializeField] private ChiralCarbonRow _rowPrefab;
        [Tooltip("生成的按鈕列會放在這個父物件底下（通常掛 VerticalLayoutGroup）")]
        [SerializeField] private Transform _content;
        [Tooltip("沒有手性碳時要顯示的提示文字（可留空）")]
        [SerializeField] private GameObject _noChiralHint;

        /// <summary>
        /// Only objects listed here are destroyed by ClearButtons, so other children of the content
        /// parent are left alone.
        /// </summary>
        private readonly List<GameObject> _spawned = new List<GameObject>();
        /// <summary>
        /// Lets Unsubscribe skip the reader lookup when no handler was added.
        /// </summary>
        private bool _subscribed;

        private void OnEnable()
        {
            // FileIOReader 可能還不存在，所以這裡等到它出現才訂閱。
            if (!TrySubscribe())
            {
                StartCoroutine(SubscribeWhenReady());
            }
            else
            {
                Rebuild();
            }
        }

        private void OnDisable()
        {
            Unsubscribe();
            // Rows are destroyed on disable, and OnEnable rebuilds them once subscribed.
            ClearButtons();
        }

        private System.Collections.IEnumerator SubscribeWhenReady()
        {
            while (!TrySubscribe())
            {
                yield return null;
            }
            Rebuild();
        }

        private bool TrySubscribe()
        {
            var reader = FileIOReader.Instance;
            if (reader == null) return false;
            // Removing before adding keeps a single handler even if this runs again after a
            // disable/enable cycle.
            reader.OnMoleculeLoaded -= Rebuild;
            reader.OnMoleculeLoaded += Rebuild;
            _subscribed = true;
            return true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            var reader = FileIOReader.Instance;
            if (reader != null) reader.OnMoleculeLoaded -= Rebuild;
            _subscribed = false;
        }

        /// <summary>依照目前分子的手性碳資料重建按鈕（換分子時會自動呼叫）。</summary>
        public void Rebuild()
        {
            // Clearing first means every early return below leaves the panel empty instead of
            // showing the previous molecule's rows.
            ClearButtons();

            var reader = FileIOReader.Instance;
            if (reader == null || reader.MoleculeDatas == null) return;

            int index = reader.ActiveMoleculeIndex;
            // Rejects an index such as -1, or one past the array end.
            if (index < 0 || index >= reader.MoleculeDatas.Length) return;

            var chiralCarbons = reader.MoleculeDatas[index]?.chiralCarbons;
            bool hasChiral = chiralCarbons != null && chiralCarbons.Count > 0;

            if (_noChiralHint != null)
            {
                // If the reader or index checks fail, the hint keeps its previous state.
                _noChiralHint.SetActive(!hasChiral);
            }

            if (!hasChiral) return;

            foreach (var entry in chiralCarbons)
            {
                // Each lambda below captures this per-iteration local, so row C3's buttons act on
                // carbon 3.
                int carbonId = entry.Key;

                // 用預製件生成（預製件裡有兩個按鈕，見 ChiralCarbonRow）
                var row = Instantiate(_rowPrefab, _content);
                row.Setup(carbonId,
                    onOrient: () => { if (_viewer != null) _viewer.OrientAwayFromCamera(carbonId); },
                    onHighlight: () => { if (_viewer != null) _viewer.HighlightSequence(carbonId); });
                _spawned.Add(row.gameObject);
            }
        }

        private void ClearButtons()
        {
            foreach (var go in _spawned)
            {
                if (go != null) Destroy(go);
            }
            _spawned.Clear();
        }
    }
}
