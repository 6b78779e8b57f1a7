using System;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    /// <summary>
    /// Represents a single atom, including its index, element symbol, and 3D position.
    /// </summary>
    [Serializable]
    public class Atom
    {
        /// <summary>
        /// The zero-based index of the atom in the model.
        /// </summary>
        public int index;

        /// <summary>
        /// The chemical element symbol (e.g., "H", "C", "O").
        /// </summary>
        public string element;

        /// <summary>
        /// The 3D position of the atom in local space.
        /// </summary>
        public Vector3 position;

        /// <summary>
        /// Atomic number of the element.
        /// </summary>
        [HideInInspector]
        public int atomicNumber;

        /// <summary>
        /// Original GameObject name for debugging or reset purposes.
        /// </summary>
        [HideInInspector]
        public string originalName;

        /// <summary>
        /// Backing GameObject. When set, Position and Name read from it and Move writes to it; when
        /// null, the plain fields are used instead.
        /// </summary>
        GameObject atomGO;

        /// <summary>
        /// Original world position of the atom.
        /// </summary>
        /// <remarks>
        /// This is used to calculate the offset when the atom is moved.
        /// </remarks>
        Vector3 originalWorldPosition;

        /// <summary>
        /// Creates a new Atom instance.
        /// </summary>
        /// <param name="index">Zero-based index of the atom.</param>
        /// <param name="element">Chemical element symbol.</param>
        /// <param name="position">Local position vector.</param>
        public Atom(int index, string element, Vector3 position)
        {
            this.index = index;
            this.element = element;
            this.position = position;    
        }

        /// <summary>
        /// Wraps an existing GameObject. The index, element and position fields keep their
        /// defaults, so Position and Name come from the GameObject.
        /// </summary>
        public Atom(GameObject go)
        {
            atomGO = go;
        }

        /// <summary>
        /// Must be called before GetWorldOffset is used. Without it the offset is measured from the
        /// zero vector, so it equals the full world position.
        /// </summary>
        public void RecordOriginalWorldPosition()
        {
            if (atomGO != null)
            {
                originalWorldPosition = atomGO.transform.position;
            }
        }

        /// <summary>
        /// Returns the world / parent offset: how much the atom has been moved.
        /// </summary>
        /// <returns>
        /// The world offset of the atom's position.  
        /// (Current world position - recorded original world position)
        /// </returns>
        public Vector3 GetWorldOffset()
        {
            // Returns zero when there is no GameObject, so atoms that have only data always report
            // that they have not moved.
            if (atomGO == null) return Vector3.zero;
            return atomGO.transform.position - originalWorldPosition;
        }

        public Vector3 Position
        {
            get
            {
                // Returns the live transform's local position rather than the cached field. The
                // field only updates through Move.
                if (atomGO != null)
                {
                    return atomGO.transform.localPosition;
                }

                return position;
            }
        }

        public void Move(Vector3 newLocalPosition)
        {
            if (atomGO != null)
            {
                atomGO.transform.localPosition = newLocalPosition;
            }
            // The field is updated even when there is no GameObject, so Position stays consistent
            // for data-only atoms.
            position = newLocalPosition;
        }

        public string Name
        {
            get
            {
                if (atomGO != null)
                {
                    return atomGO.name;
                }

                // The fallback name is the element followed by the index, for example "C3", with a
                // "[NoGO]" prefix marking it as data-only.
                return $"[NoGO] {element}{index}";
            }
        }

        public GameObject GetGameObject()
        {
            return atomGO;
        }
    }
}
