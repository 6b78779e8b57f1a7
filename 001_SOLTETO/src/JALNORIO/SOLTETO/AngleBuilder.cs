using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class AngleBuilder
    {
        /// <summary>
        /// Lists every angle A-B-C where B is bonded to both A and C; returns an empty list, never
        /// null, when there are no bonds or no atom objects.
        /// </summary>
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
                Dictionary<int, List<int>> dictionary = new Dictionary<int, List<int>>();
                // Builds an undirected adjacency list; bonds whose value is zero or negative are
                // treated as absent.
                foreach (KeyValuePair<(int, int), float> bondType in data.bondTypes)
                {
                    int a = bondType.Key.Item1;
                    int b = bondType.Key.Item2;
                    if (!(bondType.Value <= 0f))
                    {
                        // Both ends get an entry so each atom can act as the middle of an angle.
                        if (!dictionary.ContainsKey(a))
                        {
                            dictionary[a] = new List<int>();
                        }
                        if (!dictionary.ContainsKey(b))
                        {
                            dictionary[b] = new List<int>();
                        }
                        dictionary[a].Add(b);
                        dictionary[b].Add(a);
                    }
                }
                { foreach (KeyValuePair<int, List<int>> item in dictionary)
                    {
                        int key = item.Key;
                        List<int> value = item.Value;
                        // An atom with fewer than two neighbours is the middle of no angle.
                        if (value.Count < 2)
                        {
                            continue;
                        }
                        // Sorting makes atomA always the lower index, so each triple appears once
                        // in a stable order, e.g. neighbours {9, 4, 7} of atom 5 give 4-5-7,
                        // 4-5-9, 7-5-9.
                        value.Sort();
                        for (int i = 0; i < value.Count - 1; i++)
                        {
                            for (int j = i + 1; j < value.Count; j++)
                            {
                                int num = value[i];
                                int num2 = value[j];
                                // Triples with any atom lacking a scene object are skipped instead
                                // of failing.
                                if (data.atomIndexToObject.TryGetValue(num, out var value2) && data.atomIndexToObject.TryGetValue(key, out var value3) && data.atomIndexToObject.TryGetValue(num2, out var value4))
                                {
                                    Vector3 normalized = (value2.transform.position - value3.transform.position).normalized;
                                    Vector3 normalized2 = (value4.transform.position - value3.transform.position).normalized;
                                    // Measured from current world positions, in degrees from 0 to
                                    // 180.
                                    float num3 = Vector3.Angle(normalized, normalized2);
                                    string atomElement = GetAtomElement(data, num);
                                    string atomElement2 = GetAtomElement(data, key);
                                    string atomElement3 = GetAtomElement(data, num2);
                                    BondedAngleInfo item2 = new BondedAngleInfo
                                    {
                                        moleculeIndex = moleculeIndex,
                                        atomA = num,
                                        atomB = key,
                                        atomC = num2,
                                        atomAElement = atomElement,
                                        atomBElement = atomElement2,
                                        atomCElement = atomElement3,
                                        atomAName = atomElement + num,
                                        atomBName = atomElement2 + key,
                                        atomCName = atomElement3 + num2,
                                        angle = num3,
                                        isSelected = false
                                    };
                                    list.Add(item2);
                                }
                            }
                        }
                    } }
                return list;
            }
        }

        /// <summary>
        /// Linear scan per call, so building all angles costs atoms times angles; "?" marks an
        /// unknown index or missing atom list.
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
