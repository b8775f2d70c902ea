/*
 * Plain serializable data rows for several game systems: pet cards, elections, bug reports, market
 * holders and trades, beggar donors, mine trap fields and the lottery. Each is a class or struct
 * of public fields marked [System.Serializable] so Unity can serialize it, and ElectionData alone
 * adds logic, a validity check on its id.
 */
using UnityEngine;
using FishNet.Serializing;

[System.Serializable]
public class PetCardStateRow
{
    public string cardId;
    public int issued;
    public int held;
}

/// <summary>
/// As a struct, ElectionData is copied on assignment, so changing the fields of a copy leaves the
/// original unchanged.
/// </summary>
[System.Serializable]
public struct ElectionData
{
    public int id;
    public int seasonYear;
    public int seasonMonthStart;
    public int phase;
    public long budget;
    public string mayorUsername;
    public string giveawayJson;
    public string mayorCharName;
    public int mayorVotes;
    public int impeachVotes;
    public float taxRate;
    public string votedUsersJson;
    public string impeachedUsersJson;
    public int isImpeached;

    /// <summary>
    /// A default ElectionData has id 0 and so reports false; a positive id such as 1 counts as
    /// valid, while 0 and negative ids do not.
    /// </summary>
    public bool IsValid
    {
        get { return id > 0; }
    }
}

[System.Serializable]
public class BugReportData
{
    public int id;
    public string title;
    public string content;
    public byte status;
    public string adminReply;
    public string createdAt;
    public string repliedAt;
}

[System.Serializable]
public class MarketHolder
{
    public int rank;
    public int tokenId;
    public string name;
    public long amount;
}

[System.Serializable]
public class MarketTrade
{
    public string name;
    public int tokenId;
    public byte kind;
    public long amount;
    public long price;
}

[System.Serializable]
public class BeggarDonorData
{
    public int rank;
    public string username;
    public string charName;
    public long totalDonated;
}

// --- CÁC CẤU TRÚC DỮ LIỆU BẪY MỎ  ---
[System.Serializable]
public class TrapFieldRecord
{
    public int fieldId;
    public string ownerUser;
    public string ownerName;
    public int entryFee;
    public int escrow;
    public int mineMask;
    public long createdTime;
}

[System.Serializable]
public class LotteryStateData
{
    public long jackpotPool;
    public int lastDrawAbsDay;
}

[System.Serializable]
public class LotteryTicketRecord
{
    public int ticketId;
    public string username;
    public string charName;
    public string ticketNumber;
    public int targetAbsDay;
    public int prizeTier;
    public long prizeAmount;
    public bool claimed;
}

[System.Serializable]
public class LotteryDrawRecord
{
    public int drawId;
    public int drawAbsDay;
    public int gameYear;
    public int gameMonth;
    public int gameDay;
    public string winningNumber;
    public long jackpotAmount;
    public bool jackpotWon;
    public int totalTickets;
    public long totalPayout;
}
