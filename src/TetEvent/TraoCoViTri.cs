/*
 * Finds standing spots for visitors on a loaded scene's floor. Lay gathers, per scene handle, the
 * floor tilemaps that have cells and the blocking tilemaps, caching them for 600 seconds or until
 * a floor tilemap is destroyed. ChonCho samples random cells weighted by tilemap area, ChonGanTam
 * scans square rings outward from a point, and both accept a cell only when ODung passes. TamMap
 * returns the centre of the combined floor bounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Tilemaps;

/// <summary>
/// Tìm chỗ sàn vững để thả khách Trao Cờ.
///
/// Sàn là các tilemap Tilemap_NenDat* của map. Một ô chỉ được chọn khi nó và
/// bốn ô kề đều có tile, quanh nó không có tilemap chặn, không có collider
/// đặc, và đủ xa những chỗ khách vừa đứng.
/// </summary>
public static class TraoCoViTri
{
    private class BoMap
    {
        /// <summary>
        /// Time.unscaledTime after which this entry is rebuilt.
        /// </summary>
        public float han;
        public List<Tilemap> nen = new List<Tilemap>();
        public List<Tilemap> chan = new List<Tilemap>();
    }

    /// <summary>
    /// Keyed by Scene.handle; entries for unloaded scenes are never removed.
    /// </summary>
    private static readonly Dictionary<int, BoMap> nho = new Dictionary<int, BoMap>();
    /// <summary>
    /// Shared result buffer for OverlapCircle, so at most 16 colliders are examined per check.
    /// </summary>
    private static readonly Collider2D[] dem = new Collider2D[16];
    /// <summary>
    /// No layer or trigger filtering, so ODung itself decides which hits matter.
    /// </summary>
    private static readonly ContactFilter2D LOC_HET = ContactFilter2D.noFilter;

    /// <summary>
    /// Case-sensitive prefix checks on the tilemap object's name.
    /// </summary>
    private static bool LaChan(string ten)
    {
        return ten.StartsWith("Tilemap_VatCan", StringComparison.Ordinal)
            || ten.StartsWith("Tilemap_vungcam", StringComparison.Ordinal)
            || ten.StartsWith("Tilemap_Ban", StringComparison.Ordinal)
            || ten.StartsWith("Tilemap_Vattilethap", StringComparison.Ordinal)
            || ten.StartsWith("Tilemap_tilecao", StringComparison.Ordinal);
    }

    /// <summary>Gom tilemap sàn và tilemap chặn của một scene, nhớ 10 phút.</summary>
    private static BoMap Lay(Scene s)
    {
        BoMap b;
        // Reuses the entry only if it has not expired and no floor tilemap has been destroyed;
        // null blocking tilemaps are skipped later in ODung.
        if (nho.TryGetValue(s.handle, out b) && Time.unscaledTime < b.han
            && !b.nen.Exists(t => t == null))
            return b;

        b = new BoMap { han = Time.unscaledTime + 600f };
        foreach (GameObject goc in s.GetRootGameObjects())
        {
            // The true argument includes inactive children.
            foreach (Tilemap tm in goc.GetComponentsInChildren<Tilemap>(true))
            {
                if (tm == null) continue;
                string ten = tm.gameObject.name;
                if (ten.StartsWith("Tilemap_NenDat", StringComparison.Ordinal))
                {
                    // CompressBounds shrinks cellBounds to painted cells, so the area weights and
                    // random ranges cover only those; tilemaps left empty are dropped.
                    tm.CompressBounds();
                    if (tm.cellBounds.size.x > 0 && tm.cellBounds.size.y > 0)
                        b.nen.Add(tm);
                }
                else if (LaChan(ten))
                {
                    b.chan.Add(tm);
                }
            }
        }
        nho[s.handle] = b;
        return b;
    }

    public static bool ChonCho(Scene s, List<Vector2> tranh, float cach, out Vector2 kq)
    {
        kq = Vector2.zero;
        BoMap b = Lay(s);
        if (b.nen.Count == 0) return false;

        // Total cell count across all floor bounds, used as the sampling range.
        long tong = 0;
        foreach (Tilemap tm in b.nen)
            tong += (long)tm.cellBounds.size.x * tm.cellBounds.size.y;
        float cach2 = cach * cach;

        // Makes up to 120 attempts and returns false if every one fails.
        for (int lan = 0; lan < 120; lan++)
        {
            // Chọn tilemap theo diện tích, rồi chọn một ô trong bounds của nó.
            long r = (long)(UnityEngine.Random.value * tong);
            Tilemap chon = b.nen[0];
            foreach (Tilemap tm in b.nen)
            {
                long dt = (long)tm.cellBounds.size.x * tm.cellBounds.size.y;
                if (r < dt) { chon = tm; break; }
                r -= dt;
            }

            BoundsInt bi = chon.cellBounds;
            // Random.Range with ints excludes the maximum, so xMin 0 and xMax 10 give x from 1 to
            // 8, skipping the outer ring whose neighbours lie outside the bounds.
            Vector3Int o = new Vector3Int(
                UnityEngine.Random.Range(bi.xMin + 1, bi.xMax - 1),
                UnityEngine.Random.Range(bi.yMin + 1, bi.yMax - 1), 0);
            Vector2 p;
            if (ODung(b, chon, o, s, tranh, cach2, out p))
            {
                kq = p;
                return true;
            }
        }
        return false;
    }

    /// <summary>Tâm của toàn bộ vùng sàn trong map.</summary>
    public static bool TamMap(Scene s, out Vector2 tam)
    {
        tam = Vector2.zero;
        if (!s.IsValid() || !s.isLoaded) return false;
        BoMap b = Lay(s);
        if (b.nen.Count == 0) return false;

        // The first tilemap seeds the bounds at its own midpoint, so the default origin is never
        // included.
        Bounds vung = default(Bounds);
        bool dau = true;
        foreach (Tilemap tm in b.nen)
        {
            BoundsInt bi = tm.cellBounds;
            // CellToWorld returns a cell's corner; bi.max is exclusive, so it gives the far edge
            // of the bounds.
            Vector3 min = tm.CellToWorld(bi.min);
            Vector3 max = tm.CellToWorld(bi.max);
            if (dau)
            {
                vung = new Bounds((min + max) * 0.5f, Vector3.zero);
                dau = false;
            }
            vung.Encapsulate(min);
            vung.Encapsulate(max);
        }
        tam = vung.center;
        return true;
    }

    /// <summary>Tìm chỗ đứng được gần một điểm nhất, dò theo từng vòng vuông.</summary>
    public static bool ChonGanTam(Scene s, Vector2 tam, out Vector2 kq, int banKinhO = 60)
    {
        // On failure kq stays equal to tam.
        kq = tam;
        if (!s.IsValid() || !s.isLoaded) return false;
        BoMap b = Lay(s);
        if (b.nen.Count == 0) return false;

        List<Vector2> khongTranh = new List<Vector2>();
        // Ring vong holds the points whose larger axis offset equals vong: ring 0 is tam itself
        // and ring 1 is the eight points around it. Steps are one world unit, not one cell.
        for (int vong = 0; vong <= banKinhO; vong++)
        {
            for (int x = -vong; x <= vong; x++)
            {
                for (int y = -vong; y <= vong; y++)
                {
                    if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(y)) != vong) continue;
                    Vector2 diem = tam + new Vector2(x, y);
                    foreach (Tilemap tm in b.nen)
                    {
                        Vector3Int o = tm.WorldToCell(diem);
                        if (!tm.HasTile(o)) continue;
                        Vector2 p;
                        // An empty avoid list with spacing 0 turns off the spacing check. The
                        // break skips the remaining tilemaps for this point once the first tilemap
                        // with a tile fails.
                        if (!ODung(b, tm, o, s, khongTranh, 0f, out p)) break;
                        kq = p;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private static bool ODung(BoMap b, Tilemap tm, Vector3Int o, Scene s,
                              List<Vector2> tranh, float cach2, out Vector2 p)
    {
        p = Vector2.zero;
        // The cell and its four orthogonal neighbours must all hold tiles on the same tilemap.
        if (!tm.HasTile(o)) return false;
        if (!tm.HasTile(o + Vector3Int.left) || !tm.HasTile(o + Vector3Int.right)
            || !tm.HasTile(o + Vector3Int.up) || !tm.HasTile(o + Vector3Int.down))
            return false;

        // Squared distances are compared with cach2, so a cach2 of 0 rejects nothing.
        p = tm.GetCellCenterWorld(o);

        foreach (Vector2 cu in tranh)
            if ((cu - p).sqrMagnitude < cach2) return false;

        // Quanh ô không được có tilemap chặn.
        for (int x = -1; x <= 1; x++)
        {
            for (int y = -1; y <= 1; y++)
            {
                // Samples a 3×3 grid of points 0.9 world units apart around the cell centre.
                Vector3 d = new Vector3(p.x + x * 0.9f, p.y + y * 0.9f, 0f);
                foreach (Tilemap c in b.chan)
                    if (c != null && c.HasTile(c.WorldToCell(d))) return false;
            }
        }

        // Không đè lên collider đặc hay trigger nhỏ.
        int so = Physics2D.OverlapCircle(p, 0.6f, LOC_HET, dem);
        for (int i = 0; i < so; i++)
        {
            Collider2D col = dem[i];
            if (col == null || !col.enabled || col.gameObject.scene != s) continue;
            if (col is TilemapCollider2D || col is CompositeCollider2D) return false;
            if (!col.isTrigger) return false;
            Vector3 kt = col.bounds.size;
            if (kt.x < 6f && kt.y < 6f) return false;
        }
        return true;
    }
}
