using System;
using System.Collections.Generic;
using UnityEngine;

public static class ThanhTuu
{
    /// <summary>
    /// The day key and both counters are in memory only. They reset when the local date changes or
    /// the process restarts.
    /// </summary>
    private static string ngayDem = "";
    private static readonly Dictionary<string, int> demCap = new Dictionary<string, int>();
    private static readonly Dictionary<string, int> demNguoi = new Dictionary<string, int>();

    /// <summary>Cộng thẳng vào một nhân vật đang ở trên server — dùng hàm thường, không qua RPC.</summary>
    public static void Cong(PlayerStats p, LoaiThanhTuu loai, long so)
    {
        if (p == null || so <= 0) return;
        try { p.ServerCongThanhTuu(loai, so); }
        catch (Exception ex)
        {
            Debug.LogError("[Thành Tựu] Cộng " + loai + " lỗi: " + ex.Message);
        }
    }

    /// <summary>
    /// Cộng qua tài khoản. Đang ở trên server thì cộng thẳng. Không
    /// thấy nhân vật đâu thì ghi vào chỗ chờ.
    /// </summary>
    public static void CongTheoTaiKhoan(string taiKhoan, LoaiThanhTuu loai, long so)
    {
        if (string.IsNullOrEmpty(taiKhoan) || so <= 0) return;
        PlayerStats p = DaKham.TimNguoiChoi(null, taiKhoan);
        // The value is added directly only when a player is found and already initialized on the
        // server. Otherwise it is queued in the database against the account.
        if (p != null && p.IsServerInitialized) { Cong(p, loai, so); return; }
        DatabaseManager.Instance?.ThanhTuuGhiCho(taiKhoan, null, loai.ToString(), so);
    }

    /// <summary>Như trên nhưng biết tên nhân vật — tìm theo tên.</summary>
    public static void CongTheoTen(string tenNhanVat, LoaiThanhTuu loai, long so)
    {
        if (string.IsNullOrEmpty(tenNhanVat) || so <= 0) return;
        PlayerStats p = DaKham.TimNguoiChoi(tenNhanVat, null);
        if (p != null && p.IsServerInitialized) { Cong(p, loai, so); return; }
        // This queues by character name, with the account left null.
        DatabaseManager.Instance?.ThanhTuuGhiCho(null, tenNhanVat, loai.ToString(), so);
    }

    /// <summary>
    /// Cùng cặp thắng nhau quá số lần trong ngày, hoặc một người thắng quá số
    /// lần trong ngày, thì không tính nữa. Gọi khi đã biết bên thắng.
    /// </summary>
    public static bool DuocTinhThangThachDau(PlayerStats nguoiThang, PlayerStats nguoiThua)
    {
        if (nguoiThang == null || nguoiThua == null) return false;
        string a = nguoiThang.accountUsername;
        string b = nguoiThua.accountUsername;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b) return false;

        // This uses server local time, so the daily limits roll over at local midnight.
        string hom = DateTime.Now.ToString("yyyy-MM-dd");
        if (hom != ngayDem) { ngayDem = hom; demCap.Clear(); demNguoi.Clear(); }

        var c = ThanhTuuConfig.Lay();
        // The key is ordered winner|loser, so A beating B and B beating A are counted separately.
        string khoa = a + "|" + b;
        demCap.TryGetValue(khoa, out int soCap);
        demNguoi.TryGetValue(a, out int so1Nguoi);
        // Both limits are checked before either counter is incremented, so a refused win uses up
        // neither count.
        if (soCap >= c.thachDauMoiDoiThuMoiNgay || so1Nguoi >= c.thachDauMoiNgay) return false;

        demCap[khoa] = soCap + 1;
        demNguoi[a] = so1Nguoi + 1;
        return true;
    }
}
