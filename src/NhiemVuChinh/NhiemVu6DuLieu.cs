/*
 * Holds the butterfly quest's text and a table of seven species, plus the helpers the quest logic
 * uses with it. BocLoai draws three distinct species indices, and TaDanhSach turns those indices
 * and the caught ones into a numbered description list. LoaiCua reduces a live ButterflyAI to a
 * lowercase, letters-only key through ChuanHoa so it can be compared with a species code. Anh
 * loads and caches the species images.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Nhiệm vụ 6 "Bắt Bướm Hiếm" — Cô Hoa Mùa Xuân, bộ tranh ép hoa.
/// Cô Hoa Mùa Xuân (NPCSpringEventInteraction) cần ba loài bướm cho bộ tranh
/// "Ba Mùa Bướm Lượn"; cô tả từng loài, người chơi phải vợt đúng con.
/// </summary>
public static class NhiemVu6DuLieu
{
    public const string TEN = "Bắt Bướm Hiếm";
    public const string NGUOI_GIAO = "NPCSpringEventInteraction";
    public const string TEN_NGUOI_GIAO = "Cô Hoa Mùa Xuân";

    // Số con bướm cô cần.
    public const int SO_CAN = 3;

    /// <summary>
    /// {0} sits between line breaks, shaped for a block such as the one TaDanhSach returns.
    /// </summary>
    public const string LOI_TA =
        "Ba con bướm cô cần đây:\n\n{0}\n"
            + "Bướm hay lượn ở Làng và Đồng Đất. Tới gần con nào thì bấm \"Vợt\" dưới nó. "
            + "Nhầm con là nó bay mất đấy!";

    public const string LOI_CO_BUOM =
        "Đủ cả ba con rồi à? Đưa cô xem nào!";
    public const string LOI_DA_XONG =
        "Bộ tranh ép hoa xong rồi, ai đi qua cũng khen con bướm. Cảm ơn cháu nhé!";

    // Bảy loài bướm có thể được chọn.
    public static readonly Buom[] BUOM =
    {
        new Buom { ma = "orangetip", ten = "Bướm Đầu Cam", anh = "nv6_buom0",
            ta = "Cánh trắng tinh, chỉ riêng CHÓP hai cánh trên là màu cam. "
                + "Cánh dưới trắng, không có chút cam nào.",
            giongNhau = "Wood White (trắng, chóp xám), Cabbage White (kem chấm đen), "
                + "Migrant (cam ở nửa DƯỚI)" },
        new Buom { ma = "periandermetalmark", ten = "Bướm Ánh Kim", anh = "nv6_buom1",
            ta = "Cánh xanh dương ĐẬM viền đen, cuối cánh có mấy chấm đỏ, đuôi cánh dài nhọn chĩa xuống.",
            giongNhau = "Morpho A/B (xanh nhạt), Ulysses (xanh ngọc có đuôi), Azure (xanh nhạt)" },
        new Buom { ma = "lunamoth", ten = "Ngài Mặt Trăng", anh = "nv6_buom2",
            ta = "Cánh xanh ngọc như rêu đá, mỗi cánh có một chấm vàng, đuôi cánh thòng xuống.",
            giongNhau = "Ulysses (xanh ngọc lẫn đen), Eggfly (đen chấm xanh), Morpho" },
        new Buom { ma = "redadmiral", ten = "Bướm Đô Đốc Đỏ", anh = "nv6_buom3",
            ta = "Cánh gần như đen toàn bộ, chỉ hai góc trên có màu đỏ, điểm một chấm trắng nhỏ.",
            giongNhau = "Cinnabar Moth (đen, đỏ ở cánh dưới), Glider (đỏ hết), European Peacock" },
        new Buom { ma = "sheepmoth", ten = "Ngài Cừu", anh = "nv6_buom4",
            ta = "Cánh hồng phấn có vằn đen, mép cánh dưới lại vàng.",
            giongNhau = "Common A (hồng trơn), Hairstreak (tím đen), Monarch (cam)" },
        new Buom { ma = "emperorbutterfly", ten = "Bướm Hoàng Đế", anh = "nv6_buom5",
            ta = "Cánh tím nhạt như hoa oải hương, viền đen, mép cánh có đốm trắng.",
            giongNhau = "Common B (tím hồng đậm), Hairstreak (tím đen)" },
        new Buom { ma = "migrantbutterfly", ten = "Bướm Di Cư", anh = "nv6_buom6",
            ta = "Nửa trên cánh trắng ngà, nửa dưới vàng cam, chóp cánh xám.",
            giongNhau = "Orange Tip (cam ở CHÓP trên), Silkmoth (cam hết), Diadem (cam chấm trắng)" },
    };

    public class Buom
    {
        /// <summary>
        /// Codes are already lowercase letters only, the same form ChuanHoa and LoaiCua produce, so
        /// a butterfly's key can be compared with this field directly.
        /// </summary>
        public string ma;       // tên máy trong game
        public string ten;      // tên tiếng Việt
        public string ta;       // lời tả cho người chơi
        public string anh;          // tên ảnh
        public string giongNhau;    // loài khác rất giống
    }

    // Các cảnh có bướm.
    public static readonly string[] NOI_CO_BUOM = { "SampleScene", "Land" };

    public static readonly string[] LOI_GIAO =
    {
        "Ôi cháu! Mùa này cô đang làm bộ tranh ép hoa \"Ba Mùa Bướm Lượn\", ba bức treo cạnh nhau, "
            + "mỗi bức thiếu đúng một con bướm đậu lên bông hoa giữa tranh.",
        "Bướm trong làng nhiều lắm, đủ loại đủ màu, nhưng mỗi bức cô cần đúng MỘT loài. "
            + "Bắt nhầm con khác là lệch màu, hỏng cả bộ tranh.",
        "Cháu nhận lời thì cô tả ba con bướm cô cần cho mà nghe. Nghe kỹ nhé, nhiều con trông "
            + "na ná nhau lắm!",
    };

    public static readonly string[] LOI_KET =
    {
        "Đúng cả ba con! Đẹp quá đi mất, mỗi bức một con, màu nào ra màu nấy.",
        "Cháu mắt tinh thật đấy. Đây, quà cảm ơn của cô. Bộ tranh xong cô sẽ treo ngay giữa quầy cho cả phố ngắm!",
        "À mà này, tối qua Lão Gác Đêm ở Khu Rừng hỏi cô có biết ai chịu khó chạy việc không. "
            + "Trông lão buồn buồn thế nào ấy, cháu ghé xem lão cần gì nhé.",
    };

    static readonly Dictionary<string, Sprite> anhDem = new Dictionary<string, Sprite>();

    // Chọn ngẫu nhiên ba loài khác nhau.
    public static List<int> BocLoai()
    {
        var viTri = new List<int>();
        for (int i = 0; i < BUOM.Length; i++) viTri.Add(i);
        // Fisher–Yates shuffle: Random.Range with int bounds excludes the upper value, so j runs
        // over 0..i and every ordering of the seven indices is equally likely.
        for (int i = viTri.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            int tg = viTri[i]; viTri[i] = viTri[j]; viTri[j] = tg;
        }
        // Takes the first three shuffled indices, so they are always distinct; e.g. a shuffle 4,
        // 0, 6, 1, … yields 4, 0, 6. Mathf.Min keeps GetRange from throwing if the table held
        // fewer than three.
        return viTri.GetRange(0, Mathf.Min(3, viTri.Count));
    }

    // Liệt kê lời tả các con cần bắt, đánh dấu con đã vợt.
    public static string TaDanhSach(List<int> can, List<int> daBat, System.Func<string, string> dich)
    {
        var sb = new StringBuilder();
        // Numbering follows the position in can, not a count of printed items, so an invalid index
        // is skipped but still uses up its number: can = {0, 9, 2} prints items 1 and 3.
        for (int i = 0; i < can.Count; i++)
        {
            var b = LayBuom(can[i]);
            if (b == null) continue;
            // A null daBat counts as nothing caught yet; caught species stay in the list with a
            // marker rather than being removed.
            bool xong = daBat != null && daBat.Contains(can[i]);
            // Each item ends with a blank line; dich is applied only to the description, not to
            // the number or the marker.
            sb.Append(i + 1).Append(". ").Append(xong ? "(đã vợt) " : "")
              .Append('"').Append(dich(b.ta)).Append("\"\n\n");
        }
        return sb.ToString();
    }

    public static Buom LayBuom(int i)
    {
        if (i < 0 || i >= BUOM.Length) return null;
        return BUOM[i];
    }

    // Chỉ giữ chữ cái, viết thường.
    public static string ChuanHoa(string ten)
    {
        // Null and empty both give an empty string, so callers never receive null.
        if (string.IsNullOrEmpty(ten)) return "";
        var sb = new StringBuilder(ten.Length);
        foreach (char ky in ten)
        {
            // Digits, spaces and punctuation are dropped and letters lowered without culture
            // rules: Red Admiral 2 becomes redadmiral. Accented letters still count as letters and
            // are kept.
            if (char.IsLetter(ky)) sb.Append(char.ToLowerInvariant(ky));
        }
        return sb.ToString();
    }

    // Lấy loài từ tên controller hoạt hình (hoặc tên object), bỏ phần "(...)" phía sau.
    public static string LoaiCua(ButterflyAI b)
    {
        if (b == null) return "";
        // Prefers the animator field and only searches children when that field is unset.
        var anim = b.animator != null ? b.animator : b.GetComponentInChildren<Animator>();
        // Without an animator or controller, the object name is used as the key instead.
        string goc = anim != null && anim.runtimeAnimatorController != null
            ? anim.runtimeAnimatorController.name : b.gameObject.name;
        int den = goc.IndexOf('(');
        // Cuts at the first opening parenthesis only when it is not the first character:
        // RedAdmiral (Override) becomes RedAdmiral, then redadmiral after ChuanHoa; a name
        // starting with ( is kept whole.
        if (den > 0) goc = goc.Substring(0, den);
        return ChuanHoa(goc);
    }

    public static Sprite Anh(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        // As in the other image helpers, a stored null is skipped, so a missing image is looked up
        // again on each call.
        if (anhDem.TryGetValue(ten, out var co) && co != null) return co;

        string duongDan = "NhiemVuChinh/Nv6/" + ten;
        var sp = Resources.Load<Sprite>(duongDan);
        if (sp == null)
        {
            var tex = Resources.Load<Texture2D>(duongDan);
            if (tex != null)
            {
                tex.filterMode = FilterMode.Point;
                // Uses 16 pixels per unit, so a texture of the same size appears four times larger
                // than one built at 64.
                sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 16f);
            }
        }
        anhDem[ten] = sp;
        return sp;
    }
}
