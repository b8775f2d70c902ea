using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Sự kiện Giỗ Tổ Hùng Vương — hội thế giới chia 2 phe.
///
/// Phần lõi phía máy chủ: trạng thái, phe, bảng dâng theo ngày, chốt trận và
/// gửi rương qua thư, công thêm cho phe ít người, chat cả server.
/// </summary>
public static class GioTo
{
    /// <summary>Trạng thái 0 tắt, 1 đang chạy.</summary>
    private static int trangThai = 0;

    /// <summary>Đã nạp trạng thái chưa.</summary>
    private static bool daNap = false;

    /// <summary>
    /// Round id, set to the Unix second the round was enabled; zero or less means no round, and
    /// player lookups and rankings return nothing.
    /// </summary>
    public static long Dot { get; private set; }

    /// <summary>
    /// Unix second when the round ends; extending moves it forward by whole days.
    /// </summary>
    public static long KetThuc { get; private set; }

    /// <summary>Ngày hội (ngày Việt Nam) đang tính bảng dâng.</summary>
    public static int NgayDau { get; private set; }

    /// <summary>
    /// The state can still be 1 after KetThuc has passed; that means expired but not yet settled,
    /// and this reads false.
    /// </summary>
    public static bool DangChay => daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix();

    /// <summary>Số người mỗi phe — nạp lúc đầu đợt và đếm thêm khi có người chọn phe.</summary>
    public static readonly int[] SoNguoi = new int[3];

    /// <summary>Số người MỖI PHE có dâng trong ngày — dùng tính trung bình ra ai mạnh.</summary>
    public static readonly int[] NguoiDang = new int[3];

    /// <summary>
    /// Today's offerings per faction, indexed by faction number 1 or 2; cleared at each day change.
    /// </summary>
    public static readonly long[] Tong = new long[3];

    private const string MA = "gioto";

    /// <summary>Sau mấy giây đổi ngày mới chốt ngày cũ (phòng đồng hồ hơi lệch).</summary>
    private const long CHO_CHOT_GIAY = 30L;

    /// <summary>
    /// Keyed by account name ignoring case, so logins that differ only in case share one entry;
    /// cleared on a new round and on close.
    /// </summary>
    private static readonly Dictionary<string, Nguoi> nguoi =
        new Dictionary<string, Nguoi>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bảng xếp hạng của TỪNG phe — nhớ tạm 30 giây trong cùng một ngày.</summary>
    private static readonly List<DatabaseManager.SuKienDongTop>[] topNho =
        { new List<DatabaseManager.SuKienDongTop>(), new List<DatabaseManager.SuKienDongTop>(), new List<DatabaseManager.SuKienDongTop>() };

    /// <summary>
    /// Unscaled-time expiry of each faction's cached ranking; setting it to 0 forces the next
    /// Top100 call to reread.
    /// </summary>
    private static readonly float[] topHan = new float[3];
    /// <summary>
    /// Day the cached ranking belongs to, so a cache is never reused across a day change.
    /// </summary>
    private static readonly int[] topNgay = new int[3];

    /// <summary>Kết quả ngày trước: 0 chưa có, 1 Sơn Tinh, 2 Thủy Tinh, 3 hoà.</summary>
    public static int KetQuaTruoc { get; private set; }

    /// <summary>
    /// phe 0 means no faction chosen yet; Luu writes nothing for such a player.
    /// </summary>
    public class Nguoi
    {
        public int phe;
        public DatabaseManager.SuKienNguoiDb d;
    }

    /// <summary>
    /// Nạp trạng thái từ cơ sở dữ liệu một lần và tạo đối tượng chạy nhịp.
    /// </summary>
    public static void DamBao()
    {
        // Returns without setting daNap when the database is not ready, so a later call retries;
        // once loaded, the ticker object is created only once.
        if (daNap || DatabaseManager.Instance == null)
            return;
        daNap = true;
        var tt = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (tt.co)
        {
            Dot = tt.dot;
            KetThuc = tt.ketThuc;
            trangThai = tt.trangThai;
            // The current battle day is stored in the tongLoc field of the shared event state
            // record.
            NgayDau = (int)tt.tongLoc;
        }

        if (trangThai == 1)
        {
            // A running state with no stored day falls back to today.
            if (NgayDau <= 0)
                NgayDau = GioToConfig.HomNay();
            // Sự kiện đã bật từ trước: nạp lại số liệu của hôm nay.
            DatabaseManager.Instance.GtThongKe(Dot, GioToConfig.HomNay(), SoNguoi, NguoiDang, Tong);
        }

        // Survives scene loads so the ticking continues.
        var go = new GameObject("[GioToServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<GioToServer>();
        Debug.Log($"[Giỗ Tổ] Nạp trạng thái: chạy={trangThai == 1}, đợt={Dot}, hết={KetThuc}, "
                  + $"ngày đấu={NgayDau}, Sơn {SoNguoi[1]} · Thủy {SoNguoi[2]}");
    }

    public static Nguoi LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)
                      || DatabaseManager.Instance == null || Dot <= 0)
            return null;
        // A cache hit refreshes the display name, since mail and rankings use it.
        if (nguoi.TryGetValue(p.accountUsername, out Nguoi n))
        {
            n.d.ten = p.playerName.Value;
            return n;
        }

        var d = DatabaseManager.Instance.GtDocNguoi(Dot, p.accountUsername, out int phe);
        if (d == null)
            return null;
        d.ten = p.playerName.Value;
        n = new Nguoi { phe = phe, d = d };
        // Only successful loads are cached; a null result is retried on the next call.
        nguoi[p.accountUsername] = n;
        return n;
    }

    public static void Luu(Nguoi n)
    {
        if (n == null || n.phe == 0 || DatabaseManager.Instance == null)
            return;
        DatabaseManager.Instance.SuKienGhiNguoi(GioToConfig.MaPhe(n.phe), Dot, n.d, false);
    }

    /// <summary>Lễ vật dâng trong NGÀY HÔM NAY — sang ngày mới thì hiện 0.</summary>
    public static int DangHomNay(Nguoi n)
    {
        // loc only counts for day ngayHai; a stale day reads as 0 without rewriting the record.
        if (n == null || n.d.ngayHai != GioToConfig.HomNay())
            return 0;
        return n.d.loc;
    }

    /// <summary>Chọn phe cho người chơi, đặt lại lễ vật của người đó.</summary>
    public static void ChonPhe(Nguoi n, int phe)
    {
        n.phe = phe;
        n.d.diem = 0;
        n.d.loc = 0;
        n.d.ngayHai = 0;
        SoNguoi[phe]++;
        DatabaseManager.Instance.SuKienGhiNguoi(GioToConfig.MaPhe(phe), Dot, n.d, true);
    }

    /// <summary>Cộng lễ vật dâng hôm nay cho người chơi và cho phe của người đó.</summary>
    public static void CongDang(Nguoi n, int so)
    {
        int homNay = GioToConfig.HomNay();
        // The first offering on a new day drops yesterday's amount before adding.
        if (n.d.ngayHai != homNay)
        {
            n.d.ngayHai = homNay;
            n.d.loc = 0;
        }

        // loc is 0 only before this player's first offering today, so each player is counted once
        // per day in NguoiDang.
        if (n.d.loc == 0)
            NguoiDang[n.phe]++;
        n.d.loc += so;
        Tong[n.phe] += so;
        Luu(n);
        // Forces this faction's ranking to be reread on the next request.
        topHan[n.phe] = 0f;
    }

    /// <summary>
    /// Hệ số công thêm cho phe ít người hơn: tỉ lệ người của phe càng thấp thì
    /// hệ số càng cao.
    /// </summary>
    public static float HeSoRoi(int phe)
    {
        var cfg = GioToConfig.Lay();
        // Members of both factions combined; below the configured minimum there is no bonus.
        int chet = SoNguoi[1] + SoNguoi[2];
        if (phe <= 0 || chet < cfg.nguoiToiThieuDeCong)
            return 1f;
        float ty = (float)SoNguoi[phe] / chet;

        // The smaller threshold is tested first so the stronger tier wins. With 30 of 100 members
        // (ty 0.3), thresholds 0.25 and 0.4 give 1 + congPheIt1.
        if (ty < cfg.tiLePheIt2)
            return 1f + cfg.congPheIt2;
        if (ty < cfg.tiLePheIt1)
            return 1f + cfg.congPheIt1;
        return 1f;
    }

    /// <summary>Lễ vật hôm nay trung bình trên mỗi người dâng của phe.</summary>
    public static float TrungBinh(int phe)
    {
        // No giver today gives 0 instead of dividing by zero.
        if (NguoiDang[phe] <= 0)
            return 0f;
        return (float)Tong[phe] / NguoiDang[phe];
    }

    /// <summary>100 người dâng nhiều nhất của phe TRONG NGÀY HÔM NAY, nhớ tạm 30 giây.</summary>
    public static List<DatabaseManager.SuKienDongTop> Top100(int phe)
    {
        // Slot 0's list is never filled, so invalid requests get an empty list.
        if (phe < 1 || phe > 2 || DatabaseManager.Instance == null || Dot <= 0)
            return topNho[0];
        int hom = GioToConfig.HomNay();
        if (Time.unscaledTime < topHan[phe] && topNgay[phe] == hom)
            return topNho[phe];
        topHan[phe] = Time.unscaledTime + 30f;
        topNgay[phe] = hom;
        topNho[phe] = DatabaseManager.Instance.GtDocTopNgay(GioToConfig.MaPhe(phe), Dot, hom, 100);
        return topNho[phe];
    }

    /// <summary>
    /// Admin bật sự kiện Giỗ Tổ trong số ngày cho trước. Trả thông báo.
    /// </summary>
    public static string AdminBat(int soNgay)
    {
        DamBao();
        // An expired but unsettled round reads as not running and passes this check.
        if (DangChay)
            return "Sự kiện Giỗ Tổ đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        // Each of these events uses the same NPC spot, so any running one blocks this start.
        SuKienTet.DamBao();
        SuKienHoa.DamBao();
        if (SuKienTet.DangChay)
            return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay)
            return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        TraoCo.DamBao();
        if (TraoCo.DangChay)
            return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        CuaKenh.DamBao();
        if (CuaKenh.DangChay)
            return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        TrungThu.DamBao();
        if (TrungThu.DangChay)
            return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        Halloween.DamBao();
        if (Halloween.DangChay)
            return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";
        GiangSinh.DamBao();
        if (GiangSinh.DangChay)
            return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";

        // Settles the expired round first so its last day still gets chests before everything is
        // reset.
        if (trangThai == 1)
            ChotSuKien();

        var cfg = GioToConfig.Lay();
        // Zero or negative uses the config default; larger requests are capped at 120 days.
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cfg.soNgayMacDinh;

        long dot = SuKienTetConfig.BayGioUnix();
        Dot = dot;
        // 7 days gives KetThuc = dot + 604800.
        KetThuc = dot + soNgay * 86400L;
        NgayDau = GioToConfig.HomNay();
        trangThai = 1;
        KetQuaTruoc = 0;
        nguoi.Clear();
        for (int phe = 0; phe < 3; phe++)
        {
            SoNguoi[phe] = 0;
            NguoiDang[phe] = 0;
            Tong[phe] = 0;
            topNho[phe].Clear();
            topHan[phe] = 0f;
        }

        GioToServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, NgayDau, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi(
            $"Cụ Thủ Từ đã mở hội Giỗ Tổ Hùng Vương ở {SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)}, "
            + $"kéo dài {soNgay} ngày! Chọn phe Sơn Tinh (làm ruộng, đào mỏ) "
            + "hay Thủy Tinh (câu cá), dâng lễ vật — 0 giờ mỗi ngày phe nào mạnh hơn thắng, "
            + "rương theo hạng gửi qua thư!");
        return $"Đã BẬT sự kiện Giỗ Tổ {soNgay} ngày.";
    }

    /// <summary>Gia hạn sự kiện đang chạy thêm số ngày cho trước.</summary>
    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay)
            return "Sự kiện Giỗ Tổ không chạy, không gia hạn được.";
        // Only a running round can be extended, by 1 to 60 days; 3 days adds 259200 seconds.
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        GioToServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, NgayDau, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Hội Giỗ Tổ được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    /// <summary>Kết thúc sự kiện Giỗ Tổ ngay, trả thông báo cho admin.</summary>
    public static string AdminKetThuc()
    {
        DamBao();
        if (trangThai != 1)
            return "Sự kiện Giỗ Tổ không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Giỗ Tổ (trận hôm nay đã chốt, rương đã gửi thư).";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay)
        {
            if (trangThai != 1)
                return "Sự kiện Giỗ Tổ đang TẮT.";
            return "Sự kiện Giỗ Tổ đã hết giờ, đang chờ chốt.";
        }

        // 90000 seconds left shows as 1 day 1 hour.
        long conLai = KetThuc - SuKienTetConfig.BayGioUnix();
        return $"Giỗ Tổ · còn {conLai / 86400} ngày {conLai % 86400 / 3600} giờ · "
               + $"Sơn Tinh {SoNguoi[1]} người (hôm nay {NguoiDang[1]} dâng {Tong[1]:N0}) · "
               + $"Thủy Tinh {SoNguoi[2]} người (hôm nay {NguoiDang[2]} dâng {Tong[2]:N0})";
    }

    /// <summary>
    /// Chốt một ngày đã qua: so trung bình lễ vật của hai phe, gửi rương theo
    /// hạng qua thư và báo kết quả cho cả server.
    /// </summary>
    private static void ChotNgay(int ngay)
    {
        var db = DatabaseManager.Instance;
        if (db == null || ngay <= 0)
            return;
        var cfg = GioToConfig.Lay();

        int[] soNguoi = new int[3], soDang = new int[3];
        long[] tong = new long[3];
        // Figures come from the database for that day, not from the in-memory arrays; if the read
        // fails, nothing is sent and KetQuaTruoc keeps its old value.
        if (!db.GtThongKe(Dot, ngay, soNguoi, soDang, tong))
            return;

        // Đấu TRUNG BÌNH lễ vật trên mỗi người dâng, không cộng tổng, để phe
        // đông người hơn không tự động thắng.
        float tbSon = soDang[1] > 0 ? (float)tong[1] / soDang[1] : 0f;
        float tbThuy = soDang[2] > 0 ? (float)tong[2] / soDang[2] : 0f;

        // With no giver on either side there is no result, no chest and no announcement.
        if (soDang[1] == 0 && soDang[2] == 0)
        {
            KetQuaTruoc = 0;
            return;
        }

        // Hai trung bình gần như bằng nhau thì tính hoà.
        float chenh = Mathf.Abs(tbSon - tbThuy);
        // In a draw, both factions get the winner chest.
        int ketQua = chenh < 0.0001f ? 3 : tbSon > tbThuy ? 1 : 2;
        KetQuaTruoc = ketQua;

        var khungMac = ItemData.FindItem("GTR_ruong_thang");
        var khungAnUi = ItemData.FindItem("GTR_ruong_an_ui");
        string ngayChu = NgayChu(ngay);
        var mvp = new List<string>();

        // Ai chưa chọn phe thì đã không tham dự, không vào bảng.
        for (int phe = 1; phe <= 2; phe++)
        {
            bool thang = ketQua == 3 || ketQua == phe;
            var khung = thang ? khungMac : khungAnUi;
            // A missing chest item skips only that faction's mail; the other faction is still
            // processed.
            if (khung == null)
            {
                Debug.LogError("[Giỗ Tổ] Thiếu vật phẩm rương "
                               + (thang ? "GTR_ruong_thang" : "GTR_ruong_an_ui"));
                continue;
            }

            var bang = db.GtDocTopNgay(GioToConfig.MaPhe(phe), Dot, ngay, 0);
            for (int i = 0; i < bang.Count; i++)
            {
                int hang = i + 1;
                // Rank is the position in the day's list; ranks given no chests by the config get
                // no mail.
                int so = cfg.SoRuong(hang);
                if (so <= 0)
                    continue;
                string lyDo =
                    (thang ? $"Phe {GioToConfig.TenPhe(phe)} THẮNG trận ngày {ngayChu}! "
                     : $"Phe {GioToConfig.TenPhe(phe)} thua trận ngày {ngayChu}, Cụ Thủ Từ gửi quà an ủi. ")
                    + $"Bạn dâng {bang[i].loc} lễ vật, đứng hạng {hang} trong phe → {so} "
                    + $"{khung.itemName}. Mở ra quà hoặc góp lấy điểm đổi thú cưỡi, diều, đồ sưu tầm.";
                // Mail is addressed by the player name stored in the ranking row.
                db.GuiThuVatPhamOffline(bang[i].ten, "Giỗ Tổ · Trận ngày " + ngayChu, lyDo,
                    khung.itemName, so, 0, 0);
            }

            // The first row is the top giver, used in the announcement.
            if (bang.Count > 0)
                mvp.Add($"{GioToConfig.TenPhe(phe)}: {bang[0].ten} ({bang[0].loc})");
        }

        string chu = ketQua == 3 ? "Hai phe HOÀ" : "Phe " + GioToConfig.TenPhe(ketQua) + " THẮNG";
        ChatTheGioi(
            $"Trận ngày {ngayChu}: {chu}! "
            + $"Sơn Tinh trung bình {tbSon:0.#} lễ vật/người ({soDang[1]} người dâng) · "
            + $"Thủy Tinh {tbThuy:0.#} ({soDang[2]} người). "
            + (mvp.Count > 0 ? "Dâng nhiều nhất — " + string.Join(" · ", mvp) + ". " : "")
            + "Rương đã gửi qua thư!");
        Debug.Log($"[Giỗ Tổ] Chốt ngày {ngay}: {chu} ({tbSon:0.##} / {tbThuy:0.##})");
    }

    private static string NgayChu(int ngay)
    {
        // Day numbers count days from 1970-01-01; only day and month are shown.
        return new DateTime(1970, 1, 1).AddDays(ngay).ToString("dd/MM");
    }

    public static void ChotSuKien()
    {
        if (trangThai != 1 || DatabaseManager.Instance == null)
            return;
        // The state is turned off and saved before settling, so a repeat call or a throw in
        // ChotNgay can never settle the round twice.
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, NgayDau, true);
        // Settles the current day as it stands, even though the day is not over.
        try { ChotNgay(NgayDau); }
        catch (Exception e) { Debug.LogError("[Giỗ Tổ] Chốt ngày cuối: " + e); }
        ChatTheGioi("Hội Giỗ Tổ Hùng Vương đã khép lại! Lễ vật còn lại đã được dâng về đền; "
                    + "Rương vẫn mở được bất cứ lúc nào. Hẹn gặp lại năm sau!");
        nguoi.Clear();
        foreach (PlayerStats p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (p == null || !p.IsServerInitialized)
                continue;
            p.GtDonLeVat(true);
            p.GtGuiTrangThai();
        }
    }

    /// <summary>
    /// Gọi đều để phát hiện đổi ngày và hết hạn. Sang ngày mới thì chốt trận
    /// ngày cũ, trao rương và đặt lại số liệu của ngày.
    /// </summary>
    internal static void Nhip()
    {
        if (!daNap || trangThai != 1)
            return;
        long bay = SuKienTetConfig.BayGioUnix();
        // Expiry is checked before the day change; the day in progress at expiry is settled
        // through ChotSuKien.
        if (bay >= KetThuc)
        {
            ChotSuKien();
            return;
        }

        // Lùi rồi mới tính ngày: 00:00:10 vẫn phải tính là hôm qua.
        int ngayBay = SuKienTetConfig.NgayVN(bay - CHO_CHOT_GIAY, GioToConfig.Lay().gioLechNgay);
        // Also ignores a clock that moves backwards.
        if (ngayBay <= NgayDau)
            return;

        // The new day is saved before the old one is settled, so a failure or restart never
        // settles the same day twice.
        int ngayCu = NgayDau;
        NgayDau = ngayBay;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, NgayDau, true);
        try { ChotNgay(ngayCu); }
        catch (Exception e) { Debug.LogError("[Giỗ Tổ] Chốt ngày: " + e); }
        // Member counts are kept, since factions span the whole round; today's figures are then
        // reloaded from the database.
        for (int phe = 0; phe < 3; phe++)
        {
            NguoiDang[phe] = 0;
            Tong[phe] = 0;
            topHan[phe] = 0f;
        }
        DatabaseManager.Instance.GtThongKe(Dot, GioToConfig.HomNay(), SoNguoi, NguoiDang, Tong);
        GuiTrangThaiChoMoiNguoi();
    }

    /// <summary>Giây còn lại của sự kiện, dùng cho nhắc gần hết hạn.</summary>
    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0;

    /// <summary>Gửi trạng thái mới cho mọi người đang online, lúc bật và đổi ngày.</summary>
    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (PlayerStats p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (p == null || !p.IsServerInitialized)
                continue;
            p.GtGuiTrangThai();
        }
    }

    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        if (sm == null || string.IsNullOrEmpty(cau))
            return;
        // FishNet's true flag sends only to authenticated clients.
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Cụ Thủ Từ", message = cau }, true, Channel.Reliable);
        Debug.Log("[Giỗ Tổ] " + cau);
    }

    /// <summary>
    /// Làm tròn theo xác suất: phần lẻ được cộng thêm 1 với xác suất bằng
    /// chính phần lẻ đó.
    /// </summary>
    public static int LamTron(float kyVong)
    {
        if (kyVong <= 0f)
            return 0;
        int nguyen = Mathf.FloorToInt(kyVong);
        // 2.3 gives 2 with chance 0.7 and 3 with chance 0.3, so the mean stays 2.3.
        return nguyen + (UnityEngine.Random.value < kyVong - nguyen ? 1 : 0);
    }
}
