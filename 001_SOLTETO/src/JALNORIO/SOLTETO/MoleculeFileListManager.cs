/*
 * Lists the .xyz files in one StreamingAssets/Symmetry subfolder in a recyclable scroll view and
 * loads the one the user picks. MoleculeFileListManager gathers file paths on enable but does not
 * fill the scroll rect at once. It waits in LateUpdate until the rect is active and two more
 * frames have passed, initializes it the first time, and only reloads it after that. Each
 * MoleculeFileCell shows a file name as chemical rich text, shares the selected path with every
 * other cell through a static field, and hands a clicked path to FileIOReader.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.IO;
using System.Collections.Generic;
using PolyAndCode.UI;

namespace JALNORIO.SOLTETO
{
    public class MoleculeFileCell : MonoBehaviour, ICell
    {
        [Header("UI References")]
        public TextMeshProUGUI fileNameText;
        public Button loadButton;

        [Header("Highlight")]
        [SerializeField] private Image background;
        /// <summary>
        /// Static, so one selection is shared by every cell in every list; null means nothing has
        /// been clicked yet.
        /// </summary>
        private static string currentSelectedPath = null;

        private string _filePath;

        // 防錯：啟動時清空按鈕上預繫的舊事件
        private void Awake()
        {
            if (loadButton != null) loadButton.onClick.RemoveAllListeners();
        }

        public void ConfigureCell(string filePath)
        {
            _filePath = filePath;
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            fileNameText.text = fileName.ToChemicalFormulaRichText(true);

            RefreshVisualOnly();

            // 每次重設內容後重新綁定，確保只綁著 Cell 本身的事件
            if (loadButton != null)
            {
                loadButton.onClick.RemoveAllListeners();
                loadButton.onClick.AddListener(OnClicked);
            }
        }

        private void OnClicked()
        {
            // The path is stored before the refresh so each cell compares itself against the new
            // selection. FindObjectsOfType returns only active cells; a hidden recycled cell picks
            // up the highlight when ConfigureCell runs again.
            currentSelectedPath = _filePath; 
            
            MoleculeFileCell[] allCells = UnityEngine.Object.FindObjectsOfType<MoleculeFileCell>();
            foreach(var cell in allCells)
            {
                cell.RefreshVisualOnly();
            }

            if (FileIOReader.Instance != null)
            {
                FileIOReader.Instance.LoadFileFromPath(_filePath);
            }
            else
            {
                Debug.LogError("[MoleculeFileCell] FileIOReader 實例遺失！");
            }
        }

        public void RefreshVisualOnly()
        {
            if (background != null)
            {
                background.color = (_filePath == currentSelectedPath)
                    ? new Color(0.2f, 0.8f, 1f, 0.35f)  
                    : new Color(1f, 1f, 1f, 0f);         
            }
        }
    }

    public class MoleculeFileListManager : MonoBehaviour, IRecyclableScrollRectDataSource
    {
        public RecyclableScrollRect recyclableScrollRect;
        /// <summary>
        /// Subfolder under StreamingAssets/Symmetry to scan, set separately for each list instance.
        /// </summary>
        public string folderName = "Achiral"; 
        
        private List<string> _filePaths = new List<string>();
        private bool _isInitialized = false;

        /// <summary>
        /// The reload is deferred: GenerateFileList sets this flag, and LateUpdate counts frames in
        /// _waitFrames before acting on it.
        /// </summary>
        private bool _pendingReload = false;
        private int _waitFrames = 0;

        private void OnEnable()
        {
            GenerateFileList();
        }

        private void LateUpdate()
        {
            if (_pendingReload && recyclableScrollRect != null && recyclableScrollRect.gameObject.activeInHierarchy)
            {
                // Frames while the scroll rect is inactive are not counted. Example: after
                // GenerateFileList, the first two active LateUpdates raise the count to 1 and 2,
                // and the third runs the reload.
                if (_waitFrames < 2) 
                {
                    _waitFrames++;
                    return;
                }

                _pendingReload = false; 
                _waitFrames = 0;
                ExecuteReload(); 
            }
        }

        public void GenerateFileList()
        {
            string folderPath = Path.Combine(Application.streamingAssetsPath, "Symmetry", folderName);
            _filePaths.Clear();
            
            if (Directory.Exists(folderPath))
            {
                // Files keep the order Directory.GetFiles returns them in, with no sorting.
                string[] files = Directory.GetFiles(folderPath, "*.xyz");
                foreach (string file in files)
                {
                    _filePaths.Add(file);
                }
            }
            else
            {
                // A missing folder logs an error and schedules no reload, although the path list
                // has already been cleared.
                Debug.LogError($"[{folderName}] 資料夾不存在: " + folderPath);
                return;
            }

            _pendingReload = true;
            _waitFrames = 0;
        }

        private void ExecuteReload()
        {
            if (recyclableScrollRect.gameObject.activeInHierarchy)
            {
                // Initialize is called once with this manager as the data source; every later
                // reload calls ReloadData instead.
                if (!_isInitialized)
                {
                    recyclableScrollRect.Initialize(this);
                    _isInitialized = true;
                }
                else
                {
                    recyclableScrollRect.ReloadData();
                }
            }
        }

        public int GetItemCount()
        {
            return _filePaths.Count;
        }

        public void SetCell(ICell cell, int index)
        {
            MoleculeFileCell item = cell as MoleculeFileCell;
            if (item != null)
            {
                item.ConfigureCell(_filePaths[index]);
            }
        }
    }
}
