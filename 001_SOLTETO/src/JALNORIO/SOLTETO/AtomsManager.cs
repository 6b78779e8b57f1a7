/*
 * Keeps the scene atoms of two molecules, slots 0 and 1, in step with the molecule data held by
 * FileIOReader. It spawns atoms from per-element prefabs, removes them along with their bonds,
 * renumbers one molecule to match the other, and moves atoms instantly, by coroutine or along
 * keyed timelines. Each create path checks the element against the periodic-table asset and finds
 * a prefab by symbol. It then writes the atom into MoleculeDatas[mol], takes an object from
 * AtomPoolManager under MoleculeConfigs[mol].atomsParentRoots, and records it in one of two
 * runtime lists. Removal, smooth moves and timeline moves find atoms by scanning those roots for a
 * matching AtomInfo.AtomID, so that ID is the shared key between scene, data and bonds. Positions
 * cross between the chemistry frame and Unity's by swapping y and z, and Awake must run first
 * because it sets the singleton and fills the prefab dictionary every create path reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Globals;
using Parser;
using TMPro;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// A singleton MonoBehaviour that reads indices 0 and 1 of FileIOReader's MoleculeDatas and
    /// MoleculeConfigs throughout; many entry points clamp or reject other molecule indices.
    /// </summary>
    public class AtomsManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance's Awake; any later instance destroys its own GameObject before
        /// reaching the assignment.
        /// </summary>
        public static AtomsManager Instance { get; private set; }


        /// <summary>
        /// Periodic-table asset looked up by symbol; when it is unassigned, AddAtomToMolecule and
        /// CreateAtomAPI refuse to create anything and ApplyAtomInfo stores -1 as the atomic
        /// number.
        /// </summary>
        public ChemicalElementsDataSO _chemicalElementsData;
        /// <summary>Holds the molecules' SOLTETOInteractables as descendants, in molecule order.</summary>
        public GameObject parent;

        // ==================== Inspector （API）====================

        public int manualIndex;
        /// <summary>
        /// Together with manualIndex, these are inspector inputs read by AddAtomToMolecule; the
        /// three coordinates go in unchanged as the Unity local position, with no chemical axis
        /// swap, and all of them are reset only after a successful add.
        /// </summary>
        public string manualElement;
        public float manualX;
        public float manualY;
        public float manualZ;
        /// <summary>
        /// Inspector input for RemoveAtomFromMolecule: the AtomID to delete, 1 or more; it goes
        /// back to 0 after each attempt that passes the index checks.
        /// </summary>
        public int deleteIndex;

        /// <summary>
        /// The check runs before Instance is assigned, so a duplicate manager removes its whole
        /// GameObject and never builds its own prefab dictionary; DontDestroyOnLoad keeps the first
        /// one alive across scene loads.
        /// </summary>
        private void Awake()
        {
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            AtomsManagerInitialization();
        }


        /// <summary>: Add atoms to molecule 1.</summary>
        private void AddAtomToList1()
        {
            // These four private wrappers only fix the molecule slot; the atom itself comes from
            // the inspector fields, not from parameters.
            AddAtomToMolecule(0);
        }

        /// <summary>: Add atoms to molecule 2.</summary>
        private void AddAtomToList2()
        {
            AddAtomToMolecule(1);
        }

        /// <summary>: Delete atom from molecule 1.</summary>
        private void RemoveAtomFromList1()
        {
            RemoveAtomFromMolecule(0);
        }

        /// <summary>: Delete atom from molecule 2.</summary>
        private void RemoveAtomFromList2()
        {
            RemoveAtomFromMolecule(1);
        }

        // ------------------------------------------------------------------
        //  核心 helper
        // ------------------------------------------------------------------

        private void AddAtomToMolecule(int moleculeIndex)
        {
            // Only slots 0 and 1 are accepted; anything else is logged and ignored before any
            // input is touched, so the inspector fields keep their values.
            if (moleculeIndex < 0 || moleculeIndex > 1)
            {
                Debug.LogWarning($"[AddAtomToMolecule] Invalid molecule index: {moleculeIndex}");
                return;
            }

            // 1) 輸入檢查
            if (manualIndex <= 0) { Debug.LogWarning("Index must be greater than 0"); return; }
            if (string.IsNullOrWhiteSpace(manualElement)) { Debug.LogWarning("Element name cannot be empty"); return; }
            if (_chemicalElementsData == null) { Debug.LogWarning("ChemicalElements.Instance is null"); return; }

            // 2) 從「週期表資料」驗證元素
            if (!_chemicalElementsData.TryGetBySymbol(manualElement, out var el))
            {
                Debug.LogWarning($"Element '{manualElement}' not found in ChemicalElements.");
                return;
            }


            // The symbol returned by the table replaces what was typed, so the prefab key, the
            // data atom and the object name (carbon at index 7 becomes "C7") all use the table's
            // spelling.
            manualElement = el.Symbol;

            // A table hit is not enough: the element also needs a non-null prefab registered in
            // atomPrefabsList, otherwise nothing is written to the molecule data.
            if (!atomPrefabDictionary.TryGetValue(manualElement, out var prefabForEl) || prefabForEl == null)
            {
                Debug.LogWarning($"Element '{manualElement}' 沒有對應的 prefab，請先在 AtomsManager 中設定！");
                return;
            }

            // The data is written before the object is spawned; AddOrUpdateAtom receives the new
            // atom, and the list is then re-sorted so its order follows the indices.
            var md = FileIOReader.Instance.MoleculeDatas[moleculeIndex];

            // 3) 本地座標
            Vector3 localPos = new Vector3(manualX, manualY, manualZ);

            // 4) 寫入 MoleculeData
            md.AddOrUpdateAtom(new Atom(manualIndex, manualElement, localPos));
            md.SortAtomsByIndex();

            // 5) 生成 GameObject
            Transform parent = FileIOReader.Instance.MoleculeConfigs[moleculeIndex].atomsParentRoots.transform;
            // The manual coordinates are used directly as the local position under the molecule's
            // atoms root, without the y/z swap that CreateAtomAPI applies for
            // PositionSpace.Chemical.
            GameObject atomGO = AtomPoolManager.Instance.GetAtom(manualElement, localPos, Quaternion.identity, moleculeIndex, manualIndex, parent);
            var originalName = atomGO.name;
            // The name is forced to symbol plus index after GetAtom; TryRemoveAtom's fallback
            // search looks children up by exactly this form.
            atomGO.name = $"{manualElement}{manualIndex}";


            // 寫入資訊到 AtomInfo
            ApplyAtomInfo(atomGO, manualIndex, manualElement, localPos);
            // AddAtom runs after GetAtom has parented the object, because it picks atomsList_1 or
            // atomsList_2 by that parent.
            AddAtom(atomGO);

            // （若你有 atomToBondParent 結構要維護）
            if (md.atomToBondParent != null)
            {
                // Only when the molecule keeps an atomToBondParent map: the atom and each of its
                // direct children are mapped to the molecule's bonds root, while deeper
                // descendants are not added.
                var bondParent = FileIOReader.Instance.MoleculeConfigs[moleculeIndex].bondsParentRoots.transform;
                md.atomToBondParent[atomGO] = bondParent;
                foreach (Transform child in atomGO.transform)
                    md.atomToBondParent[child.gameObject] = bondParent;
            }

            // Reached only on success, so any failed attempt above leaves the inputs in place to
            // be corrected.
            ClearManualInput();
        }
        /// <summary>
        /// Inspector-driven delete for the given slot; the data, bond and scene cleanup all happen
        /// in TryRemoveAtom.
        /// </summary>
        private void RemoveAtomFromMolecule(int molIndex)
        {
            if (molIndex < 0 || molIndex > 1)
            {
                Debug.LogWarning($"[RemoveAtomFromMolecule] Invalid molecule index: {molIndex}");
                return;
            }

            if (deleteIndex <= 0)
            {
                Debug.LogWarning("[RemoveAtomFromMolecule] deleteIndex must be >= 1.");
                return;
            }

            bool removed = TryRemoveAtom(molIndex, deleteIndex);
            if (removed)
            {
                Debug.Log($"[RemoveAtom] Removed atom index={deleteIndex} from molecule {molIndex}.");
            }
            else
            {
                Debug.LogWarning($"[RemoveAtom] Atom index {deleteIndex} not found in molecule {molIndex}.");
            }

            // Reset whether or not anything was removed; the two early returns above leave it as
            // it was.
            deleteIndex = 0;
        }

        /// <summary>
        /// Writes identity onto an atom object: it adds AtomInfo if missing and stores the ID,
        /// element, atomic number and position exactly as given, with no axis swap. It then
        /// refreshes the atom's label through BondTextPoolManager and hides it.
        /// </summary>
        public void ApplyAtomInfo(GameObject atomGO, int atomIndex, string elementSymbol, Vector3 localPosition)
        {
            var info = atomGO.GetComponent<AtomInfo>();
            if (info == null)
            {
                info = atomGO.AddComponent<AtomInfo>();
            }
            // OriginalName is written only while empty, so a later call on an object that already
            // carries an AtomInfo keeps the earlier name.
            if (string.IsNullOrEmpty(info.OriginalName))
            {
                info.OriginalName = atomGO.name;
            }

            // -1 marks an element the table does not know; the rest of the info is still written
            // in that case.
            int atomicNumber = -1;

            // 從 ChemicalElements 週期表查詢
            if (_chemicalElementsData != null &&
                _chemicalElementsData.TryGetBySymbol(elementSymbol, out var el))
            {
                atomicNumber = el.AtomicNumber;
            }
            else
            {
                Debug.LogWarning($"[ApplyAtomInfo] Element not found: {elementSymbol}");
            }

            info.AtomID = atomIndex;
            info.Element = elementSymbol;
            info.AtomnicNumber = atomicNumber;
            info.RuntimePosition = localPosition;

            // The label is refreshed with the new info first and then hidden, so the atom starts
            // with its label invisible.
            BondTextPoolManager.Instance.RefreshAtomUILabel(atomGO, info);
            BondTextPoolManager.Instance.SetAtomUILabelVisible(atomGO, false);
        }

        /// <summary>
        /// Removes atom atomIndex, a 1-based AtomID, from molecule mol in both the data and the
        /// scene, and returns true if either side had it.
        /// </summary>
        private bool TryRemoveAtom(int mol, int atomIndex)
        {
            if (mol < 0 || mol > 1)
            {
                Debug.LogWarning($"[RemoveAtom] Invalid molecule index: {mol}");
                return false;
            }

            if (atomIndex <= 0)
            {
                Debug.LogWarning($"[RemoveAtom] atomIndex must be >= 1 (got {atomIndex}).");
                return false;
            }

            var md = FileIOReader.Instance.MoleculeDatas[mol];
            var parentRoot = FileIOReader.Instance.MoleculeConfigs[mol].atomsParentRoots.transform;

            // First search: among the direct children of the atoms root, the first one whose
            // AtomInfo.AtomID equals atomIndex.
            GameObject target = null;
            for (int i = 0; i < parentRoot.childCount; i++)
            {
                var go = parentRoot.GetChild(i).gameObject;
                var info = go.GetComponent<AtomInfo>();
                if (info != null && info.AtomID == atomIndex)
                {
                    target = go;
                    break;
                }
            }

            // Fallback for objects without a matching AtomInfo: the data atom with this index
            // gives the expected name, such as "O4" for element O at index 4, and the child with
            // exactly that name is used. The parsed list is read here, before md.RemoveAtom is
            // called below.
            if (target == null)
            {
                var parsed = md.MoleculeParsedAtomList.FirstOrDefault(a => a.index == atomIndex);
                if (parsed != null)
                {
                    var expectedName = $"{parsed.element}{parsed.index}";
                    for (int i = 0; i < parentRoot.childCount; i++)
                    {
                        var go = parentRoot.GetChild(i).gameObject;
                        if (go.name == expectedName)
                        {
                            target = go;
                            break;
                        }
                    }
                }
            }

            // The data result is kept separately, because a scene object alone or a data atom
            // alone still counts as found (see ok below).
            bool removed = md.RemoveAtom(atomIndex);

            // ?. skips this when the molecule has no atomIndexToObject map. The bond keys touching
            // the atom are then collected with ToList into a snapshot before BondManager removes
            // any, so neither dictionary is enumerated while it changes; Distinct drops a pair
            // that appears in both bondObjects and BondTypesView.
            md.atomIndexToObject?.Remove(atomIndex);
            // The atom's bonds go with it: their cylinders back to the pool, their types out of
            // the data.
            foreach (var pair in md.bondObjects.Keys.Concat(md.BondTypesView.Keys).Where(k => k.Item1 == atomIndex || k.Item2 == atomIndex).Distinct().ToList())
                BondManager.Instance.RemoveVisualAndDictIfExists(mol, pair, null);
            // The atom's entries in atomToBondParent are dropped: the object itself and its direct
            // children, which is the shape AddAtomToMolecule and CreateAtomAPI write.
            if (target != null && md.atomToBondParent != null)
            {
                if (md.atomToBondParent.ContainsKey(target))
                    md.atomToBondParent.Remove(target);

                foreach (Transform child in target.transform)
                {
                    if (md.atomToBondParent.ContainsKey(child.gameObject))
                        md.atomToBondParent.Remove(child.gameObject);
                }
            }

            if (target != null)
            {
                // The object goes back through AtomPoolManager rather than Destroy, and the
                // runtime list for this molecule is trimmed afterwards.
                AtomPoolManager.Instance.ReturnAtom(target);
                var list = mol == 0 ? atomsList_1 : atomsList_2;

                // Walks backwards so RemoveAt does not skip the next entry; entries whose object
                // is gone (Unity null) are dropped along the way, and the walk stops at the first
                // entry carrying this AtomID.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var go = list[i].GetGameObject();
                    if (go == null)
                    {
                        list.RemoveAt(i);
                        continue;
                    }

                    var info = go.GetComponent<AtomInfo>();
                    if (info != null && info.AtomID == atomIndex)
                    {
                        list.RemoveAt(i);
                        break;
                    }
                }
            }

            // Example: an ID present only in the data, with no scene object, gives removed = true
            // and target = null, so the call still reports success.
            bool ok = removed || (target != null);
            if (!ok)
                Debug.LogWarning($"[RemoveAtom] Atom index {atomIndex} not found in molecule {mol}.");

            return ok;
        }

        /// <summary>
        /// manualElement becomes empty, so the next add fails its empty-name check until a new
        /// symbol is entered.
        /// </summary>
        private void ClearManualInput()
        {
            manualIndex = 0;
            manualElement = "";
            manualX = 0; manualY = 0; manualZ = 0;
        }

        /// <summary>
        /// Extracts the element symbol (pure uppercase or uppercase + one lowercase letter)
        /// from a mixed atom name such as "BttC3", "H2O", etc.
        /// </summary>
        public string GetElementName(string atomName)
        {
            // If the rule doesn't match, return the original string
            var match = System.Text.RegularExpressions.Regex.Match(atomName, @"^[A-Z][a-z]?");
            // Only a leading capital plus at most one lowercase letter is taken: "H2O" gives "H",
            // "Cl3" gives "Cl", "BttC3" gives "Bt". A name that starts with a lowercase letter or
            // a digit fails the match and comes back whole.
            if (!match.Success)
                return atomName;

            return match.Value;
        }

        /// <summary>
        /// Returns the overridden prefab for the specified element.
        /// </summary>
        public GameObject GetAtomPrefab(string atomName)
        {
            // Exact, case-sensitive lookup in the dictionary built in Awake (default string
            // comparer); an unknown key logs an error and yields null instead of throwing.
            if (atomPrefabDictionary.TryGetValue(atomName, out GameObject prefab))
            {
                return prefab;
            }

            Debug.LogError($"[ERROR] Prefab for element '{atomName}' not found!");
            return null;
        }

        /// <summary>
        /// Inspector list of name/prefab pairs that is copied into atomPrefabDictionary once in
        /// Awake; a repeated name keeps the prefab listed last.
        /// </summary>
        [SerializeField]
        private List<AtomPrefab> atomPrefabsList = new List<AtomPrefab>();

        /// <summary>
        /// Keyed by AtomPrefab.name; AddAtomToMolecule and CreateAtomAPI look the table's symbol up
        /// here, and GetAllAtomElements returns its keys.
        /// </summary>
        private Dictionary<string, GameObject> atomPrefabDictionary = new Dictionary<string, GameObject>();

        /// <summary>
        /// Runtime Atom wrappers for molecules 0 and 1, filled by AddAtom and trimmed by
        /// TryRemoveAtom and ClearAtoms; the Atoms property exposes whichever one is active.
        /// </summary>
        private List<Atom> atomsList_1 = new List<Atom>();
        private List<Atom> atomsList_2 = new List<Atom>();

        [Serializable]
        public class AtomPrefab
        {
            public string name; // 元素名稱（如 "H"、"He"、"Cu2+"）
            public GameObject prefab;
        }
        private void AtomsManagerInitialization()
        {
            foreach (var item in atomPrefabsList)
            {
                atomPrefabDictionary[item.name] = item.prefab;
            }
        }

        /// <summary>
        /// 化學常用座標系中的（x, y, z）
        /// 轉換為 Unity 座標系統中的 Vector3
        /// </summary>
        /// <example>
        /// 化學座標原點 (0,0,0) → Unity 世界座標原點 (0,0,0)；
        /// 化學座標 (x=1.0, y=0.0, z=0.0) → Unity 世界座標 (x=1.0, y=0.0, z=0.0)；
        /// 化學座標 (x=0.0, y=2.0, z=0.0) → Unity 世界座標 (x=0.0, y=0.0, z=2.0)；
        /// （化學的 y-axis → 會對應到 Unity 的 z-axis）
        /// 化學座標 (x=3.5, y=1.5, z=9.5) → Unity 世界座標 (x=3.5, y=9.5, z=1.5)。
        /// 化學中心點 (0,0,0) → Unity 世界中心點 (0,0,0)
        /// </example>
        public Vector3 ChemicalToUnity(float chemX, float chemY, float chemZ)
        {

            // Only y and z trade places: lengths and the origin are unchanged, and applying the
            // swap twice returns the input.
            return new Vector3(chemX, chemZ, chemY);
        }
        /// <summary>
        /// 化學常用座標系中的（x, y, z）
        /// 轉換為 Unity 座標系統中的 Vector3
        /// </summary>
        public Vector3 ChemicalToUnity(Vector3 chemPos)
        {

            return new Vector3(chemPos.x, chemPos.z, chemPos.y);
        }
        /// <summary>
        /// Unity 座標系統中的（x, y, z）
        /// 轉換為 化學常用座標系中的 Vector3
        /// </summary>
        /// <example>
        /// Unity 世界座標原點 (0,0,0) → 化學座標原點(0,0,0)；
        /// Unity 世界座標 (x=1.0, y=0.0, z=0.0) → 化學座標 (x=1.0, y=0.0, z=0.0) ；
        /// Unity 世界座標 (x=0.0, y=2.0, z=0.0) → 化學座標 (x=0.0, y=0.0, z=2.0)；
        /// （Unity 的 z-axis → 會對應到化學的 y-axis）
        /// Unity 世界座標 (x=3.5, y=1.5, z=9.5) → 化學座標 (x=3.5, y=9.5, z=1.5) ；
        /// Unity 世界中心點 (0,0,0) → 化學中心點 (0,0,0)
        /// </example>
        public Vector3 UnityToChemical(Vector3 chemPos)
        {

            // This is the same y/z swap as ChemicalToUnity; because the swap is its own inverse,
            // ChemicalToUnity(UnityToChemical(v)) equals v.
            return new Vector3(chemPos.x, chemPos.z, chemPos.y);
        }
        /// <summary>
        /// 取得讀取到的所有Atoms
        /// </summary>
        public IReadOnlyList<Atom> Atoms
        {
            get
            {
                // Any nonzero ActiveMoleculeIndex selects the second list; AsReadOnly wraps the
                // live list, so later additions and removals show through the returned view.
                if (FileIOReader.Instance.ActiveMoleculeIndex != 0)
                    return atomsList_2.AsReadOnly();
                else
                    return atomsList_1.AsReadOnly();
            }
        }

        /// atomGO是已經obj file的實體物件
        public void AddAtom(GameObject atomGO)
        {
            // The list is chosen by the object's current parent, the atoms root of molecule 0 or
            // 1; an object parented anywhere else still goes into atomsList_1.
            var atom = new Atom(atomGO);

            var parent = atomGO.transform.parent;
            if (parent == FileIOReader.Instance.MoleculeConfigs[0].atomsParentRoots.transform)
            {
                atomsList_1.Add(atom);
            }
            else if (parent == FileIOReader.Instance.MoleculeConfigs[1].atomsParentRoots.transform)
            {
                atomsList_2.Add(atom);
            }
            else
            {
                atomsList_1.Add(atom); // 或設 default
            }
        }
        public void MoveAtom(int index, Vector3 newLocalPosition)
        {
            // index is a 0-based position in the active runtime list, not an AtomID; an
            // out-of-range index does nothing.
            var targetList = FileIOReader.Instance.ActiveMoleculeIndex == 0 ? atomsList_1 : atomsList_2;
            if (index >= 0 && index < targetList.Count)
            {
                targetList[index].Move(newLocalPosition);
            }
        }
        // 設定原子名稱與 UI 標籤
        public void SetAtomNameAndLabel(GameObject atomGO, string element, int index)
        {
            // index is 0-based and shown 1-based, so index 2 for "N" gives the name and label
            // "N3". The object needs child 0 with a child 0 that holds a TextMeshProUGUI;
            // deactivating child 0 at the end hides the label.
            atomGO.name = $"{element}{index + 1}";
            TextMeshProUGUI label = atomGO.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
            label.text = atomGO.name;
            label.fontSize = 50;
            // The billboard component is added only when absent, so repeated calls on one label
            // keep a single copy.
            if (label.GetComponent<BillboardUGUI>() == null)
                label.gameObject.AddComponent<BillboardUGUI>();
            atomGO.transform.GetChild(0).gameObject.SetActive(false);
        }

        // 設定原子物件的 AtomInfo 資訊
        public void SetAtomInfo(GameObject atom, string element, int index)
        {
            // Does nothing when the object has no AtomInfo. AtomID becomes index + 1, and the
            // local position is stored in chemical axes, so Unity (1,2,3) is kept as (1,3,2).
            var atomInfo = atom.GetComponent<AtomInfo>();
            if (atomInfo != null)
            {
                atomInfo.AtomID = index + 1;
                atomInfo.Element = element;
                // 這裡的localPosition是Unity座標系，轉回化學座標
                Vector3 runtimePosition = UnityToChemical(atom.transform.localPosition);

                atomInfo.RuntimePosition = runtimePosition;
            }
        }
        // 清空
        public void ClearAtoms()
        {
            // Only the active molecule's runtime list is emptied; an ActiveMoleculeIndex other
            // than 0 or 1 clears nothing, and scene objects and molecule data are left untouched.
            switch (FileIOReader.Instance.ActiveMoleculeIndex)
            {
                case 0:
                    atomsList_1.Clear();
                    break;
                case 1:
                    atomsList_2.Clear();
                    break;
            }
        }
        /// <summary>
        /// 比較兩個分子的原子位置，統一原子編號（索引+1）
        /// </summary>
        public void RelableAtoms(IReadOnlyList<Atom> list0, IReadOnlyList<Atom> list1, int activeIndex)
        {
            // Renumbering pairs atoms one to one, so both lists must have the same count;
            // otherwise a warning is shown and nothing changes.
            if (list0.Count != list1.Count)
            {
                UIWarningManager.Instance.ShowWarning(
                    "The number of atoms is different between the two molecules. Renumbering is not allowed!");
                return;
            }

            // targetList starts in list0's order and is permuted by swaps; indexMap records, for
            // each new position, which original list0 position now sits there.
            var targetList = new List<Atom>(list0); // list0 is the reference for sorting
            var indexMap = new List<int>(list0.Count); // 重新編號用，記錄原本index
            Dictionary<string, List<int>> referenceElementIndexMap = new();
            // Groups list0 positions by element, e.g. [H, C, H] gives H → [0, 2] and C → [1];
            // these are the positions still free to be matched.
            for (int i = 0; i < targetList.Count; i++)
            {
                string ele = targetList[i].element;
                if (!referenceElementIndexMap.ContainsKey(ele))
                    referenceElementIndexMap[ele] = new List<int>();
                referenceElementIndexMap[ele].Add(i);
                indexMap.Add(i);
            }// Record the element type and original position of each atom in List_0
            var parent = FileIOReader.Instance.MoleculeConfigs[activeIndex].atomsParentRoots.transform;
            // Bond keys are negated before any swap, so LableBondsByAtoms can later tell old IDs
            // (negative) from new ones (positive).
            AllKeyNagitive();
            // Example: list0 = [H at (0,0,0), C at (1,0,0)] and list1 = [C at (1,0,0), H at
            // (0,0,0)]. At i = 0, C matches list0 position 1, the two swap, targetList becomes [C,
            // H] with indices 1 and 2, and indexMap becomes [1, 0]. At i = 1, the H now at
            // position 1 matches itself and no swap happens.
            for (int i = 0; i < list1.Count; i++)
            {
                string ele = list1[i].element;
                // An element of list1 that list0 lacks, or whose list0 positions are used up, is
                // skipped and leaves position i as it is.
                if (!referenceElementIndexMap.ContainsKey(ele) || referenceElementIndexMap[ele].Count == 0)
                    continue;

                // Find the nearest unmatched atom in List_0 with the same element type
                int bestMatchIndex = -1;
                float bestDist = float.MaxValue;
                Vector3 target = list1[i].position;

                // Candidates before i are skipped because those positions are already settled;
                // squared distance is enough for ranking, and the first of equal distances is
                // kept.
                foreach (int candidateIdx in referenceElementIndexMap[ele])
                {
                    if (candidateIdx < i) continue;
                    float dist = (targetList[candidateIdx].position - target).sqrMagnitude;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        bestMatchIndex = candidateIdx;
                    }
                }

                // bestMatchIndex can only be above i here, so a swap always brings a later atom
                // forward into position i.
                if (bestMatchIndex != -1 && bestMatchIndex != i)
                {
                    // Swap atoms to match
                    Atom tempAtom = targetList[i];
                    targetList[i] = targetList[bestMatchIndex];
                    targetList[i].index = i + 1;
                    targetList[bestMatchIndex] = tempAtom;
                    targetList[bestMatchIndex].index = bestMatchIndex + 1;

                    int tempId = indexMap[i];
                    indexMap[i] = indexMap[bestMatchIndex];
                    indexMap[bestMatchIndex] = tempId;

                    GameObject atomA = parent.GetChild(i).gameObject;
                    GameObject atomB = parent.GetChild(bestMatchIndex).gameObject;

                    // With bestMatchIndex above i, moving A there first and then B to i leaves the
                    // children in between where they were, so the hierarchy swaps the pair just as
                    // targetList did.
                    atomA.transform.SetSiblingIndex(bestMatchIndex);
                    atomB.transform.SetSiblingIndex(i);

                    // UpdateAtomIndex below reads the children at i and bestMatchIndex again and
                    // rewrites AtomID, name and label from each one's own AtomInfo, so the final
                    // names follow the new sibling order.
                    SetAtomNameAndLabel(atomA, targetList[bestMatchIndex].element, i);
                    SetAtomNameAndLabel(atomB, targetList[i].element, bestMatchIndex);

                    UpdateAtomIndex(activeIndex, i, bestMatchIndex);

                    // The swapped-away atom now waits at bestMatchIndex, so its element's record
                    // follows it there.
                    var open = referenceElementIndexMap[targetList[bestMatchIndex].element];
                    open[open.IndexOf(i)] = bestMatchIndex;
                }

                // Remove the matched element from the record to prevent re-matching
                referenceElementIndexMap[ele].Remove(bestMatchIndex);
            }

            // ====== Re-add the aligned atoms to the molecule data ======
            var md = FileIOReader.Instance.MoleculeDatas[activeIndex];
            // AddOrUpdateAtom receives each Atom with its rewritten index, and sorting then puts
            // the data list in the new numbering order.
            foreach (var atom in targetList)
            {
                md.AddOrUpdateAtom(atom);
            }

            md.SortAtomsByIndex();

            // ====== Update the bond label based on the new ID ======
            for (int i = 0; i < list1.Count; i++)
            {
                // Each position i is renamed from its old ID indexMap[i] + 1 to the new ID i + 1;
                // in the example above this gives LableBondsByAtoms(2, 1) and then
                // LableBondsByAtoms(1, 2).
                LableBondsByAtoms(indexMap[i] + 1, i + 1);
            }
        }
        /// <summary>
        /// Change the bond's tupleID ,according to the changed atoms' ID.
        /// </summary>
        /// <param name="before">old index 先前原子的ID</param>
        /// <param name="after">新的index請看Before</param>
        private void LableBondsByAtoms(int before, int after)
        {
            // 確保BondRadiusManager註冊表單有正確資訊
            for (int i = 1; i <= FileIOReader.Instance.MoleculeDatas[0].MoleculeParsedAtomList.Count; i++)
            {
                // Reads and writes only MoleculeDatas[0].bondTypes. For each partner ID i it
                // checks the mixed key, used once partner i has already been renamed to a positive
                // ID, and the all-negative key, used while it has not; both are ordered by
                // absolute value. Example: bond (2,5), negated to (-2,-5), is found by
                // LableBondsByAtoms(2, 3) at i = 5 and stored as (3,-5). A later
                // LableBondsByAtoms(5, 4) finds (3,-5) at i = 3 and stores (3,4).
                var oldTuplePositive = before < i ? (-before, i) : (i, -before);
                var oldTupleNagitive = before < i ? (-before, -i) : (-i, -before);

                if (FileIOReader.Instance.MoleculeDatas[0].bondTypes.ContainsKey(oldTuplePositive))
                {
                    var newTuple = after < i ? (after, i) : (i, after);
                    FileIOReader.Instance.MoleculeDatas[0].bondTypes.Add(newTuple, FileIOReader.Instance.MoleculeDatas[0].bondTypes[oldTuplePositive]);
                    FileIOReader.Instance.MoleculeDatas[0].bondTypes.Remove(oldTuplePositive);
                }
                // Not an else: the atom may have one bond in each form for the same i.
                if (FileIOReader.Instance.MoleculeDatas[0].bondTypes.ContainsKey(oldTupleNagitive))
                {
                    // A tie (after == i) takes the order the partner's later lookup (i, -before) uses.
                    var newTuple = after <= i ? (after, -i) : (-i, after);
                    FileIOReader.Instance.MoleculeDatas[0].bondTypes.Add(newTuple, FileIOReader.Instance.MoleculeDatas[0].bondTypes[oldTupleNagitive]);
                    FileIOReader.Instance.MoleculeDatas[0].bondTypes.Remove(oldTupleNagitive);
                }
            }
        }
        /// <summary>
        /// 讓key裡面的數值都變成負值，等等用LableBondsByAtoms()座位數值轉換
        /// </summary>
        private void AllKeyNagitive()
        {
            // Every bond key is negated before renumbering so that new positive indices cannot
            // collide with old ones still waiting to be renamed. Every pair of atom IDs is visited.
            int atomCount = FileIOReader.Instance.MoleculeDatas[0].MoleculeParsedAtomList.Count;
            // Example: with three atoms, the pairs (0,1) up to (2,3) are checked, and a stored
            // (1,3) becomes (-1,-3).
            for (int i = 0; i < atomCount; i++)
            {
                for (int j = i + 1; j <= atomCount; j++)
                {
                    if (FileIOReader.Instance.MoleculeDatas[0].bondTypes.ContainsKey((i, j)))
                    {
                        var newTuple = (-i, -j);
                        FileIOReader.Instance.MoleculeDatas[0].bondTypes.Add(newTuple, FileIOReader.Instance.MoleculeDatas[0].bondTypes[(i, j)]);
                        FileIOReader.Instance.MoleculeDatas[0].bondTypes.Remove((i, j));
                    }
                }
            }
        }
        /// <summary>
        /// 更改原子的 AtomInfo 和 Bond Label
        /// </summary>
        private void UpdateAtomIndex(int nowMolecule, int a, int b)
        {
            // a and b are 0-based sibling positions in the molecule's atoms root. The children
            // found there get AtomID a + 1 and b + 1, a name rebuilt from their own Element, and
            // an updated label under child 0/child 0, so both need an AtomInfo and that label.
            var parent = FileIOReader.Instance.MoleculeConfigs[nowMolecule].atomsParentRoots.transform;
            GameObject atomA = parent.GetChild(a).gameObject;
            GameObject atomB = parent.GetChild(b).gameObject;

            AtomInfo infoA = atomA.GetComponent<AtomInfo>();
            AtomInfo infoB = atomB.GetComponent<AtomInfo>();

            infoA.AtomID = a + 1;
            infoB.AtomID = b + 1;

            atomA.name = $"{infoA.Element}{infoA.AtomID}";
            atomB.name = $"{infoB.Element}{infoB.AtomID}";

            // 更新 UI label
            TextMeshProUGUI labelA = atomA.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI labelB = atomB.transform.GetChild(0).GetChild(0).GetComponent<TextMeshProUGUI>();
            labelA.text = atomA.name;
            labelB.text = atomB.name;

            // RuntimePosition takes the Unity local position as it is here.
            infoA.RuntimePosition = atomA.transform.localPosition;
            infoB.RuntimePosition = atomB.transform.localPosition;
        }
        /// <summary>
        /// Get all atom elements.
        /// </summary>
        public List<string> GetAllAtomElements()
        {
            // Returns a new list on each call, in the dictionary's key order; changing it does not
            // affect the registered prefabs.
            return atomPrefabDictionary.Keys.ToList();
        }
        /// <summary>
        /// Get bond atom ID
        /// </summary>
        public List<int> GetBondedAtoms(int atomID)
        {
            // Uses the active molecule's bondTypes and returns the other end of every key that
            // contains atomID, logging each match; an atom without bonds gives an empty list.
            var fileIO = FileIOReader.Instance;
            var moleculeData = fileIO.MoleculeDatas[fileIO.ActiveMoleculeIndex];
            List<int> bondedAtomsID = new List<int>();
            foreach (var kvp in moleculeData.bondTypes)
            {
                var (a, b) = kvp.Key;
                if (a == atomID || b == atomID)
                {
                    float bondCount = kvp.Value;
                    Debug.Log($"Bond with Atom {atomID}: ({a}, {b}) = {bondCount}");
                    bondedAtomsID.Add(a == atomID ? b : a);
                }
            }
            return bondedAtomsID;
        }
        public void HideAtoms(int atomID, Transform atomsGroup)
        {
            // The kept set is the atom plus its bonded partners. Each direct child of atomsGroup
            // is shown or hidden by its AtomInfo.AtomID, so every child needs an AtomInfo.
            List<int> atomsIDToKeepActive = GetBondedAtoms(atomID);
            atomsIDToKeepActive.Add(atomID);
            foreach (Transform atom in atomsGroup)
            {
                if (atomsIDToKeepActive.Contains(atom.GetComponent<AtomInfo>().AtomID))
                    atom.gameObject.SetActive(true);
                else
                    atom.gameObject.SetActive(false);
            }
        }
        public void HideBonds(int atomID, List<int> connectedAtoms, Dictionary<(int, int), List<GameObject>> bondObjDict)
        {
            // Every bond is switched off first, then only the bonds between atomID and each
            // connected atom are switched back on; null (destroyed) objects are skipped.
            foreach (var bondObjs in bondObjDict.Values)
            {
                foreach (var bondObj in bondObjs)
                {
                    if (bondObj != null)
                        bondObj.SetActive(false);
                }
            }

            // Activate all bond GameObjects in the list that include this atomID
            foreach (var selectAtom in connectedAtoms)
            {
                // Keys are looked up with the smaller ID first, e.g. atom 7 with partner 3 looks
                // up (3, 7); a key stored the other way round is reported as not found.
                var key = atomID < selectAtom ? (atomID, selectAtom) : (selectAtom, atomID);

                if (bondObjDict.TryGetValue(key, out var bondObjs))
                {
                    foreach (var bondObj in bondObjs)
                    {
                        if (bondObj != null)
                            bondObj.SetActive(true);
                    }
                }
                else
                {
                    Debug.LogError("[HideBonds] Bond not found! " +
                                   $"atomID={atomID}, " +
                                   $"selectAtom={selectAtom}, " +
                                   $"key={key}");
                }
            }
        }

        /// <summary>
        /// Undoes HideAtoms by activating every direct child of the group.
        /// </summary>
        public void ShowAllAtoms(Transform atomsGroup)
        {
            foreach (Transform atom in atomsGroup)
                atom.gameObject.SetActive(true);
        }

        /// <summary>
        /// Undoes HideBonds by activating every non-null bond object in the dictionary.
        /// </summary>
        public void ShowAllBonds(Dictionary<(int, int), List<GameObject>> bondObjDict)
        {
            foreach (var bondObjs in bondObjDict.Values)
            {
                foreach (var bondObj in bondObjs)
                {
                    if (bondObj != null)
                        bondObj.SetActive(true);
                }
            }
        }

        /// <summary>
        /// One point of an atom timeline. _AtomMover uses time when any key of the timeline has a
        /// time above 0, and progress otherwise; a state other than Keep switches the atom's
        /// renderers, colliders and canvases from that point on.
        /// </summary>
        [Serializable]
        public struct MoveKey
        {
            [Range(0f, 1f)] public float progress;  // 0~1
            [Min(0f)] public float time;            // 秒
            public Vector3 position;                // local 或 chemical（由呼叫端決定）
            public ActiveState activeState;         // 狀態
        }

        // === 狀態枚舉 ===
        public enum ActiveState { Keep, Active, Inactive }

        /// <summary>
        /// Input to MoveAtomWithTimeline. With isDelta, each key position is added to the atom's
        /// local position at the moment the timeline is applied; a Chemical space swaps y and z of
        /// each key before use. moleculeIndexOverride limits the atom search to that molecule,
        /// clamped to 0 or 1.
        /// </summary>
        [Serializable]
        public struct AtomTimeline
        {
            public int atomId;                 // 要移動的原子
            public float totalSeconds;         // T（若 Keys 也有 time，Mixed 模式以此總時長為準）
            public bool loop;                  // 是否循環
            public bool isDelta;               // true: 位置為相對位移; false: 位置為絕對
            public PositionSpace space;        // 座標系
            public EaseType ease;              // 緩動曲線
            public int? moleculeIndexOverride; // 指定分子；不填則用 ActiveMoleculeIndex
            public MoveKey[] keys;             // 至少 2 個（建議從 0 開始）

            public AtomTimeline(int atomId, float totalSeconds, MoveKey[] keys,
                                bool loop = false, bool isDelta = false,
                                PositionSpace space = PositionSpace.Unity,
                                EaseType ease = EaseType.Linear,
                                int? moleculeIndexOverride = null)
            {
                this.atomId = atomId;
                this.totalSeconds = totalSeconds;
                this.keys = keys;
                this.loop = loop;
                this.isDelta = isDelta;
                this.space = space;
                this.ease = ease;
                this.moleculeIndexOverride = moleculeIndexOverride;
            }
        }
        /// <summary>
        /// Evaluated by EaseEval separately in each segment between two waypoints; EaseInOut and
        /// EaseInOutQuad compute the same curve.
        /// </summary>
        public enum EaseType { Linear, EaseIn, EaseOut, EaseInOut, EaseOutCubic, EaseInOutQuad }
        // === 座標系 ===
        public enum PositionSpace { Unity, Chemical }        // 本專案 Chemical→Unity：y<->z 交換

        // === 便捷建立 ===
        /// <summary>
        /// 依指定分子與位置空間，生成一個原子（會自動決定編號與父物件，並寫回分子資料/UI/池）。
        /// </summary>
        /// <param name="elementSymbol">元素符號，例如 "H"、"He"、"Cu2+"... 必須存在於 ChemicalElements.</param>
        /// <param name="position">要放置的位置（依 space 解釋：Unity 會直接套用；Chemical 會轉成 Unity）。</param>
        /// <param name="moleculeIndex">目標分子索引（0 或 1）。留空則使用 FileIOReader.ActiveMoleculeIndex。</param>
        /// <param name="positionSpace">座標系選項：Unity 或 Chemical。</param>
        /// <param name="indexOverride">若不指定，會採用該分子目前最大 index + 1。</param>
        /// <returns>成功則回傳該原子的 GameObject，失敗則回傳 null。</returns>
        public GameObject CreateAtomAPI(
    string elementSymbol,
    Vector3 position,
    int? moleculeIndex = null,
    PositionSpace positionSpace = PositionSpace.Unity,
    int? indexOverride = null)
        {
            // Without moleculeIndex, the active index is clamped to 0 or 1; an explicit
            // moleculeIndex is used as given to index MoleculeConfigs and MoleculeDatas.
            int mol = moleculeIndex ?? Mathf.Clamp(FileIOReader.Instance.ActiveMoleculeIndex, 0, 1);

            if (_chemicalElementsData == null)
            {
                Debug.LogWarning("[CreateAtomAPI] ChemicalElements.Instance is null.");
                return null;
            }

            if (!_chemicalElementsData.TryGetBySymbol(elementSymbol, out var el))
            {
                Debug.LogWarning($"[CreateAtomAPI] Element '{elementSymbol}' not found in ChemicalElements.");
                return null;
            }
            // From here on, the table's spelling of the symbol is used for the prefab key, the
            // pool request, the name and the data.
            string symbol = el.Symbol;

            // 跟 AddAtomToMolecule 一樣用 symbol 查字典
            if (!atomPrefabDictionary.TryGetValue(symbol, out var prefabForEl) || prefabForEl == null)
            {
                Debug.LogWarning($"[CreateAtomAPI] Element '{symbol}' 沒有對應的 prefab，請先在 AtomsManager 的 Atom Prefabs 設定！");
                return null;
            }


            // 1) 計算世界位置（Unity 為準）
            Vector3 unityPos = (positionSpace == PositionSpace.Chemical)
                ? ChemicalToUnity(position)
                : position;

            // Chemical input is swapped once above, and the same unityPos then serves as both
            // spawn position and data position: chemical (1,2,3) becomes (1,3,2).
            var cfg = FileIOReader.Instance.MoleculeConfigs[mol];
            var md = FileIOReader.Instance.MoleculeDatas[mol];
            var parent = cfg.atomsParentRoots.transform;

            // 2) 決定要寫入的 index
            var curAtoms = md.MoleculeParsedAtomList;
            // The next index is one past the largest in the data, not the count: indices 1, 2, 5
            // give 6, and an empty molecule gives 1. indexOverride is used as given, and an
            // existing data atom with that index goes through AddOrUpdateAtom.
            int nextIndex = (curAtoms.Count == 0) ? 1 : curAtoms.Max(a => a.index) + 1;
            int indexToUse = indexOverride ?? nextIndex;

            // GetAtom receives the molecule's atoms root as parent, which AddAtom below uses to
            // choose the runtime list.
            GameObject atomGO = AtomPoolManager.Instance.GetAtom(
                symbol, unityPos, Quaternion.identity, mol, indexToUse, parent);

            // 名稱（保險再設一次）
            atomGO.name = $"{symbol}{indexToUse}";

            // 4) 列表與 ID 狀態
            AddAtom(atomGO);                                          // 進入 atomsList_1/2（執行時數據）
            // The data holds the Unity position, as the scene object and the loaders' atoms do.
            md.AddOrUpdateAtom(new Atom(indexToUse, symbol, unityPos)); // 寫入 MoleculeData
            // Sorting puts the data list back in index order after the insert.
            md.SortAtomsByIndex();

            // （若你有 atomToBondParent 結構要維護，這裡照 AddAtomToMolecule 一樣）
            if (md.atomToBondParent != null)
            {
                // The same atomToBondParent mapping as in AddAtomToMolecule: the atom and its
                // direct children point at the molecule's bonds root.
                var bondParent = cfg.bondsParentRoots.transform;
                md.atomToBondParent[atomGO] = bondParent;
                foreach (Transform child in atomGO.transform)
                    md.atomToBondParent[child.gameObject] = bondParent;
            }

            // 5) 套用命名/標籤 & 原子資訊（Runtime position 換回化學座標）
            SetAtomNameAndLabel(atomGO, symbol, indexToUse - 1);      // 讓 UI 上的順序對齊
            // Both helpers take a 0-based index and add 1, so passing indexToUse - 1 yields the
            // name symbol+indexToUse and AtomID indexToUse; SetAtomInfo stores the object's local
            // position in chemical axes.
            SetAtomInfo(atomGO, symbol, indexToUse - 1);

            // Pickable and bondable by ID, as the loaders leave their atoms.
            atomGO.layer = LayerMask.NameToLayer("AtomSelectable");
            // An earlier object recorded under the same ID is replaced.
            md.atomIndexToObject[indexToUse] = atomGO;

            return atomGO;
        }

        /// <summary>
        /// 依指定分子與位置空間，生成一個原子（座標以逐一傳入）。
        /// </summary>
        public GameObject CreateAtomAPI(
            string elementSymbol,
            float x,
            float y,
            float z,
            int? moleculeIndex = null,
            PositionSpace positionSpace = PositionSpace.Unity,
            int? indexOverride = null)
        {
            // Packs the separate coordinates into a Vector3; positionSpace is interpreted by the
            // main overload.
            return CreateAtomAPI(
                elementSymbol,
                new Vector3(x, y, z),
                moleculeIndex,
                positionSpace,
                indexOverride
            );
        }
        // === 批次 API === helpers
        public readonly struct AtomSpawnSpec
        {
            /// <summary>
            /// Per-atom arguments for CreateAtomAPI; the null defaults mean the active molecule and
            /// the next free index, both taken at the moment that atom is created.
            /// </summary>
            public readonly string element;
            public readonly Vector3 position;
            public readonly PositionSpace space;         // 此 item 的座標空間
            public readonly int? moleculeIndex;          // null=用 Active
            public readonly int? indexOverride;          // null=自動遞增

            public AtomSpawnSpec(
                string element,
                Vector3 position,
                PositionSpace space = PositionSpace.Unity,
                int? moleculeIndex = null,
                int? indexOverride = null)
            {
                this.element = element;
                this.position = position;
                this.space = space;
                this.moleculeIndex = moleculeIndex;
                this.indexOverride = indexOverride;
            }
        }

        /// <summary>
        /// 批次建立原子（一次吃進多筆規格）。回傳成功建立的 GameObject 清單。
        /// </summary>
        public List<GameObject> CreateAtomsBatch(IEnumerable<AtomSpawnSpec> specs)
        {
            // Specs are created in order, so automatic indices count up: three specs for an empty
            // molecule get 1, 2 and 3. A failed check or a caught exception skips only that spec,
            // so the result can be shorter than the input and need not line up with it by
            // position.
            var results = new List<GameObject>();
            if (specs == null) return results;

            foreach (var s in specs)
            {
                try
                {
                    var go = CreateAtomAPI(
                        s.element,
                        s.position,
                        s.moleculeIndex,
                        s.space,
                        s.indexOverride
                    );
                    if (go != null) results.Add(go);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[AtomsManager] CreateAtomsBatch failed for {s.element}: {ex}");
                }
            }
            return results;
        }

        /// <summary>
        /// 批次建立原子（協程版，避免一次性卡幀/卡 UI）。
        /// </summary>
        public IEnumerator CreateAtomsBatchAsync(
            IEnumerable<AtomSpawnSpec> specs,
            List<GameObject> outResults,
            int yieldEveryN = 50)
        {
            // A null outResults ends the coroutine before anything is cleared or created; results
            // are added to the caller's list as they appear, so it can be read while the coroutine
            // runs.
            if (outResults == null)
                yield break;

            outResults.Clear();

            if (specs == null)
                yield break;

            // counter counts attempts, failed ones included: with 120 specs and yieldEveryN 50,
            // the coroutine pauses one frame after the 50th and the 100th; a yieldEveryN of 0 or
            // less never pauses.
            int counter = 0;
            foreach (var s in specs)
            {
                // The yield is placed after this block because C# does not allow yield return
                // inside a try that has a catch clause.
                try
                {
                    var go = CreateAtomAPI(
                        s.element,
                        s.position,
                        s.moleculeIndex,
                        s.space,
                        s.indexOverride
                    );
                    if (go != null) outResults.Add(go);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[AtomsManager] CreateAtomsBatchAsync failed for {s.element}: {ex}");
                }

                // 分批讓出控制權，避免卡 UI
                if (yieldEveryN > 0 && (++counter % yieldEveryN) == 0)
                    yield return null;
            }
        }

        /// <summary>
        /// 使用平行陣列批次建立（長度需一致）。
        /// 支援每個元素的座標空間與目標分子，以及選擇性的自訂 index。
        /// </summary>
        public List<GameObject> CreateAtomsBatch(
            string[] elements,
            Vector3[] positions,
            int? moleculeIndex = null,
            PositionSpace space = PositionSpace.Unity,
            int?[] indexOverrides = null,
            PositionSpace[] spacesPerItem = null,   // 可為 null：沿用全域 space
            int?[] moleculeIndexPerItem = null      // 可為 null：沿用全域 moleculeIndex
        )
        {
            // Only elements and positions must have equal lengths. The per-item arrays may be
            // shorter, and items past their end fall back: spacesPerItem of length 2 for 5
            // elements gives items 2 to 4 the global space, and missing indexOverrides mean
            // automatic numbering.
            if (elements == null || positions == null || elements.Length != positions.Length)
            {
                Debug.LogError("[AtomsManager] CreateAtomsBatch: elements/positions 長度不一致。");
                return new List<GameObject>();
            }

            var specs = new List<AtomSpawnSpec>(elements.Length);
            for (int i = 0; i < elements.Length; i++)
            {
                var s = (spacesPerItem != null && i < spacesPerItem.Length) ? spacesPerItem[i] : space;
                var m = (moleculeIndexPerItem != null && i < moleculeIndexPerItem.Length) ? moleculeIndexPerItem[i] : moleculeIndex;
                var idx = (indexOverrides != null && i < indexOverrides.Length) ? indexOverrides[i] : (int?)null;

                specs.Add(new AtomSpawnSpec(elements[i], positions[i], s, m, idx));
            }
            return CreateAtomsBatch(specs);
        }

        /// <summary>
        /// 啟動單一原子的時間軸移動（封裝版）。
        /// - keys：至少 2 個，需涵蓋 0 與 1（端點會自動補齊）
        /// - totalSeconds：總時長（Mixed=若 key 有 time 則以此覆蓋總長，Progress=直接當作速度尺度）
        /// - isDelta：相對位移 or 絕對座標
        /// - loop：是否正向循環（到 1 → 0 → 1 ...）
        /// </summary>
        public bool MoveAtomWithTimeline(AtomTimeline spec)
        {
            // At least two keys are required; ApplyTimeline then pads them so the waypoints cover
            // both the start and the end.
            if (spec.keys == null || spec.keys.Length < 2)
            {
                Debug.LogWarning("[MoveAtomWithTimeline] need >= 2 keys.");
                return false;
            }

            Transform t;
            int foundMol;
            // Searches the active molecule first and then the other one, unless
            // moleculeIndexOverride limits the search to a single molecule.
            if (!TryGetAtomTransform(spec.atomId, spec.moleculeIndexOverride, out t, out foundMol))
            {
                Debug.LogWarning($"[MoveAtomWithTimeline] AtomID={spec.atomId} not found.");
                return false;
            }

            // 用一個輕量 MonoBehaviour 來跑時間軸
            var old = t.GetComponent<_AtomMover>();
            // An earlier mover on the same atom is destroyed before the new one is added.
            // ApplyTimeline must come before Play, since Update does nothing while no waypoints
            // exist, and ApplyTimeline already snaps the atom to the first key.
            if (old != null) Destroy(old);
            var mover = t.gameObject.AddComponent<_AtomMover>();
            mover.ApplyTimeline(this, spec);
            mover.Play();
            return true;
        }

        /// <summary>
        /// 同時啟動多個原子的時間軸（回傳每筆是否成功啟動）。
        /// </summary>
        public List<bool> MoveAtomsWithTimelines(IEnumerable<AtomTimeline> specs)
        {
            // One bool per input timeline, in input order; a timeline that fails to start does not
            // stop the rest.
            var ok = new List<bool>();
            if (specs == null) return ok;

            foreach (var s in specs)
                ok.Add(MoveAtomWithTimeline(s));

            return ok;
        }
        /// <summary>
        /// 以「位置 + 時間」讓指定 Atom 平滑移動到目標位置。
        /// 內部會使用當前分子旗標（ActiveMoleculeIndex）尋找原子。
        /// </summary>
        /// <param name="atomId">要移動的原子編號（AtomInfo.AtomID）。</param>
        /// <param name="position">目標位置（依 positionSpace 解釋）。</param>
        /// <param name="seconds">移動總時長（秒）。</param>
        /// <param name="positionSpace">位置座標系：Unity（預設）或 Chemical。</param>
        /// <returns>成功則回傳 true；找不到指定原子則回傳 false。</returns>
        public bool MoveAtomAPI(int atomId, Vector3 position, float seconds,
                                PositionSpace positionSpace = PositionSpace.Unity)
        {
            // 1) 位置空間轉換（Chemical → Unity）
            Vector3 targetLocalPos = (positionSpace == PositionSpace.Chemical)
                ? ChemicalToUnity(position)   // ChemicalToUnity 會做 (x, z, y) 的座標軸對應
                : position;

            // Searches only the active molecule, unlike MoveAtomWithTimeline, which also tries the
            // other one.
            return MoveAtomSmoothLocal(atomId, targetLocalPos, seconds);

        }
        public bool MoveAtomAPI(int atomId, float x, float y, float z, float seconds,
                                PositionSpace positionSpace = PositionSpace.Unity)
        {
            return MoveAtomAPI(atomId, new Vector3(x, y, z), seconds, positionSpace);
        }

        /// <summary>
        /// Unity 座標系（localPosition）內插移動版本：傳入目標 Unity localPosition
        /// </summary>
        public bool MoveAtomSmoothLocal(int atomId, Vector3 targetLocalPosition, float seconds)
        {
            // Only direct children of the active molecule's atoms root are searched, by
            // AtomInfo.AtomID.
            int activeIndex = Mathf.Clamp(FileIOReader.Instance.ActiveMoleculeIndex, 0, 1);
            var parentRoot = FileIOReader.Instance.MoleculeConfigs[activeIndex].atomsParentRoots.transform;

            GameObject target = null;
            for (int i = 0; i < parentRoot.childCount; i++)
            {
                var go = parentRoot.GetChild(i).gameObject;
                var info = go.GetComponent<AtomInfo>();
                if (info != null && info.AtomID == atomId)
                {
                    target = go;
                    break;
                }
            }

            if (target == null)
            {
                Debug.LogWarning($"[MoveAtomSmoothLocal] AtomID={atomId} not found.");
                return false;
            }

            // The key depends only on the ID, so a new move of atom 3 stops any running move of
            // atom 3 started here, whichever molecule it was in.
            string key = $"move_{atomId}";
            StopCoroutineByKey(key);

            // The duration is floored at 0.0001 s so the coroutine never divides by zero; a
            // requested 0 therefore lands the atom in its first frame.
            var co = StartCoroutine(Co_MoveLocalPosition(
                target.transform,
                target.transform.localPosition,
                targetLocalPosition,
                Mathf.Max(0.0001f, seconds)
            ));
            StoreCoroutineByKey(key, co);
            return true;
        }
        /// <summary>
        /// 依 Atom 編號從目前啟用的分子中移除該原子（優先使用 TryRemoveAtom）
        /// </summary>
        public bool DeleteAtomById(int atomId)
        {
            var fileIO = FileIOReader.Instance;
            if (fileIO == null)
            {
                Debug.LogError("[AtomsManager] DeleteAtomById: FileIOReader.Instance is null.");
                return false;
            }

            // The active index is clamped to the MoleculeDatas range. TryRemoveAtom then accepts
            // only 0 and 1 and logs its own warning on failure, so a miss is logged twice.
            int activeMol = Mathf.Clamp(fileIO.ActiveMoleculeIndex, 0, fileIO.MoleculeDatas.Length - 1);
            bool ok = TryRemoveAtom(activeMol, atomId);
            if (!ok)
            {
                Debug.LogWarning($"[AtomsManager] DeleteAtomById: AtomID={atomId} not found in molecule {activeMol}.");
                return ok;
            }
            Debug.Log($"[AtomsManager] DeleteAtomById: Removed AtomID={atomId} from molecule {activeMol}.");
            return ok;
        }
        private void StoreCoroutineByKey(string key, Coroutine coroutine)
        {
            // Stops whatever is still stored under the key before storing the new handle; a
            // finished coroutine's handle stays in the dictionary until its key is used again.
            if (_runningCoroutines.TryGetValue(key, out var old) && old != null)
                StopCoroutine(old);
            _runningCoroutines[key] = coroutine;
        }

        private void StopCoroutineByKey(string key)
        {
            // Remove on an absent key just returns false, so this can be called before anything
            // was stored.
            if (_runningCoroutines.TryGetValue(key, out var co) && co != null)
                StopCoroutine(co);
            _runningCoroutines.Remove(key);
        }

        // Coroutine for smooth interpolation in Unity local position space.
        // Interpolates from the starting local position to the target local position over the specified duration,
        // and updates the AtomInfo.RuntimePosition property after completion.
        private IEnumerator Co_MoveLocalPosition(Transform targetTransform, Vector3 startLocalPos, Vector3 endLocalPos, float seconds)
        {
            // Progress is elapsed / seconds clamped to 1; with seconds 0.5 at 60 fps, the atom is
            // about a third of the way after 10 frames and at the end after about 30. A bond
            // update is requested on every frame of the move.
            float elapsed = 0f;
            var info = targetTransform.GetComponent<AtomInfo>();
            while (elapsed < seconds)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / seconds);
                targetTransform.localPosition = Vector3.LerpUnclamped(startLocalPos, endLocalPos, t);

                // The setter moves the transform too, so it is given the Unity local position.
                if (info != null)
                {
                    info.RuntimePosition = targetTransform.localPosition;
                }
                FileIOReader.Instance.RequestBondUpdate();
                yield return null;
            }

            // After the loop the position is set exactly to the target; a coroutine stopped
            // through StopCoroutineByKey skips this and leaves the atom part of the way there.
            targetTransform.localPosition = endLocalPos;
            if (info != null)
            {
                info.RuntimePosition = endLocalPos;
            }
            FileIOReader.Instance.RequestBondUpdate();
        }
        // Stores running coroutines indexed by a unique key for subsequent stopping/replacement.
        // When starting a new coroutine, if a coroutine with the same key already exists,
        // the old coroutine is stopped first to prevent concurrent state contention.
        private readonly Dictionary<string, Coroutine> _runningCoroutines = new();
        /// <summary>
        /// Component that MoveAtomWithTimeline adds to an atom. ApplyTimeline turns the keys into
        /// sorted waypoints, each holding t01 in 0..1, a Unity local position and a state; Update
        /// advances time and snaps the atom to the eased position every frame.
        /// </summary>
        class _AtomMover : MonoBehaviour
        {
            Transform _tr;
            /// <summary>
            /// After ApplyTimeline in either mode, the first waypoint has t01 0 and the last t01 1,
            /// because of the padding and clamping there.
            /// </summary>
            WayKey[] _way;
            /// <summary>
            /// Never below 0.0001, so elapsed _t divided by it always gives a finite u.
            /// </summary>
            float _T;          // 總秒數
            bool _loop;
            EaseType _ease;
            bool _playing;
            float _t;          // 已播放秒數
            AtomsManager _am;
            bool _isDelta;
            Vector3 _startLocal;   // 初始 local 位置（相對位移的參考）
            /// <summary>
            /// Starts as Keep, so the first Active or Inactive state reached is always applied.
            /// </summary>
            ActiveState _currentState = ActiveState.Keep;
            struct WayKey { public float t01; public Vector3 local; public ActiveState state; }

            public void ApplyTimeline(AtomsManager am, AtomsManager.AtomTimeline spec)
            {
                _am = am;
                _tr = transform;
                _loop = spec.loop;
                _ease = spec.ease;
                _isDelta = spec.isDelta;

                // 解析 Keys
                var keysList = new System.Collections.Generic.List<AtomsManager.MoveKey>(spec.keys.Length);
                // Progress is clamped to 0..1 and negative times to 0 on copies of the structs, so
                // the caller's key array is left unchanged.
                foreach (var k in spec.keys)
                    keysList.Add(new AtomsManager.MoveKey
                    {
                        progress = Mathf.Clamp01(k.progress),
                        time = Mathf.Max(0f, k.time),
                        position = k.position,
                        activeState = k.activeState
                    });

                // Time mode is chosen when any key has a time above 0; otherwise the keys are
                // placed by progress and totalSeconds only sets the duration.
                bool hasTimes = false;
                for (int i = 0; i < keysList.Count; i++) if (keysList[i].time > 0f) { hasTimes = true; break; }

                if (hasTimes)
                {
                    // Example: keys at 1 s and 3 s with totalSeconds 4 become 0 s (a copy of the 1
                    // s key), 1 s, 3 s and a 4 s hold of the last position, so t01 is 0, 0.25,
                    // 0.75 and 1. Without totalSeconds, the last key time (3 s) becomes the
                    // length.
                    keysList.Sort((a, b) => a.time.CompareTo(b.time));
                    if (keysList[0].time > 0f)
                        keysList.Insert(0, new AtomsManager.MoveKey { time = 0f, position = keysList[0].position, progress = 0f, activeState = keysList[0].activeState });

                    float maxTime = keysList[keysList.Count - 1].time;
                    _T = Mathf.Max(0.0001f, spec.totalSeconds > 0f ? spec.totalSeconds : maxTime);
                    if (maxTime < _T)
                        keysList.Add(new AtomsManager.MoveKey
                        {
                            time = _T,
                            position = keysList[keysList.Count - 1].position,
                            progress = 1f,
                            activeState = keysList[keysList.Count - 1].activeState
                        });

                    _way = new WayKey[keysList.Count];
                    // _startLocal is the atom's position when the timeline is applied; with
                    // isDelta, every key position is added to it.
                    _startLocal = _tr.localPosition;
                    for (int i = 0; i < keysList.Count; i++)
                    {
                        Vector3 p = keysList[i].position;
                        if (spec.space == PositionSpace.Chemical) p = _am.ChemicalToUnity(p);

                        // Keys later than _T, which happens when totalSeconds is shorter than the
                        // last key time, are clamped to t01 1.
                        float t01 = Mathf.Clamp01(keysList[i].time / _T);
                        _way[i] = new WayKey
                        {
                            t01 = t01,
                            local = _isDelta ? (_startLocal + p) : p,
                            state = keysList[i].activeState
                        };
                    }
                }
                else
                {
                    // Example: keys at progress 0.2 and 0.6 become 0 (a copy of 0.2), 0.2, 0.6 and
                    // 1 (a copy of 0.6); with totalSeconds 0 the run lasts 1 s.
                    keysList.Sort((a, b) => a.progress.CompareTo(b.progress));
                    if (keysList[0].progress > 0f)
                        keysList.Insert(0, new AtomsManager.MoveKey { progress = 0f, position = keysList[0].position, time = 0f, activeState = keysList[0].activeState });
                    if (keysList[keysList.Count - 1].progress < 1f)
                        keysList.Add(new AtomsManager.MoveKey { progress = 1f, position = keysList[keysList.Count - 1].position, time = 0f, activeState = keysList[keysList.Count - 1].activeState });

                    _T = Mathf.Max(0.0001f, spec.totalSeconds > 0f ? spec.totalSeconds : 1f);
                    _way = new WayKey[keysList.Count];
                    _startLocal = _tr.localPosition;
                    for (int i = 0; i < keysList.Count; i++)
                    {
                        Vector3 p = keysList[i].position;
                        if (spec.space == PositionSpace.Chemical) p = _am.ChemicalToUnity(p);

                        _way[i] = new WayKey
                        {
                            t01 = keysList[i].progress,
                            local = _isDelta ? (_startLocal + p) : p,
                            state = keysList[i].activeState
                        };
                    }
                }

                // The atom is put in its starting state and snapped to the first waypoint at once,
                // before Play, so it jumps if the first key differs from its current position.
                _t = 0f;
                ApplyActiveState(EvaluateState(0f));
                if (_way != null && _way.Length > 0) Snap(_way[0].local);
            }


            public void Play() { _playing = true; }
            public void Stop() { _playing = false; }
            /// <summary>
            /// Rewind resets time and restores the first waypoint and its state, but it does not
            /// change whether the mover is playing.
            /// </summary>
            public void Rewind() { _t = 0f; if (_way != null && _way.Length > 0) { ApplyActiveState(EvaluateState(0f)); Snap(_way[0].local); } }

            void Update()
            {
                // Does nothing until ApplyTimeline has built the waypoints and Play has been
                // called.
                if (!_playing || _way == null || _way.Length < 2) return;

                _t += Time.deltaTime;
                float u = _t / _T;

                // At the end, a looping timeline restarts from 0 and drops the time that ran past
                // _T; a non-looping one applies the last waypoint once more and stops.
                if (u >= 1f)
                {
                    if (_loop)
                    {
                        _t = 0f;
                        // 相對模式下：下一輪以「當前位置」為新的起點（保持偏移向量）
                        if (_isDelta)
                        {
                            // Delta loops re-anchor: every waypoint keeps its offset from the old
                            // start but is attached to the position snapped last. A path that ends
                            // 1 unit to the right of where it began therefore drifts about 1 unit
                            // further right each cycle.
                            Vector3 cur = _tr.localPosition;
                            for (int i = 0; i < _way.Length; i++)
                            {
                                // 以初始起點 _startLocal 為基準，把每個關鍵點「偏移」取出後，改接到當前點上
                                Vector3 offset = _way[i].local - _startLocal;
                                _way[i].local = cur + offset;
                            }
                            _startLocal = cur;
                        }
                        u = 0f;
                    }
                    else { u = 1f; _playing = false; }
                }

                ApplyActiveState(EvaluateState(u));
                Vector3 p = Evaluate(u);
                Snap(p);
            }

            Vector3 Evaluate(float t01)
            {
                // Outside the waypoint range the end positions are held. Inside it, a linear scan
                // finds the segment, and easing applies within that segment only: waypoints at 0,
                // 0.25, 0.75 and 1 with t01 0.5 give segment 0.25–0.75 and local fraction 0.5, the
                // midpoint under Linear.
                if (t01 <= _way[0].t01) return _way[0].local;
                if (t01 >= _way[_way.Length - 1].t01) return _way[_way.Length - 1].local;

                int i0 = 0, i1 = 1;
                for (int i = 1; i < _way.Length; i++)
                {
                    if (t01 <= _way[i].t01) { i0 = i - 1; i1 = i; break; }
                }

                float t0 = _way[i0].t01, t1 = _way[i1].t01;
                // Floored so two waypoints at the same t01 do not cause a division by zero.
                float seg = Mathf.Max(1e-6f, t1 - t0);

                float u01 = (t01 - t0) / seg;
                u01 = AtomsManager.EaseEval(_ease, u01);

                return Vector3.LerpUnclamped(_way[i0].local, _way[i1].local, u01);
            }
            // 找出到 t01 為止「最後一個非 Keep 的狀態」
            ActiveState EvaluateState(float t01)
            {
                // Returns the last non-Keep state among waypoints at or before t01; when all of
                // them are Keep it returns Keep, which ApplyActiveState ignores.
                var s = ActiveState.Keep;
                for (int i = 0; i < _way.Length; i++)
                {
                    if (t01 < _way[i].t01) break;
                    if (_way[i].state != ActiveState.Keep) s = _way[i].state;
                }
                return s;
            }

            // 立即（瞬移）套用狀態，並避免重複計算
            void ApplyActiveState(ActiveState s)
            {
                // An unchanged state is skipped, so components are toggled only on a change.
                // Active or Inactive enables or disables every Renderer, Collider and Canvas on
                // this object and its descendants, inactive ones included.
                if (s == ActiveState.Keep || s == _currentState) return;
                _currentState = s;
                bool on = (s == ActiveState.Active);

                foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = on;
                foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = on;
                foreach (var cv in GetComponentsInChildren<Canvas>(true)) cv.enabled = on;
            }

            void Snap(Vector3 local)
            {
                // RuntimePosition is stored in chemical axes, and a bond update is requested on
                // every snap.
                _tr.localPosition = local;

                var info = GetComponent<AtomInfo>();
                if (info != null) info.RuntimePosition = _am.UnityToChemical(local);

                FileIOReader.Instance?.RequestBondUpdate();
            }
        }
        /// <summary>
        /// Input is clamped to 0..1, and every curve maps 0 to 0 and 1 to 1. At t = 0.25: Linear
        /// gives 0.25, EaseIn 0.0625, EaseOut 0.4375, EaseInOut and EaseInOutQuad 0.125, and
        /// EaseOutCubic 0.578125.
        /// </summary>
        private static float EaseEval(EaseType ease, float t)
        {
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case EaseType.Linear: return t;
                case EaseType.EaseIn: return t * t;
                case EaseType.EaseOut: return 1f - (1f - t) * (1f - t);
                // The second half mirrors the first: t = 0.75 gives 1 - 0.5²/2 = 0.875.
                case EaseType.EaseInOut: return (t < 0.5f) ? (2f * t * t) : (1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f);
                case EaseType.EaseOutCubic: { float u = 1f - t; return 1f - (u * u * u); }
                case EaseType.EaseInOutQuad: return (t < 0.5f) ? (2f * t * t) : (1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f);
                default: return t;
            }
        }

        /// <summary>
        /// 在(activeIndex, 另一分子)中以 AtomInfo.AtomID 尋找 atomID 對應的 Transform；若指定分子則只找該分子。
        /// </summary>
        private bool TryGetAtomTransform(int atomId, int? molOverride, out Transform t, out int foundMolIndex)
        {
            // The outputs start as null and -1 so they are defined when nothing is found.
            t = null;
            foundMolIndex = -1;

            // The active molecule, clamped to 0 or 1, is searched first and then the other one. An
            // override replaces that order with a single molecule clamped the same way, so an
            // override of 5 searches molecule 1.
            int preferredIndex = Mathf.Clamp(FileIOReader.Instance.ActiveMoleculeIndex, 0, 1);
            int altIndex = 1 - preferredIndex;
            var trySequence = new int[] { preferredIndex, altIndex };

            // 若指定 molOverride 則只試它
            if (molOverride.HasValue)
            {
                int m = Mathf.Clamp(molOverride.Value, 0, 1);
                trySequence = new int[] { m };
            }

            foreach (var mol in trySequence)
            {
                var parent = FileIOReader.Instance.MoleculeConfigs[mol].atomsParentRoots.transform;

                // 用 AtomInfo.AtomID 比對（你已在 ApplyAtomInfo 寫入這個欄位）
                for (int i = 0; i < parent.childCount; i++)
                {
                    var go = parent.GetChild(i).gameObject;
                    var info = go.GetComponent<AtomInfo>();
                    // The first direct child with a matching AtomID wins, so an ID present in both
                    // molecules resolves to the one searched first.
                    if (info != null && info.AtomID == atomId)
                    {
                        t = go.transform;
                        foundMolIndex = mol;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
