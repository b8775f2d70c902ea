using UnityEngine;

/// Dụng cụ bảo hộ/chiến đấu đang cài. Vẫn chỉ là lớp thị giác + tín hiệu; dữ liệu quyết định nằm ở SurvivalFighter.
public class SurvivalHaoRaldavexBua : MonoBehaviour
{
    public enum Loai { Khien, TangToc, PhanDon }
    private const float CO_KHIEN = 2.4f;
    public const float BAN_KINH_KHIEN = 1.2f;
    private const float CO_GAI = 1.9f;
    private const float CO_VOM = 3.4f;
    private class Muc { public bool bat; public float het; public SpriteRenderer a, b; }
    /// <summary>
    /// Indexed by (int)Loai, so the order here must follow the enum: shield, speed boost, reflect.
    /// </summary>
    private readonly Muc[] muc = { new Muc(), new Muc(), new Muc() };
    private Sprite[] khungPhanDon;
    private SurvivalFighter f;
    private bool hien = true;
    private float hanXet;
    // Nhịp phát gió sau lưng khi tăng tốc.
    private float hanGio;
    private float hetLoe;
    // Khiên vừa chặn đòn: lòe sáng trong chừng này giây.
    private const float LOE_GIAY = 0.15f;
    private Vector3 viTriCu;
    // Độ lệch của các lớp so với gốc nhân vật.
    public static readonly Vector2 LECH_THAN = new Vector2(0f, -0.05f);

    public static void Bat(Transform chu, Loai loai, float giay)
    {
        if (chu == null) return;
        var h = chu.GetComponent<SurvivalHaoRaldavexBua>();
        if (h == null) h = chu.gameObject.AddComponent<SurvivalHaoRaldavexBua>();
        // Update disables the component once no layer is active, so it must be re-enabled here.
        h.enabled = true;
        h.BatMuc(loai, giay);
    }

    // Bùa có màu riêng (ngũ hành): giữ đúng cơ chế và tầm tay nhưng đổi màu lớp.
    public static void Bat(Transform chu, Loai loai, float giay, Color mau)
    {
        // BatMuc resets the shield's default colour, so the custom colour must be set after it.
        // Only layer a is tinted.
        Bat(chu, loai, giay);
        var h = chu ? chu.GetComponent<SurvivalHaoRaldavexBua>() : null;
        if (h == null) return;
        var m = h.muc[(int)loai];
        if (m.a != null) m.a.color = mau;
    }

    public static void Tat(Transform chu, Loai loai)
    {
        if (chu == null) return;
        var h = chu.GetComponent<SurvivalHaoRaldavexBua>();
        if (h != null) h.TatMuc(loai);
    }

    /// Khiên vừa chặn đòn: lòe sáng một khoảnh khắc để người khác thấy.
    public static void KhiTrungDon(Transform chu)
    {
        if (chu == null) return;
        var h = chu.GetComponent<SurvivalHaoRaldavexBua>();
        // Flashes only while the shield (slot 0) is active.
        if (h != null && h.muc[0].bat) h.hetLoe = Time.time + LOE_GIAY;
    }

    void Awake()
    {
        f = GetComponent<SurvivalFighter>();
        viTriCu = transform.position;
    }

    void BatMuc(Loai loai, float giay)
    {
        var m = muc[(int)loai];
        m.bat = true;
        // Each call replaces the expiry, so a shorter call can cut an active layer short. The
        // minimum is 0.2 s.
        m.het = Time.time + Mathf.Max(0.2f, giay);
        switch (loai)
        {
            case Loai.Khien:
                if (m.a == null) m.a = TaoLop("HQ_Khien", SurvivalSkillFx.AnhBong(),
                    new Color(0.45f, 0.85f, 1f, 0.8f), CO_KHIEN, 66);
                else m.a.color = new Color(0.45f, 0.85f, 1f, 0.8f);
                break;
            case Loai.PhanDon:
                // Hai sợi xoắn ỐC XOAY quanh ngực: không phải vòng xoay một chỗ
                khungPhanDon = SurvivalSkillFx.KhungPhanDon();
                if (khungPhanDon != null)
                {
                    if (m.a == null)
                    {
                        m.a = TaoLop("HQ_PhanDon", khungPhanDon[0],
                            new Color(1, 1, 1, 0.85f), CO_VOM, 0);
                        // Chiều cao cố định; bề ngang giữ tỉ lệ khung.
                        m.a.transform.localScale = Vector3.one * (CO_VOM / khungPhanDon[0].bounds.size.x);
                        m.a.transform.localPosition = new Vector2(0f, 0.356f);
                    }
                }
                else
                {
                    if (m.a == null) m.a = TaoLop("HQ_PhanDon", SurvivalSkillFx.AnhGai(),
                        new Color(1f, 0.42f, 0.18f, 0.85f), CO_GAI, 63);
                    if (m.b == null) m.b = TaoLop("HQ_PhanDonVanh", SurvivalSkillFx.AnhVanh(),
                        new Color(1f, 0.6f, 0.3f, 0.5f), 1.3f, 63);
                }
                break;
            // TangToc: không vật thể, cơ chế nằm ở SurvivalFighter.
        }
        // Forces a visibility check on the next frame, so a new layer is not shown to players who
        // should not see it.
        hanXet = 0f;
    }

    void TatMuc(Loai loai)
    {
        var m = muc[(int)loai];
        m.bat = false;
        if (m.a != null) { Destroy(m.a.gameObject); m.a = null; }
        if (m.b != null) { Destroy(m.b.gameObject); m.b = null; }
    }

    SpriteRenderer TaoLop(string ten, Sprite s, Color mau, float co, int lop)
    {
        var r = SurvivalSkillFx.TaoHinh(ten, s, mau, lop);
        r.transform.SetParent(transform, false);
        r.transform.localPosition = LECH_THAN;
        r.transform.localScale = Vector3.one * co;
        return r;
    }

    void Update()
    {
        bool con = false;
        for (int i = 0; i < muc.Length; i++)
            if (muc[i].bat)
            {
                if (Time.time >= muc[i].het) TatMuc((Loai)i);
                else con = true;
            }
        // Đã thành hồn: tắt mọi lớp bảo hộ/chiến đấu ngay
        if (f != null && f.IsClientInitialized && f.laHon.Value)
        {
            for (int i = 0; i < muc.Length; i++)
                if (muc[i].bat) TatMuc((Loai)i);
            con = false;
        }
        // Không còn lớp nào thì thôi cập nhật từng khung hình.
        if (!con) { enabled = false; return; }

        // Visibility is rechecked at most 8 times per second.
        if (Time.time >= hanXet)
        {
            hanXet = Time.time + 0.125f;
            hien = HienDuoc();
            foreach (var m in muc)
            {
                if (m.a != null) m.a.enabled = hien;
                if (m.b != null) m.b.enabled = hien;
            }
        }
        float tg = Time.time;
        var k = muc[(int)Loai.Khien];
        if (k.bat && k.a != null)
        {
            bool lo = tg < hetLoe;
            var c = k.a.color;
            // Alpha pulses between 0.48 and 0.76. A blocked hit shows full alpha at 108% size.
            c.a = lo ? 1f : 0.62f + 0.14f * Mathf.Sin(tg * 4f);
            k.a.color = c;
            k.a.transform.localScale = Vector3.one * (lo ? CO_KHIEN * 1.08f : CO_KHIEN + 0.03f * Mathf.Sin(tg * 4f));
            // In the last second the shield blinks about 5 times per second and is visible roughly
            // 60% of the time.
            if (k.het - tg < 1f) k.a.enabled = hien && Mathf.Sin(tg * 30f) > -0.3f;
        }
        var vom = muc[(int)Loai.PhanDon];
        if (vom.bat && vom.a != null && khungPhanDon != null)
        {
            // Quay các khung theo 12 khung/giây.
            vom.a.sprite = khungPhanDon[Mathf.FloorToInt(tg * 12f) % khungPhanDon.Length];
            if (vom.het - tg < 1f) vom.a.enabled = hien && Mathf.Sin(tg * 30f) > -0.3f;
        }
        else if (vom.bat && vom.a != null)
        {
            // Turns clockwise at 90° per second.
            vom.a.transform.localRotation = Quaternion.Euler(0, 0, -tg * 90f);
            vom.a.transform.localScale = Vector3.one * (CO_GAI + 0.06f * Mathf.Sin(tg * 6f));
            if (vom.b != null)
            {
                var c = vom.b.color;
                c.a = 0.35f + 0.2f * Mathf.Sin(tg * 6f);
                vom.b.color = c;
            }
        }

        // Luồng gió bám sau lưng khi đang tăng tốc và di chuyển.
        var pos = transform.position;
        // Wind spawns at most every 0.04 s. It needs more than 0.02 units of movement since the
        // previous frame.
        if (muc[(int)Loai.TangToc].bat && hien && tg >= hanGio)
        {
            hanGio = tg + 0.04f;
            var huong = (Vector2)(pos - viTriCu);
            if (huong.sqrMagnitude > 0.0004f)
                SurvivalSkillFx.GioSauLung(pos, huong);
        }
        // Updated every frame, so the direction always reflects only the last frame's movement.
        viTriCu = pos;
    }

    bool HienDuoc()
    {
        // Before networking starts, the layers are shown. The owner always sees their own layers,
        // even while invisible.
        if (f == null || !f.IsClientInitialized) return true;
        if (f.laHon.Value) return false;
        if (f.IsOwner) return true;
        if (f.tangHinh.Value) return false;
        return SurvivalDarkness.TrongTamNhin(transform.position);
    }
}
