/// <summary>Hằng số của hướng dẫn tân thủ (bước lưu ở accounts.huong_dan).</summary>
public static class HuongDanConfig
{
    /// <summary>Mốc 1000 = học xong (đã phát quà cuối) · 1001 = bỏ qua.</summary>
    public const int MOC_XONG = 1000, MOC_BO_QUA = 1001;

    /// <summary>Túi quà cuối khoá: tên vật phẩm và số lượng tương ứng.</summary>
    public static readonly string[] QUA_CUOI_VAT_PHAM = { "HOP_HatGiong", "HOP_MonAn" };
    public static readonly int[] QUA_CUOI_SO_LUONG = { 3, 2 };

    public static bool LaKetThuc(int buoc) => buoc >= MOC_XONG;
}
