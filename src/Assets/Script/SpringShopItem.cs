/*
 * Inspector shop entry: an item, its point price and a quantity.
 */
using UnityEngine;

[System.Serializable]
public struct SpringShopItem
{
    public ItemData itemData;
    public int pricePoints;
    public int quantity;
}
