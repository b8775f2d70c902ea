using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nơi duy nhất chọn đúng nhãn cho một vật phẩm Sương Quên.
///
/// Trả về <c>null</c> khi không có nhãn riêng. Mọi chỗ cần biểu tượng chỉ
/// được hỏi qua đây để quy ước không rẽ nhánh theo từng màn hình.
/// </summary>
public static class SurvivalIcon
{
    /// <summary>
    /// Thư mục là phần chung, không viết lặp lại ở mỗi vật phẩm.
    ///
    /// Để phần chung một chỗ, đổi tên thư mục chỉ còn là đổi một dòng.
    /// </summary>
    public const string THU_MUC = "SurvivalIcons/";

    /// <summary>Nhãn của một định nghĩa vật phẩm, dùng cả trong lẫn ngoài trận.</summary>
    public static Sprite Lay(SVMon mon)
    {
        // No item definition means no icon.
        if (mon == null) return null;

        // The catalog's own sprite for this item wins. The icon file name is only tried when the
        // catalog has none.
        Sprite dungCu = SurvivalCatalog.AnhCuaMon(mon.ma);
        if (dungCu != null) return dungCu;

        return Lay(mon.icon);
    }

    /// <summary>
    /// Nhãn theo tên file, tính một lần rồi nhớ lại.
    ///
    /// Mở túi đồ, xem chỉ số, thấy rơi dưới đất — đó là ba chỗ cùng hỏi
    /// một nhãn. Nhớ lại thì ba chỗ cùng đọc một kết quả.
    /// </summary>
    private static readonly Dictionary<string, Sprite> nho = new Dictionary<string, Sprite>();

    /// <summary>
    /// Không có trong thư mục chung thì thử thư mục tuyệt kỹ.
    /// </summary>
    public static Sprite Lay(string tenIcon)
    {
        if (string.IsNullOrEmpty(tenIcon)) return null;

        if (nho.TryGetValue(tenIcon, out Sprite da)) return da;

        Sprite s = Resources.Load<Sprite>(THU_MUC + tenIcon);
        if (s == null) s = Resources.Load<Sprite>("SurvivalTuyetKy/" + tenIcon);
        // A miss is stored as null too. A missing file is then not searched in both folders again
        // on later requests.
        nho[tenIcon] = s;
        return s;
    }

    /// <summary>
    /// Nhãn theo bản tin trong trận, để ô chiến lợi phẩm không cần biết
    /// ma đó tra ra nhãn nào — nó chỉ việc hỏi bản tin nó vừa nhận.
    /// </summary>
    public static Sprite Lay(SVMonMsg m)
    {
        // An empty message has no item to look up, so it has no icon.
        if (m.Rong) return null;
        return Lay(SurvivalCatalog.Tra(m.ma));
    }
}
