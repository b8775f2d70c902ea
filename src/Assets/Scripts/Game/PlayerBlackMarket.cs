/*
 * Relays a black-market exchange between the owning client and the server. The client calls server
 * RPCs, and the server passes the work to BlackMarketManager. Replies come back only to the owner
 * as target RPCs, which raise the static events and show a notice. Local keeps the owned instance
 * for client code.
 */
using System;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

/// <summary>
/// Thin Client Bridge cho Chợ Đen. Không chứa rule giao dịch — mọi logic ở server.
/// </summary>
public class PlayerBlackMarket : NetworkBehaviour
{
    public static PlayerBlackMarket Local { get; private set; }
    public static event Action<BlackMarketInfoMsg> OnInfo;
    public static event Action<BlackMarketResultMsg> OnResult;
    private PlayerStats stats;

    public PlayerStats Stats => stats;

    public override void Awake()
    {
        base.Awake();
        // Cached here for server use, since CmdRequestInfo needs the account username and silently
        // sends nothing when it is missing.
        stats = GetComponent<PlayerStats>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Local = this;
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Cleared only if it still points here, so another instance's registration survives.
        if (Local == this) Local = null;
    }

    [ServerRpc]
    public void CmdRequestInfo()
    {
        if (BlackMarketManager.Instance == null || stats == null) return;
        TargetInfo(Owner, BlackMarketManager.Instance.BuildInfo(stats.accountUsername));
    }

    [ServerRpc]
    public void CmdExchangeDiamondToGold(int diamondAmount)
    {
        BlackMarketManager.Instance?.ServerExchangeDiamondToGold(this, diamondAmount);
    }

    public void SendResult(bool ok, string message, bool refreshInfo = false)
    {
        TargetResult(Owner, new BlackMarketResultMsg { ok = ok, message = message, refreshInfo = refreshInfo });
    }

    [TargetRpc]
    private void TargetInfo(NetworkConnection c, BlackMarketInfoMsg msg)
    {
        OnInfo?.Invoke(msg);
    }

    [TargetRpc]
    private void TargetResult(NetworkConnection c, BlackMarketResultMsg msg)
    {
        OnResult?.Invoke(msg);
        GameNotice.Show(msg.message, msg.ok ? GameNotice.Kind.Success : GameNotice.Kind.Error);
        // The Local == this check means only the owned instance calls CmdRequestInfo, which sends
        // a second round trip to fetch fresh info after the result.
        if (msg.refreshInfo && Local == this) CmdRequestInfo();
    }
}
