/*
 * Runs a timed server-side event in which visitors (Khach) appear on configured maps and players
 * hand them flags. DamBao loads the saved state once and creates a persistent object carrying
 * TraoCoServer, whose Update calls Nhip about once a second. On each new hour Nhip sizes a batch
 * of visitors from the online player count and fills lich with random spawn times. It then spawns
 * due visitors through ThaMot, which places them with TraoCoViTri.ChonCho and announces them to
 * players in that map, and removes visitors whose time is up. Player records are cached per
 * account in nguoi and written back by Luu. ChotSuKien closes a run, mails rewards by rank and
 * resets players, while the Admin methods start, extend, end, force-spawn and report on runs.
 */
using System.Collections.Generic;
using FishNet;
using UnityEngine;

/// <summary>
/// SỰ KIỆN NGÀY HỘI TRAO CỜ 30/4 - 1/5.
///
/// Mỗi giờ tính số người online, rải khách ngẫu nhiên khắp các map trong cấu hình.
/// Người chơi nhận cờ rồi trao cho khách; khách đứng quá giờ thì tự biến mất.
/// Hết giờ thì chốt thứ hạng, gửi quà top qua thư.
/// </summary>
public static class TraoCo
{
    // =================================================================
    // TRẠNG THÁI
    // =================================================================
    public class Nguoi
    {
        /// <summary>
        /// camCo mirrors d.diem: LayNguoi sets it true when diem is 1, and Luu writes it back as 1
        /// or 0.
        /// </summary>
        public bool camCo;
        public DatabaseManager.SuKienNguoiDb d;
    }

    /// <summary>Một khách đang đứng chờ cờ.</summary>
    public class Khach
    {
        /// <summary>
        /// Taken from idKe, which only grows within the process, so ids stay distinct across runs
        /// until a restart.
        /// </summary>
        public int id;
        /// <summary>
        /// An index into TraoCoConfig.TEN_KHACH; ThaMot keeps it from matching the previous spawn.
        /// </summary>
        public int kieu;
        public string map;
        public Vector2 p;
        /// <summary>
        /// Unix time in seconds; Nhip removes the visitor once the clock reaches it.
        /// </summary>
        public long het;
    }

    /// <summary>
    /// The key under which every database read and write for this event is stored.
    /// </summary>
    private const string MA = "traoco";

    /// <summary>
    /// 1 means running and 0 means stopped. It stays 1 after KetThuc passes until Nhip or
    /// AdminKetThuc calls ChotSuKien.
    /// </summary>
    private static int trangThai;
    /// <summary>
    /// Set once by DamBao; Nhip does nothing until it is true.
    /// </summary>
    private static bool daNap;
    /// <summary>
    /// Keyed by account username, ignoring case; cleared when a run starts or closes.
    /// </summary>
    private static readonly Dictionary<string, Nguoi> nguoi =
        new Dictionary<string, Nguoi>(System.StringComparer.OrdinalIgnoreCase);
    private static readonly List<Khach> khach = new List<Khach>();
    /// <summary>Chỗ vừa đứng, theo map. Khách mới tránh chỗ này.</summary>
    private static readonly Dictionary<string, List<Vector2>> choCu =
        new Dictionary<string, List<Vector2>>();
    /// <summary>
    /// Kept sorted ascending, so Nhip only has to check the front entry.
    /// </summary>
    private static readonly List<long> lich = new List<long>(); // giờ (Unix) định rải khách
    /// <summary>
    /// Hour number (Unix seconds / 3600) whose schedule was last built; -1 forces a rebuild on the
    /// next Nhip.
    /// </summary>
    private static long gioDangLap = -1;
    private static int idKe = 1;
    /// <summary>
    /// -1 matches no kind, so the first spawn may pick any kind.
    /// </summary>
    private static int kieuTruoc = -1;

    /// <summary>
    /// The run's start time, passed as the round key in database calls; LayNguoi and Top100 return
    /// early when it is 0 or less.
    /// </summary>
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    public static bool DangChay
    {
        // A run still marked 1 but already past KetThuc reads as not running here.
        get { return daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix(); }
    }

    // Thống kê giờ
    public static int SoKhachGioNay { get; private set; }
    /// <summary>
    /// DaThaGioNay counts spawns that actually succeeded, not scheduled ones. Nhip resets both
    /// counters at the start of each hour.
    /// </summary>
    public static int DaThaGioNay { get; private set; }
    public static int DaTraoGioNay { get; private set; }

    /// <summary>
    /// Exposes the live list read-only, so callers see later additions and removals.
    /// </summary>
    public static IReadOnlyList<Khach> DanhSachKhach { get { return khach; } }

    // =================================================================
    // TRẠNG THÁI
    // =================================================================
    public static void DamBao()
    {
        // Returns without setting daNap when there is no database manager yet, so a later call
        // retries. If the stored state is absent, the defaults (stopped, Dot 0) remain.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        DatabaseManager.SuKienTrangThaiDb db = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (db.co)
        {
            Dot = db.dot;
            KetThuc = db.ketThuc;
            trangThai = db.trangThai;
        }
        // Because daNap guards this block, only one host object is created per process, and it
        // survives scene loads.
        GameObject go = new GameObject("[TraoCoServer]");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<TraoCoServer>();
        Debug.Log("[Trao Cờ] Nạp trạng thái: chạy=" + (trangThai == 1) +
                  ", đợt=" + Dot + ", hết=" + KetThuc);
    }

    /// <summary>
    /// Returns null when there is no player, no account name, no database, or Dot is not positive.
    /// On a cache hit only the display name is refreshed. A null database read is not cached, so
    /// the next call reads again.
    /// </summary>
    public static Nguoi LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)
            || DatabaseManager.Instance == null || Dot <= 0)
            return null;
        Nguoi cache;
        if (nguoi.TryGetValue(p.accountUsername, out cache))
        {
            cache.d.ten = p.playerName.Value;
            return cache;
        }
        DatabaseManager.SuKienNguoiDb db =
            DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        if (db == null) return null;
        db.ten = p.playerName.Value;
        cache = new Nguoi { d = db, camCo = db.diem == 1 };
        nguoi[p.accountUsername] = cache;
        return cache;
    }

    /// <summary>
    /// Copies camCo into d.diem before writing; ngay is passed straight to the database write.
    /// Zeroing topHan makes the next Top100 call reload.
    /// </summary>
    public static void Luu(Nguoi n, bool ngay = false)
    {
        if (n == null || DatabaseManager.Instance == null) return;
        n.d.diem = n.camCo ? 1 : 0;
        DatabaseManager.Instance.SuKienGhiNguoi(MA, Dot, n.d, ngay);
        topHan = 0;
    }

    /// <summary>
    /// Top100 reuses topNho until Time.unscaledTime reaches this value.
    /// </summary>
    private static float topHan;
    private static List<DatabaseManager.SuKienDongTop> topNho
        = new List<DatabaseManager.SuKienDongTop>();

    /// <summary>
    /// Caches for 30 seconds: a load at time 100 is reused by calls until 130, unless Luu resets
    /// topHan. Every caller receives the same list instance.
    /// </summary>
    public static List<DatabaseManager.SuKienDongTop> Top100()
    {
        if (DatabaseManager.Instance == null || Dot <= 0) return topNho;
        if (Time.unscaledTime < topHan) return topNho;
        topHan = Time.unscaledTime + 30f;
        topNho = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 100);
        return topNho;
    }

    // =================================================================
    // ADMIN
    // =================================================================
    public static string AdminBat(int soNgay)
    {
        // Each other event's DamBao runs before its DangChay is read, so its saved state is loaded
        // first.
        DamBao();
        if (DangChay) return "Sự kiện Trao Cờ đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        SuKienTet.DamBao();
        SuKienHoa.DamBao();
        GioTo.DamBao();
        if (SuKienTet.DangChay)
            return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay)
            return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        if (GioTo.DangChay)
            return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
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
        // A run that has expired but was never closed is closed first, so its rewards go out under
        // the old Dot.
        if (trangThai == 1) ChotSuKien();
        TraoCoConfig c = TraoCoConfig.Lay();
        // Positive requests are capped at 120 days, and zero or negative ones use the config
        // default: 200 becomes 120, and 0 becomes soNgayMacDinh.
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : c.soNgayMacDinh;
        long bay = SuKienTetConfig.BayGioUnix();
        // A fresh Dot gives the new run its own round key; the cleared caches below drop records
        // from the old run.
        Dot = bay;
        KetThuc = bay + soNgay * 86400L;
        trangThai = 1;
        nguoi.Clear();
        topNho.Clear();
        topHan = 0;
        // Drops visitors without telling clients and empties lich. Setting gioDangLap to -1 makes
        // the next Nhip build a schedule for the current hour straight away.
        XoaHetKhach(false);
        gioDangLap = -1;
        // Re-arms the one-time final-day reminder in TraoCoServer.
        TraoCoServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi("Cô Phát Cờ đã tới " + SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat) + " mừng 30/4 – 1/5, "
            + "kéo dài " + soNgay + " ngày! Nhận lá cờ, đi tìm những vị khách lao động xuất hiện ngẫu nhiên khắp "
            + "các map và trao cờ để nhận Phong Bao. Ai trao nhiều cờ nhất có quà top!");
        return "Đã BẬT sự kiện Trao Cờ " + soNgay + " ngày.";
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Trao Cờ không chạy, không gia hạn được.";
        // Clamped to 1–60 days (0 becomes 1, 90 becomes 60), and added to the current KetThuc
        // rather than to now.
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        TraoCoServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi("Ngày hội Trao Cờ được gia hạn thêm " + soNgay + " ngày!");
        return "Đã gia hạn " + soNgay + " ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        // Checks trangThai rather than DangChay, so an expired but unclosed run can still be
        // closed.
        if (trangThai != 1) return "Sự kiện Trao Cờ không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Trao Cờ (quà top đã gửi thư).";
    }

    /// <summary>Rải thêm một lượt khách ngay, bỏ qua giờ (để admin kiểm tra).</summary>
    public static string AdminThaNgay(int so)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Trao Cờ không chạy.";
        int da = 0;
        // Makes between 1 and 60 attempts and counts only successful spawns. Neither lich nor
        // DaThaGioNay changes.
        for (int i = 0; i < Mathf.Clamp(so, 1, 60); i++)
            if (ThaMot()) da++;
        return "Đã thả " + da + " khách.";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay)
            return trangThai == 1 ? "Sự kiện Trao Cờ đã hết giờ, đang chờ chốt." : "Sự kiện Trao Cờ đang TẮT.";
        // Remaining seconds split into days and hours: 100000 s gives 1 day and 13600 / 3600 = 3
        // hours.
        long con = KetThuc - SuKienTetConfig.BayGioUnix();

        // Gom số khách theo map.
        Dictionary<string, int> theoMap = new Dictionary<string, int>();
        foreach (Khach k in khach)
            theoMap[k.map] = theoMap.TryGetValue(k.map, out int n) ? n + 1 : 1;
        List<string> kho = new List<string>();
        foreach (var kv in theoMap) kho.Add(kv.Key + " " + kv.Value);

        return "Trao Cờ · còn " + (con / 86400L) + " ngày " + (con % 86400L / 3600L) + " giờ"
            + " · giờ này " + DaThaGioNay + "/" + SoKhachGioNay + " khách đã ra, " + DaTraoGioNay + " đã nhận cờ"
            + " · đang đứng " + khach.Count + (kho.Count > 0 ? " (" + string.Join(", ", kho) + ")" : "");
    }

    // =================================================================
    // CHỐT
    // =================================================================
    public static void ChotSuKien()
    {
        // trangThai is set to 0 and saved before the prize loop, so a repeat call returns at the
        // first check even if the loop threw.
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        TraoCoConfig c = TraoCoConfig.Lay();
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, 0, true);

        XoaHetKhach(true);

        try
        {
            // Walks the rows in order as ranks 1, 2 and so on, stopping at the first rank for
            // which HangCua returns null. Rows below the minimum loc (never less than 1) get no
            // mail but still use up their rank: if row 2 has 0 flags, it is skipped and the next
            // row is rank 3.
            List<DatabaseManager.SuKienDongTop> all =
                DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 0);
            List<string> top3 = new List<string>();
            for (int i = 0; i < all.Count; i++)
            {
                int hang = i + 1;
                SuKienTetConfig.HangTop h = c.HangCua(hang);
                if (h == null) break;
                if (all[i].loc < Mathf.Max(1, h.locToiThieu)) continue;
                DatabaseManager.Instance.GuiThuVatPhamOffline(
                    all[i].ten, "Quà Top · Trao Cờ 30/4",
                    "Chúc mừng bạn đứng hạng " + hang + " sự kiện Trao Cờ Ngày Hội với "
                    + all[i].loc + " lá cờ đã trao!", "", 0, h.xu, h.kc);
                // Only ranks 1 to 3 that were actually mailed appear in the announcement.
                if (hang <= 3) top3.Add(hang + ". " + all[i].ten + " (" + all[i].loc + " lá)");
            }
            ChatTheGioi("Ngày hội Trao Cờ 30/4 – 1/5 đã khép lại! "
                + (top3.Count > 0 ? "Top trao cờ: " + string.Join(" · ", top3) + ". " : "")
                + "Quà top đã gửi qua thư; Phong Bao vẫn mở được bất cứ lúc nào. Hẹn gặp lại năm sau!");
        }
        catch (System.Exception e)
        {
            // The exception is only logged, so the cache clearing and player reset below still
            // run.
            Debug.LogError("[Trao Cờ] Phát quà top: " + e);
        }

        // Clears the caches, then calls TcCatCo and TcGuiTrangThai on every server-initialized
        // player.
        nguoi.Clear();
        topNho.Clear();
        foreach (PlayerStats p in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) { p.TcCatCo(); p.TcGuiTrangThai(); }
    }

    // =================================================================
    // NHỊP GIỜ — dọn khách đi quá giờ, rải đàn khách mới
    // =================================================================
    internal static void Nhip()
    {
        if (!daNap || trangThai != 1) return;
        long bay = SuKienTetConfig.BayGioUnix();
        // Closes the run as soon as the clock reaches KetThuc, whether or not anyone is online.
        if (bay >= KetThuc) { ChotSuKien(); return; }
        TraoCoConfig c = TraoCoConfig.Lay();

        // Giờ mới → tính số khách của giờ này và đặt lịch rải.
        long gio = bay / 3600L;
        // Runs once per clock hour, including the partial hour after a start or a reload.
        if (gio != gioDangLap)
        {
            gioDangLap = gio;
            int online = SoNguoiOnline();
            SoKhachGioNay = c.SoKhachGio(online);
            DaThaGioNay = 0;
            DaTraoGioNay = 0;
            lich.Clear();
            long tu = bay;
            // Spawn window runs from now to the hour's end minus giayChuaCuoiGio (negative counts
            // as 0), but always lasts at least 30 seconds. At 1200 s into the hour with
            // giayChuaCuoiGio 600, the window ends 3000 s into the hour, a span of 1800 s. Near
            // the hour's end it becomes bay + 30.
            long den = System.Math.Max(bay + 30, (gio + 1) * 3600 - System.Math.Max(0, c.giayChuaCuoiGio));
            for (int i = 0; i < SoKhachGioNay; i++)
                lich.Add(tu + (long)(Random.value * (den - tu)));
            lich.Sort();
            Debug.Log("[Trao Cờ] Giờ mới: " + online + " người online → " + SoKhachGioNay + " khách");
        }

        // Rải những khách đã đến lịch (an toàn nếu server lỡ nhịp).
        int thaLuot = 0;
        // Spawns at most five visitors per call, and later calls handle the rest of the due
        // entries. A failed ThaMot still consumes its entry.
        while (lich.Count > 0 && lich[0] <= bay && thaLuot < 5)
        {
            lich.RemoveAt(0);
            if (ThaMot()) DaThaGioNay++;
            thaLuot++;
        }

        // Dọn khách đã đứng quá lâu.
        for (int i = khach.Count - 1; i >= 0; i--)
            if (khach[i].het <= bay)
            {
                // Walks backwards so RemoveAt does not skip the next element. Expired visitors are
                // announced with method 0 and no giver.
                Khach k = khach[i];
                khach.RemoveAt(i);
                BaoKhachDi(k, 0, null); // hết giờ cũng biến đi
            }
    }

    private static int SoNguoiOnline()
    {
        int n = 0;
        foreach (PlayerStats p in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsValid) n++;
        return n;
    }

    /// <summary>
    /// Returns true after placing one visitor in the first qualifying map, or false if no map is
    /// loaded or yields a spot.
    /// </summary>
    private static bool ThaMot()
    {
        TraoCoConfig c = TraoCoConfig.Lay();
        // Xáo bản sao danh sách map để không phải đợt nào cũng ưu tiên map đầu.
        List<string> dsMap = new List<string>(c.cacMap);
        // Fisher–Yates shuffle over a copy, leaving c.cacMap unchanged.
        for (int i = dsMap.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            string t = dsMap[i]; dsMap[i] = dsMap[j]; dsMap[j] = t;
        }

        foreach (string map in dsMap)
        {
            UnityEngine.SceneManagement.Scene s =
                UnityEngine.SceneManagement.SceneManager.GetSceneByName(map);
            if (!s.IsValid() || !s.isLoaded) continue;

            Vector2 p;
            // Passes this map's recent spots and c.cachChoCu as the minimum spacing from them.
            if (!TraoCoViTri.ChonCho(s, TranhCua(map), c.cachChoCu, out p)) continue;

            // Không thả khách sát chỗ phát cờ.
            if (map == SuKienTetConfig.Lay().sceneDat &&
                Vector2.Distance(p, SuKienTetConfig.Lay().viTriGoc + SuKienTetConfig.Lay().viTriOngDo) < c.cachChoPhatCo)
                continue;

            // When the pick repeats the previous kind, it shifts by 1 plus a random 0..n-2, which
            // always lands on another kind: with n = 4 and kieu 2, the result is 3, 0 or 1.
            int kieu = Random.Range(0, TraoCoConfig.TEN_KHACH.Length);
            if (kieu == kieuTruoc) kieu = (kieu + 1 + Random.Range(0, TraoCoConfig.TEN_KHACH.Length - 1))
                                          % TraoCoConfig.TEN_KHACH.Length;
            kieuTruoc = kieu;

            Khach k = new Khach
            {
                id = idKe++,
                kieu = kieu,
                map = map,
                p = p,
                het = SuKienTetConfig.BayGioUnix() + (long)(c.phutChoToiDa * 60f),
            };
            khach.Add(k);
            NhoCho(map, p);

            // Báo ngay cho người đang đứng trong map ấy.
            foreach (PlayerStats q in NguoiTrongMap(map))
                q.TcGuiKhachMoi(k);
            return true;
        }
        return false;
    }

    private static List<Vector2> TranhCua(string map)
    {
        List<Vector2> l;
        // Creates and stores the list on first use, so callers get the live list that NhoCho
        // appends to.
        if (!choCu.TryGetValue(map, out l)) { l = new List<Vector2>(); choCu[map] = l; }
        return l;
    }

    private static void NhoCho(string map, Vector2 p)
    {
        List<Vector2> l = TranhCua(map);
        l.Add(p);
        // Keeps only the newest nhoChoCu spots (at least 1), dropping the oldest first.
        int max = Mathf.Max(1, TraoCoConfig.Lay().nhoChoCu);
        while (l.Count > max) l.RemoveAt(0);
    }

    /// <summary>
    /// Linear scan; returns null once the visitor has been taken or has expired.
    /// </summary>
    public static Khach TimKhach(int id)
    {
        foreach (Khach k in khach)
            if (k.id == id) return k;
        return null;
    }

    /// <summary>Một khách vừa nhận cờ.</summary>
    public static void KhachNhanCo(Khach k, PlayerStats nguoiTrao)
    {
        if (k == null) return;
        khach.Remove(k);
        DaTraoGioNay++;
        BaoKhachDi(k, 1, nguoiTrao);
    }

    /// <summary>
    /// cach is 1 when a flag was given and 0 when the visitor left. Each recipient also learns
    /// whether it is the giver.
    /// </summary>
    private static void BaoKhachDi(Khach k, int cach, PlayerStats nguoiTrao)
    {
        string ten = nguoiTrao != null ? nguoiTrao.playerName.Value : "";
        foreach (PlayerStats q in NguoiTrongMap(k.map))
            q.TcGuiKhachDi(k.id, cach, ten, q == nguoiTrao);
    }

    private static void XoaHetKhach(bool bao)
    {
        // The list is copied before clearing, so notifications go out with the list already empty;
        // lich is emptied too, leaving no pending spawns.
        List<Khach> cu = new List<Khach>(khach);
        khach.Clear();
        lich.Clear();
        if (bao)
            foreach (Khach k in cu) BaoKhachDi(k, 0, null);
    }

    public static List<PlayerStats> NguoiTrongMap(string map)
    {
        List<PlayerStats> ds = new List<PlayerStats>();
        // Matches players by the name of the scene their GameObject is in.
        foreach (PlayerStats p in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsValid
                && p.gameObject.scene.name == map)
                ds.Add(p);
        return ds;
    }

    internal static long ConLaiGiay
    {
        // 0 when not running, and negative when the run has expired but not yet been closed.
        get { return trangThai != 1 ? 0 : KetThuc - SuKienTetConfig.BayGioUnix(); }
    }

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (PlayerStats p in Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) p.TcGuiTrangThai();
    }

    // =================================================================
    // CHAT HỆ THỐNG
    // =================================================================
    public static void ChatTheGioi(string cau)
    {
        FishNet.Managing.Server.ServerManager sm = InstanceFinder.ServerManager;
        // Does nothing when there is no server manager or the message is empty.
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        sm.Broadcast(new WorldChatBroadcastMsg
        {
            senderName = "Cô Phát Cờ",
            message = cau
        }, true);
        Debug.Log("[Trao Cờ] " + cau);
    }
}
