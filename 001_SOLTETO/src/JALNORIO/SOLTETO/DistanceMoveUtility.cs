/*
 * Changes the distance between two atoms by moving whole groups of atoms along the line joining
 * them. BuildAdjacency turns the bondTypes keys into an undirected graph. Two breadth-first
 * searches then decide which atoms travel with each end: one skips a single edge, the other skips
 * a single node. TryApplyDistanceChange chooses the groups and hands each one to MoveByAtomGroup
 * with half the distance change. All positions are local positions of the atom objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class DistanceMoveUtility
    {
        /// <summary>
        /// Atoms with no bond entry do not appear as keys. The Contains checks keep each neighbour
        /// listed once, even if a pair appears twice.
        /// </summary>
        public static Dictionary<int, List<int>> BuildAdjacency(MoleculeData data)
        {
            var adjacency = new Dictionary<int, List<int>>();

            if (data == null || data.bondTypes == null)
            {
                return adjacency;
            }

            foreach (var kv in data.bondTypes)
            {
                int a = kv.Key.Item1;
                int b = kv.Key.Item2;

                if (!adjacency.ContainsKey(a))
                {
                    adjacency[a] = new List<int>();
                }

                if (!adjacency.ContainsKey(b))
                {
                    adjacency[b] = new List<int>();
                }

                if (!adjacency[a].Contains(b))
                {
                    adjacency[a].Add(b);
                }

                if (!adjacency[b].Contains(a))
                {
                    adjacency[b].Add(a);
                }
            }

            return adjacency;
        }

        /// <summary>
        /// Breadth-first search from startAtom that never crosses the single edge between the two
        /// ignore atoms, in either direction. If the ignore atoms are still linked by another path,
        /// the result contains both of them. The result always contains startAtom, even if it has
        /// no bonds.
        /// </summary>
        public static HashSet<int> GetConnectedComponentWithoutEdge(
            Dictionary<int, List<int>> adjacency,
            int startAtom,
            int ignoreAtomA,
            int ignoreAtomB)
        {
            var visited = new HashSet<int>();
            var queue = new Queue<int>();

            visited.Add(startAtom);
            queue.Enqueue(startAtom);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                if (!adjacency.TryGetValue(current, out List<int> neighbors))
                {
                    continue;
                }

                for (int i = 0; i < neighbors.Count; i++)
                {
                    int next = neighbors[i];

                    bool isIgnoredEdge =
                        (current == ignoreAtomA && next == ignoreAtomB) ||
                        (current == ignoreAtomB && next == ignoreAtomA);

                    if (isIgnoredEdge)
                    {
                        continue;
                    }

                    if (!visited.Contains(next))
                    {
                        visited.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }

            return visited;
        }

        /// <summary>
        /// Breadth-first search that never steps into ignoreNode, collecting everything reachable
        /// from startAtom around it.
        /// </summary>
        public static HashSet<int> GetConnectedComponentWithoutNode(
            Dictionary<int, List<int>> adjacency,
            int startAtom,
            int ignoreNode)
        {
            var visited = new HashSet<int>();
            var queue = new Queue<int>();

            visited.Add(startAtom);
            queue.Enqueue(startAtom);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                if (!adjacency.TryGetValue(current, out List<int> neighbors))
                {
                    continue;
                }

                for (int i = 0; i < neighbors.Count; i++)
                {
                    int next = neighbors[i];

                    if (next == ignoreNode)
                    {
                        continue;
                    }

                    if (!visited.Contains(next))
                    {
                        visited.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }

            return visited;
        }

        /// <summary>
        /// Adds the same offset to each listed atom; indices with no object, or a destroyed one,
        /// are skipped.
        /// </summary>
        public static void MoveByAtomGroup(
            MoleculeData data,
            HashSet<int> atomGroup,
            Vector3 delta)
        {
            if (data == null || data.atomIndexToObject == null || atomGroup == null)
            {
                return;
            }

            foreach (int atomIndex in atomGroup)
            {
                if (!data.atomIndexToObject.TryGetValue(atomIndex, out GameObject atomObj))
                {
                    continue;
                }

                if (atomObj == null)
                {
                    continue;
                }

                atomObj.transform.localPosition += delta;
            }
        }

        /// <summary>
        /// Returns false when either atom object is missing or the two atoms nearly coincide, since
        /// the direction would be undefined. Example: A at (0,0,0), B at (1,0,0), target 1.4. Then
        /// delta is 0.4 and the unit direction is (1,0,0). A's side moves by -0.2 and B's side by
        /// +0.2, giving a new separation of 1.4.
        /// </summary>
        public static bool TryApplyDistanceChange(
            MoleculeData data,
            int atomA,
            int atomB,
            float targetDistance)
        {
            if (data == null || data.atomIndexToObject == null)
            {
                return false;
            }

            if (!data.atomIndexToObject.TryGetValue(atomA, out GameObject objA))
            {
                return false;
            }

            if (!data.atomIndexToObject.TryGetValue(atomB, out GameObject objB))
            {
                return false;
            }

            if (objA == null || objB == null)
            {
                return false;
            }

            Vector3 posA = objA.transform.localPosition;
            Vector3 posB = objB.transform.localPosition;

            Vector3 direction = posB - posA;
            float currentDistance = direction.magnitude;

            if (currentDistance <= 0.0001f)
            {
                return false;
            }

            var adjacency = BuildAdjacency(data);

            float delta = targetDistance - currentDistance;
            Vector3 unitDirection = direction.normalized;

            HashSet<int> groupA = GetConnectedComponentWithoutEdge(
                adjacency,
                startAtom: atomA,
                ignoreAtomA: atomA,
                ignoreAtomB: atomB);

            // B can be reached from A without the direct A–B edge only if another path links them,
            // as in a ring.
            bool hasClosedRing = groupA.Contains(atomB);

            if (hasClosedRing)
            {
                // In the ring case, moveSideA holds the bonded atoms not reachable from B without
                // passing A, which is A plus whatever hangs only off A; moveSideB mirrors that for
                // B. Other ring atoms appear in neither set and stay put. Bonded atoms outside A
                // and B's structure fall into both sets, get deltaA then deltaB, and so shift by
                // zero overall.
                HashSet<int> groupBOutside = GetConnectedComponentWithoutNode(
                    adjacency,
                    startAtom: atomB,
                    ignoreNode: atomA);

                HashSet<int> groupAOutside = GetConnectedComponentWithoutNode(
                    adjacency,
                    startAtom: atomA,
                    ignoreNode: atomB);

                HashSet<int> moveSideA = new HashSet<int>();
                HashSet<int> moveSideB = new HashSet<int>();

                foreach (int atom in adjacency.Keys)
                {
                    if (!groupBOutside.Contains(atom))
                    {
                        moveSideA.Add(atom);
                    }

                    if (!groupAOutside.Contains(atom))
                    {
                        moveSideB.Add(atom);
                    }
                }

                Vector3 deltaA = -unitDirection * (delta * 0.5f);
                Vector3 deltaB = unitDirection * (delta * 0.5f);

                MoveByAtomGroup(data, moveSideA, deltaA);
                MoveByAtomGroup(data, moveSideB, deltaB);

                return true;
            }

            // Without a second path, removing the A–B edge splits the structure in two. Each half
            // moves half the distance change, so the bond's midpoint stays fixed.
            HashSet<int> groupB = GetConnectedComponentWithoutEdge(
                adjacency,
                startAtom: atomB,
                ignoreAtomA: atomA,
                ignoreAtomB: atomB);

            Vector3 moveDeltaA = -unitDirection * (delta * 0.5f);
            Vector3 moveDeltaB = unitDirection * (delta * 0.5f);

            MoveByAtomGroup(data, groupA, moveDeltaA);
            MoveByAtomGroup(data, groupB, moveDeltaB);

            return true;
        }
    }
}
