/// <summary>
/// Potion kinds numbered 0 to 6, with Khong = 0 as the default.
/// </summary>
public enum LoaiThuoc
{

    Khong = 0,

    HoiMau = 1,

    GiaBan = 2,

    MauToiDa = 3,

    MayMan = 4,

    KinhNghiem = 5,

    MuaMang = 6
}
