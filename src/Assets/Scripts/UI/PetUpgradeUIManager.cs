using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Pet upgrade screen with three tabs: star upgrade, salvage and reroll. Selection is keyed by the
/// pet's instanceId. Actions only send a request through PlayerPetManager and lock their buttons.
/// The view is rebuilt when OnPetDataUpdated is called.
/// </summary>
public class PetUpgradeUIManager : MonoBehaviour
{
    public static PetUpgradeUIManager Instance { get; private set; }

    [Header("UI Panels")]
    public GameObject mainPanel;

    [Header("Danh Sách Pet")]
    public Transform petListContainer;
    public GameObject petListItemPrefab;

    [Header("Pet Được Chọn")]
    public Image selectedPetAvatar;
    public TextMeshProUGUI selectedPetName;
    public TextMeshProUGUI selectedPetLevel;
    public TextMeshProUGUI selectedPetStar;
    // Dòng thông báo ngay dưới bảng đang mở
    public TextMeshProUGUI actionMessage;

    [Header("Chế độ Lên Sao (Upgrade)")]
    public GameObject upgradePanel;
    public Button upgradeCoinButton;
    public Button upgradeDiamondButton;
    public TextMeshProUGUI upgradeCoinCostText;
    public TextMeshProUGUI upgradeDiamondCostText;
    public TextMeshProUGUI upgradeFragmentCostText; // Hiển thị chi phí dùng mảnh
    public Image nextStarAvatar;                    // Ảnh đại diện Pet ở sao tiếp theo

    [Header("Chế độ Phân Rã (Salvage)")]
    public GameObject salvagePanel;
    public Button salvageButton;
    public TextMeshProUGUI salvageRewardText;

    [Header("Chế độ Thanh Tẩy (bốc lại chỉ số)")]
    public GameObject thanhTayPanel;
    public Button thanhTayCoinButton;
    public Button thanhTayDiamondButton;
    public TextMeshProUGUI thanhTayCoinCostText;
    public TextMeshProUGUI thanhTayDiamondCostText;
    public TextMeshProUGUI thanhTayFragmentCostText;  // Hiển thị số mảnh cần cho mỗi lần thanh tẩy
    public TextMeshProUGUI thanhTayInfoText;          // Phẩm chất hiện tại của thú cưng

    [Header("Tab Buttons")]
    public Button tabUpgradeButton;
    public Button tabSalvageButton;
    public Button tabThanhTayButton;   // Có thể null nếu chưa gắn tab này

    [Header("Màu ô Pet trong danh sách")]
    [Tooltip("Màu ô Pet ĐANG ĐƯỢC CHỌN - để người chơi biết mình đang thao tác con nào")]
    public Color selectedRowColor = new Color(0.35f, 0.75f, 1f, 1f);
    [Tooltip("Màu ô Pet bình thường")]
    public Color normalRowColor = Color.white;

    /// <summary>
    /// This must match the indices used by SwitchTab and by the tab button listeners.
    /// </summary>
    private int tabDangMo = 0; // 0 = Nâng sao, 1 = Phân rã, 2 = Thanh tẩy

    private string currentSelectedPetGuid = ""; // Unique ID của Pet đang chọn
    // Ô (Image) của từng Pet trong danh sách, key = petInstanceID (GUID)
    private readonly System.Collections.Generic.Dictionary<string, Image> rowImages =
        new System.Collections.Generic.Dictionary<string, Image>();
    private string currentSelectedItemName = ""; // Vẫn giữ lưu trữ tên để dự phòng

    private void Awake()
    {
        // Only the first instance is kept, and any later copy destroys its GameObject.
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
        if (mainPanel != null) mainPanel.SetActive(false);

        // Gắn sự kiện cho nút Đóng (nếu có nút đóng bên trong prefab)
        Transform cb = transform.Find("CloseButton");
        if (cb != null)
        {
            Button btn = cb.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(CloseUI);
        }

        // Nút chuyển Tab
        if (tabUpgradeButton != null) tabUpgradeButton.onClick.AddListener(() => SwitchTab(0));
        if (tabSalvageButton != null) tabSalvageButton.onClick.AddListener(() => SwitchTab(1));
        if (tabThanhTayButton != null) tabThanhTayButton.onClick.AddListener(() => SwitchTab(2));

        // Nút Phân rã
        if (salvageButton != null) salvageButton.onClick.AddListener(OnSalvageClicked);

        // Nút Nâng sao
        if (upgradeCoinButton != null) upgradeCoinButton.onClick.AddListener(OnUpgradeCoinClicked);
        if (upgradeDiamondButton != null) upgradeDiamondButton.onClick.AddListener(OnUpgradeDiamondClicked);

        // Nút Thanh tẩy
        if (thanhTayCoinButton != null) thanhTayCoinButton.onClick.AddListener(() => SendThanhTay(false));
        if (thanhTayDiamondButton != null) thanhTayDiamondButton.onClick.AddListener(() => SendThanhTay(true));
    }

    public void OpenUI()
    {
        if (mainPanel != null) mainPanel.SetActive(true);
        // The panel always opens on the upgrade tab with nothing selected, whatever state it was
        // closed in.
        RefreshPetList();
        ClearSelection();
        SwitchTab(0);
    }

    public void CloseUI()
    {
        if (mainPanel != null) mainPanel.SetActive(false);
    }

    // chuyển tab: 0 = Nâng sao, 1 = Phân rã, 2 = Thanh tẩy
    private void SwitchTab(int tab)
    {
        tabDangMo = tab;

        if (upgradePanel != null) upgradePanel.SetActive(tab == 0);
        if (salvagePanel != null) salvagePanel.SetActive(tab == 1);
        if (thanhTayPanel != null) thanhTayPanel.SetActive(tab == 2);

        // Đổi màu tab đang mở cho dễ nhìn
        ToMauTab(tabUpgradeButton, tab == 0);
        ToMauTab(tabSalvageButton, tab == 1);
        ToMauTab(tabThanhTayButton, tab == 2);

        // With no pet selected, this falls through to ClearSelection, which locks every action
        // button.
        UpdateSelectedPetView();
    }

    // tô màu nút tab (có thể null nếu chưa gắn tab đó)
    private static void ToMauTab(Button btn, bool dangMo)
    {
        if (btn == null) return;
        Image img = btn.GetComponent<Image>();
        // The open tab is drawn white and the others gray. This overrides the button image's own
        // color.
        if (img != null) img.color = dangMo ? Color.white : Color.gray;
    }

    public void RefreshPetList()
    {
        // LUÔN ẩn prefab gốc trước khi làm bất cứ việc gì.
        if (petListItemPrefab != null)
        {
            // The template is deactivated so it never appears as a pet row.
            petListItemPrefab.SetActive(false);
        }

        // Xóa danh sách cũ cho sạch (gồm cả khỏi bộ nhớ tra màu, không để dangling)
        rowImages.Clear();
        foreach (Transform child in petListContainer)
        {
            // The template prefab may live inside the container, and it must survive every
            // rebuild.
            if (child.gameObject == petListItemPrefab) continue;   // Bỏ qua tuyệt đối prefab gốc
            Destroy(child.gameObject);
        }

        // Without these managers the list stays empty after clearing.
        if (InventoryManager.Instance == null || PlayerStats.Instance == null) return;

        PlayerPetManager ppm = PlayerStats.Instance.GetComponent<PlayerPetManager>();

        foreach (GameObject slotObj in InventoryManager.Instance.allBackpackSlots)
        {
            if (slotObj == null) continue;
            InventorySlot slot = slotObj.GetComponent<InventorySlot>();
            if (slot == null || slot.currentItem == null) continue;

            if (slot.currentItem.type == ItemData.ItemType.Pet)
            {
                // Bỏ qua Pet đang mang trên người hiện tại (Pet hiện đang Mang)
                if (ppm != null && ppm.petSystemData != null && slot.instanceId == ppm.petSystemData.activePetId)
                {
                    continue;
                }

                // Khởi tạo dòng Pet
                GameObject newItem = Instantiate(petListItemPrefab, petListContainer);
                // Prefab gốc có thể bị tắt trong editor (để giữ scene sạch) - bông Pet vừa tạo
                // thì phải luôn bật lên để hiện trong danh sách.
                newItem.SetActive(true);

                // Hiển thị Icon
                PetBaseData pData = slot.currentItem.petReference;
                Image petIcon = newItem.transform.Find("Icon").GetComponent<Image>();
                if (petIcon != null && pData != null)
                {
                    petIcon.sprite = pData.icon;
                }

                // Hiển thị Tên
                TextMeshProUGUI nameText = TimChuTrongDong(newItem, "NameText");
                // This falls back to the item name when the slot has no pet data.
                if (nameText != null) nameText.text = pData != null ? pData.petName : slot.currentItem.itemName;

                // Hiển thị Cấp độ và Sao lấy từ hệ thống PlayerPetManager
                int displayLvl = 1;
                int displayStar = 1;
                if (ppm != null && ppm.petSystemData != null && ppm.petSystemData.pets != null)
                {
                    GameSave.PlayerPetData realPData = ppm.petSystemData.pets.Find(p => p.id == slot.instanceId);
                    if (realPData != null)
                    {
                        displayLvl = realPData.currentLevel;
                        displayStar = realPData.starLevel;
                    }
                }

                TextMeshProUGUI levelText = TimChuTrongDong(newItem, "LevelText");
                if (levelText != null)
                {
                    levelText.text = $"Lv.{displayLvl} - {displayStar} Sao";
                }

                // Ghi nhớ Ô để tô màu RIÊNG dòng này khi được chọn
                Image rowOutline = newItem.GetComponent<Image>();
                // Rows whose pet has no instanceId are not tracked, so they are never highlighted.
                // Clicking them only shows the warning in SelectPet.
                if (rowOutline != null && !string.IsNullOrEmpty(slot.instanceId))
                {
                    rowImages[slot.instanceId] = rowOutline;
                    rowOutline.color = normalRowColor;
                }

                // Gán sự kiện nhấn vào dòng Pet - BẮT BUỘC lọc đúng Pet đã chọn theo instanceId
                Button btn = newItem.GetComponent<Button>();
                if (btn != null)
                {
                    // These values are copied into locals so each row's listener keeps its own
                    // pet, not whatever the loop variable holds later.
                    string capturedPetId = slot.instanceId;     // GUID pet đang bung trên ô này
                    string capturedItemName = slot.currentItem.itemName; // dự phòng pet cũ chưa có GUID
                    // This removes runtime listeners so one click triggers only one selection.
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(() => SelectPet(capturedPetId, capturedItemName));
                }
            }
        }

        // This re-applies the highlight to the freshly built rows for the pet that is still
        // selected.
        HighlightSelectedRow();
    }

    // ---------------------------------------------------------------
    // Tìm component chữ (TextMeshPro) bên trong dòng Pet.
    // Báo cảnh báo nếu prefab thiếu object con hoặc object đó chưa đổi sang TextMeshPro.
    // ---------------------------------------------------------------
    private TextMeshProUGUI TimChuTrongDong(GameObject dong, string tenObject)
    {
        Transform doi = dong.transform.Find(tenObject);
        if (doi == null)
        {
            // Returning null lets the caller skip setting that text.
            Debug.LogWarning("[PetUpgradeUI] Prefab dòng Pet không có object con tên '" + tenObject + "'.");
            return null;
        }
        TextMeshProUGUI tmp = doi.GetComponent<TextMeshProUGUI>();
        if (tmp == null)
        {
            Debug.LogWarning("[PetUpgradeUI] Object '" + tenObject + "' trong prefab dòng Pet chưa đổi sang TextMeshPro. " +
                             "Hãy thay component Text cũ bằng 'TextMeshPro - Text (UI)'.");
        }
        return tmp;
    }

    // Tô màu RIÊNG từng dòng theo instanceId của Pet đang chọn.
    private void HighlightSelectedRow()
    {
        foreach (var cap in rowImages)
        {
            if (cap.Value == null) continue;
            // An empty selection highlights no row.
            bool dangChon = !string.IsNullOrEmpty(currentSelectedPetGuid) && cap.Key == currentSelectedPetGuid;
            cap.Value.color = dangChon ? selectedRowColor : normalRowColor;
        }
    }

    // Gọi khi cần cập nhật sau phân rã/nâng sao
    public void OnPetDataUpdated()
    {
        // Nếu bảng đang mở thì xoá khung chọn cũ + dựng lại danh sách ngay tại chỗ.
        if (mainPanel == null || !mainPanel.activeSelf) return;

        // The selected pet may have been salvaged or replaced, so the selection is dropped before
        // the list is rebuilt.
        ClearSelection();
        RefreshPetList();
    }

    // Đưa bảng về trạng thái chưa chọn gì.
    private void ClearSelection()
    {
        currentSelectedPetGuid = "";
        currentSelectedItemName = "";
        HighlightSelectedRow();

        if (selectedPetAvatar != null) selectedPetAvatar.sprite = null;
        if (selectedPetName != null) selectedPetName.text = "Chưa chọn thú cưng";
        if (selectedPetLevel != null) selectedPetLevel.text = "";
        if (selectedPetStar != null) selectedPetStar.text = "";
        if (actionMessage != null) actionMessage.text = "";

        if (upgradeCoinButton != null) upgradeCoinButton.interactable = false;
        if (upgradeDiamondButton != null) upgradeDiamondButton.interactable = false;
        if (salvageButton != null) salvageButton.interactable = false;
        if (thanhTayCoinButton != null) thanhTayCoinButton.interactable = false;
        if (thanhTayDiamondButton != null) thanhTayDiamondButton.interactable = false;
        // Even with nothing selected, the reroll tab still shows its rules.
        if (thanhTayInfoText != null) thanhTayInfoText.text = BangTiLeThanhTay();
        if (upgradeFragmentCostText != null) upgradeFragmentCostText.text = "Cần: 0 Mảnh";
        if (salvageRewardText != null) salvageRewardText.text = "Nhận: 0 Mảnh";
        if (nextStarAvatar != null) nextStarAvatar.gameObject.SetActive(false);
    }

    // ---------------------------------------------------------------
    // Chọn Pet theo instanceId. Pet chưa có mã định danh thì chỉ báo và thôi.
    // ---------------------------------------------------------------
    private void SelectPet(string guid, string rName)
    {
        // A pet without an instanceId leaves the current selection unchanged.
        if (string.IsNullOrEmpty(guid))
        {
            GameNotice.Show("Thú cưng này chưa có mã định danh. Hãy đăng xuất rồi vào lại để hệ thống tự vá!",
                            GameNotice.Kind.Warn);
            return;
        }

        currentSelectedPetGuid = guid;
        currentSelectedItemName = rName;
        HighlightSelectedRow();
        UpdateSelectedPetView();
    }

    private void UpdateSelectedPetView()
    {
        // With no stored item name, the view resets to the empty state.
        if (string.IsNullOrEmpty(currentSelectedItemName))
        {
            ClearSelection();
            return;
        }

        PetBaseData pData = null;
        if (InventoryManager.Instance != null)
        {
            foreach (GameObject slotObj in InventoryManager.Instance.allBackpackSlots)
            {
                if (slotObj == null) continue;
                InventorySlot slot = slotObj.GetComponent<InventorySlot>();
                if (slot == null || slot.currentItem == null) continue;

                if (slot.currentItem.type == ItemData.ItemType.Pet)
                {
                    // Tra theo instanceId (mỗi Pet một GUID). Chỉ so khớp theo tên khi
                    // Pet đang chọn chưa có GUID.
                    bool trungGuid = !string.IsNullOrEmpty(currentSelectedPetGuid) &&
                                     slot.instanceId == currentSelectedPetGuid;
                    bool trungTenKhiChuaCoGuid = string.IsNullOrEmpty(currentSelectedPetGuid) &&
                                                 slot.currentItem.itemName == currentSelectedItemName;
                    if (trungGuid || trungTenKhiChuaCoGuid)
                    {
                        pData = slot.currentItem.petReference;
                        break;
                    }
                }
            }
        }
        // If the pet can no longer be found in the backpack, or it has no pet data, the panel is
        // left as it was.
        if (pData == null) return;

        PlayerPetManager ppm = PlayerStats.Instance.GetComponent<PlayerPetManager>();
        // These defaults are shown when the pet has no record in the save data.
        int currLevel = 1;
        int currStar = 1;
        int soManh = 0;
        GameSave.PlayerPetData petData = null;

        if (ppm != null && ppm.petSystemData != null && ppm.petSystemData.pets != null && !string.IsNullOrEmpty(currentSelectedPetGuid))
        {
            petData = ppm.petSystemData.pets.Find(p => p.id == currentSelectedPetGuid);
            if (petData != null)
            {
                currLevel = petData.currentLevel;
                currStar = petData.starLevel;
                // currentExp is the value passed as soManh to the reroll check below.
                soManh = petData.currentExp;
            }
        }

        if (selectedPetAvatar != null) selectedPetAvatar.sprite = pData.icon;
        if (selectedPetName != null) selectedPetName.text = pData.petName;
        // The level cap depends on the star count.
        int questCap = PetConfig.CapToiDa(currStar);
        if (selectedPetLevel != null) selectedPetLevel.text = $"Cấp độ: {currLevel}/{questCap}";
        if (selectedPetStar != null) selectedPetStar.text = $"Số sao: {currStar}";
        if (actionMessage != null) actionMessage.text = "";

        if (tabDangMo == 0)
        {
            // --- Thông tin Nâng Sao ---
            int fragCost = PetConfig.SoManhCanDeTienHoa(currStar);
            if (upgradeFragmentCostText != null) upgradeFragmentCostText.text = $"Cần: {fragCost} Mảnh";

            if (upgradeCoinCostText != null)
            {
                long giaXu = PetConfig.GiaNangSao(currStar, false);
                // The rate is a fraction, so 0.35 shows as "35%". The "0" format rounds to a whole
                // number.
                float tiLe = PetConfig.TiLeThanhCong(currStar, false) * 100f;
                // N0 adds digit grouping using the current culture, for example "1,500,000".
                upgradeCoinCostText.text = $"{giaXu:N0} Xu\n(Tỉ lệ {tiLe:0}%)";
            }

            if (upgradeDiamondCostText != null)
            {
                long giaKC = PetConfig.GiaNangSao(currStar, true);
                float tiLe = PetConfig.TiLeThanhCong(currStar, true) * 100f;
                upgradeDiamondCostText.text = $"{giaKC} Kim Cương\n(Tỉ lệ {tiLe:0}%)";
            }

            string lyDo = PetConfig.LyDoChuaTienHoaDuoc(pData, currLevel, currStar);
            // A null or empty reason means the pet can be upgraded. Otherwise the reason is shown
            // to the player.
            bool duDieuKien = string.IsNullOrEmpty(lyDo);

            if (upgradeCoinButton != null) upgradeCoinButton.interactable = duDieuKien;
            if (upgradeDiamondButton != null) upgradeDiamondButton.interactable = duDieuKien;

            if (!duDieuKien && actionMessage != null)
            {
                actionMessage.text = lyDo;
            }

            // The next-star preview is never shown here, because the resulting form is random.
            if (nextStarAvatar != null) nextStarAvatar.gameObject.SetActive(false);

            // Khi đủ điều kiện nâng sao: báo Pet hiện tại sẽ bị thay hình ngẫu nhiên
            // (không bắt người chơi bấm nâng rồi mới biết mình thức tỉnh ra con gì).
            if (duDieuKien && actionMessage != null)
            {
                int soHinh = PetRegistry.SoHinhDang(pData.hoPet);
                string tenHo = string.IsNullOrEmpty(pData.tenHo) ? "cùng loài" : pData.tenHo;
                // The current form is excluded from the count: with 4 forms in the family the
                // message says "3". Mathf.Max keeps it at 0 if the registry reports no forms.
                actionMessage.text = $"Lên {currStar + 1} sao và ngẫu nhiên hóa thành một trong " +
                                     $"{Mathf.Max(0, soHinh - 1)} hình dạng {tenHo} khác.";
            }

            // Each tab fills in only its own panel and then returns.
            return;
        }
        else if (tabDangMo == 1)
        {
            // --- Thông tin Phân Rã ---
            int reward = PetConfig.SoManhKhiRa(pData.rarity);
            if (salvageRewardText != null)
            {
                salvageRewardText.text = $"Nhận lại: {reward} Mảnh Thú Cưng\n" +
                                          $"Phí rã: {20000:N0} xu";
            }
            // Salvage is enabled whenever the pet resolves. No eligibility check is done on this
            // side.
            if (salvageButton != null) salvageButton.interactable = true;
            return;
        }
        else
        {
            // --- Thông tin Thanh Tẩy ---
            if (thanhTayFragmentCostText != null)
                thanhTayFragmentCostText.text = "Cần: 10 Mảnh Thú Cưng";

            if (thanhTayCoinCostText != null)
                thanhTayCoinCostText.text = $"{300000:N0} Xu";

            if (thanhTayDiamondCostText != null)
                thanhTayDiamondCostText.text = "45 Kim Cương";

            string lyDo = PetConfig.LyDoChuaThanhTayDuoc(currLevel, soManh);
            bool duDieuKien = string.IsNullOrEmpty(lyDo);

            if (thanhTayCoinButton != null) thanhTayCoinButton.interactable = duDieuKien;
            if (thanhTayDiamondButton != null) thanhTayDiamondButton.interactable = duDieuKien;

            if (!duDieuKien && actionMessage != null)
                actionMessage.text = lyDo;

            // Phẩm chất hiện tại + ghi chú bốc lại chỉ số (kết quả mỗi lần đều hên xui)
            if (thanhTayInfoText != null)
                thanhTayInfoText.text = PhamChatHienTai(pData, petData) + "\n\n" + BangTiLeThanhTay();
            return;
        }
    }

    // Phẩm chất chỉ số đang có (lấy từ bậc Thanh tẩy đã roll - không roll lại).
    private string PhamChatHienTai(PetBaseData baseData, GameSave.PlayerPetData pData)
    {
        if (pData == null || pData.thanhTayBac <= 0)
        {
            // A pet that was never rerolled shows 100% for all three stats.
            return "<b>Phẩm chất:</b> <color=#CCCCCC>Chưa thanh tẩy</color> (100% · 100% · 100%)";
        }

        string mauBac = PetConfig.MauBacThanhTay(pData.thanhTayBac);
        PetConfig.ChiSo goc = PetConfig.TinhChiSo(baseData, pData, 0f);

        return "<b>Phẩm chất:</b> <color=" + mauBac + ">" + PetConfig.TenBacThanhTay(pData.thanhTayBac) + "</color>  " +
               string.Format("({0:0}% · {1:0}% · {2:0}%)\n", pData.thanhTayHp / 10f, pData.thanhTayAtk / 10f, pData.thanhTayDef / 10f) +
               string.Format("<b>Chỉ số hiện tại:</b> {0} máu · {1} công · {2} thủ", goc.hp, goc.atk, goc.def);
    }

    private static string BangTiLeThanhTay()
    {
        return "<b>Bốc lại chỉ số</b> — chỉ dùng khi thú cưng còn <b>cấp 1</b>.\n" +
               "<size=90%>Hên xui: chỉ số có thể <color=#8FE3A8>tăng</color> hoặc <color=#FF8A80>giảm</color>. " +
               "Kim cương dễ ra bậc cao hơn xu.</size>";
    }

    // Ảnh của chính con Pet đang chọn (dùng cho hiệu ứng khi phân rã / nâng sao / thanh tẩy).
    private Sprite AnhPetDangChon()
    {
        if (InventoryManager.Instance == null) return null;
        foreach (GameObject slotObj in InventoryManager.Instance.allBackpackSlots)
        {
            InventorySlot slot = slotObj != null ? slotObj.GetComponent<InventorySlot>() : null;
            if (slot == null || slot.currentItem == null) continue;
            if (slot.currentItem.type != ItemData.ItemType.Pet) continue;
            // This matches only by instanceId. There is no name fallback here.
            if (slot.instanceId != currentSelectedPetGuid) continue;

            PetBaseData data = slot.currentItem.petReference;
            // The item icon is used when the pet data or its icon is missing.
            return data != null && data.icon != null ? data.icon : slot.currentItem.icon;
        }
        return null;
    }

    // ---------------------------------------------------------------
    // Xử Lý Phân Rã
    // ---------------------------------------------------------------
    private void OnSalvageClicked()
    {
        if (string.IsNullOrEmpty(currentSelectedPetGuid)) return;

        PlayerPetManager ppm = PlayerStats.Instance.GetComponent<PlayerPetManager>();
        if (ppm != null)
        {
            // The button is locked so the request cannot be sent twice. It is enabled again only
            // by a later view update, such as selecting a pet after OnPetDataUpdated.
            if (salvageButton != null) salvageButton.interactable = false;
            // Bật hiệu ứng + gửi yêu cầu phân rã lên Server
            PlayerPetManager.BatDauHieuUng(AnhPetDangChon(), "Đang phân rã");
            ppm.CmdSalvagePet(currentSelectedPetGuid, currentSelectedItemName);
        }
    }

    // ---------------------------------------------------------------
    // Xử Lý Nâng Sao (Promotion)
    // ---------------------------------------------------------------
    private void OnUpgradeCoinClicked()
    {
        SendUpgrade(false);
    }

    private void OnUpgradeDiamondClicked()
    {
        SendUpgrade(true);
    }

    private void SendUpgrade(bool useDiamond)
    {
        if (string.IsNullOrEmpty(currentSelectedPetGuid))
        {
            return;
        }

        if (PlayerStats.Instance == null) return;
        PlayerPetManager ppm = PlayerStats.Instance.GetComponent<PlayerPetManager>();
        if (ppm == null) return;

        // Vô hiệu hoá nút nâng sao khi đang chờ Server phản hồi
        if (upgradeCoinButton != null) upgradeCoinButton.interactable = false;
        if (upgradeDiamondButton != null) upgradeDiamondButton.interactable = false;
        if (actionMessage != null) actionMessage.text = "Đang xử lý...";

        // Bật hiệu ứng phát sáng + gửi yêu cầu lên Server
        PlayerPetManager.BatDauHieuUng(AnhPetDangChon(), "Đang tiến hoá");
        ppm.CmdUpgradePet(currentSelectedPetGuid, useDiamond, currentSelectedItemName);
    }

    // ---------------------------------------------------------------
    // Thanh Tẩy (bốc lại chỉ số cho Pet đang ở cấp 1)
    // ---------------------------------------------------------------
    private void SendThanhTay(bool dungKimCuong)
    {
        if (string.IsNullOrEmpty(currentSelectedPetGuid)) return;

        if (PlayerStats.Instance == null) return;
        PlayerPetManager ppm = PlayerStats.Instance.GetComponent<PlayerPetManager>();
        if (ppm == null) return;

        if (thanhTayCoinButton != null) thanhTayCoinButton.interactable = false;
        if (thanhTayDiamondButton != null) thanhTayDiamondButton.interactable = false;
        if (actionMessage != null) actionMessage.text = "Đang thanh tẩy...";

        PlayerPetManager.BatDauHieuUng(AnhPetDangChon(), "Đang thanh tẩy");
        ppm.CmdThanhTayPet(currentSelectedPetGuid, dungKimCuong);
    }
}
