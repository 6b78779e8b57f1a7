/*
 * Records a world-space move of one transform so it can be undone. The start position is captured
 * when the command is built, so Undo returns to that point even if the transform moved before
 * Execute.
 */
using UnityEngine;
using JALNORIO.SOLTETO;

namespace JALNORIO.SOLTETO
{
    public class MoveCommand : ICommand
    {
        private Transform target;
        private Vector3 startPos, endPos;

        public MoveCommand(Transform target, Vector3 to)
        {
            this.target = target;
            this.startPos = target.position;
            this.endPos = to;
        }

        public void Execute()
        {
            target.position = endPos;
        }

        public void Undo()
        {
            target.position = startPos;
        }
    }
} 
