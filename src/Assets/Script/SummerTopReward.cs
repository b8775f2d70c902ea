/*
 * Reward tier for a top range, with xu, diamonds, one item stack and a minimum foods count.
 */
using UnityEngine;

[System.Serializable]
public struct SummerTopReward
{
    public int topFrom;
    public int topTo;
    public int xuReward;
    public int diamondReward;
    public ItemData itemReward;
    public int itemQuantity;
    public int minFoods;
}
