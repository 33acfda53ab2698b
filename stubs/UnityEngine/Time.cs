// Stand-in for UnityEngine.Time (Unity engine): a clock advanced only by StandInPlayerLoop.Frame.
using System;

namespace UnityEngine
{
    /// <summary>Engine clock. Every value moves only when StandInPlayerLoop.Frame runs (realtimeSinceStartup included).</summary>
    public static class Time
    {
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double s_RealTime;
        private static float s_DeltaTime;
        private static float s_UnscaledDeltaTime;
        private static int s_FrameCount;
        private static float s_TimeScale = 1f;

        public static float time { get { return (float)s_Time; } }
        public static double timeAsDouble { get { return s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static double unscaledTimeAsDouble { get { return s_UnscaledTime; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float realtimeSinceStartup { get { return (float)s_RealTime; } }
        public static double realtimeSinceStartupAsDouble { get { return s_RealTime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.33333334f;

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale can't be negative.");
                s_TimeScale = value;
            }
        }

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_RealTime += dt;
            s_DeltaTime = dt * s_TimeScale;
            s_Time += s_DeltaTime;
        }

        /// <summary>
        /// The clocks and the frame count keep running: they count since the process started, and
        /// code keeps time stamps in static fields across a reset.
        /// </summary>
        internal static void ResetStandIn()
        {
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.33333334f;
        }
    }
}
