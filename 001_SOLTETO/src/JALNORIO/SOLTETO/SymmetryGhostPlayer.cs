/*
 * Plays an animated copy of the active molecule to show one symmetry operation, and manages
 * lasting marker objects for symmetry elements: axis cylinders, mirror-plane slabs and centre
 * spheres. PlayOperation first refreshes sizes through UpdateVisualScale and then starts a
 * coroutine chosen by element type. Each of those coroutines builds the copy with BuildGhost,
 * animates it for effectiveRotateDuration per phase, waits holdDuration, and ends in
 * FadeOutAndDestroy, which clears highlights, destroys the copy and the "play" markers, and resets
 * IsPlaying. Markers are found only by their name, VIS_PREFIX + id + "_", under the active
 * molecule's parent, so showing, hiding, highlighting and the shown-check all depend on that
 * naming. _highlightOriginals remembers scale and render queue so a highlight can be undone.
 */
using System.Collections;
using System.Collections.Generic;
using JALNORIO.SOLTETO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 負責「實際的對稱操作」動畫與對稱元素的 visual。
    /// PlayOperation() 會先建立 ghost（原本的構型），
    /// 播放對應的旋轉 / 鏡射 / 反轉動畫，讓使用者清楚看到原本的構型在被作用後的樣子，
    /// 最後 ghost 淡出並銷毀。
    /// 對稱元素自身顯示/清除的 visual 由 ShowSymmetryVisual/HideSymmetryVisual 處理，
    /// 高亮由 SetHighlight/ClearHighlights 處理。
    /// </summary>
    public class SymmetryGhostPlayer : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it refers to whichever instance woke most recently.
        /// </summary>
        public static SymmetryGhostPlayer Instance { get; private set; }

        [Header("Ghost Material")]
        [Tooltip("目前不再直接套用這個材質本身，只保留欄位相容性；ghost 顏色改為複製自原子/鍵結本身的顏色，並強制設為不透明。如果不再需要這個欄位，可以直接刪除，程式不依賴它。")]
        public Material ghostMaterial;

        [Header("Timing")]
        [Tooltip("旋轉／鏡射動畫的時長（秒）。慢速模式會再乘上 slowMotionMultiplier")]
        public float rotateDuration = 1.2f;
        [Tooltip("動畫結束後停留幾秒才開始淡出，讓使用者看清楚最終姿態")]
        public float holdDuration = 0.8f;
        [Tooltip("ghost 淡出消失的時長（秒）")]
        public float fadeOutDuration = 0.5f;

        [Header("Axis / Center Visual")]
        public float  axisLength      = 4f;
        /// <summary>
        /// UpdateVisualScale overwrites this with radius × 0.005. It also sets the thickness of the
        /// mirror plane.
        /// </summary>
        public float  axisThickness   = 0.03f;
        /// <summary>
        /// UpdateVisualScale overwrites this with radius × 0.004. CreateCenterPoint doubles it to
        /// get the sphere diameter, so radius 2 gives a diameter of 0.016 before the size and bold
        /// multipliers.
        /// </summary>
        public float  centerPointRadius = 2.0f;
        [Tooltip("軸線粗細倍率")]
        [Range(0.5f, 5f)]
        public float axisThicknessMultiplier = 3.5f;
        [Tooltip("軸線長度倍率（相對於分子半徑）")]
        [Range(0.5f, 3f)]
        public float axisLengthMultiplier = 2.5f;

        /// <summary>
        /// Only CreateMirrorPlane reads this. It stays 1 until the first UpdateVisualScale call,
        /// and becomes 0 for a molecule root with no children, which makes planes zero-sized.
        /// </summary>
        private float _moleculeRadius = 1f;
        // The centre of mass handed to UpdateVisualScale, in the root's local space; every found
        // element passes through it, so the visuals are placed there.
        private Vector3 _visualCenter = Vector3.zero;

        [Header("Axis / Center Colors")]
        public Color axisColor        = Color.yellow;
        public Color centerPointColor = Color.red;

        [Header("Principal Axis / Highlight")]
        [Tooltip("主軸（最高階旋轉軸）加粗倍率：線徑/薄板厚度/中心點直徑會乘上它。")]
        [Range(1f, 4f)]
        public float principalAxisBoldMultiplier = 3f;
        [Tooltip("高亮強度：以物件自身顏色為底的 emission 倍率，越大越亮。")]
        [Range(0f, 5f)]
        public float highlightEmissionIntensity = 2f;

        [Header("Highlight Overlap Fix")]
        [Tooltip("高亮時放大倍率：讓發光的軸比重疊的其他軸（含加粗主軸）更胖，不被遮住。")]
        [Range(1f, 3f)]
        public float highlightScaleMultiplier = 1.6f;
        [Tooltip("高亮時 renderQueue 往後推的量：讓它最後畫，coplanar 時贏過重疊的軸。")]
        public int highlightQueueOffset = 100;
        /// <summary>
        /// Holds the scale and queue each marker had before its first highlight. An entry exists
        /// only while the object is highlighted, and it is removed when the highlight is undone or
        /// the marker is destroyed.
        /// </summary>
        private readonly Dictionary<GameObject, (Vector3 scale, int queue)> _highlightOriginals
            = new Dictionary<GameObject, (Vector3, int)>();

        [Header("Mirror Plane Visual")]
        [Tooltip("鏡面顯示為半透明方形薄板，邊長沿用 axisLength，alpha 控制透明度。")]
        public Color mirrorPlaneColor = new Color(0.6f, 0.9f, 1f);
        [Range(0.05f, 0.8f)]
        public float mirrorPlaneAlpha = 0.3f;
        [Range(0.2f, 2f)]
        public float mirrorPlaneSizeMultiplier = 1.3f;
        [Range(0.5f, 10f)]
        public float mirrorPlaneThicknessMultiplier = 2.5f;
        [Tooltip("勾選＝鏡面薄板改用 MirrorManager.Instance.PlaneMat；取不到時自動退回原本的 Standard 半透明。")]
        public bool usePlaneMatFromMirrorManager = true;
        [Tooltip("套用 PlaneMat 時是否仍用 mirrorPlaneColor 著色；不勾則完全保留 PlaneMat 原本的外觀。")]
        public bool tintPlaneMat = false;

        [Header("Center Point Visual")]
        [Range(0.3f, 2f)]
        public float centerPointSizeMultiplier = 1f;

        [Header("Slow Motion")]
        [Tooltip("慢速模式時，動畫時長會乘上這個倍率。")]
        [Range(0.5f, 5f)]
        public float slowMotionMultiplier = 3f;

        private bool _slowMotion = false;  // 慢速播放開關的狀態

        // ── 組裝的 ghost 容器（掛在 active molecule root 底下，隨分子一起移動）──
        private GameObject _ghostRoot;
        private Coroutine  _currentRoutine;

        // ── Visual 識別前綴（掛在 active molecule 下，隨分子 handle 移動）──
        private const string VIS_PREFIX = "Ghost_SymVis_";
        // Play ghost 屬於當前選中元素的 visual，重用 Show/Hide/Highlight 機制
        private const string PLAY_VIS_ID = "play";

        /// <summary>
        /// 是否正在播放中。播放中時 PlayOperation() 會直接忽略，
        /// 避免兩個 coroutine 同時操作同一個 ghost。
        /// </summary>
        public bool IsPlaying { get; private set; }

        void Awake()
        {
            Instance = this;
        }

        // ================================================================
        // Slow Motion API
        // ================================================================

        /// <summary>
        /// 設定慢速模式開關。Inspector OnClick 可直接綁定，接 UnityEvent&lt;bool&gt;
        /// （Toggle.onValueChanged）。開啟後動畫時長 = rotateDuration × slowMotionMultiplier。
        /// </summary>
        public void SetSlowMotion(bool on)
        {
            // The routines read effectiveRotateDuration every frame, so toggling mid-animation
            // rescales progress at once. At 0.6 s of 1.2 s the copy jumps from 50% back to about
            // 17% when the duration becomes 3.6 s.
            _slowMotion = on;
            Debug.Log($"[SlowMotion] SetSlowMotion 被呼叫，on = {on}");
        }

        /// <summary>
        /// 目前實際生效的動畫時長：慢速模式開啟時乘上 slowMotionMultiplier
        /// 讓使用者看清每個階段；否則就是原本的 rotateDuration。
        /// </summary>
        private float effectiveRotateDuration =>
            _slowMotion ? rotateDuration * slowMotionMultiplier : rotateDuration;

        // ================================================================
        // 對稱操作 ghost 動畫
        // ================================================================

        /// <summary>
        /// 播放指定對稱操作的 ghost 動畫。
        /// 同一時間只允許一組 ghost，播放中重複呼叫會被忽略。
        /// </summary>
        public void PlayOperation(PointGroup.SymmetryElement element, Vector3 centerOfMass)
        {
            // 每次播放前同步套用目前的視覺縮放設定（無條件，與 IsPlaying 無關）
            UpdateVisualScale(centerOfMass);

            // UpdateVisualScale has already run, so even an ignored call moves _visualCenter and
            // resizes later markers.
            if (IsPlaying) return;  // 播放中重複呼叫忽略

            // 單位元（Identity）與階層為 0 的元素都是不產生任何幾何變換的操作，
            // ghost 動畫對它沒有意義，直接忽略。
            if (element.Type == "Identity") return;
            // Order 0 is rejected here before any copy is built.
            if (element.Order == 0) return;

            // Stays true until FadeOutAndDestroy finishes, which blocks new plays until then.
            IsPlaying = true;

            // A rotation turns the whole copy container, so atoms keep their relative layout and
            // bonds stay attached without per-frame work.
            if (element.Type == "Rotation")
            {
                // 只取「旋轉部分」matrix 計算有向旋轉角，
                // 才能判斷實際旋轉方向。
                float signedAngle = GetSignedRotationDegrees(element.Matrix, element.Axis);
                // The signed angle decides direction; a result of 0 yields a copy that holds still
                // and then fades.
                _currentRoutine = StartCoroutine(
                    PlayRotationRoutine(centerOfMass, element.Axis, signedAngle));
            }
            else if (element.Type == "ImproperRotation")
            {
                // Sn 獨立成獨立分支：先旋轉，再翻轉沿 normal 的分量。
                // signedAngle 取「沿 normal 的旋轉角部分」（去掉 σ 垂直翻轉後再量測）。
                Matrix4x4 rotationOnly = PointGroup.BuildMirrorMatrix(element.Axis) * element.Matrix;
                // The angle is measured on the product with the mirror matrix, so that the routine
                // can rotate first and reflect separately in its second phase.
                float signedAngle = GetSignedRotationDegrees(rotationOnly, element.Axis);
                _currentRoutine = StartCoroutine(
                    PlayImproperRotationRoutine(element, centerOfMass, signedAngle));
            }
            else
            {
                // Mirror, Inversion and any other non-identity type end up in PlayMatrixRoutine.
                _currentRoutine = StartCoroutine(
                    PlayMatrixRoutine(element, centerOfMass));
            }
        }

        /// <summary>
        /// 判斷一個「純旋轉」matrix 在 referenceAxis 上的有向旋轉角（單位：度）。
        /// 正角度代表順著 referenceAxis 正向的右手定則旋轉，
        /// 負角度代表反向旋轉（例如 C2'）。
        /// </summary>
        public float GetSignedRotationDegrees(Matrix4x4 rotationOnly, Vector3 referenceAxis)
        {
            // The extracted axis can point either way along the line. The sign test below folds
            // that into the angle, so 120° measured about −axis is reported as −120°.
            rotationOnly.rotation.ToAngleAxis(out float angle, out Vector3 measuredAxis);

            // 角度接近 0（E / identity）或量測出來的軸本身退化，直接當作沒有旋轉。
            if (measuredAxis.sqrMagnitude < 1e-8f || angle < 1e-4f)
                return 0f;

            // 量測出來的軸方向與 referenceAxis 不反向 → 正旋轉；相反 → 負旋轉（C2'）
            bool sameDirection = Vector3.Dot(measuredAxis.normalized, referenceAxis.normalized) >= 0f;
            // A measured axis perpendicular to the reference gives a dot product of 0, which
            // counts as the same direction.
            return sameDirection ? angle : -angle;
        }

        /// <summary>
        /// 立即銷毀目前的 ghost 容器。
        /// </summary>
        public void DestroyGhostNow()
        {
           // Destroy only takes effect at the end of the frame; clearing the field right away
           // makes repeat calls do nothing.
           if (_ghostRoot != null)
            {
                Destroy(_ghostRoot);
                _ghostRoot = null;
            }
        }

        // ================================================================
        // 對稱元素的常駐 visual（Show / Hide / Highlight）
        // ================================================================

        /// <summary>取得目前活動分子的 molecules parent（visual 的掛載點）</summary>
        private Transform GetActiveMoleculeParent()
        {
            // Markers hang under the active config's molecules object, while BuildGhost puts the
            // animated copy under MoleculeRoots; the two may be different parents.
            var fileIO = FileIOReader.Instance;
            if (fileIO == null) return null;

            var config = fileIO.MoleculeConfigs[fileIO.ActiveMoleculeIndex];
            if (config == null || config.molecules == null) return null;

            return config.molecules.transform;
        }

        /// <summary>指定 id 的 visual 目前是否存在</summary>
        public bool IsSymmetryVisualShown(string id)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return false;

            // The trailing underscore stops id "1" from matching markers of id "12", such as
            // "Ghost_SymVis_12_Axis".
            string prefix = $"{VIS_PREFIX}{id}_";
            for (int i = 0; i < moleculeParent.childCount; i++)
            {
                // Only direct children are checked, and one matching child is enough.
                if (moleculeParent.GetChild(i).name.StartsWith(prefix))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 顯示指定對稱元素的 visual（讓使用者持續看到 rotation axis / mirror plane / center point），
        /// 掛在 active molecule 底下（隨分子 handle 移動）。
        /// bold=true 時加粗顯示（主軸用），同時可複寫顏色。
        /// </summary>
        public void ShowSymmetryVisual(PointGroup.SymmetryElement element,
                                       string id, Vector3 centerOfMass,
                                       bool bold = false, bool highlight = false,
                                       Color? color = null)
        {
            // 無條件更新縮放，獨立於 IsShown 判斷
            UpdateVisualScale(centerOfMass);

            // 必須在任何建立動作之前先做這個檢查，避免同一個 id 重複疊加 visual。
            if (IsSymmetryVisualShown(id)) return;

            // Types not listed, such as Identity, create nothing; the highlight call below then
            // finds no matching children.
            switch (element.Type)
            {
                case "Rotation":
                    CreateAxisLine(element.Axis, id, bold, color);
                    break;
                case "Mirror":
                    CreateMirrorPlane(element.Axis, id, bold, color);
                    break;
                case "Inversion":
                    CreateCenterPoint(id, bold, color);
                    break;
                case "ImproperRotation":
                    // Sn = C_n · σ_h，同時顯示旋轉軸線與鏡射平面
                    CreateAxisLine(element.Axis, id, bold, color);
                    // Both objects share the id, so one HideSymmetryVisual or SetHighlight call
                    // acts on the axis and the plane together.
                    CreateMirrorPlane(element.Axis, id, bold, color);
                    break;
            }

            // Runs after creation so the new children exist when SetHighlight searches by name.
            if (highlight)
                SetHighlight(id, true);
        }

        /// <summary>刪除指定 id 的所有 visual（掛在 active molecule 底下）</summary>
        public void HideSymmetryVisual(string id)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            string prefix = $"{VIS_PREFIX}{id}_";
            // Iterates backwards because SetParent(null) removes the child from the list at once;
            // going forwards would skip the next child.
            for (int i = moleculeParent.childCount - 1; i >= 0; i--)
            {
                Transform child = moleculeParent.GetChild(i);
                if (child.name.StartsWith(prefix))
                {
                    // 先釋放材質 instance（highlight/alpha 調整會產生）
                    var rend = child.GetComponent<Renderer>();
                    // Each marker received its own material instance when created, so destroying
                    // it here does not affect other objects.
                    if (rend != null && rend.sharedMaterial != null)
                        Destroy(rend.sharedMaterial);
                    // The dictionary keys are object references, so an entry left behind would
                    // point to a destroyed object.
                    _highlightOriginals.Remove(child.gameObject);
                    child.SetParent(null); // 立刻脫離分子父節點，Destroy 是延遲執行的
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>對同一 id 的所有 visual child 切換高亮材質</summary>
        public void SetHighlight(string id, bool on)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            string prefix = $"{VIS_PREFIX}{id}_";
            // Every child with the prefix is affected, so an improper rotation's axis and plane
            // light up together.
            for (int i = 0; i < moleculeParent.childCount; i++)
            {
                Transform child = moleculeParent.GetChild(i);
                if (child.name.StartsWith(prefix))
                    ApplyHighlight(child.gameObject, on);
            }
        }

        /// <summary>把所有 visual 的高亮狀態清掉（掛在 active molecule 底下）</summary>
        public void ClearHighlights()
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            for (int i = 0; i < moleculeParent.childCount; i++)
            {
                Transform child = moleculeParent.GetChild(i);
                // Uses only the shared prefix, so markers of every id, including "play", are
                // reset.
                if (child.name.StartsWith(VIS_PREFIX))
                    ApplyHighlight(child.gameObject, false);
            }
        }

        private void ApplyHighlight(GameObject obj, bool on)
        {
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null) return;
            // Emission and queue changes go through the renderer's own material, so other
            // renderers sharing the asset are left unchanged.
            Material mat = rend.material; // 必須用 .material 不能用 .sharedMaterial

            if (on)
            {
                // Originals are recorded only on the first highlight; a second "on" must not store
                // the already enlarged scale.
                if (!_highlightOriginals.ContainsKey(obj))
                    _highlightOriginals[obj] = (obj.transform.localScale, mat.renderQueue);

                // Shaders without _EmissionColor still get the queue and scale changes, but no
                // glow.
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // 自發光用「自身顏色」當底乘上強度，不再洗白成單一白色，
                    // 這樣軸、鏡面、中心點各自保留自己的色相。
                    mat.SetColor("_EmissionColor", mat.color * highlightEmissionIntensity);
                }

                var (origScale, origQueue) = _highlightOriginals[obj];
                mat.renderQueue = origQueue + highlightQueueOffset;      // 讓它最後畫，重疊時不被遮住
                obj.transform.localScale = origScale * highlightScaleMultiplier; // 放大，重疊部分也比較突出
            }
            else
            {
                // Emission is switched off even on objects that were never highlighted, which is
                // harmless for the markers created here.
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.DisableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", Color.black);
                }
                // Objects with no recorded originals keep their current scale and queue.
                if (_highlightOriginals.TryGetValue(obj, out var orig))
                {
                    obj.transform.localScale = orig.scale;
                    mat.renderQueue = orig.queue;
                    _highlightOriginals.Remove(obj);
                }
            }
        }

        /// <summary>刪除 Play ghost 所屬的 visual（指定 id="play" 不影響手動 visual）</summary>
        public void DestroyPlayVisuals()
        {
            // Removes only markers with id "play", such as the inversion centre PlayMatrixRoutine
            // creates, and leaves user-shown markers.
            HideSymmetryVisual(PLAY_VIS_ID);
        }

        // ================================================================
        // 涵蓋所有已載入分子的 visual 清理
        // MoleculeConfigs 中未被選中的分子仍可能殘留 VIS_PREFIX visuals，
        // ClearHighlights / HideSymmetryVisual 只管當前 Active 分子會漏殺。
        // ================================================================
        public void DestroyAllSymmetryVisuals()
        {
            // Walks every loaded config, not only the active one, and uses the same teardown steps
            // as HideSymmetryVisual.
            var fileIO = FileIOReader.Instance;
            if (fileIO == null) return;

            foreach (var config in fileIO.MoleculeConfigs)
            {
                if (config == null || config.molecules == null) continue;
                Transform parent = config.molecules.transform;
                // Reverse order for the same reason as in HideSymmetryVisual: SetParent(null)
                // shrinks the child list.
                for (int i = parent.childCount - 1; i >= 0; i--)
                {
                    Transform child = parent.GetChild(i);
                    if (!child.name.StartsWith(VIS_PREFIX)) continue;
                    var rend = child.GetComponent<Renderer>();
                    if (rend != null && rend.sharedMaterial != null)
                        Destroy(rend.sharedMaterial);
                    _highlightOriginals.Remove(child.gameObject);
                    child.SetParent(null);
                    Destroy(child.gameObject);
                }
            }
        }

        // ================================================================
        // Visual 建立輔助
        // ================================================================

        public void CreateAxisLine(Vector3 axis, string id,
                                   bool bold = false, Color? color = null)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            // Unity's cylinder is 2 units tall along local y with a diameter of 1, which is why
            // the y scale is half the length.
            GameObject axisObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            axisObj.name = $"{VIS_PREFIX}{id}_Axis";
            // Removing the collider keeps the marker from catching raycasts meant for the atoms.
            Destroy(axisObj.GetComponent<Collider>());

            axisObj.transform.SetParent(moleculeParent, false);
            // Uses the centre from the most recent UpdateVisualScale call; calling this method
            // directly without that call places the marker at the previous centre.
            axisObj.transform.localPosition = _visualCenter;
            axisObj.transform.localRotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);

            // Dividing by the parent's lossy scale keeps the world size fixed: with a parent scale
            // of 0.5, every local value doubles. Max guards against dividing by zero.
            Vector3 parentScale = moleculeParent.lossyScale;
            float boldMul = bold ? principalAxisBoldMultiplier : 1f;
            float t = axisThickness * 2f * axisThicknessMultiplier * boldMul;

            // x and z set the diameter and y sets half the length, which with FromToRotation lines
            // the cylinder up with the axis.
            axisObj.transform.localScale = new Vector3(
                t / Mathf.Max(parentScale.x, 0.0001f),
                (axisLength * 0.5f) / Mathf.Max(parentScale.y, 0.0001f),
                t / Mathf.Max(parentScale.z, 0.0001f)
            );

            ApplySolidColor(axisObj, color ?? axisColor);
        }

        public void CreateMirrorPlane(Vector3 normal, string id,
                                      bool bold = false, Color? color = null)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            // A unit cube is rotated so local y follows the normal; the small y scale flattens it
            // into a slab lying in the mirror plane.
            GameObject planeObj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            planeObj.name = $"{VIS_PREFIX}{id}_Plane";
            Destroy(planeObj.GetComponent<Collider>());

            planeObj.transform.SetParent(moleculeParent, false);
            planeObj.transform.localPosition = _visualCenter;
            planeObj.transform.localRotation = Quaternion.FromToRotation(Vector3.up, normal.normalized);

            Vector3 parentScale = moleculeParent.lossyScale;
            float boldMul = bold ? principalAxisBoldMultiplier : 1f;
            // The size follows _moleculeRadius, so the plane covers the molecule's full span times
            // the multiplier.
            float planeSize = _moleculeRadius * 2f * mirrorPlaneSizeMultiplier;
            float t = axisThickness * mirrorPlaneThicknessMultiplier * boldMul;
            planeObj.transform.localScale = new Vector3(
                planeSize / Mathf.Max(parentScale.x, 0.0001f),
                t / Mathf.Max(parentScale.y, 0.0001f),
                planeSize / Mathf.Max(parentScale.z, 0.0001f)
            );

            // The slab is semi-transparent, so its render queue is the one highlighting later
            // offsets.
            ApplyMirrorPlaneMaterial(planeObj, color, mirrorPlaneAlpha);
        }

        public void CreateCenterPoint(string id,
                                      bool bold = false, Color? color = null)
        {
            Transform moleculeParent = GetActiveMoleculeParent();
            if (moleculeParent == null) return;

            // A unit sphere has diameter 1, so s below is the final diameter in world units.
            GameObject centerObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            centerObj.name = $"{VIS_PREFIX}{id}_Center";
            Destroy(centerObj.GetComponent<Collider>());

            centerObj.transform.SetParent(moleculeParent, false);
            centerObj.transform.localPosition = _visualCenter;

            Vector3 parentScale = moleculeParent.lossyScale;
            float boldMul = bold ? principalAxisBoldMultiplier : 1f;
            // With radius 2 and the defaults: 0.008 × 2 × 1 × 1 = 0.016, or 0.048 when bold.
            float s = centerPointRadius * 2f * centerPointSizeMultiplier * boldMul;
            centerObj.transform.localScale = new Vector3(
                s / Mathf.Max(parentScale.x, 0.0001f),
                s / Mathf.Max(parentScale.y, 0.0001f),
                s / Mathf.Max(parentScale.z, 0.0001f)
            );

            ApplySolidColor(centerObj, color ?? centerPointColor);
        }

        /// <summary>
        /// 將物件套用成帶 alpha 透明的 Standard 材質（用於鏡射平面等需要淡顯示的 visual）。
        /// </summary>
        private void ApplyTransparentColor(GameObject obj, Color color, float alpha)
        {
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null) return;

            Material mat = new Material(Shader.Find("Standard"));
            // Standard only blends alpha after this switch to fade mode; setting color.a alone
            // would leave the plane opaque.
            SetStandardShaderMode(mat, transparent: true);
            // Color is a struct, so this changes only the local copy and not the caller's value.
            color.a = alpha;
            mat.color = color;
            rend.material = mat;
        }

        /// <summary>鏡面薄板材質：優先用 MirrorManager.Instance.PlaneMat 的外觀，取不到再退回原本的 Standard 半透明。</summary>
        private void ApplyMirrorPlaneMaterial(GameObject obj, Color? color, float alpha)
        {
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null) return;

            // Falls back when the option is off, when no MirrorManager instance exists, or when
            // its PlaneMat is null.
            Material src = (usePlaneMatFromMirrorManager && MirrorManager.Instance != null)
                           ? MirrorManager.Instance.PlaneMat : null;

            if (src == null)
            {
                // 退回原本 Standard 半透明（alpha 由 CreateMirrorPlane 傳入 mirrorPlaneAlpha）
                ApplyTransparentColor(obj, color ?? mirrorPlaneColor, alpha);
                return;
            }

            // Copying leaves the shared PlaneMat unchanged and gives HideSymmetryVisual a
            // per-object material it can destroy.
            Material mat = new Material(src);
            // An explicit color always tints; otherwise the copy is tinted with mirrorPlaneColor
            // only when tintPlaneMat is set.
            if (color.HasValue || tintPlaneMat)
            {
                Color c = color ?? mirrorPlaneColor;
                c.a = alpha;
                // Both properties are set where present, so shaders using either _BaseColor or
                // _Color pick up the tint.
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
                if (mat.HasProperty("_Color"))     mat.color = c;
            }
            rend.material = mat;
        }

        /// <summary>
        /// 將 Standard shader 切換為透明 / 不透明模式，並同步調整 renderQueue。
        /// transparent=true  → 透明模式（_Mode 2，alpha blend）
        /// transparent=false → 不透明模式（_Mode 0，opaque）
        /// </summary>
        private void SetStandardShaderMode(Material mat, bool transparent)
        {
            if (!transparent)
            {
                // Opaque mode: the source replaces the destination, with depth writes on and every
                // alpha keyword off.
                mat.SetFloat("_Mode", 0);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                mat.SetInt("_ZWrite", 1);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.DisableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // −1 lets the shader's own queue apply again.
                mat.renderQueue = -1;
                return;
            }

            // Fade mode: standard alpha blending with depth writes off, so objects behind stay
            // visible.
            mat.SetFloat("_Mode", 2);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            mat.SetInt("_ZWrite", 0);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // The Transparent queue is 3000, so these draw after opaque geometry.
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        /// <summary>
        /// 將物件套用成純色 Standard 材質。
        /// 用於 axis / center 等不需要透明的常駐 visual。
        /// </summary>
        private void ApplySolidColor(GameObject obj, Color color)
        {
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend == null) return;

            // A new Standard material starts in opaque mode, so setting the color is enough here.
            Material mat = new Material(Shader.Find("Standard"));
            mat.color = color;
            rend.material = mat;
        }

        // ================================================================
        // 對稱元素 ghost 動畫（內部實作）
        // ================================================================

        /// <summary>
        /// 旋轉動畫：建立 ghost 後，將整個 ghost 容器從 identity 繞 axis
        /// slerp 到 signedAngleDegrees，停留後淡出銷毀。
        /// </summary>
        private IEnumerator PlayRotationRoutine(Vector3 centerOfMass, Vector3 axis, float signedAngleDegrees)
        {
            // The atom and bond lists are not used here, because the rotation is applied to the
            // container alone.
            BuildGhost(centerOfMass, out List<Transform> ghostAtoms, out List<GhostBondInfo> ghostBonds);
            axis = axis.normalized;

            Quaternion startRot = Quaternion.identity;
            // The container has identity local rotation, so the axis is read in the molecule
            // root's local frame, which is the frame of the element's axis.
            Quaternion endRot   = startRot * Quaternion.AngleAxis(signedAngleDegrees, axis);

            float t = 0f;
            while (t < effectiveRotateDuration)
            {
                t += Time.deltaTime;
                // Clamping makes the last frame land exactly on endRot even when t overshoots, for
                // example 1.25 s of 1.2 s.
                float progress = Mathf.Clamp01(t / effectiveRotateDuration);
                _ghostRoot.transform.localRotation = Quaternion.Slerp(startRot, endRot, progress);
                yield return null;
            }

            // Time scale affects this wait but not the unscaled duration checks; both use scaled
            // deltaTime.
            yield return new WaitForSeconds(holdDuration);
            // Yielding the enumerator runs the fade as a nested coroutine, so this routine ends
            // only after cleanup.
            yield return FadeOutAndDestroy();
        }

        /// <summary>
        /// Sn = σ_h·C_n 的動畫，分兩段：
        /// Pass 1：整個 ghost 容器繞 normal 旋轉 signedAngleDegrees（與 Rotation 分支同一份解析結果）。
        /// Pass 2：各原子 localPosition 沿 normal 的分量逐幀翻號，平面內分量保持不動。
        /// </summary>
        private IEnumerator PlayImproperRotationRoutine(
            PointGroup.SymmetryElement element,
            Vector3 centerOfMass,
            float signedAngleDegrees)
        {
            // Same construction as in the rotation path: origin at the centre of mass, identity
            // rotation.
            BuildGhost(centerOfMass, out List<Transform> ghostAtoms, out List<GhostBondInfo> ghostBonds);

            Vector3 normal = element.Axis.normalized;

            // ── Pass 1：繞 normal 的旋轉 leg ──
            Quaternion startRot = Quaternion.identity;
            // Uses the reflection-free angle computed in PlayOperation.
            Quaternion endRot = Quaternion.AngleAxis(signedAngleDegrees, normal);

            float t1 = 0f;
            while (t1 < effectiveRotateDuration)
            {
                t1 += Time.deltaTime;
                float p = Mathf.Clamp01(t1 / effectiveRotateDuration);
                _ghostRoot.transform.localRotation = Quaternion.Slerp(startRot, endRot, p);
                UpdateGhostBonds(ghostBonds);
                yield return null;
            }

            // ── Pass 2：mirror leg（沿 normal 的分量翻號）──
            //    先把每個原子的平面內分量與沿 normal 分量量出來，再插值到反號。
            Vector3[] perpPart = new Vector3[ghostAtoms.Count];
            // Local positions are measured in the container's frame, which pass 1 turned about the
            // same normal. A turn about the normal leaves the normal unchanged, so flipping along
            // it here equals flipping in the molecule's frame.
            float[] alongStart = new float[ghostAtoms.Count];
            for (int i = 0; i < ghostAtoms.Count; i++)
            {
                Vector3 local = ghostAtoms[i].localPosition;
                float along = Vector3.Dot(local, normal);
                perpPart[i] = local - along * normal;   // 平面內分量（扣除沿 normal 的部分）
                alongStart[i] = along;                // 沿 normal 的當前分量值（保留符號）
            }

            // lerp 到「沿 normal 分量反號」的目標
            float t2 = 0f;
            while (t2 < effectiveRotateDuration)
            {
                t2 += Time.deltaTime;
                float p = Mathf.Clamp01(t2 / effectiveRotateDuration);
                for (int i = 0; i < ghostAtoms.Count; i++)
                {
                    // At p = 0.5 every atom lies in the plane: along 0.8 goes to 0 and then to
                    // −0.8 at the end.
                    float targetAlong = Mathf.LerpUnclamped(alongStart[i], -alongStart[i], p);
                    ghostAtoms[i].localPosition = perpPart[i] + targetAlong * normal;
                }
                // Atoms move independently in this phase, so each bond must be re-fitted to its
                // end atoms every frame.
                UpdateGhostBonds(ghostBonds);
                yield return null;
            }

            yield return new WaitForSeconds(holdDuration);
            yield return FadeOutAndDestroy();
        }

        private IEnumerator PlayMatrixRoutine(
            PointGroup.SymmetryElement element,
            Vector3 centerOfMass)
        {
            BuildGhost(centerOfMass, out List<Transform> ghostAtoms,
                       out List<GhostBondInfo> ghostBonds);

            // A mirror is not animated through its matrix; only the normal component of each
            // position moves.
            if (element.Type == "Mirror")
            {
                // 嚴格只改「垂直鏡射平面方向」那個分量：
                // 平面內的分量完全不動，只有沿 plane normal 的分量翻號
                yield return AnimateMirror(ghostAtoms, ghostBonds, element.Axis.normalized);
            }
            else
            {
                // This centre sphere has id "play" and sits at _visualCenter from PlayOperation;
                // DestroyPlayVisuals removes it after the fade.
                if (element.Type == "Inversion")
                    CreateCenterPoint(id: PLAY_VIS_ID);
                // Each atom moves in a straight line to its image. For inversion, (1,0,0) passes
                // through the origin at the midpoint and ends at (−1,0,0).
                yield return AnimateByMatrix(ghostAtoms, ghostBonds, element.Matrix);
            }

            yield return new WaitForSeconds(holdDuration);
            yield return FadeOutAndDestroy();
        }

        /// <summary>
        /// 垂直鏡射動畫：所有原子的「平面內分量」固定不變，
        /// 只有沿 plane normal（垂直分量）逐幀連續翻號 lerp。
        /// </summary>
        private IEnumerator AnimateMirror(
            List<Transform> ghostAtoms,
            List<GhostBondInfo> ghostBonds,
            Vector3 normal)
        {
            // 先把每個原子分解成「平面內分量」與「垂直分量」兩部分，
            // 之後播放時只改垂直那一半，平面內部分 frame 間固定不動。
            Vector3[] perpPart  = new Vector3[ghostAtoms.Count];
            // Both arrays are filled once before the loop, so every frame interpolates from the
            // same starting decomposition.
            float[]   alongStart = new float[ghostAtoms.Count];

            for (int i = 0; i < ghostAtoms.Count; i++)
            {
                Vector3 local  = ghostAtoms[i].localPosition;
                float   along  = Vector3.Dot(local, normal);
                Vector3 perp   = local - along * normal;
                perpPart[i]    = perp;
                alongStart[i]  = along;
            }

            float t = 0f;
            while (t < effectiveRotateDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / effectiveRotateDuration);

                for (int i = 0; i < ghostAtoms.Count; i++)
                {
                    // 垂直分量：任何中途位置都在「翻轉前後位置」的連線上（沿 normal 方向直線插值）。
                    float targetAlong = Mathf.LerpUnclamped(alongStart[i], -alongStart[i], progress);
                    ghostAtoms[i].localPosition = perpPart[i] + targetAlong * normal;
                }

                UpdateGhostBonds(ghostBonds);
                yield return null;
            }
        }

        /// <summary>
        /// Matrix 路線動畫（不含 Mirror）：原子做從起始位置到 matrix.MultiplyPoint3x4 的直線插值。
        /// </summary>
        private IEnumerator AnimateByMatrix(
            List<Transform> ghostAtoms,
            List<GhostBondInfo> ghostBonds,
            Matrix4x4 matrix)
        {
            // Targets are computed once from the start positions, which are relative to the centre
            // of mass because the container's origin sits there.
            Vector3[] starts = new Vector3[ghostAtoms.Count];
            Vector3[] ends   = new Vector3[ghostAtoms.Count];

            for (int i = 0; i < ghostAtoms.Count; i++)
            {
                Vector3 origin = ghostAtoms[i].localPosition;
                Vector3 target = matrix.MultiplyPoint3x4(origin);
                starts[i] = origin;
                ends[i]   = target;
            }

            float t = 0f;
            while (t < effectiveRotateDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / effectiveRotateDuration);

                for (int i = 0; i < ghostAtoms.Count; i++)
                    ghostAtoms[i].localPosition = Vector3.LerpUnclamped(starts[i], ends[i], progress);

                UpdateGhostBonds(ghostBonds);
                yield return null;
            }
        }

        /// <summary>
        /// 每幀根據兩端原子目前的 localPosition 重算鍵結的位置／旋轉／長度。
        /// 鍵結的 scale.y 代表「一半長度」（因為 Cylinder 原始 mesh 高度是 2 單位），
        /// 所以實際長度 = atomA 到 atomB 距離，換算成 scale.y = 距離 / 2。
        /// scale.x / scale.z（半徑）維持原本的值不動。
        /// </summary>
        private void UpdateGhostBonds(List<GhostBondInfo> ghostBonds)
        {
            foreach (var bond in ghostBonds)
            {
                // Skips entries whose objects have been destroyed, for example during a frame in
                // which the copy is torn down.
                if (bond.bondTransform == null || bond.atomA == null || bond.atomB == null) continue;

                Vector3 posA = bond.atomA.localPosition;
                Vector3 posB = bond.atomB.localPosition;

                Vector3 midPoint = (posA + posB) / 2f;
                Vector3 direction = (posB - posA).normalized;
                // When both ends meet, as with mirror-image atoms at the midpoint, the length is 0
                // and the bond shrinks to nothing.
                float newLength = Vector3.Distance(posA, posB);

                bond.bondTransform.localPosition = midPoint;
                bond.bondTransform.localRotation = Quaternion.FromToRotation(Vector3.up, direction);

                Vector3 s = bond.bondTransform.localScale;
                // A distance of 1.4 gives y scale 0.7, because the cylinder mesh is 2 units tall.
                bond.bondTransform.localScale = new Vector3(s.x, newLength / 2f, s.z);
            }
        }

        /// <summary>
        /// 組裝 ghost 分身：在活動分子 root 底下建立容器（原點在質心），
        /// 複製所有啟用中的原子與鍵結，移除 collider 並換上 ghost 材質。
        /// </summary>
        private void BuildGhost(Vector3 centerOfMass,
                                out List<Transform> ghostAtoms,
                                out List<GhostBondInfo> ghostBonds)
        {
            FileIOReader fileIO = FileIOReader.Instance;
            // The copy uses the same root that GetMoleculeRadius measures.
            GameObject activeMoleculeRoot = fileIO.MoleculeRoots[fileIO.ActiveMoleculeIndex];

            _ghostRoot = new GameObject("SymmetryGhost");
            _ghostRoot.transform.SetParent(activeMoleculeRoot.transform, false);
            // Putting the container's origin at the centre of mass makes its rotation, and the
            // coordinates used by the atom-level animations, centre on it.
            _ghostRoot.transform.localPosition = centerOfMass;
            _ghostRoot.transform.localRotation = Quaternion.identity;
            _ghostRoot.transform.localScale    = Vector3.one;

            ghostAtoms = new List<Transform>();
            ghostBonds = new List<GhostBondInfo>();

            // 原子 clone：完整複製當前分子底下所有啟用中的子物件。
            // 同時記錄「原始原子 GameObject → ghost clone Transform」的對應，
            // 供下面鍵結 clone 時查表綁回兩端原子。
            var atomToGhost = new Dictionary<GameObject, Transform>();
            // Only direct children are copied. The container is itself a child by now, which is
            // why it is skipped just below.
            foreach (Transform child in activeMoleculeRoot.transform)
            {
                if (child == _ghostRoot.transform)   continue;
                // Inactive children get no copy and no entry in atomToGhost, so their bonds are
                // skipped too.
                if (!child.gameObject.activeInHierarchy) continue;

                GameObject clone = Instantiate(child.gameObject, _ghostRoot.transform);
                clone.name = "Ghost_" + child.name;
                RemoveColliders(clone);
                ApplyGhostMaterial(clone);
                // Makes the position relative to the new origin: a child at (2,0,0) with the
                // centre at (1,0,0) ends up at (1,0,0).
                clone.transform.localPosition = child.localPosition - centerOfMass;
                clone.transform.localRotation = child.localRotation;
                ghostAtoms.Add(clone.transform);
                atomToGhost[child.gameObject] = clone.transform;
            }

            // 鍵結 clone 做法與原子一致：直接 Instantiate 原始鍵結物件 → Ghost_ 前綴 → RemoveColliders →
            // ApplyGhostMaterial → 記錄成局部座標（扣掉共同旋轉中心）。
            foreach (var kvp in BondBuilder.GetBondTransforms(fileIO.ActiveMoleculeIndex))
            {
                GameObject bondObj = kvp.Key;
                var (atomATransform, atomBTransform, _) = kvp.Value;

                if (bondObj == null || atomATransform == null || atomBTransform == null)
                    continue;
                if (!bondObj.activeInHierarchy) continue;

                // 鍵結兩端都必須有對應的 ghost 原子 clone，兩端其中一個缺了，
                // 這條鍵結就沒有對應的 ghost 好跟著動，直接跳過
                if (!atomToGhost.TryGetValue(atomATransform.gameObject, out Transform ghostA) ||
                    !atomToGhost.TryGetValue(atomBTransform.gameObject, out Transform ghostB))
                    continue;

                GameObject clone = Instantiate(bondObj, _ghostRoot.transform);
                clone.name = "Ghost_" + bondObj.name;
                RemoveColliders(clone);
                ApplyGhostMaterial(clone);
                clone.transform.localPosition = bondObj.transform.localPosition - centerOfMass;
                clone.transform.localRotation = bondObj.transform.localRotation;
                // UpdateGhostBonds keeps x and z and rewrites only y, so the original thickness
                // must be copied over.
                clone.transform.localScale    = bondObj.transform.localScale;

                var bondInfo = new GhostBondInfo
                {
                    bondTransform = clone.transform,
                    atomA         = ghostA,
                    atomB         = ghostB
                };
                ghostBonds.Add(bondInfo);
            }
        }

        private void RemoveColliders(GameObject clone)
        {
            // Colliders on inactive descendants are not returned, and Destroy takes effect at the
            // end of the frame.
            var colliders = clone.GetComponentsInChildren<Collider>();
            foreach (var col in colliders)
                Destroy(col);
        }

        // ================================================================
        // 視覺縮放計算
        // ================================================================

        /// <summary>
        /// 根據當前分子的實際大小更新視覺元素的縮放參數。
        /// radius 是所有原子到質心的最大距離，乘以倍率後作為新的長度基準。
        /// </summary>
        public void UpdateVisualScale(Vector3 centerOfMass)
        {
            // Every size below follows from this radius: with radius 2, axisLength is 5,
            // axisThickness 0.01 and centerPointRadius 0.008.
            float radius = GetMoleculeRadius(centerOfMass);
            _moleculeRadius = radius;
            // Stored so that markers created afterwards, including the "play" centre sphere, are
            // placed at this centre.
            _visualCenter = centerOfMass;
            axisLength                = radius * axisLengthMultiplier;
            axisThickness             = radius * 0.005f;
            centerPointRadius         = radius * 0.004f;
        }

        /// <summary>
        /// 取得當前活動分子的半徑（最遠子物件到質心的距離）。
        /// 若找不到分子資料，回傳預設值 1f。
        /// </summary>
        private float GetMoleculeRadius(Vector3 centerOfMass)
        {
            var fileIO = FileIOReader.Instance;
            if (fileIO == null) return 1f;

            int activeIndex = fileIO.ActiveMoleculeIndex;
            if (activeIndex < 0 || activeIndex >= fileIO.MoleculeRoots.Count) return 1f;

            GameObject root = fileIO.MoleculeRoots[activeIndex];
            if (root == null) return 1f;

            Transform moleculeTransform = root.transform;
            // The centre is converted to world space, so the radius is in world units, which is
            // the unit the marker builders produce after dividing by lossy scale.
            Vector3 worldCenter = moleculeTransform.TransformPoint(centerOfMass);
            float maxRadius = 0f;

            // Every direct child counts, whether active or not. A copy container placed at the
            // centre adds a distance of 0 and does not change the maximum.
            foreach (Transform atom in moleculeTransform)
            {
                float dist = Vector3.Distance(atom.position, worldCenter);
                maxRadius = Mathf.Max(maxRadius, dist);
            }

            return maxRadius;
        }

        /// <summary>
        /// 為 clone 裡所有的 Renderer 建立 ghost 材質（Custom/FresnelHologram），
        /// 顏色沿用原本材質的 _Color。
        /// 每個 clone 的每個 Renderer 必須擁有獨立的 Material 實例，
        /// 不可以共用同一個材質物件（否則未來如果做 per-instance 參數會連動）。
        /// </summary>
        private void ApplyGhostMaterial(GameObject clone)
        {
            var renderers = clone.GetComponentsInChildren<Renderer>();

            foreach (var rend in renderers)
            {
                // Reading sharedMaterials inspects the originals without creating per-renderer
                // copies of them.
                var originalMaterials = rend.sharedMaterials;
                var ghostMaterials = new Material[originalMaterials.Length];

                for (int i = 0; i < ghostMaterials.Length; i++)
                {
                    // 顏色複製自原本物件本身的 _Color（原子 / 鍵結固定自身顏色不複寫）
                    Color originalColor = Color.white;
                    // Slots that are empty or have no _Color property get white.
                    if (originalMaterials[i] != null && originalMaterials[i].HasProperty("_Color"))
                        originalColor = originalMaterials[i].color;

                    Shader fresnelShader = Shader.Find("Custom/FresnelHologram");
                    Material m = new Material(fresnelShader);
                    // 強制不透明（_Mode = 0 Opaque）
                    SetStandardShaderMode(m, transparent: false);
                    m.color = originalColor;
                    ghostMaterials[i] = m;
                }

                // Assigning the whole array replaces every slot at once.
                rend.materials = ghostMaterials;
            }
        }

        private IEnumerator FadeOutAndDestroy()
        {
            // Even without a copy, highlights are cleared and IsPlaying is reset so later plays
            // are not blocked.
            if (_ghostRoot == null)
            {
                ClearHighlights();
                IsPlaying = false;
                yield break;
            }

            float t = 0f;
            // The renderer list is fixed before the loops, so the flat startColors index below
            // lines up with the same renderer and material order on every frame.
            var renderersCache = new List<Renderer>(_ghostRoot.GetComponentsInChildren<Renderer>());

            var startColors = new List<Color>();
            foreach (var rend in renderersCache)
            {
                foreach (var mat in rend.materials) 
                    { SetStandardShaderMode(mat, transparent: true);// 淡出前切換成透明模式
                      startColors.Add(mat.color);
                    }
            }

            while (t < fadeOutDuration)
            {
                t += Time.deltaTime;
                // progress can pass 1 on the last frame, but Mathf.Lerp clamps, so alpha ends at
                // exactly 0.
                float progress = t / fadeOutDuration;

                int colorIndex = 0;
                foreach (var rend in renderersCache)
                {
                    foreach (var mat in rend.materials)
                    {
                        Color c = startColors[colorIndex];
                        c.a = Mathf.Lerp(startColors[colorIndex].a, 0f, progress);
                        mat.color = c;
                        colorIndex++;
                    }
                }

                yield return null;
            }
           
            // Cleanup runs before IsPlaying is cleared, so a new PlayOperation can only start once
            // the copy and the "play" markers are gone.
            ClearHighlights();
            DestroyGhostNow();
            DestroyPlayVisuals();
            IsPlaying = false;
        }

        // ================================================================
        // 內部類別
        // ================================================================

        private struct GhostBondInfo
        {
            public Transform bondTransform; // ghost 鍵結本體（localScale.y 始終 = 長度/2）
            public Transform atomA;         // ghost 兩端原子（localPosition 來源）
            public Transform atomB;
        }
    }
}
