/// <summary>
/// Byte-backed rarity: PhoThong 0, Hiem 1, TruyenThuyet 2.
/// </summary>
public enum SVDoHiemTK : byte
{
    PhoThong = 0,   
    Hiem = 1,
    TruyenThuyet = 2,
}
