using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Quầy BÁN đồ cho NPC (NPCShopInteraction mở): liệt kê các ô ba lô bán được, chọn món + số lượng,
/// gửi PlayerStats.SellItemServerRpc. Server tự kiểm và tính tiền; bán xong TargetOnSellSuccess gọi OnSellSuccess.
/// </summary>
public class ShopUIManager : MonoBehaviour
{
    public static ShopUIManager Instance;

    [Header("Bảng bán hàng")]
    public GameObject shopPanel;
    public Transform itemListParent;
    public ShopItemUIElement itemPrefab;
    public Button btnClose;

    [Header("Món đang chọn")]
    public GameObject detailPanel;
    public Image selectedIcon;
    public TextMeshProUGUI txtSelectedName;
    public Slider amountSlider;
    public TextMeshProUGUI txtAmount;
    public TextMeshProUGUI txtTotalPrice;
    public Button btnSell;

    private ItemData monChon;
    private int oChon = -1;
    private bool dangChoServer;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else { Destroy(gameObject); return; }
        if (btnClose != null) btnClose.onClick.AddListener(CloseSellShop);
        if (btnSell != null) btnSell.onClick.AddListener(Ban);
        if (amountSlider != null) amountSlider.onValueChanged.AddListener(_ => CapNhatGia());
        if (shopPanel != null) shopPanel.SetActive(false);
    }

    public void OpenSellShop()
    {
        if (shopPanel != null) shopPanel.SetActive(true);
        dangChoServer = false;
        BoChon();
        VeDanhSach();
    }

    public void CloseSellShop()
    {
        BoChon();
        if (shopPanel != null) shopPanel.SetActive(false);
    }

    /// <summary>Server báo đã xử lý lệnh bán (kho mới đã về trước): vẽ lại danh sách, bỏ chọn.</summary>
    public void OnSellSuccess(string itemName)
    {
        dangChoServer = false;
        BoChon();
        if (shopPanel != null && shopPanel.activeSelf) VeDanhSach();
    }

    private int SoBan => amountSlider != null ? Mathf.Max(1, Mathf.RoundToInt(amountSlider.value)) : 1;

    // Mỗi ô ba lô còn món bán được (có giá bán, không phải pet) thành một dòng.
    private void VeDanhSach()
    {
        if (itemListParent == null) return;
        for (int i = itemListParent.childCount - 1; i >= 0; i--) Destroy(itemListParent.GetChild(i).gameObject);
        InventoryManager kho = InventoryManager.Instance;
        if (kho == null || itemPrefab == null) return;
        for (int i = 0; i < kho.allBackpackSlots.Count; i++)
        {
            InventorySlot o = kho.allBackpackSlots[i] != null ? kho.allBackpackSlots[i].GetComponent<InventorySlot>() : null;
            if (o == null || o.currentItem == null || o.amount <= 0) continue;
            if (o.currentItem.sellPrice <= 0 || !string.IsNullOrEmpty(o.instanceId) || o.currentItem.LaThePet()) continue;
            ShopItemUIElement dong = Instantiate(itemPrefab, itemListParent);
            dong.Initialize(o.currentItem, o.amount, i, Chon, $" — {o.currentItem.GetCurrentSellPrice():N0} xu");
        }
    }

    private void Chon(ItemData mon, int soCo, int o)
    {
        monChon = mon;
        oChon = o;
        if (detailPanel != null) detailPanel.SetActive(true);
        if (selectedIcon != null) { selectedIcon.sprite = mon.icon; selectedIcon.enabled = mon.icon != null; }
        if (txtSelectedName != null) txtSelectedName.text = mon.itemName;
        if (amountSlider != null)
        {
            amountSlider.minValue = 1;
            amountSlider.maxValue = Mathf.Max(1, soCo);
            amountSlider.wholeNumbers = true;
            amountSlider.value = Mathf.Max(1, soCo);
        }
        CapNhatGia();
    }

    // Giá gốc × số lượng; thưởng Mặc cả / trang bị / thuế do server tính khi bán.
    private void CapNhatGia()
    {
        if (monChon == null) return;
        if (txtAmount != null) txtAmount.text = "x" + SoBan;
        if (txtTotalPrice != null) txtTotalPrice.text = $"{monChon.GetCurrentSellPrice() * SoBan:N0} xu";
        if (btnSell != null) btnSell.interactable = !dangChoServer;
    }

    private void BoChon()
    {
        monChon = null;
        oChon = -1;
        if (detailPanel != null) detailPanel.SetActive(false);
    }

    private void Ban()
    {
        PlayerStats ps = PlayerStats.Instance;
        if (monChon == null || oChon < 0 || dangChoServer || ps == null) return;
        dangChoServer = true;
        if (btnSell != null) btnSell.interactable = false;
        ps.SellItemServerRpc(oChon, SoBan, monChon.itemName);
    }
}
