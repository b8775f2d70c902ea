/*
 * Holds the static data for a photo-piecing quest: its title, giver, dialogue lines and four
 * memory photos, plus a cached texture loader. LayAnh bounds-checks an index into ANH, and Tai
 * uses it to load the matching texture from Resources, falling back to the first texture in the
 * folder and caching the result by file name.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dữ liệu Nhiệm vụ 9 (ghép ảnh): tên nhiệm vụ, người giao, lời thoại,
/// danh sách tấm ảnh kỷ niệm. Ảnh nằm trong Resources/NhiemVuChinh/Nv9.
/// </summary>
public static class NhiemVu9DuLieu
{
    public const string TEN = "Tấm Ảnh Kỷ Niệm";
    public const string NGUOI_GIAO = "NPC_GemUpgrade";
    public const string TEN_NGUOI_GIAO = "Thợ Ghép Ngọc";

    /// <summary>
    /// {0} is a composite-format placeholder for the minute count.
    /// </summary>
    public const string LOI_DANG = "Mảnh ảnh ta để sẵn trên bàn rồi. Keo dán khô sau {0} phút, cháu ghép kịp không?";
    public const string LOI_HET_GIO = "Ối, keo khô mất rồi, mảnh ảnh lại bung ra hết! Ta quét keo mới, cháu thử lại nhé.";
    public const string LOI_DA_XONG = "Tấm ảnh ta ép kính treo kia kìa, khách vào ai cũng dừng lại ngắm.";

    public class Anh
    {
        /// <summary>
        /// File name under Resources/NhiemVuChinh/Nv9, also used as the cache key in Tai.
        /// </summary>
        public string ten;
        public string tieuDe;
        public string ke;
    }

    public static readonly Anh[] ANH = new Anh[]
    {
        new Anh { ten = "nv9_lua",  tieuDe = "Đêm lửa Hội Đèn Đêm",  ke = "Đêm Hội Đèn Đêm đoàn tụ đấy! Lão Gác Đêm cười tít cả mắt, ba mươi năm rồi mới thấy lão cười như thế." },
        new Anh { ten = "nv9_tiec", tieuDe = "Tiệc Mùa Gặt",         ke = "Tiệc Mùa Gặt năm nay! Nhìn xem, ai ngồi đâu cũng vừa ý, chẳng ai cãi nhau câu nào." },
        new Anh { ten = "nv9_hoa",  tieuDe = "Vườn hoa mùa xuân",    ke = "Hôm Cô Hoa treo bộ tranh bướm, cả làng kéo nhau ra vườn hoa chụp chung một tấm." },
        new Anh { ten = "nv9_pho",  tieuDe = "Chiều phố chợ",        ke = "Chiều Thương Nhân Phương Xa lên dây hộp nhạc, cả phố đứng lại nghe hết bài." },
    };

    public static readonly string[] LOI_GIAO = new string[]
    {
        "Cháu ơi, giúp ta với! Ta giữ cuốn album kỷ niệm của cả làng, lần nào có chuyện vui là ta chụp lại một tấm.",
        "Sáng nay con mèo hoang nhảy lên bàn, cào rách tươm một tấm ảnh thành từng mảnh vụn. Ta ghép ngọc cả đời, mà giờ mắt kém, nhìn mảnh nào cũng như mảnh nào.",
        "Cháu mắt sáng tay nhanh, ghép lại giúp ta nhé. Keo dán chỉ giữ được một lúc thôi, phải ghép cho xong trước khi keo khô!",
    };

    public static readonly string[] LOI_KET = new string[]
    {
        "Liền lại rồi! Cháu ghép khéo hơn cả ta hồi trẻ đấy.",
        "Cảm ơn cháu. Cầm lấy chút quà này, tấm ảnh ta sẽ ép kính treo ngay giữa cửa hàng.",
        "À, Bà Tuyết Mùa Đông vừa ghé đây hỏi có ai tốt bụng giúp bà một việc. Bà đứng ngay quầy trang phục mùa đông đấy, cháu qua xem nhé.",
    };

    public static Anh LayAnh(int i)
    {
        // An out-of-range index yields null instead of throwing; with four photos, i = 4 returns
        // null.
        if (i < 0 || i >= ANH.Length) return null;
        return ANH[i];
    }

    /// <summary>
    /// An invalid index maps to the shared key "", so whatever fallback texture it gets is cached
    /// there too.
    /// </summary>
    static readonly Dictionary<string, Texture2D> dem = new Dictionary<string, Texture2D>();

    /// <summary>Load texture theo tên file, có cache, fallback lấy ảnh đầu tiên trong folder
    /// nếu tên không khớp.</summary>
    public static Texture2D Tai(int i)
    {
        Anh a = LayAnh(i);
        string key = a != null ? a.ten : "";
        Texture2D tex;
        // Unity's overloaded null check treats a destroyed texture as null, so it is reloaded
        // rather than returned.
        if (dem.TryGetValue(key, out tex) && tex != null) return tex;

        tex = a != null ? Resources.Load<Texture2D>("NhiemVuChinh/Nv9/" + a.ten) : null;
        // Reached when the named file is missing or the index is invalid.
        if (tex == null)
        {
            Texture2D[] all = Resources.LoadAll<Texture2D>("NhiemVuChinh/Nv9");
            if (all != null && all.Length > 0) tex = all[0];
        }
        if (tex != null)
        {
            // Point filtering keeps pixel edges sharp when the photo is scaled.
            tex.filterMode = FilterMode.Point;
            // A fallback texture is stored under the requested key, so later calls with that name
            // return it without retrying the named file.
            dem[key] = tex;
        }
        return tex;
    }
}
