using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Implemented by each measurement mode; pending-selection calls apply only to atoms picked so
    /// far, while the Clear calls remove finished measurements.
    /// </summary>
    public interface IMeasurementTool
    {
        /// <summary>
        /// 当用户在此工具模式下点击了一个原子时由 RaycastDetector 调用。
        /// </summary>
        void OnAtomPicked(GameObject picked);

        /// <summary>
        /// 用户在选满之前中途取消本次选择（token 闪烁复位）。
        /// </summary>
        void CancelPendingSelection();

        /// <summary>
        /// 清空已选列表但不触发 token 复位（工具切换时由 RaycastDetector 调用）。
        /// </summary>
        void ClearPendingList();

        /// <summary>
        /// Both queries take an atom object; AngleTool answers from its pending selection and from
        /// its recorded angles, so an atom can be pending, measured, both or neither.
        /// </summary>
        bool IsAtomPending(GameObject go);
        bool IsAtomMeasured(GameObject go);

        /// <summary>
        /// 全清（两个分子的所有测量）。
        /// </summary>
        void ClearAll();

        /// <summary>
        /// 清除指定分子（molecule 1 或 2，通过 moleculeIndex 区分）的所有测量。
        /// 给 "Clear 按钮只清当前 active" 的新设计用。
        /// </summary>
        void ClearMolecule(int moleculeIndex);

        /// <summary>
        /// 清除当前 FileIOReader.ActiveMoleculeIndex 所指分子的测量。
        /// UI 面板清除按钮直接调用这个。
        /// </summary>
        void ClearActiveMolecule();
    }
}
