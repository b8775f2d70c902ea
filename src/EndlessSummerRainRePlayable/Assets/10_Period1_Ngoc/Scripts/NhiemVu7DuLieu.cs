/*
 * Holds the fixed cast, wax-colour names and dialogue for the letter quest, and turns the numeric
 * clue tuples defined in NhiemVu7De into spoken sentences. Clue holders share one index space: 0–4
 * are the recipients in NHAN and 5–6 are the two gossips in BUON_CHUYEN. ChiSoGiu maps an NPC code
 * into that space and NguoiGiu maps an index back to its NPC. The time-slot helpers read
 * configured start hours and slot width, fall back to built-in defaults, and wrap every hour
 * modulo 24. Their results feed the availability test TrongKhung as well as the slot labels used
 * in clue text and in DanhSachKhung.
 */
using System.Text;

/// <summary>
/// Người và thoại của nhiệm vụ thư Hội Đèn Đêm.
/// </summary>
public static class NhiemVu7DuLieu
{
    public const string TEN = "Năm Lá Thư Không Tên";
    public const string NGUOI_GIAO = "NightHunterNPC";
    public const string TEN_NGUOI_GIAO = "Lão Gác Đêm";

    /// <summary>
    /// One speaking NPC, with the code that the lookups match exactly, a display name, a scene name
    /// and dialogue lines.
    /// </summary>
    public class Nguoi
    {
        public string ma;      // mã NPC
        public string ten;     // tên hiển thị
        public string scene;
        public string[] loi;   // lời thoại
    }

    /// <summary>
    /// The order of this array fixes recipient indices 0–4, and these are the person indices a and
    /// b inside generated clues. ChuManh also reads NHAN[p].ten by that index, so reordering
    /// changes who each clue talks about.
    /// </summary>
    public static readonly Nguoi[] NHAN = new[]
    {
        new Nguoi { ma = "NPC_WinterEvent", ten = "Bà Tuyết Mùa Đông", scene = "City",
            loi = new[] {
                "Lão Gác Đêm à? Hồi trẻ lão hay nhóm lửa ở bìa rừng cho cả hội ngồi sưởi. Rồi giận nhau một trận, ba chục năm chẳng ai nhìn mặt ai.",
                "Bà già rồi, chuyện của mình hay quên, chứ chuyện thiên hạ thì bà nhớ dai lắm. Nghe này..." } },
        new Nguoi { ma = "NPCSummerEventInteraction", ten = "Bếp Trưởng Mùa Hè", scene = "City",
            loi = new[] {
                "Thư của lão Gác Đêm? Ha! Lão ấy mà cũng biết viết thư làm lành cơ à?",
                "Bếp lúc nào cũng nóng, ta bận tối mắt. Nhưng khách ăn kể đủ thứ chuyện, ta nghe hết." } },
        new Nguoi { ma = "NPC_UpgradeEquipment", ten = "Thợ Rèn", scene = "City",
            loi = new[] {
                "Hừ... cái lão ấy. Chuyện cũ ta chẳng muốn nhắc tới.",
                "Thôi được, cháu đã lặn lội tới đây thì ta nói những gì ta biết." } },
        new Nguoi { ma = "NPC_Wanderer", ten = "Ông Lão Lang Thang", scene = "NhaTu",
            loi = new[] {
                "Hội Đèn Đêm ngày xưa à... sáu đứa ngồi quanh đống lửa tới sáng, vui lắm.",
                "Ta đi khắp nơi, gặp ai cũng hỏi han, nên cũng biết chút ít về mấy người bạn cũ." } },
        new Nguoi { ma = "NPC_LandLord", ten = "Quản Lý Đất", scene = "Land",
            loi = new[] {
                "Lão Gác Đêm còn nhớ tôi sao? Tôi cứ tưởng lão quên tôi rồi.",
                "Sổ sách tôi ghi kỹ lắm, ai đi đâu làm gì tôi đều biết sơ sơ." } }
    };

    /// <summary>
    /// The order here gives holder indices 5 and 6, computed as NHAN.Length + j.
    /// </summary>
    public static readonly Nguoi[] BUON_CHUYEN = new[]
    {
        new Nguoi { ma = "NPC_Digger", ten = "Thợ Đào", scene = "NhaTu",
            loi = new[] {
                "Hội Đèn Đêm à? Tôi đào đất dưới này cả ngày, chuyện trên mặt đất nghe lỏm được hết.",
                "Kể cháu nghe, nhưng đừng bảo ai là tôi nói nhé." } },
        new Nguoi { ma = "NPCElectionInteraction", ten = "Cán Bộ Bầu Cử", scene = "SampleScene",
            loi = new[] {
                "Làm cán bộ thì phải nắm dân. Giờ giấc từng người tôi có ghi chép đôi chút.",
                "Đây, sổ của tôi ghi thế này..." } }
    };

    /// <summary>
    /// The index into this array is the wax index s[] and clue fields use, so its five entries
    /// match NhiemVu7De.SO.
    /// </summary>
    public static readonly string[] SAP = { "đỏ", "xanh", "vàng", "tím", "trắng" };

    public static readonly string[] LOI_GIAO =
    {
        "Cháu đấy à? Lại đây ngồi với lão một lát. Ba mươi năm trước, lão có năm người bạn thân. Sáu đứa lập ra Hội Đèn Đêm, tối nào cũng ngồi quanh đống lửa ở bìa rừng này kể chuyện tới sáng.",
        "Rồi cả hội giận nhau vì một chuyện cỏn con, mỗi người một ngả. Lão viết năm lá thư làm lành, niêm bằng năm màu sáp: đỏ, xanh, vàng, tím, trắng... rồi quên khuấy, chẳng ghi tên ai lên phong bì!",
        "Giờ ai cũng bận, một ngày chỉ rảnh đúng một khung giờ. Đưa thư ngoài giờ rảnh là họ chẳng thèm cầm. Mà đưa nhầm thư thì họ bóc ra đọc, thư hỏng, lại phải mang về đây lão niêm lại.",
        "Lão chỉ nhớ lõm bõm đôi điều. Còn lại cháu phải đi dò hỏi: chính năm người họ, rồi cả Thợ Đào dưới Nhà Tù với Cán Bộ Bầu Cử ở Làng, hai cái loa phường ấy biết hết chuyện thiên hạ."
    };
    /// <summary>
    /// Takes two placeholders: {0} for the remembered clues and {1} for the list of time slots.
    /// </summary>
    public const string LOI_NHO =
        "Lão nhớ được thế này:\n\n{0}\nNgày của lão tính từ 6 giờ sáng: {1}. \"Trước\" là rảnh sớm hơn trong ngày, \"ngay sau\" là khung giờ liền sau.\nGhép đủ manh mối rồi hãy đưa. Mở Sổ Thư mà ghi chép cho khỏi rối!";
    public const string LOI_NIEM_LAI = "Lại bóc nhầm à? Đưa đây lão niêm lại cho. Lần này nghĩ cho kỹ rồi hãy đưa nhé!";
    public const string LOI_CO_HOI_AM = "Cả năm người đều hồi âm rồi à? Đưa lão xem nào!";
    public static readonly string[] LOI_KET =
    {
        "Cả năm lá hồi âm... Lão cứ tưởng họ xé thư đi rồi chứ.",
        "Đêm nay lửa ở bìa rừng lại cháy, sáu cái ghế đủ cả, như ba mươi năm trước. Cảm ơn cháu, cầm lấy chút quà của lão.",
        "À, Thương Nhân Phương Xa ở Làng vừa đi buôn về, mang theo cái hộp nhạc gì đó cứ kêu lặng thinh từng quãng. Cháu tai thính, ghé giúp ông ấy xem."
    };
    public const string LOI_DA_XONG = "Đêm qua cả hội ngồi kể chuyện tới sáng, chẳng ai nhắc chuyện giận hờn nữa. Lão vui lắm.";
    public const string LOI_DA_NHAN = "Thư của lão Gác Đêm tôi nhận rồi, đọc đi đọc lại mấy lần. Cảm ơn cháu.";
    public const string LOI_TU_CHOI = "{0}: \"Giờ này tôi đang bận, chẳng đọc thư từ gì được. Lúc khác quay lại nhé!\"";
    /// <summary>
    /// {0} is the person's name and {1} is the wax colour of the spoiled letter.
    /// </summary>
    public const string LOI_BOC_NHAM = "{0} bóc thư ra đọc rồi nhíu mày: \"Thư này đâu phải viết cho tôi!\" Lá sáp {1} hỏng mất rồi, về nhờ Lão Gác Đêm niêm lại.";
    public const string LOI_NHAN_THU = "{0} đọc thư, lặng đi một lúc rồi gấp lại cẩn thận: \"Bảo lão ấy... tôi sẽ đến.\"";

    /// <summary>
    /// Exact, case-sensitive linear search over the recipients; returns -1 for any other code.
    /// </summary>
    public static int ChiSoNhan(string ma)
    {
        for (int i = 0; i < NHAN.Length; i++) if (NHAN[i].ma == ma) return i;
        return -1;
    }

    /// <summary>Chỉ số người giữ manh, chung một quy ước: 0–4 là năm người nhận thư,
    /// 5–6 là Thợ Đào và Cán Bộ Bầu Cử.</summary>
    public static int ChiSoGiu(string ma)
    {
        // Recipients are checked first, so a code listed in both arrays resolves to its recipient
        // index. Any other code, including the quest giver's, gives -1.
        int i = ChiSoNhan(ma);
        if (i >= 0) return i;
        for (int j = 0; j < BUON_CHUYEN.Length; j++) if (BUON_CHUYEN[j].ma == ma) return NHAN.Length + j;
        return -1;
    }

    /// <summary>
    /// Inverse of ChiSoGiu; any index outside 0–6 yields null, including NhiemVu7De.LAO (7).
    /// </summary>
    public static Nguoi NguoiGiu(int i) =>
        i >= 0 && i < NHAN.Length ? NHAN[i] : (i >= NHAN.Length && i < NHAN.Length + BUON_CHUYEN.Length ? BUON_CHUYEN[i - NHAN.Length] : null);

    // Giờ bắt đầu mặc định của năm khung.
    private static readonly int[] GIO_MAC_DINH =
    {
        6,
        11,
        16,
        21,
        2,
    };
    public static int GioBatDau(int k)
    {
        // The configured array is used only when it has exactly five entries. Otherwise the
        // defaults apply.
        var c = NhiemVuChinhConfig.Lay().gioRanhNv7;
        if (c == null || c.Length != 5) c = GIO_MAC_DINH;
        // Any integer is folded into 0–23, even negative ones. For example, -3 gives (-3 % 24 +
        // 24) % 24 = 21, and 26 gives 2. A slot index outside the array reads as hour 0.
        return ((k >= 0 && k < c.Length ? c[k] : 0) % 24 + 24) % 24;
    }
    /// <summary>Độ rộng mỗi khung, tính bằng giờ, ít nhất 1.</summary>
    public static int SoGio => NhiemVuChinhConfig.Lay().soGioRanhNv7 is int n && n >= 1 ? n : 1;

    /// <summary>
    /// Counts hours since the slot starts, wrapped to 0–23. With a start of 21 and a width of 3,
    /// hour 23 gives 2 and lies inside the slot. Hour 0 gives 3 and lies outside, and hour 20 gives
    /// 23, also outside.
    /// </summary>
    public static bool TrongKhung(int k, int gio)
        => ((gio - GioBatDau(k)) % 24 + 24) % 24 < SoGio;

    public static string TenKhung(int k)
    {
        int b = GioBatDau(k);
        // The end hour wraps past midnight, so a start of 22 with a width of 3 is labelled
        // "22h–1h".
        return $"{b}h–{(b + SoGio) % 24}h";
    }

    public static string DanhSachKhung()
    {
        var sb = new StringBuilder();
        // Always lists exactly five slots, in index order and separated by commas.
        for (int k = 0; k < 5; k++)
        {
            if (k > 0) sb.Append(", ");
            sb.Append(TenKhung(k));
        }
        return sb.ToString();
    }

    /// <summary>Câu chữ của một gợi ý, nói từ miệng người giữ manh.</summary>
    public static string ChuManh(int giu, int loai, int a, int b, System.Func<string, string> dich)
    {
        // When the holder speaks about themselves, "tôi" replaces their own name. Holders 5–7
        // never match, because p is a recipient index 0–4. Every fragment and template goes
        // through dich, so the Vietnamese text itself serves as the translation key.
        string N(int p) => p != giu ? dich(NHAN[p].ten) : dich("tôi");
        string S(int x) => dich("sáp " + SAP[x]);
        string d;
        switch (loai)
        {
            case NhiemVu7De.KHONG_SAP:
                d = string.Format(dich("{0} không nhận lá {1}."), N(a), S(b));
                break;
            case NhiemVu7De.KHONG_GIO:
                d = string.Format(dich("{0} không rảnh lúc {1}."), N(a), TenKhung(b));
                break;
            case NhiemVu7De.TRUOC:
                d = string.Format(dich("{0} rảnh trước {1}."), N(a), N(b));
                break;
            case NhiemVu7De.NGAY_SAU:
                // Clue (a, b) means b is free right after a, so the sentence names b first.
                d = string.Format(dich("{0} rảnh ngay sau {1}."), N(b), N(a));
                break;
            case NhiemVu7De.TRUOC_SAP:
                d = string.Format(dich("{0} rảnh trước người nhận lá {1}."), N(a), S(b));
                break;
            case NhiemVu7De.SAU_SAP:
                d = string.Format(dich("{0} rảnh sau người nhận lá {1}."), N(a), S(b));
                break;
            case NhiemVu7De.SAP_NGAY_SAU:
                // As with NGAY_SAU, a precedes b in the tuple, so the sentence names b's recipient
                // first.
                d = string.Format(dich("Người nhận lá {0} rảnh ngay sau người nhận lá {1}."), S(b), S(a));
                break;
            case NhiemVu7De.SAP_SOM_NHAT:
                // This clue type and the next use only a; b is ignored.
                d = string.Format(dich("Lá {0} là cho người rảnh sớm nhất."), S(a));
                break;
            case NhiemVu7De.SAP_MUON_NHAT:
                d = string.Format(dich("Lá {0} là cho người rảnh muộn nhất."), S(a));
                break;
            default:
                // Unknown clue types give an empty string and skip capitalisation.
                return "";
        }
        if (d.Length <= 0) return d;
        // The sentence may begin with a lowercase fragment such as "tôi" or "sáp ...", so its
        // first character is raised.
        return char.ToUpper(d[0]) + d.Substring(1);
    }

}
