/*
 * Holds Inspector-assigned references to one merchant slot's icon, texts and buy button, with no
 * logic of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MerchantSlotUI : MonoBehaviour
{
    [Header("Tham chiếu UI các phần tử ô bán hàng")]
    public Image iconImage;
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtPrice;
    public TextMeshProUGUI txtStock;
    public Button btnBuy;
    public TextMeshProUGUI txtBuyButton;
}
