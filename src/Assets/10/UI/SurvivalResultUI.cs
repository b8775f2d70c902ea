/*
 * Fills one results panel in two ways: the end-of-match ranking that arrives through
 * PlayerSurvival.OnKetQua, or today's list that XemNgay requests and that arrives through
 * OnBangNgay. Both handlers format the text and pass it to Mo, which shows the panel and sets the
 * title, the table and the player's own line.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// =============================================================
// SurvivalResultUI — bảng kết quả Sương Quên.
//
// Hai chế độ, cùng một khung:
//  • Hết trận: server đẩy SVKetQuaMsg (xếp hạng trận + điểm trong ngày).
//  • Bảng ngày: bấm "Bảng hôm nay" ở NPC → xin server top 50 trong ngày.
// =============================================================
public class SurvivalResultUI : MonoBehaviour
{
    public static SurvivalResultUI Instance;

    [Header("Khung")]
    [SerializeField] GameObject root;
    [SerializeField] Button btnDong;

    [Header("Nội dung")]
    [SerializeField] TextMeshProUGUI txtTieuDe;
    [SerializeField] TextMeshProUGUI txtBang;
    [SerializeField] TextMeshProUGUI txtCuaBan;

    void Awake()
    {
        // Only the first instance is kept; any later copy destroys its own object.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        if (btnDong != null) btnDong.onClick.AddListener(Dong);
        // Starts hidden until one of the two results arrives.
        Dong();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void OnEnable()
    {
        // The events are subscribed only while this component is enabled and unsubscribed on
        // disable, so a disabled or destroyed panel is never called.
        PlayerSurvival.OnKetQua += NhanKetQua;
        PlayerSurvival.OnBangNgay += NhanBangNgay;
    }

    void OnDisable()
    {
        PlayerSurvival.OnKetQua -= NhanKetQua;
        PlayerSurvival.OnBangNgay -= NhanBangNgay;
    }

    /// Xin và mở bảng điểm trong ngày.
    public void XemNgay()
    {
        if (PlayerSurvival.Local == null) return;
        // A loading placeholder shows until the server's reply replaces it through NhanBangNgay.
        Mo("BẢNG SƯƠNG QUÊN HÔM NAY", "Đang tải...", "");
        PlayerSurvival.Local.CmdXinBangNgay();
    }

    public void Dong()
    {
        if (root != null) root.SetActive(false);
    }

    void NhanKetQua(SVKetQuaMsg m)
    {
        var sb = new StringBuilder();
        if (m.bang != null)
            foreach (var d in m.bang)
                sb.AppendLine($"{d.hang}. {d.ten}  —  {d.diem} điểm · hạ {d.soLanHa}{(d.conSong ? "" : " · đã gục")}");
        Mo("KẾT QUẢ TRẬN", sb.ToString(),
           $"Bạn hạng {m.hangCuaBan} với {m.diemCuaBan} điểm.\nHôm nay: {m.diemTrongNgay} điểm" + (m.hangTrongNgay > 0 ? $", hạng {m.hangTrongNgay}." : "."));
    }

    void NhanBangNgay(SVDongDiemMsg[] bang)
    {
        var sb = new StringBuilder();
        // A null or empty list shows the "no scores yet" line instead of an empty table.
        if (bang == null || bang.Length == 0) sb.Append("Hôm nay chưa ai có điểm.");
        else foreach (var d in bang) sb.AppendLine($"{d.hang}. {d.ten}  —  {d.diem} điểm");
        Mo("BẢNG SƯƠNG QUÊN HÔM NAY", sb.ToString(), "");
    }

    void Mo(string tieuDe, string bang, string cuaBan)
    {
        // Each target is checked for null, so a panel with fields left unassigned still opens.
        if (root != null) root.SetActive(true);
        if (txtTieuDe != null) txtTieuDe.text = tieuDe;
        if (txtBang != null) txtBang.text = bang;
        if (txtCuaBan != null) txtCuaBan.text = cuaBan;
    }
}
