using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bộ dựng UI bằng code của Teencode (dùng chung cho các bảng nhiệm vụ, cài đặt, hướng dẫn…):
/// màu chữ, thẻ bo góc, hàng ngang trong danh sách cuộn, nút, ô nhập.
/// Phần khung / chữ / nút vàng đi thẳng qua <see cref="GiaoDienChung"/>.
/// </summary>
public static class TcUi
{
    // ---- MÀU ----
    public static readonly Color TD = GiaoDienChung.TD;                        // vàng tiêu đề
    public static readonly Color KEM = GiaoDienChung.KEM;                      // chữ thường
    public static readonly Color VANG = GiaoDienChung.VANG;                    // viền vàng
    public static readonly Color MO = new Color32(0xC9, 0xB8, 0x95, 0xff);     // chữ phụ, mờ
    public static readonly Color RUBY = new Color32(0xFF, 0x8A, 0x7A, 0xff);   // hồng ruby: lỗi / chưa xong
    public static readonly Color XANH = new Color32(0x8F, 0xE3, 0xA8, 0xff);   // xanh lá: đúng / đã xong
    public static readonly Color NAU_NUT = GiaoDienChung.NAU_NEN;              // lòng nút đang bật
    public static readonly Color NAU_SAM = GiaoDienChung.NAU;                  // lòng nút đang tắt

    /// <summary>Thẻ bo góc trắng 9-slice, tô màu tuỳ chỗ.</summary>
    public static Sprite The => GiaoDienChung.Lay() != null ? GiaoDienChung.Lay().theBoGoc : null;

    public static TextMeshProUGUI Chu(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, float coChu, Color mau,
        TextAlignmentOptions canh = TextAlignmentOptions.Center, bool tieuDe = false)
        => GiaoDienChung.Chu(cha, ten, chu, tam, co, coChu, mau, canh, tieuDe);

    public static RectTransform Khung(Transform cha, string ten, Vector2 tam, Vector2 co) => GiaoDienChung.Khung(cha, ten, tam, co);

    public static Button NutVang(Transform cha, string ten, string chu, Vector2 tam, Vector2 co, float coChu, out TextMeshProUGUI txt)
        => GiaoDienChung.NutVang(cha, ten, chu, tam, co, coChu, out txt);

    /// <summary>Ô màu trơn.</summary>
    public static Image O(Transform cha, string ten, Vector2 tam, Vector2 co, Color mau) => GiaoDienChung.Anh(cha, ten, tam, co, null, mau);

    /// <summary>Đặt neo + lề cho một hộp.</summary>
    public static void Keo(RectTransform rt, Vector2 neoMin, Vector2 neoMax, Vector2 leMin, Vector2 leMax)
    {
        rt.anchorMin = neoMin; rt.anchorMax = neoMax;
        rt.offsetMin = leMin; rt.offsetMax = leMax;
    }

    /// <summary>Kích thước trong layout: rộng / cao ưu tiên (-1 = để layout tự tính), độ giãn ngang.</summary>
    public static LayoutElement LE(GameObject go, float rong, float cao, float gian = -1f)
    {
        var le = go.GetComponent<LayoutElement>();
        if (le == null) le = go.AddComponent<LayoutElement>();
        le.preferredWidth = rong; le.preferredHeight = cao; le.flexibleWidth = gian;
        return le;
    }

    /// <summary>Vùng cuộn dọc; trả về ruột (các con xếp dọc, cách nhau <c>khoang</c>).</summary>
    public static RectTransform Cuon(Transform cha, string ten, Vector2 tam, Vector2 co, float khoang, out ScrollRect cuon)
    {
        var khung = GiaoDienChung.Hop(cha, ten, tam, co);
        var nen = khung.gameObject.AddComponent<Image>();
        nen.color = new Color(0, 0, 0, 0);                                     // trong suốt, chỉ để bắt kéo
        khung.gameObject.AddComponent<RectMask2D>();
        var ruot = GiaoDienChung.Hop(khung, "Ruot", Vector2.zero, Vector2.zero);
        ruot.anchorMin = new Vector2(0, 1); ruot.anchorMax = Vector2.one; ruot.pivot = new Vector2(0.5f, 1);
        var xep = ruot.gameObject.AddComponent<VerticalLayoutGroup>();
        xep.spacing = khoang;
        xep.childControlWidth = true; xep.childControlHeight = true;
        xep.childForceExpandWidth = true; xep.childForceExpandHeight = false;
        ruot.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        cuon = khung.gameObject.AddComponent<ScrollRect>();
        cuon.horizontal = false; cuon.vertical = true;
        cuon.viewport = khung; cuon.content = ruot;
        cuon.movementType = ScrollRect.MovementType.Clamped;
        cuon.scrollSensitivity = 40f;
        return ruot;
    }

    /// <summary>Một hàng ngang cao <c>cao</c> trong danh sách cuộn.</summary>
    public static RectTransform Hang(Transform cha, string ten, float cao, float khoang = 8f, TextAnchor canh = TextAnchor.MiddleLeft)
    {
        var hang = GiaoDienChung.Hop(cha, ten, Vector2.zero, new Vector2(0, cao));
        var xep = hang.gameObject.AddComponent<HorizontalLayoutGroup>();
        xep.spacing = khoang; xep.childAlignment = canh;
        xep.childControlWidth = true; xep.childControlHeight = true;
        xep.childForceExpandWidth = false; xep.childForceExpandHeight = false;
        LE(hang.gameObject, -1f, cao);
        return hang;
    }

    /// <summary>Chữ trong một hàng: rộng cố định (<c>rong</c> &gt; 0) hoặc giãn theo <c>gian</c>.</summary>
    public static TextMeshProUGUI ChuHang(Transform hang, string chu, float coChu, Color mau, float rong = -1f, float gian = 1f,
        TextAlignmentOptions canh = TextAlignmentOptions.Left, bool tieuDe = false)
    {
        var t = GiaoDienChung.Chu(hang, "Chu", chu, Vector2.zero, new Vector2(rong > 0 ? rong : 100f, coChu * 1.4f), coChu, mau, canh, tieuDe);
        LE(t.gameObject, rong, -1f, gian);
        return t;
    }

    /// <summary>Nút có lòng màu <c>nen</c>, chữ màu <c>mauChu</c>; <c>icon</c> ≥ 0 thì gắn icon Teencode bên trái.</summary>
    public static Button Nut(Transform cha, string ten, Vector2 tam, Vector2 co, string chu, int icon, Color nen, Color mauChu,
        float coChu, Action bam)
    {
        var img = GiaoDienChung.Anh(cha, ten, tam, co, The, nen, true);
        img.raycastTarget = true;
        var nut = img.gameObject.AddComponent<Button>();
        float le = 0f;
        if (icon >= 0)
        {
            le = co.y;
            GiaoDienChung.Anh(img.transform, "Icon", new Vector2(-co.x / 2f + co.y / 2f, 0), new Vector2(co.y - 12f, co.y - 12f), TeencodeIcon.Lay(icon), Color.white);
        }
        var t = GiaoDienChung.Chu(img.transform, "Chu", chu, new Vector2(le / 2f, 0), co - new Vector2(16f + le, 8f), coChu, mauChu);
        t.enableAutoSizing = true; t.fontSizeMin = Mathf.Max(10f, coChu * 0.6f); t.fontSizeMax = coChu;
        if (bam != null) nut.onClick.AddListener(() => bam());
        return nut;
    }

    /// <summary>Nút nằm trong một hàng (<see cref="Hang"/>): rộng <c>rong</c>, cao theo hàng.</summary>
    public static Button NutHang(Transform hang, string chu, int icon, float rong, Color nen, Color mauChu, float coChu, Action bam)
    {
        float cao = ((RectTransform)hang).sizeDelta.y;
        var nut = Nut(hang, "Nut", Vector2.zero, new Vector2(rong, cao), chu, icon, nen, mauChu, coChu, bam);
        LE(nut.gameObject, rong, cao);
        return nut;
    }

    /// <summary>Ô nhập chữ có gợi ý; <c>dai</c> = số ký tự tối đa.</summary>
    public static TMP_InputField ONhap(Transform cha, string ten, Vector2 tam, Vector2 co, string goiY, float coChu, int dai)
    {
        var g = GiaoDienChung.Lay();
        var nen = GiaoDienChung.Anh(cha, ten, tam, co, g != null && g.oNhap != null ? g.oNhap : The, GiaoDienChung.LONG, true);
        nen.raycastTarget = true;
        var vung = GiaoDienChung.Hop(nen.transform, "Vung", Vector2.zero, co - new Vector2(24f, 8f));
        vung.gameObject.AddComponent<RectMask2D>();
        var goi = GiaoDienChung.Chu(vung, "GoiY", goiY, Vector2.zero, vung.sizeDelta, coChu, MO);
        goi.fontStyle = FontStyles.Italic;
        var chu = GiaoDienChung.Chu(vung, "Chu", "", Vector2.zero, vung.sizeDelta, coChu, KEM);
        chu.textWrappingMode = TextWrappingModes.NoWrap;
        var o = nen.gameObject.AddComponent<TMP_InputField>();
        o.textViewport = vung; o.textComponent = chu; o.placeholder = goi;
        o.characterLimit = dai;
        return o;
    }
}
