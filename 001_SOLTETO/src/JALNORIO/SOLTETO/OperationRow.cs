/*
 * One entry of the flattened operation list: either a class header, or one element identified by
 * its class name and index.
 */
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class OperationRow
    {
        public bool IsHeader;
        public bool IsExpanded;
        public string HeaderName;
        public PointGroup.SymmetryElement Element;

        // 以下是用於以後 Play 按鈕傳遞特效需知道在哪個群組及第幾個索引
        public string GroupName;
        public int IndexInGroup;
    }
}
