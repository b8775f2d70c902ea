using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PlayerUIManager : MonoBehaviour
{
    public static PlayerUIManager Instance;

    [Header("HUD Thanh Trạng Thái")]
    public Slider healthSlider;
    public TextMeshProUGUI txtHealth;

    public Slider xpSlider;
    public TextMeshProUGUI txtXP;
    public TextMeshProUGUI txtLevel;

    [Header("Bảng Thông Tin Vật Phẩm")]
    public GameObject itemInfoPanel;
    public Image infoItemIcon;
    public TextMeshProUGUI txtInfoItemName;
    public TextMeshProUGUI txtInfoItemDesc;

    [Header("Bảng Kỹ Năng (Skill UI)")]
    public GameObject skillWindow;
    public TextMeshProUGUI txtSkillPoints;
    public SkillUIElement[] skillUIElements;

    [Header("Bảng thông tin nổi cạnh chuột")]
    [Tooltip("Bật: thông tin vật phẩm hiện cạnh con trỏ, tự giãn theo lượng chữ.\nTắt: dùng lại bảng cố định cũ (itemInfoPanel).")]
    public bool useFloatingTooltip = true;
    [Tooltip("Font tiếng Việt cho bảng thông tin nổi.\nNÊN GÁN nếu bạn định xoá bảng thông tin cũ đi — vì bình thường code mượn font\ncủa bảng cũ, xoá rồi thì không còn chỗ mượn chắc chắn nữa.")]
    public TMP_FontAsset tooltipFont;

    private bool isEventsSubscribed = false;
    private PlayerStats subscribedPlayerStats;
    private SkillManager subscribedSkillManager;

    void Awake()
    {
        // Only one manager may exist. A duplicate destroys its entire GameObject, not just this
        // component.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Update()
    {
        // Liên tục kiểm tra xem Player hoặc SkillManager đã sẵn sàng chưa,
        // hoặc còn tham chiếu đến Player/Scene cũ (bị destroy) thì đăng ký lại
        if ((subscribedPlayerStats == null && PlayerStats.Instance != null) ||
            (subscribedPlayerStats != PlayerStats.Instance) ||
            (subscribedSkillManager == null && SkillManager.Instance != null) ||
            (subscribedSkillManager != SkillManager.Instance))
        {
            // Unsubscribing first keeps handlers from stacking when the instances change.
            // Subscription only happens once both singletons exist.
            UnsubscribeEvents();
            if (PlayerStats.Instance != null && SkillManager.Instance != null)
            {
                TrySubscribeEvents();
            }
        }
    }

    /// <summary>
    /// Detaches from the objects it actually subscribed to, not the current Instance. The Instance
    /// may already point to a new player.
    /// </summary>
    private void UnsubscribeEvents()
    {
        if (subscribedPlayerStats != null)
        {
            subscribedPlayerStats.OnHealthChanged -= UpdateHealthUI;
            subscribedPlayerStats.OnXPChanged -= UpdateXPUI;
            subscribedPlayerStats.OnLevelUp -= UpdateLevelUI;
            subscribedPlayerStats.OnSkillPointsChanged -= UpdateSkillPointsUI;
            subscribedPlayerStats = null;
        }
        if (subscribedSkillManager != null)
        {
            subscribedSkillManager.OnSkillUpgraded -= UpdateSingleSkillUI;
            subscribedSkillManager = null;
        }
        isEventsSubscribed = false;
    }

    void TrySubscribeEvents()
    {
        if (PlayerStats.Instance != null && SkillManager.Instance != null)
        {
            // Đăng ký hàm cập nhật khi Máu thay đổi
            PlayerStats.Instance.OnHealthChanged += UpdateHealthUI;

            // Đăng ký hàm cập nhật khi EXP thay đổi
            PlayerStats.Instance.OnXPChanged += UpdateXPUI;

            // Đăng ký hàm cập nhật khi Lên cấp
            PlayerStats.Instance.OnLevelUp += UpdateLevelUI;

            // Đăng ký hàm cập nhật khi Điểm Kỹ Năng tăng
            PlayerStats.Instance.OnSkillPointsChanged += UpdateSkillPointsUI;

            // Đăng ký hàm cập nhật khi Cấp Kỹ Năng tăng
            SkillManager.Instance.OnSkillUpgraded += UpdateSingleSkillUI;

            subscribedPlayerStats = PlayerStats.Instance;
            subscribedSkillManager = SkillManager.Instance;

            // Hiển thị giá trị khởi đầu
            UpdateHealthUI(PlayerStats.Instance.CurrentHealth, PlayerStats.Instance.maxHealth);
            // The XP bar's maximum is the requirement for the current level, not a running total.
            UpdateXPUI(PlayerStats.Instance.CurrentXP, PlayerStats.XpLenCap(PlayerStats.Instance.CurrentLevel));
            UpdateLevelUI(PlayerStats.Instance.CurrentLevel);
            UpdateSkillPointsUI(PlayerStats.Instance.SkillPoints);

            // Khởi tạo bảng kỹ năng
            InitializeSkillUI();

            if (skillWindow != null)
            {
                // The skill window is closed after every reconnect, even if the player had it
                // open.
                skillWindow.SetActive(false);
            }

            isEventsSubscribed = true;
            Debug.Log("<color=cyan><b>[UI Manager] Đã kết nối thành công UI với Nhân vật mạng!</b></color>");
        }
    }

    void OnDisable()
    {
        // Handlers are removed while disabled, so events do not call into a UI that is turned off.
        UnsubscribeEvents();
    }

    // --- CÁC HÀM CẬP NHẬT GIAO DIỆN HUD ---
    void UpdateHealthUI(float currentHealth, float maxHealth)
    {
        if (healthSlider != null)
        {
            // The max is set before the value so the slider does not clamp the new value against
            // the old max.
            healthSlider.maxValue = maxHealth;
            healthSlider.value = currentHealth;
        }
        if (txtHealth != null)
        {
            txtHealth.text = $"{Mathf.RoundToInt(currentHealth)} / {Mathf.RoundToInt(maxHealth)}";
        }
    }

    void UpdateXPUI(float currentXP, float xpToNextLevel)
    {
        if (xpSlider != null)
        {
            xpSlider.maxValue = xpToNextLevel;
            xpSlider.value = currentXP;
        }
        if (txtXP != null)
        {
            txtXP.text = $"{Mathf.RoundToInt(currentXP)} / {Mathf.RoundToInt(xpToNextLevel)}";
        }
    }

    void UpdateLevelUI(int currentLevel)
    {
        if (txtLevel != null)
        {
            txtLevel.text = $"{currentLevel}";
        }
    }

    void UpdateSkillPointsUI(int points)
    {
        if (txtSkillPoints != null)
        {
            txtSkillPoints.text = $"Điểm kỹ năng: {points}";
        }
    }

    // --- HÀM BẬT/TẮT BẢNG KỸ NĂNG RPG ---
    public void ToggleSkillWindow()
    {
        if (skillWindow != null)
        {
            skillWindow.SetActive(!skillWindow.activeSelf);
        }
    }

    // --- HÀM HIỂN THỊ NỘI DUNG VẬT PHẨM ---
    /// <summary>
    /// Hiển thị bảng thông tin vật phẩm lên giao diện người chơi.
    /// extra: chỉ số riêng + hạn dùng của món đồ cụ thể.
    /// fromHover: true khi gọi từ rê chuột vào ô (form nổi, chỉ hiện trong lúc rê).
    /// </summary>
    public void ShowItemInfo(ItemData item, InventoryItemData extra = null, bool fromHover = false, InventorySlot slot = null)
    {
        if (useFloatingTooltip)
        {
            // Form nổi: giấu bảng cũ nếu còn bật
            if (itemInfoPanel != null && itemInfoPanel.activeSelf) itemInfoPanel.SetActive(false);

            // The floating tooltip is created on first use as a child of this manager if none
            // exists yet.
            ItemTooltipUI t = ItemTooltipUI.Instance;
            if (t == null)
            {
                GameObject go = new GameObject("ItemTooltipUI");
                go.transform.SetParent(transform, false);
                t = go.AddComponent<ItemTooltipUI>();
            }
            if (item == null) t.Hide();
            else t.Show(item, extra, fromHover, slot);
            // In floating mode the fixed panel is never filled, only hidden.
            return;
        }

        if (item == null)
        {
            if (itemInfoPanel != null) itemInfoPanel.SetActive(false);
            return;
        }

        if (itemInfoPanel != null) itemInfoPanel.SetActive(true);

        if (infoItemIcon != null) infoItemIcon.sprite = item.icon;
        if (txtInfoItemName != null) txtInfoItemName.text = item.itemName;

        if (txtInfoItemDesc != null)
        {
            txtInfoItemDesc.text = BuildItemInfoText(item, extra);
        }
    }

    /// <summary>
    /// Văn bản đầy đủ của bảng chi tiết vật phẩm (mô tả + chỉ số + hạn dùng).
    /// Tách ra thành hàm tĩnh để form đồ NỔI (ItemTooltipUI) dùng chung.
    /// </summary>
    public static string BuildItemInfoText(ItemData item, InventoryItemData extra)
    {
        // Null is handled here because ItemTooltipUI also calls this builder.
        if (item == null) return "";

        string info = item.itemDescription;

        // Máy đào: hiện số lượt đào còn lại
        if (item.laMayDao && PlayerDigging.CoDuLieu)
        {
            DigStateMsg dig = PlayerDigging.TrangThaiCuoi;
            if (dig.coMayDao && dig.doBenConLai > 0)
                info += $"\n\n<color=#7FFFD4>Còn {dig.doBenConLai}/{dig.doBenToiDa} lượt đào</color>";
            else
                info += "\n\n<color=#FF4444>Máy đã hỏng — mua cái mới ở chỗ Thợ Đào</color>";
        }

        // Thú cưỡi / bóng bay: mô tả chỉ số và đánh dấu con đang chọn
        if (ThuCuoiChiSo.LaDoDongHanh(item))
        {
            info += ThuCuoiChiSo.MoTa(extra, item);

            PlayerStats stats = PlayerStats.Instance;
            InventoryItemData dangChon = stats == null ? null
                : (item.LaBongBay() ? stats.bongBayConClient : stats.thuCuoiConClient);
            if (extra != null && dangChon != null && dangChon.maThuCuoi == extra.maThuCuoi)
                info += item.LaBongBay() ? "\n<color=#FFD24A>Đang chọn quả này</color>"
                                        : "\n<color=#FFD24A>Đang chọn làm thú cưỡi</color>";
        }

        // Đồ sưu tầm: mốc cấp và tiến độ đã dùng
        if (item.LaSuuTam())
        {
            ThuCuoiConfig cfg = ThuCuoiConfig.Lay();
            PlayerStats stats = PlayerStats.Instance;
            // "da" is the number of this collectible already used. With no local player it counts
            // as 0 and shows the "not learned" line.
            int da = stats == null ? 0 : PlayerStats.SoDaDungSuuTam(
                stats.suuTamDaHocClient, item.suuTam, item.suuTamSo);
            int mocSau = cfg.MocKeSuuTam(da);
            info += "\n\n<color=#FFD24A>"
                  + L.T("Dùng càng nhiều càng lên cấp, hiệu ứng càng đẹp:") + " "
                  + string.Join(" / ", cfg.mocCapSuuTam) + "</color>";
            // A mocSau of 0 or less is read as max level reached. Otherwise the text shows
            // used/next milestone, e.g. "3/5".
            if (da <= 0)
                info += "\n<color=#7FFFD4>" + L.T("Chưa học — dùng 1 món để học Cấp 1.") + "</color>";
            else if (mocSau > 0)
                info += "\n<color=#7FFFD4>" + L.F("Đang Cấp {0} — đã dùng {1}/{2}",
                    cfg.CapSuuTam(da), da, mocSau) + "</color>";
            else
                info += "\n<color=#7FFFD4>" + L.F("Đã đạt Cấp {0} tối đa", cfg.CapSuuTam(da)) + "</color>";
        }

        // Đồ nuôi thú: hiện thông tin con thú / bóng bay đang chọn
        if (item.LaDoNuoiThu())
        {
            PlayerStats stats = PlayerStats.Instance;
            bool laBongBay = item.doNuoiThu == ItemData.LoaiDoNuoiThu.CuonDayMau;
            InventoryItemData thuDangChon = stats == null ? null
                : (laBongBay ? stats.bongBayConClient : stats.thuCuoiConClient);
            ItemData thuMau = thuDangChon == null ? null : ItemData.FindItem(thuDangChon.itemName);
            if (thuMau == null)
                info += laBongBay
                    ? "\n\n<color=#FF8080>Chưa chọn bóng bay nào (ba lô → Dùng một quả bóng).</color>"
                    : "\n\n<color=#FF8080>Chưa chọn thú cưỡi nào (ba lô → Dùng một con thú).</color>";
            else
                info += "\n\n<color=#FFD24A>Dùng cho: " + thuMau.itemName + "</color>"
                      + ThuCuoiChiSo.MoTa(thuDangChon, thuMau);
        }

        if (item.type == ItemData.ItemType.Equipment)
        {
            // With useRandomStatsOnly the item's template stats are hidden and only its own rolled
            // stats show.
            if (extra == null || !extra.useRandomStatsOnly)
            {
                info += "\n\n<color=#00FF00>--- Chỉ số trang bị ---</color>";
                if (item.bonusMaxHealth > 0) info += $"\n+ {item.bonusMaxHealth} HP tối đa";
                // Percent fields are stored as fractions. 0.15 shows as "15%".
                if (item.bonusHealthPercent > 0) info += $"\n+ {Mathf.RoundToInt(item.bonusHealthPercent * 100)}% HP tối đa";
                if (item.healthRegenPercent > 0) info += $"\n+ {Mathf.RoundToInt(item.healthRegenPercent * 100)}% HP hồi/giờ";
                if (item.bonusExpPercent > 0) info += $"\n+ {Mathf.RoundToInt(item.bonusExpPercent * 100)}% Kinh nghiệm";
                if (item.bonusSellPricePercent > 0) info += $"\n+ {Mathf.RoundToInt(item.bonusSellPricePercent * 100)}% Giá bán";
            }

            // Chỉ số ngẫu nhiên của món đồ cụ thể
            if (extra != null)
            {
                // The random-stats header appears only if at least one rolled stat is positive.
                if (extra.randMaxHealth > 0f || extra.randHealthPercent > 0f || extra.randHealthRegenPercent > 0f || extra.randExpPercent > 0f || extra.randSellPricePercent > 0f)
                {
                    info += extra.useRandomStatsOnly
                        ? "\n\n<color=#7FFFD4>--- Chỉ số riêng (Vĩnh viễn) ---</color>"
                        : "\n<color=#7FFFD4>--- Chỉ số ngẫu nhiên ---</color>";

                    if (extra.randMaxHealth > 0f) info += $"\n+ {extra.randMaxHealth:F0} HP tối đa";
                    // The rolled percents keep one decimal. 0.125 shows as "12.5%".
                    if (extra.randHealthPercent > 0f) info += $"\n+ {extra.randHealthPercent * 100f:F1}% HP tối đa";
                    if (extra.randHealthRegenPercent > 0f) info += $"\n+ {extra.randHealthRegenPercent * 100f:F1}% HP hồi/giờ";
                    if (extra.randExpPercent > 0f) info += $"\n+ {extra.randExpPercent * 100f:F1}% Kinh nghiệm";
                    if (extra.randSellPricePercent > 0f) info += $"\n+ {extra.randSellPricePercent * 100f:F1}% Giá bán";
                }

                // An expireAbsDay of 0 or less means the item never expires.
                if (extra.expireAbsDay > 0) // Có hạn dùng
                {
                    int absDayNow = PlayerStats.GetGameAbsoluteDay();
                    // An absolute game day, e.g. expire 105 and today 103 shows "2 days left". On
                    // the expiry day itself, daysLeft is 0 and the item already reads as expired.
                    int daysLeft = extra.expireAbsDay - absDayNow;
                    if (daysLeft > 0)
                        info += $"\n<color=#FFB347>Còn {daysLeft} ngày trong game</color>";
                    else
                        info += "\n<color=#FF4444>Đã hết hạn!</color>";
                }

                // Độ hiếm + đá đã khảm
                info += DaKham.ChuDaTrenTrangBi(extra);

                // Đồ trắng chưa có chỉ số: khảm đá hoặc phân giải ở NPC Nâng Cấp
                if (DaKham.LaDoTrang(item, extra))
                    info += "\n\n<color=#9AA4B2>Đồ trắng: chưa có chỉ số. Khảm đá để "
                          + "thêm sức mạnh, hoặc phân giải ở NPC Nâng Cấp để lấy 1 viên đá ngẫu nhiên.</color>";
            }
        }

        // Mô tả viên đá
        info += DaKham.ChuMoTaVienDa(item);

        return info;
    }

    // --- CÁC HÀM XỬ LÝ BẢNG KỸ NĂNG RPG ---
    void InitializeSkillUI()
    {
        if (SkillManager.Instance == null) return;

        foreach (var ui in skillUIElements)
        {
            SkillManager.Skill skillData = SkillManager.Instance.GetSkill(ui.skillCode);
            if (skillData != null)
            {
                if (ui.txtName != null) ui.txtName.text = skillData.displayName;
                if (ui.txtDesc != null) ui.txtDesc.text = skillData.description;

                if (ui.skillProgressSlider != null)
                {
                    ui.skillProgressSlider.minValue = 0;
                    ui.skillProgressSlider.maxValue = skillData.maxLevel;
                    ui.skillProgressSlider.value = skillData.currentLevel;
                }

                if (ui.btnUpgrade != null)
                {
                    // Clears listeners first because this runs on every resubscribe. Otherwise a
                    // single click would upgrade once per earlier initialization.
                    ui.btnUpgrade.onClick.RemoveAllListeners();

                    // Each lambda captures its own loop element, so each button upgrades its own
                    // skill code.
                    ui.btnUpgrade.onClick.AddListener(() => OnUpgradeButtonClicked(ui.skillCode));
                }
            }
        }
    }

    /// <summary>
    /// Hàm được gọi khi bấm nút Nâng Cấp trên UI.
    /// </summary>
    void OnUpgradeButtonClicked(string skillCode)
    {
        if (SkillManager.Instance != null)
        {
            SkillManager.Instance.UpgradeSkill(skillCode);
        }
    }

    void UpdateSingleSkillUI(string skillCode, int newLevel)
    {
        foreach (var ui in skillUIElements)
        {
            // Only the first element with a matching code is updated. Duplicate codes would leave
            // later sliders stale.
            if (ui.skillCode == skillCode)
            {
                if (ui.skillProgressSlider != null)
                {
                    ui.skillProgressSlider.value = newLevel;
                }
                break;
            }
        }
    }

    [System.Serializable]
    public class SkillUIElement
    {
        public string skillCode;
        public TextMeshProUGUI txtName;
        public Slider skillProgressSlider;
        public TextMeshProUGUI txtDesc;
        public Button btnUpgrade;
    }
}
