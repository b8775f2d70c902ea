/*
 * Yearly reward tier by top rank: xu, diamonds and an item list.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public struct YearlyRewardConfig
{
    public int topRank;
    public int xuReward;
    public int diamondReward;
    public List<ItemData> itemsReward;
}
