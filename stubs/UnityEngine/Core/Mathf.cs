// Stand-in for UnityEngine (CoreModule): Mathf and Random.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Mathf forwards to System.Math in float. Random wraps a System.Random that InitState replaces
    /// with a new seed.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        internal const float Epsilon = 1.401298E-45f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        // Unity rounds halves to even.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            return value > max ? max : value;
        }

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
            {
                return target;
            }
            return current + Sign(target - current) * maxDelta;
        }

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }

        // Shortest signed difference between two angles in degrees, -180..180.
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) % 360f;
            if (d < 0f)
            {
                d += 360f;
            }
            if (d > 180f)
            {
                d -= 360f;
            }
            return d;
        }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed 1 gives every run the same sequence, while Unity seeds its generator
        /// differently at each start unless InitState is called.
        /// </summary>
        private static System.Random rng = new System.Random(1);

        internal static void Reseed(int seed)
        {
            rng = new System.Random(seed);
        }

        public static void InitState(int seed) => Reseed(seed);

        /// <summary>
        /// NextDouble stays below 1, so value never reaches 1 and Range(float) never returns
        /// maxInclusive, while Unity's versions can return either end.
        /// </summary>
        public static float value => (float)rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return rng.Next(minInclusive, maxExclusive);
        }
    }
}
