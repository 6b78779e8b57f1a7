/*
 * Scales the active molecule from one shared slider and keeps a separate factor for each molecule
 * index. Slider moves go through OnSliderChanged and code calls through SetScale, which clamps;
 * both end in ApplyToMolecule. That method multiplies the cached original localScale and shifts
 * the molecule so its atom centroid stays fixed. Update polls the active index and refreshes the
 * label and slider when it changes. HandleMoleculeLoaded is subscribed to OnMoleculeLoaded,
 * retrying each frame until FileIOReader exists, and re-applies or resets the factor for a freshly
 * loaded molecule.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Shared (canvas-level) control that scales the currently ACTIVE molecule.
    ///
    /// Design:
    /// - Only the molecule matching FileIOReader.ActiveMoleculeIndex is ever modified.
    /// - Exactly one slider; the managed index is resolved from data at call time.
    ///   When the active molecule changes, the slider is re-synced from that
    ///   molecule's stored scale.
    /// - The scale factor is multiplicative; UI "reset" sets it to 1.
    /// </summary>
    public class MoleculeScaleController : MonoBehaviour
    {
        [Header("UI")]
        public Slider moleculeScaleSlider;
        [Tooltip("顯示倍率的文字，例如 \"1.25x\"；可留空")]
        public TextMeshProUGUI valueLabel;

        [Header("範圍")]
        [Tooltip("最小倍率")]
        public float minScale = 0.3f;
        [Tooltip("最大倍率")]
        public float maxScale = 3f;
        [Tooltip("勾選＝Slider 用對數映射。縮放的感知是乘法的：0.5→1 與 1→2 感覺上是同樣幅度，線性映射會讓小倍率那端很難調。")]
        public bool logarithmicSlider = true;

        [Header("行為")]
        [Tooltip("載入新分子時把倍率重設為 1")]
        public bool resetOnMoleculeLoad = true;

        /// <summary>
        /// A molecule index with no entry is treated as factor 1.
        /// </summary>
        private readonly Dictionary<int, float> _scaleByMolecule = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by molecule transform; entries whose transform was destroyed are pruned on each
        /// load.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> _baseScales = new Dictionary<Transform, Vector3>();

        /// <summary>
        /// Set while code writes the slider value, so OnSliderChanged ignores that echo.
        /// </summary>
        private bool _suppressCallback;
        private bool _subscribed;
        /// <summary>
        /// Starts at -1, so the first Update that sees a valid index triggers a refresh.
        /// </summary>
        private int _lastIndex = -1;

        public float CurrentScale => GetScaleFor(ActiveIndex);

        /// <summary>
        /// Yields -1 when FileIOReader or its MoleculeConfigs is missing or the index is out of
        /// range; every caller treats a negative value as "do nothing".
        /// </summary>
        private int ActiveIndex
        {
            get
            {
                var fr = FileIOReader.Instance;
                if (fr == null || fr.MoleculeConfigs == null) return -1;
                int idx = fr.ActiveMoleculeIndex;
                if (idx < 0 || idx >= fr.MoleculeConfigs.Length) return -1;
                return idx;
            }
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        void OnEnable()
        {
            if (moleculeScaleSlider != null)
            {
                // The slider always spans 0 to 1; SliderToScale and ScaleToSlider convert to and
                // from minScale and maxScale.
                moleculeScaleSlider.minValue = 0f;
                moleculeScaleSlider.maxValue = 1f;
                // Removing before adding prevents a second registration when the component is
                // enabled again.
                moleculeScaleSlider.onValueChanged.RemoveListener(OnSliderChanged);
                moleculeScaleSlider.onValueChanged.AddListener(OnSliderChanged);
            }

            if (!TrySubscribe())
                StartCoroutine(SubscribeWhenReady());
        }

        void Update()
        {
            // Poll the active index and re-sync the UI when it changes.
            int idx = ActiveIndex;
            if (idx == _lastIndex) return;
            _lastIndex = idx;
            RefreshForActiveMolecule();
        }

        void OnDisable()
        {
            if (moleculeScaleSlider != null)
                moleculeScaleSlider.onValueChanged.RemoveListener(OnSliderChanged);

            if (_subscribed)
            {
                var fr = FileIOReader.Instance;
                if (fr != null) fr.OnMoleculeLoaded -= HandleMoleculeLoaded;
                _subscribed = false;
            }
        }

        System.Collections.IEnumerator SubscribeWhenReady()
        {
            while (!TrySubscribe())
                yield return null;
        }

        bool TrySubscribe()
        {
            var fr = FileIOReader.Instance;
            if (fr == null) return false;
            // Remove-then-add keeps repeated subscription attempts from stacking handlers.
            fr.OnMoleculeLoaded -= HandleMoleculeLoaded;
            fr.OnMoleculeLoaded += HandleMoleculeLoaded;
            _subscribed = true;
            return true;
        }

        void HandleMoleculeLoaded()
        {
            int idx = ActiveIndex;
            // With resetOnMoleculeLoad set, the stored factor becomes 1 before it is re-applied;
            // otherwise the previous factor is applied to the new objects.
            if (idx < 0) return;

            // Drop any cached entries whose transform has been destroyed.
            PruneDestroyedBaseScales();

            if (resetOnMoleculeLoad)
                _scaleByMolecule[idx] = 1f;

            // Re-apply the stored scale to the fresh molecule.
            SetScale(GetScaleFor(idx));
        }

        void PruneDestroyedBaseScales()
        {
            var dead = new List<Transform>();
            foreach (var kv in _baseScales)
                if (kv.Key == null) dead.Add(kv.Key);
            foreach (var t in dead) _baseScales.Remove(t);
        }

        // ------------------------------------------------------------------
        // Scaling (applies to ACTIVE molecule only)
        // ------------------------------------------------------------------

        public void SetScale(float scale)
        {
            int idx = ActiveIndex;
            if (idx < 0) return;

            // Out-of-range input is clamped, so 5 with a maxScale of 3 becomes 3.
            scale = Mathf.Clamp(scale, minScale, maxScale);
            _scaleByMolecule[idx] = scale;
            ApplyToMolecule(scale);
            UpdateLabel(scale);
            SyncSliderTo(scale);
        }

        public void ResetScale()
        {
            SetScale(1f);
        }

        /// <summary>Call after switching active molecule to re-sync the slider UI.</summary>
        public void RefreshForActiveMolecule()
        {
            int idx = ActiveIndex;
            if (idx < 0) return;

            float scale = GetScaleFor(idx);
            UpdateLabel(scale);
            SyncSliderTo(scale);
        }

        // ------------------------------------------------------------------
        // Slider <-> scale mapping
        // ------------------------------------------------------------------

        void OnSliderChanged(float v)
        {
            if (_suppressCallback) return;

            int idx = ActiveIndex;
            if (idx < 0) return;

            // For t in 0 to 1, SliderToScale already lands between minScale and maxScale, so no
            // clamp is applied here.
            float scale = SliderToScale(v);
            _scaleByMolecule[idx] = scale;
            ApplyToMolecule(scale);
            UpdateLabel(scale);
            // Don't write back to the slider here — it's already where the user put it.
        }

        void SyncSliderTo(float scale)
        {
            if (moleculeScaleSlider == null) return;
            _suppressCallback = true;
            moleculeScaleSlider.value = ScaleToSlider(scale);
            _suppressCallback = false;
        }

        float SliderToScale(float t)
        {
            // With min 0.3 and max 3, t = 0.5 gives exp((ln 0.3 + ln 3) / 2) ≈ 0.95 in log mode,
            // against 1.65 with a linear mapping.
            if (!logarithmicSlider) return Mathf.Lerp(minScale, maxScale, t);
            return Mathf.Exp(Mathf.Lerp(Mathf.Log(minScale), Mathf.Log(maxScale), t));
        }

        float ScaleToSlider(float s)
        {
            if (logarithmicSlider)
            {
                float lmin = Mathf.Log(minScale);
                float lmax = Mathf.Log(maxScale);
                // Max(s, 0.0001) keeps Log away from zero and negative input, and InverseLerp
                // clamps the result to 0 to 1.
                return Mathf.InverseLerp(lmin, lmax, Mathf.Log(Mathf.Max(s, 0.0001f)));
            }
            return Mathf.InverseLerp(minScale, maxScale, s);
        }

        float GetScaleFor(int idx)
        {
            if (idx < 0) return 1f;
            return _scaleByMolecule.TryGetValue(idx, out float v) ? v : 1f;
        }

        void UpdateLabel(float scale)
        {
            if (valueLabel != null) valueLabel.text = $"{scale:F2}x";
        }

        // ------------------------------------------------------------------
        // Core: scale one molecule in place
        // ------------------------------------------------------------------

        void ApplyToMolecule(float scale)
        {
            int idx = ActiveIndex;
            if (idx < 0) return;

            MoleculeConfig config = FileIOReader.Instance.MoleculeConfigs[idx];
            // With no config or molecules object nothing moves, though callers have already stored
            // the factor.
            if (config == null || config.molecules == null) return;

            Transform molecule = config.molecules.transform;

            // Lazy-cache the original scale so we can recompute from it — repeated
            // multiplication would drift.
            if (!_baseScales.TryGetValue(molecule, out Vector3 baseScale))
            {
                // The first localScale seen is cached, and each factor is applied to it, so base 2
                // at factor 1.5 gives 3 rather than a compounded value.
                baseScale = molecule.localScale;
                _baseScales[molecule] = baseScale;
            }

            // Keep world position anchored at this molecule's atom centroid.
            Vector3 worldBefore = ComputeWorldCentroid(config.atomsParentRoots);

            // Before and after this change, the centroid of the atoms is measured, and the
            // difference is added back to the position. For example, if the centroid moves from
            // (1,0,0) to (1.5,0,0), the molecule shifts by (-0.5,0,0).
            molecule.localScale = baseScale * scale;

            Vector3 worldAfter = ComputeWorldCentroid(config.atomsParentRoots);
            molecule.position += worldBefore - worldAfter;

            SyncGhostScale(config, molecule);
        }

        void SyncGhostScale(MoleculeConfig config, Transform src)
        {
            // Skipped when there is no ghost mirror.
            if (config.ghostMirror == null) return;
            // Copy the world (lossy) scale onto the ghost mirror.
            config.ghostMirror.transform.localScale = src.lossyScale;
        }

        /// <summary>
        /// Averages the world positions of the direct children only; with no children it returns
        /// the root's position, and a null root gives Vector3.zero.
        /// </summary>
        Vector3 ComputeWorldCentroid(GameObject atomsRoot)
        {
            if (atomsRoot == null) return Vector3.zero;
            Transform t = atomsRoot.transform;
            if (t.childCount == 0) return t.position;

            Vector3 sum = Vector3.zero;
            for (int i = 0; i < t.childCount; i++) sum += t.GetChild(i).position;
            return sum / t.childCount;
        }
    }
}
