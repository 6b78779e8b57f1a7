/*
 * Drives two kinds of rotation for the molecule that FileIOReader marks active. The first is a
 * translucent ghost copy that a RotationAnimator turns about an arrow-defined axis; the second is
 * the real molecule, which coroutines turn about its world centroid. The ghost is built once per
 * molecule under a GhostRotation holder, with the ghost at child 0 and the arrow at child 1. Every
 * frame, Update reads the arrow's forward and re-poses an idle ghost to match. Real-molecule turns
 * pass through SavePose, StartRotation and Wrap, so only one runs at a time, input is locked
 * meanwhile, and stopping early restores the saved pose.
 */
using System.Collections;
using UnityEngine;
using JALNORIO.SOLTETO;

public class RotationManager : MonoBehaviour
{
    /// <summary>
    /// The first Awake sets this. A later instance destroys only its own component and leaves the
    /// first in place.
    /// </summary>
    public static RotationManager Instance { get; private set; }

    public enum MoleculeAxis
    {
        X = 0,
        Y = 1,
        Z = 2,
    }

    // ── 三軸序列 ──
    [Header("三軸序列")]
    [Tooltip("每個軸轉完後停留幾秒")]
    public float axisPauseSeconds = 1f;
    [Tooltip("每個軸要轉幾度")]
    public float sequenceAngle = 360f;
    /// <summary>
    /// Holds each renderer's original shared materials from its first SetTransparent call until
    /// SetOriginal restores them or ClearMaterialCache drops them.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Renderer, Material[]> _savedMaterials
        = new System.Collections.Generic.Dictionary<Renderer, Material[]>();

    //鬼影
    [HideInInspector] public GameObject ghostInstance;
    //鬼影當作向量的物件
    [Header("設置")]
    [Tooltip("作為旋轉軸來源的箭頭 Transform（預設為自身）")]
    public Transform arrowTransform;
    [HideInInspector] public GameObject arrow;
    //分子的root
    Transform ghostAtomsGroup;
    Transform ghostBondsGroup;
    //分子實際
    [Header("顯示資訊")]
    [SerializeField] private Vector3 currentDirection;

    /// <summary>
    /// -1 means no angle yet. UpdateRotationIfReady will not start a ghost turn while this value
    /// holds.
    /// </summary>
    private float _rotationAngle = -1f;
    // ── 真分子旋轉（由 UIActionHandler 的 UI 按鈕呼叫）──
    [Header("真分子旋轉")]
    [Tooltip("正常速度的單軸旋轉秒數")]
    public float moleculeRotateDuration = 4f;
    [Tooltip("慢速模式的旋轉時長（秒）")]
    public float moleculeSlowDuration = 8f;
    [Tooltip("三軸序列每軸之間的停頓（秒）")]
    public float moleculePauseSeconds = 1f;
    [Tooltip("動畫期間停用拖曳／抓取，避免使用者跟動畫搶控制權")]
    public bool lockInputWhileRotating = true;

    // 原本 pose
    private Transform _poseTarget;
    private Vector3 _posePosition;
    private Quaternion _poseRotation;
    // ── Properties（由 UIUpdater.SymmetryRotation 單向驅動）──
    public GameObject sourceMolecule
    {
        get { return _sourceMolecule; }
        // Once both values are set, each assignment starts a new ghost turn through
        // RotationWithAxis. Setting the molecule and then the angle therefore starts the turn
        // twice.
        set { _sourceMolecule = value; UpdateRotationIfReady(); }
    }

    public float rotationAngle
    {
        get { return _rotationAngle; }
        set { _rotationAngle = value; UpdateRotationIfReady(); }
    }

    // 只在兩個值都就緒時才觸發，避免 angle=-1 的垃圾呼叫
    private void UpdateRotationIfReady()
    {
        if (_sourceMolecule != null && rotationAngle != -1f)
            RotationWithAxis(rotationAngle, sourceMolecule);
    }

    private GameObject _sourceMolecule;


    // ── 生命週期 ──
    private void Awake()
    {
        if (Instance == null) { Instance = this; return; }
        Debug.LogWarning("場景中有多個 GhostRotation！");
        Destroy(this);
    }

    void Start()
    {
        // Without an assigned arrow, GhostInstance clones the manager's own transform as the
        // ghost's arrow.
        if (arrowTransform == null)
            arrowTransform = this.transform;
    }

    void Update()
    {
        // This runs every frame, so turning the arrow re-aims an idle ghost without any explicit
        // call.
        currentDirection = GetDirection();
        UpdateAxis(currentDirection);
    }

    void SavePose(Transform tf)
    {
        // rotation 期間不覆寫（否則連續按會把「旋轉中的狀態」當新原點）
        if (_moleculeRoutine != null) return;
        _poseTarget = tf;
        _posePosition = tf.position;
        _poseRotation = tf.rotation;
    }

    // 把真分子瞬間放回原本位置（轉場前呼叫，以免跳動被看到）
    void RestorePose()
    {
        // Does nothing before the first SavePose. Otherwise it writes back the saved world
        // position and rotation.
        if (_poseTarget == null) return;
        _poseTarget.position = _posePosition;
        _poseTarget.rotation = _poseRotation;
    }

    // 變成「新動畫」的那一刻才停舊動畫 + 鎖輸入
    void StartRotation(IEnumerator routine)
    {
        StopMoleculeRotation();   // 這裡仍會 RestorePose，由 routine 本身負責起點
        SetInputEnabled(false);
        _moleculeRoutine = StartCoroutine(Wrap(routine));
    }

    /// <summary>
    /// Wrap lets the inner routine finish, then unlocks input and clears _moleculeRoutine.
    /// StopCoroutine on the wrapper skips that tail, which is why StopMoleculeRotation does both
    /// itself.
    /// </summary>
    IEnumerator Wrap(IEnumerator inner)
    {
        yield return inner;
        SetInputEnabled(true);
        _moleculeRoutine = null;
    }

    public void StopMoleculeRotation()
    {
        // Acts only while a turn is tracked, so calling it when idle neither restores the pose nor
        // touches input.
        if (_moleculeRoutine != null)
        {
            StopCoroutine(_moleculeRoutine);
            _moleculeRoutine = null;
            SetInputEnabled(true);
            RestorePose();
        }
    }

    private void UpdateAxis(Vector3 direction)
    {
        // A null ghostInstance means no ghost has been built yet. After that, ghostInstance is
        // refetched from child 0 of the active molecule's holder, so it follows whichever molecule
        // is active now.
        if (ghostInstance == null) return;
        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (currConfig == null || currConfig.ghostRotation == null) return;
        ghostInstance = currConfig.ghostRotation.transform.GetChild(0).gameObject;
        RotationAnimator animator = ghostInstance.GetComponent<RotationAnimator>();
        if (animator == null) return;
        // 特別注意：如果動畫還在播放中，就不要立即覆蓋，讓動畫自己繼續到位
        if (animator.IsAnimating) return;
        
        // This is the same pose the animator ends on: targetAngle about the current arrow
        // direction, with position centroid − rot·centroid so the centroid stays put
        // (RotationWithAxis gives the animator a zero start offset).
        ghostInstance.transform.localRotation = Quaternion.AngleAxis(animator.targetAngle, direction);
        ghostInstance.transform.localPosition = animator.centroidLocal
            - ghostInstance.transform.localRotation * animator.centroidLocal;
    }


    public Vector3 GetDirection()
    {
        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return Vector3.forward;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (currConfig != null && currConfig.ghostRotation != null && currConfig.ghostRotation.transform.childCount > 1)
        {
            // Child 1 is the arrow clone made in GhostInstance. If the holder has fewer children,
            // the arrow found on an earlier call is kept.
            arrow = currConfig.ghostRotation.transform.GetChild(1).gameObject;
        }
        if (arrow == null) return Vector3.forward;
        // Returns the arrow's local forward. An arrow turned 90° about up gives (1,0,0).
        return arrow.transform.localRotation * Vector3.forward;
    }
    public void RotationWithAxis(float angleDeg, GameObject moleculePrefab, bool pivotAtCentroid = true)
    {
        if (moleculePrefab == null) { Debug.LogError("moleculePrefab is null!"); return; }
        // Expects FileIOReader.Instance to exist. EnsureGhost then builds or reuses the ghost and
        // sets ghostInstance, arrow and ghostAtomsGroup, which the lines below use.
        FileIOReader fileIO = FileIOReader.Instance;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        EnsureGhost(currConfig);
        Vector3 direction = GetDirection();
        // With pivotAtCentroid false, the pivot is the holder's origin. Otherwise, atoms at
        // (0,0,0) and (2,0,0) give a pivot of (1,0,0).
        Vector3 centralPos = pivotAtCentroid ? ComputeCentroid(ghostAtomsGroup) : Vector3.zero;
        // Re-poses the ghost for its current rotation before the animator takes over, so the pivot
        // holds still from the first frame.
        ghostInstance.transform.localPosition = centralPos -
                ghostInstance.transform.localRotation * centralPos;

        var animator = ghostInstance.GetComponent<RotationAnimator>();
        if (animator == null) animator = ghostInstance.AddComponent<RotationAnimator>();
        // Clearing the flag makes the animator record the ghost's present localRotation again on
        // this call.
        animator.hasInitialRotation = false;
        animator.InitializeAndPlay(ghostInstance.transform, direction, centralPos, Vector3.zero, angleDeg);

        // The holder now exists, so this shows the symmetry order dropdown.
        CheckSymmetryActive();
        
    }

    //建立鬼影（箭頭 + 原子 + 化學鍵的半透明複本）
    private void GhostInstance(GameObject moleculePrefab, Transform srcAtomsGroup, Transform srcBondsGroup)
    {
        FileIOReader fileIO = FileIOReader.Instance;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        // Creation order fixes the child indices the rest of the class reads: the ghost becomes
        // child 0 of the holder, the arrow becomes child 1, and the copied atoms group becomes
        // child 0 of the ghost.
        ghostInstance = new GameObject("Ghost_" + moleculePrefab.name);
        ghostInstance.transform.SetParent(currConfig.ghostRotation.transform, false);

        // worldPositionStays is true, so the clone keeps its world pose while being parented. Its
        // local pose is then reset to the holder's origin, facing forward.
        arrow = Instantiate(arrowTransform.gameObject, currConfig.ghostRotation.transform, true);
        arrow.transform.localPosition = Vector3.zero;
        arrow.transform.localRotation = Quaternion.identity;

        // These clones also keep their world pose when parented under the new ghost.
        ghostAtomsGroup = Instantiate(srcAtomsGroup.gameObject, ghostInstance.transform, true).transform;
        ghostBondsGroup = Instantiate(srcBondsGroup.gameObject, ghostInstance.transform, true).transform;

        SetTransparent(ghostInstance, 0.3f);
    }

    //幾何圖形鬼影移除
    public void DestroyGhost()
    {
        FileIOReader fileIO = FileIOReader.Instance;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        // The field is nulled right after Destroy because Destroy takes effect only at frame end,
        // and CheckSymmetryActive below tests this field.
        Destroy(currConfig.ghostRotation);
        currConfig.ghostRotation = null;
        // Drops the saved originals without restoring them, since the ghost's renderers are being
        // destroyed.
        ClearMaterialCache();
        UIActionHandler.Instance._buttonSymmetryRotationCancel.gameObject.SetActive(false);
        CheckSymmetryActive();
    }

    //放到對稱圖騰按鈕
    public void SetTransparent(GameObject obj, float alpha)
    {
        // If the shader is not found, the method returns before any renderer changes.
        Shader hologramShader = Shader.Find("Custom/FresnelHologram");
        if (hologramShader == null)
        {
            Debug.LogError("找不到 Custom/FresnelHologram Shader,請確認 Shader 檔名與第一行宣告一致。");
            return;
        }

        foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;

            //把原材質存起來(已經存過就不重覆存,避免 alpha 0.3 套到 0.3)
            if (!_savedMaterials.ContainsKey(r))
                _savedMaterials[r] = r.sharedMaterials;

            Material[] originals = _savedMaterials[r];
            // Each call builds fresh Material instances from the saved originals, so a second call
            // with another alpha still takes the true colors, not earlier hologram ones. Materials
            // without _Color fall back to white.
            Material[] hologramMats = new Material[originals.Length];
            for (int i = 0; i < originals.Length; i++)
            {
                //繼承原材質顏色,讓化學鍵/原子顏色跟你原本的 prefab 一致
                Color baseColor = originals[i] != null && originals[i].HasProperty("_Color")
                    ? originals[i].color : Color.white;

                hologramMats[i] = new Material(hologramShader);
                hologramMats[i].SetColor("_Color", baseColor);
                hologramMats[i].SetFloat("_FresnelPower", 3f);
                hologramMats[i].SetFloat("_BaseAlpha", alpha);
            }
            // Assigns new instances through materials, so the materials saved in _savedMaterials
            // are not edited.
            r.materials = hologramMats;
        }
    }

    //放出子按鈕
    public void SetOriginal(GameObject obj)
    {
        foreach (Renderer r in obj.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            if (_savedMaterials.TryGetValue(r, out Material[] originals))
            {
                // Removing the entry means a later SetTransparent saves these restored materials
                // afresh. Renderers not in the cache are left untouched.
                r.sharedMaterials = originals;
                _savedMaterials.Remove(r);
            }
        }
    }

    // 換分子或離開虛擬擴增時呼叫
    public void ClearMaterialCache() => _savedMaterials.Clear();


    //控制鬼影顯示
    public void HideGhost()
    {
        FileIOReader fileIO = FileIOReader.Instance;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        // Only deactivates the holder. The ghost and its saved materials remain, so EnsureGhost
        // can show it again.
        if (currConfig.ghostRotation != null) currConfig.ghostRotation.SetActive(false);
        UIActionHandler.Instance._buttonSymmetryRotationCancel.gameObject.SetActive(false);
    }

    private void ShowGhost()
    {
        FileIOReader fileIO = FileIOReader.Instance;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        // Called only from EnsureGhost after it has found an existing holder, so ghostRotation is
        // set here.
        currConfig.ghostRotation.SetActive(true);
    }


    public void CheckSymmetryActive()
    {
        FileIOReader fileIO = FileIOReader.Instance;
        // Dropdown visibility follows whether the active molecule has a ghost holder.
        if (fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex].ghostRotation == null)
            UIActionHandler.Instance._dropDownUISymmetryOrder.gameObject.SetActive(false);
        else
            UIActionHandler.Instance._dropDownUISymmetryOrder.gameObject.SetActive(true);
    }


    //幾何圖形鬼影位置
    public void RotateGhost(MoleculeAxis axis, float angleDeg = 360f, bool pivotAtCentroid = true)
    {
        // Any value other than X or Y falls through to Z (forward).
        Vector3 localAxis = (axis == MoleculeAxis.Y) ? Vector3.up
                          : (axis == MoleculeAxis.X) ? Vector3.right
                          : Vector3.forward;
        RotateGhostAroundAxis(localAxis, angleDeg, pivotAtCentroid);
    }

    // 計算 ghost 內子幾何的質心（local 座標）
    public Vector3 ComputeCentroid(Transform atomsGroupRoot)
    {
        // A null group returns the zero vector.
        if (atomsGroupRoot == null) return Vector3.zero;

        Vector3 sum = Vector3.zero;
        int count = 0;

        // Active atoms only: an atom's shown label sits in the atom's own frame and is no atom.
        foreach (Transform child in atomsGroupRoot.GetComponentsInChildren<Transform>())
        {
            // The parent test keeps direct children only, so parts nested inside an atom do not
            // count as atoms.
            if (child == atomsGroupRoot || child.parent != atomsGroupRoot) continue; // 排除 root 自己
            sum += child.localPosition;
            count++;
        }

        if (count == 0)
        {
            Debug.LogWarning("No atoms found in atomsGroupRoot " + atomsGroupRoot.name);
            // An empty group returns the group's own local position rather than dividing by zero.
            return atomsGroupRoot.localPosition;
        }

        return sum / count;
    }


    public void RotateGhostAroundAxis(Vector3 localAxis, float angleDeg = 360f, bool pivotAtCentroid = true)
    {
        // A squared length below 1e-8 is a length below 1e-4.
        if (localAxis.sqrMagnitude < 1e-8f)
        {
            Debug.LogWarning("[RotationManager] 旋轉軸不能是零向量。");
            return;
        }
        localAxis = localAxis.normalized;

        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return;
        MoleculeConfig currConfig = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (currConfig == null || currConfig.molecules == null) { Debug.LogWarning("[RotationManager] 尚未載入分子。"); return; }
        // 確保 ghost 存在
        EnsureGhost(currConfig);

        // Pointing the arrow's forward along the axis is how the axis reaches the ghost:
        // RotationWithAxis reads it back through GetDirection, so this step must come first. For
        // example, axis (0,1,0) turns the arrow to face up.
        if (arrow != null)
            arrow.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, localAxis);

        // RotationWithAxis calls EnsureGhost again, and that second call finds the holder and
        // takes the reuse branch.
        RotationWithAxis(angleDeg, currConfig.molecules, pivotAtCentroid);
    }

    private void EnsureGhost(MoleculeConfig config)
    {
        FileIOReader fileIO = FileIOReader.Instance;
        // A missing holder is created under the molecule and named by the 1-based active index, so
        // index 0 gives GhostRotation_1.
        if (config.ghostRotation == null)
        {
            config.ghostRotation = new GameObject("GhostRotation_" + (fileIO.ActiveMoleculeIndex + 1));
            config.ghostRotation.transform.SetParent(config.molecules.transform, false);
            GhostInstance(config.molecules, config.atomsParentRoots.transform, config.bondsParentRoots.transform);
        }
        else
        {
            // The reuse branch relies on GhostInstance's layout: ghost at child 0, arrow at child
            // 1, atoms group at the ghost's child 0.
            ghostInstance = config.ghostRotation.transform.GetChild(0).gameObject;
            arrow = config.ghostRotation.transform.GetChild(1).gameObject;
            ghostAtomsGroup = ghostInstance.transform.GetChild(0);
            ShowGhost();
        }
    }

    //鬼影rotation

    private Coroutine _sequenceRoutine;

    public void RotateAllAxesSequentially()
    {
        // Cancels only the previous sequence coroutine. The first RotateGhost of the new run
        // restarts the animator through its own StopAllCoroutines.
        if (_sequenceRoutine != null) StopCoroutine(_sequenceRoutine);

        var axes = new MoleculeAxis[] {
            MoleculeAxis.X,
            MoleculeAxis.Y,
            MoleculeAxis.Z
        };

        _sequenceRoutine = StartCoroutine(AxisSequenceRoutine(axes));
    }
    public void RotateAxesSequentially(params MoleculeAxis[] axes)
    {
        // Null or empty input returns without touching a sequence already running.
        if (axes == null || axes.Length == 0) return;
        if (_sequenceRoutine != null) StopCoroutine(_sequenceRoutine);
        _sequenceRoutine = StartCoroutine(AxisSequenceRoutine(axes));
    }

    public void StopAxisSequence()
    {
        if (_sequenceRoutine != null)
        {
            StopCoroutine(_sequenceRoutine);
            _sequenceRoutine = null;
        }
        // 若還在播動畫，停掉 RotationAnimator
        if (ghostInstance != null)
        {
            var animator = ghostInstance.GetComponent<RotationAnimator>();
            if (animator != null) animator.StopAnimation();
        }
    }

    private IEnumerator AxisSequenceRoutine(MoleculeAxis[] axes)
    {
        // Each axis turn starts from no rotation, because the animator sets an absolute angle
        // about the new axis rather than adding to the previous one.
        for (int i = 0; i < axes.Length; i++)
        {
            // 派發旋轉（和單軸旋轉同一條路）
            RotateGhost(axes[i], sequenceAngle);

            // ★ 等動畫真正播完（吃 4 秒動畫時長，不寫死）
            yield return null; // 先讓 RotationWithAxis 把 animator 跑起來
            // IsAnimating is read every frame, so the wait lasts as long as the animator's own
            // duration. If the ghost or its animator is missing, the step does not wait.
            var animator = ghostInstance != null
                ? ghostInstance.GetComponent<RotationAnimator>() : null;
            if (animator != null)
            {
                while (animator != null && animator.IsAnimating)
                    yield return null;
            }

            // 最後一軸不需要再停
            if (i < axes.Length - 1)
                yield return new WaitForSeconds(axisPauseSeconds);
        }
        // Cleared on a normal end. A stopped sequence is cleared by StopAxisSequence instead.
        _sequenceRoutine = null;
    }
    // =====================================================================
    // 真分子多軸序列旋轉
    // =====================================================================
    private Coroutine _moleculeRoutine;
    /// <summary>
    /// Chooses between the two durations. CurrentMoleculeDuration is read every frame, so changing
    /// speed mid-turn changes the rate from the current progress onward.
    /// </summary>
    private bool _isSlow;

    private float CurrentMoleculeDuration =>
        _isSlow ? moleculeSlowDuration : moleculeRotateDuration;

    public bool IsSlow => _isSlow;
    /// <summary>
    /// True from StartRotation until Wrap finishes or StopMoleculeRotation runs.
    /// </summary>
    public bool IsRotatingMolecule => _moleculeRoutine != null;

    // ── 單軸（給 UI 按鈕用）──
    public void RotateMolecule(MoleculeAxis axis,
                               float angleDeg = 360f, bool pivotAtCentroid = true)
    {
        Vector3 a = (axis == MoleculeAxis.Y) ? Vector3.up
                  : (axis == MoleculeAxis.X) ? Vector3.right
                  : Vector3.forward;
        RotateMoleculeAroundAxis(a, angleDeg, pivotAtCentroid);
    }

    // ★ 單軸旋轉也接受「任意軸」，讓「單軸 x/Y/z 按鈕」吃 UI 的轉軸 Dropdown
    public void RotateMoleculeAroundAxis(Vector3 localAxis,
                                         float angleDeg = 360f, bool pivotAtCentroid = true)
    {
        if (localAxis.sqrMagnitude < 1e-8f) { Debug.LogWarning("[RotationManager] 旋轉軸不能是零向量。"); return; }
        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return;
        MoleculeConfig cfg = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (cfg == null || cfg.molecules == null) { Debug.LogWarning("[RotationManager] 尚未載入分子。"); return; }

        // SavePose must run before StartRotation. While a turn is running, SavePose keeps the
        // earlier pose; StartRotation then stops that turn and restores it. A second press
        // mid-turn therefore starts from the pose before the first press.
        SavePose(cfg.molecules.transform);
        StartRotation(RotateMoleculeRoutine(cfg, localAxis.normalized, angleDeg, pivotAtCentroid));
    }

    // ── 方塊背面按鈕：三軸序列 ──
    public void RotateMoleculeAllAxes(float angleDeg = 360f)
    {
        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return;
        MoleculeConfig cfg = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (cfg == null || cfg.molecules == null) return;

        SavePose(cfg.molecules.transform);
        StartRotation(RotateMoleculeSequence(new[]
        {
        MoleculeAxis.X, MoleculeAxis.Y, MoleculeAxis.Z
    }, angleDeg));
    }

    /// <summary>
    /// SetSlow, SlowRotation, FastRotation and ToggleRotationSpeed only change _isSlow, and a
    /// running turn picks that up on its next frame. SlowRotation and FastRotation also start a
    /// three-axis run when none is going.
    /// </summary>
    public void SetSlow(bool slow) => _isSlow = slow;

    // 相容既有 UI：慢速按鈕
    public void SlowRotation() { _isSlow = true; if (_moleculeRoutine == null) RotateMoleculeAllAxes(); }

    // 相容既有 UI：快速按鈕
    public void FastRotation() { _isSlow = false; if (_moleculeRoutine == null) RotateMoleculeAllAxes(); }

    // 相容既有 UI：toggle
    public void ToggleRotationSpeed() => _isSlow = !_isSlow;

    // ── 三軸序列（用 pivot 插值，用 Quaternion 相乘累加）──
    private IEnumerator RotateMoleculeSequence(MoleculeAxis[] axes, float angleDeg)
    {
        FileIOReader fileIO = FileIOReader.Instance;
        // These early exits clear _moleculeRoutine directly. Wrap then clears it again and unlocks
        // input.
        if (fileIO == null) { _moleculeRoutine = null; yield break; }
        MoleculeConfig config = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (config == null || config.molecules == null)
        { _moleculeRoutine = null; yield break; }

        // Each axis is converted to world space at the start of its own turn, so Y and Z follow
        // the orientation the previous turn left. With 360°, each turn ends at its starting
        // orientation.
        for (int i = 0; i < axes.Length; i++)
        {
            Vector3 a = (axes[i] == MoleculeAxis.X) ? Vector3.right
                      : (axes[i] == MoleculeAxis.Y) ? Vector3.up
                      : Vector3.forward;

            // Yielding the nested routine waits until its turn is done. The sequence always pivots
            // at the centroid.
            yield return RotateMoleculeRoutine(config, a, angleDeg, true);

            // ★ 軸與軸之間停留
            if (i < axes.Length - 1)
                yield return new WaitForSeconds(moleculePauseSeconds);
        }
        _moleculeRoutine = null;   // ★ 自然結束也要清
    }

    private IEnumerator RotateMoleculeRoutine(
        MoleculeConfig config, Vector3 localAxis, float angleDeg, bool pivotAtCentroid)
    {
        Transform tf = config.molecules.transform;
        // Axis and pivot are fixed at the start, so they do not shift while the transform moves.
        Vector3 worldAxis = tf.TransformDirection(localAxis).normalized;

        Vector3 pivot = pivotAtCentroid
            ? ComputeWorldCentroid(config.atomsParentRoots.transform)
            : tf.position;

        SetInputEnabled(false);
        Quaternion startRot = tf.rotation;
        // For 360°, targetRot is the same orientation as startRot, so the molecule ends where it
        // began.
        Quaternion targetRot = Quaternion.AngleAxis(angleDeg, worldAxis) * startRot;

        float t = 0f;
        while (t < 1f)
        {
            float duration = CurrentMoleculeDuration;
            // A zero or negative duration ends the loop, and the snap below jumps straight to the
            // target.
            if (duration <= 0f) break;

            // With a duration of 4 and 0.02 s per frame, t grows by 0.005, which takes about 200
            // frames. The step is rebuilt from startRot each frame, so error does not accumulate.
            t = Mathf.Clamp01(t + Time.deltaTime / duration);
            float cur = Mathf.Lerp(0f, angleDeg, t);
            Quaternion step = Quaternion.AngleAxis(cur, worldAxis);
            ApplyWorldRotation(tf, pivot, step * startRot);
            yield return null;
        }
        ApplyWorldRotation(tf, pivot, targetRot);
        // 外層僅透過 RestorePose 再手動 snap 一次（見 StopMoleculeRotation），
        // routine 結尾不再自己 snap 回去（會跟下一軸起點打架）
    }

    // 繞世界軸，圍繞 pivot 旋轉 targetRot
    private static void ApplyWorldRotation(Transform tf, Vector3 pivot, Quaternion targetRot)
    {
        // delta is the change from the current rotation to the target, and orbiting the offset
        // from the pivot by delta keeps the pivot fixed. With the pivot at the origin, position
        // (1,0,0) and delta 90° about up, the new position is (0,0,-1).
        Quaternion delta = targetRot * Quaternion.Inverse(tf.rotation);
        tf.position = pivot + delta * (tf.position - pivot);
        tf.rotation = targetRot;
    }

    // 取得分子世界空間質心
    private Vector3 ComputeWorldCentroid(Transform atomsGroup)
    {
        // Direct children count here, hidden ones too, unlike ComputeCentroid; an empty group falls
        // back to its own position.
        if (atomsGroup == null || atomsGroup.childCount == 0)
            return atomsGroup != null ? atomsGroup.position : Vector3.zero;

        Vector3 sum = Vector3.zero;
        // Averages the children's world positions, so children at (0,0,0) and (0,2,0) give
        // (0,1,0).
        for (int i = 0; i < atomsGroup.childCount; i++) sum += atomsGroup.GetChild(i).position;
        return sum / atomsGroup.childCount;
    }

    // ── 輸入控制 ──
    private void SetInputEnabled(bool enabled)
    {
        if (!lockInputWhileRotating) return;   // 保險：關掉這功能就完全不碰輸入
        FileIOReader fileIO = FileIOReader.Instance;
        if (fileIO == null) return;
        MoleculeConfig cfg = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
        if (cfg == null) return;

        // Acts on whichever molecule is active at call time, and toggles each component only if
        // that config has it. Wrap or StopMoleculeRotation re-enables both.
        if (cfg.mouseDragRotate != null)
            cfg.mouseDragRotate.enabled = enabled;
        if (cfg.grabTransformer != null)
            cfg.grabTransformer.enabled = enabled;
    }
}
