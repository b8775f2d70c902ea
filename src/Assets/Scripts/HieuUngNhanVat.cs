/*
 * Drives shader-based visual effects on a character's sprite renderers: a hit flash, a dissolve in
 * or out, a freeze or poison tint, rainbow, wading in water and a fading invisibility. Public
 * calls only set timers, flags or expiry times. LateUpdate turns those into per-frame strengths,
 * periodically probes the feet for water and weather zones, and writes every value through one
 * MaterialPropertyBlock onto each registered renderer. On first use, renderers are moved onto one
 * of two shared effect materials, and the component does nothing on a dedicated server.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using FishNet;

/// <summary>
/// Hiệu ứng áp lên nhân vật: Chớp ✨, Hoà tan 🌫, Đóng băng/Trúng độc,
/// Cầu vồng 🌈, Lội nước 🌊, Tàng hình — đặt trên MỘT object gốc (prefab Player hoặc NPC),
/// áp lên các sprite con (thân + râu…) bằng vật liệu hiệu ứng 2D.
///
/// Cách dùng:
///    HieuUngNhanVat.ChopTrungDon(go);      // chớp 1 nhát
///    h.DatTrangThai(HieuUngNhanVat.TrangThai.DongBang, 2f);
///    h.CauVong = true; h.TangHinh = true;  // bật/tắt
/// </summary>
[DisallowMultipleComponent]
public class HieuUngNhanVat : MonoBehaviour
{
    public enum TrangThai : byte { Khong, DongBang, TrungDoc }

    /// <summary>
    /// Flash and dissolve durations in seconds; the remaining-time counters are divided by these to
    /// get a 0–1 strength.
    /// </summary>
    const float GIAY_CHOP = 0.32f, GIAY_TAN = 0.55f;
    const float NHAY_XA = 4f;

    static readonly Color MAU_CHOP = new Color(1f, 1f, 1f);
    static readonly Color MAU_BANG = new Color(0.55f, 0.85f, 1f);
    static readonly Color MAU_DOC  = new Color(0.45f, 0.95f, 0.35f);

    static readonly int ID_CHOP    = Shader.PropertyToID("_Chop");
    static readonly int ID_MAUCHOP = Shader.PropertyToID("_MauChop");
    static readonly int ID_TAN     = Shader.PropertyToID("_Tan");
    static readonly int ID_PHU     = Shader.PropertyToID("_Phu");
    static readonly int ID_MAUPHU  = Shader.PropertyToID("_MauPhu");
    static readonly int ID_CAUVONG = Shader.PropertyToID("_CauVong");
    static readonly int ID_CONUOC  = Shader.PropertyToID("_CoNuoc");
    static readonly int ID_MUCNUOC = Shader.PropertyToID("_MucNuoc");
    static readonly int ID_MAUNUOC = Shader.PropertyToID("_MauNuoc");
    static readonly int ID_TANGHINH = Shader.PropertyToID("_TangHinh");

    [Tooltip("Các lớp sprite nhận hiệu ứng. Để trống = tự lấy mọi SpriteRenderer con đang dùng vật liệu sprite mặc định.")]
    public List<SpriteRenderer> lop = new List<SpriteRenderer>();

    [Tooltip("Độ cao mặt nước tính từ chân khi lội (ô thế giới).")]
    public float caoNuoc = 0.55f;
    [Tooltip("Chân lệch so với tâm object (để dò nước).")]
    public Vector2 lechChan = new Vector2(0f, -0.75f);
    [Tooltip("Tự hoà tan hiện ra khi vừa xuất hiện / dịch chuyển.")]
    public bool tuHoaTan = true;
    [Tooltip("Tự dò nước, vùng Bão Tuyết, Khói Độc.")]
    public bool tuDoVung = true;

    readonly List<SpriteRenderer> dsLop = new List<SpriteRenderer>();
    MaterialPropertyBlock mpb;

    float chopCon;
    float tanCon = -1f;       // <0 = không tan
    /// <summary>
    /// Absolute Time.time expiry moments; the timed state is active while Time.time is below them.
    /// </summary>
    float hetBang, hetDoc;    // 0 = tắt
    /// <summary>
    /// Set by the zone scan, so freeze or poison can also come from standing in a blizzard or
    /// poison smoke zone.
    /// </summary>
    bool vungBang, vungDoc;
    bool trongNuoc;
    float mucNuoc;
    bool cauVong;
    Color mauNuoc = new Color(0.25f, 0.5f, 0.75f);

    const float GIAY_DO_VUNG = 0.25f;
    Vector3 viTriTruoc;
    Scene canhTruoc;
    /// <summary>
    /// True if the last frame wrote any non-zero effect, so exactly one more frame writes zeros
    /// after everything ends.
    /// </summary>
    bool daVeLanTruoc;
    float henDoVung;
    bool daSan;
    float tangHinh;

    public bool CauVong { get => cauVong; set => cauVong = value; }
    public bool TangHinh { get; set; }

    static Material vatLieu, vatLieuKhongDen;

    /// <summary>Lấy (tự thêm nếu chưa có) hiệu ứng cho 1 object đang sống. Trả null trên server riêng.</summary>
    public static HieuUngNhanVat Cua(GameObject go, bool hienRa = false)
    {
        // Returns null on a dedicated server, so callers must null-check.
        if (go == null || LaServerRieng()) return null;
        var h = go.GetComponent<HieuUngNhanVat>();
        if (h == null)
        {
            h = go.AddComponent<HieuUngNhanVat>();
            // A component added here skips the automatic fade-in on Start unless hienRa is true.
            h.boQuaHienRaDau = !hienRa;
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // gán thẳng lớp của chính nó
                h.lop.Clear();
                // Limiting the list to the root's own renderer means SanSang will not sweep in
                // child sprites.
                h.lop.Add(sr);
            }
        }
        return h;
    }

    /// <summary>Chớp trúng đòn cho bất kỳ object nào (NPC giả, quái...).</summary>
    public static void ChopTrungDon(GameObject go)
    {
        var h = Cua(go);
        if (h != null) h.Chop();
    }

    /// <summary>Chớp theo cài đặt hiệu ứng.</summary>
    public void Chop()
    {
        // Returns without starting a flash when the hit-flash setting is off.
        if (!CauHinhHieuUng.Lay().batChopTrungDon) return;
        SanSang(); chopCon = GIAY_CHOP;
    }

    /// <summary>Hoà tan hiện hình.</summary>
    public void HoaTanVao() { SanSang(); tanRa = false; if (tuHoaTan && CauHinhHieuUng.Lay().batHoaTan) tanCon = GIAY_TAN; }
    // Tan biến (hoà tan biến mất)
    bool boQuaHienRaDau;
    bool tanRa; float tanRaCon;

    public bool HoaTanRa()
    {
        SanSang();
        if (!CauHinhHieuUng.Lay().batHoaTan) return false;
        // Cancels any fade-in in progress. tanRa stays true afterwards, so the sprite remains
        // fully dissolved once the timer runs out.
        tanRa = true; tanRaCon = GIAY_TAN; tanCon = -1f;
        return true;
    }

    /// <summary>Đặt trạng thái đóng băng/trúng độc trong số giây cho trước (<=0 = tắt).</summary>
    public void DatTrangThai(TrangThai tt, float giay)
    {
        SanSang();
        // Example: at Time.time 100 with giay 2 the state ends at 102. A zero or negative giay
        // stores 0, which switches the state off immediately.
        float het = giay > 0 ? Time.time + giay : 0f;
        if (tt == TrangThai.DongBang) hetBang = het;
        else if (tt == TrangThai.TrungDoc) hetDoc = het;
    }

    public bool DangDongBang => Time.time < hetBang || vungBang;
    public bool DangLoiNuoc => trongNuoc;

    /// <summary>
    /// Counts as a dedicated server in batch mode or when GameAudioManager reports a server
    /// process.
    /// </summary>
    static bool LaServerRieng() => Application.isBatchMode || GameAudioManager.IsServerProcess;

    void Awake()
    {
        // Server riêng không cần hiệu ứng hình ảnh.
        if (LaServerRieng()) { enabled = false; return; }
    }

    void Start()
    {
        // Awake may have disabled the component on a server.
        if (!enabled) return;
        SanSang();
        viTriTruoc = transform.position;
        canhTruoc = gameObject.scene;
        if (!boQuaHienRaDau) HoaTanVao();
    }

    /// <summary>
    /// One-time lazy setup, called from every public entry point so effects can be requested before
    /// Start runs.
    /// </summary>
    void SanSang()
    {
        if (daSan) return;
        daSan = true;
        mpb = new MaterialPropertyBlock();
        dsLop.Clear();
        // With an empty list, every child SpriteRenderer is collected, inactive ones included.
        IEnumerable<SpriteRenderer> danh = lop.Count > 0 ? lop : GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var sr in danh) ThemLop(sr);
    }

    /// <summary>Thêm 1 lớp sprite (vd phần râu của NPC) vào hiệu ứng.</summary>
    public void ThemLop(SpriteRenderer sr)
    {
        SanSang();
        // Skips null, duplicate and VienBanSao-bearing renderers. A renderer whose shader has no
        // replacement is left untouched and never registered.
        if (sr == null || dsLop.Contains(sr) || sr.GetComponent<VienBanSao>() != null) return;
        var m = VatLieuThay(sr.sharedMaterial);
        if (m == null) return;
        // All registered renderers share the same material. Per-renderer values live only in the
        // property block.
        sr.sharedMaterial = m;
        dsLop.Add(sr);
    }

    static Material VatLieuThay(Material m)
    {
        // Both materials are loaded once and cached in static fields for all instances.
        if (vatLieu == null) vatLieu = Resources.Load<Material>("HieuUng/NhanVat2D");
        if (vatLieuKhongDen == null) vatLieuKhongDen = Resources.Load<Material>("HieuUng/NhanVat2DKhongDen");
        // A missing material or shader yields an empty name and maps to the unlit material.
        string gs = m != null && m.shader != null ? m.shader.name : "";
        // sprite Lit mặc định → vật liệu có ánh sáng; Unlit mặc định → vật liệu không đèn
        if (gs == "Universal Render Pipeline/2D/Sprite-Lit-Default" || gs == "NongTrai/NhanVat2D") return vatLieu;
        if (gs == "" || gs == "Sprites/Default" || gs == "Universal Render Pipeline/2D/Sprite-Unlit-Default" || gs == "NongTrai/NhanVat2DKhongDen") return vatLieuKhongDen;
        return null; // shader lạ (UI/Masked, cụm hoa URP Unlit...) → để nguyên
    }

    void LateUpdate()
    {
        if (!daSan) return;
        float dt = Time.deltaTime;
        // Dịch chuyển xuyên map / dịch xa: hiện hình lại (hoà tan)
        Vector3 pos = transform.position;
        // 16 is the squared distance, so a jump of more than 4 units in one frame, or a scene
        // change, replays the fade-in.
        if (gameObject.scene != canhTruoc || (pos - viTriTruoc).sqrMagnitude > 16f) HoaTanVao();
        viTriTruoc = pos;
        canhTruoc = gameObject.scene;
        // Zone probing is throttled to once every 0.25 s.
        if (tuDoVung && Time.time >= henDoVung) { henDoVung = Time.time + GIAY_DO_VUNG; DoVung(); }
        if (!CauHinhHieuUng.Lay().batLoiNuoc) trongNuoc = false;
        // Recomputed every frame so the waterline follows the character between scans. Example: y
        // 10, foot offset -0.75, caoNuoc 0.55 gives 9.8.
        if (trongNuoc) mucNuoc = pos.y + lechChan.y + caoNuoc;

        if (chopCon > 0) chopCon -= dt;
        if (tanCon >= 0) tanCon -= dt;
        if (tanRa && tanRaCon > 0) tanRaCon -= dt;
        // The 1.6 factor holds the flash at full strength while more than 0.2 s remain (the first
        // 0.12 s), then fades it linearly to 0.
        float chop = chopCon > 0 ? Mathf.Clamp01(chopCon / GIAY_CHOP * 1.6f) : 0f;
        float tan = tanCon > 0 ? Mathf.Clamp01(tanCon / GIAY_TAN) : 0f;
        // Fading out ramps from 0 to 1 over GIAY_TAN. Max lets it override any fade-in.
        if (tanRa) tan = Mathf.Max(tan, 1f - Mathf.Clamp01(tanRaCon / GIAY_TAN));
        bool bang = Time.time < hetBang || vungBang;
        bool doc = Time.time < hetDoc || vungDoc;
        if (!CauHinhHieuUng.Lay().batMauTrangThai) { bang = doc = false; }
        float phu = 0f; Color mp = MAU_BANG;
        // Freeze wins over poison. A timed state tints more strongly than a zone-only one. Poison
        // also pulses by ±0.18.
        if (bang) { phu = Time.time < hetBang ? 0.75f : 0.45f; mp = MAU_BANG; }
        else if (doc) { phu = (Time.time < hetDoc ? 0.45f : 0.3f) + 0.18f * Mathf.Sin(Time.time * 5f); mp = MAU_DOC; }

        // Invisibility eases toward its target at 4 units per second, so a full fade takes 0.25 s.
        tangHinh = Mathf.MoveTowards(tangHinh, TangHinh && CauHinhHieuUng.Lay().batTangHinhLapLanh ? 1f : 0f, dt * 4f);
        bool ap = chop > 0 || tan > 0 || phu > 0 || cauVong || trongNuoc || tangHinh > 0 || tanRa;
        if (!ap && !daVeLanTruoc) return;   // không có gì VÀ vừa về 0 rồi thì thôi
        daVeLanTruoc = ap;

        // Iterates backwards so destroyed renderers can be removed without skipping entries.
        for (int i = dsLop.Count - 1; i >= 0; i--)
        {
            var sr = dsLop[i];
            if (sr == null) { dsLop.RemoveAt(i); continue; }
            sr.GetPropertyBlock(mpb);
            mpb.SetFloat(ID_CHOP, chop); mpb.SetColor(ID_MAUCHOP, MAU_CHOP);
            mpb.SetFloat(ID_TAN, tan);
            mpb.SetFloat(ID_PHU, phu); mpb.SetColor(ID_MAUPHU, mp);
            mpb.SetFloat(ID_CAUVONG, cauVong ? 1f : 0f);
            mpb.SetFloat(ID_CONUOC, trongNuoc ? 1f : 0f); mpb.SetFloat(ID_MUCNUOC, mucNuoc); mpb.SetColor(ID_MAUNUOC, mauNuoc);
            mpb.SetFloat(ID_TANGHINH, tangHinh);
            sr.SetPropertyBlock(mpb);
        }
    }

    /// <summary>
    /// Shared probe buffer. Only the first 8 overlapping colliders are examined.
    /// </summary>
    static readonly Collider2D[] dem = new Collider2D[8];

    void DoVung()
    {
        Vector2 chan = (Vector2)transform.position + lechChan;
        Scene s = gameObject.scene;
        // object nằm DontDestroyOnLoad → dùng scene của người chơi
        if (s.name == "DontDestroyOnLoad" && PlayerStats.Instance != null)
            s = PlayerStats.Instance.gameObject.scene;
        trongNuoc = false;
        // Trigger colliders are included and no layer mask is applied, so every collider at the
        // feet point is considered.
        int n = Physics2D.OverlapPoint(chan, new ContactFilter2D { useTriggers = true, useLayerMask = false }, dem);
        for (int i = 0; i < n; i++)
        {
            var c = dem[i];
            if (c == null || c.gameObject.scene != s) continue;   // cùng xứ (map khác cùng toạ độ sẽ không lẫn)
            var nuoc = c.GetComponent<VungNuocLoi>();
            if (nuoc == null) continue;
            trongNuoc = true; mucNuoc = chan.y + caoNuoc; mauNuoc = nuoc.Mau(); break;
        }
        vungBang = false; vungDoc = false;
        foreach (var b in VungThoiTiet.Tuyet)
        {
            if (b == null || b.gameObject.scene != s || !b.isActiveAndEnabled) continue;
            Vector2 tam = b.transform.position; Vector2 ho = b.areaSize * 0.5f;
            // A blizzard zone is an axis-aligned box centred on its transform, with half of
            // areaSize as its extents.
            if (Mathf.Abs(chan.x - tam.x) <= ho.x && Mathf.Abs(chan.y - tam.y) <= ho.y) { vungBang = true; break; }
        }
        foreach (var k in VungThoiTiet.KhoiDoc)
        {
            if (k == null || k.gameObject.scene != s || !k.isActiveAndEnabled) continue;
            Vector2 goc = k.transform.position;
            // Poison smoke covers areaWidth centred on its x, and vertically from 1.2 below to 2.5
            // above its position.
            if (Mathf.Abs(chan.x - goc.x) <= k.areaWidth * 0.5f && chan.y >= goc.y - 1.2f && chan.y <= goc.y + 2.5f) { vungDoc = true; break; }
        }
    }

    public static Color MauTheoNuoc(BoCaNhay.MauNuoc m)
    {
        switch (m)
        {
            case BoCaNhay.MauNuoc.Tim: return new Color(0.55f, 0.35f, 0.78f);
            case BoCaNhay.MauNuoc.XanhLa: return new Color(0.30f, 0.62f, 0.42f);
            default: return new Color(0.25f, 0.5f, 0.78f);
        }
    }
}
