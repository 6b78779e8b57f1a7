/*
 * Builds a mirror-image "ghost" copy of a loaded molecule and animates it onto the source, or back
 * off it, to show whether the two superimpose. MirrorImage clones the source atoms and bonds into
 * a separate container and places a mirror-plane anchor. While a molecule is not animating,
 * LateUpdate reflects every source atom through that plane each frame and rebuilds the bond
 * cylinders. Alignment runs as coroutines, either in one pass through AnimateAlign (fed by ICP,
 * three-atom or multi-atom deltas) or stepwise through StepForward/StepBackward, which move
 * _alignStep 0→1→2→3→0. Per-molecule state lives in parallel lists indexed by
 * FileIOReader.ActiveMoleculeIndex, and the _ghostAnimate, _matching and _alignStep entries decide
 * what LateUpdate does. A single _alignCoroutine handle is shared by every animation, and the
 * public entry points refuse to start a new one while it is set.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JALNORIO.SOLTETO;

/// <summary>
/// 管理單一「分子」的鏡像流程與內部數據。
/// </summary>
public class MirrorManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first manager that wakes. Callers outside reach the manager through it,
    /// so a scene needs one active MirrorManager before any of these entry points are used.
    /// </summary>
    public static MirrorManager Instance { get; private set; }
    
    #region Array extension
    
    /// <summary>
    /// Grows the list with default(T) until index is a valid slot, then writes value there.
    /// Example: an empty list with index 1 becomes [default, value]. This lets every per-molecule
    /// list be written for any molecule index without sizing it up front. A negative index skips
    /// the loop, and the indexer then throws ArgumentOutOfRangeException.
    /// </summary>
    private static void SetListElement<T>(List<T> list, int index, T value)
    {
        while (list.Count <= index)
        {
            list.Add(default(T));
        }
        list[index] = value;
    }

    /// <summary>
    /// Reference-type lookup that treats an out-of-range index and a null slot the same way: value
    /// becomes null and the result is false. Padding added by SetListElement leaves null slots, so
    /// a molecule that never got an entry reads as missing instead of throwing.
    /// </summary>
    private static bool TryGetListElement<T>(List<T> list, int index, out T value) where T : class
    {
        if (index >= 0 && index < list.Count && list[index] != null)
        {
            value = list[index];
            return true;
        }
        value = null;
        return false;
    }

    /// <summary>
    /// Value-type counterpart with no null test. Any in-range slot counts as found, including one
    /// filled with default(T) by SetListElement padding, for example a Quaternion whose four
    /// components are zero. The follow methods use a false result to fall back to the live source
    /// pose, which gives a zero delta on that frame.
    /// </summary>
    private static bool TryGetListValue<T>(List<T> list, int index, out T value) where T : struct
    {
        if (index >= 0 && index < list.Count)
        {
            value = list[index];
            return true;
        }
        value = default(T);
        return false;
    }
    #endregion
    
    #region 設定
    /// <summary>
    /// Material given to the generated box mesh in AddQuadMesh when the mirror-plane object has no
    /// MeshFilter of its own.
    /// </summary>
    public Material PlaneMat;
    public Vector3 mirrorLocalNormal = Vector3.forward;
    /// <summary>
    /// Object cloned as the ghost's normal arrow in CreateGhost. Start falls back to this
    /// component's own transform when the field is left empty.
    /// </summary>
    public Transform normalDirection;
    /// <summary>
    /// Optional prefab for the mirror-plane anchor. Without it CreateMirrorPlaneAnchor makes an
    /// empty GameObject and gives it a box mesh. Its local +X axis is read as the plane normal by
    /// every reflection in this class.
    /// </summary>
    public GameObject mirrorPlanePrefab;
    /// <summary>
    /// Total seconds of a two-stage alignment. Every coroutine gives each stage half of it, so the
    /// default of 3 yields 1.5 s per stage, and the single-stage step coroutines each last 1.5 s.
    /// </summary>
    [SerializeField] private float _alignDuration = 3f;

    [Header("鏡面約束")]
    public Transform mirrorPlane;
    #endregion

    #region 狀態
    /// <summary>每個分子獨立的幽靈容器</summary>
    [HideInInspector] public GameObject ghostMolecule;
    /// <summary>每個分子獨立的法線小箭頭</summary>
    [HideInInspector] public GameObject normalInstance;

    // 每個分子獨立的資料
    public List<Transform> ghostAtomsGroup = new List<Transform>();
    /// <summary>
    /// With ghostAtomsGroup above, holds per molecule index the cloned atoms root and bonds root
    /// made by CreateGhost. Child i of each ghost root is the clone of child i of the matching
    /// source root, and mirroring, rewiring and alignment all rely on that index pairing.
    /// </summary>
    public List<Transform> ghostBondsGroup = new List<Transform>();
    
    // 鏡面錨點（每個分子一個）
    private List<GameObject> mirrorPlaneAnchor = new List<GameObject>();
    
    // 用來追蹤源分子的 Transform
    private List<Transform> _sourceMoleculeTransform = new List<Transform>();
    
    // 動畫 / 被動跟隨狀態
    public List<bool> _ghostAnimate = new List<bool>();
    /// <summary>
    /// With _ghostAnimate above, selects what LateUpdate does. Animating false means live per-atom
    /// mirroring. Animating and matching both true run the follower chosen by _alignStep. Animating
    /// true with matching false means a coroutine is moving the ghost and LateUpdate leaves it
    /// alone.
    /// </summary>
    public List<bool> _matching = new List<bool>();
    /// <summary>
    /// Progress of the stepwise flow: 0 mirrored, 1 rotated onto the source orientation, 2 also
    /// translated onto the source, 3 translated back to the mirror position but still rotated.
    /// StepForward and StepBackward read it to pick the next coroutine.
    /// </summary>
    public List<int>  _alignStep = new List<int>();

    // 各分子是否走了 chiral（三點）ghost 旋轉路徑；影響 Step 1/2
    private List<bool> _alignChiral = new List<bool>();
        
    /// <summary>
    /// Source position recorded at the end of the previous frame or of the last step. The followers
    /// apply only the change since this value, so each frame moves the ghost by one frame's worth
    /// of source motion and then stores the new pose.
    /// </summary>
    private List<Vector3> _lastSrcPosition    = new List<Vector3>();
    /// <summary>
    /// Baseline for FixGhostRotToMolecule in steps 1 and 3. It is kept apart from
    /// _lastSrcRotationRigid so the step-2 rigid follower and the rotation follower each measure
    /// their own delta and cannot consume each other's.
    /// </summary>
    private List<Quaternion> _lastSrcRotation = new List<Quaternion>();
    
    // Step 2 平移後接的純剛體跟隨
    private List<Quaternion> _lastSrcRotationRigid = new List<Quaternion>();
    
    // 動畫開始時計算並 cache 的快照
    private List<Quaternion> _cachedDeltaR = new List<Quaternion>();   // ICP/Kabsch → 純旋轉 (R)
    /// <summary>
    /// Written by both PrepareForwardDelta and PrepareRevertDelta, so RevertTranslate reads
    /// whatever the last of them stored for the molecule.
    /// </summary>
    private List<Vector3>    _cachedDeltaT = new List<Vector3>();      // ICP/Kabsch → 純平移向量 (t)
    private List<Vector3>    _cachedPivot  = new List<Vector3>();      // 動畫開始時的原子質心
    private List<Quaternion> _cachedRevertR = new List<Quaternion>();  // 鏡射目標的 Kabsch 反向剛體旋轉
    private List<Vector3>    _cachedRevertCentroid = new List<Vector3>(); // 鏡射目標質心快照
    
    /// <summary>
    /// Set by StepRotate on the chiral path. When both pins exist, StepTranslate moves the ghost by
    /// the gap between these two atoms instead of between centroids; DestroyGhost clears them.
    /// </summary>
    private List<Transform> _pinGhost = new List<Transform>();  // Atom A 的 ghost Transform
    private List<Transform> _pinSrc   = new List<Transform>();  // Atom A 的 src Transform
    
    private const int GHOST_INDEX = 0;
    private const int ARROW_INDEX = 1;

    #endregion

    #region 鏡射中心與來源分子
    /// <summary>目前觸發鏡射的世界空間中心（任一原子位置）。設定後若已有 sourceMolecule 就自動觸發鏡射。</summary>
    public Vector3 mirrorCenter
    {
        get => _mirrorCenter;
        // Setting the centre marks it as present even when the value is Vector3.zero. Whichever of
        // the two properties is assigned second fires MirrorImage, and every assignment after both
        // are known fires it again.
        set { _mirrorCenter = value; _hasMirrorCenter = true; TryTriggerMirrorImage(); }
    }
    private Vector3 _mirrorCenter;
    private bool    _hasMirrorCenter;

    /// <summary>來源分子物件。設定後若已有 mirrorCenter 就自動觸發鏡射。</summary>
    public GameObject sourceMolecule
    {
        get => _sourceMolecule;
        set { _sourceMolecule = value; TryTriggerMirrorImage(); }
    }
    private GameObject _sourceMolecule;
    /// <summary>
    /// Single handle for whichever alignment coroutine is running, shared across molecules. A
    /// non-null value blocks new animations. The coroutines clear it themselves through
    /// EndAlignStep, StartFixedFollow or directly, and DestroyGhost may stop it early.
    /// </summary>
    private Coroutine _alignCoroutine;

    /// <summary>
    /// Fires only when a source object exists and a centre has been set at least once.
    /// _hasMirrorCenter stays true once set, so later assignments of the source fire straight away.
    /// </summary>
    private void TryTriggerMirrorImage()
    {
        if (_sourceMolecule != null && _hasMirrorCenter)
            MirrorImage(_sourceMolecule, _mirrorCenter);
    }
    #endregion

    #region 生命週期

    /// <summary>
    /// The first manager to wake becomes the singleton. A later one removes only its own
    /// MirrorManager component and leaves its GameObject in place.
    /// </summary>
    void Awake()
    {
        if (Instance == null)
            Instance = this;
        else
            Destroy(this);
    }

    void Start()
    {
        // With no arrow assigned, the manager's own transform stands in, so CreateGhost then
        // clones this GameObject as the arrow.
        if (normalDirection == null)
            normalDirection = transform;
    }

    /// <summary>
    /// Runs after the regular updates, so it sees this frame's source pose after drags and grabs
    /// have moved it. Molecule indices 0 and 1 are visited. A molecule that is not animating gets
    /// its ghost atoms reflected and bonds rebuilt. One that is animating and matching gets the
    /// follower for its step. One that is animating but not matching is left to the coroutine
    /// driving it.
    /// </summary>
    void LateUpdate()
    {
        var file = FileIOReader.Instance;
        for (int i = 0; i < 2; i++)
        {
            bool animating = i < _ghostAnimate.Count && _ghostAnimate[i];
            bool matching  = i < _matching.Count && _matching[i];
            
            if (!animating)
            {
                // UpdateMoleculePos returns early while the molecule has no ghost container yet,
                // so this branch is harmless before MirrorImage runs.
                UpdateMoleculePos(i);
            }
            else if (matching)
            {
                // Step 1 applies the source's rotation change first, then pushes the ghost
                // centroid back onto the reflection of the source centroid. Spinning the source
                // therefore spins the ghost in place without letting it drift off the mirror
                // position.
                if (_alignStep[i] == 1)
                {
                    FixGhostRotToMolecule(i);
                    ConstrainGhostToMirror(i);
                }
                else if (_alignStep[i] == 2)
                {
                    // Step 2 applies the source's translation first and then its rotation about
                    // the source position that already includes this frame's move. Together they
                    // keep the overlaid ghost rigidly attached to the source.
                    FixGhostPosToMolecule(i);
                    FixGhostRigidToMolecule(i);
                }
                else if (_alignStep[i] == 3)
                {
                    // Step 3 uses the same pair as step 1, since after RevertTranslate the ghost
                    // sits at the mirror position again but still carries the rotation from
                    // StepRotate.
                    FixGhostRotToMolecule(i);
                    ConstrainGhostToMirror(i);
                }
            }
        }
    }
    #endregion

    #region 建立幽靈分子

    /// <summary>
    /// 初始化幽靈容器
    /// </summary>
    /// <param name="moleculePrefab">分子的根物件。</param>
    /// <param name="centroid">鏡射中心（世界空間）。</param>
    public void MirrorImage(GameObject moleculePrefab, Vector3 centroid)
    {
        // A null object is ignored. The molecule that gets set up is FileIOReader's active one,
        // and its config supplies every transform read below.
        if (moleculePrefab == null) return;

        var file = FileIOReader.Instance;
        int index = file.ActiveMoleculeIndex;
        var config = file.MoleculeConfigs[index];
        
        // A missing container means first use or a prior DestroyGhost. Only then are the
        // container, anchor and clones built; otherwise the existing ones are just reactivated and
        // keep their alignment state.
        if (config.ghostMirror == null)
        {
            // 首次：建立幽靈容器
            config.ghostMirror = new GameObject($"GhostMirror_{index + 1}");
            // The container starts at the source root's world position and rotation and takes its
            // lossyScale as local scale; with no parent, that reproduces the source's world size.
            config.ghostMirror.transform.SetParent(null);
            config.ghostMirror.transform.position = config.molecules.transform.position;
            config.ghostMirror.transform.rotation = config.molecules.transform.rotation;
            config.ghostMirror.transform.localScale = config.molecules.transform.lossyScale;

            // 確保 List 有足夠的空間，並記錄源分子的 Transform
            SetListElement(_sourceMoleculeTransform, index, config.molecules.transform);
            // Fresh ghosts start in live-mirror mode: not animating, not matching, step 0. These
            // SetListElement calls also grow the lists to this molecule index.
            SetListElement(_ghostAnimate, index, false);
            SetListElement(_matching, index, false);
            SetListElement(_alignStep, index, 0);
            
            // 找分子的 X 軸最大點
            Vector3 normal = Vector3.right;
            BoxCollider moleculeCollider = config.moleculesColliders;
            Vector3 moleculePosition = config.molecules.transform.position;
            float distanceToMax = moleculeCollider.size.x * config.molecules.transform.lossyScale.x; // m

            Vector3 worldXMax = moleculePosition + normal * distanceToMax;
            CreateMirrorPlaneAnchor(worldXMax, normal);
            // 從分子上方生成幽靈容器
            CreateGhost(config.atomsParentRoots.transform, config.bondsParentRoots.transform);
        }
        else
        {
            // 非首次：只重新啟用容器與鏡面錨點
            config.ghostMirror.SetActive(true);
            if (TryGetListElement(mirrorPlaneAnchor, index, out var anchor))
                anchor.SetActive(true);
        }

        // The arrow is hidden after every call, including the first one right after CreateGhost
        // cloned it.
        if (normalInstance != null)
            normalInstance.SetActive(false);
        
        // ---- 鏡面錨點 ----
        if (TryGetListElement(mirrorPlaneAnchor, index, out var mirrorAnchor))
        {
            // The anchor receives a collider and a MoleculeMouseController if it lacks them, so
            // the plane can be dragged and rotated. rotateSpeed and moveSmoothTime are set only
            // when the controller is first added; InitializeGroup is called on every MirrorImage
            // call with the anchor, its collider and the source root.
            Collider mirrorPlaneCollider = mirrorAnchor.GetComponent<Collider>();
            if (mirrorPlaneCollider == null)
                mirrorPlaneCollider = mirrorAnchor.AddComponent<BoxCollider>();
            
            var ctrl = mirrorAnchor.GetComponent<MoleculeMouseController>();
            if (ctrl == null)
            {
                ctrl                 = mirrorAnchor.AddComponent<MoleculeMouseController>();
                ctrl.rotateSpeed     = 800f;
                ctrl.moveSmoothTime  = 0.1f;
            }
            ctrl.InitializeGroup(mirrorAnchor.transform, mirrorPlaneCollider,
                new Transform[] { config.molecules.transform });
        }
    }
    
    /// <summary>
    /// 將使用者在源分子中點選的原子 ID 記錄為來源分子的 mirrorCentroidID，
    /// 並以該原子位置作為鏡射中心觸發鏡射。
    /// </summary>
    /// <param name="atomID">使用者點選的原子 ID（實際檔案中的 ID，與 DisplayID 區分）。</param>
    public void SymmetryAssignAtom(int atomID)
    {
        // Records the chosen atom as the active molecule's mirrorCentroidID, then calls
        // MirrorImage with that atom's world position as the centre.
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[file.ActiveMoleculeIndex];
        var data   = file.MoleculeDatas[file.ActiveMoleculeIndex];

        Vector3 atomPos = data.atomIndexToObject[atomID].transform.position;
        data.mirrorCentroidID = atomID;

        MirrorImage(config.molecules, atomPos);
    }
    #endregion
    
    #region 顯示/隱藏/清除
    /// <summary>
    /// Deactivates instead of destroying, so the next MirrorImage call takes the reactivate branch
    /// and keeps the existing clones, anchor and alignment flags.
    /// </summary>
    public void HideGhost()
    {
        var file = FileIOReader.Instance;
        var config = file.MoleculeConfigs[file.ActiveMoleculeIndex];
        
        if (config.ghostMirror != null)
            config.ghostMirror.SetActive(false);
        if (TryGetListElement(mirrorPlaneAnchor, file.ActiveMoleculeIndex, out var anchor))
            anchor.SetActive(false);
        
        UIActionHandler.Instance._buttonSymmetryMirrorCancel.gameObject.SetActive(false);
        UIActionHandler.Instance._buttonSymmetryPairDebugger.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tears down the active molecule's ghost and anchor and resets its alignment state, so the
    /// next MirrorImage call rebuilds everything from scratch.
    /// </summary>
    public void DestroyGhost()
    {
        var file = FileIOReader.Instance;
        int index = file.ActiveMoleculeIndex;
        var config = file.MoleculeConfigs[index];
        var data = file.MoleculeDatas[index];    
        
        // 若鏡射動畫正在進行中，先停掉協程，避免它在幽靈被拆掉後繼續對已 Destroy 的物件操作。
        if (_alignCoroutine != null && index < _ghostAnimate.Count && _ghostAnimate[index])
        {
            // The coroutine is stopped only while this molecule is animating without matching,
            // which is the state each alignment coroutine holds while it moves the ghost.
            if (index >= _matching.Count || !_matching[index])
            {
                StopCoroutine(_alignCoroutine);
                _alignCoroutine = null;
                // The stopped step would have unlocked these at its end.
                UIActionHandler.Instance.SetUIInteractable(true);
                config.mouseDragRotate.enabled = true;
                config.grabTransformer.enabled = true;
            }
        }

        if (config.ghostMirror != null)
        {
            // Destroying the container also removes its children: ghostMolecule, the cloned atom
            // and bond roots and the arrow. Destroy takes effect at the end of the frame.
            Destroy(config.ghostMirror);
            config.ghostMirror = null;
        }
        RotationManager.Instance?.ClearMaterialCache();
        if (TryGetListElement(mirrorPlaneAnchor, index, out var anchor))
        {
            Destroy(anchor);
            mirrorPlaneAnchor[index] = null;
        }
        // With the overlap list cleared, a later chirality check uses atoms 1, 2 and 3 unless
        // something sets the list again.
        data.mirrorImageOverlappingAtoms = null;
        
        // Flags return to the live-mirror state. Each entry is reset only when its list already
        // reaches this index, so a molecule that never animated leaves the lists untouched.
        if (index < _ghostAnimate.Count) _ghostAnimate[index] = false;
        if (index < _matching.Count) _matching[index] = false;
        if (index < _alignStep.Count) _alignStep[index] = 0;
        if (index < _alignChiral.Count) _alignChiral[index] = false;
        if (index < _pinGhost.Count) _pinGhost[index] = null;
        if (index < _pinSrc.Count)   _pinSrc[index] = null;
        
        UIActionHandler.Instance._buttonSymmetryPairDebugger.gameObject.SetActive(false);
        UIActionHandler.Instance._buttonSymmetryPairDebuggerRevert.gameObject.SetActive(false);
        UIActionHandler.Instance._buttonSymmetryMirrorCancel.gameObject.SetActive(false);
        
        var handler = UIActionHandler.Instance;
        handler._mirrorToggleWireFillMode.gameObject.SetActive(false);
        handler._mirrorToggleWireFillMode.isOn = false;
    }
    #endregion

    #region 創建 Ghost 內部物件、法線、鏡面錨點 Created

    /// <summary>
    /// Builds the ghost hierarchy under the container: ghostMolecule, an optional arrow, then
    /// cloned atom and bond roots. ghostMolecule and normalInstance are single fields, so they
    /// refer to whichever molecule was built last.
    /// </summary>
    private void CreateGhost(Transform srcAtoms, Transform srcBonds)
    {
        var file = FileIOReader.Instance;
        int index = file.ActiveMoleculeIndex;
        var config = file.MoleculeConfigs[index];
        
        // 建立幽靈分子本體，掛在幽靈容器下
        ghostMolecule = new GameObject("Ghost_" + config.molecules.name);
        ghostMolecule.transform.SetParent(config.ghostMirror.transform, false);
        ghostMolecule.transform.localPosition = Vector3.zero;
        ghostMolecule.transform.localRotation = Quaternion.identity;
        // 不要套用 localScale，避免非等向 Scale 讓鏡射失去效果
        ghostMolecule.transform.localScale = Vector3.one;

        // 複製法向小箭頭（若 Inspector 有綁定）
        if (normalDirection != null && TryGetListElement(mirrorPlaneAnchor, index, out var anchor))
        {
            // Cloned keeping its world pose, then moved onto the anchor. Its local rotation is
            // reset so it follows the container's orientation instead of its own.
            normalInstance = Instantiate(normalDirection.gameObject, config.ghostMirror.transform, true);
            normalInstance.transform.position = anchor.transform.position;
            normalInstance.transform.localRotation = Quaternion.identity;
        }
        
        // 複製 Atoms
        var atomGroup = Instantiate(srcAtoms.gameObject, ghostMolecule.transform, false);
        atomGroup.transform.localPosition = Vector3.zero;
        // 不要繼承 atomGroup 的旋轉，確保幽靈姿態完全由 ghostMirror 控制
        atomGroup.transform.localRotation = Quaternion.identity;            // ← 繼承 ghostMirror 的朝向
        // The source root's local scale is copied so atom spacing matches, while ghostMolecule
        // itself stays at scale one.
        atomGroup.transform.localScale = srcAtoms.localScale;
        SetListElement(ghostAtomsGroup, index, atomGroup.transform);

        // 複製 Bonds
        var bondGroup = Instantiate(srcBonds.gameObject, ghostMolecule.transform, false);
        bondGroup.transform.localPosition = Vector3.zero;
        // 同理，幽靈 bonds 的旋轉固定為單位（鍵的位置會每幀重新計算）
        bondGroup.transform.localRotation = Quaternion.identity;
        bondGroup.transform.localScale = srcBonds.localScale;
        SetListElement(ghostBondsGroup, index, bondGroup.transform);

        // 讓幽靈 Bond 的 BondMetadata.startAtomInfo/endAtomInfo 指向幽靈原子（而非原始原子）
        var atomMap = BuildAtomMap(srcAtoms, ghostAtomsGroup[index]);
        RewireBondsToGhostAtoms(srcBonds, ghostBondsGroup[index], atomMap);

        // 移除複製的 Collider 避免干擾
        foreach (var col in ghostMolecule.GetComponentsInChildren<Collider>())
            Destroy(col);
        
        // Runs after rewiring, so the atom IDs in the deduplicated bond lookup come from ghost
        // atoms.
        AddBondsToList(index);
    }

    /// <summary>
    /// 建立「原始原子 GameObject → 幽靈原子 GameObject」的對應表。
    /// 因幽靈 atomsParentRoots 是由 Instantiate 時依原分子順序複製，child index 一一對應。
    /// </summary>
    private Dictionary<GameObject, GameObject> BuildAtomMap(Transform srcAtoms, Transform ghostAtoms)
    {
        // Pairs children by index up to the smaller count. Example: 5 source atoms and 4 ghost
        // atoms give 4 entries, and the fifth source atom has no ghost partner.
        var map = new Dictionary<GameObject, GameObject>();
        int count = Mathf.Min(srcAtoms.childCount, ghostAtoms.childCount);
        for (int i = 0; i < count; i++)
            map[srcAtoms.GetChild(i).gameObject] = ghostAtoms.GetChild(i).gameObject;
        return map;
    }

    /// <summary>
    /// Replaces any anchor for the active molecule. Destroy is deferred, so the old anchor lingers
    /// until the frame ends.
    /// </summary>
    private void CreateMirrorPlaneAnchor(Vector3 worldPosition, Vector3 worldNormal)
    {
        int index = FileIOReader.Instance.ActiveMoleculeIndex;
        
        if (TryGetListElement(mirrorPlaneAnchor, index, out var existing))
            Destroy(existing);

        var plane = mirrorPlanePrefab != null
            ? Instantiate(mirrorPlanePrefab)
            : new GameObject("MirrorPlaneAnchor");

        plane.transform.SetParent(null);
        plane.transform.position = worldPosition;

        // 以局部 +X 為法線，用 FromToRotation 對齊到鏡射平面方向
        plane.transform.rotation = Quaternion.FromToRotation(Vector3.right, worldNormal.normalized);
        
        // 若 Prefab 沒有 Mesh，自動建立示意用的薄板（局部 +X 為法線）
        if (plane.GetComponent<MeshFilter>() == null)
            AddQuadMesh(plane, worldNormal);
        
        SetListElement(mirrorPlaneAnchor, index, plane);
    }

    /// <summary>
    /// Box 0.1 thick along local X and 1 by 1 across Y and Z, so its thin axis is the +X normal the
    /// mirror math uses. The eight corners are shared between faces, so RecalculateNormals averages
    /// them and the box shades as rounded rather than flat-sided.
    /// </summary>
    private void AddQuadMesh(GameObject obj, Vector3 worldNormal)
    {
        var mf = obj.AddComponent<MeshFilter>();
        var mr = obj.AddComponent<MeshRenderer>();
        
        float halfPlaneSize = 0.5f;
        float halfPlaneThickness = 0.05f;
        
        Vector3[] verts =
        {
            new Vector3(-halfPlaneThickness, -halfPlaneSize, -halfPlaneSize), 
            new Vector3(-halfPlaneThickness,  halfPlaneSize, -halfPlaneSize), 
            new Vector3(-halfPlaneThickness,  halfPlaneSize,  halfPlaneSize), 
            new Vector3(-halfPlaneThickness, -halfPlaneSize,  halfPlaneSize),
            new Vector3( halfPlaneThickness, -halfPlaneSize, -halfPlaneSize), 
            new Vector3( halfPlaneThickness,  halfPlaneSize, -halfPlaneSize), 
            new Vector3( halfPlaneThickness,  halfPlaneSize,  halfPlaneSize), 
            new Vector3( halfPlaneThickness, -halfPlaneSize,  halfPlaneSize),
        };
        // Twelve triangles, two per face, as index triples into the eight corners.
        int[] tris =
        {
            0,1,2, 0,2,3,   // 左面
            4,6,5, 4,7,6,   // 右面
            0,4,5, 0,5,1,   // 下面
            2,6,7, 2,7,3,   // 上面
            0,3,7, 0,7,4,   // 後面
            1,5,6, 1,6,2    // 前面
        };
        var mesh = new Mesh { name = "MirrorQuad" };
        mesh.vertices = verts;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mf.mesh = mesh;
        mr.material = PlaneMat;
    }

    /// <summary>
    /// 將幽靈 Bond 子物件的 BondMetadata.startAtomInfo / endAtomInfo 改指向幽靈原子。
    /// 解決原本 copy 進來的 Bond metadata 還指著原分子原子的問題。
    /// </summary>
    private void RewireBondsToGhostAtoms(Transform srcBonds, Transform ghostBonds, Dictionary<GameObject, GameObject> srcToGhost)
    {
        // Bonds are paired by child index, like atoms. Each bond's metadata sits on its first
        // child, the first cylinder; bonds with no children or no metadata on either side are
        // skipped. An end with no map entry keeps the source atom reference, so that bond stays
        // tied to the source molecule.
        int count = Mathf.Min(srcBonds.childCount, ghostBonds.childCount);
        for (int i = 0; i < count; i++)
        {
            var srcBond   = srcBonds.GetChild(i);
            var ghostBond = ghostBonds.GetChild(i);
            if (srcBond.childCount == 0 || ghostBond.childCount == 0) continue;

            var srcMeta   = srcBond.GetChild(0).GetComponent<BondMetadata>();
            var ghostMeta = ghostBond.GetChild(0).GetComponent<BondMetadata>();
            if (srcMeta == null || ghostMeta == null) continue;

            if (srcMeta.startAtomInfo != null &&
                srcToGhost.TryGetValue(srcMeta.startAtomInfo.gameObject, out var ghostStart))
                ghostMeta.startAtomInfo = ghostStart.GetComponent<AtomInfo>();
            else
                ghostMeta.startAtomInfo = srcMeta.startAtomInfo;

            if (srcMeta.endAtomInfo != null &&
                srcToGhost.TryGetValue(srcMeta.endAtomInfo.gameObject, out var ghostEnd))
                ghostMeta.endAtomInfo = ghostEnd.GetComponent<AtomInfo>();
            else
                ghostMeta.endAtomInfo = srcMeta.endAtomInfo;
        }
    }

    /// <summary>公開 API：使用外部提供的對應表重新接線幽靈 Bonds。</summary>
    public void RewireGhostBonds(Dictionary<GameObject, GameObject> srcToGhost)
    {
        // Works on the active molecule. The caller's map replaces the index pairing, and the bond
        // list is rebuilt afterwards because AddBondsToList reads the atom IDs from the rewired
        // ends.
        var file = FileIOReader.Instance;
        int index = file.ActiveMoleculeIndex;

        if (!TryGetListElement(ghostBondsGroup, index, out var ghostBonds))
        {
            Debug.LogWarning("MirrorManager.RewireGhostBonds: ghost bonds group does not exist yet. Call MirrorImage first.");
            return;
        }

        var srcConfig = file.MoleculeConfigs[index];
        RewireBondsToGhostAtoms(srcConfig.bondsParentRoots.transform, ghostBonds, srcToGhost);
        // 鍵改了，舊的 ghostBondObjects cache 失效，必須重建
        AddBondsToList(index);
    }

    /// <summary>公開 API：自動建立對應表（child index 一一對應）並重新接線幽靈 Bonds。</summary>
    public void RewireGhostBonds()
    {
        // Rebuilds the index-based map from the current children and hands it to the other
        // overload, which looks the bonds group up again.
        var file = FileIOReader.Instance;
        int index = file.ActiveMoleculeIndex;

        if (!TryGetListElement(ghostAtomsGroup, index, out var ghostAtoms) ||
            !TryGetListElement(ghostBondsGroup, index, out var ghostBonds))
        {
            Debug.LogWarning("MirrorManager.RewireGhostBonds: ghost is not ready. Call MirrorImage first.");
            return;
        }

        var srcConfig = file.MoleculeConfigs[index];
        var map = BuildAtomMap(srcConfig.atomsParentRoots.transform, ghostAtoms);
        RewireGhostBonds(map);
    }

    /// <summary>
    /// Keys are the ordered pair (startID, endID), so (1,2) and (2,1) are different keys. For a
    /// repeated key the first bond in child order is kept. The result replaces ghostBondObjects on
    /// the molecule data.
    /// </summary>
    private void AddBondsToList(int moleculeIndex)
    {
        var file = FileIOReader.Instance;
        if (!TryGetListElement(ghostBondsGroup, moleculeIndex, out var ghostBonds))
            return;
        
        // 用於去重：記錄已加入的 (startAtomID, endAtomID) 配對
        var usedPairs = new Dictionary<(int, int), GameObject>();
        
        foreach (Transform child in ghostBonds)
        {
            if (child.childCount == 0) continue;
            
            var cylinders = child.GetChild(0);
            BondMetadata mt = cylinders.GetComponent<BondMetadata>();
            
            if (mt == null || mt.startAtomInfo == null || mt.endAtomInfo == null) continue;

            // AtomID is read through GetComponent on the AtomInfo references held by the metadata.
            int startId = mt.startAtomInfo.GetComponent<AtomInfo>().AtomID;
            int endId = mt.endAtomInfo.GetComponent<AtomInfo>().AtomID;
            
            var pairKey = (startId, endId);
            
            // 如果這個配對已經存在，跳過（保留第一個）
            if (!usedPairs.ContainsKey(pairKey))
            {
                usedPairs[pairKey] = child.gameObject;
            }
        }
        
        // 將去重後的數據存入 MoleculeData.ghostBondObjects
        file.MoleculeDatas[moleculeIndex].ghostBondObjects = usedPairs;
    }

    #endregion

    #region Update 
    /// <summary>
    /// Atoms are reflected before bonds are rebuilt, because the bond pass reads this frame's ghost
    /// atom positions.
    /// </summary>
    private void UpdateMoleculePos(int moleculeIndex)
    {
        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        if (config.ghostMirror == null || config.molecules == null) return;

        /* ---- 原子：即時鏡像 ---- */
        SyncGhostAtomPositions(moleculeIndex);

        /* ---- 鍵：每幀重建幾何 ---- */
        SyncGhostBondGeometry(moleculeIndex);
    }

    /// <summary>
    /// Reflection through the anchor plane: P' = P − 2·dot(P − anchor, n)·n with n the anchor's +X.
    /// Example: anchor (1,0,0), n (1,0,0), source atom (0.2,3,0) → dist −0.8, ghost atom (1.8,3,0).
    /// World positions are written directly, so the ghost root's rotation and scale do not affect
    /// where atoms land.
    /// </summary>
    private void SyncGhostAtomPositions(int moleculeIndex)
    {
        var molAtoms   = FileIOReader.Instance
            .MoleculeConfigs[moleculeIndex].atomsParentRoots.transform;

        if (moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null || molAtoms == null)
            return;

        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var planeAnchor))
            return;

        // 鏡面上的一點與法線
        var pointAnchor = planeAnchor.transform.position;
        var normal = planeAnchor.transform.right;
        
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        // Atoms are paired by child index up to the shorter list; extra children keep their last
        // position.
        int count      = Mathf.Min(molAtoms.childCount, ghostAtoms.childCount);

        for (int i = 0; i < count; i++)
        {
            var srcAtom  = molAtoms.GetChild(i);
            var gstAtom  = ghostAtoms.GetChild(i);

            Vector3 srcPos = srcAtom.position;
            float   dist   = Vector3.Dot(srcPos - pointAnchor, normal);
            Vector3 ghostPos = srcPos - 2f * dist * normal;

            gstAtom.position = ghostPos;
        }
    }
    
    /// <summary>
    /// Places each bond's cylinders at the midpoint of its two ghost atoms with their local +Y
    /// along the bond. Only position and rotation are written; cylinder length and scale are left
    /// as they are.
    /// </summary>
    private void SyncGhostBondGeometry(int moleculeIndex)
    {
        var file       = FileIOReader.Instance;
        if (moleculeIndex >= ghostBondsGroup.Count || ghostBondsGroup[moleculeIndex] == null)
            return;
        
        if (moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null)
            return;
        var ghostBonds = ghostBondsGroup[moleculeIndex];
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];

        // 先鎖死根物件 transform，防止 Instantiate 繼承 localPos 的地方被改動
        ghostBonds.localPosition = Vector3.zero;
        ghostBonds.localRotation = Quaternion.identity;
        ghostBonds.localScale = Vector3.one;

        // A collapsed Y scale on the bonds root leaves nothing meaningful to place, so the whole
        // pass is skipped.
        if (Mathf.Abs(ghostBonds.lossyScale.y) < 1e-6f) return;

        foreach (Transform child in ghostBonds)
        {
            if (child.childCount == 0) continue;

            BondMetadata meta = child.GetChild(0).GetComponent<BondMetadata>();
            if (meta == null || meta.startAtomInfo == null || meta.endAtomInfo == null) continue;

            Vector3 startPos = meta.startAtomInfo.transform.position;
            Vector3 endPos   = meta.endAtomInfo.transform.position;

            // 直接計算世界空間 direction
            Vector3 rawDir = endPos - startPos;
            // Coincident end atoms give no direction, so that bond is left where it was.
            if (rawDir.sqrMagnitude < 1e-6f) continue;

            float worldLength = rawDir.magnitude;
            Vector3 bondDir   = rawDir / worldLength;

            // Bond order comes from the cylinder count: 1 single, 2 double, 3 triple. offsetVal
            // scales with the molecule's scale, e.g. scale 2 → 0.3.
            int   bondType  = child.childCount;
            float offsetVal = 0.15f * file.MoleculeDatas[moleculeIndex].scale;

            for (int i = 0; i < bondType; i++)
            {
                Transform cylinder = child.GetChild(i);

                // 垂直方向：用世界空間計算，不受父物件縮放影響
                Vector3 perp = Vector3.Cross(bondDir, Vector3.up);
                if (perp.sqrMagnitude < 0.0001f)
                {
                    perp = Vector3.Cross(bondDir, ghostAtoms.forward);
                    if (perp.sqrMagnitude < 0.0001f)
                        perp = Vector3.Cross(bondDir, ghostAtoms.up);
                }
                perp.Normalize();

                // Offsets: double bond 0 and +offset, triple 0, +offset and −offset; any other
                // count stays centred. Example: scale 1, double bond along +X → perp = X × up =
                // (0,0,1), so the second cylinder sits 0.15 along +Z.
                float signedOffsetDist = 0f;
                if (bondType == 2)
                    signedOffsetDist = (i == 0) ? 0f : offsetVal;
                else if (bondType == 3)
                {
                    if (i == 0) signedOffsetDist = 0f;
                    else if (i == 1) signedOffsetDist = offsetVal;
                    else if (i == 2) signedOffsetDist = -offsetVal;
                }
                else
                    signedOffsetDist = 0f;

                Vector3 offsetVec = perp * signedOffsetDist;

                // 世界空間中點 = 起點與終點（含偏移）的平均
                Vector3 worldStart  = startPos + offsetVec;
                Vector3 worldEnd    = endPos   + offsetVec;

                cylinder.position = (worldStart + worldEnd) * 0.5f;
                // FromToRotation sets the rotation from up to the bond direction each frame, so
                // any roll about the bond axis is replaced.
                cylinder.rotation = Quaternion.FromToRotation(Vector3.up, bondDir);
            }
        }
    }

    #endregion
    
    #region 開始進行鏡像動畫或原地旋轉動畫Start Rotate / SymmetryAssignAtom
    
    /// <summary>
    /// 開始追蹤：Ghost 已對齊後啟用，將來源分子的位置/朝向記錄為起始值。
    /// 之後每幀於 LateUpdate 讓 Ghost 跟隨來源分子。
    /// </summary>
    private void StartFixedFollow(int moleculeIndex)
    {
        // StartFixedFollow sets matching to true and the step to 2, so the overlaid ghost then
        // follows the source rigidly.
        var srcTransform        = _sourceMoleculeTransform[moleculeIndex];

        // Snapshots taken now make the first follow frame see a zero delta, so the ghost stays
        // exactly where the animation left it.
        SetListElement(_lastSrcPosition, moleculeIndex, srcTransform.position);
        SetListElement(_lastSrcRotation, moleculeIndex, srcTransform.rotation);
        SetListElement(_lastSrcRotationRigid, moleculeIndex, srcTransform.rotation);
        SetListElement(_alignStep, moleculeIndex, 2);
        SetListElement(_matching, moleculeIndex, true);
        // Clearing the handle allows new animations. The UI itself is re-enabled by AnimateAlign
        // right after this returns.
        _alignCoroutine = null;
        
        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        config.mouseDragRotate.enabled = true;
        config.grabTransformer.enabled = true;
    }

    #endregion
    
    /// <summary>
    /// Ends an alignment step: frees the animation handle and unlocks drag, grab and the UI.
    /// </summary>
    private void EndAlignStep(MoleculeConfig config)
    {
        // Step coroutines end through here, including their early exits when the ghost is missing,
        // so the controls locked at their start are released.
        _alignCoroutine = null;
        config.mouseDragRotate.enabled = true;
        config.grabTransformer.enabled = true;
        UIActionHandler.Instance.SetUIInteractable(true);
    }

    #region FixTransform
    
    /// <summary>
    /// Step 2 const：位置追來源分子的位移 delta。
    /// </summary>
    private void FixGhostPosToMolecule(int moleculeIndex)
    {
        // With no recorded position the current one is used, giving a zero delta. Example: source
        // moves from (0,0,0) to (0.5,0,0) this frame → ghost moves by (0.5,0,0), and (0.5,0,0)
        // becomes the new baseline.
        if (!TryGetGhostPair(moleculeIndex, out var src, out var ghost)) return;

        Vector3 srcOld;
        srcOld = TryGetListValue(_lastSrcPosition, moleculeIndex, out var lastSrcPos) ? lastSrcPos : src.position;
        Vector3 posDelta = src.position - srcOld;

        ghost.position += posDelta;
        SetListElement(_lastSrcPosition, moleculeIndex, src.position);
    }

    /// <summary>
    /// Step 1 / Step 3 const：僅跟隨旋轉；以幽靈視覺中心 (Renderer bounds center) 為旋轉中心。
    /// </summary>
    private void FixGhostRotToMolecule(int moleculeIndex)
    {
        // rotDelta is the source's world rotation change since the last frame. The ghost root is
        // rotated about the ghost's renderer-bounds centre so its visible body turns in place;
        // ConstrainGhostToMirror then corrects the centroid position.
        if (!TryGetGhostPair(moleculeIndex, out var src, out var ghost)) return;
        
        Quaternion srcOldRot = TryGetListValue(_lastSrcRotation, moleculeIndex, out var lastSrcRot) ? lastSrcRot : src.rotation;

        Quaternion rotDelta = src.rotation * Quaternion.Inverse(srcOldRot);
        Vector3 ghostVisualCenter = GetGhostVisualCenter(ghost);

        Vector3 centerToGhostCenterVec = ghost.position - ghostVisualCenter;
        ghost.position = ghostVisualCenter + rotDelta * centerToGhostCenterVec;
        ghost.rotation = rotDelta * ghost.rotation;

        SetListElement(_lastSrcRotation, moleculeIndex, src.rotation);
    }

    /// <summary>
    /// Step 2 const：純剛體跟隨來源分子的旋轉，以來源分子的 position 為 pivot。
    /// </summary>
    private void FixGhostRigidToMolecule(int moleculeIndex)
    {
        // The pivot is the source root position, so the ghost orbits with the source as one rigid
        // body. Example: a ghost 1 unit in front of the source stays 1 unit in front after the
        // source turns 90°, on the turned front side.
        if (!TryGetGhostPair(moleculeIndex, out var src, out var ghost)) return;

        Quaternion srcOldRot = TryGetListValue(_lastSrcRotationRigid, moleculeIndex, out var lastRigidRot) ? lastRigidRot : src.rotation;

        Quaternion rotDelta = src.rotation * Quaternion.Inverse(srcOldRot);
        Vector3 pivot = src.position;
        Vector3 offset = ghost.position - pivot;
        ghost.position = pivot + rotDelta * offset;
        ghost.rotation = rotDelta * ghost.rotation;

        SetListElement(_lastSrcRotationRigid, moleculeIndex, src.rotation);
    }
    
    /// <summary>
    /// Step 1 / Step 3 const：平面鏡射約束。每幀強迫幽靈的原子質心始終等於
    /// 來源分子原子質心關於鏡面平面的鏡像。
    /// </summary>
    private void ConstrainGhostToMirror(int moleculeIndex)
    {
        // Translation only. Example: source centroid (0,0,0), plane at x = 1 with normal +X →
        // target (2,0,0); a ghost centroid at (2.3,0,0) is moved by (−0.3,0,0).
        if (!TryGetGhostPair(moleculeIndex, out var src, out var ghost)) return;
        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var planeAnchor)) return;
        if (moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null) return;

        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];

        // 來源分子目前的原子質心 vs 幽靈目前的原子質心（都是世界空間）
        Vector3 srcCenter   = ComputeAtomCentroid(config.atomsParentRoots.transform);
        Vector3 ghostCenter = ComputeAtomCentroid(ghostAtomsGroup[moleculeIndex]);

        // 來源質心關於鏡面平面的鏡像點（世界空間）
        Vector3 mirroredSrcCenter = ReflectPoint(moleculeIndex, srcCenter);

        // 平移修正：直接把幽靈原子質心推到「來源質心的鏡像位置」
        // 注意：只修正位置，不在這裡做旋轉（旋轉由 FixGhostRotToMolecule 負責）
        Vector3 posCorrectionDelta = mirroredSrcCenter - ghostCenter;

        ghost.position += posCorrectionDelta;
    }
    #endregion
    
    /// <summary>
    /// 關於平面鏡射點 P：P' = P - 2 * dot(P - planePoint, planeNormal) * planeNormal
    /// planeNormal = mirrorPlaneAnchor.transform.right。
    /// </summary>
    private Vector3 ReflectPoint(int moleculeIndex, Vector3 p)
    {
        // Without an anchor the point comes back unchanged. Example: anchor (1,0,0), n +X, p
        // (0,2,0) → dist −1, result (2,2,0).
        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var planeAnchor))
            return p;

        Vector3 n      = planeAnchor.transform.right;
        float   dist   = Vector3.Dot(p - planeAnchor.transform.position, n);
        return p - 2f * dist * n;
    }

    /// <summary>
    /// 取得來源/幽靈配對，檢查之後皆成功回傳
    /// </summary>
    private bool TryGetGhostPair(int moleculeIndex, out Transform src, out Transform ghost)
    {
        // src is the source root recorded in _sourceMoleculeTransform at the first MirrorImage
        // call; ghost is the container root, the transform every follower and animation moves.
        // Both outputs are null whenever false is returned.
        src   = null;
        ghost = null;
        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        if (config.ghostMirror == null || config.molecules == null) return false;
        if (moleculeIndex >= _sourceMoleculeTransform.Count || _sourceMoleculeTransform[moleculeIndex] == null) return false;
        src   = _sourceMoleculeTransform[moleculeIndex];
        ghost = config.ghostMirror.transform;
        return true;
    }
    
    /// <summary>
    /// 取得幽靈所有 Renderer 視覺包圍盒中心；無 Renderer 時退回根物件 position。
    /// </summary>
    private Vector3 GetGhostVisualCenter(Transform ghost)
    {
        // Union of the bounds of renderers on active objects under the container, or the root
        // position when there are none. The bounds are axis-aligned, so this centre can shift as
        // the ghost turns, unlike an atom centroid.
        var renderers = ghost.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return ghost.position;
        Bounds b = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            b.Encapsulate(renderers[i].bounds);
        return b.center;
    }

    #region KABSCH inner method

    /// <summary>
    /// 檢查分子是否為鏡像異構體 (Enantiomer)。
    /// 採用 ICP 迭代最近點演算法，同時優化旋轉與原子-原子配對。
    /// </summary>
    /// <returns>True 如果分子是光學異構體 (Chiral > 0.1f)，False 如果分子與其鏡像重合 (Achiral <= 0.1f)。</returns>
    public bool CheckMoleculeChirality()
    {
        // Decides with ICP on the active molecule and starts the matching animation either way.
        // The 0.1 threshold applies to the summed, radius-normalised pairing error, so it tightens
        // as atom count grows: 10 atoms each 0.005 off sum to 0.05 → achiral.
        var file = FileIOReader.Instance;
        int moleculeIndex = file.ActiveMoleculeIndex;

        // 計算幽靈分子與來源分子的 TRS delta 差異（鏡射）
        var deltaReslut = ComputeGhostToSourceDelta(moleculeIndex);
        
        Debug.Log($"Molecule Alignment Distance: {deltaReslut.finalDistance}");

        // 如果偏差非常小（<= 0.1f），表示鏡像與來源分子重合（非異構體）
        if (deltaReslut.finalDistance <= 0.1f)
        {
            // 分子為非手性 (Achiral)：以動畫將幽靈疊合到來源分子
            ApplyDeltaAnimated();
            Debug.Log("Result: ACHIRAL (Superimposable). Distance is close to 0.");
            return false; 
        }

        // 分子是手性 (Chiral)
        var data = file.MoleculeDatas[moleculeIndex];
        // Overlap IDs from the file choose the chiral alignment: exactly 3 → three-atom frame,
        // more than 3 → best-matching multi-anchor fit, none or fewer than 3 → atoms 1, 2 and 3.
        if (data.mirrorImageOverlappingAtoms != null && data.mirrorImageOverlappingAtoms.Count >= 3)
        {
            int atomID_A = data.mirrorImageOverlappingAtoms[0];
            int atomID_B = data.mirrorImageOverlappingAtoms[1];
            int atomID_C = data.mirrorImageOverlappingAtoms[2];
            
            Debug.Log($"成功從 XYZ 讀取重疊原子編號：A={atomID_A}, B={atomID_B}, C={atomID_C}，總共重疊{data.mirrorImageOverlappingAtoms.Count}個");
            if (data.mirrorImageOverlappingAtoms.Count == 3)
            {
                AlignByThreeAtoms(atomID_A, atomID_B, atomID_C);
            }
            else
            {
                AlignByAtoms(data.mirrorImageOverlappingAtoms);
            }
        }
        else
        {
            Debug.LogWarning("這個 XYZ 檔案沒有提供 MIRROR_IMAGE_OVERLAPPING_ATOMS 資料！預設使用 1, 2, 3。");
            AlignByThreeAtoms(1, 2, 3);
        }

        Debug.Log("Result: CHIRAL (Non-superimposable). Distance is too high.");
        // The returned flag reports chirality only; the animation started above may still have
        // been refused because another one was running.
        return true;
    }
    
    
    /// <summary>
    /// 立即將 Ghost 的 TRS 瞬間校正到與來源分子完美重合（不含動畫）。
    /// </summary>
    public void ApplyDeltaSnap()
    {
        // Immediate version of the ICP alignment. It sets animating but leaves matching false, so
        // afterwards LateUpdate neither mirrors nor follows and the ghost stays where it is put.
        var file = FileIOReader.Instance;
        int idx  = file.ActiveMoleculeIndex;
        var config  = file.MoleculeConfigs[idx];
        if (config.ghostMirror == null) return;

        SetListElement(_ghostAnimate, idx, true); // 阻斷被動朝向追蹤
        
        BakeGhostAtomWorldPositions(idx);
        
        // ICP runs on the current atom positions. scaleFactor is Vector3.one from
        // ComputeGhostToSourceDelta, so the scale line leaves the scale as it is.
        var delta = ComputeGhostToSourceDelta(idx);
        
        Transform t = config.ghostMirror.transform;
        t.localScale    = Vector3.Scale(t.localScale, delta.scaleFactor);
        
        // 記錄 Ghost 幾何中心（旋前）
        Vector3 ghostCenter = ComputeAtomCentroid(ghostAtomsGroup[idx]);

        // 根物件相對幾何中心的偏移
        Vector3 worldOffset = t.position - ghostCenter;

        // 繞幾何中心旋轉，再加上平移
        t.rotation = delta.rotation * t.rotation;
        // Rotating about the atom centroid matches the centred frame ICP used; the centroid stays
        // put, and adding the centroid difference then lands it on the source centroid.
        t.position = ghostCenter + delta.rotation * worldOffset;
        t.position += delta.translation;
    }
    
    /// <summary>
    /// 將 Ghost 的 TRS 校正到與來源分子完美重合（動畫）。
    /// </summary>
    public void ApplyDeltaAnimated()
    {
        // Refuses while any animation handle is set. Both flags are cleared so LateUpdate mirrors
        // once more before AnimateDelta takes its snapshot.
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[MirrorManager] 上一個對齊動畫尚未完成，暫不允許啟動新的動畫。");
            return;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;
        SetListElement(_ghostAnimate, idx, false);
        SetListElement(_matching, idx, false);
        _alignCoroutine = StartCoroutine(AnimateDelta(idx));
    }

    /// <summary>
    /// 以「手動指定原子對應」的方式作為 Ghost 的對齊目標，跳過 ICP 最佳配對搜尋。
    ///
    /// 旋轉 = 由 A、B、C 三點建立的座標系，將 ghost 座標系對齊到來源座標系。
    /// 平移 = 旋轉後把 ghost 上的原子 A 推到來源原子 A 的位置。
    /// </summary>
    public void AlignByThreeAtoms(int atomID_A, int atomID_B, int atomID_C)
    {
        // The delta is computed from the ghost's current pose before the coroutine starts. If an
        // ID is missing, out of range or the atoms are collinear, nothing moves and only a warning
        // is logged.
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[MirrorManager] 動畫尚未完成，暫不允許。");
            return;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;

        if (!TryComputeThreeAtomDelta(idx, atomID_A, atomID_B, atomID_C,
                out Quaternion deltaR, out Vector3 deltaT,
                out Transform pinGhost, out Transform pinSrc))
            return;

        // 鎖定 ghost 以跑動畫
        SetListElement(_ghostAnimate, idx, false);
        SetListElement(_matching, idx, false);
        _alignCoroutine = StartCoroutine(AnimateThreeAtomAlign(idx, deltaR, deltaT));
    }

    // 多點擬合 + 全域匹配搜尋的入口。選最佳解後會把平移固定在第一個匹配點（原子 1）上。
    public void AlignByAtoms(List<int> anchorIDs)
    {
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[MirrorManager] 動畫尚未完成，暫不允許。");
            return;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;

        // Drag and grab are locked before the coroutine starts; AnimateAlign locks them again when
        // it runs.
        if (!TryComputeAtomsDelta(idx, anchorIDs,
                out Quaternion deltaR, out Vector3 deltaT,
                out Transform pinGhost, out Transform pinSrc))
            return;

        SetListElement(_ghostAnimate, idx, false);
        SetListElement(_matching, idx, false);

        // 動畫前先關掉互動，避免動畫期間被拖動打亂
        var config = FileIOReader.Instance.MoleculeConfigs[idx];
        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;

        _alignCoroutine = StartCoroutine(AnimateThreeAtomAlign(idx, deltaR, deltaT));
    }

    /// <summary>
    /// 退回動畫：先將 Ghost 平移到鏡射目標質心，再以 Kabsch 反向剛體旋轉繞該質心轉回鏡像姿態。
    /// </summary>
    public void RevertGhostAnimated()
    {
        // Sends the ghost back to the live mirror pose from wherever it is. AnimateRevertRigidBody
        // ends with animating false, so LateUpdate resumes per-atom mirroring afterwards.
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[MirrorManager] 上一個對齊動畫尚未完成，暫不允許啟動新的動畫。");
            return;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;
        _alignCoroutine = StartCoroutine(AnimateRevertRigidBody(idx));
    }
    #endregion

    #region 兩步分離式迭代對齊 (步驟 1 → 步驟 2)
    /// <summary>
    /// [進] 步驟前進。
    ///   若目前步驟為 0 → 執行「旋轉」(Rotate)，並進入步驟 1，回傳 false。
    ///   若目前步驟為 1 → 執行「平移」(Translate)，並進入步驟 2，回傳 true。
    ///   動畫中回傳 false；其餘步驟視為已完全疊合，回傳 true。
    /// </summary>
    public bool StepForward()
    {
        // Returns true once the translate step has been started or when the ghost is already
        // overlaid (step 2 or 3), and false while refusing or after starting the rotate step.
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[Step] 動畫進行中，暫不允許。");
            return false;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;
        int step = idx < _alignStep.Count ? _alignStep[idx] : 0;
        if (step == 0)
        {
            _alignCoroutine = StartCoroutine(StepRotate(idx));
            return false;
        }
        else if (step == 1)
        {
            _alignCoroutine = StartCoroutine(StepTranslate(idx));
            return true;
        }
        Debug.LogWarning("[Step] 已完全疊合。");
        return true;
    }

    /// <summary>
    /// [退] 步驟返回。
    ///   若目前步驟為 2 → 執行「平移回」(Revert Translate)，進入步驟 3，回傳 false。
    ///   若目前步驟為 3 → 執行「旋轉回」(Revert Rotate)，回到步驟 0，回傳 true。
    ///   動畫中回傳 false；其餘步驟視為尚未疊合，回傳 true。
    /// </summary>
    public bool StepBackward()
    {
        // Returns true once RevertRotate has been started or when the ghost is at step 0 or 1, and
        // false while refusing or after starting RevertTranslate.
        if (_alignCoroutine != null)
        {
            Debug.LogWarning("[Step] 動畫進行中，暫不允許。");
            return false;
        }
        int idx = FileIOReader.Instance.ActiveMoleculeIndex;
        int step = idx < _alignStep.Count ? _alignStep[idx] : 0;
        if (step == 2)
        {
            _alignCoroutine = StartCoroutine(RevertTranslate(idx));
            return false;
        }
        else if (step == 3)
        {
            _alignCoroutine = StartCoroutine(RevertRotate(idx));
            return true;
        }
        Debug.LogWarning("[Step] 尚未疊合，無法返回。");
        return true;
    }
    
    /// <summary>
    /// 共用動畫核心：對齊 ghost 到由 resolveDelta 解出的目標姿態。
    /// 前半段繞 ghost 原子質心旋轉到底，後半段沿 deltaT 平移；兩段各佔一半時長。
    /// 不管走 ICP 最佳配對、還是手動指定的 deltaR/deltaT 都共用同一支動畫。
    /// </summary>
    /// <param name="moleculeIndex">操作的分子索引</param>
    /// <param name="resolveDelta">
    ///   依 ghost 原子世界座標快照取得目標 (Quaternion deltaR, Vector3 deltaT) 的函式。
    /// </param>
    private IEnumerator AnimateAlign(int moleculeIndex,
                                     Func<Vector3[], (Quaternion deltaR, Vector3 deltaT)> resolveDelta)
    {
        // UI and interaction are locked before anything else, so the source cannot move while the
        // delta is being computed.
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];
        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;

        if (config.ghostMirror == null)
        {
            EndAlignStep(config);
            yield break;
        }

        // Clearing both flags for one frame lets LateUpdate reflect the atoms against the current
        // source pose before the snapshot is read.
        SetListElement(_ghostAnimate, moleculeIndex, false);
        SetListElement(_matching, moleculeIndex, false);
        // 等待一幀，讓原子位置完成本幀的鏡像更新
        yield return null;
        
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int atomCount  = ghostAtoms.childCount;
        var worldPos   = new Vector3[atomCount];
        for (int i = 0; i < atomCount; i++)
            worldPos[i] = ghostAtoms.GetChild(i).position;

        // 鎖定追蹤，讓 stage 1 / stage 2 不被干擾
        SetListElement(_ghostAnimate, moleculeIndex, true);
        BakeGhostAtomWorldPositions(moleculeIndex);
        
        // resolveDelta returns deltaR about the ghost atom centroid and deltaT applied after it.
        // ICP and anchor deltas are both defined that way, which is why the pivot below is that
        // centroid.
        var (deltaR, deltaT) = resolveDelta(worldPos);

        var ghost    = config.ghostMirror.transform;
        float stageDuration = _alignDuration / 2f;
        Vector3 pivot = Vector3.zero; // ← 用 ghost 原子幾何中心作為旋轉 pivot
        for (int i = 0; i < atomCount; i++) pivot += ghostAtoms.GetChild(i).position;
        pivot /= atomCount;
        
        Quaternion startRot = ghost.rotation;
        Quaternion targetRot = deltaR * startRot; // 完整目標旋轉
        // Each frame slerps from the stored start toward the target with SmoothStep easing, then
        // turns the position about the pivot by only the increment from the current rotation, so
        // the pivot stays still. The first frame uses u = 0 because elapsed grows after the yield.
        float elapsed = 0f;
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            
            // 插值從 startRot 到 targetRot
            Quaternion nextRot = Quaternion.Slerp(startRot, targetRot, u);
            
            // 計算本幀的相對旋轉
            Quaternion relativeRot = nextRot * Quaternion.Inverse(ghost.rotation);
            
            // 繞 pivot 旋轉位置
            Vector3 posOffset = ghost.position - pivot;
            ghost.position = pivot + relativeRot * posOffset;
            
            // 更新旋轉
            ghost.rotation = nextRot;
            
            yield return null;
            elapsed += Time.deltaTime;
        }
        // Snaps to the exact target rotation, because the last eased frame stops short of u = 1.
        ghost.rotation = targetRot;

        // === Stage 2 (後半段)：將 ghost 位移到目標位置 ===
        Vector3 startPos  = ghost.position;
        // Stage 2 moves in a straight line by deltaT with the same easing.
        Vector3 targetPos = startPos + deltaT;
        elapsed = 0f;
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            ghost.position = Vector3.Lerp(startPos, targetPos, u);
            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.position = targetPos;

        // 旋轉平移完成，記錄目前狀態並開始跟隨來源分子
        StartFixedFollow(moleculeIndex);
        UIActionHandler.Instance.SetUIInteractable(true);
    }
    
    /// <summary>
    /// 封裝 ICP 對齊動畫：改用 AnimateAlign 共用骨架
    /// </summary>
    private IEnumerator AnimateDelta(int moleculeIndex)
    {
        // ICP runs on the snapshot taken inside AnimateAlign after its one frame of live
        // mirroring, not on the pose at the moment the animation was requested.
        return AnimateAlign(moleculeIndex, snapshot =>
        {
            var delta = ComputeGhostToSourceDelta(moleculeIndex, snapshot);
            return (delta.rotation, delta.translation);
        });
    }

    /// <summary>
    /// 三點對齊 / 多點對齊動畫：把已算好的固定 deltaR/deltaT
    /// 交給 AnimateAlign 走 stage 1（旋轉到底）+ stage 2（位移）。
    /// </summary>
    private IEnumerator AnimateThreeAtomAlign(int moleculeIndex, Quaternion deltaR, Vector3 deltaT)
    {
        // The delta was computed before the coroutine started, so the snapshot is ignored.
        return AnimateAlign(moleculeIndex, _ => (deltaR, deltaT));
    }

    /// <summary>
    /// 鏡射退回動畫：
    /// Kabsch 計算 ghost 真實幾何 → 鏡射目標的純旋轉 + 質心平移向量
    /// Stage 1 (前半段)：Ghost 沿質心差做剛體平移 (startCentroid → targetCentroid)
    /// Stage 2 (後半段)：Ghost 繞鏡射目標質心做 Kabsch 純旋轉
    /// </summary>
    private IEnumerator AnimateRevertRigidBody(int moleculeIndex)
    {
        // Order here is translate then rotate, the reverse of AnimateAlign. The rotation pivots on
        // the target centroid, which is where the ghost centroid sits after stage 1.
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];
        
        if (config.ghostMirror == null || moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null)
        {
            _alignCoroutine = null;
            UIActionHandler.Instance.SetUIInteractable(true);
            yield break;
        }

        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var planeAnchor))
        {
            _alignCoroutine = null;
            UIActionHandler.Instance.SetUIInteractable(true);
            yield break;
        }

        // Matching false with animating true: LateUpdate leaves the ghost entirely to this
        // coroutine.
        SetListElement(_matching, moleculeIndex, false);
        SetListElement(_ghostAnimate, moleculeIndex, true);
        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;
        
        // 讓 ghost 脫離父物件並保留世界姿態
        config.ghostMirror.transform.SetParent(null, true);
        
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int count      = ghostAtoms.childCount;

        // ---- 收集幽靈目前真實幾何（世界 position）----
        var ghostWorld = new List<Vector3>();
        for (int i = 0; i < count; i++)
            ghostWorld.Add(ghostAtoms.GetChild(i).position);
        
        // ---- 計算鏡射目標位置：P' = P - 2 * dot(P - planePoint, planeNormal) * planeNormal ----
        var pointAnchor = planeAnchor.transform.position;
        var normal = planeAnchor.transform.right;
        var molAtoms = config.atomsParentRoots.transform;
        var mirrorWorld = new List<Vector3>();
        // The target for ghost atom i is the reflection of source atom i, the same index pairing
        // live mirroring uses.
        for (int i = 0; i < count; i++)
        {
            Vector3 p = molAtoms.GetChild(i).position;
            float dist = Vector3.Dot(p - pointAnchor, normal);
            mirrorWorld.Add(p - 2f * dist * normal);
        }
        
        // ---- 兩組質心 ----
        Vector3 startCentroid  = Average(ghostWorld);
        Vector3 targetCentroid = Average(mirrorWorld);
        
        // ---- Kabsch：以各自質心為中心，尋找把幽靈真實幾何對齊鏡射目標的純旋轉 ----
        var centeredGhost = ghostWorld.Select(p => p - startCentroid).ToList();
        var centeredMirror = mirrorWorld.Select(p => p - targetCentroid).ToList();
        Quaternion deltaR = KabschRotation(centeredGhost, centeredMirror);

        // ---- 平移量承擔鏡射目標與真實幾何的質心差距 ----
        Vector3 deltaT = targetCentroid - startCentroid;

        // ---- 雙階段動畫 (Sequential) ----
        var ghost        = config.ghostMirror.transform;
        Vector3 initialGhostPos = ghost.position;
        Quaternion initialGhostRot = ghost.rotation;

        Quaternion targetGhostRot = deltaR * initialGhostRot;  // Kabsch 反向純旋轉

        float stageDuration = _alignDuration / 2f;

        // Stage 1 (前半段)：沿質心差平移
        Vector3 midGhostPos = initialGhostPos + deltaT;
        float elapsed = 0f;
        
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);

            // 位置滑到 mid
            ghost.position = Vector3.Lerp(initialGhostPos, midGhostPos, u);

            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.position = midGhostPos;

        // Stage 2 (後半段)：繞鏡射目標質心純旋轉
        elapsed = 0f;
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);

            // Same incremental slerp as AnimateAlign, measured from the root rotation at the start
            // of the coroutine, which stage 1 left unchanged.
            Quaternion nextRot = Quaternion.Slerp(initialGhostRot, targetGhostRot, u);
            Quaternion relativeRot = nextRot * Quaternion.Inverse(ghost.rotation);
            Vector3 posOffset = ghost.position - targetCentroid;
            ghost.position = targetCentroid + relativeRot * posOffset;
            ghost.rotation = nextRot;

            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.rotation = targetGhostRot;

        // 狀態收斂 → 開放被動追蹤
        SetListElement(_ghostAnimate, moleculeIndex, false);
        config.mouseDragRotate.enabled = true;
        config.grabTransformer.enabled = true;
        _alignCoroutine = null;
        UIActionHandler.Instance.SetUIInteractable(true);
        Debug.Log($"<color=lime>[MirrorManager] 幽靈分子已華麗平移+旋轉退回！</color>");
    }

    /// <summary>
    /// Step 0→1. Takes a snapshot, stops live mirroring and runs ICP on the snapshot to choose
    /// between the ICP rotation (achiral) and the overlap-atom rotation (chiral). Only a rotation
    /// is applied here; translation waits for StepTranslate.
    /// </summary>
    private IEnumerator StepRotate(int moleculeIndex)
    {
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];
        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;
        
        if (config.ghostMirror == null || moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null)
        {
            EndAlignStep(config);
            yield break;
        }

        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int atomCount  = ghostAtoms.childCount;
        var worldPos = new Vector3[atomCount];

        for (int i = 0; i < atomCount; i++)
            worldPos[i] = ghostAtoms.GetChild(i).position;

        SetListElement(_ghostAnimate, moleculeIndex, true);
        SetListElement(_matching, moleculeIndex, false);
        
        BakeGhostAtomWorldPositions(moleculeIndex);

        var delta = ComputeGhostToSourceDelta(moleculeIndex, worldPos);
        // Same 0.1 threshold on the summed pairing error as CheckMoleculeChirality.
        bool chiral = delta.finalDistance > 0.1f;

        Debug.Log($"[StepRotate] ICP dist={delta.finalDistance:F4} → {(chiral ? "CHIRAL" : "ACHIRAL")}");

        Transform pinGhost = null;
        Transform pinSrc   = null;
        Quaternion rotDelta;

        if (!chiral)
        {
            // 非手性：直接用 ICP 旋轉到底
            rotDelta = delta.rotation;
        }
        else
        {
            // 手性：用指定的重疊原子做對齊
            if (!TryComputeChiralAlignDelta(moleculeIndex,
                    out rotDelta, out pinGhost, out pinSrc))
            {
                // 退回：用 ICP 整體旋轉
                Debug.LogWarning("[StepRotate] 手性對齊原子解析失敗，退回 ICP 旋轉。");
                rotDelta = delta.rotation;
                chiral   = false;
            }
        }

        // Stored per molecule for StepTranslate. A failed anchor fit records chiral false with
        // null pins, so the translation falls back to centroids.
        SetListElement(_alignChiral, moleculeIndex, chiral);
        SetListElement(_pinGhost, moleculeIndex, pinGhost);
        SetListElement(_pinSrc, moleculeIndex, pinSrc);

        // === ghost 旋轉動畫（繞原子質心）===
        var ghost        = config.ghostMirror.transform;
        Vector3    pivot = Vector3.zero;
        for (int i = 0; i < atomCount; i++) pivot += ghostAtoms.GetChild(i).position;
        pivot /= atomCount;
        Quaternion startRot  = ghost.rotation;
        Quaternion targetRot = rotDelta * startRot;
        float stageDuration = _alignDuration / 2f;
        float elapsed = 0f;
        while (elapsed < stageDuration)
        {
            float u       = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            
            // 插值從 startRot 到 targetRot
            Quaternion nextRot = Quaternion.Slerp(startRot, targetRot, u);
            
            // 計算本幀的相對旋轉
            Quaternion relativeRot = nextRot * Quaternion.Inverse(ghost.rotation);
            
            // 繞 pivot 旋轉位置
            Vector3 posOffset = ghost.position - pivot;
            ghost.position = pivot + relativeRot * posOffset;
            
            // 更新旋轉
            ghost.rotation = nextRot;
            
            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.rotation = targetRot;
        
        // Baseline for FixGhostRotToMolecule, so step 1 follows only source rotation made after
        // this point.
        if (moleculeIndex < _sourceMoleculeTransform.Count && _sourceMoleculeTransform[moleculeIndex] != null)
            SetListElement(_lastSrcRotation, moleculeIndex, _sourceMoleculeTransform[moleculeIndex].rotation);

        // Step and matching are set only after the rotation finished, so LateUpdate starts
        // following a fully rotated ghost.
        SetListElement(_alignStep, moleculeIndex, 1);

        SetListElement(_matching, moleculeIndex, true);
        EndAlignStep(config);
    }

    /// <summary>
    /// Step 1→2. Matching is cleared first so the step-1 follower stops while the ghost slides.
    /// </summary>
    private IEnumerator StepTranslate(int moleculeIndex)
    {
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];

        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;

        SetListElement(_matching, moleculeIndex, false);
        
        if (config.ghostMirror == null)
        {
            EndAlignStep(config);
            yield break;
        }

        var ghost = config.ghostMirror.transform;

        // chiral 路徑：以 ghost Atom A 與來源 Atom A 的位置差作為整體位移；否則用質心差
        Vector3 translation;
        if (moleculeIndex < _alignChiral.Count && _alignChiral[moleculeIndex]
            && moleculeIndex < _pinGhost.Count && _pinGhost[moleculeIndex] != null
            && moleculeIndex < _pinSrc.Count   && _pinSrc[moleculeIndex] != null)
        {
            // Example: pinned ghost atom at (2,1,0) and source atom at (0,1,0) → the whole ghost
            // moves by (−2,0,0).
            translation = _pinSrc[moleculeIndex].position - _pinGhost[moleculeIndex].position;
        }
        else
        {
            var molAtoms    = config.atomsParentRoots.transform;
            Vector3 srcCom   = ComputeAtomCentroid(molAtoms);
            Vector3 ghostCom = ComputeAtomCentroid(ghostAtomsGroup[moleculeIndex]);
            translation = srcCom - ghostCom;
        }
        
        // === ghost 平移動畫 ===
        Vector3 startPos  = ghost.position;
        Vector3 targetPos = startPos + translation;
        float stageDuration = _alignDuration / 2f;
        float elapsed = 0f;
        bool colorChanged = false;
        
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            ghost.position  = Vector3.Lerp(startPos, targetPos, u);
            // RotationManager's transparent look (argument 0.7) is applied once, at the halfway
            // point of the slide, to both ghost atoms and bonds.
            if (!colorChanged && elapsed > stageDuration * 0.5f)
            {
                colorChanged = true;
                RotationManager.Instance.SetTransparent(ghostAtomsGroup[moleculeIndex].gameObject, 0.7f);
                RotationManager.Instance.SetTransparent(ghostBondsGroup[moleculeIndex].gameObject, 0.7f);
            }
            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.position = targetPos;
        
        // If no frame landed past the halfway point, the switch is applied here so the overlaid
        // ghost ends in the transparent look.
        if (!colorChanged)
        {
            RotationManager.Instance.SetTransparent(ghostAtomsGroup[moleculeIndex].gameObject, 0.7f);
            RotationManager.Instance.SetTransparent(ghostBondsGroup[moleculeIndex].gameObject, 0.7f);
        }

        // 記錄來源姿態，供 Step 2 的剛體跟隨使用
        if (moleculeIndex < _sourceMoleculeTransform.Count && _sourceMoleculeTransform[moleculeIndex] != null)
        {
            var srcTransform = _sourceMoleculeTransform[moleculeIndex];
            SetListElement(_lastSrcPosition, moleculeIndex, srcTransform.position);
            SetListElement(_lastSrcRotationRigid, moleculeIndex, srcTransform.rotation);
        }
        
        SetListElement(_alignStep, moleculeIndex, 2);
        SetListElement(_matching, moleculeIndex, true);
        
        EndAlignStep(config);
    }
    
    /// <summary>
    /// Step 2→3. PrepareRevertDelta stops live mirroring and caches the centroid gap between the
    /// ghost and the mirror target. Only that translation is used here; RevertRotate recomputes the
    /// rotation later.
    /// </summary>
    private IEnumerator RevertTranslate(int moleculeIndex)
    {
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];

        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;

        if (config.ghostMirror == null)
        {
            EndAlignStep(config);
            yield break;
        }
        
        PrepareRevertDelta(moleculeIndex);
        
        var ghost                   = config.ghostMirror.transform;
        // Reads the slot PrepareRevertDelta just wrote; that call returns early without writing
        // when no anchor exists.
        Vector3 translation         = _cachedDeltaT[moleculeIndex];
        
        // 平移動畫
        Vector3 startPos  = ghost.position;
        Vector3 targetPos = startPos + translation;
        float stageDuration = _alignDuration / 2f;
        float elapsed = 0f;
        bool colorRestored = false;
        
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            ghost.position  = Vector3.Lerp(startPos, targetPos, u);
            // Original materials come back halfway, undoing the transparent look StepTranslate
            // applied.
            if (!colorRestored && elapsed > stageDuration * 0.5f)
            {
                colorRestored = true;
                RotationManager.Instance.SetOriginal(ghostAtomsGroup[moleculeIndex].gameObject);
                RotationManager.Instance.SetOriginal(ghostBondsGroup[moleculeIndex].gameObject);
            }
            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.position = targetPos;
        
        if (!colorRestored)
        {
            RotationManager.Instance.SetOriginal(ghostAtomsGroup[moleculeIndex].gameObject);
            RotationManager.Instance.SetOriginal(ghostBondsGroup[moleculeIndex].gameObject);
        }

        // 記錄來源旋轉，供 Step 3 的旋轉跟隨使用
        if (moleculeIndex < _sourceMoleculeTransform.Count && _sourceMoleculeTransform[moleculeIndex] != null)
        {
            SetListElement(_lastSrcRotation, moleculeIndex, _sourceMoleculeTransform[moleculeIndex].rotation);
        }
        
        SetListElement(_alignStep, moleculeIndex, 3);
        SetListElement(_matching, moleculeIndex, true);

        EndAlignStep(config);
    }

    /// <summary>
    /// Step 3→0. Recomputes mirror targets from the current source pose and turns the ghost about
    /// the target centroid, where RevertTranslate left the ghost centroid; the rotation is Kabsch
    /// from centred ghost atoms to centred targets.
    /// </summary>
    private IEnumerator RevertRotate(int moleculeIndex)
    {
        UIActionHandler.Instance.SetUIInteractable(false);
        var file   = FileIOReader.Instance;
        var config = file.MoleculeConfigs[moleculeIndex];
        config.mouseDragRotate.enabled = false;
        config.grabTransformer.enabled = false;
        
        if (config.ghostMirror == null)
        {
            EndAlignStep(config);
            yield break;
        }
        
        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var planeAnchor))
        {
            EndAlignStep(config);
            yield break;
        }
        
        var ghost        = config.ghostMirror.transform;
        var ghostAtoms   = ghostAtomsGroup[moleculeIndex];
        var molAtoms     = config.atomsParentRoots.transform;
        int atomCount    = ghostAtoms.childCount;
        var ghostWorld = new List<Vector3>();

        for (int i = 0; i < atomCount; i++)
            ghostWorld.Add(ghostAtoms.GetChild(i).position);

        var pointAnchor = planeAnchor.transform.position;
        var normal = planeAnchor.transform.right;
        var mirrorWorld = new List<Vector3>();

        for (int i = 0; i < atomCount; i++)
        {
            Vector3 p = molAtoms.GetChild(i).position;
            float dist = Vector3.Dot(p - pointAnchor, normal);
            mirrorWorld.Add(p - 2f * dist * normal);
        }

        Vector3 startCentroid  = Average(ghostWorld);
        Vector3 targetCentroid = Average(mirrorWorld);
        var centeredGhost = ghostWorld.Select(p => p - startCentroid).ToList();
        var centeredMirror = mirrorWorld.Select(p => p - targetCentroid).ToList();
        Quaternion deltaR = KabschRotation(centeredGhost, centeredMirror);
        
        Vector3 pivot = targetCentroid;
        Quaternion startRot = ghost.rotation;
        Quaternion targetRot = deltaR * startRot;
        float stageDuration = _alignDuration / 2f;
        float elapsed = 0f;
        while (elapsed < stageDuration)
        {
            float u = Mathf.SmoothStep(0f, 1f, elapsed / stageDuration);
            Quaternion nextRot = Quaternion.Slerp(startRot, targetRot, u);
            Quaternion relativeRot = nextRot * Quaternion.Inverse(ghost.rotation);
            ghost.position = pivot + relativeRot * (ghost.position - pivot);
            ghost.rotation = nextRot;
            yield return null;
            elapsed += Time.deltaTime;
        }
        ghost.rotation = targetRot;
        
        // Back to step 0 with both flags false, so the next LateUpdate resumes per-atom mirroring
        // and places each atom exactly on its reflection.
        SetListElement(_alignStep, moleculeIndex, 0);
        SetListElement(_matching, moleculeIndex, false);
        SetListElement(_ghostAnimate, moleculeIndex, false);
        EndAlignStep(config);
    }
    
    #endregion

    #region 退回流程 prepare delta
    
    /// <summary>
    /// Caches the ICP rotation, translation and current atom centroid for the molecule, after
    /// stopping live mirroring and baking atom positions. The centroid is measured after the bake.
    /// </summary>
    private void PrepareForwardDelta(int moleculeIndex)
    {
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int atomCount  = ghostAtoms.childCount;
        var worldPos   = new Vector3[atomCount];
        for (int i = 0; i < atomCount; i++)
            worldPos[i] = ghostAtoms.GetChild(i).position;

        SetListElement(_ghostAnimate, moleculeIndex, true);
        BakeGhostAtomWorldPositions(moleculeIndex);

        var delta = ComputeGhostToSourceDelta(moleculeIndex, worldPos);

        // 計算 ghost 當前的原子質心
        var pivot = Vector3.zero;
        for (int i = 0; i < atomCount; i++)
            pivot += ghostAtoms.GetChild(i).position;
        pivot /= atomCount;

        SetListElement(_cachedDeltaR, moleculeIndex, delta.rotation);
        SetListElement(_cachedDeltaT, moleculeIndex, delta.translation);
        SetListElement(_cachedPivot , moleculeIndex, pivot);
    }

    /// <summary>
    /// 鏡射退回 (Revert / Undo) 的預計算：
    /// 以鏡面錨點計算來源原子的鏡射目標位置 (mirrorWorld)，
    /// 用 Kabsch 算出 ghost → 鏡射目標的旋轉與質心平移，並連同目標質心存進 cache。
    /// </summary>
    private void PrepareRevertDelta(int moleculeIndex)
    {
        // Without an anchor it returns before touching any cache, leaving earlier values in place.
        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        if (!TryGetListElement(mirrorPlaneAnchor, moleculeIndex, out var anchor)) return;
        
        SetListElement(_ghostAnimate, moleculeIndex, true);
        
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int atomCount  = ghostAtoms.childCount;
        var ghostWorld = new List<Vector3>();
        for (int i = 0; i < atomCount; i++)
            ghostWorld.Add(ghostAtoms.GetChild(i).position);

        var pointAnchor = anchor.transform.position;
        var normal      = anchor.transform.right;
        var molAtoms    = config.atomsParentRoots.transform;
        var mirrorWorld = new List<Vector3>();
        for (int i = 0; i < atomCount; i++)
        {
            Vector3 p  = molAtoms.GetChild(i).position;
            float dist = Vector3.Dot(p - pointAnchor, normal);
            mirrorWorld.Add(p - 2f * dist * normal);
        }

        Vector3 startCentroid  = Average(ghostWorld);
        Vector3 targetCentroid = Average(mirrorWorld);
        var centeredGhost  = ghostWorld.Select(p => p - startCentroid).ToList();
        var centeredMirror = mirrorWorld.Select(p => p - targetCentroid).ToList();
        Quaternion deltaR  = KabschRotation(centeredGhost, centeredMirror);
        Vector3     deltaT = targetCentroid - startCentroid;

        SetListElement(_cachedRevertR, moleculeIndex, deltaR);
        // Writes the same _cachedDeltaT slot that PrepareForwardDelta uses.
        SetListElement(_cachedDeltaT, moleculeIndex, deltaT);
        SetListElement(_cachedRevertCentroid, moleculeIndex, targetCentroid);  // 目標質心作為反射旋轉 pivot
    }
    
    /// <summary>
    /// 將 ghost 所有原子子物件的 world position 先快照再強制寫回。
    /// </summary>
    private void BakeGhostAtomWorldPositions(int moleculeIndex)
    {
        // Reads every ghost atom's world position first, then assigns each one back in a second
        // pass.
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int count      = ghostAtoms.childCount;

        // 先快照所有原子的 world position
        var savedPos = new Vector3[count];
        for (int i = 0; i < count; i++)
            savedPos[i] = ghostAtoms.GetChild(i).position;

        // 逐一寫回（不改 local scale，保留原子視覺大小）
        for (int i = 0; i < count; i++)
            ghostAtoms.GetChild(i).position = savedPos[i];
    }
    #endregion

    #region Inner fixed method
    /// <summary>
    /// 用多起始姿態 ICP（依元素分群的 Hungarian 配對 + Kabsch 旋轉）算出 ghost 相對 source 的 Delta。
    /// 距離以兩組原子中最大半徑正規化。
    /// </summary>
    public MirrorManager.TRSDelta ComputeGhostToSourceDelta(
        int           moleculeIndex,
        Vector3[]     ghostWorldPositions = null)
    {
        // Finds the rotation taking centred ghost atoms onto centred source atoms by ICP from ten
        // seeds. Each round pairs atoms within each element by Hungarian assignment, then refits
        // the rotation by Kabsch; the seed with the lowest final pairing error wins.
        var file       = FileIOReader.Instance;
        var config     = file.MoleculeConfigs[moleculeIndex];

        var srcAtoms   = config.atomsParentRoots.transform;
        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int count      = Mathf.Min(srcAtoms.childCount, ghostAtoms.childCount);

        // A snapshot, when given, supplies the ghost positions and must hold at least count
        // entries.
        Vector3[] gPos = ghostWorldPositions ?? Enumerable.Range(0, count)
                         .Select(i => ghostAtoms.GetChild(i).position).ToArray();

        Vector3 srcCentroid    = ComputeAtomCentroid(srcAtoms);
        Vector3 ghostCentroid   = Vector3.zero;
        for (int i = 0; i < count; i++)
            ghostCentroid += gPos[i];
        ghostCentroid /= count;

        // Pure centroid difference, meant to be added after rotating about the ghost centroid.
        Vector3 translation = srcCentroid - ghostCentroid;

        // 正規化用的最大半徑（兩組原子共用）
        float scaleRadius = 0f;
        for (int i = 0; i < count; i++)
        {
            scaleRadius = Mathf.Max(scaleRadius,
                (srcAtoms.GetChild(i).position - srcCentroid).magnitude);
            scaleRadius = Mathf.Max(scaleRadius,
                (gPos[i] - ghostCentroid).magnitude);
        }
        float invScale   = scaleRadius > 1e-6f ? 1f / scaleRadius : 1f;

        var byElementSrc   = new Dictionary<string, List<int>>();
        var byElementGhost = new Dictionary<string, List<int>>();

        // Both groupings use the source element for index i, since ghost child i is the clone of
        // source child i. Atoms without AtomInfo fall into the empty-string group.
        for (int i = 0; i < count; i++)
        {
            string srcElem   = srcAtoms.GetChild(i).GetComponent<AtomInfo>()?.Element ?? "";

            if (!byElementSrc.ContainsKey(srcElem))   byElementSrc[srcElem]   = new List<int>();
            if (!byElementGhost.ContainsKey(srcElem)) byElementGhost[srcElem] = new List<int>();

            byElementSrc[srcElem].Add(i);
            byElementGhost[srcElem].Add(i);
        }

        // 10 個起始姿態：單位、三軸 180°、三軸 ±90°
        var seedRotations = new Quaternion[]
        {
            Quaternion.identity,
            Quaternion.Euler(180f, 0f, 0f),
            Quaternion.Euler(0f, 180f, 0f),
            Quaternion.Euler(0f, 0f, 180f),
            Quaternion.Euler(90f, 0f, 0f),
            Quaternion.Euler(0f, 90f, 0f),
            Quaternion.Euler(0f, 0f, 90f),
            Quaternion.Euler(-90f, 0f, 0f),
            Quaternion.Euler(0f, -90f, 0f),
            Quaternion.Euler(0f, 0f, -90f),
        };

        Quaternion bestRot   = Quaternion.identity;
        float      bestScore = float.MaxValue;          // 比較「誤差」，越低越好
        int[]      bestMap   = new int[count];

        foreach (var seed in seedRotations)
        {
            Quaternion q = seed;
            float        PAiringError = 0f;
            int[]        curMap  = new int[count];

            // Four refinement rounds per seed. The error kept is the one measured during the last
            // round's matching, with the rotation that round started from.
            for (int iter = 0; iter < 4; iter++)
            {
                Matrix4x4 H = Matrix4x4.zero;
                PAiringError = 0f;

                foreach (var kv in byElementSrc)
                {
                    if (!byElementGhost.ContainsKey(kv.Key)) continue;
                    var srcIdx   = kv.Value;
                    var ghostIdx = byElementGhost[kv.Key];
                    int m        = Mathf.Min(srcIdx.Count, ghostIdx.Count);

                    // Cost is the distance between a source offset and the rotated ghost offset;
                    // the matrix is square because both lists hold the same indices.
                    float[,] cost = new float[m, m];
                    for (int a = 0; a < m; a++)
                        for (int b = 0; b < m; b++)
                        {
                            Vector3 L = (srcAtoms.GetChild(srcIdx[a]).position - srcCentroid) * invScale;
                            Vector3 R = (gPos[ghostIdx[b]] - ghostCentroid) * invScale;
                            cost[a, b] = Vector3.Distance(L, q * R);
                        }

                    // The assignment is one-to-one within the element group, so atoms of different
                    // elements are never paired.
                    int[] assignment = HungarianSolver.Solve(cost, m);

                    for (int a = 0; a < m; a++)
                    {
                        int sI = srcIdx[a];
                        int gI = ghostIdx[assignment[a]];
                        // curMap records source index → ghost index and is copied into atomMapping
                        // for the winning seed.
                        curMap[sI] = gI;
                        
                        Vector3 L = (srcAtoms.GetChild(sI).position - srcCentroid) * invScale;
                        Vector3 R = (gPos[gI] - ghostCentroid) * invScale;
                        
                        PAiringError += Vector3.Distance(L, q * R);

                        // H accumulates ghost⊗source outer products; here R is the ghost vector
                        // and L the source vector.
                        H.m00 += R.x * L.x;  H.m01 += R.x * L.y; H.m02 += R.x * L.z;
                        H.m10 += R.y * L.x;  H.m11 += R.y * L.y; H.m12 += R.y * L.z;
                        H.m20 += R.z * L.x;  H.m21 += R.z * L.y; H.m22 += R.z * L.z;
                    }
                }

                // Same SVD and reflection guard as KabschRotation. The matrix's third and second
                // columns become LookRotation's forward and up, which rebuilds that rotation as a
                // quaternion.
                JacobiSVD(H, out Matrix4x4 U, out Matrix4x4 S, out Matrix4x4 V);
                Matrix4x4 m4 = V * U.transpose;
                if (m4.determinant < 0f) { int k = SmallestSingular(S); V.SetColumn(k, -V.GetColumn(k)); m4 = V * U.transpose; }
                q = Quaternion.LookRotation(m4.GetColumn(2), m4.GetColumn(1));
            }

            // 使用配對誤差作為判斷標準
            if (PAiringError < bestScore)
            {
                bestScore = PAiringError;
                bestRot   = q;
                System.Array.Copy(curMap, bestMap, count);
            }
        }

        Debug.Log($"[Match] Best ICP Distance: {bestScore:F6}");

        return new MirrorManager.TRSDelta
        {
            translation   = translation,
            rotation      = bestRot,
            scaleFactor   = Vector3.one,
            atomMapping   = bestMap,
            finalDistance = bestScore
        };
    }

    /// <summary>
    /// Ghost 相對來源分子的剛體 Delta 與原子配對結果。
    /// </summary>
    public struct TRSDelta
    {
        /// <summary>
        /// Added after rotating about the ghost atom centroid.
        /// </summary>
        public Vector3    translation;
        /// <summary>
        /// Turns centred ghost offsets onto centred source offsets.
        /// </summary>
        public Quaternion rotation;
        /// <summary>
        /// Set to Vector3.one by ComputeGhostToSourceDelta.
        /// </summary>
        public Vector3    scaleFactor;
        public int[]      atomMapping;   // atomMapping[i] 為來源原子 i 配對到的 Ghost 原子索引
        /// <summary>
        /// Summed, radius-normalised pairing error; compared against 0.1 to call the molecule
        /// achiral.
        /// </summary>
        public float      finalDistance;
    }

    /// <summary>
    /// 全域規則比對的結果：來源原子 ↔ Ghost 原子的一對一指派與總距離。
    /// </summary>
    public struct MatchingResult
    {
        public int[]  assignment;    // assignment[i] 為來源索引 i 被指派的 Ghost 索引
        public float  totalDistance;  // 所有指派原子的距離總和
    }

    /// <summary>
    /// 全域規則比對：以各自原子質心為中心，用 Hungarian 演算法求出
    /// 來源原子 ↔ Ghost 原子的最佳一對一指派（元素不同或缺少 AtomInfo 則懲罰）。
    /// </summary>
    public MatchingResult FindOptimalAtomMatching()
    {
        // No rotation is applied: offsets from each centroid are compared as they are, so the
        // result reflects the ghost's current orientation. Pairs with different elements or
        // missing AtomInfo cost 1e9, and totalDistance includes any such penalty the assignment
        // could not avoid.
        var file       = FileIOReader.Instance;
        var config     = file.MoleculeConfigs[file.ActiveMoleculeIndex];
        var srcAtoms   = config.atomsParentRoots.transform;
        var ghostAtoms = ghostAtomsGroup[file.ActiveMoleculeIndex];
        int count      = Mathf.Min(srcAtoms.childCount, ghostAtoms.childCount);

        Vector3 srcCentroid   = ComputeAtomCentroid(srcAtoms);
        Vector3 ghostCentroid = ComputeAtomCentroid(ghostAtoms);

        // 1. 以原子質心為中心建立成本矩陣（元素不同 → 懲罰）
        var cost = new float[count, count];
        for (int s = 0; s < count; s++)
            for (int g = 0; g < count; g++)
            {
                AtomInfo sAtom = srcAtoms.GetChild(s).GetComponent<AtomInfo>();
                AtomInfo gAtom = ghostAtoms.GetChild(g).GetComponent<AtomInfo>();
                if (sAtom == null || gAtom == null || sAtom.Element != gAtom.Element)
                {
                    cost[s, g] = 1e9f;
                }
                else
                {
                    Vector3 sP = srcAtoms.GetChild(s).position   - srcCentroid;
                    Vector3 gP = ghostAtoms.GetChild(g).position - ghostCentroid;
                    cost[s, g] = Vector3.Distance(sP, gP);
                }
            }

        // 2. Hungarian 演算法求解最佳一對一指派
        int[] assignment = HungarianSolver.Solve(cost, count);

        float total = 0f;
        for (int s = 0; s < count; s++)
            total += cost[s, assignment[s]];

        return new MatchingResult
        {
            assignment       = assignment,
            totalDistance    = total
        };
    }

    /// <summary>
    /// chiral 對齊：依 mirrorImageOverlappingAtoms 選擇對齊方式。
    /// 超過 3 個重疊原子時走多點對齊，否則用三點對齊（無資料時預設 1, 2, 3）。
    /// </summary>
    private bool TryComputeChiralAlignDelta(int moleculeIndex,
                                            out Quaternion deltaR,
                                            out Transform  pinGhost,
                                            out Transform  pinSrc)
    {
        // The translation from either fit is discarded through out _, because StepRotate uses only
        // the rotation and the pins.
        deltaR   = Quaternion.identity;
        pinGhost = null;
        pinSrc   = null;

        var data = FileIOReader.Instance.MoleculeDatas[moleculeIndex];
        List<int> ids = data.mirrorImageOverlappingAtoms;
        // Strictly more than three IDs go to the multi-anchor search; one or two IDs fall through
        // to the 1, 2, 3 default.
        if (ids != null && ids.Count > 3) {
            return TryComputeAtomsDelta(moleculeIndex, ids,
                out deltaR, out _, out pinGhost, out pinSrc);
        }

        int atomID_A = 1, atomID_B = 2, atomID_C = 3;
        if (ids != null && ids.Count >= 3)
        {
            atomID_A = ids[0];
            atomID_B = ids[1];
            atomID_C = ids[2];
        }
        else
            Debug.LogWarning("[Chiral] 無 MIRROR_IMAGE_OVERLAPPING_ATOMS，預設用 1,2,3。");

        return TryComputeThreeAtomDelta(moleculeIndex, atomID_A, atomID_B, atomID_C,
                   out deltaR, out _, out pinGhost, out pinSrc);
    }

    /// <summary>
    /// 3 點對齊演算法：
    /// 以 A→B 與 A→C 向量分別在來源與幽靈上建立正交座標系，解出剛體旋轉，
    /// 再以平移將幽靈上的 A 點貼合至來源 A 點。
    /// </summary>
    private bool TryComputeThreeAtomDelta(int moleculeIndex,
                                          int atomID_A, int atomID_B, int atomID_C,
                                          out Quaternion deltaR,
                                          out Vector3    deltaT,
                                          out Transform  pinGhost,
                                          out Transform  pinSrc)
    {
        deltaR   = Quaternion.identity;
        deltaT   = Vector3.zero;
        pinGhost = null;
        pinSrc   = null;

        var config = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        var data   = FileIOReader.Instance.MoleculeDatas[moleculeIndex];

        if (config.ghostMirror == null ||
            moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null)
        {
            Debug.LogWarning("[TryComputeThreeAtomDelta] Ghost not ready.");
            return false;
        }

        // 1. 抓出來源物件上的世界空間位置
        if (!data.atomIndexToObject.TryGetValue(atomID_A, out var srcA) ||
            !data.atomIndexToObject.TryGetValue(atomID_B, out var srcB) ||
            !data.atomIndexToObject.TryGetValue(atomID_C, out var srcC))
        {
            Debug.LogWarning("[TryComputeThreeAtomDelta] atom IDs not found.");
            return false;
        }

        Vector3 P = srcA.transform.position; // 目標起點
        Vector3 Q = srcB.transform.position; // 目標終點
        Vector3 R = srcC.transform.position; // 目標參考點

        // 2. 抓出幽靈物件上的世界空間位置 (原子要依 1 為基底 index，故 -1)
        var ghostAtoms  = ghostAtomsGroup[moleculeIndex];
        int idxA = atomID_A - 1;
        int idxB = atomID_B - 1;
        int idxC = atomID_C - 1;

        if (idxA < 0 || idxB < 0 || idxC < 0 ||
            idxA >= ghostAtoms.childCount || idxB >= ghostAtoms.childCount || idxC >= ghostAtoms.childCount)
        {
            Debug.LogWarning("[TryComputeThreeAtomDelta] ghost index out of range.");
            return false;
        }

        Vector3 G0 = ghostAtoms.GetChild(idxA).position;
        Vector3 G1 = ghostAtoms.GetChild(idxB).position;
        Vector3 G2 = ghostAtoms.GetChild(idxC).position;

        // 3. 建立 3 點正交座標系
        // 源座標系
        Vector3 x_src = (Q - P).normalized;
        Vector3 z_src = Vector3.Cross(x_src, (R - P).normalized).normalized;
        Vector3 y_src = Vector3.Cross(z_src, x_src).normalized;

        // 幽靈座標系
        Vector3 x_ghost = (G1 - G0).normalized;
        Vector3 z_ghost = Vector3.Cross(x_ghost, (G2 - G0).normalized).normalized;
        Vector3 y_ghost = Vector3.Cross(z_ghost, x_ghost).normalized;

        // Normalising a zero cross product gives zero, so a zero z means the three points are
        // collinear and no frame exists.
        if (z_src.sqrMagnitude < 1e-6f || z_ghost.sqrMagnitude < 1e-6f)
        {
            Debug.LogWarning("[TryComputeThreeAtomDelta] 3 atoms collinear.");
            return false;
        }

        // 4. 構造旋轉四元數，讓 ghost 直接對準 source
        Quaternion rot_src   = Quaternion.LookRotation(z_src, y_src);
        Quaternion rot_ghost = Quaternion.LookRotation(z_ghost, y_ghost);

        deltaR = rot_src * Quaternion.Inverse(rot_ghost);

        // 5. 計算平移量：繞幽靈質心旋轉後，G0 所在位置應對齊源 A 的位置
        Vector3 ghostCentroid = ComputeAtomCentroid(ghostAtoms);
        Vector3 rotatedG0      = deltaR * (G0 - ghostCentroid) + ghostCentroid;
        deltaT = P - rotatedG0;

        // 供後續平移使用
        pinGhost = ghostAtoms.GetChild(idxA);   // ghost 上的 atom A
        pinSrc   = srcA.transform;               // 來源上的 atom A

        return true;
    }

    /// <summary>
    /// 給定 atomIDs（可 1..N 個），算出「src atom → 配對 ghost atom」的剛體 delta。
    ///   anchorCount == 1：只走平移，把第一個 ghost 原子推到對應來源原子位置。
    ///   anchorCount == 2：以兩點的連線向量旋轉 + 平移。
    ///   anchorCount >= 3：用 Kabsch 多點擬合，並對共線情形退回兩點解。
    /// </summary>
    private bool TryComputeAtomsDelta(int moleculeIndex, List<int> anchorIDs,
                                      out Quaternion deltaR, out Vector3 deltaT,
                                      out Transform  pinGhost, out Transform  pinSrc)
    {
        deltaR   = Quaternion.identity;
        deltaT   = Vector3.zero;
        pinGhost = null;
        pinSrc   = null;

        var config   = FileIOReader.Instance.MoleculeConfigs[moleculeIndex];
        var data     = FileIOReader.Instance.MoleculeDatas[moleculeIndex];

        if (config.ghostMirror == null ||
            moleculeIndex >= ghostAtomsGroup.Count || ghostAtomsGroup[moleculeIndex] == null)
        {
            Debug.LogWarning("[TryComputeAtomsDelta] Ghost not ready.");
            return false;
        }
        if (anchorIDs == null || anchorIDs.Count < 1)
        {
            Debug.LogWarning("[TryComputeAtomsDelta] anchorIDs 為空。");
            return false;
        }

        // ---- 蒐集來源目標點（世界空間）與來源元素 ----
        var srcPos  = new List<Vector3>();
        var srcElem = new List<string>();
        Transform first = null;
        foreach (int atomID in anchorIDs)
        {
            if (!data.atomIndexToObject.TryGetValue(atomID, out var go))
            {
                Debug.LogWarning($"[TryComputeAtomsDelta] 找不到原子 ID {atomID}。");
                return false;
            }
            if (first == null) first = go.transform;
            srcPos.Add(go.transform.position);
            srcElem.Add(go.GetComponent<AtomInfo>().Element);
        }

        // ---- 在 ghost 端搜尋「每個錨點各自選一個同元素原子」的組合，挑最佳一組 ----
        // 平面鏡像產生的 ghost 可能把多個同元素原子放在相似位置，只取第一個同元素候選
        // 可能選到錯誤那顆，導致變換方向偏差。
        if (!TryMatchGhostAnchors(moleculeIndex, srcPos, srcElem,
                                  out var ghostPos, out var ghostAnchors))
        {
            Debug.LogWarning("[TryComputeAtomsDelta] 找不到同元素對應。");
            return false;
        }
        

        // ---- 以勝出同元素配對組合算出剛體 Delta ----
        ComputeAnchorTransform(moleculeIndex, srcPos, ghostPos, out deltaR, out deltaT);

        // pinGhost is the ghost atom matched to the first anchor, the partner of pinSrc.
        pinGhost = ghostAnchors[0];
        pinSrc   = first;
        return true;
    }


    /// <summary>
    /// 針對來源錨點逐一候選所有同元素 ghost 原子，先以錨點間距離誤差剪枝窮舉組合，
    /// 再以「全域元素匹配距離」挑最一致（誤差最小）的一組。
    /// 解析失敗時回傳 false。
    /// </summary>
    private bool TryMatchGhostAnchors(int moleculeIndex, List<Vector3> srcPos, List<string> srcElem,
                                      out List<Vector3> ghostPos, out List<Transform> ghostAnchors)
    {
        // ghostPos is assigned on every return path, ghostAnchors only on success.
        ghostAnchors = null;

        var ghostAtoms = ghostAtomsGroup[moleculeIndex];
        int n = srcPos.Count;

        // 1. 每個來源元素收集所有同元素 ghost 候選原子
        var candidates = new List<List<Transform>>();
        // Every ghost atom with the anchor's element is a candidate for it; an element absent from
        // the ghost ends the search with false.
        for (int i = 0; i < n; i++)
        {
            var cands = new List<Transform>();
            for (int j = 0; j < ghostAtoms.childCount; j++)
            {
                Transform g = ghostAtoms.GetChild(j);
                if (g.GetComponent<AtomInfo>()?.Element == srcElem[i])
                    cands.Add(g);
            }
            if (cands.Count == 0) { ghostPos = null; return false; }
            candidates.Add(cands);
        }

        // 2. 來源錨點間距離（平移無關）
        float[,] srcD = new float[n, n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                srcD[i, j] = Vector3.Distance(srcPos[i], srcPos[j]);

        // 3. 逐一窮舉各元素的候選組合，收集與來源間距離誤差接近最小的組合
        //    剪枝：累積誤差若已大於目前最優 + 0.05 即停止展開。
        var chosen       = new Transform[n];
        var pool         = new List<Transform[]>();
        float bestErrLocal = float.MaxValue;

        // Depth-first choice of one distinct candidate per anchor. The error adds, for each
        // earlier anchor, |ghost distance − source distance|. A branch is dropped once its error
        // exceeds the best complete error so far plus 0.05; each completed combination within that
        // margin joins the pool. Example: anchors C, C, O against 3 C and 1 O ghost atoms give at
        // most 3·2·1 = 6 combinations.
        void Recurse(int idx, float err)
        {
            if (err > bestErrLocal + 0.05f) return;
            if (idx == n)
            {
                if (err < bestErrLocal) bestErrLocal = err;
                pool.Add((Transform[])chosen.Clone());
                return;
            }
            foreach (var g in candidates[idx])
            {
                // Duplicates are skipped so two anchors cannot share one ghost atom.
                bool dup = false;
                for (int a = 0; a < idx; a++)
                    if (chosen[a] == g) { dup = true; break; }
                if (dup) continue;

                float e = 0f;
                for (int i = 0; i < idx; i++)
                    e += Mathf.Abs(Vector3.Distance(g.position, chosen[i].position) - srcD[idx, i]);

                chosen[idx] = g;
                Recurse(idx + 1, err + e);
            }
        }
        Recurse(0, 0f);

        if (pool.Count == 0) { ghostPos = null; return false; }

        // 4. 對每組求出剛體變換後，以「全域元素匹配距離」挑勝出組。
        Transform[] pickBest = null;
        float bestMatchErr = float.MaxValue;
        foreach (var g in pool)
        {
            var gpts = g.Select(x => x.position).ToList();
            var rot  = default(Quaternion);
            Vector3 trans = default;
            ComputeAnchorTransform(moleculeIndex, srcPos, gpts, out rot, out trans);
            float err = GlobalElementMatchDistance(moleculeIndex, rot, trans);
            if (err < bestMatchErr) { bestMatchErr = err; pickBest = g; }
        }
        Debug.Log($"[AlignByAtoms] 勝出組全域總距離 = {bestMatchErr:F3}");

        ghostAnchors = pickBest.ToList();
        ghostPos     = ghostAnchors.Select(t => t.position).ToList();
        return true;
    }

    /// <summary>
    /// 給定一組 source→ghost 對應點，算出剛體 Delta。
    ///   k >= 3:  Kabsch 多點擬合（以錨點自身為中心）
    ///   k == 2:  以兩點所定義的方向旋轉
    ///   k == 1:  只平移，把第一個 ghost 點推到對應的 source 點位
    /// 平移以繞幽靈分子質心旋轉後的第一個錨點為準。
    /// </summary>
    private void ComputeAnchorTransform(int moleculeIndex,
                                        List<Vector3> srcPos, List<Vector3> ghostPos,
                                        out Quaternion deltaR, out Vector3 deltaT)
    {
        // Three or more non-collinear anchors use Kabsch on anchors centred on their own averages;
        // two anchors or a collinear set rotate the first-to-last direction, leaving roll to
        // FromToRotation's shortest arc; one anchor gives identity.
        int    k        = srcPos.Count;
        Vector3 srcC    = Average(srcPos);
        Vector3 ghostC  = Average(ghostPos);
        Vector3 moleculeCenter = ComputeAtomCentroid(ghostAtomsGroup[moleculeIndex]);

        if (k >= 3 && !IsCollinear(srcPos) && !IsCollinear(ghostPos))
        {
            var centeredGhost = ghostPos.Select(p => p - ghostC).ToList();
            var centeredSrc   = srcPos.Select(p => p - srcC).ToList();
            deltaR = KabschRotation(centeredGhost, centeredSrc);
        }
        else if (k >= 2)
        {
            deltaR = Quaternion.FromToRotation(
                (ghostPos[k - 1] - ghostPos[0]).normalized,
                (srcPos[k - 1]  - srcPos[0]).normalized);
        }
        else
        {
            deltaR = Quaternion.identity;
        }

        // Example for one anchor: deltaR identity, ghost (1,2,0), source (3,2,0) → deltaT (2,0,0).
        Vector3 newGhostFirst = deltaR * (ghostPos[0] - moleculeCenter) + moleculeCenter;
        deltaT = srcPos[0] - newGhostFirst;
    }

    /// <summary>
    /// 全域規則比對：在給定的幽靈候選變換(deltaR, deltaT)下，
    /// 用 Hungarian 匹配求「每種元素～目標原子」的最佳一對一指派總距離。
    /// 回傳越小代表越完美（接近 0 時整個鏡像分子完全重疊）。
    /// </summary>
    private float GlobalElementMatchDistance(int moleculeIndex, Quaternion deltaR, Vector3 deltaT)
    {
        // Applies the candidate transform about the ghost atom centroid, the same pivot
        // ComputeAnchorTransform assumed, then sums raw world distances of the best per-element
        // pairing. Here ghost atoms are grouped by their own element rather than the source's.
        var src   = FileIOReader.Instance.MoleculeConfigs[moleculeIndex].atomsParentRoots.transform;
        Transform ghost = ghostAtomsGroup[moleculeIndex];
        Vector3   moleculeCenter = ComputeAtomCentroid(ghost);
        int       n      = Mathf.Min(src.childCount, ghost.childCount);

        // ghost 原子套上候選變換（繞分子質心）
        Vector3[] gp = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Vector3 p = ghost.GetChild(i).position;
            gp[i] = deltaR * (p - moleculeCenter) + moleculeCenter + deltaT;
        }

        // 依元素分群
        var byElementSrc   = new Dictionary<string, List<int>>();
        var byElementGhost = new Dictionary<string, List<int>>();
        for (int i = 0; i < n; i++)
        {
            string sv = src.GetChild(i).GetComponent<AtomInfo>()?.Element ?? "";
            string gv = ghost.GetChild(i).GetComponent<AtomInfo>()?.Element ?? "";
            if (!byElementSrc.ContainsKey(sv))   byElementSrc[sv]   = new List<int>();
            if (!byElementGhost.ContainsKey(gv)) byElementGhost[gv] = new List<int>();
            byElementSrc[sv].Add(i);
            byElementGhost[gv].Add(i);
        }

        // 每種元素各自解 Hungarian，加總距離
        float total = 0f;
        // Elements present on only one side are skipped, and with uneven counts only the first m
        // indices of each group are paired.
        foreach (var kv in byElementGhost)
        {
            if (!byElementSrc.ContainsKey(kv.Key)) continue;
            var ghostIdx = kv.Value;
            var srcIdx   = byElementSrc[kv.Key];
            int m        = Mathf.Min(ghostIdx.Count, srcIdx.Count);
            if (m == 0) continue;

            float[,] cost = new float[m, m];
            for (int a = 0; a < m; a++)
                for (int b = 0; b < m; b++)
                    cost[a, b] = Vector3.Distance(gp[ghostIdx[a]], src.GetChild(srcIdx[b]).position);

            // The assignment picks one entry per row; their costs are summed into the total.
            int[] assign = HungarianSolver.Solve(cost, m);
            for (int a = 0; a < m; a++)
                total += cost[a, assign[a]];
        }
        return total;
    }

    /// <summary>
    /// Plain mean of child world positions; an empty group returns the group's own position so
    /// callers still get a finite point.
    /// </summary>
    private Vector3 ComputeAtomCentroid(Transform atomGroup)
    {
        int count = atomGroup.childCount;
        if (count == 0) return atomGroup.position;
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < count; i++)
            sum += atomGroup.GetChild(i).position;
        return sum / count;
    }

    /// <summary>
    /// Plain mean; an empty list divides zero by zero and gives NaN components.
    /// </summary>
    private static Vector3 Average(List<Vector3> pts)
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < pts.Count; i++)
            sum += pts[i];
        return sum / pts.Count;
    }

    /// <summary>
    /// Fewer than three points count as collinear. Only the first direction is normalised, so the
    /// 1e-6 test on the squared cross grows with distance: (0,0,0), (1,0,0), (2,0.01,0) gives cross
    /// (0,0,0.01), squared 1e-4, so not collinear.
    /// </summary>
    private static bool IsCollinear(List<Vector3> pts)
    {
        if (pts.Count < 3) return true;
        Vector3 d01 = (pts[1] - pts[0]).normalized;
        for (int i = 2; i < pts.Count; i++)
        {
            Vector3 cross = Vector3.Cross(d01, pts[i] - pts[0]);
            if (cross.sqrMagnitude > 1e-6f) return false;
        }
        return true;
    }

    /// <summary>
    /// Fewer than four points count as coplanar; otherwise any point farther than 0.05 from the
    /// plane through the first three gives false. A near-zero normal from the first three also
    /// returns true.
    /// </summary>
    private static bool IsNearCoplanar(List<Vector3> pts)
    {
        if (pts.Count < 4) return true;
        Vector3 normal = Vector3.Cross(pts[1] - pts[0], pts[2] - pts[0]);
        if (normal.sqrMagnitude < 1e-9f) return true;
        normal.Normalize();
        for (int i = 3; i < pts.Count; i++)
        {
            float dot = Mathf.Abs(Vector3.Dot(pts[i] - pts[0], normal));
            if (dot > 0.05f) return false;
        }
        return true;
    }

    /// <summary>Kabsch 多點旋轉：H = Σ ghostVec ⊗ srcVec</summary>
    private Quaternion KabschRotation(List<Vector3> ghostCentered, List<Vector3> srcCentered)
    {
        // Lists are paired by index, ghost first, and must be the same length. Only the upper-left
        // 3×3 of each 4×4 matrix is used.
        Matrix4x4 H = Matrix4x4.zero;
        for (int i = 0; i < ghostCentered.Count; i++)
        {
            Vector3 L = ghostCentered[i], R = srcCentered[i];
            H.m00 += L.x * R.x;  H.m01 += L.x * R.y;  H.m02 += L.x * R.z;
            H.m10 += L.y * R.x;  H.m11 += L.y * R.y;  H.m12 += L.y * R.z;
            H.m20 += L.z * R.x;  H.m21 += L.z * R.y;  H.m22 += L.z * R.z;
        }

        JacobiSVD(H, out var U, out var S, out var V);

        // R = V·Uᵀ maps ghost-centred vectors onto source-centred vectors. A negative determinant
        // would be a reflection, so V's column of the smallest singular value is flipped to force
        // the best proper rotation. That matters here because the ghost really is a mirror image.
        Matrix4x4 m = V * U.transpose;
        if (m.determinant < 0f)
        {
            int k = SmallestSingular(S);
            V.SetColumn(k, -V.GetColumn(k));
            m = V * U.transpose;
        }

        return MatrixToQuaternion(m);
    }

    /// <summary>3×3 旋轉矩陣 → Quaternion</summary>
    private static Quaternion MatrixToQuaternion(Matrix4x4 m)
    {
        // Picks the branch with the largest diagonal term so s stays well away from zero. Example:
        // the identity has trace 3, so s = 4, w = 1 and x = y = z = 0.
        float trace = m.m00 + m.m11 + m.m22;
        Quaternion q;
        q = new Quaternion();

        if (trace > 0)
        {
            float s = Mathf.Sqrt(trace + 1f) * 2f;
            q.w = 0.25f * s;
            q.x = (m.m21 - m.m12) / s;
            q.y = (m.m02 - m.m20) / s;
            q.z = (m.m10 - m.m01) / s;
        }
        else if (m.m00 > m.m11 && m.m00 > m.m22)
        {
            float s = Mathf.Sqrt(1f + m.m00 - m.m11 - m.m22) * 2f;
            q.w = (m.m21 - m.m12) / s;
            q.x = 0.25f * s;
            q.y = (m.m01 + m.m10) / s;
            q.z = (m.m02 + m.m20) / s;
        }
        else if (m.m11 > m.m22)
        {
            float s = Mathf.Sqrt(1f + m.m11 - m.m00 - m.m22) * 2f;
            q.w = (m.m02 - m.m20) / s;
            q.x = (m.m01 + m.m10) / s;
            q.y = 0.25f * s;
            q.z = (m.m12 + m.m21) / s;
        }
        else
        {
            float s = Mathf.Sqrt(1f + m.m22 - m.m00 - m.m11) * 2f;
            q.w = (m.m10 - m.m01) / s;
            q.x = (m.m02 + m.m20) / s;
            q.y = (m.m12 + m.m21) / s;
            q.z = 0.25f * s;
        }

        return q;
    }

    /// <summary>The column of the smallest singular value; JacobiSVD leaves them unsorted.</summary>
    private static int SmallestSingular(Matrix4x4 S)
    {
        // Ties keep the lower index.
        int k = 0;
        for (int p = 1; p < 3; p++) if (S[p, p] < S[k, k]) k = p;
        return k;
    }

    /// <summary>
    /// Jacobi SVD 演算法（3×3 矩陣）。
    /// 分解 A = U * S * V^T，其中 S 為奇異值，V 為右奇異矩陣。
    /// </summary>
    private static void JacobiSVD(Matrix4x4 A, out Matrix4x4 U, out Matrix4x4 S, out Matrix4x4 V)
    {
        // One-sided Jacobi: column pairs of a are rotated until orthogonal and the same rotations
        // accumulate in v; afterwards each column's length is a singular value and the unit column
        // is U's column, giving A ≈ U·S·Vᵀ.
        float[,] a = new float[,]
        {
            { A.m00, A.m01, A.m02 },
            { A.m10, A.m11, A.m12 },
            { A.m20, A.m21, A.m22 }
        };

        float[,] v = new float[,]
        {
            { 1f, 0f, 0f },
            { 0f, 1f, 0f },
            { 0f, 0f, 1f }
        };

        const int maxIter = 100;
        for (int iter = 0; iter < maxIter; iter++)
        {
            float delta = 0f;
            for (int p = 0; p < 3; p++)
                for (int q = p + 1; q < 3; q++)
                    delta += a[p, q] * a[p, q] + a[q, p] * a[q, p];

            // Stops when the squared off-diagonal entries of the working matrix sum below 1e-12,
            // or after 100 sweeps.
            if (delta < 1e-12f) break;

            for (int p = 0; p < 2; p++)
            {
                for (int q = p + 1; q < 3; q++)
                {
                    // a_pp and a_qq are squared column lengths and a_pq their dot product; the
                    // rotation below is chosen to zero that dot product. The 1e-30 keeps the
                    // division finite when a_pq is 0.
                    float a_pp = 0f, a_pq = 0f, a_qq = 0f;
                    for (int k = 0; k < 3; k++)
                    {
                        a_pp += a[k, p] * a[k, p];
                        a_pq += a[k, p] * a[k, q];
                        a_qq += a[k, q] * a[k, q];
                    }

                    float theta = (a_qq - a_pp) / (2f * a_pq + 1e-30f);
                    // t is the tangent of the smaller root, so |t| ≤ 1 and the rotation stays
                    // small; c and s are its cosine and sine.
                    float t     = Mathf.Sign(theta) / (Mathf.Abs(theta) + Mathf.Sqrt(1f + theta * theta));
                    float c     = 1f / Mathf.Sqrt(1f + t * t);
                    float s     = c * t;

                    for (int k = 0; k < 3; k++)
                    {
                        float ap = a[k, p], aq = a[k, q];
                        a[k, p] = c * ap - s * aq;
                        a[k, q] = s * ap + c * aq;

                        float vp = v[k, p], vq = v[k, q];
                        v[k, p] = c * vp - s * vq;
                        v[k, q] = s * vp + c * vq;
                    }
                }
            }
        }

        // Only the 3×3 block is filled; the fourth row and column stay identity in U and V and
        // zero in S.
        S = Matrix4x4.zero;
        U = Matrix4x4.identity;
        V = Matrix4x4.identity;

        for (int p = 0; p < 3; p++)
        {
            float sigma = 0f;
            for (int k = 0; k < 3; k++)
                sigma += a[k, p] * a[k, p];
            sigma = Mathf.Sqrt(sigma);

            S[p, p] = sigma;

            for (int k = 0; k < 3; k++)
            {
                // A singular value near zero leaves that U column zero; the block below refills
                // it.
                U[k, p] = sigma > 1e-10f ? a[k, p] / sigma : 0f;
                V[k, p] = v[k, p];
            }
        }

        // 退化修正：若某奇異值趨近 0（共線/堆疊座標 → U 的第 p 欄全是 0），
        // 會導致 U * V^T 不是正交矩陣、MatrixToQuaternion 吐出 NaN。
        // 這裡把 U 該欄以其餘兩欄的外積補成正交基。
        int degenerate = -1;
        for (int p = 0; p < 3; p++)
            if (S[p, p] < 1e-6f) degenerate = p;
        if (degenerate >= 0)
        {
            int a2 = (degenerate + 1) % 3;
            int a3 = (degenerate + 2) % 3;
            Vector3 ua = new Vector3(U[0, a2], U[1, a2], U[2, a2]);
            Vector3 ub = new Vector3(U[0, a3], U[1, a3], U[2, a3]);
            Vector3 uc = Vector3.Cross(ua, ub).normalized;
            U[0, degenerate] = uc.x;
            U[1, degenerate] = uc.y;
            U[2, degenerate] = uc.z;
        }
    }
    #endregion

    /// <summary>
    /// Hungarian 演算法（Kuhn-Munkres）——最小成本線性指派問題的解法。
    /// 給定 n×n 成本矩陣 cost，回傳 result[row] = 指派到的 column，使總成本最小。
    /// 採用列/行位勢 (potential) 與增廣路徑，O(n³)。
    /// </summary>
    private static class HungarianSolver
    {
        /// <summary>
        /// Rows and columns are 1-based inside, with column 0 as a virtual start. Each row is added
        /// in turn by a shortest-path search over reduced costs cost − rowPotential − colPotential,
        /// then the augmenting path is flipped. Example: cost [[1,2],[2,1]] gives row0→col0 and
        /// row1→col1, total 2.
        /// </summary>
        public static int[] Solve(float[,] cost, int n)
        {
            float[] rowPotential = new float[n + 1];
            float[] colPotential = new float[n + 1];
            int[]   colMatch     = new int[n + 1];   // colMatch[col] = 指派到該 column 的 row（1 起算，0 為未指派）
            int[]   way          = new int[n + 1];

            for (int row = 1; row <= n; row++)
            {
                // colMatch[0] temporarily holds the row being inserted, so the search starts from
                // column 0.
                colMatch[0] = row;
                int col = 0;
                float[] minValue = new float[n + 1];
                bool[]  used     = new bool[n + 1];
                for (int j = 0; j <= n; j++)
                    minValue[j] = float.MaxValue;

                do
                {
                    used[col] = true;
                    int   nextCol = -1;
                    float delta   = float.MaxValue;
                    // Each pass updates every unused column's best reduced cost from the column
                    // just reached and picks the smallest as the next column.
                    for (int j = 1; j <= n; j++)
                    {
                        if (used[j]) continue;

                        float reduced = cost[colMatch[col] - 1, j - 1] - rowPotential[colMatch[col]] - colPotential[j];
                        if (reduced < minValue[j])
                        {
                            minValue[j] = reduced;
                            way[j] = col;
                        }
                        if (minValue[j] < delta)
                        {
                            delta = minValue[j];
                            nextCol = j;
                        }
                    }

                    // Shifting the potentials by delta keeps reduced costs non-negative and makes
                    // the chosen edge tight.
                    for (int j = 0; j <= n; j++)
                    {
                        if (used[j])
                        {
                            rowPotential[colMatch[j]] += delta;
                            colPotential[j] -= delta;
                        }
                        else
                        {
                            minValue[j] -= delta;
                        }
                    }
                    // The search stops at a free column, which ends the augmenting path.
                    col = nextCol;
                } while (colMatch[col] != 0);

                // 沿增廣路徑回溯更新指派
                do
                {
                    // Walking way back to column 0 moves each row on the path one column along,
                    // which seats the new row.
                    colMatch[col] = colMatch[way[col]];
                    col = way[col];
                } while (col != 0);
            }

            // Converts back to 0-based result[row] = column.
            var result = new int[n];
            for (int j = 1; j <= n; j++)
            {
                if (colMatch[j] != 0)
                    result[colMatch[j] - 1] = j - 1;
            }
            return result;
        }
    }
}
