/// <summary>
/// Byte-backed event enum: Khong = 0, the others counted up from 1.
/// </summary>
public enum SVBienCo : byte
{
    Khong = 0,         
    TrangMau,          
    SuongDay,          
    DemLuyen,          
    CuongNo,           
    QuaiCuong,         
}
