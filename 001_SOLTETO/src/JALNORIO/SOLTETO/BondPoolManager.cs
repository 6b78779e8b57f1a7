/*
 * Pools bond GameObjects as a persistent singleton. Awake creates an inactive container and
 * prewarms the queue. GetBond reuses a queued object or instantiates a new one, and it always
 * clears the selection state. ReturnBond deactivates the object, parents it under the container
 * and queues it again.
 */
using System.Collections.Generic;
using JALNORIO.SOLTETO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class BondPoolManager : MonoBehaviour
    {
        public static BondPoolManager Instance { get; private set; }

        [SerializeField] private GameObject bondPrefab;
        [SerializeField, Min(0)] private int initialPoolSize = 1000;

        private Transform _inactiveBondPoolParent;

        private Queue<GameObject> pool = new Queue<GameObject>();

        private void Awake()
        {
            // A second instance destroys itself, so only the first one created becomes Instance.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // 建立非活躍鍵的父容器，並於啟動時預建集區。
            var inactive = new GameObject("InactiveBondPool");
            inactive.transform.SetParent(transform);
            _inactiveBondPoolParent = inactive.transform;

            if (bondPrefab == null)
            {
                Debug.LogError("[BondPoolManager] bondPrefab 未指定，無法預熱。");
                return;
            }
            Prewarm(initialPoolSize);
        }

        public void Prewarm(int count)
        {
            if (bondPrefab == null || count <= 0) return;
            // Tops up to the requested count instead of adding that many. With 400 queued,
            // Prewarm(1000) creates 600, and with 1200 queued it creates none.
            int toCreate = Mathf.Max(0, count - pool.Count);

            for (int i = 0; i < toCreate; i ++ )
            {
                var bond = Instantiate(bondPrefab);
                bond.name = bondPrefab.name;
                bond.SetActive(false);
                bond.transform.SetParent(_inactiveBondPoolParent, false);
                pool.Enqueue(bond);
            }
        }

        public GameObject GetBond()
        {
            GameObject bond;
            if (pool.Count > 0)
            {
                // A reused bond is still parented under the inactive container, so the caller has
                // to parent and position it.
                bond = pool.Dequeue();
                bond.SetActive(true);
            }
            else
            {
                if (bondPrefab == null)
                {
                    Debug.LogError("[BondPoolManager] bondPrefab 未指定，無法動態建立。");
                    return null;
                }

                bond = Instantiate(bondPrefab);
                bond.name = bondPrefab.name;
            }

            var pair = bond.GetComponent<PairSelectionVisual>();
            // Ensures that every bond handed out has a PairSelectionVisual, whether it came from
            // the pool or was just instantiated.
            if (pair == null) pair = bond.AddComponent<PairSelectionVisual>();
            pair.SetSelected(false); // 重設選取狀態

            return bond;
        }

        public void ReturnBond(GameObject bond)
        {
            if (bond == null) return;

            // 已被銷毀的鍵（transform 為 null）無法回收，提早返回並警告。
            if (bond.transform == null)
            {
                Debug.LogWarning("[BondPoolManager] Bond 已被 Destroy（transform 為 null），無法回收。");
                return;
            }

            var pair = bond.GetComponent<PairSelectionVisual>();
            if (pair != null) pair.SetSelected(false);

            bond.SetActive(false);
            // Passing false keeps the local transform values instead of adjusting them to keep the
            // world position.
            bond.transform.SetParent(_inactiveBondPoolParent, false);
            pool.Enqueue(bond);
        }

        public void ClearPool()
        {
            // Destroys only the objects that are queued. Bonds that are currently handed out are
            // left alone.
            while (pool.Count > 0)
            {
                GameObject bond = pool.Dequeue();
                if (bond != null) Destroy(bond);
            }
        }
    }
}
