using System;
using System.Collections.Generic;

// Năm Cao Thủ Kéo Búa Bao — dữ liệu chuỗi NV phụ 2 (Thầy Bói + 4 cao thủ mùa).
public static class NhiemVu11DuLieu
{
    public const string TEN = "Năm Cao Thủ Kéo Búa Bao";
    public const string NGUOI_GIAO = "NPCLuckyWheelInteraction";
    public const string TEN_NGUOI_GIAO = "Thầy Bói Vòng Quay";

    public const int KEO = 0, BUA = 1, BAO = 2;
    public static readonly string[] TEN_NUOC = { "Kéo", "Búa", "Bao" };

    /// <summary>Cao thủ: mã NPC · tên · câu thách đấu · câu thua.</summary>
    public class CaoThu { public string ma, ten, thach, thua; }
    /// <summary>
    /// Array order is the master index passed to NuocCua, so reordering changes how many times each
    /// master twists its move.
    /// </summary>
    public static readonly CaoThu[] CAO_THU =
    {
        new CaoThu { ma = "NPCLuckyWheelInteraction", ten = "Thầy Bói Vòng Quay",
            thach = "Ta xem vận người ta cả đời, kéo búa bao thì ta chưa thua ai. Vào đi!",
            thua = "Chà... cháu đọc được tay ta rồi. Nhưng nhớ nhé, chẳng ai ra tay mà không có lý do của mình cả." },
        new CaoThu { ma = "NPCSpringEventInteraction", ten = "Cô Hoa Mùa Xuân",
            thach = "Thầy Bói dạy cô chơi đấy, nhưng cô cũng có cách của cô. Thử xem nào!",
            thua = "Hoa nở cũng có mùa, tay ra cũng có nếp. Cháu tinh ý thật." },
        new CaoThu { ma = "NPCSummerEventInteraction", ten = "Bếp Trưởng Mùa Hè",
            thach = "Nấu ăn có công thức, chơi kéo búa bao cũng thế. Đoán được công thức của ta không?",
            thua = "Ha! Công thức nào rồi cũng bị nếm ra. Đi tiếp đi, Lão Ngư đang chờ." },
        new CaoThu { ma = "NPC_AutumnEvent", ten = "Lão Ngư Mùa Thu",
            thach = "Cá cắn câu cũng theo con nước. Ta ra tay cũng vậy, cháu có đọc được con nước không?",
            thua = "Đọc được nước thì câu được cá. Còn mỗi Bà Tuyết thôi đấy." },
        new CaoThu { ma = "NPC_WinterEvent", ten = "Bà Tuyết Mùa Đông",
            thach = "Bà là người cuối cùng. Cả bốn đứa kia đều học từ người trước, bà cũng vậy thôi... mà học thế nào thì cháu tự đoán.",
            thua = "Giỏi lắm! Năm người năm thói quen, cháu đọc ra hết. Về báo Thầy Bói đi!" },
    };

    public static readonly string[] LOI_GIAO = {
        "Muốn ta xem vận cho à? Được, nhưng phải thắng được năm cao thủ kéo búa bao của làng đã.",
        "Ta là người đầu tiên, sau ta là bốn người giữ bốn mùa: Cô Hoa, Bếp Trưởng, Lão Ngư rồi Bà Tuyết. Ai cũng ở ngay Thành Phố này.",
        "Thắng liền năm ván mới tính là hạ được một người, hoà hay thua là đếm lại từ đầu. Mà này... chẳng ai ra bừa đâu, cái tay nào cũng có thói quen của nó.",
    };
    public static readonly string[] LOI_KET = {
        "Hạ được cả năm người! Từ ngày ta mở vòng quay tới giờ, cháu là người đầu tiên đấy.",
        "Vận của cháu à? Ta chẳng cần xem nữa: người đọc được thói quen của người khác thì vận nằm trong tay mình rồi. Cầm lấy quà này!",
        "À, quẻ sáng nay của ta có hình một cây que và một hũ bạc dưới Nhà Tù. Chắc Thợ Đào lại có chuyện rồi, cháu xuống hỏi ông ấy xem.",
    };
    public const string LOI_DANG = "Đang đấu với {0}. Tới gần người ấy bấm \"Kéo Búa Bao\" mà vào trận.";
    public const string LOI_DA_XONG = "Dạo này ai trong làng cũng rủ nhau chơi kéo búa bao, mà chẳng ai thắng nổi cháu.";
    public const string GOI_Y = "Cái tay nào cũng có thói quen của nó...";

    /// <summary>Các loại luật ra tay của cao thủ.</summary>
    public const int L_BAT_CHUOC = 0, L_THANG = 1, L_THUA = 2, L_XOAY = 3, L_CHUOI = 4, L_GIU = 5;
    public const int SO_LUAT = 6;

    /// <summary>Cách mỗi cao thủ biến nước gốc (B_...).</summary>
    public const int B_HON = 0, B_KEM = 1, B_NGUOC = 2;
    public const int SO_BIEN = 3;

    /// <summary>
    /// This is the move that beats x: Búa beats Kéo, Bao beats Búa, Kéo beats Bao. Inputs must be
    /// 0..2.
    /// </summary>
    public static int Thang(int x) { return (x + 1) % 3; }
    public static int Thua(int x) { return (x + 2) % 3; }

    /// <summary>2 người thua · 0 hoà · 1 người thắng.</summary>
    public static int KetQua(int nguoi, int npc)
    {
        if (nguoi == npc) return 0;
        return nguoi == Thang(npc) ? 1 : 2;
    }

    /// <summary>Bốc luật ngẫu nhiên; chuỗi 4 bước không được trùng cả bốn nước.</summary>
    public static Luat BocLuat(System.Random rd)
    {
        // d is 1 or 2, so L_XOAY always moves; with d = 0 it would repeat the start move forever.
        var l = new Luat { loai = rd.Next(SO_LUAT), s = rd.Next(3), d = 1 + rd.Next(2), bien = rd.Next(SO_BIEN) };
        // chuoi is drawn for every rule type, but only L_CHUOI reads it.
        do { for (int i = 0; i < 4; i++) l.chuoi[i] = rd.Next(3); }
        while (l.chuoi[0] == l.chuoi[1] && l.chuoi[1] == l.chuoi[2] && l.chuoi[2] == l.chuoi[3]);
        return l;
    }

    /// <summary>Biến một nước theo kiểu B_*; B_NGUOC chỉ đổi khi người chơi vừa thắng.</summary>
    private static int Bien(int m, int bien, bool nguoiVuaThang)
    {
        switch (bien)
        {
            case B_HON: return Thang(m);
            case B_KEM: return Thua(m);
            default: return nguoiVuaThang ? Thang(m) : m;
        }
    }

    /// <summary>
    /// Nước NPC ở ván thứ (lsNguoi.Count + 1), biết lịch sử lsNguoi (mỗi mục 0/1/2).
    /// </summary>
    public static int NuocCua(int caoThu, Luat l, IList<int> lsNguoi)
    {
        // Entries in lsNguoi must be 0..2, since the player's moves feed Thang, Thua and KetQua
        // directly.
        int n = lsNguoi.Count;
        int m = l.s;
        bool nguoiThuaTruoc = false, nguoiThangTruoc = false;
        // Every earlier round is replayed from round 0, because L_GIU and B_NGUOC depend on who
        // won the round before. The loop returns at v == n, the round not yet played.
        for (int v = 0; ; v++)
        {
            int nuoc = v > 0 ? lsNguoi[v - 1] : -1;
            switch (l.loai)
            {
                case L_BAT_CHUOC: m = v == 0 ? l.s : nuoc; break;
                case L_THANG: m = v == 0 ? l.s : Thang(nuoc); break;
                case L_THUA: m = v == 0 ? l.s : Thua(nuoc); break;
                // Example: s = 2 and d = 2 give 2, 1, 0, 2, ...
                case L_XOAY: m = (l.s + v * l.d) % 3; break;
                case L_CHUOI: m = l.chuoi[v % 4]; break;
                default: // L_GIU: người thua ván trước thì giữ nước cũ, không thì thắng nước người vừa ra
                    // m carries over from the previous pass, so "keep" means the untwisted base
                    // move, not the move the master actually showed.
                    m = v == 0 ? l.s : nguoiThuaTruoc ? m : Thang(nuoc);
                    break;
            }
            int ra = m;
            // The master at index k in CAO_THU applies the twist k times, so the Fortune Teller at
            // index 0 plays the base move raw. With B_HON, master 2 plays Thang(Thang(m)), which
            // equals Thua(m); three B_HON steps come back to m.
            for (int k = 0; k < caoThu; k++) ra = Bien(ra, l.bien, nguoiThangTruoc);
            if (v >= n) return ra;
            int kq = KetQua(lsNguoi[v], ra);
            // The outcome is judged against the twisted move ra, the one the player actually
            // faced.
            nguoiThuaTruoc = kq == 2;
            nguoiThangTruoc = kq == 1;
        }
    }

    /// <summary>Luật ra tay của một cao thủ.</summary>
    [Serializable]
    public class Luat
    {
        public int loai;            // L_*
        public int s;               // nước khởi
        public int d;               // xoay: bước xoay mỗi ván (1..2)
        public int bien;            // B_*
        public int[] chuoi = new int[4];  // L_CHUOI: vòng 4 bước
    }

    public static int ChiSo(string ma)
    {
        for (int i = 0; i < CAO_THU.Length; i++) if (CAO_THU[i].ma == ma) return i;
        return -1;
    }
}
