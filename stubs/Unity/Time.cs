// Stand-in for the Unity engine: Time, driven by the player's frame loop at a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        static float s_fixedAccumulator;
        static bool s_inFixed;
        static float s_deltaTime;

        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime => fixedTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Both real-time properties follow the simulated unscaled clock that BeginFrame advances,
        /// not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time - s_levelLoadTime;
        /// <summary>
        /// Stored only: BeginFrame never clamps the step to this value, while Unity caps deltaTime
        /// by it.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static bool inFixedTimeStep => s_inFixed;
        static float s_levelLoadTime;

        internal static void BeginFrame(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            s_deltaTime = step * timeScale;
            time += s_deltaTime;
            s_fixedAccumulator += s_deltaTime;
        }

        internal static bool TakeFixedStep()
        {
            if (s_fixedAccumulator + 1e-6f < fixedDeltaTime || fixedDeltaTime <= 0f) { s_inFixed = false; return false; }
            s_fixedAccumulator -= fixedDeltaTime;
            fixedTime += fixedDeltaTime;
            s_inFixed = true;
            return true;
        }

        internal static void EndFixed() => s_inFixed = false;
        internal static void MarkLevelLoad() => s_levelLoadTime = time;

        internal static void Reset()
        {
            time = unscaledTime = fixedTime = 0f;
            s_deltaTime = unscaledDeltaTime = 0f;
            s_fixedAccumulator = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            s_levelLoadTime = 0f;
        }
    }
}
