using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giao diện ghép viên ngọc trong scene City.
///
/// CÁCH DÙNG:
/// 1. Đặt một GameObject có script này, gán mainPanel / contentParent.
/// 2. Gán Content Parent = Content trong Scroll View.
/// 3. Gọi OpenUI để mở danh sách, bấm nút Đóng để đóng lại.
///
/// RA KẾT QUẢ: gửi yêu cầu lên máy chủ, máy chủ quyết định. Thành công thì hiện hiệu ứng
/// "5 viên chụm vào giữa rồi hiện cấp trên". Hỏng thì cũng hiện 5 viên chụm vào giữa,
/// rồi TÁCH RA VĂNG TUNG TÓE.
///
/// HOẠT ẢNH do code dựng sẵn, các giá trị chỉnh trong Inspector.
/// </summary>
public class GemUpgradeUI : MonoBehaviour
{
    public static GemUpgradeUI Instance;

    [Header("Bảng danh sách ghép")]
    public GameObject mainPanel;
    public Button btnClose;

    [Tooltip("Transform cha chứa các dòng ghép (thường là Content của Scroll View)")]
    public Transform contentParent;

    [Tooltip("TÙY CHỌN: DÒNG MẪU đặt sẵn ngay trong Content của Canvas.\n\nCách dùng dễ nhất: dựng một dòng đẹp như ý ngay trong Content, kéo nó vào ô này. Lúc chạy, code ẩn bản gốc đi rồi nhân bản nó ra cho từng viên ngọc.\nNhờ vậy bạn chỉnh chữ, màu, khung ngay trong Canvas và thấy kết quả liền, không cần làm prefab.\n\nNhớ gắn script GemRowUI lên dòng mẫu để chỉ rõ ô nào hiện cái gì.")]
    public GameObject rowTemplate;

    [Tooltip("TÙY CHỌN: prefab một dòng. Dùng khi bạn thích làm prefab hơn là dòng mẫu.\nĐể trống CẢ hai thì script tự dựng dòng bằng code như trước.")]
    public GameObject rowPrefab;

    [Header("Ghép Phân Thân")]
    [Tooltip("Thêm một DÒNG NỮA ở cuối danh sách: ghép 5 viên cấp 3 khác màu thành Phân Thân.\n\nDòng này dùng ĐÚNG dòng mẫu như mọi dòng ngọc khác, nên bạn không phải dựng thêm gì. Tắt đi thì danh sách trở lại y như cũ.")]
    public bool hienDongPhanThan = true;

    [Tooltip("Ảnh cho dòng Phân Thân. Bỏ trống thì mượn ảnh viên Cầu Vồng cấp 3.")]
    public Sprite anhDongPhanThan;

    [Tooltip("Tên hiện trên dòng ghép Phân Thân.")]
    public string tenDongPhanThan = "Ghép Phân Thân";

    [Header("Kết thúc hiệu ứng")]
    [Tooltip("THÀNH CÔNG: viên cấp trên hiện ra ở giữa, phóng to rồi giữ bao lâu (giây).")]
    public float successHoldDuration = 1.4f;

    [Tooltip("THẤT BẠI: 2 viên bay văng ra khỏi màn hình trong bao lâu (giây).")]
    public float failFlyDuration = 0.9f;

    [Tooltip("Làm tối nền lúc chạy hiệu ứng cho nổi.")]
    public bool dimBackground = true;

    [Header("Hiệu ứng 5 viên chụm vào tâm")]
    [Tooltip("Bán kính hình ngũ giác, tính theo pixel giao diện")]
    public float pentagonRadius = 190f;

    [Tooltip("Cỡ mỗi viên ngọc trong hiệu ứng")]
    public float gemSize = 88f;

    [Tooltip("Thời gian xoay tại chỗ trước khi hút vào tâm")]
    public float spinDuration = 1.3f;

    [Tooltip("Thời gian hút vào tâm")]
    public float mergeDuration = 0.9f;

    Canvas parentCanvas;
    Coroutine animCoroutine;
    GameObject mergeOverlay;
    readonly List<GameObject> spawnedRows = new List<GameObject>();
    // Viên đang ghép. Dùng để biết cần bao nhiêu viên sẽ chụm vào giữa.
    GemUpgradeManager.GemRecipe dangGhep;

    void Awake()
    {
        // Only the first instance survives. Any later one destroys its whole GameObject, not just
        // this component.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Start()
    {
        TuDongC.Gan(mainPanel);
        if (mainPanel != null) mainPanel.SetActive(false);

        if (btnClose != null) btnClose.onClick.AddListener(CloseUI);

        parentCanvas = GetComponentInParent<Canvas>();

        // Dòng mẫu dùng để soạn giao diện thì phải tắt đi lúc chạy, nếu không nó hiện ra
        // lù lù một dòng trống ở đầu danh sách.
        if (rowTemplate != null)
        {
            rowTemplate.SetActive(false);
        }
    }

    void OnEnable()
    {
        // The event is static, so it is unsubscribed in OnDisable. Otherwise a disabled or
        // destroyed panel would keep being called.
        PlayerClone.OnTrangThai += NhanTrangThaiPhanThan;
    }

    void OnDisable()
    {
        PlayerClone.OnTrangThai -= NhanTrangThaiPhanThan;
    }

    void NhanTrangThaiPhanThan(CloneStateMsg m)
    {
        // Đang mở bảng mà có trạng thái phân thân mới thì vẽ lại dòng đó cho đúng, không
        // phải đợi mở lại. Tránh lúc mở ra, ghép xong rồi mà dòng vẫn còn nói chưa ghép.
        if (mainPanel != null && mainPanel.activeSelf)
        {
            // Rebuilds the whole list, not only the clone row.
            BuildList();
        }
    }

    /// <summary>
    /// Thêm dòng ghép Phân Thân vào cuối danh sách, nếu đang bật hienDongPhanThan.
    ///
    /// Dòng này dùng ĐÚNG khung của các dòng ngọc bên trên: có GemRowUI thì đổ dữ liệu qua
    /// đó, không thì đổ chữ vào ô chữ và ảnh vào ô ảnh đầu tiên tìm được.
    ///
    /// Đã có phân thân (theo PlayerClone.TrangThaiCuoi.coPhanThan) thì không thêm dòng.
    /// Nút ghép chỉ bấm được khi có đủ viên cấp 3 của cả 5 màu.
    /// </summary>
    void ThemDongPhanThan()
    {
        if (!hienDongPhanThan) return;
        if (contentParent == null) return;

        // Đã ghép rồi thì không thêm lại: mỗi tài khoản chỉ một bản.
        if (PlayerClone.CoDuLieu && PlayerClone.TrangThaiCuoi.coPhanThan) return;

        // Đếm số màu đang có ít nhất một viên CẤP 3 trong túi.
        int baMauDu = 0;
        // This counts colours, not gems. A colour counts once it has at least one gem. If four of
        // five colours are owned, baMauDu is 4 and the button stays disabled.
        for (int i = 0; i < CloneConfig.NGOC_CAN_CO.Length; i++)
        {
            int co = InventoryManager.Instance != null
                ? InventoryManager.Instance.GetItemCount(CloneConfig.NGOC_CAN_CO[i]) : 0;
            if (co > 0) baMauDu++;
        }
        bool duNgoc = baMauDu >= CloneConfig.NGOC_CAN_CO.Length;

        // Ảnh: ưu tiên ảnh gán riêng ở Inspector, không thì mượn ảnh viên Cầu Vồng cấp 3. Tra
        // mặt hàng qua ItemData rồi lấy icon.
        Sprite anh = anhDongPhanThan;
        if (anh == null)
        {
            ItemData cauVong = ItemData.FindItem(
                CloneConfig.NGOC_CAN_CO[CloneConfig.NGOC_CAN_CO.Length - 1]);
            if (cauVong != null) anh = cauVong.icon;
        }

        GameObject row;
        if (rowTemplate != null)
        {
            row = Instantiate(rowTemplate, contentParent);
        }
        else if (rowPrefab != null)
        {
            row = Instantiate(rowPrefab, contentParent);
        }
        else
        {
            row = BuildDefaultRow(contentParent);
        }

        row.SetActive(true);
        row.name = "GhepPhanThan";

        // Ưu tiên cách có cấu trúc: dùng GemRowUI đổ chữ vào đúng ô, y hệt mọi dòng ngọc
        // khác. Chữ đổ vào ô tên nên vẫn canh trái đều như dãy viên ngọc bên trên.
        GemRowUI rowUI = row.GetComponent<GemRowUI>();
        if (rowUI != null)
        {
            // The rate is fixed at 50 and the loss is the whole set. With 5 colours the row reads
            // x/5, 50%, and 5 lost.
            rowUI.DienDuLieu(anh, tenDongPhanThan, baMauDu, CloneConfig.NGOC_CAN_CO.Length,
                50f,
                CloneConfig.NGOC_CAN_CO.Length);
        }
        else
        {
            // Không có GemRowUI thì đổ chữ vào ô chữ đầu tiên và ảnh vào ô ảnh đầu tiên.
            string mauCon = duNgoc ? "#7FFFD4" : "#FF6B6B";
            TextMeshProUGUI txtCon = row.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txtCon != null)
            {
                txtCon.richText = true;
                txtCon.text = tenDongPhanThan + "\n"
                    + $"<size=75%><color={mauCon}>Đang có {baMauDu}/{CloneConfig.NGOC_CAN_CO.Length} viên cấp 3</color>"
                    + $"<color=#AAAAAA>  •  Tỉ lệ {50f:F0}%  •  "
                    + $"Hỏng mất cả {CloneConfig.NGOC_CAN_CO.Length} viên</color></size>";
            }
            Image icon = FindIconImage(row);
            if (icon != null && anh != null)
            {
                icon.sprite = anh;
                icon.enabled = true;
            }
        }

        // Nút bấm ghép. Bản mặc định dựng bằng code dùng Button, nên lấy luôn cả khi chưa gán.
        Button nut = rowUI != null ? rowUI.LayNut() : null;
        if (nut == null) nut = row.GetComponent<Button>();
        if (nut == null) nut = row.GetComponentInChildren<Button>(true);

        if (nut != null)
        {
            // Only listeners added by code are cleared. Listeners set in the Inspector on the
            // template or prefab stay and run too.
            nut.onClick.RemoveAllListeners();
            nut.onClick.AddListener(GhepPhanThan);
            nut.interactable = duNgoc;
        }

        spawnedRows.Add(row);
    }

    void GhepPhanThan()
    {
        if (PlayerClone.Local == null) return;

        // The view request follows the merge. Its reply goes through OnTrangThai into BuildList,
        // which drops the row once coPhanThan is set.
        PlayerClone.Local.CmdGhepPhanThan();
        PlayerClone.Local.CmdXemBang();
    }

    // ===================== MỞ / ĐÓNG =====================

    public void OpenUI()
    {
        if (mainPanel != null) mainPanel.SetActive(true);
        // Hỏi máy chủ trạng thái phân thân mới lúc mở bảng;
        // trả về sẽ chạy NhanTrangThaiPhanThan dựng lại bảng.
        if (hienDongPhanThan && PlayerClone.Local != null)
        {
            // BuildList below runs at once with the cached state. The reply to this request
            // rebuilds the list a second time.
            PlayerClone.Local.CmdXemBang();
        }
        BuildList();
    }

    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    // ===================== DỰNG DANH SÁCH =====================

    void BuildList()
    {
        // Xóa các dòng cũ.
        foreach (GameObject row in spawnedRows)
        {
            if (row != null) Destroy(row);
        }
        spawnedRows.Clear();

        GemUpgradeManager manager = GemUpgradeManager.Instance;
        if (manager == null)
        {
            Debug.LogError("[GemUpgradeUI] Không tìm thấy GemUpgradeManager trong scene City!");
            return;
        }
        if (contentParent == null)
        {
            Debug.LogError("[GemUpgradeUI] Chưa gán Content Parent trong Inspector!");
            return;
        }

        List<GemUpgradeManager.GemRecipe> recipes = manager.GetRecipes();
        if (recipes.Count == 0)
        {
            Debug.LogWarning("[GemUpgradeUI] Không đọc được viên ngọc nào trong Resources/Items.");
            return;
        }

        // Ghép thường cần 5 viên cùng loại, hỏng thì mất 2 viên.
        int maxSlots = 5;
        foreach (GemUpgradeManager.GemRecipe r0 in recipes)
        {
            string n0 = GemUpgradeManager.NameOf(r0.source);
            string m0 = r0.ma;
            float rate0 = manager.GetSuccessRate(r0);
            int h2 = InventoryManager.Instance != null ? InventoryManager.Instance.GetItemCount(n0) : 0;
            int need2   = maxSlots;
            // A normal recipe uses 5 gems and loses 5 - 3 = 2 on failure. This 2 has to match the
            // `lost` value used by the failure effect.
            int lostMax2 = maxSlots - 3;

            string nameShow = r0.displayName;

            // Ảnh và trạng thái sở hữu theo từng nguyên liệu, dùng cho công thức Cầu Vồng.
            Sprite[] nlSprites = null;
            bool[]   nlOwned   = null;
            if (r0.LaCauVong)
            {
                // Số lần làm được bằng số viên của nguyên liệu ít nhất trong túi.
                h2 = int.MaxValue;
                nlSprites = new Sprite[r0.nguyenLieu.Length];
                nlOwned   = new bool[r0.nguyenLieu.Length];
                for (int k = 0; k < r0.nguyenLieu.Length; k++)
                {
                    ItemData nl = r0.nguyenLieu[k];
                    int coNl = InventoryManager.Instance != null
                        ? InventoryManager.Instance.GetItemCount(GemUpgradeManager.NameOf(nl)) : 0;
                    h2 = Mathf.Min(h2, coNl);
                    nlSprites[k] = nl != null ? nl.icon : null;
                    // Nguyên liệu coi là có khi trong túi còn ít nhất một viên.
                    nlOwned[k] = coNl > 0;
                }
                if (h2 == int.MaxValue) h2 = 0;
                need2   = 1;                 // đủ cho một lần ghép
                // A Rainbow recipe at 100% or more shows no loss. Below that, every ingredient is
                // shown as lost.
                lostMax2 = rate0 >= 100f ? 0 : r0.nguyenLieu.Length;
            }

            bool duOk2 = h2 >= need2;

            string naySel = duOk2 ? "#7FFFD4" : "#FF6B6B";

            GameObject row2;
            if (rowTemplate != null)
            {
                row2 = Instantiate(rowTemplate, contentParent);
            }
            else if (rowPrefab != null)
            {
                row2 = Instantiate(rowPrefab, contentParent);
            }
            else
            {
                row2 = BuildDefaultRow(contentParent);
            }
            row2.SetActive(true);

            // Cách có cấu trúc: script ở dòng mẫu đổ ảnh và chữ vào đúng ô. Nếu không có
            // script thì mới ghép cả chữ vào ô chữ đầu tiên.
            GemRowUI rowUI = row2.GetComponent<GemRowUI>();
            // A Rainbow row shows the result icon. Every other row shows the source icon.
            Sprite anh = r0.LaCauVong
                ? (r0.result != null ? r0.result.icon : null)
                : (r0.source != null ? r0.source.icon : null);

            if (rowUI != null)
            {
                rowUI.DienDuLieu(anh, nameShow, h2, need2, rate0, lostMax2);
                if (nlSprites != null) rowUI.DatNguyenLieu(nlSprites, nlOwned);
            }
            else
            {
                // Công thức Cầu Vồng: thêm dấu chấm cho từng nguyên liệu, xanh là có, đỏ là thiếu.
                if (nlSprites != null && !nameShow.Contains("●") && !nameShow.Contains("○"))
                {
                    System.Text.StringBuilder nmb = new System.Text.StringBuilder(nameShow).Append("  ");
                    foreach (bool ok in nlOwned)
                        nmb.Append(ok
                            ? "<color=#7FFFD4>●</color>"
                            : "<color=#FF6B6B>○</color>");
                    nameShow = nmb.ToString();
                }
                string txt = nameShow + "\n"
                    + $"<size=75%><color={naySel}>Đang có {h2}/{need2}</color>"
                    + $"<color=#AAAAAA>  •  Tỉ lệ {rate0:F0}%  •  "
                    + $"Hỏng mất {lostMax2} viên</color></size>";
                TextMeshProUGUI tmp = row2.GetComponentInChildren<TextMeshProUGUI>(true);
                if (tmp != null)
                {
                    tmp.text = txt;
                    tmp.richText = true;
                }
                Image icon = FindIconImage(row2);
                if (icon != null && anh != null)
                {
                    icon.sprite = anh;
                    icon.enabled = true;
                }
            }

            // Nút bấm: ưu tiên nút do GemRowUI chỉ ra, rồi Button trên chính dòng, rồi
            // Button con đầu tiên (kể cả đang tắt).
            Button btnRow = rowUI != null ? rowUI.LayNut() : null;
            if (btnRow == null)
            {
                btnRow = row2.GetComponent<Button>();
            }
            if (btnRow == null)
            {
                btnRow = row2.GetComponentInChildren<Button>(true);
            }
            if (btnRow != null)
            {
                btnRow.onClick.RemoveAllListeners();
                // m0 is declared inside the loop, so each closure keeps its own row's ma.
                btnRow.onClick.AddListener(() => RequestUpgrade(m0));
                btnRow.interactable = duOk2;
            }

            spawnedRows.Add(row2);
        }

        // Dòng ghép Phân Thân ở cuối danh sách.
        ThemDongPhanThan();
    }

    // Lấy cái Image vẽ ảnh trong dòng. Trả về Image đầu tiên tìm được khác với khung ngoài,
    // có thể là ô con trống trơn (Image không sprite) đợi mình kéo ảnh vào, vẫn nhận.
    static Image FindIconImage(GameObject row)
    {
        // The results include the row itself and inactive children. The row's own Image is skipped
        // so the background is never used as the icon.
        Image[] images = row.GetComponentsInChildren<Image>(true);
        foreach (Image img in images)
        {
            if (img.gameObject != row) return img;
        }
        return null;
    }

    /// <summary>
    /// Fallback: tự dựng một dòng, dùng khi không gắn prefab.
    /// Prefab đẹp hơn và chỉnh dễ, bạn nên làm prefab thật rồi gán vào rowPrefab.
    /// </summary>
    GameObject BuildDefaultRow(Transform parent)
    {
        GameObject row = new GameObject("GemRow");
        row.transform.SetParent(parent, false);

        // The 74 height is set both on sizeDelta and on LayoutElement, so a layout group on the
        // parent keeps the row at that height.
        RectTransform rt = row.AddComponent<RectTransform>();
        rt.sizeDelta = new Vector2(0f, 74f);

        Image bg = row.AddComponent<Image>();
        bg.color = new Color(0.13f, 0.16f, 0.22f, 0.95f);

        Button btn = row.AddComponent<Button>();
        ColorBlock cb = btn.colors;
        cb.normalColor = Color.white;
        cb.highlightedColor = new Color(0.75f, 0.90f, 1f);
        cb.pressedColor = new Color(0.55f, 0.75f, 0.95f);
        cb.disabledColor = new Color(0.45f, 0.45f, 0.50f);
        btn.colors = cb;
        btn.targetGraphic = bg;

        LayoutElement le = row.AddComponent<LayoutElement>();
        le.minHeight = 74f;
        le.preferredHeight = 74f;

        GameObject txtGo = new GameObject("Txt");
        txtGo.transform.SetParent(row.transform, false);
        TextMeshProUGUI tmp = txtGo.AddComponent<TextMeshProUGUI>();
        tmp.fontSize = 20f;
        tmp.color = Color.white;
        tmp.richText = true;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.margin = new Vector4(16f, 4f, 8f, 4f);
        // The text is stretched over the whole row. The margin then insets it by 16 on the left
        // and 8 on the right.
        RectTransform trt = txtGo.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.sizeDelta = Vector2.zero;

        return row;
    }

    // ===================== GỬI YÊU CẦU GHÉP =====================

    /// <summary>
    /// Bấm ghép. Không tự tính ở đây: kết quả trả về qua OnServerResult, nơi đó mới
    /// chạy hiệu ứng thành công hay thất bại.
    /// </summary>
    void RequestUpgrade(string sourceItemName)
    {
        // Clicks are ignored while an effect is playing.
        if (animCoroutine != null) return; // đang xem hiệu ứng thì thôi

        GemUpgradeManager manager = GemUpgradeManager.Instance;
        if (manager == null)
        {
            Debug.LogWarning("[GemUpgradeUI] Chưa kết nối được máy chủ.");
            return;
        }

        // Nhớ công thức vừa gửi đi để dựng hiệu ứng cho đúng.
        dangGhep = manager.FindRecipeBySource(sourceItemName);

        manager.UpgradeGemServerRpc(sourceItemName);
    }

    /// <summary>
    /// Kết quả máy chủ gửi về.
    /// </summary>
    public void OnServerResult(bool accepted, bool success, string sourceName, string resultName, string message)
    {
        // A rejected request plays no effect. The panel stays open and only the counts are
        // redrawn.
        if (!accepted)
        {
            Debug.LogWarning("[GemUpgrade] " + message.Replace("\n", " "));
            BuildList(); // số trên túi có lẽ đã đổi, vẽ lại cho khớp
            return;
        }

        Debug.Log("[GemUpgrade] " + message.Replace("\n", " "));

        CloseUI();

        // A coroutine stopped here never reaches its own cleanup, so the old overlay is destroyed
        // by hand. This keeps at most one overlay on screen.
        if (animCoroutine != null) StopCoroutine(animCoroutine);
        if (mergeOverlay != null) Destroy(mergeOverlay);
        animCoroutine = StartCoroutine(RoutineMergeEffect(success, sourceName, resultName));
    }

    IEnumerator RoutineMergeEffect(bool success, string sourceName, string resultName)
    {
        Canvas cv = parentCanvas != null ? parentCanvas : FindAnyObjectByType<Canvas>();
        // Without any Canvas the effect is skipped and the panel reopens at once.
        if (cv == null) { animCoroutine = null; OpenUI(); yield break; }

        // Ảnh viên trước khi ghép, vẽ cho mỗi viên chụm vào giữa
        ItemData srcData = ItemData.FindItem(sourceName);
        Sprite srcSprite = srcData != null ? srcData.icon : null;

        GameObject overlay = new GameObject("GemMergeOverlay");
        mergeOverlay = overlay;
        overlay.transform.SetParent(cv.transform, false);     // cha phải là Canvas
        // Last sibling draws on top of everything else under the Canvas.
        overlay.transform.SetAsLastSibling();        // vẽ sau cùng cho che được bảng đang mở

        RectTransform rt = overlay.AddComponent<RectTransform>(); // phủ kín màn hình
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        rt.localScale = Vector3.one;
        Image img = overlay.AddComponent<Image>();
        // With dimming off, the overlay still covers the whole screen at almost zero alpha. The
        // Image keeps its default raycast target, so it still catches clicks meant for the UI
        // underneath while the effect plays.
        img.color = dimBackground ? new Color(0, 0, 0, 0.82f) : new Color(0, 0, 0, 0.004f);

        GameObject center = new GameObject("Center");
        center.transform.SetParent(overlay.transform, false);
        RectTransform cRt = center.AddComponent<RectTransform>();
        cRt.anchorMin = new Vector2(0.5f, 0.5f);
        cRt.anchorMax = new Vector2(0.5f, 0.5f);
        cRt.pivot = new Vector2(0.5f, 0.5f);
        cRt.anchoredPosition = Vector2.zero;
        cRt.sizeDelta = Vector2.zero;
        cRt.localScale = Vector3.one;

        // Ghép Cầu Vồng thì số viên chụm vào giữa là số nguyên liệu, không phải 5 viên cùng
        // loại. Chỉ dùng khi kết quả trả về đúng là công thức Cầu Vồng vừa gửi.
        bool cauVong = dangGhep != null && dangGhep.LaCauVong
            && string.Equals(GemUpgradeManager.NameOf(dangGhep.result), resultName,
                StringComparison.OrdinalIgnoreCase);
        int N = cauVong ? dangGhep.nguyenLieu.Length : 5;

        RectTransform[] gems = new RectTransform[N];
        for (int i = 0; i < N; i++)
        {
            GameObject gemGo = new GameObject("Gem" + i);
            gemGo.transform.SetParent(center.transform, false);
            Image gImg = gemGo.AddComponent<Image>();
            // Gems do not take raycasts. Only the overlay does.
            gImg.raycastTarget = false;

            Sprite sprNguyenLieu = cauVong && dangGhep.nguyenLieu[i] != null
                ? dangGhep.nguyenLieu[i].icon : null;
            Sprite spr = cauVong ? sprNguyenLieu : srcSprite;

            gImg.sprite = spr;
            gImg.preserveAspect = true;
            if (spr == null) gImg.color = new Color(0.5f, 0.9f, 1f); // ảnh không có thì vẽ chấm màu

            RectTransform gRt = gemGo.GetComponent<RectTransform>();
            gRt.anchorMin = new Vector2(0.5f, 0.5f);
            gRt.anchorMax = new Vector2(0.5f, 0.5f);
            gRt.pivot = new Vector2(0.5f, 0.5f);
            gRt.sizeDelta = new Vector2(gemSize, gemSize);

            gems[i] = gRt;
        }

        // At 90 degrees the first gem starts straight above the centre.
        float startAngle = 90f;
        float t;

        // 1. Xoay tại chỗ và tăng tốc dần
        t = 0f;
        float spin = 0f;
        while (t < spinDuration)
        {
            // Unscaled time keeps the effect running even when Time.timeScale is 0.
            t += Time.unscaledDeltaTime;
            float p = Mathf.Clamp01(t / spinDuration);
            // Speed ramps from 120 to 640 degrees per second. Over the default 1.3 s this adds up
            // to about 494 degrees.
            spin += (120f + 520f * p) * Time.unscaledDeltaTime;
            PlaceGems(gems, pentagonRadius, startAngle + spin, 1f);
            yield return null;
        }

        // 2. Chụm vào
        t = 0f;
        while (t < mergeDuration)
        {
            t += Time.unscaledDeltaTime;
            float p = Mathf.Clamp01(t / mergeDuration);
            // k = p² eases in. At p = 0.5 the radius is 190 × 0.75 = 142.5 and the scale is
            // 0.8875. At the end the radius is 0 and the scale is 0.55.
            float k = p * p;
            spin += 700f * Time.unscaledDeltaTime;
            PlaceGems(gems, pentagonRadius * (1f - k), startAngle + spin, 1f - 0.45f * k);
            yield return null;
        }

        if (success)
        {
            // Thành công thì các viên ẩn hết, hiện viên cấp trên ở giữa
            foreach (RectTransform gem in gems)
            {
                if (gem != null) gem.gameObject.SetActive(false);
            }
            yield return RoutineShowReward(cRt, resultName);
        }
        else
        {
            // Thất bại thì hỏng mất bao nhiêu viên, từng đó văng ra
            int lost = cauVong ? N : 2;
            yield return RoutineFailScatter(gems, lost);
        }

        Destroy(overlay);
        animCoroutine = null;
        // Reopening calls BuildList, so the counts reflect the server result.
        OpenUI(); // xem xong thì mở lại bảng ghép
    }

    /// <summary>
    /// Ghép THÀNH CÔNG: viên cấp trên hiện ra giữa, phóng to rồi giữ một lúc để nhìn rõ.
    /// </summary>
    IEnumerator RoutineShowReward(RectTransform center, string resultName)
    {
        ItemData resData = ItemData.FindItem(resultName);

        GameObject reward = new GameObject("Reward");
        reward.transform.SetParent(center, false);
        Image img = reward.AddComponent<Image>();
        img.preserveAspect = true;
        img.raycastTarget = false;
        if (resData != null && resData.icon != null) img.sprite = resData.icon;
        else img.color = new Color(1f, 0.95f, 0.4f);

        RectTransform rt = reward.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;

        // With the default gemSize of 88, the reward settles at 184.8.
        float target = gemSize * 2.1f;
        float grow = 0.45f;

        // Phóng to kèm một cú xoay gọn
        float t = 0f;
        while (t < grow)
        {
            t += Time.unscaledDeltaTime;
            float p = Mathf.Clamp01(t / grow);
            float e = Mathf.Sin(p * Mathf.PI * 0.5f);
            // Overshoots while growing. At p = 0.5, e ≈ 0.707 and s ≈ 184.8 × 0.707 × 1.09 ≈
            // 142.4. At p = 1 it lands exactly on target.
            float s = target * e * (1f + 0.18f * (1f - p));
            rt.sizeDelta = new Vector2(s, s);
            rt.localRotation = Quaternion.Euler(0f, 0f, 360f * p);
            yield return null;
        }

        rt.sizeDelta = new Vector2(target, target);
        rt.localRotation = Quaternion.identity;

        // Giữ lại để nhìn rõ kết quả trước khi tất cả biến mất và mở lại bảng
        float hold = Mathf.Max(0.1f, successHoldDuration);
        t = 0f;
        while (t < hold)
        {
            t += Time.unscaledDeltaTime;
            float pulse = 1f + 0.06f * Mathf.Sin(t * 7f);
            rt.sizeDelta = new Vector2(target * pulse, target * pulse);
            yield return null;
        }
    }

    /// <summary>
    /// Ghép HỎNG: mỗi viên văng thẳng ra một phía, rồi mờ dần.
    /// </summary>
    IEnumerator RoutineFailScatter(RectTransform[] gems, int lost)
    {
        int n = gems.Length;
        // The screen diagonal in pixels, used as the flight distance in anchored units.
        float farDist = new Vector2(Screen.width, Screen.height).magnitude;

        Vector2[] from = new Vector2[n];
        Vector2[] to = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            if (gems[i] == null) continue;
            from[i] = gems[i].anchoredPosition;
            // The first `lost` gems fly out and fade to 0. The rest drift back to the centre and
            // fade only to 35%.
            if (i < lost)
            {
                // Hỏng 2 viên thì bung chéo chữ thập cho coi thất bại,
                // Hỏng cả công thức thì mỗi viên tự bung theo hướng riêng.
                Vector2 dir;
                if (lost <= 2)
                {
                    // With two lost gems, they leave at 45° and 135°, up-right and up-left.
                    float a = (i == 0 ? 45f : 135f) * Mathf.Deg2Rad;
                    dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                }
                else
                {
                    dir = from[i].sqrMagnitude > 0.01f ? from[i].normalized : Vector2.up;
                }
                to[i] = dir * farDist;
            }
            else
            {
                to[i] = Vector2.zero;
            }
        }

        float dur = Mathf.Max(0.1f, failFlyDuration);
        float t = 0f;
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            float raw = Mathf.Clamp01(t / dur);
            // 1 - (1 - raw)² starts fast and slows near the end. At raw = 0.5 it is already at
            // 0.75.
            float e = 1f - (1f - raw) * (1f - raw); // ease-out

            for (int i = 0; i < n; i++)
            {
                if (gems[i] == null) continue;
                gems[i].anchoredPosition = Vector2.Lerp(from[i], to[i], e);
                // Lost gems spin one way and kept gems the other, two turns over the flight.
                gems[i].localRotation = Quaternion.Euler(0f, 0f, 720f * e * (i < lost ? 1f : -1f));

                Image img = gems[i].GetComponent<Image>();
                if (img != null)
                {
                    Color c = img.color;
                    c.a = i < lost ? 1f - e : Mathf.Lerp(1f, 0.35f, e);
                    img.color = c;
                }
            }
            yield return null;
        }

        // Short pause after the flight so the final frame stays visible.
        yield return new WaitForSecondsRealtime(0.25f);
    }

    /// <summary>Đặt viên ngọc vào hình ngũ giác quay đều quanh tâm.</summary>
    void PlaceGems(RectTransform[] gems, float radius, float angleDeg, float scale)
    {
        int n = gems.Length;
        for (int i = 0; i < n; i++)
        {
            if (gems[i] == null) continue;
            // Gems sit evenly around the circle: 72° apart when n is 5. When n is 0 nothing is
            // placed.
            float a = (angleDeg + i * (360f / n)) * Mathf.Deg2Rad;
            gems[i].anchoredPosition = new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
            gems[i].localScale = Vector3.one * scale;
            // Each gem turns against the orbit at 1.5 times the orbit angle.
            gems[i].localRotation = Quaternion.Euler(0f, 0f, -angleDeg * 1.5f);
        }
    }
}
