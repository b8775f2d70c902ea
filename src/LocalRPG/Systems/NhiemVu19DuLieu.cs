/*
 * Holds the data and rules for a rumour-chain puzzle. Sinh draws an original story of four numbers
 * (count, animal, place, hour) and passes it through four distinct tellers, each with a distinct
 * distortion. Ap applies each distortion to the previous teller's version, not to the original.
 * Every version is stored flat in De.ban, four ints per teller, and CauChuyen turns it back into a
 * sentence. Side remarks are grouped by distortion and addressed by a flat index that ChiSoPhang
 * builds and ChuyenVat reads, while SoSai scores a player's reconstruction against the original.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Hay Đồn Bậy (NPCSummerEventInteraction). 4 người cùng một câu chuyện, qua 4 cái miệng
/// thì sai cả. Người chơi lần ngược về gốc, gỡ từng lớp tật nói quá.
/// </summary>
public static class NhiemVu19DuLieu
{
    public const string TEN = "Tin Đồn Biến Dạng";
    public const string NGUOI_GIAO = "NPCSummerEventInteraction";
    public const string TEN_NGUOI_GIAO = "Bếp Trưởng Mùa Hè";
    public const int SO_NGUOI = 4;

    public const string LOI_DANG = "Tôi nghe {0} kể đấy. Cháu đi hỏi cho ra nhẽ rồi về kể tôi nghe chuyện thật nhé.";
    public const string LOI_SAN_SANG = "Hỏi được tới tận người tận mắt trông thấy rồi à? Thế chuyện thật là thế nào, kể tôi nghe!";
    public const string LOI_DA_XONG = "Từ hôm đó cả Thành Phố chẳng ai dám đồn bậy nữa, sợ cháu lần ra.";
    public const string LOI_KE_MO = "Tôi nghe {0} kể thế này:";
    public const string LOI_KE_TAN_MAT = "Chính mắt tôi trông thấy đấy, không ai kể cả:";
    public const string LOI_CHUYEN_VAT = "À mà cháu biết không...";

    // BA THÀNH PHẦN + GIỜ, thứ tự trong bản ghi.
    public const int C_SO = 0;
    public const int C_VAT = 1;
    public const int C_NOI = 2;
    public const int C_GIO = 3;

    /// <summary>
    /// Records store indexes into these arrays. VAT runs smallest to largest, so T_TO moves one
    /// step up it. NOI's order defines the T_XA chain, which wraps from the last place back to the
    /// first.
    /// </summary>
    public static readonly string[] AI = { "Thợ Rèn", "Trưởng Làng", "Thợ Đào", "Quản Giáo", "Ông Lão Lang Thang" };
    public static readonly string[] VAT = { "chuột", "gà", "mèo", "chó", "dê", "bò", "voi", "rồng" };
    public static readonly string[] NOI = { "Làng", "Đồng Đất", "Thành Phố", "Khu Rừng", "Nhà Tù" };

    // TẬT của người kể, theo thứ tự trong TAT.
    public const int T_X10 = 0;
    public const int T_X2 = 1;
    public const int T_DAO_GIO = 2;
    public const int T_XA = 3;
    public const int T_TO = 4;
    public const int T_THAT = 5;
    /// <summary>
    /// Entry order must match the T_* constants, since Ap switches on the same numbers.
    /// </summary>
    public static readonly string[] TAT =
    {
        "kể số nào cũng nhân lên mười lần",
        "kể số nào cũng nói gấp đôi",
        "hay đảo ngày thành đêm (giờ lệch đi 12 tiếng)",
        "kể nơi nào cũng đẩy ra xa thêm một chặng (Làng → Đồng Đất → Thành Phố → Khu Rừng → Nhà Tù → lại về Làng)",
        "thấy con gì cũng hoá ra con to hơn một bậc (chuột, gà, mèo, chó, dê, bò, voi, rồng)",
        "thật thà, nghe sao kể vậy"
    };
    /// <summary>
    /// Must equal TAT's length. Sinh shuffles 0..SO_TAT-1 and uses each value as a row of
    /// CHUYEN_VAT, so that table needs at least this many rows.
    /// </summary>
    public const int SO_TAT = 6;

    /// <summary>Những người có thể kể lại tin đồn, theo mã NPC.</summary>
    public static readonly Nguoi[] NGUOI = new Nguoi[]
    {
        N("NPCShopInteraction", "Thương Nhân Bán Đồ"),
        N("NPC_EquipmentShop", "Thợ Bán Trang Bị"),
        N("NPC_GemUpgrade", "Thợ Ghép Ngọc"),
        N("NPCPetUpgradeInteraction", "Chuyên Gia Thú Cưng"),
        N("NPCLuckyWheelInteraction", "Thầy Bói Vòng Quay"),
        N("NPCArenaInteraction", "NPC Đấu Trường"),
        N("SurvivalRegisterNPC", "Người Gác Sương Quên"),
        N("NPCSpringEventInteraction", "Cô Hoa Mùa Xuân"),
        N("NPC_AutumnEvent", "Lão Ngư Mùa Thu"),
        N("NPC_WinterEvent", "Bà Tuyết Mùa Đông"),
    };

    private static Nguoi N(string ma, string ten) { return new Nguoi { ma = ma, ten = ten }; }

    /// <summary>
    /// ma is the NPC code that ChiSo matches; ten is the display name.
    /// </summary>
    public class Nguoi { public string ma; public string ten; }

    /// <summary>Chuyện vặt mỗi người kể thêm, mỗi hàng ứng với một tật của người kể.</summary>
    public static readonly string[][] CHUYEN_VAT = new string[][]
    {
        new string[] {
            "Một lượt quay vòng của Thầy Bói giá tận 100.000 xu đấy, đắt cắt cổ!",
            "Hầm Ngục Thú Cưng sâu tới 500 tầng cơ, xuống tới đáy chắc mất cả tháng.",
            "Phải đủ 30 người ghi danh mới vào được một ván Sương Quên đấy.",
        },
        new string[] {
            "Hầm Ngục Thú Cưng sâu những 100 tầng, nghe đã thấy mỏi chân.",
            "Mỗi người được thuê tối đa 6 giúp việc, nhà nào giàu thuê đủ cả.",
            "Một ván Sương Quên chứa được tận 48 người cơ.",
        },
        new string[] {
            "Sân Ban Đêm của Lão Gác Đêm mở cửa lúc 6 giờ, tới 18 giờ là đóng.",
            "Lão Gác Đêm cứ 6 giờ là mở sân săn ma, 18 giờ thì đóng cửa đi ngủ.",
        },
        new string[] {
            "Quản Lý Đất ngồi tận trên Thành Phố, muốn thuê đất phải lên đó.",
            "Người Gác Hầm đứng tận dưới Nhà Tù, xuống hầm phải qua đấy.",
            "Thợ Đào bán máy đào ngay ở Làng mình thôi.",
            "Lão Gác Đêm gác sân ở dưới Nhà Tù đấy.",
        },
        new string[] {
            "Hôm trước lũ dê tha mất chùm chìa khoá của Người Quản Lý Nhân Công, nghe buồn cười không?",
            "Ngày xưa Ông Lão Lang Thang đổi một cái kẹp tóc mà được cả con voi.",
        },
        new string[] {
            "Một lượt quay vòng của Thầy Bói giá 10.000 xu.",
            "Sân Ban Đêm mở cửa lúc 18 giờ, sáng 6 giờ là đóng.",
            "Quản Lý Đất ngồi ở Đồng Đất, muốn thuê đất thì xuống đó.",
            "Ngày xưa Ông Lão Lang Thang đổi một cái kẹp tóc mà được cả con bò.",
        },
    };

    /// <summary>
    /// Reads a flat index that runs through the rows in order. The row lengths are 3,3,2,4,2,4,
    /// which makes 18 in total. For g=7, rows 0 and 1 use up 6, leaving 1, so the second line of
    /// row 2 is returned.
    /// </summary>
    public static string ChuyenVat(int g)
    {
        if (g < 0) return null;
        foreach (string[] c in CHUYEN_VAT)
        {
            if (g < c.Length) return c[g];
            g -= c.Length;
        }
        // Reached when g is 18 or more.
        return null;
    }

    /// <summary>Đổi (tật, câu) ra chỉ số phẳng.</summary>
    public static int ChiSoPhang(int tat, int i)
    {
        int co = 0;
        for (int k = 0; k < tat && k < CHUYEN_VAT.Length; k++) co += CHUYEN_VAT[k].Length;
        return co + i;
    }

    /// <summary>Diễn thành một câu.</summary>
    public static string CauChuyen(int ai, int so, int vat, int noi, int gio)
    {
        // Index arguments pass through Lay, so a bad index prints "?". The count and hour print as
        // raw numbers.
        return string.Format("{0} dắt {1} con {2} đi qua {3} lúc {4} giờ.", Lay(AI, ai), so, Lay(VAT, vat), Lay(NOI, noi), gio);
    }

    /// <summary>Đọc ra câu chuyện của người thứ <paramref name="k"/> trong (<paramref name="ai"/>, <paramref name="ban"/>), hoặc null nếu chưa phát.</summary>
    public static string CauChuyen(int ai, IList<int> ban, int k)
    {
        // Teller k's record sits at ban[4k..4k+3], so k=2 needs at least 12 entries. A negative
        // count marks a record as not yet given out.
        if (ban == null || ban.Count < k * 4 + 4 || ban[k * 4] < 0) return null;
        return CauChuyen(ai, ban[k * 4], ban[k * 4 + 1], ban[k * 4 + 2], ban[k * 4 + 3]);
    }

    /// <summary>Chỉ số người theo <paramref name="ma"/> NPC, hoặc -1.</summary>
    public static int ChiSo(string ma)
    {
        // Linear search by exact string match; the first match wins.
        for (int i = 0; i < NGUOI.Length; i++) if (NGUOI[i].ma == ma) return i;
        return -1;
    }

    private static string Lay(string[] ds, int i)
    {
        if (i < 0 || i >= ds.Length) return "?";
        return ds[i];
    }

    /// <summary>
    /// Áp tật số <paramref name="tat"/> lên bản <paramref name="c"/>. Người kể sau
    /// tiếp tục bóp méo bản của người trước.
    /// </summary>
    public static int[] Ap(int tat, int[] c)
    {
        // Works on a copy so the caller's array, including De.goc, is never changed. T_THAT
        // matches no case and returns the copy unchanged.
        int[] r = (int[])c.Clone();
        switch (tat)
        {
            // Sinh starts counts at 1..9, and the two multipliers can both appear in one chain, so
            // a count reaches at most 9·10·2 = 180.
            case T_X10: r[C_SO] *= 10; break;
            case T_X2: r[C_SO] *= 2; break;
            // Flips the hour across a 24-hour day: 14 becomes 2, and 20 becomes 8.
            case T_DAO_GIO: r[C_GIO] = (r[C_GIO] + 12) % 24; break;
            // Moves one place along NOI, so Nhà Tù (4) wraps to Làng (0).
            case T_XA: r[C_NOI] = (r[C_NOI] + 1) % NOI.Length; break;
            // Clamped at rồng, the last animal. Sinh never starts there, and a distortion appears
            // at most once per chain, so the clamp is not reached from Sinh.
            case T_TO: r[C_VAT] = Math.Min(VAT.Length - 1, r[C_VAT] + 1); break;
        }
        return r;
    }

    /// <summary>
    /// nguoi, tat and chuyen hold one entry per teller in telling order. ban holds four ints per
    /// teller, 16 in all.
    /// </summary>
    public class De
    {
        public int ai;
        public int[] goc;
        public List<int> nguoi = new List<int>();
        public List<int> tat = new List<int>();
        public List<int> ban = new List<int>();
        /// <summary>
        /// Each value is an index within the teller's own CHUYEN_VAT row, not a flat index.
        /// ChiSoPhang(tat[k], chuyen[k]) converts it for ChuyenVat.
        /// </summary>
        public List<int> chuyen = new List<int>();
    }

    /// <summary>
    /// Câu chuyện gốc qua 4 người, mỗi người MỘT TẬT RIÊNG, không lặp.
    /// </summary>
    public static De Sinh(System.Random rd)
    {
        De d = new De { ai = rd.Next(AI.Length) };
        // Count is 1..9, the animal is any except the last, the place is any, and the hour is
        // 0..23.
        d.goc = new[] { 1 + rd.Next(9), rd.Next(VAT.Length - 1), rd.Next(NOI.Length), rd.Next(24) };

        List<int> tat = new List<int>();
        for (int i = 0; i < SO_TAT; i++) tat.Add(i);
        // The first four entries of the shuffled list become the tellers' distortions, which
        // guarantees no repeats.
        XaoTron(tat, rd);
        List<int> ai4 = new List<int>();
        for (int i = 0; i < NGUOI.Length; i++) ai4.Add(i);
        // The same trick picks four different people out of the ten in NGUOI.
        XaoTron(ai4, rd);

        // The chain starts from the original. Ap copies, so goc keeps the untouched story.
        int[] bien = d.goc;
        for (int k = 0; k < 4; k++)
        {
            d.nguoi.Add(ai4[k]);
            d.tat.Add(tat[k]);
            bien = Ap(tat[k], bien);
            // Appends four ints per teller, giving the layout CauChuyen reads.
            d.ban.AddRange(bien);
            d.chuyen.Add(rd.Next(CHUYEN_VAT[tat[k]].Length));
        }
        return d;
    }

    private static void XaoTron(List<int> ds, System.Random rd)
    {
        // Fisher–Yates shuffle: each slot swaps with a random slot at or before it.
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            int t = ds[i];
            ds[i] = ds[j];
            ds[j] = t;
        }
    }

    /// <summary>Số THÀNH PHẦN khác gốc, bốn là sai hẳn.</summary>
    public static int SoSai(IList<int> goc, IList<int> khai)
    {
        // Missing or short input counts as every component wrong.
        if (goc == null || khai == null || goc.Count < 4 || khai.Count < 4) return 4;
        int n = 0;
        for (int i = 0; i < 4; i++) if (goc[i] != khai[i]) n++;
        return n;
    }

    /// <summary>Câu thoại lúc giao nhiệm vụ.</summary>
    public static readonly string[] LOI_GIAO = {
        "Cháu nghe gì chưa? Cả Thành Phố đang đồn ầm lên một chuyện kinh khủng lắm! Tôi nghe người ta kể lại mà dựng cả tóc gáy.",
        "Mà tôi biết tỏng cái làng này rồi: chuyện gì qua miệng vài người là méo mó hết. Người thì nhân số lên mười, người thì nói gấp đôi, có người đảo ngày thành đêm...",
        "...có người kể đâu cũng đẩy ra xa thêm một chặng, có người thấy con gì cũng hoá con to hơn. Cũng có người thật thà, nghe sao kể vậy. Mà chẳng ai giống ai đâu.",
        "Cháu lần ngược lại xem tin từ đâu ra, rồi gỡ ra chuyện thật cho tôi. Người đầu tiên bảo là tận mắt trông thấy đấy, nhưng tật của người ấy thì phải tự đoán.",
    };
    public static readonly string[] LOI_KET = {
        "Ha ha ha! Thì ra chỉ có thế! Vậy mà qua bốn cái miệng thành chuyện động trời.",
        "Từ giờ ai đồn gì tôi cũng phải chia mười, đảo giờ, lùi chặng rồi mới tin. Đây là quà của cháu, thám tử tin đồn ạ!",
        "À, Người Gác Quảng Trường bên chỗ Boss Thế Giới dạo này chẳng nói chẳng rằng, chỉ gật với lắc. Cháu sang xem ông ấy bị làm sao.",
    };
}
