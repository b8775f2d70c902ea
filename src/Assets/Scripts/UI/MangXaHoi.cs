/*
 * Holds two lists of link entries, each with a name, a link, an icon and a visibility flag. It
 * also holds settings for periodic server world-chat messages: an on/off switch, a site, message
 * templates, a sender name, and a random interval plus first delay in minutes. LinkCua looks a
 * link up by entry name, and Mo opens a link in the browser after normalizing it.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "MangXaHoi", menuName = "NongTrai/Mạng xã hội (link trong Cài đặt)")]
public class MangXaHoi : ScriptableObject
{
    [System.Serializable]
    public class Muc
    {
        [Tooltip("Tên hiện dưới icon")] public string ten;
        [Tooltip("Link đầy đủ, bắt đầu bằng https://")] public string link;
        public Sprite icon;
        [Tooltip("Tắt = không hiện (vd kênh chưa mở)")] public bool hien = true;
    }

    [Tooltip("Thẻ trái — MẠNG XÃ HỘI")] public Muc[] theTrai;
    [Tooltip("Thẻ phải — CỘNG ĐỒNG (nhóm chat)")] public Muc[] thePhai;

    [Header("Server tự chat kênh THẾ GIỚI quảng bá web (RaldavexBaWeb.cs)")]
    [Tooltip("Tắt = server không tự chat nữa")] public bool batRaldavexBa = true;
    [Tooltip("Trang web — thay vào chỗ {web} trong câu")] public string website = "https://trochoi.example/";
    [Tooltip("Các câu lần lượt đổi nhau (không lặp liền). {web} = trang web, {fb} = link Facebook, {discord} = link Discord.")]
    [TextArea(2, 4)] public string[] cauRaldavexBa;
    [Tooltip("Tên người gửi hiện trên dải chat thế giới")] public string tenNguoiGui = "Buôn Làng";
    [Tooltip("Mỗi lần cách nhau ngẫu nhiên trong khoảng này (phút)")]
    public float phutToiThieu = 25f, phutToiDa = 40f;
    [Tooltip("Lần đầu sau khi server mở bao nhiêu phút")] public float phutLanDau = 5f;

    private static MangXaHoi cache; private static bool daTim;
    /// <summary>
    /// Loads the asset named "MangXaHoi" from Resources on the first call only. daTim is set even
    /// when loading fails, so a missing asset makes every later call return null without retrying.
    /// </summary>
    public static MangXaHoi Lay()
    { if (!daTim) { cache = Resources.Load<MangXaHoi>("MangXaHoi"); daTim = true; } return cache; }

    public string LinkCua(string ten)
    {
        // The left list is searched before the right, so a name present in both returns the left
        // entry's link. Hidden or null entries are skipped, names match ignoring case, and no
        // match returns "".
        MangXaHoi.Muc[][] cac = { theTrai, thePhai };
        foreach (MangXaHoi.Muc[] cot in cac)
            if (cot != null) foreach (MangXaHoi.Muc m in cot)
                if (m != null && m.hien && string.Equals(m.ten, ten, System.StringComparison.OrdinalIgnoreCase)) return m.link;
        return "";
    }

    // Mở trình duyệt — Application.OpenURL chạy được mọi nền tảng
    public static void Mo(string link)
    {
        if (string.IsNullOrWhiteSpace(link)) return;
        link = link.Trim();
        if (!link.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) &&
            !link.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)) link = "https://" + link;
        Application.OpenURL(link);
    }
}
