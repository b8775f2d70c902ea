using UnityEngine;

/// <summary>
/// Def MỘT quả bóng bay (ScriptableObject, tạo bằng Assets ▸ Create ▸ GameData ▸ Bóng bay - diều).
/// Mỗi bóng mới là một asset tạo từ menu đó.
/// </summary>
[CreateAssetMenu(fileName = "BongBay", menuName = "GameData/Bóng bay - diều")]
public class BongBayData : ScriptableObject
{
    /// <summary>Kiểu bóng: Bóng thường, Sáng, Nhảy, Diều, Đèn.</summary>
    public enum Kieu { Bong, Sang, Nhay, Dieu, Den }

    /// <summary>Mã bóng. Giữ nguyên sau khi tạo.</summary>
    public string ma;
    public Kieu kieu;

    /// <summary>Các khung hoạt ảnh của quả bóng (diều chỉ 1 khung).</summary>
    [Tooltip("Các khung hoạt ảnh của quả bóng (diều chỉ 1 khung).")]
    public Sprite[] khung = new Sprite[0];
    /// <summary>
    /// Frames per second for cycling through khung.
    /// </summary>
    public float khungMoiGiay = 9f;

    /// <summary>Nút buộc dây nằm dưới tâm ảnh bao nhiêu pixel ảnh bóng.</summary>
    [Tooltip("Nút buộc dây nằm dưới tâm ảnh bao nhiêu pixel ảnh bóng.")]
    public float nutDuoiTamPx = 8f;
    /// <summary>
    /// With the defaults, the knot sits 8 px below centre at 40 px per unit, i.e. 0.2 units.
    /// </summary>
    [Tooltip("Pixel trên một đơn vị của ảnh bóng.")]
    public float ppu = 40f;

    /// <summary>Màu dây.</summary>
    public Color mauDay = Color.white;

    /// <summary>Diều: 2 màu đuôi xen kẽ.</summary>
    [Tooltip("Diều: 2 màu đuôi xen kẽ.")]
    public Color[] mauDuoi = new Color[0];
}
