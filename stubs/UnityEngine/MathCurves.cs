// Stand-in for Unity's UnityEngine.AnimationCurve, Keyframe, Gradient, GradientColorKey, GradientAlphaKey, GradientMode (UnityEngine.CoreModule).
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { m_Keys = Sorted(keys ?? new Keyframe[0]); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        static Keyframe[] Sorted(Keyframe[] k) { var c = (Keyframe[])k.Clone(); Array.Sort(c, (a, b) => a.time.CompareTo(b.time)); return c; }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = Sorted(value ?? new Keyframe[0]); }
        public int length => m_Keys.Length;
        public Keyframe this[int i] => m_Keys[i];
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 == t0 ? 0f : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        // Cubic Hermite between neighbouring keys, clamped outside the key range.
        public float Evaluate(float t)
        {
            var k = m_Keys; int n = k.Length;
            if (n == 0) return 0f;
            if (t <= k[0].time) return k[0].value;
            if (t >= k[n - 1].time) return k[n - 1].value;
            int i = 0; while (i < n - 2 && t >= k[i + 1].time) i++;
            Keyframe a = k[i], b = k[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
            float h00 = 2 * u3 - 3 * u2 + 1, h10 = u3 - 2 * u2 + u, h01 = -2 * u3 + 3 * u2, h11 = u3 - u2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; } = GradientMode.Blend;
        static GradientColorKey[] SortC(GradientColorKey[] k) { var c = (GradientColorKey[])(k ?? new GradientColorKey[0]).Clone(); Array.Sort(c, (a, b) => a.time.CompareTo(b.time)); return c; }
        static GradientAlphaKey[] SortA(GradientAlphaKey[] k) { var c = (GradientAlphaKey[])(k ?? new GradientAlphaKey[0]).Clone(); Array.Sort(c, (a, b) => a.time.CompareTo(b.time)); return c; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { m_ColorKeys = SortC(colorKeys); m_AlphaKeys = SortA(alphaKeys); }
        public Color Evaluate(float t)
        {
            t = Mathf.Clamp01(t);
            Color c = Color.white; float a = 1f; var ck = m_ColorKeys; var ak = m_AlphaKeys;
            if (ck.Length > 0)
            {
                if (t <= ck[0].time) c = ck[0].color;
                else if (t >= ck[ck.Length - 1].time) c = ck[ck.Length - 1].color;
                else for (int i = 0; i < ck.Length - 1; i++)
                    if (t <= ck[i + 1].time)
                    {
                        // PerceptualBlend falls through to the same plain RGB interpolation as
                        // Blend. Unity instead interpolates PerceptualBlend gradients in a
                        // perceptually uniform colour space.
                        if (mode == GradientMode.Fixed) { c = ck[i + 1].color; break; }
                        float d = ck[i + 1].time - ck[i].time;
                        c = Color.LerpUnclamped(ck[i].color, ck[i + 1].color, d > 0f ? (t - ck[i].time) / d : 1f); break;
                    }
            }
            if (ak.Length > 0)
            {
                if (t <= ak[0].time) a = ak[0].alpha;
                else if (t >= ak[ak.Length - 1].time) a = ak[ak.Length - 1].alpha;
                else for (int i = 0; i < ak.Length - 1; i++)
                    if (t <= ak[i + 1].time)
                    {
                        if (mode == GradientMode.Fixed) { a = ak[i + 1].alpha; break; }
                        float d = ak[i + 1].time - ak[i].time;
                        a = Mathf.LerpUnclamped(ak[i].alpha, ak[i + 1].alpha, d > 0f ? (t - ak[i].time) / d : 1f); break;
                    }
            }
            c.a = a; return c;
        }
    }
}
