using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Server;
using UnityEngine;

// SỰ KIỆN HALLOWEEN (server, static): tích điểm sự kiện, xếp top, gửi quà top qua thư khi kết thúc.
// Cơ chế: mỗi giờ rải một số cú ám theo số người online; mỗi cú chọn ngẫu nhiên một người đủ điều kiện
// trong các map sự kiện, đánh dấu Bí Ngô Thật hoặc Giả trong một khoảng thời gian.
// Hết sự kiện: thu lại bộ bí ngô của mọi người đang online.
public static class Halloween
{
    const string MA = "halloween";

    /// <summary>
    /// trangThai can stay 1 after KetThuc has passed; DangChay also checks the end time.
    /// </summary>
    static int trangThai;                 // 0: tắt · 1: đang chạy
    static bool daNap;
    static float topHan;
    static float henKiemDo;
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    public static bool DangChay => daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix();

    static readonly Dictionary<string, Nguoi> nguoi = new Dictionary<string, Nguoi>(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> daLua = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // "cho|mac" trong ngày
    static int ngayDaLua = -1;

    public class Nguoi
    {
        public DatabaseManager.SuKienNguoiDb d;   // điểm
        public DatabaseManager.SuKienNguoiDb n;   // ngày: thu lúa, tự mặc bộ đồ
    }

    public static Nguoi LayNguoi(PlayerStats p)
    {
        // Returns null while no run has been started (Dot is 0).
        if (p == null || string.IsNullOrEmpty(p.accountUsername) || DatabaseManager.Instance == null || Dot <= 0) return null;
        // The cached display name is refreshed on every lookup so saves and the top list use the
        // current name.
        if (nguoi.TryGetValue(p.accountUsername, out Nguoi n)) { n.d.ten = n.n.ten = p.playerName.Value; return n; }
        var d = DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        // If either record fails to load, nothing is cached, so the next call retries the
        // database.
        if (d == null) return null;
        var nn = DatabaseManager.Instance.SuKienDocNguoi("hw_ngay", Dot, p.accountUsername);
        if (nn == null) return null;
        d.ten = nn.ten = p.playerName.Value;
        n = new Nguoi { d = d, n = nn };
        nguoi[p.accountUsername] = n;
        return n;
    }
    /// <summary>
    /// Clearing topHan makes the next Top100 call reread the database rather than serve a stale
    /// cache.
    /// </summary>
    public static void LuuDiem(Nguoi x) { if (x != null) { DatabaseManager.Instance?.SuKienGhiNguoi(MA, Dot, x.d, false); topHan = 0f; } }
    public static void LuuNgay(Nguoi x) { if (x != null) DatabaseManager.Instance?.SuKienGhiNguoi("hw_ngay", Dot, x.n, false); }

    public static void CongDiem(Nguoi x, int diem)
    {
        if (x == null || diem <= 0) return;
        x.d.diem += diem;
        x.d.loc += diem;
        LuuDiem(x);
    }

    // ========== LÚA ==========

    /// <summary>Số lúa đã thu hôm nay.</summary>
    public static int LuaHomNay(Nguoi x) => x == null ? 0 : (x.n.ngayHai == HalloweenConfig.HomNay() ? x.n.diem : 0);

    /// <summary>Đếm lúa mới thu hôm nay.</summary>
    public static void DemLua(Nguoi x)
    {
        int ngay = HalloweenConfig.HomNay();
        // The first harvest of a new day resets the count before adding to it.
        if (x.n.ngayHai != ngay) { x.n.ngayHai = ngay; x.n.diem = 0; }
        x.n.diem++;
        LuuNgay(x);
    }

    public static bool DangTuMac(Nguoi x) => x != null && x.n.loc == 1;
    public static void DatTuMac(Nguoi x, bool mac)
    {
        if (x == null) return;
        int v = mac ? 1 : 0;
        if (x.n.loc == v) return;
        x.n.loc = v;
        LuuNgay(x);
    }

    /// <summary>Hôm nay "cho" đã cấp cho "mac" chưa.</summary>
    public static bool DaLuaCap(string nguoiCho, string nguoiMac)
    {
        int ngay = HalloweenConfig.HomNay();
        // The per-day "giver|wearer" set is emptied when the day changes, so each pair may grant
        // once per day.
        if (ngay != ngayDaLua) { ngayDaLua = ngay; daLua.Clear(); }
        return daLua.Contains(nguoiCho + "|" + nguoiMac);
    }
    public static void GhiLuaCap(string nguoiCho, string nguoiMac)
    {
        int ngay = HalloweenConfig.HomNay();
        if (ngay != ngayDaLua) { ngayDaLua = ngay; daLua.Clear(); }
        daLua.Add(nguoiCho + "|" + nguoiMac);
    }

    static List<DatabaseManager.SuKienDongTop> topNho = new List<DatabaseManager.SuKienDongTop>();
    public static List<DatabaseManager.SuKienDongTop> Top100()
    {
        if (DatabaseManager.Instance == null || Dot <= 0) return topNho;
        // The top list is reread at most every 30 s unless a score save resets the timer.
        if (Time.unscaledTime < topHan) return topNho;
        topHan = Time.unscaledTime + 30f;
        topNho = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 100);
        return topNho;
    }

    // ========== AM TU DONG ==========
    // Cú ám tự chọn người trong các map sự kiện, kéo dài phutAm phút.

    public class Am
    {
        public PlayerStats p;
        public string user;
        public bool that;
        public float het;
    }

    static readonly List<Am> am = new List<Am>();
    static readonly List<long> lich = new List<long>();     // Unix giây các giờ ám trong giờ này
    static long gioDangLap = -1;
    public static int SoAmGioNay { get; private set; }
    public static int DaAmGioNay { get; private set; }

    public static Am AmCua(PlayerStats p)
    {
        if (p == null) return null;
        foreach (var a in am) if (a.p == p) return a;
        return null;
    }

    /// <summary>Tính lại trạng thái bí ngô (bị ám hoặc đang tự mặc) rồi báo qua hwBiNgo.</summary>
    public static void CapNhatHien(PlayerStats p)
    {
        if (p == null || !p.IsServerInitialized) return;
        // Reads only the in-memory cache, never the database, so a player not yet loaded counts as
        // not self-wearing.
        bool muonAo = DangChay && (AmCua(p) != null || DangTuMac(LayNguoiNeuCo(p)));
        if (p.hwBiNgo.Value == muonAo) return;
        p.hwBiNgo.Value = muonAo;
        if (muonAo) { p.dangCuoi.Value = false; p.dangCamBong.Value = false; }  // bộ bí ngô là trang phục — lên trước là mất câu cưới/bóng
    }

    static Nguoi LayNguoiNeuCo(PlayerStats p)
        => (p != null && !string.IsNullOrEmpty(p.accountUsername) && nguoi.TryGetValue(p.accountUsername, out var x)) ? x : null;

    static bool DuocAm(PlayerStats p, HalloweenConfig cf)
    {
        if (p == null || !p.IsServerInitialized || p.Owner == null || !p.Owner.IsValid) return false;
        if (string.IsNullOrEmpty(p.accountUsername) || AmCua(p) != null) return false;
        if (Array.IndexOf(cf.cacMap, p.gameObject.scene.name) < 0) return false;       // chỉ các map sự kiện
        if (p.isImprisoned.Value || DaKham.TatThuCuoi(p)) return false;                // trong tù
        var v = p.GetComponent<PlayerVisibility>();
        if (v != null && v.isInMine.Value) return false;                               // đang ở mỏ
        return true;
    }

    static bool AmMot()
    {
        var cf = HalloweenConfig.Lay();
        var ds = new List<PlayerStats>();
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (DuocAm(p, cf)) ds.Add(p);
        if (ds.Count == 0) return false;
        var chon = ds[UnityEngine.Random.Range(0, ds.Count)];
        // If the chosen player's records cannot be loaded, the attempt fails without picking
        // someone else.
        if (LayNguoi(chon) == null) return false;
        // Real or fake is rolled independently per haunt with probability tiLeThat. The end time
        // uses unscaled time, so it is unaffected by timeScale.
        var a = new Am { p = chon, user = chon.accountUsername, that = UnityEngine.Random.value < cf.tiLeThat, het = Time.unscaledTime + cf.phutAm * 60f };
        am.Add(a);
        CapNhatHien(chon);
        chon.HwBaoBiAm(true, cf.phutAm * 60f);
        Debug.Log("[Halloween] Ám " + chon.accountUsername + " (" + (a.that ? "THẬT" : "GIẢ") + ")");
        return true;
    }

    public static void BoAm(Am a, bool baoHet)
    {
        if (a == null) return;
        am.Remove(a);
        if (a.p != null && a.p.IsServerInitialized)
        {
            CapNhatHien(a.p);
            if (baoHet) a.p.HwBaoBiAm(false, 0f);
        }
    }

    /// <summary>Nạp trạng thái và tạo đồng hồ sự kiện khi server khởi động — sự kiện tự chạy tiếp qua restart.</summary>
    public static void DamBao()
    {
        // daNap is set before anything else so only one [HalloweenServer] object is ever created.
        // If the database is not up yet, the next call tries again.
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var tt = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (tt.co) { Dot = tt.dot; KetThuc = tt.ketThuc; trangThai = tt.trangThai; }
        var go = new GameObject("[HalloweenServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<HalloweenServer>();
        Debug.Log("[Halloween] Nạp trạng thái: chạy=" + (trangThai == 1) + ", đợt=" + Dot + ", hết=" + KetThuc);
    }

    /// <summary>Bật sự kiện (không bật khi sự kiện khác đang dùng chỗ đứng NPC).</summary>
    public static string AdminBat(int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Halloween đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        SuKienTet.DamBao(); SuKienHoa.DamBao(); GioTo.DamBao(); TraoCo.DamBao(); CuaKenh.DamBao(); TrungThu.DamBao();
        if (SuKienTet.DangChay) return "Sự kiện Tết đang chạy (cùng chỗ đứng NPC) — kết thúc Tết trước đã.";
        if (SuKienHoa.DangChay) return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        if (GioTo.DangChay) return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        if (TraoCo.DangChay) return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        if (CuaKenh.DangChay) return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        if (TrungThu.DangChay) return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        GiangSinh.DamBao();
        if (GiangSinh.DangChay) return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";
        // An earlier run still marked as running (expired but not closed) is closed first. Its top
        // prizes then go out under the old Dot before Dot is overwritten.
        if (trangThai == 1) ChotSuKien();
        var cf = HalloweenConfig.Lay();
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cf.soNgayMacDinh;
        long bay = SuKienTetConfig.BayGioUnix();
        // Dot is the start time in Unix seconds and identifies this run. Every score and daily
        // record is stored under it, so a new run starts from zero.
        Dot = bay; KetThuc = bay + soNgay * 86400L; trangThai = 1;
        // All caches belong to the previous Dot and must not leak into the new run.
        nguoi.Clear(); topNho.Clear(); topHan = 0f; am.Clear(); lich.Clear(); gioDangLap = -1; daLua.Clear(); ngayDaLua = -1;
        // Re-arms the one-day-left reminder for the new end time.
        HalloweenServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Halloween tới rồi! Bà Phù Thủy đã ghé {SuKienTet.TenScene(SuKienTetConfig.Lay().sceneDat)}, sự kiện kéo dài {soNgay} ngày. "
                  + "Bí Ngô ma đang lảng vảng khắp nơi — cho kẹo đúng Bí Ngô Thật để nhận Rương Bí Ngô, coi chừng Bí Ngô Giả và những kẻ đội lốt đi lừa kẹo!");
        return $"Đã BẬT sự kiện Halloween {soNgay} ngày.";
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Halloween không chạy, không gia hạn được.";
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        HalloweenServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Halloween được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    public static string AdminKetThuc()
    {
        DamBao();
        // Checks trangThai rather than DangChay, so a run that ran out of time but was never
        // closed can still be closed here.
        if (trangThai != 1) return "Sự kiện Halloween không chạy.";
        ChotSuKien();
        return "Đã KẾT THÚC sự kiện Halloween (quà top đã gửi thư, bộ bí ngô đã thu lại).";
    }

    public static string AdminAmNgay(int so)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Halloween không chạy.";
        int d = 0;
        // Each successful call excludes the newly haunted player (AmCua check), so up to 30
        // different players can be haunted.
        for (int i = 0; i < Mathf.Clamp(so, 1, 30); i++) if (AmMot()) d++;
        return d > 0 ? $"Đã ám {d} người." : "Không có ai đủ điều kiện để ám (map, tù, mỏ, sân bóng…).";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay)
            return trangThai == 1 ? "Sự kiện Halloween đã hết giờ, đang chờ chốt." : "Sự kiện Halloween đang TẮT.";
        // Example: 90061 s left shows as 1 day 1 hour.
        long con = KetThuc - SuKienTetConfig.BayGioUnix();
        int t = 0; foreach (var a in am) if (a.that) t++;
        int ao = 0; foreach (var x in nguoi.Values) if (x.n.loc == 1) ao++;
        return $"Halloween · còn {con / 86400} ngày {con % 86400 / 3600} giờ · giờ này đã ám {DaAmGioNay}/{SoAmGioNay} · "
             + $"đang bị ám {am.Count} ({t} thật) · đang tự mặc {ao}";
    }

    /// <summary>Khép sự kiện: phát quà top (gửi thư), thu bộ bí ngô của người đang online.</summary>
    public static void ChotSuKien()
    {
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        var cf = HalloweenConfig.Lay();
        // State is switched off and saved before prizes go out. A failure or a repeated call then
        // hits the guard above instead of mailing prizes twice.
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, 0, true);
        am.Clear();
        lich.Clear();
        try
        {
            var tops = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 0);
            var hang = new List<string>();
            for (int i = 0; i < tops.Count; i++)
            {
                int r = i + 1;
                var hg = cf.HangCua(r);
                // Prizes stop at the first rank with no configured tier.
                if (hg == null) break;
                // Max(1, …) means a player with 0 points never gets a prize, even if the rank's
                // minimum is set to 0.
                if (tops[i].loc >= Mathf.Max(1, hg.locToiThieu))
                {
                    DatabaseManager.Instance.GuiThuVatPhamOffline(tops[i].ten, "Quà Top · Halloween",
                        $"Chúc mừng bạn đứng hạng {r} sự kiện Halloween với {tops[i].loc} điểm!", "", 0, hg.xu, hg.kc);
                    if (r <= 3) hang.Add(r + ". " + tops[i].ten + " (" + tops[i].loc + " điểm)");
                }
            }
            ChatTheGioi("Halloween đã khép lại, Bà Phù Thủy cưỡi chổi bay đi rồi! "
                + (hang.Count > 0 ? "Top: " + string.Join(" · ", hang) + ". " : "")
                + "Quà top đã gửi thư; Bộ Đầu Bí Ngô đã được thu lại, Rương Bí Ngô và Kẹo Ma thì vẫn giữ. Hẹn Halloween năm sau!");
        }
        catch (Exception e) { Debug.LogError("[Halloween] Phát quà top: " + e); }
        nguoi.Clear();
        topNho.Clear();
        // Only players loaded on this server are stripped of the outfit here.
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {       // ai đang mặc bộ bí ngô bị lột về
            if (p == null || !p.IsServerInitialized) continue;
            p.hwBiNgo.Value = false;
            p.HwThuBoDo(true);
            p.HwGuiTrangThai();
        }
    }

    internal static void Nhip()
    {
        if (!daNap || trangThai != 1) return;
        long bay = SuKienTetConfig.BayGioUnix();
        if (bay >= KetThuc) { ChotSuKien(); return; }
        var cf = HalloweenConfig.Lay();

        // Whole hours since the Unix epoch; a change triggers re-planning for the new hour.
        long gio = bay / 3600;
        if (gio != gioDangLap)
        {
            gioDangLap = gio;
            int dem = 0;
            foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                if (p != null && p.IsServerInitialized && p.Owner != null && p.Owner.IsValid) dem++;
            SoAmGioNay = cf.SoLanAmGio(dem);
            DaAmGioNay = 0;
            // Rải đều slot trong giờ — mỗi slot tự chọn riêng một cú ám khi POP.
            lich.Clear();
            // End of the spread window is 30 s before the next hour, but never less than 30 s
            // after now. If the hour starts being planned at 3590 s past the hour, the slots all
            // fall within the next 30 s rather than in a window that ends before now.
            long dau = bay, cuoi = Math.Max(bay + 30, (gio + 1) * 3600 - 30);
            for (int i = 0; i < SoAmGioNay; i++) lich.Add(dau + (long)(UnityEngine.Random.value * (cuoi - dau)));
            lich.Sort();
        }
        int soNhip = 0;
        // Slots left over when the cap is hit stay at the head of the sorted list, so later ticks
        // drain them. Any still unused when the next hour begins are cleared at the planning step.
        while (lich.Count > 0 && lich[0] <= bay && soNhip < 3)
        {                 // giới hạn 3 slot/nhịp, dồn để nhịp sau bắt nốt
            lich.RemoveAt(0);
            // A slot is used up even when nobody qualifies, so DaAmGioNay can end the hour below
            // SoAmGioNay.
            if (AmMot()) DaAmGioNay++;
            soNhip++;
        }

        float luc = Time.unscaledTime;
        // Walks backward because entries are removed while iterating.
        for (int i = am.Count - 1; i >= 0; i--)
        {
            var a = am[i];
            // Disconnected players are dropped without the end-of-haunt notice, since there is no
            // one to send it to.
            if (a.p == null || !a.p.IsServerInitialized || a.p.Owner == null || !a.p.Owner.IsValid) { am.RemoveAt(i); continue; }
            if (luc >= a.het) BoAm(a, true);
        }

        // Checks every 15 s whether self-wearers still own the outfit.
        if (luc >= henKiemDo)
        {                                  // không còn bộ đồ thì bỏ trạng thái tự mặc
            henKiemDo = luc + 15f;
            foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
                if ((p != null && p.IsServerInitialized) && DangTuMac(LayNguoiNeuCo(p)) && !p.HwCoBoDo()) { DatTuMac(LayNguoiNeuCo(p), false); CapNhatHien(p); }
        }
    }

    /// <summary>
    /// Returns 0 when the run is off. The value can go negative after the end time until Nhip
    /// closes the run.
    /// </summary>
    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0L;

    /// <summary>Người online trong một scene.</summary>
    public static List<PlayerStats> NguoiTrongMap(string map) => TraoCo.NguoiTrongMap(map);

    /// <summary>Đổi từ networkObject id ra người.</summary>
    public static PlayerStats TimNguoiTheoObject(int objectId) => TrungThu.TimNguoiTheoObject(objectId);

    /// <summary>Điều kiện gần Bà Phù Thủy.</summary>
    public static bool GanBaPhuThuy(PlayerStats p, float them)
    {
        var cf = SuKienTetConfig.Lay();
        return p != null && p.gameObject.scene.name == cf.sceneDat && Vector2.Distance(p.transform.position, cf.viTriGoc + cf.viTriOngDo) <= cf.tamVoi + them;
    }

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) p.HwGuiTrangThai();
    }

    // Thông báo sự kiện đi qua kênh chat thế giới chung.
    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Bà Phù Thủy", message = cau }, true, channel: FishNet.Transporting.Channel.Reliable);
        Debug.Log("[Halloween] " + cau);
    }
}

/// <summary>
/// Gắn vào một GameObject server sống qua mọi scene: đồng hồ sự kiện, mỗi giây chạy một nhịp.
/// </summary>
public class HalloweenServer : MonoBehaviour
{
    float hen;
    static bool daNhac;
    public static void DatLaiNhac() => daNhac = false;

    void Update()
    {
        // Throttles Nhip to once per second of unscaled time.
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 1f;
        try
        {
            Halloween.Nhip();
            // daNhac is static and starts false, so after a server restart inside the last day the
            // reminder is sent again.
            if (Halloween.DangChay && !daNhac && Halloween.ConLaiGiay <= 86400)
            {                                   // còn dưới một ngày: nhắc một lần/đợt
                daNhac = true;
                Halloween.ChatTheGioi("Còn 1 ngày nữa là hết Halloween! Đổi điểm ở Bà Phù Thủy nhanh nhé — hết sự kiện điểm mất, bộ bí ngô bị thu lại.");
            }
        }
        catch (Exception e) { Debug.LogError("[Halloween] Nhịp: " + e); }     // không để lỗi một lần giết hẳn đồng hồ
    }
}
