using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Manages the pooling of atom GameObjects.
    /// </summary>
    public class AtomPoolManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton. A second instance destroys its own GameObject in Awake, and the first
        /// instance survives scene loads.
        /// </summary>
        public static AtomPoolManager Instance { get; private set; }

        [SerializeField, Min(0)]
        private int initialPoolSize = 100;
        private Dictionary<string, Queue<GameObject>> poolDict = new Dictionary<string, Queue<GameObject>>();
        private Transform _inactiveAtomPoolParent;

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Inactive pooled atoms are parented here, under the persistent manager, so they are
            // not destroyed with the scene.
            GameObject inactiveAtomPoolParentGameObject = new GameObject("InactiveAtomPool");
            inactiveAtomPoolParentGameObject.transform.SetParent(transform);
            _inactiveAtomPoolParent = inactiveAtomPoolParentGameObject.transform;
        }

        private void Start()
        {
            PrewarmAllElements(initialPoolSize);
        }

        /// <summary>
        /// Gets an atom from the pool or creates a new one.
        /// Also adds a Collider and Rigidbody for interaction.
        /// </summary>
        public GameObject GetAtom(
            string atomName, 
            Vector3 position, 
            Quaternion rotation, 
            int moleculeIndex, 
            int atomIndex, 
            Transform parent = null
        )
        {
            // Pools are keyed by the name requested here. ReturnAtom, however, keys by the
            // object's name, which is the prefab's name, so the two keys must match or returned
            // atoms go into a different queue.
            if (!poolDict.ContainsKey(atomName))
            {
                poolDict[atomName] = new Queue<GameObject>();
            }

            GameObject atomObj;

            // !!Prefab would be null if AtomsManager doesn't find any Prefab with the corresponding atomName
            GameObject prefab = AtomsManager.Instance.GetAtomPrefab(atomName);

            if (poolDict[atomName].Count > 0)
            {
                atomObj = poolDict[atomName].Dequeue();
                atomObj.transform.SetParent(null);
                SceneManager.MoveGameObjectToScene(atomObj, SceneManager.GetActiveScene());
                atomObj.SetActive(true);
            }
            else
            {
                if (prefab == null)
                {
                    Debug.LogError("Prefab for " + atomName + " not found in AtomsManager!");
                    return null;
                }

                atomObj = Instantiate(prefab);
                atomObj.name = prefab.name;
                AtomInfo atomInfo = atomObj.GetComponent<AtomInfo>();

                if (atomInfo != null)
                {
                    atomInfo.OriginalName = prefab.name;
                }
            }

            // set up outline
            if (OutlineManager.Instance != null)
            {
                // Every handout sets up the outline again, because pooled objects keep whatever
                // outline state they had before.
                OutlineManager.Instance.OutlineInitialization(atomObj);
            }
            else
            {
                Outline outline = atomObj.GetComponent<Outline>();

                if (outline == null)
                {
                    outline = atomObj.AddComponent<Outline>();
                }

                outline.enabled = false;
                outline.OutlineColor = Color.yellow;
            }

            atomObj.transform.localPosition = AtomsManager.Instance.ChemicalToUnity(position.x, position.y, position.z);
            atomObj.transform.rotation = rotation;
            atomObj.transform.localScale = prefab.transform.localScale;

            if (parent != null)
            {
                // After SetParent, the position and scale are written again in local space. The
                // earlier values were relative to the old parent.
                atomObj.transform.SetParent(parent);
                atomObj.transform.localPosition = AtomsManager.Instance.ChemicalToUnity(position.x, position.y, position.z);
                atomObj.transform.localScale = prefab.transform.localScale;
            }

            // The atom data is refreshed every time the object is reused. The original name is
            // kept, because it is filled in only when it is empty.
            ApplyAtomInfoFromName(atomObj, atomName, atomIndex);

            // 為原子加上配對選擇視覺效果元件
            PairSelectionVisual pairVisual = atomObj.GetComponent<PairSelectionVisual>();

            if (pairVisual == null)
            {
                pairVisual = atomObj.AddComponent<PairSelectionVisual>();
            }

            // Each handout resets the pair selection, so a reused object does not carry over a
            // highlight.
            pairVisual.SetupAtom(moleculeIndex, atomIndex);
            pairVisual.SetSelected(false);

            return atomObj;
        }

        /// <summary>
        /// Returns an atom to the pool with the specified name.
        /// </summary>
        public void ReturnAtom(GameObject atom)
        {
            AtomInfo atomInfo = atom.GetComponent<AtomInfo>();

            if (atomInfo != null)
            {
                // The name is restored before it is used as the pool key below. Names such as "C3"
                // would otherwise create their own queues.
                atom.name = atomInfo.OriginalName;
            }

            PairSelectionVisual pairVisual = atom.GetComponent<PairSelectionVisual>();

            if (pairVisual != null)
            {
                pairVisual.SetSelected(false);
            }

            atom.SetActive(false);
            atom.transform.SetParent(_inactiveAtomPoolParent);

            string atomName = atom.name;

            if (!poolDict.ContainsKey(atomName))
            {
                poolDict[atomName] = new Queue<GameObject>();
            }

            poolDict[atomName].Enqueue(atom);
        }

        /// <summary>
        /// Finds the GameObject of an atom by its unified data index.
        /// </summary>
        /// <param name="index">The index to search for.</param>
        /// <param name="switchMolecule">
        /// The index of the molecule to switch to if the atom is found.
        /// This is used when the atom is part of a different molecule than the currently displayed one.
        /// Note that this parameter is only used to differentiate between index conflicts.
        /// </param>
        /// <returns>
        /// The GameObject representing the atom, or null if not found.
        /// </returns>
        public GameObject FindAtomGOByIndex(int index, int switchMolecule)
        {
            // Throws if switchMolecule is out of range. Only the first atom with a matching index
            // is considered.
            Atom atom = FileIOReader.Instance.MoleculeDatas[switchMolecule].MoleculeParsedAtomList.FirstOrDefault(a => a.index == index);

            // If atom is not found, return null
            if (atom == null)
            {
                return null;
            }

            // The match is on a child name of element followed by index, such as "O7", among the
            // direct children only.
            string elementName = $"{atom.element}{atom.index}";

            // Find the GameObject with the corresponding name in the atomsParent
            foreach (Transform child in FileIOReader.Instance.MoleculeConfigs[switchMolecule].atomsParentRoots.transform)
            {
                if (child.name == elementName)
                {
                    return child.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Preloads a specified number of atoms for a given element.
        /// </summary>
        /// <param name="element">Element symbol used to look up the prefab and pool.</param>
        /// <param name="count">Target number of objects to keep ready in the pool.</param>
        public void PrewarmElement(string element, int count)
        {
            // Initialize the pool if the element queue has not been created yet
            if (!poolDict.ContainsKey(element))
            {
                poolDict[element] = new Queue<GameObject>();
            }

            // Get the prefab for the element from AtomsManager
            GameObject prefab = AtomsManager.Instance.GetAtomPrefab(element);
            if (prefab == null)
            {
                Debug.LogWarning($"找不到 {element} 的 Prefab，無法預熱。");
                return;
            }

            // Instantiate and queue objects until the pool reaches the requested count
            for (int i = poolDict[element].Count; i < count; i++)
            {
                GameObject prewarmAtom = Instantiate(prefab);
                prewarmAtom.name = prefab.name;
                AtomInfo atomInfo = prewarmAtom.GetComponent<AtomInfo>();

                // Initialize metadata if available
                if (atomInfo != null)
                {
                    atomInfo.OriginalName = prefab.name;
                }

                prewarmAtom.SetActive(false);

                // Set the pooled object as child of the queue
                prewarmAtom.transform.SetParent(_inactiveAtomPoolParent);

                poolDict[element].Enqueue(prewarmAtom);
            }
        }

        /// <summary>
        /// Preloads a specified number of atoms for all supported elements.
        /// </summary>
        /// <param name="countPerElement">Target number of objects per element.</param>
        public void PrewarmAllElements(int countPerElement = 50)
        {
            List<string> elements = AtomsManager.Instance.GetAllAtomElements();
            if (elements == null || elements.Count == 0)
            {
                Debug.LogWarning("AtomsManager 沒有任何元素 prefab，無法預熱。");
                return;
            }

            foreach (string element in elements)
            {
                PrewarmElement(element, countPerElement);
            }
        }

        /// <summary>
        /// Applies AtomInfo data extracted from the atom name (element symbol and ID).
        /// </summary>
        /// <param name="atom">The atom object.</param>
        /// <param name="elementSymbol">Optional element symbol.</param>
        /// <param name="atomId">Optional atom ID.</param>
        public void ApplyAtomInfoFromName(GameObject atom, string elementSymbol = "", int atomId = 0)
        {
            if (atom == null) return;

            AtomInfo info = atom.GetComponent<AtomInfo>();
            if (info == null)
            {
                info = atom.AddComponent<AtomInfo>();
            }

            // If element name is empty, try to parse from atom name
            if (string.IsNullOrEmpty(elementSymbol))
            {
                // Split the name at its first digit
                string name = atom.name;
                int firstDigit = name.Length;

                // Scanning backwards leaves the index of the first digit. For example, in "Fe12"
                // the first digit is at 2, which gives "Fe" and ID 12.
                for (int i = name.Length - 1; i >= 0; i--)
                {
                    if (char.IsDigit(name[i]))
                        firstDigit = i;
                }

                elementSymbol = name;
                // If the digit suffix does not parse as an integer (for example, because it
                // overflows), the whole name is used as the symbol and atomId is unchanged.
                if (firstDigit < name.Length && int.TryParse(name.Substring(firstDigit), out int parsedId))
                {
                    elementSymbol = name.Substring(0, firstDigit);
                    atomId = parsedId;
                }
            }

            // If the element is not found, the atomic number is -1 and the symbol is kept as
            // given.
            int atomNum = -1;
            string canonical = elementSymbol;
            if (AtomsManager.Instance._chemicalElementsData != null &&
                AtomsManager.Instance._chemicalElementsData.TryGetBySymbol(elementSymbol, out var elementData))
            {
                canonical = elementData.Symbol; // canonical e.g "H"
                atomNum   = elementData.AtomicNumber;
            }
            else
            {
                Debug.LogWarning($"[ApplyAtomInfoFromName] Element not found in database: {elementSymbol}");
            }

            info.SetFromData(atomId, canonical, atom.transform.localPosition, atomNum, originalNameIfEmpty: atom.name);
        }
    }
}
