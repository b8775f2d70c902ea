using UnityEngine;
using FishNet.Object;
using System;
using System.Collections.Generic;

/// <summary>
/// Field names, including reward_claimed, are the serialized keys. Renaming one changes the
/// expected data.
/// </summary>
[Serializable]
public class AutumnTopData
{
    public string username;
    public string charName;
    public int points;
    public int rank;
    public bool reward_claimed;
}

/// <summary>
/// Wraps the list in an object so it can be serialized as a single object holding the array.
/// </summary>
[Serializable]
public class SerializationAutumnTopWrapper
{
    public List<AutumnTopData> list;
}

/// <summary>
/// [CORE][LOGIC] Các điều kiện phase và điểm của sự kiện, không phụ thuộc Unity.
/// </summary>
public static class AutumnEventCore
{
    /// <summary>
    /// Month and day are compared as plain numbers: racing in months 7–8, submitting on days 1–15
    /// of month 9, rewards on days 16–30. Day 31 of month 9, if it occurs, is in neither phase.
    /// </summary>
    public static bool IsRacingPhase(int currentMonth)
    {
        return currentMonth == 7 || currentMonth == 8;
    }

    public static bool IsSubmitPhase(int currentMonth, int currentDay)
    {
        return currentMonth == 9 && currentDay >= 1 && currentDay <= 15;
    }

    public static bool IsRewardPhase(int currentMonth, int currentDay)
    {
        return currentMonth == 9 && currentDay >= 16 && currentDay <= 30;
    }

    /// <summary>
    /// Tính điểm nộp của một loại cá trong tháng hiện tại.
    /// Điểm được roll ngẫu nhiên từ 10 đến 100 nhưng giữ CỐ ĐỊNH trong cả tháng
    /// (seed = năm * 100 + tháng + hash tên cá).
    /// </summary>
    public static int GetFishPoint(string fishName, int currentYear, int currentMonth)
    {
        // Example: year 3, month 7 and a fish name with hash 0 give seed 307. The same name, year
        // and month always give the same point. Next's upper bound is exclusive, so the range is
        // 10–100.
        int seed = (currentYear * 100 + currentMonth) + GetStringHash(fishName);
        return new System.Random(seed).Next(10, 101);
    }

    private static int GetStringHash(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Overflow wraps instead of throwing. Unlike string.GetHashCode, the result is the same on
        // every run, which keeps points stable. Example: "A" gives 23*31 + 65 = 778.
        unchecked
        {
            int hash = 23;
            foreach (char c in text)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }
}

/// <summary>
/// [MANAGER][SERVER] Thông báo các giai đoạn của Lễ Hội Câu Cá Mùa Thu.
/// </summary>
public class AutumnEventManager : NetworkBehaviour
{
    public static AutumnEventManager Instance;

    public override void Awake()
    {
        base.Awake();

        // Only the first instance is kept. Later copies destroy their own GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Đăng ký lắng nghe sự kiện đổi ngày của trục thời gian thế giới
        global::TimeManager.OnDayChanged += CheckAutumnEventDay;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        global::TimeManager.OnDayChanged -= CheckAutumnEventDay;
    }

    /// <summary>
    /// Gọi khi sang ngày mới. Thông báo phase mới đến toàn bộ người chơi.
    /// </summary>
    private void CheckAutumnEventDay(int day)
    {
        if (global::TimeManager.Instance == null) return;

        // The day comes from the event, but the month is read from TimeManager at call time.
        int currentMonth = global::TimeManager.Instance.currentMonth.Value;

        if (day == 1)
        {
            if (currentMonth == 7)
            {
                SendSystemChat("[Hệ Thống] Sự kiện Lễ Hội Câu Cá Mùa Thu bắt đầu! Hãy tới mua bẫy cá tại NPC Mùa Thu.");
            }
            else if (currentMonth == 9)
            {
                SendSystemChat("[Hệ Thống] Đã sang tháng 9! Sự kiện Lễ Hội Câu Cá chuyển sang Giai đoạn Nộp cá (Đến ngày 15).");
            }
        }

        // Day 16 of month 9 is the first day of the reward phase in AutumnEventCore.
        if (currentMonth == 9 && day == 16)
        {
            SendSystemChat("[Hệ Thống] Đã kết thúc nộp cá Mùa Thu! Bảng Xếp Hạng Top 10 đã chốt, hãy đến xem điểm và nhận quà!");
        }
    }

    private void SendSystemChat(string message)
    {
        var chatMsg = new WorldChatBroadcastMsg
        {
            senderName = "SYSTEM",
            message = message
        };

        // The true flag sends only to authenticated clients, so players still on the login screen
        // do not receive it.
        FishNet.InstanceFinder.ServerManager.Broadcast(chatMsg, true, FishNet.Transporting.Channel.Reliable);
    }
}
