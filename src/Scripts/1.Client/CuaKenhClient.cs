/*
 * Holds the client's copy of the Cua Kềnh event state. Each Nhan method overwrites a slice of the
 * static properties and then raises DoiDuLieu so listeners can redraw. The remaining members turn
 * that state and the config into display values.
 */
using System;
using UnityEngine;

/// <summary>Bản sao dữ liệu sự kiện Cua Kềnh do server gửi xuống.</summary>
public static class CuaKenhClient
{
    public static bool DangChay { get; private set; }
    public static long KetThuc { get; private set; }

    public static int Diem { get; private set; }
    public static int Tong { get; private set; }
    public static int Hang { get; private set; }
    public static string[] TopTen { get; private set; } = Array.Empty<string>();
    public static int[] TopSo { get; private set; } = Array.Empty<int>();

    public static bool DaNhanKem { get; private set; }
    public static int KemTH { get; private set; }
    public static int KemCa { get; private set; }
    public static int An { get; private set; }
    public static int Choi { get; private set; }

    /// <summary>Có số liệu thật từ server chưa.</summary>
    public static bool CoSoLieu { get; private set; }

    public static event Action DoiDuLieu;

    /// <summary>Kết quả ván mới nhất: tay mình / tay cua / kết quả (-1 thua, 0 hoà, 1 thắng).</summary>
    public static int TayToi { get; private set; } = -1;
    public static int TayCua { get; private set; } = -1;
    public static int KetQua { get; private set; } = -9;
    public static int DiemVan { get; private set; }
    public static float LucKetQua { get; private set; } = -99f;

    public static float HanChoi { get; set; }

    public static void NhanTrangThai(bool chay, long ketThuc)
    {
        // Read before DangChay is overwritten, so the check below can spot an off-to-on change.
        bool truoc = DangChay;
        DangChay = chay;
        KetThuc = ketThuc;
        // When the event stops, CoSoLieu is cleared so stale numbers are not shown, and the panel
        // and crab visuals are removed.
        if (!chay) { CoSoLieu = false; CuaKenhUI.DongNeuMo(); CuaKenhVe.XoaHet(); }
        SuKienTetCanh.DamBao();
        CuaKenhVe.DamBao();
        // Chỉ xin lại khi sự kiện VỪA mở (từ tắt sang bật), không phải mỗi lần packet.
        if (chay && !truoc) CuaKenhVe.XinLai();
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int diem, int tong, int hang, int[] dem,
                                    bool coTop, string[] ten, int[] so)
    {
        Diem = diem; Tong = tong; Hang = hang;
        // Needs at least 5 counters, in this order: free-ice-cream flag, harvest drops, fishing
        // drops, feeds, plays. A shorter or null array leaves the old daily values in place.
        if (dem != null && dem.Length >= 5)
        {
            DaNhanKem = dem[0] != 0;
            KemTH = dem[1]; KemCa = dem[2]; An = dem[3]; Choi = dem[4];
        }
        // The top lists are replaced only when coTop is set, and null arrays become empty, so
        // readers never see null.
        if (coTop) { TopTen = ten ?? Array.Empty<string>(); TopSo = so ?? Array.Empty<int>(); }
        CoSoLieu = true;
        DoiDuLieu?.Invoke();
    }

    public static void NhanKetQua(int tay, int cua, int kq, int diem)
    {
        // LucKetQua uses unscaled time, so a paused or slowed time scale does not shift when the
        // result was recorded.
        TayToi = tay; TayCua = cua; KetQua = kq; DiemVan = diem; LucKetQua = Time.unscaledTime;
        CuaKenhConfig.Lay();
        if (kq == 1) GameAudioManager.Play("coin", 1f, 1f);
        else if (kq == -1) GameAudioManager.Play("hit", 1f, 1f);
        else if (kq == 2) GameAudioManager.Play("sparkle", 1f, 1f);
        CuaKenhVe.CuaPhanUng(kq);
        DoiDuLieu?.Invoke();
    }

    public static void NhanAdmin(string cau) => CuaKenhUI.HienAdmin(cau);

    // ----------------------------------------------------------------  hiển thị
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());

    public static string ChuConLai()
    {
        long g = ConLaiGiay;
        if (g <= 0) return L.T("sắp kết thúc");
        // Example: g = 5000 gives 1 hour 23 minutes (5000/3600 = 1, 1400/60 = 23). g = 90000 takes
        // the next line and gives 1 day 1 hour.
        if (g < 86400) return L.F("còn {0} giờ {1} phút", new object[] { g / 3600, (g % 3600) / 60 });
        return L.F("còn {0} ngày {1} giờ", new object[] { g / 86400, (g % 86400) / 3600 });
    }

    /// <summary>Chữ khung giờ để ghi lên bảng - lấy đúng số trong config.</summary>
    public static string ChuKhungGio()
    {
        var cfg = CuaKenhConfig.Lay();
        var a = new System.Collections.Generic.List<string>();
        // With the default windows this yields "11h–13h, 19h–22h".
        foreach (var k in cfg.khungGio) a.Add($"{k.tu}h–{k.den}h");
        return string.Join(", ", a);
    }

    public static int KemTrongBaLo()
    {
        var it = ItemData.FindItem(CuaKenhConfig.KEM);
        // Returns 0 if the ice cream item or the inventory manager is missing. The lookup is by
        // itemName, not the asset name.
        return it != null && InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(it.itemName) : 0;
    }
}
