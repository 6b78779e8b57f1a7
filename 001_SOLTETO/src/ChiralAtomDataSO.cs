/*
 * Holds a hand-edited table of molecules, each with three atom numbers, and answers name lookups
 * through a case-insensitive dictionary built from that table. The dictionary is built on the
 * first query, or again whenever it is still empty. Edits to the list after a successful build are
 * not seen until BuildLookup runs again.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ChiralAtomDataSO", menuName = "ScriptableObjects/ChiralAtomDataSO")]
public class ChiralAtomDataSO : ScriptableObject
{
    [Header("Molecule Table")]
    public List<ChiralMoleculeData> molecules = new List<ChiralMoleculeData>();

    private Dictionary<string, ChiralMoleculeData> _moleculeLookup;

    [System.Serializable]
    public class ChiralMoleculeData
    {
        public string MoleculeName;
        public int AtomNumberA;
        public int AtomNumberB;
        public int AtomNumberC;
    }

    public void BuildLookup()
    {
        // OrdinalIgnoreCase makes "Water" and "WATER" the same key, so the second of those is
        // treated as a duplicate.
        _moleculeLookup = new Dictionary<string, ChiralMoleculeData>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var data in molecules)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.MoleculeName))
                continue;

            // The first entry with a given name wins; later ones are only logged.
            if (!_moleculeLookup.ContainsKey(data.MoleculeName))
            {
                _moleculeLookup.Add(data.MoleculeName, data);
            }
            else
            {
                Debug.LogWarning("[ChiralAtomDataSO] 發現重複的分子名稱: " + data.MoleculeName);
            }
        }
    }

    public bool TryGetAtomicNumbers(string moleculeName, out int atomA, out int atomB, out int atomC)
    {
        // -1 is what callers get back on every false return.
        atomA = -1;
        atomB = -1;
        atomC = -1;

        if (string.IsNullOrWhiteSpace(moleculeName))
            return false;

        // An empty table leaves the dictionary empty, so it is rebuilt on every call.
        if (_moleculeLookup == null || _moleculeLookup.Count == 0)
            BuildLookup();

        if (_moleculeLookup.TryGetValue(moleculeName, out ChiralMoleculeData data))
        {
            atomA = data.AtomNumberA;
            atomB = data.AtomNumberB;
            atomC = data.AtomNumberC;
            return true;
        }

        Debug.LogWarning("[ChiralAtomDataSO] 找不到分子名稱: " + moleculeName);
        return false;
    }
}
