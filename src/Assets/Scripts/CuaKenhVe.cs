/*
 * Draws the client side of the Cua Kềnh event from server messages. One hidden object that
 * survives scene loads holds the big crab, the small crabs and the floating "Kẹp!" texts. The
 * static Nhan… methods store state sent by the server and build or fade the objects. Update checks
 * the map every half second, animates everything and removes what has finished. The two click
 * components at the end send player taps back to the game table or to the server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Phía client vẽ Cua Kềnh: đặt cua theo vị trí server gửi, đứng gần mới chạm mở bảng chơi,
/// chạm để bắt Cua Con, hiện chữ bay khi bị kẹp.
/// </summary>
public class CuaKenhVe : MonoBehaviour
{
    /// <summary>
    /// Single live instance; the static methods return early while it is null.
    /// </summary>
    static CuaKenhVe inst;

    /// <summary>
    /// True only while the server reports the crab alive and on the map the local player is in.
    /// </summary>
    public static bool Song { get; private set; }
    public static int Mau { get; private set; }
    public static int MauMax { get; private set; }
    public static int Tat { get; private set; }
    public static Vector2 ViTri { get; private set; }
    /// <summary>
    /// Raised after crab state changes or is cleared, so listeners can redraw.
    /// </summary>
    public static event Action DoiCua;

    public static void DamBao()
    {
        // In batch mode no instance is ever made, so every static entry point that checks the
        // instance does nothing.
        if (inst != null || Application.isBatchMode) return;
        var g = new GameObject("[CuaKenhVe]");
        // The holder survives scene loads, but the crab objects are moved into the player's scene,
        // so they unload with it.
        DontDestroyOnLoad(g);
        inst = g.AddComponent<CuaKenhVe>();
    }

    /// <summary>Đăng nhập — server quên hết, phía này cũng quên map hiện tại; lần sau nhớ là xin lại</summary>
    public static void XinLai()
    {
        // A map name that no longer matches makes the next Update check run XoaHet and request the
        // crab again.
        if (inst != null) inst.mapDang = "\0";
    }

    public static void XoaHet()
    {
        // Song is cleared even with no instance, so readers of the static state see the crab as
        // gone.
        Song = false;
        if (inst == null) return;
        if (inst.cua != null) Destroy(inst.cua);
        inst.cua = null;
        // Destroys every small crab object before clearing the table, so none is left orphaned in
        // the scene.
        foreach (var c in inst.con.Values) if (c.go != null) Destroy(c.go);
        inst.con.Clear();
        DoiCua?.Invoke();
    }

    static string MapToi()
    {
        // The local player's scene name is the map key; with no player it is empty.
        return PlayerStats.Instance != null ? PlayerStats.Instance.gameObject.scene.name : "";
    }

    static Sprite[] anhCua;
    static Sprite anhCuaCon, anhTrang;

    static void NapAnh()
    {
        // Sprites load once and are then cached for the whole session.
        if (anhCua != null) return;
        anhCua = new[]
        {
            Resources.Load<Sprite>("CuaKenh/cua_keo"), Resources.Load<Sprite>("CuaKenh/cua_bua"),
            Resources.Load<Sprite>("CuaKenh/cua_bao"),
        };
        anhCuaCon = Resources.Load<Sprite>("CuaKenh/cua_con");
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.SetPixel(0, 0, Color.white);
        // Makes a 1×1 white texture. With its pivot at the left middle and 1 unit per pixel, a
        // bar's x scale equals its width in units, and the bar grows to the right.
        tex.Apply(false, true);
        anhTrang = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0f, 0.5f), 1f);
    }

    public static Sprite AnhCua(int tat)
    {
        NapAnh();
        // Indices outside 0–2 are clamped, so tat 5 uses the last sprite. If that sprite failed to
        // load, the first loaded one is used, and null is returned only if none loaded.
        var s = anhCua[Mathf.Clamp(tat, 0, 2)];
        return s != null ? s : Array.Find(anhCua, a => a != null);
    }

    public static void NhanCua(string map, bool song, int luot, int mau, int mauMax, int tat, Vector2 p)
    {
        DamBao();
        if (inst == null) return;
        bool cungMap = map == MapToi();
        bool coTruoc = Song;
        // State from another map is stored but never shows a crab here.
        Song = song && cungMap;
        Mau = mau;
        // Kept at 1 or more so the health bar never divides by zero.
        MauMax = Mathf.Max(1, mauMax);
        Tat = tat;
        ViTri = p;
        if (Song) inst.DungCua();
        else if (coTruoc && inst.cua != null) inst.lucDi = Time.time;
        DoiCua?.Invoke();
    }

    public static void NhanCuaCon(string map, int[] id, int[] hat, float[] x, float[] y, float[] daChay)
    {
        DamBao();
        // Arrays are read by matching index and assumed to have the same length as id. Ids already
        // on screen are skipped, so a repeated list does not duplicate crabs.
        if (inst == null || map != MapToi() || id == null) return;
        for (int i = 0; i < id.Length; i++)
            if (!inst.con.ContainsKey(id[i]))
                inst.TaoCon(id[i], hat[i], new Vector2(x[i], y[i]), Time.time - daChay[i]);
    }

    public static void NhanCuaConDi(int id, string tenNguoi)
    {
        // Ids that are unknown or already leaving are ignored, so the fade starts only once.
        if (inst == null || !inst.con.TryGetValue(id, out var c) || c.lucDi >= 0f) return;
        c.lucDi = Time.time;
        // Turning off the collider stops further taps on a crab that is already leaving.
        if (c.go != null && c.go.GetComponent<Collider2D>() != null) c.go.GetComponent<Collider2D>().enabled = false;
    }

    public static void NhanKep(string[] bi)
    {
        if (inst == null || inst.cua == null) return;
        // Starts the squash animation in Update. The sound plays even when no names are given.
        inst.lucChom = Time.time;
        GameAudioManager.Play("hit");
        if (bi == null) return;
        var cfg = CuaKenhConfig.Lay();
        // Puts a floating text over each player in the scene whose name is in the list.
        foreach (var ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (ps != null && Array.IndexOf(bi, ps.playerName.Value) >= 0)
                inst.TaoChuBay(ps.transform, L.F("Kẹp! −{0:0}", cfg.matMauKep));
        string toi = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        // The extra notice appears only if the local player is one of the pinched.
        if (Array.IndexOf(bi, toi) >= 0)
            GameNotice.Show(L.F("Cua Kềnh kẹp bạn! −{0:0} máu. Cho nó ăn kem để khỏi bị kẹp nữa.", cfg.matMauKep), GameNotice.Kind.Warn);
    }

    void TaoChuBay(Transform theo, string chu)
    {
        var g = new GameObject("ChuKep");
        // The text lives in the target player's scene, not in the persistent holder's scene.
        SceneManager.MoveGameObjectToScene(g, theo.gameObject.scene);
        g.transform.position = theo.position + new Vector3(0f, 1.5f, 0f);
        var t = g.AddComponent<TextMeshPro>();
        t.text = chu;
        t.fontSize = 3f;
        t.alignment = TextAlignmentOptions.Bottom;
        t.color = new Color(1f, 0.35f, 0.3f);
        t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(40, 10, 5, 255);
        t.rectTransform.sizeDelta = new Vector2(4f, 1f);
        TheTalnetixDanh.LayFont(out var fa, out var fap);
        if (fa != null) t.font = fa;
        var sr = theo.GetComponent<SpriteRenderer>();
        // Drawn 30 orders above the target sprite so the player's body does not cover it.
        if (sr != null) { t.sortingLayerID = sr.sortingLayerID; t.sortingOrder = sr.sortingOrder + 30; }
        chuBay.Add(new ChuBay { t = t, theo = theo, sinh = Time.time });
    }

    class ChuBay { public TextMeshPro t; public Transform theo; public float sinh; }

    public static void CuaPhanUng(int kq)
    {
        // Only result 1 triggers the shake in Update; other values only update the timestamp.
        if (inst != null) { inst.lucPhanUng = Time.time; inst.phanUng = kq; }
    }

    string mapDang = "";
    GameObject cua;
    SpriteRenderer than;
    SpriteRenderer thanhNen, thanhMau;
    TextMeshPro ten;
    /// <summary>
    /// Starting at -99 puts every animation timer far in the past, so nothing plays at start.
    /// </summary>
    float lucChom = -99f, lucPhanUng = -99f, lucDi = -99f;
    int phanUng;

    void DungCua()
    {
        var toi = PlayerStats.Instance;
        if (toi == null) return;
        NapAnh();
        // Cancels any fade in progress when the crab is alive again.
        lucDi = -99f;
        // Rebuilds the whole object tree if it is missing or left in another scene. Otherwise only
        // the sprite, collider and layout below are refreshed.
        if (cua == null || cua.scene != toi.gameObject.scene)
        {
            if (cua != null) Destroy(cua);
            cua = new GameObject("CuaKenh");
            SceneManager.MoveGameObjectToScene(cua, toi.gameObject.scene);
            var more = new GameObject("Than");
            more.transform.SetParent(cua.transform, false);
            than = more.AddComponent<SpriteRenderer>();
            thanhNen = TaoThanh("ThanhNen", new Color(0.15f, 0.08f, 0.05f, 0.9f));
            thanhMau = TaoThanh("ThanhMau", new Color(1f, 0.42f, 0.22f, 1f));
            var tg = new GameObject("Ten");
            tg.transform.SetParent(cua.transform, false);
            ten = tg.AddComponent<TextMeshPro>();
            ten.fontSize = 2.6f;
            ten.alignment = TextAlignmentOptions.Bottom;
            ten.color = new Color(1f, 0.9f, 0.5f);
            ten.outlineWidth = 0.25f;
            ten.outlineColor = new Color32(60, 20, 10, 255);
            ten.rectTransform.sizeDelta = new Vector2(8f, 1f);
            TheTalnetixDanh.LayFont(out var fa, out var fap);
            if (fa != null) ten.font = fa;
            var ch = cua.AddComponent<BoxCollider2D>();
            ch.isTrigger = true;
            // The trigger collider plus CuaKenhCham receive the taps that open the game.
            cua.AddComponent<CuaKenhCham>();
        }

        cua.transform.position = new Vector3(ViTri.x, ViTri.y, 0f);
        var anh = AnhCua(Tat);
        than.sprite = anh;
        // Without a sprite, a 2.5 × 2 box is used so the crab can still be tapped.
        float cao = anh != null ? anh.bounds.size.y : 2f;
        float rong = anh != null ? anh.bounds.size.x : 2.5f;
        var col = cua.GetComponent<BoxCollider2D>();
        col.size = new Vector2(rong, cao);
        // Shifting the box up by half its height makes it cover the area from the object's
        // position upward.
        col.offset = new Vector2(0f, cao * 0.5f);
        // The background bar starts at -1.2 and is 2.4 wide. The fill starts at -1.17 with up to
        // 2.34 width, leaving a 0.03 border on each side.
        thanhNen.transform.localPosition = new Vector3(-1.2f, cao + 0.35f, 0f);
        thanhNen.transform.localScale = new Vector3(2.4f, 0.22f, 1f);
        thanhMau.transform.localPosition = new Vector3(-1.17f, cao + 0.35f, 0f);
        ten.transform.localPosition = new Vector3(0f, cao + 0.85f, 0f);
        CapNhatThanh();
    }

    SpriteRenderer TaoThanh(string tenGo, Color mau)
    {
        var g = new GameObject(tenGo);
        g.transform.SetParent(cua.transform, false);
        var sr = g.AddComponent<SpriteRenderer>();
        sr.sprite = anhTrang;
        sr.color = mau;
        return sr;
    }

    void CapNhatThanh()
    {
        if (thanhMau == null) return;
        // Mau 3 of 10 gives p 0.3, so the fill is 2.34 × 0.3 ≈ 0.70 wide. Values outside 0–MauMax
        // are clamped.
        float p = Mathf.Clamp01((float)Mau / Mathf.Max(1, MauMax));
        thanhMau.transform.localScale = new Vector3(2.34f * p, 0.14f, 1f);
        if (ten != null) ten.text = L.F("Cua Kềnh · giận {0}/{1}", Mau, MauMax);
    }

    class Con
    {
        /// <summary>
        /// hat is passed to CuaKenh.ViTriCuaCon with the start point and the time since t0, so the
        /// path is recomputed each frame, not stored.
        /// </summary>
        public int id, hat;
        public Vector2 goc;
        public float t0;
        public GameObject go;
        public SpriteRenderer sr;
        /// <summary>
        /// Last drawn position, compared with the new one to choose which way the sprite faces.
        /// </summary>
        public Vector2 truoc;
        /// <summary>
        /// Negative means still active. Once set to a time, a 0.4 s fade-and-grow starts.
        /// </summary>
        public float lucDi = -1f;
    }
    readonly Dictionary<int, Con> con = new Dictionary<int, Con>();

    void TaoCon(int id, int hat, Vector2 goc, float t0)
    {
        var toi = PlayerStats.Instance;
        if (toi == null) return;
        NapAnh();
        var g = new GameObject("CuaCon_" + id);
        SceneManager.MoveGameObjectToScene(g, toi.gameObject.scene);
        var sr = g.AddComponent<SpriteRenderer>();
        sr.sprite = anhCuaCon != null ? anhCuaCon : AnhCua(0);
        // The fallback big-crab sprite is shrunk to 0.3 scale to fit a small crab.
        if (anhCuaCon == null) g.transform.localScale = Vector3.one * 0.3f;
        var col = g.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        var sz = sr.sprite != null ? (Vector2)sr.sprite.bounds.size : Vector2.one;
        // The tap box is 1.6 times the sprite but never under 0.9. A 0.5 × 0.4 sprite gives a 0.9
        // × 0.9 box.
        col.size = new Vector2(Mathf.Max(0.9f, sz.x * 1.6f), Mathf.Max(0.9f, sz.y * 1.6f));
        col.offset = new Vector2(0f, sz.y * 0.5f);
        g.AddComponent<CuaConCham>().id = id;
        var c = new Con { id = id, hat = hat, goc = goc, t0 = t0, go = g, sr = sr };
        c.truoc = CuaKenh.ViTriCuaCon(goc, hat, Time.time - t0, CuaKenhConfig.Lay().banKinhCuaCon);
        g.transform.position = c.truoc;
        con[id] = c;
    }

    float hen;

    public static Vector2 ViTriCon(int id)
    {
        // An unknown or destroyed crab reports a far-off point, so any distance test against it
        // fails.
        if (inst == null || !inst.con.TryGetValue(id, out var c) || c.go == null) return new Vector2(9999f, 9999f);
        return c.go.transform.position;
    }

    void Update()
    {
        // Uses unscaled time so the map check keeps its half-second pace even when time scale
        // changes.
        if (Time.unscaledTime >= hen)
        {
            hen = Time.unscaledTime + 0.5f;
            var toi = PlayerStats.Instance;
            string m = toi != null ? toi.gameObject.scene.name : "";
            if (m != mapDang)
            {
                XoaHet();
                mapDang = m;
                // After clearing, the crab is requested only if the event is running and the new
                // map is the configured crab scene.
                if (toi != null && CuaKenhClient.DangChay && m == CuaKenhConfig.Lay().sceneCua)
                    toi.CmdCkXinCua();
            }
        }

        var ps = PlayerStats.Instance;
        var spToi = ps != null ? ps.GetComponent<SpriteRenderer>() : null;

        if (cua != null)
        {
            // A change in Tat changes the wanted sprite, which triggers a rebuild with new
            // collider and bar positions.
            if (Song && than.sprite != AnhCua(Tat)) DungCua();
            CapNhatThanh();
            float t = Time.time;
            float du = than.sprite != null ? than.sprite.pixelsPerUnit : 32f;
            // Rounding sin × 1.2 gives -1, 0 or 1, and dividing by pixels per unit moves the body
            // in whole-pixel steps, e.g. 1/32 unit at 32 ppu.
            float tho = Mathf.Round(Mathf.Sin(t * 2.4f) * 1.2f) / du;
            float neo = 0f, rung = 0f;
            float tNeo = t - lucChom;
            // For 0.45 s after a pinch, neo rises to 0.35 and falls back. The body dips and
            // widens.
            if (tNeo < 0.45f) neo = Mathf.Sin(tNeo / 0.45f * Mathf.PI) * 0.35f;
            float tPu = t - lucPhanUng;
            if (tPu < 0.5f && phanUng == 1) rung = Mathf.Sin(tPu * 50f) * 0.06f;
            than.transform.localPosition = new Vector3(rung, tho - neo * 0.4f, 0f);
            than.transform.localScale = new Vector3(1f + neo * 0.25f, 1f + neo * 0.1f, 1f);

            float mo = 1f;
            // lucDi stays at -99 unless a fade was started, so only real fade times pass this
            // test.
            if (lucDi > 0f)
            {
                mo = 1f - Mathf.Clamp01((Time.time - lucDi) / 0.8f);
                if (mo <= 0f) { Destroy(cua); cua = null; }
            }
            if (cua != null)
            {
                than.color = new Color(1f, 1f, 1f, mo);
                if (spToi != null)
                {
                    // When the player stands lower on screen than the crab, the crab is drawn just
                    // behind the player, otherwise just in front. The bars and name stay above
                    // either way.
                    int order = spToi.transform.position.y < cua.transform.position.y ? spToi.sortingOrder - 2 : spToi.sortingOrder + 2;
                    thanhNen.sortingLayerID = thanhMau.sortingLayerID = spToi.sortingLayerID;
                    than.sortingLayerID = spToi.sortingLayerID;
                    than.sortingOrder = order;
                    thanhNen.sortingOrder = spToi.sortingOrder + 20;
                    thanhMau.sortingOrder = spToi.sortingOrder + 21;
                    ten.sortingLayerID = spToi.sortingLayerID;
                    ten.sortingOrder = spToi.sortingOrder + 22;
                }
            }
        }

        if (con.Count > 0)
        {
            var cfg = CuaKenhConfig.Lay();
            // Ids to remove are collected and dropped after the loop, because the dictionary
            // cannot change while it is enumerated.
            var bo = new List<int>();
            foreach (var c in con.Values)
            {
                if (c.go == null) { bo.Add(c.id); continue; }
                float lau = Time.time - c.t0;
                var vtri = CuaKenh.ViTriCuaCon(c.goc, c.hat, lau, cfg.banKinhCuaCon);
                // A 0.002 dead zone stops the sprite from flipping on tiny moves.
                if (vtri.x - c.truoc.x > 0.002f) c.sr.flipX = true;
                else if (vtri.x - c.truoc.x < -0.002f) c.sr.flipX = false;
                c.truoc = vtri;
                // Adds a small hop of up to 0.05 on top of the path position.
                c.go.transform.position = new Vector3(vtri.x, vtri.y + Mathf.Abs(Mathf.Sin(lau * 14f)) * 0.05f, 0f);
                float mo = 1f;
                if (c.lucDi >= 0f)
                {
                    mo = 1f - Mathf.Clamp01((Time.time - c.lucDi) / 0.4f);
                    // While leaving, the crab grows to 1.6 times its size as it fades. The 0.3
                    // factor keeps the fallback sprite's smaller base scale.
                    c.go.transform.localScale = Vector3.one * (1f + (1f - mo) * 0.6f) * (anhCuaCon == null ? 0.3f : 1f);
                }
                // Crabs are hidden and removed 1 s after their configured lifetime even if no
                // leave message came.
                if (lau > cfg.giayCuaCon + 1f) mo = 0f;
                c.sr.color = new Color(1f, 1f, 1f, mo);
                if (spToi != null)
                {
                    c.sr.sortingLayerID = spToi.sortingLayerID;
                    c.sr.sortingOrder = spToi.transform.position.y < vtri.y ? spToi.sortingOrder - 1 : spToi.sortingOrder + 1;
                }
                if (mo <= 0f) { Destroy(c.go); bo.Add(c.id); }
            }
            foreach (var id in bo) con.Remove(id);
        }

        for (int i = chuBay.Count - 1; i >= 0; i--)
        {
            var c = chuBay[i];
            float lau = Time.time - c.sinh;
            // Walking backward lets RemoveAt run without skipping entries. Texts live 0.9 s, and
            // ones whose object is already gone are dropped.
            if (c.t == null || lau > 0.9f) { if (c.t != null) Destroy(c.t.gameObject); chuBay.RemoveAt(i); continue; }
            if (c.theo != null) c.t.transform.position = c.theo.position + new Vector3(0f, 1.5f + lau * 0.8f, 0f);
            // The text stays fully visible for 0.5 s, then fades out over the last 0.4 s while
            // rising 0.8 units per second.
            c.t.alpha = 1f - Mathf.Clamp01((lau - 0.5f) / 0.4f);
        }
    }

    readonly List<ChuBay> chuBay = new List<ChuBay>();

    /// <summary>
    /// Clears the static reference only if it still points to this object, so a newer instance is
    /// kept.
    /// </summary>
    void OnDestroy() { if (inst == this) inst = null; }
}

/// <summary>
/// Sits on the big crab. A tap opens the game table only when the player is close enough.
/// </summary>
public class CuaKenhCham : MonoBehaviour
{
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        var toi = PlayerStats.Instance;
        if (toi == null) return;
        // The allowed distance is half a unit under banKinhChoi, so the player must stand well
        // inside that radius.
        if (Vector2.Distance(toi.transform.position, transform.position) > CuaKenhConfig.Lay().banKinhChoi - 0.5f)
        {
            GameNotice.Show(L.T("Lại gần Cua Kềnh hơn nhé!"), GameNotice.Kind.Warn);
            return;
        }
        CuaKenhUI.MoChoi();
    }
}

/// <summary>
/// Sits on each small crab and carries the id that CuaKenhVe gives it when creating the crab.
/// </summary>
public class CuaConCham : MonoBehaviour
{
    public int id;
    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        var toi = PlayerStats.Instance;
        if (toi == null) return;
        // The allowed distance here is 0.6 over banKinhBatCuaCon. This check only decides whether
        // the catch command is sent.
        if (Vector2.Distance(toi.transform.position, transform.position) > CuaKenhConfig.Lay().banKinhBatCuaCon + 0.6f)
        {
            GameNotice.Show(L.T("Lại gần Cua Con hơn nữa!"), GameNotice.Kind.Warn);
            return;
        }
        toi.CmdCkBatCuaCon(id);
    }
}
