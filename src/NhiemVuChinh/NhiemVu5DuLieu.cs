/*
 * Holds the text and lookup helpers for escorting the maid: dialogue arrays, speech bubble pools,
 * and three candidate sickles, each tagged with two of three shared hints. BongDiTheo mixes filler
 * bubbles with the correct sickle's hints, found through LayLiem, so the player can tell the right
 * one apart at the smith. Anh loads and caches the sickle images named in the table.
 */
using UnityEngine;

/// <summary>
/// Dữ liệu Nhiệm vụ 5 "Dẫn Người Giúp Việc Về".
///
/// Cô giúp việc bị lính bắt nhầm, nhốt dưới Nhà Tù. Người chơi tìm cô ở chỗ
/// Quản Giáo, dẫn cô lên Thành Phố tới ông Thợ Rèn (NPC_UpgradeEquipment) và
/// nhận đúng cây liềm của cô theo những gì cô tả dọc đường.
/// </summary>
public static class NhiemVu5DuLieu
{
    public const string TEN = "Dẫn Người Giúp Việc Về";
    public const string TEN_GIUP_VIEC = "Cô Giúp Việc";
    public const string NOI_CHO = "PrisonWardenNPC";

    // Độ lệch vị trí chờ.
    public static readonly Vector2 LECH_CHO = new Vector2(1.6f, -0.2f);

    // ── ba cái liềm ──
    // Gợi ý cô giúp việc tả cây liềm của mình.
    const string GY_TRE = "Cán liềm của tôi là ống tre ông nội chẻ cho, cầm nhẹ tay lắm.";
    /// <summary>
    /// Each of the three hints is attached to exactly two sickles, so one hint alone never singles
    /// a sickle out; only the pair does.
    /// </summary>
    const string GY_DO = "Tôi buộc một sợi dây đỏ vào cán liềm cho dễ tìm.";
    const string GY_KHONG_TREO = "Tôi ghét tiếng leng keng lắm, chẳng bao giờ treo thứ gì lên liềm.";

    /// <summary>
    /// Worked check: the bamboo and red-cord hints together fit only entry 0, because entry 1 has a
    /// wooden handle and entry 2 a blue cord. Each moTa also contradicts the hint its entry lacks,
    /// e.g. entry 0 hangs a bell, against GY_KHONG_TREO. Array order gives the index used by
    /// LayLiem and BongDiTheo.
    /// </summary>
    public static readonly Liem[] LIEM =
    {
        new Liem { ten = "Liềm cán tre buộc dây đỏ",
            moTa = "Cán tre · dây đỏ · treo một cái chuông nhỏ", anh = "nv5_liem1",
            goiY = new[] { GY_TRE, GY_DO } },
        new Liem { ten = "Liềm cán gỗ buộc dây đỏ",
            moTa = "Cán gỗ sẫm · dây đỏ thắt nơ · không treo gì", anh = "nv5_liem2",
            goiY = new[] { GY_DO, GY_KHONG_TREO } },
        new Liem { ten = "Liềm cán tre buộc dây xanh",
            moTa = "Cán tre · dây xanh · không treo gì", anh = "nv5_liem3",
            goiY = new[] { GY_TRE, GY_KHONG_TREO } },
    };

    public static readonly string[] LOI_GIAO =
    {
        "Lại là cháu à, may quá! Cô giúp việc nhà tôi đi chợ Thành Phố mấy hôm "
            + "không về, giờ mới biết cô ấy bị lính bắt nhầm, nhốt trong Nhà Tù.",
        "Quản Giáo bảo thả rồi, nhưng cô ấy mới lên lần đầu, không biết đường về. "
            + "Cháu xuống Nhà Tù, tìm cô ấy ở chỗ Quản Giáo rồi dẫn đi giúp tôi.",
        "Nhớ dẫn cẩn thận nhé! Cháu mà bỏ về giữa chừng thì cô ấy lại lạc mất, "
            + "phải làm lại từ đầu đấy.",
    };

    public static readonly string[] LOI_GAP =
    {
        "Ôi, người của bác Quản Lý tới đón tôi phải không? Tôi ngồi đây mấy hôm "
            + "rồi, sợ quá trời!",
        "Mà khoan... hôm bị bắt tôi đang gửi cây liềm ở chỗ ông Thợ Rèn trên Thành Phố để mài. "
            + "Không có liềm thì về cũng chẳng làm được gì.",
        "Cháu dẫn tôi lên Thành Phố, lấy giúp cây liềm nhé. Đi đường tôi kể cây liềm "
            + "của tôi trông thế nào, nhớ nghe cho kỹ!",
    };

    public static readonly string[] LOI_KET =
    {
        "Đúng nó rồi! Cây liềm của tôi đây, mài sáng loáng thế này cơ à. Cảm ơn cháu nhiều lắm!",
        "Đường về làng thì tôi nhớ rồi, cháu khỏi lo. Tôi về trước báo bác Quản Lý, "
            + "quà cảm ơn bác ấy gửi cháu luôn đây!",
        "À, lúc đi ngang quầy hoa tôi nghe Cô Hoa Mùa Xuân than đang cần người giúp. Cháu ghé hỏi cô ấy xem!",
    };

    // Ông Thợ Rèn.
    public const string THO_REN = "NPC_UpgradeEquipment";
    public const string LOI_THO_REN =
        "Cô giúp việc gửi cây liềm à? Đây, có 3 cây người ta gửi mài, ta chẳng nhớ "
            + "cây nào của ai. Cháu nhận đúng cây nhé, cầm nhầm của người khác là phiền to!";
    public const string LOI_DA_XONG =
        "Cô giúp việc về tới làng an toàn rồi, đang hăng hái cắt lúa bằng cây liềm "
            + "mới mài. Cảm ơn cháu nhé!";

    // ── bong bóng ──
    public static readonly string[] BONG_CHO =
    {
        "Có ai không... cho tôi về với!",
        "Bác Quản Lý ơi, cứu cháu!",
        "Tối om, sợ quá đi mất...",
    };
    public static readonly string[] BONG_PHU =
    {
        "Cây liềm của tôi để ở chỗ ông Thợ Rèn trên Thành Phố đó!",
        "Đi chậm chút cháu ơi, tôi theo không kịp!",
        "Thành Phố đông người quá ha, may có cháu dẫn đi.",
    };
    public static readonly string[] BONG_SAI =
    {
        "Ơ, không phải cây này! Cháu nghe tôi tả lại đã nào.",
        "Cây này của ai chứ đâu phải của tôi!",
    };

    // ── ảnh ──
    static readonly System.Collections.Generic.Dictionary<string, Sprite> anh
        = new System.Collections.Generic.Dictionary<string, Sprite>();

    /// <summary>
    /// Plain data holder: display name, short description, image name passed to Anh, and the hint
    /// lines that describe it.
    /// </summary>
    public class Liem
    {
        public string ten;
        public string moTa;
        public string anh;
        public string[] goiY;
    }

    /// <summary>
    /// Returns null rather than throwing for any index outside 0..2, e.g. -1 or 3, so callers must
    /// check the result.
    /// </summary>
    public static Liem LayLiem(int i)
    {
        if (i < 0 || i >= LIEM.Length) return null;
        return LIEM[i];
    }

    // Bong bóng khi đi theo: lời phụ cộng gợi ý của cây liềm đúng, mỗi gợi ý hai lần.
    public static string[] BongDiTheo(int monDung)
    {
        // Copies BONG_PHU into a new list, so adding hints never changes the shared array.
        var ds = new System.Collections.Generic.List<string>(BONG_PHU);
        var l = LayLiem(monDung);
        if (l != null)
        {
            // Each hint is added twice to raise its share: for index 0 the result has 7 entries,
            // the three filler lines then bamboo, bamboo, red cord, red cord, so 4 of 7 are hints.
            // An index out of range leaves just the three filler lines.
            foreach (var g in l.goiY) { ds.Add(g); ds.Add(g); }
        }
        return ds.ToArray();
    }

    public static Sprite Anh(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        // A cached null is not returned: the co != null check lets a name that failed to load be
        // tried again on the next call, and a sprite Unity has destroyed also counts as null here.
        if (anh.TryGetValue(ten, out var co) && co != null) return co;

        string duongDan = "NhiemVuChinh/Nv5/" + ten;
        var sp = Resources.Load<Sprite>(duongDan);
        // Falls back to a texture when the asset is not a sprite, building one over the whole
        // image with a centred pivot and 64 pixels per unit; point filtering keeps pixel edges
        // sharp.
        if (sp == null)
        {
            var tex = Resources.Load<Texture2D>(duongDan);
            if (tex != null)
            {
                tex.filterMode = FilterMode.Point;
                sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 64f);
            }
        }
        // Stores the result even when it is null, replacing any earlier entry for the same name.
        anh[ten] = sp;
        return sp;
    }
}
