using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Rương đồ dùng — một cái rương CHUNG giữa nhiều nhân vật cùng tài khoản.
///
/// Rương lưu trong database theo tài khoản dưới dạng JSON, ghi theo nhịp người chơi
/// cất/lấy đồ. Chỉ server đọc/ghi database.
/// </summary>
public class PlayerChest : NetworkBehaviour
{
    // === CẤU HÌNH ===

    [Header("Số ô")]
    [Tooltip("Số ô cho không lúc mới chơi.")]
    [Min(1)]
    public int oMienPhi = 30;

    [Tooltip("Mỗi lần mở thêm bao nhiêu ô.")]
    [Min(1)]
    public int oMoiLanMo = 10;

    [Tooltip("Giá mở một lần, tính bằng Kim Cương.")]
    [Min(0)]
    public int giaMoKimCuong = 30;

    [Tooltip("Trần số ô của rương.")]
    [Min(1)]
    public int oToiDa = 300;

    [Header("Điều kiện mở rương")]
    [Tooltip("Chỉ mở được rương khi đang ở scene này. Để trống = không kiểm scene.")]
    public string sceneChoPhep = "SampleScene";

    [Tooltip("Phải đứng cách rương gần hơn ngần này mới thao tác được.")]
    [Min(1f)]
    public float tamVoiToiDa = 4f;

    // === RUỘT RƯƠNG ===

    private InventorySaveData ruong;
    private bool daNap;

    private PlayerStats stats;

    public override void Awake()
    {
        base.Awake();
        stats = GetComponent<PlayerStats>();
    }

    // =========================================================
    //  NẠP / LƯU RƯƠNG — chỉ server chạm vào database
    // =========================================================

    /// <summary>
    /// Server đọc rương của tài khoản từ database (chỉ một lần). Lỗi CSDL hoặc JSON hỏng
    /// thì không nạp, để lần lưu sau không ghi đè dữ liệu thật.
    /// </summary>
    [Server]
    public void ServerNapRuong()
    {
        // Loads only once. Later calls must not replace the in-memory chest, which may hold
        // changes not yet written.
        if (daNap) return;
        if (stats == null || DatabaseManager.Instance == null) return;
        if (string.IsNullOrEmpty(stats.accountUsername)) return;

        string json = DatabaseManager.Instance.LoadRuong(stats.accountUsername);

        // null = lỗi CSDL (MySQL tắt / lỗi SQL) — KHÔNG nạp rương trống. Nạp trống rồi
        // để lần lưu sau đè lên dữ liệu thật = MẤT SẠCH rương của tài khoản. "null"
        // hợp lệ = rương thật chưa từng cất gì.
        if (json == null)
        {
            Debug.LogError($"[Rương] Không đọc được rương của {stats.accountUsername} (lỗi CSDL) — chưa nạp, không ghi đè.");
            return;
        }

        InventorySaveData doc = null;
        if (json.Length > 0)
        {
            try { doc = JsonUtility.FromJson<InventorySaveData>(json); }
            catch (System.Exception e)
            {
                Debug.LogError($"[Rương] Đọc hỏng JSON của {stats.accountUsername}: {e.Message}");
            }

            // Còn JSON mà đọc không nổi = có dữ liệu hỏng. KHOÁ rương (không ghi đè) để
            // admin cứu được; nạp trống + ghi lại sẽ đẩy dữ liệu hỏng đi vĩnh viễn.
            if (doc == null)
            {
                Debug.LogError($"[Rương] Rương của {stats.accountUsername} hỏng — KHOÁ, không nạp, không ghi đè (cần admin xem cột chest_data).");
                return;
            }
        }

        // Reached only with a readable result. An empty string leaves doc null and becomes a fresh
        // chest below. daNap is set here so LuuRuong may write from now on.
        daNap = true;
        ruong = doc;

        if (ruong == null) ruong = new InventorySaveData();
        if (ruong.items == null) ruong.items = new List<InventoryItemData>();
        if (ruong.unlockedSlots <= 0) ruong.unlockedSlots = oMienPhi;
        // Keeps unlocked slots between oMienPhi and oToiDa. With 30 and 300, a stored 12 becomes
        // 30 and a stored 400 becomes 300.
        ruong.unlockedSlots = Mathf.Clamp(ruong.unlockedSlots, oMienPhi, oToiDa);

        Debug.Log($"[Rương] Nạp rương của {stats.accountUsername}: " +
                  $"{ruong.items.Count} món / {ruong.unlockedSlots} ô.");
    }

    /// <summary>Chỉ server: tuần tự hoá rương và ghi xuống database (ngay = ghi ngay).</summary>
    [Server]
    private void LuuRuong(bool ngay = false)
    {
        // Nothing is written until a successful load. This is what keeps a failed or locked load
        // from overwriting the stored chest.
        if (!daNap || ruong == null || stats == null) return;
        if (DatabaseManager.Instance == null) return;
        if (string.IsNullOrEmpty(stats.accountUsername)) return;

        string json = JsonUtility.ToJson(ruong);
        if (ngay)
        {
            DatabaseManager.Instance.SaveRuongNgay(stats.accountUsername, json);
        }
        else
        {
            DatabaseManager.Instance.SaveRuong(stats.accountUsername, json);
        }
    }

    /// <summary>
    /// Server dừng: ghi rương ngay lần chót.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();
        // Forces an immediate write when the server stops, so any pending delayed save is not
        // lost.
        LuuRuong(true);
    }

    // =========================================================
    //  GỌI NGOÀI: gom định danh / tên món trong rương
    // =========================================================

    /// <summary>Gom instanceId của mọi món đang nằm trong rương vào hashset.
    /// true nếu đã thử gom (đã nạp rương).</summary>
    [Server]
    public bool ServerGomMaDinhDanh(HashSet<string> gom)
    {
        // Returns false without touching gom when the chest is not loaded, so callers can tell
        // "empty" apart from "unknown".
        if (gom == null) return false;
        if (!daNap || ruong == null || ruong.items == null) return false;
        foreach (InventoryItemData it in ruong.items)
        {
            if (it != null && !string.IsNullOrEmpty(it.instanceId)) gom.Add(it.instanceId);
        }
        return true;
    }

    /// <summary>Gom TÊN của mọi món đang nằm trong rương vào hashset. Rương thường có
    /// nhiều món cùng tên — HashSet chỉ giữ 1 bản, đủ đối chiếu.
    /// true nếu đã thử gom (đã nạp rương).</summary>
    [Server]
    public bool ServerGomTenMon(HashSet<string> gom)
    {
        if (gom == null) return false;
        if (!daNap || ruong == null || ruong.items == null) return false;
        foreach (InventoryItemData it in ruong.items)
        {
            if (it != null && !string.IsNullOrEmpty(it.itemName)) gom.Add(it.itemName);
        }
        return true;
    }

    // =========================================================
    //  THAO TÁC: KIỂM TRA ĐIỀU KIỆN
    // =========================================================

    /// <summary>Có được thao tác rương không; nếu không, vuong là lý do báo người chơi.</summary>
    [Server]
    private bool DuocThaoTac(NetworkConnection conn, out string vuong)
    {
        vuong = "";
        if (!daNap) { vuong = "Máy chủ chưa đọc xong rương, thử lại sau vài giây."; return false; }

        if (!string.IsNullOrEmpty(sceneChoPhep))
        {
            // Checks the scene this player object is in.
            Scene s = gameObject.scene;
            if (s.name != sceneChoPhep) { vuong = "Chỉ mở được rương ở nông trại."; return false; }
        }

        // Distance is measured from this player's server-side position, not from anything the
        // client sends.
        if (ChestInteraction.GanNhat(transform.position, tamVoiToiDa) == null)
        {
            vuong = "Bạn phải đứng cạnh rương.";
            return false;
        }
        return true;
    }

    // =========================================================
    //  RPC: CLIENT → SERVER
    // =========================================================

    [ServerRpc]
    public void CmdMoRuong(NetworkConnection conn = null)
    {
        // Only opening the chest triggers the load. The other commands are refused by DuocThaoTac
        // until it has succeeded, which also guarantees ruong is not null after that check.
        ServerNapRuong();
        if (!DuocThaoTac(conn, out string vuong))
        {
            if (stats != null) stats.TargetNotifyClient(Owner, vuong);
            return;
        }
        GuiRuongVeChuNhan();
    }

    [ServerRpc]
    public void CmdCatVaoRuong(int oBaLo, int soLuong, NetworkConnection conn = null)
    {
        if (!DuocThaoTac(conn, out string vuong))
        {
            if (stats != null) stats.TargetNotifyClient(Owner, vuong);
            return;
        }

        InventorySaveData bl = stats.ServerDocBaLo();
        if (oBaLo < 0 || oBaLo >= bl.items.Count) return;

        InventoryItemData mon = bl.items[oBaLo];
        if (mon == null || mon.amount <= 0) return;

        if (SuKienTetConfig.LaDoTet(mon.itemName))
        {
            stats.TargetNotifyClient(Owner, L.S("Đồ Tết không cất rương được — dùng trong dịp Tết nhé!"));
            return;
        }
        if (GioToConfig.LaLeVat(mon.itemName))
        {
            stats.TargetNotifyClient(Owner, L.S("Lễ vật Giỗ Tổ không cất rương được — mang tới Cụ Thủ Từ dâng nhé!"));
            return;
        }
        if (CuaKenhConfig.LaKem(mon.itemName))
        {
            stats.TargetNotifyClient(Owner, L.S("Kem Que không cất rương được — để lâu tan chảy mất!"));
            return;
        }
        if (HalloweenConfig.LaBoDo(mon.itemName))
        {
            stats.TargetNotifyClient(Owner, L.S("Bộ Đầu Bí Ngô không cất rương được — chỉ dùng trong dịp Halloween thôi!"));
            return;
        }

        // A soLuong of zero or less means the whole stack. Otherwise it is clamped to 1..amount:
        // with 7 in the slot, 0 stores 7 and 20 stores 7.
        int soCat = Mathf.Clamp(soLuong <= 0 ? mon.amount : soLuong, 1, mon.amount);

        // Thú cưng đang theo: cất vào rương phải thu về trước.
        if (!string.IsNullOrEmpty(mon.instanceId))
        {
            PlayerPetManager pet = GetComponent<PlayerPetManager>();
            if (pet != null && pet.petSystemData != null
                && pet.petSystemData.activePetId == mon.instanceId)
            {
                stats.TargetNotifyClient(Owner, "Thu thú cưng về trước rồi mới cất được.");
                return;
            }
        }

        // The capacity check must come before any change. NhetVaoRuong stops quietly when slots
        // run out, but the backpack below is still reduced by the full soCat, so skipping this
        // check would delete the items that did not fit.
        if (!ConChoTrong(mon, soCat))
        {
            stats.TargetNotifyClient(Owner, "Rương đã đầy!");
            return;
        }

        NhetVaoRuong(mon, soCat);
        // The item goes into the chest first, then the backpack slot is reduced. The slot is
        // removed only when it is empty, and this shifts later backpack indexes.
        mon.amount -= soCat;
        if (mon.amount <= 0) bl.items.RemoveAt(oBaLo);

        // The backpack and the chest are written one after the other so both show the move.
        stats.ServerGhiBaLo(bl);
        LuuRuong();
        GuiRuongVeChuNhan();
    }

    [ServerRpc]
    public void CmdLayRaBaLo(int oRuong, int soLuong, NetworkConnection conn = null)
    {
        if (!DuocThaoTac(conn, out string vuong))
        {
            if (stats != null) stats.TargetNotifyClient(Owner, vuong);
            return;
        }
        if (oRuong < 0 || oRuong >= ruong.items.Count) return;

        InventoryItemData mon = ruong.items[oRuong];
        if (mon == null || mon.amount <= 0) return;

        // Đồ hết hạn lộ ra từ rương → biến mất, không lấy được.
        int hnLay = PlayerStats.GetGameAbsoluteDay();
        // An item expires only once the game day is strictly past expireAbsDay. A day of 0 or less
        // is treated as unknown and never expires anything.
        if (mon.expireAbsDay > 0 && hnLay > 0 && hnLay > mon.expireAbsDay)
        {
            ruong.items.RemoveAt(oRuong);
            LuuRuong();
            GuiRuongVeChuNhan();
            stats.TargetNotifyClient(Owner, $"{mon.itemName} đã hết hạn sử dụng và biến mất.");
            return;
        }

        int soLay = Mathf.Clamp(soLuong <= 0 ? mon.amount : soLuong, 1, mon.amount);

        InventorySaveData bl = stats.ServerDocBaLo();
        // Returns how many actually fit. A partial take leaves the rest in the chest, and the
        // player is told below.
        int duoc = stats.ServerNhetVaoBaLo(bl, mon, soLay);
        if (duoc <= 0)
        {
            stats.TargetNotifyClient(Owner, "Ba lô đã đầy!");
            return;
        }

        mon.amount -= duoc;
        if (mon.amount <= 0) ruong.items.RemoveAt(oRuong);

        stats.ServerGhiBaLo(bl);
        LuuRuong();
        GuiRuongVeChuNhan();

        if (duoc < soLay)
            stats.TargetNotifyClient(Owner, $"Ba lô chỉ còn chỗ cho {duoc} món.");
    }

    [ServerRpc]
    public void CmdSapXepTrongRuong(int tu, int den, NetworkConnection conn = null)
    {
        if (!DuocThaoTac(conn, out string vuong)) return;

        if (tu < 0 || tu >= ruong.items.Count) return;
        if (den < 0 || den >= ruong.items.Count) return;
        if (tu == den) return;

        InventoryItemData a = ruong.items[tu];
        InventoryItemData b = ruong.items[den];
        if (a == null || b == null) return;

        if (CoTheGop(a, b))
        {
            ItemData info = ItemData.FindItem(a.itemName);
            int maxStack = info != null && info.maxStack > 0 ? info.maxStack : 99;
            // Tops up b without going over its stack. With maxStack 50, a at 30 and b at 40, 10
            // move and a keeps 20. CoTheGop already ensures b is below maxStack.
            int chuyen = Mathf.Min(a.amount, maxStack - b.amount);
            if (chuyen > 0)
            {
                b.amount += chuyen;
                a.amount -= chuyen;
                // Removing tu shifts the items after it, so den must not be used again after this
                // point.
                if (a.amount <= 0) ruong.items.RemoveAt(tu);
            }
        }
        else
        {
            // Items that cannot merge swap places instead.
            ruong.items[tu] = b;
            ruong.items[den] = a;
        }

        LuuRuong();
        GuiRuongVeChuNhan();
    }

    [ServerRpc]
    public void CmdMoThemO(NetworkConnection conn = null)
    {
        if (!DuocThaoTac(conn, out string vuong))
        {
            if (stats != null) stats.TargetNotifyClient(Owner, vuong);
            return;
        }

        // Both refusals happen before SpendDiamonds, so a failed request never costs diamonds.
        if (ruong.unlockedSlots >= oToiDa)
        {
            stats.TargetNotifyClient(Owner, "Rương đã mở tối đa!");
            return;
        }
        if (stats.diamonds.Value < giaMoKimCuong)
        {
            stats.TargetNotifyClient(Owner, $"Cần {giaMoKimCuong} Kim Cương để mở thêm ô.");
            return;
        }

        stats.SpendDiamonds(giaMoKimCuong);
        // The last purchase is capped at oToiDa. For example, 295 + 10 gives 300, but the full
        // price is still charged.
        ruong.unlockedSlots = Mathf.Min(oToiDa, ruong.unlockedSlots + oMoiLanMo);

        LuuRuong();
        // Diamonds are kept by PlayerStats, so its own save runs alongside the chest save.
        stats.SaveToDatabase();
        GuiRuongVeChuNhan();

        stats.TargetNotifyClient(Owner, $"Đã mở thêm {oMoiLanMo} ô rương! " +
            $"Tổng {ruong.unlockedSlots}/{oToiDa}.");
    }

    // =========================================================
    //  TỰ HỦY ĐỒ HẾT HẠN TRONG RƯƠNG
    // =========================================================

    /// <summary>Server: dọn đồ hết hạn trong rương. CHỈ huỷ khi ngày game ĐÃ qua
    /// mốc (homNay &gt; expireAbsDay) — hôm nay HẾT HẠN vẫn giữ, sáng mai mới xoá.
    /// Trả về TÊN món vừa huỷ để server thông báo.</summary>
    [Server]
    public List<string> ServerDonDoHetHan(int homNay)
    {
        List<string> huy = new List<string>();
        if (!daNap || ruong == null || ruong.items == null || homNay <= 0) return huy;
        // The loop runs backwards so that RemoveAt does not skip the next item.
        for (int i = ruong.items.Count - 1; i >= 0; i--)
        {
            InventoryItemData it = ruong.items[i];
            if (it == null || it.expireAbsDay <= 0) continue;
            if (homNay > it.expireAbsDay)
            {
                huy.Add(it.itemName);
                ruong.items.RemoveAt(i);
            }
        }
        if (huy.Count > 0)
        {
            LuuRuong();
            // This can run when no owner is connected; the chest is still cleaned and saved, just
            // not sent.
            if (Owner != null && Owner.IsValid) GuiRuongVeChuNhan();
        }
        return huy;
    }

    // =========================================================
    //  BỎ MỌI MÓN THEO ĐIỀU KIỆN KHỎI RƯƠNG
    // =========================================================

    /// <summary>Server: xoá mọi món rương mà <c>laMonBo(itemName)</c> trả true.
    /// Trả tổng số lượng bỏ đi để server nói với người chơi.</summary>
    [Server]
    public int ServerBoMonTheo(System.Func<string, bool> laMonBo)
    {
        if (!daNap || ruong == null || ruong.items == null || laMonBo == null) return 0;
        int boDi = 0;
        for (int i = ruong.items.Count - 1; i >= 0; i--)
        {
            InventoryItemData it = ruong.items[i];
            if (it == null || string.IsNullOrEmpty(it.itemName)) continue;
            if (laMonBo(it.itemName))
            {
                // Counts the quantity removed, not the number of entries.
                boDi += it.amount;
                ruong.items.RemoveAt(i);
            }
        }
        if (boDi > 0)
        {
            LuuRuong();
            if (Owner != null && Owner.IsValid) GuiRuongVeChuNhan();
        }
        return boDi;
    }

    [Server]
    private void GuiRuongVeChuNhan()
    {
        if (ruong == null) return;
        // Sends the whole chest as JSON only to the owning connection.
        TargetNhanRuong(Owner, JsonUtility.ToJson(ruong));
    }

    [TargetRpc]
    private void TargetNhanRuong(NetworkConnection conn, string json)
    {
        if (ChestUI.Instance != null) ChestUI.Instance.NhanDuLieu(json);
    }

    // =========================================================
    //  HÀM PHỤ
    // =========================================================

    private static bool CoTheGop(InventoryItemData a, InventoryItemData b)
    {
        if (a == null || b == null) return false;
        if (!a.itemName.Equals(b.itemName, System.StringComparison.OrdinalIgnoreCase)) return false;
        // Thú cưng (có instanceId) KHÔNG gộp.
        if (!string.IsNullOrEmpty(a.instanceId) || !string.IsNullOrEmpty(b.instanceId)) return false;
        // Món có hệ số riêng: KHÔNG gộp — gộp sẽ làm mất hệ số riêng.
        if (a.CoHeSoRieng() || b.CoHeSoRieng()) return false;
        // Only items with the same upgrade level share a stack.
        if (a.upgradeLevel != b.upgradeLevel) return false;

        ItemData info = ItemData.FindItem(a.itemName);
        if (info == null || !info.isStackable) return false;
        int maxStack = info.maxStack > 0 ? info.maxStack : 99;
        // A full stack is never a merge target, so a full one is skipped and a later partial stack
        // can still merge.
        return b.amount < maxStack;
    }

    /// <summary>Còn chỗ trong rương cho đúng soLuong món này không (gộp với đống sẵn có trước).
    /// Đo theo maxStack THẬT của nó — gạo chất 50 mà đếm theo 99 thì sẽ tưởng rương còn chỗ.</summary>
    private bool ConChoTrong(InventoryItemData mon, int soLuong)
    {
        // Example: rice with maxStack 50, one chest stack of 40 and 70 to store. The stack takes
        // 10, leaving 60. One free slot holds 50, so the answer is false and nothing moves.
        int conCan = soLuong;

        foreach (InventoryItemData o in ruong.items)
        {
            if (!CoTheGop(mon, o)) continue;
            ItemData info = ItemData.FindItem(mon.itemName);
            int maxStack = info != null && info.maxStack > 0 ? info.maxStack : 99;
            conCan -= Mathf.Max(0, maxStack - o.amount);
            if (conCan <= 0) return true;
        }

        int oTrong = ruong.unlockedSlots - ruong.items.Count;
        if (oTrong <= 0) return false;

        ItemData itemInfo = ItemData.FindItem(mon.itemName);
        // Only stackable items with a positive maxStack fill a new slot with more than one;
        // everything else counts as 1 per slot.
        int sucChua = itemInfo != null && itemInfo.isStackable && itemInfo.maxStack > 0
            ? itemInfo.maxStack : 1;

        return conCan <= oTrong * sucChua;
    }

    private void NhetVaoRuong(InventoryItemData mon, int soLuong)
    {
        int conCan = soLuong;

        ItemData itemInfo = ItemData.FindItem(mon.itemName);
        int mucToi = itemInfo != null && itemInfo.isStackable
            ? (itemInfo.maxStack > 0 ? itemInfo.maxStack : 99) : 1;

        foreach (InventoryItemData o in ruong.items)
        {
            if (conCan <= 0) break;
            if (!CoTheGop(mon, o)) continue;

            // A full or overfull stack gives nhet of 0 or less and is left as is.
            int nhet = Mathf.Min(conCan, mucToi - o.amount);
            if (nhet > 0) { o.amount += nhet; conCan -= nhet; }
        }

        // New stacks are bounded by unlocked slots. Any remainder would simply be dropped, which
        // is why callers check ConChoTrong first.
        while (conCan > 0 && ruong.items.Count < ruong.unlockedSlots)
        {
            int nhet = Mathf.Min(conCan, mucToi);

            InventoryItemData moi = new InventoryItemData();
            moi.itemName = mon.itemName;
            moi.amount = nhet;
            moi.instanceId = mon.instanceId;     // giữ định danh món mang qua rương
            moi.upgradeLevel = mon.upgradeLevel;
            moi.useRandomStatsOnly = mon.useRandomStatsOnly;
            moi.expireAbsDay = mon.expireAbsDay; // mang theo hạn sử dụng
            moi.CopyStatsFrom(mon); // mang theo hệ số riêng
            ruong.items.Add(moi);
            conCan -= nhet;

            // Thú cưng không gộp, vào rồi thì thôi.
            if (!string.IsNullOrEmpty(mon.instanceId)) break;
        }
    }
}
