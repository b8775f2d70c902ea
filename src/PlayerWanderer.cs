using System;
using UnityEngine;
using FishNet.Connection;
using FishNet.Object;

/// <summary>
/// Phần giao tiếp của mỗi người chơi với người lang thang bí ẩn:
/// hỏi thông tin, nhận nhiệm vụ, hoàn thành nhiệm vụ.
///
/// Client gửi yêu cầu qua ServerRpc; server xử lý qua WandererManager và
/// trả kết quả về đúng người chơi qua TargetRpc.
/// </summary>
public class PlayerWanderer : NetworkBehaviour
{
    private PlayerStats stats;

    /// <summary>Bản của nhân vật do client này sở hữu.</summary>
    public static PlayerWanderer Local { get; private set; }

    /// <summary>Sự kiện phía client khi nhận thông tin / kết quả từ server.</summary>
    public static event Action<WandererInfoMsg> OnInfo;
    public static event Action<WandererResultMsg> OnResult;

    public PlayerStats Stats => stats;

    public override void Awake()
    {
        base.Awake();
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
        // Cleared only if this instance is still the registered local one, so a newer owner is not
        // dropped.
        if (Local == this) Local = null;
    }

    // Báo cho Manager khi người chơi rời server.
    public override void OnStopServer()
    {
        base.OnStopServer();
        // Runs on the server when this object stops, letting the manager handle the player's
        // departure.
        if (WandererManager.Instance != null)
            WandererManager.Instance.ServerPlayerLeft(this);
    }

    // ---------------------------------------------------------------
    //  YÊU CẦU TỪ CLIENT
    // ---------------------------------------------------------------
    /// <summary>Hỏi thông tin nhiệm vụ hiện tại.</summary>
    [ServerRpc]
    public void CmdRequestInfo()
    {
        if (WandererManager.Instance == null || DatabaseManager.Instance == null) return;
        SendInfo();
    }

    /// <summary>Nhận nhiệm vụ.</summary>
    [ServerRpc]
    public void CmdAcceptQuest()
    {
        if (WandererManager.Instance == null) return;
        WandererManager.Instance.ServerAcceptQuest(this);
    }

    /// <summary>Hoàn thành nhiệm vụ với loại phần thưởng đã chọn.</summary>
    [ServerRpc]
    public void CmdCompleteQuest(int rewardType)
    {
        if (WandererManager.Instance == null) return;
        WandererManager.Instance.ServerCompleteQuest(this, rewardType);
    }

    // ---------------------------------------------------------------
    //  GỬI TỪ SERVER
    // ---------------------------------------------------------------
    /// <summary>Gửi thông tin nhiệm vụ cho chủ của nhân vật này.</summary>
    public void SendInfo()
    {
        // Meant to run on the server. The reply goes only to this object's owner connection.
        if (WandererManager.Instance == null || stats == null || DatabaseManager.Instance == null) return;

        WandererManager w = WandererManager.Instance;
        string who = stats.accountUsername;

        // 0 means no quest or nobody has accepted it, 1 means this account accepted it, 2 means
        // another account holds it. Matching is by account username, not by connection.
        int state = 0;
        if (w.HasQuest)
        {
            if (w.Accepter == who) state = 1;
            else if (!string.IsNullOrEmpty(w.Accepter)) state = 2;
        }

        // Inventory is counted only while a quest exists. Otherwise the player is reported as
        // having 0.
        int have = w.HasQuest ? stats.ServerCountItem(w.QuestItem) : 0;

        // The countdown is sent only to the accepter. Everyone else receives 0 seconds.
        TargetInfo(Owner, new WandererInfoMsg
        {
            hasQuest       = w.HasQuest,
            questItemName  = w.QuestItem,
            questAmount    = w.QuestAmount,
            questState     = state,
            secondsLeft    = state == 1 ? w.SecondsLeft : 0f,
            haveAmount     = have,
            rewardGold     = w.rewardGold,
            crimeReduce    = w.crimeReduceAmount
        });
    }

    /// <summary>Gửi kết quả một thao tác cho chủ của nhân vật này.</summary>
    public void SendResult(bool ok, string message, bool refreshInfo)
    {
        TargetResult(Owner, new WandererResultMsg
        {
            ok        = ok,
            message   = message,
            refreshInfo = refreshInfo
        });
    }

    [TargetRpc]
    private void TargetInfo(NetworkConnection c, WandererInfoMsg msg)
    {
        OnInfo?.Invoke(msg);
    }

    [TargetRpc]
    private void TargetResult(NetworkConnection c, WandererResultMsg msg)
    {
        OnResult?.Invoke(msg);
        GameNotice.Show(msg.message, msg.ok ? GameNotice.Kind.Success : GameNotice.Kind.Error);

        // Nếu được yêu cầu, hỏi lại thông tin để làm mới giao diện.
        if (msg.refreshInfo && Local == this)
            CmdRequestInfo();
    }
}
