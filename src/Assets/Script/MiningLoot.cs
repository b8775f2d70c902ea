/*
 * Weighted mining loot entry, and a mystery shop slot with a price and remaining stock.
 */
using UnityEngine;
using System;


[Serializable]
public struct MiningLoot
{
    public ItemData item;
    public float dropWeight;
}


[Serializable]
public struct MysteryShopSlot
{
    public string itemName;
    public int price;
    public int currentStock;
}
