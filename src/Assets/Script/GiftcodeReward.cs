/*
 * Serializable giftcode payout of coins, diamonds and XP, with a message.
 */
using System;

[Serializable]
public struct GiftcodeReward
{
    public int coins;
    public int diamonds;
    public int xp;
    public string message; 
}
