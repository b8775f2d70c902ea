using System;
using System.Collections.Generic;
using FishNet;
using UnityEngine;

/// <summary>Sự kiện TẾT (Ông Đồ) — lớp trạng thái phía Server: đợt đang chạy, thời hạn, tổng lộc cả làng
/// treo trên cây mai, bảng lộc từng người, quà top khi kết thúc và các lệnh Admin.
/// Các sự kiện khác dùng chung chỗ đứng NPC nên hỏi <see cref="DangChay"/> trước khi bật.</summary>
public static class SuKienTet
{
    const string MA = SuKienTetConfig.MA;

    static int trangThai;                 // 0: tắt · 1: đang chạy
    static bool daNap, tongBan;
    static float topHan;
    static readonly Dictionary<string, DatabaseManager.SuKienNguoiDb> nguoi =
        new Dictionary<string, DatabaseManager.SuKienNguoiDb>(StringComparer.OrdinalIgnoreCase);
    static List<DatabaseManager.SuKienDongTop> topNho = new List<DatabaseManager.SuKienDongTop>();

    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    /// <summary>Tổng lộc cả làng đã treo lên cây mai trong đợt.</summary>
    public static long TongLoc { get; private set; }
    public static bool DangChay => daNap && trangThai == 1 && KetThuc > SuKienTetConfig.BayGioUnix();

    /// <summary>Nạp trạng thái một lần và tạo <see cref="SuKienTetServer"/> lo phần nhịp giờ.</summary>
    public static void DamBao()
    {
        if (daNap || DatabaseManager.Instance == null) return;
        daNap = true;
        var t = DatabaseManager.Instance.SuKienDocTrangThai(MA);
        if (t.co) { Dot = t.dot; KetThuc = t.ketThuc; trangThai = t.trangThai; TongLoc = t.tongLoc; }
        var go = new GameObject("[SuKienTetServer]");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<SuKienTetServer>();
        Debug.Log($"[Sự Kiện Tết] Nạp trạng thái: chạy={trangThai == 1}, đợt={Dot}, hết={KetThuc}, lộc={TongLoc}");
    }

    /// <summary>Dòng sự kiện của một người (nhớ tạm theo tài khoản).</summary>
    public static DatabaseManager.SuKienNguoiDb LayNguoi(PlayerStats p)
    {
        if (p == null || string.IsNullOrEmpty(p.accountUsername) || DatabaseManager.Instance == null || Dot <= 0) return null;
        if (nguoi.TryGetValue(p.accountUsername, out var n)) { n.ten = p.playerName.Value; return n; }
        n = DatabaseManager.Instance.SuKienDocNguoi(MA, Dot, p.accountUsername);
        if (n == null) return null;
        n.ten = p.playerName.Value;
        nguoi[p.accountUsername] = n;
        return n;
    }

    public static void Luu(DatabaseManager.SuKienNguoiDb n)
    {
        if (n == null || DatabaseManager.Instance == null) return;
        DatabaseManager.Instance.SuKienGhiNguoi(MA, Dot, n, false);
        topHan = 0f;
    }

    /// <summary>Cộng lộc vào tổng cả làng; <see cref="SuKienTetServer"/> ghi lại ở nhịp sau.</summary>
    public static void CongLoc(int so) { if (so > 0) { TongLoc += so; tongBan = true; } }

    /// <summary>Top 100 cây mai — nhớ tạm 30 giây.</summary>
    public static List<DatabaseManager.SuKienDongTop> Top100()
    {
        if (DatabaseManager.Instance == null || Dot <= 0) return topNho;
        if (Time.unscaledTime < topHan) return topNho;
        topHan = Time.unscaledTime + 30f;
        topNho = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 100);
        return topNho;
    }

    /// <summary>Dáng cây mai (1..3) theo tổng lộc cả làng.</summary>
    public static int DangMai(long tongLoc)
    {
        var c = SuKienTetConfig.Lay();
        return tongLoc >= c.locDang3 ? 3 : tongLoc >= c.locDang2 ? 2 : 1;
    }

    /// <summary>Số nguyên liệu Tết rơi khi thu hoạch cây mọc <paramref name="giayMoc"/> giây.</summary>
    public static int SoRoi(float giayMoc)
    {
        var c = SuKienTetConfig.Lay();
        float phut = giayMoc / 60f;
        if (phut >= c.phutRoiHai) return 2;
        if (phut >= c.phutChacChan) return 1;
        return UnityEngine.Random.value * Mathf.Max(1f, c.phutChacChan) < phut ? 1 : 0;
    }

    /// <summary>Tên hiển thị của một scene.</summary>
    public static string TenScene(string scene) => TenMap.Hien(scene);

    // === ADMIN ===

    public static string AdminBat(int soNgay)
    {
        DamBao();
        if (DangChay) return "Sự kiện Tết đang chạy rồi. Dùng Gia hạn hoặc Kết thúc.";
        SuKienHoa.DamBao(); if (SuKienHoa.DangChay) return "Sự kiện Hoa đang chạy (cùng chỗ đứng NPC) — kết thúc sự kiện Hoa trước đã.";
        GioTo.DamBao(); if (GioTo.DangChay) return "Sự kiện Giỗ Tổ đang chạy (cùng chỗ đứng NPC) — kết thúc Giỗ Tổ trước đã.";
        TraoCo.DamBao(); if (TraoCo.DangChay) return "Sự kiện Trao Cờ 30/4 đang chạy (cùng chỗ đứng NPC) — kết thúc Trao Cờ trước đã.";
        CuaKenh.DamBao(); if (CuaKenh.DangChay) return "Sự kiện Hè Cua Kềnh đang chạy (cùng chỗ đứng NPC) — kết thúc Cua Kềnh trước đã.";
        TrungThu.DamBao(); if (TrungThu.DangChay) return "Sự kiện Trung Thu đang chạy (cùng chỗ đứng NPC) — kết thúc Trung Thu trước đã.";
        Halloween.DamBao(); if (Halloween.DangChay) return "Sự kiện Halloween đang chạy (cùng chỗ đứng NPC) — kết thúc Halloween trước đã.";
        GiangSinh.DamBao(); if (GiangSinh.DangChay) return "Sự kiện Giáng Sinh đang chạy (cùng chỗ đứng NPC) — kết thúc Giáng Sinh trước đã.";
        if (trangThai == 1) ChotSuKien(true);

        var cfg = SuKienTetConfig.Lay();
        soNgay = soNgay > 0 ? Mathf.Min(soNgay, 120) : cfg.soNgayMacDinh;
        long bay = SuKienTetConfig.BayGioUnix();
        Dot = bay; KetThuc = bay + soNgay * 86400L; trangThai = 1; TongLoc = 0;
        nguoi.Clear(); topNho.Clear(); topHan = 0f; tongBan = false;
        SuKienTetServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, 0, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Tết đến rồi! Ông Đồ đã về {TenScene(cfg.sceneDat)}, sự kiện kéo dài {soNgay} ngày. "
            + "Thu hoạch nhặt nguyên liệu, gói bánh chưng bánh dày, treo lì xì lên cây mai và hái lộc đầu xuân mỗi ngày!");
        return $"Đã BẬT sự kiện Tết {soNgay} ngày.";
    }

    public static string AdminGiaHan(int soNgay)
    {
        DamBao();
        if (!DangChay) return "Sự kiện Tết không chạy, không gia hạn được.";
        soNgay = Mathf.Clamp(soNgay, 1, 60);
        KetThuc += soNgay * 86400L;
        SuKienTetServer.DatLaiNhac();
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, TongLoc, true);
        GuiTrangThaiChoMoiNguoi();
        ChatTheGioi($"Sự kiện Tết được gia hạn thêm {soNgay} ngày!");
        return $"Đã gia hạn {soNgay} ngày.";
    }

    /// <param name="phatQua">false = huỷ: đóng sự kiện mà không gửi quà top.</param>
    public static string AdminKetThuc(bool phatQua)
    {
        DamBao();
        if (trangThai != 1) return "Sự kiện Tết không chạy.";
        ChotSuKien(phatQua);
        return phatQua ? "Đã KẾT THÚC sự kiện Tết (quà top cây mai đã gửi thư)." : "Đã HUỶ sự kiện Tết (không phát quà).";
    }

    public static string AdminTrangThai()
    {
        DamBao();
        if (!DangChay) return trangThai == 1 ? "Sự kiện Tết đã hết giờ, đang chờ chốt." : "Sự kiện Tết đang TẮT.";
        long con = KetThuc - SuKienTetConfig.BayGioUnix();
        return $"Tết · còn {con / 86400} ngày {con % 86400 / 3600} giờ · cả làng đã treo {TongLoc:N0} lộc · cây mai dáng {DangMai(TongLoc)}";
    }

    // === CHỐT ===

    /// <summary>Khép sự kiện: (tuỳ chọn) gửi quà top cây mai + xu an ủi qua thư, đồ Tết của người online biến mất.</summary>
    public static void ChotSuKien(bool phatQua)
    {
        if (trangThai != 1 || DatabaseManager.Instance == null) return;
        var cfg = SuKienTetConfig.Lay();
        trangThai = 0;
        DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 0, TongLoc, true);
        if (phatQua)
        {
            try
            {
                var tops = DatabaseManager.Instance.SuKienDocTop(MA, Dot, 1, 0);
                var hang3 = new List<string>();
                for (int i = 0; i < tops.Count; i++)
                {
                    int r = i + 1;
                    SuKienTetConfig.HangTop h = null;
                    foreach (var x in cfg.top) if (r >= x.tu && r <= x.den) { h = x; break; }
                    if (h != null && tops[i].loc >= Mathf.Max(1, h.locToiThieu))
                    {
                        DatabaseManager.Instance.GuiThuVatPhamOffline(tops[i].ten, "Quà Top · Cây Mai Ngày Tết",
                            $"Chúc mừng năm mới! Bạn đứng hạng {r} cây mai với {tops[i].loc} lộc.", "", 0, h.xu, h.kc);
                        if (r <= 3) hang3.Add(r + ". " + tops[i].ten + " (" + tops[i].loc + " lộc)");
                    }
                    else if (tops[i].loc >= cfg.locAnUi && cfg.xuAnUi > 0)
                        DatabaseManager.Instance.GuiThuVatPhamOffline(tops[i].ten, "Lộc Xuân · Ông Đồ",
                            $"Cảm ơn bạn đã treo {tops[i].loc} lộc lên cây mai. Ông Đồ gửi chút lộc đầu năm!", "", 0, cfg.xuAnUi, 0);
                }
                ChatTheGioi("Tết đã qua, Ông Đồ cuốn chiếu về quê! Cả làng treo được " + TongLoc.ToString("N0") + " lộc. "
                    + (hang3.Count > 0 ? "Top cây mai: " + string.Join(" · ", hang3) + ". " : "")
                    + "Quà top đã gửi thư. Hẹn gặp lại Tết năm sau!");
            }
            catch (Exception e) { Debug.LogError("[Sự Kiện Tết] Phát quà top: " + e); }
        }
        else ChatTheGioi("Sự kiện Tết đã bị huỷ. Hẹn gặp lại mọi người dịp khác!");
        nguoi.Clear();
        topNho.Clear();
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) { p.SkDonDoTet(true); p.SkGuiTrangThai(); }
    }

    // === GIỜ ===

    /// <summary>Gọi mỗi ~5 giây từ <see cref="SuKienTetServer"/>: chốt khi hết giờ, ghi tổng lộc nền.</summary>
    internal static void Nhip()
    {
        if (!daNap || trangThai != 1) return;
        if (SuKienTetConfig.BayGioUnix() >= KetThuc) { ChotSuKien(true); return; }
        if (tongBan && DatabaseManager.Instance != null)
        {
            tongBan = false;
            DatabaseManager.Instance.SuKienGhiTrangThai(MA, Dot, KetThuc, 1, TongLoc, false);
        }
    }

    internal static long ConLaiGiay => trangThai == 1 ? KetThuc - SuKienTetConfig.BayGioUnix() : 0L;

    public static void GuiTrangThaiChoMoiNguoi()
    {
        foreach (var p in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
            if (p != null && p.IsServerInitialized) p.SkGuiTrangThai();
    }

    public static void ChatTheGioi(string cau)
    {
        var sm = InstanceFinder.ServerManager;
        if (sm == null || string.IsNullOrEmpty(cau)) return;
        sm.Broadcast(new WorldChatBroadcastMsg { senderName = "Ông Đồ", message = cau });
        Debug.Log("[Sự Kiện Tết] " + cau);
    }

    // === BỐC QUÀ (dùng chung cho mọi sự kiện có ruột theo bảng Tết) ===

    static T Boc<T>(List<T> ds, Func<T, float> w) where T : class
    {
        if (ds == null || ds.Count == 0) return null;
        float tong = 0f; foreach (var d in ds) tong += Mathf.Max(0f, w(d));
        float r = UnityEngine.Random.value * tong;
        foreach (var d in ds) { r -= Mathf.Max(0f, w(d)); if (r <= 0f) return d; }
        return ds[ds.Count - 1];
    }

    /// <summary>Bốc tên một món theo trọng số.</summary>
    public static string BocTrongSo(List<SuKienTetConfig.MonTrongSo> ds) => Boc(ds, d => d.trongSo)?.ten;
    /// <summary>Bốc một nhóm ruột theo tỉ lệ của từng nhóm.</summary>
    public static SuKienTetConfig.NhomRuot BocNhom(List<SuKienTetConfig.NhomRuot> ds) => Boc(ds, d => d.tiLe);
    /// <summary>Bốc một mốc lì xì (xu / KC) theo tỉ lệ.</summary>
    public static SuKienTetConfig.MocLiXi BocLiXi(List<SuKienTetConfig.MocLiXi> ds) => Boc(ds, d => d.tiLe);
}

/// <summary>Tác vụ giờ — mỗi 5 giây chốt đợt khi hết giờ, ghi tổng lộc và nhắc trước một ngày.</summary>
public class SuKienTetServer : MonoBehaviour
{
    float hen;
    static bool daNhac;

    public static void DatLaiNhac() => daNhac = false;

    void Update()
    {
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 5f;
        try
        {
            SuKienTet.Nhip();
            if (SuKienTet.DangChay && !daNhac && SuKienTet.ConLaiGiay <= 86400)
            {
                daNhac = true;
                SuKienTet.ChatTheGioi("Còn 1 ngày nữa là hết Tết! Nguyên liệu, bánh và lì xì chưa dùng sẽ biến mất khi hết sự kiện — treo lộc, đổi điểm nhanh nhé.");
            }
        }
        catch (Exception e) { Debug.LogError("[Sự Kiện Tết] Nhịp: " + e); }
    }
}
