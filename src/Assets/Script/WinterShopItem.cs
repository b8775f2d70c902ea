/*
 * Inspector shop entry pairing an item with its point cost.
 */
using UnityEngine;

[System.Serializable]
public struct WinterShopItem
{
    public ItemData item;
    public int pointCost;
}
