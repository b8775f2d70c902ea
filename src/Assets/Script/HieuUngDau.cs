/// <summary>
/// Effect ids 0 to 8; names match DaDacBiet, but from HaoPhong on the numbers differ.
/// </summary>
public enum HieuUngDau
{
    Khong = 0,
    HoiHam = 1,
    AnKe = 2,
    NamCham = 3,
    HaoPhong = 4,
    CanhGac = 5,
    MayMan = 6,
    MuaMang = 7,
    ChanNuoi = 8
}
