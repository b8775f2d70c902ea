using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;

/// <summary>
/// Bảng xếp hạng ngày sinh tồn.
///
/// XẾP HẠNG THEO TÀI KHOẢN, KHÔNG THEO TÊN NHÂN VẬT: một người có thể có vài
/// nhân vật, khoá theo tài khoản thì mỗi người chỉ có một dòng.
///
/// CHỐT VÒNG THEO "NGÀY GAME" CỦA ĐỒNG HỒ TRONG GAME: sang ngày game mới thì
/// trao thưởng theo hạng của ngày vừa qua rồi xoá bảng.
/// </summary>
public class SurvivalLeaderboard : MonoBehaviour
{
    public static SurvivalLeaderboard Instance { get; private set; }

    class Dong
    {
        public string ten = "";
        public int    diem;
    }

    /// <summary>taiKhoan → điểm. Khoá theo tài khoản: một người có thể có vài nhân vật.</summary>
    readonly Dictionary<string, Dong> bang
        = new Dictionary<string, Dong>(System.StringComparer.OrdinalIgnoreCase);

    int ngayDangTinh = -1;

    void Awake()
    {
        // Only one board lives at a time. A second copy destroys itself so points are never split
        // across two dictionaries.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        // Unity only keeps root objects across scene loads, so the object is detached before
        // DontDestroyOnLoad.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()  => TimeManager.OnDayChanged += KhiSangNgayMoi;
    void OnDisable() => TimeManager.OnDayChanged -= KhiSangNgayMoi;
    void OnDestroy() { if (Instance == this) Instance = null; }

    void Start()
    {
        // The day is set before loading, so the load reads the stored rows of the current game
        // day.
        ngayDangTinh = PlayerStats.GetGameAbsoluteDay();
        NapTuDatabase();   // còn điểm của vòng dang dở thì đừng mất
    }

    // ================================================================
    //                  GHI ĐIỂM — server
    // ================================================================

    /// <summary>
    /// Cộng điểm cho một tài khoản.
    /// Khoá theo TÀI KHOẢN: một người có thể có vài nhân vật, tên nhân vật
    /// chỉ để hiển thị.
    /// </summary>
    public void ServerCongDiem(string taiKhoan, string tenNhanVat, int diem)
    {
        // An empty account or a score of zero or less is ignored and never creates a row.
        if (string.IsNullOrEmpty(taiKhoan) || diem <= 0) return;
        // The day is checked first. Points earned after midnight then start the new day's board
        // instead of being counted into the board that is about to be settled.
        KiemNgay();

        if (!bang.TryGetValue(taiKhoan, out Dong d))
        {
            d = new Dong();
            bang[taiKhoan] = d;
        }
        // The display name is overwritten each time, so the row shows whichever character of the
        // account scored last.
        d.ten   = tenNhanVat;
        d.diem += diem;

        GhiXuongDatabase(taiKhoan, d);
    }

    /// <summary>Điểm trong ngày của một tài khoản, 0 nếu chưa có.</summary>
    public int DiemTrongNgay(string taiKhoan)
    {
        return bang.TryGetValue(taiKhoan, out Dong d) ? d.diem : 0;
    }

    /// <summary>Hạng trong ngày (0 nếu chưa có điểm nào).</summary>
    public int HangTrongNgay(string taiKhoan)
    {
        // Rank is the 1-based position in the sorted list. List.Sort is not stable, so accounts
        // with equal scores have no fixed order between calls.
        var danh = XepHang();
        for (int i = 0; i < danh.Count; i++)
            if (string.Equals(danh[i].Key, taiKhoan, System.StringComparison.OrdinalIgnoreCase))
                return i + 1;
        return 0;
    }

    List<KeyValuePair<string, Dong>> XepHang()
    {
        // The entries are copied before sorting so the dictionary itself is untouched. The sort
        // puts the highest score first.
        var danh = new List<KeyValuePair<string, Dong>>(bang);
        danh.Sort((a, b) => b.Value.diem.CompareTo(a.Value.diem));
        return danh;
    }

    /// <summary>Gửi 50 dòng đầu bảng cho người chơi vừa tra.</summary>
    public void ServerGuiBang(PlayerSurvival ps)
    {
        if (ps == null) return;
        KiemNgay();

        var danh = XepHang();
        // At most 50 rows are sent. With 120 accounts, ranks 1 to 50 go out.
        int n = Mathf.Min(danh.Count, 50);
        var dong = new SVDongDiemMsg[n];
        for (int i = 0; i < n; i++)
        {
            dong[i] = new SVDongDiemMsg
            {
                ten    = danh[i].Value.ten,
                diem   = danh[i].Value.diem,
                hang   = i + 1,
                conSong = true
            };
        }

        ps.ServerGuiBang(dong);
    }

    // ================================================================
    //                  CHỐT VÒNG
    // ================================================================

    // Sang ngày là chốt bảng TRƯỚC rồi mới xoá.
    void KhiSangNgayMoi(int ngay)
    {
        // The event and every score or board request share KiemNgay. Whichever sees the new day
        // first settles it, and later calls find ngayDangTinh equal and return.
        KiemNgay();
    }

    void KiemNgay()
    {
        int hienTai = PlayerStats.GetGameAbsoluteDay();
        // A day of zero or below means the game clock has not loaded yet. Rolling over on it would
        // settle and clear a board mid-day.
        if (hienTai <= 0 || hienTai == ngayDangTinh) return;

        // The order matters. The board is settled while it still holds the old day's ranks and
        // ngayDangTinh still names that day. Only then does the day change and the board clear.
        ChotBang();
        ngayDangTinh = hienTai;
        bang.Clear();
        NapTuDatabase();   // đồng hồ vừa nạp lại sau khi server mở: lấy điểm dang dở của ngày này
    }

    /// <summary>
    /// Trao xu sinh tồn và hào raldavex theo hạng của ngày game sắp chốt.
    /// Người đang trực tuyến nhận ngay; người vắng mặt được ghi nợ trong
    /// database để nhận khi vào lại.
    ///
    /// Gọi TRƯỚC bang.Clear và TRƯỚC khi ngayDangTinh đổi — hạng còn là hạng
    /// của ngày vừa qua.
    /// </summary>
    void ChotBang()
    {
        // An empty board pays nothing and leaves the stored rows untouched.
        if (bang.Count == 0) return;

        var bo = SurvivalMatchManager.Instance;
        // Without the match manager or the database nothing is paid, and the day's stored rows are
        // not deleted.
        if (bo == null || DatabaseManager.Instance == null) return;

        var danh = XepHang();
        for (int i = 0; i < danh.Count; i++)
        {
            int hang = i + 1;
            int xu = XuTheoHang(bo, hang);
            ItemData hq = bo.HaoRaldavexTheoHang(hang);
            // Days only count when a reward item exists for this rank.
            int soNgay = hq != null ? bo.SoNgayHaoRaldavex(hang) : 0;

            if (xu > 0 || soNgay > 0)
            {
                string taiKhoan = danh[i].Key;
                PlayerSurvival ps = PlayerSurvival.Tim(taiKhoan);
                PlayerStats st = ps != null ? ps.GetComponent<PlayerStats>() : null;
                // A player found online is paid directly. Anyone else gets coins and items
                // recorded in the database for their next login.
                if (st != null)
                {
                    if (xu > 0) CongXu(st, xu);
                    // If the item cannot be handed over (full backpack or an expiry day that is
                    // already past), it is recorded as a debt instead. When there was no item to
                    // give, TraoHaoRaldavex returns true, so no debt is written.
                    if (!TraoHaoRaldavex(st, hq, soNgay, out string bao) && soNgay > 0)
                        DatabaseManager.Instance.GhiNoHaoRaldavexSinhTon(taiKhoan, hq.name, soNgay);
                    ps.ServerBao($"Sương Quên — bạn xếp hạng {hang} ngày hôm qua, nhận {xu:N0} xu!{bao}");
                }
                else
                {
                    if (xu > 0) DatabaseManager.Instance.CongXuSinhTonChoNhan(taiKhoan, xu);
                    if (soNgay > 0) DatabaseManager.Instance.GhiNoHaoRaldavexSinhTon(taiKhoan, hq.name, soNgay);
                }
            }
        }

        // Stored rows are deleted only after every rank is paid, using the day just settled.
        DatabaseManager.Instance.XoaBangSinhTonNgay(ngayDangTinh);
        Debug.Log($"[SinhTon] Đã chốt bảng xếp hạng ngày game {ngayDangTinh} cho {danh.Count} người.");
    }

    int XuTheoHang(SurvivalMatchManager bo, int hang)
    {
        // Example: rank 5 gets xuHang4Den10, rank 25 gets xuHang11Den30, and rank 31 or lower gets
        // xuThamGia.
        if (hang == 1)  return bo.xuHangNhat;
        if (hang == 2)  return bo.xuHangNhi;
        if (hang == 3)  return bo.xuHangBa;
        if (hang <= 10) return bo.xuHang4Den10;
        if (hang <= 30) return bo.xuHang11Den30;
        return bo.xuThamGia;
    }

    bool TraoHaoRaldavex(PlayerStats st, ItemData hq, int soNgay, out string bao)
    {
        bao = "";
        // Nothing to give counts as success, so callers write no debt for it.
        if (st == null || hq == null || soNgay <= 0) return true;

        int hetHan = PlayerStats.CalcExpireAbsDay(soNgay);
        // An expiry day of zero or below is reported as failure, so the caller keeps the reward as
        // a debt.
        if (hetHan <= 0) return false; // hết hạn ngay lập tức: coi như không trao được

        if (!st.ServerThemDoCoHan(hq, hetHan))
        {
            bao = $"\nBa lô đầy nên chưa nhận được {hq.itemName} — dọn chỗ rồi vào lại là có.";
            return false;
        }

        bao = $"\nKèm {hq.itemName}, dùng được {soNgay} ngày trong game.";
        return true;
    }

    /// <summary>
    /// Trao phần thưởng còn giữ (hào raldavex và xu) cho một tài khoản đang
    /// trực tuyến. Hào raldavex chưa trao được thì ghi nợ lại.
    /// </summary>
    public void ServerTraXuChoNhan(string taiKhoan, PlayerStats st)
    {
        if (st == null || DatabaseManager.Instance == null) return;

        string theoDoi;
        int soNgay;
        // The debt is removed from the database by this call. A grant that fails has to write it
        // back, or it would be lost.
        DatabaseManager.Instance.LayVaXoaNoHaoRaldavexSinhTon(taiKhoan, out theoDoi, out soNgay);
        if (!string.IsNullOrEmpty(theoDoi) && soNgay > 0)
        {
            ItemData buoc = ItemData.FindItem(theoDoi);
            if (!TraoHaoRaldavex(st, buoc, soNgay, out string bao) && buoc != null)
                DatabaseManager.Instance.GhiNoHaoRaldavexSinhTon(taiKhoan, buoc.name, soNgay);
            if (!string.IsNullOrEmpty(bao))
            {
                var q = PlayerSurvival.Tim(taiKhoan);
                if (q != null) q.ServerBao("Sương Quên — phần thưởng còn giữ cho bạn:" + bao);
            }
        }

        // Coins are paid after the item. The coin message is only sent when there is a positive
        // amount.
        int xu = DatabaseManager.Instance.LayVaXoaXuSinhTon(taiKhoan);
        if (xu <= 0) return;

        CongXu(st, xu);
        st.TargetNotifyClient(st.Owner,
            $"Sương Quên — nhận {xu:N0} xu tiền thưởng xếp hạng!");
    }

    static void CongXu(PlayerStats st, int xu)
    {
        // Không cộng vượt trần của int.
        long room = 2147483647L - st.coins.Value;
        int xuThem = (int)System.Math.Max(0L, System.Math.Min((long)xu, room));
        if (xuThem <= 0) return;

        st.AddCoins(xuThem);
        st.SaveToDatabase();
    }

    // ================================================================
    //                      LƯU XUỐNG DB
    // ================================================================

    void GhiXuongDatabase(string taiKhoan, Dong d)
    {
        // Scores are stored under ngayDangTinh. Without a database the write is skipped and the
        // score lives only in memory.
        DatabaseManager.Instance?.LuuDiemSinhTon(taiKhoan, ngayDangTinh, d.ten, d.diem);
    }

    /// <summary>
    /// Nạp lại bảng của vòng CHƯA CHỐT sau khi server start lại.
    /// </summary>
    void NapTuDatabase()
    {
        if (DatabaseManager.Instance == null) return;

        // This replaces the whole in-memory board with the stored rows of ngayDangTinh.
        bang.Clear();
        foreach (var kv in DatabaseManager.Instance.NapDiemSinhTon(ngayDangTinh))
            bang[kv.Key] = new Dong { ten = kv.Value.Key, diem = kv.Value.Value };

        if (bang.Count > 0)
            Debug.Log($"[SinhTon] Nạp lại bảng ngày game {ngayDangTinh}: {bang.Count} người.");
    }
}

/// <summary>
/// Núm chỉnh màu và độ đậm bóng tối vòng sinh tồn — tạo từ menu
/// Create ▸ NongTrai ▸ Suong Quen ▸ Bang chinh hinh anh,
/// rồi để ĐÚNG trong Resources/ với chính tên file này dưới đây.
/// </summary>
[CreateAssetMenu(fileName = "SurvivalLook", menuName = "NongTrai/Suong Quen/Bang chinh hinh anh", order = 1)]
public class SurvivalLookAsset : ScriptableObject
{
    public const string TEN_TRONG_RESOURCES = "SurvivalLook";

    [Tooltip("Vẽ thêm đường viền mảnh bên trong khói.\n\nMẶC ĐỊNH TẮT vì chỉ khói không thì nhìn đẹp hơn. Bật lên nếu bạn thấy khó căn ranh giới lúc chạy vào bo — khói thì mép nhoè, đường viền cho biết mép chính xác.")]
    public bool veDuongVien;

    static SurvivalLookAsset dangDung;
    static bool daTim;

    /// <summary>
    /// Lấy bảng đang dùng. Không có file thì trả <b>bản mặc định sẵn trong
    /// script</b> — máy chưa có file vẫn rơi về đúng giá trị thiết kế.
    /// </summary>
    public static SurvivalLookAsset Lay()
    {
        if (daTim && dangDung != null) return dangDung;
        daTim = true;
        dangDung = Resources.Load<SurvivalLookAsset>(TEN_TRONG_RESOURCES);
        if (dangDung == null) dangDung = CreateInstance<SurvivalLookAsset>();
        return dangDung;
    }

    /// <summary>Quên cái đã lưu để lần sau đọc lại.</summary>
    public static void NapLai() { daTim = false; dangDung = null; }

    [Header("Bóng tối")]
    [Tooltip("Tắt là bản đồ sáng bình thường như trước, không cần sửa code.")]
    public bool batBongToi = true;
    [Tooltip("Độ sáng nền khắp bản đồ. 0 = đen kịt. Thấy ngộp quá thì tăng lên 0.2-0.25.")]
    [Range(0f, 0.6f)] public float sangNen = 0.2f;

    [Header("Tầm nhìn")]
    [Tooltip("Góc quạt nhìn thấy, tính bằng độ. Rộng hơn thì dễ chơi hơn.")]
    [Range(20f, 180f)] public float gocNhin = 70f;
    [Tooltip("Quạt soi xa bao nhiêu đơn vị.")]
    [Range(2f, 20f)] public float tamNhin = 9.5f;
    [Tooltip("Quầng sáng nhỏ quanh chân, để không mù hẳn phía sau lưng.")]
    [Range(0.5f, 8f)] public float tamQuanhChan = 3.2f;
    [Tooltip("Đèn Soi bật thì sáng 360 độ trong bán kính này.")]
    [Range(3f, 25f)] public float tamDenSoi = 12f;

    [Header("Cảm giác đòn đánh")]
    [Tooltip("Tắt là bỏ hết nháy trắng, khựng hình và rung camera. Dùng khi muốn so sánh trước/sau, hoặc nếu ai đó thấy chóng mặt.")]
    public bool batCamGiacDon = true;
    [Tooltip("Màu nháy lên khi trúng đòn.")]
    public Color mauNhayTrung = new Color(1f, 0.95f, 0.95f);
    [Tooltip("Đòn nhẹ thì khựng hình bấy nhiêu giây.")]
    [Range(0f, 0.2f)] public float giayKhungNhe = 0.035f;
    [Tooltip("Đòn nặng hoặc chí mạng thì khựng bấy nhiêu giây.\n\nĐừng để quá 0.12: đây chỉ đóng băng hoạt ảnh của kẻ trúng, nhưng người đó VẪN đang chạy trên server — khựng lâu là hình trượt xa khỏi vị trí thật.")]
    [Range(0f, 0.2f)] public float giayKhungNang = 0.085f;
    [Tooltip("Độ rung camera. 0 là tắt hẳn rung, các thứ khác vẫn còn.")]
    [Range(0f, 2f)] public float doRung = 1f;

    [Header("Camera")]
    [Tooltip("Khoá tầm nhìn camera ở mức này suốt trận.\n\nNông trại cho người chơi tự chỉnh bằng thanh trượt trong Cài đặt, nhưng ở đây thì không nên: ai kéo xa nhất sẽ thấy địch trước, thành lợi thế mua bằng thao tác chứ không phải bằng kỹ năng. Ra khỏi trận là trả lại đúng mức họ đã đặt.")]
    [Range(3f, 14f)] public float coCamera = 8.5f;

    [Header("Màu ba cây gậy phép")]
    [Tooltip("Lõi ngọn lửa, chỗ sát tay cầm. Để vàng sáng thì lửa mới ra chất lửa.")]
    public Color mauLuaLoi = new Color(1f, 0.86f, 0.32f);
    [Tooltip("Đầu ngọn lửa, chỗ xa nhất. Đỏ.")]
    public Color mauLuaNgon = new Color(0.95f, 0.18f, 0.07f);
    [Tooltip("Gậy Băng — xanh dương.")]
    public Color mauBang = new Color(0.28f, 0.58f, 1f);
    [Tooltip("Gậy Sét — vàng.")]
    public Color mauSet = new Color(1f, 0.88f, 0.22f);

    [Header("Khói vòng bo")]
    [Tooltip("Màu khói độc bao quanh vùng an toàn.")]
    public Color mauKhoi = new Color(0.72f, 0.35f, 1f);
    [Tooltip("Bao nhiêu hạt khói trên mỗi đơn vị chu vi. Cao là dày, thấp là loãng.")]
    [Range(0.2f, 6f)] public float hatMoiDonVi = 1.6f;
    [Tooltip("Trần số hạt mỗi giây — chốt chặn cho máy yếu. Giật thì hạ số này xuống.")]
    [Range(40f, 600f)] public float tranHat = 260f;
}
