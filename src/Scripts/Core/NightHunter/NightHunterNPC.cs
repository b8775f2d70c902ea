/*
 * Runs a clickable night-hunter shop NPC. A client click calls a server RPC. The server checks the
 * caller in Resolve, then applies the request: open, sell souls, buy an upgrade, buy oil or fetch
 * the leaderboard. Open, sell, upgrade and oil requests end in SendState. SendState builds a
 * NightShopState snapshot and sends it to that client as JSON with a status message, so the UI is
 * redrawn after each such request.
 */
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class NightHunterNPC : NetworkBehaviour
{
    [Header("Tương tác")]
    [Label("Khoảng cách bấm được")]
    public float interactDistance = 3.5f;

    private void Awake()
    {
        var col = GetComponent<Collider2D>();
        // Making the collider a trigger lets OnMouseDown pick up clicks on it without it acting as
        // a solid body.
        if (col != null) col.isTrigger = true;
    }

    private void OnMouseDown()
    {
        // Ignores clicks that land on UI elements drawn over the NPC.
        if (UIClickGuard.IsPointerOverUI()) return;
        CmdOpen();
    }

    /// <summary>
    /// RequireOwnership is false so any client may call this, and FishNet fills conn with the
    /// caller's connection.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void CmdOpen(NetworkConnection conn = null)
    {
        PlayerNightHunter h = Resolve(conn);
        if (h == null) return;
        SendState(conn, h, "Ta mua Linh Hồn, và cũng giúp ngươi rèn cái đèn ấy sáng hơn.");
    }

    private PlayerNightHunter Resolve(NetworkConnection conn)
    {
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return null;
        PlayerNightHunter hunter = stats.GetComponent<PlayerNightHunter>();
        if (hunter == null)
        {
            stats.TargetNotifyClient(conn, "Nhân vật chưa được gắn hệ Thợ Săn Ban Đêm.");
            return null;
        }
        // A caller in another scene is rejected with no notice, unlike the missing-component and
        // distance failures.
        if (stats.gameObject.scene != gameObject.scene) return null;
        if (Vector3.Distance(stats.transform.position, transform.position) > interactDistance)
        {
            stats.TargetNotifyClient(conn, "Bạn đứng quá xa Lão Gác Đêm.");
            return null;
        }
        // Makes sure the hunter's record exists before any balance, upgrade or oil value is read
        // or changed.
        hunter.ServerEnsureRecord();
        return hunter;
    }

    [Server]
    private void SendState(NetworkConnection conn, PlayerNightHunter h, string message)
    {
        PlayerStats stats = h.GetComponent<PlayerStats>();
        var levels = h.ServerGetUpgrades();
        int basePrice = NightHunterManager.CurrentSoulPrice();
        // For example, a base price of 100 with a sell bonus of 0.25 gives round(125) = 125. The
        // Max keeps the unit price at 1 or more even if the base price is 0.
        int unit = Mathf.Max(1, Mathf.RoundToInt(basePrice * (1f + NightHunterConfig.SellBonus(levels))));
        // oilPercent is oil divided by maxOil, and falls back to 0 when maxOil is not positive so
        // it never divides by zero.
        NightShopState state = new NightShopState
        {
            souls = h.ServerGetBankedSouls(),
            upgrades = NightHunterConfig.NormalizeUpgrades(levels),
            unitPrice = unit,
            basePrice = basePrice,
            earnedToday = stats != null ? stats.GetSoulGoldWonToday() : 0L,
            oilPrice = h.oilFlaskPrice,
            oilPercent = h.maxOil.Value > 0f ? h.oil.Value / h.maxOil.Value : 0f,
            inHuntMap = h.IsInHunterMap
        };
        TargetShowShop(conn, JsonUtility.ToJson(state), message);
    }

    [TargetRpc]
    private void TargetShowShop(NetworkConnection conn, string json, string message)
    {
        // Runs only on the target client and does nothing if no shop UI instance exists.
        if (NightHunterShopUI.Instance != null) NightHunterShopUI.Instance.Show(json, message, this);
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdSellSouls(int amount, NetworkConnection conn = null)
    {
        PlayerNightHunter h = Resolve(conn);
        if (h == null) return;
        // An amount of zero or less means sell all banked souls, capped at int.MaxValue so the
        // cast cannot overflow.
        if (amount <= 0) amount = (int)System.Math.Min(h.ServerGetBankedSouls(), int.MaxValue);
        string msg = h.ServerSellSouls(amount);
        SendState(conn, h, msg);
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdBuyUpgrade(int nodeIndex, NetworkConnection conn = null)
    {
        PlayerNightHunter h = Resolve(conn);
        if (h == null) return;
        string msg = h.ServerBuyUpgrade(nodeIndex);
        SendState(conn, h, msg);
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdBuyOil(NetworkConnection conn = null)
    {
        PlayerNightHunter h = Resolve(conn);
        if (h == null) return;
        bool ok = h.ServerBuyOilFlask();
        SendState(conn, h, ok ? "Đèn đã được đổ thêm dầu." : "Không mua được bình dầu.");
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdLeaderboard(NetworkConnection conn = null)
    {
        PlayerNightHunter h = Resolve(conn);
        if (h == null) return;
        // Sends an empty string when no leaderboard instance exists.
        string json = NightHunterLeaderboard.Instance != null ? NightHunterLeaderboard.Instance.GetTopJson() : "";
        TargetShowLeaderboard(conn, json);
    }

    [TargetRpc]
    private void TargetShowLeaderboard(NetworkConnection conn, string json)
    {
        if (NightHunterShopUI.Instance != null) NightHunterShopUI.Instance.ShowLeaderboard(json);
    }
}
