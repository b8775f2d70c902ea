using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bộ ảnh + font GIAO DIỆN CHUNG cho mọi bảng / nút / ô nhập.
///
/// Thay ẢNH: kéo Sprite của bạn vào từng ô (bỏ trống ô nào = giữ cách vẽ cũ, không vỡ).
/// Thay FONT: kéo TMP Font Asset vào ô “Font Tieu De” / “Font Chu”; bỏ trống = dùng font Vĩnh Danh.
/// Tạo: Assets ▸ Create ▸ NongTrai ▸ Giao diện chung. Phải đặt vào thư mục Resources/ (bản này
/// để Resources/GiaoDienChung.asset) thì code mới thấy lúc chạy. Đừng đổi tên FILE asset.
/// </summary>
[CreateAssetMenu(fileName = "GiaoDienChung", menuName = "NongTrai/Giao diện chung (ảnh + font)")]
public class GiaoDienChung : ScriptableObject
{
    [Header("Ảnh")]
    [Tooltip("Khung bảng lớn (Assets/UI/Panel.png).")]
    public Sprite khungBang;
    [Tooltip("Bảng tên trên đầu bảng (Banner.png).")]
    public Sprite bangTen;
    [Tooltip("Nút X đóng bảng.")]
    public Sprite nutDong;
    [Tooltip("Khung bo góc trắng 9-slice (Assets/UI/NongTraiUI/The.png) — tô màu để làm viền vàng / lòng nâu / nút.")]
    public Sprite theBoGoc;
    [Tooltip("Nút vàng (0.2.png).")]
    public Sprite nutVang;
    [Tooltip("Bong bóng chat trên đầu NPC (giống các NPC khác).")]
    public Sprite bongBongChat;

    [Header("Giao diện pastel (hướng C) — Assets/UI/GiaoDienC")]
    [Tooltip("C_the: thẻ / hàng / lòng nội dung (9-slice, kem viền bạc hà).")]
    public Sprite theC;
    [Tooltip("C_nuthong: nút phụ màu hồng.")]
    public Sprite nutPhu;
    [Tooltip("C_nut: nút kem trung tính — cũng là tab CHƯA chọn.")]
    public Sprite nutKem;
    [Tooltip("C_nhap: ô nhập chữ.")]
    public Sprite oNhap;
    [Tooltip("C_o: ô đồ / khung icon.")]
    public Sprite oDo;
    [Tooltip("C_tron: nút tròn.")]
    public Sprite nutTron;
    [Tooltip("Khung thẻ bảng xếp hạng: hạng 1 / 2 / 3 / dòng của mình.")]
    public Sprite theVang, theBac, theDong, theMinh;
    [Tooltip("Huy chương hạng 1 / 2 / 3 và thẻ số cho hạng 4 trở đi.")]
    public Sprite huyVang, huyBac, huyDong, huyThuong;
    public Sprite vuongMien;
    [Tooltip("C_ray: rãnh thanh tiến trình (9-slice, lòng nhạt) · C_ray_day: phần đầy hồng · C_nutkeo: núm kéo.")]
    public Sprite ray, rayDay, nutKeo;
    [Tooltip("C_ray_ruot: ruột thanh trắng có sáng/tối — tô màu theo ý (thanh Filled kéo ngang không vỡ).")]
    public Sprite rayRuot;

    [Tooltip("Huy chương thành tựu 5 bậc: Đồng, Bạc, Vàng, Bạch Kim, Kim Cương · và huy chương chưa đạt.")]
    public Sprite[] huyThanhTuu;   // [0..4] = Đồng/Bạc/Vàng/Bạch Kim/Kim Cương
    public Sprite huyKhoa;         // chưa đạt

    [Header("Font")]
    public TMP_FontAsset fontTieuDe;   // để trống = font Vĩnh Danh
    public TMP_FontAsset fontChu;
    public TMP_FontAsset fontChat;

    static GiaoDienChung cache;
    static bool daTim;
    public static GiaoDienChung Lay()
    {
        // daTim is set even when Load returns null, so a missing asset is looked up only once. An
        // asset that appears later in the session is not seen until the statics reset.
        if (!daTim) { cache = Resources.Load<GiaoDienChung>("GiaoDienChung"); daTim = true; }
        return cache;
    }

    /// <summary>Có bộ C đúng tên đang nằm trong Resources hay không — KHÔNG hiển thị ảnh rỗng.</summary>
    public static bool CoC => Lay() != null && Lay().theC != null;

    /// <summary>Gán ảnh cho 1 Image. Nếu là ảnh cuộn 9-slice thì bật Image.Type.Sliced.</summary>
    public static Image DatAnh(Image img, Sprite anh, bool cuon9 = true)
    {
        // With no sprite, the Image keeps its old look.
        if (img == null || anh == null) return img;
        img.sprite = anh;
        img.type = cuon9 ? Image.Type.Sliced : Image.Type.Simple;
        // Resetting to white removes any earlier tint so the sprite's own colours show.
        img.color = Color.white;                 // giữ nguyên màu của ảnh
        return img;
    }

    /// <summary>Nút theo kiểu pastel: chọn = nút vàng, chưa chọn = nút kem.</summary>
    public static void DatNut(Image img, bool chon)
    {
        var g = Lay();
        if (img == null || g == null) return;
        DatAnh(img, chon ? g.nutVang : g.nutKem);
    }

    /// <summary>Làm DỊU màu SÁNG/rực (vàng/hồng/xanh...) cho dễ đọc trên nền pastel. Màu vốn đã
    /// đủ tối thì TRẢ NGUYÊN.</summary>
    public static string MauRich(string hexCu)
    {
        if (!CoC || string.IsNullOrEmpty(hexCu)) return hexCu;
        string m = hexCu.ToUpperInvariant();
        // Nhánh nhanh cho các mã màu hay dùng.
        switch (m.Length > 7 ? m.Substring(0, 7) : m)
        {
            // Only the first 7 characters are compared, so an eight-digit code such as #FFD24A80
            // also lands here. The alpha pair is not carried into the result.
            case "#FFD24A": case "#FFD966": case "#FFEB04": return "#B07A10"; // vàng đậm
            case "#7CFF9A": case "#8FE3A8": case "#BFFFCC": return "#2E8B6E"; // xanh lá đậm
            case "#FF8A7A":                          return "#C84F78"; // hồng ruby đậm
            case "#8FE3FF": case "#B2C2D9":          return "#2F7FA8"; // xanh dương
            case "#F2E2BF": case "#FFFFFF":           return "#3D4F4A"; // kem / trắng → mực bạc hà
            case "#C9B895":                          return "#738780"; // xám mực bạc hà
        }
        if (!ColorUtility.TryParseHtmlString(hexCu, out var c)) return hexCu;
        if (Sang(c) <= 0.55f) return hexCu;          // đã đủ rõ
        Color.RGBToHSV(c, out float h, out float s, out float v);
        if (s < 0.15f) return "#738780";             // xám-trắng trung tính → xám mực bạc hà
        // Saturation is raised to at least 0.55 so the hue still reads once the value is lowered.
        s = Mathf.Max(s, 0.55f);
        Color ketQua = c;
        v = Mathf.Min(v, 0.85f);
        // Sang(c) > 0.55 means v > 0.55, so this loop always runs at least once and ketQua is
        // never the input colour. Example: #FFFF00 starts at v = 0.85 and drops by 0.03 until luma
        // ≤ 0.42. That happens at v = 0.46, giving about #757500. If v reaches 0.2 first, the last
        // colour tried is returned.
        while (v > 0.2f)
        {
            ketQua = Color.HSVToRGB(h, s, v);
            if (Sang(ketQua) <= 0.42f) break;        // đủ rõ trên nền sáng
            v -= 0.03f;
        }
        // The output is always six-digit RGB, so any alpha in the input is dropped.
        return "#" + ColorUtility.ToHtmlStringRGB(ketQua);
    }

// ============================================================================================
//  Đổi màu các thẻ <color=...> trong chữ (mã hex hoặc tên màu) qua MauRich.
// ============================================================================================
static readonly Regex reMau = new Regex(@"<color=(#[0-9A-Fa-f]{6}(?:[0-9A-Fa-f]{2})?|""?[a-zA-Z]+""?)>");

// Bộ tiền lọc gắn vào TMP_Text.textPreprocessor: chạy DoiMauRich trước khi TMP dựng chữ.
public class BoMauC : ITextPreprocessor
{
    public static readonly BoMauC Mot = new BoMauC();
    public string PreprocessText(string text) => DoiMauRich(text);
}

public static string DoiMauRich(string s)
{
    // This cheap check avoids running the regex on text that has no colour tag.
    if (!CoC || string.IsNullOrEmpty(s) || s.IndexOf("<color=", System.StringComparison.OrdinalIgnoreCase) < 0) return s;
    return reMau.Replace(s, m =>
    {
        string noi = m.Groups[1].Value;
        string hex = noi.StartsWith("#") ? noi : HexTen(noi);
        // Unknown colour names keep their original tag untouched. Known names and hex codes are
        // rewritten through MauRich.
        return hex != null ? "<color=" + MauRich(hex) + ">" : m.Value;
    });
}

/// <summary>Tên màu rich text → mã hex; tên lạ trả null.</summary>
static string HexTen(string m) => m.Trim('"').ToLowerInvariant() switch
{
    "yellow" => "#FFFF00", "green" => "#00FF00", "lime" => "#00FF00",
    "red" => "#FF0000", "white" => "#FFFFFF", "cyan" => "#00FFFF", "orange" => "#FFA500",
    "lightblue" => "#ADD8E6", "grey" or "gray" => "#808080", "magenta" or "purple" => "#FF00FF",
    "blue" => "#0000FF", "black" => "#000000",
    _ => null,
};

    public static string SoTrenO(string so) => so;

    /// <summary>Ghi số lên ô đồ; với bộ C thì đặt số ở góc dưới phải trên một nền nhỏ (NenSo).</summary>
    public static void DatSoTrenO(TMP_Text t, string so)
    {
        if (t == null) return;
        t.text = so;
        if (!CoC) return;
        var cha = t.transform.parent;
        // Find searches direct children only, so NenSo must sit beside the text under the same
        // parent.
        var nen = cha.Find("NenSo");
        bool coSo = !string.IsNullOrEmpty(so);
        if (nen == null)
        {
            // No background is created for an empty number. An existing one is hidden on the next
            // line.
            if (!coSo) return;
            var go = new GameObject("NenSo", typeof(RectTransform), typeof(Image));
            nen = go.transform;
            nen.SetParent(cha, false);
            var img = go.GetComponent<Image>();
            img.sprite = Lay().oNhap;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 3f;
            img.raycastTarget = false;
        }
        nen.gameObject.SetActive(coSo);
        if (!coSo) return;
        // The background must come before the text in sibling order to be drawn behind it.
        if (nen.GetSiblingIndex() > t.transform.GetSiblingIndex()) nen.SetSiblingIndex(t.transform.GetSiblingIndex());
        float coChu = Mathf.Max(13f, t.fontSize);
        // Auto-sizing is turned off so the size measured below matches what is drawn.
        t.enableAutoSizing = false;
        t.fontSize = coChu;
        t.overflowMode = TextOverflowModes.Overflow;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        // The 1000 × 1000 bounds keep the measurement on one line.
        Vector2 uoc = t.GetPreferredValues(so, 1000f, 1000f);
        // Example: at size 13, a measured 16 × 15 gives a 26 × 19 background.
        var kich = new Vector2(uoc.x + 10f, Mathf.Max(coChu + 6f, uoc.y + 2f));
        foreach (var rt in new RectTransform[] { (RectTransform)nen, t.rectTransform })
        {
            // Both rects are pinned 3 px inside the bottom-right corner with the same size, so the
            // number is centred on its background.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-3f, 3f);
            rt.sizeDelta = kich;
        }
        t.alignment = TextAlignmentOptions.Center;
        t.margin = Vector4.zero;
        t.color = C_CHU;
    }

    // ---- MÀU THEO TRẠNG THÁI (pastel hướng C) ----
    public static readonly Color C_CHU  = new Color32(0x3D, 0x4F, 0x4A, 0xff);   // mực bạc hà
    public static readonly Color C_TIEUDE = new Color32(0xC8, 0x4F, 0x78, 0xff); // hồng đậm · tiêu đề
    public static readonly Color C_PHU  = new Color32(0x73, 0x87, 0x80, 0xff);    // chữ phụ
    public static readonly Color C_NHAN = new Color32(0x2E, 0x8B, 0x6E, 0xff);    // xanh lá nhãn
    public static readonly Color VANG  = new Color32(0xE8, 0xB5, 0x40, 0xff);    // khung / viền vàng
    public static readonly Color LONG  = new Color32(0x2A, 0x19, 0x0B, 0xf0);    // lòng nâu đen trong suốt
    public static readonly Color TD     = new Color32(0xFF, 0xD2, 0x4A, 0xff);     // vàng
    public static readonly Color KEM    = new Color32(0xF2, 0xE2, 0xBF, 0xff);     // kem
    public static readonly Color NAU    = new Color32(0x3A, 0x22, 0x08, 0xff);     // mực nâu-đen
    public static readonly Color NAU_NEN = new Color32(0x6B, 0x45, 0x13, 0xff);    // nền nút nâu

    /// <summary>Làm dịu màu sáng qua <see cref="MauRich"/>, giữ nguyên alpha gốc.</summary>
    public static UnityEngine.Color DamMau(UnityEngine.Color c)
    {
        if (!CoC) return c;                  // cờ tắt → giữ NGUYÊN mọi màu
        // The colour is round-tripped through a hex string, so RGB is quantized to 8 bits even
        // when MauRich leaves it unchanged. Alpha is restored from the input on the next line.
        if (!ColorUtility.TryParseHtmlString(MauRich("#" + ColorUtility.ToHtmlStringRGB(c)), out var pastel))
            return c;
        return new UnityEngine.Color(pastel.r, pastel.g, pastel.b, c.a);
    }

    /// <summary>Đi ngược lên cha tới Image đầu tiên đang hiện (alpha ≥ 0.3) và cho biết nền đó có sáng không.</summary>
    public static bool NenSang(Transform t)
    {
        for (var p = t; p != null; p = p.parent)
        {
            var img = p.GetComponent<Image>();
            // Disabled images and those under 0.3 alpha are skipped. The first image that remains
            // decides the answer, and ancestors above it are never checked.
            if (img == null || !img.enabled || img.color.a < 0.3f) continue;
            var sp = img.sprite;
            if (sp != null)
            {
                // Ảnh của bộ C luôn là nền sáng.
                if (LaAnhC(sp)) return true;
                if (sp.name.StartsWith("C_")) return true;
                // Ảnh khác: chỉ sáng khi là 9-slice và được tô màu sáng.
                return img.type == Image.Type.Sliced && Sang(img.color) > .6f;
            }
            // Image không sprite: xét theo màu.
            return Sang(img.color) > .6f;
        }
        // Reaching the root without a visible Image counts as a dark background.
        return false;
    }

    /// <summary>Gắn bộ tiền lọc màu <see cref="BoMauC"/> cho chữ nằm trên nền sáng.</summary>
    public static void GanBoMau(TMP_Text t)
    {
        // An existing preprocessor is never replaced. The background is judged once, at attach
        // time, and not re-checked if the text is moved.
        if (t == null || !CoC || t.textPreprocessor != null || !NenSang(t.transform)) return;
        t.textPreprocessor = BoMauC.Mot;
        string s = t.text;
        // Text assigned before the preprocessor was attached is rebuilt now, so its colour tags
        // get converted.
        if (!string.IsNullOrEmpty(s) && s.IndexOf("<color=", System.StringComparison.OrdinalIgnoreCase) >= 0) t.ForceMeshUpdate(false, true);
    }

    /// <summary>Có bộ C thì dùng ảnh nút (<see cref="DatNut"/>), không thì tô màu cũ.</summary>
    public static void ToNut(UnityEngine.UI.Image img, bool chon, UnityEngine.Color mauChonCu, UnityEngine.Color mauThuongCu)
    {
        if (img == null) return;
        if (CoC) { DatNut(img, chon); return; }
        img.color = chon ? mauChonCu : mauThuongCu;
    }
    /// <summary>Màu CHỮ trên nút: có bộ C thì dùng mực bạc hà.
    /// Cờ TẮT → y như cũ (giữ màu chọn/không).</summary>
    public static UnityEngine.Color MauChuNut(bool chon, UnityEngine.Color mauChonCu, UnityEngine.Color mauThuongCu)
        => CoC ? C_CHU : (chon ? mauChonCu : mauThuongCu);

    // =============================================================================
    //  HỘP UI CHUNG
    // =========================================================================================

    /// <summary>Tạo 1 hộp UI neo giữa cha, vị trí <c>tam</c>, kích thước <c>co</c>.</summary>
    public static UnityEngine.RectTransform Hop(UnityEngine.Transform cha, string ten, UnityEngine.Vector2 tam, UnityEngine.Vector2 co)
    {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        var rt = (RectTransform)go.transform;
        // Centre anchors and pivot, so tam is an offset from the parent's centre.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = tam;
        rt.sizeDelta = co;
        return rt;
    }

    /// <summary>Image trong 1 hộp + sprite + màu + (tùy cờ) 9-slice.</summary>
    public static UnityEngine.UI.Image Anh(UnityEngine.Transform cha, string ten, UnityEngine.Vector2 tam, UnityEngine.Vector2 co,
        UnityEngine.Sprite anh = null, UnityEngine.Color? mau = null, bool cuon9 = false, bool raycast = false)
    {
        var img = Hop(cha, ten, tam, co).gameObject.AddComponent<UnityEngine.UI.Image>();
        img.sprite = anh;
        img.color = mau ?? UnityEngine.Color.white;
        img.raycastTarget = raycast;
        if (anh != null && cuon9) img.type = UnityEngine.UI.Image.Type.Sliced;
        // Khung bo góc cũ được đổi sang ảnh của bộ C.
        var gt = GiaoDienChung.Lay();
        // Only the old theBoGoc frame is swapped, and only when theC exists.
        if (gt != null && gt.theC != null && anh != null && anh == gt.theBoGoc) DoiTheCu(img, img.color, cha, co);
        return img;
    }

    /// <summary>
    /// Luma weights 0.299/0.587/0.114. Example: white = 1.0, and #FFD24A ≈ 0.299 + 0.484 + 0.033 =
    /// 0.816.
    /// </summary>
    static float Sang(UnityEngine.Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
    static bool LaVang(UnityEngine.Color c) => c.r > 0.85f && c.g > 0.6f && c.g < 0.9f && c.b < 0.5f;
    static bool LaRuby(UnityEngine.Color c) => c.r > 0.75f && c.g < 0.45f && c.b < 0.55f;
    static bool LaXanhLa(UnityEngine.Color c) => c.g > c.r + 0.12f && c.g > c.b + 0.05f && Sang(c) > 0.35f;
    public static bool LaAnhC(UnityEngine.Sprite s)
    {
        var g = Lay();
        if (g == null || s == null) return false;
        return s == g.theC || s == g.khungBang || s == g.bangTen || s == g.nutVang || s == g.nutPhu || s == g.nutKem
            || s == g.oNhap || s == g.oDo || s == g.nutTron || s == g.nutDong || s == g.theVang || s == g.theBac
            || s == g.theDong || s == g.theMinh || s == g.ray;
    }
    static void DoiTheCu(UnityEngine.UI.Image img, UnityEngine.Color mau, UnityEngine.Transform cha, UnityEngine.Vector2 co)
    {
        // A tint below half alpha leaves the old sprite in place. The checks run in order: ruby,
        // then green, then yellow or light, then dark. A colour matching several tests takes the
        // first one.
        var g = Lay(); if (mau.a < 0.5f) return;
        if (LaRuby(mau)) { DatAnh(img, g.nutPhu); return; }
        if (LaXanhLa(mau)) { DatAnh(img, g.nutVang); return; }
        // Vàng hoặc sáng → thẻ C.
        if (LaVang(mau) || Sang(mau) > 0.6f) { DatAnh(img, g.theC); return; }
        var bg = (cha != null) ? cha.GetComponent<UnityEngine.UI.Image>() : null;
        // Nền cha đã là ảnh C và khung gần trùm kín cha → ẩn khung để khỏi lồng 2 khung.
        if (bg != null && LaAnhC(bg.sprite))
        {
            // rect.size is zero before the first layout pass, so the requested sizeDelta is used
            // instead.
            var dt = ((RectTransform)cha).rect.size; if (dt == Vector2.zero) dt = ((RectTransform)cha).sizeDelta;
            // The frame is hidden with alpha 0 rather than removed. It keeps theBoGoc and its
            // place in the hierarchy.
            if (dt.x - co.x <= 16f && dt.y - co.y <= 16f) { img.color = new UnityEngine.Color(1, 1, 1, 0f); return; }
        }
        DatAnh(img, g.theC);
    }

    /// <summary>Nút pastel chung theo màu cũ: đỏ/ruby → nút hồng, vàng/xanh lá → nút vàng,
    /// còn lại → nút kem.</summary>
    public static void LamNut(UnityEngine.UI.Image img, UnityEngine.Color mauCu)
    {
        var g = Lay();
        if (img == null || g == null || g.theC == null) return;
        bool vang = mauCu.g > mauCu.r + .1f && mauCu.g > mauCu.b + .05f;
        bool ruby = (mauCu.r > mauCu.g + .3f) && (mauCu.r > mauCu.b + .25f);
        // Ruby is tested first. The green-dominant test, not only LaVang, also picks nutVang.
        if (LaRuby(mauCu) || ruby) DatAnh(img, g.nutPhu); else if (LaVang(mauCu) || vang) DatAnh(img, g.nutVang);
        else DatAnh(img, g.nutKem);
    }

    /// <summary>Màu chữ theo nền: trên nền sáng thì vàng → hồng tiêu đề, xanh lá sáng → xanh nhãn,
    /// ruby giữ nguyên, quá sáng hoặc quá tối → mực bạc hà.</summary>
    public static UnityEngine.Color MauChuC(UnityEngine.Transform cha, UnityEngine.Color mau)
    {
        if (!CoC || cha == null || !NenSang(cha)) return mau;
        if (LaVang(mau)) return C_TIEUDE;
        if (LaXanhLa(mau) && Sang(mau) > .6f) return C_NHAN;
        if (LaRuby(mau)) return mau;
        // The mint ink keeps the caller's alpha. Mid-tones and ruby pass through as they are.
        if (Sang(mau) > 0.6f || Sang(mau) < 0.35f) return new UnityEngine.Color(C_CHU.r, C_CHU.g, C_CHU.b, mau.a);
        return mau;  
    }

    /// <summary>Khung vàng bo tròn + LÒNG NÂU bên trong. <c>co</c> = kích thước ngoài;
    /// trả về lòng trong.</summary>
    public static UnityEngine.RectTransform Khung(UnityEngine.Transform cha, string ten,
        UnityEngine.Vector2 tam, UnityEngine.Vector2 co)
    {
        var g = Lay();
        var viền = g != null ? g.theBoGoc : null;                                // khung bo góc trắng (Sliced) — tô 2 màu
        // When the C set is present, this frame uses theBoGoc, so Anh hands it to DoiTheCu. VANG
        // passes LaVang and becomes a C card. The LONG inner below is dark, and its parent now
        // carries theC while only 6 px smaller, so it ends up fully transparent. The result is one
        // C card with no visible inner layer.
        var ngoai = Anh(cha, "Vien" + ten, tam, co, viền, VANG, true);
        var trong = Anh(ngoai.transform, "Long" + ten, UnityEngine.Vector2.zero,
                        co - new UnityEngine.Vector2(6f, 6f), viền, LONG, true);
        return (RectTransform)trong.transform;
    }

    /// <summary>Chữ TextMeshPro: Font Tiêu đề / Font chữ (trống thì dùng font Vĩnh Danh).</summary>
    public static TMPro.TextMeshProUGUI Chu(UnityEngine.Transform cha, string ten, string chu,
        UnityEngine.Vector2 tam, UnityEngine.Vector2 co, float coChu, UnityEngine.Color? mau = null,
        TMPro.TextAlignmentOptions canh = TMPro.TextAlignmentOptions.Center, bool tieuDe = false)
    {
        var txt = Hop(cha, ten, tam, co).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        var g = Lay();
        // A missing title or body font falls back to the fonts returned by LayFont.
        TMPro.TMP_FontAsset f = (g != null) ? (tieuDe ? g.fontTieuDe : g.fontChu) : null;
        if (f == null)
        {
            TheTalnetixDanh.LayFont(out var fTieu, out var fChon);
            f = tieuDe ? fTieu : fChon;
        }
        if (f != null) txt.font = f;
        // The text colour is judged against the parent's background at creation time.
        txt.text = chu; txt.fontSize = coChu; txt.color = MauChuC(cha, mau ?? C_CHU); txt.alignment = canh;
        txt.textWrappingMode = TMPro.TextWrappingModes.Normal;               // bẻ dòng chữ dài
        txt.richText = true; txt.raycastTarget = false;
        GanBoMau(txt);
        return txt;
    }

    /// <summary>Nút vàng có chữ (tự co cỡ chữ).</summary>
    public static UnityEngine.UI.Button NutVang(UnityEngine.Transform cha, string ten, string chu,
        UnityEngine.Vector2 tam, UnityEngine.Vector2 co, float coChu, out TMPro.TextMeshProUGUI txt)
    {
        var g = Lay();
        var imgG = Anh(cha, ten, tam, co, g != null ? g.nutVang : null,
                       (g != null && g.nutVang != null) ? UnityEngine.Color.white : VANG, true);
        imgG.raycastTarget = true;
        var btn = imgG.gameObject.AddComponent<UnityEngine.UI.Button>();
        txt = Chu(imgG.transform, "Chu", chu, UnityEngine.Vector2.zero,
                  co - new UnityEngine.Vector2(CoC ? 36f : 16f, CoC ? 12f : 8f), coChu, NAU);
        txt.enableAutoSizing = true;
        // The smallest size is 60% of coChu but never under 10. So 30 gives 18, and 14 gives 10.
        txt.fontSizeMin = UnityEngine.Mathf.Max(10f, coChu * 0.6f);
        txt.fontSizeMax = coChu;
        return btn;
    }

    /// <summary>Dựng 1 bảng: canvas riêng, nền tối, khung bảng, bảng tên có tiêu đề và nút X đóng.
    /// Trả về khung bảng.</summary>
    public static UnityEngine.RectTransform DungBang(UnityEngine.Transform goc, string ten, string tieuDe,
        UnityEngine.Vector2 coBang, int thuTuVe, System.Action khiDong, out UnityEngine.GameObject canvasGo)
    {
        var g = Lay();
        canvasGo = new UnityEngine.GameObject(ten,
            typeof(UnityEngine.RectTransform), typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler), typeof(UnityEngine.UI.GraphicRaycaster));
        canvasGo.transform.SetParent(goc, false);
        var canvas = canvasGo.GetComponent<Canvas>();
        // sortingOrder decides which overlay panel sits on top of the others.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = thuTuVe;
        var scaler = canvasGo.GetComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // A match value of 0.3 scales mostly by width.
        scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .3f;

        // Nền tối phủ cả màn hình
        var nen = new GameObject("NenToi", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        nen.transform.SetParent(canvasGo.transform, false);
        UnityEngine.RectTransform nenRt = (RectTransform)nen.transform;
        nenRt.anchorMin = Vector2.zero; nenRt.anchorMax = Vector2.one;
        nenRt.offsetMin = nenRt.offsetMax = Vector2.zero;
        // The backdrop is an Image that stays a raycast target, so it catches clicks outside the
        // panel.
        nen.GetComponent<UnityEngine.UI.Image>().color = new Color(0, 0, 0, 0.55f);

        // The panel sits 30 px below centre, leaving room for the banner above.
        var khungNgoai = Anh(canvasGo.transform, "Bang", new Vector2(0, -30), coBang, g != null ? g.khungBang : null, (g != null && g.khungBang != null) ? new Color(1f,1f,1f,0.985f) : new Color(0.93f, 0.8f, 0.45f, 1f), true);
        khungNgoai.raycastTarget = true;
        var daTen = khungNgoai.transform;

        // Banner gỗ trên đỉnh bảng
        var bien = Anh(daTen, "BangTen", new Vector2(0, coBang.y / 2f - 47f), new Vector2(480, 96),
            g != null ? g.bangTen : null, (g != null && g.bangTen != null) ? UnityEngine.Color.white : LONG, true);
        var tieuDeT = Chu(bien.transform, "TieuDe", tieuDe, new Vector2(0, 9f), new Vector2(400, 56), 38f,
            UnityEngine.Color.white, TMPro.TextAlignmentOptions.Center, true);
        tieuDeT.enableAutoSizing = true; tieuDeT.fontSizeMin = 22f; tieuDeT.fontSizeMax = 38f;
        // Tiêu đề không xuống dòng
        tieuDeT.textWrappingMode = TMPro.TextWrappingModes.NoWrap;

        // Nút X đóng bảng
        var nutX = Anh(daTen, "NutDong", new Vector2(coBang.x / 2f + 37f, coBang.y / 2f + 20f), new Vector2(96, 96),
            g != null ? g.nutDong : null, (g != null && g.nutDong != null) ? UnityEngine.Color.white : new UnityEngine.Color(.6f,.2f,.2f,1f), false);
        nutX.raycastTarget = true;
        var btn = nutX.gameObject.AddComponent<UnityEngine.UI.Button>();
        if (khiDong != null) btn.onClick.AddListener(() => khiDong());
        // The "X" text is only drawn when there is no close-button sprite.
        if (g == null || g.nutDong == null)
            Chu(nutX.transform, "X", "X", Vector2.zero, new Vector2(80, 80), 40f, UnityEngine.Color.white);

        var vua = daTen.gameObject.AddComponent<VuaManHinh>();
        vua.canvasRt = (RectTransform)canvasGo.transform; vua.co = coBang;
        return (RectTransform)daTen;
    }
}
