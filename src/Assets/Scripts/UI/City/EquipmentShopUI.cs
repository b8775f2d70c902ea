using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giao dien cho tat ca npc ban do.
///
/// Cac dong hang hien ra tu day toa ra TU DONG, khong phai ngoi san trong Scene:
///   Trang bi -> EquipmentShopManager.catalog
///   Vat pham -> EquipmentShopManager.generalCatalog
/// Inspector gan 2 list rieng nen khong bi lan vao nhau.
/// De them mat hang, sua trong Inspector cua EquipmentShopManager.
/// </summary>
public class EquipmentShopUI : MonoBehaviour
{
    public static EquipmentShopUI Instance;

    [Header("Panel chinh")]
    public GameObject mainPanel;
    public Button btnClose;

    [Header("Chuyen shop (2 nut)")]
    // Mot npc co 2 shop trong cung manager; moi luc chi hien mot shop.
    [Tooltip("Nút chuyển sang bán TRANG BỊ.")]
    public Button btnTabEquipment;
    [Tooltip("Nút chuyển sang bán VẬT PHẨM (kim cương).")]
    public Button btnTabGeneral;

    [Header("Danh sach hang")]
    [Tooltip("Transform cha chua cac dong hang (thuong la Content cua Scroll View)")]
    public Transform contentParent;

    [Header("Dòng mẫu đặt sẵn trong Canvas — KHUYÊN DÙNG")]
    // Mỗi tab hiện hàng KHÁC NHAU, nên mỗi tab một dòng mẫu riêng. Tab trang bị
    // liệt kê chỉ số dài nên dòng phải cao; tab vật phẩm chỉ có mô tả ngắn nên
    // dòng thấp hơn nhiều.
    // Dựng một dòng như ý ngay trong Content rồi kéo vào đây; lúc chạy code ẩn
    // bản gốc đi và nhân bản nó ra cho từng món.
    [Tooltip("Dòng mẫu cho tab TRANG BỊ. Bên này chỉ số dài nên dòng cần CAO.\n\n" +
             "Dựng một dòng như ý ngay trong Content rồi kéo vào đây. Lúc chạy code ẩn " +
             "bản gốc đi và nhân bản nó ra cho từng món. Phải có component EquipmentShopSlotUI.")]
    public GameObject rowTemplateEquipment;

    [Tooltip("Dòng mẫu cho tab VẬT PHẨM. Bên này chỉ có mô tả ngắn nên dòng THẤP hơn nhiều.\n\n" +
             "Để trống thì dùng chung dòng mẫu của tab Trang bị (chính là cái bất tiện cũ).")]
    public GameObject rowTemplateGeneral;

    [Tooltip("Số cột tab TRANG BỊ. Để 0 = giữ nguyên cấu hình sẵn có của GridLayoutGroup.")]
    public int soCotTrangBi;

    [Tooltip("Số cột tab VẬT PHẨM. Thẻ thấp hơn nên có thể để nhiều cột hơn. 0 = giữ nguyên.")]
    public int soCotVatPham;

    [Header("Cách cũ — chỉ dùng khi chưa có dòng mẫu ở trên")]
    [Tooltip("Prefab mot dong hang, phai co component EquipmentShopSlotUI")]
    public GameObject shopSlotPrefab;

    // Cua hang dang mo: false = trang bi, true = vat pham
    private bool showingGeneral;

    // Cỡ ô lưới riêng cho từng tab: chỉ thay GridLayoutGroup.cellSize theo tab.
    [Header("Cỡ ô lưới riêng cho từng tab")]
    [Tooltip("Cỡ thẻ tab TRANG BỊ. Bên này liệt kê tới 5 dòng chỉ số nên thẻ cần CAO.\n" +
             "Để (0,0) = giữ nguyên cỡ ô đang đặt trong GridLayoutGroup.")]
    public Vector2 coTheTrangBi = new Vector2(300f, 390f);

    [Tooltip("Cỡ thẻ tab VẬT PHẨM. Bên này chỉ có mô tả ngắn nên THẤP hơn nhiều.\n" +
             "Để (0,0) = dùng chung cỡ với tab Trang bị.")]
    public Vector2 coTheVatPham = new Vector2(300f, 210f);

    [Tooltip("Chieu cao moi dong (pixel). Script tu gan Layout Element voi chieu cao nay neu prefab cua ban chua co, " +
             "de cac dong khoi chong len nhau.\nDe 0 thi lay theo chieu cao dang dat trong prefab.")]
    public float rowHeight = 90f;

    private List<GameObject> spawnedRows = new List<GameObject>();

    // Cau hinh goc cua GridLayoutGroup, de tra lai khi tab de 0.
    private bool daLuuLuoiGoc;
    private Vector2 coOGoc;
    private GridLayoutGroup.Constraint constraintGoc;
    private int soCotGoc;

    private void Awake()
    {
        // Only the first instance is kept; a later one destroys its whole GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }
        if (btnClose != null)
        {
            btnClose.onClick.AddListener(CloseUI);
        }
        // Dong mau nam san trong canvas khong duoc hien ngay khi canvas bat len
        if (rowTemplateEquipment != null) rowTemplateEquipment.SetActive(false);
        if (rowTemplateGeneral != null) rowTemplateGeneral.SetActive(false);

        if (btnTabEquipment != null)
        {
            // Listeners are added once here, so opening the panel or switching tabs adds no more.
            btnTabEquipment.onClick.AddListener(() => SwitchTab(false));
        }
        if (btnTabGeneral != null)
        {
            btnTabGeneral.onClick.AddListener(() => SwitchTab(true));
        }
    }

    public void OpenUI()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(true);
        }

        // The last chosen tab is kept between openings, since showingGeneral is not reset here.
        BuildList();
        RefreshTabButtons();
    }

    private void SwitchTab(bool general)
    {
        showingGeneral = general;
        BuildList();
        RefreshTabButtons();
    }

    // Sang tab dang chon: chi doi mau nen.
    private void RefreshTabButtons()
    {
        Tint(btnTabEquipment, !showingGeneral);
        Tint(btnTabGeneral, showingGeneral);
    }

    private void Tint(Button b, bool selected)
    {
        if (b == null) return;
        Image img = b.GetComponent<Image>();
        if (img != null) img.color = selected ? tabSelectedColor : tabNormalColor;
    }

    public Color tabSelectedColor = new Color(0.20f, 0.55f, 0.32f);
    public Color tabNormalColor = new Color(0.24f, 0.26f, 0.32f);

    public void CloseUI()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }
    }

    // Xay lai danh sach cac dong hang
    private void BuildList()
    {
        // Xoa danh sach cu truoc khi xay lai, neu khong se bi trung
        foreach (GameObject row in spawnedRows)
        {
            if (row != null)
            {
                // Destroy takes effect at the end of the frame. The list is cleared now so only
                // the new rows are tracked.
                Destroy(row);
            }
        }
        spawnedRows.Clear();

        EquipmentShopManager shop = EquipmentShopManager.Instance;
        if (shop == null)
        {
            Debug.LogError("[EquipmentShopUI] Khong tim thay EquipmentShopManager trong scene City!");
            return;
        }
        if (contentParent == null)
        {
            Debug.LogError("[EquipmentShopUI] Chua gan Content Parent trong Inspector!");
            return;
        }
        // Only the equipment template is checked, because the general tab falls back to it when
        // its own is unset, so this covers both tabs.
        if (MauDong(false) == null)
        {
            Debug.LogError("[EquipmentShopUI] Chưa có dòng mẫu nào! Hãy gán " +
                "'Row Template Equipment' (hoặc 'Shop Slot Prefab' theo cách cũ) trong Inspector.");
            return;
        }

        ApDungCoOLuoi();

        if (showingGeneral)
        {
            BuildGeneralList(shop);
        }
        else
        {
            BuildEquipmentList(shop);
        }
    }

    // Doi cau hinh o luoi cho phu hop tab dang hien.
    // Bo qua neu cau hinh la 0 de giu nguyen phuong an xep cu.
    private void ApDungCoOLuoi()
    {
        if (contentParent == null) return;
        GridLayoutGroup grid = contentParent.GetComponent<GridLayoutGroup>();
        if (grid == null) return;
        // Captured only once, on the first build before any tab changes the grid, so settings of 0
        // restore the scene's own layout.
        if (!daLuuLuoiGoc)
        {
            daLuuLuoiGoc = true;
            coOGoc = grid.cellSize;
            constraintGoc = grid.constraint;
            soCotGoc = grid.constraintCount;
        }

        // A size counts as unset when its squared length is at most 0.01. The general tab then
        // borrows the equipment size, and the equipment tab falls back to the saved size.
        Vector2 o = showingGeneral
            ? (coTheVatPham.sqrMagnitude > 0.01f ? coTheVatPham : coTheTrangBi)
            : coTheTrangBi;
        grid.cellSize = o.sqrMagnitude > 0.01f ? o : coOGoc;

        int socot = showingGeneral ? soCotVatPham : soCotTrangBi;
        if (socot > 0)
        {
            // A positive count forces a fixed column count; 0 restores the saved constraint.
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = socot;
        }
        else
        {
            grid.constraint = constraintGoc;
            grid.constraintCount = soCotGoc;
        }
    }

    // Dòng mẫu của tab đang mở; rơi về cách cũ nếu chưa gán.
    private GameObject MauDong(bool laVatPham)
    {
        // The general tab uses its own template if set; otherwise both tabs use the equipment
        // template, then the old prefab.
        if (laVatPham && rowTemplateGeneral != null) return rowTemplateGeneral;
        if (rowTemplateEquipment != null) return rowTemplateEquipment;
        return shopSlotPrefab;
    }

    // Xay danh sach trang bi do don
    private void BuildEquipmentList(EquipmentShopManager shop)
    {
        GameObject mau = MauDong(false);
        for (int i = 0; i < shop.catalog.Count; i++)
        {
            EquipmentShopManager.ShopEntry entry = shop.catalog[i];
            // Skipped entries keep their catalog index, so the i passed to Setup still matches the
            // index the server is asked to buy.
            if (entry == null || entry.item == null)
            {
                continue;
            }

            GameObject row = Instantiate(mau, contentParent);
            // Templates are deactivated in Start, so clones start inactive and must be switched
            // on.
            row.SetActive(true);
            EnsureRowHeight(row);

            EquipmentShopSlotUI slot = row.GetComponent<EquipmentShopSlotUI>();
            if (slot != null)
            {
                slot.Setup(entry, i);
            }
            spawnedRows.Add(row);
        }
    }

    // Xay danh sach vat pham
    private void BuildGeneralList(EquipmentShopManager shop)
    {
        // The old rows are already removed, so a null general catalog shows an empty tab.
        if (shop.generalCatalog == null) return;

        GameObject mau = MauDong(true);
        for (int i = 0; i < shop.generalCatalog.Count; i++)
        {
            EquipmentShopManager.GeneralEntry entry = shop.generalCatalog[i];
            if (entry == null || entry.item == null)
            {
                continue;
            }

            GameObject row = Instantiate(mau, contentParent);
            row.SetActive(true);
            EnsureRowHeight(row);

            EquipmentShopSlotUI slot = row.GetComponent<EquipmentShopSlotUI>();
            if (slot != null)
            {
                slot.SetupGeneral(entry, i);
            }
            spawnedRows.Add(row);
        }
    }

    // Bao dam moi dong co chieu cao rieng, neu khong chung se chong len nhau.
    private void EnsureRowHeight(GameObject go)
    {
        if (go == null) return;

        // Luoi tu xep o theo cellSize nen khong can dat chieu cao.
        bool coLuoi = contentParent != null
                      && contentParent.GetComponent<GridLayoutGroup>() != null;
        if (coLuoi)
        {
            return;
        }

        // Dong tu co gian theo noi dung thi de nguyen.
        ContentSizeFitter fit = go.GetComponent<ContentSizeFitter>();
        if (fit != null && fit.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
        {
            return;
        }

        // Prefab da dat san chieu cao thi ton trong.
        LayoutElement element = go.GetComponent<LayoutElement>();
        if (element != null && (element.preferredHeight > 0f || element.minHeight > 0f))
        {
            return;
        }

        float cao = rowHeight;
        // A rowHeight of 0 uses the template's own height when it is above 1 pixel, otherwise 90.
        if (cao <= 0f)
        {
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt != null && rt.sizeDelta.y > 1f)
            {
                cao = rt.sizeDelta.y;
            }
        }
        if (cao <= 0f)
        {
            cao = 90f;
        }

        if (element == null)
        {
            element = go.AddComponent<LayoutElement>();
        }
        element.minHeight = cao;
        element.preferredHeight = cao;
    }

    // Gui lenh mua trang bi do don len server
    public void RequestBuy(int entryIndex)
    {
        if (EquipmentShopManager.Instance == null)
        {
            GameNotice.Show("Cửa hàng chưa sẵn sàng, thử lại sau!", GameNotice.Kind.Info);
            return;
        }
        // The server decides the purchase; the outcome arrives through ShowResult.
        EquipmentShopManager.Instance.BuyEquipmentServerRpc(entryIndex);
    }

    // Gui lenh mua vat pham len server
    public void RequestBuyGeneral(int index)
    {
        if (EquipmentShopManager.Instance == null)
        {
            GameNotice.Show("Cửa hàng chưa sẵn sàng, thử lại sau!", GameNotice.Kind.Info);
            return;
        }
        EquipmentShopManager.Instance.BuyGeneralItemServerRpc(index);
    }

    // Nhan ket qua mua hang tu server
    public void ShowResult(bool success, string message)
    {
        GameNotice.Show(message, success ? GameNotice.Kind.Success : GameNotice.Kind.Error);

        if (success)
        {
            // Only a successful purchase rebuilds the current tab's rows.
            BuildList();
        }
    }
}
