using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;

/// <summary>Gắn vào UI tạo bằng code. Trước mỗi lần vẽ canvas, dò mọi ảnh và chữ con rồi
/// đổi kiểu theo giao diện chung: bo góc tấm nền, tô lại nút bấm và màu chữ.</summary>
public class TuDongC : MonoBehaviour
{
    const float LAM_MOI = 0.25f;
    const float NHO_X = 28f;
    const float NHO_Y = 18f;

    static readonly List<TuDongC> dangBat = new List<TuDongC>();
    /// <summary>
    /// One static willRenderCanvases handler serves every instance. It is subscribed once and never
    /// removed, and destroyed instances are pruned in its loop.
    /// </summary>
    static bool daNghe;

    readonly List<Image> anh = new List<Image>();
    readonly List<TMP_Text> chu = new List<TMP_Text>();
    float henLamMoi;

    public static void Gan(GameObject goc)
    {
        // The component is added only when GiaoDienChung.CoC is true. Repeated calls never add a
        // second one.
        if (goc == null || !GiaoDienChung.CoC) return;
        if (goc.GetComponent<TuDongC>() == null) goc.AddComponent<TuDongC>();
    }

    void OnEnable()
    {
        // This reset makes the first scan after enabling refresh the child lists immediately.
        henLamMoi = 0f;
        if (!dangBat.Contains(this)) dangBat.Add(this);
        if (!daNghe) { Canvas.willRenderCanvases += TruocKhiVe; daNghe = true; }
    }

    void OnDisable() { dangBat.Remove(this); }

    static void TruocKhiVe()
    {
        // The loop runs backwards so RemoveAt does not skip the next entry.
        for (int i = dangBat.Count - 1; i >= 0; i--)
        {
            var tu = dangBat[i];
            if (tu == null) { dangBat.RemoveAt(i); continue; }
            // Cả cha đã tắt thì thôi.
            if (tu.isActiveAndEnabled) tu.Quet();
        }
    }

    void Quet()
    {
        // Child lists are rebuilt at most every 0.25 s of unscaled time, so this still works while
        // time is paused. The colour pass below runs on every render.
        if (Time.unscaledTime >= henLamMoi)
        {
            henLamMoi = Time.unscaledTime + LAM_MOI;
            GetComponentsInChildren(false, anh);
            GetComponentsInChildren(false, chu);
        }

        var gd = GiaoDienChung.Lay();
        if (gd == null || gd.theC == null) return;
        var tronSach = UISpriteFactory.RoundedBackground();

        for (int i = 0; i < anh.Count; i++)
        {
            var a = anh[i];
            if (a == null || a.type == Image.Type.Tiled) continue;
            Color c = a.color;
            // LAM_MOI doubles as an alpha cutoff, so images under 0.25 alpha stay untouched.
            if (c.a < LAM_MOI) continue;   // ẩn sẵn thì đừng lộ ra

            bool l_nut = LaNut(a);
            if (GiaoDienChung.LaAnhC(a.sprite))
            {
                if (Trang(c) || Xam(c)) continue;   // trắng/xám giữ nguyên
                if (l_nut) GiaoDienChung.LamNut(a, c);
                else a.color = new Color(1f, 1f, 1f, c.a);
                continue;
            }
            Sprite s = a.sprite;
            // Only images with no sprite, the rounded background, or theBoGoc are restyled.
            if (s != null && s != tronSach && s != gd.theBoGoc) continue;   // ảnh lạ: tôn trọng
            if (a.GetComponent<Mask>() != null) continue;
            Vector2 co = a.rectTransform.rect.size;
            // Images smaller than 28×18 are skipped.
            if (co.x < NHO_X || co.y < NHO_Y) continue;
            if (ToanManHinh(a)) continue;           // vách/màn mờ khóa game, không làm cạnh

            if (l_nut)
            {
                GiaoDienChung.LamNut(a, c);
                continue;
            }
            // Đã là tấm nền sáng rồi thì khỏi đổi.
            if (Sang(c) >= 0.45f) continue;
            // Nằm trọn trong khung đã bo thì ẩn đi, giao cho khung đó vẽ.
            if (LongTrongKhung(a, co)) a.color = new Color(1f, 1f, 1f, 0f);
            else GiaoDienChung.DatAnh(a, gd.theC, cuon9: true);
        }

        for (int i = 0; i < chu.Count; i++)
        {
            var t = chu[i];
            if (t == null) continue;
            Color c = t.color;
            // Only light text (brightness above 0.6) or text with high red, fairly high green and
            // low blue is recoloured.
            if (Sang(c) <= 0.6f && !(c.r > 0.8f && c.g > 0.55f && c.b < 0.4f)) continue;

            Color vi = GiaoDienChung.MauChuC(t.transform.parent, c);
            // The colour is assigned only when it differs, since this runs before every canvas
            // render.
            if (vi != c) t.color = vi;
        }
    }

    /// <summary>
    /// This uses Rec. 601 luma weights, so white gives 1 and black gives 0.
    /// </summary>
    static float Sang(Color c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
    static bool Trang(Color c) => c.r > 0.97f && c.g > 0.97f && c.b > 0.97f;
    /// <summary>
    /// A colour counts as grey when its channels differ by less than 0.08 and its brightness is
    /// above 0.45.
    /// </summary>
    static bool Xam(Color c) =>
        Mathf.Max(c.r, Mathf.Max(c.g, c.b)) - Mathf.Min(c.r, Mathf.Min(c.g, c.b)) < 0.08f && Sang(c) > 0.45f;

    /// <summary>Ảnh này tô nút bấm: chính nó là targetGraphic, hoặc nút không có đồ thị nào khác.</summary>
    static bool LaNut(Image a)
    {
        var sel = a.GetComponent<Selectable>();
        // On a Selectable with no targetGraphic, any image on it counts as the button face.
        return sel != null && (sel.targetGraphic == a || sel.targetGraphic == null);
    }

    /// <summary>Phủ gần kín canvas: vách/màn mờ khóa game, không nên làm tròn.</summary>
    const float PHU_MAN_HINH = 0.9f;

    static bool ToanManHinh(Image a)
    {
        var canvas = a.canvas;
        if (canvas == null) return false;
        Vector2 man = ((RectTransform)canvas.rootCanvas.transform).rect.size;
        Vector2 co = a.rectTransform.rect.size;
        // Both sides must reach 90% of the root canvas size.
        return co.x >= man.x * PHU_MAN_HINH && co.y >= man.y * PHU_MAN_HINH;
    }

    /// <summary>Tấm này nằm trọn trong khung bo của cha — mỗi chiều chênh không quá 16.</summary>
    static bool LongTrongKhung(Image a, Vector2 co)
    {
        Transform p = a.transform.parent;
        var cha = p != null ? p.GetComponent<Image>() : null;
        if (cha == null || !GiaoDienChung.LaAnhC(cha.sprite)) return false;   // chỉ khung đã xử lý
        Vector2 cc = ((RectTransform)p).rect.size;
        // The parent must already carry a styled sprite. For example, a 200×100 parent with a
        // 188×90 child qualifies.
        return cc.x - co.x <= 16f && cc.y - co.y <= 16f;
    }
}
