/*
 * Keeps an atom's scene component in step with its Atom data: each property setter writes into the
 * wrapped Atom and raises Changed, while hover calls switch an Outline found on this object or a
 * child. RuntimePosition reads the transform, so it can differ from the stored position after
 * SetFromData, which leaves the transform untouched.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class AtomInfo : MonoBehaviour, ISelectable
    {
        [SerializeField, HideInInspector]
        private Atom _data = new Atom(-1, "", Vector3.zero);
        private Outline _outline;

        public event Action Changed;

        public int AtomID   { get { return _data.index;  } set { _data.index  = value; Changed?.Invoke(); } }
        public string Element { get { return _data.element;} set { _data.element = value; Changed?.Invoke(); } }
        public Vector3 RuntimePosition { get { return transform.localPosition; } set { transform.localPosition = value; _data.position = value; Changed?.Invoke(); }}
        public string OriginalName { get { return _data.originalName; } set { _data.originalName = value; Changed?.Invoke(); } }
        public int AtomnicNumber { get { return _data.atomicNumber; } set { _data.atomicNumber = value; Changed?.Invoke(); } }

        public void SetFromData(int id, string elementSymbol, Vector3 localPosition, int atomicNumber, string originalNameIfEmpty = null)
        {
            _data.index = id;
            _data.element = elementSymbol;
            _data.position = localPosition;
            _data.atomicNumber = atomicNumber;
            // The first non-empty original name is kept, so later calls with a renamed GameObject
            // do not overwrite it.
            if (!string.IsNullOrEmpty(originalNameIfEmpty) && string.IsNullOrEmpty(_data.originalName))
            {
                _data.originalName = originalNameIfEmpty;
            }
            Changed?.Invoke();
        }

        public void Setup(Atom unifiedData)
        {
            // Holds the caller's Atom instance itself, so later edits through either reference are
            // seen by both.
            _data = unifiedData;
            Changed?.Invoke();
        }

        private void Awake()
        {
            _outline = GetComponent<Outline>() ?? GetComponentInChildren<Outline>();
        }

        public void OnHoverEnter()
        {
            // The lookup is repeated because an Outline may be added after Awake, as
            // AtomPoolManager does when no OutlineManager exists.
            if (_outline == null) _outline = GetComponent<Outline>() ?? GetComponentInChildren<Outline>();

            if (_outline != null) _outline.enabled = true;
        }

        public void OnHoverExit()
        {
            if (_outline == null) _outline = GetComponent<Outline>() ?? GetComponentInChildren<Outline>();
            
            if (_outline != null) _outline.enabled = false;
        }

        public bool IsBond => false;
    }
}
