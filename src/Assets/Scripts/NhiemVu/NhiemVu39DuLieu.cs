/// <summary>NV39 — "Truy Nguồn Đám Cháy": lời thoại của Quản Lý Đất (đề và mô phỏng ở NhiemVu39De).</summary>
public static class NhiemVu39DuLieu
{
    public const string NGUOI_GIAO = "NPC_LandLord";
    public const string TEN_NGUOI_GIAO = "Quản Lý Đất";

    public static readonly string[] LOI_GIAO =
    {
        "Đêm qua đồng đất cháy một vệt dài, may mà dập kịp. Ta vẽ lại vệt cháy lúc năm giờ sáng đây.",
        "Cháu tìm giúp ta lửa bắt đầu ở ô nào, mấy giờ. Biết chỗ biết giờ là biết ai bất cẩn."
    };

    public static string[] LoiKet(string thuPham) => new[]
    {
        "Khớp từng ô! Lửa bắt đầu đúng chỗ đó, đúng giờ đó.",
        string.IsNullOrEmpty(thuPham) ? "Ta sẽ tìm ra người bất cẩn. Cảm ơn cháu!" : "Vậy là " + thuPham + " rồi! Ta sẽ nhắc nhở cẩn thận. Cảm ơn cháu!",
    };
}
