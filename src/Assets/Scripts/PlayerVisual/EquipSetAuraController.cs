using UnityEngine;

/// <summary>
/// Hiệu ứng HỆ TRANG BỊ: vòng khói xoay quanh người và luồng bốc lên phía trên
/// đầu, màu và độ mạnh tùy cấp (1..5).
///
/// Cả hai lớp vẽ RIÊNG bằng SpriteRenderer tạo lúc chạy, không dùng hạt của
/// Shuriken nên không kéo thêm shader nặng vào bản build. Mỗi hạt là một hình
/// tròn mềm (sinh procedural, không cần ảnh đính kèm).
///
/// Gắn vào object nhân vật. Cấp 0 thì hiệu ứng tắt hẳn.
/// </summary>
public class EquipSetAuraController : MonoBehaviour
{
    [Header("Vị trí gốc của cả hiệu ứng")]
    [Tooltip("Lệch bao nhiêu so với gốc nhân vật. Để 0,0 thì vòng khí nằm hơi cao " +
             "so với thân, nên mặc định hạ xuống -0.58. Chỉnh thoải mái cho khớp " +
             "nhân vật của bạn.")]
    public Vector2 viTriGoc = new Vector2(0f, -0.58f);

    [Header("Chỉnh nhanh")]
    [Tooltip("Nhân vào độ đậm. Muốn khói loãng hơn nữa thì kéo xuống dưới 1.")]
    [Range(0.2f, 2f)] public float doDam = 1f;
    [Tooltip("Nhân vào cỡ hạt.")]
    [Range(0.4f, 2.5f)] public float coNhan = 1f;
    [Tooltip("Nhân vào tốc độ. Dưới 1 là chậm hơn nữa.")]
    [Range(0.3f, 2f)] public float tocNhan = 1f;

    [Header("Vòng xoáy quanh người")]
    [Tooltip("Bán kính NGANG của vòng.")]
    public float banKinhNgang = 0.62f;
    [Tooltip("Bán kính DỌC. Nhỏ hơn ngang nhiều thì vòng dẹt, đúng góc nhìn " +
             "từ trên xuống.")]
    public float banKinhDoc = 0.20f;
    [Tooltip("Tâm vòng xoáy cao hơn vị trí gốc bao nhiêu.")]
    public float caoTamXoay = 0.52f;
    [Tooltip("Vòng dâng lên hạ xuống trong phạm vi này suốt một đời hạt, để khí " +
             "cuộn dọc theo thân người chứ không quay mãi ở một tầng.")]
    public float quetDoc = 0.55f;

    [Tooltip("Luồng bốc lên tới độ cao này rồi tan.")]
    public float bocDen = 1.55f;

    [Header("Thứ tự vẽ")]
    public string lopVe = "Player";
    [Tooltip("Vẽ lùi mấy bậc khi ở SAU lưng.")]
    public int bacKhiOSau = -6;
    [Tooltip("Vẽ vượt mấy bậc khi ở TRƯỚC mặt.")]
    public int bacKhiOTruoc = 6;

    [Header("Phát sáng")]
    [Tooltip("Bật quầng sáng mờ ôm quanh cụm khói cho rực hơn. Chỉ tốn thêm một hình vẽ.")]
    public bool batRaldavex = true;
    [Tooltip("Độ đậm quầng sáng. Để thấp thì nó chỉ làm nền dịu; để cao thì thành " +
             "một vầng màu rõ rệt quanh người.")]
    [Range(0f, 0.6f)] public float doDamRaldavex = 0.18f;
    [Tooltip("Quầng sáng to gấp mấy lần bán kính vòng xoáy.")]
    public float coRaldavex = 3.2f;

    // ------------------------------------------------------------- cấu hình

    private struct CauHinh
    {
        public int soXoay, soBoc;
        public Color mauDam, mauNhat;        // chuyển dần từ đậm ở gốc sang nhạt ở đầu
        public float giayXoay;               // một vòng mất bao lâu
        public float giayBoc;                // một đời hạt đi lên mất bao lâu
        public float coXoay, coBoc;          // cỡ hạt lớn nhất
        public float dam;                    // độ đậm chung
        public float vongMoiDoi;             // mỗi hạt quay mấy vòng trong đời nó
    }

    // Hạt vẽ sẵn tối đa LUÔN, rồi bật tắt từng hạt theo cấp. Không hủy/tạo lúc
    // đổi cấp.
    private const int SO_XOAY_TOI_DA = 16;
    private const int SO_BOC_TOI_DA = 14;

    private static Sprite anhChung;
    private static Material vlKhoi;
    private const int CO_ANH = 64;
    private struct Hat
    {
        public SpriteRenderer sr;
        public Transform tf;
        public float pha;          // 0..1 rải đều các hạt
        public float goc;          // góc gốc xoay/dạt
        public float lech;         // hệ số riêng của từng hạt
    }

    private Transform hoChua;
    private Hat[] xoay;
    private Hat[] boc;
    private SpriteRenderer srNhanVat;
    private SpriteRenderer srRaldavex;
    private int capHienTai;
    private CauHinh ch;

    /// <summary>Một vệt khói không có cạnh: sáng đậm ở tâm, tan dần ra rìa.</summary>
    private static Sprite AnhKhoi()
    {
        // Texture and sprite are static and shared by every instance. HideAndDontSave keeps them
        // out of the scene and out of UnloadUnusedAssets, so they live for the session.
        if (anhChung != null) return anhChung;

        Texture2D tex = new Texture2D(CO_ANH, CO_ANH, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.hideFlags = HideFlags.HideAndDontSave;

        Color32[] px = new Color32[CO_ANH * CO_ANH];
        float tamX = (CO_ANH - 1) * 0.5f, tamY = (CO_ANH - 1) * 0.5f;
        float banKinh = (CO_ANH - 1) * 0.5f;
        for (int y = 0; y < CO_ANH; y++)
        {
            for (int x = 0; x < CO_ANH; x++)
            {
                float dx = x - tamX, dy = y - tamY;
                // Corner pixels give dist above 1 and end up fully transparent.
                float dist = Mathf.Sqrt(dx * dx + dy * dy) / banKinh;   // 0 giữa, 1 viền

                // tan dần theo khoảng cách, thêm chút nhiễu cho loang lổ như khói
                float alpha = Mathf.Clamp01(1f - dist);
                // Squaring softens the falloff: halfway to the rim gives 0.25 instead of 0.5.
                alpha *= alpha;
                float diemDam = Mathf.PerlinNoise(x * 0.12f, y * 0.12f);
                alpha *= Mathf.Lerp(0.6f, 1f, diemDam);
                // Perlin noise can slightly leave 0..1, so clamp again. The 0.95 cap keeps the
                // brightest pixel at about 242.
                alpha = Mathf.Clamp01(alpha) * 0.95f;

                px[y * CO_ANH + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();

        // Pixels per unit equals the texture size, so the sprite is one world unit across at scale
        // 1 and localScale reads directly as diameter.
        anhChung = Sprite.Create(tex, new Rect(0, 0, CO_ANH, CO_ANH),
                                 new Vector2(0.5f, 0.5f), CO_ANH);
        anhChung.hideFlags = HideFlags.HideAndDontSave;
        return anhChung;
    }

    /// <summary>Vật liệu dùng shader sprite mặc định, luôn có trong bản build.</summary>
    private static Material VatLieuKhoi()
    {
        if (vlKhoi != null) return vlKhoi;
        Shader sh = Shader.Find("Sprites/Default");
        // Without the shader, renderers keep their default sprite material.
        if (sh == null) return null;
        vlKhoi = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
        return vlKhoi;
    }

    // Bảng màu theo cấp:
    //   cấp 1 xanh lục nhạt, 2 xanh lam, 3 tím, 4 vàng, 5 đỏ. Bậc sau vừa to hơn
    // vừa sáng hơn, nên mắt nhận ra nâng bậc ngay.
    private static CauHinh Bang(int cap)
    {
        switch (cap)
        {
            case 1:
                return new CauHinh
                {
                    soXoay = 8, soBoc = 5, giayXoay = 5.2f, giayBoc = 4.4f,
                    coXoay = 0.34f, coBoc = 0.40f, dam = 0.58f, vongMoiDoi = 1.0f,
                    mauDam = new Color(0.45f, 0.90f, 0.35f),
                    mauNhat = new Color(0.16f, 0.42f, 0.14f, 0.0f)
                };
            case 2:
                return new CauHinh
                {
                    soXoay = 10, soBoc = 7, giayXoay = 4.8f, giayBoc = 4.0f,
                    coXoay = 0.40f, coBoc = 0.47f, dam = 0.65f, vongMoiDoi = 1.2f,
                    mauDam = new Color(0.26f, 0.72f, 1.00f),
                    mauNhat = new Color(0.06f, 0.26f, 0.52f, 0.0f)
                };
            case 3:
                return new CauHinh
                {
                    soXoay = 12, soBoc = 9, giayXoay = 4.4f, giayBoc = 3.7f,
                    coXoay = 0.46f, coBoc = 0.54f, dam = 0.72f, vongMoiDoi = 1.4f,
                    mauDam = new Color(0.72f, 0.32f, 1.00f),
                    mauNhat = new Color(0.28f, 0.09f, 0.46f, 0.0f)
                };
            case 4:
                return new CauHinh
                {
                    soXoay = 14, soBoc = 11, giayXoay = 4.0f, giayBoc = 3.4f,
                    coXoay = 0.52f, coBoc = 0.61f, dam = 0.79f, vongMoiDoi = 1.6f,
                    mauDam = new Color(1.00f, 0.66f, 0.12f),
                    mauNhat = new Color(0.46f, 0.22f, 0.02f, 0.0f)
                };
            // RefreshSetAura clamps to 0..5 and returns before calling Bang for 0, so only 5
            // reaches here.
            default:   // 5
                return new CauHinh
                {
                    soXoay = SO_XOAY_TOI_DA, soBoc = SO_BOC_TOI_DA,
                    giayXoay = 3.6f, giayBoc = 3.0f,
                    coXoay = 0.60f, coBoc = 0.70f, dam = 0.88f, vongMoiDoi = 1.9f,
                    mauDam = new Color(1.00f, 0.24f, 0.12f),
                    mauNhat = new Color(0.42f, 0.05f, 0.02f, 0.0f)
                };
        }
    }

    /// <summary>Gọi mỗi khi trang bị đổi. cap: 0..5, 0 là tắt.</summary>
    public void RefreshSetAura(int cap)
    {
        cap = Mathf.Clamp(cap, 0, 5);
        // Skips only when the level is unchanged and the container exists. A first call with 0
        // falls through, stores 0 and returns below without building anything.
        if (cap == capHienTai && hoChua != null) return;
        capHienTai = cap;

        if (cap <= 0)
        {
            if (hoChua != null) hoChua.gameObject.SetActive(false);
            return;
        }

        if (hoChua == null) DungBeChua();
        hoChua.gameObject.SetActive(true);

        ch = Bang(cap);

        // Bật đúng số hạt của cấp này, tắt phần dư
        for (int i = 0; i < xoay.Length; i++) xoay[i].sr.enabled = i < ch.soXoay;
        for (int i = 0; i < boc.Length; i++) boc[i].sr.enabled = i < ch.soBoc;
        if (srRaldavex != null) srRaldavex.enabled = batRaldavex;
    }

    private void DungBeChua()
    {
        srNhanVat = GetComponent<SpriteRenderer>();
        // If no SpriteRenderer is found, sorting is based on order 0.
        if (srNhanVat == null) srNhanVat = GetComponentInChildren<SpriteRenderer>();

        GameObject go = new GameObject("SetAura");
        go.transform.SetParent(transform, false);
        hoChua = go.transform;

        // Quầng sáng tạo trước các hạt.
        GameObject qgo = new GameObject("RaldavexSang");
        qgo.transform.SetParent(hoChua, false);
        srRaldavex = qgo.AddComponent<SpriteRenderer>();
        srRaldavex.sprite = AnhKhoi();
        srRaldavex.sortingLayerName = lopVe;
        Material vl = VatLieuKhoi();
        if (vl != null) srRaldavex.sharedMaterial = vl;

        xoay = TaoNhom("Xoay", SO_XOAY_TOI_DA);
        boc = TaoNhom("Boc", SO_BOC_TOI_DA);
    }

    private Hat[] TaoNhom(string ten, int soLuong)
    {
        Sprite anh = AnhKhoi();
        Material vl = VatLieuKhoi();
        Hat[] ds = new Hat[soLuong];
        for (int i = 0; i < soLuong; i++)
        {
            GameObject go = new GameObject(ten + i);
            go.transform.SetParent(hoChua, false);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = anh;
            sr.sortingLayerName = lopVe;
            if (vl != null) sr.sharedMaterial = vl;

            ds[i] = new Hat {
                sr = sr, tf = go.transform,
                pha = i / (float)soLuong,
                goc = i * 2.399963f,        // góc vàng, tránh các hạt dồn vào một chỗ
                lech = Mathf.Repeat(i * 0.6180339f, 1f)
            };
        }
        return ds;
    }

    private void LateUpdate()
    {
        // xoay stays null until the first nonzero level builds the container.
        if (capHienTai <= 0 || xoay == null) return;

        // Tắt tùy chọn thì biến mất luôn, kể cả khi đang mặc bộ cấp cao.
        if (!EffectsSettings.Enabled)
        {
            // Reactivated below on the first frame the setting is on again. The level and the
            // per-particle toggles are left untouched.
            if (hoChua.gameObject.activeSelf) hoChua.gameObject.SetActive(false);
            return;
        }
        if (!hoChua.gameObject.activeSelf) hoChua.gameObject.SetActive(true);

        // Đặt gốc hiệu ứng theo độ lệch đã chỉnh.
        hoChua.localPosition = new Vector3(viTriGoc.x, viTriGoc.y, 0f);

        int bacNguoi = srNhanVat != null ? srNhanVat.sortingOrder : 0;
        float t = Time.time * tocNhan;

        // Vòng xoáy đập nhẹ cả hình một chút cho sinh khí, không bao giờ nổ toang.
        float nhip = 1f + Mathf.Sin(t * 1.1f) * 0.07f;
        VeVongXoay(t, bacNguoi, nhip);
        VeLuongBoc(t, bacNguoi, nhip);
        VeRaldavexSang(bacNguoi, nhip);
    }

    /// <summary>
    /// Quầng sáng ôm quanh cụm khói. Làm nó to ra mà loãng, nên chỉ là vầng mờ
    /// phía sau chứ không lấn vào hạt hay thân người.
    /// </summary>
    private void VeRaldavexSang(int bacNguoi, float nhip)
    {
        if (srRaldavex == null) return;
        srRaldavex.enabled = batRaldavex;
        if (!batRaldavex) return;

        // Quầng đập theo nhịp, mạnh gấp ba nhịp của hạt.
        float hePhatSang = 1f + (nhip - 1f) * 3f;

        srRaldavex.transform.localPosition = new Vector3(0f, caoTamXoay, 0f);
        // With the defaults and a character at order N, the halo is at N-7, the rising stream and
        // back half of the swirl at N-6, and the front half at N+6.
        srRaldavex.sortingOrder = bacNguoi + bacKhiOSau - 1;   // luôn nằm DƯỚI mọi hạt

        // cỡ = coRaldavex lần bán kính ngang của vòng xoáy
        float co = banKinhNgang * coRaldavex * coNhan;
        srRaldavex.transform.localScale = new Vector3(co, co, 1f);

        Color mau = ch.mauDam;
        mau.a = Mathf.Clamp01(doDamRaldavex * hePhatSang * doDam);
        srRaldavex.color = mau;
    }

    private void VeVongXoay(float t, int bacNguoi, float nhip)
    {
        // Số đời hạt trôi qua mỗi giây.
        float giayMotVong = 1f / Mathf.Max(ch.giayXoay, 0.1f);

        for (int i = 0; i < ch.soXoay; i++)
        {
            Hat h = xoay[i];
            float dt = Mathf.Repeat(t * giayMotVong + h.pha, 1f);   // 0..1 trong đời hạt

            float goc = h.goc + dt * ch.vongMoiDoi * Mathf.PI * 2f;
            float cos = Mathf.Cos(goc), sin = Mathf.Sin(goc);

            // Dẹt ngang, dâng lên hạ xuống trong một khoảng vừa phải (quetDoc)
            // chứ không đẩy cả vòng lên tận đầu.
            float cao = caoTamXoay + Mathf.Lerp(-quetDoc * 0.4f, quetDoc * 0.6f, dt) + h.lech * 0.1f;
            h.tf.localPosition = new Vector3(
                cos * banKinhNgang * (0.85f + h.lech * 0.3f),
                cao + sin * banKinhDoc,
                0f);

            // Nửa sau nằm SAU lưng nhân vật nên dù vẽ lùi bớt vẫn thấy, vì đây là
            // khói chứ không phải hình rắn.
            bool o_sau = sin > 0f;
            h.sr.sortingOrder = bacNguoi + (o_sau ? bacKhiOSau : bacKhiOTruoc);

            float doSau = (sin + 1f) * 0.5f;   // 0 trước mặt, 1 sau lưng
            float trongTranh = Mathf.Lerp(1.15f, 0.78f, doSau);   // ở sau thì nhỏ và nhạt hơn

            // Mờ dần ở hai đầu đời hạt
            float mo = Mathf.Clamp01(dt < 0.16f ? dt / 0.16f : 1f - (dt - 0.16f) / 0.84f);

            DatVe(h.sr, h.tf, dt, mo * Mathf.Lerp(1f, 0.6f, doSau),
                  ch.coXoay * trongTranh * nhip * (0.85f + h.lech * 0.3f));
        }
    }

    private void VeLuongBoc(float t, int bacNguoi, float nhip)
    {
        float giayMotVong = 1f / Mathf.Max(ch.giayBoc, 0.1f);
        int bac = bacNguoi + bacKhiOSau;   // luôn sau thân, lên khỏi đầu là tự khuất

        for (int i = 0; i < ch.soBoc; i++)
        {
            Hat h = boc[i];
            float dt = Mathf.Repeat(t * giayMotVong + h.pha, 1f);

            // Đi lên theo dt: rộng ở gốc, co dần về giữa khi lên cao.
            float rong = banKinhNgang * (0.9f - dt * 0.6f) * (0.5f + h.lech * 0.9f);

            // Trôi ngang theo gió nhẹ, mỗi hạt một kiểu nên không thành một trụ cứng.
            float dat = Mathf.Sin(t * 0.9f + h.goc + dt * 3f) * 0.08f;

            h.tf.localPosition = new Vector3(
                Mathf.Cos(h.goc) * rong + dat,
                Mathf.Lerp(bocTu, bocDen, dt),
                0f
            );

            h.sr.sortingOrder = bac;

            // Same fade shape as the swirl, but with a 13% fade-in.
            float mo = Mathf.Clamp01(dt < 0.13f ? dt / 0.13f : 1f - (dt - 0.13f) / 0.87f);
            // Lúc đầu nhỏ rồi phình ra dần khi bốc lên.
            DatVe(h.sr, h.tf, dt, mo, ch.coBoc * (0.55f + dt * 0.7f) * nhip);
        }
    }

    private void DatVe(SpriteRenderer sr, Transform tf, float doi, float mo, float co)
    {
        // mauNhat has alpha 0 and mauDam alpha 1, so the base alpha falls linearly from 1 to 0
        // over a particle's life before mo, dam and doDam scale it.
        Color mau = Color.Lerp(ch.mauDam, ch.mauNhat, doi);
        mau.a = Mathf.Clamp01(mau.a * mo * ch.dam * doDam);
        sr.color = mau;

        float c = co * coNhan;
        tf.localScale = new Vector3(c, c, 1f);
    }

    [Header("Luồng bốc từ dưới lên")]
    [Tooltip("Luồng bốc sinh ra ở độ cao này so với vị trí gốc.")]
    public float bocTu = 0f;
}
