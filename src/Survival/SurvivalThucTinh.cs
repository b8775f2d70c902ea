/*
 * A fixed lookup table, keyed by item code, that gives the name and description of each item's
 * stronger skill form at the Hiem and Co tiers, plus an optional bonus line for ability codes. The
 * static constructor fills the private dictionary once, before any member of the class is first
 * used, and nothing writes to it afterwards, so every lookup just reads it. The tier checks only
 * compare SVBac values with the >= operator. BoAnhLoe is a separate hard-coded switch: a code can
 * have a table entry but no sprite set.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// THỰC TÍNH — vài chiêu của mỗi món bật hẳn lên khi cầm tới Hiếm và Cổ.
/// Đây chỉ là BẢNG TÊN + MÔ TẢ của từng dạng chiêu theo mã món.
/// </summary>
public static class SurvivalThucTinh {
    /// <summary>Từ bậc Hiếm trở lên thì chiêu biến dạng.</summary>
    public static bool BienChieu(SVBac b) { return b >= SVBac.Hiem; }
    /// <summary>Từ bậc Cổ trở lên thì thức tỉnh.</summary>
    public static bool ThucTinh(SVBac b) { return b >= SVBac.Co; }

    /// <summary>
    /// Null and empty codes return false before the lookup, because Dictionary.ContainsKey throws
    /// on a null key.
    /// </summary>
    public static bool Co(string ma) { return !string.IsNullOrEmpty(ma) && BANG.ContainsKey(ma); }
    /// <summary>
    /// A null code is swapped for "" so TryGetValue cannot throw. An unknown code gets a default
    /// Dang whose ten and moTa are both null, not an exception.
    /// </summary>
    public static Dang DangHiem(string ma) { Bo b; return BANG.TryGetValue(ma ?? "", out b) ? b.hiem : new Dang(); }
    /// <summary>
    /// This is the Co-tier counterpart of DangHiem, with the same fallback for null or unknown
    /// codes.
    /// </summary>
    public static Dang DangCo(string ma) { Bo b; return BANG.TryGetValue(ma ?? "", out b) ? b.co : new Dang(); }
    /// <summary>Mô tả phần tăng thêm của khả năng; null nếu không có.</summary>
    public static string MoTaKha(string ma) { Bo b; return BANG.TryGetValue(ma ?? "", out b) ? b.kha : null; }

    /// <summary>Tên dạng chiêu ứng với bậc hiện tại; chuỗi rỗng nếu chưa có.</summary>
    public static string TenDangHienTai(string ma, SVBac bac) {
        Bo b;
        // Unknown or null codes stop here with "", the same result as a known code below Hiem.
        if (!BANG.TryGetValue(ma ?? "", out b)) return "";
        // Co is tested first. An item at or above Co would also pass the Hiem test, so the order
        // decides which name wins. For example, "vk_kiem" at Co gives "Tam Liên", and at Hiem it
        // gives "Kiếm Khí".
        if (bac >= SVBac.Co) return b.co.ten;
        if (bac >= SVBac.Hiem) return b.hiem.ten;
        return "";
    }

    /// <summary>
    /// Only the "kn_" entries set kha. Weapon entries leave it null, which is why MoTaKha returns
    /// null for every weapon. Every entry sets both hiem and co.
    /// </summary>
    private class Bo { public string kha; public Dang hiem, co; }
    /// <summary>
    /// Dang is a struct, so new Dang() yields null strings rather than a null reference. Callers
    /// should check ten for null to tell "no entry" apart from a real form.
    /// </summary>
    public struct Dang { public string ten, moTa; public Dang(string t, string m) { ten = t; moTa = m; } }

    /// <summary>
    /// Keys use the default case-sensitive string comparison, so "VK_DAO" is not found.
    /// </summary>
    private static readonly Dictionary<string, Bo> BANG = new Dictionary<string, Bo>();

    // ---------------------------------------------------------------
    // VŨ KHÍ
    // ---------------------------------------------------------------

    /// <summary>
    /// Mã bộ ảnh dạng mạnh của vũ khí; null nếu vũ khí không có.
    /// </summary>
    public static string BoAnhLoe(string maVuKhi) {
        // The switch does not read BANG, so the two lists are kept in step by hand. A null code
        // falls to default and returns null.
        switch (maVuKhi) {
            case "vk_gaybang": return "bangmanh";
            case "vk_bom":    return "bommanh";
            case "vk_bua":    return "buamanh";
            case "vk_sungcaosu": return "caosumanh";
            case "vk_cung":   return "cungmanh";
            case "vk_dao":    return "daomanh";
            case "vk_kiem":   return "kiemmanh";
            case "vk_gaylua": return "luamanh";
            case "vk_luoi":   return "luoimanh";
            case "vk_luudan": return "luumanh";
            case "vk_no":     return "nomanh";
            case "vk_gayset": return "setmanh";
            case "vk_thuong": return "thuongmanh";
            case "vk_phitieu": return "tieumanh";
            case "vk_xichkeo": return "xichmanh";
            case "vk_daidao": return "daidaomanh";
            default: return null;
        }
    }

    /// <summary>
    /// The runtime runs this once, on the first access to any static member of the class, so BANG
    /// is complete before Co, DangHiem or TenDangHienTai read it.
    /// </summary>
    static SurvivalThucTinh() {
        // Entries are added through the indexer, so a repeated key would silently replace the
        // earlier entry instead of throwing as Add would.
        BANG["vk_dao"] = new Bo {
            hiem = new Dang("Lao Bổ", "Lao tới kẻ gần nhất phía trước trong tầm 4, tự dừng đúng tầm rồi nhảy lên bổ hai dao xuống."),
            co   = new Dang("Liên Sát", "Bổ trúng thì trong 1,5 giây được Lao Bổ tiếp một lần không tốn hồi, nối tối đa 3 kẻ.")
        };
        // The figures in these descriptions (5 tiles, 60%, third hit) are display text only.
        // Nothing in this class applies them to gameplay.
        BANG["vk_kiem"] = new Bo {
            hiem = new Dang("Kiếm Khí", "Mỗi nhát bổ phóng ra một vệt kiếm khí bay thẳng 5 ô, xuyên người, 60% sát thương."),
            co   = new Dang("Tam Liên", "Cứ đòn thứ 3 liên tiếp là chém xoay vòng 360° và bắn kiếm khí ra 3 hướng.")
        };
        BANG["vk_daidao"] = new Bo {
            hiem = new Dang("Hồi Đao", "Vệt chém bay ra 6 ô rồi quay về người — ai trúng cả lượt đi lẫn lượt về ăn 2 nhát."),
            co   = new Dang("Trăng Khuyết", "Vệt chém to gấp đôi, lượt về kéo kẻ bị trúng theo về phía mình 2 ô.")
        };
        BANG["vk_thuong"] = new Bo {
            hiem = new Dang("Thương Dài", "Nhát thọc thứ 3 liên tiếp vươn dài gấp đôi."),
            co   = new Dang("Phóng Thương", "Nhát thứ 3 ném thương xuyên người, cắm đất ghim kẻ đứng đó 0,6 giây, rồi bay về tay, trúng ai trên đường về.")
        };
        BANG["vk_bua"] = new Bo {
            hiem = new Dang("Địa Chấn", "Nện xong đất nứt lan ra 3 vòng sóng, vòng sau to hơn và đến trễ hơn."),
            co   = new Dang("Lôi Thần", "Búa bay ra phía trước rồi quay về tay như Thor — ai trúng cả lượt đi lẫn lượt về ăn 2 đòn.")
        };
        BANG["vk_cung"] = new Bo {
            hiem = new Dang("Tam Tiễn", "Bắn 3 mũi xoè quạt."),
            co   = new Dang("Mưa Tên", "Cứ phát thứ 4 là mưa tên rơi xuống vùng bán kính 2,5 quanh chỗ trúng.")
        };
        // For a weapon, MoTaKha returns null even when the code is in the table, as with "vk_no"
        // here.
        BANG["vk_no"] = new Bo {
            hiem = new Dang("Phá Trận", "Tên nỏ xuyên mọi kẻ trên đường và đẩy lùi."),
            co   = new Dang("Liên Nỏ", "Mỗi lần bắn ra một loạt 3 phát nhanh.")
        };
        BANG["vk_sungcaosu"] = new Bo {
            hiem = new Dang("Đạn Nảy", "Trúng xong đạn nảy sang kẻ gần nhất, 2 lần."),
            co   = new Dang("Đạn Choáng", "Nảy 3 lần, mỗi lần trúng choáng 0,5 giây.")
        };
        BANG["vk_phitieu"] = new Bo {
            hiem = new Dang("Tiêu Độc", "Trúng là trúng độc 3 giây, cộng dồn tới 3 tầng."),
            co   = new Dang("Vòng Tiêu", "Lần đánh đầu: 3 phi tiêu xoay quanh người 3 giây (ai chạm bị cắt). Lần đánh sau bắn cả 3 ra.")
        };
        BANG["vk_bom"] = new Bo {
            hiem = new Dang("Bom Chùm", "Nổ xong văng ra 3 bom con, nổ tiếp quanh đó."),
            co   = new Dang("Bom Hút", "1 giây trước khi nổ hút kẻ xung quanh vào tâm bom.")
        };
        BANG["vk_luudan"] = new Bo {
            hiem = new Dang("Lựu Nảy", "Nảy 2 lần trên đường bay, mỗi lần chạm đất nổ nhỏ, lần cuối nổ lớn."),
            co   = new Dang("Lựu Cháy", "Nổ xong để lại bãi lửa 3 giây.")
        };
        // "vk_mindinh" has names and descriptions here but no case in BoAnhLoe, so
        // BoAnhLoe("vk_mindinh") returns null while Co("vk_mindinh") is true.
        BANG["vk_mindinh"] = new Bo {
            hiem = new Dang("Lây Lan", "Nổ xong dính tiếp một quả sang kẻ đứng gần nhất."),
            co   = new Dang("Mìn Ẩn", "Ném xuống đất mà không dính ai thì mìn tàng hình với địch, ai đi qua là nổ.")
        };
        BANG["vk_gaylua"] = new Bo {
            hiem = new Dang("Đất Cháy", "Lửa phun qua chỗ nào, chỗ đó cháy thêm 3 giây."),
            co   = new Dang("Lốc Lửa", "Cứ 4 giây phóng ra một cột lửa xoáy tiến chậm theo hướng phun trong 3 giây.")
        };
        BANG["vk_gaybang"] = new Bo {
            hiem = new Dang("Đóng Băng", "Trúng cùng một kẻ 3 lần trong 2 giây thì kẻ đó đóng băng 1 giây."),
            co   = new Dang("Tường Gai Băng", "Cứ 3 giây, gai băng mọc dọc đường bắn, chặn lối đi 2 giây.")
        };
        BANG["vk_gayset"] = new Bo {
            hiem = new Dang("Sét Nảy", "Sét nhảy thêm sang 2 kẻ gần đó."),
            co   = new Dang("Cầu Sét", "Để lại một quả cầu sét lơ lửng 3 giây, cứ 0,5 giây chích kẻ ở gần.")
        };
        BANG["vk_luoi"] = new Bo {
            hiem = new Dang("Lưới Rộng", "Lưới to gấp rưỡi, bắt được tới 3 người một lúc."),
            co   = new Dang("Lưới Điện", "Người bị trói mất máu dần và bị kéo dồn vào giữa lưới.")
        };
        // This is the last weapon entry. The ability entries after it use the same Bo shape, with
        // kha also set.
        BANG["vk_xichkeo"] = new Bo {
            hiem = new Dang("Xích Leo", "Xích trúng tường thì kéo chính mình tới đó, như móc câu."),
            co   = new Dang("Xích Đôi", "Xích 2 kẻ một lúc, kéo cả hai về đập vào nhau, choáng 0,8 giây.")
        };

        // ---------------------------------------------------------------
        // KHẢ NĂNG
        // ---------------------------------------------------------------
        BANG["kn_luot"] = new Bo {
            kha  = "Lướt dài thêm 30%.",
            hiem = new Dang("Lướt Lửa", "Để lại vệt lửa 2,5 giây dọc đường lướt, đốt ai chạm vào."),
            co   = new Dang("Lướt Kép", "Trong 2 giây sau khi lướt được lướt thêm một lần nữa, đổi hướng được.")
        };
        // Ability entries also fill kha, which MoTaKha returns as is. For example,
        // MoTaKha("kn_moccau") yields "Tầm móc thêm 25%.".
        BANG["kn_moccau"] = new Bo {
            kha  = "Tầm móc thêm 25%.",
            hiem = new Dang("Câu Người", "Móc trúng người (hoặc quái) thì kéo kẻ đó về phía mình."),
            co   = new Dang("Đáp Chấn", "Bay tới nơi thì nện đất: đẩy bật và choáng 0,5 giây quanh chỗ đáp.")
        };
        BANG["kn_dichchuyen"] = new Bo {
            kha  = "Tầm nhảy thêm 20%.",
            hiem = new Dang("Ảnh Giả", "Để lại một bóng giả giống hệt ở chỗ cũ 3 giây, bị đánh trúng là tan."),
            co   = new Dang("Quay Về", "Trong 3 giây bấm lần nữa thì về lại chỗ cũ (không tốn hồi chiêu).")
        };
        BANG["kn_bocpha"] = new Bo {
            kha  = "Vùng đẩy rộng thêm 20%.",
            hiem = new Dang("Choáng", "Đẩy bật kèm choáng 0,5 giây."),
            co   = new Dang("Hai Nhịp", "0,6 giây sau nổ lần hai ở vòng to hơn, lần này HÚT vào thay vì đẩy ra.")
        };
        BANG["kn_tangtoc"] = new Bo {
            kha  = "Tăng tốc lâu thêm 1,5 giây.",
            hiem = new Dang("Vệt Gió", "Ai bị mình chạy sượt qua thì chậm lại 1 giây."),
            co   = new Dang("Càn Quét", "Đâm vào kẻ địch thì gây sát thương và hất văng họ.")
        };
        BANG["kn_baytroi"] = new Bo {
            kha  = "Trói lâu thêm 30%.",
            hiem = new Dang("Bẫy Đôi", "Mỗi lần đặt 2 bẫy: một dưới chân, một ở phía trước theo hướng kéo."),
            co   = new Dang("Lồng Gai", "Trói xong kéo người vào giữa lồng, gai đâm mỗi giây.")
        };
        // Some kha lines carry no figure. The text says the bonus grows by tier, but no tier value
        // reaches this table, so that scaling is not computed here.
        BANG["kn_khien"] = new Bo {
            kha  = "Chắn nhiều hơn theo bậc.",
            hiem = new Dang("Khiên Nổ", "Khiên vỡ thì nổ, đẩy bật kẻ xung quanh."),
            co   = new Dang("Khiên Gai", "Dội lại 30% sát thương đã chắn cho kẻ đánh vào.")
        };
        BANG["kn_tanghinh"] = new Bo {
            kha  = "Tàng hình lâu thêm 1 giây.",
            hiem = new Dang("Đâm Lén", "Đòn đầu tiên khi đang tàng hình mạnh thêm 60% và chắc chắn chí mạng."),
            co   = new Dang("Màn Khói", "Lúc hiện ra tung khói: tầm nhìn của kẻ đứng gần thu nhỏ 2 giây.")
        };
        BANG["kn_phandon"] = new Bo {
            kha  = "Cửa sổ phản đòn lâu thêm 0,5 giây.",
            hiem = new Dang("Dội Đôi", "Dội được 2 đòn thay vì 1."),
            co   = new Dang("Dội Cận Chiến", "Kẻ bị dội đòn còn bị hất văng; đòn cận chiến dội lại mạnh gấp rưỡi.")
        };
        // For "kn_hoiphuc", TenDangHienTai gives "Giải" at Hiem and "Suối Hồi" at Co, and MoTaKha
        // gives "Hồi nhiều hơn theo bậc.".
        BANG["kn_hoiphuc"] = new Bo {
            kha  = "Hồi nhiều hơn theo bậc.",
            hiem = new Dang("Giải", "Hồi kèm giải trói, chậm, cháy, độc, choáng."),
            co   = new Dang("Suối Hồi", "Để lại vòng hồi trên đất 4 giây, chỉ mình được hồi.")
        };
    }
}
