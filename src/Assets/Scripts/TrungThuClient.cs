using System;
using UnityEngine;

/// <summary>Bản sao dữ liệu sự kiện Trung Thu phía máy người chơi, và cách đọc gói trạng thái thỏ
/// (<c>ttTho</c>, xem TrungThu.Goi): tham 4 bit | đã ăn &lt;&lt; 4 | đói &lt;&lt; 8 | yên &lt;&lt; 9 | đang tranh &lt;&lt; 10 | có thỏ &lt;&lt; 11.</summary>
public static class TrungThuClient
{
    public static bool DangChay { get; private set; }
    public static long Dot { get; private set; }
    public static long KetThuc { get; private set; }

    public static int Diem { get; private set; }
    public static int SoTho { get; private set; }
    public static int Hang { get; private set; }
    public static string[] TopTen { get; private set; } = Array.Empty<string>();
    public static int[] TopSo { get; private set; } = Array.Empty<int>();
    /// <summary>Có số liệu thật từ server chưa.</summary>
    public static bool CoSoLieu { get; private set; }

    /// <summary>Lúc (Time.unscaledTime) thỏ đang dắt bỏ đi nếu không được cho ăn.</summary>
    public static float HanDoi { get; private set; }

    public static event Action DoiDuLieu;

    public static void NhanTrangThai(bool chay, long dot, long ketThuc)
    {
        bool truoc = DangChay;
        DangChay = chay; Dot = dot; KetThuc = ketThuc;
        if (!chay) { CoSoLieu = false; TrungThuUI.DongNeuMo(); ThoNgocVe.XoaHet(); }
        SuKienTetCanh.DamBao();
        ThoNgocVe.DamBao();
        ThoNgocHud.DamBao();
        if (chay && !truoc) ThoNgocVe.XinLai();
        DoiDuLieu?.Invoke();
    }

    public static void NhanThongTin(int diem, int soTho, int hang, bool coTop, string[] ten, int[] so)
    {
        Diem = diem; SoTho = soTho; Hang = hang;
        if (coTop) { TopTen = ten ?? Array.Empty<string>(); TopSo = so ?? Array.Empty<int>(); }
        CoSoLieu = true;
        DoiDuLieu?.Invoke();
    }

    /// <summary>Thỏ đang dắt đòi ăn (còn <paramref name="giay"/> giây) hoặc đã no.</summary>
    public static void NhanDoi(bool doi, float giay)
    {
        HanDoi = doi ? Time.unscaledTime + giay : 0f;
        if (doi) GameAudioManager.Play("hit", 1f, 1f);
        DoiDuLieu?.Invoke();
    }

    public static void NhanAdmin(string cau) => TrungThuUI.HienAdmin(cau);

    // ---------------------------------------------------------------- gói trạng thái thỏ
    public static bool CoTho(int g) => (g & (1 << 11)) != 0;
    public static int Tham(int g) => g & 15;
    public static int DaAn(int g) => (g >> 4) & 15;
    public static bool DangDoi(int g) => (g & (1 << 8)) != 0;
    public static bool DangYen(int g) => (g & (1 << 9)) != 0;
    public static bool DangTranh(int g) => (g & (1 << 10)) != 0;

    // ---------------------------------------------------------------- hiển thị
    public static long ConLaiGiay => Math.Max(0, KetThuc - SuKienTetConfig.BayGioUnix());

    public static string ChuConLai()
    {
        long g = ConLaiGiay;
        if (g <= 0) return L.T("sắp kết thúc");
        if (g < 86400) return L.F("còn {0} giờ {1} phút", g / 3600, (g % 3600) / 60);
        return L.F("còn {0} ngày {1} giờ", g / 86400, (g % 86400) / 3600);
    }

    public static int DemTrongBaLo(string tenFile)
    {
        var it = ItemData.FindItem(tenFile);
        return it != null && InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(it.itemName) : 0;
    }

    /// <summary>Số Bánh Trung Thu trong ba lô.</summary>
    public static int Banh() => DemTrongBaLo(TrungThuConfig.BANH);
}
