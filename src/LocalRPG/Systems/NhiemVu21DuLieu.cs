using System.Collections.Generic;
using System.Text;

/// <summary>
/// Cân Mười Hai Bao (NPC_LandLord). Quản Lý Đất nhận 12 bao hạt giống từ Thương Nhân Phương Xa,
/// BAO NÀO ÔNG CŨNG CHỊU, kẻ gian tráo MỘT bao, nặng THÊM hoặc nhẹ BỚT. Cân đĩa chỉ biết hơn kém.
/// </summary>
public static class NhiemVu21DuLieu
{
    public const string TEN = "Mười Hai Bao Hạt";
    public const string NGUOI_GIAO = "NPC_LandLord";
    public const string TEN_NGUOI_GIAO = "Quản Lý Đất";
    public const int NHIEM_VU = 21, BUOC_MOI = 0, BUOC_CAN = 1;

    public const int SO_BAO = 12;
    /// <summary>
    /// Bag i, shown to the player as i+1, is bit i. Twelve bags give 4095, with all twelve bits
    /// set.
    /// </summary>
    public const int TAT_CA = (1 << SO_BAO) - 1;

    public const string LOI_DANG = "Cân để ngay cạnh ta đây. Nhớ: hai đĩa phải đặt số bao bằng nhau, và chỉ được cân {0} lần thôi.";
    public const string LOI_CHO_XEP = "Ta đang gom 12 bao mới về kho, cháu chờ thêm {0} giây nữa nhé.";
    public const string LOI_SAI = "Không phải rồi! Bao bị tráo là bao số {0}, nó {1}. Để ta gom 12 bao khác về, lần này cháu cân kỹ hơn nhé.";
    public const string LOI_DA_XONG = "Từ hôm cháu giúp, bao nào nhập kho ta cũng cân cẩn thận. Kẻ gian chưa dám quay lại!";

    public const string MEO = "Mẹo: lần cân đầu thử đặt 4 bao mỗi bên. Bao nào đã cân bằng một lần là bao chuẩn, đem làm \"quả cân\" cho các lần sau được.";

    /// <summary>Độ nặng đĩa BÊN <paramref name="trai"/>: dương là nặng HƠN, âm là nhẹ HƠN.</summary>
    public static int Can(int bao, bool nang, int trai, int phai)
    {
        // The result is seen from the left pan: a heavy bag on the left gives +1, on the right -1,
        // and off the scale 0. A light bag flips the sign. Example: bag 4, light, in the left mask
        // gives -1, which TenKq reads as the right pan sinking. If the bit is in both masks, the
        // left pan wins.
        int bit = 1 << bao;
        int d = nang ? 1 : -1;
        if ((trai & bit) != 0) return d;
        if ((phai & bit) != 0) return -d;
        return 0;
    }

    /// <summary>Số chữ số 1 trong <paramref name="mat"/>.</summary>
    public static int Dem(int mat)
    {
        int n = 0;
        // Counts only the low 12 bits, since higher bits are rejected by HopLe instead.
        for (int i = 0; i < SO_BAO; i++) if ((mat >> i & 1) != 0) n++;
        return n;
    }

    /// <summary>Có hợp LỆ để cân không: hai đĩa không rỗng, không trùng bao, số bao BẰNG NHAU.</summary>
    public static bool HopLe(int trai, int phai)
    {
        // Checks both pans are non-empty, no bag lies outside the twelve, no bag sits on both
        // pans, and the counts are equal.
        return trai > 0 && phai > 0
            && (trai & ~TAT_CA) == 0 && (phai & ~TAT_CA) == 0
            && (trai & phai) == 0
            && Dem(trai) == Dem(phai);
    }

    public static string TenKq(int kq)
    {
        if (kq > 0) return "đĩa TRÁI chìm xuống";
        if (kq < 0) return "đĩa PHẢI chìm xuống";
        return "hai đĩa cân bằng";
    }

    public static string DanhSo(int mat)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < SO_BAO; i++) if ((mat >> i & 1) != 0)
        {
            if (sb.Length > 0) sb.Append(' ');
            // Numbers are shown 1-based, and an empty mask prints "—".
            sb.Append(i + 1);
        }
        return sb.Length > 0 ? sb.ToString() : "—";
    }

    /// <summary>BAO + HƯỚNG (bao*2 + 1 nếu nặng) vẫn khớp MỌI lần cân tới giờ.</summary>
    public static List<int> ConKhop(IList<int> trai, IList<int> phai, IList<int> kq)
    {
        // Candidates are coded bag*2 + 1 if heavy, so bag 5 light is 10 and heavy is 11. With no
        // weighings, all 24 are returned. When the lists differ in length, only their common
        // prefix is checked.
        List<int> con = new List<int>();
        for (int b = 0; b < SO_BAO; b++) for (int h = 0; h < 2; h++)
        {
            bool dung = true;
            for (int k = 0; k < kq.Count && k < trai.Count && k < phai.Count; k++)
                if (Can(b, h == 1, trai[k], phai[k]) != kq[k]) { dung = false; break; }
            if (dung) con.Add(b * 2 + h);
        }
        return con;
    }

    public static readonly string[] LOI_GIAO = {
        "Cháu đến đúng lúc! Thương Nhân Phương Xa vừa giao cho kho đất 12 bao hạt giống, bao nào cũng như bao nào, ta đánh số từ 1 tới 12.",
        "Nhưng ta nghe đồn có kẻ đánh tráo MỘT bao: hoặc nhét đá cho NẶNG hơn, hoặc rút bớt hạt cho NHẸ hơn. Bao nào thì ta chịu, nặng hay nhẹ cũng chẳng biết.",
        "Kho chỉ có cái cân đĩa cũ, trục mòn lắm rồi, cân được {0} lần là lệch hẳn. Mỗi lần cháu đặt số bao BẰNG NHAU lên hai đĩa rồi xem bên nào chìm.",
        "Cân xong thì chỉ cho ta: bao số mấy bị tráo, nặng hơn hay nhẹ hơn. Chỉ sai là ta phải gom 12 bao khác về cân lại từ đầu, mất công lắm đấy!",
    };
    public static readonly string[] LOI_KET = {
        "Đúng là bao này rồi! Rạch ra xem thì... đúng y như cháu nói. Kẻ gian khéo thật, nhưng không qua được mắt cháu.",
        "Có mấy lần cân mà tìm ra được, ta phục cháu đấy. Cầm lấy quà này, coi như tiền công giữ kho!",
        "À, Thương Nhân Chợ Đen ở Nhà Tù vừa mua được cái rương lạ mà mở không ra, đang đi hỏi khắp nơi. Cháu ghé xem thử.",
    };
}
