/*
 * Builds one lazily created effects host that lives across scene loads, with three particle
 * systems that only spawn particles when told to, procedurally drawn sprites cached by name, and
 * coroutines that play sprite sequences. Effects start at the static entry point Ve, which is
 * given a name sent by the server. Ve gets the host from Lay, lets VeMoi claim the name first,
 * then removes any "_x" suffix and matches the remaining name against a fixed table. Each match
 * starts a coroutine or a direct draw on the host. Returning false tells the caller to draw its
 * basic effect. Shared state is the static host, the shared material, the sprite cache, the
 * per-person follower table bamNguoi and the trap-marker list dauBay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Phần nền của hiệu ứng kỹ năng Sương Quên: máy hiệu ứng (một object tự dựng), ba hệ hạt
/// (sáng, khói, vệt), các hình tự vẽ, phát bộ tranh theo đoạn, và bảng chọn hiệu ứng theo tên
/// server gửi (<see cref="Ve"/>). Các phần khác của lớp vẽ từng chiêu cụ thể.
/// </summary>
public partial class SurvivalSkillFx : MonoBehaviour
{
    /// <summary>
    /// Base sorting order for these effects. The particle systems and drawn shapes are offset from
    /// it: smoke at LOP-2 draws below, trails at LOP+1, light at LOP+3.
    /// </summary>
    private const int LOP = 60;              // thứ tự vẽ của hiệu ứng (trên nhân vật)
    private const float DC_FPS = 14f;        // nhịp khung mặc định
    private const float DC_THU = 0.25f;      // quãng mờ / pha trắng mặc định
    private const float CO_TIEU_CO = 0.95f;  // cỡ tiêu cỏ (mét), cũng là độ đậm khi chớp

    /// <summary>
    /// The one host instance. OnDestroy clears it, so the next Lay call builds a new host with
    /// fresh particle systems.
    /// </summary>
    private static SurvivalSkillFx may;
    private ParticleSystem heSang, heKhoi, heVet;

    private static Material matVet;
    private static bool daTimVet;
    /// <summary>
    /// One material shared by every particle renderer and line this class makes.
    /// </summary>
    private static Material matHinh;
    /// <summary>
    /// Static, so cached sprites survive when the host is rebuilt. Lookups also check for null
    /// because a destroyed Unity sprite compares equal to null.
    /// </summary>
    private static readonly Dictionary<string, Sprite> anhTuVe = new Dictionary<string, Sprite>();

    #region Máy hiệu ứng

    /// <summary>
    /// Creates the host on first use and marks it DontDestroyOnLoad, so effects still running keep
    /// going when the scene changes.
    /// </summary>
    private static SurvivalSkillFx Lay()
    {
        if (may != null) return may;
        var go = new GameObject("SurvivalSkillFx");
        DontDestroyOnLoad(go);
        may = go.AddComponent<SurvivalSkillFx>();
        // The particle systems are created only after the component exists, because TaoHe parents
        // them under this host's transform.
        may.heSang = may.TaoHe("Sang", LOP + 3);
        may.heKhoi = may.TaoHe("Khoi", LOP - 2);
        may.heVet = may.TaoHe("Vet", LOP + 1);
        return may;
    }

    /// <summary>
    /// Clears the static only if it points at this object, so destroying some other instance does
    /// not drop the live host.
    /// </summary>
    private void OnDestroy()
    {
        if (may == this) may = null;
    }

    /// Hệ hạt chỉ bắn bằng Emit: không tự phát, hạt nằm trong không gian thế giới.
    private ParticleSystem TaoHe(string ten, int lop)
    {
        var go = new GameObject("He_" + ten);
        go.transform.SetParent(transform, false);
        var he = go.AddComponent<ParticleSystem>();
        var main = he.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 3000;
        var em = he.emission;
        // Emission is turned off so nothing spawns on its own. Particles appear only through
        // explicit Emit calls, with at most 3000 alive per system.
        em.enabled = false;
        var r = go.GetComponent<ParticleSystemRenderer>();
        if (r != null) { r.sortingOrder = lop; r.sharedMaterial = MatHinh(); }
        // Play is still needed so that particles from Emit are simulated and drawn.
        he.Play();
        return he;
    }

    /// <summary>
    /// Chọn hiệu ứng theo tên. false = không có hiệu ứng riêng, SurvivalFx vẽ bản cơ bản.
    /// </summary>
    public static bool Ve(string ten, Vector2 tu, Vector2 den, float banKinh, float tre,
                          Vector2 nguon, Transform chu, bool laCuaToi)
    {
        // An empty name never has a special effect, so the caller's basic version is drawn.
        if (string.IsNullOrEmpty(ten)) return false;
        var f = Lay();
        // VeMoi is checked before the table below, so any name it handles never reaches this
        // switch.
        if (f.VeMoi(ten, tu, den, banKinh, tre, nguon, chu, laCuaToi)) return true;
        // A trailing "_x" marks the piercing variant. For example, "dan_no_x" becomes goc "dan_no"
        // with xuyen true. Only BanTen receives xuyen; every other case ignores it.
        bool xuyen = ten.EndsWith("_x");
        string goc = xuyen ? ten.Substring(0, ten.Length - 2) : ten;
        switch (goc)
        {
            case "ten":
            case "dan_no":
                f.StartCoroutine(f.BanTen(goc, nguon, den, banKinh, xuyen, tre)); return true;
            case "luot": f.VetLuot(tu, den); return true;
            case "tanghinh": f.KhoiTangHinh(tu); return true;
            case "quai_danh": f.StartCoroutine(f.QuaiCao(tu, den)); return true;
            // Radius floors keep tiny or zero values from the server visible. For example, banKinh
            // 0 becomes 0.5 here.
            case "min_dinh": f.StartCoroutine(f.MinDinh(chu, den, Mathf.Max(0.5f, banKinh), tre)); return true;
            case "no_nho":
            case "manh":
                // SauRoi runs the small explosion after the tre delay. "manh" and "no_nho" differ
                // only in the flag passed to NoNho.
                f.StartCoroutine(f.SauRoi(tre, f.NoNhoSau(tu, Mathf.Max(0.4f, banKinh), goc == "manh"))); return true;
            case "no_bang":
            case "no_set":
                f.StartCoroutine(f.NoNguyenTo(tu, Mathf.Max(0.5f, banKinh), goc, tre)); return true;
            case "bocpha": f.StartCoroutine(f.BocPha(tu, Mathf.Max(0.5f, banKinh))); return true;
            case "luoi":
                // Cases that need a sprite set return false when it is not loaded, so the caller
                // falls back to its basic effect.
                if (!SurvivalSpriteFx.Co("luoi")) return false;
                f.StartCoroutine(f.LuoiBayAnh(tu, den)); return true;
            case "luoi_trung":
                if (!SurvivalSpriteFx.Co("luoi")) return false;
                f.StartCoroutine(f.LuoiDuoiChan(chu, tu, banKinh)); return true;
            case "baytroi":
                if (!SurvivalSpriteFx.Co("baytroi")) return false;
                f.StartCoroutine(f.BayDat(tu, laCuaToi)); return true;
            case "baytroi_sap":
                if (!SurvivalSpriteFx.Co("baytroi")) return false;
                f.StartCoroutine(f.BaySap(tu, banKinh)); return true;
            case "dichchuyen":
                // These effects follow the owner's transform, so without one there is nothing to
                // draw and the caller handles it.
                if (chu == null) return false;
                f.DichChuyen(chu, tu, den); return true;
            case "moccau":
                if (chu == null) return false;
                f.StartCoroutine(f.MocCau(chu, tu, den)); return true;
            case "xich":
                if (chu == null) return false;
                f.StartCoroutine(f.XichKeo(chu, tu, den)); return true;
            case "khien":
            case "phandon":
            case "tangtoc":
                if (chu == null) return false;
                // Maps the name to a buff type and passes banKinh with a 0.3 floor. Only "tangtoc"
                // also adds a burst of wind at tu.
                SurvivalHaoRaldavexBua.Bat(chu, goc == "khien" ? SurvivalHaoRaldavexBua.Loai.Khien
                    : goc == "phandon" ? SurvivalHaoRaldavexBua.Loai.PhanDon : SurvivalHaoRaldavexBua.Loai.TangToc,
                    Mathf.Max(0.3f, banKinh));
                if (goc == "tangtoc") f.BungGio(tu);
                return true;
            case "khien_vo":
                // Removes the shield first, then flashes a blue ring at the body offset LECH_THAN
                // from tu.
                if (chu != null) SurvivalHaoRaldavexBua.Tat(chu, SurvivalHaoRaldavexBua.Loai.Khien);
                f.StartCoroutine(f.VongLoe(tu + SurvivalHaoRaldavexBua.LECH_THAN, 0.6f, 2.2f, new Color(0.45f, 0.85f, 1f, 0.9f), 0.3f));
                return true;
            case "phandon_no":
                if (chu != null) SurvivalHaoRaldavexBua.Tat(chu, SurvivalHaoRaldavexBua.Loai.PhanDon);
                f.StartCoroutine(f.PhanDon(tu, den)); return true;
        }
        // Any name not listed falls through to false.
        return false;
    }

    /// <summary>
    /// Wraps the immediate NoNho call as a coroutine so SauRoi can run it after a delay. The yield
    /// break is what makes this method an iterator.
    /// </summary>
    private IEnumerator NoNhoSau(Vector2 p, float banKinh, bool laManh)
    {
        NoNho(p, banKinh, laManh);
        yield break;
    }

    #endregion

    #region Hình tự vẽ

    private static Material MatHinh()
    {
        // If Shader.Find returns null the material stays null, and the lookup is tried again on
        // the next call.
        if (matHinh == null)
        {
            var sh = Shader.Find("Sprites/Default");
            matHinh = sh != null ? new Material(sh) : null;
        }
        return matHinh;
    }

    /// <summary>
    /// The new object has no parent and sits at the origin. The caller must place it and later
    /// destroy it.
    /// </summary>
    public static SpriteRenderer TaoHinh(string ten, Sprite s, Color mau, int lop)
    {
        var go = new GameObject(ten);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.color = mau;
        sr.sortingOrder = lop;
        return sr;
    }

    /// <summary>
    /// Points are in world space, and two cap vertices round the line's ends.
    /// </summary>
    private static LineRenderer TaoDuong(string ten, float rong, Color mau, int lop)
    {
        var go = new GameObject(ten);
        var l = go.AddComponent<LineRenderer>();
        l.useWorldSpace = true;
        l.widthMultiplier = rong;
        l.startColor = l.endColor = mau;
        l.numCapVertices = 2;
        l.sortingOrder = lop;
        l.sharedMaterial = MatHinh();
        return l;
    }

    /// Vẽ một ảnh vuông n×n theo hàm màu (x, y chạy -1..1 từ tâm), nhớ lại theo tên.
    private static Sprite TaoAnh(string ten, int n, HamMau ham)
    {
        // Returns the cached sprite, so each name is drawn only once per session, whatever n or
        // ham later calls pass.
        if (anhTuVe.TryGetValue(ten, out var s) && s != null) return s;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var mang = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                mang[y * n + x] = ham((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f, n);
        tex.SetPixels(mang);
        tex.Apply();
        // Pixels-per-unit equals n, so every drawn sprite is exactly one world unit wide. That is
        // why callers can use localScale directly as a size in metres.
        s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
        anhTuVe[ten] = s;
        return s;
    }

    private static Color Trang(float a) => new Color(1f, 1f, 1f, Mathf.Clamp01(a));
    private static float BanKinh(float x, float y) => Mathf.Sqrt(x * x + y * y);
    /// <summary>
    /// Gives 1 when r equals giua and falls linearly to 0 at a distance of nua. For AnhVanh (0.9,
    /// 0.08), r=0.94 gives 0.5.
    /// </summary>
    private static float Vanh(float r, float giua, float nua) => 1f - Mathf.Clamp01(Mathf.Abs(r - giua) / nua);

    /// <summary>
    /// Alpha is 1 - r², clamped: 1 at the centre, 0.75 at r=0.5 and 0 at the edge.
    /// </summary>
    private static Sprite AnhTron() => TaoAnh("tron", 64, (x, y, n) => Trang(1f - Mathf.Pow(Mathf.Clamp01(BanKinh(x, y)), 2f)));
    public static Sprite AnhVanh() => TaoAnh("vanh", 128, (x, y, n) => Trang(Vanh(BanKinh(x, y), 0.9f, 0.08f)));
    public static Sprite AnhVanhDay() => TaoAnh("vanhday", 128, (x, y, n) => Trang(Vanh(BanKinh(x, y), 0.8f, 0.18f)));
    public static Sprite AnhBong() => TaoAnh("bong", 128, (x, y, n) =>
    {
        float r = BanKinh(x, y);
        // A faint 0.18 fill plus a bright rim peaking at r=0.92, with nothing outside the unit
        // circle.
        return Trang(r > 1f ? 0f : 0.18f + 0.82f * Vanh(r, 0.92f, 0.1f));
    });
    public static Sprite AnhGai() => TaoAnh("gai", 128, (x, y, n) =>
    {
        float r = BanKinh(x, y), goc = Mathf.Atan2(y, x);
        // The outer edge swings between 0.72 and 0.98 with |cos 4θ|, which gives eight points.
        // Alpha ramps from 0 at r=0.55 to 1 at r=0.70, leaving the middle hollow.
        float mep = 0.72f + 0.26f * Mathf.Abs(Mathf.Cos(goc * 4f));
        return Trang(r > mep ? 0f : Mathf.Clamp01((r - 0.55f) / 0.15f));
    });
    /// <summary>
    /// Unlike the white masks above, this sprite carries its own colours: a red core inside r=0.22
    /// and a grey body out to r=0.9.
    /// </summary>
    public static Sprite AnhMin() => TaoAnh("min", 64, (x, y, n) =>
    {
        float r = BanKinh(x, y);
        if (r > 0.9f) return Color.clear;
        if (r < 0.22f) return new Color(1f, 0.2f, 0.15f, 1f);
        return new Color(0.25f, 0.25f, 0.28f, 1f);
    });

    #endregion

    #region Phát bộ tranh

    /// <summary>
    /// Phát khung tu..den (đếm từ 1) của bộ tranh. lap: lặp trong giay giây; không lặp thì
    /// chạy một lần rồi giữ khung cuối thêm giay giây. bam: bám theo (cộng lech).
    /// dk (nếu có) nhận hình đang phát và được gia hạn qua dk.hetMoi.
    /// </summary>
    private IEnumerator PhatDoan(Sprite[] k, int tu, int den, float fps, Vector2 viTri, float co, float goc,
        Color mau, bool lap = false, float giay = 0f, Transform bam = null, Vector2 lech = default,
        bool anTheoChu = false, int lop = LOP, DoanAnh dk = null, bool nguoc = false, bool trai = false)
    {
        if (k == null || k.Length == 0) yield break;
        // Converts to zero-based indices and makes sure the range holds at least one frame. For
        // example, tu=3, den=1 with 8 frames gives dau=2, cuoi=2, so a single frame.
        int dau = Mathf.Clamp(tu, 1, k.Length) - 1, cuoi = Mathf.Clamp(den, dau + 1, k.Length) - 1;
        int so = cuoi - dau + 1;
        fps = Mathf.Max(1f, fps);
        var sr = TaoHinh("fx_doan", k[nguoc ? cuoi : dau], mau, lop);
        sr.flipX = trai;
        // Scales by the first frame's width so that frame spans co world units.
        sr.transform.localScale = Vector3.one * (co / Mathf.Max(1e-4f, k[0].bounds.size.x));
        sr.transform.rotation = Quaternion.Euler(0f, 0f, goc);
        if (dk != null) dk.sr = sr;
        float t0 = Time.time;
        while (sr != null)
        {
            float t = Time.time - t0;
            // Example without looping: 7 frames at 14 fps with giay 0.5 last 0.5 + 0.5 = 1 s, the
            // final frame holding for the last half second.
            float het = lap ? giay : so / fps + giay;
            // hetMoi is an absolute time, and GiaHanBamNguoi can push it later. It only ever
            // lengthens the run, never shortens it.
            if (dk != null && dk.hetMoi > 0f) het = Mathf.Max(het, dk.hetMoi - t0);
            if (t >= het) break;
            // Stops once the followed object is no longer valid according to ConBam.
            if (bam != null && !ConBam(bam)) break;
            int i = Mathf.FloorToInt(t * fps);
            // Looping wraps the index; otherwise the index is held at the last frame until het.
            i = lap ? i % so : Mathf.Min(i, so - 1);
            sr.sprite = k[nguoc ? cuoi - i : dau + i];
            if (bam != null) sr.transform.position = (Vector2)bam.position + lech;
            else sr.transform.position = viTri;
            sr.enabled = !(anTheoChu && BiAn(bam));
            yield return null;
        }
        // Setting xong makes BamNguoiDangChay treat this follower as finished, even if it ended
        // early.
        if (dk != null) dk.xong = true;
        if (sr != null) Destroy(sr.gameObject);
    }

    private IEnumerator PhatNguoc(Sprite[] k, float fps, Vector2 viTri, float co, int lop)
    {
        // Plays the whole set once in reverse, in white, not following anything, with no hold at
        // the end.
        return PhatDoan(k, 1, k.Length, fps, viTri, co, 0f, Color.white, false, 0f, null, default, false, lop, null, true);
    }

    /// <summary>
    /// Ba đoạn: vào (a1..a2) một lần, giữa (b1..b2) lặp tới hết giay, ra (c1..c2) một lần (c1 = 0 là không có).
    /// dk.tat dừng đoạn giữa ngay; hien() quyết định có vẽ hay không.
    /// </summary>
    private IEnumerator PhatBaDoan(Sprite[] k, int a1, int a2, int b1, int b2, int c1, int c2, float fps,
        Vector2 viTri, float co, float giay, Transform bam, Vector2 lech, Color mau, int lop,
        DieuKhien dk = null, Func<bool> hien = null, bool anTheoChu = false, float xoay = 0f, bool trai = false)
    {
        if (k == null || k.Length == 0) yield break;
        fps = Mathf.Max(1f, fps);
        var sr = TaoHinh("fx_ba_doan", k[Mathf.Clamp(a1, 1, k.Length) - 1], mau, lop);
        sr.flipX = trai;
        sr.transform.localScale = Vector3.one * (co / Mathf.Max(1e-4f, k[0].bounds.size.x));
        sr.transform.rotation = Quaternion.Euler(0f, 0f, xoay);
        if (dk != null) dk.sr = sr;
        // The middle section is at least one frame so the modulo below never divides by zero.
        // Without c1 the outro has zero frames.
        int vao = Mathf.Max(0, a2 - a1 + 1), giua = Mathf.Max(1, b2 - b1 + 1), ra = c1 > 0 ? Mathf.Max(0, c2 - c1 + 1) : 0;
        // giay is counted from the start and includes the intro. With 4 intro frames at 8 fps and
        // giay 2, the middle ends 2 s in; with giay 0.3 it ends at 0.5 s, right when the intro
        // finishes.
        float t0 = Time.time, hetGiua = t0 + Mathf.Max(vao / fps, giay);
        float batDauRa = -1f;
        while (sr != null)
        {
            float t = Time.time - t0;
            int i = Mathf.FloorToInt(t * fps);
            int khung;
            if (i < vao) khung = a1 + i;
            else if (batDauRa < 0f && Time.time < hetGiua && !(dk != null && dk.tat)) khung = b1 + (i - vao) % giua;
            else
            {
                // The outro start time is latched once, so the loop stays in the outro even if
                // dk.tat or the time check changes. When ra is 0, j=0 breaks at once.
                if (batDauRa < 0f) batDauRa = Time.time;
                int j = Mathf.FloorToInt((Time.time - batDauRa) * fps);
                if (j >= ra) break;
                khung = c1 + j;
            }
            if (bam != null && !ConBam(bam)) break;
            // Clamping keeps bad frame numbers from the caller inside the sprite array.
            sr.sprite = k[Mathf.Clamp(khung, 1, k.Length) - 1];
            sr.transform.position = bam != null ? (Vector2)bam.position + lech : viTri;
            sr.enabled = (hien == null || hien()) && !(anTheoChu && BiAn(bam));
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    /// Thứ tự vẽ ngay sau thân người (hiệu ứng nằm sau lưng).
    private static int LopSauNguoi(Transform chu)
    {
        var than = chu != null ? chu.GetComponent<SpriteRenderer>() : null;
        // Draws one step below the owner's body sprite. Without a body renderer it uses LOP-1.
        return than != null ? than.sortingOrder - 1 : LOP - 1;
    }

    /// Hiệu ứng của mình thì luôn vẽ; của người khác chỉ vẽ trong tầm nhìn.
    private static bool NenVe(Vector2 p, bool laCuaToi) => laCuaToi || SurvivalDarkness.TrongTamNhin(p);

    // Hình bám người (độc, cháy...): mỗi người mỗi loại một hình, chồng thì gia hạn.
    private void GhiBamNguoi(Transform chu, string kieu, float giay, DoanAnh d)
    {
        if (chu == null || d == null) return;
        // Keeps one entry per person and kind. A new record replaces the old one, storing its end
        // time and its player.
        if (!bamNguoi.TryGetValue(chu, out var ds)) bamNguoi[chu] = ds = new Dictionary<string, KeyValuePair<float, DoanAnh>>();
        ds[kieu] = new KeyValuePair<float, DoanAnh>(Time.time + giay, d);
    }

    private DoanAnh BamNguoiDangChay(Transform chu, string kieu)
    {
        if (chu == null || !bamNguoi.TryGetValue(chu, out var ds) || !ds.TryGetValue(kieu, out var kv)) return null;
        // Only returns a follower that is still playing and still has its renderer.
        return kv.Value != null && !kv.Value.xong && kv.Value.sr != null ? kv.Value : null;
    }

    private bool GiaHanBamNguoi(Transform chu, string kieu, float giay)
    {
        var d = BamNguoiDangChay(chu, kieu);
        if (d == null) return false;
        // Extends the running follower and never shortens it, then records the new end time.
        d.hetMoi = Mathf.Max(d.hetMoi, Time.time + giay);
        GhiBamNguoi(chu, kieu, giay, d);
        return true;
    }

    /// Đặt bẫy mới ở chỗ cũ thì dấu bẫy cũ đi ngay.
    private static void XoaDauBay(Vector2 p)
    {
        // Walks backwards so RemoveAt keeps the remaining indices valid. Null entries are removed
        // too.
        for (int i = dauBay.Count - 1; i >= 0; i--)
        {
            var sr = dauBay[i];
            // Distance is measured from the parent when the marker is attached to one. Markers
            // within 0.5 m of p are removed.
            if (sr != null && Vector2.Distance(sr.transform.parent != null ? (Vector2)sr.transform.parent.position : (Vector2)sr.transform.position, p) > 0.5f) continue;
            if (sr != null) Destroy(sr.gameObject);
            dauBay.RemoveAt(i);
        }
    }

    /// Thời lượng server gửi kèm (banKinh); không có thì lấy thời lượng của món, cuối cùng là mặc định.
    private static float GiayHoacMacDinh(float giay, string ma, float macDinh)
    {
        // Values of 0.05 or less count as "not sent" and fall back to the catalogue duration, then
        // to the default.
        if (giay > 0.05f) return giay;
        var m = SurvivalCatalog.Tra(ma);
        return m != null && m.thoiLuong > 0f ? m.thoiLuong : macDinh;
    }

    /// <summary>
    /// Hammer effects fall back to 4 s.
    /// </summary>
    private static float GiayBua(float giay, string ma) => GiayHoacMacDinh(giay, ma, 4f);

    /// Nhịp bộ tranh búa đập: cả bộ chạy vừa đúng lúc búa chạm đất.
    public static float FpsBuaDap(int soKhung) => Mathf.Max(1f, soKhung / SurvivalConfig.BUA_TRE_DAP);

    #endregion

    #region Các chiêu vẽ thêm

    private IEnumerator ChopTam(Vector2 p, float co, Color mau, float giay)
    {
        var sr = TaoHinh("fx_chop", AnhTron(), mau, LOP + 2);
        sr.transform.position = p;
        sr.transform.localScale = Vector3.one * co;
        // MoDan handles the fade. The 0.02 floor keeps the flash from vanishing before it is
        // drawn.
        yield return MoDan(sr, Mathf.Max(0.02f, giay));
    }

    /// Tia sáng nối hai điểm, chớp rồi tắt.
    private IEnumerator TiaNoi(Vector2 tu, Vector2 den, Color mau, float giay)
    {
        var l = TaoDuong("fx_tia_noi", 0.12f, mau, LOP + 1);
        l.positionCount = 2;
        l.SetPosition(0, tu);
        l.SetPosition(1, den);
        float t = 0f;
        while (t < giay && l != null)
        {
            t += Time.deltaTime;
            var c = mau;
            // Alpha falls linearly to zero over giay. A flash of light is then shown at the
            // target.
            c.a = mau.a * (1f - t / giay);
            l.startColor = l.endColor = c;
            yield return null;
        }
        if (l != null) Destroy(l.gameObject);
        Sang(den, 8, mau, 1.2f, 0.25f);
    }

    /// Tia đánh bay theo đường từ tu tới den: có bộ tranh thì bay bằng tranh, thiếu thì vệt sáng.
    private IEnumerator BayTheoDuong(string bo, Vector2 tu, Vector2 den, float toc, float co, Color mau)
    {
        var h = den - tu;
        // Duration is distance over speed, with a floor of 0.05 s. For example, 6 m at speed 12
        // takes 0.5 s. The angle points the sprite along the path.
        float giay = Mathf.Max(0.05f, h.magnitude / toc);
        float goc = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg;
        if (SurvivalSpriteFx.Co(bo))
        {
            SurvivalSpriteFx.Bay(bo, tu, den, giay, co, 20f, Color.white, goc);
            // Waits the same duration so the final flash lines up with the arrival.
            yield return new WaitForSeconds(giay);
        }
        else
        {
            var sr = TaoHinh("fx_" + bo, AnhTron(), mau, LOP + 1);
            // The fallback is the round sprite squashed to 35% height with a glowing trail. ThaVet
            // lets the trail go when the flight ends.
            sr.transform.localScale = new Vector3(co, co * 0.35f, 1f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, goc);
            var vet = GanVetSang(sr.gameObject, mau, co * 0.3f, 0.15f);
            float t = 0f;
            while (t < giay && sr != null)
            {
                t += Time.deltaTime;
                sr.transform.position = Vector2.Lerp(tu, den, Mathf.Clamp01(t / giay));
                yield return null;
            }
            ThaVet(sr, vet);
        }
        Sang(den, 8, mau, 1.4f, 0.25f);
    }

    private IEnumerator KiemKhi(Vector2 tu, Vector2 den, float co) => BayTheoDuong("kiemkhi", tu, den, SurvivalConfig.KIEM_KHI_TOC_BAY, co, new Color(0.75f, 0.95f, 1f));
    private IEnumerator PhongThuong(Transform chu, Vector2 tu, Vector2 den) => BayTheoDuong("phongthuong", tu, den, SurvivalConfig.THUONG_TOC_BAY, 2.4f, new Color(1f, 0.9f, 0.6f));
    private IEnumerator LoiThan(Transform chu, Vector2 tu, Vector2 den) => BayTheoDuong("loithan", tu, den, SurvivalConfig.BUA_TOC_BAY, 2.2f, new Color(1f, 0.95f, 0.5f));

    /// Đại đao bay đi rồi quay về tay chủ.
    private IEnumerator DaiDaoBay(Transform chu, Vector2 tu, Vector2 den, float rong)
    {
        yield return BayTheoDuong("daidaobay", tu, den, SurvivalConfig.DAI_DAO_TOC_BAY, Mathf.Max(1f, rong * 3f), new Color(1f, 0.8f, 0.5f));
        yield return new WaitForSeconds(0.12f);
        // After a 0.12 s pause the blade flies back to where the owner is now, or to tu if the
        // owner is gone.
        yield return BayTheoDuong("daidaobay", den, chu != null ? (Vector2)chu.position : tu, SurvivalConfig.DAI_DAO_TOC_BAY, Mathf.Max(1f, rong * 3f), new Color(1f, 0.8f, 0.5f));
    }

    /// Chân dậm đất: vòng sóng toả ra + bụi, rung nhẹ theo độ mạnh.
    private IEnumerator ChanDat(Vector2 p, float banKinh, float tre, float manh)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        // Uses the sprite set if it exists; otherwise draws an expanding thick ring.
        if (SurvivalSpriteFx.Co("chandat")) SurvivalSpriteFx.Choi("chandat", p, 0f, banKinh * 2.2f, 18f, Color.white);
        else StartCoroutine(VongLoeAnh(AnhVanhDay(), p, 0.3f, banKinh * 2f, new Color(0.85f, 0.75f, 0.55f, 0.9f), 0.3f));
        Bui(p, 10, new Color(0.7f, 0.66f, 0.55f, 0.55f), banKinh * 0.6f);
        RungGan(p, banKinh, manh);
    }

    /// Mưa tên rơi xuống vùng tròn.
    private IEnumerator MuaTen(Vector2 p, float banKinh, float tre)
    {
        // Starts 0.3 s before tre, so the ten arrows spread 0.03 s apart land around tre. Each
        // falls about 3.1 m at speed 12, roughly 0.26 s.
        float roi = Mathf.Max(0f, tre - 0.3f);
        if (roi > 0f) yield return new WaitForSeconds(roi);
        for (int i = 0; i < 10; i++)
        {
            Vector2 cham = p + UnityEngine.Random.insideUnitCircle * banKinh;
            StartCoroutine(BayTheoDuong("muaten", cham + new Vector2(-0.8f, 3f), cham, 12f, 0.9f, new Color(1f, 0.93f, 0.7f)));
            yield return new WaitForSeconds(0.03f);
        }
    }

    /// Tia sét nảy từ tu sang den; heSo &lt; 1 là tia chích nhỏ.
    private void SetNoi(Vector2 tu, Vector2 den, float heSo)
    {
        // Width scales with heSo, so heSo 0.5 draws a bolt 0.05 wide.
        StartCoroutine(TiaGiat(tu, den, new Color(1f, 0.95f, 0.5f), 0.1f * heSo, 0.15f));
    }

    private IEnumerator TiaGiat(Vector2 tu, Vector2 den, Color mau, float rong, float giay)
    {
        var l = TaoDuong("fx_tia_giat", rong, mau, LOP + 1);
        l.positionCount = 7;
        var doan = den - tu;
        var ngang = new Vector2(-doan.y, doan.x).normalized;
        float t = 0f;
        while (t < giay && l != null)
        {
            for (int i = 0; i < 7; i++)
            {
                float u = i / 6f;
                // Sideways jitter is scaled by sin(uπ), so both ends stay pinned on tu and den
                // while the middle shakes. The shape is redrawn every 0.04 s.
                l.SetPosition(i, tu + doan * u + ngang * UnityEngine.Random.Range(-0.25f, 0.25f) * Mathf.Sin(u * Mathf.PI));
            }
            // Time moves in fixed 0.04 s steps rather than real frame time.
            t += 0.04f;
            yield return new WaitForSeconds(0.04f);
        }
        if (l != null) Destroy(l.gameObject);
        Sang(den, 6, mau, 1.2f, 0.2f);
    }

    /// Chùm tia sét toả từ tâm, quay dần theo quay (độ/giây).
    private IEnumerator ChumSet(Vector2 p, float dai, int soTia, float gocDau, float quay, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        for (int i = 0; i < soTia; i++)
        {
            // Bolts are spaced evenly, plus a twist that grows with the index. With 4 bolts,
            // gocDau 0 and quay 100, the angles are 0, 95, 190 and 285 degrees.
            float goc = (gocDau + i * 360f / soTia + quay * 0.05f * i) * Mathf.Deg2Rad;
            StartCoroutine(TiaGiat(p, p + new Vector2(Mathf.Cos(goc), Mathf.Sin(goc)) * dai, new Color(1f, 0.95f, 0.5f), 0.08f, 0.2f));
        }
    }

    /// Mảnh băng văng ra rồi mờ.
    private IEnumerator ManhKinh(Vector2 p, Color mau, float xa)
    {
        var sr = TaoHinh("fx_manh_kinh", AnhTron(), mau, LOP + 1);
        sr.transform.localScale = new Vector3(0.18f, 0.08f, 1f);
        // Each shard picks a random direction, spends 0.25 to 0.4 s travelling xa, then fades over
        // 0.15 s.
        var h = UnityEngine.Random.insideUnitCircle.normalized;
        sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg);
        float giay = UnityEngine.Random.Range(0.25f, 0.4f), t = 0f;
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            sr.transform.position = p + h * xa * (t / giay);
            yield return null;
        }
        yield return MoDan(sr, 0.15f);
    }

    /// Bom con nổ rải quanh sau nhịp trễ.
    private IEnumerator BomCon(Vector2 p, float banKinh, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        NoNho(p, banKinh, false);
    }

    private IEnumerator NoLuuNhoSau(Vector2 p, float banKinh, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        NoNho(p, banKinh, true);
    }

    /// Xoáy hút về tâm: vòng co lại + hạt cuộn vào trong.
    private IEnumerator XoayHut(Vector2 p, float banKinh, float tre, bool bocPha)
    {
        // The warm colour is the bộc phá variant; otherwise purple.
        var mau = bocPha ? new Color(1f, 0.75f, 0.4f, 0.9f) : new Color(0.65f, 0.45f, 1f, 0.9f);
        if (SurvivalSpriteFx.Co("xoayhut")) SurvivalSpriteFx.Choi("xoayhut", p, 0f, banKinh * 2f, 20f, Color.white, true, Mathf.Max(0.2f, tre));
        float t = 0f;
        // tre is also the length of the swirl. With tre of zero or less, no particles are emitted
        // and only the closing ring plays.
        while (t < tre)
        {
            t += 0.05f;
            for (int i = 0; i < 3; i++)
            {
                var r = UnityEngine.Random.insideUnitCircle.normalized;
                // Each particle starts on the rim and moves inward at banKinh/0.3, so over its 0.3
                // s life it reaches the centre.
                heVet.Emit(new ParticleSystem.EmitParams
                {
                    position = p + r * banKinh, velocity = -r * banKinh / 0.3f,
                    startLifetime = 0.3f, startSize = UnityEngine.Random.Range(0.06f, 0.1f), startColor = mau
                }, 1);
            }
            yield return new WaitForSeconds(0.05f);
        }
        StartCoroutine(VongLoe(p, banKinh * 2f, 0.2f, mau, 0.25f));
    }

    /// Phản đòn nổ tung ngay tại thân (không có tranh đạn).
    private IEnumerator PhanDonNo(Vector2 tu, Vector2 den)
    {
        // Rings out from the body offset, then draws a fading beam to den. The bolt's end flash
        // comes from TiaNoi.
        StartCoroutine(VongLoe(tu + SurvivalHaoRaldavexBua.LECH_THAN, 0.4f, 2f, new Color(0.55f, 0.95f, 1f, 0.9f), 0.25f));
        yield return TiaNoi(tu + SurvivalHaoRaldavexBua.LECH_THAN, den, new Color(0.55f, 0.95f, 1f, 1f), 0.2f);
    }

    /// Bộc phá: vòng nổ toả quanh người + bụi + rung.
    private IEnumerator BocPha(Vector2 p, float banKinh)
    {
        // Flash, ring, dust and shake all start in the same frame. The shake strength is fixed at
        // 0.4.
        StartCoroutine(ChopTam(p, banKinh * 1.6f, new Color(1f, 0.9f, 0.7f, 0.8f), 0.1f));
        StartCoroutine(VongLoeAnh(AnhVanhDay(), p, 0.3f, banKinh * 2f, new Color(1f, 0.7f, 0.35f, 1f), 0.3f));
        Bui(p, 12, new Color(0.7f, 0.66f, 0.55f, 0.5f), banKinh * 0.6f);
        RungGan(p, banKinh, 0.4f);
        yield break;
    }

    #endregion
}
