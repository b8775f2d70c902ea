/*
 * Serializable shop slot: an item name and its int price.
 */
using System;
using UnityEngine;

[Serializable]
public struct ShopSlot
{
    public string itemName;
    public int price;
}
