// Stand-in for the Unity engine's player loop and Time, written for this project. Frames is the
// stand-in's own entry point (not a Unity class): the host and the tests step it. Each frame advances
// Time, runs pending Start calls, then Update and LateUpdate of every active and enabled behaviour,
// then destroys what Object.Destroy was given during the frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Frames
    {
        // Behaviours that have a Start, Update or LateUpdate, in the order they were first enabled.
        static readonly List<MonoBehaviour> Ticking = new List<MonoBehaviour>();

        internal static void Track(MonoBehaviour mb)
        {
            if (mb.tracked) return;
            var type = mb.GetType();
            if (MonoBehaviour.Message(type, "Start") == null && MonoBehaviour.Message(type, "Update") == null
                && MonoBehaviour.Message(type, "LateUpdate") == null) return;
            mb.tracked = true;
            Ticking.Add(mb);
        }

        internal static void Untrack(MonoBehaviour mb)
        {
            if (!mb.tracked) return;
            mb.tracked = false;
            Ticking.Remove(mb);
        }

        public static void Step(int count = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = deltaTime;
                Time.deltaTime = deltaTime * Time.timeScale;
                Time.unscaledTime += deltaTime;
                Time.realtimeSinceStartup += deltaTime;
                Time.time += Time.deltaTime;

                // The layout pass of the last frame's drawing, so this frame's scripts measure laid-out rects.
                foreach (var grid in Object.All<UI.GridLayoutGroup>(false))
                    if (grid.isActiveAndEnabled) grid.Arrange();

                var now = Ticking.ToArray();
                foreach (var mb in now)
                    if (mb.live && !mb.started)
                    {
                        mb.started = true;
                        mb.Send("Start");
                    }
                foreach (var mb in now)
                    if (mb.live && mb.started) mb.Send("Update");
                foreach (var mb in now)
                    if (mb.live && mb.started) mb.Send("LateUpdate");
                EndOfFrame();
            }
        }

        static void EndOfFrame()
        {
            while (Object.Doomed.Count > 0)
            {
                var batch = Object.Doomed.ToArray();
                Object.Doomed.Clear();
                foreach (var o in batch)
                {
                    o.doomed = false;
                    if (!o.dead) o.Kill();
                }
            }
        }

        public static void Reset()
        {
            foreach (var o in new List<Object>(Object.Live.Values))
                if (!o.dead) o.Kill();
            Object.Live.Clear();
            Object.Doomed.Clear();
            Ticking.Clear();
            // The clock and frame count keep running, as in the game, where they never go back.
            Time.timeScale = 1f;
        }
    }
}
