/*
 * Shared data for the main quest line, plus small helpers. NPC and CAU_HOI drive the first quest:
 * each villager's introduction lines hold the answer to one question, and both are keyed by the
 * same component type name. NguoiGiao and TenNguoiGiao resolve who gives a quest: quests 41–50 go
 * to NhiemVuThuGom, the rest use the GIAO table, and a few givers absent from NPC get hard-coded
 * names. The random helpers shuffle and draw distinct indices from a caller-supplied
 * System.Random, so a seeded generator gives repeatable picks, and KhacNhauHopLe checks a
 * submitted index list. TimNPCTrongScene finds an NPC in a loaded scene by the runtime type name
 * of one of its MonoBehaviours.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// DỮ LIỆU CHUNG CỦA NHIỆM VỤ CHÍNH: người giao từng nhiệm vụ, 22 dân làng của NV1 "Làm Quen Buôn Làng"
/// (lời giới thiệu + câu hỏi của Trưởng Làng) và cách tìm NPC trong một scene theo tên script.
/// </summary>
public static class NhiemVuChinhDuLieu
{
    /// <summary>
    /// ma is the component type name that identifies the villager in CAU_HOI.npc, the quest-giver
    /// table and TimNPCTrongScene; loi are the introduction lines, which contain the answers the
    /// questions ask for.
    /// </summary>
    public class NpcGioiThieu
    {
        public string ma, ten, scene;
        public string[] loi;
    }

    public class CauHoi
    {
        /// <summary>
        /// Must equal an NpcGioiThieu.ma in NPC for the question to belong to a villager.
        /// </summary>
        public string npc;       // câu này hỏi về ai (lời giới thiệu của người đó có đáp án)
        public string hoi;
        public string[] dapAn;   // 3 đáp án
        /// <summary>
        /// 0-based index into dapAn. For example, the election question has dung = 1, which selects
        /// "Hai lần", matching the officer's line about counting every ballot twice.
        /// </summary>
        public int dung;
    }

    /// <summary>
    /// Shorthand builder; params lets the lines be written inline after the scene.
    /// </summary>
    static NpcGioiThieu N(string ma, string ten, string scene, params string[] loi)
        => new NpcGioiThieu { ma = ma, ten = ten, scene = scene, loi = loi };
    /// <summary>
    /// The correct-answer index comes before the answers so that the answers can be params.
    /// </summary>
    static CauHoi C(string npc, string hoi, int dung, params string[] dapAn)
        => new CauHoi { npc = npc, hoi = hoi, dung = dung, dapAn = dapAn };

    public static readonly string[] TL_GIAO =
    {
        "Chào cháu! Ta là Trưởng Làng Buôn Làng Xì Teen. Người mới tới thì phải biết mặt bà con đã chứ.",
        "Cháu đi chào hỏi từng người trong danh sách ở bảng Nhiệm Vụ. Tới gần ai thì bấm \"Chào hỏi\" dưới chân người đó.",
        "Nhớ nghe kỹ họ kể gì nhé. Chào đủ rồi quay về đây, ta hỏi vài câu xem cháu có để tâm không!"
    };

    /// <summary>
    /// Order here is the order DanhSachCanChao returns. Each ma must be the exact class name of the
    /// NPC's script for the scene lookup to find it.
    /// </summary>
    public static readonly NpcGioiThieu[] NPC =
    {
        N("NPCElectionInteraction", "Cán Bộ Bầu Cử", "SampleScene", "Chào cháu! Ta lo chuyện bầu cử của làng.", "Mỗi mùa, bà con bỏ phiếu chọn người lo việc chung. Lá phiếu nào ta cũng đếm hai lần."),
        N("NPCMerchantInteraction", "Thương Nhân Phương Xa", "SampleScene", "Ta đi buôn khắp nơi, mới ghé làng được ít hôm.", "Hàng của ta toàn đồ hiếm từ bên kia núi. Thích món nào cứ hỏi!"),
        N("NPC_FarmWorkerShop", "Người Quản Lý Nhân Công", "SampleScene", "Cần người làm vườn, tưới cây, cho gà ăn thì tìm ta.", "Nhân công của ta chăm lắm, chỉ sợ mỗi lũ chó hay tha đồ."),
        N("NPCShopInteraction", "Thương Nhân Bán Đồ", "City", "Hạt giống, phân bón, dụng cụ... cửa hàng ta có đủ.", "Sáng nào ta cũng mở cửa từ sớm, khách đầu tiên thường là Thợ Đào."),
        N("NPC_EquipmentShop", "Thợ Bán Trang Bị", "City", "Áo giáp, mũ, giày... muốn đi xa thì phải mặc cho chắc.", "Rương hàng của ta lúc nào cũng chật ních."),
        N("NPC_UpgradeEquipment", "Thợ Rèn", "City", "Keng! Keng! Ta là Thợ Rèn, lò của ta cháy suốt ngày đêm.", "Đồ cũ mang tới đây, ta rèn lại cho sắc bén hơn."),
        N("NPC_GemUpgrade", "Thợ Ghép Ngọc", "City", "Ta ghép ngọc vào trang bị, đôi tay phải khéo lắm mới làm được.", "Viên ngọc xanh là viên ta thích nhất."),
        N("NPCPetUpgradeInteraction", "Chuyên Gia Thú Cưng", "City", "Thú cưng nào ta cũng chăm được, từ mèo tới rồng con.", "Con vật nghịch nhất ta từng gặp là một con cáo hay trốn trong hộp."),
        N("NPCLuckyWheelInteraction", "Thầy Bói Vòng Quay", "City", "Vòng quay may mắn đây! Thầy còn xem quẻ nữa cơ.", "Quẻ hôm nay bảo: người mới tới làng sẽ gặp nhiều may mắn."),
        N("NPCArenaInteraction", "NPC Đấu Trường", "City", "Đấu trường rùa mở cửa mỗi ngày, ai cũng được ghi danh.", "Con rùa vô địch mùa trước tên là Chậm Mà Chắc."),
        N("SurvivalRegisterNPC", "Người Gác Sương Quên", "City", "Ta canh lối vào vùng sương, ai vào đó hay quên mất đường về.", "Muốn thử sức sinh tồn thì ghi danh với ta."),
        N("NPCSpringEventInteraction", "Cô Hoa Mùa Xuân", "City", "Xuân về là cô lo hội hoa cho cả làng.", "Cô mê bướm lắm, nhất là bướm cánh xanh."),
        N("NPCSummerEventInteraction", "Bếp Trưởng Mùa Hè", "City", "Mùa hè ta nấu tiệc lớn, món nào cũng phải đủ vị.", "Món ruột của ta là canh chua cá lóc."),
        N("NPC_AutumnEvent", "Lão Ngư Mùa Thu", "City", "Lão câu cá ở bến sông đã bốn mươi năm.", "Mùa thu cá béo nhất, nước sông cũng trong nhất."),
        N("NPC_WinterEvent", "Bà Tuyết Mùa Đông", "City", "Bà đan khăn len cho cả làng mỗi mùa đông.", "Ai nhận được khăn của bà thì cả năm gặp may."),
        N("NPC_Digger", "Thợ Đào", "NhaTu", "Đất đá chỗ nào ta cũng đào được.", "Có lần ta đào được cả một hũ bạc đấy!"),
        N("PrisonWardenNPC", "Quản Giáo", "NhaTu", "Ta giữ trật tự ở Nhà Tù. Làm sai thì vào đây ngồi.", "Chùm chìa khoá của ta có đúng mười hai chiếc."),
        N("NPC_BlackMarket", "Thương Nhân Chợ Đen", "NhaTu", "Suỵt... hàng của ta không bán ngoài chợ đâu.", "Giá cả thì thương lượng, miễn đừng kể với Quản Giáo."),
        N("NightHunterNPC", "Lão Gác Đêm", "SanBanDem", "Đêm xuống là lão đi tuần, đèn dầu không rời tay.", "Lão thuộc từng góc tối của sân ban đêm."),
        N("NPC_HamNguc", "Người Gác Hầm", "KhuVucRung", "Dưới khu rừng có một cái hầm cũ, ta canh nó.", "Dưới hầm tối lắm, phải thắp đuốc mới đi được."),
        N("WorldBossNPC", "Người Gác Quảng Trường", "City", "...", "(Người gác chỉ gật đầu. Nghe nói ông ấy không nói được nhưng nghe rất giỏi.)"),
        N("NPC_LandLord", "Quản Lý Đất", "Land", "Đồng Đất là của ta quản, thuê đất thì tìm ta.", "Mỗi mảnh đất đều có sổ sách đàng hoàng."),
    };

    /// <summary>
    /// One question per villager. Editing a villager's loi without updating the matching answer
    /// text here, or the reverse, makes the quiz contradict what the player was told.
    /// </summary>
    public static readonly CauHoi[] CAU_HOI =
    {
        C("NPCElectionInteraction", "Cán Bộ Bầu Cử đếm mỗi lá phiếu mấy lần?", 1, "Một lần", "Hai lần", "Ba lần"),
        C("NPCMerchantInteraction", "Hàng của Thương Nhân Phương Xa từ đâu tới?", 0, "Bên kia núi", "Dưới biển", "Trong rừng"),
        C("NPC_FarmWorkerShop", "Người Quản Lý Nhân Công sợ điều gì?", 2, "Trời mưa", "Sâu bọ", "Lũ chó tha đồ"),
        C("NPCShopInteraction", "Khách đầu tiên mỗi sáng của cửa hàng thường là ai?", 1, "Cô Hoa", "Thợ Đào", "Bà Tuyết"),
        C("NPC_EquipmentShop", "Rương hàng của Thợ Bán Trang Bị thế nào?", 0, "Lúc nào cũng chật ních", "Trống trơn", "Bị khoá mất"),
        C("NPC_UpgradeEquipment", "Lò của Thợ Rèn cháy khi nào?", 2, "Chỉ ban ngày", "Chỉ ban đêm", "Suốt ngày đêm"),
        C("NPC_GemUpgrade", "Thợ Ghép Ngọc thích viên ngọc nào nhất?", 1, "Ngọc đỏ", "Ngọc xanh", "Ngọc tím"),
        C("NPCPetUpgradeInteraction", "Con vật nghịch nhất Chuyên Gia Thú Cưng từng gặp?", 0, "Con cáo trốn trong hộp", "Con mèo ăn vụng", "Con rồng phun lửa"),
        C("NPCLuckyWheelInteraction", "Quẻ của Thầy Bói nói gì về người mới?", 2, "Sẽ gặp nạn", "Sẽ bị lạc", "Sẽ gặp nhiều may mắn"),
        C("NPCArenaInteraction", "Rùa vô địch mùa trước tên gì?", 1, "Nhanh Như Gió", "Chậm Mà Chắc", "Mai Cứng"),
        C("SurvivalRegisterNPC", "Ai vào vùng sương hay bị làm sao?", 0, "Quên đường về", "Ngủ quên", "Mất giọng"),
        C("NPCSpringEventInteraction", "Cô Hoa mê loài bướm nào nhất?", 2, "Bướm cánh vàng", "Bướm cánh đỏ", "Bướm cánh xanh"),
        C("NPCSummerEventInteraction", "Món ruột của Bếp Trưởng Mùa Hè?", 0, "Canh chua cá lóc", "Bánh xèo", "Chè đậu"),
        C("NPC_AutumnEvent", "Lão Ngư câu cá ở bến sông bao lâu rồi?", 1, "Mười năm", "Bốn mươi năm", "Một trăm năm"),
        C("NPC_WinterEvent", "Nhận khăn của Bà Tuyết thì sao?", 2, "Ấm cả đời", "Được bà mời cơm", "Cả năm gặp may"),
        C("NPC_Digger", "Thợ Đào từng đào được gì?", 0, "Một hũ bạc", "Một cái rương vàng", "Một bộ xương"),
        C("PrisonWardenNPC", "Chùm chìa khoá của Quản Giáo có mấy chiếc?", 1, "Mười chiếc", "Mười hai chiếc", "Hai mươi chiếc"),
        C("NPC_BlackMarket", "Thương Nhân Chợ Đen dặn đừng kể với ai?", 2, "Trưởng Làng", "Thợ Rèn", "Quản Giáo"),
        C("NightHunterNPC", "Lão Gác Đêm đi tuần luôn cầm theo gì?", 0, "Đèn dầu", "Cây gậy", "Con chó"),
        C("NPC_HamNguc", "Xuống hầm dưới khu rừng phải làm gì?", 1, "Mang theo dây", "Thắp đuốc", "Hát thật to"),
        C("WorldBossNPC", "Người Gác Quảng Trường giỏi việc gì?", 0, "Nghe", "Nói", "Hát"),
        C("NPC_LandLord", "Quản Lý Đất giữ gì cho mỗi mảnh đất?", 2, "Hàng rào", "Một cái cây", "Sổ sách đàng hoàng"),
    };

    /// <summary>Người giao từng nhiệm vụ (1..50).</summary>
    static readonly string[] GIAO =
    {
        null,
        "NPCMayorInteraction", "NPCMayorInteraction", "NPCMayorInteraction", "NPC_FarmWorkerShop", "NPC_FarmWorkerShop",
        "NPCSpringEventInteraction", "NightHunterNPC", "NPCMerchantInteraction", "NPC_GemUpgrade", "NPC_WinterEvent",
        "NPCLuckyWheelInteraction", "NPC_Digger", "PrisonWardenNPC", "NPC_UpgradeEquipment", "NPC_Wanderer",
        "NPCPetUpgradeInteraction", "NPCSpringEventInteraction", "NPCElectionInteraction", "NPCSummerEventInteraction", "WorldBossNPC",
        "NPC_LandLord", "NPC_BlackMarket", "NPC_AutumnEvent", "NPC_HamNguc", "SurvivalRegisterNPC",
        "NPC_Wanderer", "NPC_EquipmentShop", "NPCLuckyWheelInteraction", "NPCSummerEventInteraction", "NPCElectionInteraction",
        "NPCArenaInteraction", "NPCLuckyWheelInteraction", "NPCMerchantInteraction", "PrisonWardenNPC", "NPCShopInteraction",
        "NPC_UpgradeEquipment", "NPC_BlackMarket", "NPCArenaInteraction", "NPC_LandLord", "NPCMayorInteraction",
    };

    /// <summary>
    /// GIAO keeps a null at index 0 so a quest number indexes it directly, and its 40 names cover
    /// quests 1..40. Quests 41..50 are answered by NhiemVuThuGom before the table is read; 0,
    /// negatives and numbers above 50 fall back to the village head.
    /// </summary>
    public static string NguoiGiao(int nv)
    {
        if (NhiemVuThuGom.La(nv)) return NhiemVuThuGom.Cua(nv).nguoiGiao;
        return nv >= 1 && nv < GIAO.Length ? GIAO[nv] : "NPCMayorInteraction";
    }

    public static string TenNguoiGiao(int nv)
    {
        // Collection quests carry their giver's display name in their own record.
        if (NhiemVuThuGom.La(nv)) return NhiemVuThuGom.Cua(nv).tenNguoiGiao;
        string ma = NguoiGiao(nv);
        // The village head and the wanderer are not in NPC, so Tim cannot name them and their
        // names are fixed here.
        if (ma == "NPCMayorInteraction") return "Trưởng Làng";
        if (ma == "NPC_Wanderer") return "Ông Lão Lang Thang";
        // Falls back to the raw type name when the giver is not in NPC.
        return Tim(ma)?.ten ?? ma;
    }

    /// <summary>
    /// Linear search returning the first match, or null when no villager has that ma.
    /// </summary>
    public static NpcGioiThieu Tim(string ma)
    {
        foreach (var n in NPC) if (n.ma == ma) return n;
        return null;
    }

    /// <summary>Những người NV1 phải chào (bỏ các NPC trong cấu hình npcBoQua).</summary>
    public static List<NpcGioiThieu> DanhSachCanChao()
    {
        // The skip list is read from the config on every call, so a config change applies to the
        // next call.
        var boQua = NhiemVuChinhConfig.Lay().npcBoQua;
        var l = new List<NpcGioiThieu>();
        foreach (var n in NPC)
            if (boQua == null || System.Array.IndexOf(boQua, n.ma) < 0) l.Add(n);
        return l;
    }

    /// <summary>Xáo trộn danh sách tại chỗ.</summary>
    public static void Xao<T>(IList<T> ds, System.Random rd)
    {
        // Fisher–Yates: walks from the end and swaps each slot with a random slot at or before it,
        // where rd.Next(i + 1) gives 0..i. With three items: i = 2 picks from 0..2, then i = 1
        // picks from 0..1.
        for (int i = ds.Count - 1; i > 0; i--) { int j = rd.Next(i + 1); (ds[i], ds[j]) = (ds[j], ds[i]); }
    }

    /// <summary>Bốc <paramref name="so"/> chỉ số khác nhau trong 0..tong-1 (ít nhất 1).</summary>
    public static List<int> BocKhacNhau(int tong, int so, System.Random rd)
    {
        var ds = new List<int>();
        for (int i = 0; i < tong; i++) ds.Add(i);
        Xao(ds, rd);
        // The count is clamped to 1..tong: with tong = 22, so = 5 gives 5 indices, so = 0 gives 1
        // and so = 30 gives all 22. tong must be at least 1, because one index is always taken.
        return ds.GetRange(0, System.Math.Max(1, System.Math.Min(so, tong)));
    }

    /// <summary>Đúng <paramref name="so"/> chỉ số, khác nhau, trong 0..tong-1.</summary>
    public static bool KhacNhauHopLe(IList<int> ds, int so, int tong)
    {
        // Requires exactly so entries; a non-positive so is always rejected.
        if (ds == null || so <= 0 || ds.Count != so) return false;
        var da = new HashSet<int>();
        // Each entry must lie in 0..tong-1 and appear once, so [2, 2] or [-1, 0] fail.
        foreach (int k in ds) if (k < 0 || k >= tong || !da.Add(k)) return false;
        return true;
    }

    /// <summary>Tìm NPC (component tên <paramref name="ma"/>) trong một scene.</summary>
    public static Transform TimNPCTrongScene(string ma, Scene scene)
    {
        // An unloaded or default Scene is not valid and yields null.
        if (string.IsNullOrEmpty(ma) || !scene.IsValid()) return null;
        // Inactive objects are searched too (the true argument), so an NPC that is currently
        // hidden is still found.
        foreach (GameObject goc in scene.GetRootGameObjects())
            foreach (MonoBehaviour mb in goc.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name == ma) return mb.transform;
        // null when no component in the scene has that type name.
        return null;
    }
}
