/*
 * Runs a server-side merchant with three synced counters: up to six season items priced in coins,
 * a mystery list on days 15 and 30 with shared stock and a per-account purchase cap, and a food
 * counter of random dishes from a Resources folder plus fixed rows that may cost diamonds. Update
 * watches the day on the server and, when it changes, either restores today's saved counters
 * through KhoiPhucQuayDaLuu or builds new ones through GenerateDailyShop; the food counter is
 * rebuilt in both cases. Clients buy through the two ServerRpcs, which apply the Bargaining
 * discount, check the wallet and inventory, then grant the item and charge. GiaQuayXu is the
 * shared coin-price rule, and a price of zero keeps an item off the normal and mystery counters.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Connection;
using FishNet.Object.Synchronizing; // Dùng SyncList chuẩn mạng
using System.Collections.Generic;   // Dùng List hiển thị Editor tiện lợi

/// <summary>
/// Quản lý tiệm tạp hóa: hàng thường theo mùa, chợ bí ẩn (ngày 15 và 30, tồn kho chung,
/// giới hạn mỗi người) và quầy món ăn (món ăn ngẫu nhiên + hàng cố định).
/// </summary>
public class NPCMerchantManager : NetworkBehaviour
{
    /// <summary>
    /// Candidate pools for the normal counter; null entries and items GiaQuayXu prices at zero are
    /// dropped before up to six distinct items are drawn.
    /// </summary>
    [Header("Kho hàng theo mùa (Cấu hình trên Inspector)")]
    public List<ItemData> springItems = new();  
    public List<ItemData> summerItems = new();  
    public List<ItemData> autumnItems = new();  
    public List<ItemData> winterItems = new();  

    [Header("Kho hàng BÍ ẨN (Chỉ bán ngày 15 và 30)")]
    public List<ItemData> mysterySpringItems = new();
    public List<ItemData> mysterySummerItems = new();
    public List<ItemData> mysteryAutumnItems = new();
    public List<ItemData> mysteryWinterItems = new();

    [Header("Giao diện danh sách đồng bộ chuẩn FishNet")]
    public readonly SyncList<ShopSlot> normalShop = new SyncList<ShopSlot>();
    public readonly SyncList<MysteryShopSlot> mysteryShop = new SyncList<MysteryShopSlot>();

    [Header("Quầy Món Ăn — món ăn ngẫu nhiên + hàng cố định")]
    [Tooltip("Thư mục trong Resources chứa món ăn. 366 món nên KHÔNG kéo tay, để tự bốc.")]
    public string thuMucMonAn = "Cook";

    [Tooltip("Mỗi ngày bốc bao nhiêu món ăn khác nhau.")]
    [Range(1, 20)]
    public int soMonAnMoiNgay = 6;

    [Tooltip("CHỈ DÙNG KHI món chưa đặt giá. Giá quầy lấy thẳng buyPrice của món ăn.\n\n" +
             "Món nào để buyPrice = 0 và sellPrice = 0 thì mới rơi vào đây: giá = lượng hồi máu × hệ số này.")]
    [Min(1)]
    public int heSoGiaTheoHoiMau = 40;

    [Tooltip("Cũng chỉ dùng cho món chưa đặt giá — sàn giá của đường lui đó.")]
    [Min(1)]
    public int giaMonAnToiThieu = 100;

    [Tooltip("Hàng LUÔN CÓ ở quầy, không đổi theo ngày. Mỗi dòng tự chọn trả bằng Xu hay Kim Cương.")]
    public List<HangCoDinh> hangCoDinh = new();

    /// <summary>
    /// Not restored from the save; LamMoiQuanAn rebuilds it whenever the day changes.
    /// </summary>
    public readonly SyncList<QuanAnSlot> quanAn = new SyncList<QuanAnSlot>();

    [Header("Chợ bí ẩn — số món, tồn kho, giới hạn")]
    [Tooltip("Mỗi phiên bày bao nhiêu món (bốc ngẫu nhiên từ danh sách bí ẩn của mùa).")]
    [Range(1, 10)]
    public int soMonBiAn = 4;

    [Tooltip("Tồn kho mỗi món, CHUNG cả server — bốc ngẫu nhiên trong khoảng này.")]
    [Min(1)]
    public int tonKhoBiAnToiThieu = 5;

    [Min(1)]
    public int tonKhoBiAnToiDa = 20;

    [Tooltip("Mỗi người mua tối đa bao nhiêu cái MỖI MÓN trong một phiên.")]
    [Min(1)]
    public int gioiHanMoiNguoi = 1;

    // Key server-side theo TÀI KHOẢN + món, số = số lần đã mua.
    private readonly Dictionary<string, int> daMuaBiAn = new();

    /// <summary>
    /// Starts at -1 so the first server Update treats the current day as new; it holds the day of
    /// month only.
    /// </summary>
    private int lastUpdatedDay = -1;
    /// <summary>
    /// The public setter lets other code force or suppress the next day-change refresh, since
    /// Update reacts to any mismatch with the current day.
    /// </summary>
    public int LastUpdatedDay
    {
        get => lastUpdatedDay;
        set => lastUpdatedDay = value;
    }

    // Ngày tuyệt đối (năm×360 + tháng×30 + ngày) của lần bày quầy hiện tại.
    public int NgayTuyetDoiCuaHang { get; private set; } = 0;

    /// <summary>
    /// Worked example: year 2, month 3, day 15 gives 720 + 90 + 15 = 825. TimeManager.Instance must
    /// exist before this is called.
    /// </summary>
    private static int NgayTuyetDoiHienTai()
    {
        var tm = global::TimeManager.Instance;
        return tm.currentYear.Value * 360 + tm.currentMonth.Value * 30 + tm.currentDay.Value;
    }

    /// <summary>
    /// Danh sách khoá đã mua ở chợ bí ẩn, mỗi lượt mua một dòng.
    /// </summary>
    public List<string> DanhSachDaMuaBiAn()
    {
        // A key with count 2 appears twice, and KhoiPhucQuayDaLuu adds one per repeated key when
        // reading back, so the counts survive a round trip through this list.
        var list = new List<string>();
        foreach (var kv in daMuaBiAn)
            for (int i = 0; i < kv.Value; i++)
                list.Add(kv.Key);
        return list;
    }

    private void Update()
    {
        // Only the initialized server builds counters; clients just receive the synced lists.
        if (!IsServerInitialized) return;
        
        if (global::TimeManager.Instance == null) return;

        // Chờ bản lưu thế giới nạp xong, tối đa 60 giây.
        if (WorldSaveManager.Instance != null && !WorldSaveManager.Instance.DaNapTheGioi && Time.realtimeSinceStartup < 60f)
            return;

        // Only the day of month is tracked here; the full year-month-day match happens in
        // KhoiPhucQuayDaLuu.
        int ngayTiepTheo = global::TimeManager.Instance.currentDay.Value;

        if (ngayTiepTheo != lastUpdatedDay)
        {
            lastUpdatedDay = ngayTiepTheo; // Cập nhật ngay để ghi nhận ngày mới

            // If a save exists for today's absolute date, the normal and mystery counters and
            // purchase counts come back from it and only the food counter is rebuilt; otherwise
            // everything is generated fresh, and that path also writes a save.
            if (!KhoiPhucQuayDaLuu())
            {
                GenerateDailyShop();
            }
            else
            {
                LamMoiQuanAn();
            }
        }
        else if (quanAn.Count == 0 && (soMonAnMoiNgay > 0 || hangCoDinh.Count > 0))
        {
            // Refills the food counter when it is empty on an unchanged day.
            LamMoiQuanAn();
            Debug.Log($"[Merchant Server] Sinh bù quầy món ăn: {quanAn.Count} món.");
        }
    }

    /// <summary>
    /// Bày hàng thường theo mùa, chợ bí ẩn vào ngày 15 và 30, rồi làm mới quầy món ăn.
    /// </summary>
    [Server]
    public void GenerateDailyShop()
    {
        // Returns before clearing anything, so the old counters stay in place if no TimeManager
        // exists.
        if (global::TimeManager.Instance == null) return;

        string mua = global::TimeManager.Instance.GetCurrentSeason();
        List<ItemData> khoMua;
        switch (mua)
        {
            case "Xuân": khoMua = summerItems; break;
            case "Hạ": khoMua = autumnItems; break;
            case "Thu": khoMua = winterItems; break;
            case "Đông": khoMua = springItems; break;
            default: khoMua = springItems; break;
        }

        // Cleared even when the pool is empty, leaving the normal counter empty for the day.
        normalShop.Clear();
        if (khoMua != null && khoMua.Count > 0)
        {
            // Works on a copy, and each pick is removed, so no item repeats: 9 valid items yield 6
            // distinct slots, while 4 valid items yield all 4.
            List<ItemData> conLai = new List<ItemData>(khoMua);
            conLai.RemoveAll(x => x == null);
            conLai.RemoveAll(x => GiaQuayXu(x) <= 0);

            int soMon = Mathf.Min(6, conLai.Count);
            for (int i = 0; i < soMon; i++)
            {
                int pick = Random.Range(0, conLai.Count);
                ItemData item = conLai[pick];
                conLai.RemoveAt(pick);
                normalShop.Add(new ShopSlot { itemName = item.itemName, price = GiaQuayXu(item) });
            }
        }

        mysteryShop.Clear();
        // Stock and per-account counts reset together on every generation, including days without
        // a mystery session, so the cap applies to one session only.
        daMuaBiAn.Clear();
        // Stored so a later restore can match the save against this exact date.
        NgayTuyetDoiCuaHang = NgayTuyetDoiHienTai();

        int ngay = global::TimeManager.Instance.currentDay.Value;
        // On any other day the mystery list stays empty.
        if (ngay == 15 || ngay == 30)
        {
            List<ItemData> khoBiAn = null;
            switch (mua)
            {
                case "Xuân": khoBiAn = mysterySpringItems; break;
                case "Hạ": khoBiAn = mysterySummerItems; break;
                case "Thu": khoBiAn = mysteryAutumnItems; break;
                case "Đông": khoBiAn = mysteryWinterItems; break;
            }

            if (khoBiAn != null && khoBiAn.Count > 0)
            {
                List<ItemData> conLai = new List<ItemData>(khoBiAn);
                conLai.RemoveAll(x => x == null);
                conLai.RemoveAll(x => GiaQuayXu(x) <= 0);

                int soMon = Mathf.Min(soMonBiAn, conLai.Count);
                // Example: minimum 5 and maximum 20 give stock 5 to 20; a maximum of 3 with
                // minimum 5 is raised to 5, giving a fixed stock of 5.
                int tonToiThieu = Mathf.Max(1, tonKhoBiAnToiThieu);
                int tonToiDa = Mathf.Max(tonToiThieu, tonKhoBiAnToiDa);
                for (int i = 0; i < soMon; i++)
                {
                    int pick = Random.Range(0, conLai.Count);
                    ItemData item = conLai[pick];
                    conLai.RemoveAt(pick);
                    int gia = GiaQuayXu(item);
                    // The integer Random.Range excludes its upper bound, so the +1 makes tonToiDa
                    // reachable.
                    int tonKho = Random.Range(tonToiThieu, tonToiDa + 1);
                    mysteryShop.Add(new MysteryShopSlot
                    {
                        itemName = item.itemName,
                        price = gia,
                        currentStock = tonKho
                    });
                }
            }
        }

        LamMoiQuanAn();

        Debug.Log($"[Merchant Server] Đã làm mới kho hàng ngày {ngay} ({mua}). " +
                  $"Thường: {normalShop.Count} món, Bí ẩn: {mysteryShop.Count} món, Quán ăn: {quanAn.Count} món.");

        // Saving right after generation lets a restart on the same date restore these counters
        // instead of drawing new ones.
        if (WorldSaveManager.Instance != null) WorldSaveManager.Instance.SaveWorldState();
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdMuaQuanAn(int index, NetworkConnection conn = null)
    {
        // FishNet fills conn with the calling connection, so the buyer comes from the connection,
        // not from client-sent data.
        PlayerStats ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ps == null) return;

        // 1) Chống chỉ số ngoài biên.
        if (index < 0 || index >= quanAn.Count) return;

        QuanAnSlot dong = quanAn[index];
        // The item is resolved by the slot's name on the server, so the client supplies only an
        // index.
        ItemData mon = FindItemData(dong.itemName);
        if (mon == null)
        {
            Debug.LogError($"[Merchant Server] Không tìm thấy ItemData '{dong.itemName}'.");
            ps.TargetNotifyClient(conn, "Lỗi hệ thống: không cấp được vật phẩm!");
            return;
        }

        // 2) Chỉ giá Xu mới được giảm theo kỹ năng Bargaining.
        int giaPhaiTru = dong.price;
        if (!dong.traBangKimCuong)
        {
            SkillManager bargainingManager = ps.GetComponent<SkillManager>();
            if (bargainingManager != null)
            {
                SkillManager.Skill bargainingSkill = bargainingManager.GetSkill("Bargaining");
                if (bargainingSkill != null)
                {
                    float discountPercent = bargainingSkill.GetTotalEffect();
                    // GetTotalEffect is used as a fraction: a price of 150 with an effect of 0.2
                    // becomes 120.
                    giaPhaiTru = Mathf.RoundToInt(giaPhaiTru * (1f - discountPercent));
                }
            }
        }

        // Sàn giá: tối thiểu 1.
        giaPhaiTru = Mathf.Max(1, giaPhaiTru);

        // 3) Soi ví đúng loại tiền.
        if (dong.traBangKimCuong)
        {
            // Diamond rows skip the discount and are checked against diamonds only.
            if (ps.diamonds.Value < giaPhaiTru)
            {
                ps.TargetNotifyClient(conn, $"Bạn không đủ Kim Cương! Cần {giaPhaiTru}.");
                return;
            }
        }
        else if (ps.coins.Value < giaPhaiTru)
        {
            ps.TargetNotifyClient(conn, $"Bạn không đủ Xu! Cần {giaPhaiTru}.");
            return;
        }

        // 4) Chỉ trừ tiền khi đã cấp được món.
        int soDaCap = ps.ServerAddItem(mon, 1);
        if (soDaCap <= 0)
        {
            ps.TargetNotifyClient(conn, "Hành trang của bạn đã đầy!");
            return;
        }

        // 5) Trừ tiền + cho món.
        if (dong.traBangKimCuong) ps.SpendDiamonds(giaPhaiTru);
        else ps.SpendCoins(giaPhaiTru);
        // Mirrors the server-side grant into the client's backpack view.
        ps.TargetAddItemToBackpack(conn, mon, soDaCap);
        ps.TargetNotifyClient(conn, $"Đã mua {mon.itemName} (-{giaPhaiTru} {(dong.traBangKimCuong ? "Kim Cương" : "Xu")})!");
        // Persists both the new balance and the inventory.
        ps.SaveToDatabase();
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdBuyItem(int index, bool isMystery, NetworkConnection conn = null)
    {
        // Handles both the normal and mystery counters; mystery purchases also consume shared
        // stock and count toward the buyer's cap.
        PlayerStats ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ps == null)
        {
            Debug.LogError($"[Merchant Server] Không thể xác thực PlayerStats của kết nối!");
            return;
        }

        int giaGoc = 0;
        string tenVatPham = "";
        int slDaMua = 0;
        string khoaDaMua = "";

        if (isMystery)
        {
            if (index < 0 || index >= mysteryShop.Count) return;

            MysteryShopSlot slot = mysteryShop[index];
            if (slot.currentStock <= 0)
            {
                ps.TargetNotifyClient(conn, $"Sản phẩm này đã bán hết!");
                return;
            }

            // The key ties the cap to the account, so switching characters under the same account
            // shares one count.
            khoaDaMua = KhoaDaMua(ps, slot.itemName);
            daMuaBiAn.TryGetValue(khoaDaMua, out slDaMua);
            // With a cap of 1 and one earlier purchase recorded, the request is refused before any
            // price is computed.
            if (slDaMua >= gioiHanMoiNguoi)
            {
                ps.TargetNotifyClient(conn, $"Mỗi người chỉ được mua {gioiHanMoiNguoi} {slot.itemName} mỗi phiên chợ bí ẩn!");
                return;
            }

            giaGoc = slot.price;
            tenVatPham = slot.itemName;
        }
        else
        {
            if (index < 0 || index >= normalShop.Count) return;
            ShopSlot slot = normalShop[index];
            giaGoc = slot.price;
            tenVatPham = slot.itemName;
        }

        float discountPercent = 0f;
        SkillManager bargainingManager = ps.GetComponent<SkillManager>();
        if (bargainingManager != null)
        {
            SkillManager.Skill bargainingSkill = bargainingManager.GetSkill("Bargaining");
            if (bargainingSkill != null) discountPercent = bargainingSkill.GetTotalEffect();
        }
        // The floor of 1 matters for cheap items: a price of 1 with a 0.6 discount rounds 0.4 down
        // to 0 and is raised to 1.
        int giaPhaiTru = Mathf.Max(1, Mathf.RoundToInt(giaGoc * (1f - discountPercent)));

        if (ps.coins.Value < giaPhaiTru)
        {
            ps.TargetNotifyClient(conn, $"Bạn không đủ Xu để mua sản phẩm này!");
            return;
        }

        ItemData itemBluep = FindItemData(tenVatPham);
        if (itemBluep == null)
        {
            Debug.LogError($"[Merchant Server] Không tìm thấy ItemData cấu hình cho '{tenVatPham}'!");
            ps.TargetNotifyClient(conn, $"Lỗi hệ thống: Không thể cấp vật phẩm!");
            return;
        }

        // Re-checks the live price rule, so an item made diamond-only or unpriced after the
        // counter was built is refused even though its slot still lists it.
        if (GiaQuayXu(itemBluep) <= 0)
        {
            ps.TargetNotifyClient(conn, "Món này tạm ngừng bán ở quầy.");
            return;
        }

        // Works on the server-held inventory JSON; an empty string or a parse error falls back to
        // a new inventory with 30 unlocked slots.
        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(ps.serverInventoryJson))
        {
            try { inv = JsonUtility.FromJson<InventorySaveData>(ps.serverInventoryJson); }
            catch (System.Exception e) { Debug.LogError($"[Merchant Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }

        if (inv == null)
        {
            inv = new InventorySaveData();
            inv.unlockedSlots = 30; 
            inv.items = new List<InventoryItemData>();
        }

        // This first pass only checks for a partial stack of the same name below maxStack (99 when
        // unset) marked LaMonThuong, so a full inventory can still accept a stackable item.
        bool coForAnGop = false;
        if (itemBluep.isStackable)
        {
            int maxStack = itemBluep.maxStack > 0 ? itemBluep.maxStack : 99;
            foreach (var item in inv.items)
            {
                if (item != null && item.itemName.Equals(itemBluep.itemName, System.StringComparison.OrdinalIgnoreCase) && item.amount < maxStack && item.LaMonThuong)
                {
                    coForAnGop = true;
                    break;
                }
            }
        }

        // A new slot is needed only when no partial stack exists; the coin balance was already
        // checked above.
        if (!coForAnGop && inv.items.Count >= inv.unlockedSlots)
        {
            ps.TargetNotifyClient(conn, $"Hành trang của bạn đã đầy!");
            return;
        }

        // Coins are charged only after every refusal check, and nothing below can cancel the
        // purchase.
        ps.SpendCoins(giaPhaiTru);

        bool daGopVaoODoSan = false;
        // Adds to the first matching partial stack, using the same test as the first pass.
        if (itemBluep.isStackable)
        {
            int maxStack = itemBluep.maxStack > 0 ? itemBluep.maxStack : 99;
            foreach (var item in inv.items)
            {
                if (item != null && item.itemName.Equals(itemBluep.itemName, System.StringComparison.OrdinalIgnoreCase) && item.amount < maxStack && item.LaMonThuong)
                {
                    item.amount += 1;
                    daGopVaoODoSan = true;
                    break;
                }
            }
        }

        if (!daGopVaoODoSan)
        {
            InventoryItemData gotten = new InventoryItemData();
            gotten.itemName = itemBluep.itemName;
            gotten.amount = 1;
            inv.items.Add(gotten);
        }

        // Writes the inventory back as JSON and pushes the whole inventory to the client.
        ps.serverInventoryJson = JsonUtility.ToJson(inv);
        ps.TargetLoadInventory(conn, ps.serverInventoryJson);

        ps.TargetNotifyClient(conn, $"Đã mua thành công {itemBluep.itemName} (-{giaPhaiTru} Xu)!");
        ps.SaveToDatabase();

        if (isMystery)
        {
            // The slot is read, decremented and assigned back through the indexer; that assignment
            // is what lets the SyncList send the new stock to clients.
            MysteryShopSlot mysteryslot = mysteryShop[index];
            mysteryslot.currentStock -= 1;
            mysteryShop[index] = mysteryslot;
            // Counted only after a completed purchase, so refused requests do not use up the cap.
            daMuaBiAn[khoaDaMua] = daMuaBiAn.TryGetValue(khoaDaMua, out int daMuaTruoc) ? daMuaTruoc + 1 : 1;

            Debug.Log($"[Merchant Server] {ps.playerName.Value} đã mua 1x {tenVatPham} bí ẩn. Tồn kho còn lại: {mysteryslot.currentStock}");
        }
        
        // Lưu Server World Data
        if (WorldSaveManager.Instance != null) WorldSaveManager.Instance.SaveWorldState();
    }

    /// <summary>
    /// Khoá định danh tài khoản + món, phía Server.
    /// </summary>
    private static string KhoaDaMua(PlayerStats stats, string itemName)
    {
        // Falls back to the character name when no account name is set. Only the name is
        // lower-cased: Player1 buying Seed gives the key player1|Seed.
        string ten = !string.IsNullOrEmpty(stats.accountUsername) ? stats.accountUsername : stats.playerName.Value;
        return (ten ?? "").ToLowerInvariant() + "|" + itemName;
    }

    private ItemData FindItemData(string itemName)
    {
        // Tries the Items/ Resources path first, then scans loaded ItemData assets for a
        // case-insensitive match on itemName or asset name; returns null if neither matches.
        ItemData itemData = Resources.Load<ItemData>("Items/" + itemName);
        if (itemData == null)
        {
            foreach (var loadedItem in Resources.FindObjectsOfTypeAll<ItemData>())
            {
                if (loadedItem.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) ||
                    loadedItem.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    itemData = loadedItem;
                    break;
                }
            }
        }
        return itemData;
    }

    /// <summary>
    /// Giá niêm yết Xu của một vật phẩm. 0 = không bán ở quầy.
    /// </summary>
    private int GiaQuayXu(ItemData item)
    {
        // Examples: buyPrice 0 with sellPrice 5 gives 0 (not sold); buyPrice 0 with sellPrice 6
        // gives 12; buyPrice 50 gives 50 unless a diamond fixed row names the item.
        if (item == null) return 0;
        if (item.buyPrice <= 0 && item.sellPrice <= 5) return 0;

        // Hàng cố định trả bằng Kim Cương không bán bằng Xu.
        foreach (var dong in hangCoDinh)
            if (dong.traBangKimCuong && dong.vatPham != null && dong.vatPham.itemName.Equals(item.itemName, System.StringComparison.OrdinalIgnoreCase))
                return 0;

        if (item.buyPrice <= 0) return item.sellPrice * 2;
        return item.buyPrice;
    }

    // =================================================================
    //  QUẦY MÓN ĂN
    // =================================================================

    /// <summary>
    /// Giá theo thứ tự: buyPrice trên chính món ăn → sellPrice × 2 → hồi máu × hệ số.
    /// </summary>
    private int GiaMonAn(ItemData mon)
    {
        // Examples: buyPrice 80 gives 80; sellPrice 30 gives 60; with no prices, healing 3 at
        // factor 40 gives 120, while healing 2 gives 80 and is raised to the floor of 100.
        if (mon.buyPrice > 0) return mon.buyPrice;
        if (mon.sellPrice > 0) return mon.sellPrice * 2;

        int tuHoiMau = Mathf.RoundToInt(mon.healthRestoreAmount * heSoGiaTheoHoiMau);
        return Mathf.Max(giaMonAnToiThieu, tuHoiMau);
    }

    /// <summary>
    /// Bốc món ăn mới mỗi ngày + dựng quầy hàng cố định.
    /// </summary>
    [Server]
    private void LamMoiQuanAn()
    {
        // Cleared first, so the counter holds only this refresh's dishes followed by the fixed
        // rows.
        quanAn.Clear();

        ItemData[] tatCaMonAn = string.IsNullOrEmpty(thuMucMonAn) ? null : Resources.LoadAll<ItemData>(thuMucMonAn);
        if (tatCaMonAn != null && tatCaMonAn.Length > 0)
        {
            List<ItemData> bocPhu = new List<ItemData>(tatCaMonAn);
            int soBoc = Mathf.Min(soMonAnMoiNgay, bocPhu.Count);
            for (int i = 0; i < soBoc; i++)
            {
                int pick = Random.Range(0, bocPhu.Count);
                ItemData mon = bocPhu[pick];
                bocPhu.RemoveAt(pick);
                // A null asset still uses up one of the draws, so the counter can hold fewer
                // dishes than requested.
                if (mon == null) continue;

                quanAn.Add(new QuanAnSlot
                {
                    itemName = mon.itemName,
                    price = GiaMonAn(mon),
                    traBangKimCuong = false, // chỉ hàng cố định mới có thể trả bằng Kim Cương
                    laHangCoDinh = false
                });
            }
        }
        else
        {
            Debug.LogWarning($"[Merchant Server] Không thấy món ăn nào trong Resources/{thuMucMonAn}.");
        }

        foreach (var dong in hangCoDinh)
        {
            if (dong.vatPham == null) continue;

            // 0 = lấy giá của món: buyPrice, không có thì sellPrice × 2.
            int gia = dong.gia > 0 ? dong.gia
                    : (dong.vatPham.buyPrice > 0 ? dong.vatPham.buyPrice : dong.vatPham.sellPrice * 2);

            // The floor of 1 means a fixed row with no price anywhere still sells, at 1.
            quanAn.Add(new QuanAnSlot
            {
                itemName = dong.vatPham.itemName,
                price = Mathf.Max(1, gia),
                traBangKimCuong = dong.traBangKimCuong,
                laHangCoDinh = true
            });
        }
    }

    /// <summary>
    /// Chỉ nối lại quầy đã lưu khi bản lưu trùng ngày tuyệt đối hiện tại.
    /// </summary>
    [Server]
    private bool KhoiPhucQuayDaLuu()
    {
        // Restores only when a save exists with a positive date equal to today's absolute date;
        // any mismatch sends Update to GenerateDailyShop.
        GameSave.WorldShopSaveData luu =
            WorldSaveManager.Instance != null ? WorldSaveManager.Instance.ShopDaLuu : null;
        if (luu == null || luu.ngayTuyetDoi <= 0 || luu.ngayTuyetDoi != NgayTuyetDoiHienTai())
            return false;

        // An empty saved normal list also counts as no save, so the day is generated fresh.
        if (luu.normalShop == null || luu.normalShop.Count == 0)
            return false;

        normalShop.Clear();
        foreach (var dong in luu.normalShop)
        {
            ItemData item = FindItemData(dong.itemName);
            // Rows whose item now prices at zero are dropped; kept rows use the saved price rather
            // than recomputing it.
            if (GiaQuayXu(item) <= 0) continue;
            normalShop.Add(new ShopSlot { itemName = dong.itemName, price = dong.price });
        }

        mysteryShop.Clear();
        if (luu.mysteryShop != null)
        {
            foreach (var dong in luu.mysteryShop)
            {
                ItemData item = FindItemData(dong.itemName);
                if (GiaQuayXu(item) <= 0) continue;
                mysteryShop.Add(new MysteryShopSlot
                {
                    itemName = dong.itemName,
                    price = dong.price,
                    currentStock = dong.currentStock
                });
            }
        }

        // Rebuilds the counts from the flat key list DanhSachDaMuaBiAn produces, adding one per
        // occurrence.
        daMuaBiAn.Clear();
        if (luu.daMuaBiAn != null)
        {
            foreach (string key in luu.daMuaBiAn)
            {
                if (string.IsNullOrEmpty(key)) continue;
                daMuaBiAn[key] = daMuaBiAn.TryGetValue(key, out var cu) ? cu + 1 : 1;
            }
        }

        // Keeps the restored date so the next save carries the same date forward.
        NgayTuyetDoiCuaHang = luu.ngayTuyetDoi;

        Debug.Log($"[Merchant Server] Khôi phục quầy đã lưu: thường {normalShop.Count}, " +
                  $"bí ẩn {mysteryShop.Count}, {daMuaBiAn.Count} lượt đã mua bí ẩn.");
        return true;
    }
}
