// Stand-in for Unity's UnityEngine.Bounds and BoundsInt (UnityEngine.CoreModule).
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { m_Extents = (mx - mn) * 0.5f; m_Center = mn + m_Extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) { m_Extents += new Vector3(amount, amount, amount) * 0.5f; }
        public void Expand(Vector3 amount) { m_Extents += amount * 0.5f; }
        public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public bool Intersects(Bounds o) { var a = min; var b = max; var c = o.min; var d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
        public Vector3 ClosestPoint(Vector3 p) { var a = min; var b = max; return new Vector3(Mathf.Clamp(p.x, a.x, b.x), Mathf.Clamp(p.y, a.y, b.y), Mathf.Clamp(p.z, a.z, b.z)); }
        public static bool operator ==(Bounds a, Bounds b) => a.m_Center == b.m_Center && a.m_Extents == b.m_Extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    [Serializable]
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        Vector3Int m_Position, m_Size;
        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ) { m_Position = new Vector3Int(xMin, yMin, zMin); m_Size = new Vector3Int(sizeX, sizeY, sizeZ); }
        public BoundsInt(Vector3Int position, Vector3Int size) { m_Position = position; m_Size = size; }
        public Vector3Int position { get => m_Position; set => m_Position = value; }
        public Vector3Int size { get => m_Size; set => m_Size = value; }
        public int x { get => m_Position.x; set => m_Position.x = value; }
        public int y { get => m_Position.y; set => m_Position.y = value; }
        public int z { get => m_Position.z; set => m_Position.z = value; }
        public Vector3Int min { get => new Vector3Int(xMin, yMin, zMin); set { xMin = value.x; yMin = value.y; zMin = value.z; } }
        public Vector3Int max { get => new Vector3Int(xMax, yMax, zMax); set { xMax = value.x; yMax = value.y; zMax = value.z; } }
        public int xMin { get => Math.Min(m_Position.x, m_Position.x + m_Size.x); set { int old = xMax; m_Position.x = value; m_Size.x = old - value; } }
        public int yMin { get => Math.Min(m_Position.y, m_Position.y + m_Size.y); set { int old = yMax; m_Position.y = value; m_Size.y = old - value; } }
        public int zMin { get => Math.Min(m_Position.z, m_Position.z + m_Size.z); set { int old = zMax; m_Position.z = value; m_Size.z = old - value; } }
        public int xMax { get => Math.Max(m_Position.x, m_Position.x + m_Size.x); set => m_Size.x = value - m_Position.x; }
        public int yMax { get => Math.Max(m_Position.y, m_Position.y + m_Size.y); set => m_Size.y = value - m_Position.y; }
        public int zMax { get => Math.Max(m_Position.z, m_Position.z + m_Size.z); set => m_Size.z = value - m_Position.z; }
        public Vector3 center => new Vector3(x + m_Size.x / 2f, y + m_Size.y / 2f, z + m_Size.z / 2f);
        public bool Contains(Vector3Int p) => p.x >= xMin && p.y >= yMin && p.z >= zMin && p.x < xMax && p.y < yMax && p.z < zMax;
        public PositionEnumerator allPositionsWithin => new PositionEnumerator(min, max);
        public struct PositionEnumerator : IEnumerator<Vector3Int>
        {
            readonly Vector3Int mn, mx; Vector3Int cur;
            public PositionEnumerator(Vector3Int min, Vector3Int max) { mn = min; mx = max; cur = min; cur.x--; }
            public PositionEnumerator GetEnumerator() => this;
            public bool MoveNext()
            {
                if (mn.x >= mx.x || mn.y >= mx.y || mn.z >= mx.z) return false;
                if (cur.z >= mx.z) return false;
                cur.x++;
                if (cur.x >= mx.x) { cur.x = mn.x; cur.y++; if (cur.y >= mx.y) { cur.y = mn.y; cur.z++; if (cur.z >= mx.z) return false; } }
                return true;
            }
            public void Reset() { cur = mn; cur.x--; }
            public Vector3Int Current => cur;
            object IEnumerator.Current => cur;
            public void Dispose() { }
        }
        public static bool operator ==(BoundsInt a, BoundsInt b) => a.m_Position == b.m_Position && a.m_Size == b.m_Size;
        public static bool operator !=(BoundsInt a, BoundsInt b) => !(a == b);
        public bool Equals(BoundsInt o) => this == o;
        public override bool Equals(object o) => o is BoundsInt b && this == b;
        public override int GetHashCode() => HashCode.Combine(m_Position, m_Size);
        public override string ToString() => $"Position: {m_Position}, Size: {m_Size}";
    }
}
