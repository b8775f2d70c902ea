/*
 * Keeps each player's pet collection, with levels, stars and reroll stats, on the server and
 * mirrors it to the owning client. The client shows a following pet in the world. Every pet record
 * is tied to one backpack item through a shared GUID: the record's `id` equals the item's
 * `instanceId`. Server RPCs (equip, feed, salvage, upgrade, reroll) all work the same way: check
 * the player's inventory JSON and currency, change `petSystemData`, save through `PlayerStats`,
 * then push the full pet JSON to the owner with `SyncPetDataToClient`. `networkActivePetId`
 * carries only the species id to all clients, and each client's change hook rebuilds the visual
 * follower from `Resources`.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using System;
using System.Linq;
using GameSave;
using System.Globalization;

/// <summary>
/// One instance sits on each player object next to `PlayerStats`, and on the server also next to
/// `PlayerChest`. Most server methods read and rewrite `PlayerStats.serverInventoryJson` directly,
/// so they depend on that component being present.
/// </summary>
public class PlayerPetManager : NetworkBehaviour
{
    /// <summary>
    /// This copy is authoritative on the server. On the owning client it is replaced whole by each
    /// `TargetSyncPetData`, so any edit made to it on the client is lost at the next sync.
    /// </summary>
    public PlayerPetSystemSaveData petSystemData = new PlayerPetSystemSaveData();
    /// <summary>
    /// This object exists only on the local client. `OnActivePetChanged` creates it unparented, and
    /// it is destroyed when the pet changes or when this component is destroyed.
    /// </summary>
    public GameObject currentVisualPet; // Thu cong dang di theo

    [Header("Dong bo Mang (Pet dang deo)")]
    public readonly SyncVar<string> networkActivePetId = new SyncVar<string>("");
    /// <summary>
    /// Clients read this flag to hide the follower during a fight. It also decides whether a newly
    /// spawned follower starts hidden.
    /// </summary>
    public readonly SyncVar<bool> isFightingWorldBoss = new SyncVar<bool>(false);

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // The hooks are attached here and removed in `OnStopClient`, so an object that is reused
        // does not receive duplicate callbacks.
        networkActivePetId.OnChange += OnActivePetChanged;
        isFightingWorldBoss.OnChange += OnFightingBossChanged;

        if (base.IsOwner)
        {
            // Only the owner asks for its own pet JSON. Other clients learn only the species id
            // through the SyncVar.
            CmdRequestSyncPetData();
        }
    }

    /// <summary>
    /// `RequireOwnership = false` lets any connection call this. The reply goes to the `conn`
    /// passed in, and falls back to `Owner` when it is null.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void CmdRequestSyncPetData(NetworkConnection conn = null)
    {
        // Server gui lai ban sao du lieu JSON cua pet hien tai cho Client request
        TargetSyncPetData(conn ?? Owner, SaveData());
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        networkActivePetId.OnChange -= OnActivePetChanged;
        isFightingWorldBoss.OnChange -= OnFightingBossChanged;
    }

    // [Client] An/hien pet khi chien boss interface
    private void OnFightingBossChanged(bool oldVal, bool newVal, bool asServer)
    {
        // In host mode the callback also fires once on the server side. Skipping `asServer` keeps
        // the visual work to a single run.
        if (asServer) return;
        if (currentVisualPet != null)
        {
            currentVisualPet.SetActive(!newVal);
        }
    }

    // [Client] Cap nhat hinh anh Pet di theo khi Server thay doi Pet
    private void OnActivePetChanged(string oldId, string newId, bool asServer)
    {
        // Host mode fires this once for the server and once for the client; only the client pass
        // builds the visual.
        if (asServer) return;

        // Xoa pet cu
        if (currentVisualPet != null)
        {
            // The old follower is removed before any lookup. An empty or unloadable id therefore
            // leaves no pet at all.
            Destroy(currentVisualPet);
        }

        // An empty id means the pet was unequipped, so nothing new is spawned.
        if (string.IsNullOrEmpty(newId)) return;

        // Thu cac thu muc/ten phố bien de tim PetBaseData
        string[] possiblePaths = new string[]
        {
            "Pets/" + newId,
        };

        PetBaseData petData = null;
        foreach (var path in possiblePaths)
        {
            petData = Resources.Load<PetBaseData>(path);
            if (petData != null) break;
        }

        if (petData == null)
        {
            Debug.LogWarning($"[PlayerPetManager] Khong tim thay PetBaseData: Pets/{newId}");
            return;
        }

        // Tao hinh anh pet tai vi tri nguoi choi voi offset nho de khong bi che
        Vector3 offset = new Vector3(1f, 0f, 0f);
        if (petData.prefab != null)
        {
            currentVisualPet = Instantiate(petData.prefab, transform.position + offset, Quaternion.identity);
            currentVisualPet.name = "VisualPet_" + petData.petName;
        }
        else
        {
            // When the asset has no prefab, an empty named object stands in, so `PetFollower`
            // still has something to move.
            currentVisualPet = new GameObject("VisualPet_" + petData.petName);
            currentVisualPet.transform.position = transform.position + offset;
        }

        // A `PetFollower` on the prefab is reused; otherwise one is added. Either way it is
        // initialised with the data and the player's transform to follow.
        PetFollower follower = currentVisualPet.GetComponent<PetFollower>();
        if (follower == null)
        {
            follower = currentVisualPet.AddComponent<PetFollower>();
        }
        follower.Initialize(petData, this.transform);
        
        // Applies the current boss flag, so a pet swapped in during a world-boss fight starts
        // hidden instead of waiting for the next flag change.
        currentVisualPet.SetActive(!isFightingWorldBoss.Value);
    }

    /// <summary>
    /// The follower is not a child of the player, so it has to be destroyed by hand or it would
    /// stay in the scene after the player leaves.
    /// </summary>
    private void OnDestroy()
    {
        if (currentVisualPet != null)
        {
            Destroy(currentVisualPet);
        }
    }

    /// <summary>
    /// Called with the stored pet JSON. Null, empty or `{}` resets to empty data and returns before
    /// any client sync. On the server, parsing is followed by reconciliation with the backpack, and
    /// then the SyncVar is restored from the saved active GUID.
    /// </summary>
    public void LoadData(string json)
    {
        if (string.IsNullOrEmpty(json) || json == "{}")
        {
            petSystemData = new PlayerPetSystemSaveData();
            return;
        }
        else
        {
            try
            {
                // `JsonUtility` returns null for a `null` literal, so the next line guarantees a
                // non-null object for the rest of the method.
                petSystemData = JsonUtility.FromJson<PlayerPetSystemSaveData>(json);
                if (petSystemData == null) petSystemData = new PlayerPetSystemSaveData();

                // Reconciliation needs `serverInventoryJson`, which only the server holds, so
                // clients just keep the parsed data.
                if (base.IsServerStarted)
                {
                    var stats = GetComponent<PlayerStats>();
                    if (stats != null && !string.IsNullOrEmpty(stats.serverInventoryJson))
                    {
                        InventorySaveData inv = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
                        if (inv != null)
                        {
                            bool changed = false;

                            // Nếu slot pet trống mà pets-System vẫn lưu activePetId, thì ép xóa!
                            if (inv.equippedItems != null && inv.equippedItems.Length >= 5 && string.IsNullOrEmpty(inv.equippedItems[4]) && !string.IsNullOrEmpty(petSystemData.activePetId))
                            {
                                petSystemData.activePetId = "";
                                changed = true;
                            }

                            // Gan GUID va tao du lieu pet cho mon do pet trong balo chua co ma dinh danh
                            if (inv.items != null)
                            {
                                foreach (var itemData in inv.items)
                                {
                                    // A pet item without an `instanceId` gets a fresh GUID and a
                                    // matching record at star 1, level 1, 0 EXP. Items whose name
                                    // does not resolve, or that are not pets with a
                                    // `petReference`, are left alone.
                                    if (string.IsNullOrEmpty(itemData.instanceId))
                                    {
                                        ItemData fallbackItem = ItemData.FindItem(itemData.itemName);
                                        if (fallbackItem != null && fallbackItem.type == ItemData.ItemType.Pet && fallbackItem.petReference != null)
                                        {
                                            string newGuid = Guid.NewGuid().ToString();
                                            itemData.instanceId = newGuid;

                                            PlayerPetData newPetEntry = new PlayerPetData
                                            {
                                                id = newGuid,
                                                petId = fallbackItem.petReference.petId,
                                                starLevel = 1,
                                                currentLevel = 1,
                                                currentExp = 0
                                            };
                                            petSystemData.pets.Add(newPetEntry);
                                            changed = true;
                                        }
                                    }
                                }
                            }

                            // The inventory is written back only when a GUID was stamped or the
                            // active pet was cleared. It is then saved at once and sent to the
                            // owner, so client and server agree on the new `instanceId`s.
                            if (changed)
                            {
                                // Luu lai ba lo da gan GUID
                                stats.serverInventoryJson = JsonUtility.ToJson(inv);
                                stats.SaveToDatabase(); // Luu DB ngay lap tuc
                                stats.TargetLoadInventory(Owner, stats.serverInventoryJson); // Chi gui Client (Target) 1 lan duy nhat
                            }
                        }
                    }

                    // The SyncVar receives the record's species id, not the GUID. If no record
                    // matches the saved GUID, the SyncVar keeps its current value.
                    if (!string.IsNullOrEmpty(petSystemData.activePetId))
                    {
                        PlayerPetData activePetEntry = petSystemData.pets.Find(p => p.id == petSystemData.activePetId);
                        if (activePetEntry != null)
                        {
                            networkActivePetId.Value = activePetEntry.petId;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[PlayerPetManager] Loi nap du lieu Pet: " + e.Message);
                petSystemData = new PlayerPetSystemSaveData();
            }
        }

        // Gui du lieu pet xuong client qua TargetSyncPetData
        SyncPetDataToClient();
    }

    /// <summary>
    /// Returns the JSON that is stored and sent to clients. A null `petSystemData` is replaced
    /// first, so the result is always a serialised object.
    /// </summary>
    public string SaveData()
    {
        if (petSystemData == null)
        {
            petSystemData = new PlayerPetSystemSaveData();
        }
        return JsonUtility.ToJson(petSystemData);
    }

    /// <summary>
    /// Nhan pet moi hoac manh(fragment) pet (goi tu server)
    /// </summary>
    [Server]
    public bool AddPetOrFragment(ItemData petItemData)
    {
        // Every accepted call creates a brand-new record plus a backpack item carrying the same
        // GUID; no branch merges into fragments. It returns false when the item has no
        // `petReference`, `PlayerStats` is missing or the backpack is full.
        if (petItemData == null || petItemData.petReference == null) return false;

        PetBaseData basePet = petItemData.petReference;

        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return false;

        // Chặn nhận pet khi balo đã đầy
        InventorySaveData inv = null;
        if (!string.IsNullOrEmpty(stats.serverInventoryJson))
        {
            // A parse failure is swallowed, and the method goes on with an empty inventory, which
            // the save below then writes over the stored JSON.
            try { inv = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson); } catch { }
        }
        if (inv == null) inv = new InventorySaveData();
        if (inv.items == null) inv.items = new List<InventoryItemData>();

        // Zero or negative `unlockedSlots` counts as 30. For example, 30 stacks with
        // `unlockedSlots` 0 makes `30 >= 30`, so the pet is refused and the player is told.
        int maxSlots = inv.unlockedSlots > 0 ? inv.unlockedSlots : 30;
        if (inv.items.Count >= maxSlots)
        {
            Debug.LogWarning($"[PetManager] Balo của '{stats.playerName.Value}' đã đầy " + string.Format("({0}/{1}) nên KHÔNG nhận được Pet '{2}'.", inv.items.Count, maxSlots, basePet.petName));
            TargetNotifyPetResult(Owner, "Balo đầy nên bạn để sổng mất " + basePet.petName + "!\nHãy dọn bớt chỗ trống rồi đặt bẫy lại.");
            return false;
        }

        // Tao mã Pet duoc coi la mac dinh la con so 1
        PlayerPetData newPet = new PlayerPetData
        {
            id = Guid.NewGuid().ToString(), // Guid cho phép tạo mã dính riêng biệt cho con chú
            petId = basePet.petId,
            starLevel = 1, // Pet bat được từ bẫy chỉ đến 1 sao
            currentLevel = 1,
            currentExp = 0,
            isFollowing = false
        };

        // The record and the backpack item are created with the same GUID. That link is what
        // `FindFreePetRecord`, `ServerCleanupOrphanPets` and the upgrade/reroll lookups rely on.
        petSystemData.pets.Add(newPet);

        // Them mon do pet vao balo, gan dung GUID cua con pet
        InventoryItemData pItemData = new InventoryItemData { itemName = petItemData.itemName, amount = 1, instanceId = newPet.id };
        inv.items.Add(pItemData);

        // Luu va dong bo balo
        stats.serverInventoryJson = JsonUtility.ToJson(inv);
        // The updated inventory goes to the owner first and is then persisted. The pet JSON
        // follows through `SyncPetDataToClient`.
        stats.TargetLoadInventory(Owner, stats.serverInventoryJson);
        stats.SaveToDatabase();

        Debug.Log($"[PetManager] Da nhan Pet moi: {basePet.petName} (ID: {newPet.id})");
        TargetNotifyPetResult(Owner, $"Chúc mừng! Bạn đã bắt được Pet: {basePet.petName}");

        SyncPetDataToClient();
        return true;
    }

    /// <summary>
    /// Dang ky MOT CON PET MOI (chua tung co) vao he thong: tao record moi, sao 1 cap 1.
    /// Dung cho RUONG LINH VAT: tra ve GUID cua con pet (rong neu that bai).
    /// </summary>
    [Server]
    public string ServerRegisterNewPet(ItemData petItemData)
    {
        // Only adds the record and returns its GUID. It does not touch the inventory, save, or
        // sync, so the caller must stamp an item with the returned GUID or the next orphan cleanup
        // removes the record. Returns an empty string for non-pet items or a missing
        // `petReference`.
        if (petItemData == null || petItemData.type != ItemData.ItemType.Pet) return "";
        string petId = petItemData.petReference != null ? petItemData.petReference.petId : "";
        if (string.IsNullOrEmpty(petId))
        {
            Debug.LogWarning($"[PetManager] Vật phẩm Pet '{petItemData.itemName}' chưa gán petReference trong Inspector nên không tạo được dữ liệu Pet.");
            return "";
        }

        PlayerPetData newPet = new PlayerPetData
        {
            id = Guid.NewGuid().ToString(),
            petId = petId,
            starLevel = 1,
            currentLevel = 1,
            currentExp = 0,
            isFollowing = false
        };
        petSystemData.pets.Add(newPet);
        Debug.Log($"[PetManager] Đăng ký Pet mới '{petId}' (GUID {newPet.id}) — bắt đầu từ sao 1, cấp 1.");
        return newPet.id;
    }

    /// <summary>
    /// Tim mot record pet rong (CHUA tung duoc ghep vao mon do nao) co cung petId.
    /// Khop theo loai pet, khong khop theo ten mon do, va CHI xet nhung record con "tu do" —
    /// tuc la chua nam trong balo va chua nam trong ruong.
    /// Neu khong xet 2 kho do, lan "Trang Bi" se go dinh luon 1 con pet dang nam trong ruong do.
    /// </summary>
    [Server]
    private PlayerPetData FindFreePetRecord(string petId)
    {
        // Builds the set of GUIDs already held by backpack items and by the chest. It then returns
        // the first record of this species whose GUID is in neither, or null when there is none.
        if (string.IsNullOrEmpty(petId)) return null;

        HashSet<string> takenGuids = new HashSet<string>();
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats != null && !string.IsNullOrEmpty(stats.serverInventoryJson))
        {
            try
            {
                InventorySaveData inv = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
                if (inv != null && inv.items != null)
                {
                    foreach (var it in inv.items)
                    {
                        if (it != null && !string.IsNullOrEmpty(it.instanceId))
                        {
                            takenGuids.Add(it.instanceId);
                        }
                    }
                }
            }
            catch { }
        }

        PlayerChest chest = GetComponent<PlayerChest>();
        // A false result from the chest stops the search with null, so no record is handed out
        // while the chest contents are unknown.
        if (chest != null && !chest.ServerGomMaDinhDanh(takenGuids))
        {
            return null;
        }

        return petSystemData.pets.Find(p => p != null && p.petId == petId && !takenGuids.Contains(p.id));
    }

    /// <summary>
    /// Xoa han du lieu mot con pet (theo GUID) khoi PlayerPetSystemSaveData:
    /// khi mon do pet khong con trong ba lo/ruong nua, ban ghi tuong ung cung phai bien mat.
    /// </summary>
    [Server]
    public void ServerRemovePetByGuid(string petGuid)
    {
        // Clears the active pet first when it is the one removed, so clients drop the follower.
        // The change is synced but not saved here; the caller owns persistence.
        if (string.IsNullOrEmpty(petGuid)) return;
        PlayerPetData record = petSystemData.pets.Find(p => p.id == petGuid);
        if (record == null) return;

        if (petSystemData.activePetId == petGuid)
        {
            petSystemData.activePetId = "";
            networkActivePetId.Value = "";
        }
        petSystemData.pets.Remove(record);
        Debug.Log($"[PetManager] Đã xoá dữ liệu Pet (GUID {petGuid}) vì món đồ tương ứng không còn.");
        SyncPetDataToClient();
    }

    /// <summary>
    /// Quet moi ban ghi pet, con nao khong co mon do nao trong balo hoac ruong
    /// mang dung GUID cua no deu bi xoa han. Tra ve so ban ghi da don.
    /// </summary>
    [Server]
    public int ServerCleanupOrphanPets()
    {
        // Keeps only records whose GUID is carried by a backpack item or a chest entry, and
        // returns how many were removed. With no inventory JSON, an unparsable one, or a chest
        // that is not ready, it removes nothing and returns 0.
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.serverInventoryJson)) return 0;

        InventorySaveData inv;
        try { inv = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson); }
        catch { return 0; }
        if (inv == null || inv.items == null) return 0;

        HashSet<string> aliveGuids = new HashSet<string>();
        foreach (InventoryItemData it in inv.items)
        {
            if (it != null && !string.IsNullOrEmpty(it.instanceId)) aliveGuids.Add(it.instanceId);
        }

        PlayerChest chest = GetComponent<PlayerChest>();
        // The check is skipped while the chest is not ready, because pets stored only in the chest
        // would otherwise all look orphaned and be deleted.
        if (chest != null && !chest.ServerGomMaDinhDanh(aliveGuids))
        {
            Debug.LogWarning($"[PetManager] Bỏ qua lượt dọn Pet mồ côi của '{stats.playerName.Value}': rương chưa nạp xong nên chưa biết trong đó có con nào.");
            return 0;
        }

        int before = petSystemData.pets.Count;
        // Null records and records with an empty id are removed along with those whose GUID is not
        // alive.
        petSystemData.pets.RemoveAll(p => p == null || string.IsNullOrEmpty(p.id) || !aliveGuids.Contains(p.id));
        int removed = before - petSystemData.pets.Count;

        // If the active pet's record was just removed, the active pointer and the SyncVar are
        // cleared so no follower shows without a record.
        if (!string.IsNullOrEmpty(petSystemData.activePetId) &&
            petSystemData.pets.Find(p => p.id == petSystemData.activePetId) == null)
        {
            petSystemData.activePetId = "";
            networkActivePetId.Value = "";
        }

        // Saves and syncs only when records were actually removed.
        if (removed > 0)
        {
            Debug.Log($"[PetManager] Đã dọn {removed} dữ liệu Pet mồ côi của '{stats.playerName.Value}' " +
                      "(Pet đã bị vứt/bán từ trước nhưng dữ liệu còn sót lại).");
            stats.SaveToDatabase();
            SyncPetDataToClient();
        }
        return removed;
    }

    /// <summary>
    /// Goi tu PetSlot (chi mon DUY NHAT) khi nguoi choi tha mon do ra khoi slot 5.
    /// </summary>
    [Server]
    public void UnequipPetServer()
    {
        // Only the active pointer is cleared; the record stays in `pets`. The save happens
        // immediately so a reconnect does not restore the pet.
        petSystemData.activePetId = "";
        networkActivePetId.Value = "";

        // QUAN TRỌNG: Phải ghi xuống Database ngay lập tức!
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats != null)
        {
            stats.SaveToDatabase();
        }
        SyncPetDataToClient();
    }

    // ═══════════════════════════════════════════════════════════════════
    // KẾT QUẢ CÓ HIỆU ỨNG
    //
    // Kết quả của Nuôi / Nâng / Phân rã đi bằng TargetRpc
    // tới đúng người nhận kết quả đó, kèm icon và con số.
    // ═══════════════════════════════════════════════════════════════════
    // Cờ báo hiệu ứng đang chờ kết quả từ server.
    private static bool dangChoHieuUng;

    /// <summary>
    /// The client calls this before sending a feed, upgrade or salvage request, so the effect is
    /// running while it waits for the server's answer.
    /// </summary>
    public static void BatDauHieuUng(Sprite icon, string chuCho)
    {
        dangChoHieuUng = true;
        HieuUngRenDo.BatDau(icon, chuCho);
    }

    [TargetRpc]
    private void TargetKetQuaPet(NetworkConnection conn, bool thanhCong, string tieuDe, string phu, string anhSau, string thongBao)
    {
        dangChoHieuUng = false;
        // `anhSau` is an item name, used only to look up the icon shown in the result. An empty or
        // unknown name shows no icon.
        ItemData sau = string.IsNullOrEmpty(anhSau) ? null : ItemData.FindItem(anhSau);
        // The text notice is passed as a callback, so it appears only after `HieuUngRenDo` has
        // shown the result.
        HieuUngRenDo.KetQua(thanhCong, tieuDe, phu, sau != null ? sau.icon : null, () =>
        {
            if (!string.IsNullOrEmpty(thongBao)) GameNotice.Show(thongBao, thanhCong ? GameNotice.Kind.Thanh_Cong : GameNotice.Kind.That_Bai);
        });
    }
    
    [TargetRpc]
    private void TargetNotifyPetResult(NetworkConnection conn, string message)
    {
        Debug.Log($"[Pet Notification]: {message}");
        // A plain notice that arrives while an effect is pending (for example a "not enough coins"
        // reply) cancels the effect, so it does not wait for a result that will not come.
        if (dangChoHieuUng)
        {
            dangChoHieuUng = false;
            HieuUngRenDo.Huy();
        }
        // The notice kind is picked by substring. For example, "Chúc mừng! Bạn đã bắt được Pet: X"
        // contains "Chúc mừng" and shows as success, while any message with none of the listed
        // phrases shows as failure.
        bool thanhCong = message.Contains("THÀNH CÔNG") || message.Contains("Chuc mung") || message.Contains("Chúc mừng") || message.Contains("thành công") || message.Contains("thang cap");
        GameNotice.Show(message, thanhCong ? GameNotice.Kind.Thanh_Cong : GameNotice.Kind.That_Bai);
    }
    
    /// <summary>
    /// Gửi xuống client
    /// </summary>
    [Server]
    public void SyncPetDataToClient()
    {
        // Sends the whole serialised pet system to the owner only. A call made on a client is a
        // no-op because of the `IsServerStarted` guard.
        if (base.IsServerStarted) TargetSyncPetData(Owner, SaveData());
    }
    
    [TargetRpc]
    private void TargetSyncPetData(NetworkConnection conn, string json)
    {
        // An empty payload is ignored and the current copy is kept. Otherwise the local data is
        // replaced whole before the open UIs refresh.
        if (string.IsNullOrEmpty(json)) return;
        petSystemData = JsonUtility.FromJson<PlayerPetSystemSaveData>(json);
        if (petSystemData == null) petSystemData = new PlayerPetSystemSaveData();
        
        // Gọi làm mới panel UI nếu đang mở (cập nhật nút màu xanh ngay lập tức)
        if (PetUIManager.Instance != null && PetUIManager.Instance.IsPanelActive())
        {
            PetUIManager.Instance.RefreshPetInfo();
        }
        if (PetUpgradeUIManager.Instance != null)
        {
            PetUpgradeUIManager.Instance.OnPetDataUpdated();
        }
    }
    
    /// <summary>
    /// Acts as a toggle. Sending the GUID of the pet already active puts it away; any other known
    /// GUID makes that pet the active one. The active state is saved and synced either way.
    /// </summary>
    [ServerRpc]
    public void CmdActivatePetByGuid(string petGuid)
    {
        if (string.IsNullOrEmpty(petGuid))
        {
            TargetNotifyPetResult(Owner, "GUID Pet không hợp lệ!");
            return;
        }

        // Nếu đang mang đúng con đó → Thu về
        if (petSystemData.activePetId == petGuid)
        {
            petSystemData.activePetId = "";
            networkActivePetId.Value = "";
            
            PlayerStats stats = GetComponent<PlayerStats>();
            if (stats != null)
            {
                stats.SaveToDatabase();
            }
            
            SyncPetDataToClient();
            TargetNotifyPetResult(Owner, "Thu công đã về nhà!");
            return;
        }

        // Tìm pet đúng GUID
        PlayerPetData petEntry = petSystemData.pets.Find(p => p.id == petGuid);
        if (petEntry == null)
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy dữ liệu thu công này!");
            return;
        }

        petSystemData.activePetId = petGuid;
        // The save data stores the GUID, while the SyncVar gets the species id that clients use to
        // load `Pets/<petId>`.
        networkActivePetId.Value = petEntry.petId;

        // Lưu Database ngay lập tức!
        PlayerStats st = GetComponent<PlayerStats>();
        if (st != null)
        {
            st.SaveToDatabase();
        }
        
        SyncPetDataToClient();
        TargetNotifyPetResult(Owner, "Thu công đã đi theo bạn!");
    }

    /// <summary>
    /// Kích hoạt pet theo petId (LEGACY — giữ lại để tương thích).
    /// Với pet mới, dùng CmdActivatePetByGuid để chọn đúng con bằng GUID.
    /// Hàm này tương thích ngược + TỰ ĐỘNG GÁN GUID cho pet legacy nếu chưa có
    /// để sau này nâng cấp mượt mà không bị tụt sao nữa.
    /// </summary>
    [ServerRpc]
    public void CmdActivatePetByPetId(string petId, string itemName)
    {
        if (string.IsNullOrEmpty(petId))
        {
            TargetNotifyPetResult(Owner, "Không xác định được loại thu công!");
            return;
        }

        // First looks for a record of this species that no backpack item or chest entry holds yet.
        // If none exists, it falls back to a backpack item matched by `itemName` that has no GUID.
        PlayerPetData petEntry = FindFreePetRecord(petId);

        // Tương thích ngược và Hỗ trợ đoán ghép mã bằng tên
        if (petEntry == null)
        {
            // Chỉ tạo dữ liệu khi Ba lô thật sự có món đồ pet đúng loại chưa gán GUID
            PlayerStats stats = GetComponent<PlayerStats>();
            InventorySaveData inv = (stats != null && !string.IsNullOrEmpty(stats.serverInventoryJson)) ? JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson) : null;
            // Finds the first backpack item named `itemName` or `itemName(Clone)` that still has
            // no `instanceId`. The name is matched exactly here, unlike the case-insensitive match
            // in `ServerRemoveItem`.
            InventoryItemData legacyItem = inv?.items?.Find(item => item != null && (item.itemName == itemName || item.itemName == itemName + "(Clone)") && string.IsNullOrEmpty(item.instanceId));
            ItemData legacyData = legacyItem != null ? ItemData.FindItem(legacyItem.itemName.Replace("(Clone)", "")) : null;
            // A new record is created only when that item resolves to an `ItemData` whose pet
            // species equals the requested `petId`. This stops a request for one species from
            // being used to create data for another.
            if (legacyData == null || legacyData.petReference == null || legacyData.petReference.petId != petId)
            {
                TargetNotifyPetResult(Owner, "Không tìm thấy thu công này trong ba lô!");
                return;
            }

            petEntry = new PlayerPetData
            {
                id = Guid.NewGuid().ToString(),
                petId = petId,
                starLevel = 1,
                currentLevel = 1,
                currentExp = 0
            };
            petSystemData.pets.Add(petEntry);

            // Tự động gán GUID lại cho món đồ pet trong Ba lô
            legacyItem.instanceId = petEntry.id;
            stats.serverInventoryJson = JsonUtility.ToJson(inv);
            stats.TargetLoadInventory(Owner, stats.serverInventoryJson);
        }

        // Nếu đang mang đúng con đó → Thu về
        if (petSystemData.activePetId == petEntry.id)
        {
            petSystemData.activePetId = "";
            networkActivePetId.Value = "";
            
            PlayerStats st = GetComponent<PlayerStats>();
            if (st != null)
            {
                st.SaveToDatabase();
            }
            
            SyncPetDataToClient();
            TargetNotifyPetResult(Owner, "Thu công đã về nhà! (legacy)");
            return;
        }

        petSystemData.activePetId = petEntry.id;
        networkActivePetId.Value = petEntry.petId;

        // Lưu Database ngay lập tức!
        PlayerStats stats2 = GetComponent<PlayerStats>();
        if (stats2 != null)
        {
            stats2.SaveToDatabase();
        }
        
        SyncPetDataToClient();
        TargetNotifyPetResult(Owner, "Thu công đã đi theo bạn! (legacy)");
    }
    
    /// <summary>
    /// Clients reach `UnequipPetServer` through this RPC; it needs no arguments beyond the owner's
    /// own state.
    /// </summary>
    [ServerRpc]
    public void CmdUnequipPet() => UnequipPetServer();

    /// <summary>
    /// Returns silently when `PlayerStats` is missing, the food name is unknown, or the food gives
    /// no pet EXP. Only the cases that follow tell the player why nothing happened.
    /// </summary>
    [ServerRpc]
    public void CmdFeedPet(string petGuid, string foodItemName)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        ItemData food = ItemData.FindItem(foodItemName);
        if (food == null || food.petExpProvide <= 0) return;

        if (string.IsNullOrEmpty(petGuid))
        {
            TargetNotifyPetResult(Owner, "Bạn chưa trang bị thú cưng nào để cho ăn!");
            return;
        }

        // Tìm pet đúng GUID để cho ăn (không cho ăn nhầm bé)
        PlayerPetData petEntry = petSystemData.pets.Find(p => p.id == petGuid);
        if (petEntry == null)
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy thú cưng này!");
            return;
        }
        
        // `PetConfig.CapToiDa(starLevel)` is the level cap for the current star. A pet already at
        // the cap is refused before any food is taken.
        int capCu = PetConfig.CapToiDa(petEntry.starLevel);
        if (petEntry.currentLevel >= capCu)
        {
            TargetNotifyPetResult(Owner, $"Thú cưng đã đạt cấp tối đa {capCu} của {petEntry.starLevel} sao. Hãy tiến hóa để nuôi tiếp!");
            return;
        }

        // The food is removed without a full inventory resend; a targeted "remove one" message
        // updates the client backpack instead.
        if (ServerRemoveItem(stats, foodItemName, 1, false))
        {
            stats.TargetRemoveItemFromBackpack(Owner, foodItemName, 1);
            petEntry.currentExp += food.petExpProvide;
            
            int levelCu = petEntry.currentLevel;
            // Each level costs `currentLevel * 100` EXP. For example: level 2, 0 EXP, food worth
            // 500 gives 500; paying 200 leaves 300 at level 3; paying 300 leaves 0 at level 4; 0 <
            // 400, so the loop stops (assuming the cap is above 4).
            while (petEntry.currentLevel < PetConfig.CapToiDa(petEntry.starLevel))
            {
                int expCan = petEntry.currentLevel * 100; // mỗi cấp cần thêm 100 EXP
                if (petEntry.currentExp < expCan) break;
                petEntry.currentExp -= expCan;
                petEntry.currentLevel++;
            }
            
            // Trần cấp theo sao: nuôi tới trần là ĐỨNG, phần EXP thừa không bị cộng dồn vào cấp vượt trần
            if (petEntry.currentLevel >= PetConfig.CapToiDa(petEntry.starLevel))
            {
                petEntry.currentLevel = PetConfig.CapToiDa(petEntry.starLevel);
                petEntry.currentExp = 0;
            }

            // A notice is sent only when the level rose. Feeding that adds EXP without a level-up
            // just syncs the data silently.
            if (petEntry.currentLevel > levelCu)
            {
                string gioiHan = petEntry.currentLevel >= PetConfig.CapToiDa(petEntry.starLevel) ? " Đã đạt cấp tối đa — tiến hóa để mở thêm cấp!" : "";
                TargetNotifyPetResult(Owner, $"Thú cưng đã thăng cấp lên {petEntry.currentLevel}!{gioiHan}");
            }

            stats.SaveToDatabase();

            SyncPetDataToClient();
        }
        else
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy thức ăn này trong balo!");
        }
    }

    /// <summary>
    /// With a GUID, the backpack item carrying that GUID is salvaged. With an empty GUID, the first
    /// item whose name, with `(Clone)` removed, equals `rItemName` is salvaged instead. The fee is
    /// taken before the pet is removed and fragments are given.
    /// </summary>
    [ServerRpc]
    public void CmdSalvagePet(string petGuid, string rItemName)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return;
        string inventoryJson = stats.serverInventoryJson;
        if (string.IsNullOrEmpty(inventoryJson)) return;
        
        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(inventoryJson);
        InventoryItemData targetItem = null;
        
        if (data != null && data.items != null)
        {
            foreach (var item in data.items)
            {
                if (item == null) continue;
                string itemName = item.itemName.Replace("(Clone)", "");
                
                if ((!string.IsNullOrEmpty(petGuid) && item.instanceId == petGuid) || 
                    (string.IsNullOrEmpty(petGuid) && itemName == rItemName))
                {
                    targetItem = item;
                    break;
                }
            }
        }
        if (targetItem == null)
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy thú cưng này trong ba lô!");
            return;
        }

        ItemData petItemStats = ItemData.FindItem(targetItem.itemName.Replace("(Clone)", ""));
        if (petItemStats == null || petItemStats.petReference == null)
        {
            TargetNotifyPetResult(Owner, "Lỗi dữ liệu thú cưng!");
            return;
        }

        PetBaseData bp = petItemStats.petReference;
        // The number of fragments depends only on the base pet's rarity, not on its stars or
        // level.
        int mucThuong = PetConfig.SoManhKhiRa(bp.rarity);

        // Phí cố định, không phụ thuộc số sao.
        if (stats.coins.Value < PetConfig.PHI_PHAN_RA)
        {
            TargetNotifyPetResult(Owner, $"Cần {PetConfig.PHI_PHAN_RA:N0} xu để phân rã thú cưng!");
            return;
        }
        stats.SpendCoins(PetConfig.PHI_PHAN_RA);

        // The record is deleted only in the GUID path. An item salvaged by name has no record to
        // remove.
        if (!string.IsNullOrEmpty(petGuid))
        {
            PlayerPetData petEntry = petSystemData.pets.Find(p => p.id == petGuid);
            if (petEntry != null)
            {
                if (petSystemData.activePetId == petGuid)
                {
                    petSystemData.activePetId = "";
                    networkActivePetId.Value = "";
                }
                petSystemData.pets.Remove(petEntry);
            }
        }

        // Removing by `instanceId` takes exactly the salvaged pet. Removing by name takes the
        // first matching stack found from the end and resends the inventory.
        if (!string.IsNullOrEmpty(targetItem.instanceId))
        {
            ServerRemoveItemByInstanceId(stats, targetItem.instanceId, 1);
        }
        else
        {
             ServerRemoveItem(stats, targetItem.itemName, 1);
        }

        // `ServerAddItem` tells the client only the amount `PlayerStats` actually added, which can
        // be lower than `mucThuong`. The result text below still shows `mucThuong`.
        ServerAddItem(stats, "Mảnh Thú Cưng", mucThuong);

        // Saves, then resends the full inventory so the client sees the pet item gone and the
        // fragments added in one update.
        stats.SaveToDatabase();
        stats.TargetLoadInventory(Owner, stats.serverInventoryJson);

        SyncPetDataToClient();

        // Only the fragment item's name is passed; the client resolves it to the icon shown in the
        // result effect.
        ItemData manh = ItemData.FindItem("Mảnh Thú Cưng");
        TargetKetQuaPet(Owner, true, "PHÂN RÃ XONG",
            $"{bp.petName}  →  {mucThuong} Mảnh Thú Cưng",
            manh != null ? manh.itemName : "",
            $"Phân rã thành công, nhận được {mucThuong} Mảnh Thú Cưng!");
    }

    /// <summary>
    /// Acts on the first item carrying `instanceId`. If that stack holds fewer than `amount`, it
    /// returns false and changes nothing. It writes only `serverInventoryJson` and sends nothing to
    /// the client.
    /// </summary>
    private bool ServerRemoveItemByInstanceId(PlayerStats stats, string instanceId, int amount)
    {
        if (string.IsNullOrEmpty(stats.serverInventoryJson)) return false;

        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
        if (data == null || data.items == null) return false;

        for (int i = 0; i < data.items.Count; i++)
        {
            if (data.items[i].instanceId == instanceId)
            {
                if (data.items[i].amount >= amount)
                {
                    data.items[i].amount -= amount;
                    if (data.items[i].amount <= 0) data.items.RemoveAt(i);
                    stats.serverInventoryJson = JsonUtility.ToJson(data);
                    return true;
                }
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds up `amount` over every stack whose name matches case-insensitively, with or without
    /// `(Clone)`. For example, stacks of 6 and 5 give 11, which is enough for a cost of 10.
    /// </summary>
    private bool ServerHasItem(PlayerStats stats, string itemName, int amount)
    {
        if (string.IsNullOrEmpty(stats.serverInventoryJson)) return false;
        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
        if (data == null || data.items == null) return false;

        int count = 0;
        foreach (var item in data.items)
        {
            if (item == null) continue;
            if (item.itemName.Equals(itemName, StringComparison.OrdinalIgnoreCase) || item.itemName.Equals(itemName + "(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                count += item.amount;
            }
        }
        return count >= amount;
    }

    /// <summary>
    /// Sau khi tiến hoá, tên món đồ trong Ba lô (pet cũ) không còn khớp hình mới
    /// nên phải đổi tên theo hình mới. Tên khớp từ PetRegistry chứ không tự ghép.
    /// Nếu không tìm thấy ItemData của hình mới thì GIỮ NGUYÊN tên cũ.
    /// </summary>
    private void UpdatePetItemNameInInventory(PlayerStats stats, string instanceId, string newPetId)
    {
        ItemData newItemData = PetRegistry.TimVatPham(newPetId);
        if (newItemData == null)
        {
            Debug.LogError($"[PetManager] Không có ItemData nào trỏ về pet '{newPetId}' nên KHÔNG đổi được tên món đồ trong ba lô. " +
                           "Giữ nguyên tên cũ để món đồ còn dùng được. Hãy tạo ItemData có petReference trỏ về con này.");
            return;
        }

        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
        if (data == null || data.items == null) return;

        for (int i = 0; i < data.items.Count; i++)
        {
            if (data.items[i].instanceId == instanceId)
            {
                data.items[i].itemName = newItemData.itemName;
                break;
            }
        }
        stats.serverInventoryJson = JsonUtility.ToJson(data);
    }

    /// <summary>
    /// Counts the total first, so a short request removes nothing and returns false. It then takes
    /// from the last matching stack backwards. For example, stacks [4, 7] minus 10: the 7-stack is
    /// dropped (3 left to remove), then the 4-stack drops to 1.
    /// </summary>
    private bool ServerRemoveItem(PlayerStats stats, string itemName, int amount, bool syncToClient = true)
    {
        if (string.IsNullOrEmpty(stats.serverInventoryJson)) return false;

        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(stats.serverInventoryJson);
        if (data == null || data.items == null) return false;

        int totalCount = 0;
        foreach (var item in data.items)
        {
            if (item == null) continue;
            if (item.itemName.Equals(itemName, StringComparison.OrdinalIgnoreCase) || item.itemName.Equals(itemName + "(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                totalCount += item.amount;
            }
        }

        if (totalCount < amount) return false;

        int remainingToRemove = amount;

        for (int i = data.items.Count - 1; i >= 0; i--)
        {
            var item = data.items[i];
            if (item == null) continue;

            if (item.itemName.Equals(itemName, StringComparison.OrdinalIgnoreCase) || item.itemName.Equals(itemName + "(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                if (item.amount > remainingToRemove)
                {
                    item.amount -= remainingToRemove;
                    remainingToRemove = 0;
                    break;
                }
                else
                {
                    remainingToRemove -= item.amount;
                    data.items.RemoveAt(i);
                }
            }
        }

        stats.serverInventoryJson = JsonUtility.ToJson(data);
        // Callers that update the client by other means (such as `CmdFeedPet`) pass false here to
        // avoid a second inventory message.
        if (syncToClient)
        {
            stats.TargetLoadInventory(Owner, stats.serverInventoryJson);
        }
        return true;
    }

    /// <summary>
    /// Ignores null stats, non-positive amounts and unknown item names. The client is told only
    /// when at least one unit was actually added.
    /// </summary>
    private void ServerAddItem(PlayerStats stats, string itemName, int amount)
    {
        if (stats == null || amount <= 0) return;
        ItemData item = ItemData.FindItem(itemName);
        if (item == null) return;

        // Them mot lan qua PlayerStats, chi bao client so talmerex thuc su da them
        int added = stats.ServerAddItem(item, amount);
        if (added > 0)
        {
            stats.TargetAddItemToBackpack(Owner, item, added);
        }
    }

    /// <summary>
    /// Raises the star of the backpack pet with this GUID by spending fragments plus coins or
    /// diamonds. The costs are taken before the success roll, so a failed roll still consumes them.
    /// On success the pet may also change to another form of the same family.
    /// </summary>
    [ServerRpc]
    public void CmdUpgradePet(string petGuid, bool useDiamond, string rItemName)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        if (string.IsNullOrEmpty(petGuid))
        {
            TargetNotifyPetResult(Owner, "Hãy chọn đúng con thú cưng muốn nâng sao!");
            return;
        }

        string targetGuid = petGuid;
        string str = stats.serverInventoryJson;
        if (string.IsNullOrEmpty(str)) return;

        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(str);
        InventoryItemData targetItem = null;

        if (data != null && data.items != null)
        {
            foreach (var item in data.items)
            {
                if (item == null) continue;
                if (item.instanceId == petGuid) { targetItem = item; break; }
            }
        }
        if (targetItem == null)
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy thú cưng này trong ba lô!");
            return;
        }

        if (string.IsNullOrEmpty(targetItem.instanceId))
        {
            targetItem.instanceId = targetGuid;
            stats.serverInventoryJson = JsonUtility.ToJson(data);
        }

        ItemData petItemStats = ItemData.FindItem(targetItem.itemName.Replace("(Clone)", ""));
        if (petItemStats == null || petItemStats.petReference == null)
        {
            TargetNotifyPetResult(Owner, "Lỗi dữ liệu thú cưng!");
            return;
        }

        PetBaseData bp = petItemStats.petReference;

        PlayerPetData petEntry = petSystemData.pets.Find(p => p.id == petGuid);
        // Without a record, the pet is checked as level 1, star 1.
        int levelHienTai = petEntry != null ? petEntry.currentLevel : 1;
        int saoHienTai = petEntry != null ? petEntry.starLevel : 1;

        // Không được tiến hoá khi chưa đạt điều kiện của bậc hiện tại.
        string lyDoChua = PetConfig.LyDoChuaTienHoaDuoc(bp, levelHienTai, saoHienTai);
        if (!string.IsNullOrEmpty(lyDoChua))
        {
            TargetNotifyPetResult(Owner, lyDoChua);
            return;
        }

        // Tạo entry đúng loài + cấp thật để LUÔN trừ Mảnh và phí đúng bảng tier, dù có hay chưa gán GUID.
        if (petEntry == null)
        {
            petEntry = new PlayerPetData { id = targetGuid, currentLevel = 1, currentExp = 0, starLevel = 1 };
            petSystemData.pets.Add(petEntry);
        }
        petEntry.petId = bp.petId;

        // Fragment count, prices and success chance are all read for the current star before it
        // changes.
        int manhNeed = PetConfig.SoManhCanDeTienHoa(petEntry.starLevel);
        int coinCost = PetConfig.GiaNangSao(petEntry.starLevel, false);
        int diaCost = PetConfig.GiaNangSao(petEntry.starLevel, true);
        float tiLe = PetConfig.TiLeThanhCong(petEntry.starLevel, useDiamond);
        const string TEN_MANH = "Mảnh Thú Cưng";

        // All requirements are checked before anything is deducted, so a refusal leaves fragments
        // and currency untouched.
        if (!ServerHasItem(stats, TEN_MANH, manhNeed))
        {
            TargetNotifyPetResult(Owner, "Không đủ Mảnh Thú Cưng!");
            return;
        }
        if (useDiamond)
        {
            if (stats.diamonds.Value < diaCost) { TargetNotifyPetResult(Owner, "Không đủ Kim Cương!"); return; }
            }
        else
        {
            if (stats.coins.Value < coinCost) { TargetNotifyPetResult(Owner, "Không đủ Xu!"); return; }
            }

        // The fragments are removed and the inventory is resent (default sync), then the chosen
        // currency is spent. This all happens before the roll, so a failure keeps the costs spent.
        ServerRemoveItem(stats, TEN_MANH, manhNeed);
        if (useDiamond) stats.SpendDiamonds(diaCost);
        else stats.SpendCoins(coinCost);

        // `Random.value` lies in [0, 1], so a `tiLe` of 0.3 succeeds on about 30% of attempts and
        // 1 always succeeds.
        if (UnityEngine.Random.value <= tiLe)
        {
            // Thành công: lên sao trước, rồi đổi sang hình khác trong CÙNG loài.
            // Cấp KHÔNG về 1 (vẫn giữ nguyên).
            petEntry.starLevel++;

            // Picks a different form from the same `hoPet` family. The record's species id and the
            // backpack item name both follow it, so later lookups by item name resolve the new
            // form.
            PetBaseData pDoi = PetRegistry.ChonNgauNhienKhac(bp.hoPet, bp.petId);
            string tenDoi = "";
            if (pDoi != null)
            {
                petEntry.petId = pDoi.petId;          // ← ĐỔI HÌNH (cùng loài)
                tenDoi = pDoi.petName;
                UpdatePetItemNameInInventory(stats, targetGuid, pDoi.petId);
            }
            else
            {
                Debug.LogWarning($"[PetManager] Loài '{bp.hoPet}' không còn hình dạng nào khác ngoài '{bp.petId}', nên chỉ lên sao mà giữ nguyên hình.");
            }

            // Đồng bộ network đang theo dõi (nếu pet đang active) để thấy hình mới ngay
            if (petSystemData.activePetId == targetGuid)
            {
                // Writing an empty value first forces a change callback on clients even when the
                // species id stays the same, so the follower is rebuilt with the new data.
                networkActivePetId.Value = "";
                petSystemData.activePetId = targetGuid;
                networkActivePetId.Value = petEntry.petId;
            }

            string phanDoi = string.IsNullOrEmpty(tenDoi) ? "" : $" và hóa thành {tenDoi}";
            string phanTran = $" (trần cấp mở tới {PetConfig.CapToiDa(petEntry.starLevel)})!";
            // Passes the new form's item name so the effect can show its icon. If the form did not
            // change, no icon is shown.
            ItemData petAfter = pDoi != null ? PetRegistry.TimVatPham(pDoi.petId) : null;
            TargetKetQuaPet(Owner, true, "TIẾN HOÁ THÀNH CÔNG!",
                $"{petEntry.starLevel - 1} sao  →  {petEntry.starLevel} sao{phanDoi}",
                petAfter != null ? petAfter.itemName : "",
                $"Tiến hóa THÀNH CÔNG! Thú cưng lên {petEntry.starLevel} sao{phanDoi}{phanTran}");
        }
        else
        {
            // On failure only the stars stay the same. The subtitle reminds the player that the
            // fragments and fee are gone.
            TargetKetQuaPet(Owner, false, "TIẾN HOÁ THẤT BẠI",
                $"Thú cưng vẫn {petEntry.starLevel} sao · đã mất {manhNeed} {TEN_MANH} và phí",
                "", "Nâng cấp THẤT BẠI. Đừng nản chí!");
        }

        // Both branches finish here: save, resend the inventory (it may hold a renamed item), then
        // sync the pet JSON.
        stats.SaveToDatabase();
        stats.TargetLoadInventory(Owner, stats.serverInventoryJson);

        SyncPetDataToClient();
    }

    // ═══════════════════════════════════════════════════════════════════
    // THANH TẨY — bốc lại phẩm chất và % máu / công / thủ
    // ═══════════════════════════════════════════════════════════════════
    [ServerRpc]
    public void CmdThanhTayPet(string petGuid, bool dungKimCuong)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null) return;

        if (string.IsNullOrEmpty(petGuid))
        {
            TargetNotifyPetResult(Owner, "Hãy chọn đúng con thú cưng muốn thanh tẩy!");
            return;
        }

        string str = stats.serverInventoryJson;
        if (string.IsNullOrEmpty(str)) return;

        InventorySaveData data = JsonUtility.FromJson<InventorySaveData>(str);
        InventoryItemData targetItem = null;
        if (data != null && data.items != null)
        {
            foreach (var item in data.items)
            {
                if (item != null && item.instanceId == petGuid) { targetItem = item; break; }
            }
        }
        if (targetItem == null)
        {
            TargetNotifyPetResult(Owner, "Không tìm thấy thú cưng này trong ba lô!");
            return;
        }

        ItemData petItemStats = ItemData.FindItem(targetItem.itemName.Replace("(Clone)", ""));
        if (petItemStats == null || petItemStats.petReference == null)
        {
            TargetNotifyPetResult(Owner, "Lỗi dữ liệu thú cưng!");
            return;
        }

        PetBaseData bp = petItemStats.petReference;

        PlayerPetData petEntry = petSystemData.pets.Find(p => p.id == petGuid);
        int levelHienTai = petEntry != null ? petEntry.currentLevel : 1;
        int expHienTai = petEntry != null ? petEntry.currentExp : 0;

        // The current level and EXP go to `PetConfig.LyDoChuaThanhTayDuoc`. A non-empty reason
        // blocks the reroll before any cost is taken.
        string lyDoChua = PetConfig.LyDoChuaThanhTayDuoc(levelHienTai, expHienTai);
        if (!string.IsNullOrEmpty(lyDoChua))
        {
            TargetNotifyPetResult(Owner, lyDoChua);
            return;
        }

        if (!ServerHasItem(stats, "Mảnh Thú Cưng", PetConfig.THANH_TAY_SO_MANH))
        {
            TargetNotifyPetResult(Owner, "Cần 10 Mảnh Thú Cưng để thanh tẩy!");
            return;
        }

        if (dungKimCuong)
        {
            if (stats.diamonds.Value < PetConfig.THANH_TAY_GIA_KIM_CUONG) { TargetNotifyPetResult(Owner, "Không đủ Kim Cương!"); return; }
        }
        else
        {
            if (stats.coins.Value < PetConfig.THANH_TAY_GIA_XU) { TargetNotifyPetResult(Owner, "Không đủ Xu!"); return; }
        }

        ServerRemoveItem(stats, "Mảnh Thú Cưng", PetConfig.THANH_TAY_SO_MANH);
        if (dungKimCuong) stats.SpendDiamonds(PetConfig.THANH_TAY_GIA_KIM_CUONG);
        else stats.SpendCoins(PetConfig.THANH_TAY_GIA_XU);

        // If no record exists yet, one is created with this GUID at star 1, level 1, so the rolled
        // values have somewhere to live.
        if (petEntry == null)
        {
            petEntry = new PlayerPetData { id = petGuid, petId = bp.petId, currentLevel = 1, currentExp = 0, starLevel = 1 };
            petSystemData.pets.Add(petEntry);
        }

        // One tier is drawn, and the stored tier is that value plus one. HP, ATK and DEF are then
        // each drawn separately for that same tier, so they can differ.
        int bacMoi = PetConfig.BocBacThanhTay(dungKimCuong);
        petEntry.thanhTayBac = bacMoi + 1;
        petEntry.thanhTayHp = PetConfig.BocHeSoPhanNghin(bacMoi);
        petEntry.thanhTayAtk = PetConfig.BocHeSoPhanNghin(bacMoi);
        petEntry.thanhTayDef = PetConfig.BocHeSoPhanNghin(bacMoi);

        // Stats are recomputed with the new multipliers and passed `0f` as the last argument, so
        // the result text can show the final HP, ATK and DEF.
        PetConfig.ChiSo chiSo = PetConfig.TinhChiSo(bp, petEntry, 0f);
        string mau = PetConfig.MauBacThanhTay(petEntry.thanhTayBac);
        string ten = PetConfig.TenBacThanhTay(petEntry.thanhTayBac);

        // The multipliers are stored in tenths of a percent. For example, 1250 becomes 125.0 and
        // prints as "125%". Invariant culture keeps the formatting independent of the server
        // locale.
        string soChoi = string.Format(CultureInfo.InvariantCulture,
            "HP {0:0}% · ATK {1:0}% · DEF {2:0}%   →   {3} máu · {4} công · {5} thủ",
            (object)(petEntry.thanhTayHp / 10f), (object)(petEntry.thanhTayAtk / 10f),
            (object)(petEntry.thanhTayDef / 10f),
            (object)chiSo.hp, (object)chiSo.atk, (object)chiSo.def);
        // Only stored tier 3 or above is shown with the effect's success look. Lower tiers still
        // apply, but are shown as a failure.
        bool xuat = petEntry.thanhTayBac >= 3;
        TargetKetQuaPet(Owner, xuat, "PHẨM CHẤT <color=" + mau + ">" + ten.ToUpperInvariant() + "</color>",
            soChoi, "",
            "Thanh tẩy thành công — phẩm chất <color=" + mau + ">" + ten + "</color>! " +
            string.Format(CultureInfo.InvariantCulture, "HP {0:0}% · ATK {1:0}% · DEF {2:0}% ",
                (object)(petEntry.thanhTayHp / 10f), (object)(petEntry.thanhTayAtk / 10f), (object)(petEntry.thanhTayDef / 10f)) +
            string.Format(CultureInfo.InvariantCulture, "(→ {0}/{1}/{2})", (object)chiSo.hp, (object)chiSo.atk, (object)chiSo.def));

        // The reroll changes currency and fragments in the inventory, so both are saved and resent
        // along with the pet JSON.
        stats.SaveToDatabase();
        stats.TargetLoadInventory(Owner, stats.serverInventoryJson);

        SyncPetDataToClient();
    }
}
