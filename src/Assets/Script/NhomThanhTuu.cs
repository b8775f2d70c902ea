/// <summary>
/// Six achievement groups; NongTrai is the default zero value.
/// </summary>
public enum NhomThanhTuu
{

    NongTrai,
    NauAnDaoMo,
    TruongThanh,
    ThuCung,
    SuuTam,
    PhieuLuu
}
