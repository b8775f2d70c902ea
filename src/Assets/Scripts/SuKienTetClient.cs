/*
 * Holds the client's copy of the Tết event state pushed by the server and signals the UI to
 * redraw. Each receive method overwrites its fields and then raises DoiDuLieu. Status packets and
 * per-player info packets both set TongLoc, and whichever arrives last wins.
 */
using System;

/// <summary>Nhánh Client sự kiện Tết — giữ trạng thái, lộc, điểm và bảng top do Server gửi, rồi báo giao diện vẽ lại.</summary>
public static class SuKienTetClient
{
    public static bool DangChay { get; private set; }
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }
    public static long TongLoc { get; private set; }

    public static int Diem { get; private set; }
    public static int Loc { get; private set; }
    public static bool DaHai { get; private set; }
    public static int Hang { get; private set; }
    public static string[] TopTen { get; private set; } = Array.Empty<string>();
    public static int[] TopLoc { get; private set; } = Array.Empty<int>();

    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, long dot, long ketThuc, long tongLoc)
    {
        DangChay = chay; Dot = dot; KetThuc = ketThuc; TongLoc = tongLoc;
        // When the event stops, any open event window is closed before listeners are notified.
        if (!chay) SuKienTetUI.DongNeuMo();
        SuKienTetCanh.DamBao();
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int diem, int loc, bool daHai, int hang, long tongLoc, bool coTop, string[] topTen, int[] topLoc)
    {
        Diem = diem; Loc = loc; DaHai = daHai; Hang = hang; TongLoc = tongLoc;
        // The top-board arrays are replaced only when coTop is true, so info packets without a
        // board keep the previous one. Null arrays become empty so readers can use Length safely.
        if (coTop) { TopTen = topTen ?? Array.Empty<string>(); TopLoc = topLoc ?? Array.Empty<int>(); }
        DoiDuLieu?.Invoke();
    }

    /// <summary>Server trả lời việc gói bánh — mở khoá bàn gói và vẽ lại.</summary>
    public static void NhanGoiXong(bool ok) => SuKienTetUI.KhiGoiXong(ok);

    public static void NhanAdmin(string cau) => SuKienTetUI.HienAdmin(cau);

    /// <summary>
    /// The remaining time is clamped at zero, so an event past its end reads 0 rather than a
    /// negative number.
    /// </summary>
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());

    public static string ChuConLai()
    {
        long con = ConLaiGiay;
        if (con <= 0) return L.T("sắp kết thúc");
        // For example, 5400 seconds left gives 1 hour 30 minutes, and 90000 seconds gives 1 day 1
        // hour.
        if (con < 86400) return L.F("còn {0} giờ {1} phút", con / 3600, (con % 3600) / 60);
        return L.F("còn {0} ngày {1} giờ", con / 86400, (con % 86400) / 3600);
    }
}
