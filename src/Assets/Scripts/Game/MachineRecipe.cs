/*
 * Defines an editor-created recipe asset that turns an input item and amount into an output item
 * and amount. It also holds a craft time, a chip cost per crafted item, and the gem category and
 * level a machine needs before the recipe runs.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewMachineRecipe", menuName = "GameData/Machine Recipe")]
public class MachineRecipe : ScriptableObject
{
    [Header("Thông tin công thức")]
    public string recipeName; // Vd: Quặng Kim Loại Đồng

    [Header("Nguyên liệu đầu vào")]
    public ItemData inputItem;
    
    [Header("Thành phẩm đầu ra")]
    public ItemData outputItem;

    [Header("Chi phí Chip hao mòn")]
    [Tooltip(
        "Số Chip máy hao đi cho MỖI MÓN chế tạo. Trừ ngay lúc bấm Chế tạo.\n\n" +
        "Tính theo LƯỢT chứ không theo thời gian: công thức 5 ngày cũng chỉ tốn bằng " +
        "công thức 5 giây nếu điền cùng số. Nhờ vậy bạn đặt thời gian dài bao nhiêu cũng " +
        "được mà máy không bao giờ hỏng giữa chừng.\n\n" +
        "Để 0 nghĩa là dùng giá trị mặc định của cỗ máy (defaultChipCostPerItem).")]
    [Min(0f)]
    public float chipCostPerItem = 0f;

    public int inputAmount = 1;
    public int outputAmount = 1;
    
    [Header("Thời gian chế tạo")]
    public float craftTimeSeconds = 5f;

    [Header("Điều kiện Ngọc kích hoạt")]
    public ItemData.ItemCategory requiredGemCategory = ItemData.ItemCategory.Gem_Green;
    /// <summary>
    /// The range limits the inspector to gem levels 1 through 3.
    /// </summary>
    [Range(1, 3)]
    public int requiredGemLevel = 1;
}
