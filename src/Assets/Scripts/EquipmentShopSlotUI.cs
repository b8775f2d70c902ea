/*
 * Fills one row of the diamond shop from either a gear entry or a general-item entry, and turns a
 * click into a buy request. Setup and SetupGeneral both record the row's list index and which list
 * it came from. OnClickBuy then sends that index to the matching request on EquipmentShopUI, so
 * the index must equal the entry's position in the server's list.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Gắn vào Prefab_EquipmentShopSlot. Hiển thị và bấm mua một dòng trong shop kim cương.</summary>
public class EquipmentShopSlotUI : MonoBehaviour
{
    [Header("Hien thi")]
    public Image imgIcon;
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtStats;
    public TextMeshProUGUI txtPrice;
    public Button btnBuy;

    private int entryIndex = -1;
    private bool isGeneral;   // true: dòng vật phẩm thường; false: dòng đồ mặc

    /// <summary>Điền một dòng vật phẩm thường. <paramref name="index"/> là vị trí trong generalCatalog trên server.</summary>
    public void SetupGeneral(EquipmentShopManager.GeneralEntry entry, int index)
    {
        // The index and kind are stored before the null check. A row with an empty entry keeps
        // them but gets no text and no new listener.
        entryIndex = index;
        isGeneral  = true;

        if (entry == null || entry.item == null) return;
        ItemData it = entry.item;

        if (imgIcon != null)
        {
            imgIcon.sprite  = it.icon;
            imgIcon.enabled = it.icon != null;
        }

        string ten = string.IsNullOrEmpty(it.itemName) ? it.name : it.itemName;
        // The amount is clamped to at least 1, as on the server. The count appears after the name
        // only for bundles of 2 or more.
        int so = UnityEngine.Mathf.Max(1, entry.amount);
        if (txtName != null)
            txtName.text = so > 1 ? $"{ten}  <color=#AAAAAA>x{so}</color>" : ten;

        if (txtStats != null)
            txtStats.text = string.IsNullOrEmpty(it.itemDescription) ? "" : it.itemDescription;

        if (txtPrice != null)
            txtPrice.text = $"{UnityEngine.Mathf.Max(0, entry.priceDiamond)} Kim Cương";

        if (btnBuy != null)
        {
            // Clearing first leaves a single listener when a row is filled again, so one click
            // sends one request.
            btnBuy.onClick.RemoveAllListeners();
            btnBuy.onClick.AddListener(OnClickBuy);
        }
    }

    public void Setup(EquipmentShopManager.ShopEntry entry, int index)
    {
        isGeneral  = false;
        entryIndex = index;
        if (entry == null || entry.item == null) return;

        ItemData it = entry.item;

        if (imgIcon != null)
        {
            imgIcon.sprite  = it.icon;
            imgIcon.enabled = it.icon != null;
        }

        string ten = string.IsNullOrEmpty(it.itemName) ? it.name : it.itemName;
        if (txtName != null)
            switch (entry.bac)
            {
                case EquipmentShopManager.BacHang.Thue:
                    txtName.text = $"{ten}  <color=#FFB347>[Thuê {UnityEngine.Mathf.Max(1, entry.durationDays)} ngày game]</color>"; break;
                case EquipmentShopManager.BacHang.TalnetixVienXin:
                    txtName.text = $"{ten}  <color=#FF6F61>[Vĩnh viễn · Xịn]</color>"; break;
                default:
                    txtName.text = $"{ten}  <color=#7FFFD4>[Vĩnh viễn]</color>"; break;
            }

        if (txtStats != null)
        {
            // The stats come from the same table the server uses when it builds the item, so the
            // row shows the bonuses this tier will give.
            if (EquipmentShopManager.LayChiSo(it, entry.bac, out EquipmentShopManager.ChiSo cs))
            {
                string mo = EquipmentShopManager.MoTaChiSo(cs);
                if (entry.bac == EquipmentShopManager.BacHang.Thue)
                    mo += "\n<color=#AAAAAA>Hết hạn là món đồ biến mất (cả đá đã khảm).</color>";
                txtStats.text = mo;
            }
            else txtStats.text = "Không phải đồ mặc.";
        }

        if (txtPrice != null)
            txtPrice.text = $"{UnityEngine.Mathf.Max(0, entry.priceDiamond)} Kim Cương";

        if (btnBuy != null)
        {
            btnBuy.onClick.RemoveAllListeners();
            btnBuy.onClick.AddListener(OnClickBuy);
        }
    }

    private void OnClickBuy()
    {
        // A row that was never set up still has index -1 and sends nothing.
        if (entryIndex < 0)                    return;
        if (EquipmentShopUI.Instance == null)  return;

        if (isGeneral) EquipmentShopUI.Instance.RequestBuyGeneral(entryIndex);
        else           EquipmentShopUI.Instance.RequestBuy(entryIndex);
    }
}
