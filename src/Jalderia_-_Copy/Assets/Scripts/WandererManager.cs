using System.Collections.Generic;
using FishNet;
using UnityEngine;

/// Quản lý Lão Hành Giả ở PHÍA SERVER. Mọi thứ liên quan đến nhiệm vụ phải
/// nằm ở đây — client chỉ được tin là đã nhận nhiệm vụ nếu server xác nhận.
///
/// LUẬT CHIA QUÀ (theo yêu cầu chơi game):
///   * Chỉ một người nhận được một nhiệm vụ tại một thời điểm.
///   * Ai nhanh tay hơn được, người khác phải chờ nhiệm vụ sau.
///   * Chọn 1 trong 3 phần thưởng: – Tội ác, + Xu, hoặc Quà bí mật.
public class WandererManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance. Later copies destroy themselves, so callers always reach
    /// the one that survives.
    /// </summary>
    public static WandererManager Instance { get; private set; }

    // ============================================================
    //  Tham số nhiệm vụ. Sửa theo tốc độ server của bạn — có server chỉ cần
    //  2-3 phút là hết đồ trên bản đồ, khi đó nên tăng giới hạn.
    // ============================================================

    [Header("Nhiệm vụ nhặt đồ")]
    [Tooltip("Mỗi nhiệm vụ cần lấy ít nhất / nhiều nhất bao nhiêu món.")]
    public int minQuestAmount = 1;
    /// <summary>
    /// The upper bound is inclusive: the quest amount is drawn with maxQuestAmount + 1 because
    /// integer Random.Range excludes its top, so 1 and 5 give 1 to 5.
    /// </summary>
    public int maxQuestAmount = 5;

    [Tooltip("Thời hạn hoàn thành, tính bằng GIÂY THẬT. Ngẫu nhiên trong khoảng này.")]
    public float minQuestSeconds = 180f;
    /// <summary>
    /// The float Random.Range includes both ends, so with 180 and 420 the deadline falls between
    /// three and seven minutes after acceptance.
    /// </summary>
    public float maxQuestSeconds = 420f;

    [Tooltip("Danh sách vật phẩm DỰ PHÒNG khi trên bản đồ không có đồ nào rơi. " +
             "Kéo vài ItemData phổ biến vào để NPC luôn có nhiệm vụ để giao.")]
    public List<ItemData> fallbackItems = new List<ItemData>();

    [Header("Phần thưởng nhiệm vụ")]
    public int rewardGold = 3000;
    public int crimeReduceAmount = 5;

    [System.Serializable]
    public class SecretGiftEntry
    {
        public ItemData item;
        public int amount = 1;
        /// <summary>
        /// RollSecretGift counts any weight below 1 as 1, so no configured entry ever has zero
        /// chance.
        /// </summary>
        [Range(1, 100)] public int weight = 10;
    }

    [Tooltip("Quà bí mật: kéo ItemData vào cùng trọng số. Trọng số nhỏ = hiếm. " +
             "Server bốc theo trọng số nên đồ hiếm thì ít khi ra.")]
    public List<SecretGiftEntry> secretGifts = new List<SecretGiftEntry>();

    // ============================================================
    //  Trạng thái hiện tại — chỉ nằm trên server
    // ============================================================

    string questItemName = "";           // rỗng = đang chờ sinh nhiệm vụ mới
    int questAmount;
    string accepter = "";                // rỗng = chưa ai nhận
    float deadline;                      // Time.time khi hết hạn, = 0 khi chưa ai nhận
    ItemData questItemData;              // vật phẩm của nhiệm vụ hiện tại

    public bool HasQuest => !string.IsNullOrEmpty(questItemName);
    public string QuestItem => questItemName;
    public int QuestAmount => questAmount;
    public string Accepter => accepter;

    /// <summary>Giây còn lại. Client đọc cho hiển thị đếm ngược.</summary>
    public float SecondsLeft => Mathf.Max(0f, deadline - Time.time);

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Scene chính trong world là DontDestroyOnLoad — nếu object này lại là
        // con của Main, Unity không cho DontDestroyOnLoad tách nó ra.
        if (transform.parent != null)
            transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    void OnDestroy()
    {
        // Clearing only when this object is the registered one keeps a destroyed duplicate from
        // wiping the real instance.
        if (Instance == this) Instance = null;
    }

    // ============================================================
    //  Vòng đời nhiệm vụ (chỉ chạy trên server)
    // ============================================================

    float nextGenTry;

    void Update()
    {
        // Clients run this component too but never create or expire quests. Every quest state
        // change happens on the server.
        if (!InstanceFinder.IsServerStarted) return;

        if (!HasQuest)
        {
            // Thử sinh lại mỗi vài giây cho đến khi có đồ trên bản đồ.
            if (Time.time >= nextGenTry)
            {
                // Set before the attempt so a failed try waits five seconds instead of scanning
                // the scene every frame.
                nextGenTry = Time.time + 5f;
                TryGenerateQuest();
            }
            return;
        }

        // Đang có người nhận nhiệm vụ mà hết giờ mà vẫn chưa nộp đủ → hủy,
        // sinh nhiệm vụ khác. Người khác lại được nhận (luật: chỉ một người).
        if (!string.IsNullOrEmpty(accepter) && Time.time >= deadline)
        {
            Debug.Log($"[Wanderer] Nhiem vu '{questItemName}' het gio, {accepter} khong kip. Ra nhiem vu khac.");
            // ClearQuest runs first. If no item can be picked, the state stays empty and the
            // no-quest branch retries every five seconds.
            ClearQuest();
            TryGenerateQuest();
        }
    }

    /// <summary>
    /// Chọn ngẫu nhiên một vật phẩm đang nằm trên bản đồ. Nếu không có gì, dùng
    /// danh sách dự phòng. Không tìm ra vật phẩm nào thì giữ nguyên trạng thái
    /// "chưa có nhiệm vụ" — lần Update sau thử lại.
    /// </summary>
    void TryGenerateQuest()
    {
        ItemData picked = null;

        // Lấy danh sách vật phẩm rớt thật trên bản đồ. Trùng nhau thì chỉ
        // tính một loại, nếu không không phải loại nào cũng ra.
        DroppedItem[] drops = FindObjectsByType<DroppedItem>(FindObjectsSortMode.None);
        if (drops != null && drops.Length > 0)
        {
            var onMap = new List<ItemData>();
            foreach (var d in drops)
            {
                if (d == null || d.itemData.Value == null) continue;
                // With duplicates removed, each item type is equally likely however many copies
                // lie on the map. Ten apples and one sword give each a 1-in-2 chance.
                if (!onMap.Contains(d.itemData.Value)) onMap.Add(d.itemData.Value);
            }
            if (onMap.Count > 0)
                picked = onMap[Random.Range(0, onMap.Count)];
        }

        // Không có trên bản đồ thì dùng danh sách dự phòng.
        if (picked == null && fallbackItems != null && fallbackItems.Count > 0)
        {
            // Null slots are skipped by drawing again, up to five draws. If all five hit nulls, no
            // quest is made this round.
            for (int attempts = 0; attempts < 5 && picked == null; attempts++)
            {
                var cand = fallbackItems[Random.Range(0, fallbackItems.Count)];
                if (cand != null) picked = cand;
            }
        }

        // Leaving the state untouched keeps HasQuest false, and that is what makes Update try
        // again.
        if (picked == null) return;

        questItemData = picked;
        questItemName = picked.itemName;
        questAmount = Random.Range(minQuestAmount, maxQuestAmount + 1);
        // A new quest always starts unclaimed. Deadline 0 means no timer is running.
        accepter = "";
        deadline = 0f;
        Debug.Log($"[Wanderer] Nhiem vu moi: mang {questAmount} '{questItemName}' ve.");
    }

    void ClearQuest()
    {
        questItemName = "";
        questItemData = null;
        questAmount = 0;
        accepter = "";
        deadline = 0f;
    }

    // ============================================================
    //  Nhận / hoàn thành — chỉ gọi từ PlayerWanderer đã qua kiểm tra
    // ============================================================

    public void ServerAcceptQuest(PlayerWanderer player)
    {
        // The accepter is matched by account username, so a player without Stats can neither claim
        // nor be compared.
        if (player == null || player.Stats == null) return;

        if (!HasQuest)
        {
            player.SendResult(false, "Hiện chưa có nhiệm vụ nào.", refreshInfo: true);
            return;
        }
        if (!string.IsNullOrEmpty(accepter))
        {
            if (accepter == player.Stats.accountUsername)
                player.SendResult(false, "Bạn đang làm nhiệm vụ này rồi.", refreshInfo: true);
            else
                player.SendResult(false, "Người khác nhanh tay hơn rồi! Chờ nhiệm vụ sau nhé.", refreshInfo: true);
            return;
        }

        accepter = player.Stats.accountUsername;
        // The timer starts only on acceptance, so an unclaimed quest never expires.
        deadline = Time.time + UnityEngine.Random.Range(minQuestSeconds, maxQuestSeconds);

        // Rounded up, so 181 seconds left reads as 4 minutes.
        int phut = Mathf.CeilToInt(SecondsLeft / 60f);
        player.SendResult(true,
            $"Nhận nhiệm vụ! Mang {questAmount} {questItemName} về trong ~{phut} phút.",
            refreshInfo: true);
    }

    public void ServerCompleteQuest(PlayerWanderer player, int rewardType)
    {
        if (player == null || player.Stats == null) return;

        string username = player.Stats.accountUsername;
        // Only the current accepter may turn in. This also rejects a turn-in after the quest
        // expired and was replaced.
        if (!HasQuest || accepter != username)
        {
            player.SendResult(false, "Bạn không phải người đang làm nhiệm vụ này.", refreshInfo: true);
            return;
        }

        // Checked first so a short backpack gets a clear message before any consume is attempted.
        if (player.Stats.ServerCountItem(questItemName) < questAmount)
        {
            player.SendResult(false, $"Chưa đủ {questAmount} {questItemName} trong balo.", refreshInfo: true);
            return;
        }

        // Trừ trước, quà phát sau — nếu phát quà trước mà lỡ trừ lỗi thì người
        // chơi có quà mà vẫn còn vật phẩm.
        if (!player.Stats.ServerTryConsumeItem(questItemName, questAmount))
        {
            player.SendResult(false, "Không trừ được vật phẩm, thử lại.", refreshInfo: true);
            return;
        }

        // rewardType arrives as an int. Any value other than CrimeReduce or Gold falls through to
        // the secret gift branch.
        string rewardLog = GiveReward(player, (WandererRewardType)rewardType);
        ThanhTuu.Cong(player.Stats, LoaiThanhTuu.NhiemVu, 1);

        // Logged before ClearQuest because the message reads questItemName and questAmount, which
        // ClearQuest resets.
        Debug.Log($"[Wanderer] {username} hoan thanh nhiem vu '{questItemName}' x{questAmount}, thuong: {rewardLog}");

        ClearQuest();
        TryGenerateQuest();

        player.SendResult(true, "Hoàn thành nhiệm vụ! " + rewardLog, refreshInfo: true);
    }

    string GiveReward(PlayerWanderer player, WandererRewardType type)
    {
        var stats = player.Stats;

        switch (type)
        {
            case WandererRewardType.CrimeReduce:
            {
                var crime = stats.GetComponent<CrimeSystem>();
                if (crime != null) crime.ServerAddCrime(-crimeReduceAmount);
                stats.SaveToDatabase();
                return $"giảm {crimeReduceAmount} điểm tội ác.";
            }

            case WandererRewardType.Gold:
            {
                // AddCoins gộp thẳng vào balo.
                int room = int.MaxValue - stats.coins.Value;
                stats.AddCoins(Mathf.Min(rewardGold, room));
                stats.SaveToDatabase();
                return $"nhận {rewardGold:N0} xu.";
            }

            default:
            {
                var gift = RollSecretGift();
                if (gift == null || gift.item == null)
                {
                    // Chưa cấu hình quà — đừng để người chơi mất lượt.
                    int room = int.MaxValue - stats.coins.Value;
                    stats.AddCoins(Mathf.Min(rewardGold, room));
                    stats.SaveToDatabase();
                    return $"(chưa cấu hình quà) nhận tạm {rewardGold:N0} xu.";
                }

                // A return value of zero or less is treated as the gift not being received.
                int dropped = stats.ServerAddItem(gift.item, gift.amount);
                if (dropped <= 0)
                {
                    // Balo đầy thì coi như mất quà — nhưng vẫn tính là xong nhiệm
                    // vụ, nếu không người chơi bị trừ đồ mà không được thưởng gì.
                    player.SendResult(false, "Balo đầy nên không nhận được quà bí mật! Nhiệm vụ vẫn tính hoàn thành.", refreshInfo: false);
                    return "nhưng balo đầy nên quà bay mất.";
                }
                // Pushes the server inventory to the owning client so its backpack shows the new
                // gift.
                stats.TargetLoadInventory(player.Owner, stats.serverInventoryJson);
                stats.SaveToDatabase();
                return $"mở được quà bí mật: {dropped} {gift.item.itemName}!";
            }
        }
    }

    SecretGiftEntry RollSecretGift()
    {
        if (secretGifts == null || secretGifts.Count == 0) return null;

        // Two entries weighted 10 and 30 give a total of 40. A roll of 0–9 picks the first and
        // 10–39 the second. Null entries are skipped in both passes so the sums agree.
        int total = 0;
        foreach (var g in secretGifts)
            if (g != null && g.item != null) total += Mathf.Max(1, g.weight);
        if (total <= 0) return null;

        int roll = Random.Range(0, total);
        int acc = 0;
        foreach (var g in secretGifts)
        {
            if (g == null || g.item == null) continue;
            acc += Mathf.Max(1, g.weight);
            if (roll < acc) return g;
        }
        return null;
    }

    /// <summary>
    /// Releases the claim without ending the quest, so the same item and amount stay open for
    /// anyone else.
    /// </summary>
    public void ServerPlayerLeft(PlayerWanderer player)
    {
        if (player == null || player.Stats == null) return;
        if (HasQuest && accepter == player.Stats.accountUsername)
        {
            // Nhả nhiệm vụ để người khác nhận. Không trừ gì của người chơi.
            accepter = "";
            deadline = 0f;
        }
    }
}
