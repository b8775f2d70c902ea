/*
 * Maps scene names to Vietnamese display names and short descriptions held in two fixed
 * dictionaries; the display-name table also decides which scenes count as playable maps. Lookups
 * use the default case-sensitive string comparison, and null or empty input gives an empty string
 * or false.
 */
using System.Collections.Generic;

/// <summary>Tên hiển thị và lời mô tả của các scene chơi được.</summary>
public static class TenMap
{
    private static readonly Dictionary<string, string> bang = new Dictionary<string, string>
    {
        { "City", "Thành Phố" },
        { "SampleScene", "Buôn Làng Xì Teen" },
        { "KhuVucRung", "Khu Rừng" },
        { "Land", "Đồng Đất" },
        { "VuonCay", "Vườn Cây" },
        { "NhaTu", "Nhà Tù" },
        { "Arena", "Đấu Trường Rùa" },
        { "SanBanDem", "Sân Ban Đêm" },
        { "NongTraiFam", "Nông Trại Fam" },
        { "WorldBossScene", "Boss Thế Giới" },
        { "DatKyNiem", "Đất Kỷ Niệm" },
    };

    private static readonly Dictionary<string, string> moTa = new Dictionary<string, string>
    {
        { "City", "Chợ búa, nhà cửa, và những người lạ mặt." },
        { "KhuVucRung", "Cây cao che kín trời. Nghe nói dưới đất có thứ gì." },
        { "SampleScene", "nông trại rộng lớn có gì ở đây..." },
        { "Land", "Đất trống mênh mông, chờ người khai phá." },
        { "VuonCay", "Mùi trái chín theo gió." },
        { "NhaTu", "Tường cao, cửa nặng. Ai vào cũng có lý do." },
        { "Arena", "Nơi những con rùa gánh cả kỳ vọng." },
        { "SanBanDem", "Đèn dầu và bóng tối. Đi cẩn thận." },
        { "NongTraiFam", "Đất của cả bang. Làm cùng, ăn cùng." },
        { "WorldBossScene", "Có thứ rất lớn ở đây." },
        { "DatKyNiem", "Mỗi mảnh đất là một câu chuyện, giữ mãi về sau." },
    };

    /// <summary>Tên hiển thị; không có trong bảng thì trả lại tên scene.</summary>
    public static string Hien(string tenScene)
    {
        if (string.IsNullOrEmpty(tenScene)) return "";
        // An unknown scene falls back to its own name, so a scene called "Menu" is shown as "Menu"
        // rather than blank.
        return bang.TryGetValue(tenScene, out string ten) ? ten : tenScene;
    }

    public static string MoTa(string tenScene)
    {
        if (string.IsNullOrEmpty(tenScene)) return "";
        // Unlike Hien, a missing description yields an empty string, not the scene name.
        return moTa.TryGetValue(tenScene, out string loi) ? loi : "";
    }

    public static bool LaMapChoi(string tenScene)
    {
        // Only keys in bang count, so adding a scene to moTa alone does not make it playable.
        return !string.IsNullOrEmpty(tenScene) && bang.ContainsKey(tenScene);
    }
}
