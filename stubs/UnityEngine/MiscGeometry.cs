// Internal helper for the engine stand-ins: where a component sits in the world and how messages reach it (reads the core stand-in's objects).
using System;
using System.Collections.Generic;
using System.Reflection;
namespace UnityEngine
{
    internal static class EngineGeo
    {
        static Transform T(Component c) => Live(c) && c.gameObject != null ? c.transform : null;
        internal static Vector3 Pos(Component c) { var t = T(c); return t != null ? t.position : Vector3.zero; }
        internal static Vector3 Scale(Component c) { var t = T(c); return t != null ? t.lossyScale : Vector3.one; }
        internal static float AngleZ(Component c) { var t = T(c); return t != null ? t.eulerAngles.z : 0f; }
        internal static void SetPos(Component c, Vector3 p) { var t = T(c); if (t != null) t.position = p; }
        internal static void SetAngleZ(Component c, float a) { var t = T(c); if (t != null) { var e = t.eulerAngles; t.rotation = Quaternion.Euler(e.x, e.y, a); } }
        // Unity's null: a destroyed component compares == null.
        internal static bool Live(Component c) => c != null;
        internal static bool Active(Component c) => Live(c) && c.gameObject != null && c.gameObject.activeInHierarchy;
        internal static int Layer(Component c) => Live(c) && c.gameObject != null ? c.gameObject.layer : 0;
        internal static string Tag(Component c) => Live(c) && c.gameObject != null ? c.gameObject.tag : "Untagged";
        internal static Rigidbody2D FindRigidbody(Component c) => Live(c) && c.gameObject != null ? c.GetComponentInParent<Rigidbody2D>() : null;
        internal static T Sibling<T>(Component c) where T : Component => Live(c) && c.gameObject != null ? c.GetComponent<T>() : null;
        internal static T InParent<T>(Component c) where T : Component => Live(c) && c.gameObject != null ? c.GetComponentInParent<T>() : null;

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Find(Type t, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && m == null; k = k.BaseType)
                    foreach (var mi in k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1) { m = mi; break; }
                return methods[(t, name)] = m;
            }
        }
        // As Unity's physics messages: to every MonoBehaviour (enabled or not) on the collider's object and on its
        // Rigidbody2D's object; a handler that throws is logged and the others still run.
        internal static void Send(Collider2D target, string method, Collider2D other)
        {
            if (!Live(target) || target.gameObject == null) return;
            var objs = new List<GameObject> { target.gameObject };
            var rb = target.attachedRigidbody;
            if (rb != null && rb.gameObject != target.gameObject) objs.Add(rb.gameObject);
            foreach (var go in objs)
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                {
                    if (!Live(mb)) continue;
                    var m = Find(mb.GetType(), method);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && !ps[0].ParameterType.IsInstanceOfType(other)) continue;
                    try
                    {
                        var r = m.Invoke(mb, ps.Length == 1 ? new object[] { other } : null);
                        if (r is System.Collections.IEnumerator e) mb.StartCoroutine(e);
                    }
                    catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
                }
        }
    }
}
