// Stand-in for Unity's Time (UnityEngine): clocks advanced by the engine loop (StubHost.RunFrame), not by the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        private static double _time;
        private static double _unscaledTime;
        private static double _fixedTime;
        private static float _deltaTime;
        private static float _unscaledDeltaTime;
        private static bool _inFixedStep;

        public static float time => _inFixedStep ? (float)_fixedTime : (float)_time;

        public static double timeAsDouble => _inFixedStep ? _fixedTime : _time;

        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;

        public static float unscaledTime => (float)_unscaledTime;

        public static float unscaledDeltaTime => _unscaledDeltaTime;

        public static float fixedTime => (float)_fixedTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float realtimeSinceStartup => (float)_unscaledTime;

        public static double realtimeSinceStartupAsDouble => _unscaledTime;

        public static int frameCount { get; private set; }

        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float unscaledDelta)
        {
            frameCount++;
            _unscaledDeltaTime = unscaledDelta;
            // Unity caps deltaTime at Time.maximumDeltaTime, a third of a second by default, but
            // this stub has no such cap. One long frame therefore adds its whole scaled delta to
            // time, and NextFixedStep then runs every fixed step that fits behind it.
            _deltaTime = unscaledDelta * timeScale;
            _unscaledTime += unscaledDelta;
            _time += _deltaTime;
        }

        // Advances the fixed clock by one step while it trails the frame clock, as Unity's fixed loop does.
        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0f || _fixedTime + fixedDeltaTime > _time + 1e-6)
            {
                _inFixedStep = false;
                return false;
            }
            _fixedTime += fixedDeltaTime;
            _inFixedStep = true;
            return true;
        }

        internal static void EndFixedSteps() => _inFixedStep = false;

        internal static void Reset()
        {
            _time = 0;
            _unscaledTime = 0;
            _fixedTime = 0;
            _deltaTime = 0f;
            _unscaledDeltaTime = 0f;
            _inFixedStep = false;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
