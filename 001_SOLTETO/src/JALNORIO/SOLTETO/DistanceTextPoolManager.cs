/*
 * Keeps two pools of distance-label objects, one per molecule group, made from one prefab so
 * labels are reused instead of created and destroyed. Start fills each pool with five inactive
 * copies under that group's parent. GetDistanceText takes a label from the chosen pool, or makes a
 * new one when the pool is empty, then sets its layer, parent and camera-facing behaviour and
 * activates it. ReturnDistanceText deactivates the label and queues it back. Only the first
 * instance is kept across scene loads.
 */
using UnityEngine;
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    public class DistanceTextPoolManager : MonoBehaviour
    {
        private int _targetLayer = 12; // 設定目標 Layer 為 12
        private int _initialPoolSize = 5; // 每個有機物分子組預生成 5 個物件

        private Queue<GameObject> _distanceTextPool_1 = new Queue<GameObject>(); // 存放有機物1的物件池
        private Queue<GameObject> _distanceTextPool_2 = new Queue<GameObject>(); // 存放有機物2的物件池

        [SerializeField] private GameObject distanceTextPrefab; // 設定生成的距離文字物件
        [SerializeField] private Transform textParent_1; // 設定有機物1的父物件
        [SerializeField] private Transform textParent_2; // 設定有機物2的父物件

        public static DistanceTextPoolManager Instance { get; private set; }
        private void Awake()
        {
            // A second copy destroys its own GameObject and stops, leaving the first as Instance.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            InitializePool(_distanceTextPool_1, textParent_1);
            InitializePool(_distanceTextPool_2, textParent_2);
        }

        /// <summary>
        /// 初始化距離文字物件池
        /// </summary>
        /// <param name="pool"></param>
        /// <param name="parent"></param>
        private void InitializePool(Queue<GameObject> pool, Transform parent)
        {
            for (int i = 0; i < _initialPoolSize; i++) // 預生成物件池
            {
                GameObject obj = Instantiate(distanceTextPrefab, parent); // 生成一個新的距離文字物件
                obj.SetActive(false); // 預設為未啟用狀態
                pool.Enqueue(obj); // 將生成的物件放入物件池
            }
        }

        /// <summary>
        /// 取得距離文字物件
        /// </summary>
        /// <param name="moleculeIndex"></param>
        /// <returns></returns>
        public GameObject GetDistanceText(int moleculeIndex)
        {
            // Any index other than 1, such as 0 or 3, selects the second pool and parent.
            Queue<GameObject> pool = moleculeIndex == 1 ? _distanceTextPool_1 : _distanceTextPool_2; // 根據分子索引選擇對應的物件池
            Transform parent = moleculeIndex == 1 ? textParent_1 : textParent_2; // 根據分子索引選擇對應的父物件

            // An empty pool grows by one here; the new object joins the queue only when it is
            // returned.
            GameObject obj = (pool.Count > 0) ? pool.Dequeue() : Instantiate(distanceTextPrefab, parent); // 從物件池取出物件，如果物件池為空則生成一個新物件

            obj.gameObject.AddComponent<BillboardUGUI>(); // 添加BillboardUGUI組件使文本面向玩家

            obj.layer = _targetLayer; // 設定Layer為12
            obj.transform.SetParent(parent); // 設定父物件
            obj.SetActive(true); // 啟用物件
            return obj; // 返回取得的距離文字物件
        }

        /// <summary>
        /// 返還距離文字物件到物件池
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="moleculeIndex"></param>
        public void ReturnDistanceText(GameObject obj, int moleculeIndex)
        {
            // The caller must pass the index used when getting the object, or it lands in the
            // other group's pool.
            obj.SetActive(false); // 禁用物件
            Transform parent = moleculeIndex == 1 ? textParent_1 : textParent_2; // 根據分子索引選擇對應的父物件
            obj.transform.SetParent(parent); // 返還到父物件
            Queue<GameObject> pool = moleculeIndex == 1 ? _distanceTextPool_1 : _distanceTextPool_2; // 根據分子索引選擇對應的物件池
            pool.Enqueue(obj); // 將物件放回物件池
        }
    }
}
