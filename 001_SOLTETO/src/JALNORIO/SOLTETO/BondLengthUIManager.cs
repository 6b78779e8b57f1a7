/*
 * Holds per-molecule bond length tables and turns the first one into UI rows. BondLengthEntry is a
 * scene-persistent singleton with two dictionaries keyed by a pair of atom numbers, each value a
 * BondLengthSet of lengths for single, 1.5, double and triple bonds. BondLengthUIManager clears
 * its container and instantiates one prefab row per entry of the first dictionary, filling in an
 * index, the pair and four editable fields. BondEntry is a plain serializable record of an index,
 * a pair string and a float type.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using static JALNORIO.SOLTETO.BondLengthEntry;

namespace JALNORIO.SOLTETO
{
    [System.Serializable]
    public class BondLengthEntry:MonoBehaviour
    {
        /// <summary>
        /// -( BondLengthEntry  )-
        /// Key 為兩個原子編號，值為各鍵級（單鍵、1.5鍵、雙鍵、三鍵）的鍵長度。
        /// </summary>
        public static BondLengthEntry Instance { get; private set; }

        // ( Double Key ) 判別檔案切換是否為同樣的檔案
        public Dictionary<(int, int), BondLengthSet>  moleculeCurrentFileBondLengths_1 = new Dictionary<(int, int), BondLengthSet>();
        /// <summary>
        /// Same layout as the first table; GenerateUIFromBondLengths reads only the first.
        /// </summary>
        public Dictionary<(int, int), BondLengthSet>  moleculeCurrentFileBondLengths_2 = new Dictionary<(int, int), BondLengthSet>();

        private void Awake()
        {
            // 單例模式
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// A struct, so a value read from the dictionaries is a copy, and editing it does not
        /// change the stored entry.
        /// </summary>
        public struct BondLengthSet
        {
            public float single;
            public float bond1_5;
            public float doubleBond;
            public float tripleBond;

            public BondLengthSet(float single, float bond1_5, float doubleBond, float tripleBond)
            {
                this.single = single;
                this.bond1_5 = bond1_5;
                this.doubleBond = doubleBond;
                this.tripleBond = tripleBond;
            }
        }
    }

    public class BondLengthUIManager : MonoBehaviour
    {
        public static BondLengthUIManager Instance { get; private set; }
        public GameObject bondLengthItemPrefab;
        public Transform parentContainer; // 放置物件的父物件

        private void Awake()
        {
            // 單例模式
            if (Instance != null && Instance != this)
            {
                // Unlike BondLengthEntry, this singleton does not persist across scene loads, and
                // a repeated Awake on the same instance is allowed.
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        // 外部 呼叫此函式來更新 UI (當收到並解析好字典後呼叫)
        public void GenerateUIFromBondLengths()
        {
            foreach (Transform child in parentContainer)
            {
                // Destroy takes effect at the end of the frame, so old rows remain children until
                // then.
                Destroy(child.gameObject);
            }

            // Rows are numbered from 1 in dictionary enumeration order and shown with a trailing
            // comma, as in "1,".
            int currentIndex = 1;

            foreach (var entry in BondLengthEntry.Instance.moleculeCurrentFileBondLengths_1)
            {
                // 唯讀
                BondLengthSet bondLengthSet = entry.Value;

                // 實例化物件並指定父物件
                GameObject itemInstance = Instantiate(bondLengthItemPrefab, parentContainer);
                Transform childTransform = itemInstance.transform;

                // 獲取並設置欄位組件（index、Key 為 Text，其餘四個為 TMP_InputField）
                TextMeshProUGUI indexText = childTransform.GetChild(0).GetComponent<TextMeshProUGUI>();
                // keyText receives the pair as Item1-Item2, so the key (3, 7) becomes 3-7.
                TextMeshProUGUI keyText = childTransform.GetChild(1).GetComponent<TextMeshProUGUI>();

                TMP_InputField valueInput1 = childTransform.GetChild(2).GetComponent<TMP_InputField>();
                TMP_InputField valueInput2 = childTransform.GetChild(3).GetComponent<TMP_InputField>();
                TMP_InputField valueInput3 = childTransform.GetChild(4).GetComponent<TMP_InputField>();
                TMP_InputField valueInput4 = childTransform.GetChild(5).GetComponent<TMP_InputField>();

                indexText.text = currentIndex.ToString() + ",";
                currentIndex = currentIndex + 1;

                // 設置 Key (原子編號對)
                keyText.text = $"{entry.Key.Item1}-{entry.Key.Item2}";

                // 設置各鍵級的鍵長
                valueInput1.text = bondLengthSet.single.ToString();
                valueInput2.text = bondLengthSet.bond1_5.ToString();
                valueInput3.text = bondLengthSet.doubleBond.ToString();
                valueInput4.text = bondLengthSet.tripleBond.ToString();
            }
        }
    }

    /// <summary>
    /// Serializable record collected in BondConfig.currentBondTypeList.
    /// </summary>
    [System.Serializable]
    public class BondEntry
    {
        public int index; // 鍵型態的磁碟資料紀錄
        public string bondPair;
        public float type;
    }
}
