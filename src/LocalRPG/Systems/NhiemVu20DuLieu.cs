/// <summary>
/// Giữ Giọng Hô (WorldBossNPC). Người Gác Quảng Trường mất giọng, sương xám ăn hết.
/// Ông ấy biết tỏng đó là vật gì, nhưng CHỈ GẬT hoặc LẮC với từng câu hỏi.
/// </summary>
public static class NhiemVu20DuLieu
{
    public const string TEN = "Người Gác Mất Tiếng";
    public const string NGUOI_GIAO = "WorldBossNPC";
    public const string TEN_NGUOI_GIAO = "Người Gác Quảng Trường";

    public const string LOI_DANG = "(Ông gật đầu chờ cháu hỏi tiếp, tay vẫn ôm cổ.)";
    public const string LOI_DA_XONG = "Giọng ta giờ còn to hơn xưa. Ngày Boss Thế Giới giáng xuống, ta sẽ hô cả quảng trường cùng đánh!";
    public const string LOI_SAI = "(Ông lắc đầu thật mạnh, rồi buồn bã móc túi... lại một món nữa rơi mất. Hỏi lại từ đầu thôi.)";

    /// <summary>16 CÂU, theo đúng thứ tự đặt bit.</summary>
    public static readonly string[] CAU =
    {
        "Nó ăn hoặc uống được không?",
        "Nó là con vật không?",
        "Nó to hơn cái nồi nấu cơm không?",
        "Nó có màu đỏ, cam hay vàng không?",
        "Nó làm bằng sắt, đồng hay kim loại không?",
        "Nó làm bằng gỗ hay tre không?",
        "Nó dùng để làm nông, đào bới không?",
        "Nó hay ở dưới nước hoặc gần sông không?",
        "Nó phát sáng hoặc lấp lánh không?",
        "Nó mềm, gấp hay vò được không?",
        "Nó dùng để chơi hoặc làm ra tiếng nhạc không?",
        "Nó bay được hoặc bay lên trời được không?",
        "Nó đắt tiền, quý giá không?",
        "Nó hay dùng trong bếp không?",
        "Nó là cây cỏ, hoa lá hay rau củ không?",
        "Nó đựng được thứ khác bên trong không?",
    };

    /// <summary>
    /// 40 MÓN, mỗi món 16 KÝ TỰ '0'/'1' theo thứ tự <see cref="CAU"/>.
    /// </summary>
    public class Mon { public string ten; public string dac; }
    /// <summary>
    /// Each dac string needs exactly CAU.Length (16) characters, and character i answers CAU[i].
    /// Two items with identical strings cannot be told apart by any set of questions.
    /// </summary>
    public static readonly Mon[] MON =
    {
        // RAU CỦ
        M("Củ cà rốt",     "1001000000000110"), M("Quả bí ngô",    "1011000000000110"),
        // ĐỘNG VẬT
        M("Con cá",        "1100000100000100"), M("Con gà",        "1101000000000000"),
        M("Con bò",        "1110000000000000"), M("Con mèo",       "0100000000000000"),
        M("Con chó",       "0110000000000000"), M("Con bướm",      "0101000000010000"),
        // NÔNG CỤ, ĐỒ NGHỀ
        M("Cái cuốc",      "0010111000000000"), M("Cái xẻng",      "0010101000000000"),
        M("Cây liềm",      "0000101000000000"), M("Cái nồi",       "0000100000000101"),
        // ĐỒ VẬT
        M("Chiếc đèn lồng","0001000011000000"), M("Hũ bạc",        "0000100010100001"),
        M("Kẹp tóc",       "0000100000000000"), M("Khăn len",      "0001000001000000"),
        M("Chìa khoá",     "0000100010000000"), M("Lá thư",        "0000000001000000"),
        M("Hộp nhạc",      "0000110000100000"), M("Que dò",        "0000111000000000"),
        M("Đá cầu vồng",   "0000000010100000"), M("Đồng xu vàng",  "0001100010100000"),
        // CÂY CỎ, MÓN ĂN, ĐỒ DÙNG
        M("Hoa hồng",      "0001000001000010"), M("Cỏ bốn lá",     "0000000001000010"),
        M("Cây nấm",       "1000000001000110"), M("Quả trứng",     "1000000000000100"),
        M("Bình sữa",      "1000000000000101"), M("Ổ bánh mì",     "1001000001000100"),
        M("Hũ mật ong",    "1001000010000101"), M("Tấm lưới cá",   "0010000101000000"),
        M("Cần câu",       "0010010100000000"), M("Con thuyền",    "0010010100000001"),
        M("Cái rương",     "0010010000000001"), M("Cây nến",       "0001000010000000"),
        M("Chiếc ô giấy",  "0001010001000000"), M("Nón lá",        "0000010001000000"),
        M("Diều giấy",     "0011010001110000"), M("Sáo trúc",      "0000010000100000"),
        M("Con rồng",      "0111000010010000"), M("Cái chuông gió","0000100000100000"),
    };

    /// <summary>BIT THỨ <paramref name="cau"/> của MÓN <paramref name="mon"/>, hoặc sai nếu ngoài bảng.</summary>
    public static bool TraLoi(int mon, int cau)
    {
        // The range checks run before indexing, so an out-of-range item or question reads as a
        // shake (false) instead of throwing. Example: item 0, Củ cà rốt, "1001000000000110", gives
        // true for question 0 and false for question 1.
        return mon >= 0 && mon < MON.Length && cau >= 0 && cau < CAU.Length && MON[mon].dac[cau] == '1';
    }

    private static Mon M(string ten, string dac) { return new Mon { ten = ten, dac = dac }; }

    /// <summary>Câu thoại lúc giao nhiệm vụ.</summary>
    public static readonly string[] LOI_GIAO = {
        "(Người Gác Quảng Trường há miệng nhưng chẳng nói được tiếng nào. Ông chỉ vào cổ, lắc đầu, rồi chỉ về phía làn sương xám đằng xa.)",
        "(Ông lấy que vạch xuống đất: \"SƯƠNG LẤY GIỌNG. TA ĐÁNH RƠI 1 MÓN. HỎI TA, TA GẬT HOẶC LẮC.\")",
        "(Ông giơ {0} ngón tay lên: chỉ được hỏi chừng ấy câu thôi. Rồi ông chỉ vào một tấm bảng vẽ đầy những món đồ.)",
    };
    /// <summary>Câu thoại khi đoán đúng món.</summary>
    public static readonly string[] LOI_KET = {
        "(Người Gác Quảng Trường reo lên... thành tiếng! \"A... a... ta nói được rồi! Đúng là nó!\")",
        "\"Món đồ ấy giữ hồn của giọng ta. Tìm lại được nó là sương phải trả giọng cho ta. Cảm ơn cháu, cầm lấy quà này!\"",
        "\"À, Quản Lý Đất dưới Đồng Đất vừa nhắn lên: kho hạt có chuyện gì lạ lắm, ông ấy đứng ngồi không yên. Cháu xuống xem giúp.\"",
    };
}
