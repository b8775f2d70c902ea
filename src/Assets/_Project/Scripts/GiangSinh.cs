/*
 * Runs a server-side timed event whose state is loaded from the database once by DamBao, changed
 * by the Admin* commands, and advanced once per second when GiangSinhServer calls Nhip. Each hour
 * Nhip draws random times at which RaiMot places snow piles on loaded maps. It also removes
 * finished piles once their melt time passes, and clears the sled when it expires. Each Dap on a
 * pile advances its build count, and each completed pile raises a counter kept in the event's
 * state row. When that counter reaches the configured threshold, ThaXe sends a sled across the
 * centre of one map and scatters gift boxes along its path. Per-account records are two database
 * rows, one under MA and one under "gs_ngay", cached in a dictionary and keyed by the run's start
 * time Dot. Clients learn of changes through PlayerStats Gs* calls and world chat broadcasts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Transporting;

/// <summary>
/// All state lives in static fields shared by the admin commands, the per-player calls and the
/// one-second tick.
/// </summary>
public static class GiangSinh
{
    /// <summary>
    /// Key for the event's state row and for each player's total-points row; the daily row uses
    /// "gs_ngay" instead.
    /// </summary>
    const string MA = "giangsinh";

    /// <summary>
    /// 1 while a run is open, 0 once ChotSuKien closes it; loaded from the state row.
    /// </summary>
    static int trangThai;
    /// <summary>
    /// Set once by DamBao even when no state row exists, so loading and creating the tick object
    /// happen only once per process.
    /// </summary>
    static bool daNap;

    // ───── trạng thái sự kiện ─────
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    /// <summary>
    /// Completed piles not yet spent on a sled, saved as tongLoc in the state row.
    /// </summary>
    public static long DemNguoiTuyet { get; private set; }

    /// <summary>
    /// Once KetThuc passes, trangThai stays 1 until ChotSuKien runs, so this turns false before the
    /// run is actually closed.
    /// </summary>
    public static bool DangChay => daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix();

    // ───── người chơi ─────
    public class Nguoi
    {
        /// <summary>
        /// Run-total record: CongDiem adds the same amount to both diem and loc.
        /// </summary>
        public DatabaseManager.SuKienNguoiDb d;
        /// <summary>
        /// Daily record: ngayHai is the day index, diem is that day's count, and loc holds the
        /// CamTuyet flag.
        /// </summary>
        public DatabaseManager.SuKienNguoiDb n;
    }
    /// <summary>
    /// Cache keyed by account name, ignoring case; cleared when a run starts or closes so no record
    /// from another Dot is reused.
    /// </summary>
    static readonly Dictionary<string, Nguoi> nguoi =
        new Dictionary<string, Nguoi>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the cached pair, or reads both rows from the database; if either read returns null
    /// nothing is cached, so the next call retries.
    /// </summary>
    public static Nguoi LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername)
            || DatabaseManager.Instance == null) return null;       // null = gọi lại khi DB nạp xong
        if (Dot <= 0) return null;
        if (nguoi.TryGetValue(p.accountUsername, out Nguoi co))
        {
            // The display name is copied on every lookup, so a rename reaches the database on the
            // next save.
            co.d.ten = co.n.ten = p.playerName.Value;
            return co;
        }
        var d = DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        if (d == null) return null;
        var n = DatabaseManager.Instance.SuKienDocNguoi("gs_ngay", Dot, p.accountUsername);
        if (n == null) return null;
        d.ten = n.ten = p.playerName.Value;
        var x = new Nguoi { d = d, n = n };
        nguoi[p.accountUsername] = x;
        return x;
    }

    /// <summary>
    /// Both savers write the whole record under the current Dot and do nothing if the database
    /// instance is gone.
    /// </summary>
    public static void LuuDiem(Nguoi x) { if (x != null) DatabaseManager.Instance?.SuKienGhiNguoi(MA, Dot, x.d); }
    public static void LuuNgay(Nguoi x) { if (x != null) DatabaseManager.Instance?.SuKienGhiNguoi("gs_ngay", Dot, x.n); }

    /// <summary>
    /// Non-positive amounts are ignored; each accepted amount is saved at once.
    /// </summary>
    public static void CongDiem(Nguoi x, int diem)
    {
        if (x == null || diem <= 0) return;
        x.d.diem += diem;
        x.d.loc  += diem;
        LuuDiem(x);
    }

    /// <summary>
    /// A count stored under an older day reads as 0 without rewriting the record.
    /// </summary>
    public static int TatHomNay(Nguoi x)
        => x != null && x.n.ngayHai == GiangSinhConfig.HomNay() ? x.n.diem : 0;

    /// <summary>
    /// Resets the count on a day change before incrementing; e.g. ngayHai 5, today 6, diem 3 →
    /// ngayHai 6, diem 1.
    /// </summary>
    public static void DemTat(Nguoi x)
    {
        int hom = GiangSinhConfig.HomNay();
        if (x.n.ngayHai != hom) { x.n.ngayHai = hom; x.n.diem = 0; }
        x.n.diem++;
        LuuNgay(x);
    }

    /// <summary>
    /// DemTat's day reset clears only diem, so this flag in loc survives a day change.
    /// </summary>
    public static bool CamTuyet(Nguoi x) => x != null && x.n.loc == 1;

    public static void DatCamTuyet(Nguoi x, bool cam)
    {
        if (x == null) return;
        int gt = cam ? 1 : 0;
        // Skips the database write when the flag already has the requested value.
        if (x.n.loc == gt) return;
        x.n.loc = gt;
        LuuNgay(x);
    }

    // ───── đống tuyết (một cây người tuyết = một đống) ─────
    public class Dong
    {
        /// <summary>
        /// Ids come from idKe and are never reused within a process.
        /// </summary>
        public int id;
        public int can;          // số lần đắp cần
        public int da;           // số lần đã đắp
        public string map;
        public Vector2 p;
        public bool xong;
        public long tan;         // Unix lúc tan
    }

    /// <summary>
    /// Recent pile positions per map, given to ChonCho with cachChoCu spacing; trimmed to the
    /// newest nhoChoCu entries (at least 1).
    /// </summary>
    static readonly Dictionary<string, List<Vector2>> choCu = new Dictionary<string, List<Vector2>>();
    /// <summary>
    /// Holds both piles in progress and finished ones; a finished pile stays until its tan time.
    /// </summary>
    static readonly List<Dong> dong = new List<Dong>();
    public static IReadOnlyList<Dong> DanhSachDong => dong;
    /// <summary>
    /// Recomputed from the connected-player count at each new hour in Nhip.
    /// </summary>
    public static int SoDongGioNay { get; private set; }

    /// <summary>
    /// These counters are not reset by AdminBat, so ids keep growing across runs within one
    /// process.
    /// </summary>
    static int idKe = 1;
    static int idXe = 1;
    static int idQua = 1;
    public static Dong TimDong(int id) => dong.Find(d => d.id == id);

    static int SoDongDangDap()
    {
        int n = 0;
        foreach (var d in dong) if (!d.xong) n++;
        return n;
    }

    /// <summary>
    /// Places at most one pile. Returns false when unfinished piles already reach dongToiDa, or
    /// when no loaded map yields a spot that ChonCho accepts and that lies farther than cachNoel
    /// from the NPC.
    /// </summary>
    static bool RaiMot()
    {
        var cf = GiangSinhConfig.Lay();
        if (SoDongDangDap() >= cf.dongToiDa) return false;             // cả bản đang đắp quá nhiều → dừng rải
        var map = new List<string>(cf.cacMap);
        // Fisher–Yates shuffle, so every map order is equally likely.
        for (int i = map.Count - 1; i > 0; i--)                        // thử map theo thứ tự ngẫu nhiên
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (map[i], map[j]) = (map[j], map[i]);
        }
        var npc = SuKienTetConfig.Lay();
        foreach (var ms in map)
        {
            var scene = SceneManager.GetSceneByName(ms);
            if (!scene.IsValid() || !scene.isLoaded) continue;
            if (!choCu.TryGetValue(ms, out var cu)) choCu[ms] = cu = new List<Vector2>();
            if (!TraoCoViTri.ChonCho(scene, cu, cf.cachChoCu, out var viTri)) continue;
            // A spot rejected here is not recorded in cu, and the loop moves on to the next map.
            if (ms == npc.sceneDat && Vector2.Distance(viTri, npc.viTriGoc + npc.viTriOngDo) < cf.cachNoel) continue;

            // Random.Range with ints excludes its upper bound, so the +1 makes cucNhieu reachable;
            // e.g. cucIt 3, cucNhieu 5 gives 3, 4 or 5.
            var d = new Dong { id = idKe++, map = ms, p = viTri, can = UnityEngine.Random.Range(cf.cucIt, cf.cucNhieu + 1) };
            dong.Add(d);
            cu.Add(viTri);
            while (cu.Count > Mathf.Max(1, cf.nhoChoCu)) cu.RemoveAt(0);
            foreach (var ps in NguoiTrongMap(ms))
                ps.GsGuiDong(d);
            return true;
        }
        return false;
    }

    /// <summary>Đắp một lần — trả true nếu đắp xong đống (để cộng điểm).</summary>
    public static bool Dap(Dong d)
    {
        // Finished piles return false, so only the call that completes a pile reports true.
        if (d == null || d.xong) return false;
        // The stage is taken before incrementing so the broadcast below goes out only when the
        // stage changes or the pile completes.
        int mucCu = GiangSinhConfig.Dang(d.da, d.can);
        d.da++;
        bool len = d.da >= d.can;
        if (len)
        {
            d.xong = true;
            // Melt time in whole seconds; e.g. phutNguoiTuyetDung 2.5 gives now + 150.
            d.tan = SuKienTetConfig.BayGioUnix() + (long)(GiangSinhConfig.Lay().phutNguoiTuyetDung * 60f);
        }
        // Đổi dáng → cả phòng thấy liền.
        if (len || GiangSinhConfig.Dang(d.da, d.can) != mucCu)
            foreach (var ps in NguoiTrongMap(d.map))
                ps.GsGuiDong(d);
        // Runs after the pile update is sent, so a sled triggered here is announced after the
        // finished pile.
        if (len) TangDemNguoiTuyet();
        return len;
    }

    /// <summary>
    /// Callers iterating dong must go backwards, because this removes the pile from the list.
    /// </summary>
    static void BoDong(Dong d)
    {
        dong.Remove(d);
        foreach (var ps in NguoiTrongMap(d.map))
            ps.GsGuiDongDi(d.id);
    }

    // ───── xe tuần lộc thả quà ─────
    public class Xe
    {
        public int id;
        public Vector2 a, b;
        /// <summary>
        /// Time.unscaledTime at launch; giay is the flight length in seconds.
        /// </summary>
        public float batDau;
        public float giay;
        /// <summary>
        /// Unix time at which Nhip clears the sled and its remaining boxes.
        /// </summary>
        public long het;
        public readonly List<Qua> qua = new List<Qua>();
        /// <summary>
        /// Per-account counts, compared ignoring case.
        /// </summary>
        public readonly Dictionary<string, int> daNhat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);   // tài khoản → lần đã hốt
    }
    public class Qua
    {
        public int id;
        public Vector2 p;
        public float roi;        // chạm đất sau bao nhiêu giây kể từ khi xe qua
    }
    /// <summary>
    /// Only one sled exists at a time; ThaXe replaces any earlier one.
    /// </summary>
    public static Xe XeDang { get; private set; }

    /// <summary>
    /// The threshold is subtracted only when ThaXe succeeds, so a failed launch keeps the count and
    /// the next completion retries; e.g. threshold 10: count 10 fails and stays 10, then 11
    /// succeeds and becomes 1.
    /// </summary>
    static void TangDemNguoiTuyet()
    {
        var cf = GiangSinhConfig.Lay();
        DemNguoiTuyet++;
        if (DemNguoiTuyet >= Mathf.Max(1, cf.mocNguoiTuyet))
            if (ThaXe()) DemNguoiTuyet -= Mathf.Max(1, cf.mocNguoiTuyet);
        // The counter is saved after every completion, together with the run's Dot, end time and
        // running state.
        DatabaseManager.Instance?.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, DemNguoiTuyet);
    }

    /// <summary>
    /// Returns false, with nothing changed, when the sled map's centre cannot be found.
    /// </summary>
    static bool ThaXe()
    {
        var cf = GiangSinhConfig.Lay();
        var scXe = SceneManager.GetSceneByName(cf.sceneXe);
        if (!TraoCoViTri.TamMap(scXe, out var tam)) return false;   // map chưa nạp → giữ đà
        if (XeDang != null)
        {
            var cu = XeDang;
            XeDang = null;
            // Clients are told to drop each box of the replaced sled before the new one is sent.
            foreach (var q in cu.qua) foreach (var ps in NguoiTrongMap(cf.sceneXe))
                    ps.GsGuiQuaDi(q.id);
        }
        // Số hộp theo số người đang kết nối.
        int soNguoi = 0;
        // Only server-initialized players with a valid owner connection are counted.
        foreach (var h in GameObject.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (h != null && h.IsServerInitialized && h.Owner != null && h.Owner.IsValid) soNguoi++;
        int soHop = cf.SoHopRoi(soNguoi);
        float cao = UnityEngine.Random.Range(-6f, 6f);                  // khác nhau mỗi lần bay
        const float ngang = 34f;
        bool chieu = UnityEngine.Random.value < 0.5f;
        var x = new Xe
        {
            id = idXe++,
            batDau = Time.unscaledTime,
            giay = Mathf.Max(2f, cf.giayXeBay),
            het = SuKienTetConfig.BayGioUnix() + (long)(cf.phutHopNam * 60f) + (long)cf.giayXeBay,
        };
        // The path is 34 units long and centred on the map centre; e.g. centre (0,0), cao 2, chieu
        // true gives a(-17,2) and b(17,2).
        x.a = tam + new Vector2(chieu ? -ngang / 2 : ngang / 2, cao);
        x.b = tam + new Vector2(chieu ? ngang / 2 : -ngang / 2, cao);

        var dongTrai = new List<Vector2>();
        // At most 3 × soHop tries, so crowded or blocked ground can yield fewer boxes than soHop.
        for (int i = 0; i < soHop * 3 && x.qua.Count < soHop; i++)
        {
            // t stays between 0.08 and 0.92, which keeps drops off the path ends; the point is
            // jittered, then snapped by ChonGanTam.
            float t = UnityEngine.Random.Range(0.08f, 0.92f);
            var o = Vector2.Lerp(x.a, x.b, t) + new Vector2(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(-1.2f, 0.4f));
            if (!TraoCoViTri.ChonGanTam(scXe, o, out var v, 3)) continue;
            bool trung = false;
            // Rejects a spot closer than about 0.71 units (squared distance 0.5) to a box already
            // placed.
            foreach (var d in dongTrai) if ((d - v).sqrMagnitude < 0.5f) { trung = true; break; }
            if (trung) continue;
            dongTrai.Add(v);
            // Landing delay follows the sled's progress along the path; e.g. t 0.5 with giay 10
            // lands 5.7 s after launch.
            x.qua.Add(new Qua { id = idQua++, p = v, roi = t * x.giay + 0.7f });
        }

        XeDang = x;
        foreach (var ps in NguoiTrongMap(cf.sceneXe))
            ps.GsGuiXe();
        // The announced count is the number of boxes actually placed.
        ChatTheGioi($"Cả server đã đắp đủ {cf.mocNguoiTuyet} người tuyết! Ông Già Noel đang cưỡi xe tuần lộc bay ngang Thành Phố thả {x.qua.Count} Hộp Quà Mùa Đông — chạy ra nhặt nhanh lên!");
        return true;
    }

    public static Qua TimQua(int id) => XeDang?.qua.Find(q => q.id == id);

    /// <summary>
    /// Works only on the current sled; with no sled or a null box nothing happens.
    /// </summary>
    public static void BoQua(Qua q)
    {
        if (XeDang == null || q == null) return;
        XeDang.qua.Remove(q);
        foreach (var ps in NguoiTrongMap(GiangSinhConfig.Lay().sceneXe))
            ps.GsGuiQuaDi(q.id);
    }

    // ───── vận hành ─────
    public static void DamBao()
    {
        // A missing database instance returns before daNap is set, so a later call retries;
        // creating the object is what starts the once-per-second tick.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var cu = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        // With no stored row the fields keep their defaults, which leaves the event off with Dot
        // 0.
        if (cu.co)
        {
            Dot = cu.dot; KetThuc = cu.ketThuc; trangThai = cu.trangThai; DemNguoiTuyet = cu.tongLoc;
        }
        var o = new GameObject("[GiangSinhServer]");
        UnityEngine.Object.DontDestroyOnLoad(o);
        o.AddComponent<GiangSinhServer>();
        Debug.Log($"[Giáng Sinh] Nạp trạng thái: chạy={trangThai == 1}, đợt={Dot}, hết={KetThuc}, người tuyết dồn={DemNguoiTuyet}");
    }

    /// <summary>
    /// Refuses to start while this event or any event listed below is running, since they share the
    /// NPC spot.
    /// </summary>
    public static string AdminBat(int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Giáng Sinh đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        // Each DamBao call loads that event's stored state, which its DangChay check below depends
        // on.
        SuKienTet.DamBao(); SuKienHoa.DamBao(); GioTo.DamBao(); TraoCo.DamBao(); CuaKenh.DamBao();
        TrungThu.DamBao(); Halloween.DamBao();
        if (SuKienTet.DangChay) return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay) return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        if (GioTo.DangChay)     return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        if (TraoCo.DangChay)    return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        if (CuaKenh.DangChay)   return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        if (TrungThu.DangChay)    return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        if (Halloween.DangChay)   return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";

        // Reached only for a run that has passed its end time without being closed, because
        // DangChay was false above.
        if (trangThai == 1) ChotSuKien();                   // đang chạy dở thì chốt nốt cái cũ
        var cf = GiangSinhConfig.Lay();
        // Positive values are capped at 120 days; 0 or a negative value uses soNgayMacDinh; e.g.
        // 200 becomes 120.
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cf.soNgayMacDinh;
        long now = SuKienTetConfig.BayGioUnix();
        Dot = now;
        // The long literal keeps the multiplication in 64 bits.
        KetThuc = now + soNgay * 86400L;
        trangThai = 1;
        DemNguoiTuyet = 0;
        // Setting gioDangLap to -1 makes the next Nhip build a fresh hourly schedule.
        nguoi.Clear(); dong.Clear(); choCu.Clear(); lich.Clear(); gioDangLap = -1;
        XeDang = null;
        // Allows the one-day warning to fire again for the new run.
        GiangSinhServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();

        ChatTheGioi($"Giáng Sinh an lành! Ông Già Noel đã tới {SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)}, sự kiện kéo dài {soNgay} ngày. "
            + "Lấy tuyết ở Ông Noel, đi khắp các map đắp người tuyết — ai đắp cục cuối nhận Túi Quà Noel, đắp đủ người tuyết thì xe tuần lộc thả quà ở Thành Phố!");
        return $"Đã BẬT sự kiện Giáng Sinh {soNgay} ngày.";
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Giáng Sinh không chạy, không gia hạn được.";
        // Clamped to 1–60 days; e.g. 0 becomes 1 and 90 becomes 60; the days are added to the
        // current end time.
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        GiangSinhServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, DemNguoiTuyet, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Giáng Sinh được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        // Checks trangThai rather than DangChay, so a run past its end time can still be closed by
        // hand.
        if (trangThai != 1) return "Sự kiện Giáng Sinh không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Giáng Sinh.";
    }

    public static string AdminRaiNgay(int so)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Giáng Sinh không chạy.";
        int co = 0;
        // Makes 1–40 placement attempts and counts only successes; each attempt is still limited
        // by dongToiDa.
        for (int i = 0; i < Mathf.Clamp(so, 1, 40); i++) if (RaiMot()) co++;
        return $"Đã rải {co} đống tuyết.";
    }

    public static string AdminGoiXe()
    {
        DamBao();
        if (!DangChay) return "Sự kiện Giáng Sinh không chạy.";
        // Calls ThaXe directly, so DemNguoiTuyet is unchanged.
        return ThaXe() ? "Xe tuần lộc đang bay ngang Thành Phố (không trừ mốc người tuyết)." : "Không thả được — map Thành Phố chưa nạp?";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay) return trangThai == 1 ? "Sự kiện Giáng Sinh đã hết giờ, đang chờ chốt." : "Sự kiện Giáng Sinh đang TẮT.";
        long con = KetThuc - SuKienTetConfig.BayGioUnix();
        int nguoiNow = 0;
        foreach (var d in dong) if (d.xong) nguoiNow++;
        int dangDap = SoDongDangDap();
        // Splits the remaining seconds into days and hours; e.g. 90000 → 1 day 1 hour.
        return $"Giáng Sinh · còn {con / 86400} ngày {con % 86400 / 3600} giờ · đống đang đắp {dangDap} · người tuyết đang đứng {nguoiNow} · "
            + $"dồn {DemNguoiTuyet}/{GiangSinhConfig.Lay().mocNguoiTuyet} tới xe tuần lộc"
            + (XeDang != null ? $" · hộp còn trên đất {XeDang.qua.Count}" : "");
    }

    public static void ChotSuKien()
    {
        // The closed state is saved before the in-memory cleanup below.
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, DemNguoiTuyet, true);
        // Pile ids are copied before dong is cleared, so removal notices can still be sent.
        var ds = new List<Dong>(dong);
        dong.Clear(); lich.Clear();
        foreach (var d in ds)
            foreach (var ps in NguoiTrongMap(d.map))
                ps.GsGuiDongDi(d.id);
        XeDang = null;
        nguoi.Clear();
        foreach (var ps in GameObject.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (ps == null || !ps.IsServerInitialized) continue;
            // Resets each player's networked flag and resends the state.
            ps.gsCamTuyet.Value = false;
            ps.GsGuiTrangThai();
        }
        ChatTheGioi("Giáng Sinh đã khép lại — Ông Già Noel về Bắc Cực rồi! Chiếc Tất và Túi Quà Noel vẫn mở được bất cứ lúc nào. Giáng Sinh năm sau gặp lại nhé!");
    }

    // ───── nhịp ─────
    static long gioDangLap = -1;
    /// <summary>
    /// Sorted ascending Unix seconds; Nhip removes due entries from the front.
    /// </summary>
    static readonly List<long> lich = new List<long>();     // các lúc (giây) rải tuyết trong giờ này

    /// <summary>
    /// Does nothing until loaded and running, and closes the run at its first tick at or past
    /// KetThuc.
    /// </summary>
    internal static void Nhip()
    {
        if (!daNap || trangThai != 1) return;
        long now = SuKienTetConfig.BayGioUnix();
        if (now >= KetThuc) { ChotSuKien(); return; }
        var cf = GiangSinhConfig.Lay();

        // Hour index; e.g. any now from 7200 to 10799 gives 2, so the schedule is rebuilt once per
        // clock hour.
        long gio = now / 3600;
        if (gio != gioDangLap)
        {
            gioDangLap = gio;
            // Quy mô sự kiện = số người đang kết nối.
            int nguoi = 0;
            foreach (var ps in GameObject.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                if (ps != null && ps.IsServerInitialized && ps.Owner != null && ps.Owner.IsValid) nguoi++;
            SoDongGioNay = cf.SoDongGio(nguoi);
            lich.Clear();
            // The window ends 60 s before the hour ends but always spans at least 30 s; e.g. now
            // 10750 gives den = max(10780, 10740) = 10780.
            long tu = now, den = Math.Max(now + 30, (gio + 1) * 3600 - 60);
            for (int i = 0; i < SoDongGioNay; i++) lich.Add(tu + (long)(UnityEngine.Random.value * (den - tu)));
            lich.Sort();
        }

        // Rải tối đa 5 đống mỗi nhịp — bám lịch, không chặn vòng lặp.
        int da = 0;
        // An entry is consumed even when RaiMot fails; overdue entries beyond 5 wait for later
        // ticks.
        while (lich.Count > 0 && lich[0] <= now && da < 5)
        {
            lich.RemoveAt(0);
            RaiMot();
            da++;
        }
        // Walks backwards so removals by BoDong do not skip elements.
        for (int i = dong.Count - 1; i >= 0; i--)
            if (dong[i].xong && dong[i].tan <= now) BoDong(dong[i]);
        // When the sled expires, each remaining box is removed for players in the sled map.
        if (XeDang != null && XeDang.het <= now)
        {
            var cu = XeDang;
            XeDang = null;
            foreach (var q in cu.qua) foreach (var ps in NguoiTrongMap(cf.sceneXe))
                    ps.GsGuiQuaDi(q.id);
        }
    }

    /// <summary>
    /// Zero when no run is open; negative after the end time until the run is closed.
    /// </summary>
    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0;

    // ───── tiện ─────
    public static List<PlayerStats> NguoiTrongMap(string map) => TraoCo.NguoiTrongMap(map);

    /// <summary>
    /// 2D distance to the NPC position in the NPC's scene, with the range widened by them.
    /// </summary>
    public static bool GanNoel(PlayerStats p, float them)
    {
        var cau = SuKienTetConfig.Lay();
        return p != null && p.gameObject.scene.name == cau.sceneDat
            && Vector2.Distance(p.transform.position, cau.viTriGoc + cau.viTriOngDo) <= cau.tamVoi + them;
    }

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var ps in GameObject.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (ps != null && ps.IsServerInitialized) ps.GsGuiTrangThai();
    }

    /// <summary>Thông báo ra chat thế giới — dùng chung cho sự kiện và cụm quản lý.</summary>
    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        // Returns without sending when no server manager exists or the text is empty.
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        // The true argument is FishNet's requireAuthenticated flag, so only authenticated clients
        // receive the message.
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Ông Già Noel", message = cau }, true, Channel.Reliable);
        Debug.Log("[Giáng Sinh] " + cau);
    }
}

/// <summary>
/// Created by DamBao on a DontDestroyOnLoad object, so it keeps ticking across scene loads.
/// </summary>
public class GiangSinhServer : MonoBehaviour
{
    float hen;
    /// <summary>
    /// Static so the warning fires once per run; DatLaiNhac clears it on start and on extension.
    /// </summary>
    static bool daNhac;
    public static void DatLaiNhac() { daNhac = false; }

    void Update()
    {
        // Unscaled time keeps the one-second tick independent of Time.timeScale.
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 1f;
        // An exception is logged and hen has already advanced, so the next attempt comes a second
        // later.
        try
        {
            GiangSinh.Nhip();
            // If an extension still leaves one day or less, the warning fires again at the next
            // tick.
            if (GiangSinh.DangChay && !daNhac && GiangSinh.ConLaiGiay <= 86400)
            {
                daNhac = true;
                GiangSinh.ChatTheGioi("Còn 1 ngày nữa là hết Giáng Sinh! Đổi điểm ở Ông Già Noel nhanh nhé — hết sự kiện điểm sẽ mất.");
            }
        }
        catch (Exception e) { Debug.LogError("[Giáng Sinh] Nhịp: " + e); }
    }
}
