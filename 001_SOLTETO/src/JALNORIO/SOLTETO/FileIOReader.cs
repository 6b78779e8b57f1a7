/*
 * Loads molecule files into one of two molecule slots and keeps the scene objects, bond caches and
 * UI in step with the loaded data; a single instance survives scene loads. ActiveMoleculeIndex
 * selects which pair of MoleculeConfigs and MoleculeDatas entries every load, clear, centring and
 * collider step reads and writes. LoadMoleculeFromPath runs one coroutine at a time. That
 * coroutine clears the active slot, steps ParseFileAutoRoutine (which picks a parser from the
 * extension and, for .xyz, from the first non-empty line), then builds the atom index map, applies
 * bond priority at the first key time, centres the axis and refits the collider. Bond transform
 * updates and axis recentring are deferred: RequestBondUpdate and MarkBoundsDirty only set flags,
 * which LateUpdate and Update consume once each. Bond-rule queries are forwarded to a
 * BondResolutionCoordinator, and index-based reloads go to a MoleculeLoadCoordinator.
 */
using JALNORIO.SOLTETO;
using SmartHydrogenRendering;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using Debug = UnityEngine.Debug;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Awake enforces one live instance through the static Instance property; later copies destroy
    /// their own GameObject.
    /// </summary>
    public class FileIOReader : Subject
    {
        /// <summary>
        /// Raised after the load coroutine's finally block, so a load whose step throws never
        /// raises it; the empty-lambda default means the event always has a target.
        /// </summary>
        public event Action OnMoleculeLoaded = () => { };

        public BondLengthDataSO BondsLengthDataSO;
        public ChemicalElementsDataSO ChemicalElementsData;
        public GameObject BondDistanceUIPrefab;

        public int SelectedFileIndex { get => _selectedFileIndex; set => _selectedFileIndex = value; }

        /// <summary>
        /// Filled in Start from the configured file directory; the .cif branch of
        /// ParseFileAutoRoutine looks file names up here to set SelectedFileIndex.
        /// </summary>
        public List<string> FilesName { get; private set; } = new List<string>();
        public List<Matrix4x4> SymOpMatrixs { get; private set; } = new List<Matrix4x4>();
        public List<RawAtomData> AtomsData { get; private set; } = new List<RawAtomData>();
        /// <summary>
        /// Keyed by molecule slot index; each value is the point list a symmetry build collects
        /// into.
        /// </summary>
        public Dictionary<int, List<Vector3>> chemDedupeByMolecule { get; private set; } = new Dictionary<int, List<Vector3>>();
        /// <summary>
        /// Creates the dictionary when it is null, then replaces the slot's list with an empty one,
        /// so calling it again discards anything gathered so far for that slot.
        /// </summary>
        public void BeginSymmetryBuild(int moleculeIndex)
        {
            if (chemDedupeByMolecule == null)
                chemDedupeByMolecule = new Dictionary<int, List<Vector3>>();

            chemDedupeByMolecule[moleculeIndex] = new List<Vector3>();
        }
        /// <summary>
        /// These lists are parallel to the two slots: InitializeMoleculeCollections appends entry i
        /// of each from MoleculeConfigs[i] and MoleculeDatas[i], so index i in every list belongs
        /// to slot i.
        /// </summary>
        public List<GameObject> MoleculeRoots { get; set; } = new List<GameObject>();
        public List<GameObject> BondsRoots { get; set; } = new List<GameObject>();
        public List<BoxCollider> MoleculeColliders { get; set; } = new List<BoxCollider>();
        public List<XRGrabInteractable> XRGrabInteractables { get; set; } = new List<XRGrabInteractable>();
        public List<List<GameObject>> BondDistanceLists { get; set; } = new List<List<GameObject>>();
        public List<Dictionary<GameObject, Transform>> AtomToBondParentMaps { get; set; } = new List<Dictionary<GameObject, Transform>>();
        public List<Vector3> InitialRootPos { get; set; } = new List<Vector3>();

        // Two molecule function
        public MoleculeConfig[] MoleculeConfigs = new MoleculeConfig[2];
        /// <summary>
        /// Awake reads entries 0 and 1 of both arrays directly, so both slots must be populated
        /// before Awake runs.
        /// </summary>
        public MoleculeData[] MoleculeDatas = new MoleculeData[2];
        public bool RaycastDetectorDistance { get => raycastDetectorDistance; set => raycastDetectorDistance = value; }
        public int ActiveMoleculeIndex { get => activeMoleculeIndex; set => activeMoleculeIndex = value; }

        /// <summary>
        /// One loader instance serves every Babel-style .xyz load.
        /// </summary>
        private readonly BabelXyzSingleFrameLoader _babelLoader = new BabelXyzSingleFrameLoader();

        /// <summary>
        /// Takes the leading run of letters of an atom object's name as its element symbol; for
        /// example "Cl3" gives "Cl" and "C12" gives "C".
        /// </summary>
        private static readonly Regex _elementRegex = new Regex("^[A-Za-z]+", RegexOptions.Compiled);

        /// <summary>
        /// Both views return null when no coordinator is assigned; otherwise they expose the
        /// coordinator's own collections, so changes made through them affect the coordinator's
        /// data.
        /// </summary>
        public HashSet<(int, int)> _explicitLockedPairs => _bondCoordinator ? _bondCoordinator._explicitLockedPairs : null;
        public List<PersistentBondRule> persistentBondRules => _bondCoordinator ? _bondCoordinator.persistentBondRules : null;

        #region Private Variables
        /// <summary>
        /// Snapshot keyed by atom object name, so two atoms with the same name keep only the
        /// position of the later one.
        /// </summary>
        private Dictionary<string, Vector3> _initialWorldPos = new Dictionary<string, Vector3>();
        public string _selectedFileName = "";
        public bool HideHydrogenEnabled { get; set; }
        public static FileIOReader Instance { get; private set; }

        /// <summary>
        /// Starts true so the first LateUpdate performs one bond-transform pass even before any
        /// request.
        /// </summary>
        bool _needUpdateBonds = true;
        public bool IsLoading { get; private set; }
        /// <summary>
        /// Used only by the .xyz first-line scan: with 200, the scan yields after the 200th, 400th,
        /// and so on blank line, so a long run of leading blank lines does not stall one frame.
        /// </summary>
        [SerializeField] private int _yieldBatchSize = 200;

        /// <summary>
        /// Starts true so the first Update recentres the axis on whatever the active slot shows.
        /// </summary>
        private bool _isBoundsDirty = true;
        public void ClearRenderStyleFlags()
        {
            HideHydrogenEnabled = false;
        }
        public void MarkBoundsDirty()
        {
            _isBoundsDirty = true;
        }

        private bool raycastDetectorDistance;
        private int activeMoleculeIndex;

        public Matrix4x4 UnitVectors { get; set; } = new Matrix4x4();

        #endregion

        /// <summary>
        /// Returns 0 when no coordinator is assigned; ShowDistanceGraphFor maps this value to the
        /// integer bond code it plots.
        /// </summary>
        public float GetBondTypeOrInferAt(MoleculeData data, int a, int b, float t)
        { 
            if (_bondCoordinator == null) return 0f;
            return _bondCoordinator.GetBondTypeOrInferAt_Public(data, a, b, t);
        }

        [SerializeField] private int _selectedFileIndex;
        [SerializeField] private BondResolutionCoordinator _bondCoordinator;
        [SerializeField] private DistanceGraph2D distanceGraph;

        /// <summary>
        /// Order matters here: the coordinators are located and the parallel lists are built before
        /// anything indexes MoleculeRoots or BondsRoots by slot.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(this.gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            // Prefers a coordinator on the same GameObject and falls back to the first one found
            // in the scene.
            if (_bondCoordinator == null) _bondCoordinator = GetComponent<BondResolutionCoordinator>();
            if (_bondCoordinator == null) _bondCoordinator = FindFirstObjectByType<BondResolutionCoordinator>();

            // The lists built here hold the same List and Dictionary objects as
            // MoleculeData.bondDistances and atomToBondParent, so clearing the data's collections
            // also empties these entries.
            InitializeMoleculeCollections();

            _moleculeLoadCoordinator = FindFirstObjectByType<MoleculeLoadCoordinator>();

            // InitialRootPos was filled a few lines earlier, and Vector3 is copied by value, so
            // that list holds the values these fields had before these assignments.
            MoleculeDatas[0].initialRootPos = MoleculeConfigs[0].atomsParentRoots.transform.position;
            MoleculeDatas[1].initialRootPos = MoleculeConfigs[1].atomsParentRoots.transform.position;
            _initialWorldPos.Clear();
            // Only the direct children of slot 0's atom root are recorded.
            foreach (Transform atom in MoleculeConfigs[0].atomsParentRoots.transform)
            {
                _initialWorldPos[atom.name] = atom.position;
            }
        }


        /// <summary>
        /// Slot 1 starts hidden, the file list feeds the UI, and the file at SelectedFileIndex is
        /// requested through the load coordinator.
        /// </summary>
        void Start()
        {

            MoleculeConfigs[1].molecules.SetActive(false);
            UIActionHandler.Instance.saveFilesUI.SetActive(false);
            FilesName = MoleculeFileListProvider.LoadFiles(GameDefinition.FILE_DIRECTORY);
            // The example flag is a plain substring test on the configured directory path.
            bool isExample = GameDefinition.FILE_DIRECTORY.Contains("Example_babelFormat");
            UIActionHandler.Instance.UIInitialization(SelectedFileIndex, FilesName, isExample);

            // The scale assignments below run in this same frame, whatever work ReloadXYZFile
            // starts.
            ReloadXYZFile(SelectedFileIndex);

            MoleculeConfigs[0].molecules.transform.localScale = MoleculeDatas[0].scale * Vector3.one;
            MoleculeConfigs[1].molecules.transform.localScale = MoleculeDatas[1].scale * Vector3.one;

        }

        void Update()
        {

            // Runs at most once per MarkBoundsDirty call: it caches the active slot's renderer
            // bounds and moves that slot's axis object to their centre.
            if (_isBoundsDirty)
            {
                _cachedBounds = GetRendererBounds(MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots);
                CenterAxisPointToMolecule(MoleculeConfigs[ActiveMoleculeIndex].moleculesAxis, MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots);
                _isBoundsDirty = false;
            }

        }

        /// <summary>
        /// Performs at most one bond-transform pass per frame; any number of RequestBondUpdate
        /// calls in a frame fold into this single pass.
        /// </summary>
        void LateUpdate()
        {
            if (!_needUpdateBonds)
                return;

            // 暫存 & 校正旋轉
            var originalRotation = MoleculeConfigs[ActiveMoleculeIndex].molecules.transform.rotation;
            // Bond transforms are computed with the molecule temporarily unrotated, and the saved
            // rotation is restored afterwards, so the rotation the user applied is preserved.
            MoleculeConfigs[ActiveMoleculeIndex].molecules.transform.rotation = Quaternion.identity;

            // 更新鍵結（這時候用的是正確的 separation vector）
            BondBuilder.UpdateAllBondTransforms(ActiveMoleculeIndex, MoleculeDatas[0].scale, MoleculeDatas[1].scale);

            // 還原旋轉
            MoleculeConfigs[ActiveMoleculeIndex].molecules.transform.rotation = originalRotation;

            // Cleared only after the pass, so a request made during the pass itself is not kept.
            _needUpdateBonds = false;
        }


        /// <summary>
        /// Rebuilds the parallel per-slot lists from scratch, so calling it again drops earlier
        /// entries rather than appending duplicates.
        /// </summary>
        private void InitializeMoleculeCollections()
        {
            MoleculeRoots = new List<GameObject>();
            BondsRoots = new List<GameObject>();
            MoleculeColliders = new List<BoxCollider>();
            XRGrabInteractables = new List<XRGrabInteractable>();
            BondDistanceLists = new List<List<GameObject>>();
            AtomToBondParentMaps = new List<Dictionary<GameObject, Transform>>();
            InitialRootPos = new List<Vector3>();

            // With the two arrays of length 2 this gives 2; a shorter data array would limit the
            // lists to its length.
            int count = Mathf.Min(MoleculeConfigs.Length, MoleculeDatas.Length); // 如果 Config 比 Data 多就擋掉

            for (int i = 0; i < count; i++)
            {
                var config = MoleculeConfigs[i];
                var data = MoleculeDatas[i];

                MoleculeRoots.Add(config.atomsParentRoots);
                BondsRoots.Add(config.bondsParentRoots);
                MoleculeColliders.Add(config.moleculesColliders);
                XRGrabInteractables.Add(config.grabInteractables);

                BondDistanceLists.Add(data.bondDistances);
                AtomToBondParentMaps.Add(data.atomToBondParent);
                InitialRootPos.Add(data.initialRootPos);
            }
        }


        /// <summary>
        /// These forwarders guard against a missing coordinator; the first two log an error, while
        /// the logging and partitioning forwarders return silently.
        /// </summary>
        public void ApplyBondPriorityAtTime(float t)
        {
            if (_bondCoordinator == null) { Debug.LogError("[FileIOReader] Missing BondResolutionCoordinator."); return; }
            _bondCoordinator.ApplyBondPriorityAtTime(t);
        }

        public void RebuildBondsByDistanceOnly()
        {
            if (_bondCoordinator == null) { Debug.LogError("[FileIOReader] Missing BondResolutionCoordinator."); return; }
            _bondCoordinator.RebuildBondsByDistanceOnly();
        }

        public void LogBondTimelineForPair(int a, int b, bool ignoreSpecialTime = false)
        {
            if (_bondCoordinator == null) return;
            _bondCoordinator.LogBondTimelineForPair(a, b, ignoreSpecialTime);
        }
        public void LogDistanceAtKeysForPair(int a, int b)
        {
            if (_bondCoordinator == null) return;
            _bondCoordinator.LogDistanceAtKeysForPair(a, b);
        }

        public void CalculateBondsSpatialPartitioning()
        {
            if (_bondCoordinator == null) return;
            _bondCoordinator.CalculateBondsSpatialPartitioning_Public();
        }


        private MoleculeLoadCoordinator _moleculeLoadCoordinator;
        public int GetSelectedFileIndex()
        {
            return SelectedFileIndex;
        }

        /// <summary>
        /// Only forwards to the load coordinator and logs an error when none was found in Awake.
        /// </summary>
        public void ReloadXYZFile(int index)
        {
            if (_moleculeLoadCoordinator == null)
            {
                Debug.LogError("[FileIOReader] MoleculeLoadCoordinator not found in scene.");
                return;
            }

            _moleculeLoadCoordinator.ReloadXYZFile(index);
        }

        /// <summary>
        /// Stores the index on the active slot's data and makes that slot's molecule visible; the
        /// file itself is not loaded here.
        /// </summary>
        public void PrepareLoadByIndex(int index)
        {
            MoleculeDatas[ActiveMoleculeIndex].SetSelectedFileIndex(index);
            MoleculeConfigs[ActiveMoleculeIndex].molecules.SetActive(true);
        }

        private Coroutine _loadRoutine;

        /// <summary>
        /// A request made while a load is running is dropped with a warning, not queued.
        /// </summary>
        public void LoadMoleculeFromPath(string fullPath)
        {
            // 避免重複載入
            if (IsLoading)
            {
                Debug.LogWarning($"[FileIOReader] 目前正在載入中，忽略這次請求：{fullPath}");
                return;
            }

            // Any routine still tracked is stopped before the new one starts, so at most one load
            // coroutine runs.
            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
                _loadRoutine = null;
            }

            _loadRoutine = StartCoroutine(LoadMoleculeFromPathRoutine(fullPath));
        }

        /// <summary>
        /// Progress rises 0.05, 0.1, 0.8, 0.85, 0.9, 0.95 and then 1, with frame yields between the
        /// heavy steps so the loading overlay keeps drawing.
        /// </summary>
        private IEnumerator LoadMoleculeFromPathRoutine(string fullPath)
        {
            // Set before the try so the finally block always clears it, including when a step
            // throws.
            IsLoading = true;
            try
            {
                // 顯示「建構中」UI
                if (LoadingUI.Instance != null)
                {
                    LoadingUI.Instance.Show();
                }

                // 給一幀讓 UI 先畫出來
                yield return null;
                yield return null; // 再多一幀，確保 UI 有渲染一次

                LoadingUI.Instance?.SetProgress(0.05f);

                // 安全起見，把舊的 Atom / Bond 物件先刪掉
                ClearAllAtomsAndBonds();

                // 讓 Clear 完整跑完一次再繼續

                yield return null;

                // The extension test is case-insensitive through ToLower, so ".CIF" also counts.
                bool isCifLoad = Path.GetExtension(fullPath).ToLower() == ".cif";
                NotifyObservers(UIDefinition.UiToggleAction.ToggleReactionInteractables, isCifLoad);

                // These objects are read after the clear. Later steps read ActiveMoleculeIndex
                // again, so the index must not change while a load is running.
                var molecule = MoleculeConfigs[ActiveMoleculeIndex].molecules;
                var atomParent = MoleculeRoots[ActiveMoleculeIndex];
                var bondParent = BondsRoots[ActiveMoleculeIndex];
                var collider = MoleculeColliders[ActiveMoleculeIndex];

                molecule.SetActive(true);

                LoadingUI.Instance?.SetProgress(0.1f);

                bool parseSuccess = false;
                // 非同步幀分批解析與生成
                // Stepped here rather than handed to the scheduler, so a parser's exception
                // passes through this routine's finally.
                var parse = ParseFileAutoRoutine(
                    fullPath, atomParent, bondParent,
                    (result) => { parseSuccess = result; });
                while (parse.MoveNext()) yield return parse.Current;

                LoadingUI.Instance?.SetProgress(0.8f);

                // 解析完成後：Mass 計算
                var mass = CalculateActiveMoleculeMass();
                // Only the file name, without its directory, is kept as the selected name.
                string relPath = Path.GetFileName(fullPath);
                _selectedFileName = relPath;
                Debug.Log($"[Molecule Mass] File = {relPath}, Mass = {mass:F4} u");

                // Build index map - step 1
                EnsureAtomIndexMapBuilt(ActiveMoleculeIndex);

                // The index map is built before bond priority is applied, so the later steps can
                // resolve atom IDs to objects.
                yield return null;
                LoadingUI.Instance?.SetProgress(0.85f);

                // 處理鍵結初始化
                var data = MoleculeDatas[ActiveMoleculeIndex];
                // Bond priority is applied at the earliest key time, and only when the molecule
                // has key frames.
                if (data.sortedKeysFrame != null && data.sortedKeysFrame.Count > 0)
                {
                    float startTime = data.sortedKeysFrame[0];
                    ApplyBondPriorityAtTime(startTime);
                }

                yield return null;
                LoadingUI.Instance?.SetProgress(0.9f);

                // 置中與對齊
                CenterAxisPointToMolecule(MoleculeConfigs[ActiveMoleculeIndex].moleculesAxis, MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots);
                // The collider is fitted after the axis is centred, using the molecule's unrotated
                // bounds.
                AdjustColliderRotation(collider, atomParent, molecule);

                // The bond transform update is deferred to LateUpdate, while bond grouping runs
                // immediately.
                RequestBondUpdate();
                BondGrouper.GroupBondsByPair(ActiveMoleculeIndex);

                yield return null;
                LoadingUI.Instance?.SetProgress(0.95f);

                BondTypePanelManager.Instance?.RebuildFromMolecule(ActiveMoleculeIndex);
                AutoAnglePanelManager.Instance?.RebuildFromMolecule(ActiveMoleculeIndex);

                yield return null;

                // Rebuild Dihedrals
                if (DihedralTool.Instance != null && data != null && data.atomIndexToObject != null)
                {
                    // Every atom in the index map is passed, in the dictionary's value order.
                    var allAtoms = new List<GameObject>(data.atomIndexToObject.Values);
                    DihedralTool.Instance.AutoGenerateDihedrals(allAtoms, 1.9f);
                }
                // 收尾
                LoadingUI.Instance?.SetProgress(1f);

                // 稍等一點點再關掉，避免太閃
                yield return new WaitForSeconds(0.2f);
            }
            finally
            {
                // Runs also when a step throws (e.g. a file that can't be read), so the overlay
                // closes and later loads are not ignored.
                if (LoadingUI.Instance != null)
                {
                    // Hiding the overlay here closes it on both success and failure.
                    LoadingUI.Instance.Hide();
                }
                // Clearing both the flag and the handle lets the next LoadMoleculeFromPath call
                // start.
                IsLoading = false;
                _loadRoutine = null;
            }

            // Reached only when the try block finished without an exception.
            OnMoleculeLoaded?.Invoke();

        }

        // 確保分子原子索引字典點裡面有資料
        private void EnsureAtomIndexMapBuilt(int moleculeIndex)
        {
            // Builds the AtomID-to-object map only when the map is empty, so a map filled by a
            // parser is left unchanged.
            var data = MoleculeDatas[moleculeIndex];

            if (data.atomIndexToObject == null)
            {
                data.atomIndexToObject = new Dictionary<int, GameObject>();
            }

            // 已經有就不重建
            if (data.atomIndexToObject.Count > 0)
                return;

            // Only direct children that carry AtomInfo are mapped; when two children share an
            // AtomID, the first one in child order is kept.
            foreach (Transform child in this.MoleculeRoots[moleculeIndex].transform)
            {
                var atomInfo = child.GetComponent<AtomInfo>();
                if (atomInfo == null) continue;

                int id = atomInfo.AtomID;
                if (!data.atomIndexToObject.ContainsKey(id))
                {
                    data.atomIndexToObject.Add(id, child.gameObject);
                }
            }
        }


        /// <summary>
        /// Starts from the first renderer's bounds rather than an empty box so the origin is not
        /// pulled into the result; with no renderers it returns a zero-size box at the origin.
        /// </summary>
        public Bounds GetRendererBounds(GameObject objectRoot)
        {
            Renderer[] renderers = objectRoot.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }

        private Bounds _cachedBounds;

        /// <summary>
        /// Writes the active slot's visible atoms in the ":ATOM" layout, so ParseFileAutoRoutine
        /// reads the file back through TagBasedXyzLoader; each call overwrites the same file under
        /// Application.dataPath.
        /// </summary>
        public void ExportXYZ()
        {
            string filePath = Application.dataPath + "/DefaultOutputXYZFile.xyz";

            using (StreamWriter sw = new StreamWriter(filePath))
            {
                sw.WriteLine(":ATOM");

                // Atoms are numbered from 1 in the order they are written, so skipped inactive
                // atoms leave no gaps in the numbering.
                int atomCount = 1;

                foreach (Transform child in MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots.transform)
                {
                    if (child.gameObject.activeInHierarchy)
                    {
                        string atomName = child.name;

                        Match match = _elementRegex.Match(atomName);
                        // When a name has no leading letters, the whole name is written as the
                        // element.
                        string atomElement = match.Success ? match.Value : atomName;

                        // The local position is used, so coordinates are relative to the atom root
                        // and independent of how the molecule is moved or rotated.
                        Vector3 atomPos = child.localPosition;
                        // Y and Z are swapped on write to move from the scene's Y-up local axes
                        // into the file's chemical axis order, so the file round-trips through the
                        // tag loader.
                        string line = $"{atomCount}\t{atomElement}\t{atomPos.x:F5}\t{atomPos.z:F5}\t{atomPos.y:F5}";
                        sw.WriteLine(line);
                        atomCount++;

                    }
                }
            }
        }

        /// <summary>
        /// Depth-first and preorder: each child comes before its own descendants, and the starting
        /// transform itself is not included.
        /// </summary>
        private List<Transform> GetAllChildren(Transform parent)
        {
            List<Transform> allChildren = new List<Transform>();
            foreach (Transform child in parent)
            {
                allChildren.Add(child);
                allChildren.AddRange(GetAllChildren(child));
            }
            return allChildren;
        }

        /// <summary>
        /// Registers each child's AtomInfo as an Atom at its current local position, then sorts the
        /// list by index. The 0f key must already exist, which is why ParseFileAutoRoutine calls
        /// EnsureStartFrameFromSceneAtoms first.
        /// </summary>
        private void LableAtoms()
        {
            // 紀錄當前模型狀態
            MoleculeData _currentMoleculeData = MoleculeDatas[ActiveMoleculeIndex];

            var atomChildren = MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots.transform;

            // The frame positions only bound the loop: it stops at the smaller of the child count
            // and the frame's atom count.
            List<Vector3> atomPositions = _currentMoleculeData.atomPositionsByKeysFrame[0f];
            for (int i = 0; i < atomChildren.childCount && i < atomPositions.Count; i++)
            {
                Transform atomTrans = atomChildren.GetChild(i);
                AtomInfo atomInfo = atomTrans.GetComponent<AtomInfo>();

                if (atomInfo != null)
                {
                    Atom atom = new Atom(
                        atomInfo.AtomID,
                        atomInfo.Element,
                        atomTrans.localPosition
                    );
                    _currentMoleculeData.AddOrUpdateAtom(atom);
                }
            }
            _currentMoleculeData.SortAtomsByIndex();
        }


        // ---- 補上起始幀 ----
        // 重點：
        // - 若尚無 frame=0，依場景原子的 localPosition（按 AtomID 排序）建立 frame=0，供 ApplyFrames(0f) 使用。
        private void EnsureStartFrameFromSceneAtoms(int moleculeIndex, Transform atomsRoot)
        {
            // Out-of-range indexes and a null data entry are ignored silently.
            if (MoleculeDatas == null || moleculeIndex < 0 || moleculeIndex >= MoleculeDatas.Length)
                return;

            var data = MoleculeDatas[moleculeIndex];
            if (data == null)
                return;

            if (data.atomPositionsByKeysFrame == null)
                data.atomPositionsByKeysFrame = new Dictionary<float, List<Vector3>>();

            // A frame 0 already produced by a parser is kept unchanged.
            if (data.atomPositionsByKeysFrame.ContainsKey(0f))
                return;

            // Children without AtomInfo are skipped, so the frame can hold fewer entries than the
            // root has children.
            var ordered = new List<(int id, Vector3 pos)>(atomsRoot.childCount);

            for (int i = 0; i < atomsRoot.childCount; i++)
            {
                var child = atomsRoot.GetChild(i);
                var info = child.GetComponent<AtomInfo>();
                if (info == null)
                    continue;

                ordered.Add((info.AtomID, child.localPosition));
            }

            // 保證 frame=0 與後面建材的原子索引順序一致
            ordered.Sort((a, b) => a.id.CompareTo(b.id));

            var positions = new List<Vector3>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
                positions.Add(ordered[i].pos);

            data.atomPositionsByKeysFrame[0f] = positions;
        }

        /// <summary>
        /// Moves the active slot's root to the reference slot's local position and world rotation,
        /// then puts each atom back at the given world position and copies the resulting local
        /// position into the parsed atom list.
        /// </summary>
        private void AlignMoleculeToReference(List<Vector3> currentStartList, int originalPointIndex)
        {
            var _currentMoleculeData = MoleculeDatas[ActiveMoleculeIndex];
            var _originalMoleculeData = MoleculeDatas[originalPointIndex];

            var _currentMoleculeConfig = MoleculeConfigs[ActiveMoleculeIndex];
            var _originalMoleculeConfig = MoleculeConfigs[originalPointIndex];

            // An exact float comparison, so any difference in scale stops the alignment.
            if (_currentMoleculeData.scale != _originalMoleculeData.scale)
            {
                Debug.LogWarning("Scale 不一致，無法進行對齊。");
                return;
            }

            // The scale check runs first, so a mismatch is reported even when both indexes are the
            // same.
            if (ActiveMoleculeIndex == originalPointIndex)
                return;

            // 對齊位置與旋轉
            _currentMoleculeConfig.molecules.transform.localPosition = _originalMoleculeConfig.molecules.transform.localPosition;
            _currentMoleculeConfig.molecules.transform.rotation = _originalMoleculeConfig.molecules.transform.rotation;

            var atomChildren = _currentMoleculeConfig.atomsParentRoots.transform;
            var atoms = _currentMoleculeData.MoleculeParsedAtomList;

            // 更新每顆原子的世界座標
            for (int i = 0; i < atomChildren.childCount && i < currentStartList.Count; i++)
            {
                Transform atomTrans = atomChildren.GetChild(i);
                atomTrans.position = currentStartList[i];

                // 取得 child 的新 localPosition → 現在的分子屬性
                // 為了更新 Math 分子資訊，需要使用 Atom 來更新
                atoms[i].position = atomTrans.localPosition;
            }

            RequestBondUpdate();

            // The axis is put back at the root's local origin; the collider is then refitted to
            // the new atom layout.
            _currentMoleculeConfig.moleculesAxis.transform.localPosition = Vector3.zero;

            // 更新碰撞器
            AdjustColliderRotation(_currentMoleculeConfig.moleculesColliders, _currentMoleculeConfig.atomsParentRoots, _currentMoleculeConfig.molecules);
        }

        /// <summary>
        /// Empties the active slot: ribbon meshes are destroyed, atoms and bonds go back to their
        /// pools, per-molecule bond and vibration state is reset, and other tools drop references
        /// to the old objects.
        /// </summary>
        public void ClearAllAtomsAndBonds()
        {
            var _currentMoleculeConfig = MoleculeConfigs[ActiveMoleculeIndex];
            var _currentMoleculeData = MoleculeDatas[ActiveMoleculeIndex];



            // ribbon mesh kept for use
            List<GameObject> ribbonMeshObjects = new();
            // Ribbon objects are collected first and changed afterwards, so the hierarchy is not
            // altered while it is being enumerated.
            foreach (Transform child in _currentMoleculeConfig.atomsParentRoots.transform)
            {
                if (child.name == "Ribbon_Mesh")
                    ribbonMeshObjects.Add(child.gameObject);
            }

            foreach (var obj in ribbonMeshObjects)
            {
                // Destroy takes effect at the end of the frame, so detaching first removes the
                // ribbon from the child list immediately and later child scans, such as
                // HasRibbonModel, no longer find it.
                obj.transform.SetParent(null);  // 脫離原本的父節點
                Destroy(obj);
            }

            // 原子回收
            foreach (var atom in AtomsManager.Instance.Atoms)
            {
                GameObject atomGO = atom.GetGameObject();
                AtomPoolManager.Instance.ReturnAtom(atomGO);
            }

            // Pooled bonds are returned before the bond collections below are cleared.
            ReturnAndClearBondList(_currentMoleculeConfig.bondsParentRoots, _currentMoleculeData.bondDistances);

            _currentMoleculeData.ClearAllAtoms(false);

            VibrationPlayer.Instance?.Stop(false);
            _currentMoleculeData.vibrationModes.Clear();
            // -1 is the same value the Gaussian branch sets for a freshly loaded molecule.
            _currentMoleculeData.activeVibrationIndex = -1;
            BondManager.Instance.bondConfigs[ActiveMoleculeIndex].currentBondTypeList.Clear();
            _currentMoleculeData.atomToBondParent.Clear();
            _currentMoleculeData.bondDistances.Clear();

            _currentMoleculeData.ClearBondTypes(false);
            _currentMoleculeData.bondObjects.Clear();
            _currentMoleculeConfig.grabInteractables.colliders.Clear();

            _explicitLockedPairs.Clear();

            // This must stay after the pool loop above, which enumerates this collection.
            AtomsManager.Instance.ClearAtoms();

            // 清 BondBuilder 的 cache（做到「每次清除全部的鏈結」）
            BondBuilder.GetBondTransforms(ActiveMoleculeIndex).Clear();
            // Both BondBuilder caches for the slot are cleared, so no transform from the previous
            // molecule stays cached.
            BondBuilder.ClearAtomVisualCache(ActiveMoleculeIndex);

            // 清空「選取中的原子/鍵」，避免 raycastManager 手上還握著舊物件引用
            if (RaycastDetector.Instance != null)
                RaycastDetector.Instance.ClearAllForMoleculeSwitch();

            // 清 Rotation / Mirror 的 ghost（避免下一個分子讀到舊 ghost）
            if (RotationManager.Instance != null)
                RotationManager.Instance.DestroyGhost();

            if (MirrorManager.Instance != null)
                MirrorManager.Instance.DestroyGhost();
            if (SymmetryGhostPlayer.Instance != null)
                SymmetryGhostPlayer.Instance.DestroyAllSymmetryVisuals();
        }


        /// <summary>
        /// Only sets a flag; LateUpdate performs the actual work once per frame.
        /// </summary>
        public void RequestBondUpdate()
        {
            _needUpdateBonds = true;
        }



        // 為碰撞器選擇正確軸向
        public void AdjustColliderToAtoms(BoxCollider collider, GameObject moleculeRoot)
        {
            Renderer[] renderers = moleculeRoot.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                collider.enabled = false;
                return;
            }

            Bounds bounds = renderers[0].bounds;
            foreach (var r in renderers)
                bounds.Encapsulate(r.bounds);

            // 調整碰撞器位置與大小（取絕對值以支援反向座標）
            collider.center = moleculeRoot.transform.InverseTransformPoint(bounds.center);
            Vector3 size = bounds.size;
            Vector3 localSize = moleculeRoot.transform.InverseTransformVector(size);
            // InverseTransformVector keeps the sign of a negative scale; for example a root scale
            // of (-2, 1, 1) turns a world size of (4, 1, 1) into (-2, 1, 1), which becomes (2, 1,
            // 1).
            collider.size = new Vector3(Mathf.Abs(localSize.x), Mathf.Abs(localSize.y), Mathf.Abs(localSize.z));

        }

        /// <summary>
        /// The world bounds box is aligned with the world axes, so the molecule is unrotated while
        /// the collider is fitted and its rotation is restored afterwards; otherwise a rotated
        /// molecule would produce an oversized box.
        /// </summary>
        public void AdjustColliderRotation(BoxCollider collider, GameObject moleculeRoot, GameObject molecule)
        {
            // 暫存原始旋轉
            Quaternion originalRotation = molecule.transform.rotation;
            // 校正旋轉
            molecule.transform.rotation = Quaternion.identity;

            AdjustColliderToAtoms(collider, moleculeRoot);

            // 還原旋轉
            molecule.transform.rotation = originalRotation;
        }

        /// <summary>
        /// Groups files into .xyz, .cif and .log/.out sections, each sorted and preceded by a
        /// header entry whose index is -1. Other extensions, and extensions in a different letter
        /// case, are not listed.
        /// </summary>
        public List<(string FileName, bool IsHeader, int IndexInFull)> GetDropdownFileList()
        {
            var finalList = new List<(string, bool, int)>();

            // The index counts files across all sections in display order, not positions in
            // FilesName; for FilesName {b.cif, a.xyz, c.log} the entries read header, a.xyz 0,
            // header, b.cif 1, header, c.log 2.
            int currentAddedIndex = 0; // 這是「加入 finalList 時的計數器」

            var xyzFiles = FilesName.Where(f => f.EndsWith(".xyz")).OrderBy(f => f).ToList();
            var cifFiles = FilesName.Where(f => f.EndsWith(".cif")).OrderBy(f => f).ToList();
            var gaussianFiles = FilesName.Where(f => f.EndsWith(".log") || f.EndsWith(".out")).OrderBy(f => f).ToList();

            if (xyzFiles.Count > 0)
            {
                finalList.Add(("--- .xyz Files ---", true, -1));
                foreach (var file in xyzFiles)
                {
                    finalList.Add((file, false, currentAddedIndex++));
                }
            }

            if (cifFiles.Count > 0)
            {
                finalList.Add(("--- .cif Files ---", true, -1));
                foreach (var file in cifFiles)
                {
                    finalList.Add((file, false, currentAddedIndex++));
                }
            }
            if (gaussianFiles.Count > 0)
            {
                finalList.Add(("── Gaussian Log ──", true, -1));
                foreach (var file in gaussianFiles)
                {
                    finalList.Add((file, false, currentAddedIndex++));
                }
            }

            return finalList;
        }

        /// <summary>
        /// Places the axis object at the centre of the active renderers' world bounds, converted
        /// into its parent's local space when it has a parent. Null arguments or no renderers leave
        /// it where it is.
        /// </summary>
        public void CenterAxisPointToMolecule(GameObject axisPoint, GameObject moleculeRoot)
        {
            if (axisPoint == null || moleculeRoot == null) return;

            var renderers = moleculeRoot.GetComponentsInChildren<Renderer>(false);
            if (renderers == null || renderers.Length == 0) return;

            // 計算世界座標的 bounds 中心
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            Transform parent = axisPoint.transform.parent;
            if (parent != null)
            {
                Vector3 localCenter = parent.InverseTransformPoint(bounds.center);
                axisPoint.transform.localPosition = localCenter;
            }
            else
            {
                axisPoint.transform.position = bounds.center;
            }
        }

        // 回收鍵結到鏈結池，並清空父子關係及清空列表
        public void ReturnAndClearBondList(GameObject bondGroupRoot, List<GameObject> bondList)
        {
            // 回收所有底下的 bond 到池
            foreach (Transform child in bondGroupRoot.GetComponentsInChildren<Transform>(true))
            {
                if (child == bondGroupRoot.transform) continue; // 不要把自己也 return
                // The match on the object name is exact and case-sensitive.
                if (child.name == "Bond")
                {
                    BondPoolManager.Instance.ReturnBond(child.gameObject);
                    BondBuilder.GetBondTransforms(ActiveMoleculeIndex).Remove(child.gameObject);
                }
            }

            bondList.Clear();

            // Children are collected before any of them is returned or destroyed, so the hierarchy
            // is not changed during enumeration.
            var purgeList = new List<Transform>();
            foreach (Transform child in bondGroupRoot.transform)
            {
                if (child.name != "Bond")
                    purgeList.Add(child);
            }

            foreach (var child in purgeList)
            {
                // Group objects go back to the group pool when one exists and are destroyed
                // immediately otherwise; other children are always destroyed immediately.
                if (child.name.StartsWith("BGroup_"))
                {
                    if (BondGroupPoolManager.Instance != null)
                        BondGroupPoolManager.Instance.Return(child);
                    else
                        DestroyImmediate(child.gameObject);
                }
                else
                {
                    DestroyImmediate(child.gameObject);
                }
            }
        }



        //  位置修改函式
        public void RecordAndApplyMovedLocalPositions()
        {
            var config = MoleculeConfigs[ActiveMoleculeIndex];

            List<Vector3> movedWorldPositions = new List<Vector3>(config.atomsParentRoots.transform.childCount);

            // Molecule 1 is relabelled and saved, so its override list is the one rebuilt below.
            MoleculeDatas[0].moleculeParsedBondList.Clear();

            // World positions are captured before AlignMoleculeToReference moves the root, so
            // restoring them afterwards keeps the atoms in place on screen while their local
            // positions change.
            foreach (Transform child in config.atomsParentRoots.transform)
            {
                movedWorldPositions.Add(child.position);
            }

            // Nothing is aligned when slot 1 is active or when the two scales differ.
            AlignMoleculeToReference(movedWorldPositions, 1);

            var _currentMoleculeData = MoleculeDatas[0];
            var _originalMoleculeData = MoleculeDatas[1];

            AtomsManager.Instance.RelableAtoms(_currentMoleculeData.MoleculeParsedAtomList, _originalMoleculeData.MoleculeParsedAtomList, 0);
            ListBondOrderByAtomNum(_currentMoleculeData.BondTypesView, _currentMoleculeData.MoleculeParsedAtomList);

        }

        /// <summary>
        /// Visits every pair with atom1 &lt; atom2 using 1-based numbers, so only keys stored in
        /// that order are found; the loop is quadratic in the atom count.
        /// </summary>
        private void ListBondOrderByAtomNum(IReadOnlyDictionary<(int, int), float> bonds, IReadOnlyList<Atom> atoms)
        {
            // The lists passed in are molecule 1's, so its data is the one written.
            var data = MoleculeDatas[0];
            var _bondsByAtomNumbDict = new Dictionary<(int, int), float>();
            // 搜尋鍵結和原子編號
            for (int atom1 = 1; atom1 <= atoms.Count; atom1++)
            {
                for (int atom2 = atom1 + 1; atom2 <= atoms.Count; atom2++)
                {
                    var key = (atom1, atom2);
                    if (bonds.TryGetValue(key, out var typeAtom1Atom2))
                    {
                        _bondsByAtomNumbDict[key] = typeAtom1Atom2;

                        // A stored type that rounds differently from the distance estimate is
                        // recorded as an override; for example a stored 1.5 rounds to 2, so it is
                        // recorded when the estimate is 1.
                        if (Mathf.RoundToInt(BondOrderCheckByDistance(atom1, atom2)) != Mathf.RoundToInt(typeAtom1Atom2))
                        {
                            data.moleculeParsedBondList[key] = typeAtom1Atom2;
                        }
                    }
                }
            }
            // Bond types not found by the pair scan are dropped from the replacement set.
            data.ReplaceAllBondTypes(_bondsByAtomNumbDict, false);
        }

        /// <summary>
        /// The 1-based numbers index both slot 0's parsed atom list and its atom root's children,
        /// so both must follow the same order. The method returns 0 when an element is unknown or
        /// no length data exists for the pair.
        /// </summary>
        public int BondOrderCheckByDistance(int a1, int a2)
        {
            // 取得兩個原子的元素符號
            Atom atomMath1 = MoleculeDatas[0].MoleculeParsedAtomList[a1 - 1];
            Transform atomTrans1 = MoleculeConfigs[0].atomsParentRoots.transform.GetChild(a1 - 1);
            Atom atomMath2 = MoleculeDatas[0].MoleculeParsedAtomList[a2 - 1];
            Transform atomTrans2 = MoleculeConfigs[0].atomsParentRoots.transform.GetChild(a2 - 1);

            int atomicNum1 = -1, atomicNum2 = -1;
            var symbol1 = atomMath1.element;
            var symbol2 = atomMath2.element;

            // The elements are looked up through AtomsManager's element data, not through this
            // class's ChemicalElementsData field.
            if (AtomsManager.Instance._chemicalElementsData == null) return 0;
            if (!AtomsManager.Instance._chemicalElementsData.TryGetBySymbol(symbol1, out var e1)) return 0;
            if (!AtomsManager.Instance._chemicalElementsData.TryGetBySymbol(symbol2, out var e2)) return 0;

            atomicNum1 = e1.AtomicNumber;
            atomicNum2 = e2.AtomicNumber;

            (int, int) bondPair1 = atomicNum1 < atomicNum2
                ? (atomicNum1, atomicNum2)
                : (atomicNum2, atomicNum1);  // 確保鍵值對是有序的 (元素序號較小者在前)

            Vector3 localPos1 = atomTrans1.localPosition;
            Vector3 localPos2 = atomTrans2.localPosition;

            Vector3 chemPos1 = AtomsManager.Instance.UnityToChemical(localPos1);
            Vector3 chemPos2 = AtomsManager.Instance.UnityToChemical(localPos2);

            // Squared distances are compared with squared thresholds, so no square root is needed.
            float distanceSqr = (chemPos1 - chemPos2).sqrMagnitude;

            int estimatedBondType = 0; // 0 = 無鍵

            if (BondsLengthDataSO.bondLengths.TryGetValue(bondPair1, out var bondData1))
            {
                // For example, with Item1 1.5, Item3 1.3 and Item4 1.2, the cutoffs are 1.25, 1.4
                // and 1.65; a distance of 1.35 gives 1.8225, which is not below 1.5625 but is
                // below 1.96, so the result is 2.
                float midTriple = 0.5f * (bondData1.Item4 + bondData1.Item3);
                float midDouble = 0.5f * (bondData1.Item3 + bondData1.Item1);
                float midSingle = bondData1.Item1 * 1.1f;

                float midTripleSqr = midTriple * midTriple;
                float midDoubleSqr = midDouble * midDouble;
                float midSingleSqr = midSingle * midSingle;

                // The checks run from the shortest cutoff to the longest, so the first match gives
                // the highest bond order.
                if (distanceSqr < midTripleSqr)
                    estimatedBondType = 3;
                else if (distanceSqr < midDoubleSqr)
                    estimatedBondType = 2;
                else if (distanceSqr < midSingleSqr)
                    estimatedBondType = 1;
            }

            return estimatedBondType;
        }

        /// <summary>
        /// Picks a parser from the lower-cased extension and reports the result through onResult.
        /// Unsupported extensions and Gaussian parse failures report false and end before the
        /// frame, labelling and slider steps.
        /// </summary>
        private IEnumerator ParseFileAutoRoutine(string filePath, GameObject atomParent, GameObject bondParent, Action<bool> onResult)
        {
            string ext = Path.GetExtension(filePath).ToLower();
            var ctx = BuildContext(atomParent, bondParent);

            bool isSuccess = false;

            if (ext == ".xyz")
            {
                string firstNonEmpty = null;
                int scanCount = 0;

                foreach (var raw in File.ReadLines(filePath))
                {
                    // Whitespace and a leading byte-order mark are removed before a line counts as
                    // non-empty.
                    string line = (raw ?? "").Trim().Trim('\uFEFF');
                    if (!string.IsNullOrEmpty(line)) { firstNonEmpty = line; break; }
                    // Only blank lines reach this counter, because the loop stops at the first
                    // non-empty line.
                    if (++scanCount % _yieldBatchSize == 0) yield return null;
                }

                bool handled = false;
                if (!string.IsNullOrEmpty(firstNonEmpty))
                {
                    // The tag checks are ordinal and therefore case-sensitive.
                    if (firstNonEmpty.StartsWith(":STARTPOSITION", StringComparison.Ordinal))
                    {
                        yield return null;
                        TimeBasedXYZParser.Instance.ParseXYZFileFromPath(filePath);
                        yield return null;
                        handled = true;
                    }
                    else if (firstNonEmpty.StartsWith(":ATOM", StringComparison.Ordinal))
                    {
                        yield return null;
                        new TagBasedXyzLoader().Load(filePath, ctx);
                        yield return null;
                        handled = true;
                    }
                }

                if (!handled)
                {
                    // A positive integer count selects the Babel loader; for example "12" goes to
                    // it, while "0" or "-3" falls through to the timed parser below.
                    if (!string.IsNullOrEmpty(firstNonEmpty) &&
                        int.TryParse(firstNonEmpty, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) &&
                        n > 0)
                    {
                        yield return null;
                        ReadBabelXYZSingleFrame(filePath, atomParent, bondParent);
                        yield return null;
                        handled = true;
                    }
                }

                // Any first line that matches no format, including an empty file, is handed to the
                // timed parser.
                if (!handled)
                {
                    yield return null;
                    TimeBasedXYZParser.Instance.ParseXYZFileFromPath(filePath);
                    yield return null;
                }

                // Every .xyz path that returns here reports success; Babel load errors are only
                // logged.
                isSuccess = true;
            }
            else if (ext == ".cif")
            {
                Debug.Log("Opening CIF via CifParser");

                string resolvedPath = filePath;
                // The prefix test ignores case; when the file name is not in FilesName, the path
                // stays as given.
                if (filePath.StartsWith(GameDefinition.FILE_DIRECTORY, StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = Path.GetFileName(filePath);
                    int index = FilesName.IndexOf(fileName);

                    if (index >= 0)
                    {
                        SelectedFileIndex = index;
                        resolvedPath = Path.Combine(GameDefinition.FILE_DIRECTORY, FilesName[index]);
                    }
                }

                yield return null;
                IMoleculeParser parser = new CifParser();
                // The parser's return value decides whether the labelling steps below run.
                isSuccess = parser.Parse(resolvedPath, ctx);
                yield return null;
            }
            else if (ext == ".pdb")
            {
                Debug.Log("Opening PDB via PdbParser");
                yield return null;
                IMoleculeParser parser = new PdbParser();
                isSuccess = parser.Parse(filePath, ctx);
                yield return null;
            }
            else if (ext == ".log" || ext == ".out")
            {
                Debug.Log("Opening Gaussian log via GaussianFreqParser");
                yield return null;

                var gaussian = GaussianFreqParser.Parse(filePath, ChemicalElementsData);
                yield return null;
                // On failure the routine stops before any vibration data is stored.
                if (!gaussian.success)
                {
                    Debug.LogError($"[FileIOReader] Gaussian 解析失敗: {gaussian.error}");
                    onResult?.Invoke(false);
                    yield break;
                }

                var data = MoleculeDatas[ActiveMoleculeIndex];
                // The vibration modes are stored before the atoms are loaded.
                data.vibrationModes = gaussian.modes;
                data.activeVibrationIndex = -1;

                // Every Gaussian load writes the same temporary file, so the previous one is
                // overwritten.
                string tempXyzPath = Path.Combine(Application.temporaryCachePath, "gaussian_tmp.xyz");

                using (var writer = new StreamWriter(tempXyzPath))
                {
                    writer.WriteLine(":ATOM");
                    for (int i = 0; i < gaussian.atoms.Count; i++)
                    {
                        var a = gaussian.atoms[i];
                        // Gaussian positions are already chemical x y z, the tag loader's order;
                        // IDs start at 1.
                        writer.WriteLine(FormattableString.Invariant($"{i + 1}\t{a.element}\t{a.position.x:F5}\t{a.position.y:F5}\t{a.position.z:F5}"));
                    }
                }
                yield return null;
                new TagBasedXyzLoader().Load(tempXyzPath, ctx);
                yield return null;
                isSuccess = true;
            }
            else
            {
                Debug.LogError($"Unsupported file format : {ext}");
                onResult?.Invoke(false);
                yield break;
            }

            // A missing frame 0 is built from the scene atoms before LableAtoms reads it, and the
            // bounds are flagged so Update recentres the axis.
            if (isSuccess)
            {
                EnsureStartFrameFromSceneAtoms(
                    this.ActiveMoleculeIndex,
                    this.MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots.transform
                );
                // 確保原子解析結果正確記錄
                LableAtoms();
                MarkBoundsDirty();
            }

            yield return null;
            var mol = MoleculeDatas[ActiveMoleculeIndex];
            // A molecule with only the start frame counts as static, so the animation slider is
            // hidden and reset to 0.
            bool hasMD = mol != null && mol.atomPositionsByKeysFrame != null && mol.atomPositionsByKeysFrame.Count > 1;

            if (UIActionHandler.Instance != null && UIActionHandler.Instance._sliderAtomsAnimation != null)
            {
                UIActionHandler.Instance._sliderAtomsAnimation.gameObject.SetActive(hasMD);
                if (!hasMD) UIActionHandler.Instance._sliderAtomsAnimation.value = 0f;
            }
            // The slider step above also runs when a .cif or .pdb parse reports false.
            onResult?.Invoke(isSuccess);
        }

        /// <summary>
        /// Captures ActiveMoleculeIndex and that slot's grab interactable at the moment of the
        /// call; the config and data arrays are passed whole.
        /// </summary>
        private MoleculeLoadContext BuildContext(GameObject atomParent, GameObject bondParent)
        {
            return new MoleculeLoadContext(
                ActiveMoleculeIndex,
                MoleculeConfigs,
                MoleculeDatas,
                BondsLengthDataSO,
                ChemicalElementsData,
                XRGrabInteractables[ActiveMoleculeIndex],
                atomParent,
                bondParent
            );
        }

        public void LoadFileFromPath(string pathOrName)
        {
            if (_moleculeLoadCoordinator == null)
            {
                Debug.LogError("[FileIOReader] MoleculeLoadCoordinator not found in scene.");
                return;
            }

            _moleculeLoadCoordinator.LoadFileFromPath(pathOrName);
        }

        /// <summary>
        /// Plots the distance between two 1-based atoms over time; it needs a bound graph and at
        /// least two key times.
        /// </summary>
        public void ShowDistanceGraphFor(int atomIdA, int atomIdB, int samples = 200)
        {
            MoleculeData data = MoleculeDatas[activeMoleculeIndex];
            if (distanceGraph == null)
            {
                Debug.LogError("[FileIOReader] distanceGraph 未綁定");
                return;
            }

            // 需要有時間序列才畫
            if (data.sortedKeysFrame == null || data.sortedKeysFrame.Count < 2)
            {
                Debug.LogWarning("[FileIOReader] 時間點不足，無法繪圖");
                return;
            }

            // The closures capture the data object and evaluate positions only when the graph
            // samples them.
            Func<float, Vector3> getPosA = tReal => GetAtomPositionAt(data, atomIdA, tReal);
            Func<float, Vector3> getPosB = tReal => GetAtomPositionAt(data, atomIdB, tReal);

            Func<float, int> getBondType = tReal =>
            {
                // Values other than 1.5 are rounded to the nearest integer; 1.5 is caught first so
                // it does not round to 2.
                float value = GetBondTypeOrInferAt(data, atomIdA, atomIdB, tReal);

                // 特判：1.5 → 15 (多重態編號)
                if (Mathf.Approximately(value, 1.5f))
                    return 15;
                else
                    return Mathf.RoundToInt(value);
            };

            distanceGraph.Plot(getPosA, getPosB, getBondType, samples, null, null, data.sortedKeysFrame);
        }

        /// <summary>
        /// 任意 tReal (實際秒數) 取指定原子的位置
        /// atomId1Based: 1-based 原子 ID
        /// </summary>
        public Vector3 GetAtomPositionAt(MoleculeData data, int atomId1Based, float tReal)
        {
            var keys = data.sortedKeysFrame;
            if (keys == null || keys.Count == 0) return Vector3.zero;

            // 如果 t 超出範圍，直接 clamp
            if (tReal <= keys[0])
                return data.atomPositionsByKeysFrame[keys[0]][atomId1Based - 1];
            if (tReal >= keys[keys.Count - 1])
                return data.atomPositionsByKeysFrame[keys[keys.Count - 1]][atomId1Based - 1];

            // 找區間
            float k0 = keys[0], k1 = keys[keys.Count - 1];
            // A linear scan; when t equals a key, the first interval that contains it is used.
            for (int i = 0; i < keys.Count - 1; i++)
            {
                float a = keys[i];
                float b = keys[i + 1];
                if (tReal >= a && tReal <= b)
                {
                    k0 = a;
                    k1 = b;
                    break;
                }
            }

            var frame0 = data.atomPositionsByKeysFrame[k0];
            var frame1 = data.atomPositionsByKeysFrame[k1];

            int idx = atomId1Based - 1;
            // Mu stays within 0 to 1 because t lies between k0 and k1, so the unclamped lerp does
            // not extrapolate.
            float mu = Mathf.InverseLerp(k0, k1, tReal);
            return Vector3.LerpUnclamped(frame0[idx], frame1[idx], mu);
        }


        /// <summary>
        /// A load failure is only logged; nothing is returned to the caller.
        /// </summary>
        private void ReadBabelXYZSingleFrame(string filePath, GameObject atomParent, GameObject bondParent)
        {
            var ctx = BuildContext(atomParent, bondParent);

            if (!_babelLoader.Load(filePath, ctx, out string error))
            {
                Debug.LogError($"[FileIOReader] OpenBabel XYZ parse/load error: {error}");
                return;
            }
        }

        /// <summary>
        /// Returns -1 when element data is missing or the index is out of range, and 0 for an empty
        /// atom list. Atoms with an unknown element are skipped with a warning, so the total then
        /// covers only the known atoms.
        /// </summary>
        public float CalculateMoleculeMass(int moleculeIndex)
        {
            // 指定的分子
            if (ChemicalElementsData == null)
            {
                Debug.LogWarning("[CalculateMoleculeMass] _chemicalElementsData is null.");
                return -1f;
            }
            if (moleculeIndex < 0 || moleculeIndex >= MoleculeDatas.Length)
            {
                Debug.LogWarning($"[CalculateMoleculeMass] Invalid molecule index: {moleculeIndex}");
                return -1f;
            }

            var atoms = MoleculeDatas[moleculeIndex].MoleculeParsedAtomList;

            if (atoms == null || atoms.Count == 0)
                return 0f;

            float total = 0f;

            foreach (var atom in atoms)
            {
                if (atom == null || string.IsNullOrWhiteSpace(atom.element))
                    continue;

                if (ChemicalElementsData.TryGetBySymbol(atom.element, out var data))
                {
                    total += data.AtomicMass;
                }
                else
                {
                    Debug.LogWarning($"[CalculateMoleculeMass] Unknown element: {atom.element}");
                }
            }

            return total;
        }

        // 為了在 UI / 顯示介面能直接計算「目前這個分子」的 mass 的方便函式
        public float CalculateActiveMoleculeMass()
        {
            return CalculateMoleculeMass(ActiveMoleculeIndex);
        }

        /// <summary>
        /// Checks only the direct children of the active slot's atom root; ClearAllAtomsAndBonds
        /// detaches these meshes, so after a clear this returns false.
        /// </summary>
        public bool HasRibbonModel()
        {
            if (ActiveMoleculeIndex < 0 || ActiveMoleculeIndex >= MoleculeConfigs.Length)
                return false;

            var root = MoleculeConfigs[ActiveMoleculeIndex].atomsParentRoots;
            if (root == null)
                return false;

            foreach (Transform child in root.transform)
            {
                if (child.name == "Ribbon_Mesh")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Serializable record for one persistent bond rule; the rule list is reached through the
        /// persistentBondRules view of the bond coordinator.
        /// </summary>
        [Serializable]
        public class PersistentBondRule
        {
            public int atomA;     // 1-based ID
            public int atomB;
            public float bondType;
            public int persistCount; // 第幾幀之後解除
            public float startTime;  // 例如從哪一幀開始有效
        }

        /// <summary>
        /// Pairs an element symbol with a position; AtomsData holds values of this type.
        /// </summary>
        public struct RawAtomData
        {
            public string Element;
            public Vector3 Position;
        }
    }
}
