/*
 * Drives a panel that shows the match status, fixed rules text and one join/leave button. Awake
 * wires the three buttons and hides the panel. While the component is enabled it listens to
 * PlayerSurvival.OnTran, so each pushed SVTranMsg redraws the status line through Ve, but only
 * while the panel is open. Mo opens the panel and draws the rules and the last stored message at
 * once. The button's meaning depends on daDangKy, which changes only when NhanDangKy receives the
 * server's answer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// =============================================================
// SurvivalNpcUI — bảng khi chạm vào NPC của chế độ Sương Quên.
//
// Ngoài mục đăng ký, bên trong còn chứa LUẬT CHƠI đầy đủ.
//
// Trạng thái do server đẩy xuống qua SVTranMsg, nên client chỉ việc
// vẽ lại chứ không tự đếm ngược.
// =============================================================
public class SurvivalNpcUI : MonoBehaviour
{
    /// <summary>
    /// Awake keeps the first instance and destroys the GameObject of any later one. OnDestroy
    /// clears this field only if it still points here.
    /// </summary>
    public static SurvivalNpcUI Instance;

    [Header("Khung")]
    [SerializeField] GameObject root;
    [SerializeField] Button btnDong;

    [Header("Nội dung")]
    [SerializeField] TextMeshProUGUI txtTrangThai;
    [SerializeField] TextMeshProUGUI txtLuat;

    [Header("Nút")]
    [SerializeField] Button btnDangKy;                 // cùng một nút cho cả đăng ký lẫn huỷ
    [SerializeField] TextMeshProUGUI txtNutDangKy;
    [SerializeField] Button btnBangNgay;

    /// <summary>
    /// Set only by NhanDangKy, so a click on the button does not flip it by itself.
    /// </summary>
    bool daDangKy;

    void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        if (btnDong != null)
        {
            // Clearing the listeners before adding means a click runs Dong once, even if a handler
            // was also assigned in the inspector.
            btnDong.onClick.RemoveAllListeners();
            btnDong.onClick.AddListener(Dong);
        }
        if (btnDangKy != null)
        {
            btnDangKy.onClick.RemoveAllListeners();
            btnDangKy.onClick.AddListener(BamDangKy);
        }
        if (btnBangNgay != null)
        {
            btnBangNgay.onClick.RemoveAllListeners();
            btnBangNgay.onClick.AddListener(XemBang);
        }
        // The panel starts hidden, and Ve ignores messages until Mo shows it.
        if (root != null) root.SetActive(false);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Pairing the subscribe in OnEnable with the unsubscribe in OnDisable stops the static event
    /// from calling a disabled or destroyed component.
    /// </summary>
    void OnEnable()  { PlayerSurvival.OnTran += Ve; }
    void OnDisable() { PlayerSurvival.OnTran -= Ve; }

    // =========================================================
    public void Mo()
    {
        if (root == null) return;
        root.SetActive(true);
        VeLuat();
        // Draws the latest known state now instead of waiting for the next push.
        Ve(PlayerSurvival.TranCuoi);
    }

    public void Dong()
    {
        if (root != null) root.SetActive(false);
    }

    // ---------- nút ----------
    void BamDangKy()
    {
        if (PlayerSurvival.Local == null) return;

        // Sends cancel or register according to the last confirmed state. The label changes only
        // when the reply reaches NhanDangKy.
        if (daDangKy) PlayerSurvival.Local.CmdHuyDangKy();
        else          PlayerSurvival.Local.CmdDangKy();
    }

    // Server trả lời: người này còn trong hàng chờ hay không (bị từ chối, đã huỷ, hay đã vào trận thì không).
    public void NhanDangKy(bool dangCho)
    {
        daDangKy = dangCho;
        CapNhatNut();
    }

    void XemBang()
    {
        SurvivalResultUI.Instance?.XemNgay();
    }

    // ---------- hiển thị ----------
    void Ve(SVTranMsg m)
    {
        // Messages that arrive while the panel is closed are dropped, and Mo redraws from TranCuoi
        // when it opens.
        if (root == null || !root.activeSelf) return;
        if (txtTrangThai == null) return;

        // For example, phase Cho with soNguoiDangCho 2 shows "2/3". In DemNguoc, giayConLai is
        // formatted with no decimals, so 4.6 shows as 5.
        switch ((SVPhaTran)m.pha)
        {
            case SVPhaTran.Cho:
                txtTrangThai.text =
                    $"Đang chờ người: <b>{m.soNguoiDangCho}/3</b>";
                break;

            case SVPhaTran.DemNguoc:
                txtTrangThai.text =
                    $"Đủ người! Vào trận sau <b>{m.giayConLai:0}</b> giây.";
                break;

            case SVPhaTran.ChuanBi:
            case SVPhaTran.DangDau:
                // Đăng ký giữa trận là đăng ký vào lượt sau.
                txtTrangThai.text =
                    $"Đang có trận — còn <b>{m.soNguoiSong}</b> người sống.\n" +
                    $"<size=80%>Đăng ký bây giờ thì vào lượt sau " +
                    $"({m.soNguoiDangCho} đang chờ).</size>";
                break;

            // Every phase value not listed above falls here.
            default:
                txtTrangThai.text = "Trận vừa xong, đang dọn bản đồ...";
                break;
        }
        // The label is refreshed on every redraw, so it follows daDangKy.
        CapNhatNut();
    }

    void CapNhatNut()
    {
        if (txtNutDangKy != null)
            txtNutDangKy.text = daDangKy
                ? "Huỷ đăng ký"
                : "Đăng ký (-20 sức khoẻ)";
    }

    // Luật viết tĩnh — không cần đi hỏi server.
    void VeLuat()
    {
        if (txtLuat == null) return;

        // This is fixed rich text, rebuilt on each Mo. The costs and timings in it are display
        // text only and are not checked against any value here.
        txtLuat.text =
            "<b>SƯƠNG QUÊN</b>\n\n" +
            "Một bản đồ riêng, <b>không dính gì tới nông trại</b>. Đồ đạc trong đó " +
            "chỉ sống trong trận — hết trận là mất, và ba lô nông trại của bạn " +
            "không hề bị đụng tới.\n\n" +
            "<b>Cách chơi:</b>\n" +
            "· Nhặt vũ khí, kỹ năng, giáp và <b>đá</b> rải khắp bản đồ\n" +
            "· <b>Cắm đá vào vũ khí</b> để đổi cách nó đánh — cùng một viên đá " +
            "cắm vào hai vũ khí khác nhau ra hai hiệu quả khác hẳn\n" +
            "· Ghép hai món cùng loại cùng bậc để lên bậc cao hơn (và có thêm ô cắm)\n\n" +
            "<b>Sương Quên</b> siết dần qua năm vòng. Đứng ngoài sương thì máu tụt chậm, " +
            "nhưng <b>đá bị bật khỏi ô và rơi xuống đất</b> — ai nhặt cũng được.\n\n" +
            "<b>Chết rồi vẫn chơi tiếp:</b> bạn hoá Hồn, bay được, <b>đặt bom được</b>. " +
            "Giết được vẫn tính điểm, chỉ là không cộng điểm sống sót nữa.\n\n" +
            "<b>Thưởng:</b> điểm cộng dồn suốt một <b>ngày trong game</b> (khoảng 6 giờ thật). " +
            "Hết ngày thì chốt bảng và trả xu theo thứ hạng — thua một trận không mất gì, " +
            "còn cả chục trận để gỡ.\n\n" +
            "<color=#7FFFD4>Mỗi ván tốn <b>20 sức khoẻ</b>, trừ lúc " +
            "vào trận (huỷ đăng ký hay trận bị hoãn thì không mất). Chỉ mang sang " +
            "máu tối đa của bạn, không mang trang bị.</color>";
    }
}
