/*
 * Weighted wheel entry: an item, its amount and a float weight.
 */
using System;
using UnityEngine;

[Serializable]
public struct WheelReward
{
    public ItemData item;
    public int amount;
    public float weight;
}
