/*
 * Runs two diamond shops on the server: catalog sells wearable gear whose bonuses come from a
 * fixed table indexed by slot and tier, and generalCatalog sells ordinary items in fixed bundles.
 * A client sends only a list index through a server RPC. The server finds the player from the
 * calling connection, checks the entry, bag space and balance, gives the item, then spends
 * diamonds and saves. It replies to that one client through TargetBuyResult. Because only indices
 * travel, client and server must hold the same lists in the same order.
 */
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;

/// <summary>
/// Shop "vật phẩm mặc bàn" dùng KIM CƯƠNG. Trao đổi thuần: đồng vừa trừ vừa nhận
/// trong cùng một handler server → không có cửa sổ trống, không cần hoàn rollback.
/// </summary>
public partial class EquipmentShopManager : NetworkBehaviour
{
    public static EquipmentShopManager Instance;

    [Serializable]
    public class ShopEntry
    {
        [UnityEngine.Tooltip("Món đồ mặc (type = Equipment): danh hiệu / cánh / hào raldavex / trang phục / đặc biệt.")]
        public ItemData item;
        [UnityEngine.Tooltip("Bậc hàng — quyết định CHỈ SỐ (bảng BANG_CHI_SO trong code) và có hạn hay không.")]
        public BacHang bac = BacHang.TalnetixVienThuong;
        [UnityEngine.Tooltip("Giá bằng Kim cương")]
        public int priceDiamond = 100;
        [UnityEngine.Tooltip("Số NGÀY GAME của đồ thuê (1 ngày game = 6 giờ thật). Chỉ dùng khi bậc = Thuê.")]
        public int durationDays = 30;
    }

    [UnityEngine.Header("Danh sach hang ban (TRANG BI)")]
    public List<ShopEntry> catalog = new List<ShopEntry>();

    /// <summary>Shop thứ hai: bán vật phẩm THƯỜNG bằng kim cương (khác shop đồ mặc phía trên).</summary>
    [Serializable]
    public class GeneralEntry
    {
        [UnityEngine.Tooltip("Vật phẩm bán. Kéo bất kỳ ItemData nào vào.")]
        public ItemData item;
        [UnityEngine.Tooltip("Giá bằng Kim cương cho MỘT lần mua.")]
        public int priceDiamond = 10;
        [UnityEngine.Tooltip("Mỗi lần mua nhận bao nhiêu cái.")]
        public int amount = 1;
    }

    [UnityEngine.Header("Danh sach hang ban (VAT PHAM - kim cuong)")]
    [UnityEngine.Tooltip("Shop thứ hai: bán vật phẩm thường bằng kim cương. Kéo ItemData + giá + số lượng vào.")]
    public List<GeneralEntry> generalCatalog = new List<GeneralEntry>();

    /// <summary>
    /// Maps an equip type to the first index of BANG_CHI_SO. -1 marks types with no row, and
    /// LayChiSo rejects them.
    /// </summary>
    private static int OCua(ItemData.EquipType e)
    {
        switch (e)
        {
            case ItemData.EquipType.Title:   return 0;
            case ItemData.EquipType.Wing:    return 1;
            case ItemData.EquipType.Aura:    return 2;
            case ItemData.EquipType.Outfit:  return 3;
            case ItemData.EquipType.Special: return 4;
            default:                         return -1;
        }
    }

    /// <summary>Chỉ số của một món hàng. Trả về <c>false</c> nếu không phải đồ mặc được.</summary>
    public static bool LayChiSo(ItemData item, BacHang bac, out ChiSo cs)
    {
        cs = default;
        if (item == null || item.type != ItemData.ItemType.Equipment) return false;
        int o = OCua(item.equipType);
        int b = (int)bac;
        // The tier is checked only against 0..2 because the table has three tiers per slot, one
        // for each BacHang value.
        if (o < 0 || b < 0 || b > 2) return false;
        // The table stores percentages as whole numbers, and they become fractions here. Wing (row
        // 1) at TalnetixVienThuong (column 1) reads {18, 9, 7, 8, 8}, giving mau 18, mauPT 0.09,
        // hoiPT 0.07, expPT 0.08 and banPT 0.08.
        cs.mau   = BANG_CHI_SO[o, b, 0];
        cs.mauPT = BANG_CHI_SO[o, b, 1] / 100f;
        cs.hoiPT = BANG_CHI_SO[o, b, 2] / 100f;
        cs.expPT = BANG_CHI_SO[o, b, 3] / 100f;
        cs.banPT = BANG_CHI_SO[o, b, 4] / 100f;
        return true;
    }

    /// <summary>Dòng mô tả chỉ số, dùng chung cho shop và tin nhắn mua xong.</summary>
    public static string MoTaChiSo(ChiSo cs)
    {
        // Fractions are multiplied back by 100 and printed with no decimals, so 0.09 shows as 9%.
        return $"+ {cs.mau:F0} HP tối đa\n" +
               $"+ {cs.mauPT * 100f:F0}% HP tối đa\n" +
               $"+ {cs.hoiPT * 100f:F0}% HP hồi/giờ\n" +
               $"+ {cs.expPT * 100f:F0}% Kinh nghiệm\n" +
               $"+ {cs.banPT * 100f:F0}% Giá bán";
    }

    public static string TenBac(BacHang b)
    {
        switch (b)
        {
            case BacHang.Thue:       return "Thuê";
            case BacHang.TalnetixVienXin: return "Vĩnh viễn xịn";
            // TalnetixVienThuong, and any value other than the two above, gets the plain permanent
            // label.
            default:                 return "Vĩnh viễn";
        }
    }

    /// <summary>
    /// The first instance to wake becomes Instance, and any later copy destroys its whole
    /// GameObject.
    /// </summary>
    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    // ------------------------------------------------------------------ SERVER

    [ServerRpc(RequireOwnership = false)]
    public void BuyEquipmentServerRpc(int entryIndex, NetworkConnection conn = null)
    {
        // The buyer comes from the calling connection, not from a parameter. With no player object
        // the request is dropped and no reply is sent.
        PlayerStats ps = GetPlayerStats(conn);
        if (ps == null) return;

        if (catalog == null || entryIndex < 0 || entryIndex >= catalog.Count)
        {
            TargetBuyResult(conn, false, "Mon hang nay khong con ban nua!");
            return;
        }

        ShopEntry e = catalog[entryIndex];
        if (e == null || e.item == null)
        {
            TargetBuyResult(conn, false, "Mon hang chua duoc cau hinh!");
            return;
        }

        ChiSo cs;
        if (!LayChiSo(e.item, e.bac, out cs))
        {
            TargetBuyResult(conn, false, "Món này không phải đồ mặc!");
            return;
        }

        // Hết chỗ thì từ chối trước khi trừ kim cương.
        if (!ps.ServerHasFreeBagSlot())
        {
            TargetBuyResult(conn, false, "Balo đầy! Hãy dọn bớt chỗ trống rồi mua lại.");
            return;
        }

        // A negative price is treated as free, so the balance check and the later spend never see
        // a negative amount.
        int gia = UnityEngine.Mathf.Max(0, e.priceDiamond);
        if (ps.diamonds.Value < gia)
        {
            TargetBuyResult(conn, false, $"Không đủ Kim cương! Cần {gia}.");
            return;
        }

        // Chỉ số ghi sẵn vào ô.
        InventoryItemData inv = new InventoryItemData();
        inv.itemName             = string.IsNullOrEmpty(e.item.itemName) ? e.item.name : e.item.itemName;
        inv.amount               = 1;
        // The bonuses are written into the slot at purchase time from the table row for this
        // item's slot and tier.
        inv.useRandomStatsOnly   = true;
        inv.randMaxHealth        = cs.mau;
        inv.randHealthPercent    = cs.mauPT;
        inv.randHealthRegenPercent = cs.hoiPT;
        inv.randExpPercent       = cs.expPT;
        inv.randSellPricePercent = cs.banPT;

        string moTaThue;
        if (e.bac == BacHang.Thue)
        {
            // Durations below one are raised to one game day. A non-positive expiry from
            // CalcExpireAbsDay aborts the purchase before anything is given or charged.
            int ngay = UnityEngine.Mathf.Max(1, e.durationDays);
            inv.expireAbsDay = PlayerStats.CalcExpireAbsDay(ngay);
            if (inv.expireAbsDay <= 0)
            {
                TargetBuyResult(conn, false, "Máy chủ chưa sẵn sàng, thử lại sau!");
                return;
            }
            moTaThue = $"Thuê {ngay} ngày game.\n{MoTaChiSo(cs)}";
        }
        else
        {
            moTaThue = TenBac(e.bac) + ".\n" + MoTaChiSo(cs);
        }

        // The item is added before diamonds are spent. The price is taken and the player saved
        // only when adding succeeds, so a failure here leaves the balance untouched.
        if (!ps.ServerAddUniqueItem(inv))
        {
            TargetBuyResult(conn, false, "Balo đầy! Hãy dọn bớt chỗ trống rồi mua lại.");
            return;
        }

        ps.SpendDiamonds(gia);
        ps.SaveToDatabase();

        TargetBuyResult(conn, true, $"Đã mua {inv.itemName} (-{gia} Kim Cương)!\n{moTaThue}");
    }

    /// <summary>Chỉ số cộng thêm của một món đồ mặc.</summary>
    public struct ChiSo
    {
        public float mau, mauPT, hoiPT, expPT, banPT;
        /// <summary>
        /// Adds flat HP to the percentages counted as whole points: mau 18 with fractions 0.09,
        /// 0.07, 0.08 and 0.08 gives 18 + 32 = 50.
        /// </summary>
        public int Diem => UnityEngine.Mathf.RoundToInt(mau + (mauPT + hoiPT + expPT + banPT) * 100f);
    }

    // ---------- Bậc hàng ----------
    public enum BacHang { Thue, TalnetixVienThuong, TalnetixVienXin }

    //  [Danh hiệu, Cánh, Hào raldavex, Trang phục, Đặc biệt][Thuê, Vĩnh viễn, Vĩnh viễn xịn][Máu, %Máu, %Hồi, %EXP, %Bán]
    private static readonly float[,,] BANG_CHI_SO =
    {
        { { 23, 10,  9, 18, 15 }, { 15,  7,  6, 12, 10 }, { 24, 11, 10, 19, 16 } },
        { { 27, 14, 11, 12, 11 }, { 18,  9,  7,  8,  8 }, { 29, 15, 12, 13, 11 } },
        { { 14,  7,  7, 11,  9 }, {  9,  5,  5,  7,  6 }, { 14,  7,  7, 12, 10 } },
        { { 54, 25, 16, 28, 27 }, { 36, 16, 11, 19, 18 }, { 58, 26, 17, 30, 29 } },
        { { 11,  6, 19,  6,  6 }, {  7,  4, 13,  4,  4 }, { 12,  6, 20,  6,  6 } },
    };

    // --- VẬT PHẨM THƯỜNG (shop kim cương) ---------------------------------

    /// <summary>Bán một món vật phẩm thường bằng kim cương.</summary>
    [ServerRpc(RequireOwnership = false)]
    public void BuyGeneralItemServerRpc(int index, NetworkConnection conn = null)
    {
        PlayerStats ps = GetPlayerStats(conn);
        if (ps == null) return;

        if (generalCatalog == null || index < 0 || index >= generalCatalog.Count)
        {
            TargetBuyResult(conn, false, "Mon hang nay khong con ban nua!");
            return;
        }

        GeneralEntry e = generalCatalog[index];
        if (e == null || e.item == null)
        {
            TargetBuyResult(conn, false, "Mon hang chua duoc cau hinh!");
            return;
        }

        int gia = UnityEngine.Mathf.Max(0, e.priceDiamond);
        // An amount below 1 still sells one unit per purchase.
        int soLuong = UnityEngine.Mathf.Max(1, e.amount);

        if (ps.diamonds.Value < gia)
        {
            TargetBuyResult(conn, false, $"Không đủ Kim cương! Cần {gia}.");
            return;
        }

        // Cấp đồ trước; vào ít hơn số lượng thì chỉ thu tiền theo tỷ lệ số đã vào.
        int vao = ps.ServerAddItem(e.item, soLuong);
        if (vao <= 0)
        {
            TargetBuyResult(conn, false, "Balo đầy! Hãy dọn bớt chỗ trống rồi mua lại.");
            return;
        }
        // When the bag takes only part of the bundle, the charge is scaled and rounded up. A price
        // of 10 for 3 units with 2 accepted costs ceil(6.67) = 7.
        int thu = vao >= soLuong ? gia
                                 : UnityEngine.Mathf.Max(1,
                                       UnityEngine.Mathf.CeilToInt(gia * (float)vao / soLuong));
        ps.SpendDiamonds(thu);

        ps.SaveToDatabase();
        // vao, the count actually accepted, is passed on here rather than the bundle size.
        ps.TargetAddItemToBackpack(conn, e.item, vao);

        string ten = string.IsNullOrEmpty(e.item.itemName) ? e.item.name : e.item.itemName;
        TargetBuyResult(conn, true, $"Đã mua {vao} {ten} (-{thu} Kim Cương)!");
    }

    // --- HIỂN THỊ & MUA (client <-> target) -------------------------------

    [TargetRpc]
    private void TargetBuyResult(NetworkConnection conn, bool success, string message)
    {
        // Runs only on the buying client. The sound key depends on success, and when there is no
        // shop UI the result is logged instead.
        GameAudioManager.Play(success ? "trade" : "error");

        if (EquipmentShopUI.Instance != null)
            EquipmentShopUI.Instance.ShowResult(success, message);
        else
            UnityEngine.Debug.Log($"[EquipmentShop] {(success ? "Thanh cong" : "That bai")}: {message}");
    }

    private PlayerStats GetPlayerStats(NetworkConnection conn)
    {
        // The connection's FirstObject is taken as the player. Without it there is no PlayerStats
        // to charge.
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }
}
