using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Một ô đồ trên giao diện: ô ba lô (InventoryManager.allBackpackSlots), ô trang bị
/// (InventoryManager.equipmentSlots), ô rương (ChestUI, <see cref="laORuong"/>) hoặc ô nồi nấu (CookingUI.potSlots).
///
/// Ô chỉ HIỆN dữ liệu client; mọi thay đổi thật đi qua server:
///  - bấm ô ba lô: chọn ô + mở menu Dùng/Vứt/Tách + bảng thông tin; rê chuột: bảng thông tin nổi.
///  - kéo thả: ba lô↔ba lô (CmdMoveItem), ba lô→ô trang bị (CmdEquipItem), ô trang bị→ba lô (tháo),
///    ba lô↔rương (CatVaoRuong / LayRaBaLo), rương↔rương (SapXepTrongRuong).
///  - ô nồi nấu là chỗ đặt tạm nguyên liệu ở client (CookingUI gom lại khi bấm Nấu); bấm ô nồi là trả về ba lô.
/// </summary>
public class InventorySlot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler,
    IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    /// <summary>Ô đang bị kéo (icon của nó đang bay theo chuột).</summary>
    public static InventorySlot slotBeingDragged;
    static InventorySlot oDangChon;

    [Header("Hiển thị")]
    public Image itemIcon;
    public TextMeshProUGUI amountText;
    [Tooltip("Viền sáng khi ô đang được chọn.")]
    public GameObject khungChon;

    [Header("Dữ liệu (client)")]
    public ItemData currentItem;
    public int amount;
    public string instanceId;
    public InventoryItemData upgradeData;

    [Header("Ô rương")]
    public bool laORuong;
    public int chiSoORuong = -1;

    Transform chaIcon;
    Vector2 viTriIcon;
    int thuTuIcon;
    bool dangRe;

    void Awake()
    {
        VeLai();
        if (khungChon != null) khungChon.SetActive(false);
    }

    void OnDisable()
    {
        if (slotBeingDragged == this) TraIcon();
        if (dangRe) { dangRe = false; if (PlayerUIManager.Instance != null) PlayerUIManager.Instance.ShowItemInfo(null, null, true, this); }
    }

    // ------------------------------------------------------------------ DỮ LIỆU

    /// <summary>Đặt món mới vào ô (xoá chỉ số riêng cũ).</summary>
    public void AddItem(ItemData item, int soLuong)
    {
        currentItem = item;
        amount = soLuong;
        instanceId = null;
        upgradeData = null;
        VeLai();
    }

    /// <summary>Cộng (hoặc trừ, nếu âm) số lượng trong ô.</summary>
    public void AddAmount(int them)
    {
        amount += them;
        VeLai();
    }

    /// <summary>Làm ô trống.</summary>
    public void ClearSlot()
    {
        currentItem = null;
        amount = 0;
        instanceId = null;
        upgradeData = null;
        if (oDangChon == this) SetSelected(false);
        VeLai();
    }

    /// <summary>Chỉ số riêng của món (cấp cường hoá, đá khảm, hạn dùng...).</summary>
    public void SetUpgradeData(InventoryItemData duLieu)
    {
        upgradeData = duLieu;
        VeLai();
    }

    /// <summary>Bật/tắt viền chọn. Mỗi lúc chỉ một ô được chọn.</summary>
    public void SetSelected(bool chon)
    {
        if (chon && oDangChon != null && oDangChon != this) oDangChon.SetSelected(false);
        if (chon) oDangChon = this;
        else if (oDangChon == this) oDangChon = null;
        if (khungChon != null) khungChon.SetActive(chon);
    }

    /// <summary>
    /// "Dùng" món trong ô: ô trang bị thì tháo ra; đồ trang bị thì mặc vào ô hợp loại;
    /// thú cưng thì gọi ra đi theo (bấm lại con đang theo là thu về); đồ ăn của thú cưng thì cho thú đang theo ăn.
    /// </summary>
    public void UseItemAction()
    {
        InventoryManager inv = InventoryManager.Instance;
        PlayerStats stats = PlayerStats.Instance;
        if (currentItem == null || inv == null || stats == null) return;

        int oTrangBi = ChiSoTrangBi();
        if (oTrangBi >= 0) { inv.UnequipSlot(oTrangBi); return; }

        int oBaLo = inv.GetSlotIndex(this);
        if (oBaLo < 0) return;

        if (currentItem.type == ItemData.ItemType.Equipment)
        {
            int oMac = PlayerStats.OTrangBiCua(currentItem.equipType);
            if (oMac < 0) { GameNotice.Show(L.T("Món này không mặc được."), GameNotice.Kind.Warn); return; }
            stats.CmdEquipItem(oBaLo, oMac, currentItem.itemName);
            GameAudioManager.Play("equip", 0.8f, 1f);
            return;
        }

        // Thú cưng: gọi đúng con này (theo GUID của món) ra đi theo; con đang theo thì thu về (PlayerPetManager.CmdActivatePetByGuid).
        if (currentItem.type == ItemData.ItemType.Pet)
        {
            PlayerPetManager pet = stats.GetComponent<PlayerPetManager>();
            if (pet != null) pet.CmdActivatePetByGuid(instanceId);
            return;
        }

        if (currentItem.petExpProvide > 0)
        {
            PlayerPetManager pet = stats.GetComponent<PlayerPetManager>();
            string petDangTheo = pet != null && pet.petSystemData != null ? pet.petSystemData.activePetId : null;
            if (string.IsNullOrEmpty(petDangTheo))
            {
                GameNotice.Show(L.T("Bạn chưa có thú cưng nào đi theo để cho ăn!"), GameNotice.Kind.Warn);
                return;
            }
            pet.CmdFeedPet(petDangTheo, currentItem.itemName);
            return;
        }

        // Bẫy thú: đặt ngay dưới chân (PlayerTrapPlacer).
        if (currentItem.category == ItemData.ItemCategory.Trap_Normal || currentItem.category == ItemData.ItemCategory.Trap_VIP)
        {
            PlayerTrapPlacer bay = stats.GetComponent<PlayerTrapPlacer>();
            if (bay != null) { bay.UseTrapFromInventory(currentItem); return; }
        }

        // Vật nuôi ở nông trại fam: thả vào chuồng fam (PlayerFam → FamFarmManager).
        if (FamFarmManager.Instance != null && FamConfig.IsFamFarmScene(stats.gameObject.scene.name)
            && FamFarmManager.Instance.GetAnimalPrefabForItem(currentItem.itemName) != null)
        {
            PlayerFam fam = stats.GetComponent<PlayerFam>();
            if (fam != null) { fam.CmdReleaseFamAnimal(currentItem); return; }
        }

        // Vật nuôi: thả vào chuồng trại của làng (BarnManager).
        if (BarnManager.Instance != null && BarnManager.Instance.animalMappings.Exists(m => m.animalItem == currentItem))
        {
            BarnManager.Instance.ReleaseAnimalServerRpc(currentItem);
            return;
        }

        // Vé Giảm Tội Ác: bỏ 10 điểm tội ác (PlayerStats.CmdVeGiamToiAc).
        if (currentItem.name == VeSuKien.GIAM_TOI_AC) { stats.CmdVeGiamToiAc(oBaLo, currentItem.itemName); return; }

        // Vé Dịch Chuyển: bay tới map kế tiếp trong VeSuKien.MAP (PlayerStats.CmdVeDichChuyen).
        if (currentItem.name == VeSuKien.DICH_CHUYEN)
        {
            stats.CmdVeDichChuyen(oBaLo, currentItem.itemName, (System.Array.IndexOf(VeSuKien.MAP, stats.gameObject.scene.name) + 1) % VeSuKien.MAP.Length);
            return;
        }

        // Rọ cá: thả xuống nước cạnh bờ (PlayerFishing).
        if (currentItem.category == ItemData.ItemCategory.FishTrap_Normal || currentItem.category == ItemData.ItemCategory.FishTrap_VIP)
        {
            PlayerFishing cau = stats.GetComponent<PlayerFishing>();
            if (cau != null) { cau.BatDauCau(currentItem); return; }
        }

        GameNotice.Show(L.F("{0} không dùng trực tiếp được.", L.Ten(currentItem.itemName)), GameNotice.Kind.Info);
    }

    /// <summary>
    /// Món có lệnh server riêng (đồ sự kiện, thú cưỡi/bóng bay, kẹo/đồ nuôi thú, đồ sưu tầm): gửi (ô, tên, số lượng) tới lệnh đó;
    /// máy đào thì đào ở mốc đang đứng, thẻ pet thì khoe cho mọi người (PlayerDigging).
    /// Trả về false nếu món không có lệnh riêng.
    /// </summary>
    public bool DungLenhRieng()
    {
        PlayerStats stats = PlayerStats.Instance;
        int o = InventoryManager.Instance.GetSlotIndex(this);
        ItemData mon = currentItem;
        string ten = mon.itemName;
        if (stats == null || o < 0) return false;
        // Cả chồng: hỏi dùng bao nhiêu qua hộp số lượng dùng chung (1 món thì gửi luôn); đồ nuôi thú giữ câu "Cho ăn" của hộp.
        void Hoi(System.Action<int> gui, bool choAn = false) => ThuCuoiUI.HoiSoLuong(ten, mon.icon, amount, gui,
            choAn ? null : L.T("Dùng"), choAn ? null : L.F("Dùng bao nhiêu {0}? (đang có {1})", L.Ten(ten), amount));

        if (ThuCuoiChiSo.LaDoDongHanh(mon)) stats.CmdChonThuCuoi(o, ten);
        else if (mon.LaDoNuoiThu()) Hoi(n => stats.CmdDungDoNuoiThu(o, ten, n), true);
        else if (mon.LaSuuTam()) Hoi(n => stats.CmdHocSuuTam(o, ten, n));
        else if (SuKienTetConfig.LaDoTet(mon)) Hoi(n => stats.CmdSkMo(o, ten, n));
        else if (TraoCoConfig.LaPhongBao(mon)) Hoi(n => stats.CmdTcMo(o, ten, n));
        else if (CuaKenhConfig.LaRuong(mon)) Hoi(n => stats.CmdCkMo(o, ten, n));
        else if (CuaKenhConfig.LaKem(mon)) Hoi(n => stats.CmdCkAnKem(o, ten, n));
        else if (GiangSinhConfig.LaTat(mon)) Hoi(n => stats.CmdGsMoTat(o, ten, n));
        else if (GiangSinhConfig.LaTui(mon)) Hoi(n => stats.CmdGsMoTui(o, ten, n));
        else if (GioToConfig.LaRuong(mon)) Hoi(n => stats.CmdGtMo(o, ten, n));
        else if (TrungThuConfig.LaBanh(mon)) Hoi(n => stats.CmdTtAn(o, ten, n));
        else if (HalloweenConfig.LaRuong(mon)) Hoi(n => stats.CmdHwMo(o, ten, n));
        else if (HalloweenConfig.LaBoDo(mon)) stats.CmdHwMac(o, ten);
        else if (HalloweenConfig.LaKeo(mon)) Hoi(n => stats.CmdHwAnKeo(o, ten, n));
        else if (SuKienHoaConfig.SoBiKip(mon.name) >= 0 || SuKienHoaConfig.SoVe(mon.name) > 0) stats.CmdHoaDung(o, ten);
        else if (mon.laMayDao && PlayerDigging.Local != null) PlayerDigging.Local.CmdBatDauDao(PlayerDigging.MaMocGanNhatDangDung());
        else if (mon.LaThePet() && PlayerDigging.Local != null) PlayerDigging.Local.CmdKhoeThe(mon.name);
        else if (mon.laBanDoKhoBau && PlayerDigging.Local != null) PlayerDigging.Local.CmdDungBanDo();
        else return false;
        return true;
    }

    // ------------------------------------------------------------------ BẤM / RÊ

    public void OnPointerClick(PointerEventData e)
    {
        if (slotBeingDragged != null) return;
        InventoryManager inv = InventoryManager.Instance;

        if (LaONoi())
        {
            // Ô nồi: bấm là trả nguyên liệu về ba lô.
            if (currentItem != null && amount > 0 && inv != null && inv.AddItemToInventory(currentItem, amount)) ClearSlot();
            return;
        }

        if (currentItem == null || amount <= 0)
        {
            if (inv != null && inv.SelectedSlot == this) inv.HideActionMenu();
            SetSelected(false);
            return;
        }

        GameAudioManager.Play("click", 0.6f, 1f);
        if (PlayerUIManager.Instance != null) PlayerUIManager.Instance.ShowItemInfo(currentItem, upgradeData, false, this);
        if (laORuong || inv == null) return;

        SetSelected(true);
        inv.ShowActionMenu(this);
    }

    public void OnPointerEnter(PointerEventData e)
    {
        if (currentItem == null || slotBeingDragged != null || PlayerUIManager.Instance == null) return;
        dangRe = true;
        PlayerUIManager.Instance.ShowItemInfo(currentItem, upgradeData, true, this);
    }

    public void OnPointerExit(PointerEventData e)
    {
        if (!dangRe) return;
        dangRe = false;
        if (PlayerUIManager.Instance != null) PlayerUIManager.Instance.ShowItemInfo(null, null, true, this);
    }

    // ------------------------------------------------------------------ KÉO THẢ

    public void OnBeginDrag(PointerEventData e)
    {
        if (currentItem == null || amount <= 0 || itemIcon == null) return;
        slotBeingDragged = this;
        OnPointerExit(e);

        // Icon rời ô, bay trên cùng canvas theo con trỏ.
        chaIcon = itemIcon.transform.parent;
        thuTuIcon = itemIcon.transform.GetSiblingIndex();
        viTriIcon = ((RectTransform)itemIcon.transform).anchoredPosition;
        Canvas c = GetComponentInParent<Canvas>();
        if (c != null) itemIcon.transform.SetParent(c.rootCanvas.transform, true);
        itemIcon.transform.SetAsLastSibling();
        itemIcon.raycastTarget = false;
        itemIcon.transform.position = e.position;
    }

    public void OnDrag(PointerEventData e)
    {
        if (slotBeingDragged == this && itemIcon != null) itemIcon.transform.position = e.position;
    }

    public void OnEndDrag(PointerEventData e)
    {
        if (slotBeingDragged == this) TraIcon();
    }

    public void OnDrop(PointerEventData e)
    {
        InventorySlot nguon = slotBeingDragged;
        if (nguon == null || nguon == this || nguon.currentItem == null) return;
        InventoryManager inv = InventoryManager.Instance;
        PlayerStats stats = PlayerStats.Instance;
        ChestUI ruong = ChestUI.Instance;
        if (inv == null) return;

        int tuBaLo = inv.GetSlotIndex(nguon), denBaLo = inv.GetSlotIndex(this);
        int tuTrangBi = nguon.ChiSoTrangBi(), denTrangBi = ChiSoTrangBi();
        string ten = nguon.currentItem.itemName;

        if (nguon.LaONoi() || LaONoi())
        {
            KeoQuaNoi(nguon, inv);
            return;
        }

        if (nguon.laORuong && laORuong) { if (ruong != null) ruong.SapXepTrongRuong(nguon.chiSoORuong, chiSoORuong); }
        else if (nguon.laORuong && denBaLo >= 0) { if (ruong != null) ruong.LayRaBaLo(nguon.chiSoORuong, nguon.amount); }
        else if (tuBaLo >= 0 && laORuong) { if (ruong != null) ruong.CatVaoRuong(tuBaLo, nguon.amount); }
        else if (tuBaLo >= 0 && denBaLo >= 0) { if (stats != null) stats.CmdMoveItem(tuBaLo, denBaLo, ten); }
        else if (tuBaLo >= 0 && denTrangBi >= 0)
        {
            if (stats == null) return;
            if (nguon.currentItem.type != ItemData.ItemType.Equipment || PlayerStats.OTrangBiCua(nguon.currentItem.equipType) != denTrangBi)
            {
                GameNotice.Show(L.F("'{0}' không mặc vào ô này được!", L.Ten(ten)), GameNotice.Kind.Warn);
                return;
            }
            stats.CmdEquipItem(tuBaLo, denTrangBi, ten);
            GameAudioManager.Play("equip", 0.8f, 1f);
        }
        else if (tuTrangBi >= 0 && denBaLo >= 0) inv.UnequipSlot(tuTrangBi);
    }

    // Nồi nấu là chỗ đặt tạm ở client: ba lô → nồi, nồi → ba lô, nồi ↔ nồi.
    void KeoQuaNoi(InventorySlot nguon, InventoryManager inv)
    {
        if (nguon.laORuong || laORuong || nguon.ChiSoTrangBi() >= 0 || ChiSoTrangBi() >= 0) return;
        if (!LaONoi())
        {
            if (inv.AddItemToInventory(nguon.currentItem, nguon.amount)) nguon.ClearSlot();
            return;
        }
        if (currentItem == null)
        {
            AddItem(nguon.currentItem, nguon.amount);
            nguon.ClearSlot();
        }
        else if (currentItem == nguon.currentItem && string.IsNullOrEmpty(nguon.instanceId))
        {
            AddAmount(nguon.amount);
            nguon.ClearSlot();
        }
        else if (nguon.LaONoi())
        {
            ItemData mon = currentItem; int so = amount;
            AddItem(nguon.currentItem, nguon.amount);
            nguon.AddItem(mon, so);
        }
    }

    void TraIcon()
    {
        slotBeingDragged = null;
        if (itemIcon == null) return;
        if (chaIcon != null && itemIcon.transform.parent != chaIcon)
        {
            itemIcon.transform.SetParent(chaIcon, false);
            itemIcon.transform.SetSiblingIndex(thuTuIcon);
            ((RectTransform)itemIcon.transform).anchoredPosition = viTriIcon;
        }
        itemIcon.raycastTarget = true;
    }

    // ------------------------------------------------------------------ TIỆN ÍCH

    int ChiSoTrangBi()
    {
        InventoryManager inv = InventoryManager.Instance;
        if (inv == null || inv.equipmentSlots == null) return -1;
        for (int i = 0; i < inv.equipmentSlots.Length; i++)
            if (inv.equipmentSlots[i] == this) return i;
        return -1;
    }

    bool LaONoi()
    {
        return CookingUI.Instance != null && CookingUI.Instance.IsPotSlot(this);
    }

    void VeLai()
    {
        bool co = currentItem != null && amount > 0;
        if (itemIcon != null)
        {
            itemIcon.sprite = co ? currentItem.icon : null;
            itemIcon.enabled = co;
        }
        if (amountText != null) amountText.text = co && amount > 1 ? amount.ToString() : "";
        AnhChayO.CapNhat(this, co ? currentItem : null);
    }
}
