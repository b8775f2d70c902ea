/// <summary>
/// Achievement kinds with implicit values, so inserting a member renumbers every later one.
/// </summary>
public enum LoaiThanhTuu
{

    ThuHoachCay, GieoHat,
    ThuHoachVatNuoi, XuBanNongSan,
    NauMon, MonKhacNhau,
    DaoMo,
    CapDo, NgayDangNhap,
    BatPet, ThangTranPet, MoHopQua, NgoaiTrang, NangCap, KhamDa, DiemSuongQuen,
    LinhHon, NhiemVu, DatRua
}
