/*
 * Runs server-side player state: it loads a stored account into synced fields and companion
 * components, tracks per-day minigame counters, decays crime points each game day, opens gift
 * boxes into the inventory, and writes everything back to the database. InitFromDatabase is the
 * entry point after login. OnStartServer subscribes the day and hour handlers, and OnStopServer
 * removes them and then saves at once. Minigame counters live as JSON in minigameDataRaw. Each
 * mutator first calls CheckMinigameReset, then re-parses, changes and re-serializes that JSON, and
 * pushes it to DatabaseManager. Ordinary saves are batched through the duLieuBan flag, while
 * quitting and stopping force an immediate write.
 */
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using TMPro;
using FishNet.Object.Synchronizing;
using System.Linq;
using System;

public partial class PlayerStats : NetworkBehaviour
{
    /// <summary>
    /// Scans every loaded PlayerStats on each call, so the cost grows with the number of players.
    /// The username must match accountUsername exactly, case included. A null or empty name returns
    /// false before any search.
    /// </summary>
    public static bool IsPlayerOnline(string username)
    {
        if (string.IsNullOrEmpty(username)) return false;
        // Sort order is irrelevant here because only the existence of a match is checked.
        PlayerStats[] allStats = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        foreach (var ps in allStats)
        {
            if (ps != null && ps.accountUsername == username)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Xử lý khi mở Giftbox (Hột ngẫu nhiên). Tạo 1, 2 hoặc 3 vật phẩm dựa trên tỷ lệ 
    /// và thêm thẳng vào túi đồ mà KHÔNG cho người chơi bốc bài ngẫu nhiên (reroll).
    /// </summary>
    private void GiveGiftBoxRewards(ItemData itemData, NetworkConnection conn)
    {
        // If any guard fails the method returns silently, with no client notification and no
        // rolls.
        if (itemData == null || !itemData.isGiftBox || itemData.possibleRewards == null || itemData.possibleRewards.Count == 0) return;

        int rolls = 0;
        float[] rates = new float[] { itemData.tiLeLan1, itemData.tiLeLan2, itemData.tiLeLan3 };
        
        // The three rates are tested in order and the loop stops at the first miss, so the roll
        // count is 0 to 3. For example, passing tiLeLan1 and failing tiLeLan2 gives rolls = 1, and
        // tiLeLan3 is never tested.
        for (int i = 0; i < rates.Length; i++)
        {
            if (!DaKham.ThuTiLe(this, rates[i])) break; // Truot lan nay thi dung lai
            rolls++;
        }

        // Zero rolls ends the method after a notice, before any reward list or inventory work.
        if (rolls == 0)
        {
            TargetNotifyClient(conn, "Mở " + itemData.itemName + "… bên trong trống rỗng! Chúc bạn may mắn lần sau.");
            return;
        }

        // rolledItemNames and rolledAmounts are parallel lists with one entry per distinct
        // itemName. rolledDisplayNames keeps one entry per roll, duplicates included, for the
        // client display.
        List<string> rolledItemNames = new List<string>();
        List<int> rolledAmounts = new List<int>();
        List<string> rolledDisplayNames = new List<string>(); // Tên phần thưởng đã roll để hiển thị

        // Tiến hành Roll theo số lần (mỗi lần roll là chọn ngẫu nhiên theo trọng số của tất cả phần thưởng)
        for (int i = 0; i < rolls; i++)
        {
            // Weighted pick: rand lies in 0 to 100, and dropChance values are summed in list order
            // until the running total reaches rand. For example, with chances 30, 50, 20 and rand
            // 65, cum goes 30 (miss), then 80 (hit), so the second reward is chosen.
            float rand = UnityEngine.Random.Range(0f, 100f);
            float cum = 0f;
            ItemData chosen = null;
            int chosenAmount = 1; // Số lượng của phần thưởng đã roll (GiftReward.SoLuongThat)
            
            foreach (GiftReward r in itemData.possibleRewards)
            {
                cum += r.dropChance;
                if (rand <= cum)
                {
                    chosen = r.item;
                    chosenAmount = r.SoLuongThat;
                    break;
                }
            }
            
            // Dự phòng nếu vật phẩm không trúng do lỗi phần trăm tỷ lệ
            if (chosen == null)
            {
                // The fallback is a uniform pick that ignores dropChance.
                GiftReward pick = itemData.possibleRewards[UnityEngine.Random.Range(0, itemData.possibleRewards.Count)];
                chosen = pick.item;
                chosenAmount = pick.SoLuongThat;
            }

            // If the fallback also yields a null item, that roll adds nothing to any list.
            if (chosen != null)
            {
                rolledDisplayNames.Add(chosen.itemName); // Luôn ghi nhận — kể cả không nhận được
                // Merging duplicates: rolls of A×2 and then A×3 leave a single A entry with amount
                // 5.
                int existingRolledIndex = rolledItemNames.IndexOf(chosen.itemName);
                if (existingRolledIndex != -1)
                {
                    rolledAmounts[existingRolledIndex] += chosenAmount;
                }
                else
                {
                    rolledItemNames.Add(chosen.itemName);
                    rolledAmounts.Add(chosenAmount);
                }
            }
        }

        // Gửi kết quả cho client hiển thị
        TargetShowGiftBoxRewards(conn, itemData.itemName, rolledDisplayNames.ToArray());

        // Grant phase: each merged name is resolved again through ItemData.FindItem, and a name
        // that resolves to null is skipped.
        var equipmentBacklog = new List<KeyValuePair<ItemData, int>>();
        for (int i = 0; i < rolledItemNames.Count; i++)
        {
            ItemData chosen = ItemData.FindItem(rolledItemNames[i]);
            if (chosen == null) continue;

            // Pet cards go to PetCardMarket.TraoTheCoHanNgach with the whole merged amount and
            // never reach ServerAddItem.
            if (chosen.LaThePet())
            {
                PetCardMarket.TraoTheCoHanNgach(this, chosen, rolledAmounts[i]);
                continue;
            }

            // Trang bị được gom lại để nhét vào ba lô với chỉ số ngẫu nhiên
            if (chosen.type == ItemData.ItemType.Equipment)
            {
                // Equipment is deferred so all pieces go into one parsed inventory snapshot, which
                // is then saved once.
                equipmentBacklog.Add(new KeyValuePair<ItemData, int>(chosen, rolledAmounts[i]));
                continue;
            }

            // Thường → nhận ngay
            int added = ServerAddItem(chosen, rolledAmounts[i]);
            // Only a positive added count is sent to the client, so the backpack update mirrors
            // what the server actually stored.
            if (added > 0) TargetAddItemToBackpack(conn, chosen, added);
        }

        if (equipmentBacklog.Count > 0)
        {
            // The inventory is parsed once, every equipment unit is inserted into it, and
            // SaveAndPushInventory then writes and sends it a single time.
            InventorySaveData invGift = ParseServerInventory();
            int fullCount = 0;
            foreach (KeyValuePair<ItemData, int> pair in equipmentBacklog)
            {
                // One template entry with amount 1 and useRandomStatsOnly is reused for every
                // unit. Its itemName falls back to the asset name when itemName is empty.
                InventoryItemData gift = new InventoryItemData
                {
                    itemName = string.IsNullOrEmpty(pair.Key.itemName) ? pair.Key.name : pair.Key.itemName,
                    amount = 1,
                    useRandomStatsOnly = true
                };
                // Each unit is inserted separately. For example, amount 3 where the last two
                // inserts return 0 or less gives fullCount = 2.
                for (int j = 0; j < pair.Value; j++)
                {
                    if (ServerNhetVaoBaLo(invGift, gift, 1) <= 0) fullCount++;
                }
            }
            // This save runs even when every insert failed.
            SaveAndPushInventory(invGift);
            if (fullCount > 0)
                TargetNotifyClient(conn, $"Ba lô đầy — {fullCount} trang bị không nhận được!");
        }
    }

    /// <summary>
    /// Has a private setter, so it changes only inside PlayerStats; InitFromDatabase copies the
    /// stored value here.
    /// </summary>
    public int IsAdmin { get; private set; }

    /// <summary>
    /// Order inside this method matters: level and xpToNextLevel are set before CurrentXP, and
    /// equipment stats are recalculated from invJson before CurrentHealth is assigned. Crime decay
    /// runs before the imprisonment check. Component loaders each sit in their own try, so one
    /// failure is logged and the rest still load. Calls outside a try (the eight login hooks and
    /// the pet manager) propagate exceptions and stop everything after them.
    /// </summary>
    public void InitFromDatabase(string username, int isAdmin, string charName, int level, float currentXP, float currentHealth, int coins, int diamonds, string invJson, string deliveryJson, string mailJson, string cookingJson, string miningJson, string skillJson, string petsJson, string minigameJson, int crimePointsVal = 0, int crimeNgayVal = -1)
    {
        accountUsername = username;
        IsAdmin = isAdmin;
        playerName.Value = charName;
        currentLevel.Value = level;
        xpToNextLevel = CalculateXPToNextLevel(level);
        CurrentXP = currentXP;
        this.coins.Value = coins;
        this.diamonds.Value = diamonds;
        // A negative stored crime value is clamped to 0.
        crimePoints.Value = Mathf.Max(0, crimePointsVal);
        serverInventoryJson = invJson;
        RecalculateEquipmentStats(invJson);
        // Offline decay leaves points at or above maxCrimePoints unchanged. Such a player is
        // therefore flagged below. This code never clears the flag.
        TruBuToiAcNgayOffline(crimeNgayVal);
        if (crimePoints.Value >= maxCrimePoints)
        {
            isImprisoned.Value = true;
        }
        CurrentHealth = currentHealth;

        // Nạp ngoại trang đang mặc
        if (!string.IsNullOrEmpty(invJson))
        {
            try
            {
                // equippedItems slots map by index: 0 title, 1 wing, 2 aura, 3 outfit, 4 special.
                // A shorter array leaves the remaining ids untouched, and null slots become empty
                // strings. A parse failure only logs, and login continues.
                InventorySaveData inv = JsonUtility.FromJson<InventorySaveData>(invJson);
                if (inv != null && inv.equippedItems != null)
                {
                    if (inv.equippedItems.Length != 0) equippedTitleId.Value = inv.equippedItems[0] ?? "";
                    if (inv.equippedItems.Length > 1) equippedWingId.Value = inv.equippedItems[1] ?? "";
                    if (inv.equippedItems.Length > 2) equippedAuraId.Value = inv.equippedItems[2] ?? "";
                    if (inv.equippedItems.Length > 3) equippedOutfitId.Value = inv.equippedItems[3] ?? "";
                    if (inv.equippedItems.Length > 4) equippedSpecialId.Value = inv.equippedItems[4] ?? "";
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[InitFromDatabase] Lỗi đọc ngoại trang: " + ex.Message);
            }
        }

        // The inventory is sent only when the owner connection is valid.
        if (Owner.IsValid)
        {
            TargetLoadInventory(Owner, invJson);
        }
        ServerRemoveExpiredEquipment();
        ServerSuaOTrangBiSai();
        ServerDonMonKhongTonTai();

        // Each optional component is fetched and skipped when absent; its loader runs inside its
        // own try so one failure cannot block the next.
        PlayerQuestManager questManager = GetComponent<PlayerQuestManager>();
        if (questManager != null)
        {
            try { questManager.LoadQuestData(deliveryJson); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp quest: " + ex.Message); }
        }

        PlayerMailbox mailbox = GetComponent<PlayerMailbox>();
        if (mailbox != null)
        {
            try { mailbox.LoadMailboxFromJson(mailJson); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp mailbox: " + ex.Message); }
        }

        PlayerFam fam = GetComponent<PlayerFam>();
        if (fam != null)
        {
            try { fam.ServerLoadFam(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp fam: " + ex.Message); }
        }

        PlayerDigging digging = GetComponent<PlayerDigging>();
        if (digging != null)
        {
            try { digging.ServerNapDuLieuDao(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp dữ liệu đào: " + ex.Message); }
        }

        PlayerClone clone = GetComponent<PlayerClone>();
        if (clone != null)
        {
            try { clone.ServerNapPhanThan(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp phân thân: " + ex.Message); }
        }

        try
        {
            if (DatabaseManager.Instance != null)
            {
                NapThuocTuCsdl(DatabaseManager.Instance.DocThuoc(accountUsername));
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[PlayerStats] Lỗi nạp thuốc: " + ex.Message);
        }

        PlayerLoginReward loginReward = GetComponent<PlayerLoginReward>();
        if (loginReward != null)
        {
            try { loginReward.ServerNapDiemDanh(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp điểm danh: " + ex.Message); }
        }

        PlayerChest chest = GetComponent<PlayerChest>();
        if (chest != null)
        {
            try { chest.ServerNapRuong(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp rương: " + ex.Message); }
        }

        // These eight calls are not wrapped, so an exception from any of them stops the rest of
        // InitFromDatabase.
        SkKhiDangNhap();
        HoaKhiDangNhap();
        GtKhiDangNhap();
        TcKhiDangNhap();
        GsKhiDangNhap();
        HwKhiDangNhap();
        TtKhiDangNhap();
        CkKhiDangNhap();

        try { ServerNapThanhTuu(); }
        catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp sổ thành tựu: " + ex.Message); }

        try { ServerNapHuongDan(); }
        catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp hướng dẫn: " + ex.Message); }

        try { ServerNapNhiemVuChinh(); }
        catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp nhiệm vụ chính: " + ex.Message); }

        try
        {
            TeencodeServer.KhiDangNhap(this);
            DatKyNiemServer.KhiDangNhap(this);
        }
        catch (Exception ex)
        {
            Debug.LogError("[PlayerStats] Lỗi nạp Teencode/Đất Kỷ Niệm: " + ex.Message);
        }

        try { KetDuyenServer.KhiDangNhap(this); }
        catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp Kết Duyên: " + ex.Message); }

        PlayerSurvival survival = GetComponent<PlayerSurvival>();
        if (survival != null)
        {
            try { survival.ServerGhiDanh(); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi ghi danh Sương Quên: " + ex.Message); }
        }

        PlayerCookingManager cooking = GetComponent<PlayerCookingManager>();
        if (cooking != null)
        {
            try { cooking.LoadCookingData(cookingJson); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp cooking: " + ex.Message); }
        }

        PlayerRefineryMachine refinery = GetComponent<PlayerRefineryMachine>();
        if (refinery != null)
        {
            try { refinery.LoadRefineryFromJson(miningJson); }
            catch (Exception ex) { Debug.LogError("[PlayerStats] Lỗi nạp refinery: " + ex.Message); }
        }

        SkillManager skillManager = GetComponent<SkillManager>();
        if (skillManager != null)
        {
            try
            {
                skillManager.LoadSkillData(skillJson);
                // The flag is set only after LoadSkillData succeeds. GhiXuongCsdl reads it to
                // choose between a live server snapshot and serverSkillJson.
                daNapKyNangTrenServer = true;
                TargetLoadSkillData(Owner, skillJson);
            }
            catch (Exception ex)
            {
                Debug.LogError("[PlayerStats] Lỗi nạp skill: " + ex.Message);
            }
        }

        PlayerPetManager petManager = GetComponent<PlayerPetManager>();
        if (petManager != null)
        {
            // Not wrapped in try: an exception here skips the minigame reset and everything after
            // it.
            petManager.LoadData(petsJson);
            petManager.ServerCleanupOrphanPets();
        }

        // The raw JSON is assigned first so CheckMinigameReset can reset and persist stale
        // counters at login.
        minigameDataRaw.Value = minigameJson;
        CheckMinigameReset();
        ServerTangDoBot();
        if (Owner.IsValid)
        {
            TargetBatChuNoi(Owner);
        }
    }

    private void CheckMinigameReset()
    {
        // Server only. Today's date comes from the local machine clock as a yyyy-MM-dd string. If
        // parsing fails, the default data is kept, and it is reset only when its date differs from
        // today.
        if (!IsServerInitialized) return;

        string today = DateTime.Now.ToString("yyyy-MM-dd");
        GameSave.MinigameSaveData data = new GameSave.MinigameSaveData();
        bool changed = false;
        if (!string.IsNullOrEmpty(minigameDataRaw.Value))
        {
            try { data = JsonUtility.FromJson<GameSave.MinigameSaveData>(minigameDataRaw.Value); }
            catch { }
        }

        // Sang ngày mới thì reset lượt chơi và số vàng đã thắng
        if (data.lastPlayDate != today)
        {
            data.lastPlayDate = today;
            // Six counters, one per game id 0 to 5, match the bounds used by
            // IncrementGameAttempts.
            data.playCounts = new int[6];
            data.pvpGoldWonToday = 0L;
            data.soulGoldWonToday = 0L;
            changed = true;
        }

        // A same-day call leaves changed false, so it triggers no sync or database write.
        if (changed)
        {
            string json = JsonUtility.ToJson(data);
            minigameDataRaw.Value = json;
            if (DatabaseManager.Instance != null)
            {
                DatabaseManager.Instance.UpdateMinigameData(accountUsername, json);
            }
        }
    }

    public int GetGameAttempts(int gameId)
    {
        // Read-only, with no server check, and it never resets. It returns 0 for empty data, parse
        // errors, a stored date that is not today, a null playCounts (the exception is caught) or
        // an id outside the array.
        if (string.IsNullOrEmpty(minigameDataRaw.Value)) return 0;
        try
        {
            GameSave.MinigameSaveData data = JsonUtility.FromJson<GameSave.MinigameSaveData>(minigameDataRaw.Value);
            if (data.lastPlayDate != DateTime.Now.ToString("yyyy-MM-dd")) return 0;
            if (gameId >= 0 && gameId < data.playCounts.Length)
            {
                return data.playCounts[gameId];
            }
        }
        catch { }
        return 0;
    }

    public void IncrementGameAttempts(int gameId)
    {
        if (!IsServerInitialized) return;

        // The reset runs first so the increment lands on today's counters rather than yesterday's.
        CheckMinigameReset();
        GameSave.MinigameSaveData data = new GameSave.MinigameSaveData();
        if (!string.IsNullOrEmpty(minigameDataRaw.Value))
        {
            try { data = JsonUtility.FromJson<GameSave.MinigameSaveData>(minigameDataRaw.Value); }
            catch { }
        }
        if (string.IsNullOrEmpty(data.lastPlayDate))
        {
            data.lastPlayDate = DateTime.Now.ToString("yyyy-MM-dd");
        }
        // A missing or short array is replaced with six zeros, which discards any counts it held.
        if (data.playCounts == null || data.playCounts.Length < 6)
        {
            data.playCounts = new int[6];
        }
        // An id outside 0 to 5 changes nothing and saves nothing.
        if (gameId >= 0 && gameId < 6)
        {
            data.playCounts[gameId]++;
            string json = JsonUtility.ToJson(data);
            minigameDataRaw.Value = json;
            if (DatabaseManager.Instance != null)
            {
                DatabaseManager.Instance.UpdateMinigameData(accountUsername, json);
            }
        }
    }

    /// <summary>
    /// Parses with a fallback and guarantees a six-slot array. Unlike CheckMinigameReset, it never
    /// touches lastPlayDate.
    /// </summary>
    private GameSave.MinigameSaveData LoadMinigameData()
    {
        GameSave.MinigameSaveData data = new GameSave.MinigameSaveData();
        if (!string.IsNullOrEmpty(minigameDataRaw.Value))
        {
            try { data = JsonUtility.FromJson<GameSave.MinigameSaveData>(minigameDataRaw.Value); }
            catch { data = new GameSave.MinigameSaveData(); }
        }
        if (data.playCounts == null || data.playCounts.Length < 6)
        {
            data.playCounts = new int[6];
        }
        return data;
    }

    public long GetSoulGoldWonToday()
    {
        // Off the server this returns 0, so GetSoulGoldRemainingToday then reports the full
        // 100000.
        if (!IsServerInitialized) return 0L;
        CheckMinigameReset();
        return LoadMinigameData().soulGoldWonToday;
    }

    public long GetSoulGoldRemainingToday()
    {
        // Worked values: 30000 won leaves 70000; 120000 won leaves 0, because the result is
        // floored.
        return Math.Max(0L, 100000L - GetSoulGoldWonToday());
    }

    public void AddSoulGoldWon(long amount)
    {
        // Amounts of zero or less are ignored without a write.
        if (!IsServerInitialized || amount <= 0L) return;

        CheckMinigameReset();
        GameSave.MinigameSaveData data = LoadMinigameData();
        if (string.IsNullOrEmpty(data.lastPlayDate))
        {
            data.lastPlayDate = DateTime.Now.ToString("yyyy-MM-dd");
        }
        data.soulGoldWonToday += amount;
        string json = JsonUtility.ToJson(data);
        minigameDataRaw.Value = json;
        if (DatabaseManager.Instance != null)
        {
            DatabaseManager.Instance.UpdateMinigameData(accountUsername, json);
        }
    }

    /// <summary>
    /// Extra plays are granted by lowering each game's used count, floored at 0. For example, a
    /// count of 4 with bonus 3 becomes 1, while a count of 2 becomes 0 and the surplus is lost. If
    /// playCounts is null, nothing is saved and no notice is sent.
    /// </summary>
    public void AddBonusMinigamePlays(int bonusPlays)
    {
        if (!IsServerInitialized) return;

        CheckMinigameReset();
        GameSave.MinigameSaveData data = new GameSave.MinigameSaveData();
        if (!string.IsNullOrEmpty(minigameDataRaw.Value))
        {
            try { data = JsonUtility.FromJson<GameSave.MinigameSaveData>(minigameDataRaw.Value); }
            catch { }
        }
        if (data.playCounts != null)
        {
            for (int i = 0; i < data.playCounts.Length; i++)
            {
                data.playCounts[i] = Mathf.Max(0, data.playCounts[i] - bonusPlays);
            }
            string json = JsonUtility.ToJson(data);
            minigameDataRaw.Value = json;
            if (DatabaseManager.Instance != null)
            {
                DatabaseManager.Instance.UpdateMinigameData(accountUsername, json);
            }
            TargetNotifyClient(Owner, string.Format("🎁 Bạn được Trưởng Nông Trại ân xá! Nhận thêm {0} lượt chơi mỗi Minigame!", bonusPlays));
            Debug.Log(string.Format("[PlayerStats] Đã thêm {0} lượt minigame cho {1}", bonusPlays, playerName.Value));
        }
    }

    /// <summary>
    /// Client-side inventory load. Without an InventoryManager, only a warning is logged and
    /// equipment stats are not recalculated.
    /// </summary>
    private void ApDungNapKho(string invJson)
    {
        if (InventoryManager.Instance != null)
        {
            InventoryManager.Instance.LoadInventoryFromJson(invJson);
            RecalculateEquipmentStats(invJson);
            return;
        }
        Debug.LogWarning("[PlayerStats Client] Không tìm thấy InventoryManager để nạp rương đồ.");
    }

    /// <summary>
    /// Batches writes: the first call marks the data dirty and fixes the deadline. Later calls
    /// while dirty do not push the deadline back, so the write comes GIAY_GOM_GHI seconds after the
    /// first change. GhiTheoNhipGom performs that batched write.
    /// </summary>
    public void SaveToDatabase()
    {
        if (!IsServerInitialized) return;
        if (string.IsNullOrEmpty(accountUsername)) return;

        // Gom các lần lưu lại, ghi xuống CSDL sau 2.5 giây
        if (!duLieuBan)
        {
            duLieuBan = true;
            hanGhiKeTiep = Time.time + GIAY_GOM_GHI;
        }
    }

    public void SaveToDatabaseNow()
    {
        GhiXuongCsdl(true);
    }

    private void GhiTheoNhipGom()
    {
        GhiXuongCsdl(false);
    }

    /// <summary>
    /// ngay selects SavePlayerDataNgay over SavePlayerData with identical arguments, and it is also
    /// passed to LuuThanhTuu.
    /// </summary>
    private void GhiXuongCsdl(bool ngay)
    {
        // The dirty flag is cleared before the early returns, so a missing username or
        // DatabaseManager drops the pending batch.
        duLieuBan = false;
        if (string.IsNullOrEmpty(accountUsername)) return;

        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[PlayerStats] DatabaseManager.Instance bị null! Không thể lưu dữ liệu.");
            return;
        }

        // The server copy of the inventory wins; InventoryManager is consulted only when that copy
        // is empty.
        string invJson = serverInventoryJson;
        if (string.IsNullOrEmpty(invJson) && InventoryManager.Instance != null)
        {
            invJson = InventoryManager.Instance.GetInventoryJson();
        }

        // An absent component saves an empty string for its section. Pets default to "{}" instead.
        string questJson = "";
        PlayerQuestManager questManager = GetComponent<PlayerQuestManager>();
        if (questManager != null) questJson = questManager.SaveQuestData();

        string mailJson = "";
        PlayerMailbox mailbox = GetComponent<PlayerMailbox>();
        if (mailbox != null) mailJson = mailbox.SaveMailboxToJson();

        string cookingJson = "";
        PlayerCookingManager cooking = GetComponent<PlayerCookingManager>();
        if (cooking != null) cookingJson = cooking.SaveCookingData();

        string miningJson = "";
        PlayerRefineryMachine refinery = GetComponent<PlayerRefineryMachine>();
        if (refinery != null) miningJson = refinery.SaveRefineryToJson();

        string skillJson;
        // A snapshot that comes back empty falls back to serverSkillJson.
        if (daNapKyNangTrenServer)
        {
            skillJson = ChupBangKyNangServer();
            if (string.IsNullOrEmpty(skillJson)) skillJson = serverSkillJson;
        }
        else
        {
            skillJson = serverSkillJson;
        }

        string petsJson = "{}";
        PlayerPetManager petManager = GetComponent<PlayerPetManager>();
        if (petManager != null) petsJson = petManager.SaveData();

        if (ngay)
        {
            DatabaseManager.Instance.SavePlayerDataNgay(accountUsername, currentLevel.Value, CurrentXP, CurrentHealth, coins.Value, diamonds.Value, invJson, questJson, mailJson, cookingJson, miningJson, skillJson, petsJson, crimePoints.Value, MaNgayToiAc());
        }
        else
        {
            DatabaseManager.Instance.SavePlayerData(accountUsername, currentLevel.Value, CurrentXP, CurrentHealth, coins.Value, diamonds.Value, invJson, questJson, mailJson, cookingJson, miningJson, skillJson, petsJson, crimePoints.Value, MaNgayToiAc());
        }

        // Achievements are saved after the main record. A failure here is logged and the main save
        // still stands.
        try
        {
            LuuThanhTuu(ngay);
        }
        catch (Exception ex)
        {
            Debug.LogError("[PlayerStats] Lỗi lưu sổ thành tựu: " + ex.Message);
        }

        Debug.Log(string.Format("[PlayerStats Server] Đã tự động lưu dữ liệu nhân vật cho tài khoản '{0}' (Cấp: {1}, XP: {2}, Máu: {3}, Xu: {4}, Kim cương: {5}, Tội ác: {6}).",
            accountUsername, currentLevel.Value, CurrentXP, CurrentHealth, coins.Value, diamonds.Value, crimePoints.Value));
    }

    /// <summary>
    /// These are static events, so the instance stays subscribed until OnStopServer removes both
    /// handlers.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        global::TimeManager.OnDayChanged += HandleDayChanged;
        global::TimeManager.OnHourChanged += HandleHourChanged;
        DaKhamServer.DangKy(this);
    }

    /// <summary>
    /// Converts the 1-based year, month and day into a 0-based absolute day. For example, year 2,
    /// month 1, day 3 gives (1·THANG_MOI_NAM + 0)·NGAY_MOI_THANG + 2. It returns -1 without a
    /// TimeManager.
    /// </summary>
    public static int NgayGameTuyetDoi()
    {
        global::TimeManager timeManager = global::TimeManager.Instance;
        if (timeManager == null) return -1;
        return ((timeManager.currentYear.Value - 1) * global::TimeManager.THANG_MOI_NAM + (timeManager.currentMonth.Value - 1)) * global::TimeManager.NGAY_MOI_THANG + (timeManager.currentDay.Value - 1);
    }

    // Mã ngày lưu CSDL: ngày game * 2 + (đã phạm tội trong ngày ? 1 : 0)
    private int MaNgayToiAc()
    {
        // Worked value: day 10 with a crime gives 21, and without one gives 20. An unknown day
        // yields -1, which TruBuToiAcNgayOffline treats as no data.
        int day = NgayGameTuyetDoi();
        if (day >= 0)
        {
            return day * 2 + (committedCrimeThisDay ? 1 : 0);
        }
        return -1;
    }

    /// <summary>
    /// Decodes the saved code, for example 21 into savedDay 10 with a crime. The same day only
    /// restores the flag. A saved day in the future, or points at 0 or at the maximum, changes
    /// nothing.
    /// </summary>
    private void TruBuToiAcNgayOffline(int crimeNgayVal)
    {
        int today = NgayGameTuyetDoi();
        if (crimeNgayVal < 0 || today < 0) return;

        int savedDay = crimeNgayVal >> 1;
        bool crimedThatDay = (crimeNgayVal & 1) == 1;
        int daysPassed = today - savedDay;
        if (daysPassed == 0)
        {
            committedCrimeThisDay = crimedThatDay;
            return;
        }
        if (daysPassed < 0) return;

        committedCrimeThisDay = false;
        if (crimePoints.Value <= 0) return;
        if (crimePoints.Value >= maxCrimePoints) return;

        // The crime day itself does not count. For example, 3 days passed with a crime on the
        // saved day gives 2 clean days, which is 10 points. The extra reduction, however, applies
        // to all 3 days.
        int cleanDays = daysPassed - (crimedThatDay ? 1 : 0);
        int reduction = 5 * Mathf.Max(0, cleanDays);
        if (DaKham.Co(this, DaDacBiet.ThanhTay))
        {
            reduction += Mathf.Max(0, DaKhamConfig.Lay().thanhTayGiamMoiNgay) * daysPassed;
        }
        if (reduction <= 0) return;

        int before = crimePoints.Value;
        crimePoints.Value = Mathf.Max(0, crimePoints.Value - reduction);
        Debug.Log(string.Format("[CrimeSystem] {0}: offline {1} ngày game → điểm tội ác {2} → {3}.", playerName.Value, daysPassed, before, crimePoints.Value));
    }

    /// <summary>
    /// Order: expired equipment is removed first. Then 5 points decay only if there was no crime
    /// today and the player is not imprisoned. The daily flag is then cleared, and the extra
    /// reduction applies under the same imprisonment condition.
    /// </summary>
    private void HandleDayChanged(int day)
    {
        if (!IsServerInitialized) return;

        ServerRemoveExpiredEquipment();
        if (!committedCrimeThisDay && crimePoints.Value > 0 && !isImprisoned.Value)
        {
            crimePoints.Value = Mathf.Max(0, crimePoints.Value - 5);
            Debug.Log(string.Format("[CrimeSystem] {0} điểm tội ác giảm 5 (sang ngày mới). Hiện tại: {1}", playerName.Value, crimePoints.Value));
        }
        committedCrimeThisDay = false;

        if (DaKham.Co(this, DaDacBiet.ThanhTay) && crimePoints.Value > 0 && !isImprisoned.Value)
        {
            int extra = Mathf.Max(0, DaKhamConfig.Lay().thanhTayGiamMoiNgay);
            crimePoints.Value = Mathf.Max(0, crimePoints.Value - extra);
        }

        SkillManager skillManager = GetComponent<SkillManager>();
        if (skillManager != null)
        {
            SkillManager.Skill skill = skillManager.GetSkill("TrueFarmer");
            // GetTotalEffect is used as a probability against Random.value in 0 to 1. For example,
            // 0.3 gives a 30% chance of full health, and 1 or more always triggers.
            if (skill != null && skill.GetTotalEffect() > 0f && UnityEngine.Random.value <= skill.GetTotalEffect())
            {
                CurrentHealth = maxHealth;
                Debug.Log(string.Format("<color=green>[Skill] Kỹ năng Nông Dân Chính Hiệu kích hoạt! Hồi đầy máu (Ngày {0}).</color>", day));
            }
        }
    }

    private void HandleHourChanged(int hour)
    {
        if (!IsServerInitialized) return;

        // Equipment regen and the potion bonus add together as a fraction of maxHealth. For
        // example, 0.02 plus 0.03 heals 5% per game hour.
        float regenPercent = equipmentHealthRegenPercent + ThuocManh(LoaiThuoc.HoiMau);
        if (regenPercent > 0f && CurrentHealth < maxHealth)
        {
            float amount = maxHealth * regenPercent;
            Heal(amount);
        }
    }

    /// <summary>
    /// Each cleanup group has its own try, and a throw skips only the rest of its group; for
    /// example, a throw from TeencodeServer skips DatKyNiemServer and ODatMang. The immediate save
    /// then runs whether or not data was dirty.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnDayChanged -= HandleDayChanged;
        global::TimeManager.OnHourChanged -= HandleHourChanged;
        DaKhamServer.Huy(this);
        try
        {
            KetDuyenServer.KhiRoiGame(this);
        }
        catch (Exception ex)
        {
            Debug.LogError("[PlayerStats] Kết Duyên khi thoát: " + ex.Message);
        }
        try
        {
            TeencodeServer.KhiRoiGame(this);
            DatKyNiemServer.KhiRoiGame(this);
            ODatMang.KhiRoiGame(this);
        }
        catch (Exception ex)
        {
            Debug.LogError("[PlayerStats] Teencode/Đất Kỷ Niệm khi thoát: " + ex.Message);
        }
        SaveToDatabaseNow();
    }

    private void OnApplicationQuit()
    {
        // Only a pending batch is written on quit.
        if (duLieuBan)
        {
            SaveToDatabaseNow();
        }
    }

    public event Action<int> OnPrisonTimerUpdated;

    /// <summary>
    /// Every call loads all ItemData from each folder in THU_MUC_VAT_PHAM. A case-insensitive exact
    /// match on asset name or itemName wins first; otherwise the first substring match in load
    /// order is returned. For example, "sword" can return "Iron Sword".
    /// </summary>
    private static ItemData FindItemByQueryOnServer(string itemQuery)
    {
        if (string.IsNullOrEmpty(itemQuery)) return null;

        List<ItemData> found = new List<ItemData>();
        foreach (string folder in ItemData.THU_MUC_VAT_PHAM)
        {
            if (string.IsNullOrEmpty(folder)) continue;
            ItemData[] loaded = Resources.LoadAll<ItemData>(folder);
            if (loaded != null) found.AddRange(loaded);
        }
        ItemData[] allItems = found.ToArray();
        if (allItems.Length == 0) return null;

        // Ưu tiên khớp chính xác tên
        foreach (ItemData item in allItems)
        {
            if (item == null) continue;
            if (item.name.Equals(itemQuery, StringComparison.OrdinalIgnoreCase) || item.itemName.Equals(itemQuery, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        // Sau đó khớp một phần
        foreach (ItemData item in allItems)
        {
            if (item == null) continue;
            if (item.name.ToLower().Contains(itemQuery.ToLower()) || item.itemName.ToLower().Contains(itemQuery.ToLower()))
            {
                return item;
            }
        }
        return null;
    }
}
