using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 1 layout chung cho 4 danh sách ở bước 3: bạn bè / lời mời / người chat / tin nhắn.
/// Mỗi danh sách tự ghép ô mình cần vào 7 ô dưới đây; ô nào để trống thì bỏ qua ô đó.
///
/// QUY ƯỚC 4 Ô CHỮ
/// txtChinh     : tên bạn bè / người gửi tin / tiêu đề báo lỗi
/// txtPhu       : nội dung tin nhắn / ngày gửi báo lỗi
/// txtTrangThai : "Online" / "Đã trả lời" / "Đang chờ"
/// cham         : chấm tròn xanh (online) hoặc ảnh đại diện
/// nut1/nut2    : mỗi danh sách nhét nút theo nghĩa RIÊNG của nó — code không gán nghĩa
///                Bạn bè   : nut1 = Nhắn riêng,  nut2 = Huỷ bạn
///                Lời mời  : nut1 = Đồng ý,       nut2 = Từ chối
///                Báo lỗi  : nut1 = Xem,          nut2 = (để trống, không dùng)
///                Người chat: nutCaDong = cả dòng, nut1/nut2 không dùng
/// nutCaDong    : bấm vào cả dòng; để trống thì phải bấm đúng nút.
///
/// TIN NHẮN: thông số `beRongToiDa` = bề ngang TỐI ĐA của bong bóng (pixel, 260
///   nếu để 0).
///   - Tin ngắn: bong bóng BÓ VỪA CHỮ.
///   - Tin dài: bong bóng dừng ở beRongToiDa, chữ XUỐNG DÒNG chiếm thêm chiều cao, bong
///     bóng mọc theo.
/// </summary>
public class DongDanhSachUI : MonoBehaviour
{
    [Header("Các ô hiển thị (để trống ô nào thì bỏ qua ô đó)")]
    [Tooltip("Chấm tròn báo trạng thái, hoặc ảnh đại diện. Dùng ở danh sách bạn bè (xanh = online).")]
    public Image cham;
    [Tooltip("Chữ CHÍNH: tên bạn bè / tên người gửi / tiêu đề báo lỗi.")]
    public TextMeshProUGUI txtChinh;
    [Tooltip("Chữ PHỤ: nội dung tin nhắn / ngày gửi báo lỗi.")]
    public TextMeshProUGUI txtPhu;
    [Tooltip("Chữ TRẠNG THÁI: 'Đang chờ' / 'Đã trả lời' ở báo lỗi, hoặc '(Online)' ở bạn bè.")]
    public TextMeshProUGUI txtTrangThai;

    [Header("Nút")]
    [Tooltip("Nút 1: Nhắn riêng / Đồng ý / Xem.")]
    public Button nut1;
    [Tooltip("Nút 2: Huỷ bạn / Từ chối. Danh sách nào không có nút thứ hai thì để trống.")]
    public Button nut2;
    [Tooltip("Bấm vào CẢ DÒNG. Dùng cho danh sách chọn người chat. Để trống thì phải bấm đúng nút.")]
    public Button nutCaDong;

    [Header("--- Tin nhắn: hai bên trái/phải kiểu Messenger ---")]
    [Tooltip("Bong bóng tin của NGƯỜI KHÁC (bên trái). Nhét ảnh khung chat vào ô Image của nó.")]
    public GameObject bongTrai;
    [Tooltip("Ô chữ nội dung bên trái. Chỉ có nội dung — không tên, không giờ.")]
    public TextMeshProUGUI txtTraiNoiDung;

    [Tooltip("Bề ngang TỐI ĐA của bong bóng (pixel). Tin ngắn thì bong bóng co lại vừa chữ, tin dài thì dừng ở mức này rồi xuống dòng. Để 0 thì code tự dùng 260.")]
    public float beRongToiDa = BE_RONG_MAC_DINH;

    [Tooltip("Bong bóng tin của CHÍNH MÌNH (bên phải).")]
    public GameObject bongPhai;
    public TextMeshProUGUI txtPhaiNoiDung;

    [Tooltip("Layout Group trên chính dòng này. Gán vào thì code tự lật căn lề trái/phải theo người gửi. Để trống thì code KHÔNG đụng bố cục — bạn tự đặt vị trí hai bong bóng.")]
    public HorizontalOrVerticalLayoutGroup boCucDong;

    [Header("Màu trạng thái")]
    [Tooltip("BỎ TICK nếu bạn muốn tự chọn màu chữ ngay trong Inspector và không cho code đụng vào.\n\nĐể tick thì code sẽ ghi đè màu chữ tên và màu chấm theo online/offline bằng 4 màu bên dưới. Đó là lý do màu bạn chỉnh tay bị mất mỗi lần danh sách vẽ lại.")]
    public bool doiMauTheoTrangThai = true;
    public Color mauOnline = new Color(0f, 0.9f, 0f);
    public Color mauOffline = new Color(0.5f, 0.5f, 0.5f);
    [Tooltip("Màu chữ tên khi người đó đang online.")]
    public Color mauChuOnline = Color.white;
    [Tooltip("Màu chữ tên khi người đó offline.")]
    public Color mauChuOffline = new Color(0.6f, 0.6f, 0.6f);
    public Color mauNenThuong = new Color(0.1f, 0.1f, 0.1f, 0.5f);

    [Header("--- Chọn người chat: dòng đang mở hội thoại ---")]
    [Tooltip("Ảnh nền của dòng, để đổi màu khi đang mở hội thoại với người này.\n" +
             "Để trống thì chỉ đổi màu chữ, không đổi nền.")]
    public Image nenDong;
    public Color mauNenDangChon = new Color(0.85f, 0.65f, 0.15f, 0.4f);
    [Tooltip("Màu chữ tên của dòng đang mở hội thoại. Chữ cũng được in đậm.")]
    public Color mauChuDangChon = new Color(0.85f, 0.65f, 0.15f, 1f);

    // --- Hàm dùng chung ---------------------------------------------------
    private static void Dat(TextMeshProUGUI o, string noiDung)
    {
        if (o == null) return;
        // null is written as an empty string, so the field is always overwritten and old text from
        // a previous fill is replaced.
        o.text = noiDung ?? "";    // KHÔNG gán alpha — để bạn chỉnh được trong Inspector
    }

    // -----------------------------------------------------------------------
    private const float BE_RONG_MAC_DINH = 260f;

    /// Bó bong bóng tin vào đúng độ rộng của chữ, tối đa beRongToiDa.
    private static void CoGianTheoChu(TextMeshProUGUI o, float beRongToiDa)
    {
        if (o == null) return;
        // Any width at or below 1 px, including the 0 left in the Inspector, falls back to 260.
        // The measure below therefore never wraps at a zero or negative width.
        if (beRongToiDa <= 1f) beRongToiDa = BE_RONG_MAC_DINH;

        // The parent layout reads preferredWidth/Height from this LayoutElement. It is added on
        // first use and reused on every later fill, so a row never gets two of them.
        LayoutElement le = o.GetComponent<LayoutElement>();
        if (le == null) le = o.gameObject.AddComponent<LayoutElement>();

        // Measures the current text wrapped at the max width with no height limit. For example, a
        // short message measuring 90 px wide gives a 90 px bubble. A long one gives 260 px in x,
        // and y grows with each wrapped line.
        Vector2 p = o.GetPreferredValues(o.text, beRongToiDa, 0f);
        // Min keeps the bubble at or below the max even if the measured width comes back larger.
        // Height is taken as measured, so long text only grows downward.
        le.preferredWidth = Mathf.Min(p.x, beRongToiDa);
        le.preferredHeight = p.y;
    }

    // ------------------------------------------------------------- bạn bè
    public void DienBanBe(string ten, bool online)
    {
        Dat(txtChinh, ten);
        Dat(txtTrangThai, online ? "Online" : "Offline");
        // With the override off, text is still written, but the dot and text colours stay as set
        // in the Inspector.
        if (!doiMauTheoTrangThai) return;

        if (cham != null) cham.color = online ? mauOnline : mauOffline;
        if (txtChinh != null) txtChinh.color = online ? mauChuOnline : mauChuOffline;
        // Ô trạng thái dùng màu chung của GiaoDienChung nếu có; không thì màu online/offline riêng.
        if (txtTrangThai != null)
            txtTrangThai.color = GiaoDienChung.CoC
                ? (online ? GiaoDienChung.C_NHAN : GiaoDienChung.C_PHU)
                : (online ? mauOnline : mauOffline);
    }

    // ------------------------------------------------------------ lời mời
    public void DienLoiMoi(string ten)
    {
        Dat(txtChinh, ten);
        Dat(txtTrangThai, "");
        // Only the Image component is disabled; the GameObject stays active.
        if (cham != null) cham.enabled = false;
    }

    // ---------------------------------------------------------- người chat
    public void DienNguoiChat(string ten, bool online, bool dangChon)
    {
        Dat(txtChinh, ten);
        Dat(txtTrangThai, online ? "Online" : "Offline");
        if (cham != null)
        {
            cham.enabled = true;   // lời mời thì chấm đã tắt từ DienLoiMoi; phải bật lại
            if (doiMauTheoTrangThai) cham.color = online ? mauOnline : mauOffline;
        }

        // Text and dot state are already set above this return, so locking colours never leaves
        // stale labels.
        if (!doiMauTheoTrangThai) return;

        // Tên người đang nhắn: vàng + đậm, nhìn phát biết ngay.
        if (txtChinh != null)
        {
            // Selection overrides online/offline for the name colour.
            txtChinh.color = dangChon ? mauChuDangChon : (online ? mauChuOnline : mauChuOffline);
            // Unselected rows are set back to Normal, so a row that was selected in an earlier
            // fill loses its bold.
            txtChinh.fontStyle = dangChon ? FontStyles.Bold : FontStyles.Normal;
        }

        // Ô trạng thái dùng màu chung của GiaoDienChung nếu có; không thì màu online/offline riêng.
        if (txtTrangThai != null)
            txtTrangThai.color = GiaoDienChung.CoC
                ? (online ? GiaoDienChung.C_NHAN : GiaoDienChung.C_PHU)
                : (online ? mauOnline : mauOffline);

        // Đổi màu nền cả dòng nếu được gắn.
        if (nenDong != null) nenDong.color = dangChon ? mauNenDangChon : mauNenThuong;
    }

    // ------------------------------------------------------------- tin nhắn
    /// <param name="nguoiGui">tên người gửi, rỗng nếu không biết</param>
    /// <param name="laMinh">true = tin của mình (bên phải)</param>
    public void DienTinNhan(string nguoiGui, string noiDung, string gio, bool laMinh)
    {
        // Message rows never show the dot, in either layout.
        if (cham != null) cham.enabled = false;

        // Bubble mode starts as soon as either bubble is assigned. Then nguoiGui and gio are
        // ignored, and txtChinh/txtPhu/txtTrangThai are not written at all.
        bool hai = bongTrai != null || bongPhai != null;
        if (hai)
        {
            // Hiện đúng bong bóng của người gửi; bên kia tắt hẳn.
            if (bongTrai != null) bongTrai.SetActive(!laMinh);
            if (bongPhai != null) bongPhai.SetActive(laMinh);

            // If the sender's side has no text field, Dat and CoGianTheoChu both return, and only
            // the bubble visibility changes.
            TextMeshProUGUI o = laMinh ? txtPhaiNoiDung : txtTraiNoiDung;
            Dat(o, noiDung);
            // Must run after Dat, because the size is measured from o.text.
            CoGianTheoChu(o, beRongToiDa);

            // Lật căn lề để tin mình sát phải.
            if (boCucDong != null)
                boCucDong.childAlignment = laMinh ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
            // Stops here so the shared text area is left untouched in bubble mode.
            return;
        }

        // Không có khung tin riêng hai bên -> dùng chung một khu chữ.
        Dat(txtChinh, nguoiGui);
        Dat(txtPhu, noiDung);
        Dat(txtTrangThai, gio);

        // Tên của mình và của người khác khác màu.
        if (doiMauTheoTrangThai && txtChinh != null)
            txtChinh.color = laMinh ? mauChuOnline : mauChuOffline;
    }

    // ------------------------------------------------------------ báo lỗi
    public void DienBaoLoi(string tieuDe, string ngay, bool daTraLoi)
    {
        Dat(txtChinh, tieuDe);
        Dat(txtPhu, ngay);
        Dat(txtTrangThai, daTraLoi ? "Đã trả lời" : "Đang chờ");
        // Without the shared colours, answered uses mauOnline and pending uses a fixed (1, 0.85,
        // 0.3) that is not exposed in the Inspector.
        if (doiMauTheoTrangThai && txtTrangThai != null)
            txtTrangThai.color = GiaoDienChung.CoC
                ? (daTraLoi ? GiaoDienChung.C_NHAN : GiaoDienChung.C_TIEUDE)
                : (daTraLoi ? mauOnline : new Color(1f, 0.85f, 0.3f));
        if (cham != null) cham.enabled = false;
    }

    // ------------------------------------------------------------- nút
    /// <summary>Gắn hành động cho nút nếu nút đó có trên dòng này; không có hành động thì ẩn nút.</summary>
    public void GanNut(Button nut, UnityAction hanhDong)
    {
        if (nut == null) return;
        // A null action hides the button. This lets one row layout serve lists that use two, one
        // or no buttons.
        if (hanhDong == null) { nut.gameObject.SetActive(false); return; }

        nut.gameObject.SetActive(true);
        // Clearing first means refilling the same row replaces the action instead of stacking it,
        // so one click never fires an earlier row's action. This removes only listeners added from
        // code, not persistent ones set in the Inspector.
        nut.onClick.RemoveAllListeners();
        nut.onClick.AddListener(hanhDong);
    }
}
