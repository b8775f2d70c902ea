using System.Collections.Generic;

/// <summary>Vé sự kiện rơi từ các hộp quà: Vé Giảm Tội Ác và Vé Dịch Chuyển (bay tới gần tâm một map
/// trong <see cref="MAP"/>, xem PlayerStats.CmdVeDichChuyen).</summary>
public static class VeSuKien
{
    public const string GIAM_TOI_AC = "VE_giam_toi_ac";
    public const string DICH_CHUYEN = "VE_dich_chuyen";

    /// <summary>Các map Vé Dịch Chuyển đưa tới (chỉ số gửi từ máy người chơi).</summary>
    public static readonly string[] MAP = { "SampleScene", "City", "KhuVucRung", "Land", "VuonCay" };

    /// <summary>
    /// The global:: prefix is required because this method is itself named TenMap, so an
    /// unqualified TenMap here would resolve to the method rather than the type.
    /// </summary>
    public static string TenMap(string scene) => global::TenMap.Hien(scene);

    /// <summary>Nhóm "ve" trong ruột hộp: hai loại vé, ngang tỉ lệ.</summary>
    public static List<SuKienTetConfig.MonTrongSo> DanhSach() => SuKienTetConfig.DeuNhau(new[] { GIAM_TOI_AC, DICH_CHUYEN });
}
