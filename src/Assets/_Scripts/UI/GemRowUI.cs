using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Biểu diễn MỘT dòng công thức ghép ngọc.
/// 
/// DÙNG TRONG:  GemUpgradeUI.cs
///   GemUpgradeUI dùng prefab dòng này rồi gọi DienDuLieu() để điền dữ liệu.
/// 
/// GHÉP TRÊN INSPECTOR:
///   Trên prefab dòng (bên dưới panel "grid"):
///     - Ảnh viên ngọc      → kéo vào ô  icon
///     - Chữ tên            → kéo vào  txtTen
///     - Chữ số lượng       → kéo vào  txtSoLuong   (không có thì bỏ trống, code tự bỏ qua)
///     - Chữ tỉ lệ          → kéo vào  txtTiLe      (không có thì bỏ trống, code tự bỏ qua)
///     - Chữ ghi chú        → kéo vào  txtGhiChu     (không có thì bỏ trống, code tự bỏ qua)
///     - Nút bấm            → kéo vào  nut           (không có thì để trống, code tự tìm Button)
/// 
/// Ai không kéo ô nào khớp thì ô đó KHÔNG làm mà cũng KHÔNG lỗi — các ô đều được
/// kiểm tra != null trước khi dùng.
/// </summary>
public class GemRowUI : MonoBehaviour
{
    [Header("Các ô hiển thị (để trống ô nào thì bỏ qua ô đó)")]
    [Tooltip("Ảnh viên ngọc.")]
    public Image icon;

    [Tooltip("Tên viên ngọc. Nếu ĐÂY là ô chữ duy nhất bạn gán, code sẽ dồn hết mọi thông tin vào đây.")]
    public TextMeshProUGUI txtTen;

    [Tooltip("Số ngọc đang có, ví dụ \"3/5\". Tự đổi màu theo đủ hay thiếu.")]
    public TextMeshProUGUI txtSoLuong;

    [Tooltip("Tỉ lệ thành công, ví dụ \"60%\".")]
    public TextMeshProUGUI txtTiLe;

    [Tooltip("Ghi chú rủi ro, ví dụ \"Hỏng mất 3 viên\".")]
    public TextMeshProUGUI txtGhiChu;

    [Tooltip("Nút bấm để ghép. Để trống thì code tự tìm Button trong dòng.")]
    public Button nut;

    [Header("Màu báo đủ / thiếu ngọc")]
    [Tooltip("Màu chữ số lượng khi ĐỦ ngọc để ghép.")]
    public Color mauDu = new Color(0.50f, 1f, 0.65f);   // xanh lá sáng
    [Tooltip("Màu chữ số lượng khi CHƯA đủ ngọc.")]
    public Color mauThieu = new Color(1f, 0.42f, 0.42f); // đỏ nhạt

    [Header("Định dạng chữ")]
    [Tooltip("{0} = đang có, {1} = cần. Ví dụ: \"Đang có {0}/{1}\"")]
    public string mauChuSoLuong = "{0}/{1}";
    [Tooltip("{0} = tỉ lệ phần trăm. Ví dụ: \"Tỉ lệ {0}%\"")]
    public string mauChuTiLe = "Tỉ lệ {0}%";
    [Tooltip("{0} = số viên mất khi hỏng.")]
    public string mauChuGhiChu = "Hỏng mất {0} viên";

    // ======================================================================
    //  HÀM CHÍNH — GemUpgradeUI gọi
    // ======================================================================

    /// <summary>
    /// Điền dữ liệu vào dòng này. GemUpgradeUI gọi, bạn khỏi gọi tay.
    /// Chỉ ô nào có gán (≠ null) mới được điền.
    /// </summary>
    /// <param name="anhNgoc">Sprite viên ngọc (để trống được).</param>
    /// <param name="tenNgoc">Tên viên ngọc.</param>
    /// <param name="dangCo">Số ngọc đang có.</param>
    /// <param name="can">Số ngọc cần để ghép.</param>
    /// <param name="tiLe">Tỉ lệ thành công, 0-100.</param>
    /// <param name="mattKhiHong">Số viên mất khi hỏng.</param>
    public void DienDuLieu(Sprite anhNgoc, string tenNgoc, int dangCo, int can,
                           float tiLe, int mattKhiHong)
    {
        // --- Ảnh viên ngọc ---
        if (icon != null)
        {
            icon.sprite = anhNgoc;
            // An Image with no sprite draws a plain rectangle, so it is hidden instead.
            icon.enabled = (anhNgoc != null);
        }

        // Reaching the requirement exactly counts as enough, so 5/5 is drawn in mauDu.
        bool duDieuKien = dangCo >= can;

        // --- MODE RÚT GỌN: chỉ gán txtTen, các ô chữ khác đều trống ---
        // Dồn mọi thông tin vào txtTen:
        //   Dòng 1: tên viên ngọc
        //   Dòng 2: số lượng (tô màu đủ/thiếu) • tỉ lệ • ghi chú (size 75%, màu xám)
        bool denTruoc = txtTen != null && txtSoLuong == null && txtTiLe == null && txtGhiChu == null;
        // Compact mode applies only when txtTen is the one text field assigned. Assigning any
        // other text field switches to filling each field separately.
        if (denTruoc)
        {
            // ToHtmlStringRGB returns hex without '#' and without alpha, hence the "#" prefix; the
            // alpha of mauDu and mauThieu has no effect here.
            string mauThai = ColorUtility.ToHtmlStringRGB(duDieuKien ? mauDu : mauThieu);
            txtTen.text = tenNgoc
                        + "\n<size=75%><color=#" + mauThai + ">" + string.Format(mauChuSoLuong, dangCo, can) + "</color>"
                        + "<color=#AAAAAA>  •  " + string.Format(mauChuTiLe, tiLe.ToString("F0")) + "  •  " + string.Format(mauChuGhiChu, mattKhiHong) + "</color></size>";
            return;
        }

        // --- Tên viên ngọc ---
        if (txtTen != null)
        {
            txtTen.text = tenNgoc;
        }

        // --- Số lượng, tô màu đỏ/xanh ---
        if (txtSoLuong != null)
        {
            txtSoLuong.text = string.Format(mauChuSoLuong, dangCo, can);
            txtSoLuong.color = duDieuKien ? mauDu : mauThieu;
        }

        // --- Tỉ lệ thành công ---
        if (txtTiLe != null)
        {
            txtTiLe.text = string.Format(mauChuTiLe, tiLe.ToString("F0"));
        }

        // --- Ghi chú rủi ro ---
        if (txtGhiChu != null)
        {
            txtGhiChu.text = string.Format(mauChuGhiChu, mattKhiHong);
        }
    }

    /// <summary>
    /// Vẽ HÀNG NGỌC NGUYÊN LIỆU ngay sau tên viên ngọc trên dòng công thức.
    /// Tạo một child riêng "NguyenLieu" dưới txtTen, mỗi viên một Image;
    /// viên chưa có thì tô mờ.
    /// </summary>
    public void DatNguyenLieu(Sprite[] anh, bool[] co)
    {
        if (txtTen == null || anh == null) return;

        // TÁI TẠO MỖI LẦN — KHÔNG STACK
        Transform cuVung = txtTen.transform.Find("NguyenLieu");
        if (cuVung != null)
        {
            // Destroy takes effect at the end of the frame, so the old child and the new one both
            // exist until then.
            Destroy(cuVung.gameObject);
        }
        // An empty array only removes the old row and creates no new child.
        if (anh.Length == 0) return;

        GameObject vungOj = new GameObject("NguyenLieu", typeof(RectTransform));
        RectTransform vung = (RectTransform)vungOj.transform;
        vung.SetParent(txtTen.transform, false);

        // Đặt hàng ngọc ngay sau chữ tên, không vượt quá chiều rộng ô chữ.
        float nen = Mathf.Min(txtTen.GetPreferredValues(txtTen.text, 10000f, 0f).x,
                              txtTen.rectTransform.rect.width);

        vung.anchorMin = new Vector2(0f, 0.5f);
        vung.anchorMax = new Vector2(0f, 0.5f);
        vung.pivot = new Vector2(0f, 0.5f);
        vung.anchoredPosition = new Vector2(nen + 10f, 0f);
        // Icons are 28 px wide on a 32 px step, leaving a 4 px gap; four icons give a 128 px wide
        // row.
        vung.sizeDelta = new Vector2(anh.Length * 32f, 28f);
        for (int i = 0; i < anh.Length; i++)
        {
            GameObject o = new GameObject("Vien" + i, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)o.transform;
            rt.SetParent(vung, false);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(i * 32f, 0f);
            rt.sizeDelta = new Vector2(28f, 28f);
            Image ig = o.GetComponent<Image>();
            // With raycastTarget off, the icons do not catch clicks meant for the row's button.
            ig.sprite = anh[i]; ig.preserveAspect = true; ig.raycastTarget = false;
            // A missing or shorter co array counts as not owned, so those icons are drawn greyed
            // and semi-transparent.
            bool du = co != null && i < co.Length && co[i];
            ig.color = du ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.45f);
        }
    }

    /// <summary>Nút bấm để ghép — lấy từ ô gán, hoặc tìm Button trong dòng.</summary>
    public Button LayNut()
    {
        if (nut != null) return nut;

        // bản thân GameObject có Button (vd: prefab dòng là luôn 1 nút bấm)
        nut = GetComponent<Button>();
        if (nut == null)
        {
            // Passing true also searches inactive children. The result is stored in nut, so later
            // calls return it directly.
            nut = GetComponentInChildren<Button>(true);
        }
        return nut;
    }
}
