/*
 * Classifies each molecule file in a folder, one at a time, and writes their point group symbols
 * to JSON. RunBatchClassify queues the top-level files, subscribes to FileIOReader's load event
 * and calls LoadNext. Each load raises the event, and OnOneMoleculeLoaded classifies the active
 * molecule, records it and calls LoadNext again, so files are handled strictly in sequence. Once
 * the queue is empty, the handler is unsubscribed and the results are logged and saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class PointGroupBatchClassifier : MonoBehaviour
    {
        [Tooltip("放分子檔案的資料夾")]
        public string folderPath = "Assets/StreamingAssets/PointGroup";

        [HideInInspector]
        public List<ClassifyResult> Results = new();

        /// <summary>
        /// Set by LoadNext and read by the load handler to name the result entry, linking each
        /// event to the file that produced it.
        /// </summary>
        private string _currentFullPath;
        private Queue<string> _pendingFiles = new();

        [ContextMenu("Run Batch Classify")]
        public void RunBatchClassify()
        {
            Results.Clear();
            _pendingFiles.Clear();

            if (!Directory.Exists(folderPath))
            {
                Debug.LogError("[BatchClassify] 資料夾不存在: " + folderPath);
                return;
            }

            foreach (var file in Directory.GetFiles(folderPath, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Unity .meta sidecar files are skipped. Subdirectories are not searched.
                if (file.EndsWith(".meta")) continue;
                _pendingFiles.Enqueue(file);
            }

            Debug.Log($"[BatchClassify] 共 {_pendingFiles.Count} 個檔案待處理");

            // Subscribed before the first load, so the first event is caught.
            FileIOReader.Instance.OnMoleculeLoaded += OnOneMoleculeLoaded;
            LoadNext();
        }

        private void LoadNext()
        {
            // An empty folder comes straight here: the handler is unsubscribed and a file with an
            // empty list is written.
            if (_pendingFiles.Count == 0)
            {
                FileIOReader.Instance.OnMoleculeLoaded -= OnOneMoleculeLoaded;
                Debug.Log("[BatchClassify] 全部跑完！");
                PrintResults();
                return;
            }

            _currentFullPath = _pendingFiles.Dequeue();
            FileIOReader.Instance.LoadFileFromPath(_currentFullPath);
        }

        private void OnOneMoleculeLoaded()
        {
            // Treats the molecule at ActiveMoleculeIndex as the one that just loaded.
            var data = FileIOReader.Instance.MoleculeDatas[FileIOReader.Instance.ActiveMoleculeIndex];

            PointGroup pt = new PointGroup();
            pt.Setup(data);
            // The symbol is identified with a tolerance of 0.05.
            PointGroup.Symbol symbol = pt.IdentifyPointGroupSymbol(0.05);

            Results.Add(new ClassifyResult
            {
                fileName = Path.GetFileName(_currentFullPath),
                filePath = _currentFullPath.Replace('\\', '/'),
                symbol = symbol.ToString()
            });

            Debug.Log($"[BatchClassify] {_currentFullPath} → {symbol}");

            LoadNext();
        }

        private void PrintResults()
        {
            foreach (var r in Results)
            {
                Debug.Log($"  {r.fileName} : {r.symbol}");
            }
            SaveResultsToJson();
        }

        [Serializable]
        public struct ClassifyResult
        {
            public string fileName;
            public string filePath;
            public string symbol;
        }
        [Serializable]
        class ResultsWrapper
        {
            public List<ClassifyResult> items;
        }
        void SaveResultsToJson()
        {
            var wrapper = new ResultsWrapper { items = Results };
            string json = JsonUtility.ToJson(wrapper, true);

            // Written under Application.dataPath, replacing the previous run's file.
            string outPath = Path.Combine(Application.dataPath, "BatchClassifyResults.json");
            File.WriteAllText(outPath, json);

            Debug.Log("[BatchClassify] 已存檔到: " + outPath);
        }

    }
}
