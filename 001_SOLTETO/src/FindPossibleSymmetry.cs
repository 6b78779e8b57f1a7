/*
 * Finds candidate symmetric atom pairs in the molecule that FileIOReader marks as active.
 * FindSymmetryFunc takes the parsed atoms and computes their mass-weighted center, using masses
 * from the shared element data. It stores each atom's offset from that center on the molecule data
 * and passes those offsets to FindPossiblePair. That method pairs atoms of the same element whose
 * distances from the center agree within 0.1, without testing any particular symmetry operation.
 * CheckPairs is a stricter inversion test against the live atom objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALNORIO.SOLTETO;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

public class FindPossibleSymmetry : MonoBehaviour
{
    public static FindPossibleSymmetry Instance { get; private set; }
    
    private void Awake()
    {
        // Every Awake overwrites Instance, so the last copy to wake is the one other code reaches.
        Instance = this;
    }

    void Start()
    {
        
    }

    void Update()
    {
        
    }
    
    private Vector3 FindCenterOfMass(IReadOnlyList<Atom> atoms)
    {
        ChemicalElementsDataSO chemicalElements = AtomsManager.Instance._chemicalElementsData;
        
        float totalMass = 0.0f;
        Vector3 massPositionSum = Vector3.zero;

        for (int i = 0; i < atoms.Count; i++)
        {
            float atomicMass = chemicalElements.GetAtomicMass(atoms[i].element);
            massPositionSum += atomicMass * atoms[i].position;
            totalMass += atomicMass;
        }
        
        // Each position is weighted by its element's mass, so a heavy atom pulls the center toward
        // itself. An empty list gives 0/0 and a NaN vector.
        return massPositionSum / totalMass;
    }

    public List<(int, int)> FindPossiblePair(GameObject molecule, List<(string, Vector3)> atomList)
    {
        float tol = 0.1f;
        List<(int, int)> possiblePairsInfo = new List<(int, int)>();
        var atomDistanceMap = new Dictionary<string, List<(int index, float distance)>>();
        
        //判分子中相同元素、相同distance的原子
        for (int i = 0; i < atomList.Count; i++)
        {
            var (element, position) = atomList[i];
            float distance = position.magnitude;

            if (!atomDistanceMap.ContainsKey(element))
            {
                atomDistanceMap[element] = new List<(int, float)>();
            }
            
            // Indices are stored 1-based: the first atom in the list is recorded as 1.
            atomDistanceMap[element].Add((i + 1, distance)); 
        }
        
        //搜集成對原子，不判斷是否有特定對稱性
        foreach (var kvp in atomDistanceMap)
        {
            int count = kvp.Value.Count;
            var entryList = kvp.Value;
            
            for (int a = 0; a < count; a++)
            {
                // b starts after a, so each pair is listed once with the earlier atom first.
                // Matching is not transitive: distances 1.00, 1.08 and 1.16 pair the first two and
                // the last two, but not the first and third.
                for (int b = a + 1; b < count; b++)
                {
                    if (Mathf.Abs(entryList[a].distance - entryList[b].distance) <= tol)
                    {
                        possiblePairsInfo.Add((entryList[a].index, entryList[b].index));
                    }
                }
            }
        }

        return possiblePairsInfo;
    }
    
    public List<(int, int)> FindSymmetryFunc()
    {
        var ioReader = FileIOReader.Instance;
        MoleculeData moleculeData = ioReader.MoleculeDatas[ioReader.ActiveMoleculeIndex];
        MoleculeConfig moleculeConfig = ioReader.MoleculeConfigs[ioReader.ActiveMoleculeIndex];
        
        var atomList = moleculeData.MoleculeParsedAtomList;
        Vector3 centerOfMass = FindCenterOfMass(atomList);

        // The list is replaced on each call, so it reflects the center computed just above.
        moleculeData.atomLocateMassCenterList = new List<(string, Vector3)>(atomList.Count);

        for (int i = 0; i < atomList.Count; i++)
        {
            Vector3 locFromCentriod = atomList[i].position - centerOfMass;
            moleculeData.atomLocateMassCenterList.Add((atomList[i].element, locFromCentriod));
        }
        
        return FindPossiblePair(moleculeConfig.molecules, moleculeData.atomLocateMassCenterList);
    }

    private void CheckPairs(List<(int, int)> possiblePair, Vector3 centroid)
    {
        var ioReader = FileIOReader.Instance;
        MoleculeData moleculeData = ioReader.MoleculeDatas[ioReader.ActiveMoleculeIndex];
        
        float tol = 0.1f;
        
        foreach (var (i, j) in possiblePair)
        {
            Transform objA = moleculeData.atomIndexToObject[i].transform;
            Transform objB = moleculeData.atomIndexToObject[j].transform;
            
            Vector3 locA = objA.position - centroid;
            Vector3 locB = objB.position - centroid;
            
            // A pair passes only if B sits where A lands after inversion through the centroid,
            // within 0.1 world units. For example, A at (1,0,0) and B at (-1,0.05,0) from the
            // centroid pass.
            if (Vector3.Distance(-locA, locB) < tol)
            {
                Debug.Log($"Symmetric pair: {i} - {j}");
            }
            else
            {
                Debug.Log($"Not symmetric: {i} - {j}");
            }
        }
    }
}
