/*
 * Changes an A-B-C bond angle in a molecule held in MoleculeData by rotating the C side around
 * atom B while A and B stay where they are. BuildAdjacency turns the bondTypes map into an
 * undirected neighbour list. GetRotatableGroupOrSingle runs a breadth-first search that skips the
 * C-B bond to collect C plus every branch hanging off it. TryApplyAngleChangeByRotatingCSide
 * rotates that set through ApplyRotationToGroup. Every read and write uses transform
 * localPosition, so the rotation matches the scene geometry only when the atoms share one parent
 * space. The angle routine measures after each rotation and undoes a turn that moved away from the
 * target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{ 
    public static class AngleMoveUtility
    {
        /// <summary>
        /// 建立 atomIndex 的鄰接表
        /// </summary>
        public static Dictionary<int, List<int>> BuildAdjacency(MoleculeData data)
        {
            // Keys are atom indices; an atom with no positive-order bond never gets a key, and
            // callers read a missing key as having no neighbours.
            Dictionary<int, List<int>> adjacency = new Dictionary<int, List<int>>();

            // A null data or bond map yields an empty dictionary rather than null, so callers can
            // query it without checks.
            if (data == null || data.bondTypes == null)
                return adjacency;

            // Each key is a pair of atom indices in either order, and both directions are
            // recorded, so the result is symmetric.
            foreach (var kv in data.bondTypes)
            {
                int a = kv.Key.Item1;
                int b = kv.Key.Item2;
                float order = kv.Value;

                // bondTypes 中 order <= 0 代表沒鍵
                if (order <= 0f)
                    continue;

                if (!adjacency.ContainsKey(a)) adjacency[a] = new List<int>();
                if (!adjacency.ContainsKey(b)) adjacency[b] = new List<int>();

                // The Contains checks keep each list free of duplicates when a pair appears twice,
                // e.g. as (2,5) and (5,2); each check is a linear scan of that list.
                if (!adjacency[a].Contains(b)) adjacency[a].Add(b);
                if (!adjacency[b].Contains(a)) adjacency[b].Add(a);
            }

            return adjacency;
        }
        /// <summary>
        /// 從 startAtom 出發，做連通分量，但避開指定 edge
        /// </summary>
        public static HashSet<int> GetConnectedComponentWithoutEdge(
    Dictionary<int, List<int>> adjacency,
    int startAtom,
    int ignoreAtomA,
    int ignoreAtomB)
        {
            // The visited set doubles as the result, so startAtom is always in it, even when it
            // has no adjacency entry.
            HashSet<int> visited = new HashSet<int>();
            Queue<int> queue = new Queue<int>();

            visited.Add(startAtom);
            queue.Enqueue(startAtom);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                // Atoms without an entry have no bonds and act as leaves.
                if (!adjacency.TryGetValue(current, out List<int> neighbors))
                    continue;

                for (int i = 0; i < neighbors.Count; i++)
                {
                    int next = neighbors[i];

                    // 這裡是關鍵：避開 B-C 這條 edge
                    bool isIgnoredEdge =
                        (current == ignoreAtomA && next == ignoreAtomB) ||
                        (current == ignoreAtomB && next == ignoreAtomA);

                    if (isIgnoredEdge)
                        continue;

                    // Atoms are marked when queued rather than when dequeued, so each atom enters
                    // the queue at most once and rings terminate.
                    if (visited.Contains(next))
                        continue;

                    visited.Add(next);
                    queue.Enqueue(next);
                }
            }

            return visited;
        }
        /// <summary>
        /// Collects the atoms that move with movingAtomIndex when it swings around pivotAtomIndex:
        /// the moving atom plus each neighbour branch reachable without the moving-pivot bond. For
        /// the chain A-B-C-D-E with pivot B and moving atom C, the result is {C, D, E}. A branch
        /// that reaches the pivot by another route, as in the ring B-C-D-E-B, is dropped whole, so
        /// C there moves alone.
        /// </summary>
        public static HashSet<int> GetRotatableGroupOrSingle(
    MoleculeData data,
    int pivotAtomIndex,
    int movingAtomIndex)
        {
            // The adjacency is rebuilt from bondTypes on every call, so each call costs a pass
            // over all bonds.
            Dictionary<int, List<int>> adjacency = BuildAdjacency(data);
            HashSet<int> result = new HashSet<int> { movingAtomIndex };

            // An atom with no bonds rotates alone.
            if (!adjacency.ContainsKey(movingAtomIndex))
                return result;

            // 遍歷 movingAtom 的所有鄰居
            foreach (int neighbor in adjacency[movingAtomIndex])
            {
                // 只處理非 pivot 的鄰居
                // 例如 A-B-C 時，若 movingAtom 是 C，則 pivot=B
                // C 的鄰居是 B(pivot), D
                // 這裡只會對 D 這類子分支做分量搜尋
                if (neighbor == pivotAtomIndex)
                    continue;

                // 從 neighbor 出發搜尋整個子分支
                // 但「禁止走 movingAtom -> pivot 這條 edge」

                HashSet<int> branch = GetConnectedComponentWithoutEdge(
                    adjacency,
                    neighbor,
                    movingAtomIndex,
                    pivotAtomIndex);

                // 🔧 關鍵：防止 ring / cycle 把 pivot 帶進來
                if (branch.Contains(pivotAtomIndex))
                    continue;

                // Branches from two neighbours that are bonded to each other overlap; the union
                // keeps each atom once.
                result.UnionWith(branch);
            }

            return result;
        }
        /// <summary>
        /// 旋轉單一 atom 繞 pivotAtomIndex
        /// </summary>
        public static void RotateSingleAtomAroundPivot(MoleculeData data, int atomIndex, int pivotAtomIndex, Quaternion rotation)
        {
            // A missing map, a missing index or a destroyed object makes this a silent no-op.
            if (data == null || data.atomIndexToObject == null)
                return;

            GameObject atomObj;
            if (!data.atomIndexToObject.TryGetValue(atomIndex, out atomObj))
                return;

            GameObject pivotObj;
            if (!data.atomIndexToObject.TryGetValue(pivotAtomIndex, out pivotObj))
                return;

            if (atomObj == null || pivotObj == null)
                return;

            Vector3 pivotLocalPos = pivotObj.transform.localPosition;
            Vector3 offset = atomObj.transform.localPosition - pivotLocalPos;

            // The offset from the pivot is rotated and added back, so the distance to the pivot is
            // unchanged: offset (1,0,0) under a 90-degree turn about +Z becomes (0,1,0).
            atomObj.transform.localPosition = pivotLocalPos + (rotation * offset);
        }
        /// <summary>
        /// 旋轉一整個 atom group 繞 pivotAtomIndex
        /// </summary>
        public static void RotateAtomGroupAroundPivot(MoleculeData data, HashSet<int> atomGroup, int pivotAtomIndex, Quaternion rotation)
        {
            if (data == null || data.atomIndexToObject == null || atomGroup == null)
                return;

            GameObject pivotObj;
            if (!data.atomIndexToObject.TryGetValue(pivotAtomIndex, out pivotObj))
                return;

            if (pivotObj == null)
                return;

            // The pivot position is read once before the loop. If the group contains the pivot,
            // its offset is zero and it stays put, so the cached value remains valid.
            Vector3 pivotLocalPos = pivotObj.transform.localPosition;

            foreach (int atomIndex in atomGroup)
            {
                GameObject atomObj;
                // Atoms missing from the map, or destroyed, are skipped instead of aborting the
                // rest of the group.
                if (!data.atomIndexToObject.TryGetValue(atomIndex, out atomObj))
                    continue;

                if (atomObj == null)
                    continue;

                Vector3 localOffset = atomObj.transform.localPosition - pivotLocalPos;
                atomObj.transform.localPosition = pivotLocalPos + (rotation * localOffset);
            }
        }
        /// <summary>
        /// 固定 A-B 鍵長不變，
        /// 只能動 C 這一側的 atom（包含 C 本身）。
        /// 透過以 B 為中心、繞 A-B-C 平面的法向量旋轉 C 側，
        /// 來完成 A-B-C 夾角改變。
        /// </summary>
        public static bool TryApplyAngleChangeByRotatingCSide(
    MoleculeData data,
    int atomA,
    int atomB,
    int atomC,
    float targetAngle,
    int bendDirection)
        {
            // Requested angles outside 0 to 180 degrees are clamped; e.g. 200 becomes 180.
            targetAngle = UnityEngine.Mathf.Clamp(targetAngle, 0f, 180f);

            if (data == null || data.atomIndexToObject == null)
                return false;

            UnityEngine.GameObject atomAObj, atomBObj, atomCObj;

            if (!data.atomIndexToObject.TryGetValue(atomA, out atomAObj)) return false;
            if (!data.atomIndexToObject.TryGetValue(atomB, out atomBObj)) return false;
            if (!data.atomIndexToObject.TryGetValue(atomC, out atomCObj)) return false;

            if (atomAObj == null || atomBObj == null || atomCObj == null)
                return false;

            UnityEngine.Vector3 aPos = atomAObj.transform.localPosition;
            UnityEngine.Vector3 bPos = atomBObj.transform.localPosition;
            UnityEngine.Vector3 cPos = atomCObj.transform.localPosition;

            UnityEngine.Vector3 ba = aPos - bPos;
            UnityEngine.Vector3 bc = cPos - bPos;

            // If A or C sits on top of B there is no direction to measure or rotate from, so the
            // call fails.
            if (ba.sqrMagnitude < 0.000001f || bc.sqrMagnitude < 0.000001f)
                return false;

            float currentAngle = AngleCalculator.AngleDegrees(aPos, bPos, cPos);
            // The delta is signed: opening from 90 to 120 gives +30, and closing from 120 to 90
            // gives -30.
            float deltaAngle = targetAngle - currentAngle;

            // An angle already within 0.0001 degrees of the target counts as success, and nothing
            // moves.
            if (UnityEngine.Mathf.Abs(deltaAngle) < 0.0001f)
                return true;

            // The cross product of BC and BA is normal to the A-B-C plane. Turning C about it
            // around B changes only the angle and keeps the B-C distance.
            UnityEngine.Vector3 rotationAxis =
                UnityEngine.Vector3.Cross(bc.normalized, ba.normalized);

            // When A, B and C are nearly collinear (an angle near 0 or 180) there is no plane, so
            // a perpendicular built from world axes is used instead. bendDirection matters only
            // here, where it flips which way C bends.
            if (rotationAxis.sqrMagnitude < 0.000001f)
            {
                rotationAxis = GetFallbackAxis(bc.normalized);

                if (bendDirection < 0)
                    rotationAxis = -rotationAxis;

                // GetFallbackAxis returns zero only for a zero input, which the earlier length
                // check already rules out.
                if (rotationAxis.sqrMagnitude < 0.000001f)
                    return false;
            }

            rotationAxis.Normalize();

            // B is the pivot and C the moving atom. Any branch of C that leads back to B is
            // excluded, so when A is bonded to B, A never moves.
            HashSet<int> rotatable = GetRotatableGroupOrSingle(data, atomB, atomC);
            if (rotatable == null || rotatable.Count == 0)
                return false;

            // These positions are a snapshot taken so that the first rotation can be undone
            // exactly.
            Dictionary<int, UnityEngine.Vector3> originalPositions =
                new Dictionary<int, UnityEngine.Vector3>();

            foreach (int atomIndex in rotatable)
            {
                UnityEngine.GameObject obj;
                if (data.atomIndexToObject.TryGetValue(atomIndex, out obj) && obj != null)
                    originalPositions[atomIndex] = obj.transform.localPosition;
            }
            // This is the size of the intended change, used as the yardstick for whether the first
            // rotation helped.
            float usedAngle = UnityEngine.Mathf.Abs(deltaAngle);
            // ===== 第一次：正向 =====
            ApplyRotationToGroup(
                data,
                rotatable,
                atomB,
                UnityEngine.Quaternion.AngleAxis(deltaAngle, rotationAxis)
            );

            aPos = atomAObj.transform.localPosition;
            bPos = atomBObj.transform.localPosition;
            cPos = atomCObj.transform.localPosition;

            float firstResult = AngleCalculator.AngleDegrees(aPos, bPos, cPos);


            // A turn in the wrong direction leaves a larger error than the starting change. For
            // example, with a target of 120 from 90, landing on 60 gives an error of 60, which is
            // more than 30. In that case the snapshot is restored and the same angle is applied
            // about the reversed axis.
            if (UnityEngine.Mathf.Abs(targetAngle - firstResult) > usedAngle)
            { 
                // 回復
                foreach (var kvp in originalPositions)
                {
                    UnityEngine.GameObject obj;
                    if (data.atomIndexToObject.TryGetValue(kvp.Key, out obj) && obj != null)
                        obj.transform.localPosition = kvp.Value;
                }

                ApplyRotationToGroup(
                    data,
                    rotatable,
                    atomB,
                    UnityEngine.Quaternion.AngleAxis(deltaAngle, -rotationAxis)
                );

                aPos = atomAObj.transform.localPosition;
                bPos = atomBObj.transform.localPosition;
                cPos = atomCObj.transform.localPosition;
            }

            // ===== 🔥 Fine Tune：逼近目標角度 =====

            const float eps = 0.01f;

            // A single corrective pass handles any leftover error above 0.01 degrees. It uses a
            // fresh plane normal taken from the moved positions.
            float residual = targetAngle - AngleCalculator.AngleDegrees(aPos, bPos, cPos);

            if (UnityEngine.Mathf.Abs(residual) > eps)
            {
                UnityEngine.Vector3 ba2 = aPos - bPos;
                UnityEngine.Vector3 bc2 = cPos - bPos;

                if (ba2.sqrMagnitude < 0.000001f || bc2.sqrMagnitude < 0.000001f)
                    return false;

                UnityEngine.Vector3 axis =
                    UnityEngine.Vector3.Cross(bc2.normalized, ba2.normalized);

                // If the first rotation left A, B and C collinear, there is no plane to fine-tune
                // in, and false is returned even though the group has already moved.
                if (axis.sqrMagnitude < 0.000001f)
                    return false;

                axis.Normalize();

                // 記錄
                Dictionary<int, UnityEngine.Vector3> original =
                    new Dictionary<int, UnityEngine.Vector3>();

                foreach (int idx in rotatable)
                {
                    UnityEngine.GameObject obj;
                    if (data.atomIndexToObject.TryGetValue(idx, out obj) && obj != null)
                        original[idx] = obj.transform.localPosition;
                }

                // 微調
                ApplyRotationToGroup(
                    data,
                    rotatable,
                    atomB,
                    UnityEngine.Quaternion.AngleAxis(residual, axis)
                );

                aPos = atomAObj.transform.localPosition;
                bPos = atomBObj.transform.localPosition;
                cPos = atomCObj.transform.localPosition;

                float newAngle = AngleCalculator.AngleDegrees(aPos, bPos, cPos);

                // This is the same direction test as before, measured against the residual; the
                // reversed attempt is kept without being measured again.
                if (UnityEngine.Mathf.Abs(targetAngle - newAngle) > UnityEngine.Mathf.Abs(residual))
                {
                    foreach (var kvp in original)
                    {
                        UnityEngine.GameObject obj;
                        if (data.atomIndexToObject.TryGetValue(kvp.Key, out obj) && obj != null)
                            obj.transform.localPosition = kvp.Value;
                    }

                    // 換方向
                    ApplyRotationToGroup(
                        data,
                        rotatable,
                        atomB,
                        UnityEngine.Quaternion.AngleAxis(residual, -axis)
                    );

                    aPos = atomAObj.transform.localPosition;
                    bPos = atomBObj.transform.localPosition;
                    cPos = atomCObj.transform.localPosition;
                }
            }

            // True means the group was rotated and at most one correction was applied; the final
            // angle is not compared with eps.
            return true;
        }



        /// <summary>
        /// Returns a unit vector perpendicular to dir: the cross product with world up, or with
        /// world right when dir is vertical. For example, dir (1,0,0) gives (0,0,1).
        /// </summary>
        private static UnityEngine.Vector3 GetFallbackAxis(UnityEngine.Vector3 dir)
        {
            UnityEngine.Vector3 up = UnityEngine.Vector3.Cross(dir, UnityEngine.Vector3.up);

            if (up.sqrMagnitude > 0.000001f)
                return up.normalized;

            UnityEngine.Vector3 right = UnityEngine.Vector3.Cross(dir, UnityEngine.Vector3.right);

            if (right.sqrMagnitude > 0.000001f)
                return right.normalized;

            return UnityEngine.Vector3.zero;
        }
        /// <summary>
        /// Sends a one-atom group to the single-atom rotation and larger groups to the group
        /// rotation; both apply the same rotate-about-pivot math to local positions.
        /// </summary>
        private static void ApplyRotationToGroup(
    MoleculeData data,
    HashSet<int> atomGroup,
    int pivotAtomIndex,
    UnityEngine.Quaternion rotation)
        {
            if (atomGroup == null || atomGroup.Count == 0)
                return;

            // 單一原子：直接繞 pivot 旋轉該原子
            if (atomGroup.Count == 1)
            {
                foreach (int atomIndex in atomGroup)
                {
                    RotateSingleAtomAroundPivot(data, atomIndex, pivotAtomIndex, rotation);
                    break; // 只會有一個
                }
                return;
            }

            // 一般分支旋轉
            RotateAtomGroupAroundPivot(data, atomGroup, pivotAtomIndex, rotation);
        }
    }
}
