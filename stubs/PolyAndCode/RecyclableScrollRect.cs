// Stand-in for PolyAndCode's RecyclableScrollRect (asset-store list view): one active clone of a prototype cell per data item.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PolyAndCode.UI
{
    /// <summary>Marks the component of a cell that the data source fills.</summary>
    public interface ICell { }

    public interface IRecyclableScrollRectDataSource
    {
        int GetItemCount();
        void SetCell(ICell cell, int index);
    }

    public class RecyclableScrollRect : ScrollRect
    {
        /// <summary>The cell to clone (kept inactive); if unset, the first object under content (else under this) carrying an ICell.</summary>
        public GameObject PrototypeCell;

        private IRecyclableScrollRectDataSource _dataSource;
        private readonly List<GameObject> _clones = new List<GameObject>();
        [System.NonSerialized] private int _shown;
        [System.NonSerialized] private bool _started;
        [System.NonSerialized] private bool _pending;

        public IRecyclableScrollRectDataSource DataSource
        {
            get => _dataSource;
            set { _dataSource = value; if (_pending) ReloadData(); }
        }

        /// <summary>The active cells, in item order.</summary>
        public IReadOnlyList<GameObject> Cells => _clones.GetRange(0, System.Math.Min(_shown, _clones.Count));

        public void Initialize(IRecyclableScrollRectDataSource dataSource)
        {
            _dataSource = dataSource;
            ReloadData();
        }

        /// <summary>Shows one cell per item and fills each; before Start or without a DataSource it is kept until both are there.</summary>
        public void ReloadData()
        {
            if (!_started || _dataSource == null) { _pending = true; return; }
            _pending = false;

            var prototype = FindPrototype();
            if (prototype == null) { Debug.LogWarning($"[RecyclableScrollRect] {name}: no prototype cell"); return; }
            prototype.SetActive(false);
            Transform parent = content != null ? content : prototype.transform.parent;

            _clones.RemoveAll(c => c == null);
            int count = _dataSource.GetItemCount();
            while (_clones.Count < count) _clones.Add(Instantiate(prototype, parent));
            for (int i = 0; i < _clones.Count; i++)
            {
                _clones[i].SetActive(i < count);
                if (i < count) _dataSource.SetCell(_clones[i].GetComponent<ICell>(), i);
            }
            _shown = count;
        }

        private GameObject FindPrototype()
        {
            if (PrototypeCell == null)
            {
                var root = content != null ? (Transform)content : transform;
                var cell = root.GetComponentInChildren<ICell>(true) as Component;
                if (cell != null) PrototypeCell = cell.gameObject;
            }
            return PrototypeCell;
        }

        private void Awake()
        {
            var prototype = FindPrototype();
            if (prototype != null) prototype.SetActive(false);
        }

        private void Start()
        {
            _started = true;
            if (_dataSource != null) ReloadData();
        }
    }
}
