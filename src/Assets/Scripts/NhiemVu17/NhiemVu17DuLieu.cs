using System;

/// <summary>
/// NV 17 — "Lời Nhắn Giảng Hoà": dua loi nhan giua hai NPC ben, chon cach noi lai hop voi tinh tung nguoi.
/// </summary>
public static class NhiemVu17DuLieu
{
    /// <summary>Ten nhiem vu.</summary>
    public const string TEN = "Lời Nhắn Giảng Hoà";

    /// <summary>NPC giao/tra (Cô Hoa Mùa Xuân, Thành Phố).</summary>
    public const string NGUOI_GIAO = "NPCSpringEventInteraction";

    /// <summary>Ten NPC giao hien thi.</summary>
    public const string TEN_NGUOI_GIAO = "Cô Hoa Mùa Xuân";

    /// <summary>Tinh: thang tinh.</summary>
    public const int T_THANG = 0;

    /// <summary>Tinh: si dien.</summary>
    public const int T_SI_DIEN = 1;

    /// <summary>Tinh: da nghi.</summary>
    public const int T_DA_NGHI = 2;

    /// <summary>Tinh: de tui than.</summary>
    public const int T_TUI_THAN = 3;

    /// <summary>Thong diep luc dang choi.</summary>
    public const string LOI_DANG = "Hai người vẫn chưa làm lành à? Cứ kiên nhẫn đưa lời qua lại, để ý xem mỗi người ưa nghe kiểu gì.";

    /// <summary>Thong diep khi hai ben da lam lanh.</summary>
    public const string LOI_CO = "Cô thấy hai người ngồi chung hiên rồi kìa! Cháu làm thế nào hay vậy?";

    /// <summary>Thong diep sau khi da tra xong.</summary>
    public const string LOI_DA_XONG = "Từ hôm làm lành, chiều nào hai người cũng ngồi chung hiên, một người đan khăn, một người vá lưới.";

    /// <summary>Thong diep khi chua cam loi nhan; {0} = cach goi ben kia.</summary>
    public const string LOI_CHUA_CAM = "Cháu sang nói với {0} hộ ta à? Được, nghe đây:";

    /// <summary>Thong diep khi dang cam loi nhan; {0} = cach goi ben kia.</summary>
    public const string LOI_DANG_CAM = "Nhớ mang lời ta sang cho {0} đấy:";

    /// <summary>Loi khi hai ben can mat nhau (phai bat dau lai).</summary>
    public const string LOI_VO = "\"Thôi khỏi! Đừng nhắc tới cái tên ấy trước mặt ta nữa!\"\n\nHai người cạch mặt nhau rồi... Để họ nguôi một chút rồi bắt đầu lại từ đầu nhé. Tính họ thì vẫn thế thôi.";

    /// <summary>Loi khi hai ben da nguoi; {0} = cach goi ben kia.</summary>
    public const string LOI_HOA = "\"Thôi được... bảo {0} là ta cũng có lỗi. Mai sang đây uống chén trà.\"\n\nCả hai đều đã nguôi! Về báo cho Cô Hoa đi.";

    /// <summary>
    /// Chi so ben (0..1) cua NPC; -1 neu khong phai NPC ben.
    /// </summary>
    public static int ChiSoBen(string ma)
    {
        // Index 0 or 1 here must line up with the same index in TEN_BEN, GOI and the first level
        // of LOI_NHAN. Ordinal string compare, so any other id, including null, gives -1.
        if (ma == BEN[0]) return 0;
        if (ma == BEN[1]) return 1;
        return -1;
    }

    /// <summary>Muc gian 0..2: tren 55 la 0, tren 35 la 1, con lai la 2.</summary>
    public static int MucGian(int gian)
    {
        // Higher gian means angrier. Above 55 picks level 0, the harshest pair of lines in
        // LOI_NHAN; 36..55 picks level 1; 35 or less picks level 2, the softest. For example, 56
        // gives 0, 55 gives 1 and 35 gives 2. The result is always 0..2, matching the three levels
        // in LOI_NHAN.
        if (gian > 55) return 0;
        if (gian > 35) return 1;
        return 2;
    }

    /// <summary>Boc ngau nhien tinh (0..3) cho hai ben.</summary>
    public static int[] BocTinh(System.Random rd)
    {
        // Two independent draws in 0..TINH.Length - 1 (Next's upper bound is exclusive), so both
        // sides may get the same temperament. The values index rows of HIEU_UNG and PHAN_UNG, so
        // those tables need as many rows as TINH (4) and as many columns as CACH (3). In each
        // HIEU_UNG row the most negative score sits in a column whose PHAN_UNG reply is a pleased
        // one. For example, row T_SI_DIEN, column 2 is -25 and answers with flattered approval.
        return new int[] { rd.Next(TINH.Length), rd.Next(TINH.Length) };
    }

    /// <summary>Ma NPC hai ben (0 = Ba Tuyet, 1 = Lao Ngu).</summary>
    public static readonly string[] BEN = new string[] { "NPC_WinterEvent", "NPC_AutumnEvent" };

    /// <summary>Ten hien thi hai ben.</summary>
    public static readonly string[] TEN_BEN = new string[] { "Bà Tuyết Mùa Đông", "Lão Ngư Mùa Thu" };

    /// <summary>Cach goi moi ben.</summary>
    public static readonly string[] GOI = new string[] { "bà ấy", "lão ấy" };

    /// <summary>3 cach noi lai: nguyen van / giam nhe / them loi khen.</summary>
    public static readonly string[] CACH = new string[] { "Nói thật nguyên văn", "Nói giảm nói tránh", "Thêm chút lời khen" };

    /// <summary>4 tinh cach, theo chi so T_*.</summary>
    public static readonly string[] TINH = new string[] { "thẳng tính, ghét vòng vo", "sĩ diện, thích được khen", "đa nghi, sợ bị lừa", "dễ tủi thân" };

    /// <summary>Diem cam xuc theo [tinh][cach].</summary>
    public static readonly int[,] HIEU_UNG = new int[,]
    {
        { -20,  5, 15 },
        {  10, -10, -25 },
        { -10, -15,  20 },
        {  20, -20, -10 }
    };

    /// <summary>Cau phan ung theo [tinh][cach]; {0} = cach goi ben kia.</summary>
    public static readonly string[,] PHAN_UNG = new string[,]
    {
        { "Ừ, nói thẳng ra thế có phải dễ nghe không. {0} nói vậy à... cũng có lý.", "Cháu nói vòng vo gì thế? {0} nói gì thì cứ nói thẳng ra xem nào!", "Đừng có rào trước đón sau, khen với chả nịnh, ta không ưa kiểu ấy!" },
        { "Hừ! Dám nói ta như thế à? Ta đây có phải hạng tầm thường đâu!", "Ừm... nói thế thì còn nghe được.", "Ồ, {0} cũng biết ta giỏi giang cơ à? Hừm... thế thì ta cũng nể mặt một chút." },
        { "{0} nói đúng như thế à? Ừ, nghe cũng thật lòng.", "Nói nhẹ nhàng thế thì ta tin là {0} muốn làm lành thật.", "Khen ta? {0} mà khen ai bao giờ! Cháu thêm thắt vào đúng không?" },
        { "{0} nói thế thật à... (sụt sịt) sao lại nói nặng thế chứ...", "Thế à... vậy chắc {0} cũng không ghét ta lắm.", "Thật không đấy? Ừm... nghe cũng vui vui." }
    };

    /// <summary>Loi nhan theo [ben][muc gian][cau].</summary>
    public static readonly string[][][] LOI_NHAN = new string[][][]
    {
        new string[][]
        {
            new string[] { "Bảo lão ấy: cuộn len đỏ tôi để đan khăn cho cả làng, lão dám lấy làm dây câu! Đồ vô ý!", "Nói với lão: còn bén mảng qua hiên nhà tôi là tôi lấy kim đan chọc cho đấy!" },
            new string[] { "Bảo lão: tôi cắt lưới là tôi nóng, nhưng lão cũng phải xin lỗi tôi trước chứ.", "Nói với lão: cuộn len ấy con gái tôi gửi từ phố về, quý lắm đấy." },
            new string[] { "Bảo lão... thôi, mùa đông này lạnh, lão có cần cái khăn không thì bảo.", "Nói với lão: hôm nào câu được cá to thì mang sang, tôi nấu canh cho mà ăn." },
        },
        new string[][]
        {
            new string[] { "Bảo bà ấy: cắt nát cái lưới của ta, cả tháng nay ta chẳng câu được con nào!", "Nói với bà ấy: cuộn len vứt chỏng chơ ngoài hiên, ta tưởng của ai bỏ đi!" },
            new string[] { "Bảo bà ấy: lấy len không hỏi là ta sai, nhưng cái lưới ấy ta đan cả một mùa đấy.", "Nói với bà ấy: ta già rồi, mắt kém, đâu biết len của ai." },
            new string[] { "Bảo bà ấy... ta có phơi mấy con cá khô ngon, muốn biếu bà ấy.", "Nói với bà ấy: hôm nào rảnh, ta đan lại lưới, bà đan lại khăn, ngồi chung hiên cho vui." },
        },
    };

    /// <summary>Loi giao nhiem vu, tung cau.</summary>
    public static readonly string[] LOI_GIAO = new string[]
    {
        // cau 1
        "Cháu ơi, giúp cô với! Bà Tuyết với Lão Ngư cạnh nhà cô giận nhau cả tuần nay rồi, đi qua mặt nhau cũng không thèm chào.",
        // cau 2
        "Chuyện là Lão Ngư lấy cuộn len của Bà Tuyết làm dây câu, bà ấy tức quá cắt luôn cái lưới của lão. Giờ hai người chẳng ai chịu nói với ai.",
        // cau 3
        "Cháu làm người đưa lời giùm cô nhé. Ai nhắn gì thì mang sang bên kia, nhưng nói lại thế nào cho người ta nguôi là tuỳ cháu đấy.",
        // cau 4
        "Mỗi người một tính, có người ưa nói thẳng, có người thích nghe êm tai. Để ý xem họ phản ứng thế nào mà liệu lời. Hai người cùng nguôi là xong!"
    };

    /// <summary>Loi ket — da hoan thanh.</summary>
    public static readonly string[] LOI_KET = new string[]
    {
        // cau 1 — {0} = tinh Ba Tuyet, {1} = tinh Lao Ngu
        "Giỏi quá! Bà Tuyết vốn {0}, còn Lão Ngư thì {1}. Cháu đọc được tính người ta, nói lời nào trúng lời nấy.",
        // cau 2
        "Hai người còn rủ nhau đan chung một tấm lưới bằng len đỏ nữa cơ. Cầm lấy quà của cô nhé!",
        // cau 3
        "À, Cán Bộ Bầu Cử ở Làng đang lo một lá đơn gì đó cho cả làng, cần người chạy việc. Cháu về hỏi xem."
    };
}
