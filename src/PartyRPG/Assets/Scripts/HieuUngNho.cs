using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Hiệu ứng thế giới bằng sprite nhỏ: bụi, dấu chân, vòng hồi máu/buff, cột
/// sáng lên cấp, sao lấp lánh, đồ bay về người, đom đóm, khói, tia nước, tim
/// và bong bóng suy nghĩ. Mọi hạt dùng chung một kho SpriteRenderer, vòng đời
/// chạy trong Update của một đối tượng DontDestroyOnLoad.
/// </summary>
public class HieuUngNho : MonoBehaviour
{
    private static HieuUngNho may;
    private static Sprite anhBong, anhTron, anhDauChan, anhCot, anhSao, anhVong,
        anhChuThap, anhTim, anhBongNghi;

    private static HieuUngNho May()
    {
        // The host is created lazily on first use. DontDestroyOnLoad keeps it and its pooled
        // children across scene loads.
        if (may != null) return may;
        var go = new GameObject("[HieuUngNho]");
        DontDestroyOnLoad(go);
        may = go.AddComponent<HieuUngNho>();
        return may;
    }

    private static bool Duoc
    {
        // Batch mode has no rendering, so effects are skipped there.
        get { return EffectsSettings.Enabled && !Application.isBatchMode; }
    }

    private readonly List<Hat> dang = new List<Hat>();
    private readonly Stack<SpriteRenderer> kho = new Stack<SpriteRenderer>();

    private class Hat
    {
        public SpriteRenderer sr;
        public Loai loai;
        public float t0, song;
        public Vector3 a, v;            // từ, vận tốc (world)
        public Transform den;           // theo người (vòng đất, chữ)
        public float co0, co1;
        public Color mau;
        public float trongLuc;
        public float xoay, xoay0;
        public float nhip;              // đom đóm đập
        public Vector3 lech;             // lệch khỏi den
    }

    private enum Loai { Bui, DauChan, Cot, Sao, BayVe, Vong, Bay, DomDom, Bong }

    /// <summary>1 = tuyết/bão, 2 = bão cát, 0 = trời raldavex — ô người tại p
    /// thuộc vùng thời tiết nào (BlizzardZoneEffect/SandstormZoneEffect).</summary>
    public static int VungMem(Vector2 p, Scene canh)
    {
        // Snow zones are checked first, so a point inside overlapping snow and sand zones returns
        // 1. Edges count as inside.
        foreach (var z in VungThoiTiet.Tuyet)
        {
            // Zones from other loaded scenes, and disabled ones, are ignored.
            if (z == null || z.gameObject.scene != canh || !z.isActiveAndEnabled) continue;
            var c = (Vector2)z.transform.position;
            var h = z.areaSize * 0.5f;
            if (Mathf.Abs(p.x - c.x) <= h.x && Mathf.Abs(p.y - c.y) <= h.y) return 1;
        }
        foreach (var z in VungThoiTiet.Cat)
        {
            if (z == null || z.gameObject.scene != canh || !z.isActiveAndEnabled) continue;
            var c = (Vector2)z.transform.position;
            var h = z.areaSize * 0.5f;
            if (Mathf.Abs(p.x - c.x) <= h.x && Mathf.Abs(p.y - c.y) <= h.y) return 2;
        }
        return 0;
    }

    // ============================================================ API phát

    /// <summary>Bụi/cát bồng lên một chút, tản nhẹ.</summary>
    public static void Bui(Vector2 p, int layer, int thuTu)
    {
        if (!Duoc) return;
        var h = May().Lay(Loai.Bui, anhTron ?? (anhTron = TaoTron(16)), layer, thuTu);
        h.a = p + Random.insideUnitCircle * 0.08f;
        h.v = new Vector3(Random.Range(-0.2f, 0.2f), 0.35f, 0);
        h.song = 0.5f;
        h.co0 = 0.18f; h.co1 = 0.42f;
        h.mau = new Color(0.86f, 0.78f, 0.64f, 0.5f);
    }

    /// <summary>Dấu chân vừa in xuống: xoay theo hướng đi, mờ dần ~5s —
    /// trên tuyết màu xanh nhạt, còn lại màu nâu đất.</summary>
    public static void DauChan(Vector2 p, Vector2 huong, bool tuyet, int layer, int thuTu)
    {
        if (!Duoc) return;
        var h = May().Lay(Loai.DauChan, anhDauChan ?? (anhDauChan = TaoDauChan()), layer, thuTu);
        h.a = p;
        h.v = Vector3.zero;
        h.song = 5f;
        h.co0 = h.co1 = 1f;
        h.mau = tuyet ? new Color(0.55f, 0.66f, 0.82f, 0.6f) : new Color(0.55f, 0.42f, 0.28f, 0.45f);
        // The -90° offset turns the sprite's up axis toward the heading. A zero heading gives
        // Atan2 = 0, so the footprint points -90°.
        h.sr.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg - 90f);
    }

    /// <summary>Hồi máu: vòng xanh nở dưới chân + vài dấu cộng bay lên.</summary>
    public static void HoiMau(Transform nguoi)
    {
        if (!Duoc || nguoi == null) return;
        VongDuoiChan(nguoi, new Color(0.45f, 1f, 0.55f, 0.85f));
        for (int i = 0; i < 6; i++)
        {
            var h = May().Lay(Loai.Bay, anhChuThap ?? (anhChuThap = TaoChuThap()), 0, 3001);
            h.den = nguoi;
            h.lech = new Vector3(Random.Range(-0.5f, 0.5f), Random.Range(-0.6f, 0.2f), 0);
            h.v = new Vector3(0, Random.Range(0.9f, 1.6f), 0);
            h.t0 = Time.time + i * 0.07f;
            h.song = Random.Range(0.8f, 1.1f);
            h.co0 = Random.Range(0.35f, 0.5f); h.co1 = 0.15f;
            h.mau = new Color(0.4f, 1f, 0.5f, 1f);
        }
    }

    /// <summary>Buff: vòng màu nở dưới chân + vòng sao bay lên.</summary>
    public static void Buff(Transform nguoi, Color mau)
    {
        if (!Duoc || nguoi == null) return;
        VongDuoiChan(nguoi, mau);
        for (int i = 0; i < 10; i++)
        {
            var h = May().Lay(Loai.Bay, anhSao ?? (anhSao = TaoSao()), 0, 3001);
            h.den = nguoi;
            // 0.628 is about 2π/10, so the ten stars sit evenly on a flattened ellipse below the
            // body.
            h.lech = new Vector3(Mathf.Cos(i * 0.628f) * 0.55f, -0.7f + Mathf.Sin(i * 0.628f) * 0.2f, 0);
            h.v = new Vector3(0, Random.Range(1.2f, 2.2f), 0);
            h.t0 = Time.time + Random.Range(0f, 0.25f);
            h.song = Random.Range(0.7f, 1f);
            h.co0 = Random.Range(0.25f, 0.4f); h.co1 = 0.05f;
            h.mau = Color.Lerp(mau, Color.white, 0.4f);
        }
    }

    private static void VongDuoiChan(Transform nguoi, Color mau)
    {
        // Order 2999 draws the ring just under the 3000 column and 3001 particles.
        var h = May().Lay(Loai.Vong, anhVong ?? (anhVong = TaoVong()), 0, 2999);
        h.den = nguoi;
        h.lech = new Vector3(0, -0.75f, 0);
        h.song = 0.7f;
        h.co0 = 0.4f; h.co1 = 2.2f;
        h.mau = mau;
        h.sr.transform.localScale = Vector3.one;
    }

    /// <summary>Cột sáng khi lên cấp: ~1,6 giây, cột vàng bám theo người +
    /// sao bay lên, kèm âm thanh level_up.</summary>
    public static void CotSangLenCap(Transform nguoi)
    {
        if (!Duoc || nguoi == null || !CauHinhHieuUng.Lay().batCotSangLenCap) return;
        Vector3 q = nguoi.position;
        var cot = May().Lay(Loai.Cot, anhCot ?? (anhCot = TaoCot()), 0, 3000);
        cot.a = q + new Vector3(0, 1.6f, 0);
        cot.den = nguoi;
        cot.song = 1.6f;
        cot.co0 = cot.co1 = 1f;
        cot.mau = new Color(1f, 0.88f, 0.45f, 0.75f);
        for (int i = 0; i < 18; i++)
        {
            var s = May().Lay(Loai.Sao, anhSao ?? (anhSao = TaoSao()), 0, 3001);
            // These stars use a only and do not follow the person.
            s.a = q + new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(-0.8f, 0.4f), 0);
            s.v = new Vector3(Random.Range(-0.15f, 0.15f), Random.Range(1.6f, 3.2f), 0);
            s.t0 = Time.time + Random.Range(0f, 0.6f);
            s.song = Random.Range(0.8f, 1.3f);
            s.co0 = Random.Range(0.25f, 0.45f); s.co1 = 0.05f;
            s.mau = Random.value < 0.5f ? new Color(1f, 0.95f, 0.6f, 1) : new Color(1, 1, 1, 1);
        }
        // The sound plays at the position captured at spawn, not at the person's later position.
        GameAudioManager.PlayAt("level_up", q, nguoi.gameObject, 12f);
    }
    /// <summary>Hạt vuông nhỏ bay lên chậm rồi nhỏ dần.</summary>
    public static void HatVien(Vector3 p, Color mau, int layer, int thuTu)
    {
        if (!Duoc) return;
        // A 2×2 fully opaque square with Point filtering stays crisp at 16 pixels per unit.
        var h = May().Lay(Loai.Bay, anhVuong ?? (anhVuong = Tao(2, 2, (x, y) => 1f, 16f, FilterMode.Point)), layer, thuTu);
        h.a = p;
        h.v = new Vector3(Random.Range(-0.12f, 0.12f), Random.Range(0.45f, 0.8f), 0);
        h.song = Random.Range(0.8f, 1.2f); h.co0 = 1f; h.co1 = 0.4f;
        h.mau = mau;
    }

    /// <summary>Tấm ảnh bay từ vị trí item đến nhân vật người nhặt,
    /// rồi fade. Chỉ chạy khi cấu hình bật hút đồ.</summary>
    public static void BayVeNguoi(Sprite anh, Vector3 tu, Transform den, int thuTu)
    {
        if (!Duoc || anh == null || den == null || !CauHinhHieuUng.Lay().batHutDo) return;
        // +10 draws the flying icon above the item it came from.
        var h = May().Lay(Loai.BayVe, anh, 0, thuTu + 10);
        h.a = tu;
        h.den = den;
        h.song = 0.32f;
        h.co0 = 1f; h.co1 = 0.35f;
        h.mau = Color.white;
    }

    /// <summary>Đom đóm: đốm sáng vàng-xanh trôi lượn, lập lòe rồi tắt.</summary>
    public static void DomDom(Vector2 p, float giay)
    {
        if (!Duoc) return;
        var h = May().Lay(Loai.DomDom, anhTron ?? (anhTron = TaoTron(16)), 0, 2500);
        h.a = p;
        h.v = Random.insideUnitCircle * 0.25f;
        h.song = giay;
        h.co0 = h.co1 = Random.Range(0.14f, 0.22f);
        // This is a random phase in 0..2π, so fireflies flicker out of step.
        h.nhip = Random.Range(0f, 6.28f);
        h.mau = new Color(0.85f, 1f, 0.45f, 1f);
    }

    /// <summary>Khói bay lên, nở dần và mờ. thuTu mặc định 60.</summary>
    public static void Khoi(Vector2 p, Color mau, int thuTu = 60)
    {
        if (!Duoc) return;
        var h = May().Lay(Loai.Bay, anhTron ?? (anhTron = TaoTron(16)), 0, thuTu);
        h.a = p + Random.insideUnitCircle * 0.06f;
        h.v = new Vector3(Random.Range(0.05f, 0.3f), Random.Range(0.45f, 0.7f), 0);
        h.song = Random.Range(2.2f, 3f);
        h.co0 = 0.3f; h.co1 = 1.3f;
        h.mau = mau;
    }

    /// <summary>Tia nước văng — vài hạt toé ra dưới trọng lực.</summary>
    public static void TiaNuoc(Vector2 p)
    {
        if (!Duoc) return;
        for (int i = 0; i < 10; i++)
        {
            var h = May().Lay(Loai.Bay, anhTron ?? (anhTron = TaoTron(16)), 0, 3001);
            float goc = Random.Range(20f, 160f) * Mathf.Deg2Rad;
            h.a = p;
            h.v = new Vector3(Mathf.Cos(goc), Mathf.Sin(goc), 0) * Random.Range(1.2f, 2.4f);
            h.trongLuc = -7f;   // toé lên rồi rơi xuống
            h.song = Random.Range(0.35f, 0.55f);
            h.co0 = 0.14f; h.co1 = 0.08f;
            h.mau = new Color(0.6f, 0.85f, 1f, 0.9f);
        }
    }

    /// <summary>Một sao lấp lánh bay lên nhẹ từ vị trí p.</summary>
    public static void LapLanh(Vector3 p)
    {
        if (!Duoc) return;
        var h = May().Lay(Loai.Sao, anhSao ?? (anhSao = TaoSao()), 0, 3001);
        h.a = p;
        h.v = new Vector3(0, Random.Range(0.3f, 0.6f), 0);
        h.song = Random.Range(0.7f, 1f);
        h.co0 = Random.Range(0.25f, 0.4f); h.co1 = 0.05f;
        h.mau = new Color(1f, 0.97f, 0.7f, 1f);
    }

    /// <summary>Tim hồng bay lên khỏi đầu.</summary>
    public static void Tim(Transform con)
    {
        if (!Duoc || con == null) return;
        var h = May().Lay(Loai.Bay, anhTim ?? (anhTim = TaoTim()), 0, 3001);
        h.den = con;
        h.lech = new Vector3(Random.Range(-0.25f, 0.25f), 0.5f, 0);
        h.v = new Vector3(0, 0.8f, 0);
        h.song = 1.2f; h.co0 = 0.3f; h.co1 = 0.55f;
        h.mau = new Color(1f, 0.45f, 0.6f, 1f);
    }

    /// <summary>Bong bóng suy nghĩ trên đầu: lơ lửng tại chỗ ~2.6s, mờ dần.
    /// thuTu 3002 để vẽ đè lên nhân vật.</summary>
    public static void BongSuyNghi(Transform con, float caoDau)
    {
        if (!Duoc || con == null) return;
        var h = May().Lay(Loai.Bong, anhBongNghi ?? (anhBongNghi = TaoBongNghi()), 0, 3002);
        h.den = con;
        h.lech = new Vector3(0.35f, caoDau, 0);
        h.song = 2.6f; h.co0 = h.co1 = 1f;
        h.mau = Color.white;
    }

    // ============================================================ đĩa & hạt

    private SpriteRenderer LaySr()
    {
        // A popped renderer may already be destroyed. In that case a fresh one is created instead.
        var sr = kho.Count > 0 ? kho.Pop() : null;
        if (sr == null)
        {
            var go = new GameObject("Hat");
            // Parenting under the persistent host keeps pooled sprites alive across scene changes.
            go.transform.SetParent(transform, false);
            sr = go.AddComponent<SpriteRenderer>();
        }
        sr.gameObject.SetActive(true);
        sr.enabled = true;
        return sr;
    }

    private void Tra(SpriteRenderer sr)
    {
        if (sr == null) return;
        // The renderer is deactivated rather than destroyed so LaySr can reuse it.
        sr.gameObject.SetActive(false);
        kho.Push(sr);
    }

    /// <summary>Lấy một hạt từ kho, đặt sprite, sortingLayerID và thứ tự vẽ.</summary>
    private Hat Lay(Loai loai, Sprite anh, int layer, int thuTu)
    {
        var sr = LaySr();
        sr.sprite = anh;
        sr.sortingLayerID = layer;
        sr.sortingOrder = thuTu;
        sr.flipX = sr.flipY = false;
        // Pooled renderers keep their last rotation, scale and flip, so these are reset on every
        // reuse. Callers that rotate, such as DauChan, must do so after Lay.
        sr.transform.rotation = Quaternion.identity;
        sr.transform.localScale = Vector3.one;
        // t0 defaults to now. Callers may overwrite it afterwards to delay a particle's start.
        var h = new Hat { sr = sr, loai = loai, t0 = Time.time };
        dang.Add(h);
        return h;
    }

    // ============================================================ vòng đời

    private void Update()
    {
        float now = Time.time;
        // The loop runs backwards so RemoveAt does not skip the next particle.
        for (int i = dang.Count - 1; i >= 0; i--)
        {
            var h = dang[i];
            // tLoi is the fraction of life used, from 0 to 1. Max(0.01) keeps a zero or negative
            // lifetime from dividing by zero. A negative tLoi means t0 was set in the future to
            // stagger a burst, so the sprite stays hidden until then.
            float tLoi = (now - h.t0) / Mathf.Max(0.01f, h.song);
            // Particles whose renderer was destroyed are dropped without returning them to the
            // pool.
            if (h.sr == null) { dang.RemoveAt(i); continue; }   // sprite bị Destroy
            if (tLoi < 0) { h.sr.enabled = false; continue; }
            h.sr.enabled = true;
            if (tLoi >= 1f) { Tra(h.sr); dang.RemoveAt(i); continue; }

            float tGiay = now - h.t0;
            // Attached particles follow den plus lech every frame.
            Vector3 goc = h.den != null ? h.den.position + h.lech : h.a;
            Vector3 pos;
            float mo = 1f - tLoi;
            switch (h.loai)
            {
                case Loai.BayVe:
                {
                    var f = h.den != null ? h.den.position + new Vector3(0, 0.3f, 0) : h.a;
                    // Easing with tLoi² starts slow and speeds up toward the target. The sine adds
                    // an arc that peaks 0.6 units up at mid-flight.
                    pos = Vector3.Lerp(h.a, f, tLoi * tLoi) + new Vector3(0, Mathf.Sin(tLoi * Mathf.PI) * 0.6f, 0);
                    // Opacity stays at 1 until tLoi 0.75, then drops linearly to 0. For example,
                    // tLoi 0.875 gives 0.5.
                    mo = 1f - Mathf.Max(0, tLoi - 0.75f) * 4f;
                    break;
                }
                case Loai.Cot:
                    // The column re-reads the person's position every frame. a is used only once
                    // den is gone.
                    pos = h.den != null ? h.den.position + new Vector3(0, 1.6f, 0) : h.a;
                    // This fades in over the first third of the life, then fades out between tLoi
                    // 0.55 and 1.
                    mo = Mathf.Sin(Mathf.Min(1f, tLoi * 3f) * Mathf.PI * 0.5f)
                         * (1f - Mathf.SmoothStep(0.55f, 1f, tLoi));
                    // co + stretch
                    h.sr.transform.localScale = new Vector3(0.9f + 0.06f * Mathf.Sin(tGiay * 9f),
                                                            1f + tLoi * 0.25f, 1f);
                    break;
                case Loai.DauChan:
                    pos = h.a;
                    // The footprint stays fully visible for the first half of its life, then fades
                    // smoothly.
                    mo = 1f - Mathf.SmoothStep(0.5f, 1f, tLoi);
                    break;
                case Loai.Vong:
                    pos = goc;
                    // Opacity 1 - t² keeps the ring bright early and fades it quickly near the
                    // end.
                    mo = 1f - tLoi * tLoi;
                    break;
                case Loai.DomDom:
                    pos = h.a + new Vector3(Mathf.Sin(tGiay * 0.9f + h.nhip) * 0.8f,
                                            Mathf.Sin(tGiay * 1.3f + h.nhip * 2f) * 0.5f, 0)
                        + h.v * tGiay;
                    mo = Mathf.Clamp01(Mathf.Sin(tGiay * 2.4f + h.nhip) * 0.6f + 0.5f)
                         * Mathf.Min(1f, Mathf.Min(tLoi * 5f, (1f - tLoi) * 5f));
                    break;
                case Loai.Bong:
                    pos = goc + new Vector3(0, Mathf.Sin(tGiay * 3f) * 0.05f, 0);
                    // This fades in over the first sixth of the life and out over the last
                    // quarter.
                    mo = Mathf.Min(1f, Mathf.Min(tLoi * 6f, (1f - tLoi) * 4f));
                    break;
                default:
                    // bay cơ bản: v + lực lên/xuống
                    pos = goc + h.v * tGiay + new Vector3(0, 0.5f * h.trongLuc * tGiay * tGiay, 0);
                    if (h.xoay != 0)
                        h.sr.transform.rotation = Quaternion.Euler(0, 0, h.xoay0 + h.xoay * tGiay);
                    break;
            }
            h.sr.transform.position = pos;
            // Cot sets its own scale above. The generic lerp would overwrite it.
            if (h.loai != Loai.Cot)
            {
                float cs = Mathf.Lerp(h.co0, h.co1, tLoi);
                // vòng dưới chân: nhỏ đi một nửa, dẹt theo trục y khi bám người
                if (h.loai == Loai.Vong) cs *= 0.5f;
                h.sr.transform.localScale = new Vector3(
                    cs, h.loai == Loai.Vong && h.den != null ? cs * 0.45f : cs, 1f);
            }
            // Only alpha is scaled. Clamping keeps overshooting or negative opacity values in
            // range.
            h.sr.color = new Color(h.mau.r, h.mau.g, h.mau.b, h.mau.a * Mathf.Clamp01(mo));
        }
    }

    // ============================================================ sprite code

    /// <summary>Quầng bóng 32×16, alpha giảm mượt từ tâm ra biên.</summary>
    public static Sprite AnhBong() => anhBong ?? (anhBong = Tao(32, 16, (x, y) =>
        Mathf.SmoothStep(1f, 0f, Mathf.Sqrt(x * x + y * y)), 16f));

    /// <summary>Hạt tròn mờ (bụi, khói).</summary>
    private static Sprite TaoTron(int n) => Tao(n, n, (x, y) =>
        Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)), 1.5f), 16f);

    /// <summary>Dấu chân: ellipse đặc 6×8px, FilterMode.Point.</summary>
    private static Sprite TaoDauChan() => Tao(6, 8, (x, y) =>
        x * x + y * y * 0.8f <= 0.9f ? 1f : 0f, 16f, FilterMode.Point);

    /// <summary>Cột sáng dọc 32×128: lõi sáng giữa, alpha nhạt dần lên đỉnh.</summary>
    private static Sprite TaoCot() => Tao(32, 128, (x, y) =>
        Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(x)), 2f)
        * Mathf.SmoothStep(1f, 0.1f, (y + 1f) / 2f), 16f);

    /// <summary>Sao bốn cánh 16px: hai vệt mảnh ngang và dọc.</summary>
    private static Sprite TaoSao() => Tao(16, 16, (x, y) =>
        Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(x) / 0.18f) * Mathf.Clamp01(1f - Mathf.Abs(y)),
                  Mathf.Clamp01(1f - Mathf.Abs(y) / 0.18f) * Mathf.Clamp01(1f - Mathf.Abs(x))), 16f);

    /// <summary>Vòng rỗng 64px, bề dày ~0.1 bán kính.</summary>
    private static Sprite TaoVong() => Tao(64, 64, (x, y) =>
    {
        float d = Mathf.Sqrt(x * x + y * y);
        // Alpha peaks at radius 0.88 and reaches 0 at 0.78 and 0.98.
        return Mathf.Clamp01(1f - Mathf.Abs(d - 0.88f) / 0.1f);
    }, 32f);

    /// <summary>Chữ thập 9px (dấu cộng hồi máu bay lên), lọc Point.</summary>
    private static Sprite TaoChuThap() => Tao(9, 9, (x, y) =>
        Mathf.Abs(x) < 0.34f || Mathf.Abs(y) < 0.34f ? 1f : 0f, 16f, FilterMode.Point);

    /// <summary>Trái tim 9×8px: implicit (x²+y²−.3)³ − x²y³ ≤ 0, FilterMode
    /// Point cho cạnh pixel gọn.</summary>
    private static Sprite TaoTim() => Tao(9, 8, (x, y) =>
    {
        // The curve is evaluated with y negated, which mirrors the shape vertically.
        float yl = -y;
        float a = x * x + yl * yl - 0.3f;
        return a * a * a - x * x * yl * yl * yl <= 0 ? 1f : 0f;
    }, 16f, FilterMode.Point);

    /// <summary>Bong bóng suy nghĩ 24×16px: ellipse trắng, mép mờ hơn, ba
    /// chấm nhạt ở giữa và một chấm nhỏ phía dưới bên trái.</summary>
    private static Sprite TaoBongNghi() => Tao(24, 16, (x, y) =>
    {
        float e = Mathf.Sqrt(x * x / 0.9f + (y - 0.1f) * (y - 0.1f) / 0.6f);
        // Outside the ellipse only the small trailing dot is drawn.
        if (e > 1f)
            return Mathf.Abs(x + 0.5f) < 0.12f && Mathf.Abs(y + 0.85f) < 0.15f ? 1f : 0f;
        if (Mathf.Abs(y - 0.08f) < 0.14f &&
            (Mathf.Abs(x + 0.4f) < 0.1f || Mathf.Abs(x) < 0.1f || Mathf.Abs(x - 0.4f) < 0.1f))
            return 0.35f;
        return e > 0.86f ? 0.6f : 1f;
    }, 16f, FilterMode.Point);

    private static Sprite Tao(int w, int h, System.Func<float, float, float> alpha, float ppu,
                             FilterMode loc = FilterMode.Bilinear)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = loc };
        var px = new Color32[w * h];
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
            {
                // This maps pixel centres to -1..1. For w = 16, xx = 0 gives -0.9375 and xx = 15
                // gives 0.9375.
                float nx = (xx + 0.5f) / w * 2f - 1f, ny = (yy + 0.5f) / h * 2f - 1f;
                float a = alpha(nx, ny);
                a = Mathf.Clamp01(a);
                // With Point filtering, alpha is all or nothing (255 above 0.01). Partial values
                // such as 0.35 or 0.6 become opaque grey 120 rather than translucent. With any
                // other filter, the next assignment overwrites this pixel with white and a smooth
                // alpha.
                byte va = (byte)(a < 0.99f && a > 0.01f && loc == FilterMode.Point ? 120 : 255);
                px[yy * w + xx] = new Color32(va, va, va, a > 0.01f ? (byte)255 : (byte)0);
                if (loc != FilterMode.Point)
                    px[yy * w + xx] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
        tex.SetPixels32(px);
        // This uploads with no mipmaps and makes the texture non-readable, so the pixels cannot be
        // read back or edited later.
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), ppu);
    }

    private static Sprite anhVuong;
}
