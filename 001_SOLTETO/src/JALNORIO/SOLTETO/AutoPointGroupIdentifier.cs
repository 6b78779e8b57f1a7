/*
 * Listens for the FileIOReader singleton's molecule-loaded event and, each time it fires, finds
 * the point group of the active molecule and sends that group's symmetry operations to the
 * right-panel list. OnEnable tries to subscribe at once; if the reader singleton does not exist
 * yet, a coroutine retries every frame until it does. Identify builds a fresh PointGroup from the
 * molecule at ActiveMoleculeIndex, gets its symbol and looks that symbol up in SymmetryClassTable.
 * CurrentSymbol and HasResult are exposed for other scripts to read.
 */
using System.Collections;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class AutoPointGroupIdentifier : MonoBehaviour
    {
        [Header("Right Panel")]
        [Tooltip("與 PointGroupListDataSource 指向同一支即可")]
        public OperationListDataSource operationListDataSource;

        [Header("Options")]
        [Tooltip("判定結果輸出到 Console")]
        public bool verboseLog = true;

        // ===== 判定結果(給其他腳本讀取) =====
        public PointGroup.Symbol CurrentSymbol { get; private set; }
        public string CurrentSymbolText => CurrentSymbol.ToString();
        /// <summary>
        /// Identify clears this at its start and sets it only after the symbol's table entry is
        /// found and shown, while CurrentSymbol is updated even when that lookup fails.
        /// </summary>
        public bool HasResult { get; private set; }

        /// <summary>
        /// OnDisable detaches only after a subscription has really succeeded.
        /// </summary>
        private bool _subscribed = false;

        private void OnEnable()
        {
            if (!TrySubscribe())
            {
                StartCoroutine(SubscribeWhenReady());
            }
        }

        private void OnDisable()
        {
            if (!_subscribed)
            {
                return;
            }

            FileIOReader reader = FileIOReader.Instance;

            if (reader != null)
            {
                reader.OnMoleculeLoaded -= HandleMoleculeLoaded;
            }

            _subscribed = false;
        }

        private IEnumerator SubscribeWhenReady()
        {
            while (!TrySubscribe())
            {
                yield return null;
            }
        }

        private bool TrySubscribe()
        {
            FileIOReader reader = FileIOReader.Instance;

            if (reader == null)
            {
                return false;
            }

            // Removing before adding leaves exactly one handler on the event, however many times
            // TrySubscribe runs for this instance.
            reader.OnMoleculeLoaded -= HandleMoleculeLoaded;
            reader.OnMoleculeLoaded += HandleMoleculeLoaded;
            _subscribed = true;
            return true;
        }

        /// <summary>
        /// If the event fires twice in the same frame, only the first call runs Identify.
        /// </summary>
        private int _lastHandledFrame = -1; // 防同幀重複

        private void HandleMoleculeLoaded()
        {
            if (Time.frameCount == _lastHandledFrame)
            {
                return;
            }

            _lastHandledFrame = Time.frameCount;
            Identify();
        }

        public void Identify()
        {
            HasResult = false;

            FileIOReader reader = FileIOReader.Instance;

            if (reader == null || operationListDataSource == null)
            {
                return;
            }

            int moleculeIndex = reader.ActiveMoleculeIndex;

            // The index must fall inside the array, so with two molecules only indexes 0 and 1
            // pass and index 2 logs a warning.
            if (reader.MoleculeDatas == null ||
                moleculeIndex < 0 ||
                moleculeIndex >= reader.MoleculeDatas.Length)
            {
                Debug.LogWarning($"[AutoPointGroupIdentifier] 分子索引 {moleculeIndex} 超出範圍。");
                return;
            }

            MoleculeData targetMolecule = reader.MoleculeDatas[moleculeIndex];

            if (targetMolecule == null)
            {
                return;
            }

            PointGroup pg = new PointGroup();
            pg.Setup(targetMolecule);

            PointGroup.Symbol sym = pg.IdentifyPointGroupSymbol(0.05);
            CurrentSymbol = sym;

            // A symbol with no entry in the table leaves HasResult false and does not touch the
            // operation list.
            if (pg.SymmetryClassTable.TryGetValue(sym,
                out var dict))
            {
                operationListDataSource.ShowOperations(dict, pg.CenterOfMass);
                HasResult = true;

                if (verboseLog)
                {
                    Debug.Log($"[AutoPointGroupIdentifier] 分子 {moleculeIndex} 點群 = {sym}");
                }
            }
            else
            {
                Debug.LogWarning($"[AutoPointGroupIdentifier] 找不到 SymmetryClassTable: {sym}");
            }
        }
    }
}
