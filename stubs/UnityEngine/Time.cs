// Stand-in for the Unity engine (UnityEngine): Time. Every clock advances by the frame's dt; nothing reads the wall clock. Not the real engine.
namespace UnityEngine
{
    public static class Time
    {
        internal static double Now;   // game time in seconds, kept in double so long runs stay exact

        public static float deltaTime { get; private set; } = 1f / 60f;

        public static float time => (float)Now;

        public static float unscaledDeltaTime => deltaTime;

        public static float unscaledTime => (float)Now;

        public static float realtimeSinceStartup => (float)Now;

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            Now += dt;
            frameCount++;
        }
    }
}
