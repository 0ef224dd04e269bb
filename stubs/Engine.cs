// Stand-in for the game engine (UnityEngine): components, time, the cursor,
// vectors, and a frame loop in place of the engine's player loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public MonoBehaviour(IntPtr ptr) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public struct Vector2
    {
        public static Vector2 zero => default;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public override string ToString() => $"({x}, {y}, {z})";
    }

    // One call runs one frame of the given length: time moves on and each
    // added component's Update runs.
    public static class FrameLoop
    {
        static readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour component) => components.Add(component);

        public static void Run(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            foreach (var c in components)
                c.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }
}
