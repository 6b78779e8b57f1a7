/*
 * A singleton MonoBehaviour that survives scene loads and pools empty Transforms used as bond
 * group containers. Awake builds a Unity ObjectPool whose create, get, release and destroy
 * callbacks keep idle containers hidden under a child holder, then prewarms the pool. Get hands
 * out an active container; Return deactivates it and resets its parent and transform.
 */
using UnityEngine;
using UnityEngine.Pool;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 專屬群組池 (Bond Group Pool)
    /// - 使用 UnityEngine.Pool.ObjectPool 實作
    /// - 旨在收回/回收 BondRoot 下按原子對分組的 BGroup_M-N 空容器，消除 Destroy 的卡頓與 GC 負擔
    /// - 取出時：啟用
    /// - 回收時：停用、歸還指定父物件(poolRoot)、重設 Transform
    /// </summary>
    public class BondGroupPoolManager : MonoBehaviour
    {
        public static BondGroupPoolManager Instance { get; private set; }

        /// <summary>
        /// This is also the number of containers Prewarm creates in Awake.
        /// </summary>
        [SerializeField] private int defaultCapacity = 64;

        [Tooltip("池子允許的最大容量，超過此數量的物件歸還時會被直接銷毀釋放記憶體")]
        [SerializeField] private int maxSize = 512;

        private IObjectPool<Transform> pool;
        private Transform poolRoot;

        private void Awake()
        {
            // 單例保護
            if (Instance != null)
            {
                // A second instance destroys its own GameObject, leaving the first as Instance.
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // 創建一個收容地，供閒置物件隱藏其下
            GameObject poolRootGo = new GameObject("Inactive_BondGroup_Pool");
            poolRootGo.transform.SetParent(transform, false);
            poolRoot = poolRootGo.transform;

            // 初始化物件池，加入最大容量限制
            pool = new ObjectPool<Transform>(
                createFunc: CreateOne,
                actionOnGet: OnTakeFromPool,
                actionOnRelease: OnReturnedToPool,
                actionOnDestroy: OnDestroyPoolObject,
                collectionCheck: true,
                defaultCapacity: defaultCapacity,
                maxSize: maxSize
            );

            // 預熱：預先建立 defaultCapacity 個物件放入池中
            Prewarm(defaultCapacity);
        }

        /// <summary>
        /// 預先預建物件供池使用，避免取池時當下才建立
        /// </summary>
        public void Prewarm(int count)
        {
            // Taking all count objects before releasing any forces count distinct creations,
            // whereas releasing each right away would reuse one object. Releases beyond maxSize
            // are destroyed instead of kept.
            Transform[] temp = new Transform[count];
            for (int i = 0; i < count; i++)
            {
                temp[i] = pool.Get();
            }

            for (int i = 0; i < count; i++)
            {
                pool.Release(temp[i]);
            }
        }

        // 建立單一物件
        private Transform CreateOne()
        {
            GameObject go = new GameObject("BGroup");
            go.transform.SetParent(poolRoot, false);
            return go.transform;
        }

        // 當物件被取出池子準備使用時
        private void OnTakeFromPool(Transform t)
        {
            t.gameObject.SetActive(true);
        }

        // 當物件歸還池子儲存時
        private void OnReturnedToPool(Transform t)
        {
            // Deactivation hides the container together with anything still parented to it.
            t.gameObject.SetActive(false);
            // 回復乾淨的 Transform狀態，防止影響日後 Reparent
            t.SetParent(poolRoot, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }

        private void OnDestroyPoolObject(Transform t)
        {
            // Unity's null check skips containers that were destroyed while pooled.
            if (t != null)
            {
                Destroy(t.gameObject);
            }
        }

        /// <summary>
        /// 從池中取得一個空的群組 Transform
        /// </summary>
        public Transform Get()
        {
            return pool.Get();
        }

        /// <summary>
        /// 歸還一個群組 Transform 至池中
        /// </summary>
        public void Return(Transform t)
        {
            // A null is ignored; because collectionCheck is set, releasing a container that is
            // already in the pool throws.
            if (t == null) return;
            pool.Release(t);
        }
    }
}
