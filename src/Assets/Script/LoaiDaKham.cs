/// <summary>
/// Socketed gem kinds numbered 0 to 6, with KhongPhai as the zero default.
/// </summary>
public enum LoaiDaKham
{
    KhongPhai = 0,
    Mau = 1,
    MauPhanTram = 2,
    HoiMau = 3,
    KinhNghiem = 4,
    GiaBan = 5,

    DacBiet = 6
}
