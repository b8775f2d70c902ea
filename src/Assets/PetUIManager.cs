using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PetUIManager : MonoBehaviour
{
    // --- Singleton (Quản gia) ---
    public static PetUIManager Instance;

    // === [1. KHU VỰC PANEL CHÍNH] ===
    [Header("UI Panels")]
    public GameObject petPanel;
    public GameObject noPetTextObj;
    public GameObject petInfoContainer;

    // Biến chống bấm nút 2 lần liên tục gây nháy (Flicker)
    private float lastToggleTime = 0f;

    [Header("Nút mở Panel Pet")]
    public Button btnOpenPetPanel;

    [Header("Nút thu hồi Pet đang đi theo")]
    public Button btnRecallPet;

    // === [2. TEXT HIỂN THỊ CHỈ SỐ] ===
    [Header("Pet Info Texts")]
    public TextMeshProUGUI txtPetName;
    public TextMeshProUGUI txtPetLevel;
    public TextMeshProUGUI txtPetStar;
    public TextMeshProUGUI txtPetHp;
    public TextMeshProUGUI txtPetAtk;
    public TextMeshProUGUI txtPetDef;
    public TextMeshProUGUI txtPetCrit;
    public TextMeshProUGUI txtPetSkillCharge;
    public TextMeshProUGUI txtWinRate;

    // === [3. HÌNH ẢNH & HIỆU ỨNG] ===
    [Header("Pet Visual")]
    public Image imgPetAvatar;
    public GameObject[] starIcons;

    // === [4. THANH EXP] ===
    [Header("Exp Bar")]
    public Slider expSlider;
    public TextMeshProUGUI txtExp;

    // --- Setup Singleton ---
    private void Awake()
    {
        // Only the first instance is kept. A later instance does not replace it and is not
        // destroyed.
        if (Instance == null) Instance = this;
    }

    // --- Bắt sự kiện bấm nút khi Game bắt đầu ---
    private void Start()
    {
        // Nếu chưa gán petPanel trong Inspector, tự động lấy chính GameObject này làm Panel
        if (petPanel == null)
        {
            petPanel = this.gameObject;
        }

        if (btnOpenPetPanel != null)
        {
            btnOpenPetPanel.onClick.AddListener(TogglePetPanel);
        }

        if (btnRecallPet != null)
        {
            btnRecallPet.onClick.AddListener(RecallPet);
        }

        // The panel is hidden by alpha rather than SetActive(false), so the GameObject stays
        // active and visibility is read from the CanvasGroup alpha instead of activeSelf.
        CanvasGroup cg = petPanel.GetComponent<CanvasGroup>();
        if (cg == null) cg = petPanel.AddComponent<CanvasGroup>();
        cg.alpha = 0f;
        cg.interactable = false;
        cg.blocksRaycasts = false;
    }

    private void OnEnable()
    {
        // OnEnable runs before Start, so this refresh happens before the panel is first hidden. It
        // does nothing if PlayerStats is not ready yet.
        RefreshPetInfo();
    }

    // === KHU VỰC GIAO TIẾP BÊN NGOÀI (PUBLIC) ===
    public void TogglePetPanel()
    {
        // Bỏ qua click nếu bấm liên tục trong vòng 0.1 giây
        if (Time.unscaledTime - lastToggleTime < 0.1f) return;
        // Uses unscaled time so the 0.1 second debounce still works while Time.timeScale is 0.
        lastToggleTime = Time.unscaledTime;

        // Luôn lôi CanvasGroup ra kiểm tra ĐẦU TIÊN (bỏ qua trạng thái active vật lý của GameObject)
        if (petPanel == null) petPanel = this.gameObject;

        CanvasGroup cg = petPanel.GetComponent<CanvasGroup>();
        // A missing CanvasGroup is added here too, so toggling still works if Start has not run
        // yet.
        if (cg == null) cg = petPanel.AddComponent<CanvasGroup>();

        // Dùng Alpha (độ trong suốt) để quyết định ẩn/hiện thay vì bật tắt thẻ Active
        if (cg.alpha > 0.5f)
        {
            // Nếu đang hiện -> Giấu đi
            cg.alpha = 0f;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
        else
        {
            // Nếu đang ẩn -> Mở ra nguyên bản (Alpha = 1)
            cg.alpha = 1f;
            cg.interactable = true;
            cg.blocksRaycasts = true;
            RefreshPetInfo();
        }
    }

    // Thu hồi Pet đang đi theo về nhà (server: PlayerPetManager.UnequipPetServer)
    public void RecallPet()
    {
        if (PlayerStats.Instance == null) return;
        PlayerPetManager petManager = PlayerStats.Instance.GetComponent<PlayerPetManager>();
        // This only sends the command and does not refresh the UI itself.
        if (petManager != null) petManager.CmdUnequipPet();
    }

    // Hàm cho Manager thẻ bên ngoài hỏi biến cố xem UI này còn sống hay đã chết
    public bool IsPanelActive()
    {
        if (petPanel == null) return false;
        CanvasGroup cg = petPanel.GetComponent<CanvasGroup>();
        // The 0.5 threshold must match the one in TogglePetPanel, or the two will disagree about
        // whether the panel is open.
        if (cg != null) return cg.alpha > 0.5f;
        return petPanel.activeSelf;
    }

    // --- Cập nhật chỉ số và phớt màu ---
    public void RefreshPetInfo()
    {
        if (PlayerStats.Instance == null) return;

        PlayerPetManager petManager = PlayerStats.Instance.GetComponent<PlayerPetManager>();

        // TRƯỜNG HỢP 1: Chưa trang bị Pet 
        if (petManager == null || string.IsNullOrEmpty(petManager.petSystemData.activePetId))
        {
            if (noPetTextObj != null) noPetTextObj.SetActive(true);

            // Nếu bạn không gắn vùng petInfoContainer trong Inspector, hoặc gán đè lên chính Panel 
            // thì KHÔNG ĐƯỢC TẮT Panel, chỉ tắt các phần tử chữ/ảnh con.
            if (petInfoContainer != null && petInfoContainer != petPanel && petInfoContainer != this.gameObject)
            {
                // With a separate container, this returns before the texts, avatar and stars are
                // cleared. They keep the previous pet's values while hidden.
                petInfoContainer.SetActive(false);
                return;
            }

            // Trả về trạng thái rỗng để tiết kiệm update UI
            if (txtPetName != null) txtPetName.text = "Chưa có Pet";
            if (txtPetLevel != null) txtPetLevel.text = "";
            if (txtPetStar != null) txtPetStar.text = "";
            if (txtPetHp != null) txtPetHp.text = "";
            if (txtPetAtk != null) txtPetAtk.text = "";
            if (txtPetDef != null) txtPetDef.text = "";
            if (txtPetCrit !=null) txtPetCrit.text = "";
            if (txtPetSkillCharge != null) txtPetSkillCharge.text = "";
            if (txtWinRate != null) txtWinRate.text = "";
            if (txtExp != null) txtExp.text = ""; // Reset chữ EXP
            if (imgPetAvatar != null)
            {
                imgPetAvatar.sprite = null;
                imgPetAvatar.color = new Color(1, 1, 1, 0);
            }
            if (starIcons != null)
            {
                foreach (var star in starIcons)
                {
                    if (star != null) star.SetActive(false);
                }
            }
            return;
        }

        // TRƯỜNG HỢP 2: Đã có Pet 
        if (noPetTextObj != null) noPetTextObj.SetActive(false);
        // Đảm bảo không tắt nhầm Panel gốc
        if (petInfoContainer != null && petInfoContainer != petPanel && petInfoContainer != this.gameObject)
        {
            petInfoContainer.SetActive(true);
        }
        // This undoes the zero alpha set in the empty case. It runs before the pet lookup, so an
        // early return below leaves the avatar visible with its old sprite.
        if (imgPetAvatar != null) imgPetAvatar.color = new Color(1, 1, 1, 1);

        // 1. Lôi data Pet đang mặc ra
        GameSave.PlayerPetData activePetData = petManager.petSystemData.pets.Find(p => p.id == petManager.petSystemData.activePetId);

        // Chống crash game nếu Pet vừa bị xóa nhưng ID còn kẹt lại
        if (activePetData == null) return;

        string basePetId = activePetData.petId;

        // 2. Kéo dữ liệu tĩnh từ thư mục Resources
        PetBaseData basePetData = Resources.Load<PetBaseData>("Pets/" + basePetId);

        // The asset must sit at Resources/Pets/ under the pet's petId. If it is missing, none of
        // the fields below are updated.
        if (basePetData != null)
        {
            // 3. Đổ Avatar & Màu Tên
            if (imgPetAvatar != null) imgPetAvatar.sprite = basePetData.icon;

            // The starting colour stays in use when the rarity is none of C, B, A or S.
            bool isCoC = GiaoDienChung.CoC;
            // Khi ở Coc: Màu xám tro cơ bản là dark teal-slate (#3D4F4A)
            string colorHex = isCoC ? "#3D4F4A" : "#FFFFFF";

            switch (basePetData.rarity)
            {
                case PetRarity.C: colorHex = isCoC ? "#738780" : "#A0A0A0"; break;
                case PetRarity.B: colorHex = isCoC ? "#2E8B6E" : "#00FF00"; break;
                case PetRarity.A: colorHex = isCoC ? "#8E44AD" : "#800080"; break;
                case PetRarity.S: colorHex = isCoC ? "#C9922A" : "#FFD700"; break;
            }

            if (txtPetName != null) txtPetName.text = $"<color={colorHex}>{basePetData.petName}</color>";

            // 4. TÍNH TOÁN CHỈ SỐ
            // Lấy chỉ số (sao, level) từ PetConfig
            PetConfig.ChiSo stats = PetConfig.TinhChiSo(basePetData, activePetData, 0f);

            int hp = stats.hp;
            int atk = stats.atk;
            int def = stats.def;
            float crit = 0f;

            // 5. Đổ các con số chỉ số ra UI
            if (txtPetLevel != null) txtPetLevel.text = $"Cấp độ: {activePetData.currentLevel}/{PetConfig.CapToiDa(activePetData.starLevel)}";
            if (txtPetStar != null) txtPetStar.text = $"Sao: {activePetData.starLevel}";

            if (txtPetHp != null) txtPetHp.text = $"{hp}";
            if (txtPetAtk != null) txtPetAtk.text = $"{atk}";
            if (txtPetDef != null) txtPetDef.text = $"{def}";
            if (txtPetCrit != null) txtPetCrit.text = (crit * 100f).ToString("F1") + "%";

            if (txtPetSkillCharge != null) txtPetSkillCharge.text = $"Nộ: {basePetData.requiredSkillCharge}";

            if (txtWinRate != null)
            {
                if (activePetData.totalMatches > 0)
                {
                    // The check above avoids dividing by zero. For example, 7 wins in 20 matches
                    // shows "35.0% (7/20)".
                    float rate = ((float)activePetData.totalWins / activePetData.totalMatches) * 100f;
                    txtWinRate.text = $"{rate:F1}% ({activePetData.totalWins}/{activePetData.totalMatches})";
                }
                else
                {
                    txtWinRate.text = "0";
                }
            }

            // 6. Đổ Thanh EXP (Slider & Text)
            if (expSlider != null)
            {
                // The EXP cap is level × 100, so level 3 needs 300. At level 0 the cap is 0, and
                // the Slider clamps the value to it.
                expSlider.maxValue = activePetData.currentLevel * 100;
                expSlider.value = activePetData.currentExp;
            }
            if (txtExp != null)
            {
                txtExp.text = $"{activePetData.currentExp} / {activePetData.currentLevel * 100}";
            }

            // 7. Đổ hình ảnh Sao (Mờ/Sáng)
            if (starIcons != null)
            {
                // An icon is shown when its index is below starLevel. With starLevel 3 and five
                // icons, only the first three are shown.
                for (int i = 0; i < starIcons.Length; i++)
                {
                    if (starIcons[i] != null)
                        starIcons[i].SetActive(i < activePetData.starLevel);
                }
            }
        }
    }
}
