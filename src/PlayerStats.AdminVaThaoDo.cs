using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet;
using MySql.Data.MySqlClient;
using Bayou;
using FishNet.Connection;
using TMPro;
using UnityEngine.UI;
using UnityEngine;

public partial class PlayerStats : NetworkBehaviour
{
    // =========================================================
    // LỆNH GỌI BẢNG ADMIN
    // =========================================================

    [ServerRpc]
    public void CmdAdminAddWealth(string targetName, int coinsToAdd, int diamondsToAdd, int levelToSet, int skillPointsToAdd, NetworkConnection conn = null)
    {
        // Any client can invoke a ServerRpc, so every admin command checks IsAdmin on the server
        // and does nothing unless it is positive.
        if (IsAdmin <= 0) return; 
        
        // An empty name targets the calling admin.
        PlayerStats targetPlayer = string.IsNullOrEmpty(targetName) ? this : FindPlayerByName(targetName);
        if (targetPlayer == null) return;

        // Zero or negative amounts are ignored. This command only adds coins and diamonds and
        // never subtracts them.
        if (coinsToAdd > 0) targetPlayer.coins.Value += coinsToAdd;
        if (diamondsToAdd > 0) targetPlayer.diamonds.Value += diamondsToAdd;
        
        if (levelToSet > 0) 
        {
            targetPlayer.currentLevel.Value = levelToSet;
            // Setting a level also resets max health to 100 and refills health to match.
            targetPlayer.maxHealth = 100f;
            targetPlayer.CurrentHealth = targetPlayer.maxHealth; 
        }

        // Cộng điểm kỹ năng
        if (skillPointsToAdd > 0)
        {
            targetPlayer.SkillPoints += skillPointsToAdd;
            // The skill snapshot is rebuilt and sent to the target's owner, not to the calling
            // admin.
            targetPlayer.serverSkillJson = targetPlayer.ChupBangKyNangServer();
            targetPlayer.TargetLoadSkillData(targetPlayer.Owner, targetPlayer.serverSkillJson);
        }
    }

    [TargetRpc]
    public void TargetAddSkillPoints(NetworkConnection conn, int amount)
    {
        SkillPoints += amount;
        Debug.Log($"[Admin] Đã được cộng thêm {amount} điểm kỹ năng.");
    }

    // Admin tự cấp vật phẩm cho chính mình.
    [ServerRpc]
    public void CmdAdminSpawnItem(string itemName, int amount, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;
        // Zero or negative amounts are rejected before any lookup.
        if (amount <= 0) return;

        // TÌM KIẾM BẰNG QUÉT ITEM.BIN TỪ SERVER (an toàn cho máy chủ không chứa Asset)
        ItemData item = FindItemByQueryOnServer(itemName);
        if (item == null)
        {
            TargetNotifyClient(conn, $"[Admin] Không tìm thấy vật phẩm nào khớp với '{itemName}'!");
            return;
        }

        // THẺ PET: cộng thẳng vào danh sách PET, đúng cách người chơi tự thu thẻ.
        // KHÔNG vào ba lô — vào ba lô thì không ai đeo được.
        if (item.LaThePet())
        {
            // TÔN TRỌNG HẠN NGẠCH như thu thẻ thường.
            int cap = PetCardMarket.TraoTheCoHanNgach(this, item, amount);
            // The return value is how many cards were actually granted. Zero covers both an
            // exhausted quota and a full bag.
            if (cap <= 0)
            {
                TargetNotifyClient(conn,
                    $"[Admin] Không cấp được '{item.itemName}' — hết hạn ngạch " +
                    $"({item.cardQuota} bản) hoặc ba lô đầy.");
                return;
            }
            Debug.Log($"[Admin] Cấp {cap} thẻ {item.itemName} cho {playerName.Value} " +
                      $"(đã trừ hạn ngạch, còn lại {PetCardMarket.ConLai(item)} bản).");
            return;
        }

        // KIỂM TRA CHỖ TRỐNG TRƯỚC — báo rõ còn chỗ cho bao nhiêu thay vì im lặng
        // nuốt phần vượt quá sức chứa.
        if (!ServerDuChoTrong(item, amount))
        {
            // This is only called to build the message. Nothing is added when the whole amount
            // does not fit.
            int duocCho = ServerChoTrongConLai(item, amount);
            TargetNotifyClient(conn,
                $"[Admin] Ba lô không đủ chỗ cho {amount} {item.itemName} " +
                $"(chỉ còn chỗ cho {duocCho}).");
            return;
        }

        // Only the count ServerAddItem reports as added is mirrored to the client backpack.
        int amountToGive = ServerAddItem(item, amount);

        if (amountToGive > 0)
        {
            TargetAddItemToBackpack(conn, item, amountToGive);
            Debug.Log($"[Admin] Đã thêm {amountToGive} {item.itemName} vào kho của {playerName.Value}.");
        }
        else
        {
            TargetNotifyClient(conn, "[Admin] Balo đầy, không thêm được vật phẩm!");
        }
    }

    // =========================================================
    // [ADMIN] QUÉT LẠI SỔ THẺ — thuốc chữa TỔNG QUÁT
    // =========================================================
    // Ép mọi người chơi đang online ghi kho xuống DB, rồi đối soát lại sổ cái thẻ.
    // Là lưới cuối cùng, không phải việc hàng ngày.
    [ServerRpc]
    public void CmdAdminQuetLaiSoThe(NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        // Ghi kho của người đang online xuống DB trước, để đối soát không đọc nhầm dữ liệu cũ.
        PlayerStats[] sống = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        int soGhi = 0;
        foreach (PlayerStats p in sống)
        {
            if (p == null) continue;
            if (string.IsNullOrEmpty(p.accountUsername)) continue;
            // Players with no account name are skipped. Every other online player is saved before
            // the reconciliation reads the database.
            p.SaveToDatabaseNow();
            soGhi++;
        }

        // The description is always sent to the admin. Only the zero-result case is also logged on
        // the server.
        int soThuLai = PetCardMarket.QuetLaiTuKho(out string moTa);
        TargetNotifyClient(conn, $"[Admin] Đã ép {soGhi} người online ghi kho. {moTa}");

        if (soThuLai == 0)
        {
            Debug.Log("[Admin] Đối soát sổ cái thẻ: không có gì lệch.");
        }
    }

    [ServerRpc]
    public void CmdAdminSetTime(int day, int month, int year, int hour, int minute, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        // With no TimeManager instance the command is a silent no-op.
        if (global::TimeManager.Instance != null)
        {
            // NGÀY TIẾP THEO: ngày/tháng/năm là 0/âm và giờ/phút âm.
            // Server tự chuyển sang ngày kế tiếp theo lịch của TimeManager.
            if (day <= 0 && month <= 0 && year <= 0 && hour < 0 && minute < 0)
            {
                global::TimeManager.Instance.AdminAdvanceToNextDay();
                return;
            }
            // Any other combination of values is forwarded unchanged to TimeManager.
            global::TimeManager.Instance.AdminSetTime(day, month, year, hour, minute);
        }
    }

    [ServerRpc]
    public void CmdAdminTimeSpace(int actionType, string targetName, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        switch (actionType)
        {
            case 1: // CƯỠNG CHẾ CÂY TRỒNG CHÍN NGAY
                // Only plots in the Planted state are changed. Their stage jumps to the last index
                // of the seed's growth stages.
                FarmPlot[] allPlots = FindObjectsOfType<FarmPlot>();
                foreach (FarmPlot plot in allPlots)
                {
                    if (plot.currentState.Value == FarmPlot.PlotState.Planted)
                    {
                        ItemData seed = plot.GetPlantedSeedData();
                        if (seed != null)
                        {
                            plot.currentStage.Value = seed.growthStages.Length - 1;
                        }
                    }
                }
                break;

            case 2: // DỊCH CHUYỂN TỚI NGƯỜI CHƠI
                PlayerStats target = FindPlayerByName(targetName);
                if (target == null)
                {
                    TargetNotifyClient(conn, $"[Admin] Không tìm thấy người chơi '{targetName}'!");
                    return;
                }
                AdminTeleportToPlayer(target);
                break;

            case 3: // ĐÁ NGƯỜI CHƠI RA KHỎI GAME
                PlayerStats targetKick = FindPlayerByName(targetName);
                // The owner connection must be valid. Otherwise the player is reported as not
                // online and nothing is done.
                if (targetKick != null && targetKick.Owner.IsValid)
                {
                    // Hủy phiên trước khi ngắt kết nối: nếu không, lần vào lại sẽ bị
                    // chặn "tài khoản đang trực tuyến".
                    AuthManager.HuyPhien(targetKick.accountUsername);
                    targetKick.Owner.Disconnect(true);
                    TargetNotifyClient(conn, $"[Admin] Đã đá '{targetName}' ra khỏi game (họ vào lại được ngay).");
                }
                else
                {
                    TargetNotifyClient(conn, $"[Admin] Không tìm thấy '{targetName}' đang online!");
                }
                break;
        }
    }

    [ServerRpc]
    public void CmdAdminSummonBoss(int which, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;

        // which: 1 = Boss Thế Giới, 2 = Boss mùa đông
        if (which == 1)
        {
            WorldBossManager mgr = WorldBossManager.Instance;
            if (mgr == null)
            {
                TargetNotifyClient(conn, "[Admin] Không tìm thấy WorldBossManager — scene chứa nó chưa được load trên Server.");
                return;
            }
            if (mgr.bossData == null)
            {
                TargetNotifyClient(conn, "[Admin] WorldBossManager chưa gán Boss Data!");
                return;
            }
            mgr.ForceRespawn(false);
            TargetNotifyClient(conn, "[Admin] Đã gọi Boss Thế Giới ra quảng trường.");
            return;
        }

        if (which == 2)
        {
            // Gọi qua WinterBossManager.AdminForceSpawn, để chính nó báo lý do nếu không gọi được.
            WinterBossManager winterBoss = WinterBossManager.Instance;
            if (winterBoss == null)
            {
                TargetNotifyClient(conn, "[Admin] Không tìm thấy WinterBossManager — scene chứa nó chưa được load trên Server.");
                return;
            }
            // Success and failure both send WinterBossManager's own message. Only the prefix
            // differs.
            bool ok = winterBoss.AdminForceSpawn(out string ketQua);
            TargetNotifyClient(conn, (ok ? "[Admin] " : "[Admin] Gọi thất bại: ") + ketQua);
            return;
        }

        TargetNotifyClient(conn, "[Admin] Mã boss không hợp lệ.");
    }

    // =========================================================
    // KHOÁ TÀI KHOẢN TỪ XA
    // =========================================================
    // Admin gõ tên nhân vật → ghi khoá cho tài khoản đó trong cơ sở dữ liệu.
    // 0 giờ (hoặc âm) = mở khoá.
    [ServerRpc]
    public void CmdAdminBanAccount(string charName, int hours, string reason, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;
        if (DatabaseManager.Instance == null) return;

        if (string.IsNullOrWhiteSpace(charName))
        {
            TargetNotifyClient(conn, "[Admin] Chưa nhập tên nhân vật cần khoá!");
            return;
        }

        // The ban applies to the account. The character name is resolved to its username first,
        // and the lookup uses the trimmed name.
        string target = DatabaseManager.Instance.GetUsernameByCharName(charName.Trim());
        if (string.IsNullOrEmpty(target))
        {
            TargetNotifyClient(conn, $"[Admin] Không tìm thấy nhân vật '{charName}' trong cơ sở dữ liệu!");
            return;
        }
        // The comparison ignores case, so an admin cannot ban their own account through a
        // differently cased name.
        if (string.Equals(target, accountUsername, System.StringComparison.OrdinalIgnoreCase))
        {
            TargetNotifyClient(conn, "[Admin] Bạn không thể tự khoá tài khoản của mình!");
            return;
        }

        // Hours of zero or less go through the same call and act as an unban, per the header
        // above.
        if (!DatabaseManager.Instance.SetAccountBan(target, hours, reason))
        {
            TargetNotifyClient(conn, "[Admin] Ghi khoá vào cơ sở dữ liệu thất bại!");
            return;
        }

        if (hours <= 0)
        {
            TargetNotifyClient(conn, $"[Admin] Đã MỞ KHOÁ cho '{charName}'.");
            return;
        }

        // Khoá rồi thì đá rớt ngay. Nhân vật đang ở trong game thì SAO LƯU trước,
        // không gây mất túi/stat của chính người vừa bị đá.
        PlayerStats p = FindPlayerByName(charName.Trim());
        // Kicking happens only for a ban, and only if the character is online. Save, session
        // removal, then disconnect, in that order.
        if (p != null && p.Owner.IsValid)
        {
            p.SaveToDatabaseNow();
            AuthManager.HuyPhien(p.accountUsername);
            p.Owner.Disconnect(true);
        }

        // 87600 hours is 3650 days, about ten years, so bans that long are shown as permanent.
        // This affects only the message text.
        string span = hours >= 87600 ? "VĨNH VIỄN" : $"{hours} giờ";
        TargetNotifyClient(conn, $"[Admin] Đã khoá '{charName}' ({target}) {span}."
            + (string.IsNullOrEmpty(reason) ? "" : $"\nLý do: {reason}"));
    }

    // Tra IP của một nhân vật: dùng khi nghi NHIỀU người cùng 1 IP, hoặc
    // 1 người đổi IP liên tục để né khoá. Đây là CÔNG CỤ, không phát hiện tự động.
    [ServerRpc]
    public void CmdAdminCheckIp(string charName, NetworkConnection conn = null)
    {
        if (IsAdmin <= 0) return;
        if (DatabaseManager.Instance == null) return;

        // A null name is treated as empty, which fails the lookup below.
        string target = DatabaseManager.Instance.GetUsernameByCharName((charName ?? "").Trim());
        if (string.IsNullOrEmpty(target))
        { TargetNotifyClient(conn, $"[Admin] Không tìm thấy nhân vật '{charName}'!"); return; }

        // 8 and 10 are passed as the sizes of the login history and the shared-IP list.
        var hist = DatabaseManager.Instance.GetLoginHistory(target, 8);
        var share = DatabaseManager.Instance.GetAccountsSharingIp(target, 10);

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"[Admin] Tra IP của '{charName}' ({target}):");
        sb.AppendLine("\n--- Lần đăng nhập gần đây ---");
        if (hist.Count == 0) sb.AppendLine("(chưa có dữ liệu)");
        else foreach (var h in hist) sb.AppendLine("  " + h);

        sb.AppendLine("\n--- Tài khoản khác dùng chung IP ---");
        if (share.Count == 0) sb.AppendLine("(không có)");
        else
        {
            foreach (var s in share) sb.AppendLine("  " + s);
            sb.AppendLine("\nLưu ý: 4G, quán net, cùng nhà đều dùng chung IP. "
                        + "Đây chỉ là manh mối, không phải bằng chứng.");
        }

        TargetNotifyClient(conn, sb.ToString());
        // The same report is also logged on the server.
        Debug.Log(sb.ToString());
    }

    [TargetRpc]
    void TargetTeleportAdmin(NetworkConnection conn, Vector3 pos)
    {
        // An enabled CharacterController overrides a direct transform move, so it is disabled
        // around the teleport and re-enabled afterwards.
        CharacterController cc = GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;
        transform.position = pos;
        if (cc != null) cc.enabled = true;
    }

    // =========================================================
    // LỆNH NỘI BỘ: Xuống đồ tự động (Không cần trỏ chuột)
    // =========================================================
    [ServerRpc]
    public void CmdUnequipItem(int slotIndex)
    {
        // Unequipping works on the server's inventory JSON. With none loaded, nothing happens.
        if (string.IsNullOrEmpty(serverInventoryJson)) return;
        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson);
        
        // Only slots 0–4 exist. Other indexes and unparsable data are ignored.
        if (data == null || data.equippedItems == null || slotIndex < 0 || slotIndex >= 5)
            return;

        string itemToUnequip = data.equippedItems[slotIndex];
        if (string.IsNullOrEmpty(itemToUnequip)) return;

        data.equippedItems[slotIndex] = ""; 

        // Trả đồ vào balo kèm dữ liệu riêng của món đồ (chỉ số đã rèn, sao đánh thức),
        // để tháo ra rồi lấy lại vẫn còn y nguyên.
        InventoryItemData tukho = null;
        // If the per-slot data array is missing or shorter than the slot index, the item returns
        // to the bag with null data.
        if (data.equippedItemsData != null && slotIndex < data.equippedItemsData.Length)
        {
            tukho = data.equippedItemsData[slotIndex];
            data.equippedItemsData[slotIndex] = null;
        }
        ReturnEquipmentToBag(data, itemToUnequip, tukho);

        // The order matters: serialize first, then recalculate stats from that JSON, push it to
        // the owner, and save.
        serverInventoryJson = JsonUtility.ToJson(data);
        RecalculateEquipmentStats(serverInventoryJson);

        TargetLoadInventory(Owner, serverInventoryJson);
        
        // Lưu ngay xuống Database để chống Lag / Rollback
        SaveToDatabase();

        // Nếu tháo ô Pet, ta phải ép Server tắt Pet ngay lập tức
        if (slotIndex == 4)
        {
            PlayerPetManager pm = GetComponent<PlayerPetManager>();
            if (pm != null) pm.UnequipPetServer();
        }
        
        // Slots map to synced cosmetic ids as 0 title, 1 wing, 2 aura, 3 outfit, 4 special. The id
        // is cleared so other clients stop showing it.
        if (slotIndex == 0) equippedTitleId.Value = "";
        if (slotIndex == 1) equippedWingId.Value = "";
        if (slotIndex == 2) equippedAuraId.Value = "";
        if (slotIndex == 3) equippedOutfitId.Value = "";
        if (slotIndex == 4) equippedSpecialId.Value = "";
    }
}
