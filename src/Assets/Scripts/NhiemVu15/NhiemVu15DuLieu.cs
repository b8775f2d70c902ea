using System;
using System.Collections.Generic;

/// <summary>
/// NV 15 — "Từ Kẹp Tóc Tới Con Bò": chuoi TRAO DOI tu Kep Toc Cu toi Con Bo Sua.
/// </summary>
public static class NhiemVu15DuLieu
{
    /// <summary>Ten nhiem vu.</summary>
    public const string TEN = "Từ Kẹp Tóc Tới Con Bò";

    /// <summary>NPC giao/tra (Ong Lao Lang Thang).</summary>
    public const string NGUOI_GIAO = "NPC_Wanderer";

    /// <summary>Ten nguoi giao hien thi tren bang nhiem vu.</summary>
    public const string TEN_NGUOI_GIAO = "Ông Lão Lang Thang";

    /// <summary>Do khoi dau — Kep Toc Cu.</summary>
    public const int KEP_TOC = 0;

    /// <summary>Do dich — Con Bo Sua.</summary>
    public const int CON_BO = 1;

    /// <summary>So NPC trong nhanh CHINH.</summary>
    public const int SO_CHINH = 6;

    /// <summary>So NPC nhanh BAY.</summary>
    public const int SO_BAY = 4;

    /// <summary>Thong diep luc dang giao dich (chua den Con Bo).</summary>
    public const string LOI_DANG = "Đang cầm {0} đấy à? Cứ hỏi chuyện từng người, ghi lại ai có gì thèm gì, rồi tính đường mà đổi.";

    /// <summary>Thong diep khi da co Con Bo trong tay.</summary>
    public const string LOI_CO_BO = "Ồ, Con Bò Sữa thật này! Từ một cái kẹp tóc... cháu giỏi hơn ta ngày xưa rồi.";

    /// <summary>Thong diep sau khi da tra xong.</summary>
    public const string LOI_DA_XONG = "Con bò béo ra trông thấy. Cái kẹp tóc ngày ấy ta vẫn nhớ mãi.";

    /// <summary>Thong diep khi hoi mot NPC xem co gi de doi.</summary>
    public const string LOI_HOI = "Bạn hỏi {0} xem có món gì muốn đổi không...";

    /// <summary>Thong diep khi NPC noi ra do minh dang co va do minh them.</summary>
    public const string LOI_CO = "\"Tôi đang có {0}. Ai mang {1} tới thì tôi đổi ngay!\"";

    /// <summary>Ten do tu chi so.</summary>
    public static string TenDo(int d)
    {
        // Out-of-range indices, including the -1 that Sinh puts in unused slots, give "?" instead
        // of throwing.
        if (d < 0 || d >= DO.Length) return "?";
        return DO[d];
    }

    /// <summary>Chi so cua npcId trong NGUOI, -1 neu khong phai NPC ve nay.</summary>
    public static int ChiSo(string ma)
    {
        // Linear ordinal match on the NPC id, where the first match wins. An id not in NGUOI, or
        // null, gives -1.
        for (int i = 0; i < NGUOI.Length; i++)
        {
            if (NGUOI[i].ma == ma) return i;
        }
        return -1;
    }

    /// <summary>Sinh ngau nhien bo do cho moi NPC: [2i] = do NPC i dang co, [2i+1] = do NPC i them; -1 neu NPC khong tham gia.</summary>
    public static List<int> Sinh(System.Random rd)
    {
        // xao vi tri cac NPC
        List<int> viTriNguoi = new List<int>();
        // Precondition: NGUOI needs at least SO_CHINH + SO_BAY = 10 entries and DO at least 2 +
        // (SO_CHINH - 1) + SO_BAY = 11, or the indexing below throws. With 18 NPCs, the last 8 in
        // shuffled order get nothing and keep -1 in both slots.
        for (int i = 0; i < NGUOI.Length; i++) { viTriNguoi.Add(i); }
        XaoTron(viTriNguoi, rd);

        // xao 16 do (tru Kep Toc Cu va Con Bo Sua co dinh hai dau)
        List<int> bayDo = new List<int>();
        // Starting at 2 keeps KEP_TOC and CON_BO out of the pool, so the nine items drawn below
        // differ from both and from each other. bayDo[9..15] are never used.
        for (int i = 2; i < DO.Length; i++) { bayDo.Add(i); }
        XaoTron(bayDo, rd);

        // dai do 7 bac: [0] = Kep Toc Cu ... [6] = Con Bo Sua
        int[] dai = new int[SO_CHINH + 1];
        dai[0] = KEP_TOC;
        dai[SO_CHINH] = CON_BO;
        // The five middle rungs are bayDo[0..4].
        for (int i = 1; i < SO_CHINH; i++) { dai[i] = bayDo[i - 1]; }

        // 4 do nhanh Bay lay tiep tu bayDo
        int[] bay = new int[SO_BAY];
        // bay takes bayDo[5..8], right after the five used by dai, so no item is held by two NPCs.
        for (int i = 0; i < SO_BAY; i++) { bay[i] = bayDo[(SO_CHINH - 1) + i]; }

        // nhanh chinh: NPC thu i co dai[i+1], them dai[i]
        List<int> viTri = new List<int>();
        for (int i = 0; i < NGUOI.Length * 2; i++) { viTri.Add(-1); }
        // Main NPC i (0..5) holds rung i+1 and wants rung i, so the player walks the chain one
        // rung per trade. NPC 5 holds dai[6] = CON_BO. For example, KEP_TOC goes to main NPC 0,
        // who holds dai[1].
        for (int i = 0; i < SO_CHINH; i++)
        {
            int idx = viTriNguoi[i];
            viTri[idx * 2] = dai[i + 1];
            viTri[idx * 2 + 1] = dai[i];
        }

        // xao cac bac cua dai cho nhanh Bay them
        List<int> luot = new List<int>();
        // luot covers rungs 0..5 only, so a trap NPC may want KEP_TOC but never CON_BO. The three
        // trap wants are distinct rungs, and each repeats the want of one main NPC.
        for (int i = 0; i < SO_CHINH; i++) { luot.Add(i); }
        XaoTron(luot, rd);

        // The trap NPCs are the next four in shuffled order, after the six main ones.
        int a = viTriNguoi[SO_CHINH];
        int b = viTriNguoi[SO_CHINH + 1];
        int c = viTriNguoi[SO_CHINH + 2];
        int e = viTriNguoi[SO_CHINH + 3];
        // a co bay0, them mot bac cua dai
        viTri[a * 2] = bay[0];
        viTri[a * 2 + 1] = dai[luot[0]];
        // b co bay1, them bay0
        viTri[b * 2] = bay[1];
        // No NPC wants bay1, bay2 or bay3, so these are dead ends, and bay0 only leads on to bay1.
        viTri[b * 2 + 1] = bay[0];
        // c co bay2, them mot bac cua dai
        viTri[c * 2] = bay[2];
        viTri[c * 2 + 1] = dai[luot[1]];
        // e co bay3, them mot bac cua dai
        viTri[e * 2] = bay[3];
        viTri[e * 2 + 1] = dai[luot[2]];

        // The list has 2 * NGUOI.Length entries: the held item at the even index, the wanted item
        // at the odd one.
        return viTri;
    }

    /// <summary>Kiem bo do: do co chi so hop le, khong trung nhau (ke ca do dang cam) va phai co Con Bo Sua.</summary>
    public static bool HopLe(List<int> npc, int cam)
    {
        // Only held items (even slots) are checked, not wanted ones. cam < 0 means the player
        // holds nothing.
        if (npc == null || npc.Count != NGUOI.Length * 2) return false;
        HashSet<int> daDung = new HashSet<int>();
        if (cam >= 0) { daDung.Add(cam); }
        for (int i = 0; i < NGUOI.Length; i++)
        {
            int d = npc[i * 2];
            if (d < 0) continue;
            if (d >= DO.Length || daDung.Contains(d)) return false;
            daDung.Add(d);
        }
        // CON_BO counts whether an NPC or the player holds it. For example, cam = CON_BO passes
        // even if no NPC has it.
        return daDung.Contains(CON_BO);
    }

    private static void XaoTron(List<int> ds, System.Random rd)
    {
        // Fisher–Yates: Next(i + 1) picks from 0..i inclusive, so every order is equally likely.
        // Lists of 0 or 1 items are left as they are.
        for (int i = ds.Count - 1; i > 0; i--)
        {
            int j = rd.Next(i + 1);
            int t = ds[i]; ds[i] = ds[j]; ds[j] = t;
        }
    }

    /// <summary>Tao 1 NPC.</summary>
    private static Nguoi N(string ma, string ten, string scene)
    {
        Nguoi n = new Nguoi();
        n.ma = ma;
        n.ten = ten;
        n.scene = scene;
        return n;
    }

    /// <summary>Du lieu 1 NPC.</summary>
    public class Nguoi
    {
        /// <summary>NpcId.</summary>
        public string ma;

        /// <summary>Ten hien thi.</summary>
        public string ten;

        /// <summary>Scene chua NPC.</summary>
        public string scene;
    }

    /// <summary>18 do; 0 = Kep Toc Cu, 1 = Con Bo Sua.</summary>
    public static readonly string[] DO = new string[]
    {
        "Kẹp Tóc Cũ", "Con Bò Sữa", "Chiếc Lược Gỗ", "Hũ Mật Ong", "Bó Hoa Khô", "Cái Ấm Đất",
        "Chiếc Ô Giấy", "Đôi Guốc Mộc", "Cuộn Len Đỏ", "Chiếc Đèn Lồng", "Cái Nón Lá", "Chiếc Quạt Nan",
        "Bình Trà Sen", "Chiếc Diều Giấy", "Cây Sáo Trúc", "Cái Chuông Gió", "Tấm Chăn Bông", "Chiếc Xe Cút Kít"
    };

    /// <summary>18 NPC tham gia trao doi.</summary>
    public static readonly NhiemVu15DuLieu.Nguoi[] NGUOI = new NhiemVu15DuLieu.Nguoi[]
    {
        N("NPCElectionInteraction", "Cán Bộ Bầu Cử", "SampleScene"),
        N("NPCMerchantInteraction", "Thương Nhân Phương Xa", "SampleScene"),
        N("NPC_FarmWorkerShop", "Người Quản Lý Nhân Công", "SampleScene"),
        N("NPCShopInteraction", "Thương Nhân Bán Đồ", "City"),
        N("NPC_EquipmentShop", "Thợ Bán Trang Bị", "City"),
        N("NPC_UpgradeEquipment", "Thợ Rèn", "City"),
        N("NPC_GemUpgrade", "Thợ Ghép Ngọc", "City"),
        N("NPCPetUpgradeInteraction", "Chuyên Gia Thú Cưng", "City"),
        N("NPCLuckyWheelInteraction", "Thầy Bói Vòng Quay", "City"),
        N("NPCArenaInteraction", "NPC Đấu Trường", "City"),
        N("SurvivalRegisterNPC", "Người Gác Sương Quên", "City"),
        N("NPCSpringEventInteraction", "Cô Hoa Mùa Xuân", "City"),
        N("NPCSummerEventInteraction", "Bếp Trưởng Mùa Hè", "City"),
        N("NPC_AutumnEvent", "Lão Ngư Mùa Thu", "City"),
        N("NPC_WinterEvent", "Bà Tuyết Mùa Đông", "City"),
        N("NPC_Digger", "Thợ Đào", "NhaTu"),
        N("PrisonWardenNPC", "Quản Giáo", "NhaTu"),
        N("NPC_BlackMarket", "Chợ Đen", "NhaTu")
    };

    /// <summary>Loi giao nhiem vu, tung cau.</summary>
    public static readonly string[] LOI_GIAO = new string[]
    {
        // cau 1
        "Hồi trẻ ta đi khắp nơi chỉ với một cái kẹp tóc trong túi, vậy mà về làng dắt theo được cả một con bò. Biết vì sao không?",
        // cau 2
        "Vì ta chịu khó đổi. Cái mình thừa lại là cái người khác đang thèm. Đổi qua đổi lại, món sau lại giá trị hơn món trước.",
        // cau 3
        "Cầm lấy cái kẹp tóc này. Đi hỏi bà con ở Làng, Thành Phố, Nhà Tù xem ai có gì, thèm gì. Đổi được tới Con Bò Sữa thì dắt về đây cho ta xem!",
        // cau 4
        "Nhớ nhé: có người thèm đúng món cháu cầm mà đưa lại thứ chẳng ai cần đâu. Đổi nhầm thì quay lại đổi ngược, người ta dễ tính cả."
    };

    /// <summary>Loi ket — da hoan thanh (Kep Toc Cu -> Con Bo Sua).</summary>
    public static readonly string[] LOI_KET = new string[]
    {
        "Con bò này cháu cứ để ta trông giúp, chiều chiều ta dắt nó ra đồng gặm cỏ. Còn đây là phần thưởng cho tài buôn bán của cháu.",
        "Đổi đồ là đổi cả tình làng nghĩa xóm đấy. Giờ ai trong làng cũng nhớ mặt cháu rồi.",
        "Nhân tiện, Chuyên Gia Thú Cưng trên Thành Phố vừa nhắn xuống: lũ thú cưng nghịch quá, trốn hết vào hộp rồi. Cháu lên giúp một tay nhé."
    };
}
