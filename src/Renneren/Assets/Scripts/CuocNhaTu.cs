using UnityEngine;

/// <summary>
/// Cược Nhà Tù: mức cược tối đa điều chỉnh theo cấp.
///   tối đa = định mức XP lên cấp tiếp của cấp hiện tại × 3%, đổi ra xu,
///   làm tròn lên theo bước 100 xu, không thấp hơn 1.000 xu.
///   tối thiểu = 100 xu.
/// </summary>
public static class CuocNhaTu
{
    public const int XU_MOI_XP       = 100;   // 1 XP  = 100 tiền xu
    public const int CUOC_TOI_THIEU  = 100;
    public const int CUOC_TOI_DA_SAN = 1000;  // mức cược tối đa không thấp hơn 1.000 xu
    public const float TI_LE_XP_MOT_VAN = 0.03f;
    public const int BUOC = 100;

    public static int CuocToiDa(int cap)
    {
        // Levels below 1 are read as level 1.
        float dinhMuc = PlayerStats.XpLenCap(Mathf.Max(1, cap)); // XP cần lên cấp tiếp
        // For example, a requirement of 1,234 XP gives ceil(37.02) = 38, which times 100 is 3,800
        // coins.
        int raw = Mathf.CeilToInt(dinhMuc * TI_LE_XP_MOT_VAN) * XU_MOI_XP;
        raw = Mathf.CeilToInt(raw / (float)BUOC) * BUOC;
        // Low levels are raised to the 1,000 coin floor.
        return Mathf.Max(CUOC_TOI_DA_SAN, raw);
    }
}
