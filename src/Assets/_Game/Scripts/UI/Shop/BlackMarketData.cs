/*
 * Holds one black market card that is either Loot (risk level, gold, curse) or Action (action type
 * and description), fixed by which constructor builds it. GetDisplayText turns it into a rich-text
 * label using only the fields of that kind.
 */
using UnityEngine;

[System.Serializable]
public class BlackMarketCardData
{
    public BlackMarketCardType type;
    public string cardName;

    // LOOT
    public LootRiskLevel riskLevel;
    public int goldReward;
    public int cursePenalty;

    // ACTION
    public BMActionType actionType;
    public string actionDescription;

    public Sprite cardSprite;

    /// <summary>
    /// Builds a Loot card; the action fields keep their default values.
    /// </summary>
    public BlackMarketCardData(string name, LootRiskLevel risk, int gold, int curse, Sprite sprite = null)
    {
        this.type = BlackMarketCardType.Loot;
        this.cardName = name;
        this.riskLevel = risk;
        this.goldReward = gold;
        this.cursePenalty = curse;
        this.cardSprite = sprite;
    }

    /// <summary>
    /// Builds an Action card; the loot fields keep their default values.
    /// </summary>
    public BlackMarketCardData(string name, BMActionType action, string desc, Sprite sprite = null)
    {
        this.type = BlackMarketCardType.Action;
        this.cardName = name;
        this.actionType = action;
        this.actionDescription = desc;
        this.cardSprite = sprite;
    }

    public string GetDisplayText()
    {
        if (this.type == BlackMarketCardType.Loot)
        {
            // Safe is green, Hot is yellow, any other risk level is red.
            string color = riskLevel == LootRiskLevel.Safe ? "green" : (riskLevel == LootRiskLevel.Hot ? "yellow" : "red");
            return $"<color={color}>{cardName}</color>\n+{goldReward} Vàng\n+{cursePenalty} Nguyền";
        }
        else
        {
            // Action cards show the name in a fixed colour over a description at 70% size.
            return $"<color=#DDA0DD>{cardName}</color>\n<size=70%>{actionDescription}</size>";
        }
    }
}
