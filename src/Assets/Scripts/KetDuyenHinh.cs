using System;
using UnityEngine;

/// <summary>
/// Kết Duyên phía client: hiệu ứng đôi (buộc chỉ, giật chỉ, ôm, hôn gió, lên mốc), lễ Se Chỉ,
/// sợi chỉ lấp lánh sau Cầu Ô Thước và tuỳ chọn ẩn sợi chỉ.
/// </summary>
public static class KetDuyenHinh
{
    /// <summary>Người chơi tự ẩn sợi chỉ trên màn hình của mình.</summary>
    public static bool AnChi;

    /// <summary>Sợi chỉ lấp lánh tới lúc này (giây unix) — thưởng Cầu Ô Thước.</summary>
    public static long SangDen { get; private set; }
    public static bool DangSang => SangDen > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void DatSangOThuoc(long sangDen)
    {
        if (sangDen > SangDen) SangDen = sangDen;
    }

    /// <summary>loai: 0 buộc chỉ · 1 giật chỉ / người ấy dịch chuyển tới · 2 ôm · 3 hôn gió · 4 lên mốc mới.</summary>
    public static void HieuUng(PlayerStats p, byte loai, string tenKia)
    {
        if (p == null) return;
        Transform tf = p.transform;
        switch (loai)
        {
            case 0:
                HieuUngNho.CotSangLenCap(tf);
                HieuUngNho.Tim(tf); HieuUngNho.Tim(tf);
                break;
            case 1:
                HieuUngNho.Tim(tf);
                break;
            case 2:
                HieuUngNho.Buff(tf, new Color(1f, 0.6f, 0.75f));
                HieuUngNho.Tim(tf);
                break;
            case 3:
                for (int i = 0; i < 3; i++) HieuUngNho.Tim(tf);
                break;
            case 4:
                HieuUngNho.CotSangLenCap(tf);
                HieuUngNho.LapLanh(tf.position + Vector3.up);
                break;
        }
    }

    /// <summary>Lễ Se Chỉ theo từng bước (0 bắt đầu … 4 xong lễ), phát trên cả cô dâu lẫn chú rể.</summary>
    public static void Le(PlayerStats p, byte buoc, string tenKia)
    {
        if (p == null) return;
        PlayerStats kia = DaKham.TimNguoiChoi(tenKia, null);
        foreach (PlayerStats ai in new[] { p, kia })
        {
            if (ai == null) continue;
            if (buoc == 0) HieuUngHanhDong.Phat(HanhDongVui.TungHoa, null, ai.transform);
            else if (buoc >= 4) HieuUngHanhDong.Phat(HanhDongVui.PhaoHoa, null, ai.transform);
            else { HieuUngNho.Tim(ai.transform); HieuUngNho.LapLanh(ai.transform.position + Vector3.up); }
        }
    }
}
