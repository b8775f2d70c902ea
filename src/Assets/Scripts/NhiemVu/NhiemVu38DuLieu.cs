/// <summary>NV38 — "Kéo Co Đêm Hội": lời thoại và câu mở đầu tin đồn (đề ở NhiemVu38De).</summary>
public static class NhiemVu38DuLieu
{
    public const string NGUOI_GIAO = "NPCArenaInteraction";
    public const string TEN_NGUOI_GIAO = "NPC Đấu Trường";

    public static readonly string[] LOI_GIAO =
    {
        "Đêm hội này làng ta kéo co với làng bên, ba trận liền! Mà làng bên giấu đội hình kỹ lắm.",
        "Cháu đi hỏi quanh làng, gom đủ bốn tin đồn về đội hình của họ rồi về đây chia đội cho khéo nhé."
    };
    public static readonly string[] LOI_KET = { "Thắng cả ba trận! Cả làng công kênh cháu lên rồi kìa.", "Phần thưởng đêm hội, cháu nhận lấy." };

    /// <summary>Câu dẫn trước mỗi tin đồn.</summary>
    public static readonly string[] MO_DAU = { "Nghe đồn là ", "Có người bảo ", "Tôi thấy tận mắt: ", "Suỵt, đừng nói ai: " };
}
