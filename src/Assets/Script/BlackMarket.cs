/// <summary>
/// Enums for black market card kinds, action cards and turn phases, plus an info message and a
/// result message.
/// </summary>
public enum BlackMarketCardType { Loot, Action }

public enum BMActionType { Purify, PassCurse, MarketCrash, Steal, DarkShield }
public enum BMPhase { DrawAction, PlayAction, PickLoot, RefillLoot }

public struct BlackMarketInfoMsg { public int diamondToGold; }
public struct BlackMarketResultMsg { public bool ok; public string message; public bool refreshInfo; }
