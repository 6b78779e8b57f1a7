/*
 * Sets this GameObject's tag from an enum value chosen in an Odin Inspector dropdown.
 * GetTagOptions supplies the dropdown entries, sorted into a built-in folder and a custom folder.
 * When the value changes, ApplyTag writes the enum member's name as the tag.
 */
using System.Collections;
using Sirenix.OdinInspector;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public class ObjectTagSelector : MonoBehaviour
    {
        /// <summary>
        /// Member names are used verbatim as tag strings, and Unity rejects assigning a tag that is
        /// not defined in the project's tag settings, so each custom name must exist there.
        /// </summary>
        public enum AtomTagGroup
        {
            Untagged,
            Respawn,
            Finish,
            EditorOnly,
            MainCamera,
            Player,
            GameController,

            // 🔽🔽 自訂功能 Tag
            GameManager,
            BondManager,
            AtomsManager,
            OutlineManager,
            UIActionHandler,
            UIUpdaterHandler,
            ReactionCoordinateAnimationManager,
            FileBrowserManager,
            Files_IO_Manager,
            DistanceTextPoolManager
        }

        /// <summary>
        /// Odin finds GetTagOptions and ApplyTag by these strings, so renaming either method means
        /// updating the attribute text too.
        /// </summary>
        [ValueDropdown("GetTagOptions")]
        [OnValueChanged("ApplyTag")]
        public AtomTagGroup selectedTag;

        /// <summary>
        /// The slash in each label places the entry in a submenu; the value carried is the enum
        /// member itself.
        /// </summary>
        IEnumerable GetTagOptions()
        {
            // 內建
            yield return new ValueDropdownItem("Unity 內建/Untagged", AtomTagGroup.Untagged);
            yield return new ValueDropdownItem("Unity 內建/Respawn", AtomTagGroup.Respawn);
            yield return new ValueDropdownItem("Unity 內建/Finish", AtomTagGroup.Finish);
            yield return new ValueDropdownItem("Unity 內建/EditorOnly", AtomTagGroup.EditorOnly);
            yield return new ValueDropdownItem("Unity 內建/MainCamera", AtomTagGroup.MainCamera);
            yield return new ValueDropdownItem("Unity 內建/Player", AtomTagGroup.Player);
            yield return new ValueDropdownItem("Unity 內建/GameController", AtomTagGroup.GameController);
            // 自訂
            yield return new ValueDropdownItem("管理/GameManager", AtomTagGroup.GameManager);
            yield return new ValueDropdownItem("管理/BondManager", AtomTagGroup.BondManager);
            yield return new ValueDropdownItem("管理/AtomsManager", AtomTagGroup.AtomsManager);
            yield return new ValueDropdownItem("管理/OutlineManager", AtomTagGroup.OutlineManager);
            yield return new ValueDropdownItem("管理/UIActionHandler", AtomTagGroup.UIActionHandler);
            yield return new ValueDropdownItem("管理/UIUpdaterHandler", AtomTagGroup.UIUpdaterHandler);
            yield return new ValueDropdownItem("管理/ReactionCoordinateAnimationManager", AtomTagGroup.ReactionCoordinateAnimationManager);
            yield return new ValueDropdownItem("管理/FileBrowserManager", AtomTagGroup.FileBrowserManager);
            yield return new ValueDropdownItem("管理/Files_IO_Manager", AtomTagGroup.Files_IO_Manager);
            yield return new ValueDropdownItem("管理/DistanceTextPoolManager", AtomTagGroup.DistanceTextPoolManager);
        }

        void ApplyTag()
        {
            // ToString yields the member name, so Files_IO_Manager becomes the tag
            // "Files_IO_Manager".
            string newTag = selectedTag.ToString();
            // Writes and logs only when the tag actually differs, so choosing the current value
            // again does nothing.
            if (gameObject.tag != newTag)
            {
                gameObject.tag = newTag;
                Debug.Log("Tag 已設為：" + newTag);
            }
        }
    }
}
