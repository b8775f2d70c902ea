/*
 * Plays short visual effects for fun actions on each client, using one scene-persistent
 * MonoBehaviour created on first use. Phat wraps the doer and receiver transforms in Moc anchors,
 * and Chay picks an effect method by action kind. Each effect spawns particle records through Moi;
 * a record holds lifetime, velocity, gravity and drag, a per-frame draw callback ve and an end
 * callback xong. Update moves every record and calls ve with progress age/life, and at expiry Xong
 * runs xong and destroys what the record owns. Sau is an invisible timer record, and XoaHet ends
 * everything while dangXoa stops new records from being registered.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Lõi hiệu ứng Hành Động Vui: một đối tượng DontDestroyOnLoad giữ mọi hạt (Hat) và cho chúng
/// chạy trong Update; <see cref="Phat"/> chọn hiệu ứng theo loại hành động.
/// Toạ độ "px" là điểm ảnh của nhân vật (U đơn vị thế giới), trục y hướng xuống.
/// </summary>
public partial class HieuUngHanhDong : MonoBehaviour
{
    /// <summary>
    /// Px turns character pixels into world units with this factor and flips y so that positive px
    /// points down: Px(10, 20) gives (0.41, -0.82, 0), and a 30 px character is about 1.23 units
    /// tall.
    /// </summary>
    const float U = 0.041f;          // 1 px nhân vật = U đơn vị thế giới (nhân vật cao 30 px)
    /// <summary>
    /// Effects stack relative to this value: flying objects +2, icons +3, flashes +10 and text +20,
    /// while BauTroi's sky layers use 2990/2991 so they sit below it.
    /// </summary>
    const int THU_TU = 3000;         // thứ tự vẽ mặc định: trên nhân vật

    /// <summary>
    /// Stays null until the first Phat calls May, so XoaHet does nothing before any effect has
    /// played.
    /// </summary>
    static HieuUngHanhDong may;
    static bool dangXoa;
    static Material matDuong, matCong;
    static Sprite anhCham, anhTron, anhVuong, anhVong, anhLap, anhCanh, anhVet, anhCot, anhTim, anhSao,
        anhBong, anhDay, anhLike, anhCaChua, anhTrung, anhManh, anhBanh, anhXo, anhMay, anhVuongMien,
        anhRuoi, anhBom, anhKem, anhTiaUFO, anhBongXP;

    /// <summary>
    /// The live records in spawn order; only Update and XoaHet remove from it.
    /// </summary>
    readonly List<Hat> dang = new List<Hat>();
    /// <summary>
    /// Holds the colour a body renderer had before the first of any overlapping tints, so it can be
    /// put back when the last tint ends.
    /// </summary>
    static readonly Dictionary<SpriteRenderer, Color> gocNhuom = new Dictionary<SpriteRenderer, Color>();
    /// <summary>
    /// Counts the active tints per renderer; the entry and its gocNhuom entry are removed when this
    /// count reaches zero.
    /// </summary>
    static readonly Dictionary<SpriteRenderer, int> soNhuom = new Dictionary<SpriteRenderer, int>();

    /// <summary>
    /// Oscillating effects use absolute time, so each record gets a random phase ph to break
    /// lockstep.
    /// </summary>
    static float t => Time.time;

    static HieuUngHanhDong May()
    {
        // The runner survives scene loads, so it is created only once.
        if (may != null) return may;
        var go = new GameObject("[HieuUngHanhDong]");
        DontDestroyOnLoad(go);
        // AddComponent runs Awake at once, so the materials exist before the first Moi.
        may = go.AddComponent<HieuUngHanhDong>();
        return may;
    }

    void Awake()
    {
        Shader sh = Shader.Find("Sprites/Default");
        if (matDuong == null && sh != null) matDuong = new Material(sh);
        Shader cong = Shader.Find("Legacy Shaders/Particles/Additive");
        // Falls back to the plain sprite material when the additive shader cannot be found, so
        // glowing records still render.
        if (matCong == null) matCong = cong != null ? new Material(cong) : matDuong;
    }

    /// <summary>Phát hiệu ứng hành động vui cho mọi máy thấy (server không vẽ).</summary>
    public static void Phat(HanhDongVui loai, Transform nguoiLam, Transform nguoiNhan)
    {
        // Batch mode means a headless server, which draws nothing; a missing doer is allowed, but
        // a missing receiver is not.
        if (Application.isBatchMode || nguoiNhan == null) return;
        var h = May();
        var lam = nguoiLam != null ? new Moc(nguoiLam) : null;
        var nhan = new Moc(nguoiNhan);
        // Any exception from an effect is logged and not passed back to the caller.
        try { h.Chay(loai, lam, nhan); }
        catch (Exception e) { Debug.LogException(e); }
    }

    /// <summary>Dừng và dọn mọi hiệu ứng đang chạy (vd. khi qua map).</summary>
    public static void XoaHet()
    {
        if (may == null) return;
        // The list is copied and cleared first so that Xong callbacks cannot change the collection
        // being enumerated.
        var ds = new List<Hat>(may.dang);
        may.dang.Clear();
        // Pending Sau timers fire here as their records end, but Moi hands them unregistered
        // records, so nothing they spawn is ever drawn.
        dangXoa = true;                                  // việc hẹn giờ trong lúc dọn không sinh hạt mới
        // finally clears the flag even if destroying an object throws, so later effects are not
        // silently dropped.
        try { foreach (var h in ds) may.Xong(h); }
        finally { dangXoa = false; }
    }

    void Chay(HanhDongVui loai, Moc lam, Moc nhan)
    {
        switch (loai)
        {
            case HanhDongVui.ThaLike: ThaLike(nhan); break;
            case HanhDongVui.HoanHo: HoanHo(nhan); break;
            case HanhDongVui.BanTim: BanTim(lam, nhan); break;
            case HanhDongVui.BongBay: BongBay(nhan); break;
            case HanhDongVui.TungHoa: TungHoa(nhan); break;
            case HanhDongVui.PhaoGiay: PhaoGiay(nhan); break;
            case HanhDongVui.PhaoHoa: PhaoHoa(nhan); break;
            case HanhDongVui.SaoBang: SaoBang(nhan); break;
            case HanhDongVui.VuongMien: VuongMien(nhan); break;
            case HanhDongVui.CaChua: CaChua(lam, nhan); break;
            case HanhDongVui.Trung: Trung(lam, nhan); break;
            case HanhDongVui.DoiNuoc: DoiNuoc(nhan); break;
            case HanhDongVui.BomThoi: BomThoi(lam, nhan); break;
            case HanhDongVui.BanhKem: BanhKem(lam, nhan); break;
            case HanhDongVui.MayMua: MayMua(nhan); break;
            case HanhDongVui.SetDanh: SetDanh(nhan); break;
            case HanhDongVui.Hoa: TangHoa(lam, nhan); break;
            // Every kind not listed above goes to ChayTalnetixVien.
            default: ChayTalnetixVien(loai, lam, nhan); break;
        }
    }

    // ================================================================ vòng đời hạt

    void Update()
    {
        float dt = Time.deltaTime;
        // Count is re-read on each pass, so records spawned by xong or ve during this loop are
        // advanced in the same frame.
        for (int i = 0; i < dang.Count; i++)
        {
            var h = dang[i];
            h.age += dt;
            // Expiry is checked before moving the record; i-- keeps the next record from being
            // skipped after RemoveAt.
            if (h.age >= h.life) { dang.RemoveAt(i--); Xong(h); continue; }
            // Drag scales velocity by 1 - keo*dt, clamped at zero: with keo 2 and dt 0.016, v
            // shrinks to 0.968 of itself.
            if (h.keo > 0f) h.v *= Mathf.Max(0f, 1f - h.keo * dt);
            // Gravity pulls world y down; callers pass it already multiplied by U.
            h.v.y -= h.g * dt;
            h.p += h.v * dt;
            // A failing draw callback forces age to life, so the record is removed on the next
            // frame.
            try { h.ve?.Invoke(h, h.age / h.life); }
            catch (Exception e) { Debug.LogException(e); h.age = h.life; }
        }
    }

    void Xong(Hat h)
    {
        // xong runs before the objects are destroyed, so it can still read them.
        try { h.xong?.Invoke(h); }
        catch (Exception e) { Debug.LogException(e); }
        if (h.sr != null) Destroy(h.sr.gameObject);
        if (h.tm != null) Destroy(h.tm.gameObject);
        if (h.lr != null) Destroy(h.lr.gameObject);
        if (h.rieng != null) Destroy(h.rieng);
    }

    Hat Moi(Sprite anh, bool cong, float song) => Moi(anh, cong, THU_TU, song);

    /// <summary>Hạt mới sống <c>song</c> giây; <c>cong</c> = hoà màu cộng (phát sáng).</summary>
    Hat Moi(Sprite anh, bool cong, int thuTu, float song)
    {
        // The minimum life keeps the progress age/life from dividing by zero.
        var h = new Hat { life = Mathf.Max(0.01f, song), m = Color.white };
        // While XoaHet runs, the record is returned but never added to dang, so its ve and xong
        // never run.
        if (dangXoa) return h;
        if (anh != null)
        {
            var go = new GameObject("HatHDV");
            go.transform.SetParent(transform, false);
            h.sr = go.AddComponent<SpriteRenderer>();
            h.sr.sprite = anh;
            h.sr.sortingOrder = thuTu;
            if (cong && matCong != null) h.sr.sharedMaterial = matCong;
            // Transparent until the first Dat sets a real colour, which avoids a one-frame white
            // flash.
            h.sr.color = Clear;                           // chưa Dat thì chưa hiện
        }
        dang.Add(h);
        return h;
    }

    /// <summary>Gọi <c>f</c> sau <c>giay</c> giây.</summary>
    void Sau(float giay, Action f)
    {
        // The delay is a record with no sprite whose end callback runs f.
        Moi(null, false, giay).xong = _ => f();
    }

    /// <summary>
    /// A height of -1 tells Dat2 to keep the sprite's aspect ratio.
    /// </summary>
    static void Dat(Hat h, Vector3 p, float coPx, Color mau, float a = 1f, float xoayDo = 0f) => Dat2(h, p, coPx, -1f, mau, a, xoayDo);

    /// <summary>Đặt hạt: tâm p, rộng × cao (px; cao &lt; 0 = giữ tỉ lệ ảnh), màu, độ đục, góc xoay.</summary>
    static void Dat2(Hat h, Vector3 p, float rongPx, float caoPx, Color mau, float a = 1f, float xoayDo = 0f)
    {
        if (h.sr == null) return;
        Transform tf = h.sr.transform;
        tf.position = new Vector3(p.x, p.y, 0f);
        tf.rotation = Quaternion.Euler(0f, 0f, xoayDo);
        // Scale is the wanted world size divided by the sprite's own size: 56 px is 2.296 units,
        // so a sprite 1 unit wide gets scale 2.296.
        Vector3 kt = h.sr.sprite != null ? h.sr.sprite.bounds.size : Vector3.one;
        float sx = rongPx * U / Mathf.Max(0.0001f, kt.x);
        // With a negative height, y uses the same scale as x.
        tf.localScale = new Vector3(sx, caoPx < 0f ? sx : caoPx * U / Mathf.Max(0.0001f, kt.y), 1f);
        // The opacity multiplies the colour's own alpha, clamped to 0..1.
        mau.a *= Mathf.Clamp01(a);
        h.sr.color = mau;
    }

    // ================================================================ tiện ích

    static Vector3 Px(float x, float y) => new Vector3(x * U, -y * U, 0f);
    static float R(float a, float b) => UnityEngine.Random.Range(a, b);
    /// <summary>
    /// Stays 1 until k reaches tu, then falls linearly to 0 at k = 1: with tu 0.75, k 0.875 gives
    /// 0.5.
    /// </summary>
    static float MoCuoi(float k, float tu) => k <= tu ? 1f : Mathf.Clamp01(1f - (k - tu) / (1f - tu));

    static Color C(string hex, float a = 1f)
    {
        // The alpha argument always replaces the parsed alpha.
        ColorUtility.TryParseHtmlString(hex, out Color c);
        c.a = a;
        return c;
    }

    static void Am(string ten, Vector3 p, Moc nhan)
    {
        // The sound is tied to the receiver's GameObject when it still exists, otherwise to null.
        GameAudioManager.PlayAt(ten, p, nhan != null && nhan.tf != null ? nhan.tf.gameObject : null);
    }

    /// <summary>Đỉnh khung hình (y thế giới) phía trên p.</summary>
    static float DinhManHinh(Vector3 p)
    {
        Camera cam = Camera.main;
        // Top edge of an orthographic camera's view; without a main camera it uses 6 units above
        // p.
        return cam != null ? cam.transform.position.y + cam.orthographicSize : p.y + 6f;
    }

    /// <summary>Tay người làm (điểm xuất phát của đồ ném); không có người làm thì từ ngoài khung bay vào.</summary>
    static Vector3 Tay(Moc lam, Moc nhan)
    {
        // With no doer, the throw starts from Tren with offsets -420, 260 px around the receiver.
        if (lam == null || lam.tf == null) return Tren(nhan, -420f, 260f);
        // The hand side follows the receiver: +12 px when the receiver stands at or right of the
        // doer, else -12.
        return lam.Lay(0.6f, nhan.Chan.x >= lam.Chan.x ? 12f : -12f);
    }

    /// <summary>Đồ bay theo đường cong cao <c>cungPx</c> từ <c>tu</c> tới <c>den()</c>, xoay <c>quay</c> rad/giây; chạm thì gọi <c>cham</c>.</summary>
    void Bay(Vector3 tu, Func<Vector3> den, float giay, float cungPx, Sprite anh, Func<float, float> co, Color mau, float quay, Action<Vector3> cham)
    {
        // den() is evaluated each frame, so the projectile follows a moving target.
        var h = Moi(anh, false, THU_TU + 2, giay);
        h.ve = (x, k) =>
        {
            // Px flips y, so the arc raises the path, reaching cungPx at k = 0.5 and returning to
            // the straight line at the ends.
            Vector3 p = Vector3.Lerp(tu, den(), k) + Px(0f, -Mathf.Sin(Mathf.PI * k) * cungPx);
            // The negated angle makes a positive quay spin clockwise.
            Dat(x, p, co(k), mau, 1f, -x.age * quay * Mathf.Rad2Deg);
        };
        // The hit callback gets the target's position at the moment of expiry.
        h.xong = _ => cham(den());
    }

    /// <summary>Chớp sáng tại p, <c>manh</c> 0..1.</summary>
    void Chop(Vector3 p, float manh)
    {
        // Stronger flashes last longer and grow larger: manh 0.3 lives 0.29 s and grows from about
        // 170 to 296 px.
        var h = Moi(AnhTron, true, THU_TU + 10, 0.2f + manh * 0.3f);
        h.ve = (x, k) => Dat(x, p, 120f + 420f * manh * (0.4f + k), Color.white, Mathf.Min(1f, 0.4f + manh) * (1f - k));
    }

    /// <summary>Một hạt lấp lánh.</summary>
    void Lap(Vector3 p, Vector3 v, float coPx, float song, Color mau, float g = 0f)
    {
        var h = Moi(AnhLap, true, song);
        // g is multiplied by U here, so callers pass px/s²; ph randomises the twinkle phase.
        h.p = p; h.v = v; h.g = g * U; h.ph = R(0f, 6f);
        // Size pulses between 60% and 100% of coPx while alpha fades linearly to zero.
        h.ve = (x, k) => Dat(x, x.p, coPx * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(t * 12f + x.ph))), mau, 1f - k, t * 90f);
    }

    /// <summary>Văng tung toé: <c>so</c> hạt, tốc độ vMin..vMax, hất lên <c>lenPx</c>, trọng lực gPx (px/giây).</summary>
    void Bung(Vector3 o, int so, float vMin, float vMax, float lenPx, float gPx, float song, float coPx, Color mau)
    {
        for (int i = 0; i < so; i++)
        {
            // Each dot gets a random direction and speed; lenPx is subtracted in Px space, which
            // adds upward speed after the y flip.
            float g = R(0f, Mathf.PI * 2f), v = R(vMin, vMax);
            var h = Moi(AnhCham, false, song * R(0.8f, 1.2f));
            h.p = o; h.v = Px(Mathf.Cos(g) * v, Mathf.Sin(g) * v - lenPx); h.g = gPx * U;
            h.ve = (x, k) => Dat(x, x.p, coPx * (1f - k * 0.5f), mau, 1f - k);
        }
    }

    /// <summary>Nhuộm màu thân người nhận rồi phai dần trong <c>giay</c> giây.</summary>
    void Nhuom(Moc nhan, Color mau, float manh, float giay)
    {
        SpriteRenderer than = nhan.Than;
        if (than == null || dangXoa) return;
        // Only the first overlapping tint records the original colour; later ones reuse it.
        if (!gocNhuom.TryGetValue(than, out Color goc)) { goc = than.color; gocNhuom[than] = goc; }
        soNhuom[than] = (soNhuom.TryGetValue(than, out int so) ? so : 0) + 1;
        var h = Moi(null, false, giay);
        // Tint strength is manh*(1 - k²), so it stays strong early and fades fast near the end.
        h.ve = (x, k) => { if (than != null) than.color = Color.Lerp(goc, new Color(mau.r, mau.g, mau.b, goc.a), manh * (1f - k * k)); };
        h.xong = _ =>
        {
            int con = soNhuom[than] - 1;
            // The colour is restored only when the last overlapping tint ends.
            if (con > 0) { soNhuom[than] = con; return; }
            soNhuom.Remove(than); gocNhuom.Remove(than);
            if (than != null) than.color = goc;
        };
    }

    /// <summary>Vết dính trên mặt người nhận (lệch px từ mặt); <c>chay</c> = nhỏ giọt xuống.</summary>
    void Dinh(Moc nhan, Sprite anh, float dxPx, float dyPx, float rongPx, float caoPx, Color mau, float song, bool chay)
    {
        // Drawn one layer above the receiver so the mark covers the face.
        var h = Moi(anh, false, nhan.ThuTu + 1, song);
        h.ve = (x, k) =>
        {
            // The mark is re-anchored to the face every frame, so it moves with the receiver.
            Vector3 p = nhan.Mat + Px(dxPx, dyPx);
            Dat2(x, p, rongPx, caoPx, mau, MoCuoi(k, 0.8f));
            // A dripping mark sheds a falling drop on about 4% of frames.
            if (!chay || UnityEngine.Random.value > 0.04f) return;
            var giot = Moi(AnhCham, false, nhan.ThuTu + 1, 0.7f);
            giot.p = p; giot.v = Px(0f, 20f); giot.g = 200f * U;
            giot.ve = (y, kk) => Dat2(y, y.p, 4f, 6f, mau, 1f - kk);
        };
    }

    /// <summary>Trời tối lại quanh người nhận (có sao nếu <c>sao</c>).</summary>
    void BauTroi(Moc nhan, float song, float toi, bool sao = false)
    {
        var nen = Moi(AnhVuong, false, 2990, song);
        // A 6000 × 4000 px dark quad fades in over the first 10% and fades out after 80% of its
        // life.
        nen.ve = (x, k) => Dat2(x, nhan.Chan, 6000f, 4000f, C("#0b1030"), toi * (k < 0.1f ? k / 0.1f : MoCuoi(k, 0.8f)));
        if (!sao) return;
        foreach (Vector2 v in VI_TRI_SAO)
        {
            var s = Moi(AnhLap, true, 2991, song);
            s.ph = R(0f, 6f);
            // Star offsets map the unit positions to ±700 px sideways and 120..440 px above the
            // head.
            s.ve = (x, k) => Dat(x, nhan.Dau + Px(v.x * 700f, -(120f + v.y * 320f)), 10f,
                Color.white, (0.5f + 0.5f * Mathf.Sin(t * 3f + x.ph)) * (k < 0.1f ? k / 0.1f : MoCuoi(k, 0.8f)));
        }
    }

    static Vector2[] TaoViTriSao()
    {
        // A fixed seed gives the same 24 star positions on every run, with x in -1..1 and y in
        // 0..1.
        var r = new System.Random(27);
        var ds = new Vector2[24];
        for (int i = 0; i < ds.Length; i++) ds[i] = new Vector2((float)r.NextDouble() * 2f - 1f, (float)r.NextDouble());
        return ds;
    }

    /// <summary>Chữ nổi: vị trí và cỡ theo tiến độ k (0..1).</summary>
    void Chu(string s, Color mau, Color vien, float coPx, float song, Func<float, Vector3> viTri, Func<float, float> co)
    {
        var h = Moi(null, false, song);
        // While clearing, the unregistered record is returned before a text object is created, so
        // nothing is ever shown.
        if (dangXoa) return;
        var go = new GameObject("ChuHDV");
        go.transform.SetParent(transform, false);
        h.tm = go.AddComponent<TextMeshPro>();
        h.tm.text = s; h.tm.alignment = TextAlignmentOptions.Center;
        h.tm.outlineColor = vien; h.tm.outlineWidth = 0.25f;
        h.tm.sortingOrder = THU_TU + 20;
        h.ve = (x, k) =>
        {
            x.tm.transform.position = viTri(k);
            // The font size is scaled by co(k) at each frame, so the text can grow or bounce over
            // its life.
            x.tm.fontSize = coPx * U * 10f * co(k);
            x.tm.color = new Color(mau.r, mau.g, mau.b, MoCuoi(k, 0.75f));
        };
        // Runs the callback once at k = 0 so the text is placed before its first Update.
        h.ve(h, 0f);
    }

    // ================================================================ hành động thường

    void ThaLike(Moc nhan)
    {
        Am("sparkle", nhan.Dau, nhan);
        var h = Moi(AnhLike, false, THU_TU + 3, 1.6f);
        h.ve = (x, k) => Dat(x, nhan.Dau + Px(0f, -40f - 50f * Em(k / 0.3f)), 56f * Nay(k / 0.25f), Color.white, MoCuoi(k, 0.75f));
        // The burst is timed to follow the thumb's rise.
        Sau(0.3f, () => SaoTung(nhan.Dau + Px(0f, -90f), 8, C("#8fc2ff"), 160f));
    }

    void HoanHo(Moc nhan)
    {
        Am("reward", nhan.Dau, nhan);
        ChuNay(L.T("Hoan hô!"), C("#fff1c9"), C("#7a3a12"), 34f, 1.4f, () => Tren(nhan, 0f, 150f));
        // Three bursts at 0, 0.3 and 0.6 s, each at a random point above the receiver.
        for (int i = 0; i < 3; i++)
            Sau(i * 0.3f, () => SaoTung(Tren(nhan, R(-40f, 40f), R(110f, 150f)), 10, C("#ffe066"), 200f));
    }

    void BanTim(Moc lam, Moc nhan)
    {
        for (int i = 0; i < 6; i++)
        {
            // Each heart flies on a higher arc, from 60 to 160 px.
            float cung = 60f + i * 20f;
            // Tay is read when each delayed heart launches, so a doer who moves changes the start
            // point.
            Sau(i * 0.12f, () => Bay(Tay(lam, nhan), () => nhan.Nguc, 0.6f, cung, AnhTim, k => 24f, C("#ff5c8a"), 0f,
                cuoi => SaoTung(cuoi, 4, C("#ff9ec7"), 120f)));
        }
        // The big heart appears after the sixth heart's launch at 0.6 s plus its 0.6 s flight are
        // partly over.
        Sau(0.9f, () =>
        {
            Am("sparkle", nhan.Nguc, nhan);
            Moi(AnhTim, false, THU_TU + 3, 1.2f).ve = (x, k) =>
                Dat(x, nhan.Dau + Px(0f, -40f - k * 30f), 40f * Nay(k / 0.3f), C("#ff5c8a"), MoCuoi(k, 0.7f));
        });
    }

    void BongBay(Moc nhan)
    {
        string[] mau = { "#ff4d5e", "#ffc83d", "#4aa8ff", "#ff7ac0", "#5fd36a" };
        Am("pop", nhan.Nguc, nhan);
        for (int i = 0; i < 7; i++)
        {
            Color m = C(mau[i % mau.Length]);
            var b = Moi(AnhBong, false, THU_TU + 2, 3.2f);
            // Negative px y means upward in world space, so balloons rise without gravity while
            // swaying sideways.
            b.p = nhan.Chan + Px(R(-50f, 50f), -40f); b.v = Px(0f, -R(70f, 110f)); b.ph = R(0f, 6f);
            b.ve = (x, k) => Dat(x, x.p + Px(Mathf.Sin(t * 2f + x.ph) * 8f, 0f), 30f, m, MoCuoi(k, 0.8f), Mathf.Sin(t * 2f + x.ph) * 6f);
        }
    }

    /// <summary>Tặng hoa (sự kiện Hoa): bông hoa bay từ tay người tặng vào người nhận.</summary>
    void TangHoa(Moc lam, Moc nhan)
    {
        Sprite hoa = AnhVV(TEN_HOA[0], 0.5f, 0.5f);
        // Without the flower sprite, a heart tinted with the first flower colour is used.
        Bay(Tay(lam, nhan), () => nhan.Nguc, 0.8f, 120f, hoa != null ? hoa : AnhTim, k => 30f, hoa != null ? Color.white : MAU_HOA[0], 0f, cuoi =>
        {
            Am("sparkle", cuoi, nhan);
            SaoTung(cuoi, 10, MAU_HOA[0], 160f);
            Moi(AnhTim, false, THU_TU + 3, 1.2f).ve = (x, k) =>
                Dat(x, nhan.Dau + Px(0f, -40f - k * 30f), 30f, C("#ff5c8a"), MoCuoi(k, 0.7f));
        });
    }

    // ================================================================ hành động vĩnh viễn (Bí Kíp sự kiện Hoa)

    void BongBongXaPhong(Moc lam, Moc nhan)
    {
        Vector3 tu = Tay(lam, nhan);
        Am("pop", tu, nhan);
        for (int i = 0; i < 10; i++)
        {
            var n = Moi(AnhBongXP, false, R(0.6f, 0.9f));
            // Speed is set to reach the chest in 0.8 s, but lifetimes of 0.6..0.9 s mean most
            // bubbles vanish just before it.
            n.p = tu; n.v = (nhan.Nguc - tu) / 0.8f + Px(R(-30f, 30f), R(-30f, 30f)); n.r = R(10f, 22f);
            n.ve = (x, k) => Dat(x, x.p, x.r, Color.white, 1f - k * 0.5f);
        }
        Sau(0.7f, () =>
        {
            BongNguoi b = TaoBong(nhan);
            var to = Moi(AnhBongXP, false, nhan.ThuTu + 2, 3f);
            to.ve = (x, k) =>
            {
                // Height peaks at 70 px near k = 0.42 and is back to 0 by k = 0.83, staying there
                // until the pop.
                float len = Mathf.Sin(Mathf.PI * Mathf.Min(1f, k * 1.2f)) * 70f;    // bay lên rồi hạ dần
                // The same height is written to the BongNguoi returned by TaoBong, so the receiver
                // rises with the bubble.
                if (b != null) b.nangPx = len;
                Dat(x, nhan.Nguc + Px(Mathf.Sin(t * 2f) * 4f, -len), 90f * Nay(k / 0.15f), Color.white);
            };
            to.xong = _ =>
            {
                Am("pop", nhan.Nguc, nhan);
                for (int i = 0; i < 8; i++) Lap(nhan.Nguc + Px(R(-40f, 40f), R(-40f, 40f)), Px(R(-60f, 60f), R(-60f, 60f)), 12f, 0.6f, Color.white);
                ChuNay(L.T("Bụp!"), Color.white, C("#2f7fa8"), 28f, 0.7f, () => Tren(nhan, 40f, 120f));
                // DapDat receives TraBong(b) as its completion callback.
                if (b != null) DapDat(b, 0.25f, 0.3f, () => TraBong(b));
            };
        });
    }

    void DenLongUocNguyen(Moc lam, Moc nhan)
    {
        BauTroi(nhan, 5.5f, 0.5f, true);
        Sprite anh = AnhVV("den_long", 0.5f, 0.5f);
        // One lantern for each of the doer and the receiver, or only the receiver when there is no
        // doer.
        foreach (Moc m in lam != null && lam.tf != null ? new[] { lam, nhan } : new[] { nhan })
        {
            float ph = R(0f, 6f);
            var sang = Moi(AnhTron, true, THU_TU + 1, 5f);
            var den = Moi(anh != null ? anh : AnhTron, false, THU_TU + 2, 5f);
            den.ve = (x, k) =>
            {
                Vector3 p = m.Dau + Px(Mathf.Sin(t * 1.5f + ph) * 12f, -30f - Em(k) * 420f);
                float a = k < 0.1f ? k / 0.1f : MoCuoi(k, 0.7f);
                Dat(x, p, anh != null ? RongVV(anh, 2f) : 26f, anh != null ? Color.white : C("#ffb347"), a, Mathf.Sin(t * 2f + ph) * 5f);
                Dat(sang, p, 90f, C("#ffb347"), a * 0.5f);
                // Sparks appear on about 20% of frames below the lantern.
                if (UnityEngine.Random.value < 0.2f) Lap(p + Px(R(-10f, 10f), 20f), Px(0f, R(10f, 30f)), 10f, 0.6f, C("#ffe9a8"));
            };
        }
        ChuNay(L.T("Ước gì được nấy~"), C("#fff1c9"), C("#6b3d12"), 28f, 1.6f, () => Tren(nhan, 0f, 170f));
    }

    void BanTayMeo(Moc nhan)
    {
        Sprite anh = AnhVV("ban_tay_meo", 0.5f, 0f);
        var tay = Moi(anh != null ? anh : AnhTron, false, THU_TU + 3, 3f);
        tay.ve = (x, k) =>
        {
            float a = x.age;
            // Uses age in seconds: the paw drops from 400 to 20 px in 0.5 s, bobs between 20 and
            // 50 px, then rises back over the last 0.5 s of its 3 s life.
            float cao = a < 0.5f ? Mathf.Lerp(400f, 20f, Em(a / 0.5f))
                      : a > 2.5f ? Mathf.Lerp(20f, 400f, Em((a - 2.5f) / 0.5f))
                      : 20f + Mathf.Abs(Mathf.Sin((a - 0.5f) * Mathf.PI * 1.5f)) * 30f;
            Dat(x, nhan.Dau + Px(Mathf.Sin(a * 4.7f) * 10f, -cao), anh != null ? RongVV(anh, 2.4f) : 70f,
                anh != null ? Color.white : C("#ffd1dc"));
        };
        // Pops land at 0.6, 1.25 and 1.9 s, while the paw is bobbing.
        for (int i = 0; i < 3; i++)
            Sau(0.6f + i * 0.65f, () =>
            {
                Am("pop", nhan.Dau, nhan);
                SaoTung(nhan.Dau + Px(0f, -20f), 5, C("#ffd1dc"), 120f);
            });
        Sau(0.8f, () => ChuNay(L.T("Ngoan nào~"), C("#ffe1ee"), C("#7a2a4a"), 28f, 1.6f, () => Tren(nhan, 70f, 140f)));
    }

    void CaVoiMay(Moc nhan)
    {
        Sprite anh = AnhVV("ca_voi_may", 0.5f, 0.5f);
        var ca = Moi(anh != null ? anh : AnhMay, false, THU_TU + 3, 4.5f);
        ca.ve = (x, k) =>
        {
            // The position is kept in q so the spout at 2.2 s can read where the whale is, near
            // the middle of its -600..600 px crossing.
            x.q = Tren(nhan, Mathf.Lerp(-600f, 600f, k), 260f + Mathf.Sin(t * 2f) * 10f);
            Dat(x, x.q, anh != null ? RongVV(anh, 3f) : 200f, Color.white, k < 0.1f ? k / 0.1f : MoCuoi(k, 0.85f), Mathf.Sin(t * 2f) * 4f);
        };
        Sau(2.2f, () =>
        {
            Am("water", ca.q, nhan);
            for (int i = 0; i < 24; i++)
            {
                var g = Moi(AnhCham, true, R(0.8f, 1.3f));
                // Droplets are thrown upward and pulled back by 400 px/s² gravity.
                g.p = ca.q + Px(0f, -40f); g.v = Px(R(-90f, 90f), -R(120f, 220f)); g.g = 400f * U;
                Color m = i % 2 == 0 ? C("#bfe6ff") : Color.white;
                g.ve = (x, k) => Dat(x, x.p, 8f, m, 1f - k);
            }
            ChuNay(L.T("Phụt~"), C("#e6f6ff"), C("#1f4a6e"), 30f, 1f, () => ca.q + Px(0f, -90f));
        });
    }

    void Pinata(Moc lam, Moc nhan)
    {
        Sprite anh = AnhVV("pinata", 0.5f, 1f);
        Vector3 treo() => Tren(nhan, 0f, 230f);
        // A local captured by every lambda here: each hit sets the swing to 25 degrees, and the
        // draw callback shrinks it by 3% each frame.
        float lac = 0f;
        var pi = Moi(anh != null ? anh : AnhBong, false, THU_TU + 2, 2.2f);
        pi.ve = (x, k) =>
        {
            Dat(x, treo(), anh != null ? RongVV(anh, 2.4f) : 60f, anh != null ? Color.white : C("#ff7ac0"), 1f, Mathf.Sin(t * 9f) * lac);
            lac *= 0.97f;
        };
        // Hits at 0.4, 0.9 and 1.4 s, before the pinata bursts at 2.2 s.
        for (int i = 0; i < 3; i++)
            Sau(0.4f + i * 0.5f, () => { lac = 25f; Am("hit", treo(), nhan); Chop(treo(), 0.15f); });
        pi.xong = _ =>
        {
            Vector3 o = treo();
            float day = nhan.Chan.y;
            Am("explosion", o, nhan);
            Chop(o, 0.3f);
            string[] mau = { "#ff5a5f", "#ffd23f", "#3bceac", "#4d9de0", "#e15ff0" };
            for (int i = 0; i < 40; i++)
            {
                // Angles in -π..0 give negative px y, which after the flip throws candy upward in
                // a fan.
                float g = R(-Mathf.PI, 0f), v = R(80f, 260f);
                var h = Moi(AnhCham, false, R(1.2f, 1.8f));
                h.p = o; h.v = Px(Mathf.Cos(g) * v, Mathf.Sin(g) * v); h.g = 600f * U; h.r = R(0f, 360f);
                Color m = C(mau[i % mau.Length]);
                h.ve = (x, k) =>
                {
                    // Candy stops on the first frame it falls below the receiver's feet, so it
                    // rests near that height.
                    if (x.p.y < day) { x.v = Vector3.zero; x.g = 0f; }     // kẹo nằm lại trên đất
                    Dat2(x, x.p, 10f, 7f, m, MoCuoi(k, 0.75f), x.r);
                };
            }
            ChuNay(L.T("Kẹo nè!"), C("#fff1c9"), C("#7a2a4a"), 32f, 1.1f, () => Tren(nhan, 60f, 200f));
        };
    }
}
