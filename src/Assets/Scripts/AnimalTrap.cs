using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using System.Collections.Generic;

/// <summary>
/// Bẫy bắt thú hoặc Pet linh thú hoang dã. 
/// Trạng thái được đồng bộ qua FishNet (NetworkObject).
/// </summary>
public class AnimalTrap : NetworkBehaviour
{
    public enum TrapType { Normal, VIP }
    public TrapType trapType = TrapType.Normal;

    [Header("Cấu hình Hình ảnh Bẫy")]
    public SpriteRenderer spriteRenderer;
    public Sprite emptyTrapSprite;
    public Sprite triggeredTrapSprite;

    [Header("Danh sách thú có thể bắt (Loot Table)")]
    public List<ItemData> catchableAnimals = new List<ItemData>();

    [Header("Danh sách Pet có thể bắt (Pet System)")]
    public List<ItemData> catchablePetItems = new List<ItemData>();
    [Range(0f, 100f)] public float petCatchChance = 20f; // Tỉ lệ % để bắt được Pet thay vì thú thường

    [Header("Cấu hình Tương tác")]
    public float interactRange = 3f;

    [Header("Cấu hình Hết hạn Bẫy")]
    public float expireDays = 1f; // 1 ngày game

    [Header("Chế độ Test Nhanh")]
    public bool debugFastSnap = false;

    [Header("Đồng bộ Mạng (FishNet)")]
    public readonly SyncVar<string> ownerId = new SyncVar<string>(""); // Username của chủ bẫy
    public readonly SyncVar<bool> isTriggered = new SyncVar<bool>(false); // Đã sập hay chưa
    public readonly SyncVar<int> trappedAnimalIndex = new SyncVar<int>(-1); // Thú bị bắt trong Loot Table
    public readonly SyncVar<int> trappedPetIndex = new SyncVar<int>(-1); // Pet bị bắt trong catchablePetItems

    [Header("Quà an ủi khi thua (Để trống nếu không đền bù)")]
    public ItemData failReward;

    private float trappedElapsedDays = 0f;
    private float targetGameDays = 1.0f; // Thời gian mục tiêu sập: từ 0.8 đến 1.0 ngày
    private float elapsedGameDays = 0f;

    // Trạng thái mini-game RPS cục bộ / đồng bộ
    private bool isRPSResolved = false;

    public float ElapsedGameDays { get => elapsedGameDays; set => elapsedGameDays = value; }
    public float TrappedElapsedDays { get => trappedElapsedDays; set => trappedElapsedDays = value; }

    public override void OnStartClient()
    {
        base.OnStartClient();
        isTriggered.OnChange += OnIsTriggeredChanged;
        // Applies the current value at start so a trap that is already triggered shows the
        // triggered sprite without waiting for a change.
        UpdateTrapVisuals(isTriggered.Value);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // TimeManager.OnTimeChanged is static, so it would keep this trap referenced after
        // despawn. The handler is removed again in OnStopServer.
        global::TimeManager.OnTimeChanged += HandleTimeChanged;
        if (debugFastSnap)
        {
            targetGameDays = 0.01f; // Bẫy sập cực nhanh để test!
            Debug.Log($"[AnimalTrap Debug] Bẫy của {ownerId.Value} đã được đặt ở chế độ Test Nhanh! Sẽ sập cực kỳ nhanh.");
        }
        else
        {
            // Each trap gets its own trigger time between 0.8 and 1.0 game days, so traps placed
            // together do not all trigger at once.
            targetGameDays = Random.Range(0.8f, 1.0f);
        }
        elapsedGameDays = 0f;
        UpdateTrapVisuals(isTriggered.Value);
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnTimeChanged -= HandleTimeChanged;
    }

    private void OnIsTriggeredChanged(bool prev, bool next, bool asServer)
    {
        UpdateTrapVisuals(next);
    }

    private void UpdateTrapVisuals(bool triggered)
    {
        if (spriteRenderer != null)
        {
            spriteRenderer.sprite = triggered ? triggeredTrapSprite : emptyTrapSprite;
        }
    }

    private void HandleTimeChanged(int hour, int minute)
    {
        // The counters and the despawn exist only on the server; a handler running anywhere else
        // returns straight away.
        if (!IsServerInitialized) return;

        if (!isTriggered.Value)
        {
            // Each call adds 1/1440 of a day. With targetGameDays 0.8 the trap triggers after
            // about 1152 calls, and in debug mode (0.01) on about the 15th call. Once triggered,
            // the same step counts toward expireDays, so with 1 day the trap despawns after about
            // 1440 more calls.
            elapsedGameDays += 0.00069444446f; 

            if (elapsedGameDays >= targetGameDays)
            {
                TriggerTrapServer();
            }
        }
        else
        {
            trappedElapsedDays += 0.00069444446f;
            if (trappedElapsedDays >= expireDays)
            {
                Debug.Log($"[AnimalTrap] Bẫy của {ownerId.Value} đã hết hạn. Thú xổng mất và dọn dẹp bẫy!");
                Despawn(gameObject);
            }
        }
    }

    private void TriggerTrapServer()
    {
        isTriggered.Value = true;

        // Random xem có bắt được Pet không
        bool caughtPet = false;
        if (catchablePetItems != null && catchablePetItems.Count > 0)
        {
            // The roll covers 0 to 100 inclusive and is compared with <=, so petCatchChance 100
            // always catches a pet when the pet list has entries.
            if (Random.Range(0f, 100f) <= petCatchChance)
            {
                caughtPet = true;
            }
        }

        if (caughtPet)
        {
            // The integer Random.Range excludes its upper bound, so the index is always from 0 to
            // Count-1. Only one of the two indices is ever non-negative.
            trappedPetIndex.Value = Random.Range(0, catchablePetItems.Count);
            trappedAnimalIndex.Value = -1;
            Debug.Log($"[AnimalTrap] Bẫy sập! Bắt được PET index: {trappedPetIndex.Value} ({catchablePetItems[trappedPetIndex.Value].itemName})");
        }
        else if (catchableAnimals != null && catchableAnimals.Count > 0)
        {
            trappedPetIndex.Value = -1;
            trappedAnimalIndex.Value = Random.Range(0, catchableAnimals.Count);
            Debug.Log($"[AnimalTrap] Bẫy sập! Thú bị bắt index: {trappedAnimalIndex.Value} ({catchableAnimals[trappedAnimalIndex.Value].itemName})");
        }
        else
        {
            // Both indices stay -1 here. A later win then gives no item, and a loss gives only
            // failReward.
            Debug.LogWarning("[AnimalTrap] Bẫy sập nhưng Loot Table catchableAnimals đang trống rỗng!");
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        
        // 1. Kiểm tra khoảng cách gần nhất (interact)
        if (PlayerStats.Instance == null) return;
        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        // This client-side check only gives early feedback. The server repeats it with 1.5 extra
        // units of tolerance.
        if (dist > interactRange)
        {
            Debug.LogWarning($"[AnimalTrap] Bạn ở quá xa bẫy ({dist:F2}m > {interactRange:F1}m)!");
            return;
        }

        if (!isTriggered.Value)
        {
            Debug.Log("[AnimalTrap] Bẫy này chưa sập. Hãy đợi thêm một thời gian.");
            return;
        }

        // Trigger minigame chơi Oẳn tù tì trên Server
        InteractTrapServerRpc();
    }

    // ==================== OpenBot / Mo hinh Bot Tu Dong ====================
    /// <summary>
    /// Kich hoat tuong tac voi bay tu dong ma khong can truc chuot that.
    /// </summary>
    public void BotKiemTraBay()
    {
        // Skips the click, range and triggered checks. The server RPC still checks triggered
        // state, distance and inventory space.
        InteractTrapServerRpc();
    }
    // ======================================================================


    /// <summary>
    /// Client gửi yêu cầu mở minigame Oẳn tù tì lên Server.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void InteractTrapServerRpc(NetworkConnection conn = null)
    {
        // isRPSResolved is server-only and not synced. Once a result has been submitted, further
        // requests for this trap are ignored.
        if (conn == null || !isTriggered.Value || isRPSResolved) return;

        PlayerStats interactingPlayer = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (interactingPlayer == null)
        {
            Debug.LogError("[AnimalTrap] Không tìm thấy PlayerStats cho người tương tác!");
            return;
        }

        // Kiểm tra khoảng cách trên Server
        float dist = Vector2.Distance(transform.position, interactingPlayer.transform.position);
        if (dist > interactRange + 1.5f) // Cho phép sai số mạng một chút
        {
            Debug.LogWarning($"[AnimalTrap Server] Client {conn.ClientId} ở quá xa bẫy ({dist:F2}m > {interactRange}m)!");
            return;
        }

        // Parse hành trang trên server để kiểm tra chỗ trống và trùm maxStack
        InventorySaveData server_data = null;
        if (!string.IsNullOrEmpty(interactingPlayer.serverInventoryJson))
        {
            try { server_data = JsonUtility.FromJson<InventorySaveData>(interactingPlayer.serverInventoryJson); }
            catch (System.Exception e) { Debug.LogError($"[AnimalTrap] Lỗi giải mã hành trang JSON: {e.Message}"); }
        }
        if (server_data == null)
        {
            // If the JSON is missing or fails to parse, the player counts as having 30 empty
            // slots.
            server_data = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };
        }

        // Xác định ItemData vật phẩm bị bắt
        bool isCatchingPet = (trappedPetIndex.Value >= 0 && trappedPetIndex.Value < catchablePetItems.Count);
        ItemData trappedAnimalData = null;
        if (!isCatchingPet)
        {
            int animalIdx = trappedAnimalIndex.Value;
            if (animalIdx >= 0 && animalIdx < catchableAnimals.Count)
            {
                trappedAnimalData = catchableAnimals[animalIdx];
            }
        }

        // Kiểm tra xem bình chứa đồ có đủ chỗ trống/stack để bắt con thú này hay không
        bool canCarry = false;
        if (isCatchingPet)
        {
            // Thu thập Pet: cần còn slot trống
            canCarry = (server_data.items.Count < server_data.unlockedSlots);
        }
        else
        {
            // Bắt con vật/pet fragment: Kiểm tra xem có stack nào tương thích trên balo hay không
            if (server_data.items.Count < server_data.unlockedSlots)
            {
                canCarry = true;
            }
            else
            {
                // With every slot used, the outcome is not known yet. A win needs room for the
                // animal, and a loss needs room for failReward, so both need an existing stack
                // with space. A null item needs no room.
                canCarry = false;
                // Check xem balo đã đầy, liệu có stack cho con vật hay failReward hay không
                bool hasStackAnimal = false;
                if (trappedAnimalData != null && trappedAnimalData.isStackable)
                {
                    // A maxStack of 0 or less is treated as 99. For example, a stack of 98 can
                    // take one more and a stack of 99 cannot.
                    int maxStack = (trappedAnimalData.maxStack > 0) ? trappedAnimalData.maxStack : 99;
                    foreach (var item in server_data.items)
                    {
                        if (item != null && item.itemName.Equals(trappedAnimalData.itemName, System.StringComparison.OrdinalIgnoreCase) && item.amount + 1 <= maxStack)
                        {
                            hasStackAnimal = true;
                            break;
                        }
                    }
                }

                bool hasStackFail = false;
                if (failReward != null && failReward.isStackable)
                {
                    int maxStack = (failReward.maxStack > 0) ? failReward.maxStack : 99;
                    foreach (var item in server_data.items)
                    {
                        if (item != null && item.itemName.Equals(failReward.itemName, System.StringComparison.OrdinalIgnoreCase) && item.amount + 1 <= maxStack)
                        {
                            hasStackFail = true;
                            break;
                        }
                    }
                }

                if ((trappedAnimalData == null || hasStackAnimal) && (failReward == null || hasStackFail))
                {
                    canCarry = true;
                }
            }
        }

        if (!canCarry)
        {
            TargetNotifyClient(conn, "Hành trang của bạn đã đầy! Hãy dọn chỗ trống trước khi kiểm tra bẫy.");
            return;
        }

        // --- KIỂM TRA CƠ CHẾ TRỘM BẪY ---
        if (interactingPlayer.accountUsername == ownerId.Value || string.IsNullOrEmpty(ownerId.Value))
        {
            // Chủ sở hữu tương tác, gọi minigame RPS ngay lập tức
            TargetOpenRPSMinigame(conn);
            return;
        }

        // Nếu là người ăn trộm (khác chủ sở hữu)
        if (PlayerStats.IsPlayerOnline(ownerId.Value))
        {
            // Chủ sở hữu online, không thể trộm bẫy!
            TargetNotifyClient(conn, "Không thể trộm khi chủ bẫy đang online!");
            return;
        }

        // Chủ sở hữu offline thì được phép gọi minigame RPS
        TargetOpenRPSMinigame(conn);
    }

    [TargetRpc]
    private void TargetOpenRPSMinigame(NetworkConnection conn)
    {
        if (RPSManager.Instance != null)
        {
            RPSManager.Instance.StartMinigame(this);
        }
        else
        {
            Debug.LogError("[AnimalTrap] RPSManager.Instance đang bị null! Không thể mở minigame Oẳn Tù Tì.");
        }
    }

    [TargetRpc]
    private void TargetNotifyClient(NetworkConnection conn, string message)
    {
        Debug.LogWarning($"[AnimalTrap UI] {message}");
    }

    /// <summary>
    /// Client gửi lựa chọn Oẳn tù tì (Kéo-Búa-Bao) lên Server để xử lý.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SubmitRPSChoiceServerRpc(RPSChoice clientChoice, NetworkConnection conn = null)
    {
        if (conn == null || !isTriggered.Value || isRPSResolved) return;

        PlayerStats interactingPlayer = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (interactingPlayer == null)
        {
            Debug.LogError($"[AnimalTrap] Không tìm thấy PlayerStats cho Client {conn.ClientId}!");
            return;
        }

        // Kiểm tra khoảng cách trên Server
        float dist = Vector2.Distance(transform.position, interactingPlayer.transform.position);
        if (dist > interactRange + 1.5f)
        {
            Debug.LogWarning($"[AnimalTrap Server] Client {conn.ClientId} ở quá xa bẫy khi gửi kết quả RPS ({dist:F2}m > {interactRange}m)!");
            return;
        }

        // Kiểm tra an toàn khi kết thúc (nếu chủ bẫy mở máy)
        if (!string.IsNullOrEmpty(ownerId.Value) && ownerId.Value != interactingPlayer.accountUsername)
        {
            if (PlayerStats.IsPlayerOnline(ownerId.Value))
            {
                TargetNotifyClient(conn, "Không thể trộm khi chủ bẫy đang online!");
                return;
            }
        }

        // Set before any reward is given, so a second submission cannot collect twice.
        isRPSResolved = true;

        // Server tung lá bài ngẫu nhiên Kéo(1), Búa(2), Bao(3)
        RPSChoice monsterChoice = (RPSChoice)Random.Range(1, 4);

        bool won = false;
        string resultMessage = "";

        // A timeout (None) and a tie both count as a loss.
        if (clientChoice == RPSChoice.None)
        {
            won = false;
            resultMessage = "Hết giờ! Bạn đã không đưa ra lựa chọn kịp thời.";
        }
        else if (clientChoice == monsterChoice)
        {
            won = false;
            resultMessage = "Hòa nhau! Bạn không thể thắng được phản xạ của thú hoang.";
        }
        else if ((clientChoice == RPSChoice.Rock && monsterChoice == RPSChoice.Scissors) ||
                 (clientChoice == RPSChoice.Paper && monsterChoice == RPSChoice.Rock) ||
                 (clientChoice == RPSChoice.Scissors && monsterChoice == RPSChoice.Paper))
        {
            won = true;
            resultMessage = "Chiến thắng! Bạn đã dụ được con thú sập bẫy hoàn toàn!";
        }
        else
        {
            won = false;
            resultMessage = "Thua cuộc! Lựa chọn của bạn đã bị con thú lừa và chạy thoát.";
        }

        // Phần thưởng đậu lại trên bẫy cho người thắng RPS
        ItemData earnedReward = null;  // Thú bị bắt
        ItemData earnedPetFrag = null; // Pet bị bắt

        if (won)
        {
            // Ghi nhận tội phạm trộm bẫy trên Server
            if (!string.IsNullOrEmpty(ownerId.Value) && ownerId.Value != interactingPlayer.accountUsername)
            {
                // Crime is added only when a non-owner wins on an owned trap. A lost steal adds
                // none.
                CrimeSystem crime = interactingPlayer.GetComponent<CrimeSystem>();
                if (crime != null)
                {
                    crime.ServerAddCrime(3, true); // Trộm bẫy: +3 crime
                    Debug.Log($"[AnimalTrap] {interactingPlayer.playerName.Value} trộm bẫy thú thành công!");
                }
            }

            // Pet and animal rewards exclude each other. earnedPetFrag is set only on a win, and
            // failReward only on a loss.
            if (trappedPetIndex.Value >= 0 && trappedPetIndex.Value < catchablePetItems.Count)
            {
                earnedPetFrag = catchablePetItems[trappedPetIndex.Value];
            }
            else if (trappedAnimalIndex.Value >= 0 && trappedAnimalIndex.Value < catchableAnimals.Count)
            {
                earnedReward = catchableAnimals[trappedAnimalIndex.Value];
            }
        }
        else
        {
            // Thất bại: trả đồ an ủi nếu bẫy có cài đặt failReward
            earnedReward = failReward;
        }

        // 1. Thêm thú / quà an ủi vào hành trang
        if (earnedReward != null)
        {
            // Parse balo server
            InventorySaveData server_data = null;
            // The inventory is parsed again because it may have changed through trades while the
            // minigame was open.
            if (!string.IsNullOrEmpty(interactingPlayer.serverInventoryJson))
            {
                try { server_data = JsonUtility.FromJson<InventorySaveData>(interactingPlayer.serverInventoryJson); }
                catch (System.Exception e) { Debug.LogError($"[AnimalTrap Server] Lỗi giải mã hành trang JSON: {e.Message}"); }
            }
            if (server_data == null)
            {
                server_data = new InventorySaveData { unlockedSlots = 30, items = new List<InventoryItemData>() };
            }

            bool itemAdded = false;
            if (earnedReward.isStackable)
            {
                int maxStack = (earnedReward.maxStack > 0) ? earnedReward.maxStack : 99;
                foreach (var invItem in server_data.items)
                {
                    if (invItem != null && invItem.itemName.Equals(earnedReward.itemName, System.StringComparison.OrdinalIgnoreCase) && invItem.amount + 1 <= maxStack)
                    {
                        invItem.amount += 1;
                        itemAdded = true;
                        break;
                    }
                }
            }

            if (!itemAdded)
            {
                // Here an unlockedSlots of 0 or less falls back to 30.
                int slots = (server_data.unlockedSlots > 0) ? server_data.unlockedSlots : 30;
                if (server_data.items.Count < slots)
                {
                    InventoryItemData newItem = new InventoryItemData();
                    newItem.itemName = earnedReward.itemName;
                    newItem.amount = 1;
                    server_data.items.Add(newItem);
                    itemAdded = true;
                }
            }

            // Nothing could be placed. The client gets the unchanged inventory back, the reward is
            // lost and the trap is removed.
            if (!itemAdded)
            {
                // Hang trữ cứu trợ: Balo đầy do giao dịch vật phẩm khác diễn ra trong lúc RPS
                // Gửi JSON balo gốc về hành trang client (hàng trữ đồ sẽ được trả về đúng chỗ cũ)
                interactingPlayer.TargetLoadInventory(conn, interactingPlayer.serverInventoryJson);
                TargetNotifyClient(conn, "Balo đầy nên bạn để sổng mất " + earnedReward.itemName + "!");
                
                // Dọn sạch bẫy và kết thúc
                Despawn(gameObject);
                return;
            }
            else
            {
                // The stored JSON is updated first, then the same JSON is sent to the client and
                // saved.
                interactingPlayer.serverInventoryJson = JsonUtility.ToJson(server_data);
                interactingPlayer.TargetLoadInventory(conn, interactingPlayer.serverInventoryJson);
                interactingPlayer.SaveToDatabase();
            }
        }

        // 2. Cấp Pet thông qua PlayerPetManager (nếu thu thập Pet)
        if (won && earnedPetFrag != null)
        {
            var petMgr = interactingPlayer.GetComponent<PlayerPetManager>();
            if (petMgr != null)
            {
                // A false result means the pet was not added. The catch is then reported as failed
                // and the trap removed before any success message.
                if (petMgr.AddPetOrFragment(earnedPetFrag))
                {
                    ThanhTuu.Cong(interactingPlayer, LoaiThanhTuu.BatPet, 1);
                    interactingPlayer.SaveToDatabase();
                }
                else
                {
                    // Không nhận được Pet (balo đầy): thú sổng mất, không báo bắt thành công
                    interactingPlayer.TargetRPSOutcome(conn, false, monsterChoice, clientChoice, "Bạn để sổng mất " + earnedPetFrag.itemName + "!");
                    Despawn(gameObject);
                    return;
                }
            }
        }

        // 3. Gửi kết quả trả về client
        if (won)
        {
            if (earnedPetFrag != null)
            {
                string petMsg = $"Tuyệt vời! Bạn đã bắt thành công và thu phục được {earnedPetFrag.itemName}!";
                interactingPlayer.TargetRPSOutcome(conn, true, monsterChoice, clientChoice, petMsg);
            }
            else if (earnedReward != null)
            {
                string rewardMsg = $"Tuyệt vời! Bạn đã bắt thành công và nhận được {earnedReward.itemName}!";
                interactingPlayer.TargetRPSOutcome(conn, true, monsterChoice, clientChoice, rewardMsg);
            }
            else
            {
                // Reached on a win when neither index was valid, for example when the loot lists
                // were empty at trigger time.
                interactingPlayer.TargetRPSOutcome(conn, true, monsterChoice, clientChoice, "Có lỗi xảy ra: Chỉ số con thú bị bắt không hợp lệ!");
            }
        }
        else
        {
            string finalMsg = resultMessage;
            if (earnedReward != null)
            {
                finalMsg += $"\nThú chạy thoát, nhưng bẫy VIP đền bù cho bạn 1 {earnedReward.itemName}!";
                interactingPlayer.TargetRPSOutcome(conn, false, monsterChoice, clientChoice, finalMsg);
            }
            else
            {
                finalMsg += "\nThú hoang dã chạy thoát mất tiêu!";
                interactingPlayer.TargetRPSOutcome(conn, false, monsterChoice, clientChoice, finalMsg);
            }
        }

        // Xóa bẫy khỏi bản đồ sau khi xong tương tác
        Despawn(gameObject);
    }

    // Vẽ vòng tròn tương tác trong Scene để kiểm tra ở Editor (Debug)
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, interactRange);
    }
}
