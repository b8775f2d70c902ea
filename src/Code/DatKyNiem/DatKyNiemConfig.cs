using UnityEngine;

/// <summary>
/// DẤT KỶ NIỆM — Cấu hình + bạc số.
/// 
/// Hòn đảo = 1600 mảnh trên lưới 40×40, mỗi mảnh 50×50 ô xây.
/// Canh giữa (cột 19-20 × hàng 19-20) là QUẢNG TRƯỜNG, không phải mảnh hợp lệ.
/// 
/// Tọa độ thế giới: mảnh(mx,my) ↔ ô mx*54+2+col, my*54+2+row. Gốc lưới đặt tại GOC_GRID.
/// </summary>
public static class DatKyNiemConfig
{
    public static readonly Vector3 GOC_GRID = new Vector3(2000, 0, 0);

    public const string TEN_SCENE = "DatKyNiem";
    public const int SO_MANH_CANH = 40;               // 40×40 = 1600 mảnh
    public const int O_XAY = 50;                      // mỗi mảnh 50×50 = 2500 ô
    public const int DUONG = 2;                       // viền đi bộ giữa mảnh mở khóa
    public const int BUOC = O_XAY + 2 * DUONG;        // 54
    public const int CANH_MAP = SO_MANH_CANH * BUOC;  // 2160
    public const int SO_O_MANH = 2500;

    public const int QT_MIN = 19;                     // quảng trường cột/hàng 19..20 → 2×2=4 mảnh bỏ trống
    public const int QT_MAX = 20;

    public const int MIENG = 5;                       // miếng = 5×5 ô
    public const int SO_MIENG_CANH = 10;              // 10×10 = 100 miếng
    public const int SO_MIENG = 100;
    public const int MIENG_DAU = 44;                  // miếng ở giữa
    public const int SO_LOP_GACH = 4;                 // số lớp gạch (xem TEN_LOP)

    public const int CAP_TOI_THIEU = 50;              // phải cấp tối thiểu này mới mua được

    public const int GIA_MANH_GOC = 10_000_000;
    public const int GIA_MANH_TRAN = 100_000_000;
    public const float MANH_GAP_DOI = 300f;           // giá × 2 sau mỗi 300 mảnh BÁN

    public const int XU_MOI_KIM_CUONG = 10_000;
    public const int GIA_MIENG_GOC = 500_000;         // miếng 1
    public const int GIA_MIENG_BUOC = 187_000;        // miếng k = 500k + 187k·k → miếng 100 = 19,2 triệu

    // Sức chứa theo miếng
    public const int O_TRONG_MOI_MIENG = 1;
    public const int O_TRONG_TRAN = 100;

    public const int VAT_NUOI_GOC = 5;
    public const int VAT_NUOI_MOI_MIENG = 1;
    public const int VAT_NUOI_TRAN = 50;

    public const int TOI_AC_THU_TROM = 20;

    // Farming constants
    public const int MAU_CUOC = 10;
    public const int MAU_GIEO = 5;
    public const int MAU_TUOI = 3;
    public const int MANG_TOI_DA = 999;

    // Kết nối + phân trang bảng + nhật ký
    public const int CHO_PHEP_TOI_DA = 30;
    public const int NHAT_KY_TOI_DA = 12;
    public const int NGAY_KY_NIEM = 30;
    public const int BAN_KINH_TAI = 1;
    public const int TOI_DA_O_MOI_LENH_XAY = 400;
    public const float GIAY_GOM_GUI = 0.25f;
    public const float GIAY_GOM_LUU = 20f;

    public const float XP_CUOC = 15f;
    public const float XP_GIEO = 20f;
    public const float XP_TUOI = 10f;
    public const float CAY_LECH_Y = 0.37f;

    public const string TEN_THUC_AN = "Thức ăn gia súc";
    public const string TEN_PHAN_BON = "Phân Bón";
    public const int KC_BON_PHAN = 5;

    /// <summary>Trả về giá (Xu) cho mảnh THỨ tự nhiên "soManhDaBan" (trên toàn thế giới).
    /// Cứ MANH_GAP_DOI=300 mảnh bán thì giá ×2, trần 1e8.</summary>
    public static int GiaManhXu(int daBan)
    {
        // Price doubles every 300 sales and is rounded to the nearest 100: 150 sold gives about
        // 14,142,100 and 300 sold gives 20,000,000. It hits the 100,000,000 cap from about 997
        // sold. A negative count is treated as 0.
        double produc = GIA_MANH_GOC * System.Math.Pow(2.0, Mathf.Max(0, daBan) / (double)MANH_GAP_DOI);
        // The cap comes before the cast, so the result always fits in an int.
        return (int)System.Math.Min((double)GIA_MANH_TRAN, System.Math.Round(produc / 100.0) * 100.0);
    }
    /// <summary>
    /// With 0 pieces owned this is 687,000; with 99 owned it is 19,200,000.
    /// </summary>
    public static int GiaMiengXu(int soMiengDaCo) => GIA_MIENG_GOC + GIA_MIENG_BUOC * (soMiengDaCo + 1);
    /// <summary>
    /// Rounds up and never returns less than 1, so 25,000 Xu gives 3 and 0 Xu still gives 1.
    /// </summary>
    public static int QuyKimCuong(int xu) => Mathf.Max(1, Mathf.CeilToInt(xu / (float)XU_MOI_KIM_CUONG));
    public static int OTrongToiDa(int soMieng) => Mathf.Min(O_TRONG_TRAN, soMieng * O_TRONG_MOI_MIENG);
    /// <summary>
    /// Reaches the cap of 50 at 45 pieces.
    /// </summary>
    public static int VatNuoiToiDa(int soMieng) => Mathf.Min(VAT_NUOI_TRAN, VAT_NUOI_GOC + VAT_NUOI_MOI_MIENG * soMieng);

    /// <summary>Tọa độ mảnh có phải quảng trường giữa đảo (19..20 × 19..20).</summary>
    public static bool LaRaldavexTruong(int mx, int my) => mx >= QT_MIN && mx <= QT_MAX && my >= QT_MIN && my <= QT_MAX;
    /// <summary>Mã mảnh hợp lệ: trong đảo, không phải quảng trường.</summary>
    public static bool MaHopLe(int id)
    {
        // 1600 must stay equal to SO_MANH_CANH squared.
        if (id < 0 || id >= 1600) return false;
        return !LaRaldavexTruong(id % SO_MANH_CANH, id / SO_MANH_CANH);
    }
    public static int MaManh(int mx, int my) => mx + my * SO_MANH_CANH;

    public static Vector2Int GocXay(int id) => new Vector2Int((id % SO_MANH_CANH) * BUOC + DUONG, (id / SO_MANH_CANH) * BUOC + DUONG);
    public static Vector2Int GocManh(int id) => new Vector2Int((id % SO_MANH_CANH) * BUOC, (id / SO_MANH_CANH) * BUOC);

    /// <summary>Ô thế giới → mảnh (id, ô trong mảnh 0-2499). id=-1 nếu ở ngoài.</summary>
    public static int ManhCuaO(Vector2Int o, out int maO) {
        maO = -1;
        // This check is required because integer division truncates toward zero, so without it
        // small negative cells would map to column 0.
        if (o.x < 0 || o.y < 0 || o.x >= CANH_MAP || o.y >= CANH_MAP) return -1;
        int mx = o.x / BUOC, my = o.y / BUOC;
        // Cells on the 2-wide walkway still return their tile id but leave maO at -1. For example,
        // (55,10) gives tile 1 and col -1.
        int col = o.x - mx * BUOC - DUONG, row = o.y - my * BUOC - DUONG;
        if (col >= 0 && row >= 0 && col < O_XAY && row < O_XAY) maO = col + row * O_XAY;
        // Plaza ids are returned as well, so callers must check MaHopLe.
        return MaManh(mx, my);
    }
    public static Vector2Int OCuaMa(int id, int maO) {
        var g = GocXay(id);
        return new Vector2Int(g.x + maO % O_XAY, g.y + maO / O_XAY);
    }
    public static Vector3 TamO(Vector2Int o) => GOC_GRID + new Vector3(o.x + 0.5f, o.y + 0.5f, 0f);
    /// <summary>
    /// Floor keeps points left of or below the origin negative, and ManhCuaO then rejects them.
    /// </summary>
    public static Vector2Int OCuaTheGioi(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x - GOC_GRID.x), Mathf.FloorToInt(p.y - GOC_GRID.y));

    /// <summary>Miếng chứa ô (maO) trong mảnh: mảnh 50×50 chia thành 10×10 miếng, mỗi miếng 5×5 ô.</summary>
    public static int MiengCuaO(int maO) {
        // For example, maO 2499 gives gx 49 and gy 49, which is piece 99.
        int gx = (maO % O_XAY), gy = maO / O_XAY;
        int mieng_gx = gx / DatKyNiemConfig.MIENG, mieng_gy = gy / DatKyNiemConfig.MIENG;
        return mieng_gx + mieng_gy * DatKyNiemConfig.SO_MIENG_CANH;
    }
    
    public static Vector3 DiemDungManh(int id) {
        var g = GocManh(id);
        // Đứng trên viền dưới mảnh để khỏi đạp ô xây.
        return GOC_GRID + new Vector3(g.x + 27f, g.y + 1f, 0f);
    }
    /// <summary>
    /// This is (1080,1080), the point where the four plaza tiles meet, since they span 1026 to
    /// 1134.
    /// </summary>
    public static Vector3 TamRaldavexTruong => GOC_GRID + new Vector3(CANH_MAP / 2f, CANH_MAP / 2f, 0f);

    public static double GioUnix() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    public static readonly string[] TEN_LOP = { "Nền", "Mặt sàn", "Trang trí", "Vật cản" };
}
