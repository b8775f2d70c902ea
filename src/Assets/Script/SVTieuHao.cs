/// <summary>
/// Consumable kinds numbered 0 to 7, from HoiMau to BiKip.
/// </summary>
public enum SVTieuHao
{
    HoiMau = 0,   
    HoiNoi = 1,
    GoTrangThai = 2,
    TangCong = 3,  
    KhienTam = 4,  
    DenSoi = 5,    
    ThaoDa = 6,
    BiKip = 7
}
