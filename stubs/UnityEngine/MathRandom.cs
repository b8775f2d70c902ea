// Stand-in for Unity's UnityEngine.Random (UnityEngine.CoreModule): a seedable xorshift128 generator.
using System;
namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }
        static State st = Seed((int)(DateTime.UtcNow.Ticks ^ Environment.ProcessId));
        static State Seed(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u; s.s2 = s.s1 * 1812433253u + 1u; s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }
        static uint Next()
        {
            uint t = st.s0 ^ (st.s0 << 11);
            st.s0 = st.s1; st.s1 = st.s2; st.s2 = st.s3;
            st.s3 = st.s3 ^ (st.s3 >> 19) ^ t ^ (t >> 8);
            return st.s3;
        }
        public static State state { get => st; set => st = value; }
        public static void InitState(int seed) => st = Seed(seed);
        // Inclusive of both ends, as Unity's.
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        // Max exclusive (unless min == max); if max < min, the result lies in (max, min].
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            if (max > min) return min + (int)(Next() % (uint)(max - min));
            return min - (int)(Next() % (uint)(min - max));
        }
        public static Vector2 insideUnitCircle { get { float a = Range(0f, MathF.PI * 2f), r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
        public static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = Range(0f, MathF.PI * 2f), r = MathF.Sqrt(1f - z * z); return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z); } }
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hMin, float hMax) => ColorHSV(hMin, hMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hMin, float hMax, float sMin, float sMax) => ColorHSV(hMin, hMax, sMin, sMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hMin, float hMax, float sMin, float sMax, float vMin, float vMax) => ColorHSV(hMin, hMax, sMin, sMax, vMin, vMax, 1f, 1f);
        public static Color ColorHSV(float hMin, float hMax, float sMin, float sMax, float vMin, float vMax, float aMin, float aMax)
        {
            var c = Color.HSVToRGB(Mathf.Lerp(hMin, hMax, value), Mathf.Lerp(sMin, sMax, value), Mathf.Lerp(vMin, vMax, value), true);
            c.a = Mathf.Lerp(aMin, aMax, value); return c;
        }
    }
}
