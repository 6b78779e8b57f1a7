/*
 * Drives two VR interactions on the active molecule's chiral carbons, and works out an R/S tag
 * from atom positions. It reads the molecule and its atom lookup through FileIOReader and the
 * active index, and resolves a carbon id to its ordered substituent array. It then rotates the
 * molecule root about the centre atom, runs a timed outline-and-glow sequence, or hangs a text
 * label on the centre. The highlight and orient animations run on separate coroutines. State
 * shared across calls lives in the outline, glow and label collections and in the hidden-part
 * flag, which ClearHighlights uses to undo everything a highlight run changed. Reloading a
 * molecule clears all of it before any auto actions run.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;


namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 手性碳（CHIRAL_CARBON）的兩個 VR 互動：
    ///
    ///   1. OrientAwayFromCamera
    ///      把中心碳到「最低優先序取代基」（最後一個，索引 3）的鍵整體轉到
    ///      背向玩家，同時也對應 R/S 判定時的 LP₄ 軸，讓玩家形成「視線 + 背後為 L₄」
    ///      的觀察方式。
    ///
    ///   2. HighlightSequence
    ///      依序亮起「中心碳 → L₁ → L₂ → L₃ → L₄」五顆原子。
    ///
    /// 檔案順序 = 優先順序（1→4）。
    /// </summary>
    public class ChiralCenterViewer : MonoBehaviour
    {
        /// <summary>
        /// AwayIndex clamps this into the substituent array, so with two substituents a value of 3
        /// selects index 1, and a negative value selects index 0.
        /// </summary>
        [Tooltip("最低優先序取代基在陣列中的索引。這個取代基會被轉到背向玩家，同時也是 R/S 判定的視線軸。" +
                 "若檔案已依優先序排列則為最後一個（索引 3）。")]
        public int awaySubstituentIndex = 3;

        [Header("視角對齊")]
        [Tooltip("留空則自動使用 Camera.main（VR 中即為頭盔）")]
        public Camera targetCamera;

        /// <summary>
        /// RotateAroundPivot treats zero or a negative value as an instant rotation with no
        /// animation frames.
        /// </summary>
        [Tooltip("對齊動畫時長（秒）；設 0 則瞬間對齊")]
        public float orientDuration = 0.8f;

        /// <summary>
        /// Holds only the highlight sequence, so stopping or restarting it never cuts off an orient
        /// animation.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// Cleared by RotateAroundPivot when it finishes, and stopped before a new orientation
        /// starts, so two rotations never stack on the root.
        /// </summary>
        private Coroutine _orientRoutine;

        // ------------------------------------------------------------------
        // Inspector 測試用 Context Menu（在元件右鍵選單執行）
        // 需要先按 Play，讓 FileIOReader 載入分子
        // ------------------------------------------------------------------
        [Header("── 測試 ──")]
        [Tooltip("要測試的中心碳編號；0 = 自動取第一個手性碳")]
        public int testCarbonId = 0;

        [ContextMenu("1. 對齊視角（最低優先序取代基背向玩家）")]
        void TestOrient()
        {
            // Requires Play mode because the rotation runs as a coroutine and the molecule is only
            // loaded at runtime.
            if (!Application.isPlaying) { Debug.LogWarning("[ChiralCenterViewer] 請先進入 Play mode（需要載入分子、且動畫要靠 Coroutine）。"); return; }
            OrientAwayFromCamera(testCarbonId);
        }

        [ContextMenu("2. 依序高亮五顆原子")]
        void TestHighlight()
        {
            if (!Application.isPlaying) { Debug.LogWarning("[ChiralCenterViewer] 請先進入 Play mode。"); return; }
            HighlightSequence(testCarbonId);
        }

        [ContextMenu("3. 標記 R/S")]
        void TestRSLabel()
        {
            if (!Application.isPlaying) { Debug.LogWarning("[ChiralCenterViewer] 請先進入 Play mode。"); return; }
            ShowRSLabel(testCarbonId);
        }

        [ContextMenu("4. 清除高亮與標記")]
        void TestClear()
        {
            ClearHighlights();
            ClearRSLabels();
        }

        [ContextMenu("5. 印出解析到的手性碳資料")]
        void TestDump()
        {
            // Unlike the other tests, this reads the reader directly without TryResolve, so it can
            // list every chiral carbon instead of just one.
            var reader = FileIOReader.Instance;
            if (reader == null) { Debug.LogWarning("FileIOReader 尚未初始化。"); return; }
            var data = reader.MoleculeDatas[reader.ActiveMoleculeIndex];
            if (data?.chiralCarbons == null || data.chiralCarbons.Count == 0)
            {
                Debug.LogWarning("這個分子沒有 CHIRAL_CARBON 資料。");
                return;
            }
            var sb = new System.Text.StringBuilder("[ChiralCenterViewer] 手性碳：\n");
            foreach (var kvp in data.chiralCarbons)
                sb.AppendLine($"  中心碳 {kvp.Key} → 取代基 {string.Join(", ", kvp.Value)}　判定 {GetRSLabel(kvp.Key) ?? "?"}");
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// 把中心碳到指定取代基的鍵轉到朝向鏡頭的反方向。
        /// 只動 config.molecules 這個根物件，因為 atomObjects / bondObjects
        /// 都是它的子物件，會一起跟著轉。
        /// </summary>
        public void OrientAwayFromCamera(int carbonId = 0)
        {
            // A carbonId of 0 or less resolves to the first entry the chiral dictionary
            // enumerates, which is how the default call and the test menu pick a carbon.
            if (!TryResolve(carbonId, out var data, out var config,
                            out int cId, out int[] subs))
                return;

            // The substituent chosen here becomes the line-of-sight axis, so it must be the same
            // index that GetRSLabel treats as lowest priority.
            int away = AwayIndex(subs);
            if (!TryGetAtom(data, cId, out var centre) ||
                !TryGetAtom(data, subs[away], out var far))
                return;

            // A camera set in the Inspector takes precedence, and Camera.main is used only as a
            // fallback.
            var cam = targetCamera != null ? targetCamera : Camera.main;
            if (cam == null) { Debug.LogWarning("[ChiralCenterViewer] 找不到相機。"); return; }

            // 是「這顆原子」對準 LP₄，不是「5 顆原子匯出的平面」對準 LP₄
            Vector3 keyAxis  = far.position - centre.position;
            // If the centre and the substituent share a position, the axis has no direction and
            // FromToRotation would be meaningless, so nothing rotates.
            if (keyAxis.sqrMagnitude < 1e-8f) return;
            Vector3 viewAxis = cam.transform.forward;

            // Turns the centre-to-substituent direction onto the camera's forward vector. Because
            // forward points from the headset into the scene, the substituent ends up on the far
            // side of the centre.
            var delta = Quaternion.FromToRotation(keyAxis.normalized, viewAxis.normalized);

            // The delta was computed from positions as they are now, so a stopped earlier
            // animation that left the root partly turned is still corrected from where it is.
            if (_orientRoutine != null) StopCoroutine(_orientRoutine);
            // The pivot is the centre atom's world position, so the chiral carbon stays in place
            // while the rest of the molecule swings around it.
            _orientRoutine = StartCoroutine(RotateAroundPivot(config.molecules.transform,
                                                        centre.position, delta, orientDuration));
        }

        /// <summary>
        /// 依檔案順序亮起：中心碳 → 全部取代基（優先序 1 → 4）。
        /// </summary>
        public void HighlightSequence(int carbonId = 0)
        {
            if (!TryResolve(carbonId, out var data, out var config,
                            out int cId, out int[] subs))
                return;

            // Only the highlight coroutine is stopped here; the orient animation runs on its own
            // coroutine, so calling this straight after OrientAwayFromCamera lets the rotation finish.
            if (_routine != null) StopCoroutine(_routine);
            // Clearing first also shows any previously hidden part again, because ClearHighlights
            // resets the hidden flag, so each run starts from a fully visible molecule.
            ClearHighlights();
            ClearRSLabels();

            // Position in this list selects the colour: index 0 is the centre, and indices 1 to 4
            // follow the substituent array in file order.
            var order = new List<int>(subs.Length + 1) { cId };
            order.AddRange(subs);

            // Only the centre's own atoms and bonds are handed to AtomsManager to hide.
            // ClearHighlights calls ShowMolecule, so they are shown again after clearing.
            HideMoleculePart(cId);
            // The carbon id is passed along so the routine can label this same carbon when it
            // finishes.
            _routine = StartCoroutine(HighlightRoutine(data, order, cId));
        }

        /// <summary>
        /// 關掉所有外框並移除光球。
        /// </summary>
        public void ClearHighlights()
        {
            // Outlines are disabled, not removed, because SetHighlight reuses the Outline
            // component already on each atom.
            foreach (var o in _outlines)
                if (o != null) o.enabled = false;
            _outlines.Clear();

            foreach (var (go, _) in _glows)
            {
                if (go == null) continue;
                var mr = go.GetComponent<MeshRenderer>();
                // Each glow got its own material from MakeGlowMaterial, so that instance is
                // destroyed here along with the sphere. The shared template in _glowMat is kept.
                if (mr != null && mr.sharedMaterial != null) Destroy(mr.sharedMaterial);
                Destroy(go);
            }
            _glows.Clear();

            // The flag makes the show call happen once per hide, and the null checks let this run
            // during teardown when the singletons may already be gone.
            if (_partHidden)
            {
                _partHidden = false;
                if (FileIOReader.Instance != null && AtomsManager.Instance != null) ShowMolecule();
            }
        }

        // 交給 AtomsManager 隱藏中心原子相關的原子與鍵
        void HideMoleculePart(int atomId)
        {
            var reader = FileIOReader.Instance;
            var data   = reader.MoleculeDatas[reader.ActiveMoleculeIndex];
            var config = reader.MoleculeConfigs[reader.ActiveMoleculeIndex];

            // Hiding and showing are delegated to AtomsManager with the active molecule's atom
            // root and bond objects, and this class only records that it happened.
            AtomsManager.Instance.HideAtoms(atomId, config.atomsParentRoots.transform);

            // The bonded-atom list is fetched here and passed straight to HideBonds.
            var bonded = AtomsManager.Instance.GetBondedAtoms(atomId);
            AtomsManager.Instance.HideBonds(atomId, bonded, data.bondObjects);
            _partHidden = true;
        }

        void ShowMolecule()
        {
            var reader = FileIOReader.Instance;
            var config = reader.MoleculeConfigs[reader.ActiveMoleculeIndex];
            var data   = reader.MoleculeDatas[reader.ActiveMoleculeIndex];
            // Shows all atoms and bonds of the active molecule, not just the part hidden earlier.
            AtomsManager.Instance.ShowAllAtoms(config.atomsParentRoots.transform);
            AtomsManager.Instance.ShowAllBonds(data.bondObjects);
        }


        /// <summary>
        /// 依優先序 1→2 的叉積與第 4 號取代基點積判定絕對構型。
        /// 回傳 "R"、"S"；幾何退化無法判定時回傳 null。
        /// </summary>
        public string GetRSLabel(int carbonId = 0)
        {
            if (!TryResolve(carbonId, out var data, out var config,
                            out int cId, out int[] subs)) return null;
            // Fewer than four substituents leaves no three-plus-one arrangement to evaluate, so no
            // label is given.
            if (subs.Length < 4) return null;

            // The first two indices other than the away index are used. With away = 3 they are 0
            // and 1; with away = 0 they are 1 and 2. The third remaining substituent does not
            // enter the calculation.
            int away = AwayIndex(subs);
            int low = -1, hi = -1;
            for (int j = 0; j < subs.Length; j++)
            {
                if (j == away) continue;
                if (low < 0) low = j; else { hi = j; break; }
            }
            // Only fails when too few non-away indices exist, which the length check above already
            // rules out for four or more.
            if (low < 0 || hi < 0) return null;

            if (!TryGetAtom(data, cId, out var centre)) return null;
            if (!TryGetAtom(data, subs[low], out var A)) return null;
            if (!TryGetAtom(data, subs[hi], out var B)) return null;
            if (!TryGetAtom(data, subs[away], out var X)) return null;

            Vector3 c = centre.position;
            Vector3 a = (A.position - c).normalized;
            Vector3 b = (B.position - c).normalized;
            Vector3 x = (X.position - c).normalized;

            // This is the scalar triple product of three unit vectors from the centre. Its sign
            // tells on which side of the plane through a and b the away substituent lies.
            float det = Vector3.Dot(Vector3.Cross(a, b), x);
            // A value near zero means the three directions are almost coplanar, so the sign is
            // unreliable and null is returned rather than a guess.
            if (Mathf.Abs(det) < 1e-4f) return null;
            // For example a = (1,0,0), b = (0,1,0) and x = (0,0,1) give a cross product of (0,0,1)
            // and det = 1, which yields "S"; swapping a and b flips it to "R".
            return det > 0f ? "S" : "R";
        }

        /// <summary>
        /// 在中心碳上方掛一塊恆面向玩家的文字標 R 或 S。
        /// 幾何退化無法判定時完全不生成，不顯示誤導結果。
        /// </summary>
        public void ShowRSLabel(int carbonId = 0)
        {
            if (!TryResolve(carbonId, out var data, out var config,
                            out int cId, out _)) return;
            // GetRSLabel resolves the carbon again. Passing the resolved id keeps the default 0
            // call labelling the same carbon.
            string text = GetRSLabel(cId);
            // An existing label is hidden instead of destroyed, so a stale R or S never stays
            // visible after the geometry becomes undecidable.
            if (text == null) { HideRSLabel(cId); return; }
            if (!TryGetAtom(data, cId, out var centre)) return;

            // Colour and size are reapplied on every call, so Inspector changes show up when a
            // cached label is reused.
            var tmp = GetOrCreateLabel(centre, cId);
            tmp.text = text;
            tmp.color = labelColor;
            tmp.fontSize = labelFontSize;
            tmp.gameObject.SetActive(true);
        }

        /// <summary>对目前分子所有手性碳各掛一塊 R/S 標籤。</summary>
        public void ShowAllRSLabels()
        {
            // Resolving with id 0 only confirms that the active molecule has chiral data before
            // iterating it.
            if (!TryResolve(0, out var data, out _, out _, out _)) return;
            // 先快照 Key，避免邊遍歷邊建立（雖然這裡不改集合，保留習慣）
            foreach (int id in new List<int>(data.chiralCarbons.Keys))
                ShowRSLabel(id);
        }

        public void HideRSLabel(int carbonId)
        {
            // Unlike ClearRSLabels, this keeps the object in the cache so a later ShowRSLabel can
            // reactivate it.
            if (_rsLabels.TryGetValue(carbonId, out var tmp) && tmp != null)
                tmp.gameObject.SetActive(false);
        }

        public void ClearRSLabels()
        {
            // Destroys every label object and empties the cache, so the next ShowRSLabel builds or
            // finds a fresh one.
            foreach (var kvp in _rsLabels)
                if (kvp.Value != null) Destroy(kvp.Value.gameObject);
            _rsLabels.Clear();
        }

        TextMeshPro GetOrCreateLabel(Transform atom, int carbonId)
        {
            // The cache is keyed by carbon id; an entry whose object was destroyed compares equal
            // to null in Unity and falls through to a lookup.
            if (_rsLabels.TryGetValue(carbonId, out var cached) && cached != null)
                return cached;

            // 重用上一輪殘留，避免重複生成
            var existing = atom.Find(LabelObjectName);
            // A child with the reserved name may still exist on the atom after the cache was
            // emptied, so it is reused instead of adding a second label.
            var tmp = existing != null ? existing.GetComponent<TextMeshPro>() : null;
            if (tmp == null)
            {
                var go = new GameObject(LabelObjectName);
                go.layer = atom.gameObject.layer;
                go.transform.SetParent(atom, false);
                tmp = go.AddComponent<TextMeshPro>();
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.rectTransform.sizeDelta = new Vector2(1f, 1f);
                // The camera component is attached only when the label object is first created, so
                // changing labelFacesCamera later does not affect existing labels.
                if (labelFacesCamera)
                    go.AddComponent<FaceCamera>().targetCamera = targetCamera;
            }

            // 抵銷原子本身的縮放，並把字抬在光球上方而不是原子中心
            var s = atom.lossyScale;
            // Dividing by the atom's world scale gives the label roughly unit world scale. With a
            // lossyScale of 0.5, localScale becomes 2; the 1e-4 floor keeps a zero scale from
            // dividing by zero.
            tmp.transform.localScale = new Vector3(1f / Mathf.Max(Mathf.Abs(s.x), 1e-4f),
                                                   1f / Mathf.Max(Mathf.Abs(s.y), 1e-4f),
                                                   1f / Mathf.Max(Mathf.Abs(s.z), 1e-4f));
            // The offset is divided by the vertical scale so it stays about labelOffset in world
            // units: 0.4 with a scale of 0.5 becomes a local height of 0.8.
            tmp.transform.localPosition = Vector3.up * (labelOffset / Mathf.Max(Mathf.Abs(s.y), 1e-4f));

            _rsLabels[carbonId] = tmp;
            return tmp;
        }

        void OnEnable()
        {
            // If the reader singleton does not exist yet, subscription is retried every frame
            // until it appears.
            if (!TrySubscribe()) StartCoroutine(SubscribeWhenReady());
        }

        void OnDisable()
        {
            // Unsubscribing comes first, so a molecule load during teardown cannot restart the
            // highlights that the following calls clear.
            Unsubscribe();
            StopRoutine();
            ClearHighlights();
            ClearRSLabels();
        }

        void Update()
        {
            // Nothing is done per frame unless pulsing is on and at least one glow exists.
            if (!centerGlowPulse || _glows.Count == 0) return;
            // The factor swings between 1 − amount and 1 + amount. With 0.08 that is 0.92 to 1.08,
            // and a speed of 2.2 gives a period of about 2.86 seconds.
            float s = 1f + Mathf.Sin(Time.time * centerPulseSpeed) * centerPulseAmount;
            foreach (var (go, baseScale) in _glows)
                if (go != null) go.transform.localScale = Vector3.one * (baseScale * s);
        }

        void OnDestroy()
        {
            ClearHighlights();
            ClearRSLabels();
            // The template material outlives every glow, so it is released only when the component
            // is destroyed.
            if (_glowMat != null) Destroy(_glowMat);
        }

        /// <summary>
        /// Yields one frame per failed attempt and ends as soon as a subscription succeeds.
        /// </summary>
        System.Collections.IEnumerator SubscribeWhenReady()
        {
            while (!TrySubscribe()) yield return null;
        }

        bool TrySubscribe()
        {
            var reader = FileIOReader.Instance;
            if (reader == null) return false;
            // Removing before adding keeps the handler registered once, even when OnEnable runs
            // repeatedly.
            reader.OnMoleculeLoaded -= HandleMoleculeLoaded;
            reader.OnMoleculeLoaded += HandleMoleculeLoaded;
            _subscribed = true;
            return true;
        }

        void Unsubscribe()
        {
            // The flag avoids touching the reader when no subscription was ever made.
            if (!_subscribed) return;
            var reader = FileIOReader.Instance;
            if (reader != null) reader.OnMoleculeLoaded -= HandleMoleculeLoaded;
            _subscribed = false;
        }

        void HandleMoleculeLoaded() => ResetForNewMolecule();

        /// <summary>
        /// 直接呼叫，或等 FileIOReader 的事件。
        /// 先停掉動畫並清除高亮與標籤，再依設定自動對齊、高亮、標記。
        /// </summary>
        public void ResetForNewMolecule()
        {
            // Everything from the previous molecule is torn down before checking the new one, so a
            // molecule without chiral data is left with no leftovers.
            StopRoutine();
            ClearHighlights();
            ClearRSLabels();

            // Checking here, rather than relying on TryResolve, avoids its warning for molecules
            // that simply have no chiral carbons.
            if (!HasChiralData()) return;

            // Orient and highlight run on separate coroutines, so when both auto options are on,
            // the orient animation still completes.
            if (autoOrientOnLoad)   OrientAwayFromCamera(0);
            if (autoHighlightOnLoad) HighlightSequence(0);
            // Labels must come after HighlightSequence, because that call clears all R/S labels
            // first and would remove the ones created here.
            if (autoLabelOnLoad)    ShowAllRSLabels();
        }

        void StopRoutine()
        {
            // Both handles are nulled so later checks do not try to stop a finished coroutine.
            if (_routine != null) { StopCoroutine(_routine); _routine = null; }
            if (_orientRoutine != null) { StopCoroutine(_orientRoutine); _orientRoutine = null; }
        }

        bool HasChiralData()
        {
            var reader = FileIOReader.Instance;
            if (reader == null || reader.MoleculeDatas == null) return false;
            int i = reader.ActiveMoleculeIndex;
            if (i < 0 || i >= reader.MoleculeDatas.Length) return false;
            var data = reader.MoleculeDatas[i];
            return data?.chiralCarbons != null && data.chiralCarbons.Count > 0;
        }

        // ------------------------------------------------------------------
        // 內部
        // ------------------------------------------------------------------
        /// <summary>繞世界中的 pivot 點旋轉，=> Rotation 本身是繞原點，要自己算位移</summary>
        IEnumerator RotateAroundPivot(Transform tf, Vector3 pivot, Quaternion delta, float duration)
        {
            // Zero duration applies the whole rotation at once and clears the handle without
            // waiting a frame.
            if (duration <= 0f) { ApplyPivotRotation(tf, pivot, delta); _orientRoutine = null; yield break; }

            // The target is fixed up front, so the slerp always runs between the same two
            // orientations even if frames are uneven.
            var startRot  = tf.rotation;
            var targetRot = delta * startRot;

            // SmoothStep eases in and out, so progress is slow at both ends of the duration.
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / duration);
                var rot = Quaternion.Slerp(startRot, targetRot, k);
                // Only the change since the last frame is applied. Moving the position by that
                // same change keeps the pivot fixed while the root turns.
                var d = rot * Quaternion.Inverse(tf.rotation);
                tf.position = pivot + d * (tf.position - pivot);
                tf.rotation = rot;
                yield return null;
            }

            // The loop can stop just short of k = 1, so a final step snaps to the exact target
            // orientation and position.
            var final = targetRot * Quaternion.Inverse(tf.rotation);
            tf.position = pivot + final * (tf.position - pivot);
            tf.rotation = targetRot;
            // Clearing the handle tells OrientAwayFromCamera and StopRoutine that no rotation is
            // running.
            _orientRoutine = null;
        }

        /// <summary>
        /// Rotating the offset from the pivot together with the rotation turns the object about the
        /// pivot instead of about its own origin.
        /// </summary>
        static void ApplyPivotRotation(Transform tf, Vector3 pivot, Quaternion delta)
        {
            tf.position = pivot + delta * (tf.position - pivot);
            tf.rotation = delta * tf.rotation;
        }


        /// <summary>
        /// Entries are used by their position in the highlight order, so index 0 only matters when
        /// the centre glow is turned off.
        /// </summary>
        [Header("高亮")]
        [Tooltip("依序對應：中心碳、取代基1、2、3、4")]
        public Color[] highlightColors = new Color[]
        {
            new(1f,    0.95f, 0.30f), // 中心黃
            new(1f,    0.93f, 0.60f), // 取代基1 淡黃
            new(1f,    0.80f, 0.15f), // 取代基2
            new(1f,    0.55f, 0.10f), // 取代基3
            new(0.95f, 0.20f, 0.15f), // L₄ 紅
        };

        /// <summary>
        /// This wait also runs for atoms that could not be found, so a run with four substituents
        /// always lasts five times this value: 3.5 seconds by default.
        /// </summary>
        [Tooltip("每顆亮起後停留幾秒")]
        public float holdSeconds = 0.7f;

        /// <summary>
        /// When false, each atom's highlight is cleared before the next lights, so only one atom is
        /// marked at a time.
        /// </summary>
        [Tooltip("跑完後是否保持全部亮著；false 則逐一還原")]
        public bool keepLitAtEnd = true;

        [Header("外框")]
        [Range(0f, 10f)]
        public float outlineWidth = 2f;

        /// <summary>
        /// Lets ClearHighlights turn off exactly the outlines this component enabled; SetHighlight
        /// adds each one only once.
        /// </summary>
        readonly List<Outline> _outlines = new List<Outline>();

        // ------------------------------------------------------------------
        // 中心原子光球：主色 = 黃，其餘四顆用外框區分
        // ------------------------------------------------------------------
        [Header("中心原子光球")]
        [Tooltip("關閉則中心碳也走外框（用 highlightColors[0]），不生成光球")]
        public bool useCenterGlow = true;
        [Tooltip("中心碳的發光顏色")]
        public Color centerGlowColor = new Color(1f, 0.84f, 0.25f);
        /// <summary>
        /// Multiplies the atom's measured size from CreateCenterGlow, so 1.15 makes a sphere 15%
        /// wider than the atom.
        /// </summary>
        [Tooltip("光球相對於原子的放大倍率")]
        [Range(1f, 2.5f)] public float centerGlowScale = 1.15f;
        [Tooltip("光球不透明度；1 = 完全蓋住原子")]
        [Range(0.1f, 1f)] public float centerGlowAlpha = 0.4f;
        [Tooltip("發光強度。要真的「發光」需要專案有開 Bloom 後製，否則只會偏亮")]
        [Range(0f, 8f)] public float centerGlowIntensity = 3f;
        /// <summary>
        /// When on, Update rescales every glow each frame around its stored base scale.
        /// </summary>
        [Tooltip("光球呼吸脈動")]
        public bool centerGlowPulse = true;
        [Range(0f, 0.3f)] public float centerPulseAmount = 0.08f;
        public float centerPulseSpeed = 2.2f;

        // 每顆光球與其世界尺寸（世界尺寸反算為 localScale，跳過父物件縮放）
        readonly List<(GameObject go, float baseScale)> _glows
            = new List<(GameObject, float)>();

        // ------------------------------------------------------------------
        // R/S 文字標記
        // ------------------------------------------------------------------
        [Header("R/S 文字標記")]
        [Tooltip("文字相對中心原子往上的世界偏移。要大於光球半徑，否則字會被埋在光球裡")]
        public float labelOffset = 0.4f;
        public float labelFontSize = 1f;
        public Color labelColor = new Color(1f, 0.95f, 0.30f);

        [Tooltip("讓文字永遠面向玩家；相機沿用上面的 targetCamera")]
        public bool labelFacesCamera = true;

        [Tooltip("高亮序列跑完後自動標出 R/S")]
        public bool labelAfterHighlight = true;

        /// <summary>
        /// Label cache keyed by chiral carbon id, filled by GetOrCreateLabel and emptied by
        /// ClearRSLabels.
        /// </summary>
        readonly Dictionary<int, TextMeshPro> _rsLabels = new Dictionary<int, TextMeshPro>();

        /// <summary>
        /// This name is also used to find an existing label under an atom, so it must not match any
        /// other child of an atom.
        /// </summary>
        const string LabelObjectName = "__RSLabel";

        [Tooltip("光球材質。留空則自動建立 Standard；建議在 Inspector 指定避免打包後 shader 被剝離")]
        public Material centerGlowMaterial;

        /// <summary>
        /// Template for all glow materials, created on first use; each glow gets a copy of it.
        /// </summary>
        Material _glowMat;

        [Header("載入新分子時")]
        [Tooltip("載入完成後自動對齊視角")]
        public bool autoOrientOnLoad = false;

        [Tooltip("載入完成後自動跑一次高亮序列")]
        public bool autoHighlightOnLoad = false;

        [Tooltip("載入完成後自動標出所有手性中心的 R/S")]
        public bool autoLabelOnLoad = false;

        bool _subscribed;
        /// <summary>
        /// Set after the centre's atoms and bonds are hidden, and cleared when ClearHighlights
        /// shows the molecule again.
        /// </summary>
        bool _partHidden;

        IEnumerator HighlightRoutine(MoleculeData data, List<int> order, int centreId)
        {
            // Index i matches the colour table and whether the entry is the centre.
            for (int i = 0; i < order.Count; i++)
            {
                if (TryGetAtom(data, order[i], out var atom))
                {
                    // Past the end of the colour table, a hue is derived from the index: i = 5
                    // gives hue 0.85 at full brightness.
                    var color = i < highlightColors.Length
                                ? highlightColors[i]
                                : Color.HSVToRGB((i * 0.17f) % 1f, 0.8f, 1f);
                    // 手性中心：有光球就改用光球，外框只給 L₁–L₄
                    if (i == 0 && useCenterGlow) CreateCenterGlow(atom);
                    else                         SetHighlight(atom, color);
                }
                yield return new WaitForSeconds(holdSeconds);
                // The last atom is skipped here and cleared after the loop instead.
                if (!keepLitAtEnd && i < order.Count - 1) ClearHighlights();
            }
            if (!keepLitAtEnd) ClearHighlights();
            // The label comes after any clearing above, so it stays visible even when keepLitAtEnd
            // is false.
            if (labelAfterHighlight) ShowRSLabel(centreId);
            _routine = null;
        }

        /// <summary>
        /// Clamping keeps a misconfigured index inside the array; an empty array never reaches
        /// this, since TryResolve rejects it.
        /// </summary>
        int AwayIndex(int[] subs) => Mathf.Clamp(awaySubstituentIndex, 0, subs.Length - 1);

        void SetHighlight(Transform atom, Color color)
        {
            // The Outline component must already be on the atom; none is added here, and a missing
            // one only logs a warning.
            var outline = atom.GetComponent<Outline>();
            if (outline == null)
            {
                Debug.LogWarning($"[ChiralCenterViewer] 原子 {atom.name} 上沒有 Outline 元件。");
                return;
            }
            outline.OutlineColor = color;
            outline.OutlineWidth = outlineWidth;
            outline.enabled = true;
            // The check keeps the list free of duplicates when the same atom is highlighted twice.
            if (!_outlines.Contains(outline)) _outlines.Add(outline);
        }

        bool TryGetAtom(MoleculeData data, int atomId, out Transform atom)
        {
            atom = null;
            // Missing mappings and destroyed objects both count as not found, and each logs a
            // warning.
            if (data.atomIndexToObject == null ||
                !data.atomIndexToObject.TryGetValue(atomId, out var go) || go == null)
            {
                Debug.LogWarning($"[ChiralCenterViewer] 找不到原子 {atomId}。");
                return false;
            }
            atom = go.transform;
            return true;
        }

        bool TryResolve(int carbonId, out MoleculeData data, out MoleculeConfig config,
                        out int cId, out int[] subs)
        {
            // Every out value is reset first, so callers never see stale data when this returns
            // false.
            data = null; config = null; cId = 0; subs = null;

            var reader = FileIOReader.Instance;
            if (reader == null) return false;
            int i = reader.ActiveMoleculeIndex;
            if (reader.MoleculeDatas == null ||
                i < 0 || i >= reader.MoleculeDatas.Length) return false;

            data   = reader.MoleculeDatas[i];
            config = reader.MoleculeConfigs[i];
            if (data == null || config == null || config.molecules == null) return false;

            if (data.chiralCarbons == null || data.chiralCarbons.Count == 0)
            {
                Debug.LogWarning("[ChiralCenterViewer] 這個分子沒有 CHIRAL_CARBON 資料。");
                return false;
            }

            // Negative ids fall through to the automatic choice, the same as 0.
            if (carbonId > 0)
            {
                if (!data.chiralCarbons.TryGetValue(carbonId, out subs))
                {
                    Debug.LogWarning($"[ChiralCenterViewer] 碳 {carbonId} 不在手性碳清單中。");
                    return false;
                }
                cId = carbonId;
            }
            else
            {
                // 取字典裡任意一個：0 代表「請隨便選一個可用的」
                foreach (var kvp in data.chiralCarbons)
                {
                    // The loop stops after the first entry, so this is whichever pair the
                    // dictionary enumerates first.
                    cId = kvp.Key;
                    subs = kvp.Value;
                    break;
                }
            }

            // A carbon listed with no substituents is rejected here, so callers can safely index
            // subs.
            if (subs == null || subs.Length == 0) return false;
            return true;
        }

        void CreateCenterGlow(Transform atom)
        {
            // 原子大小取自它自己的 Renderer。
            var atomRend = atom.GetComponentInChildren<Renderer>();
            // Without a renderer there is no size to measure, so no glow is made and the centre
            // gets no highlight at all.
            if (atomRend == null) return;

            // A Unity primitive sphere has a diameter of 1, so its local scale equals its diameter
            // in the parent's units.
            var glow = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            glow.name = "CenterGlow_" + atom.name;
            glow.layer = atom.gameObject.layer;

            // The collider is removed so the glow adds no physics shape to the atom; the sphere is
            // only visual.
            var col = glow.GetComponent<Collider>();
            if (col != null) Destroy(col);

            glow.transform.SetParent(atom, false);//被綁定到原子，會跟著原子移動與旋轉
            glow.transform.localPosition = Vector3.zero;
            glow.transform.localRotation = Quaternion.identity;

            // Sphere 預設直徑 1，反算成「原子 Renderer.bounds 對角線」的放大倍率
            float atomDiag = atomRend.bounds.size.magnitude / Mathf.Sqrt(3f);
            // Only the x scale is used, so uniform scaling is assumed. A near-zero value is
            // treated as 1 to avoid dividing by zero.
            float parentScale = atom.lossyScale.x;
            if (Mathf.Abs(parentScale) < 1e-6f) parentScale = 1f;

            // The atom size is the bounds diagonal divided by √3, which equals the edge length for
            // a cube. A 0.3 cube gives 0.3, times 1.15 is 0.345, and a parent scale of 0.5 gives a
            // localScale of 0.69.
            float localScale = atomDiag * centerGlowScale / parentScale;//最後算出光球的 localScale
            glow.transform.localScale = Vector3.one * localScale;

            var mr = glow.GetComponent<MeshRenderer>();
            // A new material per glow lets ClearHighlights destroy each one without affecting the
            // template or other renderers.
            mr.material = MakeGlowMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // The computed local scale is stored as the base that the pulse multiplies each frame.
            _glows.Add((glow, localScale));
        }

        Material MakeGlowMaterial()
        {
            // The template is built once, from the assigned material or from the Standard shader,
            // and reused for every later glow.
            if (_glowMat == null)
                _glowMat = centerGlowMaterial != null
                    ? new Material(centerGlowMaterial)
                    : new Material(Shader.Find("Standard"));

            var mat = new Material(_glowMat);
            var baseCol = centerGlowColor;
            baseCol.a = centerGlowAlpha;

            // Both colour properties are checked so the same code works with pipeline shaders and
            // built-in ones; whichever exists gets the colour with its alpha.
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", baseCol); // URP/HDRP
            if (mat.HasProperty("_Color"))     mat.color = baseCol;                 // Built-in

            // 專案有開 Bloom 的話，放射光會被抓出來發光；沒開就只是自發光
            if (mat.HasProperty("_EmissionColor"))
            {
                // Emission uses the colour without alpha, scaled by the intensity, so values above
                // 1 can drive bloom where it is enabled.
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags =
                    MaterialGlobalIlluminationFlags.RealtimeEmissive;
                mat.SetColor("_EmissionColor", centerGlowColor * centerGlowIntensity);
            }

            // centerGlowAlpha 預設 <1，所以半透明管線一定要開；不支援的 shader 就略過
            if (centerGlowAlpha < 0.999f)
            {
                // Only shaders exposing the Standard-style mode property get switched to alpha
                // blending; other shaders keep their own settings.
                if (mat.HasProperty("_Mode"))
                {
                    // Fade mode with source-alpha blending, no depth writes and the transparent
                    // render queue lets the atom show through the sphere.
                    mat.SetFloat("_Mode", 2);                                  // Fade
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    mat.SetInt("_ZWrite", 0);
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
            }

            return mat;
        }
    }
}
