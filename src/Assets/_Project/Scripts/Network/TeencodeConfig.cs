using System;
using System.Globalization;
using System.Text;

/// <summary>Luật Teencode: giờ Việt Nam, tuần, chủ đề Kể Chuyện, mốc thưởng Ruby, giá shop, chuẩn hoá đáp án.</summary>
public static class TeencodeConfig
{
    public const int GIO_VN = 7;

    // Mốc người theo dõi ⇢ Ruby thưởng (mỗi mốc nhận 1 lần, bit i của TcVi.mocDaNhan)
    public static readonly int[] MOC_THEO_DOI = { 10, 50, 100, 500, 1000 };
    public static readonly int[] RUBY_MOC_THEO_DOI = { 5, 20, 50, 150, 300 };
    // Giải Kể Chuyện tuần: hạng 1..5
    public static readonly int[] RUBY_TOP_SU_KIEN = { 100, 60, 40, 20, 10 };

    static readonly string[] CHU_DE = {
        "Mùa vụ đầu tiên", "Thú cưng của tôi", "Một ngày ở chợ", "Chuyến câu cá nhớ đời",
        "Người hàng xóm", "Món ăn quê nhà", "Đêm trăng ở nông trại", "Lễ hội trong làng"
    };
    static readonly string[] TU_CAM = { "dcm", "dmm", "vcl", "vkl", "ditme", "cailon", "dauboi" };

    public static long Unix() => SuKienTetConfig.BayGioUnix();

    /// <summary>Ngày hôm nay theo giờ Việt Nam (yyyy-MM-dd).</summary>
    public static string NgayVN() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(GIO_VN)).ToString("yyyy-MM-dd");

    /// <summary>Số thứ tự tuần (bắt đầu thứ Hai, giờ Việt Nam); 01/01/1970 là thứ Năm.</summary>
    public static int TuanVN() => (SuKienTetConfig.NgayVN(Unix(), GIO_VN) + 3) / 7;

    public static string ChuDeTuan(int tuan) => CHU_DE[Math.Abs(tuan) % CHU_DE.Length];

    /// <summary>Giá shop tăng 10% mỗi 10 món đã bán trên toàn server.</summary>
    public static int GiaShop(int giaRuby, int daBan) => giaRuby + giaRuby * (Math.Max(0, daBan) / 10) / 10;

    /// <summary>Bỏ dấu, viết thường, chỉ giữ chữ và số — để so đáp án.</summary>
    public static string ChuanHoa(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char k in s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD))
            if (char.IsLetterOrDigit(k) && CharUnicodeInfo.GetUnicodeCategory(k) != UnicodeCategory.NonSpacingMark) sb.Append(k);
        return sb.ToString();
    }

    /// <summary>Đáp án (đã chuẩn hoá) có chứa từ cấm không.</summary>
    public static bool CoTuCam(string chuanHoa)
    {
        foreach (var t in TU_CAM)
            if (chuanHoa.Contains(t)) return true;
        return false;
    }
}
