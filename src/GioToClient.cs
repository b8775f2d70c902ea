using System;
using UnityEngine;

/// <summary>
/// Trạng thái sự kiện Giỗ Tổ bên chơi: phe đang chọn, điểm, và bảng phe
/// do máy chủ gửi về — đây chỉ là nơi giữ để vẽ.
/// </summary>
public static class GioToClient
{
    // Bảng phe, dùng chỉ số PHE_SON / PHE_THUY.
    public static readonly int[] SoNguoi = new int[3];
    public static readonly int[] NguoiDang = new int[3];
    public static readonly long[] Tong = new long[3];
    public static readonly string[][] TopTen = { Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>() };
    public static readonly int[][] TopSo = { Array.Empty<int>(), Array.Empty<int>(), Array.Empty<int>() };

    public static int KetQuaTruoc { get; private set; }

    public static bool DangChay { get; private set; }
    public static long KetThuc { get; private set; }
    public static int Phe { get; private set; }
    public static int Diem { get; private set; }
    public static int HomNay { get; private set; }
    public static int Hang { get; private set; }
    public static bool CoSoLieu { get; private set; }

    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, long ketThuc)
    {
        DangChay = chay;
        KetThuc = ketThuc;
        // When the event stops, the side and the figures are dropped so nothing old is drawn.
        if (!chay)
        {
            CoSoLieu = false;
            Phe = 0;
            GioToUI.DongNeuMo();
        }
        SuKienTetCanh.DamBao();
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int phe, int diem, int homNay, int hang,
        int[] soNguoi, int[] nguoiDang, long[] tong, int ketQuaTruoc,
        bool coTop, string[] ten1, int[] so1, string[] ten2, int[] so2)
    {
        Phe = phe;
        Diem = diem;
        HomNay = homNay;
        Hang = hang;
        KetQuaTruoc = ketQuaTruoc;
        for (int i = 0; i < 2; i++)
        {
            // The two incoming arrays are 0-based. Entries are stored one slot up so PHE_SON and
            // PHE_THUY index them directly, and slot 0 stays unused. A null or short array leaves
            // 0 for that side.
            SoNguoi[i + 1] = soNguoi != null && i < soNguoi.Length ? soNguoi[i] : 0;
            NguoiDang[i + 1] = nguoiDang != null && i < nguoiDang.Length ? nguoiDang[i] : 0;
            Tong[i + 1] = tong != null && i < tong.Length ? tong[i] : 0;
        }
        // Without a top list in this message, the previous names and scores are kept.
        if (coTop)
        {
            TopTen[1] = ten1 ?? Array.Empty<string>();
            TopSo[1] = so1 ?? Array.Empty<int>();
            TopTen[2] = ten2 ?? Array.Empty<string>();
            TopSo[2] = so2 ?? Array.Empty<int>();
        }
        CoSoLieu = true;
        DoiDuLieu?.Invoke();
    }

    public static void NhanAdmin(string cau) => GioToUI.HienAdmin(cau);

    public static float TrungBinh(int phe)
    {
        // No one has offered yet, so return 0 instead of dividing by zero. For example, a total of
        // 900 over 30 offering players gives 30.
        if (NguoiDang[phe] <= 0) return 0;
        return (float)Tong[phe] / NguoiDang[phe];
    }

    /// <summary>Số giây còn lại tới lúc kết thúc (không âm).</summary>
    public static long ConLaiGiay => Math.Max(0L, KetThuc - SuKienTetConfig.BayGioUnix());

    /// <summary>Chữ hiện thời gian còn lại: dưới một ngày thì giờ và phút, còn lại thì ngày và giờ.</summary>
    public static string ChuConLai()
    {
        long s = ConLaiGiay;
        if (s <= 0) return L.T("sắp kết thúc");
        if (s < 86400) return L.F("còn {0} giờ {1} phút", s / 3600, s % 3600 / 60);
        return L.F("còn {0} ngày {1} giờ", s / 86400, s % 86400 / 3600);
    }

    /// <summary>Tỉ lệ cộng cho phe ít người (1 = chưa cộng). Chỉ giúp rơi nhiều hơn, không trừ bên đông.</summary>
    public static float HeSoRoi(int phe)
    {
        var cf = GioToConfig.Lay();
        int tong = SoNguoi[GioToConfig.PHE_SON] + SoNguoi[GioToConfig.PHE_THUY];
        if (phe <= 0 || tong < cf.nguoiToiThieuDeCong) return 1f;
        float tl = (float)SoNguoi[phe] / tong;
        // The lower threshold is checked first so the bigger bonus wins. With the defaults, 3 of
        // 10 players gives 0.3 and a factor of 1.2, while a share of 0.42 gives 1.1.
        if (tl < cf.tiLePheIt2) return 1f + cf.congPheIt2;
        if (tl < cf.tiLePheIt1) return 1f + cf.congPheIt1;
        return 1f;
    }
}
