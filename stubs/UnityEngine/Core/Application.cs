// Stand-in for UnityEngine.Application (Unity engine): paths the host sets, play state, Quit.
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string streamingAssetsPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets", "StreamingAssets");
        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "SOLTETO");
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "SOLTETO", "persistent");
        /// <summary>
        /// Always true here; Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => FrameRunner.QuitRequested = true;
    }
}
