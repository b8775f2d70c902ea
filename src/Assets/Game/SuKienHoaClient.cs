using System;
using UnityEngine;

/// <summary>Nhánh Client Sự Kiện Hoa — giữ trạng thái do Server gửi và cập nhật giao diện.</summary>
public static class SuKienHoaClient
{
    public static bool DangChay { get; private set; }
    public static int Dip { get; private set; }
    public static long KetThuc { get; private set; }
    public static long TongBo { get; private set; }

    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, int dip, long ketThuc, long tongBo)
    {
        DangChay = chay; Dip = dip; KetThuc = ketThuc; TongBo = tongBo;
        SuKienTetCanh.DamBao();
        // Closes the flower panel as soon as the server reports the event stopped.
        if (!chay) SuKienHoaUI.DongNeuMo();
        DoiDuLieu?.Invoke();
    }

    /// <summary>Server trả lời việc gói bó hoa — vẽ lại bảng (<see cref="SuKienHoaUI.VeLai"/>).</summary>
    public static void NhanGoiXong(bool ok)
    {
        SuKienHoaUI.VeLai();
    }

    /// <summary>Số giây còn lại của đợt, không âm.</summary>
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());

    public static string ChuConLai()
    {
        long con = ConLaiGiay;
        // Reached when the local clock passes KetThuc before the server's stop message arrives.
        if (con <= 0) return L.T("sắp kết thúc");
        // For example, 5400 seconds shows 1 hour 30 minutes.
        if (con < 86400) return L.F("còn {0} giờ {1} phút", con / 3600, (con % 3600) / 60);
        return L.F("còn {0} ngày {1} giờ", con / 86400, (con % 86400) / 3600);
    }
}
