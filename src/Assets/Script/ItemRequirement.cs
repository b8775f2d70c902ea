/*
 * Serializable requirement: an item name and the amount of it.
 */
using System;

[Serializable]
public struct ItemRequirement
{
    public string itemName;
    public int amount;
}
