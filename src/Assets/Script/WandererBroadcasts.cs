/// <summary>
/// Wanderer quest info and action result messages; the result has the same ok, message and refresh
/// shape as BlackMarketResultMsg.
/// </summary>
public struct WandererInfoMsg
{
    public bool hasQuest;
    public string questItemName;
    public int questAmount;
    public int questState;
    public float secondsLeft;
    public int haveAmount;
    public int rewardGold;
    public int crimeReduce;
}

public struct WandererResultMsg
{
    public bool ok;
    public string message;
    public bool refreshInfo;
}
