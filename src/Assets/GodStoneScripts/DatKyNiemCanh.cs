/*
 * Draws the client's view of a 40x40 grid of land plots around the local player and keeps it in
 * step with the server. Update runs only while the player is in this object's scene. XetVung adds
 * placeholder ManhCl entries for the 3x3 plots around the player to daTai, queues them in canVe
 * and asks the server for them. It also drops plots more than two away and tells the server so.
 * Server replies arrive through PlayerStats.OnDkManh in NhanManh, which fills the entry and calls
 * VeManh. VeManh writes the four tilemaps and rebuilds decorations, crops, pets and the name sign
 * under one root object per plot.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;

/// <summary>
/// Canh Dat Ky Niem phia client: tai/ve cac manh quanh nguoi choi, cay, do trang tri,
/// vat nuoi, bien ten va lop xem truoc khi xay.
/// </summary>
public class DatKyNiemCanh : MonoBehaviour
{
    // Tilemap do tool tao — tu gan theo ten.
    [Header("Tilemap (tool tạo scene tự gán)")]
    public Tilemap tmNen;
    /// <summary>
    /// Holds layer 1 of a plot's build data; tmTrangTri and tmVatCan below hold layers 2 and 3,
    /// while tmNen takes the road border, locked cells, crop soil and layer 0.
    /// </summary>
    public Tilemap tmSan;
    public Tilemap tmTrangTri;
    public Tilemap tmVatCan;
    /// <summary>
    /// Written only by the preview methods near the end; XoaManh does not clear it.
    /// </summary>
    public Tilemap tmXemTruoc;

    /// <summary>
    /// Next run times, compared against Time.unscaledTime; they start at 0, so the first Update
    /// runs each timed task at once.
    /// </summary>
    float hanXet;
    float hanCay;
    float hanSapXep;
    /// <summary>
    /// Resolved once in NapTile, either from the catalog or as a flat colour tile, so none of these
    /// is left null.
    /// </summary>
    TileBase oCo;
    TileBase oDuong;
    TileBase oChuaMo;
    TileBase oDatCuoc;
    TileBase oDatUot;
    Tile oTrangTile;
    DanhMucXay dm;

    public static DatKyNiemCanh Instance { get; private set; }
    /// <summary>
    /// Raised after a server packet is applied and when a crop changes growth stage.
    /// </summary>
    public static event System.Action<ManhCl> OnManhDoi;
    public bool LaMayChu => Application.isBatchMode;

    void Awake()
    {
        // Returning before Instance is set keeps Instance null in batch mode; OnDestroy still runs
        // its unsubscribe, which is harmless when nothing was added.
        if (Application.isBatchMode) { enabled = false; return; }   // may chu khong can hinh
        Instance = this;
        TimTilemap();
        NapTile();
        // Paired with the unsubscribe in OnDestroy so a destroyed map no longer receives packets.
        PlayerStats.OnDkManh += NhanManh;
    }

    void OnDestroy()
    {
        PlayerStats.OnDkManh -= NhanManh;
        if (Instance == this) Instance = null;   // reset singleton khi map bien mat
        PlayerInput.ChanDiBangCham = false;      // huy chan di bang cham cung luc voi map
        DatKyNiemHUD.ThanhCongCu(false);
    }

    void TimTilemap()
    {
        // includeInactive is true so disabled layers are found too; a field already set in the
        // Inspector keeps its value, and children with other names are ignored.
        var tms = GetComponentsInChildren<Tilemap>(true);
        foreach (var t in tms)
            switch (t.name)
            {
                case "Tilemap_NenDat": if (tmNen == null) tmNen = t; break;
                case "Lop_San":        if (tmSan == null) tmSan = t; break;
                case "Lop_TrangTri":   if (tmTrangTri == null) tmTrangTri = t; break;
                case "Lop_VatCan":     if (tmVatCan == null) tmVatCan = t; break;
                case "Lop_XemTruoc":   if (tmXemTruoc == null) tmXemTruoc = t; break;
            }
    }

    void NapTile()
    {
        // May be null; every later use of dm checks for that.
        dm = DanhMucXay.Lay();
        // Tile trang 1x1 dung chung; mau dat qua Tile.color.
        var tex = Texture2D.whiteTexture;
        // Pixels per unit equals the texture width, so the sprite spans exactly one world unit,
        // one tilemap cell.
        var sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                               new Vector2(0.5f, 0.5f), tex.width);
        oTrangTile = ScriptableObject.CreateInstance<Tile>();
        oTrangTile.sprite = sp;
        // TileFlags.None lets a cell's colour be changed after placement, which DatXemTruoc relies
        // on.
        oTrangTile.flags = TileFlags.None;
        oTrangTile.colliderType = Tile.ColliderType.None;

        // Tile gan tay trong DanhMucXay. Khong co thi dung tile mau — khong de o trong.
        oCo       = dm != null && dm.oCo != null ? dm.oCo : TileMau(new Color32(110, 168, 74, 255));
        oDuong    = dm != null && dm.oDuong != null ? dm.oDuong : TileMau(new Color32(201, 168, 114, 255));
        // A locked cell falls back first to the catalog's grass tile, then to a colour; wet soil
        // falls back to the dry soil tile in the same way.
        oChuaMo   = dm != null && dm.oChuaMo != null ? dm.oChuaMo : (dm != null && dm.oCo != null ? dm.oCo : TileMau(new Color32(90, 138, 62, 255)));
        oDatCuoc  = dm != null && dm.oDatCuoc != null ? dm.oDatCuoc : TileMau(new Color32(122, 82, 46, 255));
        oDatUot   = dm != null && dm.oDatUot != null ? dm.oDatUot : (dm != null && dm.oDatCuoc != null ? dm.oDatCuoc : TileMau(new Color32(85, 54, 28, 255)));
    }

    /// <summary>
    /// Must run after oTrangTile exists, because it reuses that tile's sprite.
    /// </summary>
    Tile TileMau(Color c)
    {
        var t = ScriptableObject.CreateInstance<Tile>();
        t.sprite = oTrangTile.sprite;
        t.color = c;
        t.flags = TileFlags.None;
        t.colliderType = Tile.ColliderType.None;
        return t;
    }

    public Tile TileTrang => oTrangTile;

    /// Nguoi choi co dang o cung scene voi map nay khong.
    bool DangOTrongMap()
    {
        var p = PlayerStats.Instance;
        // Comparing scenes lets the map stay loaded while the player is in another scene, and then
        // Update does nothing.
        return p != null && p.gameObject.scene == gameObject.scene;
    }

    void Update()
    {
        bool trongMap = DangOTrongMap();
        DatKyNiemHUD.ThanhCongCu(trongMap);
        if (!trongMap) return;
        // Clicks over UI are ignored, so only clicks on the world reach the HUD.
        if (Input.GetMouseButtonDown(0) && !UIClickGuard.IsPointerOverUI()) DatKyNiemHUD.Cham(Input.mousePosition);
        float now = Time.unscaledTime;
        // XetVung itself returns early unless the standing plot changed, so this check is cheap.
        if (now >= hanXet) { hanXet = now + 0.4f; XetVung(); }
        if (canVe.Count > 0)
        {   // ve 1 manh moi khung — chong lag
            // A queued plot is usually still a placeholder with no data, so it is first drawn as
            // road, grass and wild decoration until its packet arrives.
            int id = canVe.Dequeue();
            // A plot dropped from daTai before its turn is skipped.
            if (daTai.TryGetValue(id, out var mv)) VeManh(mv);
        }
        if (now >= hanCay) { hanCay = now + 2f; CapNhatCayHien(); }
        if (now >= hanSapXep) { hanSapXep = now + 0.15f; SapXepTheoY(); }
    }

    // ==================== VUNG ====================

    /// Ma manh nguoi choi dang dung, -1 neu chua co nguoi choi.
    public int ManhDangDung()
    {
        var p = PlayerStats.Instance;
        if (p == null) return -1;
        // The out id from ManhCuaO is discarded; the method returns whatever ManhCuaO returns.
        return DatKyNiemConfig.ManhCuaO(DatKyNiemConfig.OCuaTheGioi(p.transform.position), out int id);
    }

    void XetVung()
    {
        // Cell coordinates are divided by 54 and clamped, e.g. cell x 110 gives column 2, and any
        // position past the edge snaps to column 0 or 39.
        const int CANH = 54, CHUC = 40;   // 54 o moi manh (ke ca duong), 40x40 manh
        var p = PlayerStats.Instance;
        // Not null-checked because Update calls this only after DangOTrongMap found an instance.
        var o = DatKyNiemConfig.OCuaTheGioi(p.transform.position);
        int cx = Mathf.Clamp(o.x / CANH, 0, CHUC - 1);
        int cy = Mathf.Clamp(o.y / CANH, 0, CHUC - 1);
        int manhDung = DatKyNiemConfig.MaManh(cx, cy);
        // manhDungCuoi starts at -999, so the first call always loads.
        if (manhDung == manhDungCuoi) return;
        manhDungCuoi = manhDung;

        const int BAN_KINH = 1;   // 3x3 quanh nguoi choi
        var xinGoi = new List<int>();
        for (int dx = -BAN_KINH; dx <= BAN_KINH; dx++)
            for (int dy = -BAN_KINH; dy <= BAN_KINH; dy++)
            {
                int x = cx + dx, y = cy + dy;
                if (x < 0 || y < 0 || x >= CHUC || y >= CHUC) continue;
                int id = DatKyNiemConfig.MaManh(x, y);
                // Ids MaHopLe rejects are neither requested nor drawn.
                if (!DatKyNiemConfig.MaHopLe(id)) continue;
                if (!daTai.ContainsKey(id))
                {
                    // Placeholder with d null; it stays in daTai so a later packet for this id is
                    // accepted.
                    var m = new ManhCl { id = id };
                    daTai[id] = m;
                    canVe.Enqueue(id);   // ve tu tu, khong ve 9 manh cung 1 khung
                    xinGoi.Add(id);
                }
            }
        // Tray bot manh xa: do/cay/ve deu nam duoi goc cua manh -> xoa la mat sach.
        var bo = new List<int>();
        foreach (var kv in daTai)
        {
            // The id is read back as column id % 40 and row id / 40. Plots up to two away are
            // kept, so stepping back one plot reloads nothing: standing at column 5 keeps columns
            // 3 to 7 and drops column 8.
            int x = kv.Key % CHUC, y = kv.Key / CHUC;
            if (Mathf.Abs(x - cx) > BAN_KINH + 1 || Mathf.Abs(y - cy) > BAN_KINH + 1) bo.Add(kv.Key);
        }
        // Removal happens after the loop because daTai cannot change while it is being enumerated.
        foreach (var id in bo) XoaManh(id);

        var pl = PlayerStats.Instance;
        if (xinGoi.Count > 0)
        {
            // Records which ids have a request open; NhanManh and XoaManh remove them again.
            foreach (var id in xinGoi) dangXin.Add(id);
            pl.CmdDkXinManh(xinGoi.ToArray());
        }
        // Tells the server to stop sending these plots.
        if (bo.Count > 0) pl.CmdDkBoManh(bo.ToArray());
    }

    /// Xin lai du lieu mot manh.
    public void XinLai(int id)
    {
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdDkXinManh(new[] { id });
    }

    void XoaManh(int id)
    {
        if (!daTai.TryGetValue(id, out var m)) return;
        daTai.Remove(id);
        dangXin.Remove(id);
        var go = DatKyNiemConfig.GocManh(id);
        // The 54x54 block covers the road border as well as the 50x50 inner area.
        var vung = new BoundsInt(go.x, go.y, 0, 54, 54, 1);
        // An array of nulls, so SetTilesBlock erases every cell in the block.
        var trong = new TileBase[54 * 54];
        if (tmNen != null) tmNen.SetTilesBlock(vung, trong);
        if (tmSan != null) tmSan.SetTilesBlock(vung, trong);
        if (tmTrangTri != null) tmTrangTri.SetTilesBlock(vung, trong);
        if (tmVatCan != null) tmVatCan.SetTilesBlock(vung, trong);
        if (m.goc != null) Destroy(m.goc);   // do trang tri, cay, vat, bien deu nam duoi goc
    }

    void NhanManh(byte[] goi)
    {
        // 13 bytes is the fixed header read below: a 4-byte id, an 8-byte time and a 1-byte flag.
        // Packets that arrive while the player is outside the map are dropped.
        if (goi == null || goi.Length < 13 || !DangOTrongMap()) return;
        ManhCl m;
        try
        {
            using (var ms = new MemoryStream(goi))
            using (var r = new BinaryReader(ms))
            {
                int id = r.ReadInt32();
                double t = r.ReadDouble();
                bool coNoiDung = r.ReadBoolean();
                // Packets for plots no longer in daTai are ignored, so a late reply cannot bring
                // back a dropped plot.
                if (!daTai.TryGetValue(id, out m)) return;
                // Stores server time minus local time, so BayGio rebuilds the server clock; server
                // 1000.0 and local 998.5 give lechGio 1.5.
                m.lechGio = t - DatKyNiemConfig.GioUnix();
                m.coDuLieu = true;
                if (coNoiDung)
                {
                    // The read order must match the server's writer field for field, or every
                    // later read is shifted.
                    m.chuTen = r.ReadString();
                    m.laChu = r.ReadBoolean();
                    m.kyNiem = r.ReadBoolean();
                    m.duocThu = r.ReadBoolean();
                    var dm0 = new DatKyNiemManh { id = id, chuTen = m.chuTen };
                    dm0.DocNoiDung(r);
                    m.d = dm0;
                }
                else
                {
                    // A plot without content clears owner fields, so the sign shows it as empty.
                    m.d = null; m.chuTen = ""; m.laChu = m.kyNiem = m.duocThu = false;
                }
            }
        }
        catch (System.Exception e) { Debug.LogError("[Đất Kỷ Niệm] Đọc gói mảnh: " + e.Message); return; }
        dangXin.Remove(m.id);
        VeManh(m);
        OnManhDoi?.Invoke(m);
    }

    public ManhCl LayManh(int id) => daTai.TryGetValue(id, out var m) ? m : null;

    TileBase TileGach(int id)
    {
        // Ids of 0 or below mean no tile in this layer.
        if (id <= 0 || dm == null) return null;
        var dt = dm.Tim(id);
        return dt != null ? dt.tile : null;
    }

    /// Bam on dinh theo (manh, o): cung manh luon ra cung do trang tri hoang.
    static uint Bam(int a, int b)
    {
        unchecked
        {
            // Multiply, xor and shift mixing in unchecked arithmetic, so overflow wraps instead of
            // throwing; the result depends only on (a, b), so the same plot gets the same wild
            // decoration on every redraw.
            int h = a * 73856093 ^ b * 19349663;
            int z = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (uint)(z ^ (int)((uint)z >> 15));
        }
    }

    void VeManh(ManhCl m)
    {
        int id = m.id;
        var d = m.d;
        // x runs 0..53 and lx = x - 2, so x 0, 1, 52 and 53 give lx outside 0..49 and draw road.
        const int DAY = 54, O = 50, DEM = 2;                 // 50 o trong + 2 o duong moi canh
        Vector2Int go = DatKyNiemConfig.GocManh(id);
        var tiles = new TileBase[DAY * DAY];
        for (int y = 0; y < DAY; y++)
            for (int x = 0; x < DAY; x++)
            {
                int lx = x - DEM, ly = y - DEM;
                TileBase t;
                if (lx < 0 || ly < 0 || lx >= O || ly >= O) t = oDuong;   // duong + bien
                else if (d == null) t = oCo;
                else
                {
                    // Row-major index into the 50x50 inner grid: cell (3, 2) is index 103.
                    int c = lx + ly * O;
                    if (!d.ODaMo(c)) t = oChuaMo;
                    else if (d.cay.TryGetValue((short)c, out var cv))
                        t = cv.tuoi ? oDatUot : oDatCuoc;
                    else
                    {
                        // Layer 0 of the build data; a zero or unknown tile id shows grass.
                        var tg = TileGach(d.Gach(0, c));
                        t = tg != null ? tg : oCo;
                    }
                }
                tiles[x + y * DAY] = t;
            }
        if (tmNen != null)
            tmNen.SetTilesBlock(new BoundsInt(go.x, go.y, 0, DAY, DAY, 1), tiles);

        // San/trang tri/vat can — o trong 50x50
        Vector2Int gx = DatKyNiemConfig.GocXay(id);
        var vungX = new BoundsInt(gx.x, gx.y, 0, O, O, 1);
        for (int lop = 1; lop <= 3; lop++)
        {
            Tilemap tm = lop == 1 ? tmSan : lop == 2 ? tmTrangTri : tmVatCan;
            if (tm == null) continue;
            var tl = new TileBase[O * O];
            for (int i = 0; i < tl.Length; i++)
            {
                if (d != null)
                {
                    // A locked cell leaves null, so any overlay tile drawn there earlier is
                    // erased.
                    if (!d.ODaMo(i)) continue;
                    var t = TileGach(d.Gach(lop, i));
                    if (t != null) tl[i] = t;
                }
                else if (lop == 2 && dm != null && dm.oHoang != null && dm.oHoang.Count > 0)
                {
                    // Manh hoang: trang tri ngau nhien nhung co dinh theo manh
                    uint h = Bam(id, i);
                    // The low 16 bits give a chance in 0..1 compared with matDoHoang, and the high
                    // 16 bits pick the tile. A low half of 6553 gives about 0.1, so the cell gets
                    // decoration only if matDoHoang exceeds 0.1.
                    if ((h & 0xFFFF) / 65535f < dm.matDoHoang)
                        tl[i] = dm.oHoang[(int)((h >> 16) % (uint)dm.oHoang.Count)];
                }
            }
            // Writing the whole block also clears tiles left from the previous draw.
            tm.SetTilesBlock(vungX, tl);
        }

        VeVatThe(m);
    }

    void VeVatThe(ManhCl m)
    {
        // The root is created once per plot and reused across redraws; XoaManh destroys it with
        // all its children.
        if (m.goc == null)
        {
            m.goc = new GameObject("Manh_" + m.id);
            m.goc.transform.SetParent(transform, false);
            m.goc.transform.position = Vector3.zero;   // toa do WORLD, khong theo vi tri Tilemap
        }
        var d = m.d;

        // Decorations are destroyed and rebuilt from data on every redraw.
        foreach (var kv in m.doVat) if (kv.Key != null) Destroy(kv.Key.gameObject);
        m.doVat.Clear();
        var bodo = DanhMucDoTrangTri.Lay();
        if (d != null && bodo != null)
            foreach (var dd in d.doVat)
            {
                var dt = bodo.Tim(dd.doId);
                if (dt == null || (dt.anh == null && dt.prefab == null)) continue;
                // World position of the bottom-left corner of the decoration's anchor cell.
                Vector3 goc = DatKyNiemConfig.GOC_GRID + (Vector3)(Vector2)DatKyNiemConfig.OCuaMa(m.id, dd.o);
                GameObject g = dt.prefab != null ? DungPrefab(dt, m.goc.transform) : DungAnh(dt, m.goc.transform);
                if (g == null) continue;
                g.name = "Do_" + dd.doId;
                var b = BienHinh(g);
                // Centres the graphic on its footprint width and sets the bottom of its sprite
                // bounds on the cell's bottom edge. With rong 2, bounds centre x 0.1 and min y
                // -0.5, the shift is (goc.x + 0.9, goc.y + 0.5).
                g.transform.position += new Vector3(goc.x + dt.rong * 0.5f - b.center.x, goc.y - b.min.y, 0);
                bool coVa = g.GetComponentInChildren<Collider2D>() != null;
                // A box at 90% of the footprint is added only when the decoration wants collision
                // and its graphic has no collider.
                if (dt.coVaCham && !coVa)
                {
                    var vc = new GameObject("VaCham");
                    vc.transform.position = goc + new Vector3(dt.rong * 0.5f, dt.cao * 0.5f, 0);
                    var col = vc.AddComponent<BoxCollider2D>();
                    col.size = new Vector2(dt.rong * 0.9f, dt.cao * 0.9f);
                    vc.transform.SetParent(g.transform, true);
                }
                var sg = g.GetComponent<SortingGroup>();
                if (sg == null) sg = g.AddComponent<SortingGroup>();
                // Flat items sit at -6 and store NaN, so SapXepTheoY skips them; standing items
                // store the y that SapXepTheoY compares against, half a unit above the cell's
                // bottom.
                sg.sortingOrder = dt.phang ? -6 : 4;
                m.doVat.Add(new KeyValuePair<SortingGroup, float>(sg, dt.phang ? float.NaN : goc.y + 0.5f));
            }

        // Ripe badges are children of the crop objects, so destroying crops also removes their
        // badges.
        foreach (var kv in m.cay) if (kv.Value != null) Destroy(kv.Value.gameObject);
        foreach (var kv in m.cayChin) if (kv.Value != null) Destroy(kv.Value.gameObject);
        m.cay.Clear(); m.cayChin.Clear();
        if (d != null)
        {
            double bayGio = m.BayGio;
            foreach (var kv in d.cay)
            {
                var c = kv.Value;
                // Only crops in state 2 are drawn; all other state values are skipped.
                if (c.trangThai != 2) continue;
                // Brings the crop up to the plot's server time before its stage is chosen.
                DatKyNiemManh.CapNhatCay(c, bayGio);
                VeCay(m, kv.Key, c);
            }
        }

        // Pets are matched by id: existing ones are updated in place, missing ones created, and
        // any not in the data are destroyed below.
        var dangCo = new HashSet<int>();
        var bv = BangVatNuoiNhe.Lay();
        if (d != null)
            foreach (var v in d.vat)
            {
                dangCo.Add(v.id);
                if (m.vat.TryGetValue(v.id, out var h) && h != null) h.CapNhat(v);
                else
                {
                    var a = bv != null ? bv.Tim(v.vatPham) : null;
                    if (a == null) continue;
                    var m0 = m;
                    // The lambda lets the pet ask later for a fresh random point in this plot.
                    var hinh = VatNuoiNheHinh.Tao(a.prefab, m.goc.transform,
                                                  DiemNgauNhien(m0), () => DiemNgauNhien(m0), m.id, v);
                    if (hinh != null) m.vat[v.id] = hinh;
                }
            }
        var bo = new List<int>();
        foreach (var kv in m.vat) if (!dangCo.Contains(kv.Key)) bo.Add(kv.Key);
        foreach (var k in bo)
        {
            if (m.vat[k] != null) Destroy(m.vat[k].gameObject);
            m.vat.Remove(k);
        }

        VeBien(m);
    }

    void VeCay(ManhCl m, short o, CayO c)
    {
        var item = ItemData.FindItem(c.hat);
        if (item == null || item.growthStages == null || item.growthStages.Length == 0) return;
        // Clamping keeps a stage beyond the sprite list on the last sprite.
        int gd = Mathf.Clamp(c.giaiDoan, 0, item.growthStages.Length - 1);
        var pos = DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(m.id, o)) + new Vector3(0, DatKyNiemConfig.CAY_LECH_Y, 0);
        var go = new GameObject("Cay_" + o);
        go.transform.SetParent(m.goc.transform, false);
        go.transform.position = pos;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = item.growthStages[gd];
        // Same order as flat decorations, below standing ones.
        sr.sortingOrder = -6;
        m.cay[o] = sr;
        // Ripe crops get a small icon badge drawn above everything else on the plot.
        if (DatKyNiemManh.CayChin(c))
        {
            var badge = new GameObject("Chin");
            badge.transform.SetParent(go.transform, false);
            badge.transform.localPosition = new Vector3(0.3f, 0.55f, 0);
            badge.transform.localScale = Vector3.one * 0.45f;
            var bsr = badge.AddComponent<SpriteRenderer>();
            bsr.sprite = TeencodeIcon.Lay(245);
            bsr.sortingOrder = 8;
            m.cayChin[o] = bsr;
        }
    }

    /// Cay tu lon theo gio: doc gio cua manh, doi sprite khi giai doan doi.
    void CapNhatCayHien()
    {
        // Runs every 2 seconds over all loaded plots with data and a root.
        foreach (var m in daTai.Values)
        {
            if (m.d == null || m.goc == null) continue;
            double bayGio = m.BayGio;
            foreach (var kv in m.d.cay)
            {
                var c = kv.Value;
                if (c.trangThai != 2) continue;
                byte gdCu = c.giaiDoan; bool tuoiCu = c.tuoi;
                // Redraws only when CapNhatCay returns true.
                if (DatKyNiemManh.CapNhatCay(c, bayGio))
                {
                    // Destroys the old crop sprite; the badge, being its child, goes with it, so
                    // both dictionaries drop the entry before VeCay rebuilds.
                    if (m.cay.TryGetValue(kv.Key, out var sr) && sr != null) Destroy(sr.gameObject);
                    m.cay.Remove(kv.Key);
                    m.cayChin.Remove(kv.Key);
                    VeCay(m, kv.Key, c);
                    // Doi mau o dat uot/kho
                    if (tmNen != null && tuoiCu != c.tuoi)
                        tmNen.SetTile((Vector3Int)DatKyNiemConfig.OCuaMa(m.id, kv.Key), c.tuoi ? oDatUot : oDatCuoc);
                    if (gdCu != c.giaiDoan) OnManhDoi?.Invoke(m);   // ai dang xem se tu cap nhat
                }
            }
        }
    }

    void VeBien(ManhCl m)
    {
        // The sign is created once per plot; later calls only change its text and colour.
        if (m.bien == null)
        {
            var go = new GameObject("Bien");
            go.transform.SetParent(m.goc.transform, false);
            go.transform.position = DatKyNiemConfig.DiemDungManh(m.id) + new Vector3(0, 1.6f, 0);
            m.bien = go.AddComponent<TextMeshPro>();
            var fg = GiaoDienChung.Lay();
            // Khong gan font -> font mac dinh, tieng Viet ra o vuong.
            if (fg != null && fg.fontTieuDe != null) m.bien.font = fg.fontTieuDe;
            m.bien.fontSize = 4.2f;
            m.bien.alignment = TextAlignmentOptions.Center;
            m.bien.rectTransform.sizeDelta = new Vector2(24f, 3f);
            m.bien.textWrappingMode = TextWrappingModes.NoWrap;   // bien khong can tu rot dong
            m.bien.outlineWidth = 0.25f;
            m.bien.outlineColor = new Color32(26, 16, 5, 255);
            m.bien.sortingOrder = 20;
        }
        // Ids are zero-based, so plot 0 is shown as 1.
        if (m.d == null) { m.bien.text = L.F("Mảnh {0} · còn trống", m.id + 1); m.bien.color = new Color(1, 1, 1, 0.75f); return; }
        // A plot marked kyNiem shows this text in place of the owner and plot number.
        if (m.kyNiem) { m.bien.text = L.F("Nơi lưu giữ kỷ niệm của {0}", m.chuTen); m.bien.color = new Color32(242, 226, 191, 255); return; }
        m.bien.text = L.F("Đất của {0} · mảnh {1}", m.chuTen, m.id + 1);
        // Chu manh: mau vang; nguoi khac: trang
        m.bien.color = m.laChu ? new Color32(255, 210, 74, 255) : Color.white;
    }

    /// Do trang tri chi co sprite: thu nho neu rong hon o cua do.
    static GameObject DungAnh(DoTrangTri dt, Transform cha)
    {
        var go = new GameObject("Do");
        go.transform.SetParent(cha, false);
        float rSp = dt.anh.bounds.size.x;
        // A sprite wider than the footprint is scaled down to fit: rong 1 and sprite width 2 give
        // scale 0.5; narrower sprites keep scale 1.
        float s = rSp > dt.rong + 0.01f ? dt.rong / rSp : 1f;   // khong tran khoi o cua do
        go.transform.localScale = Vector3.one * s;
        go.AddComponent<SpriteRenderer>().sprite = dt.anh;
        return go;
    }

    /// Prefab trang tri: dung duoi cha tam dang tat de Awake/Start khong chay,
    /// bo het thanh phan mang va vat ly, chi giu phan nhin (+ va cham neu can).
    static GameObject DungPrefab(DoTrangTri dt, Transform cha)
    {
        var tam = new GameObject("TamTat");
        // Parenting the copy under an inactive object means its components never run Awake,
        // OnEnable or Start before being stripped.
        tam.SetActive(false);
        tam.transform.SetParent(cha, false);
        var go = Object.Instantiate(dt.prefab, tam.transform);
        go.transform.localPosition = Vector3.zero;
        // DestroyImmediate removes components at once; Destroy waits until the end of the frame,
        // so they would still run when the copy activates below.
        foreach (var nb in go.GetComponentsInChildren<FishNet.Object.NetworkBehaviour>(true))
            Object.DestroyImmediate(nb);
        foreach (var no in go.GetComponentsInChildren<FishNet.Object.NetworkObject>(true))
            Object.DestroyImmediate(no);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody2D>(true))
            Object.DestroyImmediate(rb);
        if (!dt.coVaCham)
            foreach (var col in go.GetComponentsInChildren<Collider2D>(true))
                Object.DestroyImmediate(col);
        // worldPositionStays false keeps the zero local position under cha; the temporary parent
        // is then empty and destroyed.
        go.transform.SetParent(cha, false);
        Object.Destroy(tam);
        go.SetActive(true);
        return go;
    }

    static Bounds BienHinh(GameObject go)
    {
        var srs = go.GetComponentsInChildren<SpriteRenderer>(true);
        // With no sprites, a unit box at the object's position stands in for the bounds.
        if (srs.Length == 0) return new Bounds(go.transform.position, Vector3.one);
        var b = srs[0].bounds;
        for (int i = 1; i < srs.Length; i++) if (srs[i].sprite != null) b.Encapsulate(srs[i].bounds);
        return b;
    }

    /// Diem ngau nhien trong manh cho vat nuoi: o da mo, khong vat can, khong cay.
    Vector3 DiemNgauNhien(ManhCl m)
    {
        var d = m.d;
        // Up to 20 random tries; with no data the loop is skipped and the fallback is used.
        for (int i = 0; i < 20 && d != null; i++)
        {
            int o = Random.Range(0, DatKyNiemConfig.SO_O_MANH);
            // Rejects locked cells, cells with anything on layer 3, and cells with a crop.
            if (!d.ODaMo(o) || d.Gach(3, o) != 0 || d.cay.ContainsKey((short)o)) continue;
            return DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(m.id, o))
                   + new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(-0.3f, 0.3f), 0);
        }
        // Du phong: giua mieng (4,4) cua manh
        int lx = 4 * 5 + 2, ly = 4 * 5 + 2;
        return DatKyNiemConfig.TamO(DatKyNiemConfig.OCuaMa(m.id,
               lx + ly * 50));
    }

    /// Do dung: len tren nguoi choi khi nguoi choi dung phia sau (cao hon) goc do.
    void SapXepTheoY()
    {
        var p = PlayerStats.Instance;
        if (p == null) return;
        float vy = p.transform.position.y;
        foreach (var m in daTai.Values)
            foreach (var kv in m.doVat)
                if (kv.Key != null && !float.IsNaN(kv.Value))
                    kv.Key.sortingOrder = vy > kv.Value ? 7 : 4;
    }

    // ==================== XEM TRUOC ====================

    public void XoaXemTruoc() { if (tmXemTruoc != null) tmXemTruoc.ClearAllTiles(); }

    public void DatXemTruoc(Vector2Int o, TileBase t, Color mau)
    {
        if (tmXemTruoc == null) return;
        var p = new Vector3Int(o.x, o.y, 0);
        // A null tile places the shared white tile, so the colour alone shows the preview.
        tmXemTruoc.SetTile(p, t != null ? t : oTrangTile);
        tmXemTruoc.SetTileFlags(p, TileFlags.None);
        tmXemTruoc.SetColor(p, mau);
    }

    public void ToMieng(int idManh, int mieng, Color mau)
    {
        // Blocks are numbered row-major, SO_MIENG_CANH to a row.
        int bx = mieng % DatKyNiemConfig.SO_MIENG_CANH, by = mieng / DatKyNiemConfig.SO_MIENG_CANH;
        for (int dy = 0; dy < DatKyNiemConfig.MIENG; dy++)
            for (int dx = 0; dx < DatKyNiemConfig.MIENG; dx++)
            {
                int lx = bx * DatKyNiemConfig.MIENG + dx, ly = by * DatKyNiemConfig.MIENG + dy;
                // Edge cells keep full alpha; inner cells drop to 45%, so an alpha of 0.8 becomes
                // 0.36.
                bool vien = dx == 0 || dy == 0 || dx == 4 || dy == 4;
                var c = mau;
                if (!vien) c.a *= 0.45f;
                DatXemTruoc(DatKyNiemConfig.OCuaMa(idManh, lx + ly * DatKyNiemConfig.O_XAY), null, c);
            }
    }

    /// O duoi vi tri man hinh (chuot/cham) trong the gioi.
    public static bool OTaiManHinh(Vector2 man, out Vector2Int o)
    {
        o = default;
        var cam = Camera.main;
        if (cam == null) return false;
        // Using the camera's z distance puts the point on the z = 0 plane when the camera sits at
        // negative z.
        var tg = cam.ScreenToWorldPoint(new Vector3(man.x, man.y, -cam.transform.position.z));
        o = DatKyNiemConfig.OCuaTheGioi(tg);
        return true;
    }

    /// <summary>
    /// Every plot loaded or requested, keyed by id; an entry exists from the request on, before any
    /// data.
    /// </summary>
    readonly Dictionary<int, ManhCl> daTai = new Dictionary<int, ManhCl>();
    readonly HashSet<int> dangXin = new HashSet<int>();
    readonly Queue<int> canVe = new Queue<int>();
    int manhDungCuoi = -999;

    /// <summary>
    /// Client state of one plot: the server data, owner flags, clock offset, and the scene objects
    /// drawn for it.
    /// </summary>
    public class ManhCl
    {
        public int id;
        public DatKyNiemManh d;
        public bool laChu;
        public bool kyNiem;
        public bool duocThu;
        /// <summary>
        /// Set once the first packet for this plot has been applied.
        /// </summary>
        public bool coDuLieu;
        public double lechGio;
        public GameObject goc;
        public TextMeshPro bien;
        public double BayGio => DatKyNiemConfig.GioUnix() + lechGio;
        public string chuTen = "";
        /// <summary>
        /// Each decoration's SortingGroup with the y used for sorting, or NaN for flat items.
        /// </summary>
        public readonly List<KeyValuePair<SortingGroup, float>> doVat = new List<KeyValuePair<SortingGroup, float>>();
        public readonly Dictionary<short, SpriteRenderer> cay = new Dictionary<short, SpriteRenderer>();
        public readonly Dictionary<short, SpriteRenderer> cayChin = new Dictionary<short, SpriteRenderer>();
        public readonly Dictionary<int, VatNuoiNheHinh> vat = new Dictionary<int, VatNuoiNheHinh>();
    }
}
