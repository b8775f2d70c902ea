/*
 * Holds a fixed table of villagers and lookups over it. Each row pairs an NPC key, a display name
 * and a scene with the dish that villager wants, plus a hint line and a thank-you line. ChiSo
 * turns a key into a row index. Item and TenMon turn that index into the dish's ItemData or its
 * name. SoDaTang counts how many entries in a list are known keys. The row index is the handle
 * passed between these methods.
 */
using System.Collections.Generic;

/// <summary>
/// NV29 — "Món Ruột Cả Làng": hỏi từng người trong làng món họ thích, tự nấu (Resources/Cook) rồi tặng tận tay.
/// Bảng MON cũng là danh bạ dân làng (tên, vùng) mà NV31, NV33 dùng chung.
/// </summary>
public static class NhiemVu29DuLieu
{
    public class Mon
    {
        /// <summary>
        /// ma is the key that ChiSo matches exactly. ten is the name shown to the player, and scene
        /// is the region where that villager stands.
        /// </summary>
        public string ma, ten, scene;
        public string mon;      // tên món (ItemData trong Resources/Cook)
        public string goiY, camOn;
    }

    /// <summary>
    /// Shorthand factory that keeps each MON row on one line. Its argument order (key, name, scene,
    /// dish, hint, thanks) must match the columns of every row below.
    /// </summary>
    static Mon M(string ma, string ten, string scene, string mon, string goiY, string camOn)
        => new Mon { ma = ma, ten = ten, scene = scene, mon = mon, goiY = goiY, camOn = camOn };

    public static readonly string[] LOI_GIAO =
    {
        "Ta đang chép cuốn sổ món ruột của cả làng, mà ai hỏi cũng chỉ tả lờ mờ, chẳng ai nói thẳng tên món!",
        "Cháu đi hỏi từng người xem họ thích gì, tự nấu cho đúng món rồi tặng tận tay nhé.",
        "Ai được tặng đúng món ruột thì ta ghi vào sổ. Đủ cả làng thì quay về đây, ta có quà lớn."
    };
    public static readonly string[] LOI_KET =
    {
        "Sổ món ruột chép xong rồi! Cả làng ai cũng khen cháu nấu khéo.",
        "Phần quà này xứng đáng với công cháu bỏ ra. Cầm lấy!"
    };

    /// <summary>
    /// Row order sets the index that ChiSo returns and that Item and TenMon accept. Inserting,
    /// removing or reordering rows changes which villager every index points to.
    /// </summary>
    public static readonly Mon[] MON =
    {
        M("NPCSummerEventInteraction", "Bếp Trưởng Mùa Hè", "City", "Canh Chua Cá", "Chua chua ngọt ngọt, có cá, có dứa, ăn giữa trưa hè là mát ruột.", "Đúng vị ta nấu hồi còn làm phụ bếp!"),
        M("NPCMayorInteraction", "Trưởng Làng", "SampleScene", "Cơm Chiên", "Hạt cơm vàng ruộm, đảo trên chảo lửa to, thơm mùi trứng.", "Ăn là nhớ bữa cơm hồi làng mới lập!"),
        M("NPCElectionInteraction", "Cán Bộ Bầu Cử", "SampleScene", "Bánh Mì Kẹp", "Vỏ giòn rụm, nhét đủ thứ bên trong, vừa đi họp vừa ăn được.", "Họp cả ngày cũng không đói nữa rồi!"),
        M("NPC_FarmWorkerShop", "Người Quản Lý Nhân Công", "SampleScene", "Khoai Nướng", "Củ vùi tro bếp, bóc ra nóng hôi hổi, ngọt bùi.", "Y như mẹ ta nướng ngày xưa!"),
        M("NPC_HamNguc", "Người Gác Hầm", "KhuVucRung", "Súp Nấm", "Nấm rừng nấu sánh, húp một bát là ấm cả hầm lạnh.", "Ấm bụng, canh hầm cả đêm cũng được!"),
        M("NightHunterNPC", "Lão Gác Đêm", "SanBanDem", "Cháo Gà", "Nấu nhừ, rắc tiêu, ăn lúc nửa đêm là tỉnh cả người.", "Đêm nay đi tuần có sức rồi!"),
        M("NPC_EquipmentShop", "Thợ Bán Trang Bị", "City", "Thịt Nướng", "Xiên que, nướng than đỏ, mỡ chảy xèo xèo.", "Thơm nức mũi! Khách vào tiệm cứ hỏi mãi."),
        M("NPC_UpgradeEquipment", "Thợ Rèn", "City", "Bò Lúc Lắc", "Thịt thái quân cờ, lắc chảo thật mạnh như ta quai búa.", "Mạnh tay như ta! Ngon tuyệt."),
        M("NPC_GemUpgrade", "Thợ Ghép Ngọc", "City", "Chè Đậu Xanh", "Ngọt thanh, mát lạnh, màu xanh như viên ngọc ta thích.", "Màu đẹp như ngọc lục bảo vậy!"),
        M("NPCPetUpgradeInteraction", "Chuyên Gia Thú Cưng", "City", "Cá Nướng", "Con gì bơi dưới nước, nướng lên thơm tới nỗi mèo nhà ta cũng đòi.", "Lũ mèo nhà ta sẽ ghen tị lắm đây!"),
        M("NPCLuckyWheelInteraction", "Thầy Bói Vòng Quay", "City", "Bánh Xèo", "Đổ bột vào chảo nghe xèo một tiếng, vàng giòn như đồng xu may mắn.", "Quẻ hôm nay: đại cát, vì được ăn ngon!"),
        M("NPCSpringEventInteraction", "Cô Hoa Mùa Xuân", "City", "Salad Rau", "Toàn rau xanh tươi rói, trộn nhẹ tay, đẹp như vườn hoa.", "Tươi như mùa xuân luôn!"),
        M("NPC_AutumnEvent", "Lão Ngư Mùa Thu", "City", "Cá Kho", "Kho tộ thật keo, ăn với cơm trắng là hết nồi.", "Đậm đà y như ngoài bến sông!"),
        M("NPC_WinterEvent", "Bà Tuyết Mùa Đông", "City", "Sữa Nóng", "Rót ra ly, bốc khói nghi ngút, uống vào ấm cả ngày đông.", "Ấm tay bà quá, cảm ơn cháu!"),
        M("PrisonWardenNPC", "Quản Giáo", "NhaTu", "Cơm Nắm", "Gọn, chắc, nắm trong tay mà ăn, đứng gác cũng ăn được.", "Đúng kiểu ta thích: gọn gàng, kỷ luật!"),
        M("NPC_Digger", "Thợ Đào", "NhaTu", "Bánh Bao", "Trắng tròn, nhân đầy, bỏ túi đem xuống hố ăn dần.", "Đào cả ngày không đói!"),
        M("NPC_Wanderer", "Ông Lão Lang Thang", "NhaTu", "Trứng Luộc", "Đơn giản thôi, luộc chín, bóc vỏ ăn dọc đường.", "Đi đường xa có cái này là đủ rồi."),
        M("NPC_BlackMarket", "Thương Nhân Chợ Đen", "NhaTu", "Mì Xào", "Sợi dai, xào lửa lớn, ăn nhanh để còn đi buôn.", "Suỵt... ngon quá, đừng kể ai nhé!"),
    };

    public static int ChiSo(string ma)
    {
        // Linear search in which the first match wins. The comparison is ordinal and
        // case-sensitive, and a null key never matches, so it returns -1.
        for (int i = 0; i < MON.Length; i++) if (MON[i].ma == ma) return i;
        return -1;
    }

    /// <summary>
    /// An out-of-range index, such as the -1 that ChiSo returns for an unknown key, yields null
    /// without calling FindItem.
    /// </summary>
    public static ItemData Item(int i) => i >= 0 && i < MON.Length ? ItemData.FindItem(MON[i].mon) : null;

    public static string TenMon(int i)
    {
        var it = Item(i);
        // Falls back to the raw table string when no item is found. For example, if FindItem finds
        // nothing for row 1, this returns "Cơm Chiên". An out-of-range index returns an empty
        // string.
        return it != null && !string.IsNullOrEmpty(it.itemName) ? it.itemName : (i >= 0 && i < MON.Length ? MON[i].mon : "");
    }

    public static int SoDaTang(IList<string> tang)
    {
        if (tang == null) return 0;
        int n = 0;
        // Counts every entry separately, so a key listed twice adds 2. Null or unknown entries add
        // nothing, because ChiSo returns -1 for them.
        foreach (var ma in tang) if (ChiSo(ma) >= 0) n++;
        return n;
    }
}
