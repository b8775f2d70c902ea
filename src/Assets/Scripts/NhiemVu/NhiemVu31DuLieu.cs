/*
 * Data for the lost-property quest: sixteen items, each with an owner code, a clue, the owner's
 * thanks and a sprite name. Every helper addresses items by their index in DO. Boc and HopLe draw
 * and validate distinct index lists through NhiemVuChinhDuLieu. Anh caches sprites per index,
 * LoiSai builds the wrong-owner reply, and SoDaTra counts how many bagged items are in the
 * returned list. NhanDuoc accepts a character code whenever NhiemVu29DuLieu.ChiSo gives a
 * non-negative index for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NV31 — "Đồ Thất Lạc": khán đài Đấu Trường đầy đồ bỏ quên; xem dấu vết, đoán chủ (một người trong danh bạ
/// NhiemVu29DuLieu.MON) rồi trả tận tay.
/// </summary>
public static class NhiemVu31DuLieu
{
    /// <summary>
    /// chu holds a character code, in the same form used by NhanDuoc; anh is a sprite name under
    /// the quest's resource folder.
    /// </summary>
    public class Do { public string ten, chu, dauVet, camOn, anh; }

    /// <summary>
    /// The arguments follow the field order name, owner, clue, thanks, sprite, which the DO table
    /// relies on.
    /// </summary>
    static Do D(string ten, string chu, string dauVet, string camOn, string anh)
        => new Do { ten = ten, chu = chu, dauVet = dauVet, camOn = camOn, anh = anh };

    /// <summary>
    /// An item's position in this array is its identity for Anh, LoiSai, Boc, HopLe and SoDaTra.
    /// </summary>
    public static readonly Do[] DO =
    {
        D("Cái Búa Nhỏ", "NPC_UpgradeEquipment", "Cán búa đen muội than, nóng hổi như vừa rời lò.", "Búa của ta! Thiếu nó là lò nguội cả buổi.", "nv31_bua"),
        D("Chiếc Găng Len", "NPC_WinterEvent", "Đan tay, thơm mùi quế, còn dính một sợi len trắng.", "Găng bà đan đấy, cảm ơn cháu!", "nv31_gang"),
        D("Lưỡi Câu Bạc", "NPC_AutumnEvent", "Tanh mùi cá, móc vào một mẩu rêu sông.", "Lưỡi câu may mắn của lão! Tối nay có cá rồi.", "nv31_luoicau"),
        D("Cây Đèn Dầu", "NightHunterNPC", "Ám khói, bấc cháy gần hết, chỉ dùng lúc trời tối.", "Đèn của lão đây rồi, đêm nay đi tuần được.", "nv31_den"),
        D("Chiếc Xẻng Mẻ", "NPC_Digger", "Lưỡi mẻ, bám đầy đất đỏ dưới hầm sâu.", "Xẻng của ta! Đào hũ bạc cũng nhờ nó.", "nv31_xeng"),
        D("Chùm Chìa Khoá", "PrisonWardenNPC", "Mười hai chiếc, chiếc nào cũng khắc chữ \"cấm\".", "May quá, mất cái này là tù trốn hết!", "nv31_chiakhoa"),
        D("Lọ Hạt Ngọc", "NPC_GemUpgrade", "Lấp lánh xanh biếc, đựng trong lọ nhung.", "Ngọc quý của ta, cảm ơn cháu nhiều!", "nv31_ngoc"),
        D("Vòng Cổ Mèo", "NPCPetUpgradeInteraction", "Có cái chuông nhỏ, dính lông mèo trắng.", "Vòng của bé mèo nhà ta! Nó đang tìm khắp nơi.", "nv31_vongco"),
        D("Bó Hoa Khô", "NPCSpringEventInteraction", "Hoa ép khô, còn thơm mùi vườn xuân.", "Hoa cô ép từ năm ngoái đấy, cảm ơn em!", "nv31_hoa"),
        D("Muôi Gỗ", "NPCSummerEventInteraction", "Dính nước canh chua, sứt một góc vì khuấy nồi to.", "Muôi ruột của ta! Không có nó nấu chẳng ngon.", "nv31_muoi"),
        D("Lá Phiếu Trắng", "NPCElectionInteraction", "Có con dấu đỏ của làng, chưa ai điền.", "Phiếu bầu của làng đấy, mất là to chuyện!", "nv31_phieu"),
        D("Túi Hạt Giống", "NPC_FarmWorkerShop", "Dính bùn ruộng, ghi tên nhân công bên ngoài.", "Hạt của nhân công ta, mùa này gieo kịp rồi.", "nv31_hat"),
        D("Bản Đồ Cũ", "NPC_Wanderer", "Rách mép, vẽ đường đi khắp vùng, gấp nhiều lần.", "Bản đồ lang thang của lão! Cảm ơn cháu.", "nv31_bando"),
        D("Hộp Gỗ Khoá Kín", "NPC_BlackMarket", "Không đề tên, khoá ba lớp, lắc nghe lạch cạch.", "Suỵt... cảm ơn, đừng hỏi trong đó có gì nhé.", "nv31_hop"),
        D("Quả Xúc Xắc Vàng", "NPCLuckyWheelInteraction", "Mặt nào cũng ra số bảy, kỳ lạ thật.", "Xúc xắc may mắn của thầy! Quẻ hôm nay đẹp rồi.", "nv31_xucxac"),
        D("Ngọn Đuốc Tắt", "NPC_HamNguc", "Tẩm dầu, cháy dở, mùi hầm ẩm mốc.", "Đuốc của ta đây, xuống hầm lại có lửa rồi.", "nv31_duoc"),
    };

    public static readonly string[] LOI_GIAO =
    {
        "Trận đấu rùa hôm qua đông quá, khán giả về hết mà bỏ quên cả đống đồ trên khán đài!",
        "Cháu cầm túi này, xem dấu vết từng món rồi đoán của ai, mang trả tận tay giúp ta nhé."
    };
    public static readonly string[] LOI_KET = { "Khán đài sạch bong, đồ ai về nấy! Cháu tinh mắt thật.", "Quà của Đấu Trường đây, nhận lấy nhé." };

    /// <summary>
    /// Keyed by DO index; a null left by a failed load is replaced by a fresh load on the next
    /// request.
    /// </summary>
    static readonly Dictionary<int, Sprite> anh = new Dictionary<int, Sprite>();
    public static Sprite Anh(int k)
    {
        // Negative or too-large indices return null without touching the cache.
        if (k < 0 || k >= DO.Length) return null;
        // Loads when the index is absent or cached as null, stores the result (even if null), and
        // returns it.
        if (!anh.TryGetValue(k, out var sp) || sp == null) anh[k] = sp = Resources.Load<Sprite>("NhiemVuChinh/Nv31/" + DO[k].anh);
        return sp;
    }

    /// <summary>Người này có nhận đồ trả không (người trong danh bạ làng).</summary>
    public static bool NhanDuoc(string ma) => NhiemVu29DuLieu.ChiSo(ma) >= 0;

    public static string LoiSai(string ma, int k)
    {
        // An index outside DO falls back to a generic phrase instead of an item name.
        string ten = k >= 0 && k < DO.Length ? DO[k].ten : "món này";
        return "Không phải của ta đâu. " + ten + " à? Xem kỹ dấu vết rồi đoán lại xem của ai nhé.";
    }

    public static List<int> Boc(int so, System.Random rd)
        => NhiemVuChinhDuLieu.BocKhacNhau(DO.Length, so, rd);

    /// <summary>
    /// Indices are validated against the length of DO.
    /// </summary>
    public static bool HopLe(IList<int> tui, int so) => NhiemVuChinhDuLieu.KhacNhauHopLe(tui, so, DO.Length);

    public static int SoDaTra(IList<int> tui, IList<int> tra)
    {
        // A null bag or null returned list counts as nothing returned.
        if (tui == null || tra == null) return 0;
        int n = 0;
        // Counts each bag entry found in tra; repeated entries in tui are counted each time.
        foreach (int k in tui) if (tra.Contains(k)) n++;
        return n;
    }
}
