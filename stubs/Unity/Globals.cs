// Stand-in for UnityEngine's global services, all per world (see StandIn.Unity.EngineWorld): Time, Screen, Application paths,
// Cursor, Random (seeded per world), Event/EventType/KeyCode (IMGUI input as OnGUI sees it), Hash128.
using System;
using StandIn.Unity;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime => EngineWorld.W.UnscaledTime;
        public static float unscaledDeltaTime => EngineWorld.W.UnscaledDeltaTime;
        public static int frameCount => EngineWorld.W.FrameCount;
    }

    public static class Screen
    {
        public static int width => EngineWorld.W.ScreenWidth;
        public static int height => EngineWorld.W.ScreenHeight;
    }

    public static class Application
    {
        public static string persistentDataPath => EngineWorld.W.PersistentDataPath;
        public static string streamingAssetsPath => EngineWorld.W.StreamingAssetsPath;
    }

    public enum CursorLockMode { None = 0 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get => EngineWorld.W.CursorLock; set => EngineWorld.W.CursorLock = value; }
        public static bool visible { get => EngineWorld.W.CursorVisible; set => EngineWorld.W.CursorVisible = value; }
    }

    public static class Random
    {
        /// <summary>xorshift128 state; each world has its own.</summary>
        public struct State
        {
            internal uint s0, s1, s2, s3;
            internal State(int seed)
            {
                // Spread the seed over the four words (splitmix style) so that nearby seeds differ.
                uint x = (uint)seed;
                s0 = Mix(ref x); s1 = Mix(ref x); s2 = Mix(ref x); s3 = Mix(ref x);
                if ((s0 | s1 | s2 | s3) == 0) s0 = 1;
            }
            static uint Mix(ref uint x)
            {
                unchecked
                {
                    x += 0x9E3779B9u;
                    uint z = x;
                    z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
                    z = (z ^ (z >> 13)) * 0xC2B2AE35u;
                    return z ^ (z >> 16);
                }
            }
            internal uint Next()
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1; s1 = s2; s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        static uint Next() => EngineWorld.W.RandomState.Next();

        /// <summary>Uniform in [0, 1] inclusive.</summary>
        public static float value => (Next() & 0xFFFFFF) / (float)0xFFFFFF;
        /// <summary>Uniform in [min, max] inclusive.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>Uniform integer in [min, max) (min when max &lt;= min).</summary>
        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            return min + (int)(Next() % (uint)(max - min));
        }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Used = 12
    }

    /// <summary>An input event as OnGUI sees it. mousePosition is in GUI space: x right, y down from the top of the screen.</summary>
    public sealed class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }

        public Event() { }

        /// <summary>Marks the event used: later OnGUI calls for it see EventType.Used.</summary>
        public void Use() => type = EventType.Used;

        public static Event current { get => EngineWorld.W.CurrentEvent; set => EngineWorld.W.CurrentEvent = value; }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9, Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    /// <summary>A 128-bit hash (two 64-bit halves).</summary>
    public struct Hash128 : IEquatable<Hash128>
    {
        public ulong u64_0, u64_1;
        public Hash128(ulong a, ulong b) { u64_0 = a; u64_1 = b; }

        // Two FNV-1a style passes with different offsets over the UTF-16 code units.
        public static Hash128 Compute(string data)
        {
            unchecked
            {
                ulong h1 = 14695981039346656037UL, h2 = 0x9E3779B97F4A7C15UL;
                foreach (char c in data ?? "")
                {
                    h1 = (h1 ^ c) * 1099511628211UL;
                    h2 = (h2 ^ c) * 0x100000001B3UL;
                    h2 ^= h2 >> 29;
                }
                return new Hash128(h1, h2);
            }
        }

        public bool Equals(Hash128 o) => u64_0 == o.u64_0 && u64_1 == o.u64_1;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => u64_0.GetHashCode() ^ u64_1.GetHashCode();
        public override string ToString() => u64_0.ToString("x16") + u64_1.ToString("x16");
    }
}
