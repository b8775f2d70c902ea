using System.Collections.Generic;

[System.Serializable]
public class LoginRewardSave
{
    public string thang = "";                       // tháng nào, vd "2026-05"
    public List<int> daNhan = new();                // mốc nào đã nhận, vd [1,2,3]
    public string ngayNhanCuoi = "";                // ngày THỰC TẾ nhận lần cuối, vd "2026-05-17"

    /// <summary>
    /// A null list counts as nothing claimed.
    /// </summary>
    public bool DaNhanMoc(int ngay)  => daNhan != null && daNhan.Contains(ngay);

    // Mốc kế tiếp là mốc nhỏ nhất chưa nhận
    public int MocKeTiep()
    {
        for (int i = 1; i <= 7; i++)
            if (!DaNhanMoc(i)) return i;
        // Once all seven are claimed, CoTheNhanNgay is always false.
        return 0;                                   // 0 = nhận xong cả 7 ngày
    }

    /// <summary>
    /// Only one claim is allowed per calendar day, whatever the milestone. The comparison is on the
    /// string, so it must use the NgayNay format.
    /// </summary>
    public bool DaNhanHomNay(string homNay)
        => !string.IsNullOrEmpty(ngayNhanCuoi) && ngayNhanCuoi == homNay;

    // Có được bấm nút không
    public bool CoTheNhanNgay(string homNay)
        => MocKeTiep() > 0 && !DaNhanHomNay(homNay);
}
