/*
 * Moves each registered bond cylinder of one molecule under a container named after its atom pair
 * inside that molecule's BondRoot. It reads BondBuilder's registry, reuses BGroup_ children
 * already under BondRoot by name, and takes new containers from BondGroupPoolManager, creating the
 * manager if absent. Containers left without bonds go back to the pool. The two static collections
 * are scratch state shared by GroupBondsByPair and GetOrCreateNamedGroup and cleared on each call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 只負責「分組演算法」：
    /// 把所有 _bondTransformsCylinders 裡的鍵，依照 (startAtom_M, endAtom_M) 歸到同一個 BondRoot 底下的專屬子物件。
    ///
    /// 本版使用 BondGroupPoolManager 建立/回收群組。
    /// </summary>
    public static class BondGrouper
    {
        private static readonly Dictionary<string, Transform> s_existingGroupsByName = new Dictionary<string, Transform>();
        private static readonly HashSet<Transform> s_groupsInUse = new HashSet<Transform>();

        public static void GroupBondsByPair(int moleculeIndex)
        {
            EnsurePoolExists();

            Transform bondRootTransform = FileIOReader.Instance.BondsRoots[moleculeIndex].transform;
            Dictionary<GameObject, (Transform, Transform, TMPro.TextMeshProUGUI)> allBonds = BondBuilder.GetBondTransforms(moleculeIndex);
            // An empty registry returns before any cleanup, so existing groups stay in place.
            if (allBonds == null || allBonds.Count == 0)
                return;

            // 先找出這個 BondRoot 底下原本已存在的群組 (字典存放方便 O(1) 查找)
            s_existingGroupsByName.Clear();
            s_groupsInUse.Clear();

            // Only direct children are scanned; if two share a name, the later one is kept in the
            // lookup.
            foreach (Transform child in bondRootTransform)
            {
                if (child.name.StartsWith("BGroup_"))
                {
                    s_existingGroupsByName[child.name] = child;
                }
            }

            // 根據每一根鍵的原子來源，尋找對應的鍵容器並搬移鍵
            foreach (var kvp in allBonds)
            {
                GameObject bondCylinder = kvp.Key;
                // These transforms are the atoms' own transforms, as cached by
                // BondBuilder.GetAtomVisualTransform.
                var (startAtom, endAtom, _) = kvp.Value;

                // 1. 建立穩定的群組名字
                string groupName = BuildGroupName(startAtom, endAtom);

                // 2. 獲取或池化孵化出對應名字的群組
                Transform groupObj = GetOrCreateNamedGroup(bondRootTransform, groupName);

                // 3. 搬家時保留世界空間原本的位置（保留世界座標，不會歪掉）
                bondCylinder.transform.SetParent(groupObj, true);
                // Marks the group as used so the cleanup below keeps it.
                s_groupsInUse.Add(groupObj);
            }

            // 4. 清理：將目前 BondRoot 底下沒有被重用掛到的空殼群組歸還到池子
            foreach (var kvp in s_existingGroupsByName)
            {
                // A group whose pair no longer has bonds is pooled, which deactivates it and moves
                // it under the pool's holder.
                if (!s_groupsInUse.Contains(kvp.Value))
                {
                    BondGroupPoolManager.Instance.Return(kvp.Value);
                }
            }
        }

        private static string BuildGroupName(Transform startAtom, Transform endAtom)
        {
            // Min and max make the name independent of atom order: atoms with IDs 7 and 3 give
            // BGroup_3-7 either way.
            if (startAtom != null && endAtom != null)
            {
                // 優先使用原子自己的 ID；若無有效 ID 則改用 InstanceID。
                if (startAtom.TryGetComponent<AtomInfo>(out AtomInfo startInfo)
                    && endAtom.TryGetComponent<AtomInfo>(out AtomInfo endInfo))
                {
                    int id1 = startInfo.AtomID;
                    int id2 = endInfo.AtomID;
                    if (id1 > 0 && id2 > 0)
                    {
                        int minID = System.Math.Min(id1, id2);
                        int maxID = System.Math.Max(id1, id2);
                        return $"BGroup_{minID}-{maxID}";
                    }
                }

                // Reached when either atom lacks AtomInfo or has an ID of 0 or less; instance IDs
                // are stable only within one session.
                int instId1 = startAtom.GetInstanceID();
                int instId2 = endAtom.GetInstanceID();
                int minInstID = System.Math.Min(instId1, instId2);
                int maxInstID = System.Math.Max(instId1, instId2);

                return $"BGroup_{minInstID}-{maxInstID}";
            }

            // Every bond with a destroyed or missing atom shares this group.
            return "BGroup_UnGrouped";
        }

        private static void EnsurePoolExists()
        {
            if (BondGroupPoolManager.Instance != null)
                return;

            // AddComponent runs Awake at once on an active object, so Instance is set before the
            // caller uses it.
            GameObject poolGo = new GameObject("BondGroupPoolManager_Auto");
            poolGo.AddComponent<BondGroupPoolManager>();
        }

        private static Transform GetOrCreateNamedGroup(Transform bondRootTransform, string groupName)
        {
            if (s_existingGroupsByName.TryGetValue(groupName, out Transform existingGroup))
                return existingGroup;

            // 從池中拿取一個空位
            Transform groupObj = BondGroupPoolManager.Instance.Get();
            groupObj.name = groupName;

            // 放入目標 BondRoot 下
            groupObj.SetParent(bondRootTransform, false);

            // Registering the new group lets later bonds of the same pair reuse it during this
            // call.
            s_existingGroupsByName[groupName] = groupObj;
            return groupObj;
        }
    }
}
