using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Trang trí tài khoản: danh mục một nguồn duy nhất (id 0 = mặc định)
/// + hàm dùng chung dựng bìa hồ sơ và avatar.
/// </summary>
public static class TcGiaoDien
{
    // ===== loại =====
    public const byte BIA = 0, KHUNG = 1, HIEU_UNG = 2;
    public class Mau
    {
        public int id;
        public byte loai;
        public string ten;
        public int gia;
        public Color mau;          // bìa: màu chữ / khung: màu viền / hiệu ứng: màu hạt
        public int kieu;           // khung: K_* / hiệu ứng: H_*
    }
    public static readonly string[] TEN_LOAI = { "Bìa hồ sơ", "Khung avatar", "Hiệu ứng" };

    // ===== kiểu khung động (K_*) và hiệu ứng (H_*) =====
    public const int K_TINH = 0, K_SANG = 1, K_NHIP = 2, K_BANG = 3, K_LUA = 4, K_CAU_VONG = 5;
    public const int H_LAP_LANH = 1, H_HOA_ROI = 2, H_TUYET = 3, H_LA_THU = 4,
                     H_BONG_BONG = 5, H_DOM_DOM = 6, H_TIM = 7;

    static Mau M(int id, byte loai, string ten, int gia, string mau, int kieu = 0)
    {
        // The parse result is ignored, so a bad colour string leaves c as TryParseHtmlString's out
        // value.
        Color c; ColorUtility.TryParseHtmlString(mau, out c);
        return new Mau { id = id, loai = loai, ten = ten, gia = gia, mau = c, kieu = kieu };
    }
    public static readonly Mau[] DS = {
        // ---- bìa hồ sơ (id 1-99) ----
        M(1, 0, "Đồng xanh", 150, "#FFF6D0"), M(2, 0, "Hoàng hôn", 250, "#FFE08A"),
        M(3, 0, "Đêm sao", 300, "#FFE9A8"), M(4, 0, "Anh đào", 350, "#FFFFFF"),
        M(5, 0, "Biển xanh", 250, "#FFF6D0"), M(6, 0, "Tuyết trắng", 300, "#FFFFFF"),
        M(7, 0, "Rừng thu", 300, "#FFF2C0"), M(8, 0, "Cực raldavex", 600, "#B8FFE0"),
        M(9, 0, "Phố đêm", 500, "#FFB8E0"),
        // ---- khung avatar (id 100-199) ----
        M(101, 1, "Gỗ mộc", 150, "#B8752E"), M(102, 1, "Hoa anh đào", 300, "#F4B6C2"),
        M(103, 1, "Hướng dương", 300, "#F2B630"), M(104, 1, "Mùa thu", 350, "#D9792A"),
        M(105, 1, "Băng tuyết", 450, "#BFE6FF"), M(106, 1, "Vườn rau", 300, "#4E9A3C"),
        M(107, 1, "Trái cây", 350, "#B8452E"), M(108, 1, "Bó lúa", 350, "#E8B04A"),
        M(109, 1, "Bò sữa", 400, "#F2E6C8"), M(110, 1, "Hạt giống", 250, "#F2C14E"),
        M(111, 1, "Lông cừu", 400, "#F7E6CC"), M(112, 1, "Ao cá", 450, "#3FB8B0"),
        M(113, 1, "Ong mật", 500, "#F2B630"), M(114, 1, "Mây trắng", 600, "#FFFFFF"),
        M(115, 1, "Lục bảo lấp lánh", 900, "#3FA85A"), M(116, 1, "Hoàng gia", 1200, "#1E5A32"),
        // ---- hiệu ứng (id 200-299) ----
        M(201, 2, "Lấp lánh", 300, "#FFF2A8", H_LAP_LANH), M(202, 2, "Hoa rơi", 400, "#FF9CC2", H_HOA_ROI),
        M(203, 2, "Tuyết rơi", 400, "#FFFFFF", H_TUYET), M(204, 2, "Lá thu", 400, "#F08A24", H_LA_THU),
        M(205, 2, "Bong bóng", 300, "#BFEFFF", H_BONG_BONG), M(206, 2, "Đom đóm", 500, "#FFE45C", H_DOM_DOM),
        M(207, 2, "Tim bay", 600, "#FF5C8A", H_TIM)
    };
    public static Mau Tim(int id)
    {
        if (theoMa == null) { theoMa = new Dictionary<int, Mau>(); foreach (var m in DS) theoMa[m.id] = m; }
        // Id 0 always means "default" and returns null. With a duplicate id in DS, the later entry
        // wins.
        Mau x; return id != 0 && theoMa.TryGetValue(id, out x) ? x : null;
    }
    public static bool HopLe(int id, byte loai)
    {
        // This rejects id 0, unknown ids, and ids whose type differs from loai.
        var m = Tim(id); return m != null && m.loai == loai;
    }
    static Dictionary<int, Mau> theoMa;

    // ===== KHUNG ẢNH nhiều hình (Resources/Teencode/Khung/{A}khung{1..11}, A = loại khung) =====
    public const int KHUNG_DAU = 100;
    public const int SO_HINH_KHUNG = 11;
    public const float KHUNG_HINH_MOI_GIAY = 8f;
    // lỗ mặt trong ảnh khung (px trên ảnh ANH×ANH)
    const float LO_X0 = 13f, LO_X1 = 51f, LO_Y0 = 16f, LO_Y1 = 45f;
    const float ANH = 64f;
    public const float KHUNG_PHONG = 1.2f;
    static readonly Dictionary<int, Sprite[]> hinhKhung = new Dictionary<int, Sprite[]>();

    /// <summary>Frame của KHUNG ẢNH theo id danh mục (100-199); null = khung thường.</summary>
    public static Sprite[] HinhKhung(int idKhung)
    {
        int loai = idKhung - KHUNG_DAU;
        // Only ids 101–199 are accepted, with loai 1–99. Id 0, cover ids and effect ids all give
        // null, and the caller then draws a plain coloured frame.
        if (loai < 1 || loai > KHUNG_DAU - 1) return null;
        Sprite[] ds; if (hinhKhung.TryGetValue(idKhung, out ds)) return ds;
        var list = new List<Sprite>();
        for (int i = 1; i <= SO_HINH_KHUNG; i++)
        {
            // For id 105, this loads "Teencode/Khung/5khung1" to "5khung11". Missing frames are
            // skipped, so the array can hold fewer than SO_HINH_KHUNG sprites.
            string dd = string.Format("Teencode/Khung/{0}khung{1}", loai, i);
            var s = Resources.Load<Sprite>(dd);                       // sprite sẵn…
            if (s == null)
            {
                var t = Resources.Load<Texture2D>(dd);                // …hoặc Texture → tạo sprite
                if (t != null)
                {
                    t.filterMode = FilterMode.Point;
                    s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 64);
                    s.name = loai + "khung" + i;
                }
            }
            if (s != null) list.Add(s);
        }
        ds = list.Count > 0 ? list.ToArray() : null;
        // A null result is cached too, so ids without images don't hit Resources again.
        hinhKhung[idKhung] = ds;
        return ds;
    }

    // ===== ẢNH bìa hồ sơ (Resources/Teencode/Bia/bia_{id}) =====
    static readonly Dictionary<int, Texture2D> bia = new Dictionary<int, Texture2D>();
    public static Texture2D AnhBia(int id)
    {
        if (id <= 0) return null;
        // A missing image is cached as null as well, and DungBia then falls back to the default
        // wood texture.
        Texture2D t; if (!bia.TryGetValue(id, out t)) { t = Resources.Load<Texture2D>("Teencode/Bia/bia_" + id); bia[id] = t; }
        return t;
    }
    /// <summary>Màu chữ theo bìa: bìa trong danh mục → màu riêng; còn lại → GiaoDienChung.TD.</summary>
    public static Color MauTen(int idBia)
    {
        var m = Tim(idBia);
        // Ids that are not covers, including frame ids, fall back to the shared text colour.
        return m != null && m.loai == BIA ? m.mau : GiaoDienChung.TD;
    }
    /// <summary>DÙNG CHUNG: vẽ bìa tỷ lệ-đúng (KHÔNG méo: cắt UV) + màn tối dày dần phía dưới.</summary>
    public static RawImage DungBia(RectTransform cha, int idBia, float toi = 0f, float tamY = 0.55f)
    {
        var go = new GameObject("Bia", typeof(RectTransform)); go.transform.SetParent(cha, false);
        TcUi.Keo((RectTransform)go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        var ri = go.AddComponent<RawImage>(); ri.raycastTarget = false;
        var tex = AnhBia(idBia);
        if (tex == null)
        {
            ri.texture = NenMacDinh();                                // mặc định: nền gỗ tối dần
            ri.color = Color.white;
        }
        else
        {
            ri.texture = tex;
            // Only custom images are cropped, while the default texture is stretched.
            go.AddComponent<TcBiaTiLe>().tamY = tamY;                 // bìa riêng → cắt UV giữ tỉ lệ
        }
        if (toi > 0f)
        {
            // The overlay is added to cha after the cover, so it is drawn above it rather than
            // inside it.
            var cai = new GameObject("Toi", typeof(RectTransform)); cai.transform.SetParent(cha, false);
            TcUi.Keo((RectTransform)cai.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var m = cai.AddComponent<RawImage>();
            m.texture = DaiToi();                                     // dưới đặc → trên 25%
            // toi scales the whole gradient. With toi 0.8, the top ends at 0.2 alpha.
            m.color = new Color(1, 1, 1, toi);
            m.raycastTarget = false;
        }
        return ri;                                                    // (idBia chưa hợp lệ → bìa mặc định)
    }

    // ----- ảnh tạo sẵn (1 lần) -----
    static Texture2D nenMacDinh, daiToi;
    /// <summary>Bìa MẶC ĐỊNH: gradient gỗ vẽ tay, có vân nhẹ.</summary>
    static Texture2D NenMacDinh()
    {
        if (nenMacDinh != null) return nenMacDinh;
        var tex = new Texture2D(64, 16, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp; // pixel art: zoom giữ nét
        var kho = (Color)new Color32(90, 56, 24, 255);
        var dam = (Color)new Color32(46, 28, 12, 255);
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 64; x++)
            {
                // Row 0, the bottom, is the dark tone, and it lightens toward row 15.
                Color c = Color.Lerp(dam, kho, y / 15f);
                // Every pixel where x + 3y is a multiple of 11 is brightened 8%, giving a diagonal
                // grain.
                if ((x + y * 3) % 11 == 0) c *= 1.08f;
                c.a = 1f; tex.SetPixel(x, y, c);
            }
        tex.Apply();
        return nenMacDinh = tex;
    }
    /// <summary>Màn tối dọc: dưới đặc → trên còn 25% (bilinear, giãn mượt).</summary>
    static Texture2D DaiToi()
    {
        if (daiToi != null) return daiToi;
        var tex = new Texture2D(1, 32, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
        // Alpha runs from 1 at the bottom row to 0.25 at the top.
        for (int y = 0; y < 32; y++) tex.SetPixel(0, y, new Color(0.05f, 0.03f, 0.01f, Mathf.Lerp(1f, 0.25f, y / 31f)));
        tex.Apply(); return daiToi = tex;
    }

    // ===== AVATAR: viền khung + vầng sáng + mặt nhân vật =====
    public static RectTransform Avatar(Transform cha, string ten, float co, int idKhung, List<string> canTen,
        Color? nen = null)   // nen: màu lòng; null = mặc định
    {
        var khungAnh = HinhKhung(idKhung);
        if (khungAnh != null) return AvatarKhungAnh(cha, ten, co, khungAnh, canTen, nen);
        var vien = TcUi.O(cha, "Avatar", Vector2.zero, new Vector2(co, co), MauKhung(idKhung));
        var khung = Tim(idKhung);
        // The animation component is added only when kieu is not K_TINH. TcKhungDong switches on
        // the literal values 1–5 of K_SANG to K_CAU_VONG.
        if (khung != null && khung.kieu != K_TINH) vien.gameObject.AddComponent<TcKhungDong>().Dat(khung.kieu, khung.mau);
        // For co 100, the border is max(4, 7) = 7, leaving an inner size of 86. With no frame, the
        // border is a thin 3.
        float d = idKhung > 0 ? Mathf.Max(4f, co * 0.07f) : 3f;   // có khung → VIỀN DÀY chính là khung
        var trong = TcUi.O(vien.transform, "Long", Vector2.zero, new Vector2(co - d * 2, co - d * 2), nen ?? new Color32(44, 31, 20, 255));
        // The glow is added to Long before the mask, so the face is drawn over it.
        GiaoDienChung.Anh(trong.transform, "Sang", new Vector2(0, co * 0.05f), new Vector2(co * 0.9f, co * 0.9f), HatSang(), new Color(1f, 0.92f, 0.7f, 0.22f), cuon9: false);
        var mang = new GameObject("Mask", typeof(RectTransform)); mang.transform.SetParent(trong.transform, false);
        TcUi.Keo((RectTransform)mang.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        mang.AddComponent<RectMask2D>();
        var m = co - d * 2;                                        // khớp trong khung
        var han = mang.AddComponent<HinhNhanVatUI>();              // mặt nhân vật theo tên
        han.KhoiTao(m * 0.95f, new Vector2(0, m * 0.05f));
        TheTalnetixDanh.GanTheoTen(han, ten, canTen, false);
        return vien.rectTransform;
    }
    /// <summary>Avatar có khung ảnh nhiều hình (TcKhungAnh chạy frame); khung vẽ TRÊN mặt.</summary>
    static RectTransform AvatarKhungAnh(Transform cha, string ten, float co, Sprite[] khungAnh, List<string> canTen,
        Color? nen)
    {
        // khung cha trong suốt — lòng, mặt và khung ảnh đều là con.
        var vien = TcUi.O(cha, "Avatar", Vector2.zero, new Vector2(co, co), new Color32(0, 0, 0, 0));
        // Frame images are ANH px square and drawn at KHUNG_PHONG times the cell, so they overhang
        // it. For co 100, v is 120 and k is 1.875 UI units per image pixel. The hole size 38×29
        // comes from LO_X1 − LO_X0 and LO_Y1 − LO_Y0. Its vertical centre, 30.5, is 1.5 px off the
        // image centre of 32, which gives the offset used below.
        float v = co * KHUNG_PHONG, k = v / ANH;
        Vector2 mat = new Vector2(38, 29) * k, lech = new Vector2(0f, 1.5f) * k;   // lỗ mặt 38×29 px ảnh, nhích lên 1.5 px
        // The background is 4 image px larger than the hole, so no gap shows under the frame's
        // inner edge.
        var trong = TcUi.O(vien.transform, "Long", lech, mat + new Vector2(4, 4) * k, nen ?? new Color32(44, 31, 20, 255));
        GiaoDienChung.Anh(trong.transform, "Sang", new Vector2(0, mat.y * 0.08f), new Vector2(mat.x, mat.x) * 0.95f, HatSang(), new Color(1f, 0.92f, 0.7f, 0.22f), cuon9: false);
        var mang = new GameObject("Mask", typeof(RectTransform));
        // The mask sits beside Long rather than inside it. Sibling order is Long, Mask, KhungAnh,
        // so the frame is drawn last, over the face.
        mang.transform.SetParent(vien.transform, false);
        var rt = (RectTransform)mang.transform;
        rt.sizeDelta = mat; rt.anchoredPosition = lech;
        mang.AddComponent<RectMask2D>();
        float m = mat.y;
        var han = mang.AddComponent<HinhNhanVatUI>();              // mặt nhân vật theo tên
        han.KhoiTao(m * 0.95f, new Vector2(0, m * 0.05f));
        TheTalnetixDanh.GanTheoTen(han, ten, canTen, false);
        var khung = new GameObject("KhungAnh", typeof(RectTransform));
        khung.transform.SetParent(vien.transform, false);
        ((RectTransform)khung.transform).sizeDelta = new Vector2(v, v);
        var ri = khung.AddComponent<Image>(); ri.raycastTarget = false;
        // The array is never empty, because HinhKhung returns null when no frame loaded. Setting
        // frame 0 here shows the frame before TcKhungAnh first runs.
        ri.sprite = khungAnh[0];
        khung.AddComponent<TcKhungAnh>().Dat(khungAnh);
        return vien.rectTransform;
    }
    public static Color MauKhung(int idKhung)
    {
        var m = Tim(idKhung);
        return m != null && m.loai == KHUNG ? m.mau : new Color32(138, 106, 58, 255);
    }

    // ===== sprite tạo tay (1 lần): "hình" hiệu ứng pixel =====
    static Sprite TaoSprite(int w, int h, Func<int, int, float> alpha, FilterMode loc)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = loc, wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(alpha(x, y))));
        t.Apply();
        return Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 16);
    }
    static Sprite sSang, sSao, sCanh, sLa, sVong, sCham;
    public static Sprite HatSang() { return sSang != null ? sSang : (sSang = TaoSprite(32, 32, (x, y) =>
        {
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16, 16));
            // The falloff is quadratic and reaches zero at radius 16, so the corners are fully
            // transparent.
            return Mathf.Pow(Mathf.Clamp01(1f - d / 16f), 2f);   // tỏa: tâm sáng, mép tan
        }, FilterMode.Bilinear)); }
    public static Sprite HatSao()  { return sSao != null ? sSao : (sSao  = TaoSprite(7, 7, (x, y) =>
        {
            int dx = Mathf.Abs(x - 3), dy = Mathf.Abs(y - 3);
            if (dx == 0 && dy <= 3) return dy == 3 ? 0.6f : 1f;
            if (dy == 0 && dx <= 3) return dx == 3 ? 0.6f : 1f;
            if (dx == 1 && dy == 1) return 0.55f;
            return 0f;
        }, FilterMode.Point)); }
    public static Sprite HatCanh() { return sCanh != null ? sCanh : (sCanh = TaoSprite(6, 5, (x, y) =>
        {   //    6 cột (0-5), 5 dòng y 0-4 — ASCII KHỚP toạ độ sprite
            string[] h = { "..##..", ".####.", "######", ".####.", "..#..." };
            // Texture y 0 is the bottom row, while the strings list rows top-down, hence 4 − y.
            return h[4 - y][x] == '#' ? 1f : 0f;
        }, FilterMode.Point)); }
    public static Sprite HatLa()   { return sLa != null ? sLa : (sLa   = TaoSprite(7, 7, (x, y) =>
        {   //    lá (+ = gân)
            string[] h = { "....##.", "..####.", ".#####.", "####+#.", "##+###.", "#+###..", "+......" };
            // This is the same row flip as in HatCanh: string row 0 is texture row 6.
            char c = h[6 - y][x];
            return c == '+' ? 0.55f : c == '#' ? 1f : 0f;
        }, FilterMode.Point)); }
    public static Sprite HatVong() { return sVong != null ? sVong : (sVong = TaoSprite(12, 12, (x, y) =>
        {
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(6, 6));
            if (x == 3 && y == 8 || x == 4 && y == 8 || x == 3 && y == 7) return 1f;   // chấm sáng
            return d > 4.3f && d < 5.6f ? 0.95f : d <= 4.3f ? 0.12f : 0f;              // vành + lòng mờ
        }, FilterMode.Point)); }
    public static Sprite HatCham() { return sCham != null ? sCham : (sCham = TaoSprite(2, 2, (x, y) => 1f, FilterMode.Point)); }
}

/// <summary>Cắt UV để bìa lấp khung mà KHÔNG méo.</summary>
[RequireComponent(typeof(RawImage))]
public class TcBiaTiLe : MonoBehaviour
{
    public float tamY = 0.55f;        // tâm nhìn dọc khi cắt (tính từ trên; 0.5 = giữa)
    RawImage ri; Vector2 coCu;
    /// <summary>
    /// Resetting coCu makes the first LateUpdate after re-enabling recompute the crop.
    /// </summary>
    void OnEnable() { ri = GetComponent<RawImage>(); coCu = Vector2.zero; }
    void LateUpdate()
    {
        if (ri == null || ri.texture == null) return;
        var size = ((RectTransform)transform).rect.size;
        // The UV rect is recomputed only when the rect size changes. A zero width or height is
        // skipped, which avoids dividing by zero in boxAR.
        if (size == coCu || size.x <= 0 || size.y <= 0) return;
        coCu = size;
        float imgAR = (float)ri.texture.width / ri.texture.height;
        float boxAR = size.x / size.y;
        if (boxAR >= imgAR)                                       // khung RỘNG → thấy hết ngang
        {
            float hRe = imgAR / boxAR;                            // bề cao nguồn thấy được
            // Worked example: a 1024×512 image (imgAR 2) in a 400×100 box (boxAR 4) gives hRe 0.5.
            // UV y counts from the bottom, so with tamY 0.55 the start is 1 − 0.55 − 0.25 = 0.2.
            // The clamp to [0, 1 − hRe] keeps the window inside the texture.
            ri.uvRect = new Rect(0, Mathf.Clamp(1f - tamY - hRe / 2f, 0f, 1f - hRe), 1, hRe);
        }
        else                                                      // khung CAO → thấy hết dọc, cắt ngang
        {
            float wRe = boxAR / imgAR;
            // Here tamY is not used, and the horizontal crop is always centred. For example, imgAR
            // 2 in a square box gives wRe 0.5 and x 0.25.
            ri.uvRect = new Rect((1f - wRe) / 2f, 0, wRe, 1);
        }
    }
}

/// <summary>Khung động: đổi màu ô khung theo kiểu (K_*) quanh màu vật phẩm.</summary>
public class TcKhungDong : MonoBehaviour
{
    Graphic g;
    int kieu;
    Color goc;
    float lech;

    /// <summary>
    /// A random phase of up to 10 s keeps several avatars from pulsing in step. Unscaled time keeps
    /// the animation running while timeScale is 0.
    /// </summary>
    public void Dat(int kieu, Color mau) { this.kieu = kieu; goc = mau; g = GetComponent<Graphic>(); lech = UnityEngine.Random.value * 10f; }
    void Update()
    {
        if (g == null) return;
        float t = Time.unscaledTime + lech;
        switch (kieu)
        {
            case 1:   // Sáng — nháy sáng
                // A clipped sine raised to the 6th power is dark for half the cycle and flashes
                // only near its peaks.
                g.color = Color.Lerp(goc, new Color(1f, 0.97f, 0.78f), Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * 2.2f)), 6)); break;
            case 2:   // Nhịp — sáng tối 0.7→1.25
                g.color = TcMauMoRong.TcA(Color.Lerp(goc * 0.7f, goc * 1.25f, (Mathf.Sin(t * 3f) + 1f) / 2f), 1f); break;
            case 3:   // Băng — lóe trắng
                // The blend factor runs from 0 to 0.7, so the frame never turns fully white.
                g.color = Color.Lerp(goc, Color.white, (Mathf.Sin(t * 1.6f) + 1f) * 0.35f); break;
            case 4:   // Lửa — nhiễu Perlin về vàng
                g.color = Color.Lerp(goc, new Color(1f, 0.85f, 0.25f), Mathf.PerlinNoise(t * 4f, 0.3f)); break;
            case 5:   // Cầu vồng — xoay sắc độ
                // This ignores goc. One full hue cycle takes 1 / 0.18 ≈ 5.6 s.
                g.color = Color.HSVToRGB(Mathf.Repeat(t * 0.18f, 1f), 0.65f, 1f); break;
        }
    }
}
