/*
 * Animates one vibration mode of a loaded molecule by moving each child of the molecule's atom
 * root along that mode's displacement vectors. Play saves the current child positions as the rest
 * pose and stores the mode. While playing, Update sets every child to its rest position plus a
 * sine-scaled displacement and requests a bond update. Stop writes the rest pose back. The i-th
 * child is paired with the i-th displacement, so child order must match the parsed atom order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// 負責播放分子的振動模式動畫。
    ///
    /// 動畫原理：每幀算 scale = A * sin(2π t / period)，
    /// 把 scale * displacement 疊到每個原子的靜止位置上，再透過 RequestBondUpdate()
    /// 讓鍵隨原子位置更新。
    /// </summary>
    public class VibrationPlayer : MonoBehaviour
    {
        /// <summary>全域單例存取。</summary>
        public static VibrationPlayer Instance { get; private set; }

        // ---------------------------------------------------------------------
        // Debug Helpers：方便在沒有按鈕 / 滑桿的情況下測試振動動畫
        // ---------------------------------------------------------------------

        /// <summary>
        /// [Debug] 對當前分子（FileIOReader.Instance.ActiveMoleculeIndex）
        /// 播放第一個振動模式。必須先有 .log 檔被載入過。
        /// </summary>
        public void DebugPlayFirstMode()
        {
            FileIOReader fio = FileIOReader.Instance;
            int molIdx = fio.ActiveMoleculeIndex;
            MoleculeData md = fio.MoleculeDatas[molIdx];

            if (md.vibrationModes == null || md.vibrationModes.Count == 0)
            {
                Debug.LogWarning("[VibrationPlayer] 這個分子沒有振動資料，請先載入 .log 檔");
                return;
            }

            Play(molIdx, 0);
        }

        /// <summary>[Debug] 手動停止振動、還原位置。</summary>
        public void DebugStop()
        {
            Stop();
        }

        void Awake()
        {
            // The first instance survives, and any later one destroys its whole GameObject, not
            // just this component.
            if (Instance != null)
            {
                Destroy(this.gameObject);
                return;
            }
            Instance = this;
        }

        /// <summary>
        /// 對指定分子開始播放某個振動模式。
        /// </summary>
        /// <param name="moleculeIndex">molecules 陣列 index</param>
        /// <param name="modeIndex">vibrationModes 的索引（0-based）</param>
        public void Play(int moleculeIndex, int modeIndex)
        {
            FileIOReader fio = FileIOReader.Instance;
            MoleculeData md = fio.MoleculeDatas[moleculeIndex];

            // An invalid index returns before Stop is reached, so a mode that is already playing
            // keeps running.
            if (md.vibrationModes == null || modeIndex < 0 || modeIndex >= md.vibrationModes.Count)
            {
                Debug.LogWarning($"[VibrationPlayer] 無效的模式索引 {modeIndex}");
                return;
            }

            // A mode still playing is stopped first, so the rest pose below is not a displaced one.
            if (IsPlaying) Stop();

            _moleculeIndex = moleculeIndex;
            _mode          = md.vibrationModes[modeIndex];
            _atomsRoot     = fio.MoleculeConfigs[moleculeIndex].atomsParentRoots.transform;

            // 保存當前靜止位置（同樣的原子順序）
            _basePos.Clear();
            // The rest pose is stored in local positions, which is how Update and Stop write it
            // back.
            for (int i = 0; i < _atomsRoot.childCount; i++)
                _basePos.Add(_atomsRoot.GetChild(i).localPosition);

            // 記錄當前啟用的模式
            md.activeVibrationIndex = modeIndex;

            // Restarting t at 0 makes the sine start at 0, so the first frame sits at the rest
            // pose with no jump.
            _t = 0f;
            IsPlaying = true;
        }

        /// <summary>停止振動並還原原子位置（選配）。</summary>
        public void Stop(bool restorePositions = true)
        {
            IsPlaying = false;
            // With restorePositions false the atoms stay where the last frame put them; _basePos
            // is kept either way.
            if (restorePositions && _atomsRoot != null)
            {
                int count = Mathf.Min(_atomsRoot.childCount, _basePos.Count);
                for (int i = 0; i < count; i++)
                    _atomsRoot.GetChild(i).localPosition = _basePos[i];

                FileIOReader.Instance.RequestBondUpdate();
                FileIOReader.Instance.MarkBoundsDirty();
            }
            _mode = null;
        }

        /// <summary>
        /// 振幅，乘在每個原子的位移向量上。
        /// </summary>
        public float Amplitude
        {
            // Update reads this on every frame, so a change takes effect on the next frame.
            get => _amplitude;
            set => _amplitude = value;
        }

        [SerializeField] private float _amplitude = 1.0f;
        [SerializeField] private float _period = 2.0f; // 振動週期（秒）

        /// <summary>是否正在播放振動動畫。Update 裡用來決定要不要推進狀態。</summary>
        public bool IsPlaying { get; private set; }

        int _moleculeIndex;
        VibrationMode _mode;
        Transform _atomsRoot;
        List<Vector3> _basePos = new List<Vector3>();
        float _t;

        void Update()
        {
            if (!IsPlaying || _mode == null || _atomsRoot == null)
                return;

            _t += Time.deltaTime;
            // With period 2 s and amplitude 1, scale is 1 at t = 0.5 s, 0 at 1 s and -1 at 1.5 s,
            // so atoms swing to both sides of rest.
            float w = 2f * Mathf.PI * (_t / _period);
            float envelope = Mathf.Sin(w);
            float scale = _amplitude * envelope;

            // Using the smallest of the three counts keeps indexing in bounds when the child count
            // or displacement count differs from the saved rest pose.
            int count = Mathf.Min(_atomsRoot.childCount, Mathf.Min(_basePos.Count, _mode.displacements.Count));
            for (int i = 0; i < count; i++)
            {
                _atomsRoot.GetChild(i).localPosition =
                    _basePos[i] + scale * _mode.displacements[i];
            }

            // 鍵長隨原子位置變動需要重算
            FileIOReader.Instance.RequestBondUpdate();
        }
    }
}
