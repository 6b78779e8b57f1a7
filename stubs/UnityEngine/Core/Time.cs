// Stand-in for UnityEngine.Time (Unity engine): game time advanced only by FrameRunner's fixed step.
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static int s_frameCount;

        public static float deltaTime => FrameRunner.StepSeconds;
        public static float time => (float)s_time;
        public static int frameCount => s_frameCount;
    }
}
