/// <summary>
/// Feature identifiers: the lucky wheel and six prison game modes.
/// </summary>
public enum GameFeature
{

    LuckyWheel,

    PrisonGrid,
    PrisonBomb,
    PrisonElemental,
    PrisonBlackMarket,
    PrisonCard21,
    PrisonDice
}
