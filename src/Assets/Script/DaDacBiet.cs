/// <summary>
/// Special gem effects numbered 0 to 12, with Khong = 0 as the default.
/// </summary>
public enum DaDacBiet
{
    Khong = 0,
    HoiHam = 1,
    AnKe = 2,
    NamCham = 3,
    BenBi = 4,
    MuaMang = 5,
    ChanNuoi = 6,
    HaoPhong = 7,
    CanhGac = 8,
    ThanhTay = 9,
    DemDen = 10,
    AnXa = 11,
    MayMan = 12
}
