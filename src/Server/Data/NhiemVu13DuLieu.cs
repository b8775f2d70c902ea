/*
 * Holds the cast and dialogue for a find-the-impostor quest and the helpers that set up a round.
 * Each of the twelve NGHI_PHAM entries carries three true lines and three false ones. Boc picks
 * one impostor index and fills a list with one line code per entry: a false code for the impostor
 * and a true one for everyone else. Cau then turns an entry index and its code back into text, and
 * ChiSo maps an NPC code to its entry index. Codes below SO_THAT select from that, and codes from
 * SO_THAT up select from gia.
 */
using System;
using System.Collections.Generic;

// Bóng Sương Đội Lốt — dữ liệu chuỗi NV phụ 4 (tìm bóng sương giả mạo giữa 12 người).
public static class NhiemVu13DuLieu
{
    public const string TEN = "Bóng Sương Đội Lốt";
    public const string NGUOI_GIAO = "PrisonWardenNPC";
    public const string TEN_NGUOI_GIAO = "Quản Giáo";
    /// <summary>
    /// Boundary between true and false line codes. Every that array here holds exactly this many
    /// lines, which keeps codes 0..2 true and 3..5 false.
    /// </summary>
    public const int SO_THAT = 3;

    /// <summary>Một người trên Thành Phố: câu đúng · câu bóng sương hay nhầm.</summary>
    public class NghiPham
    {
        public string ma, ten;
        /// <summary>
        /// Parallel pools for one speaker: Boc draws an ordinary entry's code from that and the
        /// impostor's code from gia.
        /// </summary>
        public string[] that, gia;
    }

    /// <summary>
    /// Short builder that keeps the table below compact; it stores the array references as passed.
    /// </summary>
    private static NghiPham P(string ma, string ten, string[] that, string[] gia)
    {
        return new NghiPham { ma = ma, ten = ten, that = that, gia = gia };
    }

    /// <summary>Mười hai nghi phạm trên Thành Phố.</summary>
    public static readonly NghiPham[] NGHI_PHAM =
    {
        P("NPCShopInteraction", "Thương Nhân Bán Đồ",
            new[] { "Đồ dư cứ mang tới đây, tôi thu mua trả bằng xu.", "Nông sản, cá, đồ đào được... món nào có giá là tôi mua hết.", "Bán đúng lúc được mùa thì còn được giá hơn đấy." },
            new[] { "Tôi chỉ mua cá thôi, rau củ tôi không nhận đâu.", "Ai bán nhiều tôi trả hẳn bằng kim cương.", "Được mùa thì tôi ép giá xuống thấp nhất, tránh mùa mà bán." }),
        P("NPC_EquipmentShop", "Thợ Bán Trang Bị",
            new[] { "Tôi bán trang bị, mặc vào là tăng chỉ số cho nhân vật.", "Người mới nên sắm một bộ trước khi vào Sương Quên hay Hầm Ngục.", "Mặc đồ của tôi vào rồi hẵng đi đánh nhau, đỡ thiệt hơn nhiều." },
            new[] { "Tôi chỉ bán trang bị cho thú cưng thôi.", "Trang bị chỗ tôi mặc cho đẹp, chẳng tăng chỉ số gì đâu.", "Tôi thu mua nông sản, có rau thì mang tới đây." }),
        P("NPC_UpgradeEquipment", "Thợ Rèn",
            new[] { "Ta đập trang bị lên cấp, cao nhất là +5.", "Mỗi lần đập cần xu với cỏ 3 lá hay cỏ 4 lá.", "Đập hỏng thì mất nguyên liệu thôi, đồ không bị tụt cấp." },
            new[] { "Ta đập trang bị lên được tận +10.", "Muốn đập đồ thì mang Linh Hồn tới làm nguyên liệu.", "Đập hỏng là đồ tụt về +0, nhớ cẩn thận." }),
        P("NPC_GemUpgrade", "Thợ Ghép Ngọc",
            new[] { "Ta khảm đá vào trang bị để tăng chỉ số.", "Ta ghép đá nhỏ thành đá cấp cao hơn.", "Đá cầu vồng là loại hiếm nhất trong nghề của ta." },
            new[] { "Ta bán hạt giống mỗi sáng, ghé sớm mà mua.", "Đá màu nào cũng tăng cùng một chỉ số, khác mỗi màu sắc thôi.", "Đá xanh lá là loại hiếm nhất, đá cầu vồng thì đầy." }),
        P("NPCPetUpgradeInteraction", "Chuyên Gia Thú Cưng",
            new[] { "Ta nâng cấp thú cưng cho mạnh lên.", "Pet có chỉ số chưa ưng thì Thanh Tẩy ở chỗ ta để bốc lại.", "Pet mạnh mới đánh nổi Hầm Ngục với Boss Thế Giới." },
            new[] { "Pet cứ cho ăn thật no là tự mạnh, chẳng cần nâng cấp.", "Muốn đổi chỉ số pet thì mang sang Thợ Rèn mà đập.", "Boss Thế Giới đánh bằng cuốc, pet chẳng cần mạnh làm gì." }),
        P("NPCLuckyWheelInteraction", "Thầy Bói Vòng Quay",
            new[] { "Một lượt quay vòng của ta giá 10.000 xu.", "Không thích trả xu thì một lượt quay là 10 kim cương.", "Mỗi ô trên vòng của ta là một món quà." },
            new[] { "Một lượt quay vòng của ta chỉ 1.000 xu thôi.", "Một lượt quay vòng của ta giá 50.000 xu.", "Một lượt quay của ta giá 100 kim cương." }),
        P("NPCArenaInteraction", "NPC Đấu Trường",
            new[] { "Đăng ký Đấu Trường Thú Cưng từ ngày 1 tới ngày 5 mỗi tháng.", "Phí đăng ký Đấu Trường là 50 kim cương.", "Ngày 25 là tổng kết và trao giải." },
            new[] { "Đăng ký Đấu Trường từ ngày 10 tới ngày 15 mỗi tháng.", "Phí đăng ký Đấu Trường chỉ 500 xu.", "Phải tới ngày 30 mới trao giải." }),
        P("SurvivalRegisterNPC", "Người Gác Sương Quên",
            new[] { "Đủ 3 người ghi danh là vào trận Sương Quên.", "Một ván Sương Quên tối đa 24 người.", "Mỗi ván tốn 20 sức khoẻ, không tốn xu." },
            new[] { "Phải đủ 10 người ghi danh mới vào trận.", "Mỗi ván Sương Quên tốn 5.000 xu.", "Một ván chỉ tối đa 8 người thôi." }),
        P("NPCSpringEventInteraction", "Cô Hoa Mùa Xuân",
            new[] { "Mùa Xuân là từ tháng 1 tới tháng 3.", "Mùa Xuân mang hoa tới nộp cho cô để lấy điểm.", "Điểm của cô đổi được hạt giống và vật nuôi." },
            new[] { "Mùa Xuân cô nhận nộp cá để tính điểm.", "Mùa Xuân là từ tháng 4 tới tháng 6.", "Điểm của cô đổi được trang bị +5." }),
        P("NPCSummerEventInteraction", "Bếp Trưởng Mùa Hè",
            new[] { "Tháng 5 nộp món ăn cho tôi để thi Top Ẩm Thực.", "Càng nhiều món khác loại thì càng nhiều điểm.", "Tháng 6 tôi trao thưởng theo bảng xếp hạng." },
            new[] { "Tháng 5 nộp cá cho tôi để thi Top Ẩm Thực.", "Nộp thật nhiều một món giống nhau là được nhiều điểm nhất.", "Phải tới tháng 8 tôi mới trao thưởng." }),
        P("NPC_AutumnEvent", "Lão Ngư Mùa Thu",
            new[] { "Tháng 7 với tháng 8 mua bẫy cá ở chỗ ta.", "Tháng 9 mang cá tới nộp lấy điểm.", "Cuối mùa ai nhiều điểm nhất thì quà to nhất." },
            new[] { "Tháng 9 mua bẫy, rồi tháng 7 mới nộp cá.", "Đua Bẫy Cá ta chỉ nhận nộp hoa.", "Tháng 12 mới là lúc mang cá tới nộp." }),
        P("NPC_WinterEvent", "Bà Tuyết Mùa Đông",
            new[] { "Mùa Đông bà chỉ nhận Hộp Quà Mùa Đông để tính điểm.", "Bà có bán trang phục mùa đông đấy.", "Giá trang phục của bà đổi theo từng tháng." },
            new[] { "Mùa Đông bà nhận nộp hoa để tính điểm.", "Giá trang phục của bà giữ nguyên quanh năm.", "Món ăn nào bà cũng nhận để tính điểm." }),
    };

    public static readonly string[] LOI_GIAO =
    {
        "Này cháu, lại đây. Đêm qua lính gác thấy một làn sương xám trườn ra khỏi Nhà Tù, bò thẳng lên Thành Phố.",
        "Là bóng Sương Quên đấy. Nó nhập vào một người dân rồi giả giọng y hệt, ai nhìn cũng tưởng người thật.",
        "Nhưng sương làm người ta quên, nên chính nó cũng hay nhớ nhầm. Hỏi chuyện công việc thì người thật nói đúng, còn nó sẽ lỡ miệng nói sai một chi tiết.",
        "Cháu lên Thành Phố hỏi chuyện đủ 12 người ở đó. Nghe đủ rồi, thấy ai nói sai thì bấm \"Vạch mặt\". Nhớ cho chắc nhé: vạch nhầm là nó trốn sang người khác ngay!",
    };
    public static readonly string[] LOI_KET =
    {
        "Ra là vậy. Bóng sương nói sai đúng một câu mà cháu bắt được, tai cháu thính thật.",
        "Ta sẽ cho lính rắc muối quanh cổng Thành Phố, nó không dám mò lên nữa đâu. Cầm lấy phần thưởng của Nhà Tù.",
        "Mà này, lúc cháu vạch mặt bóng sương, Thợ Rèn đứng gần đó khen cháu tinh mắt thính tai lắm. Hình như ông ấy đang cần một người có nhịp tay tốt, cháu lên hỏi xem.",
    };
    public const string LOI_DANG = "Bóng sương vẫn đang đội lốt ai đó trên Thành Phố. Hỏi chuyện đủ 12 người, ai nói sai về chính công việc của mình thì bấm \"Vạch mặt\".";
    public const string LOI_CO_TIN = "Đuổi được nó ra rồi à? Giỏi! Kể ta nghe xem nào.";
    public const string LOI_DA_XONG = "Từ hôm cháu đuổi bóng sương, Thành Phố yên hẳn. Lính gác còn kể chuyện cháu mãi.";
    /// <summary>
    /// LOI_HOI, LOI_XAC_NHAN, each LOI_DUNG line and LOI_SAI carry a single {0} format slot.
    /// </summary>
    public const string LOI_HOI = "Bạn hỏi {0} vài câu về công việc hằng ngày...";
    public const string LOI_XAC_NHAN = "Chắc chắn {0} là bóng sương đội lốt?\n\nVạch nhầm thì bóng sương trốn sang người khác, ai cũng kể chuyện khác đi và bạn phải hỏi lại cả 12 người.";
    public static readonly string[] LOI_DUNG = {
        "\"Hự... sao ngươi biết?!\" Một làn sương xám xì ra từ vai {0}, rít lên rồi tan biến vào không khí.",
        "{0} chớp mắt, lắc đầu: \"Ơ... tôi vừa ngủ gật à? Đầu óc cứ như trên mây.\" Mau về báo Quản Giáo!",
    };
    public const string LOI_SAI = "{0} nhíu mày: \"Cháu nói linh tinh gì thế?\"\n\nĐâu đó vang lên tiếng cười khúc khích... Bóng sương đã trốn sang người khác. Ai cũng kể chuyện khác đi, phải hỏi lại từ đầu!";

    /// <summary>Mã → chỉ số nghi phạm (0..11), -1 nếu không phải ai ở Thành Phố.</summary>
    public static int ChiSo(string ma)
    {
        // Linear search returning the first matching code. Every code in the table is distinct, so
        // the match is unique, and an unknown or null code gives -1.
        for (int i = 0; i < NGHI_PHAM.Length; i++) if (NGHI_PHAM[i].ma == ma) return i;
        return -1;
    }

    /// <summary>Câu nói theo mã: 0..2 = đúng · 3..5 = bóng sương hay nhầm. null nếu ngoài tầm.</summary>
    public static string Cau(int nguoi, int ma)
    {
        // Out-of-range entry indexes and negative codes return null rather than throwing.
        if (nguoi < 0 || nguoi >= NGHI_PHAM.Length || ma < 0) return null;
        var n = NGHI_PHAM[nguoi];
        // Codes below SO_THAT index that directly; an index past that array's end also yields
        // null.
        if (ma < SO_THAT) return ma >= n.that.Length ? null : n.that[ma];
        // Higher codes are shifted down into gia: code 4 gives gia[1], while code 6 would give
        // gia[3], which is past the end here and so returns null.
        int chi = ma - SO_THAT;
        return chi >= n.gia.Length ? null : n.gia[chi];
    }

    /// <summary>
    /// Bốc bóng sương (khác chỉ số tranh nếu còn người khác) rồi ghi mã câu từng người vào cau:
    /// bóng sương nói một câu sai, người thật nói một câu đúng. Trả chỉ số bóng sương.
    /// </summary>
    public static int Boc(System.Random rd, List<int> cau, int tranh)
    {
        // Redraw while the pick equals tranh, so the impostor moves to someone new. A tranh of -1
        // or any value outside 0..11 never matches, so the first draw stands. With a single entry
        // the loop would accept the repeat.
        int bong;
        do bong = rd.Next(NGHI_PHAM.Length);
        while (bong == tranh && NGHI_PHAM.Length > 1);
        // Clearing first keeps cau[i] aligned with NGHI_PHAM[i], so Cau(i, cau[i]) yields that
        // entry's line for the round.
        cau.Clear();
        for (int i = 0; i < NGHI_PHAM.Length; i++)
            cau.Add(i == bong ? SO_THAT + rd.Next(NGHI_PHAM[i].gia.Length) : rd.Next(NGHI_PHAM[i].that.Length));
        // The caller receives the impostor index; cau is the only other output and is overwritten
        // on each call.
        return bong;
    }
}
