/*
 * Holds the music-box quest data: eight 24-note songs, the three NPCs who each remember one
 * passage, and the dialogue. BocKhoang randomly places three silent gaps of 3, 4 and 5 notes in a
 * song and returns them as a flat list of (start, length) pairs. DoanCua and Cham both read that
 * list: DoanCua finds the gap that holds a note position, and Cham grades twelve entered notes
 * against the song. BocNguoi separately shuffles 0..2 to pair the three rememberers with passages.
 */
using System.Collections.Generic;

/// <summary>
/// Bài, người nhớ khúc và thoại của nhiệm vụ Hộp Nhạc Phương Xa.
/// </summary>
public static class NhiemVu8DuLieu
{
    public const string TEN = "Hộp Nhạc Phương Xa";
    public const string NGUOI_GIAO = "NPCMerchantInteraction";
    public const string TEN_NGUOI_GIAO = "Thương Nhân Phương Xa";

    /// <summary>
    /// Each song's not array has this length, and BocKhoang distributes exactly this many
    /// positions.
    /// </summary>
    public const int SO_NOT = 24;
    public const int NOT_MOI_CAU = 8;

    public class Bai
    {
        public string ten;
        public int[] not; // chỉ số: 0=Đô 1=Rê 2=Mi 3=Pha 4=Son 5=La 6=Si
    }

    public class Nguoi
    {
        public string ma;
        public string ten;
        public string scene;
        public string[] loi;
    }

    // Độ dài ba chỗ lặng.
    public static readonly int[] DO_DAI_DOAN = { 3, 4, 5 };
    /// <summary>
    /// Equals 3 + 4 + 5, the sum of DO_DAI_DOAN; Cham rejects any entry array of a different
    /// length.
    /// </summary>
    public const int TONG_NOT_THIEU = 12;

    /// <summary>
    /// Index i names note value i in the songs.
    /// </summary>
    public static readonly string[] TEN_NOT = { "Đô", "Rê", "Mi", "Pha", "Son", "La", "Si" };

    /// <summary>Tám bài, mỗi bài 24 nốt.</summary>
    public static readonly Bai[] BAI = {
        new Bai { ten = "Bài Ca Mùa Gặt", not = new[] {
            0, 2, 4, 4, 5, 4, 2, 0,
            1, 2, 4, 2, 1, 0, 1, 1,
            0, 2, 4, 5, 4, 2, 1, 0 } },
        new Bai { ten = "Ru Em Bên Thềm", not = new[] {
            4, 2, 4, 5, 4, 2, 1, 0,
            2, 1, 2, 4, 5, 5, 4, 4,
            5, 4, 2, 1, 2, 1, 0, 0 } },
        new Bai { ten = "Gió Đồng Chiều", not = new[] {
            2, 4, 5, 6, 5, 4, 2, 1,
            0, 1, 2, 1, 0, 4, 4, 4,
            5, 6, 5, 4, 2, 1, 2, 0 } },
        new Bai { ten = "Đèn Lồng Đêm Rằm", not = new[] {
            4, 5, 4, 2, 4, 5, 6, 5,
            4, 2, 1, 2, 4, 4, 2, 2,
            1, 2, 1, 0, 1, 2, 1, 0 } },
        new Bai { ten = "Thuyền Về Bến Cũ", not = new[] {
            0, 1, 2, 0, 2, 4, 5, 4,
            2, 4, 2, 1, 0, 1, 2, 2,
            5, 4, 2, 4, 2, 1, 0, 0 } },
        new Bai { ten = "Hạt Mưa Đầu Mùa", not = new[] {
            5, 5, 4, 2, 4, 4, 2, 1,
            2, 2, 1, 0, 1, 2, 4, 4,
            5, 6, 5, 4, 2, 4, 1, 0 } },
        new Bai { ten = "Chim Sáo Sang Sông", not = new[] {
            2, 1, 0, 1, 2, 2, 2, 4,
            5, 4, 2, 1, 2, 4, 4, 4,
            2, 1, 0, 1, 2, 4, 1, 0 } },
        new Bai { ten = "Khói Bếp Chiều Quê", not = new[] {
            4, 4, 2, 1, 0, 1, 2, 4,
            5, 5, 4, 2, 4, 2, 1, 1,
            0, 2, 1, 0, 1, 2, 1, 0 } },
    };

    /// <summary>Ba người, mỗi người nhớ một khúc.</summary>
    public static readonly Nguoi[] NGUOI_NHO = {
        new Nguoi { ma = "NPC_AutumnEvent", ten = "Lão Ngư Mùa Thu", scene = "City",
            loi = new[] { "Hộp nhạc của lão Phương Xa à? Bài ấy hồi xưa thuyền chài nào cũng hát lúc kéo lưới về.",
                          "Lão già rồi, chỉ còn nhớ được một khúc. Nghe cho kỹ nhé, lão ngân đây..." } },
        new Nguoi { ma = "NPC_HamNguc", ten = "Người Gác Hầm", scene = "KhuVucRung",
            loi = new[] { "Bài hát ấy... dưới hầm tối, ta hay ngân cho đỡ sợ.",
                          "Ta chỉ thuộc một đoạn thôi. Im lặng mà nghe này..." } },
        new Nguoi { ma = "PrisonWardenNPC", ten = "Quản Giáo", scene = "NhaTu",
            loi = new[] { "Đêm nào trong Nhà Tù cũng có người khe khẽ hát bài đó, ta nghe mãi thành thuộc một khúc.",
                          "Đừng kể ai là Quản Giáo hát đấy nhé. Nghe đây..." } },
    };

    public static readonly string[] LOI_GIAO =
    {
        "A, cháu tới đúng lúc! Chuyến này ta mua được một cái hộp nhạc cổ ở tận phương xa. Người bán bảo nó từng là của một nhạc công làng mình.",
        "Nhưng nghe này... lên dây xong nó chỉ chơi được nửa bài, có ba chỗ cứ lặng thinh. Bánh răng mòn mất mấy nốt rồi.",
        "Ngày xưa bài này cả làng ai cũng biết hát. Ta nghe nói Lão Ngư Mùa Thu, Người Gác Hầm và cả Quản Giáo đều còn nhớ, mỗi người một khúc.",
        "Cháu đi nghe họ ngân, rồi gõ lại đúng từng nốt trên cây đàn này để ta khắc lại bánh răng. Tai thính một chút là được!"
    };

    /// <summary>
    /// This text states the gap lengths 3, 4 and 5 that DO_DAI_DOAN holds.
    /// </summary>
    public const string LOI_DANG = "Ba chỗ lặng trong hộp nhạc dài 3, 4 và 5 nốt. Mỗi người ngân cho cháu một đoạn, đếm số nốt là biết đoạn ấy lấp vào chỗ nào. Điền đủ rồi mang về ta lên dây.";
    public static readonly string[] LOI_KET =
    {
        "Nghe kìa... đủ cả bài rồi! Đúng là bài ta nghe hồi bé, mẹ ta vẫn hát mỗi chiều.",
        "Cảm ơn cháu nhiều lắm. Cầm lấy chút quà này. Lúc nào nhớ thì ghé đây, ta lên dây cho cháu nghe lại.",
        "À này, sáng nay ta thấy Thợ Ghép Ngọc trên Thành Phố ngồi nhặt nhạnh mảnh giấy vụn, mặt mày ủ rũ lắm. Cháu ghé hỏi xem có chuyện gì."
    };
    public const string LOI_DA_XONG = "Hộp nhạc giờ chơi trọn bài rồi. Cháu muốn nghe lại không?";
    public const string LOI_NGAN = "(ngân nga)  La... la la... la...";
    public const string LOI_NGHE_LAI = "Muốn nghe lại thì ta ngân lại cho, bao nhiêu lần cũng được. Cháu có thể mở cây đàn ngay đây mà gõ theo.";

    /// <summary>
    /// Returns null outside 0–7, and Cham turns that null into -1.
    /// </summary>
    public static Bai LayBai(int i) => i >= 0 && i < BAI.Length ? BAI[i] : null;

    public static int ChiSoNguoi(string ma)
    {
        // Exact linear search over the rememberers; -1 when the code is not among them.
        for (int i = 0; i < NGUOI_NHO.Length; i++) if (NGUOI_NHO[i].ma == ma) return i;
        return -1;
    }

    /// <summary>
    /// Xếp ba chỗ lặng dài 3, 4, 5 nốt theo thứ tự ngẫu nhiên vào bài 24 nốt.
    /// Trả về lần lượt (vị trí đầu, độ dài) của từng chỗ lặng.
    /// </summary>
    public static List<int> BocKhoang(System.Random rd)
    {
        var d = new List<int>(DO_DAI_DOAN);
        // Fisher–Yates shuffle, so the three lengths appear in a random order along the song.
        for (int i = d.Count - 1; i > 0; i--) { int j = rd.Next(i + 1); int t = d[i]; d[i] = d[j]; d[j] = t; }

        // Trước mỗi chỗ lặng có ít nhất một nốt; nốt dư rải ngẫu nhiên vào ba khe và phần đuôi.
        int du = SO_NOT - d[0] - d[1] - d[2] - 3;
        // The first three slots are the notes before each gap. Starting them at 1 keeps gaps off
        // position 0 and stops two gaps from touching. The fourth slot is the tail after the last
        // gap. The 24 - 12 - 3 = 9 spare notes are dropped one at a time into random slots.
        int[] pas = { 1, 1, 1, 0 };
        for (int i = 0; i < du; i++) pas[rd.Next(4)]++;

        var khoang = new List<int>();
        int t2 = 0;
        // Example: lengths [4, 3, 5] with pas [3, 4, 2, 3] give gaps (3, 4), (11, 3) and (16, 5),
        // then a tail of 3 that reaches 24. The result is [3, 4, 11, 3, 16, 5]. The tail slot is
        // never read here; it only takes part of the spare.
        for (int i = 0; i < 3; i++) { t2 += pas[i]; khoang.Add(t2); khoang.Add(d[i]); t2 += d[i]; }
        return khoang;
    }

    /// <summary>Gán mỗi người một đoạn: một hoán vị của 0..2.</summary>
    public static List<int> BocNguoi(System.Random rd)
    {
        // Shuffled the same way as the gap lengths, giving one of the six orderings of 0..2.
        var hv = new List<int> { 0, 1, 2 };
        for (int i = hv.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            int t = hv[i]; hv[i] = hv[j]; hv[j] = t;
        }
        return hv;
    }

    /// <summary>Chỗ lặng chứa vị trí vt, -1 nếu không có.</summary>
    public static int DoanCua(List<int> khoang, int vt)
    {
        // Steps through the (start, length) pairs. A position belongs to gap i/2 when it lies in
        // [start, start + length). Positions outside every gap give -1.
        for (int i = 0; i + 1 < khoang.Count; i += 2)
            if (vt >= khoang[i] && vt < khoang[i] + khoang[i + 1]) return i / 2;
        return -1;
    }

    /// <summary>Chấm các nốt điền lần lượt vào ba chỗ lặng. Bit d bật khi đoạn d đúng hết; -1 nếu dữ liệu hỏng.</summary>
    public static int Cham(int bai, List<int> khoang, int[] dien)
    {
        var b = LayBai(bai);
        // Requires all three pairs and exactly twelve entries; anything else gives -1 before any
        // grading.
        if (b == null || khoang == null || khoang.Count != 6 || dien == null || dien.Length != TONG_NOT_THIEU) return -1;
        int kq = 0, k = 0;
        for (int d = 0; d < 3; d++)
        {
            bool dung = true;
            // k keeps running across gaps, so the entries fill the gaps in list order rather than
            // by length. With the example layout, entries 0–3 fill the gap at 3, 4–6 the gap at
            // 11, and 7–11 the gap at 16.
            for (int j = 0; j < khoang[d * 2 + 1]; j++, k++)
            {
                int vt = khoang[d * 2] + j;
                // A gap running past the song or past the entries makes the whole grade -1, even
                // after earlier gaps were checked.
                if (vt < 0 || vt >= b.not.Length || k >= dien.Length) return -1;
                if (dien[k] != b.not[vt]) dung = false;
            }
            // Bit d is set only when every note of gap d matches. A value of 7 means all three are
            // right, and a wrong middle gap alone gives 5.
            if (dung) kq |= 1 << d;
        }
        return kq;
    }
}
