/*
 * Supplies the story text for the daily collection quests 41–50 and turns a config row's "mon"
 * spec into concrete items. MonCua resolves an item name, a |-separated list of names, or a #
 * group (cooked dishes, harvested crops, all fish, or one price tier of fish) and caches each
 * result by the spec string; NhanCua builds a row's label from it. NhiemVuThuGomChia then plans
 * how items the player hands in are spread over the rows. LapKeHoach works on a copy of the stock,
 * but updates the Dong objects it is given and returns the list of takes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV41–50 — các nhiệm vụ THU GOM hàng hoá (lặp lại mỗi ngày tới khi đủ): lời thoại, người giao
/// và cách hiểu ô "mon" trong cấu hình (tên món, nhiều tên nối |, hoặc nhóm #ca, #nong_san, #mon_nau...).
/// </summary>
public static class NhiemVuThuGom
{
    /// <summary>
    /// Inclusive quest range; TRUYEN holds one entry per number in it.
    /// </summary>
    public const int DAU = 41, CUOI = 50;

    /// <summary>
    /// ma in the builder becomes nguoiGiao; loiDang, loiDu and loiDaXong are single lines, while
    /// loiGiao and loiKet are sequences.
    /// </summary>
    public class Truyen
    {
        public int nv;
        public string ten, nguoiGiao, tenNguoiGiao, loiDang, loiDu, loiDaXong;
        public string[] loiGiao, loiKet;
    }

    /// <summary>
    /// Every quest shares the second giving line, the progress and ready lines, the reward line and
    /// the already-done line; only the title, giver and first lines differ.
    /// </summary>
    static Truyen T(int nv, string ten, string ma, string tenNguoi, string giao, string ket)
        => new Truyen
        {
            nv = nv, ten = ten, nguoiGiao = ma, tenNguoiGiao = tenNguoi,
            loiGiao = new[] { giao, "Gom đủ hàng trong bảng Nhiệm Vụ rồi bấm \"Nộp hàng\". Mỗi ngày nộp có hạn, cứ thong thả." },
            loiDang = "Hàng gom tới đâu rồi cháu? Mở sổ thu gom ra xem còn thiếu gì nhé.",
            loiDu = "Đủ cả rồi à? Tuyệt quá! Đưa đây cho ta nào.",
            loiKet = new[] { ket, "Đây là phần quà của cháu, nhận lấy!" },
            loiDaXong = "Kho đầy ắp rồi, cảm ơn cháu lần nữa nhé!"
        };

    /// <summary>
    /// Cua reads TRUYEN[nv - DAU] without checking the nv field, so entry i must be quest DAU + i.
    /// </summary>
    public static readonly Truyen[] TRUYEN =
    {
        T(41, "Kho Lúa Cho Mùa Đông", "NPC_FarmWorkerShop", "Người Quản Lý Nhân Công", "Mùa đông sắp tới mà kho lúa làng còn trống. Cháu gom giúp ta ít lúa, khoai, bắp nhé.", "Kho lúa đầy rồi, mùa đông này không ai đói!"),
        T(42, "Giỏ Trái Cây Hội Xuân", "NPCSpringEventInteraction", "Cô Hoa Mùa Xuân", "Hội xuân cần thật nhiều trái cây bày mâm. Cháu hái giúp cô nhé!", "Mâm trái cây đẹp quá, cả làng trầm trồ!"),
        T(43, "Chuồng Trại Sung Túc", "NPCShopInteraction", "Thương Nhân Bán Đồ", "Khách đặt hàng sữa, trứng, lông thật nhiều. Cháu gom giúp ta với.", "Đủ hàng giao khách rồi, cháu đúng là cứu tinh!"),
        T(44, "Mùa Cá Lớn", "NPC_AutumnEvent", "Lão Ngư Mùa Thu", "Lão muốn làm một hồ cá cho làng ngắm. Cháu câu giúp lão đủ loại cá nhé.", "Hồ cá đủ loài rồi, lão cảm ơn cháu!"),
        T(45, "Quặng Cho Lò Rèn", "NPC_Digger", "Thợ Đào", "Lò rèn đang thiếu quặng. Cháu đào giúp ta sắt, bạc, vàng... nhé.", "Quặng chất đầy xe rồi, giỏi lắm!"),
        T(46, "Vật Liệu Xây Cầu", "NPC_UpgradeEquipment", "Thợ Rèn", "Làng xây cầu mới, cần thép, gạch, vải bạt... Cháu lo giúp ta phần vật liệu.", "Vật liệu đủ cả, cầu sắp xong rồi!"),
        T(47, "Rượu Mừng Năm Mới", "NPC_BlackMarket", "Thương Nhân Chợ Đen", "Suỵt... ta cần rượu ngon cho tiệc năm mới. Cháu kiếm giúp ta nhé.", "Rượu ngon thật! Tiệc năm nay phải nói là nhất."),
        T(48, "Hội Chợ Nông Sản", "NPCElectionInteraction", "Cán Bộ Bầu Cử", "Làng mở hội chợ, mỗi thứ một ít: nông sản, đồ chuồng, cá... Cháu gom giúp nhé.", "Hội chợ đủ gian hàng rồi, bà con vui lắm!"),
        T(49, "Đại Tiệc Trăm Món", "NPCSummerEventInteraction", "Bếp Trưởng Mùa Hè", "Ta muốn bày một đại tiệc trăm món. Cháu nấu giúp ta thật nhiều món khác nhau!", "Đại tiệc linh đình, ai cũng no say!"),
        T(50, "Lễ Hội Buôn Làng", "NPCMayorInteraction", "Trưởng Làng", "Lễ hội lớn nhất năm của làng! Cần đủ thứ tốt nhất, cháu giúp ta lần cuối nhé.", "Lễ hội thành công rực rỡ! Cả làng nhớ ơn cháu."),
    };

    public static bool La(int nv) => nv >= DAU && nv <= CUOI;

    /// <summary>
    /// null outside 41..50.
    /// </summary>
    public static Truyen Cua(int nv) => La(nv) ? TRUYEN[nv - DAU] : null;

    // ---- Món nhận của một dòng ----
    static readonly string[] NHOM_CA = { "#ca_thuong", "#ca_vua", "#ca_quy", "#ca_hiem", "#ca_huyen_thoai" };
    /// <summary>
    /// Fish are sorted by sell price, cheapest first. Slots 0–23 are #ca_thuong, 24–61 #ca_vua,
    /// 62–91 #ca_quy and 92–107 #ca_hiem; #ca_huyen_thoai has no entry here and takes everything
    /// from slot 108 on.
    /// </summary>
    static readonly int[] SO_CA_NHOM = { 24, 38, 30, 16 };   // số loài mỗi bậc giá (bậc cuối lấy phần còn lại)
    /// <summary>
    /// Display labels NhanCua uses for group specs that have no explicit label.
    /// </summary>
    static readonly Dictionary<string, string> TEN_NHOM = new Dictionary<string, string>
    {
        { "#ca", "Cá" }, { "#ca_thuong", "Cá thường" }, { "#ca_vua", "Cá vừa" }, { "#ca_quy", "Cá quý" }, { "#ca_hiem", "Cá rất hiếm" },
        { "#ca_huyen_thoai", "Cá huyền thoại" }, { "#nong_san", "Nông sản" }, { "#mon_nau", "Món nấu" }
    };
    /// <summary>
    /// Results are cached per spec string, and the same List object is handed to every caller.
    /// </summary>
    static readonly Dictionary<string, List<ItemData>> boNho = new Dictionary<string, List<ItemData>>();

    /// <summary>
    /// Loads every ItemData under that Resources folder and drops null or unnamed ones.
    /// </summary>
    static List<ItemData> TatCa(string thuMuc)
    {
        var l = new List<ItemData>();
        foreach (var it in Resources.LoadAll<ItemData>(thuMuc)) if (it != null && !string.IsNullOrEmpty(it.itemName)) l.Add(it);
        return l;
    }

    /// <summary>Các món (ItemData) một dòng nhận.</summary>
    public static List<ItemData> MonCua(string mon)
    {
        // A null spec shares the cache entry of the empty string.
        mon = mon ?? "";
        if (boNho.TryGetValue(mon, out var co)) return co;
        var l = new List<ItemData>();
        if (mon == "#mon_nau") l = TatCa("Cook");
        else if (mon == "#nong_san")
        {
            // Crops are the harvest products of seed items; several seeds with the same product
            // add it once.
            foreach (var it in TatCa("Items"))
                if (it.type == ItemData.ItemType.Seed && it.harvestItem != null && !l.Contains(it.harvestItem)) l.Add(it.harvestItem);
        }
        else if (mon.StartsWith("#ca"))
        {
            // A fish is any item whose name starts with "Cá " (with the space) and that is not
            // equipment.
            var ca = TatCa("Items").FindAll(it => it.itemName.StartsWith("Cá ") && it.type != ItemData.ItemType.Equipment);
            ca.Sort((a, b) => a.sellPrice.CompareTo(b.sellPrice));
            // A spec starting with #ca that is not one of the tier names, such as plain "#ca",
            // gets every fish.
            int nhom = Array.IndexOf(NHOM_CA, mon);
            if (nhom < 0) l = ca;
            else
            {
                int dau = 0;
                // dau is the sum of the earlier tiers: for #ca_quy, nhom = 2, so dau = 24 + 38 =
                // 62 and so = 30, giving slots 62..91.
                for (int i = 0; i < nhom && i < SO_CA_NHOM.Length; i++) dau += SO_CA_NHOM[i];
                // The last tier (nhom = 4) has no count, so ca.Count is used and the loop takes
                // from slot 108 to the end.
                int so = nhom < SO_CA_NHOM.Length ? SO_CA_NHOM[nhom] : ca.Count;
                // A tier that starts past the end of the fish list comes out empty.
                for (int i = dau; i < ca.Count && i < dau + so; i++) l.Add(ca[i]);
            }
        }
        else
            foreach (var ten in mon.Split('|'))
            {
                // Names are trimmed and looked up one by one; unknown names are dropped and
                // repeats are kept once.
                var it = ItemData.FindItem(ten.Trim());
                if (it != null && !l.Contains(it)) l.Add(it);
            }
        // Empty results are cached too, so a later load of new items does not change an already
        // cached spec.
        boNho[mon] = l;
        return l;
    }

    /// <summary>Số loại khác nhau dòng này đòi (không quá số loại có trong nhóm).</summary>
    public static int CanLoai(NhiemVuChinhConfig.DongThuGom dong)
        => dong == null || dong.soLoai <= 0 ? 0 : Mathf.Min(dong.soLoai, MonCua(dong.mon).Count);

    /// <summary>
    /// Label priority: the row's own nhan, then the single item's name, then the group label, then
    /// the raw spec.
    /// </summary>
    public static string NhanCua(NhiemVuChinhConfig.DongThuGom dong)
    {
        if (dong == null) return "";
        if (!string.IsNullOrEmpty(dong.nhan)) return dong.nhan;
        var ds = MonCua(dong.mon);
        if (ds.Count == 1) return ds[0].itemName;
        // A list spec such as "A|B" that resolves to two items has no group label, so the spec
        // text itself is shown.
        return TEN_NHOM.TryGetValue(dong.mon ?? "", out var ten) ? ten : dong.mon;   // nhóm không nhãn: tên nhóm
    }
}

/// <summary>Chia hàng người chơi đem nộp vào các dòng thu gom (dòng trên được lấy trước, giữ trần mỗi ngày).</summary>
public static class NhiemVuThuGomChia
{
    /// <summary>
    /// ten holds the accepted item names; can is the total required and da the amount already
    /// handed in; canLoai is the number of distinct kinds required and loai the kinds already
    /// handed in. Both name sets ignore case.
    /// </summary>
    public class Dong
    {
        public HashSet<string> ten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int can, da, canLoai;
        public HashSet<string> loai = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One planned removal: so units of the item named ten.
    /// </summary>
    public class Lay { public string ten; public int so; }

    /// <summary>
    /// Counts whole days from a fixed start day to the local current date, so the value changes at
    /// local midnight.
    /// </summary>
    public static int HomNay() => (int)(DateTime.Now.Date - new DateTime(2000, 1, 1)).TotalDays;

    /// <summary>
    /// NoiLoai and TachLoai convert a kind set to and from a |-joined string; empty pieces are
    /// skipped when splitting.
    /// </summary>
    public static string NoiLoai(HashSet<string> loai) => loai == null ? "" : string.Join("|", loai);

    public static HashSet<string> TachLoai(string s)
    {
        var l = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(s)) foreach (var t in s.Split('|')) if (t.Length > 0) l.Add(t);
        return l;
    }

    /// <summary>
    /// A row is finished only when both the amount and the kind count are met; an empty row list
    /// counts as finished.
    /// </summary>
    public static bool XongHet(List<Dong> dongT)
    {
        foreach (var d in dongT) if (d.da < d.can || d.loai.Count < d.canLoai) return false;
        return true;
    }

    /// <summary>Lập kế hoạch lấy hàng: <paramref name="co"/> là số đang có theo tên, <paramref name="tran"/> là số còn được nộp hôm nay.</summary>
    public static List<Lay> LapKeHoach(List<Dong> dongT, Dictionary<string, int> co, int tran)
    {
        // Works on a case-insensitive copy, so the caller's stock dictionary keeps its counts
        // while the plan draws down con.
        var kq = new List<Lay>();
        var con = new Dictionary<string, int>(co, StringComparer.OrdinalIgnoreCase);
        // Rows are served in list order, so an earlier row can use up the daily cap or the stock
        // before a later row is reached.
        foreach (var d in dongT)
        {
            if (tran <= 0) break;
            // Loại mới trước, mỗi loại một cái, để đủ số loại dòng đòi.
            foreach (var ten in d.ten)
            {
                // The first pass takes one unit of each kind not yet handed in, and stops once the
                // row has enough kinds or enough units.
                if (tran <= 0 || d.da >= d.can || d.loai.Count >= d.canLoai) break;
                if (d.loai.Contains(ten) || !con.TryGetValue(ten, out int c) || c <= 0) continue;
                LayMot(d, ten, 1, con, kq); tran--;
            }
            // Phần còn lại: món nào cũng được, nhưng chừa chỗ cho các loại còn thiếu.
            foreach (var ten in d.ten)
            {
                // giu keeps room for kinds still missing. Example: can = 10, canLoai = 3, with
                // only two kinds in stock at 5 each. The first pass takes 1 of each (da = 2); here
                // giu = 1, so the first kind gets min(4, 10 - 2 - 1) = 4 and the second then gets
                // 10 - 6 - 1 = 3, leaving one slot open.
                int giu = Mathf.Max(0, d.canLoai - d.loai.Count);
                int duoc = Mathf.Min(tran, d.can - d.da - giu);
                if (duoc <= 0) break;
                if (!con.TryGetValue(ten, out int c) || c <= 0) continue;
                // While kinds are still missing, only kinds already handed in may fill the rest; a
                // new kind is left for a later plan, so it can count toward the kind total.
                if (!d.loai.Contains(ten) && giu > 0) continue;
                int so = Mathf.Min(c, duoc);
                LayMot(d, ten, so, con, kq); tran -= so;
            }
        }
        return kq;
    }

    /// <summary>
    /// Updates the stock copy, the row's total and its kind set together, and appends the take to
    /// the plan; adding an already known kind is harmless.
    /// </summary>
    static void LayMot(Dong d, string ten, int so, Dictionary<string, int> con, List<Lay> kq)
    {
        con[ten] -= so;
        d.da += so;
        d.loai.Add(ten);
        kq.Add(new Lay { ten = ten, so = so });
    }
}
