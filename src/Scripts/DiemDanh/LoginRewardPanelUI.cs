using TMPro;
using UnityEngine;
using UnityEngine.UI;

// =============================================================
// XẾP Ô ĐIỂM DANH VÀO GIAO DIỆN DÁN SẴN
//
//  • 6 ngày ĐẦU  → các ô nằm TRONG Nội dung (Content) của ScrollView.
//    Mẫu của các ô đó dán sẵn, mặc định SetActive(false). Code chỉ Instantiate + SetActive.
//  • Ngày 7      → ô LỚN NHẤT nằm ngoài ScrollView. Đã dán sẵn → chỉ dò, KHÔNG tạo thêm.
// =============================================================
public class LoginRewardPanelUI : MonoBehaviour
{
    public static LoginRewardPanelUI Instance;

    [Header("Khung")]
    [SerializeField] GameObject root;
    [SerializeField] Button btnDong;
    [SerializeField] TextMeshProUGUI txtTieuDe;

    [Header("Ngày 1-6")]
    [Tooltip("Cha của 6 ô ngày (Content của lưới).")]
    [SerializeField] Transform luoiContent;
    [Tooltip("Ô MẪU một ngày. Cần object con tên 'Icon' (Image), 'TxtNgay', 'TxtMon', 'TxtNut', và có Button.")]
    [SerializeField] GameObject mauONgay;

    [Header("Ngày 7 (ô lớn)")]
    [SerializeField] GameObject oNgay7;               // ô lớn, đã dán sẵn
    [SerializeField] Image icon7;
    [SerializeField] TextMeshProUGUI txtMon7;
    [SerializeField] TextMeshProUGUI txtNut7;
    [SerializeField] Button btnNhan7;

    [Header("Màu trạng thái")]
    [SerializeField] Color mauChuaToi  = new Color(0.55f, 0.55f, 0.55f);
    [SerializeField] Color mauNhanDuoc = new Color(1f, 0.78f, 0.25f);
    [SerializeField] Color mauDaNhan   = new Color(0.45f, 0.85f, 0.5f);

    [Header("Ảnh cho mốc Xu / Kim Cương (hai loại này không có ItemData)")]
    [Tooltip("Ảnh hiện ở ô ngày thưởng XU. Để trống thì trong Editor tự lấy Assets/UI/ani_xu1.png.")]
    [SerializeField] Sprite anhXu;
    [Tooltip("Ảnh hiện ở ô ngày thưởng KIM CƯƠNG. Để trống thì trong Editor tự lấy Assets/UI/ani_kimcuong1.png.")]
    [SerializeField] Sprite anhKimCuong;

    /// <summary>
    /// A duplicate is destroyed before subscribing, so only one panel ever handles state messages.
    /// </summary>
    void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }

        PlayerLoginReward.OnTrangThai += NhanTrangThai;

        if (mauONgay != null) mauONgay.SetActive(false);      // mẫu phải luôn ẩn — chỉ clone mới hiện
        if (btnDong != null)
        {
            btnDong.onClick.RemoveAllListeners();
            btnDong.onClick.AddListener(Close);
        }
        if (btnNhan7 != null)
        {
            btnNhan7.onClick.RemoveAllListeners();
            btnNhan7.onClick.AddListener(() => Nhan(7));
        }
        // The panel starts hidden and only Open shows it.
        if (root != null) root.SetActive(false);
    }

    void OnDestroy()
    {
        PlayerLoginReward.OnTrangThai -= NhanTrangThai;
        if (Instance == this) Instance = null;
    }

    // =========================================================
    // TỰ BẬT — và CHỈ Ở LẦN ĐẦU TIÊN VÀO GAME TRONG PHIÊN.
    // CỜ static: giữ suốt phiên, mỗi lần vào game chỉ TỰ BẬT ĐÚNG MỘT LẦN.
    static bool daTuBat;
    static bool choTuBat;      // CỜ static: đang chờ bật bảng điểm danh

    // Xóa cờ tự bật và đóng bảng
    public static void DatLaiCoTuBat()
    {
        daTuBat = false;
        choTuBat = false;
        if (Instance != null) Instance.Close();
    }

    /// <summary>
    /// This covers state that arrived before the panel was enabled, when no NhanTrangThai call
    /// reached it.
    /// </summary>
    void OnEnable()
    {
        // Nếu đã có gói tin từ trước (phòng bị gọi lại sau này) thì dùng luôn
        if (daTuBat) return;
        if (PlayerLoginReward.CoDuLieu)
        {
            var m0 = PlayerLoginReward.TrangThaiCuoi;
            if (m0.dangMo && m0.nhanDuocNgay) TuBat();
        }
    }

    void TuBat()
    {
        // While the tutorial blocks, this only records the request. BatNeuDangCho opens the panel
        // later.
        if (HuongDanUI.ChanBangTuBat) { choTuBat = true; return; }
        daTuBat = true;
        Open();
    }

    // Gọi SAU khi hướng dẫn đóng ⇒ mở bảng đang chờ
    public static void BatNeuDangCho()
    {
        // The pending flag is cleared on every path, so a second call does nothing.
        if (!choTuBat || daTuBat) { choTuBat = false; return; }   // hủy chờ
        choTuBat = false;
        if (Instance == null || !PlayerLoginReward.CoDuLieu) return;
        var m = PlayerLoginReward.TrangThaiCuoi;
        // The latest state is checked again because it may have changed while waiting.
        if (m.dangMo && m.nhanDuocNgay) { daTuBat = true; Instance.Open(); }
    }

    void NhanTrangThai(LoginRewardStateMsg m, bool vuaVaoGame)
    {
        // Chỉ BẬT khi vừa vào game và còn ngày nhận được. Từ lần sau chỉ làm MỚI khi đang mở.
        if (vuaVaoGame && m.dangMo && m.nhanDuocNgay) { TuBat(); return; }
        // Later updates only refresh a panel that is already open and never reopen it.
        if (root != null && root.activeSelf) Ve(m);
    }

    public void Open()
    {
        if (root == null) return;
        // The root must be active before Ve, because Ve returns while the root is hidden.
        root.SetActive(true);

        // This asks for fresh state, while the cached state is drawn in the meantime.
        if (PlayerLoginReward.Local != null)
            PlayerLoginReward.Local.CmdXemBang();

        if (PlayerLoginReward.CoDuLieu) Ve(PlayerLoginReward.TrangThaiCuoi);
    }

    public void Close()
    {
        if (root != null) root.SetActive(false);
    }

    void Nhan(int ngay)
    {
        if (PlayerLoginReward.Local != null)
            PlayerLoginReward.Local.CmdNhanMoc(ngay);
    }

    // =========================================================
    // VẼ — mỗi ngày một ô: Ngày / Tên món / Nút nhận
    // =========================================================
    void Ve(LoginRewardStateMsg m)
    {
        if (root == null || !root.activeSelf) return;     // đừng vẽ khi panel ẩn
        if (m.cacNgay == null) return;

        if (txtTieuDe != null) txtTieuDe.text = $"Điểm Danh Tháng {m.thang}";

        // Xóa sạch 6 ô ngày đã clone từ lần trước, TRỪ CHÍNH CÁI MẪU.
        // Không trừ thì ô mẫu bị huỷ ⇒ lần vẽ sau không còn mẫu để Instantiate.
        DonSach();

        for (int i = 0; i < m.cacNgay.Length; i++)
        {
            var s = m.cacNgay[i];

            // Day 7 goes into the fixed large slot and is never cloned.
            if (s.ngay == 7) { VeNgay7(s, m); continue; }       // ô lớn nằm ngoài

            if (luoiContent == null || mauONgay == null) continue;

            var o = Instantiate(mauONgay, luoiContent);
            o.SetActive(true);
            o.name = "Ngay_" + s.ngay;

            Dat(o.transform, "TxtNgay", $"Ngày {s.ngay}");
            Dat(o.transform, "TxtMon", s.tenMon);
            DatIcon(o.transform.Find("Icon") as RectTransform, s);

            // Only the next milestone is clickable, and only while today's claim is unused.
            bool conLuot = s.ngay == m.mocKeTiep && m.nhanDuocNgay;
            string chu = s.daNhan ? "Đã nhận"
                       : conLuot   ? "Ấn để nhận"
                       :              "Chưa tới lượt";
            Dat(o.transform, "TxtNut", chu);
            ToMau(o.transform.Find("TxtNut"), s.daNhan, conLuot);

            // The day is copied so each listener sends its own day.
            int ng = s.ngay;
            var bt = o.GetComponent<Button>();
            if (bt != null)
            {
                bt.onClick.RemoveAllListeners();
                bt.onClick.AddListener(() => Nhan(ng));
                bt.interactable = conLuot;
            }
        }
    }

    void VeNgay7(LoginRewardSlotMsg s, LoginRewardStateMsg m)
    {
        if (oNgay7 != null) oNgay7.SetActive(true);

        if (txtMon7 != null) txtMon7.text = s.tenMon;
        DatIcon(icon7 != null ? icon7.rectTransform : null, s);

        // Same rule as the small slots.
        bool conLuot = 7 == m.mocKeTiep && m.nhanDuocNgay;
        if (txtNut7 != null)
        {
            txtNut7.text  = s.daNhan ? "Đã nhận" : (conLuot ? "Ấn để nhận" : "Chưa tới lượt");
            txtNut7.color = s.daNhan ? mauDaNhan : (conLuot ? mauNhanDuoc : mauChuaToi);
        }
        if (btnNhan7 != null) btnNhan7.interactable = conLuot;
    }

    // Chỉ nhuộm màu chữ NÚT.
    void ToMau(Transform nut, bool daNhan, bool nhanDuoc)
    {
        if (nut == null) return;
        var t = nut.GetComponent<TextMeshProUGUI>();
        if (t == null) return;
        t.color = daNhan ? mauDaNhan : (nhanDuoc ? mauNhanDuoc : mauChuaToi);
    }

    static void Dat(Transform cha, string ten, string chu)
    {
        if (cha == null) return;
        var o = cha.Find(ten);
        if (o == null) return;                          // mẫu thiếu object con thì bỏ qua
        var t = o.GetComponent<TextMeshProUGUI>();
        if (t != null) t.text = chu;
    }

    void DatIcon(RectTransform o, LoginRewardSlotMsg s)
    {
        if (o == null) return;
        var img = o.GetComponent<Image>();
        if (img == null) return;

        Sprite sp = null;
        // Gold and diamonds have no ItemData, so they use the sprites set in the Inspector.
        if (s.loai == (int)LoginRewardConfig.LoaiThuong.Vang)       sp = anhXu;
        else if (s.loai == (int)LoginRewardConfig.LoaiThuong.KimCuong) sp = anhKimCuong;
        else
        {
            // Dùng ItemData.FindItem — KHÔNG dùng Resources.Load<ItemData>().
            var mon = string.IsNullOrEmpty(s.tenFileIcon) ? null : ItemData.FindItem(s.tenFileIcon);
            sp = mon != null ? mon.icon : null;
        }

        img.sprite = sp;
        img.preserveAspect = true;
        img.enabled = sp != null;       // không có ảnh thì ẩn, đừng để ô trống ngậm icon TRẮNG ĐẶC
    }

    // Huỷ 6 ô ngày đã clone từ lần trước. KHÔNG ĐỘNG VÀO MẪU ⇒ xem Ve(...)
    void DonSach()
    {
        if (luoiContent == null) return;
        for (int i = luoiContent.childCount - 1; i >= 0; i--)
        {
            var con = luoiContent.GetChild(i).gameObject;
            if (mauONgay != null && con == mauONgay) continue;
            // Destroy takes effect at the end of the frame, so the old clones stay as children
            // while this frame's new ones are added.
            Destroy(con);
        }
    }
}
