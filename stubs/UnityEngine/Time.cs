// Stand-in for Unity's Time: the clock that the frame loop in Engine advances.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => fixedDeltaTime;
    }
}
