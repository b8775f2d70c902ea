/*
 * A single row in the spring exchange shop. Setup fills in the icon, name, quantity and price from
 * a SpringShopItem. The buy button sends that item's name through
 * PlayerSpringEvent.LocalInstance.CmdBuySpringItem. An entry without ItemData shows a fallback
 * name and cannot be bought.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SpringShopItemUI : MonoBehaviour
{
    [Tooltip("Ảnh vật phẩm. Lấy thẳng từ ô Icon của ItemData nên không phải gán tay từng món.\n"
           + "Món chưa có icon thì ô ảnh tự ẩn đi, khỏi để lại một khung trắng.")]
    public Image itemIcon;
    public TextMeshProUGUI itemNameText;
    public TextMeshProUGUI priceText;
    public Button buyButton;

    /// <summary>
    /// Setup stores this value and OnBuyClicked reads it, so Setup must run before the button is
    /// clicked.
    /// </summary>
    private SpringShopItem currentItem;

    void Start()
    {
        if (buyButton != null)
        {
            buyButton.onClick.AddListener(OnBuyClicked);
        }
    }

    public void Setup(SpringShopItem item)
    {
        currentItem = item;
        // This fallback name is used when ItemData is missing or its name is empty.
        string itemName = "Vật phẩm";

        if (item.itemData != null && !string.IsNullOrEmpty(item.itemData.itemName))
        {
            itemName = item.itemData.itemName;
        }

        if (itemIcon != null)
        {
            // Lấy thẳng icon từ ItemData: khi thêm vật phẩm mới chỉ cần đặt icon ở đó,
            // không phải mở prefab UI ra gán tay lại một lần nữa.
            Sprite icon = item.itemData != null ? item.itemData.icon : null;
            itemIcon.sprite = icon;
            itemIcon.enabled = icon != null;
            itemIcon.preserveAspect = true;
        }
        if (itemNameText != null) itemNameText.text = $"{itemName} x{item.quantity}";
        if (priceText != null) priceText.text = $"{item.pricePoints} Điểm";

        if (buyButton != null)
        {
            // The button is disabled without ItemData because a purchase needs itemData.itemName.
            buyButton.interactable = (item.itemData != null);
        }
    }

    private void OnBuyClicked()
    {
        if (PlayerSpringEvent.LocalInstance == null || currentItem.itemData == null) return;

        // Only the item name is sent; price and quantity are not part of the call.
        PlayerSpringEvent.LocalInstance.CmdBuySpringItem(currentItem.itemData.itemName);
    }
}
