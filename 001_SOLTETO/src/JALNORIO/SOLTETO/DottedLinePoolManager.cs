/*
 * Keeps a queue of LineRenderers for dotted measurement lines. Awake creates a set of hidden
 * renderers up front. GetLine hands one out under a given parent, creating a new one when the
 * queue is empty, and tracks it as active. ReturnLine and ClearAllLines hide lines, reparent them
 * under the active molecule's root and requeue them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class DottedLinePoolManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so whichever instance wakes last is the one returned.
        /// </summary>
        public static DottedLinePoolManager Instance { get; private set; }

        [SerializeField]
        private int initialPoolSize = 20;

        /// <summary>
        /// One root per molecule, indexed by FileIOReader.ActiveMoleculeIndex.
        /// </summary>
        public Transform[] dashedLineRoot = new Transform[2];


        [SerializeField]
        private Material dottedLineMaterial;

        private readonly Queue<LineRenderer> pool = new Queue<LineRenderer>();

        private readonly List<LineRenderer> _activeLines = new List<LineRenderer>();

        void Awake()
        {
            Instance = this;
            for (int i = 0; i < initialPoolSize; i++)
            {
                LineRenderer lr = CreateNewLineRenderer();
                lr.gameObject.SetActive(false);
                pool.Enqueue(lr);
            }
        }

        /// <summary>
        /// Renderers use local space, so callers' points are relative to the parent root; they have
        /// a fixed 0.02 width, a tiled texture and view alignment.
        /// </summary>
        private LineRenderer CreateNewLineRenderer()
        {
            GameObject lrObj = new GameObject("DottedLine");
           lrObj.transform.SetParent(dashedLineRoot[FileIOReader.Instance.ActiveMoleculeIndex], false);

            LineRenderer lr = lrObj.AddComponent<LineRenderer>();
            lr.material = dottedLineMaterial;
            lr.positionCount = 2;
            lr.useWorldSpace = false;

            lr.startWidth = 0.02f;
            lr.endWidth = 0.02f;
            lr.textureMode = LineTextureMode.Tile;
            lr.alignment = LineAlignment.View;
            lr.sortingOrder = 5;

            return lr;
        }

        //提供新的 LineRenderer
        public LineRenderer GetLine(Transform parent)
        {
            LineRenderer lr;
            if (pool.Count > 0)
            {
                lr = pool.Dequeue();
            }
            else
            {
                lr = CreateNewLineRenderer();
            }

            // Passing false to SetParent keeps the line's local values, so its points are read in
            // the new parent's space.
            lr.transform.SetParent(parent, false);
            lr.gameObject.SetActive(true);

            // The Contains check keeps a reused line from being listed twice.
            if (!_activeLines.Contains(lr))
                _activeLines.Add(lr);

            return lr;
        }

        //使用完成後歸還 LineRenderer
        public void ReturnLine(LineRenderer line)
        {
            if (_activeLines.Contains(line))
                _activeLines.Remove(line);

            line.gameObject.SetActive(false);
            line.transform.SetParent(dashedLineRoot[FileIOReader.Instance.ActiveMoleculeIndex], false);

            pool.Enqueue(line);
        }

        // 外部一次清除所有 LineRenderer
        public void ClearAllLines()
        {
            // The list is cleared only after the loop, because it cannot be changed while it is
            // being enumerated.
            foreach (var lr in _activeLines)
            {
                lr.gameObject.SetActive(false);
                lr.transform.SetParent(dashedLineRoot[FileIOReader.Instance.ActiveMoleculeIndex], false);
                pool.Enqueue(lr);
            }

            _activeLines.Clear();
        }
    }
}
