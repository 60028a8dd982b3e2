// Stands in for Unity's Time: a clock the host moves by hand, so frames are deterministic.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        // Host API: one frame of deltaTime seconds.
        public static void Advance(float deltaTime)
        {
            time += deltaTime;
            realtimeSinceStartup += deltaTime;
            Time.deltaTime = deltaTime;
            frameCount++;
        }

        // Host API: back to the start, every value 0.
        public static void Reset()
        {
            time = 0f;
            deltaTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
        }
    }
}
