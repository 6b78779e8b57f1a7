/*
 * Manages bond entries for two molecules, with each molecule picked by
 * FileIOReader.Instance.ActiveMoleculeIndex. Text input such as "A-B, n" is parsed into atom file
 * indices and a bond order, and AddBondInternal then updates four stores together: the entry list
 * in bondConfigs, the molecule's bondTypes through SetBondType, the pooled bond objects in
 * bondObjects, and a local cache. Existing data for the same pair is always cleared first through
 * RemoveVisualAndDictIfExists, so adding a bond again replaces it. The single-bond paths request a
 * bond update right away, while AddBondsBatch defers it and requests one update at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using JALNORIO.SOLTETO;
using System.Linq;

namespace JALNORIO.SOLTETO
{
    public class BondManager : MonoBehaviour
    {
        // 刪除鍵格式固定為 "A-B"；連鍵格式為 "A-B, 階數"（Split(',')）。預設配對分隔符。
        private const char INPUT_PAIR_SEPARATOR = '-';
        private const char INPUT_LIST_SEPARATOR = ',';

        public static BondManager Instance { get; private set; }
        /// <summary>
        /// Holds one config per molecule slot, and molecule indices 0 and 1 are used to index it.
        /// </summary>
        [SerializeField] public BondConfig[] bondConfigs = new BondConfig[2];

        public string manualBondInput;
        public string deleteBondInput;

        /// <summary>
        /// Holds the same list objects as bondConfigs[0] and bondConfigs[1], not copies, so changes
        /// made through either path show in both.
        /// </summary>
        public List<List<BondEntry>> currentBondTypeList = new();

        /// <summary>
        /// Keyed by molecule index plus an atom-ID pair with the smaller ID first. Add and remove
        /// keep it in step with mol.bondTypes.
        /// </summary>
        private readonly Dictionary<(int, (int, int)), float> _bondTypeCache = new();

        private void Awake()
        {
            Instance = this;
            currentBondTypeList = new() { bondConfigs[0].currentBondTypeList, bondConfigs[1].currentBondTypeList };
            // Because the outer list refers to these same lists, clearing them here also empties
            // both entries of currentBondTypeList.
            bondConfigs[0].currentBondTypeList.Clear();
            bondConfigs[1].currentBondTypeList.Clear();
        }
        private void AddToBondList1()
        {
            // The add and remove helpers switch the active molecule before calling, because
            // AddToList and RemoveFromList read that index. Each one then clears its input field.
            FileIOReader.Instance.ActiveMoleculeIndex = 0;
            AddToList(manualBondInput);
            manualBondInput = string.Empty;
        }
        private void AddToBondList2()
        {
            FileIOReader.Instance.ActiveMoleculeIndex = 1;
            AddToList(manualBondInput);
            manualBondInput = string.Empty;
        }
        private void RemoveFromBondList1()
        {
            FileIOReader.Instance.ActiveMoleculeIndex = 0;
            RemoveFromList(deleteBondInput);
            deleteBondInput = string.Empty;
        }
        private void RemoveFromBondList2()
        {
            FileIOReader.Instance.ActiveMoleculeIndex = 1;
            RemoveFromList(deleteBondInput);
            deleteBondInput = string.Empty;
        }




        /// <summary>
        /// 以原子 Atom ID（鍵對）查詢鍵的階數（鍵型）。
        /// 回傳已記錄的階數；查無此鍵或兩 ID 相同則回傳 fallback。
        /// </summary>
        /// <param name="atomIdA">原子 Atom ID（AtomInfo.AtomID）</param>
        /// <param name="atomIdB">原子 Atom ID（AtomInfo.AtomID）</param>
        /// <param name="fallback">查無資料時的回退值（預設 -1）</param>
        public float GetBondTypeByAtomIDs(int atomIdA, int atomIdB, float fallback = -1f)
        {
            if (atomIdA == atomIdB) return fallback;

            int molIdx = FileIOReader.Instance.ActiveMoleculeIndex;
            var mol = FileIOReader.Instance.MoleculeDatas[molIdx];

            // 正規化鍵：小在前
            var key = (atomIdA <= atomIdB) ? (atomIdA, atomIdB) : (atomIdB, atomIdA);

            // The lookup uses the ordered AtomID pair. For example, asking for (7, 3) looks up (3,
            // 7), so the order of the arguments does not matter.
            if (mol.bondTypes != null && mol.bondTypes.TryGetValue(key, out float order))
            {
                return order;
            }

            return fallback;
        }

        // === 局部快取工具方法 ===
        private void CacheBondType(int molIdx, (int, int) bondKey, float bondOrder)
        {
            _bondTypeCache[(molIdx, bondKey)] = bondOrder;
        }

        private void RemoveCachedBondType(int molIdx, (int, int) bondKey)
        {
            _bondTypeCache.Remove((molIdx, bondKey));
        }

        // ─────────────────────────────────────────────────────────
        // 連鍵新增核心：單鍵 / CLI 批次 共用。
        //   - 鍵對正規化（小在前）；階數 1 / 1.5 / 2 / 3 原樣傳遞 BondBuilder.CreateBonds。
        //   - 呼叫端須先設好 FileIOReader.Instance.ActiveMoleculeIndex。
        //   - displayKey 為「元素+索引-元素+索引」之類顯示鍵。
        //   - 成功時回傳 true 並以輸出參數帶回 displayKey。
        // ─────────────────────────────────────────────────────────
        private bool AddBondInternal(int parsedIndexA, int parsedIndexB, float bondOrder,
                                     out string displayKey, bool requestUpdate = true)
        {
            // Assigned first so that the out parameter is set on the failure path as well.
            displayKey = string.Empty;
            int molIdx = FileIOReader.Instance.ActiveMoleculeIndex;
            var mol = FileIOReader.Instance.MoleculeDatas[molIdx];

            // Both file indices must map to atom objects. If either is missing, the method logs
            // and returns false before anything is changed.
            if (!mol.atomIndexToObject.TryGetValue(parsedIndexA, out var atomA)
                || !mol.atomIndexToObject.TryGetValue(parsedIndexB, out var atomB))
            {
                Debug.LogError($"找不到原子索引：{parsedIndexA} 或 {parsedIndexB}");
                return false;
            }

            // Stored data is keyed by AtomID, while the display key uses the file indices that
            // were typed in.
            int atomIDA = atomA.GetComponent<AtomInfo>().AtomID;
            int atomIDB = atomB.GetComponent<AtomInfo>().AtomID;
            (int, int) bondKey = (atomIDA <= atomIDB) ? (atomIDA, atomIDB) : (atomIDB, atomIDA);

            displayKey = BuildDisplayKey(atomA, parsedIndexA, atomB, parsedIndexB);

            var list = bondConfigs[molIdx].currentBondTypeList;
            // Clears any earlier entry, visuals and type for this pair first. Adding "2-5, 1" and
            // then "2-5, 2" leaves a single entry with type 2.
            RemoveVisualAndDictIfExists(molIdx, bondKey, displayKey);

            // Assigning Count + 1 keeps the entry indices 1-based and contiguous, because removal
            // renumbers the rest.
            list.Add(new BondEntry { index = list.Count + 1, bondPair = displayKey, type = bondOrder });

            var atomToParentMap = FileIOReader.Instance.AtomToBondParentMaps[molIdx];
            var parentRoot = FileIOReader.Instance.BondsRoots[molIdx].transform;
            // Bonds are placed under the group parent mapped for atomA, or under the molecule's
            // bonds root when atomA has no mapping.
            Transform parent = atomToParentMap.TryGetValue(atomA, out var p) ? p : parentRoot;

            var pos1 = atomA.transform.localPosition;
            var pos2 = atomB.transform.localPosition;

            // 階數 1 / 1.5 / 2 / 3 原樣傳入。
            var newBonds = BondBuilder.CreateBonds(
                pos1, pos2, bondOrder, atomA, atomB,
                parent, FileIOReader.Instance.BondDistanceLists[molIdx], mol.scale
            );

            mol.SetBondType(bondKey, bondOrder, false);
            mol.bondObjects[bondKey] = newBonds;
            CacheBondType(molIdx, bondKey, bondOrder);

            // AddBondsBatch passes false here so that it can send a single update after the whole
            // loop.
            if (requestUpdate)
                FileIOReader.Instance.RequestBondUpdate();

            return true;
        }

        private void AddToList(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            if (!TryParseManualAdd(input, out int parsedIndexA, out int parsedIndexB, out float bondOrder))
            {
                Debug.LogError("格式錯誤，正確格式為：100-50, 2（鍵對是整數；鍵階僅 1 / 1.5 / 2 / 3）");
                return;
            }

            if (!AddBondInternal(parsedIndexA, parsedIndexB, bondOrder, out string displayKey))
                return;

            Debug.Log($"已更新鍵：{displayKey}，新階數：{bondOrder}");
        }

        // 供終端機指令新增「單一」鍵用。
        // 語法：A-B, n    例："2-5, 2" 或 "76-82, 1.5"（n 僅允許 1 / 1.5 / 2 / 3）
        public bool AddBondFromCommand(string input, out string message)
        {
            // Follows the same parse and add path as AddToList, but returns a text message instead
            // of logging it.
            if (string.IsNullOrWhiteSpace(input))
            {
                message = "[Error] bond: empty input. Expected 'bond 100-50, 2'.";
                return false;
            }

            if (!TryParseManualAdd(input, out int parsedIndexA, out int parsedIndexB, out float bondOrder))
            {
                message = "[Error] bond: format must be 'bond A-B, n' (n = 1 / 1.5 / 2 / 3). Example: bond 2-5, 1.5";
                return false;
            }

            if (!AddBondInternal(parsedIndexA, parsedIndexB, bondOrder, out string displayKey))
            {
                message = $"[Error] bond: failed to create {parsedIndexA}-{parsedIndexB}. Check atom indices.";
                return false;
            }

            message = $"[Done] bond {displayKey} = {bondOrder}";
            return true;
        }

        /// <summary>
        /// 批次新增連鍵，只發送一次 RequestBondUpdate()。
        /// 成功數與 displayKey 列表透過輸出參數回傳。
        /// </summary>
        public bool AddBondsBatch(int moleculeIndex, List<(int atomIndexA, int atomIndexB, float bondOrder)> bonds, out string report)
        {
            report = "";
            if (bonds == null || bonds.Count == 0) { report = "[Error] bonds empty."; return false; }

            // The active molecule is switched for the loop because AddBondInternal reads it. The
            // finally block puts back the previous index, even if an exception is thrown.
            int prevIdx = FileIOReader.Instance.ActiveMoleculeIndex;
            int ok = 0, fail = 0;
            var reportLines = new List<string>();

            try
            {
                FileIOReader.Instance.ActiveMoleculeIndex = moleculeIndex;
                foreach (var b in bonds)
                {
                    if (!AddBondInternal(b.atomIndexA, b.atomIndexB, b.bondOrder, out string displayKey, requestUpdate: false))
                    {
                        fail++; reportLines.Add($"[Fail] {b.atomIndexA}-{b.atomIndexB}");
                    }
                    else
                    {
                        ok++; reportLines.Add($"[OK] {displayKey} = {b.bondOrder}");
                    }
                }
            }
            finally
            {
                FileIOReader.Instance.ActiveMoleculeIndex = prevIdx;
            }

            // The update is requested only when at least one bond was created.
            if (ok > 0) FileIOReader.Instance.RequestBondUpdate();

            report = $"[BondBatch] OK={ok}, Fail={fail}\n" + string.Join("\n", reportLines);
            // Returns false on any failure, even though the bonds that succeeded are kept. For
            // example, three bonds with one bad index give "OK=2, Fail=1" and the result false.
            return fail == 0;
        }

        private void RemoveFromList(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            if (!TryParsePair(input, out int parsedIndexA, out int parsedIndexB))
            {
                Debug.LogError("格式錯誤，應為 整數-整數（例如：100-50）");
                return;
            }

            // Uses whichever molecule is active, which RemoveFromBondList1 and RemoveFromBondList2
            // set beforehand.
            int molIdx = FileIOReader.Instance.ActiveMoleculeIndex;
            var mol = FileIOReader.Instance.MoleculeDatas[molIdx];

            if (!mol.atomIndexToObject.TryGetValue(parsedIndexA, out var atomA) ||
                !mol.atomIndexToObject.TryGetValue(parsedIndexB, out var atomB))
            {
                Debug.LogError($"找不到原子索引：{parsedIndexA} 或 {parsedIndexB}");
                return;
            }

            int atomIDA = atomA.GetComponent<AtomInfo>().AtomID;
            int atomIDB = atomB.GetComponent<AtomInfo>().AtomID;
            (int, int) bondKey = (atomIDA < atomIDB) ? (atomIDA, atomIDB) : (atomIDB, atomIDA);

            string displayKey = BuildDisplayKey(atomA, parsedIndexA, atomB, parsedIndexB);

            // Refreshes and logs success only if at least one store actually held this bond.
            if (RemoveVisualAndDictIfExists(molIdx, bondKey, displayKey))
            {
                FileIOReader.Instance.RequestBondUpdate();
                Debug.Log("已刪除鍵：" + displayKey);
            }
            else
            {
                Debug.LogWarning("找不到鍵：" + displayKey);
            }
        }




        // === 解析工具 ===

        // 「A-B, n」(A/B 原子索引、n 為鍵階 1/1.5/2/3)。
        // 鍵對用連字號分隔、鍵階用逗號；以 Split(',') 切兩段，
        // 再交由 TryParsePair 依 '-' 解析原子索引對。
        private static readonly float[] VALID_BOND_TYPES = { 1f, 1.5f, 2f, 3f };

        private static bool TryParseManualAdd(string input, out int idxA, out int idxB, out float order)
        {
            idxA = idxB = 0; order = 0f;
            // "100-50, 2" splits into "100-50" and " 2". Any extra comma, such as "1,5" written as
            // a decimal, gives three parts and fails.
            var parts = input.Split(INPUT_LIST_SEPARATOR); // INPUT_LIST_SEPARATOR 是逗號
            if (parts.Length != 2) return false;
            if (!TryParsePair(parts[0], out idxA, out idxB)) return false;
            // The invariant culture makes the decimal point a dot under any system locale, so
            // "1.5" always parses.
            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out order)) return false;
            bool validBondType = false;
            // The parsed order must approximately equal one of the allowed values. For example,
            // 2.5 is rejected even though it parses.
            for (int i = 0; i < VALID_BOND_TYPES.Length; i++)
            {
                if (Mathf.Approximately(VALID_BOND_TYPES[i], order))
                {
                    validBondType = true;
                    break;
                }
            }
            return validBondType;
        }

        private static bool TryParsePair(string pairText, out int idxA, out int idxB)
        {
            idxA = idxB = 0;
            // "100 - 50" works because int.TryParse accepts surrounding spaces. A negative index
            // such as "-3-5" splits into three parts and is rejected.
            var parts = pairText.Trim().Split(INPUT_PAIR_SEPARATOR);
            if (parts.Length != 2) return false;
            return int.TryParse(parts[0], out idxA) && int.TryParse(parts[1], out idxB);
        }

        private static string BuildDisplayKey(GameObject goA, int fileIdxA, GameObject goB, int fileIdxB)
        {
            // Uses the element from AtomInfo if it is there, and otherwise asks AtomsManager to
            // derive it from the object name.
            string elemA = goA.GetComponent<AtomInfo>()?.Element
                           ?? AtomsManager.Instance.GetElementName(goA.name);
            string elemB = goB.GetComponent<AtomInfo>()?.Element
                           ?? AtomsManager.Instance.GetElementName(goB.name);

            string a = $"{elemA}{fileIdxA}";
            string b = $"{elemB}{fileIdxB}";

            // Ordinal ordering makes the key the same for either input order, but it compares
            // text, not numbers. For example, "C10" sorts before "C9", which gives "C10-C9".
            return (string.Compare(a, b, StringComparison.Ordinal) >= 0)
                ? $"{b}-{a}"
                : $"{a}-{b}";
        }

        /// <summary>
        /// Clears one bond from the entry list, the pooled visuals, the molecule's type table and
        /// the cache. The list entry is matched by displayKey and the rest by the normalized ID
        /// pair. Returns true if any of the first three held the bond.
        /// </summary>
        public bool RemoveVisualAndDictIfExists(int moleculeIndex, (int, int) keyPair, string displayKey)
        {
            bool changed = false;

            var mol = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
            var list = bondConfigs[moleculeIndex].currentBondTypeList;
            var bondObjectsDict = mol.bondObjects;
            var bondDistanceList = FileIOReader.Instance.BondDistanceLists[moleculeIndex];
            var uiTransformMap = BondBuilder.GetBondTransforms(moleculeIndex);

            var normalized = (keyPair.Item1 <= keyPair.Item2) ? keyPair : (keyPair.Item2, keyPair.Item1);
            var entry = list.FirstOrDefault(be => be.bondPair == displayKey);
            if (entry != null)
            {
                list.Remove(entry);
                // Renumbers the remaining entries 1..Count so that the indices stay contiguous
                // after the removal.
                for (int i = 0; i < list.Count; i++) list[i].index = i + 1;
                changed = true;
            }

            if (bondObjectsDict.TryGetValue(normalized, out var bondGos))
            {
                foreach (var bond in bondGos)
                {
                    // Each visual piece goes back to the pool and is also dropped from the
                    // distance list and the transform map, so nothing keeps a reference to a
                    // recycled object.
                    BondPoolManager.Instance.ReturnBond(bond);
                    bondDistanceList.Remove(bond);
                    uiTransformMap.Remove(bond);
                }
                bondObjectsDict.Remove(normalized);
                changed = true;
            }

            if (mol.RemoveBondType(normalized, false))
            {
                changed = true;
            }

            // The cache entry is removed unconditionally, and this does not affect the changed
            // result.
            RemoveCachedBondType(moleculeIndex, normalized);

            return changed;
        }
    }
}
