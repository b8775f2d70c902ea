using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Một ô vật phẩm trong tủ/ô giao dịch: bấm chọn thì báo lại vật phẩm, số lượng và vị trí ô.
/// </summary>
public class ShopItemUIElement : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI txtNameAndAmount; // Cho cả tên Và Số Lượng lên 1 dòng

    public Button btnSelect; // Nút chọn vật phẩm

    private ItemData currentItem;
    private int currentAmount;
    /// <summary>
    /// Stays -1 until Initialize runs; before then onClickCallback is null, so a click invokes
    /// nothing.
    /// </summary>
    private int currentSlotIndex = -1;
    private Action<ItemData, int, int> onClickCallback;

    // ================= HÀM KHỞI TẠO DỮ LIỆU CHO Ô =================
    public void Initialize(ItemData item, int amount, int bagSlotIndex, Action<ItemData, int, int> callback, string suffix = "")
    {
        currentItem = item;
        currentAmount = amount;
        currentSlotIndex = bagSlotIndex;
        onClickCallback = callback;

        // 1. Đổ icon vật phẩm lên khung ô UI
        if (icon != null)
        {
            // item must not be null, because both the icon and the label read it without a check.
            icon.sprite = item.icon;
            icon.enabled = true;
        }

        // 2. Tên vật phẩm + Số lượng (ghép lên 1 dòng thành Kiếm Gỗ (x1))
        if (txtNameAndAmount != null)
        {
            // For example, "Sword", amount 3 and an empty suffix give "Sword (x3)". The suffix is
            // appended with no separator.
            txtNameAndAmount.text = string.Format("{0} (x{1}){2}",
                item.itemName, amount, suffix);
        }

        // 3. Nút bấm chọn vật phẩm
        if (btnSelect != null)
        {
            // Clears earlier listeners so a cell that is initialized again fires once, with the
            // latest data.
            btnSelect.onClick.RemoveAllListeners();
            btnSelect.onClick.AddListener(OnClicked);
        }
    }

    private void OnClicked()
    {
        onClickCallback?.Invoke(currentItem, currentAmount, currentSlotIndex);
    }
}
