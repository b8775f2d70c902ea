// Stand-in for Unity's UnityEngine.Camera (UnityEngine.CoreModule): orthographic screen/world mapping over the stand-in Screen; draws nothing.
using System.Collections.Generic;
namespace UnityEngine
{

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public Camera() { lock (all) all.Add(this); }
        // The first enabled, active camera tagged MainCamera (or, failing a tag, the first enabled active camera).
        public static Camera main
        {
            get
            {
                lock (all)
                {
                    all.RemoveAll(c => !EngineGeo.Live(c));
                    Camera any = null;
                    foreach (var c in all)
                    {
                        if (!c.enabled || !EngineGeo.Active(c)) continue;
                        if (EngineGeo.Tag(c) == "MainCamera") return c;
                        any ??= c;
                    }
                    // Unity gives null when no enabled camera is tagged MainCamera; this stub
                    // falls back to the first enabled active camera instead.
                    return any;
                }
            }
        }
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.30f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// The setter ignores its value, while Unity keeps a set aspect until ResetAspect is
        /// called.
        /// </summary>
        public float aspect { get => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; set { } }
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = EngineGeo.Pos(this); float h = pixelHeight, w = pixelWidth, u = orthographicSize / (h / 2f);
            return new Vector3(c.x + (p.x - w / 2f) * u, c.y + (p.y - h / 2f) * u, c.z + p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = EngineGeo.Pos(this); float h = pixelHeight, w = pixelWidth, u = (h / 2f) / orthographicSize;
            return new Vector3(w / 2f + (p.x - c.x) * u, h / 2f + (p.y - c.y) * u, p.z - c.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z));
    }
}
