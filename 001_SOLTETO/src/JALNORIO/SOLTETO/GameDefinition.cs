using System.IO;
using UnityEngine;

namespace JALNORIO.SOLTETO
{
    public static class GameDefinition
    {
        /// <summary>
        /// Folder of the sample molecule files listed in the file dropdown. It is read on each use,
        /// so it follows Application.streamingAssetsPath once that is set.
        /// </summary>
        public static string FILE_DIRECTORY => Path.Combine(Application.streamingAssetsPath, "Molecules");

        /// <summary>
        /// Extensions the file browser hides: Unity's .meta files beside every asset.
        /// </summary>
        public static readonly string[] EXCLUDED_EXTS = { ".meta" };

        /// <summary>
        /// Point-group symbols in display order, written as plain text without rich-text tags;
        /// linear groups use "∞" as the list labels do.
        /// </summary>
        public static readonly string[] SYMBOLORDER =
        {
            "C1", "Ci", "Cs",
            "C∞v", "D∞h",
            "C2", "C3", "C4", "C5", "C6", "C7", "C8",
            "D2", "D3", "D4", "D5", "D6", "D7", "D8",
            "C2v", "C3v", "C4v", "C5v", "C6v", "C7v", "C8v",
            "C2h", "C3h", "C4h", "C5h", "C6h", "C7h", "C8h",
            "D2h", "D3h", "D4h", "D5h", "D6h", "D7h", "D8h",
            "D2d", "D3d", "D4d", "D5d", "D6d", "D7d", "D8d",
            "S4", "S6", "S8",
            "T", "Td", "Th", "O", "Oh",
            "I", "Ih"
        };

        /// <summary>
        /// Category titles in display order, spelled exactly as PointGroupCategoryMapSO writes them.
        /// </summary>
        public static readonly string[] CATEGORYORDER =
        {
            "C<sub>1</sub>, C<sub>i</sub>, C<sub>s</sub>",
            "C<sub>∞v</sub>, D<sub>∞h</sub>",
            "C<sub>n</sub>",
            "D<sub>n</sub>",
            "C<sub>nv</sub>",
            "C<sub>nh</sub>",
            "D<sub>nh</sub>",
            "D<sub>nd</sub>",
            "S<sub>n</sub>",
            "T, T<sub>d</sub>, T<sub>h</sub>, O, O<sub>h</sub>",
            "I, I<sub>h</sub>"
        };
    }
}
