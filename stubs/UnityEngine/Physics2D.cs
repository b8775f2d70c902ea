// Stand-in for Unity's 2D physics (UnityEngine.Physics2DModule): Collider2D, BoxCollider2D, CircleCollider2D, Rigidbody2D, Physics2D, RaycastHit2D, ContactFilter2D, LayerMask.
// Queries answer from the live, enabled colliders' axis-aligned shapes; Simulate moves bodies by their velocity and sends the trigger messages.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags] public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }

    [Serializable]
    public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new LayerMask { m_Mask = v };
        static readonly string[] names = new string[32];
        static LayerMask() { names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI"; }
        // The project's own layer names are not known here: each new name takes the next free user layer (8 up).
        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            lock (names)
            {
                int i = Array.IndexOf(names, name); if (i >= 0) return i;
                // Unity gives -1 for any name not defined in the project's layer settings; here a
                // name it has not seen takes a user layer, so GetMask of an unknown name sets a
                // bit instead of dropping it.
                for (i = 8; i < 32; i++) if (names[i] == null) { names[i] = name; return i; }
                return -1;
            }
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public abstract class Collider2D : Behaviour
    {
        internal static readonly List<Collider2D> all = new List<Collider2D>();
        protected Collider2D() { lock (all) all.Add(this); }
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => EngineGeo.FindRigidbody(this);
        internal bool Usable => EngineGeo.Live(this) && enabled && EngineGeo.Active(this);
        internal Vector2 WorldCenter { get { var s = EngineGeo.Scale(this); return (Vector2)EngineGeo.Pos(this) + new Vector2(offset.x * s.x, offset.y * s.y); } }
        public abstract Bounds bounds { get; }
        internal abstract bool Contains(Vector2 p);
        internal abstract Vector2 Closest(Vector2 p);
        // Distance along origin + dir * t (dir normalized) at which the shape grown by r is entered; t < 0 if never.
        internal abstract float RayHit(Vector2 origin, Vector2 dir, float r, out Vector2 normal);
        public bool OverlapPoint(Vector2 point) => Contains(point);
        public Vector2 ClosestPoint(Vector2 position) => Closest(position);
        internal static List<Collider2D> Live()
        {
            lock (all) { all.RemoveAll(c => !EngineGeo.Live(c)); return new List<Collider2D>(all); }
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal Vector2 Half { get { var s = EngineGeo.Scale(this); return new Vector2(Mathf.Abs(size.x * s.x) / 2f, Mathf.Abs(size.y * s.y) / 2f); } }
        public override Bounds bounds { get { var h = Half; return new Bounds(new Vector3(WorldCenter.x, WorldCenter.y, EngineGeo.Pos(this).z), new Vector3(h.x * 2f, h.y * 2f, 0f)); } }
        /// <summary>
        /// Only axis-aligned: the transform's rotation is ignored here, as in Closest, RayHit and
        /// bounds, whereas Unity turns the box with its GameObject.
        /// </summary>
        internal override bool Contains(Vector2 p) { var c = WorldCenter; var h = Half; return Mathf.Abs(p.x - c.x) <= h.x && Mathf.Abs(p.y - c.y) <= h.y; }
        internal override Vector2 Closest(Vector2 p) { var c = WorldCenter; var h = Half; return new Vector2(Mathf.Clamp(p.x, c.x - h.x, c.x + h.x), Mathf.Clamp(p.y, c.y - h.y, c.y + h.y)); }
        internal override float RayHit(Vector2 o, Vector2 d, float r, out Vector2 n)
        {
            var c = WorldCenter; var h = Half + new Vector2(r, r); n = Vector2.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int a = 0; a < 2; a++)
            {
                float oa = o[a], da = d[a], lo = c[a] - h[a], hi = c[a] + h[a];
                if (Mathf.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) return -1f; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da; float sgn = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sgn = 1f; }
                if (t1 > tmin) { tmin = t1; n = a == 0 ? new Vector2(sgn, 0) : new Vector2(0, sgn); }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return -1f;
            }
            if (tmax < 0f) return -1f;
            if (tmin < 0f) { n = -d; return 0f; }
            return tmin;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = EngineGeo.Scale(this); return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)); } }
        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(new Vector3(WorldCenter.x, WorldCenter.y, EngineGeo.Pos(this).z), new Vector3(r * 2f, r * 2f, 0f)); } }
        internal override bool Contains(Vector2 p) => (p - WorldCenter).sqrMagnitude <= WorldRadius * WorldRadius;
        internal override Vector2 Closest(Vector2 p) { var c = WorldCenter; var d = p - c; float r = WorldRadius; return d.sqrMagnitude <= r * r ? p : c + d.normalized * r; }
        internal override float RayHit(Vector2 o, Vector2 d, float r, out Vector2 n)
        {
            var c = WorldCenter; float R = WorldRadius + r; var m = o - c; n = Vector2.zero;
            float b = Vector2.Dot(m, d), cc = m.sqrMagnitude - R * R;
            if (cc <= 0f) { n = -d; return 0f; }
            if (b > 0f) return -1f;
            float disc = b * b - cc; if (disc < 0f) return -1f;
            float t = -b - MathF.Sqrt(disc); n = (o + d * t - c).normalized; return t;
        }
    }

    public struct ContactFilter2D
    {
        public bool useTriggers, useLayerMask, useDepth, useNormalAngle;
        public LayerMask layerMask;
        public float minDepth, maxDepth;
        public static ContactFilter2D noFilter => new ContactFilter2D { useTriggers = true };
        internal bool Accepts(Collider2D c)
        {
            if (!useTriggers && c.isTrigger) return false;
            if (useLayerMask && (layerMask.value & (1 << EngineGeo.Layer(c))) == 0) return false;
            if (useDepth) { float z = EngineGeo.Pos(c).z; if (z < minDepth || z > maxDepth) return false; }
            return true;
        }
    }

    public struct RaycastHit2D
    {
        public Vector2 point, normal, centroid;
        public float distance, fraction;
        public Collider2D collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    public sealed class Rigidbody2D : Component
    {
        internal static readonly List<Rigidbody2D> all = new List<Rigidbody2D>();
        public Rigidbody2D() { lock (all) all.Add(this); }
        public RigidbodyType2D bodyType { get; set; }
        public bool simulated { get; set; } = true;
        public Vector2 linearVelocity { get; set; }
        public Vector2 velocity { get => linearVelocity; set => linearVelocity = value; }
        public float gravityScale { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation { get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0; set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public Vector2 position { get => EngineGeo.Pos(this); set => EngineGeo.SetPos(this, new Vector3(value.x, value.y, EngineGeo.Pos(this).z)); }
        public float rotation { get => EngineGeo.AngleZ(this); set => EngineGeo.SetAngleZ(this, value); }
        /// <summary>
        /// Sets the position at once, while Unity moves the body there during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
        /// <summary>
        /// Does nothing here; in Unity it puts the body to sleep until something wakes it.
        /// </summary>
        public void Sleep() { }
        /// <summary>
        /// Unlike Unity, velocity is not damped and solid colliders never stop the body: it only
        /// gains gravity and moves by its velocity.
        /// </summary>
        internal void Step(float dt)
        {
            if (!simulated || bodyType == RigidbodyType2D.Static) return;
            var v = linearVelocity;
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                v += Physics2D.gravity * gravityScale * dt;
            }
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
            linearVelocity = v;
            if (v != Vector2.zero) position += v * dt;
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();

        static bool Pass(Collider2D c, int mask) => c.Usable && (mask & (1 << EngineGeo.Layer(c))) != 0;
        static List<Collider2D> Find(Func<Collider2D, bool> hit, int mask)
        {
            var r = new List<Collider2D>();
            foreach (var c in Collider2D.Live()) if (Pass(c, mask) && hit(c)) r.Add(c);
            return r;
        }
        static List<Collider2D> Find(Func<Collider2D, bool> hit, ContactFilter2D f)
        {
            var r = new List<Collider2D>();
            foreach (var c in Collider2D.Live()) if (c.Usable && f.Accepts(c) && hit(c)) r.Add(c);
            return r;
        }
        static int Fill(List<Collider2D> found, Collider2D[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }
        static int Fill(List<Collider2D> found, List<Collider2D> results) { results.Clear(); results.AddRange(found); return found.Count; }
        static Func<Collider2D, bool> InCircle(Vector2 p, float r) => c => (c.Closest(p) - p).sqrMagnitude <= r * r;
        static Func<Collider2D, bool> InBox(Vector2 p, Vector2 size) { var b = new Bounds(p, size); return c => { var cb = c.bounds; cb.center = new Vector3(cb.center.x, cb.center.y, 0f); cb.size = new Vector3(cb.size.x, cb.size.y, 0f); return b.Intersects(cb); }; }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Find(InCircle(point, radius), layerMask).ToArray();
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) { var l = Find(InCircle(point, radius), layerMask); return l.Count > 0 ? l[0] : null; }
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, Collider2D[] results) => Fill(Find(InCircle(point, radius), filter), results);
        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D filter, List<Collider2D> results) => Fill(Find(InCircle(point, radius), filter), results);
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) { var l = Find(c => c.Contains(point), layerMask); return l.Count > 0 ? l[0] : null; }
        public static int OverlapPoint(Vector2 point, ContactFilter2D filter, Collider2D[] results) => Fill(Find(c => c.Contains(point), filter), results);
        public static int OverlapPoint(Vector2 point, ContactFilter2D filter, List<Collider2D> results) => Fill(Find(c => c.Contains(point), filter), results);
        /// <summary>
        /// angle is ignored and each collider's axis-aligned bounds is tested; Unity rotates the
        /// box by angle.
        /// </summary>
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) { var l = Find(InBox(point, size), layerMask); return l.Count > 0 ? l[0] : null; }

        static RaycastHit2D[] Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            var d = direction.normalized;
            if (d == Vector2.zero) return hits.ToArray();
            if (float.IsInfinity(distance)) distance = 1e7f;
            foreach (var c in Collider2D.Live())
            {
                if (!Pass(c, layerMask)) continue;
                float t = c.RayHit(origin, d, radius, out var n);
                if (t < 0f || t > distance) continue;
                var p = origin + d * t;
                hits.Add(new RaycastHit2D { collider = c, distance = t, fraction = distance > 0f ? t / distance : 0f, normal = n, point = radius > 0f ? p - n * radius : p, centroid = p });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { var h = Cast(origin, 0f, direction, distance, layerMask); return h.Length > 0 ? h[0] : default; }
        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) { var h = Cast(start, 0f, end - start, (end - start).magnitude, layerMask); return h.Length > 0 ? h[0] : default; }
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { var h = Cast(origin, radius, direction, distance, layerMask); return h.Length > 0 ? h[0] : default; }

        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true)
        {
            if (a == null || b == null) return;
            lock (ignored) { if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); } else { ignored.Remove((a, b)); ignored.Remove((b, a)); } }
        }
        static bool GetIgnoreCollision(Collider2D a, Collider2D b) { lock (ignored) return ignored.Contains((a, b)); }
        /// <summary>
        /// Empty: the queries here read transforms each time they run, so there is nothing to push,
        /// while Unity copies pending Transform changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // Trigger pairs touching in the last step, by the pair (lower id first).
        static readonly HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();
        // One physics step: bodies move by their velocity, then OnTriggerEnter2D/Stay2D/Exit2D go to both objects of each
        // pair where one collider is a trigger and one of them has a simulated Rigidbody2D (as Unity's rules).
        public static bool Simulate(float step)
        {
            // Only trigger messages come out of a step here: Unity also resolves contacts between
            // solid colliders and sends OnCollisionEnter2D, Stay2D and Exit2D, none of which this
            // stub does.
            List<Rigidbody2D> bodies;
            lock (Rigidbody2D.all) { Rigidbody2D.all.RemoveAll(b => !EngineGeo.Live(b)); bodies = new List<Rigidbody2D>(Rigidbody2D.all); }
            foreach (var b in bodies) if (EngineGeo.Active(b)) b.Step(step);

            var cols = Collider2D.Live().FindAll(c => c.Usable);
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    Collider2D a = cols[i], b = cols[j];
                    if (!a.isTrigger && !b.isTrigger) continue;
                    var ra = a.attachedRigidbody; var rb = b.attachedRigidbody;
                    bool ba = ra != null && ra.simulated, bb = rb != null && rb.simulated;
                    if (!ba && !bb) continue;
                    if (ra != null && ReferenceEquals(ra, rb)) continue;
                    if (GetIgnoreCollision(a, b)) continue;
                    if (!Overlap(a, b)) continue;
                    now.Add(Key(a, b));
                }
            var events = new List<(Collider2D, Collider2D, string)>();
            foreach (var p in now) events.Add((p.Item1, p.Item2, touching.Contains(p) ? "OnTriggerStay2D" : "OnTriggerEnter2D"));
            foreach (var p in touching) if (!now.Contains(p)) events.Add((p.Item1, p.Item2, "OnTriggerExit2D"));
            touching.Clear(); foreach (var p in now) touching.Add(p);
            foreach (var (a, b, msg) in events)
            {
                // As Physics2D.callbacksOnDisable: an exit still reaches the side that remains.
                if (EngineGeo.Live(a) && (EngineGeo.Live(b) || msg == "OnTriggerExit2D")) EngineGeo.Send(a, msg, b);
                if (EngineGeo.Live(b) && (EngineGeo.Live(a) || msg == "OnTriggerExit2D")) EngineGeo.Send(b, msg, a);
            }
            return true;
        }
        static (Collider2D, Collider2D) Key(Collider2D a, Collider2D b) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(a) <= System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(b) ? (a, b) : (b, a);
        static bool Overlap(Collider2D a, Collider2D b)
        {
            if (a is CircleCollider2D ca && b is CircleCollider2D cb) { float r = ca.WorldRadius + cb.WorldRadius; return (ca.WorldCenter - cb.WorldCenter).sqrMagnitude <= r * r; }
            if (a is CircleCollider2D c1) { var p = b.Closest(c1.WorldCenter); return (p - c1.WorldCenter).sqrMagnitude <= c1.WorldRadius * c1.WorldRadius; }
            if (b is CircleCollider2D c2) { var p = a.Closest(c2.WorldCenter); return (p - c2.WorldCenter).sqrMagnitude <= c2.WorldRadius * c2.WorldRadius; }
            Bounds x = a.bounds, y = b.bounds;
            return x.min.x <= y.max.x && x.max.x >= y.min.x && x.min.y <= y.max.y && x.max.y >= y.min.y;
        }
    }
}
