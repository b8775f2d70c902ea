using System;
using System.Collections.Generic;

/// <summary>
/// NV25 — "Chuông Gió Lạc": ba chiếc chuông gió rơi ở ba vùng khác nhau; tới đúng vùng, nghe tiếng leng keng
/// to dần mà lần ra chỗ chuông rồi nhặt, mang về treo cho Người Gác Hầm.
/// </summary>
public static class NhiemVu25DuLieu
{
    public static readonly string[] TEN_CHUONG = { "Chuông Đồng", "Chuông Bạc", "Chuông Tre" };
    public static readonly string[] TIENG_CHUONG = { "tiếng trầm", "tiếng trong", "tiếng lách cách" };

    /// <summary>Những vùng chuông có thể rơi.</summary>
    public static readonly string[] MAP = { "SampleScene", "City", "KhuVucRung", "NhaTu", "Land" };

    public static readonly string[] LOI_GIAO =
    {
        "Đêm qua gió lớn, ba chiếc chuông gió treo cửa hầm bay mất cả. Không có tiếng chuông, thú rừng cứ mò vào hầm.",
        "Mỗi chiếc rơi một nơi. Tới đúng vùng rồi đứng im lắng tai, tiếng leng keng to dần là đi đúng hướng.",
        "Nếu nghe mãi không ra, hỏi Người Gác Sương Quên ở Thành Phố, ông ấy biết gió thổi chuông đi đâu."
    };

    public static readonly string[] LOI_KET =
    {
        "Leng keng, leng keng... nghe êm tai quá! Thú rừng lại tránh xa hầm rồi.",
        "Cảm ơn cháu. Đây là chút quà của ta."
    };

    /// <summary>Bốc ba vùng khác nhau cho ba chiếc chuông.</summary>
    public static List<string> BocMap(Random rd)
    {
        var ds = new List<string>(MAP);
        NhiemVuChinhDuLieu.Xao(ds, rd);
        return ds.GetRange(0, 3);
    }

    public static bool HopLe(NvChinhTienDo td)
    {
        if (td == null || td.cgMap == null || td.cgCo == null || td.cgX == null || td.cgY == null || td.cgNhat == null) return false;
        if (td.cgMap.Count != 3 || td.cgCo.Count != 3 || td.cgX.Count != 3 || td.cgY.Count != 3 || td.cgNhat.Count != 3) return false;
        foreach (var m in td.cgMap) if (string.IsNullOrEmpty(m)) return false;
        return true;
    }

    public static int SoDaNhat(NvChinhTienDo td)
    {
        if (td == null || td.cgNhat == null) return 0;
        int n = 0;
        foreach (int x in td.cgNhat) if (x != 0) n++;
        return n;
    }
}
