using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nhiệm vụ 4 "Lũ Chó Tha Chìa Khoá".
/// Nói chuyện: NPC_FarmWorkerShop - Người Quản Lý Nhân Công.
/// Một con chó tha mất chùm chìa khoá nhà kho; cho chó ăn xương để nó nhả ra.
/// </summary>
public static class NhiemVu4DuLieu
{
    public const string TEN = "Lũ Chó Tha Chìa Khoá";
    public const string NGUOI_GIAO = "NPC_FarmWorkerShop";
    public const string TEN_NGUOI_GIAO = "Người Quản Lý Nhân Công";

    // Tên vật phẩm hiện trong game.
    public const string TEN_XUONG = "Khúc Xương";
    public const string TEN_DO = "Chùm Chìa Khoá";

    // Tên ảnh trong Resources.
    public const string ANH_XUONG = "nv4_xuong";
    public const string ANH_DO = "nv4_chiakhoa";

    // Nạp ảnh từ Resources, giữ lại để lần sau khỏi nạp.
    public static Sprite Anh(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        // A cached null is not returned, so an image that failed to load is looked up again on
        // every call.
        if (anh.TryGetValue(ten, out var co) && co != null) return co;

        // Resources paths have no extension, so ANH_XUONG and ANH_DO must match file names in this
        // folder.
        string duongDan = "NhiemVuChinh/Nv4/" + ten;
        var sp = Resources.Load<Sprite>(duongDan);
        // Fallback for an image imported as a plain texture rather than a sprite.
        if (sp == null)
        {
            var tex = Resources.Load<Texture2D>(duongDan);
            if (tex != null)
            {
                // Point filtering keeps pixel art sharp. It changes the loaded texture asset
                // itself.
                tex.filterMode = FilterMode.Point;
                // Pivot at the centre, 64 pixels per unit, so a 128×128 texture becomes 2×2 world
                // units.
                sp = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 64f);
            }
        }
        // Failed loads store null too; the next successful load for the same name overwrites it.
        anh[ten] = sp;
        return sp;
    }
    static readonly Dictionary<string, Sprite> anh = new Dictionary<string, Sprite>();

    // Trước khi trao xương:
    public static readonly string[] LOI_GIAO =
    {
        "Ối cháu ơi, giúp tôi với! Sáng nay tôi để chùm chìa khoá nhà kho trên bậu "
            + "cửa, quay đi một cái đã thấy một con chó ngoạm chạy mất tiêu.",
        "Chó trong vùng này con nào cũng lông bông khắp nơi, tôi chẳng nhìn kịp là "
            + "con nào. Không có chìa thì nhân công nghỉ hết, ruộng ai người nấy lo!",
        "Cháu cầm khúc xương này. Gặp con chó nào thì cứ cho nó ăn: con nào tha chìa "
            + "khoá của tôi, ăn no rồi sẽ nhả ra trả.",
        "Xương tôi chỉ đưa từng khúc một. Cho ăn mà không thấy gì thì quay về đây lấy khúc khác nhé.",
    };

    // Khi mang chìa khoá về.
    public static readonly string[] LOI_KET =
    {
        "Có chìa rồi, nhân công lại vào làm đủ cả. Mà cháu kiên nhẫn ghê, chó trong "
            + "vùng chắc giờ quý cháu lắm.",
        "Đây là chút quà cảm ơn của tôi. Lần sau có chuyện gì tôi lại nhờ cháu nhé!",
    };

    // Lời đáp theo từng tình huống.
    public const string LOI_CON_XUONG =
        "Cháu vẫn còn khúc xương đó mà! Mang cho con chó nào đó ăn thử xem. "
            + "Chó có ở Làng, Thành Phố, Khu Rừng, Nhà Tù, Vườn Cây đấy.";
    public const string LOI_HET_XUONG =
        "Con đó không phải à? Chán thật... Đây, khúc xương khác này. "
            + "Cháu thử con chó khác xem sao.";
    public const string LOI_CO_DO =
        "Đúng nó rồi! Chùm chìa khoá nhà kho của tôi, còn dính nước dãi chó đây này. "
            + "Cảm ơn cháu nhiều lắm!";
    public const string LOI_DA_XONG =
        "Chùm chìa khoá giờ tôi đeo luôn trên cổ rồi, chó nào tha được nữa! "
            + "Cảm ơn cháu lần nữa nhé.";
}
