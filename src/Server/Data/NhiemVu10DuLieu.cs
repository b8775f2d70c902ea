/*
 * Holds the text and names for one quest chain and draws its coin reward. BocXu reads tier amounts
 * and matching weights from the config and falls back to a built-in table when those arrays are
 * missing, empty or of unequal length. It then picks one tier with a chance proportional to its
 * weight.
 */
using System;
using UnityEngine;

// Chiếc Khăn Truyền Tay — dữ liệu chuỗi NV phụ (khởi đầu): trao khăn dưới chân.
public static class NhiemVu10DuLieu
{
    public const string TEN = "Chiếc Khăn Truyền Tay";
    public const string NGUOI_GIAO = "NPC_WinterEvent";
    public const string TEN_NGUOI_GIAO = "Bà Tuyết Mùa Đông";
    public const string TEN_KHAN = "Chiếc Khăn Len May Mắn";

    public static readonly string[] LOI_GIAO = {
        "Lại đây bà xem nào. Tối nào bà cũng ngồi đan khăn bên lò sưởi, mỗi mũi len bà gửi vào một điều may mắn.",
        "Nhưng khăn may mắn thì không được giữ cho mình đâu cháu. Phải trao cho một người lạ, một người chưa từng nhận khăn của ai bao giờ.",
        "Khăn quàng lên cổ người ấy sẽ tan thành bông tuyết, để lại may mắn cho họ. Mỗi người chỉ nhận được một lần trong đời, nên chọn người cho kỹ nhé.",
    };
    public static readonly string[] LOI_KET = {
        "Bà nghe gió kể rồi, khăn đã tan thành tuyết trên vai một người lạ. Người ấy hẳn đang mỉm cười đấy.",
        "May mắn trao đi thì sẽ quay về theo cách khác. Cầm lấy chút quà của bà nhé, cháu ngoan.",
        "À, Thầy Bói Vòng Quay đang rao tìm người dám đấu kéo búa bao với ông ấy đấy. Cả bà cũng bị lôi vào cuộc rồi, cháu ghé thử xem!",
    };
    public const string LOI_DANG = "Khăn vẫn còn trong tay cháu à? Ra đường tìm một người chơi khác, đứng gần họ rồi bấm \"Trao khăn\" dưới chân người ấy. Ai đã nhận khăn rồi thì không nhận nữa đâu.";
    public const string LOI_DA_XONG = "Mùa đông năm nay ấm hơn mọi năm, chắc nhờ mấy chiếc khăn truyền tay đấy.";
    /// <summary>
    /// Format string with two slots, {0} and {1}; LOI_NHAN below has a single {0} slot.
    /// </summary>
    public const string LOI_XAC_NHAN = "Trao {0} cho {1}?\n\nBà Tuyết dặn: chỉ trao cho người chưa từng nhận khăn. Trao rồi là khăn tan thành bông tuyết, mang may mắn tới cho người ấy, không lấy lại được.";
    public const string LOI_NHAN = "{0} quàng lên vai bạn một chiếc khăn len ấm áp của Bà Tuyết.\n\nChớp mắt một cái, chiếc khăn tan thành những bông tuyết lấp lánh, để lại may mắn:";

    /// <summary>Bốc một lần thưởng NV10 (xu) theo tỉ lệ; cấu hình thiếu hoặc lệch thì dùng mốc mặc định.</summary>
    public static int BocXu(NhiemVuChinhConfig c)
    {
        int[] moc = c.mucXuKhanNv10;
        float[] weights = c.tiLeKhanNv10;
        if (moc == null || weights == null || moc.Length == 0 || moc.Length != weights.Length)
        {
            // The default weights sum to 100, so each weight reads directly as a percent chance
            // for the amount at the same index.
            moc = new[] { 1, 11, 111, 1111, 11111, 111111, 1111111 };
            weights = new[] { 40f, 30f, 18f, 9f, 2.4f, 0.5f, 0.1f };
        }
        float tong = 0f;
        // Negative weights count as zero, both in this total and in the subtraction below, so they
        // add nothing to any tier's chance.
        foreach (var w in weights) tong += Mathf.Max(0f, w);
        if (tong <= 0f) return moc[0];
        // Walk the tiers, subtracting each weight until the draw is used up. With the default
        // table a draw of 0.5 gives 50; minus 40 leaves 10, minus 30 leaves -20, so the second
        // amount, 11, is returned.
        float rd = UnityEngine.Random.value * tong;
        for (int i = 0; i < moc.Length; i++)
        {
            rd -= Mathf.Max(0f, weights[i]);
            if (rd <= 0f) return Mathf.Max(0, moc[i]);
        }
        // Reached only when float rounding leaves a sliver above zero after the last weight; the
        // first amount is returned then.
        return Mathf.Max(0, moc[0]);
    }
}
