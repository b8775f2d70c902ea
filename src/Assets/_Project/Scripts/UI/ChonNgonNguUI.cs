using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Bốn nút VI EN 中文 日本語 trên panel đăng nhập.
///
/// Nếu panel có khung "ChoNgonNgu" thì hàng nút lấp đầy khung đó và bốn nút chia đều
/// theo chiều rộng khung; không thì hàng nút được đặt giữa panel.
/// </summary>
public class ChonNgonNguUI : MonoBehaviour
{
    const float NUT_W = 140f;
    const float NUT_H = 56f;
    const float CACH = 10f;
    const float VI_TRI_Y = -50f;

    readonly Button[] nut = new Button[4];
    Color mauChon, mauThuong;

    static readonly string[] NHAN_NGAN = { "VI", "EN", "中文", "日本語" };

    /// <summary>
    /// Dựng hàng nút chọn ngôn ngữ dưới panel nếu panel chưa có, nhân bản từ nút mẫu.
    /// </summary>
    public static void DamBao(GameObject panel, Button mau, Color mauChon, Color mauThuong)
    {
        if (panel == null || mau == null) return;
        // Inactive children count too. A panel that already has a row gets no second one.
        if (panel.GetComponentInChildren<ChonNgonNguUI>(true) != null) return;
        L.DamBaoFontCJK();

        var go = new GameObject("HangNgonNgu", typeof(RectTransform));
        go.layer = panel.layer;
        var rt = (RectTransform)go.transform;

        float w = NUT_W, h = NUT_H;
        var khung = panel.transform.Find("ChoNgonNgu") as RectTransform;
        if (khung != null)
        {
            go.transform.SetParent(khung, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // For example, a 590-wide frame gives (590 - 30) / 4 = 140 per button.
            w = (khung.rect.width - 3f * CACH) / 4f;
            h = khung.rect.height;
        }
        else
        {
            go.transform.SetParent(panel.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0, VI_TRI_Y);
            // 590 = 4 × 140 + 3 × 10, the width of four buttons and three gaps.
            rt.sizeDelta = new Vector2(590f, NUT_H);
        }

        var ui = go.AddComponent<ChonNgonNguUI>();
        ui.mauChon = mauChon; ui.mauThuong = mauThuong;

        for (int i = 0; i < 4; i++)
        {
            var nutnew = Instantiate(mau, go.transform);
            // Index i follows the NgonNgu order. NHAN_NGAN must list the labels in that same
            // order.
            nutnew.name = "Nut_" + ((NgonNgu)i);
            // A fresh event drops every listener copied from the template.
            nutnew.onClick = new Button.ButtonClickedEvent();
            var rtnut = (RectTransform)nutnew.transform;
            rtnut.anchorMin = rtnut.anchorMax = new Vector2(0f, 0.5f);
            rtnut.pivot = new Vector2(0f, 0.5f);
            // With the left anchor and left pivot, button i starts at x = i × (w + CACH).
            rtnut.anchoredPosition = new Vector2(i * (w + CACH), 0);
            rtnut.sizeDelta = new Vector2(w, h);
            var txt = nutnew.GetComponentInChildren<TMP_Text>(true);
            if (txt != null)
            {
                txt.text = NHAN_NGAN[i];
                // Chữ tự co trong khoảng 14-22, không xuống dòng.
                txt.enableAutoSizing = true; txt.fontSizeMin = 14f; txt.fontSizeMax = 22f;
                txt.textWrappingMode = TextWrappingModes.NoWrap;
                // Chừa lề hai bên để chữ không chạm mép nút.
                txt.margin = new Vector4(CACH, 0, CACH, 0);
            }
            // The loop variable is shared by all closures. The local copy gives each button its
            // own language.
            var nn = (NgonNgu)i;
            nutnew.onClick.AddListener(() => { L.Doi(nn); ui.ToMau(); });
            ui.nut[i] = nutnew;
        }
        ui.ToMau();
    }

    void ToMau()
    {
        for (int i = 0; i < nut.Length; i++)
            if (nut[i] != null && nut[i].targetGraphic != null)
                GiaoDienChung.ToNut(nut[i].targetGraphic as Image, (int)L.HienTai == i, mauChon, mauThuong);
    }
}
