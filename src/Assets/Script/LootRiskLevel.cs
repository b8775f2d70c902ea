/// <summary>
/// Three loot risk tiers, Safe, Hot and Forbidden; Safe is the default.
/// </summary>
public enum LootRiskLevel
{
    Safe,
    Hot,
    Forbidden
}
