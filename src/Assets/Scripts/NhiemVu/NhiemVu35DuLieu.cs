/// <summary>NV35 — "Chuyến Xe Bò Giao Hàng": lời thoại của Thương Nhân Bán Đồ (đề và mô phỏng ở NhiemVu35De).</summary>
public static class NhiemVu35DuLieu
{
    public const string NGUOI_GIAO = "NPCShopInteraction";
    public const string TEN_NGUOI_GIAO = "Thương Nhân Bán Đồ";

    public static readonly string[] LOI_GIAO =
    {
        "Chiều nay ta phải giao hàng cho cả xóm mà xe bò chỉ chở được bốn ô hàng một chuyến.",
        "Cháu tính giúp ta lộ trình: bốc hàng ở kho, ghé từng nhà, sao cho kịp giờ mà nhà nào cũng đủ hàng."
    };
    public static readonly string[] LOI_KET = { "Giao kịp cả xóm, không sót nhà nào! Cháu tính toán giỏi thật.", "Đây là tiền công, cầm lấy nhé." };
}
