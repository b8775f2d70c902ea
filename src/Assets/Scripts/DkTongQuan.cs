/// <summary>Mô tả một nhóm trong bảng tổng quan khu nuôi.</summary>
public class DkTongQuan
{
    public int daBan;
    public int giaXu;
    public bool daNap;
    /// <summary>
    /// The arrays start empty rather than null.
    /// </summary>
    public int[] ids = new int[0];
    public string[] ten = new string[0];
    public bool[] kyNiem = new bool[0];
    public int manhCuaToi = -1;
    public int manhNguoiAy = -1;
}
