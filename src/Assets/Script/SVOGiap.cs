/// <summary>
/// Armor slots: Mu 0, Ao 1 and Giay 2, explicitly numbered.
/// </summary>
public enum SVOGiap
{
    Mu = 0,   
    Ao = 1,
    Giay = 2,
}
