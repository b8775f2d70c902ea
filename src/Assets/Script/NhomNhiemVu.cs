/// <summary>
/// Five quest groups; CayTrong is the default zero value.
/// </summary>
public enum NhomNhiemVu
{

    CayTrong,
    VatNuoi,
    NguyenLieuMo,
    MonAn,
    Ca
}
