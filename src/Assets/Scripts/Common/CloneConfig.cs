/// <summary>
/// Groups fixed tuning values as compile-time constants, together with two string arrays and
/// ChoDiTheo, which checks a scene name against SCENE_KHONG_DI_THEO. Because these are const,
/// callers get the values built in when they are compiled, so changing one requires rebuilding the
/// code that uses it.
/// </summary>
public static class CloneConfig
{
    public const float TI_LE_GHEP_THANH_CONG = 50f;
    public const int SO_PHAN_THAN_TOI_DA = 1;
    public const float MAU_MOI_HANH_DONG = 1f;
    public const float MAU_BAY_CA = 2f;
    public const float MAU_MAY_DAO = 5f;
    public const float MAU_CUOC_MO = 5f;
    public const float MAU_MOI_GIO_LINH_HON = 5f;

    public const int PHUT_NHIP_TOI_THIEU = 1;
    public const int PHUT_NHIP_TOI_DA = 120;
    public const int PHUT_MAC_DINH_NHAT_DO = 1;
    public const int PHUT_MAC_DINH_GAT = 1;
    public const int PHUT_MAC_DINH_SAN_RUONG = 1;
    public const int PHUT_MAC_DINH_CAU_CA = 10;
    public const int PHUT_MAC_DINH_DAO_KHO = 10;
    public const int PHUT_MAC_DINH_DAO_MO = 10;
    public const int PHUT_MAC_DINH_DAT_RUA = 5;

    public const float MAU_MOI_KIM_CUONG = 20f;

    public const float NGUONG_TU_HOI_MAU = 0.35f;
    public const int KIM_CUONG_HOI_MAU_MAC_DINH = 0;
    public const int SO_MON_AN_MOI_LAN_HOI = 20;
    public const float MAU_TOI_THIEU_NHAN_VIEC = 10f;
    public const int SO_O_KHO = 30;
    public const int KHO_VANG_TOI_DA = 5000000;
    public const int KHO_XP_TOI_DA = 1000000;
    public const float TI_LE_CO = 0.78f;
    public const string TIEN_TO_TEN = "PT_";

    public const int SO_PHAN_THAN_HIEN_HINH_TOI_DA = 40;
    public const float GIAY_MOI_NHIP = 15f;

    public static readonly string[] NGOC_CAN_CO =
    {
        "Gem_Green2", "Gem_Blue2", "Gem_Red2", "Gem_Yellow2", "Gem_Rainbow2"
    };

    public static readonly string[] SCENE_KHONG_DI_THEO =
    {
        "Arena", "SanBong"
    };

    /// <summary>
    /// Returns false for a null or empty name or for any entry of SCENE_KHONG_DI_THEO compared
    /// without regard to case, so "arena" is refused. Every other name returns true.
    /// </summary>
    public static bool ChoDiTheo(string tenScene)
    {
        if (string.IsNullOrEmpty(tenScene)) return false;
        for (int i = 0; i < SCENE_KHONG_DI_THEO.Length; i++)
            if (string.Equals(tenScene, SCENE_KHONG_DI_THEO[i], System.StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }
}
