/*
 * Lists every bond angle of one molecule. Bonds with a positive type value become an undirected
 * adjacency map. Each atom with two or more neighbours then contributes one BondedAngleInfo per
 * unordered pair of neighbours, with that atom as the vertex. Angles are measured in degrees from
 * the current world positions of the atoms' GameObjects, and element symbols come from the parsed
 * atom list through GetAtomElement. The result is a new list with every entry unselected; missing
 * bond types or a missing atom-to-object map give an empty list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class AngleBuilder
    {
        public static List<BondedAngleInfo> BuildAllAngles(MoleculeData data, int moleculeIndex)
        {
            List<BondedAngleInfo> list = new List<BondedAngleInfo>();
            {
                if (data == null || data.bondTypes == null || data.bondTypes.Count == 0)
                {
                    return list;
                }
                if (data.atomIndexToObject == null || data.atomIndexToObject.Count == 0)
                {
                    return list;
                }
                // Each bond is added in both directions, so an atom's list holds every atom it is
                // bonded to; if a pair is keyed both as (a, b) and as (b, a), the neighbour
                // appears twice and its angles repeat.
                Dictionary<int, List<int>> adjacency = new Dictionary<int, List<int>>();
                foreach (KeyValuePair<(int, int), float> bondType in data.bondTypes)
                {
                    int a = bondType.Key.Item1;
                    int b = bondType.Key.Item2;
                    // Bonds whose type value is zero or negative are left out of the graph.
                    if (!(bondType.Value <= 0f))
                    {
                        if (!adjacency.ContainsKey(a))
                        {
                            adjacency[a] = new List<int>();
                        }
                        if (!adjacency.ContainsKey(b))
                        {
                            adjacency[b] = new List<int>();
                        }
                        adjacency[a].Add(b);
                        adjacency[b].Add(a);
                    }
                }
                { foreach (KeyValuePair<int, List<int>> entry in adjacency)
                    {
                        int idB = entry.Key;
                        List<int> neighbors = entry.Value;
                        // A vertex needs at least two neighbours to form an angle, so terminal
                        // atoms are skipped.
                        if (neighbors.Count < 2)
                        {
                            continue;
                        }
                        // Sorting makes A always the lower index of each pair: vertex 5 with
                        // neighbours [9, 2, 7] yields (2,5,7), (2,5,9) and (7,5,9), and in general
                        // n neighbours give n(n-1)/2 angles.
                        neighbors.Sort();
                        for (int i = 0; i < neighbors.Count - 1; i++)
                        {
                            for (int j = i + 1; j < neighbors.Count; j++)
                            {
                                int idA = neighbors[i];
                                int idC = neighbors[j];
                                // A triplet is dropped if any of its three atoms has no GameObject
                                // in the map.
                                if (data.atomIndexToObject.TryGetValue(idA, out var objA) && data.atomIndexToObject.TryGetValue(idB, out var objB) && data.atomIndexToObject.TryGetValue(idC, out var objC))
                                {
                                    Vector3 dirBA = (objA.transform.position - objB.transform.position).normalized;
                                    Vector3 dirBC = (objC.transform.position - objB.transform.position).normalized;
                                    // Vector3.Angle gives the unsigned angle between the two bond
                                    // directions, from 0 to 180 degrees.
                                    float angle = Vector3.Angle(dirBA, dirBC);
                                    string elementA = GetAtomElement(data, idA);
                                    string elementB = GetAtomElement(data, idB);
                                    string elementC = GetAtomElement(data, idC);
                                    // Names join element and index, so "O" and 7 give "O7", or
                                    // "?7" when the element is not found.
                                    BondedAngleInfo info = new BondedAngleInfo
                                    {
                                        moleculeIndex = moleculeIndex,
                                        atomA = idA,
                                        atomB = idB,
                                        atomC = idC,
                                        atomAElement = elementA,
                                        atomBElement = elementB,
                                        atomCElement = elementC,
                                        atomAName = elementA + idA,
                                        atomBName = elementB + idB,
                                        atomCName = elementC + idC,
                                        angle = angle,
                                        isSelected = false
                                    };
                                    list.Add(info);
                                }
                            }
                        }
                    } }
                return list;
            }
        }

        /// <summary>
        /// Scans the parsed atom list linearly and returns the element of the first atom whose
        /// index matches, or "?" when the data, the list or a match is missing; it runs three times
        /// per triplet.
        /// </summary>
        private static string GetAtomElement(MoleculeData data, int atomIndex)
        {
            if (data == null)
            {
                return "?";
            }
            if (data.MoleculeParsedAtomList == null)
            {
                return "?";
            }
            for (int i = 0; i < data.MoleculeParsedAtomList.Count; i++)
            {
                Atom atom = data.MoleculeParsedAtomList[i];
                if (atom.index == atomIndex)
                {
                    return atom.element;
                }
            }
            return "?";
        }
    }
}
