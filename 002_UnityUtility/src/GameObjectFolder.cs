/*
 * Empty marker component with no behaviour, limited to one per GameObject.
 */
using Unity.VisualScripting;
using UnityEngine;

namespace Unity.Utility
{
    /// <summary>
    /// The empty path keeps it out of the Add Component menu.
    /// </summary>
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    [RenamedFrom("GameDevUtility.GameObjectFolder")]
    public class GameObjectFolder : MonoBehaviour
    {

    }
}
