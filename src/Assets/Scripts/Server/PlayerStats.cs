using UnityEngine;
using TMPro;
using FishNet.Object; // Thư viện lõi của FishNet
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using System;
using System.IO; // Cho MemoryStream + StreamReader (giải nén gzip)
using System.IO.Compression; // Cho GZipStream — nén kho đồ trước khi gửi để tránh RPC quá lớn bị drop

public partial class PlayerStats : NetworkBehaviour
{
    // ================================================================
    // ==== ĐỔI BÁN ====
    // ================================================================
    // Ai bán đồ cũng là client tác động, nhưng SERVER phải tự kiểm tra và tự đếm —
    // tin client mới tẹo là bị chích (bán số lượng ảo, bán đồ đang mặc, ăn xu dương).
    [ServerRpc]
    public void SellItemServerRpc(int inventoryIndex, int amountToSell, string expectedItemName, NetworkConnection conn = null)
    {
        // Zero or negative amounts are rejected first. A negative value would pass the stock
        // check, make the consume steps add items back, and turn the payout negative.
        if (amountToSell <= 0)
        {
            TargetNotifyClient(conn, "Số lượng bán không hợp lệ!");
            return;
        }

        // 1. Đổ kho hiện tại ra
        InventorySaveData invData = ParseServerInventory();

        if (!KhopMonTaiO(invData, inventoryIndex, expectedItemName))
        {
            // Ô không còn khớp món client thấy → gửi lại kho mới và đóng UI bán, không bán gì.
            TargetLoadInventory(conn, serverInventoryJson);
            // The null fallback keeps a non-null name going to the client, which uses this call to
            // close the sell UI.
            TargetOnSellSuccess(conn, expectedItemName ?? "");
            return;
        }

        InventoryItemData slotData = invData.items[inventoryIndex];
        if (slotData == null || string.IsNullOrEmpty(slotData.itemName))
        {
            TargetNotifyClient(conn, "Ô đồ này đang trống!");
            return;
        }

        string targetItemName = slotData.itemName;
        ItemData itemInfo = ItemData.FindItem(targetItemName);
        // This runs before the sell-price check so pet cards get their own message, not the
        // generic "cannot be sold".
        if (itemInfo != null && itemInfo.LaThePet())
        {
            TargetNotifyClient(conn, "Thẻ pet chỉ bán được cho NPC đào thẻ!");
            return;
        }

        if (itemInfo == null || itemInfo.sellPrice <= 0) 
        {
            Debug.LogWarning($"[Shop Server] Yêu cầu bán vật phẩm '{targetItemName}' (x{amountToSell}) không hợp lệ!");
            TargetNotifyClient(conn, "Vật phẩm này không bán được!");
            return;
        }

        // Thú cưng không bán ở đây
        if (!string.IsNullOrEmpty(slotData.instanceId))
        {
            TargetNotifyClient(conn, "Không thể bán thú cưng ở đây!");
            return;
        }

        // ---- Đếm đồ KHÔNG-INSTANCE khớp tên và cùng dữ liệu nâng cấp ----
        int countInBag = 0;
        // The count includes the target slot itself. It uses the same filter as the consume loop,
        // so when this total covers amountToSell, the consume steps always bring countToConsume to
        // zero.
        foreach (var it in invData.items)
        {
            if (it != null && ItemNameMatches(it.itemName, targetItemName) &&
                string.IsNullOrEmpty(it.instanceId) && SameUpgradeData(it, slotData))
                countInBag += it.amount;
        }
        if (countInBag < amountToSell)
        {
            TargetNotifyClient(conn, $"Số lượng vật phẩm '{targetItemName}' trong hành trang không đủ để bán!");
            return;
        }

        // ---- Trừ ở ô mục tiêu trước, phần còn lại trừ từ cuối kho ----
        int countToConsume = amountToSell;
        // The target slot is drained first, then the rest comes from the end of the list. Example:
        // the target holds 3, the sale is 5, and a matching stack of 4 sits last, so the target
        // ends at 0 and the last stack at 2.
        int consumeHere = Mathf.Min(slotData.amount, countToConsume);
        slotData.amount -= consumeHere;
        countToConsume -= consumeHere;

        for (int i = invData.items.Count - 1; i >= 0 && countToConsume > 0; i--)
        {
            var it = invData.items[i];
            if (it == null || ReferenceEquals(it, slotData)) continue;
            if (!ItemNameMatches(it.itemName, targetItemName)) continue;
            if (!string.IsNullOrEmpty(it.instanceId)) continue;
            if (!SameUpgradeData(it, slotData)) continue;

            int take = Mathf.Min(it.amount, countToConsume);
            it.amount -= take;
            countToConsume -= take;
        }

        // This drops every stack emptied above, including the target slot, before the inventory is
        // serialized. Indexes after this point no longer match what the client saw.
        invData.items.RemoveAll(x => x == null || x.amount <= 0);

        // 3. Tính tiền: giá × (1 + Mặc cả + trang bị + thuốc), rồi áp thuế
        int rawTotal = itemInfo.GetCurrentSellPrice() * amountToSell;

        float saleBargainBonus = 0f;
        var smSale = GetComponent<SkillManager>();
        if (smSale != null)
        {
            var bSkill = smSale.GetSkill("Bargaining");
            if (bSkill != null) saleBargainBonus = bSkill.GetTotalEffect();
        }
        // The bonuses add together, not multiply. Example: price 10 × 4 = 40, and bonuses summing
        // to 0.25 give 50 before tax.
        int totalMoney = Mathf.RoundToInt(rawTotal * (1f + saleBargainBonus + equipmentBonusSellPricePercent + ThuocManh(LoaiThuoc.GiaBan)));
        // Tax is taken from the boosted total, and the achievement below records the amount after
        // tax.
        if (FarmElectionManager.Instance != null)
            totalMoney = FarmElectionManager.Instance.ApplyTax(totalMoney, this);

        // 4. Cộng tiền
        AddCoins(totalMoney);

        // Trang bị, danh hiệu và đồ đồng hành không được tính vào thành tựu xu bán nông sản.
        if (itemInfo.type != ItemData.ItemType.Equipment && itemInfo.type != ItemData.ItemType.Title && !ThuCuoiChiSo.LaDoDongHanh(itemInfo))
            ThanhTuu.Cong(this, LoaiThanhTuu.XuBanNongSan, totalMoney);

        // 5. Serialize lại kho, tính lại chỉ số trang bị khi cần, gửi kho về client rồi ghi DB.
        serverInventoryJson = JsonUtility.ToJson(invData);
        // serverInventoryJson is updated first so the stat recalculation, the client reload and
        // the save all see the post-sale inventory.
        if (ThuCuoiVuaMat(invData))
            RecalculateEquipmentStats(serverInventoryJson);
        TargetLoadInventory(conn, serverInventoryJson);
        TargetOnSellSuccess(conn, targetItemName);

        // Coins are added before this save, so both the coins and the inventory change go into the
        // same write.
        SaveToDatabase();
        Debug.Log($"[Shop Server] Bán thành công! {playerName.Value} đã bán {targetItemName} x{amountToSell} nhận +{totalMoney} xu.");
    }

    // ================================================================
    // ==== RPC SERVER -> CLIENT: CÔNG BỐ BÁN THÀNH CÔNG ====
    // ================================================================
    [TargetRpc]
    // Được gọi khi Server xác nhận bán thành công -> client phát tiếng xu và cập nhật UI cửa hàng
    public void TargetOnSellSuccess(NetworkConnection conn, string itemName)
    {
        GameAudioManager.Play("coin", 1f, 1f);

        if (ShopUIManager.Instance != null)
        {
            ShopUIManager.Instance.OnSellSuccess(itemName);
        }
    }

    [TargetRpc]
    // Bảo Client phát tiếng "cạch" Level Up
    private void TargetLevelUpSound(NetworkConnection conn)
    {
        GameAudioManager.Play("level_up", 1f, 1f);
    }

    [TargetRpc]
    // Bảo Client phát tiếng "cạch" Pickup
    public void TargetPickupSound(NetworkConnection conn)
    {
        GameAudioManager.Play("pickup", 1f, 1f);
    }

    // === NẠP KHO NÉN GZIP ===
    // Nhận JSON kho đồ đã nén gzip. Nếu đang mở hộp quà thì hoãn áp kho đến khi xong,
    // ngược lại áp luôn.
    [TargetRpc]
    private void TargetNapKhoNen(NetworkConnection conn, byte[] nen)
    {
        string json;
        try
        {
            // A null payload becomes an empty stream instead of throwing in the MemoryStream
            // constructor. Any decode failure logs and returns, so the client keeps its current
            // inventory.
            using (var ms = new MemoryStream(nen ?? Array.Empty<byte>()))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz, System.Text.Encoding.UTF8))
                json = sr.ReadToEnd();
        }
        catch (Exception e) { Debug.LogError($"[Ba lô] Giải nén kho lỗi: {e.Message}"); return; }

        // When this returns true, the apply was queued through the lambda. Otherwise it runs
        // immediately.
        if (HoanNeuDangMoHop(() => ApDungNapKho(json))) return;
        ApDungNapKho(json);
    }
    [ServerRpc]
    // Client xin server gửi lại kho.
    public void CmdXinNapLaiKho()
    {
        // Cooldown 1s chống spam RPC này.
        if (Time.time < lanXinNapKhoCuoi + 1f) return;
        // The timestamp moves only on accepted requests, so calls made during the cooldown do not
        // extend it.
        lanXinNapKhoCuoi = Time.time;
        HenGuiKho();
    }

    [TargetRpc]
    // Hiển thị thông báo cảnh báo cho client khi yêu cầu KHÔNG hợp lệ
    public void TargetNotifyClient(NetworkConnection conn, string message)
    {
        Debug.LogWarning($"[PlayerStats Notification] {message}");
        GameNotice.Show(message, GameNotice.Kind.Warn);

        // Nếu thông báo đá văng vì login song song, lưu thông báo vào AuthUIManager để hiển thị ở Login!
        if (message.Contains("Tài khoản của bạn đang có người khác muốn vào!"))
        {
            AuthUIManager.PendingDisconnectMessage = message;
        }
    }

    [TargetRpc]
    // Gửi kết quả ván Oẳn tù tì về cho client và phát âm thanh thắng/thua
    public void TargetRPSOutcome(NetworkConnection conn, bool isWin, RPSChoice serverChoice, RPSChoice clientChoice, string message, ItemData rewardItem = null, int amount = 0)
    {
        GameAudioManager.Play(isWin ? "win" : "lose", 1f, 1f);
        
        if (RPSManager.Instance != null)
        {
            RPSManager.Instance.DisplayOutcomeUI(isWin, serverChoice, clientChoice, message);
        }
        else
        {
            Debug.LogError("[PlayerStats RPC] RPSManager.Instance đang bị null! Không thể hiển thị kết quả Oẳn tù tì.");
        }
    }

    [ServerRpc]
    // Server trừ 1 vật phẩm trong kho rồi hồi máu, hoặc mở hộp quà.
    public void UseConsumableServerRpc(string itemName, NetworkConnection conn = null)
    {
        // Bùa áo Cầu Vồng được xử lý riêng
        if (ServerDungBuaAoCauVong(itemName, conn)) return;

        var huyChuongHamNguc = ItemData.FindItem(itemName);
        // Dungeon medals are routed out before the Consumable/GiftBox check, so they are not
        // subject to it.
        if (huyChuongHamNguc != null && huyChuongHamNguc.LoaiHuyChuongHamNguc() > 0)
        {
            ServerHamNgucDungHuyChuong(huyChuongHamNguc.LoaiHuyChuongHamNguc(), 1, null);
            return;
        }

        // Chỉ chấp nhận Consumable VÀ GiftBox.
        // Lấy thông tin gốc trên SERVER
        var itemInfo = ItemData.FindItem(itemName);
        if (itemInfo == null || (itemInfo.type != ItemData.ItemType.Consumable && !itemInfo.isGiftBox))
        {
            TargetNotifyClient(conn, $"Vật phẩm '{itemName}' không thể sử dụng!");
            return;
        }

        // Thức ăn pet không hồi máu: phải cho ăn qua Bảng Pet, server không tiêu thụ ở đây.
        if (!itemInfo.isGiftBox && itemInfo.petExpProvide > 0 && itemInfo.healthRestoreAmount <= 0)
        {
            TargetNotifyClient(conn, $"'{itemInfo.itemName}' là thức ăn cho thú cưng — mở Bảng Pet rồi bấm Dùng để cho pet ăn.");
            return;
        }

        if (itemInfo.isGiftBox)
        {
            // The box is consumed before rewards are granted, so a failed consume grants nothing.
            if (ServerTryConsumeItem(itemName, 1))
            {
                TargetRemoveItemFromBackpack(conn, itemName, 1);

                GiveGiftBoxRewards(itemInfo, conn);

                // Mở hộp quà → cộng tích lũy
                ThanhTuu.Cong(this, LoaiThanhTuu.MoHopQua, 1);
            }
            else
            {
                TargetNotifyClient(conn, $"Không đủ '{itemName}' để mở hộp!");
            }
            return;
        }

        // 1. Thử trừ vật phẩm trên SERVER, tiêu thụ → Heal → phát target RPC
        if (ServerTryConsumeItem(itemName, 1))
        {
            Heal(itemInfo.healthRestoreAmount);
            // Hiệu ứng thuốc do server xử lý
            ServerUongThuoc(itemInfo);

            TargetRemoveItemFromBackpack(conn, itemName, 1);

            Debug.Log($"[Consumable Server] {playerName.Value} dùng '{itemName}', hồi +{itemInfo.healthRestoreAmount} máu.");
        }
        else
        {
            TargetNotifyClient(conn, $"Không đủ '{itemName}' để sử dụng!");
        }
    }

    // === RPC SERVER -> CLIENT: HIỂN THỊ KẾT QUẢ MỞ HỘP QUÀ ===
    [TargetRpc]
    // Nhận danh sách vật phẩm vừa quay từ Server và hiển thị lên UI
    public void TargetShowGiftBoxRewards(NetworkConnection conn, string giftBoxName, string[] rollItemNames)
    {
        // When the opening effect plays, inventory loads are deferred and the GiftBoxUIManager
        // path is skipped.
        if (GiftBoxOpenFx.Phat(giftBoxName, rollItemNames))
        {
            BatDauHoanKho();   // Hoãn nạp kho đến khi hiệu ứng mở hộp xong
            return;
        }

        // Phát âm thanh chúc mừng nếu có vật phẩm
        if (rollItemNames != null && rollItemNames.Length > 0)
            GameAudioManager.Play("reward", 1f, 1f);

        // Tìm GiftBoxUIManager dùng FindAnyObjectByType bao cả object đang tắt
        if (GiftBoxUIManager.Instance == null)
        {
            GiftBoxUIManager.Instance = UnityEngine.Object.FindAnyObjectByType<GiftBoxUIManager>(FindObjectsInactive.Include);
        }

        if (GiftBoxUIManager.Instance != null)
        {
            GiftBoxUIManager.Instance.ShowRewards(rollItemNames);
        }
    }

    [TargetRpc]
    // Server gửi kho đồ về client
    public void TargetLoadInventory(NetworkConnection conn, string invJson)
    {
        // Hoãn nạp kho nếu đang mở hộp quà
        if (HoanNeuDangMoHop(() => ApDungNapKho(invJson))) return;
        ApDungNapKho(invJson);
    }

    [TargetRpc]
    // Server gửi dữ liệu kỹ năng về để Client nạp
    public void TargetLoadSkillData(NetworkConnection conn, string skillJson)
    {
        var sm = GetComponent<SkillManager>();
        if (sm != null)
        {
            sm.LoadSkillData(skillJson);
            // The loaded flag is set only when a SkillManager exists on this object.
            isSkillDataLoadedFromServer = true;
        }
    }

    // === RPC SERVER -> CLIENT: CẬP NHẬT SỐ GIỜ CÒN LẠI TRONG TÙ ===
    [TargetRpc]
    // Client nhận số giờ hiện tại từ server và phát sự kiện để Minigame cập nhật dòng chữ
    public void TargetUpdatePrisonTimer(NetworkConnection conn, int hoursLeft)
    {
        OnPrisonTimerUpdated?.Invoke(hoursLeft);
    }

    // ================================================================
    // ==== RPC ADMIN UI — SERVER CHECK QUYỀN TRƯỚC KHI GỬI ====
    // ================================================================

    [ServerRpc]
    // Client yêu cầu mở bảng admin — SERVER check IsAdmin trước khi gửi
    public void CmdRequestAdminUI(NetworkConnection conn = null)
    {
        // Permission is checked on the server. Non-admins get no reply at all.
        if (IsAdmin > 0)
        {
            TargetShowAdminUI(conn);
        }
    }

    [TargetRpc]
    // Server đã xác nhận admin → Client mở AdminPanel
    public void TargetShowAdminUI(NetworkConnection conn)
    {
        AdminToolkitUI.Mo();
    }
}
