/*
 * Looks up another player's equipment by character name and shows it to the asking client. A
 * client sends RequestPlayerInfoBroadcast. The server scans the loaded PlayerStats for a
 * case-insensitive name match and rebuilds a PlayerEquipmentInfo from that player's server-side
 * inventory JSON. It sends the result back to the requester only. On the client, a null info means
 * no player was found, and anything else goes to PlayerInfoPanelUI. The two handlers are
 * registered in OnEnable and removed in OnDisable, so the manager answers only while enabled.
 */
using UnityEngine;
using FishNet;
using FishNet.Connection;
using FishNet.Transporting;
using FishNet.Broadcast;

// =============================================================================
// Player Equipment Info
// Lưu thông tin đồ đạc và stats tổng hợp của 1 người chơi
// =============================================================================
[System.Serializable]
public class PlayerEquipmentInfo
{
    public string playerName;
    /// <summary>
    /// Every per-slot array has five entries, matching the fixed five-slot loop in
    /// BuildEquipmentInfo and the order of the saved equippedItems array.
    /// </summary>
    public string[] equippedItemNames = new string[5];
    public int[] upgradeLevels = new int[5];

    public float[] bonusHealthPerSlot = new float[5];
    public float[] bonusSpeedPerSlot = new float[5];
    public float[] bonusExpPerSlot = new float[5];

    /// <summary>
    /// Computed as base 100 scaled by the summed percent bonus plus the flat bonus. It falls back
    /// to 100 when the inventory can't be read.
    /// </summary>
    public float totalMaxHP;
    public float totalBonusExp;
    public float totalBonusSell;
    public float totalBonusSpeed;
}

// =============================================================================
// Player Info Manager  MANAGER CLIENT + SERVER
// =============================================================================
public class PlayerInfoManager : MonoBehaviour
{
    public static PlayerInfoManager Instance { get; private set; }

    private void Awake()
    {
        // A second copy destroys itself, so the broadcast handlers are registered by one manager
        // only.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // DontDestroyOnLoad is only called on a root object, so a parented manager stays tied to
        // its scene.
        if (transform.parent == null)
        {
            DontDestroyOnLoad(gameObject);
        }
    }

    // -------------------------------------------------------------
    // Đăng ký / hủy listener
    // -------------------------------------------------------------
    private void OnEnable()
    {
        // This is the only place registration happens, so the network managers must already exist
        // when the component is enabled.
        if (InstanceFinder.ServerManager != null)
            InstanceFinder.ServerManager.RegisterBroadcast<RequestPlayerInfoBroadcast>(OnServerReceiveRequest);

        if (InstanceFinder.ClientManager != null)
            InstanceFinder.ClientManager.RegisterBroadcast<ResponsePlayerInfoBroadcast>(OnClientReceiveResponse);
    }

    private void OnDisable()
    {
        if (InstanceFinder.ServerManager != null)
            InstanceFinder.ServerManager.UnregisterBroadcast<RequestPlayerInfoBroadcast>(OnServerReceiveRequest);

        if (InstanceFinder.ClientManager != null)
            InstanceFinder.ClientManager.UnregisterBroadcast<ResponsePlayerInfoBroadcast>(OnClientReceiveResponse);
    }

    // -------------------------------------------------------------
    // Client call request info
    // -------------------------------------------------------------
    public void RequestPlayerInfo(string targetCharName)
    {
        // An empty name sends nothing, so no response comes back either.
        if (string.IsNullOrEmpty(targetCharName)) return;

        RequestPlayerInfoBroadcast req = new RequestPlayerInfoBroadcast
        {
            targetCharName = targetCharName
        };

        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.Broadcast(req, Channel.Reliable);
        }
    }

    // -------------------------------------------------------------
    // Server Logic
    // -------------------------------------------------------------
    private void OnServerReceiveRequest(NetworkConnection conn, RequestPlayerInfoBroadcast msg, Channel channel)
    {
        PlayerStats foundTarget = null;
        
        // Every loaded PlayerStats is scanned on each request, and the first name match wins.
        PlayerStats[] allPlayers = FindObjectsOfType<PlayerStats>();
        foreach (var p in allPlayers)
        {
            if (p.playerName.Value.Equals(msg.targetCharName, System.StringComparison.OrdinalIgnoreCase))
            {
                foundTarget = p;
                break;
            }
        }

        if (foundTarget == null)
        {
            // A response with null info tells the client the name wasn't found.
            conn.Broadcast(new ResponsePlayerInfoBroadcast { info = null }, true);
            return;
        }

        string invJson = foundTarget.serverInventoryJson;
        PlayerEquipmentInfo data = BuildEquipmentInfo(foundTarget.playerName.Value, invJson);

        conn.Broadcast(new ResponsePlayerInfoBroadcast { info = data }, true);
    }

    private void OnClientReceiveResponse(ResponsePlayerInfoBroadcast msg, Channel channel)
    {
        if (msg.info == null)
        {
            Debug.LogWarning("[PlayerInfoManager] Không tìm thấy dữ liệu người chơi.");
            return;
        }
        
        if (PlayerInfoPanelUI.Instance != null)
        {
            PlayerInfoPanelUI.Instance.ShowPlayerInfo(msg.info);
        }
    }

    private PlayerEquipmentInfo BuildEquipmentInfo(string charName, string invJson)
    {
        PlayerEquipmentInfo pInfo = new PlayerEquipmentInfo();
        pInfo.playerName = charName;

        // An empty, unparsable or null inventory all give the same result: just the name and 100
        // max HP.
        if (string.IsNullOrEmpty(invJson))
        {
            pInfo.totalMaxHP = 100f;
            return pInfo;
        }

        InventorySaveData saveData;
        try
        {
            saveData = JsonUtility.FromJson<InventorySaveData>(invJson);
        }
        catch
        {
            pInfo.totalMaxHP = 100f;
            return pInfo;
        }

        if (saveData == null)
        {
            pInfo.totalMaxHP = 100f;
            return pInfo;
        }

        // Tính số liệu hiển thị từ đồ đang trang bị
        float baseMaxHP = 100f;
        float bonusHpFlat = 0f;
        float bonusHpPercent = 0f;
        float bonusExp = 0f;
        float bonusSell = 0f;
        float bonusSpeed = 0f;

        for (int i = 0; i < 5; i++)
        {
            // A missing or short equippedItems array counts as an empty slot, and its name is
            // stored as "".
            string itemName = (saveData.equippedItems != null && i < saveData.equippedItems.Length) ? saveData.equippedItems[i] : null;
            pInfo.equippedItemNames[i] = string.IsNullOrEmpty(itemName) ? "" : itemName;

            if (!string.IsNullOrEmpty(itemName))
            {
                InventoryItemData eqData = (saveData.equippedItemsData != null && i < saveData.equippedItemsData.Length) ? saveData.equippedItemsData[i] : null;
                ItemData item = ItemData.FindItem(itemName);

                if (item != null)
                {
                    // With useRandomStatsOnly set, the item's base stats are dropped and only the
                    // rolled values below count.
                    bool randomOnly = (eqData != null && eqData.useRandomStatsOnly);
                    float hp = randomOnly ? 0f : item.bonusMaxHealth;
                    float hpPct = randomOnly ? 0f : item.bonusHealthPercent;
                    float expPct = randomOnly ? 0f : item.bonusExpPercent;
                    float sellPct = randomOnly ? 0f : item.bonusSellPricePercent;

                    if (eqData != null)
                    {
                        // Each stat is (base + rolled) times its multiplier. For example, base HP
                        // 50, rolled 10 and multiplier 1.2 give 72.
                        hp = (hp + eqData.randMaxHealth) * eqData.heSoMaxHealth;
                        hpPct = (hpPct + eqData.randHealthPercent) * eqData.heSoHealthPercent;
                        expPct = (expPct + eqData.randExpPercent) * eqData.heSoExpPercent;
                        sellPct = (sellPct + eqData.randSellPricePercent) * eqData.heSoSellPrice;
                    }

                    bonusHpFlat += hp;
                    bonusHpPercent += hpPct;
                    bonusExp += expPct;
                    bonusSell += sellPct;

                    // Per-slot values are only written when the slot has save data. Without it
                    // they stay 0, while the totals still include the item's base stats.
                    if (eqData != null)
                    {
                        pInfo.upgradeLevels[i] = eqData.upgradeLevel;
                        pInfo.bonusHealthPerSlot[i] = hp;
                        pInfo.bonusExpPerSlot[i] = expPct;
                    }
                }
            }
        }

        // Percent bonuses are fractions. For example, a summed 0.2 with a flat 72 gives 100 × 1.2
        // + 72 = 192.
        pInfo.totalMaxHP = (baseMaxHP * (1f + bonusHpPercent)) + bonusHpFlat;
        pInfo.totalBonusExp = bonusExp;
        pInfo.totalBonusSell = bonusSell;
        pInfo.totalBonusSpeed = bonusSpeed;

        return pInfo;
    }
}
