/*
 * Shows the contents of one player's chest a page at a time, using a single scene-wide instance.
 * MoRuong stores the opener's PlayerChest, shows the panel, opens the backpack beside it and sends
 * CmdMoRuong. The grid is drawn only once NhanDuLieu receives the chest as JSON. Paging and
 * redrawing read the parsed data, while every button and slot action is passed on to the stored
 * PlayerChest. DongRuong hides the panel and drops both the data and the owner.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Bảng rương mở cùng ba lô: chia trang, mở thêm ô, chuyển đồ qua lại giữa rương và
/// ba lô thông qua PlayerChest của người đang mở.
/// </summary>
public class ChestUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; a later ChestUI destroys its own GameObject and leaves this one in place.
    /// </summary>
    public static ChestUI Instance { get; private set; }

    [Header("Bảng")]
    public GameObject chestPanel;
    [Tooltip("Nơi sinh ra các ô rương của trang hiện tại.")]
    public Transform chestGrid;
    [Tooltip("Prefab một ô rương. Phải có component InventorySlot.")]
    public GameObject chestSlotPrefab;

    [Header("Nút")]
    public Button btnDong;
    public Button btnTrangTruoc;
    public Button btnTrangSau;
    public Button btnMoThemO;

    [Header("Chữ")]
    public TextMeshProUGUI txtTrang;
    public TextMeshProUGUI txtSoO;
    public TextMeshProUGUI txtGiaMoO;

    [Header("Cách chia trang")]
    [Tooltip("Bao nhiêu ô một trang. Phải KHỚP với lưới: 6 cột × 5 hàng = 30.\n\nĐặt lớn hơn sức chứa của lưới thì hàng thừa tràn xuống đè lên mấy nút ở đáy bảng.")]
    [Min(1)] public int oMoiTrang = 30;

    /// <summary>
    /// Null whenever the panel is closed, so button and slot requests made then are silently
    /// dropped.
    /// </summary>
    PlayerChest kho;
    /// <summary>
    /// Parsed chest contents; VeLai draws nothing while this is null.
    /// </summary>
    InventorySaveData duLieu;
    int trang;
    readonly List<InventorySlot> oDangVe = new List<InventorySlot>();

    public bool DangMo { get; private set; }

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    void Start()
    {
        // Hides only the visuals and keeps this object active, so the component can still be
        // called while the panel looks closed.
        AnRuot(true);

        Noi(btnDong, DongRuong);
        Noi(btnTrangTruoc, () => DoiTrang(-1));
        Noi(btnTrangSau, () => DoiTrang(1));
        Noi(btnMoThemO, () =>
        {
            // Tiền rút khỏi TÚI nhân vật đang mở rương, nên lệnh phải đi từ CHÍNH rương đó.
            if (kho != null)
                kho.CmdMoThemO();
        });
    }

    static void Noi(Button b, UnityEngine.Events.UnityAction viec)
    {
        if (b == null) return;
        // Clearing first means each button runs only the handler wired here, even if Start runs
        // again or the inspector also set one.
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(viec);
    }

    // ------------------------------------------------------------------ mở và đóng

    public void MoRuong(PlayerChest chuRuong)
    {
        if (chuRuong == null) return;
        // The sound plays only on the closed-to-open change; opening another chest while one is
        // open just swaps the owner and resets to page 0.
        if (!DangMo) GameAudioManager.Play("ui_open");

        kho = chuRuong;
        trang = 0;

        AnRuot(false);
        DangMo = true;

        // Ba lô mở theo để kéo đồ qua lại.
        if (InventoryManager.Instance != null)
            InventoryManager.Instance.OpenInventoryForCooking();

        // Nothing is drawn here; the grid stays empty until NhanDuLieu is called.
        kho.CmdMoRuong();
    }

    public void DongRuong()
    {
        DongRuong(dongCaBaLo: true);
    }

    public void DongRuong(bool dongCaBaLo)
    {
        // Checked before DangMo is cleared, so closing an already closed panel makes no sound.
        if (DangMo) GameAudioManager.Play("ui_close");
        AnRuot(true);
        DangMo = false;
        DonLuoi();

        if (duLieu != null)
        {
            duLieu = null;
        }
        kho = null;

        // Đóng rương thì đóng luôn ba lô đã mở theo.
        if (dongCaBaLo && InventoryManager.Instance != null)
            InventoryManager.Instance.CloseInventory();
    }

    /// <summary>
    /// Chỉ giấu nền và các con, không tắt chính đối tượng này.
    /// </summary>
    void AnRuot(bool an)
    {
        Image nen = GetComponent<Image>();
        if (nen != null) nen.enabled = !an;

        // Bỏ qua ô mẫu nếu nó nằm ngay dưới bảng.
        for (int i = 0; i < transform.childCount; i++)
        {
            GameObject con = transform.GetChild(i).gameObject;
            // The slot template is skipped if it sits directly under the panel, so showing the
            // panel never reveals it.
            if (chestSlotPrefab != null && con == chestSlotPrefab) continue;
            con.SetActive(!an);
        }
    }

    public void NhanDuLieu(string json)
    {
        duLieu = null;
        // Empty or unparsable JSON becomes an empty InventorySaveData, so the panel shows empty
        // unlocked slots instead of failing.
        if (!string.IsNullOrEmpty(json))
        {
            try { duLieu = JsonUtility.FromJson<InventorySaveData>(json); }
            catch { duLieu = null; }
        }
        if (duLieu == null) duLieu = new InventorySaveData();
        if (duLieu.items == null) duLieu.items = new List<InventoryItemData>();

        VeLai();
    }

    // ------------------------------------------------------------------ trang

    int SoTrang()
    {
        if (duLieu == null || oMoiTrang <= 0) return 1;
        // For example, 45 unlocked slots at 30 per page gives ceil(1.5) = 2 pages; 0 unlocked
        // still gives 1 page.
        return Mathf.Max(1, Mathf.CeilToInt((float)duLieu.unlockedSlots / oMoiTrang));
    }

    void DoiTrang(int buoc)
    {
        trang = Mathf.Clamp(trang + buoc, 0, SoTrang() - 1);
        VeLai();
    }

    void VeLai()
    {
        if (duLieu == null || chestGrid == null || chestSlotPrefab == null) return;

        // Newly received data may have fewer pages than the current index, so it is clamped again
        // before drawing.
        trang = Mathf.Clamp(trang, 0, SoTrang() - 1);
        DonLuoi();

        // For example, page 1 with 30 per page and 45 unlocked draws indexes 30 to 44, which is 15
        // slots.
        int dau = trang * oMoiTrang;
        for (int chiSo = dau, cuoi = Mathf.Min(dau + oMoiTrang, duLieu.unlockedSlots); chiSo < cuoi; chiSo++)
        {
            GameObject obj = Instantiate(chestSlotPrefab, chestGrid);
            obj.SetActive(true);
            InventorySlot slot = obj.GetComponent<InventorySlot>();
            // A prefab copy without InventorySlot still stays in the grid but is not tracked or
            // filled.
            if (slot == null) continue;

            slot.laORuong = true;
            slot.chiSoORuong = chiSo;
            oDangVe.Add(slot);

            slot.ClearSlot();
            // The item list can be shorter than unlockedSlots; any index past its end, a null
            // entry, or an amount of zero or less is drawn empty.
            if (chiSo < duLieu.items.Count && duLieu.items[chiSo] != null && duLieu.items[chiSo].amount > 0)
            {
                InventoryItemData muc = duLieu.items[chiSo];
                ItemData def = ItemData.FindItem(muc.itemName);
                // An item name that FindItem cannot resolve leaves the slot empty.
                if (def != null)
                {
                    slot.AddItem(def, muc.amount);
                    if (!string.IsNullOrEmpty(muc.instanceId))
                        slot.instanceId = muc.instanceId;
                    slot.SetUpgradeData(muc);
                }
            }
        }

        // Chữ
        if (txtTrang != null) txtTrang.text = string.Format("Trang {0}/{1}", trang + 1, SoTrang());
        // The first number counts entries in the item list, not only the slots that hold items.
        if (txtSoO != null) txtSoO.text = string.Format("{0} / {1} ô", duLieu.items.Count, duLieu.unlockedSlots);
        if (btnTrangTruoc != null) btnTrangTruoc.interactable = trang > 0;
        if (btnTrangSau != null) btnTrangSau.interactable = trang < SoTrang() - 1;

        // Without an owner, the price text and the unlock button keep whatever state they had
        // before.
        if (txtGiaMoO != null && kho != null)
            txtGiaMoO.text = duLieu.unlockedSlots >= kho.oToiDa
                ? "Đã mở tối đa"
                : string.Format("Mở thêm {0} ô — {1} KC", kho.oMoiLanMo, kho.giaMoKimCuong);
        if (btnMoThemO != null && kho != null) btnMoThemO.interactable = duLieu.unlockedSlots < kho.oToiDa;
    }

    /// <summary>Xóa các ô rương đang vẽ; ô rương đang kéo dở thì bỏ luôn biểu tượng kéo.</summary>
    void DonLuoi()
    {
        oDangVe.Clear();
        if (chestGrid == null) return;

        InventorySlot dangKeo = InventorySlot.slotBeingDragged;
        // The icon of a chest slot being dragged may have been moved out of its slot, so
        // destroying the grid would not remove it; it is destroyed separately and the drag state
        // is cleared.
        if (dangKeo != null && dangKeo.transform.parent == chestGrid)
        {
            if (dangKeo.itemIcon != null && dangKeo.itemIcon.transform.parent != dangKeo.transform)
                Destroy(dangKeo.itemIcon.gameObject);
            InventorySlot.slotBeingDragged = null;
        }

        for (int i = chestGrid.childCount - 1; i >= 0; i--)
            Destroy(chestGrid.GetChild(i).gameObject);
    }

    // ------------------------------------------------------------------ gọi từ slot
    // Lệnh đi qua rương đang mở.

    public void CatVaoRuong(int oBaLo, int soLuong)
    {
        // Each of these only forwards slot indexes and amounts to the open chest's PlayerChest and
        // changes nothing in the panel directly.
        if (kho != null) kho.CmdCatVaoRuong(oBaLo, soLuong);
    }

    public void LayRaBaLo(int oRuong, int soLuong)
    {
        if (kho != null) kho.CmdLayRaBaLo(oRuong, soLuong);
    }

    public void SapXepTrongRuong(int tu, int den)
    {
        if (kho != null) kho.CmdSapXepTrongRuong(tu, den);
    }
}
