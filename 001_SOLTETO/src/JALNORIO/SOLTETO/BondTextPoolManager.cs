/*
 * Keeps a persistent singleton pool of text UI objects and handles atom labels. Awake prebuilds a
 * fixed number of inactive text objects under a child container. UI objects recorded in
 * _boundHandlers and _boundInfo are linked to an AtomInfo.Changed handler, and DetachAndReturnUI
 * unsubscribes that handler before parking the object. Two helpers set an atom label's text and
 * visibility.
 */
using System;
using System.Collections.Generic;
using JALNORIO.SOLTETO;
using TMPro;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class BondTextPoolManager : MonoBehaviour
    {
        public static BondTextPoolManager Instance { get; private set; }

        [SerializeField] private GameObject bondTextPrefab;
        /// <summary>
        /// Every instance prebuilds exactly this many objects, because the value is not serialized.
        /// </summary>
        private int poolSize = 20;

        // 非活躍池的父容器 (放在 PoolManager 下面，保持層級乾淨)
        private Transform _inactiveCanvasUI;
        private List<GameObject> pool;

        // 保存 UI 對應的原子與事件委派，以便解除「原子變化 ↔ UI 更新」事件連結
        private readonly Dictionary<GameObject, AtomInfo> _boundInfo = new();
        /// <summary>
        /// Both maps are keyed by the UI object, so one UI object can be bound to at most one atom
        /// and one handler.
        /// </summary>
        private readonly Dictionary<GameObject, Action> _boundHandlers = new();

        private void Awake()
        {
            // 單例模式設定
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // 建立非活躍容器
            var go = new GameObject("InactiveBondDistanceTextPool");
            go.transform.SetParent(transform);
            _inactiveCanvasUI = go.transform;

            // 初始化池子 (直接把它們建立在 InactiveContainer 裡)
            pool = new List<GameObject>();
            for (int i = 0; i < poolSize; i++)
            {
                GameObject obj = Instantiate(bondTextPrefab, _inactiveCanvasUI);
                obj.SetActive(false);
                pool.Add(obj);
            }
        }

        // —— 對外：明確解除某個 UI 的原子事件連結 ——
        public void DetachAndReturnUI(GameObject ui)
        {
            if (ui == null) return;

            // 1) 解除事件
            if (_boundHandlers.TryGetValue(ui, out var handler) &&
                _boundInfo.TryGetValue(ui, out var info) &&
                info != null)
            {
                info.Changed -= handler;
            }

            // 2) 移除對應關係
            _boundHandlers.Remove(ui);
            _boundInfo.Remove(ui);

            // 3) 關閉並歸還
            ui.SetActive(false);
            ui.transform.SetParent(_inactiveCanvasUI);
        }

        // 回收；若有綁定則先解除連結
        public void ReturnToPool(GameObject obj)
        {
            // Bound objects go through DetachAndReturnUI so that their event subscription is
            // removed before they are parked.
            if (_boundHandlers.ContainsKey(obj) || _boundInfo.ContainsKey(obj))
            {
                DetachAndReturnUI(obj);
                return;
            }

            obj.SetActive(false);
            obj.transform.SetParent(_inactiveCanvasUI);
        }

        // 只更新標籤文字（依 info.Element + info.AtomID）
        public void RefreshAtomUILabel(GameObject atomGO, AtomInfo info)
        {
            if (atomGO == null || info == null) return;

            // Writes to the first TMP_Text found in the children, which can be an inactive one.
            var tmp = atomGO.GetComponentInChildren<TMP_Text>(includeInactive: true);
            if (tmp == null) return;

            // 關閉自動縮放，固定字級
            tmp.enableAutoSizing = false;
            tmp.fontSize = 18f;

            // 直接用 Element + AtomID
            tmp.text = $"{info.Element}{info.AtomID}";
        }

        public void SetAtomUILabelVisible(GameObject atomGO, bool visible)
        {
            if (atomGO == null) return;
            if (atomGO.transform.childCount == 0) return;

            // Toggles child 0 only, which is taken to be the label. Atoms with no children are
            // left unchanged.
            var first = atomGO.transform.GetChild(0);
            first.gameObject.SetActive(visible);
        }
    }
}
