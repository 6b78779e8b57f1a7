/*
 * Serializable containers for a loaded molecule. MoleculeConfig bundles scene references, and
 * VibrationMode holds one normal mode. MoleculeData holds the parsed atom list, the bond-type
 * table and many lookup tables keyed by atom index or time. Changes to atoms and bond types made
 * through its methods are announced on two events. Bond keys are stored with the smaller atom
 * index first, so (5,2) and (2,5) name the same bond.
 */
using System;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Transformers;
using System.Collections;
using System.Collections.Generic;
using Sirenix.OdinInspector;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Plain bundle of scene references for grabbing, rotating, colliders, axis and ghost objects;
    /// it holds no logic.
    /// </summary>
    [Serializable]
    public class MoleculeConfig
    {
        public XRGrabInteractable grabInteractables;
        public MonoBehaviour mouseDragRotate;
        public XRBaseGrabTransformer grabTransformer;
        public GameObject atomsParentRoots;
        public GameObject molecules;
        public GameObject bondsParentRoots;
        public BoxCollider moleculesColliders;
        public GameObject moleculesAxis;
        public GameObject ghostRotation;
        public GameObject ghostMirror;
    }
    
    [Serializable]
    public class VibrationMode
    {
        public int index;                               // 模態編號
        public string symmetry;                         // 振動的對稱性標籤 (a1, b1...)
        public float frequency;                         // 頻率 (cm^-1)
        public float reducedMass;                       // 簡約質量
        public float irIntensity;                       // 紅外線強度
        public List<Vector3> displacements = new List<Vector3>();  // 所有原子的位移向量 (Unity 座標系)
    }
    
    /// <summary>
    /// Only the atom list is fully encapsulated. Writes to bondTypes through the methods below
    /// normalise the key and raise BondTypesChanged, while writing the public dictionary directly
    /// does neither.
    /// </summary>
    [Serializable]
    public class MoleculeData
    {
        /// <summary>
        /// Read-only view; the list changes only through AddOrUpdateAtom, RemoveAtom,
        /// SortAtomsByIndex and ClearAllAtoms.
        /// </summary>
        public IReadOnlyList<Atom> MoleculeParsedAtomList => _moleculeParsedAtomList;
        /// <summary>
        /// A negative index is ignored, so the previous selection is kept.
        /// </summary>
        public void SetSelectedFileIndex(int index) {if(index<0){return;} _selectedFileIndexs = index;}
        [HideInInspector] public int SelectedFileIndexs => _selectedFileIndexs;

        /// <summary>
        /// The wrapper is created on first use and wraps bondTypes rather than copying it, so later
        /// changes show through it.
        /// </summary>
        public IReadOnlyDictionary<(int, int), float> BondTypesView => _bondTypesReadOnly ??= new System.Collections.ObjectModel.ReadOnlyDictionary<(int,int), float>(bondTypes);
        /// <summary>
        /// Both this and BondDistances return the same underlying list.
        /// </summary>
        [HideInInspector] public List<GameObject> bondDistances => _bondDistances;
        [HideInInspector] public List<GameObject> BondDistances => _bondDistances;
        public void ClearBondDistances()        { _bondDistances.Clear(); }
        public void ClearBondObjects()
        {
            if (bondObjects != null) bondObjects.Clear();
        }
        
        [Range(0.1f,  0.5f)] public float scale = 0.1f;
        public Dictionary<float, List<Vector3>> atomPositionsByKeysFrame = new Dictionary<float, List<Vector3>>();
        [HideInInspector] public List<float> sortedKeysFrame = new List<float>();
        [HideInInspector] public List<string> orbitalLines = new List<string>();
        public List<VibrationMode> vibrationModes = new List<VibrationMode>();    // 所有振動模態
            public int activeVibrationIndex = -1;                                      // 目前選中的模態（-1 = 靜態）
        [HideInInspector] public Vector3 initialRootPos { get; set; } = Vector3.zero;
        public List<int> mirrorImageOverlappingAtoms = new List<int>();
        [HideInInspector] public int mirrorCentroidID { get; set; } = -1;
        public Dictionary<int, int[]> chiralCarbons = new Dictionary<int, int[]>();
        public HashSet<int> excludedAtomIndices = new HashSet<int>();
        [HideInInspector] public bool atomsNameDisplay { get; set; }
        public List<SpecialBondEntry> specialBondTimelines = new List<SpecialBondEntry>();
        [HideInInspector] public Dictionary<float, List<LocalFrameEntry>> localFrames = new Dictionary<float, List<LocalFrameEntry>>();
        public Dictionary<float, List<(int, int, float)>> bondsByTime = new Dictionary<float, List<(int, int, float)>>();
        [HideInInspector] public Dictionary<int, GameObject> atomIndexToObject = new Dictionary<int, GameObject>();
        [HideInInspector] public Dictionary<(int, int), List<GameObject>> bondObjects = new Dictionary<(int,int), List<GameObject>>();
        [HideInInspector] public Dictionary<(int, int), GameObject> ghostBondObjects = new Dictionary<(int,int), GameObject>();
        public Dictionary<GameObject, Transform> atomToBondParent = new Dictionary<GameObject, Transform>();
        public List<(string, Vector3)> atomLocateMassCenterList = new List<(string, Vector3)>();
        /// <summary>
        /// Values are bond types keyed by atom pairs; entries written through SetBondType or
        /// ReplaceAllBondTypes always have Item1 less than or equal to Item2.
        /// </summary>
        public Dictionary<(int, int), float> bondTypes     = new Dictionary<(int, int), float>();
        public Dictionary<(int, int), float> moleculeParsedBondList  = new Dictionary<(int, int), float>();
        
        readonly List<Atom> _moleculeParsedAtomList = new List<Atom>();
        readonly List<GameObject> _bondDistances = new List<GameObject>();

        int _selectedFileIndexs;
        System.Collections.ObjectModel.ReadOnlyDictionary<(int, int), float> _bondTypesReadOnly;

        /// <summary>
        /// Receives Cleared with a null atom when ClearAllAtoms runs. Bulk bond operations send the
        /// placeholder pair (-1,-1) with type 0.
        /// </summary>
        public event Action<ChangeType, Atom> AtomsChanged;
        public event Action<ChangeType, (int i, int j), float> BondTypesChanged;

        /// <summary>
        /// Upsert keyed on atom.index using a linear search. An existing entry is replaced in
        /// place, keeping its list position, and raises Updated. Otherwise the atom is appended and
        /// raises Added. A null atom is silently ignored.
        /// </summary>
        public void AddOrUpdateAtom(Atom atom)
        {
            if (atom == null) return;
            var idx = _moleculeParsedAtomList.FindIndex(a => a.index == atom.index);
            if (idx >= 0)
            {
                _moleculeParsedAtomList[idx] = atom; // 用相同 index 視為「更新」
                AtomsChanged?.Invoke(ChangeType.Updated, atom);
            }
            else
            {
                _moleculeParsedAtomList.Add(atom);
                AtomsChanged?.Invoke(ChangeType.Added, atom);
            }
        }

        /// <summary>
        /// Returns false when no atom has that index. On success, listeners receive the removed
        /// atom object.
        /// </summary>
        public bool RemoveAtom(int atomIndex)
        {
            var idx = _moleculeParsedAtomList.FindIndex(a => a.index == atomIndex);
            if (idx >= 0)
            {
                var removed = _moleculeParsedAtomList[idx];
                _moleculeParsedAtomList.RemoveAt(idx);
                AtomsChanged?.Invoke(ChangeType.Removed, removed);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts in place and raises no event.
        /// </summary>
        public void SortAtomsByIndex()
        {
            _moleculeParsedAtomList.Sort((a, b) => a.index.CompareTo(b.index));
        }

        /// <summary>
        /// Example: SetBondType(7, 3, 1.5f) stores key (3,7) and raises Added, or Updated if (3,7)
        /// already existed. silent suppresses the event but still writes the value.
        /// </summary>
        public void SetBondType(int atomA, int atomB, float type, bool silent = false)
        {
            var key = Normalize(atomA, atomB);
            bool isUpdate = bondTypes.TryGetValue(key, out _);
            bondTypes[key] = type;
            if (!silent) BondTypesChanged?.Invoke(isUpdate ? ChangeType.Updated : ChangeType.Added, key, type);
        }

        public void SetBondType((int, int) pair, float type, bool silent = false)
        {
            SetBondType(pair.Item1, pair.Item2, type, silent);
        }

        /// <summary>
        /// The Removed event carries type 0, because the old value is not reported.
        /// </summary>
        public bool RemoveBondType(int atomA, int atomB, bool silent = false)
        {
            var key = Normalize(atomA, atomB);
            if (bondTypes.Remove(key))
            {
                if (!silent) BondTypesChanged?.Invoke(ChangeType.Removed, key, 0);
                return true;
            }
            return false;
        }

        public bool RemoveBondType((int, int) pair, bool silent = false)
        {
            return RemoveBondType(pair.Item1, pair.Item2, silent);
        }

        /// <summary>
        /// Raises nothing when the table is already empty, even if silent is false.
        /// </summary>
        public void ClearBondTypes(bool silent = false)
        {
            if (bondTypes.Count == 0) return;
            bondTypes.Clear();
            if (!silent) BondTypesChanged?.Invoke(ChangeType.Cleared, (-1, -1), 0);
        }

        public bool TryGetBondType(int atomA, int atomB, out float type)
        {
            return bondTypes.TryGetValue(Normalize(atomA, atomB), out type);
        }

        public bool TryGetBondType((int, int) pair, out float type)
        {
            return TryGetBondType(pair.Item1, pair.Item2, out type);
        }

        /// <summary>
        /// With firePerItem true, this raises Cleared and then one Added per entry. With false, it
        /// clears silently and raises a single Updated with (-1,-1). Entries that normalise to the
        /// same pair overwrite each other, and the last one wins. A null source leaves the table
        /// empty, and with firePerItem false no event is raised at all.
        /// </summary>
        public void ReplaceAllBondTypes(IEnumerable<((int, int), float)> entries, bool firePerItem = true)
        {
            ClearBondTypes(silent: !firePerItem);

            if (entries == null) return;
            foreach (var (pair, type) in entries)
            {
                var key = Normalize(pair.Item1, pair.Item2);
                bondTypes[key] = type;
                if (firePerItem) BondTypesChanged?.Invoke(ChangeType.Added, key, type);
            }

            if (!firePerItem) BondTypesChanged?.Invoke(ChangeType.Updated, (-1, -1), 0);
        }

        /// <summary>
        /// Behaves like the other overload, but defaults to one summary Updated event instead of
        /// per-item events.
        /// </summary>
        public void ReplaceAllBondTypes(IDictionary<(int, int), float> dict, bool firePerItem = false)
        {
            ClearBondTypes(silent: !firePerItem);

            if (dict == null) return;
            foreach (var kv in dict)
            {
                var key = Normalize(kv.Key.Item1, kv.Key.Item2);
                bondTypes[key] = kv.Value;
                if (firePerItem) BondTypesChanged?.Invoke(ChangeType.Added, key, kv.Value);
            }

            if (!firePerItem) BondTypesChanged?.Invoke(ChangeType.Updated, (-1, -1), 0);
        }

        /// <summary>
        /// Orders a pair so the smaller index comes first, for example (5,2) becomes (2,5).
        /// </summary>
        static (int, int) Normalize(int a, int b) => a <= b ? (a, b) : (b, a);

        public void ClearAllAtoms(bool silent = false)
        {
            if (_moleculeParsedAtomList.Count == 0) return;
            _moleculeParsedAtomList.Clear();
            if (!silent) AtomsChanged?.Invoke(ChangeType.Cleared, null);
        }
    }
    
    /// <summary>
    /// Names a centre atom index and two LocalFrameRef references tied to it.
    /// </summary>
    [Serializable]
    public class LocalFrameEntry
    {
        public int center;
        public LocalFrameRef refA;
        public LocalFrameRef refB;
    }
}
