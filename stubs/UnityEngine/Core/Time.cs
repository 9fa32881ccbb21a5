// Stand-in for UnityEngine (CoreModule): Time on the simulated clock that Engine.Frame advances.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        // Simulated too: it advances with the frames, so runs are repeatable.
        public static float realtimeSinceStartup { get; internal set; }
    }
}
