/*
 * Serializable mail entry with title and content, item, coin, diamond and token amounts, and a
 * claimed flag.
 */
using UnityEngine;
using System;

[Serializable]
public struct MailData
{
    public string mailID;
    public string title;
    public string content;


    public string itemName;
    public int itemAmount;
    public int coins;
    public int diamonds;
    public int tokenId;
    public int tokenAmount;
    public bool isClaimed;
}
