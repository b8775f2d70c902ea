// Stand-in for Unity's UnityEngine.Time (UnityEngine.CoreModule); advanced one frame at a time by PlayerLoopStandIn.RunFrame.
namespace UnityEngine
{
    public static class Time
    {
        internal static double timeD, unscaledTimeD, fixedTimeD, levelLoadTimeD;
        static float _timeScale = 1f, _fixedDeltaTime = 0.02f;
        public static float time => (float)timeD;
        public static double timeAsDouble => timeD;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeD;
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Unlike Unity, where this reads the real clock since startup, this stub returns the
        /// frame-stepped unscaled time, so it only moves when a frame is run.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeD;
        public static float timeSinceLevelLoad => (float)(timeD - levelLoadTimeD);
        public static float fixedTime => (float)fixedTimeD;
        public static float fixedDeltaTime { get => _fixedDeltaTime; set => _fixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        public static float timeScale { get => _timeScale; set => _timeScale = value < 0f ? 0f : value; }
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }

        internal static void Reset()
        {
            timeD = unscaledTimeD = fixedTimeD = levelLoadTimeD = 0;
            deltaTime = unscaledDeltaTime = 0f; frameCount = 0; _timeScale = 1f; _fixedDeltaTime = 0.02f; inFixedTimeStep = false;
        }
    }
}
