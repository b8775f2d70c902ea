/*
 * Server-side handlers for skill upgrades, gifting, and bag commands sent by the owning client,
 * plus one target RPC that raises the health event on a client. Each inventory command reads the
 * bag with ParseServerInventory and checks the client's slot index against the item name it saw
 * using KhopMonTaiO. It then edits the item list in place and calls SaveAndPushInventory to store
 * the result and send it back. Rejections reach only the sender through TargetNotifyClient, and
 * some checks return silently. A gift needs a free game day, a recipient who is online, and an
 * item with no per-instance data, because the mail carries only a name and a count.
 */
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using System;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using TMPro;

public partial class PlayerStats : NetworkBehaviour
{
    // --- KHỐI VẬT PHẨM (INVENTORY RPCs) ---

    // S -> C -> cập nhật UI mỗi khi mất máu hoặc hồi máu
    [TargetRpc]
    private void TargetForceUpdateHealthUI(FishNet.Connection.NetworkConnection conn, float currentHp, float maxHp)
    {
        // Kích hoạt sự kiện khi Server ra lệnh cho Client này cập nhật HUD máu
        OnHealthChanged?.Invoke(currentHp, maxHp);
    }

    // C -> S: nâng cấp một kỹ năng bằng điểm kỹ năng
    [ServerRpc]
    public void CmdNangKyNang(string tenKyNang)
    {
        // An empty skill name is dropped without a message to the client.
        if (string.IsNullOrEmpty(tenKyNang)) return;

        SkillManager skillManager = GetComponent<SkillManager>();
        if (skillManager == null) return;

        SkillManager.Skill kyNang = skillManager.GetSkill(tenKyNang);
        if (kyNang == null)
        {
            TargetNotifyClient(Owner, "Không có kỹ năng này!");
            return;
        }
        // This check comes after the skill lookup, so an unknown skill name reports that error
        // even when no points are left.
        if (SkillPoints <= 0)
        {
            TargetNotifyClient(Owner, "Bạn không còn điểm kỹ năng!");
            return;
        }
        if (kyNang.currentLevel >= kyNang.maxLevel)
        {
            TargetNotifyClient(Owner, string.Format("Kỹ năng này đã đạt cấp tối đa ({0})!", kyNang.maxLevel));
            return;
        }

        kyNang.currentLevel++;
        SkillPoints--;
        // The skill snapshot is rebuilt after the change and stored before being sent to the
        // owner, so the server's copy and the client's copy match.
        serverSkillJson = ChupBangKyNangServer();
        TargetLoadSkillData(Owner, serverSkillJson);
    }

    // C -> S: tặng vật phẩm vào hòm thư của người chơi khác (1 lần / ngày trong game)
    [ServerRpc]
    public void CmdGiftItem(int bagSlotIndex, int amount, string targetPlayerName, string tenMon)
    {
        if (amount <= 0)
        {
            TargetNotifyClient(Owner, "Số lượng không hợp lệ!");
            return;
        }
        if (string.IsNullOrEmpty(targetPlayerName))
        {
            TargetNotifyClient(Owner, "Không rõ người nhận!");
            return;
        }
        if (ItemNameMatches(playerName.Value, targetPlayerName))
        {
            TargetNotifyClient(Owner, "Không thể tự tặng quà cho chính mình!");
            return;
        }
        // When HoaXuLyTangQua returns true the request counts as handled, and none of the checks
        // or the transfer below run.
        if (HoaXuLyTangQua(bagSlotIndex, targetPlayerName, tenMon)) return;

        int ngayHomNay = NgayGameTuyetDoi();
        // A negative day means the game clock is not available yet, and the daily limit cannot be
        // checked without it.
        if (ngayHomNay < 0)
        {
            TargetNotifyClient(Owner, "Máy chủ chưa sẵn sàng, thử lại sau!");
            return;
        }
        // Only one gift is allowed per game day: if the recorded last gift day equals today, the
        // request is refused.
        if (LayNgayTangQuaCuoi() == ngayHomNay)
        {
            TargetNotifyClient(Owner, "Hôm nay bạn đã tặng quà rồi! Mỗi ngày trong game chỉ tặng được 1 lần.");
            return;
        }

        PlayerStats nguoiNhan = null;
        // Scans every PlayerStats in the scene and takes the first match by name that is
        // server-initialized and is not the sender.
        foreach (PlayerStats ps in FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            if (ps != null && ps != this && ps.IsServerInitialized && ItemNameMatches(ps.playerName.Value, targetPlayerName))
            {
                nguoiNhan = ps;
                break;
            }
        }
        if (nguoiNhan == null)
        {
            TargetNotifyClient(Owner, "Người chơi này đã rời khỏi trò chơi!");
            return;
        }

        PlayerMailbox hopThu = nguoiNhan.GetComponent<PlayerMailbox>();
        if (hopThu == null)
        {
            TargetNotifyClient(Owner, "Không gửi được quà cho người này!");
            return;
        }

        // The bag is read only after the recipient and their mailbox are confirmed, so an offline
        // target costs nothing.
        InventorySaveData inv = ParseServerInventory();
        if (inv == null || inv.items == null) return;
        if (!KhopMonTaiO(inv, bagSlotIndex, tenMon)) return;

        InventoryItemData mon = inv.items[bagSlotIndex];
        // The stack must hold at least the requested amount; for example, a stack of 5 with amount
        // 7 is refused.
        if (mon == null || string.IsNullOrEmpty(mon.itemName) || mon.amount < amount)
        {
            TargetNotifyClient(Owner, "Bạn không có đủ số lượng vật phẩm này!");
            return;
        }

        ItemData itemData = ItemData.FindItem(mon.itemName);
        // itemData can be null here, so these two checks test it first; the event config checks
        // below receive it as it is.
        if (itemData != null && itemData.LaDanhHieuThanhTuu())
        {
            TargetNotifyClient(Owner, "Danh hiệu thành tựu là của riêng bạn, không tặng được!");
            return;
        }
        if (itemData != null && itemData.LoaiHuyChuongHamNguc() > 0)
        {
            TargetNotifyClient(Owner, "Huy chương Hầm Ngục không tặng được!");
            return;
        }
        if (SuKienTetConfig.LaDoTet(itemData))
        {
            TargetNotifyClient(Owner, L.S("Đồ Tết không tặng được — tự gói bánh, mở lì xì nhé!"));
            return;
        }
        if (GioToConfig.LaLeVat(itemData))
        {
            TargetNotifyClient(Owner, L.S("Lễ vật Giỗ Tổ không tặng được — tự tay mang tới Cụ Thủ Từ dâng nhé!"));
            return;
        }
        if (CuaKenhConfig.LaKem(itemData))
        {
            TargetNotifyClient(Owner, L.S("Kem Que không tặng được — mang tới cho Cua Kềnh ăn hoặc tự ăn nhé!"));
            return;
        }
        if (TraoCoConfig.LaPhongBao(itemData))
        {
            TargetNotifyClient(Owner, L.S("Phong Bao 30/4 không tặng được — tự mở ra nhận xu, Kim Cương nhé!"));
            return;
        }
        if (HalloweenConfig.LaBoDo(itemData))
        {
            TargetNotifyClient(Owner, L.S("Bộ Đầu Bí Ngô không tặng được — mỗi người tự mua ở Bà Phù Thủy nhé!"));
            return;
        }
        // This and the following checks refuse items with per-instance data (upgrades, random
        // stats, mount code, socketed gems, expiry, instance id), because SendMail carries only
        // the item name and amount.
        if (mon.upgradeLevel > 0)
        {
            TargetNotifyClient(Owner, "Không thể tặng trang bị đã nâng cấp!");
            return;
        }
        if (mon.useRandomStatsOnly || mon.randMaxHealth != 0f || mon.randHealthPercent != 0f || mon.randHealthRegenPercent != 0f
            || mon.randExpPercent != 0f || mon.randSellPricePercent != 0f || mon.randTocDo != 0f || !string.IsNullOrEmpty(mon.maThuCuoi))
        {
            TargetNotifyClient(Owner, "Không thể tặng trang bị có chỉ số riêng — chỉ số sẽ mất khi qua hòm thư!");
            return;
        }
        if (mon.CoDaNao)
        {
            TargetNotifyClient(Owner, "Không thể tặng trang bị đã khảm đá — hãy tháo đá ra trước!");
            return;
        }
        if (mon.expireAbsDay > 0)
        {
            TargetNotifyClient(Owner, "Không thể tặng trang bị có thời hạn!");
            return;
        }
        if (!string.IsNullOrEmpty(mon.instanceId))
        {
            TargetNotifyClient(Owner, "Không thể tặng thú cưng qua hòm thư!");
            return;
        }

        string tenVatPham = mon.itemName;
        // The gift day is written before the item is taken, so if the write fails nothing is
        // removed or mailed.
        if (!GhiNgayTangQuaCuoi(ngayHomNay))
        {
            TargetNotifyClient(Owner, "Máy chủ đang bận, chưa gửi quà được. Thử lại sau nhé!");
            return;
        }

        mon.amount -= amount;
        // Sending the whole stack, for example 10 of 10, leaves 0, so the slot is removed and
        // later slots shift down by one.
        if (mon.amount <= 0) inv.items.RemoveAt(bagSlotIndex);
        SaveAndPushInventory(inv);

        hopThu.SendMail("Quà tặng từ " + playerName.Value,
            playerName.Value + " đã gửi tặng bạn " + amount + "x " + tenVatPham + ". Nhấn NHẬN để lấy quà nhé!",
            0, 0, tenVatPham, amount);
        TargetNotifyClient(Owner, "Đã gửi " + amount + "x " + tenVatPham + " tới hòm thư của " + nguoiNhan.playerName.Value + "!");
        // Both sides are told: the sender gets a confirmation and the recipient is pointed to the
        // mailbox.
        nguoiNhan.TargetNotifyClient(nguoiNhan.Owner, playerName.Value + " vừa tặng bạn một món quà! Ra hòm thư để nhận nhé.");
    }

    // C -> S: tách một chồng vật phẩm thành ô mới ngay sau ô cũ
    [ServerRpc]
    public void CmdSplitItem(int slotIndex, int splitAmount, string tenMon)
    {
        if (splitAmount <= 0) return;

        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, slotIndex, tenMon)) return;

        InventoryItemData mon = inv.items[slotIndex];
        // The split must be strictly smaller than the stack so the original keeps at least one;
        // splitting 5 from 5 is ignored.
        if (mon == null || mon.amount <= splitAmount) return;

        // A value of zero or less for unlockedSlots means the default 30-slot bag; a split needs
        // one free slot beyond the current count.
        int soO = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        if (inv.items.Count >= soO)
        {
            TargetNotifyClient(Owner, "Balo đã đầy, không tách được!");
            return;
        }

        mon.amount -= splitAmount;
        InventoryItemData moi = new InventoryItemData { itemName = mon.itemName, amount = splitAmount };
        // CopyStatsFrom carries the source's per-item data to the new stack, so both halves stay
        // the same kind of item.
        moi.CopyStatsFrom(mon);
        // The new stack goes right after the original, and every later item shifts one index up.
        inv.items.Insert(slotIndex + 1, moi);
        SaveAndPushInventory(inv);
    }

    // C -> S: gộp các chồng cùng loại rồi sắp xếp balo
    [ServerRpc]
    public void CmdSortInventory()
    {
        InventorySaveData inv = ParseServerInventory();

        // Merge pass: every stackable item without an instanceId pulls from later stacks with the
        // same name and upgrade data. The inner loop walks from the end so that RemoveAt(j) never
        // shifts an index still to be visited.
        for (int i = 0; i < inv.items.Count; i++)
        {
            InventoryItemData mon = inv.items[i];
            if (mon == null || string.IsNullOrEmpty(mon.itemName) || !string.IsNullOrEmpty(mon.instanceId)) continue;

            ItemData itemData = ItemData.FindItem(mon.itemName);
            if (itemData == null || !itemData.isStackable) continue;

            int maxStack = itemData.maxStack > 0 ? itemData.maxStack : 99;
            for (int j = inv.items.Count - 1; j > i; j--)
            {
                InventoryItemData khac = inv.items[j];
                if (khac == null || !ItemNameMatches(khac.itemName, mon.itemName) || !string.IsNullOrEmpty(khac.instanceId) || !SameUpgradeData(mon, khac)) continue;

                int conCho = maxStack - mon.amount;
                // Once the front stack is full, the later stacks are left untouched.
                if (conCho <= 0) break;

                // For example, with maxStack 99, a stack of 90 and a later stack of 20, 9 units
                // move and 11 stay behind.
                int chuyen = Mathf.Min(conCho, khac.amount);
                mon.amount += chuyen;
                khac.amount -= chuyen;
                if (khac.amount <= 0) inv.items.RemoveAt(j);
            }
        }

        // Order: null entries last, then lower sort priority first, then name ignoring case, then
        // larger amounts first within the same name.
        inv.items.Sort((left, right) =>
        {
            if (left == null && right == null) return 0;
            if (left == null) return 1;
            if (right == null) return -1;

            int uuTien = GetItemSortPriority(left.itemName).CompareTo(GetItemSortPriority(right.itemName));
            if (uuTien != 0) return uuTien;

            int ten = string.Compare(left.itemName, right.itemName, StringComparison.OrdinalIgnoreCase);
            if (ten != 0) return ten;

            return right.amount.CompareTo(left.amount);
        });

        SaveAndPushInventory(inv);
    }

    // C -> S: kéo thả vật phẩm giữa 2 ô (gộp nếu cùng loại, không thì đổi chỗ)
    [ServerRpc]
    public void CmdMoveItem(int fromIndex, int toIndex, string tenMon)
    {
        // Moving onto the same slot or to a negative index does nothing.
        if (fromIndex == toIndex || fromIndex < 0 || toIndex < 0) return;

        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, fromIndex, tenMon)) return;

        InventoryItemData monDi = inv.items[fromIndex];
        if (monDi == null) return;

        // A target past the end of the list moves the item to the last position instead of
        // swapping.
        if (toIndex >= inv.items.Count)
        {
            inv.items.RemoveAt(fromIndex);
            inv.items.Add(monDi);
            SaveAndPushInventory(inv);
            return;
        }

        InventoryItemData monDen = inv.items[toIndex];
        if (monDen == null) return;

        // Merging needs the same name, no instance id on either item, and equal upgrade data; any
        // other pair falls through to a swap.
        if (ItemNameMatches(monDen.itemName, monDi.itemName) && string.IsNullOrEmpty(monDi.instanceId)
            && string.IsNullOrEmpty(monDen.instanceId) && SameUpgradeData(monDen, monDi))
        {
            ItemData itemData = ItemData.FindItem(monDen.itemName);
            if (itemData != null && itemData.isStackable)
            {
                // For example, with maxStack 99, a target of 95 and a source of 10, 4 units move
                // and the source keeps 6. A full target has no room, so the two items swap
                // instead.
                int conCho = (itemData.maxStack > 0 ? itemData.maxStack : 99) - monDen.amount;
                if (conCho > 0)
                {
                    int chuyen = Mathf.Min(conCho, monDi.amount);
                    monDen.amount += chuyen;
                    monDi.amount -= chuyen;
                    // The source slot is removed only when it is emptied, which shifts later
                    // indices down.
                    if (monDi.amount <= 0) inv.items.RemoveAt(fromIndex);
                    SaveAndPushInventory(inv);
                    return;
                }
            }
        }

        inv.items[fromIndex] = monDen;
        inv.items[toIndex] = monDi;
        SaveAndPushInventory(inv);
    }

    // C -> S: vứt bỏ vật phẩm khỏi balo
    [ServerRpc]
    public void CmdDropItem(int slotIndex, string tenMon)
    {
        InventorySaveData inv = ParseServerInventory();
        if (!KhopMonTaiO(inv, slotIndex, tenMon)) return;

        // The pet record and card ledger are released while the item is still at slotIndex, before
        // RemoveAt takes it out of the list.
        ServerReleasePetRecord(inv.items[slotIndex]);
        ServerReleaseCardLedger(inv.items[slotIndex]);
        inv.items.RemoveAt(slotIndex);
        SaveAndPushInventory(inv);
    }

    // C -> S: mở rộng balo bằng Kim Cương
    [ServerRpc]
    public void CmdUnlockBagSlots()
    {
        InventorySaveData inv = ParseServerInventory();
        // An unset slot count means the default bag of 30 slots.
        int soO = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;

        if (soO >= BAG_MAX_SLOTS)
        {
            TargetNotifyClient(Owner, "Balo đã mở tối đa!");
            return;
        }
        if (diamonds.Value < BAG_UNLOCK_COST_DIAMOND)
        {
            TargetNotifyClient(Owner, "Không đủ Kim Cương để mở rộng balo!");
            return;
        }

        // Diamonds are spent before the new slot count is saved; the count is then capped at
        // BAG_MAX_SLOTS, so a step that would go past the cap stops exactly at it.
        SpendDiamonds(BAG_UNLOCK_COST_DIAMOND);
        inv.unlockedSlots = Mathf.Min(BAG_MAX_SLOTS, soO + BAG_UNLOCK_STEP);
        SaveAndPushInventory(inv);
    }

    /// <summary>
    /// Server RPC that passes any positive amount straight to SpendDiamonds; zero or negative
    /// amounts are ignored.
    /// </summary>
    [ServerRpc]
    public void SpendDiamondsServerRpc(int amount)
    {
        if (amount <= 0) return;
        SpendDiamonds(amount);
    }
}
