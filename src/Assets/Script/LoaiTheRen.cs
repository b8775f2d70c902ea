/// <summary>
/// Forging card kinds numbered 0 to 6; KhongPhai = 0 is the default.
/// </summary>
public enum LoaiTheRen
{
    KhongPhai = 0,      
    BaoHiem = 1,        
    HoanNguyen = 2,     
    TiLe5 = 3,          
    TiLe10 = 4,         
    TiLe15 = 5,         
    ChiSoGapDoi = 6
}
