/// <summary>
/// Exchange recipe list: each recipe has ingredients with needed and held counts, an output item
/// and count, and a sufficiency flag.
/// </summary>
public struct DoiNguyenLieuMsg
{
    public string maVatPham;
    public string tenHienThi;
    public int canCo;
    public int dangCo;
}

public struct DoiCongThucMsg
{
    public int chiSo;
    public string ten;
    public DoiNguyenLieuMsg[] nguyenLieu;
    public string maNhan;
    public string tenNhan;
    public int soLuongNhan;
    public bool duNguyenLieu;
}

public struct DoiDanhSachMsg
{
    public DoiCongThucMsg[] congThuc;
}
