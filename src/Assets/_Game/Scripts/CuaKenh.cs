/*
 * Runs a timed summer event on the server in which an angry crab appears in one scene during
 * configured hour windows, or on admin demand for up to 30 minutes. Players lower its anger
 * through TruGian, and the player who empties it, plus every contributor who reached the config
 * threshold, gets chest items: online players receive them directly and others get them by offline
 * mail. Per-player data is read lazily from DatabaseManager into a case-insensitive cache and kept
 * as two records per account: a cumulative score record and a per-day record whose counters are
 * packed into one int. CuaKenhServer calls Nhip every 0.25 s to close the event at its end time,
 * spawn and withdraw the crab, run the periodic pinch, throttle map updates and expire baby crabs.
 * Every admin entry point calls DamBao first, so persisted state is loaded and the ticker exists
 * before anything changes.
 */
using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Sự kiện Hè — Cua Kềnh Say Nắng. Cua và cua con chạy thuần server.
///
/// Ai ra đòn cuối vào cua nhận Rương Cua Vàng (oẳn tù xì) hoặc Rương Cua (kem);
/// những người góp đủ giận cũng nhận Rương Cua.
/// </summary>
public static class CuaKenh
{
    /// <summary>
    /// Key for the score records, the event status row and the leaderboard; the per-day records use
    /// the separate "ck_ngay" key.
    /// </summary>
    private const string MA = "cuakenh";

    /// <summary>
    /// 1 means running and 0 means stopped; daNap turns true once DamBao has read the persisted
    /// status.
    /// </summary>
    private static int trangThai;
    private static bool daNap;
    /// <summary>
    /// Unscaled time until which Top100 reuses topNho; setting it to 0 forces the next call to
    /// reread.
    /// </summary>
    private static float topHan;
    /// <summary>
    /// Keyed by account username regardless of case; cleared when the event starts or closes.
    /// </summary>
    private static readonly Dictionary<string, Nguoi> nguoi = new(StringComparer.OrdinalIgnoreCase);
    private static List<DatabaseManager.SuKienDongTop> topNho = new();

    /// <summary>
    /// Unix time at which the event was started; it also keys every database record, so each new
    /// start begins with fresh records.
    /// </summary>
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    /// <summary>
    /// Once the end time passes, trangThai stays 1 until Nhip calls ChotSuKien, so in that gap this
    /// is false while the event is still open (AdminTrangThai reports this as "waiting to close").
    /// </summary>
    public static bool DangChay => daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix();

    public class Nguoi
    {
        public DatabaseManager.SuKienNguoiDb d;
        public DatabaseManager.SuKienNguoiDb n;   // ngay
        public float hanChoi;
        /// <summary>
        /// -1 never equals LuotCua, which starts at 0 and only grows, so a new entry counts as not
        /// fed in any round.
        /// </summary>
        public int luotDaAn = -1;                 // lượt cua đã ăn
    }

    /// <summary>
    /// Returns the cached entry after refreshing its display name on both records; otherwise reads
    /// both records and caches them only if both reads succeed, so a failed read is retried on the
    /// next call.
    /// </summary>
    public static Nguoi LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername) || DatabaseManager.Instance == null || Dot <= 0) return null;
        if (nguoi.TryGetValue(p.accountUsername, out Nguoi x))
        {
            x.d.ten = x.n.ten = p.playerName.Value;
            return x;
        }
        var db = DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        if (db == null) return null;
        var ng = DatabaseManager.Instance.SuKienDocNguoi("ck_ngay", Dot, p.accountUsername);
        if (ng == null) return null;
        db.ten = ng.ten = p.playerName.Value;
        x = new Nguoi { d = db, n = ng };
        nguoi[p.accountUsername] = x;
        return x;
    }
    /// <summary>
    /// Resetting topHan makes the next Top100 call reread the board, so it reflects the score just
    /// saved.
    /// </summary>
    public static void LuuDiem(Nguoi x) { if (x != null) { DatabaseManager.Instance?.SuKienGhiNguoi(MA, Dot, x.d); topHan = 0; } }
    public static void LuuNgay(Nguoi x) { if (x != null) DatabaseManager.Instance?.SuKienGhiNguoi("ck_ngay", Dot, x.n); }

    // ngay: bit 0 nhanKem + kemTH (8 bit) + kemCa (8 bit) + an (7 bit) + choi (7 bit)
    public struct DemNgay
    {
        public bool nhanKem;
        public int kemTH, kemCa;
        public int an;
        public int choi;
    }
    /// <summary>
    /// Decodes the packed counters, or returns all zeros when the stored day is not today, which
    /// resets the counters daily. Example: diem 1031 = 1 + (3 &lt;&lt; 1) + (2 &lt;&lt; 9) gives
    /// nhanKem true, kemTH 3, kemCa 2, an 0, choi 0.
    /// </summary>
    public static DemNgay Dem(Nguoi x)
    {
        var r = new DemNgay();
        if (x == null || x.n.ngayHai != CuaKenhConfig.HomNay()) return r;   // qua ngày → bắt đầu lại
        int v = x.n.diem;
        r.nhanKem = (v & 1) != 0;
        r.kemTH = (v >> 1) & 0xFF;
        r.kemCa = (v >> 9) & 0xFF;
        r.an = (v >> 17) & 0x7F;
        // choi uses bits 24–30, so the packed value never reaches the sign bit.
        r.choi = (v >> 24) & 0x7F;
        return r;
    }
    /// <summary>
    /// Clamps each counter to its bit width so it cannot spill into its neighbour, e.g. kemTH 300
    /// is stored as 255. It stamps today's date, zeroes loc and saves. x must not be null.
    /// </summary>
    public static void GhiDem(Nguoi x, DemNgay r)
    {
        x.n.ngayHai = CuaKenhConfig.HomNay();
        x.n.diem = (r.nhanKem ? 1 : 0) | (Mathf.Clamp(r.kemTH, 0, 255) << 1) | (Mathf.Clamp(r.kemCa, 0, 255) << 9)
            | (Mathf.Clamp(r.an, 0, 127) << 17) | (Mathf.Clamp(r.choi, 0, 127) << 24);
        x.n.loc = 0;
        LuuNgay(x);
    }

    /// <summary>Cộng điểm cho người chơi rồi lưu.</summary>
    public static void CongDiem(Nguoi x, int diem)
    {
        // Both diem and loc grow; ChotSuKien ranks players and checks thresholds on loc.
        x.d.diem += diem;
        x.d.loc += diem;
        LuuDiem(x);
    }

    /// <summary>
    /// Rereads the top 100 at most once per 30 unscaled seconds unless LuuDiem clears topHan;
    /// without a database or started event it returns whatever list it already holds.
    /// </summary>
    public static List<DatabaseManager.SuKienDongTop> Top100()
    {
        if (DatabaseManager.Instance == null || Dot <= 0) return topNho;
        if (Time.unscaledTime < topHan) return topNho;
        topHan = Time.unscaledTime + 30;
        topNho = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 100);
        return topNho;
    }

    // ---------- cua đang ra ----------
    public static bool CuaSong { get; private set; }
    /// <summary>
    /// Incremented on each spawn; DaAnLuotNay compares it with Nguoi.luotDaAn.
    /// </summary>
    public static int LuotCua { get; private set; }              // đếm từng lần ra
    public static int Mau { get; private set; }
    public static int MauMax { get; private set; }
    /// <summary>
    /// Random 0, 1 or 2, because the int overload of Random.Range excludes the upper bound.
    /// </summary>
    public static int Tat { get; private set; }
    public static Vector2 ViTri { get; private set; }
    public static IReadOnlyList<CuaCon> DanhSachCuaCon => cuaCon;

    /// <summary>
    /// Anger one account removed from the current crab; discarded when the crab dies or leaves.
    /// </summary>
    private class Gop { public string user, ten; public int gian; }
    private static readonly Dictionary<string, Gop> gop = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unix time before which Nhip will not spawn a scheduled crab: set to death time +
    /// giayHoiSinh, or now + 60 after a failed placement.
    /// </summary>
    private static long henRa;
    private static bool epRa;                                    // gọi bằng tay: tối đa 30 phút, không phụ thuộc khung giờ
    private static long hetEp;
    /// <summary>
    /// Unscaled time of the next pinch.
    /// </summary>
    private static float henKep;
    private static float henGui;
    /// <summary>
    /// Dirty flag for crab state; Nhip sends it at most every 0.5 s using henGui.
    /// </summary>
    private static bool canGui;

    public class CuaCon
    {
        public int id;
        public Vector2 goc;
        public int hat;
        public float sinh;   // thời điểm sinh (unscaled)
    }
    private static readonly List<CuaCon> cuaCon = new();
    /// <summary>
    /// Never reset, so baby ids stay unique across rounds and events.
    /// </summary>
    private static int idCuaCon = 1;

    /// <summary>Cua con chạy tán loạn theo quỹ đạo dao động (hat riêng mỗi con).</summary>
    public static Vector2 ViTriCuaCon(Vector2 goc, int hat, float t, float banKinh)
    {
        var rng = new System.Random(hat);
        float tanSo1 = 0.35f + (float)rng.NextDouble() * 0.25f;
        float tanSo2 = 0.3f + (float)rng.NextDouble() * 0.3f;
        float pha1 = (float)rng.NextDouble() * 6.283f;
        float pha2 = (float)rng.NextDouble() * 6.283f;
        return goc + new Vector2(banKinh * 0.8f * Mathf.Sin(tanSo1 * t + pha1), banKinh * 0.55f * Mathf.Sin(tanSo2 * t + pha2));
    }

    /// <summary>
    /// Uses the configured position, or the scene centre when that is zero, then a spot near it. It
    /// returns without spawning if either lookup fails, leaving CuaSong false for callers to check.
    /// Example: mauCoBan 100, mauMoiNguoiOnline 20 and 5 players give 200, which mauToiDa 150 caps
    /// to 150.
    /// </summary>
    private static void RaCua(bool ep)
    {
        var cfg = CuaKenhConfig.Lay();
        var sceneCua = SceneManager.GetSceneByName(cfg.sceneCua);
        var viTri = cfg.viTriCua;
        if (viTri == Vector2.zero && !TraoCoViTri.TamMap(sceneCua, out viTri)) return;
        if (!TraoCoViTri.ChonGanTam(sceneCua, viTri, out var viTriSau, 60)) return;   // tìm chỗ gần tâm
        int nguoiVaoSau = 0;
        // Counts server-side players with a valid owner in every loaded scene, not only the
        // crab's.
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsValid) nguoiVaoSau++;
        MauMax = Mathf.Clamp(cfg.mauCoBan + cfg.mauMoiNguoiOnline * nguoiVaoSau, 1, Mathf.Max(1, cfg.mauToiDa));
        Mau = MauMax;
        Tat = UnityEngine.Random.Range(0, 3);
        ViTri = viTriSau;
        CuaSong = true;
        LuotCua++;
        gop.Clear();
        epRa = ep;
        // Set on every spawn but only checked by Nhip when epRa is true.
        hetEp = SuKienTetConfig.BayGioUnix() + 1800;   // cứ gọi là phải xong trong 30 phút
        // The first pinch comes one full interval after the crab appears.
        henKep = Time.unscaledTime + cfg.giayMoiLanKep;
        canGui = true;
        ChatTheGioi($"Trời nắng quá, CUA KỀNH nổi giận bò lên {TenMap(cfg.sceneCua)}! Mang Kem Que tới cho nó ăn hoặc oẳn tù xì hạ hỏa — ai ra đòn cuối nhận Rương Cua Vàng!");
    }

    /// <summary>
    /// Withdraws the crab without rewards and pushes its state at once instead of waiting for the
    /// throttle.
    /// </summary>
    private static void CuaBoDi(string cau)
    {
        CuaSong = false;
        gop.Clear();
        canGui = true;
        GuiCuaChoMap();
        if (!string.IsNullOrEmpty(cau)) ChatTheGioi(cau);
    }

    /// <summary>
    /// Removes at most the remaining anger and records only that much as contribution: with Mau 5,
    /// so 8 removes 5. The caller whose share brings Mau to 0 becomes the last hitter in HaCua.
    /// </summary>
    public static void TruGian(PlayerStats p, int so, bool dungOanTuXi)
    {
        if (!CuaSong || so <= 0 || p == null) return;
        int phan = Mathf.Min(so, Mau);
        Mau -= phan;
        if (!gop.TryGetValue(p.accountUsername, out var g)) gop[p.accountUsername] = g = new Gop { user = p.accountUsername };
        g.ten = p.playerName.Value;
        g.gian += phan;
        canGui = true;
        if (Mau <= 0) HaCua(p, dungOanTuXi);
    }

    /// <summary>
    /// The last hitter gets the gold chest if the crab was defeated by rock-paper-scissors,
    /// otherwise the normal chest. Each contributor with gian ≥ gopToiThieu also gets a normal
    /// chest, so the last hitter can receive two. Items FindItem cannot find are skipped.
    /// </summary>
    private static void HaCua(PlayerStats nguoiCuoi, bool dungOanTuXi)
    {
        var cfg = CuaKenhConfig.Lay();
        CuaSong = false;
        // Schedules the next spawn; clearing epRa makes it wait for an hour window again.
        henRa = SuKienTetConfig.BayGioUnix() + cfg.giayHoiSinh;
        epRa = false;

        var vang = ItemData.FindItem("HE_ruong_cua_vang");
        var cua = ItemData.FindItem("HE_ruong_cua");
        var nhan = new Dictionary<string, List<ItemData>>(StringComparer.OrdinalIgnoreCase);
        var ten = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Groups items per account; the last display name seen is the one used for mail.
        void Them(string user, string tenNv, ItemData mon)
        {
            if (mon == null) return;
            if (!nhan.TryGetValue(user, out var ds)) nhan[user] = ds = new List<ItemData>();
            ds.Add(mon);
            ten[user] = tenNv;
        }
        Them(nguoiCuoi.accountUsername, nguoiCuoi.playerName.Value, dungOanTuXi ? vang : cua);
        foreach (var g in gop.Values)
            if (g.gian >= cfg.gopToiThieu) Them(g.user, g.ten, cua);

        var dangOnline = new Dictionary<string, PlayerStats>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized && !string.IsNullOrEmpty(p.accountUsername)) dangOnline[p.accountUsername] = p;
        foreach (var kv in nhan)
            foreach (var mon in kv.Value)
            {
                // Online players (matched by username in any scene) get the item directly; others
                // get it by mail addressed to their display name.
                if (dangOnline.TryGetValue(kv.Key, out var p)) p.CkTraoRuong(mon);
                else DatabaseManager.Instance?.GuiThuVatPhamOffline(ten[kv.Key], "Quà Hạ Cua Kềnh", $"Quà lượt hạ Cua Kềnh bạn đã góp sức.", mon.itemName, 1, 0, 0);
            }

        string cachHa = dungOanTuXi ? "bằng một ván oẳn tù xì" : "bằng một que kem mát lạnh";
        ChatTheGioi($"{nguoiCuoi.playerName.Value} hạ hỏa Cua Kềnh {cachHa}" + (dungOanTuXi ? " và nhận Rương Cua Vàng!" : "!")
            + $" {Mathf.Max(0, nhan.Count - 1)} người góp sức cũng nhận Rương Cua. Cua Con đang chạy tán loạn — chạm nhanh lên!");
        gop.Clear();

        // Count lies in [cuaConIt, cuaConNhieu] inclusive, because of the +1 on the int
        // Random.Range.
        int soCon = UnityEngine.Random.Range(cfg.cuaConIt, cfg.cuaConNhieu + 1);
        for (int i = 0; i < soCon; i++)
            cuaCon.Add(new CuaCon { id = idCuaCon++, goc = ViTri, hat = UnityEngine.Random.Range(1, int.MaxValue), sinh = Time.unscaledTime });
        canGui = true;
        GuiCuaChoMap();
        foreach (var pt in NguoiTrongMap(cfg.sceneCua)) pt.CkGuiCuaCon();
    }
    public static CuaCon TimCuaCon(int id) => cuaCon.Find(c => c.id == id);
    /// <summary>
    /// Removes a baby and tells the crab's map; the catcher name is empty when it expired (Nhip
    /// passes null).
    /// </summary>
    public static void BoCuaCon(CuaCon c, PlayerStats nguoiBat)
    {
        cuaCon.Remove(c);
        foreach (var p in NguoiTrongMap(CuaKenhConfig.Lay().sceneCua)) p.CkGuiCuaConDi(c.id, nguoiBat != null ? nguoiBat.playerName.Value : "");
    }

    /// <summary>
    /// True only when the player was marked fed during the current crab round.
    /// </summary>
    public static bool DaAnLuotNay(Nguoi x) => x != null && x.luotDaAn == LuotCua;

    /// <summary>
    /// Players within banKinhKep who were not fed this round and are above khongKepDuoi lose
    /// min(matMauKep, health − khongKepDuoi), so nobody drops below the floor: health 30, floor 10,
    /// matMauKep 25 gives a loss of 20. The map is notified only if someone was pinched.
    /// </summary>
    private static void Kep()
    {
        var cfg = CuaKenhConfig.Lay();
        var benh = new List<string>();
        foreach (var p in NguoiTrongMap(cfg.sceneCua))
        {
            // Converting the position to Vector2 drops z.
            if (Vector2.Distance(p.transform.position, ViTri) > cfg.banKinhKep) continue;
            var x = LayNguoi(p);
            if (DaAnLuotNay(x)) continue;    // đã ăn trong lượt này thì không bị kẹp
            if (p.CurrentHealth <= cfg.khongKepDuoi) continue;
            p.CkBiKep(Mathf.Min(cfg.matMauKep, p.CurrentHealth - cfg.khongKepDuoi));
            benh.Add(p.playerName.Value);
        }
        if (benh.Count == 0) return;
        var mang = benh.ToArray();
        foreach (var p in NguoiTrongMap(cfg.sceneCua)) p.CkGuiKep(mang);
    }

    // ---------- vòng đời ----------

    public static void DamBao()
    {
        // Runs once; without a database daNap stays false, so a later call retries. If no status
        // row exists, the defaults keep the event stopped.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var db = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (db.co) { Dot = db.dot; KetThuc = db.ketThuc; trangThai = db.trangThai; }
        var go = new GameObject("[CuaKenhServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<CuaKenhServer>();
        Debug.Log($"[Cua Kềnh] Nạp trạng thái: chạy={trangThai == 1}, đợt={Dot}, hết={KetThuc}");
    }

    /// <summary>
    /// Refuses while the event or any other event sharing the NPC spot is running. An expired but
    /// unclosed run is closed first so its prizes are paid. It then starts a new run keyed by the
    /// current time.
    /// </summary>
    public static string AdminBat(int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Cua Kềnh đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        SuKienTet.DamBao(); SuKienHoa.DamBao(); GioTo.DamBao(); TraoCo.DamBao();
        if (SuKienTet.DangChay) return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay) return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        if (GioTo.DangChay) return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        if (TraoCo.DangChay) return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        TrungThu.DamBao();
        if (TrungThu.DangChay) return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        Halloween.DamBao();
        if (Halloween.DangChay) return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";
        GiangSinh.DamBao();
        if (GiangSinh.DangChay) return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";
        if (trangThai == 1) ChotSuKien();
        var cfg = CuaKenhConfig.Lay();
        // 200 becomes 120; 0 or less uses soNgayMacDinh.
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cfg.soNgayMacDinh;
        long bay = SuKienTetConfig.BayGioUnix();
        Dot = bay; KetThuc = bay + soNgay * 86400L; trangThai = 1;
        nguoi.Clear(); topNho.Clear(); topHan = 0;
        // Resets crab state so the first spawn of the new run can happen immediately; DatLaiNhac
        // lets the one-day reminder fire again.
        CuaSong = false; cuaCon.Clear(); henRa = 0; epRa = false;
        CuaKenhServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Hè về rồi! Cô Bán Kem đã tới {SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)}, sự kiện Cua Kềnh Say Nắng kéo dài {soNgay} ngày. "
            + $"Nhận Kem Que miễn phí mỗi ngày, rồi tới {TenMap(cfg.sceneCua)} hạ hỏa Cua Kềnh trong các khung giờ {ChuKhungGio()}!");
        return $"Đã BẬT sự kiện Cua Kềnh {soNgay} ngày.";
    }

    /// <summary>
    /// Needs DangChay, so an expired but unclosed run cannot be extended. Days are clamped to 1–60,
    /// and the reminder is re-armed in case the end moves back beyond one day.
    /// </summary>
    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Cua Kềnh không chạy, không gia hạn được.";
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        CuaKenhServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Sự kiện Cua Kềnh được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        // Checks trangThai rather than DangChay, so it also closes a run whose end time has
        // already passed.
        if (trangThai != 1) return "Sự kiện Cua Kềnh không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Cua Kềnh (quà top đã gửi thư, kem đã tan).";
    }

    public static string AdminGoiCua()
    {
        DamBao();
        if (!DangChay) return "Sự kiện Cua Kềnh không chạy.";
        if (CuaSong) return "Cua đang ở ngoài rồi.";
        // Ignores hour windows; success is detected through CuaSong because RaCua can fail
        // silently.
        RaCua(true);
        if (!CuaSong) return "Không tìm được chỗ cho cua bò ra (map chưa nạp?).";
        GuiCuaChoMap();
        return "Đã gọi Cua Kềnh ra (bỏ qua khung giờ, tối đa 30 phút).";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay) return trangThai == 1 ? "Sự kiện Cua Kềnh đã hết giờ, đang chờ chốt." : "Sự kiện Cua Kềnh đang TẮT.";
        long cl = KetThuc - SuKienTetConfig.BayGioUnix();
        string cua = CuaSong ? $"cua đang ra: giận {Mau}/{MauMax}, tật {CuaKenhConfig.TenTay(Tat)}, {gop.Count} người góp"
                             : (CuaKenhConfig.Lay().TrongKhungGio() ? "trong khung giờ, cua sắp ra" : $"ngoài khung giờ ({ChuKhungGio()})");
        // cl = 90000 shows as 1 day 1 hour.
        return $"Cua Kềnh · còn {cl / 86400} ngày {cl % 86400 / 3600} giờ · {cua} · cua con {cuaCon.Count}";
    }
    public static string ChuKhungGio()
    {
        var s = new List<string>();
        foreach (var k in CuaKenhConfig.Lay().khungGio) s.Add($"{k.tu}h–{k.den}h");
        return string.Join(", ", s);
    }

    /// <summary>
    /// Status 0 is persisted before the payout, so an exception in the payout (caught and logged)
    /// still leaves the event closed.
    /// </summary>
    public static void ChotSuKien()
    {
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        var cfg = CuaKenhConfig.Lay();
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0);
        CuaSong = false; cuaCon.Clear();
        try
        {
            var all = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 0);
            var top3 = new List<string>();
            for (int i = 0; i < all.Count; i++)
            {
                int hon = i + 1;
                // Stops at the first rank without a config tier. A rank below its loc threshold
                // (at least 1) gets nothing, and later ranks are not shifted up.
                var h = cfg.HangCua(hon); if (h == null) break;
                if (all[i].loc >= Mathf.Max(1, h.locToiThieu))
                {
                    DatabaseManager.Instance.GuiThuVatPhamOffline(all[i].ten, "Quà Top · Cua Kềnh Say Nắng",
                        $"Chúc mừng bạn đứng hạng {hon} sự kiện Hè Cua Kềnh với {all[i].loc} điểm!", "", 0, h.xu, h.kc);
                    if (hon <= 3) top3.Add($"{hon}. {all[i].ten} ({all[i].loc} điểm)");
                }
            }
            ChatTheGioi("Mùa hè Cua Kềnh đã khép lại, cua về biển rồi! "
                + (top3.Count > 0 ? "Top: " + string.Join(" · ", top3) + ". " : "")
                + "Quà top đã gửi thư; Kem Que đã tan chảy, rương thì vẫn mở được. Hẹn hè năm sau!");
        }
        catch (Exception e) { Debug.LogError("[Cua Kềnh] Phát quà top: " + e); }
        nguoi.Clear(); topNho.Clear();
        // Every server-side player gets CkDonKem(true) and fresh event and crab state.
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) { p.CkDonKem(true); p.CkGuiTrangThai(); p.CkGuiCua(); }
    }

    /// <summary>
    /// Order matters: closing at the end time comes first and returns. Then spawn, withdraw (a
    /// scheduled crab at the window end, a forced crab at hetEp), pinch, throttled send and baby
    /// expiry run in turn.
    /// </summary>
    internal static void Nhip()
    {
        if (!daNap || trangThai != 1) return;
        long bay = SuKienTetConfig.BayGioUnix();
        if (bay >= KetThuc) { ChotSuKien(); return; }
        var cfg = CuaKenhConfig.Lay();
        bool trongKhungGio = cfg.TrongKhungGio();
        // A failed placement postpones the next attempt by 60 s instead of retrying every tick.
        if (!CuaSong && trongKhungGio && bay >= henRa) { RaCua(false); if (CuaSong) GuiCuaChoMap(); else henRa = bay + 60; }
        if (CuaSong && !epRa && !trongKhungGio) CuaBoDi("Hết giờ, Cua Kềnh bò về biển nghỉ trưa rồi. Hẹn khung giờ sau nhé!");
        if (CuaSong && epRa && bay >= hetEp) CuaBoDi("Cua Kềnh bò về biển rồi.");
        // The interval is floored at 1 s so a zero config value cannot pinch every tick.
        if (CuaSong && Time.unscaledTime >= henKep) { henKep = Time.unscaledTime + Mathf.Max(1f, cfg.giayMoiLanKep); Kep(); }
        if (canGui && Time.unscaledTime >= henGui) { henGui = Time.unscaledTime + 0.5f; GuiCuaChoMap(); }
        // cua con đào thoát khi hết giờ
        for (int i = cuaCon.Count - 1; i >= 0; i--)
            if (Time.unscaledTime - cuaCon[i].sinh >= cfg.giayCuaCon) BoCuaCon(cuaCon[i], null);
    }

    public static void GuiCuaChoMap()
    {
        // Clears the dirty flag, then sends state only to players in the crab scene.
        canGui = false;
        foreach (var p in NguoiTrongMap(CuaKenhConfig.Lay().sceneCua)) p.CkGuiCua();
    }
    /// <summary>
    /// Can be negative after the end time until ChotSuKien runs; 0 when stopped.
    /// </summary>
    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0;
    public static List<PlayerStats> NguoiTrongMap(string map) => TraoCo.NguoiTrongMap(map);
    public static string TenMap(string m) => m == "City" ? "quảng trường Thành Phố" : SuKienTet.TenScene(m);
    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) p.CkGuiTrangThai();
    }
    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        // Does nothing without a server manager or with empty text.
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Cô Bán Kem", message = cau });
        Debug.Log($"[Cua Kềnh] {cau}");
    }
}

/// <summary>Nhịp server: chạy vòng đời Cua Kềnh mỗi 0,25 giây và nhắc khi còn 1 ngày.</summary>
public class CuaKenhServer : MonoBehaviour
{
    private float hen;
    /// <summary>
    /// Static, so the one-day reminder fires once per run until DatLaiNhac re-arms it.
    /// </summary>
    private static bool daNhac;
    public static void DatLaiNhac() => daNhac = false;
    /// <summary>
    /// Runs four times per second; exceptions are logged so one failure does not stop later ticks.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 0.25f;
        try
        {
            CuaKenh.Nhip();
            // Fires the reminder once the remaining time drops to one day or less.
            if (CuaKenh.DangChay && !daNhac && CuaKenh.ConLaiGiay <= 86400)
            {
                daNhac = true;
                CuaKenh.ChatTheGioi("Còn 1 ngày nữa Cua Kềnh về biển! Đổi điểm ở Cô Bán Kem nhanh nhé — hết sự kiện Kem Que sẽ tan, điểm cũng mất.");
            }
        }
        catch (Exception e) { Debug.LogError("[Cua Kềnh] Nhịp: " + e); }
    }
}
