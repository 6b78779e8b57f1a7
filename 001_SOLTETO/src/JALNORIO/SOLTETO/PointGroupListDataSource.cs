/*
 * Drives a recycled scroll list of molecules grouped by category, and fills the operation panel
 * when a molecule loads. Start turns the catalog into sorted categories, flattens them into
 * displayRows and asks the scroll rect to reload; the scroll rect then calls GetItemCount and
 * SetCell, and SetCell wires each cell's clicks back here. A header click toggles its category and
 * rebuilds the rows, while an item click maps the stored path into StreamingAssets and asks
 * FileIOReader to load it. When FileIOReader raises OnMoleculeLoaded, the active molecule's point
 * group is identified and its operations are passed to operationListDataSource.
 */
using PolyAndCode.UI;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class PointGroupListDataSource : MonoBehaviour, IRecyclableScrollRectDataSource
    {
        [Header("Recycler")]
        public RecyclableScrollRect scrollRect;

        [Header("Data")]
        public PointGroupCatalogSO catalog;

        [Header("Right Panel")]
        public OperationListDataSource operationListDataSource;

        /// <summary>
        /// categories holds the expansion state; displayRows is derived from it and must be rebuilt
        /// after any change, because the scroll rect indexes displayRows directly.
        /// </summary>
        private List<CategoryData> categories = new List<CategoryData>();
        private List<RowData> displayRows = new List<RowData>();

        private string ExtractSymbol(string label)
        {
            // Keeps the text before the first em dash, trimmed; for example "C2v — water" gives
            // "C2v", and a label with no dash is trimmed whole.
            int idx = label.IndexOf('—');
            return (idx >= 0 ? label.Substring(0, idx) : label).Trim();
        }

        private int GetSymbolOrder(string label)
        {
            string symbol = ExtractSymbol(label);
            // Strips rich-text tags so that "C<sub>2v</sub>" becomes "C2v" before it is looked up
            // in SYMBOLORDER.
            symbol = Regex.Replace(symbol, @"<.*?>", "");
            int order = System.Array.IndexOf(GameDefinition.SYMBOLORDER, ExtractSymbol(symbol));
            // Symbols not found in SYMBOLORDER get int.MaxValue, so they sort after every listed
            // symbol.
            return order >= 0 ? order : int.MaxValue;
        }

        private int GetCategoryOrder(string categoryTitle)
        {
            // Titles missing from CATEGORYORDER return int.MaxValue and fall to the end, where
            // LoadCategories orders them by title.
            for (int i = 0; i < GameDefinition.CATEGORYORDER.Length; i++)
                if (GameDefinition.CATEGORYORDER[i] == categoryTitle) return i;
            return int.MaxValue;
        }

        private int ExtractLeadingNumber(string label)
        {
            // Takes the first run of digits anywhere in the label, not only at its start, so "C12
            // — x" gives 12 and a label with no digits gives 0; a digit run beyond int range makes
            // int.Parse throw.
            var m = Regex.Match(label, @"\d+");
            return m.Success ? int.Parse(m.Value) : 0;
        }
        // ===== 生命週期 =====

        private void Start()
        {
            // DataSource must be set before ReloadData, because the reload calls GetItemCount and
            // SetCell on it.
            scrollRect.DataSource = this;
            // LoadCategories leaves isExpanded false, so the first reload shows only header rows.
            categories = LoadCategories();
            RebuildDisplayRows();
            scrollRect.ReloadData();
        }
        private void OnEnable()
        {
            // FileIOReader.Awake 可能跟這個元件的 OnEnable 同一幀跑；
            // 萬一還沒就緒，下一幀重試。正常情況第一次就會成功。
            if (!TrySubscribe())
                StartCoroutine(SubscribeWhenReady());
        }
        private void OnDisable()
        {
            // 用「當前」Instance 退訂，避免單例物件已被銷毀時還呼叫它。
            var reader = FileIOReader.Instance;
            if (reader != null)
                reader.OnMoleculeLoaded -= HandleMoleculeLoadedForOperations;
        }
        private IEnumerator SubscribeWhenReady()
        {
            // Retries once per frame until FileIOReader.Instance exists and the subscription
            // succeeds.
            while (!TrySubscribe())
                yield return null;
        }
        private bool TrySubscribe()
        {
            FileIOReader reader = FileIOReader.Instance;
            if (reader == null) return false;
            // Removing before adding keeps a single subscription even when TrySubscribe runs
            // again, so the handler never runs twice for one load.
            reader.OnMoleculeLoaded -= HandleMoleculeLoadedForOperations;
            reader.OnMoleculeLoaded += HandleMoleculeLoadedForOperations;
            return true;
        }
        // ===== 顯示行序列 =====

        private void RebuildDisplayRows()
        {
            displayRows.Clear();
            for (int ci = 0; ci < categories.Count; ci++)
            {
                displayRows.Add(new RowData
                {
                    type = RowType.Header,
                    label = categories[ci].title,
                    categoryIndex = ci,
                    isExpanded = categories[ci].isExpanded
                });

                // A collapsed category adds only its header row; an expanded one adds one Item row
                // per molecule, in its sorted order.
                if (categories[ci].isExpanded)
                    foreach (var item in categories[ci].items)
                        displayRows.Add(new RowData
                        {
                            type = RowType.Item,
                            label = item.label,
                            filePath = item.filePath,
                            categoryIndex = ci
                        });
            }
        }

        // ===== 點擊事件 =====

        private void OnHeaderClicked(RowData row)
        {
            // categoryIndex was recorded by RebuildDisplayRows as an index into categories, so it
            // stays valid as long as categories is not reloaded.
            categories[row.categoryIndex].isExpanded = !categories[row.categoryIndex].isExpanded;
            // Toggling alone shows nothing until displayRows is rebuilt and the scroll rect
            // reloads.
            RebuildDisplayRows();
            scrollRect.ReloadData();
        }

        private void OnItemClicked(RowData row)
        {
            Debug.Log("[DEBUG] 點擊項目，收到的 filePath = '" + row.filePath + "'");

            // Items with no path stop here with a warning, and nothing is loaded.
            if (string.IsNullOrEmpty(row.filePath))
            {
                Debug.LogWarning("[PointGroupListDataSource] 這個項目沒有 filePath: " + row.label);
                return;
            }

            string resolvedPath = ResolveStreamingPath(row.filePath);
            Debug.Log($"[DEBUG] 實際讀取路徑 = '{resolvedPath}', 存在={File.Exists(resolvedPath)}");

            FileIOReader.Instance.LoadFileFromPath(resolvedPath);
        }

        // 把建置時記下的絕對路徑換成當前機器的 StreamingAssets 路徑。
        private string ResolveStreamingPath(string stored)
        {
            // 1. 統一成 '/'
            string normalized = stored.Replace("\\", "/");

            // 2. 找到 StreamingAssets/ 這個關鍵字
            const string marker = "StreamingAssets/";
            // Uses the first occurrence, matched case-sensitively; for example
            // "C:\Build\StreamingAssets\mol\h2o.xyz" becomes "mol/h2o.xyz" before it is joined to
            // this machine's streamingAssetsPath.
            int idx = normalized.IndexOf(marker);

            // 取 StreamingAssets/ 之後的相對部分；沒找到就當成本來就是相對路徑
            string relative = idx >= 0
                ? normalized.Substring(idx + marker.Length)
                : normalized;

            // 3. 組合實際路徑（IO.Path.Combine 保證用對平台分隔符）
            return Path.Combine(Application.streamingAssetsPath, relative);
        }

        private void HandleMoleculeLoadedForOperations()
        {
            var reader = FileIOReader.Instance;

            // With no molecule array or an out-of-range active index, the method returns and the
            // right panel is left unchanged.
            int activeIndex = reader.ActiveMoleculeIndex;
            if (reader.MoleculeDatas == null ||
                activeIndex < 0 ||
                activeIndex >= reader.MoleculeDatas.Length)
                return;

            MoleculeData data = reader.MoleculeDatas[activeIndex];
            if (data == null) return;

            var analysis = new PointGroup();
            analysis.Setup(data);
            PointGroup.Symbol symbol = analysis.IdentifyPointGroupSymbol(0.05);

            // PointGroup 把「對稱類型 → 操作清單」存在這個 Dictionary 裡
            // （public Dictionary<Symbol, Dictionary<string, List<SymmetryElement>>> SymmetryClassTable）
            if (analysis.SymmetryClassTable.TryGetValue(
                    symbol, out var elements))
            {
                // The panel gets this symbol's element table together with the center of mass from
                // the same analysis.
                operationListDataSource.ShowOperations(elements, analysis.CenterOfMass);
                Debug.Log($"[PointGroupListDataSource] 分子 {activeIndex} 點群 = {symbol}"); 
            }
            else
            {
                // 查不到對應的操作清單 → 清空右邊
                Debug.LogWarning($"[PointGroupListDataSource] 找不到 SymmetryClassTable: {symbol.ToString()}");
                operationListDataSource.ShowOperations(new Dictionary<string, List<PointGroup.SymmetryElement>>(), Vector3.zero);
            }
        }
        // ===== Data Source =====

        public int GetItemCount() => displayRows.Count;

        public void SetCell(ICell cell, int index)
        {
            // index comes from the scroll rect within 0 to GetItemCount() - 1, and both click
            // handlers are passed whatever the row type.
            RowData row = displayRows[index];
            (cell as PointGroupCell).ConfigureCell(
                row,
                OnHeaderClicked,
                OnItemClicked
            );
        }

        // ===== 載入與排序 =====

        private List<CategoryData> LoadCategories()
        {
            // A missing catalog yields an empty list, which leaves the scroll list empty.
            var result = new List<CategoryData>();
            if (catalog == null || catalog.categories == null)
            {
                Debug.LogWarning("[PointGroupListDataSource] catalog 未指定");
                return result;
            }

            // Categories are ordered by their position in CATEGORYORDER, and ties, including all
            // unlisted titles, are ordered by title.
            foreach (var catEntry in catalog.categories
                .OrderBy(cat => GetCategoryOrder(cat.categoryTitle))
                .ThenBy(cat => cat.categoryTitle))
            {
                var items = new List<MoleculeRowInfo>();
                // Molecules sort by symbol position, then by the first number in the label, then
                // by label text; for example, two unlisted labels "X10" and "X9" come out as X9
                // then X10 rather than in text order.
                foreach (var molEntry in catEntry.molecules
                    .OrderBy(m => GetSymbolOrder(m.label))
                    .ThenBy(m => ExtractLeadingNumber(m.label))
                    .ThenBy(m => m.label)
                )
                    items.Add(new MoleculeRowInfo
                    {
                        label = molEntry.label,
                        filePath = molEntry.filePath
                    });

                // isExpanded stays at its default of false, so every category starts collapsed.
                result.Add(new CategoryData { title = catEntry.categoryTitle, items = items });
            }
            return result;
        }
    }

    // ===== 讓清單能直接印出漂亮的下標，例如 S12 印成 S<sub>12</sub> =====
    public static class SymbolExtensions
    {
        /// <summary>
        /// A value named C2v becomes "C&lt;sub&gt;2v&lt;/sub&gt;", and one named Cinfv first
        /// becomes "C∞v" and then "C&lt;sub&gt;∞v&lt;/sub&gt;".
        /// </summary>
        public static string ToRichText(this PointGroup.Symbol symbol)
        {
            string value = symbol.ToString();
            value = value.Replace("inf", "∞");
            // Names of one character are returned unchanged; otherwise only the first character
            // stays on the baseline and everything after it is subscripted.
            if (value.Length <= 1) return value;
            return $"{value[0]}<sub>{value.Substring(1)}</sub>";
        }
    }
}
