/*
 * Runs on the server and announces the spring festival's phase changes to clients through world
 * chat. While the server is running, it listens to TimeManager.OnDayChanged. In months 1 to 3 it
 * broadcasts one message on day 1, when flower collecting starts, and one on day 16, when the
 * exchange shop opens. These days match the phase boundaries in SpringEventCore.IsCollectingPhase
 * and IsShoppingPhase.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Broadcast;
using FishNet;

/// <summary>
/// Quản lý lễ hội mùa xuân.
/// </summary>
public class SpringEventManager : NetworkBehaviour
{
    public static SpringEventManager Instance;

    void Awake()
    {
        // The first instance stays registered; any later copy destroys its whole game object.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Subscribing only in OnStartServer means only the server sends the announcements.
        global::TimeManager.OnDayChanged += CheckSpringEventDay;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Unsubscribing here keeps the static event from holding on to this handler after the
        // server stops.
        global::TimeManager.OnDayChanged -= CheckSpringEventDay;
    }

    private void CheckSpringEventDay(int day)
    {
        // The month comes from the synced TimeManager, so without an instance no message is sent.
        if (global::TimeManager.Instance == null) return;
        int month = global::TimeManager.Instance.currentMonth.Value;

        // Chỉ chạy ở tháng 1, 2, 3
        if (month >= 1 && month <= 3)
        {
            if (day == 1)
            {
                SendSystemChat($"[Hệ Thống] Lễ Hội Mùa Xuân (Tháng {month}) đã bắt đầu! Hãy gom hoa và đến gặp NPC Sự Kiện nhé!");
            }
            else if (day == 16)
            {
                SendSystemChat($"[Hệ Thống] Đã hết thời gian gom hoa! Cửa hàng đổi đồ Mùa Xuân Tháng {month} đã mở, hãy đến đổi điểm lấy quà nào!");
            }
        }
    }

    private void SendSystemChat(string message)
    {
        WorldChatBroadcastMsg chatMsg = new WorldChatBroadcastMsg
        {
            senderName = "SYSTEM",

            message = message
        };
        // The message is broadcast by the server to connected clients, with "SYSTEM" as the
        // sender.
        InstanceFinder.ServerManager.Broadcast(chatMsg);
    }
}
