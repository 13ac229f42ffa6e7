/*
 * Stand-in for the Unity engine's clock and player loop. The host drives the engine one frame at
 * a time with EngineLoop.Step: each step advances Time by a fixed amount, then runs FixedUpdate,
 * Start (before a component's first Update), Update and LateUpdate on every enabled component of
 * an active object, as the engine's player loop does.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;

        public static void Step()
        {
            Step(FrameSeconds);
        }

        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.started || !IsLive(behaviour)) continue;
                behaviour.started = true;
                behaviour.Call("Start");
            }
            Run("FixedUpdate");
            Run("Update");
            Run("LateUpdate");
        }

        public static void Run(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += FrameSeconds) Step();
        }

        public static void Clear()
        {
            foreach (GameObject root in GameObject.Roots.ToArray()) Object.Destroy(root);
        }

        private static void Run(string methodName)
        {
            foreach (MonoBehaviour behaviour in Live())
                if (behaviour.started && IsLive(behaviour)) behaviour.Call(methodName);
        }

        private static bool IsLive(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        private static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (GameObject root in GameObject.Roots.ToArray())
                live.AddRange(root.GetComponentsInChildren<MonoBehaviour>(false));
            return live;
        }
    }
}
