using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerStats : NetworkBehaviour
{
    [ServerRpc(RequireOwnership = true)]
    public void CmdEquipItem(int bagSlotIndex, int slotIndex, string tenMon)
    {
        if (string.IsNullOrEmpty(serverInventoryJson)) return;
        // There are exactly five equipment slots, 0–4. The index also selects the visual field set
        // at the end.
        if (slotIndex < 0 || slotIndex >= 5) return;

        // Không cho mặc trang bị/hủy nhận diện màu/gắn nốt nổi khi đang Đăng Ký Đấu Trường
        var arenaCheck = GetComponent<PlayerArenaShooter>();
        if (arenaCheck != null && arenaCheck.registered.Value)
        {
            TargetNotifyClient(base.Owner, "Đang thi đấu Đấu Trường Rùa — không mặc trang bị được! Muốn mặc thì phải huỷ đăng ký trước.");
            return;
        }

        // Đối chiếu BẰNG TÊN (không tin chỉ số ô gửi lên — đã bị query lệch làm mặc nhầm
        // sách quý vào ô trang bị). Sách quý (instanceId rỗng nhưng type==Book) đến được
        // đây phải bị từ chối: không mặc vào ô nào.
        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson);
        if (data == null || data.items == null) return;
        if (!KhopMonTaiO(data, bagSlotIndex, tenMon)) return;

        InventoryItemData item = data.items[bagSlotIndex];
        if (item == null || string.IsNullOrEmpty(item.itemName) || item.amount <= 0) return;

        string tenGui = item.itemName;
        ItemData d = ItemData.FindItem(tenGui);
        // Rejected if it is not Equipment, is a unique copy (non-empty instanceId), or its equip
        // type belongs to a different slot.
        if (d == null || d.type != ItemData.ItemType.Equipment
            || !string.IsNullOrEmpty(item.instanceId)
            || OTrangBiCua(d.equipType) != slotIndex)
        {
            TargetNotifyClient(base.Owner,
                "'" + tenGui + "' không mặc vào ô này được!");
            HenGuiKho(); // ép client dựng lại túi đúng theo server
            return;
        }

        // Server tự xử lý item cũ đang mặc nếu có
        if (data.equippedItems != null && !string.IsNullOrEmpty(data.equippedItems[slotIndex]))
        {
            string oldItem = data.equippedItems[slotIndex];
            InventoryItemData oldItemData = null;
            if (data.equippedItemsData != null && slotIndex < data.equippedItemsData.Length)
                oldItemData = data.equippedItemsData[slotIndex];

            ReturnEquipmentToBag(data, oldItem, oldItemData);
        }

        // Server tự mặc trang bị mới
        if (data.equippedItems == null) data.equippedItems = new string[5];
        data.equippedItems[slotIndex] = tenGui;

        // Trang bị trong kho SẮM VỀ LÀ có độ bền (để client hiện đúng +N ngay)
        if (data.equippedItemsData == null || data.equippedItemsData.Length < 5)
            Array.Resize(ref data.equippedItemsData, 5);

        // KHÔNG SAO CHÉP hệ số từ kho (Kho lưu hệ số *100 để chống lỗi thập phân, mặc vào phải chia 100 để về lại 1.0).
        // Đổi lại: Để hệ số tự tính là 1.0 mặc định, COPY CHÍNH XÁC upgradeLevel, tierLevel và growthStat để áp dụng các tính năng cường hóa của Server.
        data.equippedItemsData[slotIndex] = new InventoryItemData
        {
            itemName = tenGui,
            amount = 1
        };
        // The worn copy starts at amount 1 and takes the upgrade data from the bag item it came
        // from.
        data.equippedItemsData[slotIndex].CopyStatsFrom(item);

        // Trừ từ túi đồ
        item.amount--;
        if (item.amount <= 0)
        {
            data.items.Remove(item);
        }

        // Serialised before the stat recalculation, because the recalculation reads the JSON, not
        // data.
        serverInventoryJson = JsonUtility.ToJson(data);
        RecalculateEquipmentStats(serverInventoryJson);
        TargetLoadInventory(base.Owner, serverInventoryJson);

        // Lưu DB
        SaveToDatabase();

        // Cập nhật ngoại hình hiển thị
        if (slotIndex == 0) equippedTitleId.Value = tenGui;
        if (slotIndex == 1) equippedWingId.Value = tenGui;
        if (slotIndex == 2) equippedAuraId.Value = tenGui;
        if (slotIndex == 3) equippedOutfitId.Value = tenGui;
        if (slotIndex == 4) equippedSpecialId.Value = tenGui;
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdUpgradeEquipment(int slotIndex, bool useDiamond, int maTheRen)
    {
        if (string.IsNullOrEmpty(serverInventoryJson))
        {
            TargetUpgradeResult(base.Owner, false, 0, "Máy chủ chưa nạp xong kho đồ, thử lại sau!");
            return;
        }
        if (slotIndex < 0 || slotIndex > 4)
        {
            TargetUpgradeResult(base.Owner, false, 0, "Ô trang bị không hợp lệ!");
            return;
        }

        // Cấu hình nâng cấp đi cùng đúng cái NPC Rèn vừa tìm được.
        // Để nghị: TẤT CẢ trang bị NÊN dùng cùng một Craft Recipe Profile.
        var provider = NPC_UpgradeEquipment.FindConfigProvider();
        if (provider == null)
        {
            TargetUpgradeResult(base.Owner, false, 0, "Máy chủ chưa cấu hình hệ thống nâng cấp (cần đủ 5 cấp)!");
            return;
        }
        var cfg = provider.upgradeConfig;

        // Đọc kho vào bag storage sống
        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(serverInventoryJson);
        // A kho with no equipped array returns without sending any result to the client.
        if (data == null || data.equippedItems == null) return;
        if (data.items == null) data.items = new List<InventoryItemData>();

        string ten = data.equippedItems[slotIndex];
        if (string.IsNullOrEmpty(ten))
        {
            TargetUpgradeResult(base.Owner, false, 0, "Không có trang bị ở ô này!");
            return;
        }

        // Luôn làm việc trên ĐỘ BỀN (KHÔNG BAO GIỜ equippedItems): tên thì ai cũng có,
        // còn đồ của mình thì chỉ được đổi qua ruột. Máy chủ cũ hoặc slot bị xoá độ bền
        // sinh khoảng trống -- lấp lại bằng bản sao tạm chỉ trong phiên này, không ghi, nên
        // mở lại game là lại thấy đúng độ bền bị tước.
        if (data.equippedItemsData == null || data.equippedItemsData.Length < 5)
            Array.Resize(ref data.equippedItemsData, 5);
        // The placeholder carries only the name, so it starts at upgrade level 0.
        if (data.equippedItemsData[slotIndex] == null)
            data.equippedItemsData[slotIndex] = new InventoryItemData { itemName = ten };
        InventoryItemData dur = data.equippedItemsData[slotIndex];
        int cap = dur.upgradeLevel;

        // From here cap is 0–4 and indexes coinCost, diamondCost and baseSuccessRate, so those
        // config arrays need at least 5 entries.
        if (cap >= 5)
        {
            TargetUpgradeResult(base.Owner, false, cap, "Trang bị đã ở cấp tối đa (Cấp 5)!");
            return;
        }

        // Thẻ Rèn muốn dùng (mặc định: phôi thường). Đập vào đồ NHẬN ĐỘ BỀN lại lờ SaoChep
        // hay BaoHiem đi -- một tham số phải hợp lệ cả với mọi NPC tương lai.
        LoaiTheRen loai = TheRen.TuMa(maTheRen);
        // Insurance combined with diamonds is dropped to "no card", since diamonds already prevent
        // the stat loss.
        if (loai == LoaiTheRen.BaoHiem && useDiamond) loai = LoaiTheRen.KhongPhai;

        // --- Kiểm tra THẺ REN trong ba lô TRƯỚC: bấm Đập mà trễ thì oan quá ---
        string tenThe = "";
        if (loai != LoaiTheRen.KhongPhai)
        {
            ItemData theData = TheRen.Item(loai);
            if (theData == null)
            {
                TargetUpgradeResult(base.Owner, false, cap,
                    "Máy chủ chưa có dữ liệu thẻ '" + TheRen.TenFile(loai) + "'!");
                return;
            }
            tenThe = !string.IsNullOrEmpty(theData.itemName) ? theData.itemName : theData.name;

            // The card count is summed across every stack with a matching name.
            int coThe = 0;
            foreach (var t in data.items)
                if (t != null && ItemNameMatches(t.itemName, tenThe)) coThe += t.amount;
            if (coThe < 1)
            {
                TargetUpgradeResult(base.Owner, false, cap,
                    "Bạn không có " + TheRen.TenHien(loai) + " trong ba lô!");
                return;
            }
        }

        // --- Kiểm tra thu phí cấp hiện tại ---
        int needCoin = cfg.coinCost[cap];
        // The diamond cost applies only when useDiamond is set. The coin cost always applies.
        int needDia = useDiamond ? cfg.diamondCost[cap] : 0;

        if (coins.Value < needCoin)
        {
            TargetUpgradeResult(base.Owner, false, cap, "Không đủ Xu! Cần " + needCoin.ToString("N0") + " Xu.");
            return;
        }
        if (useDiamond && diamonds.Value < needDia)
        {
            TargetUpgradeResult(base.Owner, false, cap, "Không đủ Kim cương! Cần " + needDia + ".");
            return;
        }

        // --- Kiểm tra đủ nguyên liệu trong ba lô ---
        var materials = provider.NguyenLieuCuaCap(cap);
        if (materials.Count > 0)
        {
            foreach (var dong in materials)
            {
                string tenVL = !string.IsNullOrEmpty(dong.vatPham.itemName) ? dong.vatPham.itemName : dong.vatPham.name;
                int coCua = 0;
                foreach (var t in data.items)
                {
                    if (!ItemNameMatches(t.itemName, tenVL)) continue;
                    coCua += t.amount;
                }
                if (coCua < dong.soLuong)
                {
                    TargetUpgradeResult(base.Owner, false, cap,
                        "Thiếu vật liệu! Cần " + dong.soLuong + "x " + tenVL + " (đang có " + coCua + ").");
                    return;
                }
            }
        }

        // --- Tung xúc xắc TRƯỚC KHI TRỪ TIỀN ---
        float tiLe = cfg.baseSuccessRate[cap];
        if (useDiamond) tiLe += cfg.diamondBonusRate;
        tiLe += TheRen.CongTiLe(loai);

        // The roll happens before any charge, so a failed roll with Hoàn Nguyên can skip the fee
        // and materials.
        bool thanhCong = DaKham.ThuTiLe(this, tiLe);

        // --- Trừ phí theo kết quả cộng dồn ---
        // • Thẻ Hoàn Nguyên: kiểm thử ra đủ trước đó rồi, để mất luôn cả phí lẫn thẻ thì oan.
        // • Thẻ Chúc Phúc: thẻ dùng-một-lần, thì coi là đã tiêu lúc đập (thắng hay thua).
        // • Bảo Hiểm: đồ mất bền khi Hụt còn không tụt thì phí ăn cũng đâu có công cán gì.
        if (thanhCong || loai != LoaiTheRen.HoanNguyen)
        {
            foreach (var dong in materials)
            {
                string tenVL = !string.IsNullOrEmpty(dong.vatPham.itemName) ? dong.vatPham.itemName : dong.vatPham.name;
                int tru = dong.soLuong;
                foreach (var t in data.items)
                {
                    if (!ItemNameMatches(t.itemName, tenVL)) continue;
                    // Materials are taken stack by stack until the need is met. Emptied stacks are
                    // removed afterwards.
                    int lay = Mathf.Min(t.amount, tru);
                    t.amount -= lay;
                    tru -= lay;
                    if (tru <= 0) break;
                }
            }
            data.items.RemoveAll(x => x == null || x.amount <= 0);

            coins.Value -= needCoin;
            if (useDiamond && needDia > 0) diamonds.Value -= needDia;
        }

        // Thẻ Bảo Hiểm là thẻ dùng một lần: tiêu giữa cú đập Hụt thì mới cản được tụt.
        bool daTieu = TheRen.CoTieu(loai, thanhCong);
        if (daTieu) TruTrongKho(data, tenThe, 1);

        if (thanhCong)
        {
            dur.upgradeLevel++;
            ThanhTuu.Cong(this, LoaiThanhTuu.NangCap, 1); // Thành tựu: Lò Cường Hóa (tổng cấp cường hóa)

            // Thông báo cho cả server nếu đạt đến cấp độ +5 (Tối đa)
            if (dur.upgradeLevel >= 5 && InstanceFinder.ServerManager != null)
            {
                string tenDo = !string.IsNullOrEmpty(dur.itemName) ? dur.itemName : ten;
                var broadcastMsg = new WorldChatBroadcastMsg
                {
                    senderName = "Lò Rèn",
                    message = $"Chúc mừng <color=#FFD54A><b>{playerName.Value}</b></color> đã đập thành công <color=#FF8A3D><b>{tenDo} +5</b></color>! Thần rèn đã mỉm cười!"
                };
                InstanceFinder.ServerManager.Broadcast<WorldChatBroadcastMsg>(broadcastMsg);
            }

            // Nâng đồ: tất cả hệ số cứng tăng ngẫu nhiên 2% - 5%! Thẻ Chúc Phúc nhân đôi mức tăng này.
            float chiSo = loai == LoaiTheRen.ChiSoGapDoi ? 2f : 1f;
            for (int i = 0; i < 5; i++)
            {
                // Each of the 5 coefficients gets its own roll. A coefficient of 1.0 with a roll
                // of 0.03 and Chúc Phúc becomes 1.0 × 1.06 = 1.06.
                float tangPhanTram = UnityEngine.Random.Range(cfg.tangKhiThanhCong.x, cfg.tangKhiThanhCong.y) * chiSo;
                float heSoMoi = dur.LayHeSo(i) * (1f + tangPhanTram); // Cộng %
                dur.DatHeSo(i, heSoMoi);
            }
        }
        else if (!useDiamond && loai != LoaiTheRen.BaoHiem)
        {
            for (int i = 0; i < 5; i++)
            {
                // Thất bại trừ 1% - 2%! Thẻ Bảo Hiểm thì khỏi tuột.
                float giamPhanTram = UnityEngine.Random.Range(cfg.giamKhiThatBai.x, cfg.giamKhiThatBai.y);
                float heSoMoi = dur.LayHeSo(i) * (1f - giamPhanTram); // Trừ %
                dur.DatHeSo(i, heSoMoi);
            }
        }

        // SÀN CHỈ SỐ THEO CẤP (chống cả drift hệ số do làm tròn lẫn tụt xuống hệ số xấu
        // do máy chủ cũ sinh ra): Càng cường hóa cao, chỉ số càng không bao giờ thấp hơn
        // một mức cam kết.
        float san = cfg.sanGoc + cfg.buocSan * dur.upgradeLevel;
        for (int i = 0; i < 5; i++)
            if (dur.LayHeSo(i) < san) dur.DatHeSo(i, san);

        // Trang bị vẫn GIỮ NGUYÊN trên ô, chỉ thẻ phình thêm +1 — không thêm giỏ rác.
        data.equippedItemsData[slotIndex] = dur;

        // Cập nhật máy chủ
        serverInventoryJson = JsonUtility.ToJson(data);
        RecalculateEquipmentStats(serverInventoryJson);
        TargetLoadInventory(base.Owner, serverInventoryJson);
        SaveToDatabase();

        string msg = thanhCong
            ? "Nâng cấp thành công! Trang bị đạt <color=yellow>Cấp " + dur.upgradeLevel + "</color>!"
            : (useDiamond || loai == LoaiTheRen.BaoHiem
                ? "Thất bại! Chỉ số giữ nguyên. Hãy thử lại!"
                : "Thất bại! Chỉ số giảm nhẹ. Hãy thử lại!");

        msg += TheRen.LoiBao(loai, thanhCong);
        // This note is added only when a card was chosen but CoTieu left it unspent.
        if (loai != LoaiTheRen.KhongPhai && !daTieu)
            msg += "\n<color=#BFBFBF>" + TheRen.TenHien(loai) + " chưa dùng tới, vẫn còn trong ba lô.</color>";

        // Target RPC: trả về client kèm thông báo
        TargetKetQuaNangCap(base.Owner, thanhCong, dur.upgradeLevel, msg, true);
    }

    /// <summary>
    /// Client nhận kết quả nâng cấp
    /// </summary>
    [TargetRpc]
    private void TargetKetQuaNangCap(NetworkConnection conn, bool success, int newLevel, string message, bool daTung)
    {
        // daTung = false means no roll took place: the effect is cancelled and only the fail sound
        // plays. This method always passes true.
        if (!daTung)
        {
            HieuUngRenDo.Huy();
            GameAudioManager.Play("upgrade_fail");
            NPC_UpgradeEquipment.Instance?.OnUpgradeResult(success, newLevel, message);
            return;
        }

        string headline = success ? L.T("CHÚC MỪNG!") : L.T("THẤT BẠI");
        string detail = success
            ? string.Format(L.T("+{0} lên +{1}"), newLevel - 1, newLevel)
            : string.Format(L.T("Trang bị vẫn giữ nguyên +{0}"), newLevel);
        HieuUngRenDo.KetQua(success, headline, detail, null, () =>
            NPC_UpgradeEquipment.Instance?.OnUpgradeResult(success, newLevel, message));
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdRequestArenaData(int month, int year)
    {
        if (DatabaseManager.Instance == null) return;

        string playerName = this.playerName.Value;
        ArenaUIDataPayload payload = new ArenaUIDataPayload();
        payload.month = month;
        payload.year = year;
        payload.isRegistered = DatabaseManager.Instance.IsRegisteredForArena(month, year, playerName);
        payload.myRank = DatabaseManager.Instance.GetPlayerArenaRank(month, year, playerName);

        var regs = DatabaseManager.Instance.GetArenaRegistrations(month, year);
        payload.hasClaimed = false;
        foreach (var r in regs)
        {
            // Claimed status is matched by exact, case-sensitive display name.
            if (r.ownerName == playerName && r.hasClaimedReward)
            {
                payload.hasClaimed = true;
                break;
            }
        }

        // The previous month wraps across years: month 1 of year Y reads month 12 of Y − 1.
        int prevM = month > 1 ? month - 1 : 12;
        int prevY = month > 1 ? year : year - 1;
        payload.prevStandings = DatabaseManager.Instance.GetArenaStandings(prevM, prevY);
        payload.allMatches = DatabaseManager.Instance.GetArenaMatches(month, year, -1);
        payload.allRegs = regs;
        payload.standings = DatabaseManager.Instance.GetArenaStandings(month, year);

        TargetReceiveArenaData(base.Owner, payload);
    }

    [TargetRpc]
    public void TargetReceiveArenaData(NetworkConnection conn, ArenaUIDataPayload payload)
    {
        if (ArenaUIManager.Instance != null)
        {
            ArenaUIManager.Instance.OnReceiveArenaData(payload);
        }
    }

    // ==========================================
    // HỆ THỐNG THÁCH ĐẤU THÚ CƯNG NGƯỜI CHƠI (PVP)
    // ==========================================

    // Tên những người đã gửi lời thách đấu tới người chơi này mà chưa được trả lời (chỉ dùng trên server).
    private readonly HashSet<string> loiThachDauDangCho = new HashSet<string>();

    [ServerRpc(RequireOwnership = true)]
    public void CmdSendPetChallenge(string enemyName)
    {
        PlayerStats enemyStats = FindPlayerByName(enemyName);
        if (enemyStats == null)
        {
            TargetNotifyClient(base.Owner, "Người chơi " + enemyName + " không online!");
            return;
        }

        // Compared by reference, so challenging yourself by name is caught after the lookup.
        if (enemyStats == this)
        {
            TargetNotifyClient(base.Owner, "Bạn không thể tự thách đấu chính mình!");
            return;
        }

        PlayerPetManager myPetManager = GetComponent<PlayerPetManager>();
        PlayerPetManager enemyPetManager = enemyStats.GetComponent<PlayerPetManager>();

        if (myPetManager == null || enemyPetManager == null) return;

        if (string.IsNullOrEmpty(myPetManager.petSystemData.activePetId))
        {
            TargetNotifyClient(base.Owner, "Bạn chưa trang bị Thú Cưng để thách đấu!");
            return;
        }

        if (string.IsNullOrEmpty(enemyPetManager.petSystemData.activePetId))
        {
            TargetNotifyClient(base.Owner, "Đối thủ " + enemyName + " chưa trang bị Thú Cưng!");
            return;
        }

        // The pending set is keyed by challenger name, so repeated challenges from one player
        // collapse into one entry.
        enemyStats.loiThachDauDangCho.Add(playerName.Value);
        enemyStats.TargetShowPetChallenge(enemyStats.Owner, playerName.Value);
    }

    [TargetRpc]
    public void TargetShowPetChallenge(NetworkConnection conn, string challengerName)
    {
        GameAudioManager.Play("notify");
        if (ChallengeRequestUI.Instance != null)
        {
            ChallengeRequestUI.Instance.ShowRequest(challengerName);
        }
        else
        {
            Debug.LogWarning("[PetCombat] Không tìm thấy ChallengeRequestUI!");
        }
    }

    [ServerRpc(RequireOwnership = true)]
    public void CmdReplyPetChallenge(string challengerName, bool isAccepted)
    {
        PlayerStats challengerStats = FindPlayerByName(challengerName);
        if (challengerStats == null) return;

        // A reply counts only if a matching challenge is pending. Remove consumes it, so a second
        // reply, or a forged one, is ignored.
        if (!loiThachDauDangCho.Remove(challengerStats.playerName.Value)) return;

        if (!isAccepted)
        {
            challengerStats.TargetNotifyClient(challengerStats.Owner, playerName.Value + " đã từ chối lời thách đấu.");
            return;
        }

        PlayerPetManager challengerMgr = challengerStats.GetComponent<PlayerPetManager>();
        PlayerPetManager myMgr = GetComponent<PlayerPetManager>();

        if (challengerMgr == null || myMgr == null) return;

        GameSave.PlayerPetData challengerPet = challengerMgr.petSystemData.pets.Find(p => p.id == challengerMgr.petSystemData.activePetId);
        GameSave.PlayerPetData myPet = myMgr.petSystemData.pets.Find(p => p.id == myMgr.petSystemData.activePetId);

        if (challengerPet == null || myPet == null) return;

        // Pet definitions are loaded from Resources at "Pets/<petId>". A missing asset aborts
        // silently.
        PetBaseData challengerBaseData = Resources.Load<PetBaseData>("Pets/" + challengerPet.petId);
        PetBaseData myBaseData = Resources.Load<PetBaseData>("Pets/" + myPet.petId);

        if (challengerBaseData == null || myBaseData == null) return;

        if (PetCombatManager.Instance == null)
        {
            TargetNotifyClient(base.Owner, "Máy chủ chưa sẵn sàng hệ thống đấu Thú Cưng!");
            return;
        }

        PetCombatManager.CombatResult result = PetCombatManager.Instance.SimulateCombat(challengerPet, challengerBaseData, myPet, myBaseData);

        // Both players are saved before either client receives the result.
        challengerStats.SaveToDatabase();
        this.SaveToDatabase();

        challengerStats.TargetPetCombatResult(challengerStats.Owner, result,
            challengerStats.NetworkObject, this.NetworkObject, challengerPet, myPet);
        this.TargetPetCombatResult(this.Owner, result, challengerStats.NetworkObject,
            this.NetworkObject, challengerPet, myPet);
    }
}
