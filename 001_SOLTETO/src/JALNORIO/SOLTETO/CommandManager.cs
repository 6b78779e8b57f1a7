/*
 * Runs commands and keeps two bounded lists so actions can be undone and redone in order. Undo
 * takes the newest command, reverses it and moves it to the redo list, and Redo runs it again and
 * moves it back.
 */
using UnityEngine;
using System.Collections.Generic;

namespace JALNORIO.SOLTETO
{
    public class CommandManager : MonoBehaviour
    {
        [Tooltip("最多保留的 Undo/Redo 紀錄筆數")]
        public int maxHistory = 10;

        private List<ICommand> undoList = new List<ICommand>();
        private List<ICommand> redoList = new List<ICommand>();

        /// <summary>
        /// 執行並記錄指令
        /// </summary>
        public void ExecuteCommand(ICommand cmd)
        {
            cmd.Execute();
            undoList.Add(cmd);
            // Drops the oldest entry, so with maxHistory 10 the eleventh command pushes out the
            // first; with 0 nothing is kept.
            if (undoList.Count > maxHistory) undoList.RemoveAt(0);
            // A fresh command ends the old branch, so undone actions can no longer be redone.
            redoList.Clear(); // 新的指令會清空 redo 堆疊
        }

        /// <summary>
        /// 撤銷動作
        /// </summary>
        public void Undo()
        {
            if (undoList.Count == 0) return;

            ICommand cmd = undoList[undoList.Count - 1];
            undoList.RemoveAt(undoList.Count - 1);

            cmd.Undo();
            redoList.Add(cmd);

            // The redo list is capped the same way.
            if (redoList.Count > maxHistory) redoList.RemoveAt(0);
        }

        /// <summary>
        /// 重做動作
        /// </summary>
        public void Redo()
        {
            if (redoList.Count == 0) return;

            ICommand cmd = redoList[redoList.Count - 1];
            redoList.RemoveAt(redoList.Count - 1);

            cmd.Execute();
            undoList.Add(cmd);

            if (undoList.Count > maxHistory) undoList.RemoveAt(0);
        }

        /// <summary>
        /// 是否可執行 Undo
        /// </summary>
        public bool CanUndo() => undoList.Count > 0;

        /// <summary>
        /// 是否可執行 Redo
        /// </summary>
        public bool CanRedo() => redoList.Count > 0;
    }
}
