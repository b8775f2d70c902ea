using System;
using System.Collections.Generic;

/// <summary>
/// Thử Mã Rương (NPC_BlackMarket). Thương Nhân Chợ Đen mua được một rương mà khoá 4 hạt,
/// sáu MÀU. Gắn thử, ổ khoá kêu "cạch" cho mỗi hạt đúng màu đúng khe, "tách" cho mỗi hạt đúng màu sai khe.
/// </summary>
public static class NhiemVu22DuLieu
{
    public const string TEN = "Ổ Khoá Hạt Ngọc";
    public const string NGUOI_GIAO = "NPC_BlackMarket";
    public const string TEN_NGUOI_GIAO = "Thương Nhân Chợ Đen";

    public const int SO_KHE = 4;

    public const string LOI_DANG = "Rương để ngay đây. Gắn 4 hạt ngọc rồi nghe nó kêu \"cạch\", \"tách\" mấy tiếng. Còn {0} lần thử.";
    public const string LOI_DOI_KHOA = "Rắc! Ổ khoá tự khoá chặt rồi. Mã cũ là: {0}. Chợ Đen thay ổ khoá mới, thử lại nào!";
    public const string LOI_DA_XONG = "Cái rương ấy ta cất kỹ rồi. Có món gì hay cứ ghé Chợ Đen nhé.";

    public const string MEO = "Mẹo: lần đầu thử 2 màu (ví dụ đỏ đỏ vàng vàng). Đếm tổng \"cạch\" + \"tách\" là biết mã có bao nhiêu hạt của các màu đó.";

    /// <summary>Chấm một lần thử: <paramref name="dung"/> là số hạt đúng màu đúng khe, <paramref name="lech"/> là số hạt đúng màu sai khe.</summary>
    public static void Cham(IList<int> ma, IList<int> thu, out int dung, out int lech)
    {
        // Exact matches are counted first and left out of the colour tallies, so no bead counts
        // twice. Example: code Đỏ Đỏ Vàng Lam against guess Đỏ Vàng Đỏ Đỏ gives 1 exact, and the
        // leftovers share Đỏ once and Vàng once, giving 2 misplaced. Both lists need at least
        // SO_KHE items, and out-of-range colours are left out of the tallies.
        dung = 0; 
        lech = 0;
        int[] dem = new int[MAU.Length]; 
        int[] dem2 = new int[MAU.Length];
        for (int k = 0; k < SO_KHE; k++) if (ma[k] == thu[k]) dung++; 
        else { if (ma[k] >= 0 && ma[k] < MAU.Length) dem[ma[k]]++; if (thu[k] >= 0 && thu[k] < MAU.Length) dem2[thu[k]]++; }
        // Each colour adds the smaller of its leftover counts on the two sides.
        for (int m = 0; m < MAU.Length; m++) lech += Math.Min(dem[m], dem2[m]);
    }

    public static bool HopLe(IList<int> thu)
    {
        if (thu == null || thu.Count != SO_KHE) return false;
        foreach (int v in thu) if (v < 0 || v >= MAU.Length) return false;
        return true;
    }

    public static List<int> Boc(System.Random r)
    {
        List<int> b = new List<int>();
        // Colours may repeat, giving 6^4 = 1296 possible codes.
        for (int k = 0; k < SO_KHE; k++) b.Add(r.Next(MAU.Length));
        return b;
    }

    /// <summary>
    /// The index in this array is the colour code used by Cham, HopLe and Boc.
    /// </summary>
    public static readonly string[] MAU = { "Đỏ", "Vàng", "Lục", "Lam", "Tím", "Trắng" };

    public static string TenMa(IList<int> ma)
    {
        List<string> ds = new List<string>();
        foreach (int v in ma) ds.Add(v >= 0 && v < MAU.Length ? MAU[v] : "?");
        return string.Join(" · ", ds);
    }

    public static readonly string[] LOI_GIAO = {
        "Suỵt, lại đây! Ta vừa mua được cái rương cũ của một tay buôn lậu. Nặng trịch, chắc toàn của quý... mà khoá chặt.",
        "Ổ khoá có 4 khe, mỗi khe phải gắn đúng một hạt ngọc. Có 6 màu: đỏ, vàng, lục, lam, tím, trắng. Màu có thể lặp lại.",
        "Ổ này kỳ lắm: gắn thử xong là nó kêu. Mỗi hạt ĐÚNG MÀU ĐÚNG KHE kêu một tiếng \"CẠCH\". Mỗi hạt đúng màu nhưng SAI KHE kêu \"TÁCH\".",
        "Thử sai {0} lần là nó tự khoá chặt, ta lại phải thay ổ khác. Cháu tinh tai thì giúp ta mở nó ra nhé!",
    };
    public static readonly string[] LOI_KET = {
        "Mở rồi! Để ta xem... ồ, toàn bản đồ cũ với mấy món đồ buôn lậu. Thứ này mà để Quản Giáo thấy thì ta cũng vào tù mất!",
        "Ta giữ lời: phần của cháu đây, đừng kể với ai nhé.",
        "À mà... Lão Ngư trên Thành Phố đang cần người khéo tay đong nước. Lão loay hoay cả buổi rồi, cháu lên xem.",
    };
}
