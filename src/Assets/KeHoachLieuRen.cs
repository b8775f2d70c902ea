/*
 * Runs an equipment-upgrade NPC: random chat bubbles, a panel that opens when the NPC is clicked
 * in range, a readout of the selected equipment slot's level, stats, cost and success rates, and
 * the hand-off of an upgrade request to PlayerStats. Before the panel shows, RecoverMissingUI
 * fills any unset UI references by GameObject name and rewires the button listeners; UpdateUI then
 * redraws from InventoryManager.equipmentSlots. Costs and rates come from this NPC's UpgradeConfig
 * or, when it is incomplete, from another NPC chosen by FindConfigProvider. An upgrade click goes
 * through TheRenChonUI.HoiNeuCo, then GuiLenMayChu locks the buttons and calls
 * CmdUpgradeEquipment, and OnUpgradeResult redraws and shows the returned message.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public class NPC_UpgradeEquipment : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and again in OpenPanel. With several NPCs in the scene it points at the last
    /// one woken, or the one opened most recently.
    /// </summary>
    public static NPC_UpgradeEquipment Instance;
    
    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;
    
    [Header("Nội dung hội thoại")]
    public string[] chatLines;
    /// <summary>
    /// Shown once when the player clicks the NPC in range, before the random chat resumes.
    /// </summary>
    public string[] welcomeLines;
    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;
    public float displayDuration = 3f;
    /// <summary>
    /// Handle to the running chat coroutine, kept so OnMouseDown can stop it before starting a new
    /// one and avoid two loops toggling the same bubble.
    /// </summary>
    private Coroutine chatCoroutine;

    [Header("===== CẤU HÌNH ĐẬP ĐỒ =====")]
    [Tooltip("Nguyên liệu chính. Kéo thả ItemData (ví dụ: Đá Cường Hóa). Để trống nếu không cần.")]
    public ItemData requiredMaterialItem;
    
    [Tooltip("Toàn bộ thông số tỷ lệ và chi phí. Bạn cần điền vào đây.")]
    public UpgradeConfig upgradeConfig = new UpgradeConfig
    {
        requiredMaterialName = "",
        coinCost       = new int[] { 1000, 5000, 15000, 50000, 200000 },
        materialAmount = new int[] { 3, 8, 20, 50, 150 },
        diamondCost    = new int[] { 5, 15, 35, 80, 200 },
        baseSuccessRate = new float[] { 70f, 50f, 30f, 15f, 5f },
        diamondBonusRate = 20f,

        tangKhiThanhCong = new Vector2(0.10f, 0.20f),
        giamKhiThatBai   = new Vector2(0.04f, 0.10f),
        sanGoc  = 0.85f,
        buocSan = 0.15f
    };

    [Tooltip("Nguyên liệu PHỤ - muốn cần bao nhiêu loại thì tăng Size lên bấy nhiêu.\nNgười chơi phải có ĐỦ TẤT CẢ các loại (kể cả nguyên liệu chính ở trên).\nMỗi loại tốn đúng số lượng theo cấp trong bảng Material Amount.")]
    public ItemData[] extraMaterialItems;

    [Header("===== GIAO DIỆN NPC =====")]
    [Tooltip("Panel UI đập đồ (bật/tắt khi tiếp cận NPC)")]
    public GameObject upgradePanel;
    [Tooltip("Text hiển thị TÊN đồ đang chọn + cấp độ. Ví dụ: \"Cánh Thiên Thần  [2/5]\".\n" +
             "Chỉ số nằm ở 5 ô riêng bên dưới.")]
    public TextMeshProUGUI txtItemInfo;

    [Header("--- 5 ô chỉ số (mỗi chỉ số một ô riêng) ---")]
    [Tooltip("Máu tối đa cộng thêm (số tuyệt đối). Ví dụ: +50")]
    public TextMeshProUGUI txtChiSoMau;
    [Tooltip("% Máu tối đa. Giá trị 0.46 hiện thành +46")]
    public TextMeshProUGUI txtChiSoMauPhanTram;
    [Tooltip("% Máu hồi mỗi giờ. Giá trị 0.143 hiện thành +14.3")]
    public TextMeshProUGUI txtChiSoHoiMau;
    [Tooltip("% Kinh nghiệm. Giá trị 0.2 hiện thành +20")]
    public TextMeshProUGUI txtChiSoExp;
    [Tooltip("% Giá bán nông sản. Giá trị 0.39 hiện thành +39")]
    public TextMeshProUGUI txtChiSoGiaBan;
    [Tooltip("Text hiển thị chi phí nâng cấp")]
    public TextMeshProUGUI txtCost;
    [Tooltip("Text hiển thị tỷ lệ thành công")]
    public TextMeshProUGUI txtSuccessRate;
    [Tooltip("Text hiển thị kết quả sau khi đập")]
    public TextMeshProUGUI txtResult;
    [Tooltip("Nút nâng cấp dùng Xu + Nguyên liệu")]
    public Button btnUpgrade;
    [Tooltip("Nút nâng cấp dùng Kim cương (tỷ lệ cao hơn)")]
    public Button btnUpgradeDiamond;
    [Tooltip("Nút đóng panel")]
    public Button btnClose;
    [Tooltip("4 nút chọn ô trang bị: Danh Hiệu (0), Cánh (1), Hào Raldavex (2), Trang Phục (3)")]
    public Button[] btnSelectSlots = new Button[5];

    [Tooltip("Tên của 5 nút slot trong Canvas (đúng y tên GameObject trong Hierarchy).\n" +
             "Thứ tự PHẢI khớp ô trang bị: 0 Danh hiệu · 1 Cánh · 2 Hào raldavex · 3 Trang phục · 4 Đặc biệt.")]
    public string[] slotButtonNames = new string[]
    {
        "Btn_DanhHieu", "Btn_Canh", "Btn_HaoRaldavex", "Btn_TrangPhuc", "Btn_DacBiet"
    };

    [Tooltip("Khoảng cách để mở UI (người chơi phải đứng gần hơn khoảng này)")]
    public float interactRange = 2f;


    /// <summary>
    /// -1 means no slot is chosen, and UpdateUI then shows only the prompt text. Any other value is
    /// used as an index into InventoryManager.equipmentSlots.
    /// </summary>
    private int selectedSlotIndex = -1;
    public int SelectedSlotIndex => selectedSlotIndex;

    /// <summary>
    /// Only gates the distance check in Update. It is set in OpenPanel and cleared in ClosePanel.
    /// </summary>
    private bool panelOpen;

    [Header("Nguyên liệu RIÊNG cho từng cấp (đúng 5 phần tử: cấp 0→1 … 4→5)")]
    [Tooltip("Có khai ở đây thì server dùng bảng này và BỎ QUA requiredMaterialItem / extraMaterialItems / materialAmount bên dưới.\n\nSinh ra vì ba cấp cuối cần nguyên liệu KHÁC hẳn hai cấp đầu — cỏ 3/4 lá là sản phẩm vịt và thỏ, rẻ và vô hạn, không thể làm rào cản cho cấp 5.")]
    public BoNguyenLieu[] nguyenLieuTheoCap = new BoNguyenLieu[5];

    /// <summary>
    /// Fallback button names, used when slotButtonNames is shorter or has a blank entry. Its length
    /// also sets the minimum size of btnSelectSlots.
    /// </summary>
    private static readonly string[] TEN_NUT_MAC_DINH = new string[]
    {
        "Btn_DanhHieu", "Btn_Canh", "Btn_HaoRaldavex", "Btn_TrangPhuc", "Btn_DacBiet"
    };

    /// <summary>
    /// Bắn khi người chơi chọn một ô trang bị trong panel.
    /// </summary>
    public static event Action<int> KhiChonO;

    /// <summary>
    /// Returns an empty string for an index beyond both arrays. For example, with both arrays of
    /// length 5, index 5 gives "", and RecoverMissingUI skips both the lookup and the warning for
    /// it.
    /// </summary>
    private string TenNutSlot(int i)
    {
        // Mảng trong Inspector thiếu hoặc để trống thì rơi về tên mặc định
        if (slotButtonNames != null && i < slotButtonNames.Length && !string.IsNullOrEmpty(slotButtonNames[i]))
        {
            return slotButtonNames[i];
        }

        if (i >= TEN_NUT_MAC_DINH.Length)
        {
            return "";
        }

        return TEN_NUT_MAC_DINH[i];
    }

    /// <summary>
    /// Material RIÊNG cho từng cấp. Không khai (danh sách rỗng) thì coi như chưa dùng
    /// tính năng này và dùng cặp requiredMaterialItem / extraMaterialItems như trước.
    /// </summary>
    public bool CoBangTheoCap()
    {
        // A null or zero-length table counts as not configured.
        if (nguyenLieuTheoCap == null || nguyenLieuTheoCap.Length == 0)
        {
            return false;
        }

        // A table whose entries are all null or empty also counts as not configured, so an array
        // of 5 empty entries keeps the fallback path.
        foreach (BoNguyenLieu b in nguyenLieuTheoCap)
        {
            if (b != null && b.ds != null && b.ds.Count > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Các NGUYÊN LIỆU cho một cấp, dạng VẬT PHẨM.
    ///
    /// Nguồn là bảng RIÊNG CỦA TỪNG CẤP (nguyenLieuTheoCap) nếu đã khai, KHÔNG thì rơi về
    /// requiredMaterialItem + extraMaterialItems + materialAmount như trước:
    ///  - mỗi món tốn đúng số lượng theo cấp
    ///  - để trống hoặc số < 1 thì bỏ qua
    ///  - gộp món trùng nhau lại
    /// </summary>
    public System.Collections.Generic.List<DongNguyenLieu> NguyenLieuCuaCap(int cap)
    {
        System.Collections.Generic.List<DongNguyenLieu> ketQua = new System.Collections.Generic.List<DongNguyenLieu>();

        // Có bảng riêng cho từng cấp thì dùng nó trước — cặp cũ trong Inspector bỏ qua hoàn toàn.
        if (CoBangTheoCap())
        {
            // Out-of-range levels yield an empty list instead of throwing.
            if (cap < 0 || cap >= nguyenLieuTheoCap.Length)
            {
                return ketQua;
            }

            BoNguyenLieu bo = nguyenLieuTheoCap[cap];
            if (bo == null || bo.ds == null)
            {
                return ketQua;
            }

            // Rows with no item or a count below 1 are dropped, even though the Inspector clamps
            // the count to at least 1.
            foreach (DongNguyenLieu dong in bo.ds)
            {
                if (dong != null && dong.vatPham != null && dong.soLuong > 0)
                {
                    ketQua.Add(dong);
                }
            }

            return ketQua;
        }

        // Fallback path: every material, main and extra alike, costs the same per-level count from
        // materialAmount. For example, level 1 with the default table gives 8 of each.
        int soLuong = upgradeConfig.materialAmount != null && cap < upgradeConfig.materialAmount.Length
            ? upgradeConfig.materialAmount[cap]
            : 0;

        // A zero or missing count means this level needs no materials, even when items are
        // assigned.
        if (soLuong <= 0)
        {
            return ketQua;
        }

        if (requiredMaterialItem != null)
        {
            ketQua.Add(new DongNguyenLieu { vatPham = requiredMaterialItem, soLuong = soLuong });
        }

        if (extraMaterialItems != null)
        {
            foreach (ItemData item in extraMaterialItems)
            {
                if (item == null)
                {
                    continue;
                }

                // Duplicates are matched by ItemData reference. For example, main item A with
                // extras [B, A, null] at level 1 gives [A×8, B×8].
                bool trung = false;
                foreach (DongNguyenLieu da in ketQua)
                {
                    if (da.vatPham == item)
                    {
                        trung = true;
                        break;
                    }
                }

                if (!trung)
                {
                    ketQua.Add(new DongNguyenLieu { vatPham = item, soLuong = soLuong });
                }
            }
        }

        return ketQua;
    }

    /// <summary>Giữ lại để code cũ còn gọi được - lấy tên nguyên liệu ĐẦU TIÊN.</summary>
    public string GetRequiredMaterialName()
    {
        // Prefers the assigned item and falls back to the name GuiLenMayChu last stored in
        // upgradeConfig, which may be an empty string.
        if (requiredMaterialItem != null)
        {
            return NameOf(requiredMaterialItem);
        }

        return upgradeConfig.requiredMaterialName;
    }

    private static string NameOf(ItemData item)
    {
        if (item == null)
        {
            return "";
        }
        // An item with no display name is identified by its asset name.
        if (string.IsNullOrEmpty(item.itemName))
        {
            return item.name;
        }
        return item.itemName;
    }

    /// <summary>Tên TẤT CẢ nguyên liệu cần (đã loại trùng) - dùng khi đối chiếu tồn kho.</summary>
    public List<string> GetAllRequiredMaterialNames()
    {
        // Built from the main material and extraMaterialItems only. The per-level table is not
        // consulted here.
        var names = new List<string>();
            
        string mainName = GetRequiredMaterialName();
        if (!string.IsNullOrEmpty(mainName))
        {
            names.Add(mainName);
        }

        if (extraMaterialItems != null)
        {
            foreach (var item in extraMaterialItems)
            {
                string n = NameOf(item);
                if (!string.IsNullOrEmpty(n))
                {
                    bool duplicate = false;
                    foreach (var existing in names)
                    {
                        // Duplicates are matched by name ignoring case, so "Stone" and "stone"
                        // count once. Items with an empty name are skipped.
                        if (string.Equals(existing, n, StringComparison.OrdinalIgnoreCase))
                        { 
                            duplicate = true; break; 
                        }
                    }
                        
                    if (!duplicate)
                    {
                        names.Add(n);
                    }
                }
            }
        }
            
        return names;
    }

    public bool HasCompleteConfig()
    {
        // Requires at least 5 entries in each of the four arrays, one per level 0 to 4, which
        // makes the unchecked index by currentLevel in UpdateUI and TiLeHienTai stay in range.
        // Extra entries are ignored.
        return upgradeConfig.coinCost != null && upgradeConfig.coinCost.Length >= 5 &&
               upgradeConfig.materialAmount != null && upgradeConfig.materialAmount.Length >= 5 &&
               upgradeConfig.diamondCost != null && upgradeConfig.diamondCost.Length >= 5 &&
               upgradeConfig.baseSuccessRate != null && upgradeConfig.baseSuccessRate.Length >= 5;
    }

    /// <summary>
    /// Hiện chỉ số của món trang bị trong ô đang chọn lên 5 ô chỉ số.
    /// </summary>
    private void HienChiSo(InventorySlot slot)
    {
        // An empty slot shows zero in all five stat boxes.
        if (slot == null || slot.currentItem == null)
        {
            XoaChiSo();
            return;
        }

        ItemData item = slot.currentItem;
        InventoryItemData d = slot.upgradeData;

        // With useRandomStatsOnly set, the item's base bonuses are left out and only the rolled
        // values count.
        bool raw = d != null && d.useRandomStatsOnly;

        // Each stat is base plus rolled, then gem, then multiplied by the upgrade factor. For
        // example, a 0.40 health percent plus a 0.06 roll with no gem and a factor of 1.15 gives
        // 0.529, which shows as +52.9.
        float mau = (raw ? 0f : item.bonusMaxHealth) + (d != null ? d.randMaxHealth : 0f);
        float mauPT = (raw ? 0f : item.bonusHealthPercent) + (d != null ? d.randHealthPercent : 0f);
        float hoiMau = (raw ? 0f : item.healthRegenPercent) + (d != null ? d.randHealthRegenPercent : 0f);
        float exp = (raw ? 0f : item.bonusExpPercent) + (d != null ? d.randExpPercent : 0f);
        float giaBan = (raw ? 0f : item.bonusSellPricePercent) + (d != null ? d.randSellPricePercent : 0f);

        // Cộng chỉ số của đá khảm
        DaKham.CongChiSoDa(d, ref mau, ref mauPT, ref hoiMau, ref exp, ref giaBan);

        // Nhân hệ số cường hóa SAU khi cộng xong
        mau     *= d != null ? d.heSoMaxHealth    : 1f;
        // A missing upgradeData leaves each factor at 1, so the sum is shown unchanged.
        mauPT   *= d != null ? d.heSoHealthPercent : 1f;
        hoiMau  *= d != null ? d.heSoHealthRegen   : 1f;
        exp     *= d != null ? d.heSoExpPercent    : 1f;
        giaBan  *= d != null ? d.heSoSellPrice     : 1f;

        Ghi(txtChiSoMau, mau, false);
        // Percent stats are stored as fractions and scaled by 100 here, because Ghi expects values
        // already in percent.
        Ghi(txtChiSoMauPhanTram, mauPT * 100f, true);
        Ghi(txtChiSoHoiMau, hoiMau * 100f, true);
        Ghi(txtChiSoExp, exp * 100f, true);
        Ghi(txtChiSoGiaBan, giaBan * 100f, true);
    }

    private void XoaChiSo()
    {
        // Writes zero through Ghi so empty boxes show "0" rather than keep stale numbers.
        Ghi(txtChiSoMau, 0, false);
        Ghi(txtChiSoMauPhanTram, 0, true);
        Ghi(txtChiSoHoiMau, 0, true);
        Ghi(txtChiSoExp, 0, true);
        Ghi(txtChiSoGiaBan, 0, true);
    }

    /// <summary>
    /// Ghi thẳng GIÁ TRỊ CHỈ SỐ vào một ô — không còn tên đi kèm.
    /// Giá trị không dương hiện "0", còn lại có dấu "+" phía trước.
    ///
    /// Giá trị phần trăm được truyền vào đã nhân 100; coPhanLe cho phép hiện một chữ số thập phân.
    /// </summary>
    private static void Ghi(TextMeshProUGUI o, float giaTri, bool coPhanLe)
    {
        // Unassigned boxes are skipped, so any of the five may stay null.
        if (o == null) return;

        // Zero, negative and near-zero values all show as "0" without a sign.
        if (giaTri <= 0.0001f)
        {
            o.text = "0";
            return;
        }

        // The value is rounded to one decimal and then trimmed when it is whole. With coPhanLe,
        // 14.3 gives "+14.3" and 46.0 gives "+46"; without it, 14.3 gives "+14".
        float lam = Mathf.Round(giaTri * 10f) / 10f; // làm tròn 1 chữ số
        bool nguyen = Mathf.Approximately(lam, Mathf.Round(lam));
        o.text = (coPhanLe && !nguyen) ? $"+{lam:F1}" : $"+{lam:F0}";
    }

    /// <summary>
    /// Tìm NPC có bảng nâng cấp đầy đủ — ưu tiên NPC có cả tên nguyên liệu chính.
    /// </summary>
    public static NPC_UpgradeEquipment FindConfigProvider()
    {
        // Includes inactive NPCs, so a disabled NPC can still lend its table.
        NPC_UpgradeEquipment[] tatCa = FindObjectsByType<NPC_UpgradeEquipment>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        // Four passes in order of preference: Instance with a complete table and a material name,
        // any NPC with both, Instance with a complete table only, then any NPC with a complete
        // table. Null means no NPC has a complete table.
        if (Instance != null && Instance.HasCompleteConfig() && !string.IsNullOrEmpty(Instance.GetRequiredMaterialName()))
        {
            return Instance;
        }

        foreach (NPC_UpgradeEquipment npc in tatCa)
        {
            if (npc != null && npc.HasCompleteConfig() && !string.IsNullOrEmpty(npc.GetRequiredMaterialName()))
            {
                return npc;
            }
        }

        if (Instance != null && Instance.HasCompleteConfig())
        {
            return Instance;
        }

        foreach (NPC_UpgradeEquipment npc in tatCa)
        {
            if (npc != null && npc.HasCompleteConfig())
            {
                return npc;
            }
        }

        return null;
    }

    private void Awake()
    {
        Instance = this;
    }



    private void Start()
    {
        // The first chat starts hidden and waits, because startWithDisplay is false.
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));

        // Runs before the panel is hidden so the panel reference can be found first, including in
        // other loaded scenes.
        RecoverMissingUI();

        if (upgradePanel != null)
        {
            upgradePanel.SetActive(false);
        }
    }

    private bool NeedsUIRecovery()
    {
        // Only these eight references trigger the name search. The five stat boxes are not tested,
        // so they are searched only when one of these eight is missing.
        return upgradePanel == null ||
               txtItemInfo == null ||
               txtCost == null ||
               txtSuccessRate == null ||
               txtResult == null ||
               btnUpgrade == null ||
               btnUpgradeDiamond == null ||
               btnClose == null;
    }

    private static void AssignText(Transform t, ref TextMeshProUGUI field)
    {
        // A reference already set in the Inspector is never overwritten.
        if (field != null)
        {
            return;
        }
        TextMeshProUGUI textComp = t.GetComponent<TextMeshProUGUI>();
        // Accepts a text on the named object or on any child, including inactive ones, so a
        // button-like wrapper with a child label still matches.
        if (textComp == null) textComp = t.GetComponentInChildren<TextMeshProUGUI>(true);
        if (textComp != null) field = textComp;
    }

    private static void AssignButton(Transform t, ref Button field)
    {
        if (field != null)
        {
            return;
        }
        // Same rule as AssignText: keep an existing reference, otherwise take the component from
        // the named object or its first matching child.
        Button btnComp = t.GetComponent<Button>();
        if (btnComp == null) btnComp = t.GetComponentInChildren<Button>(true);
        if (btnComp != null) field = btnComp;
    }

    /// <summary>
    /// Dò UI của NPC_UpgradeEquipment trong TẤT CẢ Scene đang mở (kể cả scene Additive).
    ///
    /// Panel nâng cấp có thể nằm ở scene khác với NPC nên liên kết Inspector dễ bị null.
    /// Hàm này chỉ gán vào ô CHƯA CÓ, rồi gắn lại sự kiện cho các nút.
    /// </summary>
    private void RecoverMissingUI()
    {
        if (NeedsUIRecovery())
        {
            Debug.Log("[NPC_UpgradeEquipment] Bi mat lien ket UI do khac Scene, dang tu dong buoc lai...");
            
            // Tìm trong toàn bộ Scene đang được load
            Canvas[] canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            // FindObjectsOfTypeAll also returns inactive canvases and assets. Only canvases that
            // belong to a scene are walked.
            foreach (var canvas in canvases)
            {
                if (canvas.gameObject.scene.name == null) continue; // Bỏ qua Prefab/Asset

                Transform[] allChildren = canvas.GetComponentsInChildren<Transform>(true);
                // Names must match exactly. When several canvases contain the same name, the first
                // one found fills the field and later matches are ignored.
                foreach (Transform t in allChildren)
                {
                    if (t.name == "Panel_NangCap")
                    {
                        if (upgradePanel == null) upgradePanel = t.gameObject;
                    }
                    else if (t.name == "Text_NangCap_ThongTin")
                    {
                        AssignText(t, ref txtItemInfo);
                    }
                    else if (t.name == "Text_ChiPhi")
                    {
                        AssignText(t, ref txtCost);
                    }
                    else if (t.name == "Text_tile")
                    {
                        AssignText(t, ref txtSuccessRate);
                    }
                    else if (t.name == "Text_NangCap_KetQua")
                    {
                        AssignText(t, ref txtResult);
                    }
                    else if (t.name == "Text_ChiSo_Mau")
                    {
                        AssignText(t, ref txtChiSoMau);
                    }
                    else if (t.name == "Text_ChiSo_MauPT")
                    {
                        AssignText(t, ref txtChiSoMauPhanTram);
                    }
                    else if (t.name == "Text_ChiSo_HoiMau")
                    {
                        AssignText(t, ref txtChiSoHoiMau);
                    }
                    else if (t.name == "Text_ChiSo_Exp")
                    {
                        AssignText(t, ref txtChiSoExp);
                    }
                    else if (t.name == "Text_ChiSo_GiaBan")
                    {
                        AssignText(t, ref txtChiSoGiaBan);
                    }
                    else if (t.name == "Button_Xu")
                    {
                        AssignButton(t, ref btnUpgrade);
                    }
                    else if (t.name == "Button_Kc")
                    {
                        AssignButton(t, ref btnUpgradeDiamond);
                    }
                    else if (t.name == "Button_dong")
                    {
                        AssignButton(t, ref btnClose);
                    }
                }
            }
        }
        // Ghi log nếu vẫn thất bại
        if (txtItemInfo == null) Debug.LogWarning("[NPC_UpgradeEquipment] Chua tim thay 'Text_NangCap_ThongTin' (co component TextMeshPro)!");
        if (txtCost == null) Debug.LogWarning("[NPC_UpgradeEquipment] Chua tim thay 'Text_ChiPhi'!");
        if (txtSuccessRate == null) Debug.LogWarning("[NPC_UpgradeEquipment] Chua tim thay 'Text_tile'!");
        if (txtResult == null) Debug.LogWarning("[NPC_UpgradeEquipment] Chua tim thay 'Text_NangCap_KetQua'!");

        if (upgradePanel != null)
        {
            // Gán sự kiện UI
            if (btnUpgrade != null) { btnUpgrade.onClick.RemoveAllListeners(); btnUpgrade.onClick.AddListener(() => RequestUpgrade(false)); }
            if (btnUpgradeDiamond != null) { btnUpgradeDiamond.onClick.RemoveAllListeners(); btnUpgradeDiamond.onClick.AddListener(() => RequestUpgrade(true)); }
            if (btnClose != null) { btnClose.onClick.RemoveAllListeners(); btnClose.onClick.AddListener(ClosePanel); }

            // Bảo đảm mảng nút chọn ô đủ dài cho mọi tên mặc định
            if (btnSelectSlots == null || btnSelectSlots.Length < TEN_NUT_MAC_DINH.Length)
            {
                // Existing entries are copied so Inspector assignments survive the resize.
                Button[] moi = new Button[TEN_NUT_MAC_DINH.Length];
                if (btnSelectSlots != null)
                    for (int j = 0; j < btnSelectSlots.Length && j < moi.Length; j++) moi[j] = btnSelectSlots[j];
                btnSelectSlots = moi;
            }

            for (int i = 0; i < btnSelectSlots.Length; i++)
            {
                string soTheoTen = TenNutSlot(i);

                // Kéo đủ vào mảng Inspector → dùng luôn. Thiếu thì DÒ THEO TÊN
                if (btnSelectSlots[i] == null && !string.IsNullOrEmpty(soTheoTen))
                {
                    // Tries a direct child path first, then falls back to a search of all
                    // descendants, including inactive ones.
                    Transform found = upgradePanel.transform.Find(soTheoTen);
                    if (found == null)
                    {
                        foreach (Transform t in upgradePanel.GetComponentsInChildren<Transform>(true))
                        {
                            if (t.name == soTheoTen) { found = t; break; }
                        }
                    }
                    // A match without a Button component leaves the entry null and leads to the
                    // warning below.
                    if (found != null) btnSelectSlots[i] = found.GetComponent<Button>();
                }

                if (btnSelectSlots[i] != null)
                {
                    // Copies the loop index so each listener captures its own slot number instead
                    // of the shared loop variable.
                    int slotIdx = i;
                    btnSelectSlots[i].onClick.RemoveAllListeners();
                    btnSelectSlots[i].onClick.AddListener(() => SelectEquipmentSlot(slotIdx));
                }
                else if (!string.IsNullOrEmpty(soTheoTen))
                {
                    Debug.LogWarning($"[NPC_UpgradeEquipment] Khong tim thay nut slot ten '{soTheoTen}' trong '{upgradePanel.name}'. " +
                                     "Kiem tra lai ten GameObject trong UIScene!");
                }
            }
        }
        else
        {
            Debug.LogError("[NPC_UpgradeEquipment] KHONG THE TIM THAY Panel_NangCap o bat ky Scene nao!");
        }
    }



    private void Update()
    {
        if (panelOpen && PlayerStats.Instance != null)
        {
            // Closes once the player walks beyond the open range plus one unit.
            if (Vector3.Distance(transform.position, PlayerStats.Instance.transform.position) > interactRange + 1f)
            {
                ClosePanel();
            }
        }
    }

    /// <summary>
    /// Unity calls this only when the NPC has a Collider that receives mouse clicks.
    /// </summary>
    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return; // Bấm xuyên qua UI — KHÔNG mở panel đập NPC

        if (PlayerStats.Instance != null)
        {
            if (Vector3.Distance(transform.position, PlayerStats.Instance.transform.position) <= interactRange)
            {
                // Stops the idle chat so the welcome line is not hidden by the old loop.
                if (chatCoroutine != null) StopCoroutine(chatCoroutine);
                
                if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
                {
                    string randomWelcome = welcomeLines[UnityEngine.Random.Range(0, welcomeLines.Length)];
                    txtChat.text = randomWelcome;
                    chatBubble.SetActive(true);
                }

                // Restarts chat with startWithDisplay true, so the welcome line stays up for
                // displayDuration before the loop hides it.
                chatCoroutine = StartCoroutine(RoutineRandomChat(true));
                OpenPanel();
            }
            else
            {
                Debug.Log("Hãy lại gần hơn để trò chuyện.");
            }
        }
    }

    public void OpenPanel()
    {
        // Tránh Instance còn trỏ vào NPC cũ
        Instance = this;

        // Vệ sinh và phục hồi UI trước khi bật panel (Auto-Recover)
        RecoverMissingUI();

        // Without a panel, nothing opens and panelOpen stays false.
        if (upgradePanel == null) return;
        panelOpen = true;
        upgradePanel.SetActive(true);
        // Every opening starts with no slot selected, so the panel first shows the prompt.
        selectedSlotIndex = -1;
        UpdateUI();
    }

    public void ClosePanel()
    {
        panelOpen = false;
        // Called before the panel is hidden. The result text is cleared so the next opening does
        // not show an old outcome.
        TheRenChonUI.DongNeuDangMo();
        if (upgradePanel != null)
        {
            upgradePanel.SetActive(false);
        }
        if (txtResult != null)
        {
            txtResult.text = "";
        }
    }

    /// <summary>
    /// Làm mới panel mà giữ nguyên dòng kết quả đang hiện.
    /// </summary>
    public void LamMoi()
    {
        UpdateUI(false);
    }

    public void SelectEquipmentSlot(int slotIndex)
    {
        // The index is not range-checked here. UpdateUI returns without drawing when it is past
        // the end of equipmentSlots, and the previous text stays on screen.
        selectedSlotIndex = slotIndex;
        UpdateUI();

        KhiChonO?.Invoke(slotIndex);
    }

    private void UpdateUI(bool clearResult = true)
    {
        // Callers that pass false, LamMoi and OnUpgradeResult, keep the last result line.
        if (clearResult && txtResult != null) txtResult.text = ""; // Xóa kết quả cũ

        // Không chọn slot nào thì panel chỉ hiện hướng dẫn
        if (selectedSlotIndex < 0 || PlayerStats.Instance == null)
        {
            if (txtItemInfo != null) txtItemInfo.text = "Chọn một ô trang bị để nâng cấp.";
            if (txtCost != null) txtCost.text = "";
            if (txtSuccessRate != null) txtSuccessRate.text = "";
            XoaChiSo();
            if (btnUpgrade != null) btnUpgrade.interactable = false;
            if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = false;
            return;
        }

        InventoryManager im = InventoryManager.Instance;
        // Missing inventory or an index past the slot array leaves the panel as it was.
        if (im == null || im.equipmentSlots == null || selectedSlotIndex >= im.equipmentSlots.Length) return;

        InventorySlot slot = im.equipmentSlots[selectedSlotIndex];
        if (slot == null || slot.currentItem == null)
        {
            if (txtItemInfo != null) txtItemInfo.text = "Ô trang bị này đang trống.";
            XoaChiSo();
            if (btnUpgrade != null) btnUpgrade.interactable = false;
            if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = false;
            return;
        }

        // A slot with no upgradeData counts as level 0.
        int currentLevel = slot.upgradeData != null ? slot.upgradeData.upgradeLevel : 0;

        if (currentLevel >= 5)
        {
            if (txtItemInfo != null) txtItemInfo.text = $"{slot.currentItem.itemName}  [<color=gold>5/5</color>]";
            HienChiSo(slot);
            if (txtCost != null) txtCost.text = "Đã đạt cấp tối đa!";
            if (btnUpgrade != null) btnUpgrade.interactable = false;
            if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = false;
            return;
        }

        // Tên và chỉ số là hai thứ khác nhau — chỉ số có ô riêng, tên giữ ở ô này
        if (txtItemInfo != null) txtItemInfo.text = $"{slot.currentItem.itemName}  [{currentLevel}/5]";
        HienChiSo(slot);

        // Bảng của NPC này chưa đủ thì mượn bảng của NPC khác
        NPC_UpgradeEquipment provider = HasCompleteConfig() ? this : FindConfigProvider();
        if (provider == null)
        {
            if (txtItemInfo != null) txtItemInfo.text = $"{slot.currentItem.itemName}";
            if (txtCost != null) txtCost.text = "<color=red>Chưa cấu hình bảng nâng cấp!</color>";
            if (txtSuccessRate != null) txtSuccessRate.text = "";
            if (btnUpgrade != null) btnUpgrade.interactable = false;
            if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = false;
            return;
        }

        // Copying the struct still shares its arrays, so this reads the provider's values
        // directly. Index currentLevel is 0 to 4 at this point.
        UpgradeConfig conf = provider.upgradeConfig;
        int coinNeed = conf.coinCost[currentLevel];
        int diaNeed = conf.diamondCost[currentLevel];
        // The diamond rate adds diamondBonusRate before DaKham.CongMayMan is applied. At level 2
        // with the defaults, that is 30 for coins and 50 for diamonds.
        float baseRate = DaKham.CongMayMan(PlayerStats.Instance, conf.baseSuccessRate[currentLevel]);
        float diaRate = DaKham.CongMayMan(PlayerStats.Instance, conf.baseSuccessRate[currentLevel] 
                                                        + conf.diamondBonusRate);

        // Toàn bộ nguyên liệu cần cho cấp hiện tại
        List<DongNguyenLieu> extras = provider.NguyenLieuCuaCap(currentLevel);

        if (txtCost != null)
        {
            // N0 adds the current culture's group separators, for example 15000 becomes "15,000"
            // in an English culture.
            string costText = $"Chi phí: {coinNeed:N0} Xu";
            foreach (DongNguyenLieu de in extras)
            {
                string ten = !string.IsNullOrEmpty(de.vatPham.itemName)
                    ? de.vatPham.itemName
                    : de.vatPham.name;
                costText += $"  +  {de.soLuong}x {ten}";
            }
            txtCost.text = costText;
        }
        
        if (txtSuccessRate != null)
        {
            // The 0.# format drops a trailing zero, so 50 shows as "50%" and 33.33 shows as
            // "33.3%".
            txtSuccessRate.text = $"Tỷ lệ: <color=#00FFFF>{baseRate:0.#}%</color>  |  Dùng {diaNeed} Kim Cương: <color=#FF33FF>{diaRate:0.#}%</color>";
        }

        if (btnUpgrade != null) btnUpgrade.interactable = true;
        if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = true;
    }

    // --- Xử lý giao tiếp qua Server ---

    private void RequestUpgrade(bool useDiamond)
    {
        // Nothing is sent until a slot is selected.
        if (selectedSlotIndex < 0) return;
        if (PlayerStats.Instance == null) return;

        // The request goes through TheRenChonUI.HoiNeuCo with the displayed rate. The send itself
        // happens in the callback, which forwards the integer it receives as maTheRen.
        TheRenChonUI.HoiNeuCo(useDiamond, TiLeHienTai(useDiamond), (maThe) =>
        {
            GuiLenMayChu(useDiamond, maThe);
        });
    }

    /// <summary>Tỷ lệ BAO NHIÊU % cho lần đập này — chỉ để hiện đúng cái sẽ xảy ra, không gửi lên đâu.</summary>
    private float TiLeHienTai(bool useDiamond)
    {
        // Mirrors the rate math in UpdateUI but returns 0 when there is no slot, the level is
        // already 5, or no table exists. Level 3 with diamonds gives 15 + 20 = 35 before
        // CongMayMan.
        InventoryManager im = InventoryManager.Instance;
        if (im == null || im.equipmentSlots == null || selectedSlotIndex < 0 ||
            selectedSlotIndex >= im.equipmentSlots.Length) return 0;

        InventorySlot slot = im.equipmentSlots[selectedSlotIndex];
        int cap = slot != null && slot.upgradeData != null ? slot.upgradeData.upgradeLevel : 0;
        if (cap < 0 || cap >= 5) return 0;

        var cfg = HasCompleteConfig() ? this : FindConfigProvider();
        if (cfg == null) return 0;

        float rate = cfg.upgradeConfig.baseSuccessRate[cap];
        if (useDiamond) rate += cfg.upgradeConfig.diamondBonusRate;
        return DaKham.CongMayMan(PlayerStats.Instance, rate);
    }
    
    private void GuiLenMayChu(bool useDiamond, int maTheRen)
    {
        // selectedSlotIndex is read again here, so the slot sent is the one selected when the
        // callback runs.
        if (selectedSlotIndex < 0) return;
        if (PlayerStats.Instance == null) return;

        // Cập nhật text trước khi gửi để người chơi biết yêu cầu đã đi
        if (txtResult != null) txtResult.text = "Đang xử lý...";
        // Both buttons stay disabled until OnUpgradeResult calls UpdateUI, which enables them
        // again unless the item is maxed or no table is found.
        if (btnUpgrade != null) btnUpgrade.interactable = false;
        if (btnUpgradeDiamond != null) btnUpgradeDiamond.interactable = false;

        // Ghi lại tên nguyên liệu chính theo vật phẩm đang gán
        if (requiredMaterialItem != null)
        {
            // Stores the main material's current name on this NPC's own table.
            // GetRequiredMaterialName falls back to this value when no item is assigned.
            upgradeConfig.requiredMaterialName = !string.IsNullOrEmpty(requiredMaterialItem.itemName)
                ? requiredMaterialItem.itemName
                : requiredMaterialItem.name;
        }
        else
        {
            upgradeConfig.requiredMaterialName = "";
        }

        // Bật hiệu ứng rèn với ảnh của món đang chọn
        InventoryManager imAnh = InventoryManager.Instance;
        // Uses the selected item's icon when the slot and item exist, otherwise passes null.
        Sprite anhO = imAnh != null && imAnh.equipmentSlots != null
                      && selectedSlotIndex < imAnh.equipmentSlots.Length
                      && imAnh.equipmentSlots[selectedSlotIndex] != null
                      && imAnh.equipmentSlots[selectedSlotIndex].currentItem != null
            ? imAnh.equipmentSlots[selectedSlotIndex].currentItem.icon
            : null;
        HieuUngRenDo.BatDau(anhO, null);

        PlayerStats.Instance.CmdUpgradeEquipment(selectedSlotIndex, useDiamond, maTheRen);
    }

    /// <summary>Được gọi từ PlayerStats khi Server trả về kết quả.</summary>
    public void OnUpgradeResult(bool success, int newLevel, string message)
    {
        // Redraws without clearing the result, then writes the message with green for success and
        // red for failure. The color stays on txtResult until the next result sets it again.
        UpdateUI(false); // Cập nhật lại thông tin và giữ kết quả mới

        if (txtResult != null)
        {
            txtResult.color = success ? Color.green : Color.red;
            txtResult.text = message;
        }
    }

    /// <summary>
    /// Bong bóng chat ngẫu nhiên: ẩn, chờ một lúc, rồi hiện một câu trong chatLines.
    /// </summary>
    private IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);

            // With chatInterval 8, each hidden wait is a random 3 to 8 seconds.
            float thoiGianCho = UnityEngine.Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(thoiGianCho);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string randomLine = chatLines[UnityEngine.Random.Range(0, chatLines.Length)];
                txtChat.text = randomLine;
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // With no lines or no bubble, the loop yields one frame per cycle, so the 3-second
                // wait still spaces each pass.
                yield return null;
            }
        }
    }

    [Serializable]
    public class DongNguyenLieu
    {
        [Label("Vật phẩm")]
        public ItemData vatPham;

        [Min(1f)]
        [Label("Số lượng")]
        public int soLuong = 1;
    }

    [Serializable]
    public class BoNguyenLieu
    {
        [Label("Ghi chú (chỉ để dễ nhìn)")]
        public string ghiChu = "";

        [Label("Các món cần")]
        public List<DongNguyenLieu> ds = new List<DongNguyenLieu>();
    }

    [Serializable]
    public struct UpgradeConfig
    {
        [HideInInspector]
        public string requiredMaterialName;

        [Header("Chi phí Xu cho từng cấp (Cấp 1→5 = index 0→4)")]
        public int[] coinCost;

        [Header("Số lượng nguyên liệu cho từng cấp")]
        public int[] materialAmount;

        [Header("Số Kim cương tùy chọn (để tăng tỷ lệ) cho từng cấp")]
        public int[] diamondCost;

        [Header("Tỷ lệ thành công cơ bản % (index 0→4 = Cấp 1→5)")]
        [Tooltip("70 = 70%. Cấp 5 nên rất thấp (5-10%).")]
        public float[] baseSuccessRate;

        [Header("Bonus tỷ lệ khi dùng Kim cương (%)")]
        [Tooltip("Thêm bao nhiêu % tỷ lệ khi người chơi chọn dùng kim cương")]
        public float diamondBonusRate;

        [Header("Mỗi lần THÀNH CÔNG, chỉ số nhân thêm (0.1 = +10%)")]
        [Tooltip("X = ít nhất, Y = nhiều nhất. Mỗi chỉ số quay riêng nên hai món cùng loại vẫn khác nhau.\n\nMặc định 0.10–0.20: trung bình +15%/cấp, đủ 5 cấp thì món mạnh gấp ~2 lần.")]
        public Vector2 tangKhiThanhCong;

        [Header("Mỗi lần THẤT BẠI bằng XU, chỉ số nhân giảm (0.1 = −10%)")]
        [Tooltip("CHỈ áp dụng khi nâng bằng Xu. Nâng bằng Kim cương thất bại thì KHÔNG tụt chỉ số — đó là điểm đánh đổi giữa hai đường: xu rẻ nhưng rủi ro, kim cương đắt nhưng an toàn.")]
        public Vector2 giamKhiThatBai;

        [Header("Sàn chặn: chỉ số không bao giờ tụt dưới mức này")]
        [Tooltip("Sàn = Sàn Gốc + Bước Sàn × cấp hiện tại.\n\nMặc định 0.85 + 0.15×cấp:\n  cấp 0 → 0.85 (đồ chưa nâng có thể tụt xuống 85% chỉ số gốc)\n  cấp 1 → 1.00   cấp 2 → 1.15   cấp 3 → 1.30   cấp 4 → 1.45\n\nVÌ SAO CẦN: cấp 5 chỉ có 5% thành công, tức trung bình 19 lần trượt mới được 1 lần trúng. Không có sàn thì cày cấp 5 bằng xu sẽ bào món đồ về gần 0 — đập càng nhiều càng nát. Sàn khiến thất bại chỉ ăn vào phần vừa kiếm được ở cấp hiện tại, không bao giờ nuốt mất thành quả các cấp trước.")]
        public float sanGoc;

        /// <summary>
        /// Paired with sanGoc in the floor formula given in the tooltip above.
        /// </summary>
        public float buocSan;
    }
}
