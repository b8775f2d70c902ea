using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shop panel for one merchant at a time. Every change to that merchant's synced lists rebuilds all
/// cards from scratch, so no card state survives between redraws.
/// </summary>
public class MerchantUI : MonoBehaviour
{
    /// <summary>
    /// Raised on every buy click, before the buy command is sent. It fires whether or not the
    /// purchase later succeeds.
    /// </summary>
    public static event System.Action KhiBamMua;

    /// <summary>
    /// The first instance wins. Any later copy destroys its whole GameObject in Awake.
    /// </summary>
    public static MerchantUI Instance;

    [Header("Giao diện Panel")]
    public GameObject shopPanel;
    public Transform normalGrid;
    public Transform mysteryGrid;
    public GameObject mysterySection; // Bắt kéo thả khu vực Header + Mystery Grid ở đây để ẩn hiện linh hoạt
    public Button btnCloseShop;

    [Header("Prefabs ô bán hàng (Phải gắn kèm component MerchantSlotUI)")]
    public GameObject normalSlotPrefab;
    public GameObject mysterySlotPrefab;

    // ------------------------------------------------------------------
    // QUẦY MÓN ĂN (thêm mới, KHÔNG đụng tới quầy mùa & bùa bí ẩn)
    // Để trống khung + grid thì cả khu tự ẩn, không ảnh hưởng gì khác.
    // ------------------------------------------------------------------
    [Header("Quầy Món Ăn")]
    [Tooltip("Cả khu quầy món ăn. Để trống thì bỏ qua, phần còn lại chạy như cũ.")]
    public GameObject quanAnSection;
    [Tooltip("Nơi sinh ra từng ô hàng của quầy món ăn.")]
    public Transform quanAnGrid;
    [Tooltip("Để trống thì dùng lại Normal Slot Prefab.")]
    public GameObject quanAnSlotPrefab;

    [Header("Quầy Món Ăn — thanh cuộn + tách hàng cố định")]
    [Tooltip("Lưới RIÊNG cho hàng luôn có. ĐỂ TRỐNG thì hàng cố định vẽ chung vào Quan An Grid như cũ.")]
    public Transform hangCoDinhGrid;
    [Tooltip("Tiêu đề phía trên lưới hàng cố định. Tự ẩn khi không có hàng cố định nào.")]
    public GameObject tieuDeHangCoDinh;
    [Tooltip("Tiêu đề phía trên lưới món ăn trong ngày. Tự ẩn khi hôm nay không có món nào.")]
    public GameObject tieuDeMonAn;
    [Tooltip("Thanh cuộn của quầy món ăn. Mỗi lần mở tab tự cuộn về đầu.")]
    public ScrollRect quanAnScroll;

    // ------------------------------------------------------------------
    // CHUYỂN TAB (thêm mới). Để trống cả ba nút thì panel hiện toàn bộ
    // y như trước — không có gì thay đổi. Chỉ bật nút là chuyển sang chế độ tab.
    // ------------------------------------------------------------------
    [Header("Chuyển tab giữa ba quầy")]
    [Tooltip("Khung bọc quầy BÁN THEO MÙA. Để trống thì lấy chính Normal Grid.")]
    public GameObject normalSection;
    [Tooltip("Ba nút chuyển tab. ĐỂ TRỐNG HẾT thì hiện cả ba quầy cùng lúc như trước.")]
    public Button tabTheoMua;
    public Button tabChoDen;
    public Button tabQuanAn;
    [Tooltip("Màu nút của tab đang mở.")]
    public Color mauTabDangMo = new Color(0.25f, 0.45f, 0.85f, 1f);
    [Tooltip("Màu nút của tab không mở.")]
    public Color mauTabTat = new Color(0.22f, 0.28f, 0.4f, 1f);

    /// <summary>
    /// Always 0..2: 0 is seasonal, 1 is mystery charms, 2 is the food counter. OpenShop resets it
    /// to 0.
    /// </summary>
    private int tabDangMo = 0;

    /// <summary>
    /// The merchant whose lists are subscribed to; null while the shop is closed.
    /// </summary>
    private NPCMerchantManager activeMerchant;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        if (shopPanel != null) shopPanel.SetActive(false);
        if (btnCloseShop != null)
        {
            // Clearing first also drops listeners wired in the inspector, so CloseShop is the only
            // close handler.
            btnCloseShop.onClick.RemoveAllListeners();
            btnCloseShop.onClick.AddListener(CloseShop);
        }

        // Nối nút tab. Để trống một nút thì bỏ qua, không lỗi.
        NoiNutTab(tabTheoMua, 0);
        NoiNutTab(tabChoDen, 1);
        NoiNutTab(tabQuanAn, 2);
    }

    private void NoiNutTab(Button nut, int soTab)
    {
        if (nut == null) return;
        nut.onClick.RemoveAllListeners();
        // The lambda captures the parameter, so each button keeps its own tab number.
        nut.onClick.AddListener(() => MoTab(soTab));
    }

    /// <summary>0 = theo mùa, 1 = bùa bí ẩn, 2 = quầy món ăn.</summary>
    public void MoTab(int soTab)
    {
        // Out-of-range input is clamped rather than rejected, e.g. 5 opens tab 2 and -1 opens tab
        // 0.
        tabDangMo = Mathf.Clamp(soTab, 0, 2);
        CapNhatTab();

        // Chuyển sang quầy món ăn thì cuộn về đầu.
        if (tabDangMo == 2) CuonVeDau();
    }

    private void CuonVeDau()
    {
        if (quanAnScroll == null || quanAnScroll.content == null) return;

        // Dựng lại layout trước khi cuộn, không thì tin content vẫn nằm cũ và
        // thanh cuộn nhảy về chỗ sai.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(quanAnScroll.content);
        quanAnScroll.StopMovement();
        // In a ScrollRect, a vertical position of 1 is the top of the content.
        quanAnScroll.verticalNormalizedPosition = 1f;
    }

    private void CapNhatTab()
    {
        // Chưa nối nút nào thì giữ nguyên hành vi cũ: cả ba quầy cùng hiện.
        bool coTabThatSu = tabTheoMua != null || tabChoDen != null || tabQuanAn != null;

        GameObject khungTheoMua = normalSection != null ? normalSection : (normalGrid != null ? normalGrid.gameObject : null);

        if (!coTabThatSu)
        {
            BatKhung(khungTheoMua, true);
            // Without tabs the seasonal section is always visible. The other two show only when
            // their list has entries.
            BatKhung(mysterySection, activeMerchant != null && activeMerchant.mysteryShop.Count > 0);
            BatKhung(quanAnSection, activeMerchant != null && activeMerchant.quanAn.Count > 0);
            return;
        }

        bool coBua = activeMerchant != null && activeMerchant.mysteryShop.Count > 0;
        bool coMon = activeMerchant != null && activeMerchant.quanAn.Count > 0;

        // Khoá nút của quầy trống luôn, không giữ bẫy bấm vào chẳng bán gì.
        if (tabChoDen != null) tabChoDen.interactable = coBua;
        if (tabQuanAn != null) tabQuanAn.interactable = coMon;

        // Tab đang mở mà quầy trống thì quay về tab theo mùa.
        if (tabDangMo == 1 && !coBua) tabDangMo = 0;
        if (tabDangMo == 2 && !coMon) tabDangMo = 0;

        BatKhung(khungTheoMua, tabDangMo == 0);
        BatKhung(mysterySection, tabDangMo == 1);
        BatKhung(quanAnSection, tabDangMo == 2);

        ToMauTab(tabTheoMua, tabDangMo == 0);
        ToMauTab(tabChoDen, tabDangMo == 1);
        ToMauTab(tabQuanAn, tabDangMo == 2);
    }

    private static void BatKhung(GameObject khung, bool bat)
    {
        // Checking activeSelf skips redundant SetActive calls and the OnEnable/OnDisable they
        // would trigger.
        if (khung != null && khung.activeSelf != bat) khung.SetActive(bat);
    }

    private void ToMauTab(Button nut, bool dangMo)
    {
        if (nut == null) return;
        var anh = nut.GetComponent<Image>();
        if (anh != null) anh.color = dangMo ? mauTabDangMo : mauTabTat;
    }

    public void OpenShop(NPCMerchantManager merchant)
    {
        // A null merchant is ignored, and any shop already open stays bound to its merchant.
        if (merchant == null) return;

        // Unregister old callbacks if any
        if (activeMerchant != null)
        {
            activeMerchant.normalShop.OnChange -= OnNormalShopChanged;
            activeMerchant.mysteryShop.OnChange -= OnMysteryShopChanged;
            activeMerchant.quanAn.OnChange -= OnQuanAnChanged;
        }

        activeMerchant = merchant;

        activeMerchant.normalShop.OnChange += OnNormalShopChanged;
        activeMerchant.mysteryShop.OnChange += OnMysteryShopChanged;
        activeMerchant.quanAn.OnChange += OnQuanAnChanged;

        if (shopPanel != null) shopPanel.SetActive(true);

        // Mỗi lần mở shop đều bắt đầu từ tab theo mùa, rồi để CapNhatTab cắt lại
        // những quầy nào hôm nay không có gì bán.
        tabDangMo = 0;

        RedrawUI();

        // Mở là phải thấy đầu danh sách, không phải đoạn cuối của tab trước.
        CuonVeDau();
    }

    public void CloseShop()
    {
        if (activeMerchant != null)
        {
            activeMerchant.normalShop.OnChange -= OnNormalShopChanged;
            activeMerchant.mysteryShop.OnChange -= OnMysteryShopChanged;
            activeMerchant.quanAn.OnChange -= OnQuanAnChanged;
            activeMerchant = null;
        }

        if (shopPanel != null) shopPanel.SetActive(false);
    }

    /// <summary>
    /// The merchant's synced lists can outlive this panel, so the handlers are removed here too.
    /// </summary>
    private void OnDestroy()
    {
        if (activeMerchant != null)
        {
            activeMerchant.normalShop.OnChange -= OnNormalShopChanged;
            activeMerchant.mysteryShop.OnChange -= OnMysteryShopChanged;
            activeMerchant.quanAn.OnChange -= OnQuanAnChanged;
        }
    }

    private void OnNormalShopChanged(SyncListOperation op, int index, ShopSlot oldItem, ShopSlot newItem, bool asServer)
    {
        // On a host the same change also arrives with asServer true. Only the client-side call
        // redraws, so a change rebuilds once.
        if (asServer) return;
        RedrawUI();
    }

    private void OnQuanAnChanged(SyncListOperation op, int index, QuanAnSlot oldItem, QuanAnSlot newItem, bool asServer)
    {
        if (asServer) return;
        RedrawUI();
    }

    private void OnMysteryShopChanged(SyncListOperation op, int index, MysteryShopSlot oldItem, MysteryShopSlot newItem, bool asServer)
    {
        if (asServer) return;
        RedrawUI();
    }

    /// <summary>
    /// Order matters: the grids are filled first and CapNhatTab runs last, so section and button
    /// state reflect the current list counts.
    /// </summary>
    public void RedrawUI()
    {
        if (activeMerchant == null) return;

        // 1. Regular Normal Shop
        ClearGrid(normalGrid);
        if (normalSlotPrefab != null && normalGrid != null)
        {
            for (int i = 0; i < activeMerchant.normalShop.Count; i++)
            {
                ShopSlot entry = activeMerchant.normalShop[i];
                GameObject cardObj = Instantiate(normalSlotPrefab, normalGrid);
                MerchantSlotUI slotUI = cardObj.GetComponent<MerchantSlotUI>();
                if (slotUI != null)
                {
                    // Tìm icon của vật phẩm
                    ItemData item = FindItemDataLocal(entry.itemName);
                    if (item != null)
                    {
                        if (slotUI.iconImage != null) slotUI.iconImage.sprite = item.icon;
                        if (slotUI.txtName != null) slotUI.txtName.text = item.itemName;
                    }
                    else
                    {
                        if (slotUI.txtName != null) slotUI.txtName.text = entry.itemName;
                    }

                    if (slotUI.txtPrice != null) slotUI.txtPrice.text = $"{entry.price} Xu";

                    // Each closure needs its own copy. Capturing the loop variable would make
                    // every button send the final count.
                    int index = i;
                    if (slotUI.btnBuy != null)
                    {
                        slotUI.btnBuy.onClick.RemoveAllListeners();
                        slotUI.btnBuy.onClick.AddListener(() => {
                            KhiBamMua?.Invoke();
                            // The index is the card's position in the list at draw time. Any list
                            // change redraws and rebinds, keeping it current. false selects the
                            // normal shop.
                            activeMerchant.CmdBuyItem(index, false);
                        });
                        slotUI.btnBuy.interactable = true;
                    }

                    if (slotUI.txtBuyButton != null) slotUI.txtBuyButton.text = "Mua";
                }
            }
        }

        // 1b. Quầy món ăn.
        VeQuanAn();

        // 2. Bùa bí ẩn.
        ClearGrid(mysteryGrid);
        // The grid was already cleared above, so an emptied list leaves no old cards behind.
        if (activeMerchant.mysteryShop.Count > 0 && mysterySlotPrefab != null && mysteryGrid != null)
        {
            for (int i = 0; i < activeMerchant.mysteryShop.Count; i++)
            {
                MysteryShopSlot entry = activeMerchant.mysteryShop[i];
                GameObject cardObj = Instantiate(mysterySlotPrefab, mysteryGrid);
                MerchantSlotUI slotUI = cardObj.GetComponent<MerchantSlotUI>();
                if (slotUI != null)
                {
                    // Tìm icon của vật phẩm
                    ItemData item = FindItemDataLocal(entry.itemName);
                    if (item != null)
                    {
                        if (slotUI.iconImage != null) slotUI.iconImage.sprite = item.icon;
                        if (slotUI.txtName != null) slotUI.txtName.text = item.itemName;
                    }
                    else
                    {
                        if (slotUI.txtName != null) slotUI.txtName.text = entry.itemName;
                    }

                    if (slotUI.txtPrice != null) slotUI.txtPrice.text = $"{entry.price} Xu";
                    if (slotUI.txtStock != null) slotUI.txtStock.text = $"Còn lại: {entry.currentStock}";

                    int index = i;
                    // Zero or negative stock disables the card. Listeners are removed so nothing
                    // the prefab carried can still fire.
                    if (entry.currentStock <= 0)
                    {
                        if (slotUI.btnBuy != null)
                        {
                            slotUI.btnBuy.onClick.RemoveAllListeners();
                            slotUI.btnBuy.interactable = false;
                        }
                        if (slotUI.txtBuyButton != null) slotUI.txtBuyButton.text = "SOLD OUT";
                    }
                    else
                    {
                        if (slotUI.btnBuy != null)
                        {
                            slotUI.btnBuy.onClick.RemoveAllListeners();
                            slotUI.btnBuy.onClick.AddListener(() => {
                                KhiBamMua?.Invoke();
                                // true selects the mystery list for the same index.
                                activeMerchant.CmdBuyItem(index, true);
                            });
                            slotUI.btnBuy.interactable = true;
                        }
                        if (slotUI.txtBuyButton != null) slotUI.txtBuyButton.text = "Mua";
                    }
                }
            }
        }

        // Cập nhật nút tab và quầy đang hiện.
        CapNhatTab();
    }

    /// <summary>
    /// Quầy món ăn, vẽ lại mỗi lần đổi. Có lưới hàng cố định riêng thì hàng
    /// cố định được vẽ vào đó, không thì vẽ chung vào lưới quầy món ăn.
    /// </summary>
    private void VeQuanAn()
    {
        // Without the main food grid nothing here runs, including clearing the fixed grid and
        // toggling the headers.
        if (activeMerchant == null || quanAnGrid == null) return;

        ClearGrid(quanAnGrid);
        ClearGrid(hangCoDinhGrid);

        bool coMonAn = false;
        bool coHangCoDinh = false;

        for (int i = 0; i < activeMerchant.quanAn.Count; i++)
        {
            // This first pass only decides which headers and grids to show.
            if (activeMerchant.quanAn[i].laHangCoDinh) coHangCoDinh = true;
            else coMonAn = true;
        }

        bool tachLuoi = hangCoDinhGrid != null;

        // Tiêu đề hàng cố định chỉ hiện khi có lưới riêng và có hàng cố định.
        if (tieuDeMonAn != null) tieuDeMonAn.SetActive(coMonAn);
        // Without a separate grid, fixed goods are mixed into the main food grid, so their header
        // stays hidden.
        if (tieuDeHangCoDinh != null) tieuDeHangCoDinh.SetActive(tachLuoi && coHangCoDinh);

        // Lưới hàng cố định chỉ hiện khi có hàng cố định.
        if (tachLuoi) hangCoDinhGrid.gameObject.SetActive(coHangCoDinh);

        // Headers are set before this return, so an empty list hides them.
        if (activeMerchant.quanAn.Count == 0) return;

        GameObject prefab = quanAnSlotPrefab != null ? quanAnSlotPrefab : normalSlotPrefab;
        if (prefab == null) return;

        for (int i = 0; i < activeMerchant.quanAn.Count; i++)
        {
            QuanAnSlot entry = activeMerchant.quanAn[i];

            // Fixed goods go to their own grid only when it exists; everything else goes to the
            // main food grid.
            Transform noiCha = entry.laHangCoDinh && tachLuoi ? hangCoDinhGrid : quanAnGrid;

            GameObject cardObj = Instantiate(prefab, noiCha);
            MerchantSlotUI slotUI = cardObj.GetComponent<MerchantSlotUI>();
            // A prefab without MerchantSlotUI still leaves a blank card in the grid.
            if (slotUI == null) continue;

            ItemData item = FindItemDataLocal(entry.itemName);
            if (item != null)
            {
                if (slotUI.iconImage != null) slotUI.iconImage.sprite = item.icon;
                if (slotUI.txtName != null) slotUI.txtName.text = item.itemName;
            }
            else
            {
                if (slotUI.txtName != null) slotUI.txtName.text = entry.itemName;
            }

            if (slotUI.txtPrice != null)
                slotUI.txtPrice.text = $"{entry.price} {(entry.traBangKimCuong ? "Kim Cương" : "Xu")}";

            if (slotUI.txtStock != null)
                slotUI.txtStock.text = entry.laHangCoDinh ? "Luôn có" : "";

            int index = i;
            if (slotUI.btnBuy != null)
            {
                slotUI.btnBuy.onClick.RemoveAllListeners();
                slotUI.btnBuy.onClick.AddListener(() => {
                    KhiBamMua?.Invoke();
                    // The index is into the whole quanAn list, not the card's position in its
                    // grid, because both grids are filled from one loop.
                    activeMerchant.CmdMuaQuanAn(index);
                });
                slotUI.btnBuy.interactable = true;
            }

            if (slotUI.txtBuyButton != null) slotUI.txtBuyButton.text = "Mua";
        }
    }

    private void ClearGrid(Transform grid)
    {
        if (grid == null) return;
        // Iterates backwards because SetParent(null) removes the child from the grid, shifting the
        // indexes of later children.
        for (int i = grid.childCount - 1; i >= 0; i--)
        {
            Transform child = grid.GetChild(i);
            // Destroy(delayed) không gỡ khỏi cây cha ngay, nên phải tự gỡ
            // phân cấp layout trước, nếu không LayoutGroup vẫn tưởng ô cũ
            // còn ở đó mà giữ chỗ cho nó thêm một ô trống.
            child.gameObject.SetActive(false);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Looks up the path "Items/&lt;name&gt;" first. If that fails, it takes the first loaded
    /// ItemData whose itemName or asset name matches, ignoring case. Returns null if nothing
    /// matches.
    /// </summary>
    private ItemData FindItemDataLocal(string itemName)
    {
        ItemData item = Resources.Load<ItemData>("Items/" + itemName);
        if (item == null)
        {
            ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
            foreach (var i in allItems)
            {
                if (i.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) ||
                    i.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    item = i;
                    break;
                }
            }
        }
        return item;
    }
}
