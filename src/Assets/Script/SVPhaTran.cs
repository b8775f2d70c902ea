/// <summary>
/// Byte-backed match phases in declared order, Cho 0 through DonDep 5.
/// </summary>
public enum SVPhaTran : byte
{
    Cho = 0,
    DemNguoc = 1,
    ChuanBi = 2,   
    DangDau = 3,   
    KetThuc = 4,   
    DonDep = 5,
}
