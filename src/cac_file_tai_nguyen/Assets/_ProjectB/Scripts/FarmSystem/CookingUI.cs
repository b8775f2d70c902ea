using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CookingUI : MonoBehaviour
{
    /// <summary>
    /// Single instance. A duplicate destroys itself in Awake.
    /// </summary>
    public static CookingUI Instance;

    [Header("UI Panels")]
    public GameObject cookingPanel;
    public GameObject outcomePanel;

    [Header("Các ô nồi nấu ăn")]
    [Tooltip("Chứa chính xác 5 ô kéo thả nguyên liệu nấu ăn")]
    public InventorySlot[] potSlots = new InventorySlot[5];

    [Header("Tương tác & Vị trí")]
    public Button btnCook;
    public Transform potCenterTransform; // Vị trí tâm nồi để hiệu ứng bay về

    [Header("Hiệu ứng hạt (CŨ — không dùng nữa, giữ ô cho scene khỏi lỗi)")]
    [Tooltip("Hiệu ứng giờ do HieuUngNauAn vẽ bằng code, bùng lên từ tâm nồi (potCenterTransform).")]
    public GameObject confettiParticle;
    public GameObject smokeParticle;

    [Header("Giao diện kết quả")]
    public Image outcomeIcon;
    public TextMeshProUGUI outcomeText;
    public Button btnCloseOutcome;

    private Coroutine cookingCoroutine;

    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        if (cookingPanel != null) cookingPanel.SetActive(false);
        if (outcomePanel != null) outcomePanel.SetActive(false);
        // Legacy effect objects are still hidden at start so they never show in the scene.
        if (confettiParticle != null) confettiParticle.SetActive(false);
        if (smokeParticle != null) smokeParticle.SetActive(false);

        if (btnCook != null)
        {
            btnCook.onClick.AddListener(OnCookClicked);
        }

        if (btnCloseOutcome != null)
        {
            btnCloseOutcome.onClick.AddListener(CloseOutcomePanel);
        }
    }

    public void OpenCookingUI()
    {
        if (cookingPanel != null)
        {
            cookingPanel.SetActive(true);
            // Reopening re-enables Cook, in case an earlier round left it disabled.
            if (btnCook != null) btnCook.interactable = true;
        }

        if (InventoryManager.Instance != null)
        {
            InventoryManager.Instance.OpenInventoryForCooking();
        }
    }

    public void CloseCookingUI()
    {
        // The animation is stopped before ingredients go back, so it can no longer reach CmdCook
        // with an emptied pot.
        if (cookingCoroutine != null)
        {
            StopCoroutine(cookingCoroutine);
            cookingCoroutine = null;
        }

        // Hoàn trả nguyên liệu từ 5 ô nồi về lại túi đồ (Inventory) của người chơi
        ReturnIngredientsToBackpack();

        // Đóng UI
        if (cookingPanel != null) cookingPanel.SetActive(false);
        if (InventoryManager.Instance != null)
        {
            InventoryManager.Instance.CloseInventory();
        }

        HieuUngNauAn.Tat();
    }

    // Khi UI bị tắt cũng hoàn nguyên liệu. Hàm hoàn tự xoá ô sau khi hoàn nên
    // gọi nhiều lần vẫn chỉ hoàn đúng 1 lần.
    private void OnDisable()
    {
        // Safe to call again. Returned slots are cleared, so a second pass finds nothing to
        // return.
        ReturnIngredientsToBackpack();
    }

    public void ReturnIngredientsToBackpack()
    {
        // Set only when something was actually added back, so the reload request below is sent
        // only then.
        bool hoanNguyenLieu = false;
        foreach (InventorySlot slot in potSlots)
        {
            if (slot != null && slot.currentItem != null && slot.amount > 0)
            {
                if (InventoryManager.Instance != null)
                {
                    InventoryManager.Instance.AddItemToInventory(slot.currentItem, slot.amount, null, null);
                    hoanNguyenLieu = true;
                }
                slot.ClearSlot();
            }
        }

        // Đã hoàn nguyên liệu thì chủ xin server nạp lại kho để đồng bộ.
        if (hoanNguyenLieu && PlayerStats.Instance != null && PlayerStats.Instance.IsOwner)
        {
            // Only the owner may ask the server to reload the inventory.
            PlayerStats.Instance.CmdXinNapLaiKho();
        }
    }

    /// <summary>Slot này có thuộc nồi nấu ăn không? Dùng để từ chối thao tác lên kho/viền/chia (§1.6).</summary>
    public bool IsPotSlot(InventorySlot slot)
    {
        if (slot == null || potSlots == null) return false;
        for (int i = 0; i < potSlots.Length; i++)
            if (potSlots[i] == slot) return true;
        return false;
    }

    /// <summary>Nồi nấu đang hiển thị hay không (để chặn mở song song UI khác).</summary>
    public bool IsOpen => cookingPanel != null && cookingPanel.activeInHierarchy;

    /// <summary>Xoá các ô nồi (không hoàn nguyên liệu về túi).</summary>
    public void ClearPotSlots()
    {
        foreach (InventorySlot slot in potSlots)
        {
            if (slot != null) slot.ClearSlot();
        }
    }

    private void OnCookClicked()
    {
        // 1. Thu thập nguyên liệu từ các ô nồi
        List<string> itemNames = new List<string>();
        List<int> amounts = new List<int>();

        // itemNames and amounts are parallel, one entry per non-empty slot. The same item in two
        // slots gives two entries.
        foreach (InventorySlot slot in potSlots)
        {
            if (slot != null && slot.currentItem != null && slot.amount > 0)
            {
                itemNames.Add(slot.currentItem.itemName);
                amounts.Add(slot.amount);
            }
        }

        if (itemNames.Count == 0)
        {
            Debug.LogWarning("[Cooking UI] Nồi trống rỗng, không thể nấu ăn!");
            return;
        }

        // 2. Vô hiệu hóa nút nấu và chạy hiệu ứng ném nguyên liệu vào nồi
        cookingCoroutine = StartCoroutine(AnimateCookingProcess(itemNames, amounts));
    }

    private IEnumerator AnimateCookingProcess(List<string> itemNames, List<int> amounts)
    {
        // Cook stays disabled until CloseOutcomePanel, OnCookingAborted or a reopen, so double
        // clicks cannot start a second round.
        if (btnCook != null) btnCook.interactable = false;

        // Hoạt ảnh ném ảnh nguyên liệu vào nồi trong 0.8 giây
        float duration = 0.8f;
        float elapsed = 0f;
        Vector3 centerPos = potCenterTransform != null ? potCenterTransform.position : transform.position;

        // Tập hợp các ảnh nguyên liệu trong các ô nồi
        List<RectTransform> icons = new List<RectTransform>();
        List<Vector3> originalPositions = new List<Vector3>();

        foreach (InventorySlot slot in potSlots)
        {
            if (slot != null && slot.currentItem != null && slot.itemIcon != null)
            {
                RectTransform rt = slot.itemIcon.GetComponent<RectTransform>();
                if (rt != null)
                {
                    icons.Add(rt);
                    originalPositions.Add(rt.position);
                }
            }
        }

        // The loop ends once elapsed reaches 0.8 s. At 600 units/s an icon moves at most about 480
        // units, while Lerp clamps t so the scale ends at 0.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            for (int i = 0; i < icons.Count; i++)
            {
                if (icons[i] != null)
                {
                    // Tốc độ bay mượt mà cực nhanh
                    icons[i].position = Vector3.MoveTowards(icons[i].position, centerPos, 600f * Time.deltaTime);
                    icons[i].Rotate(0f, 0f, 360f * Time.deltaTime); // Xoay ảnh khi ném vào nồi
                    icons[i].localScale = Vector3.Lerp(Vector3.one, Vector3.zero, t); // Thu nhỏ khi vào giữa nồi
                }
            }

            yield return null;
        }

        // Chờ thêm xíu
        yield return new WaitForSeconds(0.5f);

        // Hồi phục lại tỷ lệ ảnh trong ô
        for (int i = 0; i < icons.Count; i++)
        {
            // Icons are put back before the command is sent, so the slots look normal when the
            // outcome clears them.
            if (icons[i] != null)
            {
                icons[i].position = originalPositions[i];
                icons[i].localScale = Vector3.one;
                icons[i].rotation = Quaternion.identity;
            }
        }

        // 3. Gửi hiệu lệnh đến máy chủ để tiến hành nấu ăn (TUYỆT ĐỐI KHÔNG TRỪ NGUYÊN LIỆU Ở ĐÂY)
        if (PlayerStats.Instance != null)
        {
            PlayerCookingManager cookingManager = PlayerStats.Instance.GetComponent<PlayerCookingManager>();
            if (cookingManager != null)
            {
                // The pot is not emptied here. OnCookingOutcome clears it when the result arrives.
                cookingManager.CmdCook(itemNames.ToArray(), amounts.ToArray(), null);
            }
        }
    }

    // Gọi khi việc nấu bị huỷ giữa chừng: mở khoá lại nút Cook.
    public void OnCookingAborted()
    {
        if (btnCook != null) btnCook.interactable = true;
    }

    // TOẠ ĐỘ MÀN HÌNH TÂM NỒI — dùng cho HieuUngNauAn (pháo bông nở từ nồi).
    // Canvas Overlay dùng camera null, các chế độ khác dùng camera của canvas gốc.
    private Vector2 ViTriNoiTrenManHinh()
    {
        // An Overlay canvas needs a null camera; other render modes use the root canvas camera.
        Transform noi = potCenterTransform != null ? potCenterTransform : transform;
        Canvas canvas = noi.GetComponentInParent<Canvas>();
        return RectTransformUtility.WorldToScreenPoint(
            canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null,
            noi.position);
    }

    /// <summary>
    /// The pot is cleared without any return, because the ingredients were used by the cook.
    /// </summary>
    public void OnCookingOutcome(bool success, string itemName, int count)
    {
        // 1. Xóa sạch nguyên liệu trong nồi
        ClearPotSlots();

        // 2. Chạy hiệu ứng xong mới hiện bảng
        StartCoroutine(PlayCookingEffectsAndShowOutcome(success, itemName, count));
    }

    private IEnumerator PlayCookingEffectsAndShowOutcome(bool success, string itemName, int count)
    {
        // Tạm ẩn bảng outcome khi đang chạy hiệu ứng
        if (outcomePanel != null) outcomePanel.SetActive(false);

        // Khớp nhịp voi 2.5 giây (khớp với hoạt ảnh bùng nổ pháo bông/khói của HieuUngNauAn)
        float effectDuration = 2.5f;

        // Chạy hiệu ứng nấu ăn vẽ trực tiếp bằng Code
        HieuUngNauAn.Choi(success, GetItemSprite(itemName), ViTriNoiTrenManHinh());

        // Đợi hiệu ứng diễn ra
        yield return new WaitForSeconds(effectDuration);

        // Hiện bảng outcome (chỉ hiện hình món và chữ, ko show phần particle nữa)
        Sprite itemSprite = GetItemSprite(itemName);
        if (outcomePanel != null)
        {
            outcomePanel.SetActive(true);
            if (outcomeIcon != null)
            {
                outcomeIcon.sprite = itemSprite;
                outcomeIcon.enabled = itemSprite != null;
            }
            if (outcomeText != null)
            {
                if (success)
                {
                    outcomeText.text = $"Nấu thành công x{count} {itemName}!";
                    outcomeText.color = Color.green;
                }
                else
                {
                    // On failure, itemName names whatever the player received instead of the dish.
                    outcomeText.text = $"Nấu thất bại! Bạn nhận được {itemName}.";
                    outcomeText.color = Color.red;
                }
            }

            // Tự đóng bảng kết quả sau 3 giây
            StartCoroutine(AutoCloseOutcomePanel(3f));
        }
    }

    /// <summary>
    /// Closing also re-enables Cook, so the next round can start after 3 s.
    /// </summary>
    private IEnumerator AutoCloseOutcomePanel(float delay)
    {
        yield return new WaitForSeconds(delay);
        CloseOutcomePanel();
    }

    private void CloseOutcomePanel()
    {
        if (outcomePanel != null) outcomePanel.SetActive(false);
        if (btnCook != null) btnCook.interactable = true; // Bật lại nút nấu cho lần sau
    }

    // Trừ nguyên liệu cốt lõi khi server xác nhận nấu thành công
    public bool DeductIngredientsFromPot(string[] itemNames, int[] amounts)
    {
        // The arrays are read pairwise, so amounts must be at least as long as itemNames. A
        // shortfall returns false, and deductions already made stay in place.
        for (int i = 0; i < itemNames.Length; i++)
        {
            string itemName = itemNames[i];
            int amountToDeduct = amounts[i];

            foreach (InventorySlot slot in potSlots)
            {
                if (slot != null && slot.currentItem != null)
                {
                    if (slot.currentItem.itemName.Equals(itemName, System.StringComparison.OrdinalIgnoreCase) ||
                        slot.currentItem.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // An amount can span several slots. For example, needing 3 with slots of 2
                        // and 2 clears the first slot and leaves 1 in the second.
                        int deductable = Mathf.Min(slot.amount, amountToDeduct);
                        slot.AddAmount(-deductable);
                        amountToDeduct -= deductable;

                        if (slot.amount <= 0) slot.ClearSlot();
                        if (amountToDeduct <= 0) break;
                    }
                }
            }

            if (amountToDeduct > 0)
            {
                return false;
            }
        }
        return true;
    }

    private Sprite GetItemSprite(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return null;
        // Lookup order is FindItem, then Resources "Items/<name>", then any loaded ItemData
        // matched by itemName or asset name.
        ItemData data = ItemData.FindItem(itemName);
        if (data == null)
        {
            data = Resources.Load<ItemData>($"Items/{itemName}");
        }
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
