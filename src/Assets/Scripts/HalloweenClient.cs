/*
 * Client-side copy of the Halloween event state, filled by three receivers: NhanTrangThai,
 * NhanThongTin and NhanBiAm. Each of them stores its values and then raises DoiDuLieu so listeners
 * can redraw. Stopping the event clears the data flag and the haunted state. ChuConLai and Dem are
 * read-only helpers over this state.
 */
using System;
using UnityEngine;

/// <summary>Bản sao dữ liệu sự kiện Halloween phía máy người chơi.</summary>
public static class HalloweenClient
{
    public static bool DangChay { get; private set; }
    public static long KetThuc { get; private set; }

    /// <summary>Điểm đang có (đổi quầy) · tổng điểm (xếp top) · hạng.</summary>
    public static int Diem { get; private set; }
    public static int Tong { get; private set; }
    public static int Hang { get; private set; }
    public static bool TuMac { get; private set; }
    public static int LuaHomNay { get; private set; }
    public static string[] TopTen { get; private set; } = Array.Empty<string>();
    public static int[] TopSo { get; private set; } = Array.Empty<int>();
    public static bool CoSoLieu { get; private set; }

    /// <summary>Mình đang bị Bí Ngô ám, hết ám lúc <see cref="HetAm"/> (Time.unscaledTime).</summary>
    public static bool BiAm { get; private set; }
    public static float HetAm { get; private set; }

    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, long ketThuc)
    {
        DangChay = chay;
        KetThuc = ketThuc;
        // Once the event stops, the stored numbers count as stale, any haunting is dropped and the
        // event window is closed.
        if (!chay) { CoSoLieu = false; BiAm = false; HalloweenUI.DongNeuMo(); }
        SuKienTetCanh.DamBao();
        HalloweenUI.DamBaoHud();
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int diem, int tong, int hang, bool tuMac, int lua, bool coTop, string[] ten, int[] so)
    {
        Diem = diem; Tong = tong; Hang = hang; TuMac = tuMac; LuaHomNay = lua;
        // The top lists are replaced only when the message carries them; otherwise the previous
        // top stays. Null arrays become empty ones.
        if (coTop) { TopTen = ten ?? Array.Empty<string>(); TopSo = so ?? Array.Empty<int>(); }
        CoSoLieu = true;
        DoiDuLieu?.Invoke();
    }

    public static void NhanBiAm(bool biAm, float giay)
    {
        BiAm = biAm;
        // The end time uses unscaled time, so changing the time scale does not stretch it; it is 0
        // when not haunted.
        HetAm = biAm ? Time.unscaledTime + giay : 0f;
        DoiDuLieu?.Invoke();
    }

    public static void NhanAdmin(string cau) => HalloweenUI.HienAdmin(cau);

    /// <summary>
    /// Seconds until the unix end time, floored at 0.
    /// </summary>
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());

    public static string ChuConLai()
    {
        long g = ConLaiGiay;
        if (g <= 0) return L.T("sắp kết thúc");
        // Example: 5000 s gives 1 hour 23 minutes; 90000 s falls to the next branch as 1 day 1
        // hour.
        if (g < 86400) return L.F("còn {0} giờ {1} phút", g / 3600, (g % 3600) / 60);
        return L.F("còn {0} ngày {1} giờ", g / 86400, (g % 86400) / 3600);
    }

    /// <summary>Đếm món (tên file) trong ba lô.</summary>
    public static int Dem(string tenFile)
    {
        var it = ItemData.FindItem(tenFile);
        // Looks the item up by file name, then counts it by its display name; returns 0 if either
        // the item or the inventory is missing.
        return it != null && InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(it.itemName) : 0;
    }
}
