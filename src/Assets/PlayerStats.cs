using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Trạng thái của người chơi: máu, cấp độ, kinh nghiệm, tiền tệ, và các chỉ số sẽ được
/// đồng bộ giữa các client qua FishNet (SyncVar).
///
/// Hiện tại đã hỗ trợ đồng bộ:
///   - Máu (currentHealth)
///   - Cấp độ (currentLevel)
///   - Kinh nghiệm (currentXP)
///   - Tên người chơi (playerName)
///   - Xu và Kim cương (coins, diamonds)
///
/// Để đồng bộ thêm stat nào (Năng lượng, Điểm tội ác, Uy tín...), chỉ cần
/// thêm một field `SyncVar<T>` mới và viết SetXxx() theo pattern bên dưới.
/// </summary>
public partial class PlayerStats : NetworkBehaviour
{
    // HDV Trẻ — thời điểm lần cuối dẫn client của mình (không cần qua server, anti-spam cục bộ)
    [NonSerialized] readonly Dictionary<string, float> hdvTreuLanCuoi = new Dictionary<string, float>();

    // Viên: hiển thị + tăng chỉ số — owner toggle, server rebroadcast
    public readonly SyncVar<byte> syncVien = new SyncVar<byte>();
    public readonly SyncVar<bool> syncAoCauVong = new SyncVar<bool>();
    int hdBuoc = HuongDanConfig.MOC_XONG;

    // ── KẺ RÌNH (server-authoritative, tồn tại xuyên map chuyển scene) ────────
    public readonly SyncVar<string> kdNguoiAy = new SyncVar<string>("");
    public readonly SyncVar<byte> kdLoai = new SyncVar<byte>(); // 0 giả, 1 thật
    public readonly SyncVar<int> kdNgay = new SyncVar<int>();
    public readonly SyncVar<bool> kdDaLe = new SyncVar<bool>();
    public readonly SyncVar<bool> kdDeoDanhHieu = new SyncVar<bool>();
    public readonly SyncVar<bool> kdLaNu = new SyncVar<bool>();
    // Client suy: người ấy có đang online? cùng map? vị trí tương đối?
    public readonly SyncVar<bool> kdNguoiAyOnline = new SyncVar<bool>();
    public readonly SyncVar<string> kdMapNguoiAy = new SyncVar<string>("");
    public readonly SyncVar<Vector2> kdViTriNguoiAy = new SyncVar<Vector2>();
    public readonly SyncVar<string> kdTheoSau = new SyncVar<string>("");
    public readonly SyncVar<byte> kdKieuTheo = new SyncVar<byte>();

    // ── NHIỆM VỤ (server-authoritative) ───────────────────────────────────
    public readonly SyncVar<bool> nvDaNhanKhan = new SyncVar<bool>();
    // Client-only state — không nằm trong SyncVar
    [NonSerialized] readonly List<int> nvKbbLs = new List<int>();
    [NonSerialized] int nvLatDau = -1;

    /// <summary>
    /// This is a plain field, not a SyncVar, so a value set on one peer is not replicated.
    /// </summary>
    [Header("Tài khoản MySQL")]
    public string accountUsername = "";

    [Header("Chỉ số Sinh mệnh (Health)")]
    public readonly SyncVar<float> syncMaxHealth = new SyncVar<float>(100f);
    /// <summary>
    /// This starts equal to the syncMaxHealth default, so a fresh player begins at full health: 100
    /// of 100.
    /// </summary>
    public readonly SyncVar<float> currentHealth = new SyncVar<float>(100f);

    [Header("Cấp độ & Kinh nghiệm (XP)")]
    public int maxLevel = 100;
    public readonly SyncVar<int> currentLevel = new SyncVar<int>(1);
    public readonly SyncVar<float> currentXP = new SyncVar<float>(0f);
    /// <summary>
    /// This is a plain field, not a SyncVar, so a change here is not sent to other peers, unlike
    /// currentLevel and currentXP.
    /// </summary>
    public float xpToNextLevel = 100f;

    [Header("Kim cương (Diamonds)")]
    public readonly SyncVar<int> diamonds = new SyncVar<int>(0);

    [Header("Xu (Coins)")]
    public readonly SyncVar<int> coins = new SyncVar<int>(0);

    [Header("Tên người chơi")]
    public readonly SyncVar<string> playerName = new SyncVar<string>("Farmer"); // Cần thiết cho Toast

    [Header("Trang Bị đang đeo (Wing/Title/Aura/Outfit/Special)")]
    // Lưu ID của trang bị (hiện tại slot Title dùng, 5 slot tương lai)
    public readonly SyncVar<string> equippedTitleId = new SyncVar<string>("");
    public readonly SyncVar<string> equippedWingId = new SyncVar<string>("");
    public readonly SyncVar<string> equippedAuraId = new SyncVar<string>("");
    public readonly SyncVar<string> equippedOutfitId = new SyncVar<string>("");
    public readonly SyncVar<string> equippedSpecialId = new SyncVar<string>("");
    // Tier set đồ Sân Bóng (0 = chưa từng sưu tầm đủ 1 set; Bạc/Vàng/Kim cương) —
    // dùng để chọn hình mặc outfit trên người khi đang ở khu vực Sân Bóng.
    public readonly SyncVar<int> equipSetTier = new SyncVar<int>();

    [Header("Điểm Tội Ác (Crime)")]
    public readonly SyncVar<int> crimePoints = new SyncVar<int>(0);
    public readonly SyncVar<bool> isImprisoned = new SyncVar<bool>(false);
    [Tooltip("Điểm tội ác tối đa — chạm mốc này là bị bắt giam")]
    public int maxCrimePoints = 100;

    [Header("Dữ liệu Minigame")]
    public readonly SyncVar<string> minigameDataRaw = new SyncVar<string>("", new SyncTypeSettings(ReadPermission.OwnerOnly));

    [Header("Dữ liệu tạm của Client gửi lên Server")]
    [SerializeField] public string serverInventoryJson = "";
    [SerializeField] string serverSkillJson = "";

    // ── Chống spam nạp kho: gọi CmdXinNapKho 2 lần dồn → server nạp 2 lần = nhân đôi gọi gì cũng có
    [NonSerialized] float lanXinNapKhoCuoi = -99f;

    /// <summary>
    /// This is public but not a SyncVar, so its contents stay on the peer that changes them.
    /// </summary>
    [NonSerialized] public HashSet<DaDacBiet> daDacBietDangDeo = new HashSet<DaDacBiet>();
    [NonSerialized] public int anKeNgay = -1;
    [NonSerialized] public float anKeLanCuoi = -999f;
    readonly Dictionary<int, float> hieuUngLanCuoi = new Dictionary<int, float>();

    // Giữ mốc thành tựu: không tụt khỏi mốc đã đạt. Non-serialized: không cần sang client.
    [NonSerialized] readonly Dictionary<LoaiThanhTuu, ThanhTuuMuc> mucThanhTuu = new Dictionary<LoaiThanhTuu, ThanhTuuMuc>();

    // ── Ngoại hình từ Điểm giao lưu (server-authoritative) ──────────────────
    // Quần áo grid + tóc + mắt + trang sức. Không liên quan thuộc tính chiến đấu.
    [NonSerialized] float lanXinNgoaiHinh = -99f;

    // ── HỆ THUỐC (server-authoritative, tồn xuyên map) ──────────────────────
    [NonSerialized] public Dictionary<LoaiThuoc, long> hanThuoc = new Dictionary<LoaiThuoc, long>();
    /// <summary>
    /// This is kept apart from hanThuoc, so the two maps on the same peer can hold different expiry
    /// values for the same LoaiThuoc.
    /// </summary>
    [NonSerialized] public Dictionary<LoaiThuoc, long> hanThuocClient = new Dictionary<LoaiThuoc, long>();

    // ── HIỆU ỨNG TRẠNG THÁI (server đặt, client áp) ──────────────────────────
    public readonly SyncVar<bool> gsCamTuyet = new SyncVar<bool>();
    public readonly SyncVar<bool> hwBiNgo = new SyncVar<bool>();

    public readonly SyncVar<int> vaoMapId = new SyncVar<int>(0);
    [NonSerialized] public string moTalnetixVienClient = "";

    // ── TƯỚC CÒ ─────────────────────────────────────────────────────────────
    public readonly SyncVar<bool> tcCamCo = new SyncVar<bool>();

    public readonly SyncVar<int> ttTho = new SyncVar<int>();
    public readonly SyncVar<int> ttHet = new SyncVar<int>();

    /// <summary>
    /// These arrays are static and can be reassigned, so one pair serves all players in the
    /// process. Both start empty, so any lookup finds nothing until they are assigned.
    /// </summary>
    public static int[] TcKhoIds = new int[0];
    public static int[] TcKhoSo = new int[0];

    public readonly SyncVar<int> rubyTc = new SyncVar<int>();

    // ── HIỆU ỨNG NGOẠI HIỆN ──────────────────────────────────────────────────
    public readonly SyncVar<int> dauChanId = new SyncVar<int>();
    public readonly SyncVar<int> khungChatId = new SyncVar<int>();
    public readonly SyncVar<int> tenHieuUngId = new SyncVar<int>();

    // ── SƯU TẦM HIỆU ỨNG ─────────────────────────────────────────────────────
    public readonly SyncVar<int> suuTamCap = new SyncVar<int>();
    [NonSerialized] public string suuTamDaHocClient = "";

    public readonly SyncVar<string> thuCuoiId = new SyncVar<string>("");

    // ── THÚ CƯỚI ──────────────────────────────────────────────────────────────
    public readonly SyncVar<bool> dangCuoi = new SyncVar<bool>();
    public readonly SyncVar<float> thuCuoiTocDo = new SyncVar<float>();

    // ── CÂY BÓNG BAY ─────────────────────────────────────────────────────────
    public readonly SyncVar<string> bongBayId = new SyncVar<string>("");
    public readonly SyncVar<bool> dangCamBong = new SyncVar<bool>();

    public readonly SyncVar<int> thuCuoiMau = new SyncVar<int>();
    public readonly SyncVar<int> bongBayMauDay = new SyncVar<int>();

    /// <summary>
    /// This list is static, so every PlayerStats instance in the process shares one copy, including
    /// on a host running both server and client. It outlives any single player object.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Action> viecKhoHoan = new System.Collections.Generic.List<System.Action>();

    /// <summary>
    /// Khu vực TUYỆT ĐỐI không trừ thể lực: Sinh Tồn (nơi xuất hiện ban đầu / Valhalla),
    /// map thi đấu bóng, phòng thử ngoại hình. Ngủ ở đây không tốn 1 thể lực.
    /// </summary>
    public static readonly string[] MAP_KHONG_DIEN = { "SinhTon", "SanBong", "SuongQuen_PhongThu", "UIScene" };

    /// <summary>
    /// Being static readonly fixes only the array reference; its three elements can still be
    /// overwritten.
    /// </summary>
    private static readonly ItemData.LoaiSuuTam[] BA_LOAI = {
        ItemData.LoaiSuuTam.DauChan, ItemData.LoaiSuuTam.KhungChat, ItemData.LoaiSuuTam.Ten };
}
