/// <summary>
/// Loot sources numbered 0 to 5, from RuongGo to TiepTe.
/// </summary>
public enum SVNguon
{
    RuongGo = 0,   
    RuongSat = 1,
    KetCo = 2,
    Quai = 3,
    Trum = 4, 
    TiepTe = 5  
}
