/*
 * Opens a multi-select file dialog and hands each chosen structure file to FileIOReader for
 * loading. Start limits the dialog to .xyz, .cif and .pdb filters and applies the excluded
 * extensions. OpenFileBrowser starts the coroutine that waits for the dialog to close, and only a
 * successful close passes the chosen paths on.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class FileBrowserManager : MonoBehaviour
    {
        public static FileBrowserManager Instance { get; private set; }

        void Awake()
        {
            // A second instance destroys its own object, so the first survives scene loads as the
            // only Instance.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }

        void Start()
        {
            // 注意：filter Limit "*.xyz"/"*.cif"/"*.pdb"
            // only these file type you able to load
            SimpleFileBrowser.FileBrowser.SetFilters(true,
                new SimpleFileBrowser.FileBrowser.Filter("XYZ Files", ".xyz"),
                new SimpleFileBrowser.FileBrowser.Filter("CIF Files", ".cif"),
                new SimpleFileBrowser.FileBrowser.Filter("PDB Files", ".pdb"));
            SimpleFileBrowser.FileBrowser.SetDefaultFilter(".*");
            SimpleFileBrowser.FileBrowser.SetExcludedExtensions(GameDefinition.EXCLUDED_EXTS);
        }

        IEnumerator ShowLoadDialogCoroutine()
        {
            // 這是一個協程回呼，無法直接回傳
            // 使用 FileBrowser.WaitForLoadDialog 函數開啟瀏覽視窗，它會回傳一個 Coroutine object
            yield return SimpleFileBrowser.FileBrowser.WaitForLoadDialog(
                SimpleFileBrowser.FileBrowser.PickMode.Files, // 檔案存取模式
                true,       // 允許多重選取
                null,       // 初始目錄，預設：UserPath
                null,       // 初始檔名，預設：null
                "Select Files", // 開啟視窗標題
                "Load"      // 確認按鈕文字
            );
            Debug.Log(SimpleFileBrowser.FileBrowser.Success);
            // Success is false when the dialog is cancelled, so a cancelled dialog loads nothing.
            if (SimpleFileBrowser.FileBrowser.Success)
            {
                // 確認瀏覽視窗是否有成功選取檔案
                OnFilesSelected(SimpleFileBrowser.FileBrowser.Result);
            }
        }

        void OnFilesSelected(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
            {
                Debug.LogWarning("沒有選擇任何檔案");
                return;
            }

            // Paths load one after another in the dialog's order. An unsupported path is logged
            // and skipped without stopping the rest.
            foreach (var path in filePaths)
            {
                if (!IsSupportedStructureFile(path))
                {
                    Debug.LogWarning("不支援的檔案格式：" + path + "（只接受 .xyz、.cif 與 .pdb）");
                    continue;
                }
                Debug.Log("使用者選擇檔案: " + path);
                FileIOReader.Instance.LoadFileFromPath(path);
            }
        }

        /// <summary>
        /// Compares the extension case-insensitively, so "Cell.CIF" passes. A path with no
        /// extension fails, as does a null or whitespace path.
        /// </summary>
        static bool IsSupportedStructureFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string ext = System.IO.Path.GetExtension(path)?.ToLowerInvariant();
            return string.Equals(ext, ".xyz", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".cif", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".pdb", System.StringComparison.OrdinalIgnoreCase);
        }

        public void OpenFileBrowser()
        {
            // Must be called on an active object, since the dialog runs as a coroutine of this
            // component.
            StartCoroutine(ShowLoadDialogCoroutine());
        }
    }
}
