using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CookbookUI : MonoBehaviour
{
    /// <summary>
    /// Single instance. A second copy destroys its own GameObject in Awake.
    /// </summary>
    public static CookbookUI Instance;

    [Header("UI Panels")]
    public GameObject cookbookPanel;
    public GameObject detailPopupPanel;

    [Header("Lưới hiển thị công thức")]
    public Transform gridTransform;
    public GameObject recipeEntryPrefab;

    // Trang hiện tại của sổ; mở sổ là quay về trang đầu.
    private int currentPage = 0;
    /// <summary>
    /// Page size. All page and index math in PopulateRecipeGrid derives from this value.
    /// </summary>
    private int itemsPerPage = 9; // 1 Trang chứa tối đa 9 ô

    [Header("Popup Chi Tiết Công Thức")]
    public Image detailLargeIcon;
    public TextMeshProUGUI detailTitleText;
    public TextMeshProUGUI detailDescText;
    public Transform detailIngredientsGrid;
    public GameObject ingredientIconPrefab;

    [Tooltip("Ô MẪU nguyên liệu nằm SẴN trong lưới, để bạn chỉnh ngay trong Canvas thay " +
             "vì phải mở prefab ra sửa mò.\n\nCó gán thì code nhân bản ô này; để trống thì dùng " +
             "Ingredient Icon Prefab như cũ.\nCần object con tên 'Icon' (Image) và 'TxtCount' " +
             "(TextMeshProUGUI).\n\nCứ để BẬT trong Editor cho dễ canh — lúc chạy code tự tắt.")]
    public GameObject mauNguyenLieu;

    [Header("Các nút Close")]
    public Button btnCloseCookbook;
    public Button btnCloseDetail;

    [Header("Phân trang")]
    public Button btnNextPage;
    public Button btnPrevPage;
    public TextMeshProUGUI txtPageInfo;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        // Ô mẫu nguyên liệu: tắt khi chạy (xem giải thích ở Inspector) — nhưng GIỮ
        // Ở TRẠNG THÁI BẬT trong Editor để nhìn được mà căn bố cục.
        if (mauNguyenLieu != null) mauNguyenLieu.SetActive(false);

        // Tắt cả 2 panel lúc đầu
        if (cookbookPanel != null) cookbookPanel.SetActive(false);
        if (detailPopupPanel != null) detailPopupPanel.SetActive(false);

        // Gán nút Close
        if (btnCloseCookbook != null) btnCloseCookbook.onClick.AddListener(CloseCookbookUI);
        if (btnCloseDetail != null) btnCloseDetail.onClick.AddListener(CloseDetailPopup);

        // Gán nút phân trang
        if (btnNextPage != null) btnNextPage.onClick.AddListener(() => NextPage());
        if (btnPrevPage != null) btnPrevPage.onClick.AddListener(() => PrevPage());
    }

    // MỞ SỔ CÔNG THỨC
    public void OpenCookbookUI()
    {
        if (cookbookPanel != null)
        {
            cookbookPanel.SetActive(true);
            // Opening always starts from the first page, whatever page was shown before closing.
            currentPage = 0;
            PopulateRecipeGrid();
        }
    }

    /// <summary>
    /// These buttons do no bound checks. PopulateRecipeGrid clamps currentPage, so presses past
    /// either end only redraw the same page.
    /// </summary>
    private void NextPage() { currentPage++; PopulateRecipeGrid(); }
    private void PrevPage() { currentPage--; PopulateRecipeGrid(); }

    // ĐÓNG SỔ CÔNG THỨC
    public void CloseCookbookUI()
    {
        if (cookbookPanel != null) cookbookPanel.SetActive(false);
        CloseDetailPopup();
    }

    // NẠP DỮ LIỆU LƯỚI CÔNG THỨC
    public void PopulateRecipeGrid()
    {
        // Xóa các ô công thức cũ
        if (gridTransform != null)
        {
            // Destroy is deferred to the end of the frame, so removing children while iterating
            // the transform does not disturb the loop.
            foreach (Transform child in gridTransform)
            {
                Destroy(child.gameObject);
            }
        }

        // The fallback returns any RecipeDatabase asset already loaded in memory. The first one
        // found is used.
        RecipeDatabase db = Resources.Load<RecipeDatabase>("RecipeDatabase");
        if (db == null)
        {
            RecipeDatabase[] dbs = Resources.FindObjectsOfTypeAll<RecipeDatabase>();
            if (dbs != null && dbs.Length > 0) db = dbs[0];
        }
        if (db == null)
        {
            Debug.LogError("[Cookbook UI] Không tìm thấy RecipeDatabase!");
            return;
        }

        // Tính toán phân trang
        int totalRecipes = db.allRecipes.Count;
        // For example, 20 recipes at 9 per page gives ceil(2.22) = 3 pages. With 0 recipes the
        // result is 0, and it is forced to 1 so the clamp range below stays valid.
        int totalPages = Mathf.CeilToInt((float)totalRecipes / itemsPerPage);
        if (totalPages <= 0) totalPages = 1;

        currentPage = Mathf.Clamp(currentPage, 0, totalPages - 1);

        // Cập nhật nút phân trang
        if (btnPrevPage != null) btnPrevPage.interactable = (currentPage > 0);
        if (btnNextPage != null) btnNextPage.interactable = (currentPage < totalPages - 1);
        if (txtPageInfo != null) txtPageInfo.text = $"Trang {currentPage + 1}/{totalPages}";

        // For example, page index 2 of 20 recipes gives start 18 and end min(27, 20) = 20, so the
        // last page shows 2 entries.
        int startIndex = currentPage * itemsPerPage;
        int endIndex = Mathf.Min(startIndex + itemsPerPage, totalRecipes);

        // Lấy stats để kiểm tra công thức đã mở khóa hay chưa
        PlayerCookingManager cookingManager = null;
        if (PlayerStats.Instance != null)
        {
            cookingManager = PlayerStats.Instance.GetComponent<PlayerCookingManager>();
        }

        // Duyệt và tạo công thức cho trang hiện tại
        for (int i = startIndex; i < endIndex; i++)
        {
            Recipe r = db.allRecipes[i];
            // Null entries are skipped but still count toward the page total, so a page can show
            // fewer than 9 cells.
            if (r == null || r.resultItem == null) continue;

            GameObject entryObj = Instantiate(recipeEntryPrefab, gridTransform);

            // Bắt các component trong prefab
            Image icon = entryObj.transform.Find("Icon")?.GetComponent<Image>();
            TextMeshProUGUI txtName = entryObj.transform.Find("TxtName")?.GetComponent<TextMeshProUGUI>();
            Button btn = entryObj.GetComponent<Button>();

            // Kiểm tra công thức đã mở khóa chưa
            bool isUnlocked = cookingManager != null && cookingManager.unlockedRecipes.Contains(r.resultItem.itemName);

            // Unlock state is matched on the result item's itemName. Without a
            // PlayerCookingManager, every recipe shows as locked.
            if (isUnlocked)
            {
                if (icon != null)
                {
                    icon.sprite = r.resultItem.icon;
                    icon.color = Color.white;
                }
                if (txtName != null) txtName.text = r.resultItem.itemName;

                // Gán sự kiện click
                if (btn != null)
                {
                    // Listeners carried over from the prefab are dropped before the click handler
                    // is set.
                    btn.onClick.RemoveAllListeners();
                    // r is declared inside the loop, so each lambda captures its own recipe.
                    btn.onClick.AddListener(() => OpenDetailPopup(r));
                }
            }
            else
            {
                if (icon != null)
                {
                    icon.sprite = r.resultItem.icon;
                    // A locked recipe keeps its sprite but tints it solid black, so only its
                    // silhouette shows.
                    icon.color = new Color(0, 0, 0, 1f); // Màu đen cho công thức khóa
                }
                if (txtName != null) txtName.text = "???";

                // Gán sự kiện click thông báo khóa
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => Debug.Log($"Công thức '{r.resultItem.itemName}' chưa được mở khóa!"));
                }
            }
        }
    }

    // MỞ POPUP CHI TIẾT
    private void OpenDetailPopup(Recipe recipe)
    {
        if (detailPopupPanel == null || recipe == null || recipe.resultItem == null) return;

        detailPopupPanel.SetActive(true);

        // Copy ảnh và tên sang Popup
        if (detailLargeIcon != null)
        {
            detailLargeIcon.sprite = recipe.resultItem.icon;
            detailLargeIcon.color = Color.white;
        }
        if (detailTitleText != null) detailTitleText.text = recipe.resultItem.itemName;
        if (detailDescText != null) detailDescText.text = recipe.resultItem.itemDescription;

        // Hiển thị nguyên liệu của công thức
        if (detailIngredientsGrid != null)
        {
            // Dọn ô cũ — nhưng KHÔNG xoá đúng object mẫu (có thể nằm chung trong lưới).
            foreach (Transform child in detailIngredientsGrid)
            {
                // The template may sit inside this same grid, and it must survive so it can be
                // cloned again.
                if (mauNguyenLieu == null || child.gameObject != mauNguyenLieu)
                    Destroy(child.gameObject);
            }

            // GOM số lượng theo tên nguyên liệu: công thức có thể lặp một nguyên liệu ở
            // nhiều ô (vd 2 Bột + 2 Trứng).
            // Gom lại để mỗi loại CHỈ hiển thị 1 lần với số lượng thật, thay vì liệt kê trùng.
            var demGop = new Dictionary<ItemData, int>();
            // Ingredients are grouped by name, ignoring case, and the first ItemData seen becomes
            // the key. For example, Bột, Trứng, Bột gives Bột x2 and Trứng x1.
            foreach (ItemData ing in recipe.requiredIngredients)
            {
                if (ing == null) continue;
                ItemData tonTai = null;
                // The dictionary compares keys by reference, so a name match has to be found by
                // scanning the keys.
                foreach (var key in demGop.Keys)
                    if (key.itemName.Equals(ing.itemName, System.StringComparison.OrdinalIgnoreCase))
                    { tonTai = key; break; }
                if (tonTai != null) demGop[tonTai]++;
                else demGop[ing] = 1;
            }

            foreach (var cap in demGop)
            {
                // Có ô MẪU sẵn trong Canvas thì nhân bản ô đó, không thì dùng prefab.
                GameObject nguon = mauNguyenLieu != null ? mauNguyenLieu : ingredientIconPrefab;
                // With neither a template nor a prefab, the popup stays open with its text but no
                // ingredient cells.
                if (nguon == null) return;

                GameObject ingObj = Instantiate(nguon, detailIngredientsGrid);
                // The template is inactive at runtime, and a clone inherits that state, so it must
                // be switched on.
                ingObj.SetActive(true);
                ingObj.name = $"NguyenLieu_{cap.Key.itemName}";

                // Tra con "Icon" (Image) và "TxtCount" (TextMeshProUGUI).
                Image ingImg = ingObj.transform.Find("Icon")?.GetComponent<Image>();
                TextMeshProUGUI txtCount = ingObj.transform.Find("TxtCount")?.GetComponent<TextMeshProUGUI>();

                Sprite s = cap.Key.icon;
                if (ingImg != null)
                {
                    ingImg.sprite = s;
                    // Ẩn riêng Image nếu không có sprite; KHÔNG tắt cả CON: TxtCount là
                    // con khác của CÙNG ô mẫu nên phải giữ hiển thị.
                    ingImg.enabled = s != null;
                }

                // Hiển thị số lượng cần
                if (txtCount != null)
                {
                    txtCount.text = $"x{cap.Value}";
                }
            }
        }
    }

    // ĐÓNG POPUP CHI TIẾT
    private void CloseDetailPopup()
    {
        if (detailPopupPanel != null) detailPopupPanel.SetActive(false);
    }

    // TRA CỨU ICON
    private Sprite GetItemSprite(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return null;
        ItemData data = Resources.Load<ItemData>($"Items/{itemName}");
        if (data == null)
        {
            ItemData[] allItems = Resources.FindObjectsOfTypeAll<ItemData>();
            foreach (var item in allItems)
            {
                if (item.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) ||
                    item.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                {
                    data = item; break;
                }
            }
        }
        if (data != null) return data.icon;
        return null;
    }
}
