/*
 * Plain data holders for a collapsible molecule list: a category holds a title, its molecule
 * entries and an expanded flag, and RowData flattens either a header or an item into one display
 * row.
 */
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    public class CategoryData
    {
        public string title;
        public List<MoleculeRowInfo> items;
        public bool isExpanded;
    }

    public class MoleculeRowInfo
    {
        public string label;
        public string filePath;
    }

    // 一個顯示列可能是「類別標題」或「分子項目」
    public class RowData
    {
        public RowType type;        // 決定這一列是標題還是項目
        public string label;        // 顯示文字
        public string filePath;     // 只有 Item 才需要（Header 留空）
        public int categoryIndex;   // 這一列屬於哪個類別
        public bool isExpanded;     // 只有 Header 才會用到，記住這個類別現在展開了沒
    }
}
