// Stand-in for Unity's tilemaps (UnityEngine.TilemapModule, UnityEngine.GridModule): Grid, GridLayout, UnityEngine.Tilemaps.Tilemap, TileBase, Tile, TileFlags, TilemapRenderer, TilemapCollider2D; CompositeCollider2D. Tiles are kept per cell; nothing is drawn.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public virtual Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        /// <summary>
        /// Only the object's position and scale go into the conversion, with no rotation, and the
        /// cell's z is always 0; Unity's GridLayout also applies rotation.
        /// </summary>
        public Vector3Int WorldToCell(Vector3 world)
        {
            var l = WorldToLocal(world); var cs = cellSize;
            return new Vector3Int(cs.x != 0 ? Mathf.FloorToInt(l.x / cs.x) : 0, cs.y != 0 ? Mathf.FloorToInt(l.y / cs.y) : 0, 0);
        }
        public Vector3 CellToWorld(Vector3Int cell) => LocalToWorld(CellToLocal(cell));
        public Vector3 CellToLocal(Vector3Int cell) { var cs = cellSize; return new Vector3(cell.x * cs.x, cell.y * cs.y, cell.z * cs.z); }
        public Vector3 GetCellCenterWorld(Vector3Int cell) => LocalToWorld(CellToLocal(cell) + new Vector3(cellSize.x * 0.5f, cellSize.y * 0.5f, 0f));
        internal Vector3 WorldToLocal(Vector3 w) { var p = EngineGeo.Pos(this); var s = EngineGeo.Scale(this); return new Vector3(s.x != 0 ? (w.x - p.x) / s.x : 0, s.y != 0 ? (w.y - p.y) / s.y : 0, w.z - p.z); }
        internal Vector3 LocalToWorld(Vector3 l) { var p = EngineGeo.Pos(this); var s = EngineGeo.Scale(this); return new Vector3(p.x + l.x * s.x, p.y + l.y * s.y, p.z + l.z * s.z); }
    }

    public sealed class Grid : GridLayout { }

    /// <summary>
    /// This composite has no shape: it never contains a point, no ray hits it, and its bounds are a
    /// zero-size box at the object's position. In Unity it merges the shapes of the colliders set
    /// to be used by the composite.
    /// </summary>
    public class CompositeCollider2D : Collider2D
    {
        public override Bounds bounds => new Bounds(EngineGeo.Pos(this), Vector3.zero);
        internal override bool Contains(Vector2 p) => false;
        internal override Vector2 Closest(Vector2 p) => p;
        internal override float RayHit(Vector2 o, Vector2 d, float r, out Vector2 n) { n = Vector2.zero; return -1f; }
    }
}

namespace UnityEngine.Tilemaps
{
    [Flags] public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, LockAll = 3, InstantiateGameObjectRuntimeOnly = 4, KeepGameObjectRuntimeOnly = 8 }

    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public enum ColliderType { None = 0, Sprite = 1, Grid = 2 }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public TileFlags flags { get; set; } = TileFlags.LockColor;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;
    }

    public sealed class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Color> colors = new Dictionary<Vector3Int, Color>();
        readonly Dictionary<Vector3Int, TileFlags> flags = new Dictionary<Vector3Int, TileFlags>();
        BoundsInt bounds;
        public Color color { get; set; } = Color.white;
        public GridLayout layoutGrid => EngineGeo.InParent<Grid>(this);
        public override Vector3 cellSize { get => layoutGrid != null ? layoutGrid.cellSize : base.cellSize; set => base.cellSize = value; }
        public BoundsInt cellBounds => bounds;
        void Grow(Vector3Int p)
        {
            if (bounds.size.x <= 0 || bounds.size.y <= 0) { bounds = new BoundsInt(p, new Vector3Int(1, 1, 1)); return; }
            var mn = Vector3Int.FloorToInt(Vector3.Min(bounds.min, p));
            var mx = Vector3Int.FloorToInt(Vector3.Max(bounds.max, p + new Vector3Int(1, 1, 1)));
            bounds = new BoundsInt(mn, mx - mn);
        }
        public void SetTile(Vector3Int p, TileBase tile)
        {
            if (tile == null) { tiles.Remove(p); colors.Remove(p); flags.Remove(p); return; }
            tiles[p] = tile; colors.Remove(p);
            flags[p] = tile is Tile t ? t.flags : TileFlags.LockColor;
            Grow(p);
        }
        public void SetTilesBlock(BoundsInt position, TileBase[] tileArray)
        {
            int i = 0;
            foreach (var p in position.allPositionsWithin) { if (i >= tileArray.Length) break; SetTile(p, tileArray[i++]); }
        }
        public TileBase GetTile(Vector3Int p) => tiles.TryGetValue(p, out var t) && t != null ? t : null;
        public bool HasTile(Vector3Int p) => GetTile(p) != null;
        public Sprite GetSprite(Vector3Int p) => GetTile(p) is Tile t ? t.sprite : null;
        public void ClearAllTiles() { tiles.Clear(); colors.Clear(); flags.Clear(); bounds = default; }
        public void CompressBounds()
        {
            bounds = default;
            foreach (var p in new List<Vector3Int>(tiles.Keys)) if (HasTile(p)) Grow(p);
        }
        public void SetTileFlags(Vector3Int p, TileFlags f) { if (HasTile(p)) flags[p] = f; }
        public TileFlags GetTileFlags(Vector3Int p) => flags.TryGetValue(p, out var f) ? f : TileFlags.None;
        // As Unity: a cell's colour can be set only when its tile does not lock colour.
        public void SetColor(Vector3Int p, Color c) { if (HasTile(p) && (GetTileFlags(p) & TileFlags.LockColor) == 0) colors[p] = c; }
        public Color GetColor(Vector3Int p) => colors.TryGetValue(p, out var c) ? c : GetTile(p) is Tile t ? t.color : Color.white;
        /// <summary>
        /// Does nothing here; in Unity it asks the tile at that cell to refresh its rendering data.
        /// </summary>
        public void RefreshTile(Vector3Int p) { }
        internal IEnumerable<Vector3Int> Cells { get { foreach (var kv in tiles) if (kv.Value != null) yield return kv.Key; } }
    }

    public sealed class TilemapRenderer : Renderer
    {
    }

    // The shape is the cells of the Tilemap on the same object whose tile has a collider.
    public sealed class TilemapCollider2D : Collider2D
    {
        Tilemap Map => EngineGeo.Sibling<Tilemap>(this);
        IEnumerable<Bounds> Cells()
        {
            var m = Map; if (m == null) yield break;
            var cs = m.cellSize; var s = EngineGeo.Scale(this);
            var size = new Vector3(Mathf.Abs(cs.x * s.x), Mathf.Abs(cs.y * s.y), 0f);
            // Every tile whose collider type is not None fills its whole cell, and so does a tile
            // that is not a Tile; in Unity, Sprite tiles take their shape from the sprite's
            // physics shape, and only Grid tiles fill the cell.
            foreach (var p in m.Cells)
                if (!(m.GetTile(p) is Tile t) || t.colliderType != Tile.ColliderType.None)
                    yield return new Bounds(m.GetCellCenterWorld(p) + new Vector3(offset.x, offset.y, 0f), size);
        }
        public override Bounds bounds
        {
            get { bool any = false; var b = new Bounds(EngineGeo.Pos(this), Vector3.zero); foreach (var c in Cells()) { if (!any) { b = c; any = true; } else b.Encapsulate(c); } return b; }
        }
        internal override bool Contains(Vector2 p)
        {
            var m = Map; if (m == null) return false;
            var cell = m.WorldToCell(new Vector3(p.x - offset.x, p.y - offset.y, 0f));
            return m.HasTile(cell) && (!(m.GetTile(cell) is Tile t) || t.colliderType != Tile.ColliderType.None);
        }
        internal override Vector2 Closest(Vector2 p)
        {
            if (Contains(p)) return p;
            Vector2 best = p; float bd = float.PositiveInfinity;
            foreach (var c in Cells()) { var q = (Vector2)c.ClosestPoint(p); float d = (q - p).sqrMagnitude; if (d < bd) { bd = d; best = q; } }
            return best;
        }
        internal override float RayHit(Vector2 o, Vector2 d, float r, out Vector2 n)
        {
            float best = -1f; n = Vector2.zero;
            foreach (var c in Cells())
            {
                var h = (Vector2)c.extents + new Vector2(r, r); var ce = (Vector2)c.center;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; Vector2 nn = Vector2.zero; bool miss = false;
                for (int a = 0; a < 2 && !miss; a++)
                {
                    float oa = o[a], da = d[a], lo = ce[a] - h[a], hi = ce[a] + h[a];
                    if (Mathf.Abs(da) < 1e-9f) { if (oa < lo || oa > hi) miss = true; continue; }
                    float t1 = (lo - oa) / da, t2 = (hi - oa) / da, sg = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1f; }
                    if (t1 > tmin) { tmin = t1; nn = a == 0 ? new Vector2(sg, 0) : new Vector2(0, sg); }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) miss = true;
                }
                if (miss || tmax < 0f) continue;
                float t = Mathf.Max(tmin, 0f);
                if (best < 0f || t < best) { best = t; n = tmin < 0f ? -d : nn; }
            }
            return best;
        }
    }
}
