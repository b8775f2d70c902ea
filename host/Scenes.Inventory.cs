// The inventory area's part of the hub (SampleScene), as the scene file would hold it: the backpack window (InventoryManager with its
// 100 slots, 5 equipment slots, action menu and split panel), the HUD bars and currency with the skill window's and gift code's buttons,
// the skill window, the chest, mailbox, sell, gift-box and gift-code panels, and the chest, mailbox, smith (NPC_UpgradeEquipment, whose
// panel holds the gem tabs) and gem merger that players click; the player prefab's skill list.
// Panels whose Awake reads their fields are built inactive, then switched on, as Unity sets serialized fields before Awake.
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static void Inventory(string scene)
    {
        // Everything below runs only when the scene being built is First; any other scene returns
        // at once and gets no inventory area.
        if (scene != First) return;
        // The skill list is filled before the skill rows are built from s_Male's SkillManager, so
        // a prefab whose list starts empty still gets one row per skill.
        InventorySkills();
        var canvas = Canvas("InventoryCanvas");

        // The InventoryManager sits on the canvas itself, and each of its fields is set on the
        // following lines after the component is added.
        var inv = canvas.AddComponent<InventoryManager>();
        inv.inventoryWindow = Panel(canvas, "InventoryWindow");
        inv.equipmentPanel = Panel(inv.inventoryWindow, "EquipmentPanel");
        inv.characterPreviewImage = Child(inv.equipmentPanel, "CharacterPreview").AddComponent<Image>();
        // The HUD canvas is separate from the inventory canvas, and the backpack button is placed
        // on it.
        var hudCanvas = Hud("InventoryHUDCanvas");   // the HUD's bag button and bars
        inv.openBackpackBtn = Button(hudCanvas, "BtnBackpack");
        var grid = Child(inv.inventoryWindow, "Grid");
        // The backpack grid gets 100 slots named Slot0 to Slot99 and added in order, so list index
        // i is slot i; the list stores the slots' GameObjects rather than their InventorySlot
        // components.
        for (int i = 0; i < 100; i++) inv.allBackpackSlots.Add(Slot(grid, "Slot" + i).gameObject);
        // The equipment slots are written by index 0 to 4, so equipmentSlots must already be an
        // array with at least 5 entries.
        for (int i = 0; i < 5; i++) inv.equipmentSlots[i] = Slot(inv.equipmentPanel, "EquipSlot" + i);
        inv.expandBagBtn = Button(grid, "BtnExpand");
        inv.sortBtn = Button(inv.inventoryWindow, "BtnSort");
        inv.btnCloseInventory = Button(inv.inventoryWindow, "BtnClose");
        inv.actionMenu = Panel(canvas, "ActionMenu");
        Text(inv.actionMenu, "TxtDaChon");
        inv.btnUse = Button(inv.actionMenu, "BtnUse");
        inv.btnDrop = Button(inv.actionMenu, "BtnDrop");
        inv.btnSplit = Button(inv.actionMenu, "BtnSplit");
        inv.btnCloseAction = Button(inv.actionMenu, "BtnClose");
        inv.splitPanel = Panel(canvas, "SplitPanel");
        inv.splitSlider = Child(inv.splitPanel, "Slider").AddComponent<Slider>();
        inv.txtSplitAmount = Text(inv.splitPanel, "TxtAmount");
        inv.btnSplitOK = Button(inv.splitPanel, "BtnOK");
        inv.btnSplitCancel = Button(inv.splitPanel, "BtnCancel");

        // The HUD child carries both PlayerUIManager and, further down, CurrencyUIManager, so the
        // bars, currency texts and the HUD's buttons share one GameObject.
        var hud = Child(hudCanvas, "HUD");
        var bars = hud.AddComponent<PlayerUIManager>();
        bars.healthSlider = Child(hud, "HealthSlider").AddComponent<Slider>();
        bars.txtHealth = Text(hud, "TxtHealth");
        bars.xpSlider = Child(hud, "XPSlider").AddComponent<Slider>();
        bars.txtXP = Text(hud, "TxtXP");
        bars.txtLevel = Text(hud, "TxtLevel");
        // The skill window is built on the inventory canvas, not the HUD canvas, although the bars
        // that own it live on the HUD.
        bars.skillWindow = Panel(canvas, "SkillWindow");
        bars.txtSkillPoints = Text(bars.skillWindow, "TxtSkillPoints");
        // A row a skill of the player prefab's SkillManager: name, level bar, description, upgrade button; the HUD's button opens the window.
        var skills = s_Male.GetComponent<SkillManager>().skills;
        // The array is sized to the skill count and filled at the same index, so element i always
        // describes skills[i]; with six skills there are six rows.
        bars.skillUIElements = new PlayerUIManager.SkillUIElement[skills.Count];
        for (int i = 0; i < skills.Count; i++)
        {
            // Each row is named after its skill's code, for example Skill_Swiftness, so two skills
            // sharing a code would give two rows with the same name.
            var skillRow = Child(bars.skillWindow, "Skill_" + skills[i].skillName);
            bars.skillUIElements[i] = new PlayerUIManager.SkillUIElement
            {
                skillCode = skills[i].skillName, txtName = Text(skillRow, "TxtName"), skillProgressSlider = Child(skillRow, "LevelBar").AddComponent<Slider>(),
                txtDesc = Text(skillRow, "TxtDesc"), btnUpgrade = Button(skillRow, "BtnUpgrade", "+"),
            };
        }
        // The HUD button's click calls ToggleSkillWindow on the same PlayerUIManager that holds
        // the rows.
        Button(hud, "Btn_KyNang").onClick.AddListener(bars.ToggleSkillWindow);
        var money = hud.AddComponent<CurrencyUIManager>();
        money.txtCoins = Text(hud, "TxtCoins");
        money.txtDiamonds = Text(hud, "TxtDiamonds");

        // ChestUI is added to the panel it controls, so chestPanel points back at the component's
        // own GameObject.
        var chest = Panel(canvas, "ChestPanel").AddComponent<ChestUI>();
        chest.chestPanel = chest.gameObject;
        chest.chestGrid = Child(chest.gameObject, "ChestGrid").transform;
        // The chest slot is a prefab rather than a scene object; adding a RectTransform first
        // turns its Transform into one, so copies can be laid out under chestGrid.
        var chestSlot = PlayerLoopStandIn.CreatePrefab("ChestSlot");
        chestSlot.AddComponent<RectTransform>();
        // SlotParts gives the chest slot the same Icon, Amount and KhungChon children and the same
        // InventorySlot as a backpack slot, but without the background Image that Slot adds.
        SlotParts(chestSlot);
        chest.chestSlotPrefab = chestSlot;
        chest.btnDong = Button(chest.gameObject, "BtnDong");
        chest.btnTrangTruoc = Button(chest.gameObject, "BtnTrangTruoc");
        chest.btnTrangSau = Button(chest.gameObject, "BtnTrangSau");
        chest.btnMoThemO = Button(chest.gameObject, "BtnMoThemO");
        chest.txtTrang = Text(chest.gameObject, "TxtTrang");
        chest.txtSoO = Text(chest.gameObject, "TxtSoO");
        chest.txtGiaMoO = Text(chest.gameObject, "TxtGiaMoO");

        // MailUIManager lives on its own child, while the panel it shows and hides is a separate
        // sibling on the canvas.
        var mail = Child(canvas, "MailUI").AddComponent<MailUIManager>();
        mail.mailPanel = Panel(canvas, "MailPanel");
        mail.mailGrid = Child(mail.mailPanel, "MailGrid").transform;
        var mailSlot = PlayerLoopStandIn.CreatePrefab("MailSlot");
        mailSlot.AddComponent<RectTransform>();
        var ms = mailSlot.AddComponent<MailSlotUI>();
        ms.txtTitle = Text(mailSlot, "TxtTitle");
        // The slot's open button is the slot root itself, so clicking anywhere on a mail row
        // counts as pressing it.
        ms.btnOpen = mailSlot.AddComponent<Button>();
        ms.claimedOverlay = Child(mailSlot, "ClaimedOverlay");
        mail.mailSlotPrefab = mailSlot;
        mail.btnCloseMailbox = Button(mail.mailPanel, "BtnClose");
        var detail = mail.detailPanel = Panel(mail.mailPanel, "DetailPanel");
        mail.txtDetailTitle = Text(detail, "TxtTitle");
        mail.txtDetailContent = Text(detail, "TxtContent");
        mail.detailRewardItemArea = Child(detail, "RewardItem");
        mail.detailRewardIcon = Child(mail.detailRewardItemArea, "Icon").AddComponent<Image>();
        mail.txtDetailRewardName = Text(mail.detailRewardItemArea, "TxtName");
        mail.txtDetailCoins = Text(detail, "TxtCoins");
        mail.txtDetailDiamonds = Text(detail, "TxtDiamonds");
        mail.btnClaimReward = Button(detail, "BtnClaim");
        // The claim button's text is whatever TextMeshProUGUI lies under the button object, or
        // null if the Button helper made none.
        mail.txtClaimButton = mail.btnClaimReward.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        mail.btnCloseDetail = Button(detail, "BtnCloseDetail");
        mail.btnDeleteMail = Button(detail, "BtnDelete");

        // The gift-box popup and its reward-slot prefab are built before the manager, so every
        // field can be set while the manager's GameObject is still inactive.
        var box = Panel(canvas, "GiftBoxPopup");
        var rewardSlot = PlayerLoopStandIn.CreatePrefab("RewardSlot");
        rewardSlot.AddComponent<RectTransform>();
        Child(rewardSlot, "Icon").AddComponent<Image>();
        Text(rewardSlot, "Amount");
        var boxGo = Child(canvas, "GiftBoxUI");
        boxGo.SetActive(false);
        var boxUi = boxGo.AddComponent<GiftBoxUIManager>();
        boxUi.popupPanel = box;
        boxUi.rewardsContainer = Child(box, "Rewards").transform;
        boxUi.rewardPrefab = rewardSlot;
        boxUi.closeButton = Button(box, "BtnClose");
        // The popup is hidden before the manager wakes, so the scene starts without the gift box
        // showing.
        box.SetActive(false);
        boxGo.SetActive(true);

        var shopGo = Child(canvas, "SellShopUI");
        shopGo.SetActive(false);
        var shop = shopGo.AddComponent<ShopUIManager>();
        shop.shopPanel = Panel(canvas, "SellShopPanel");
        shop.itemListParent = Child(shop.shopPanel, "ItemList").transform;
        var row = PlayerLoopStandIn.CreatePrefab("SellRow");
        row.AddComponent<RectTransform>();
        var rowUi = row.AddComponent<ShopItemUIElement>();
        rowUi.icon = Child(row, "Icon").AddComponent<Image>();
        rowUi.txtNameAndAmount = Text(row, "TxtName");
        rowUi.btnSelect = row.AddComponent<Button>();
        // itemPrefab holds the ShopItemUIElement component of the row prefab, not the GameObject,
        // with its icon, text and select button already wired.
        shop.itemPrefab = rowUi;
        shop.btnClose = Button(shop.shopPanel, "BtnClose");
        shop.detailPanel = Panel(shop.shopPanel, "DetailPanel");
        shop.selectedIcon = Child(shop.detailPanel, "Icon").AddComponent<Image>();
        shop.txtSelectedName = Text(shop.detailPanel, "TxtName");
        shop.amountSlider = Child(shop.detailPanel, "Slider").AddComponent<Slider>();
        shop.txtAmount = Text(shop.detailPanel, "TxtAmount");
        shop.txtTotalPrice = Text(shop.detailPanel, "TxtTotalPrice");
        shop.btnSell = Button(shop.detailPanel, "BtnSell");
        shopGo.SetActive(true);

        // Each world object gets a BoxCollider2D at its fixed position so its interaction script
        // has a 2D collider to respond through.
        var chestObj = new GameObject("RuongChua");
        chestObj.transform.position = ChestAt;
        chestObj.AddComponent<BoxCollider2D>();
        chestObj.AddComponent<ChestInteraction>();
        var mailbox = new GameObject("HopThuLang");
        mailbox.transform.position = MailboxAt;
        mailbox.AddComponent<BoxCollider2D>();
        mailbox.AddComponent<MailboxInteraction>();

        // The smith (NPC_UpgradeEquipment) with its upgrade panel; its upgrade config keeps the script's own defaults.
        var smith = new GameObject("NPC_ThoRen");
        smith.transform.position = SmithAt;
        smith.AddComponent<BoxCollider2D>();
        var npc = smith.AddComponent<NPC_UpgradeEquipment>();
        npc.chatBubble = Child(smith, "ChatBubble");
        npc.txtChat = Text(npc.chatBubble, "TxtChat");
        var up = npc.upgradePanel = Panel(canvas, "Panel_NangCap");
        up.SetActive(false);
        npc.txtItemInfo = Text(up, "Text_NangCap_ThongTin");
        npc.txtCost = Text(up, "Text_ChiPhi");
        npc.txtSuccessRate = Text(up, "Text_tile");
        npc.txtResult = Text(up, "Text_NangCap_KetQua");
        npc.btnUpgrade = Button(up, "Button_Xu");
        npc.btnUpgradeDiamond = Button(up, "Button_KimCuong");
        npc.btnClose = Button(up, "Button_Dong");
        string[] slotButtons = { "Btn_DanhHieu", "Btn_Canh", "Btn_HaoRaldavex", "Btn_TrangPhuc", "Btn_DacBiet" };
        // Slot button i is named by slotButtons[i], so the order of the names fixes which
        // equipment slot each button selects; btnSelectSlots must hold at least 5 entries.
        for (int i = 0; i < 5; i++) npc.btnSelectSlots[i] = Button(up, slotButtons[i]);

        // The upgrade panel is the smith's window, KhamDaUI (tabs Nâng Cấp, Khảm Đá, Ghép Đá, Phân Giải): built off and then switched on, as its Awake wires the buttons.
        var kham = up.AddComponent<KhamDaUI>();
        // Four tabs are paired by index, nutTab[i] with noiDungTab[i]; tab 0 gets no fields here,
        // and tabs 1 to 3 are filled below.
        for (int i = 0; i < 4; i++) { kham.nutTab[i] = Button(up, "Tab" + i); kham.noiDungTab[i] = Child(up, "NoiDung" + i); }
        kham.nhomTrangBi = Child(up, "NhomTrangBi");
        var oMau = kham.oMau = Child(up, "OMau");
        oMau.AddComponent<Image>();
        oMau.AddComponent<Button>();
        Child(oMau, "Icon").AddComponent<Image>();
        Text(oMau, "Ten");
        Text(oMau, "SoLuong");
        oMau.SetActive(false);
        GameObject tab = kham.noiDungTab[1];
        kham.khamDanhSach = Child(tab, "DanhSach").transform;
        kham.khamThongTin = Text(tab, "ThongTin");
        kham.khamKetQua = Text(tab, "KetQua");
        kham.khamNutVang = Button(tab, "Btn_KhamVang");
        kham.khamNutKC = Button(tab, "Btn_KhamKC");
        tab = kham.noiDungTab[2];
        kham.ghepDanhSach = Child(tab, "DanhSach").transform;
        kham.ghepThongTin = Text(tab, "ThongTin");
        kham.ghepKetQua = Text(tab, "KetQua");
        kham.ghepNut = Button(tab, "Btn_Ghep");
        tab = kham.noiDungTab[3];
        kham.pgDanhSach = Child(tab, "DanhSach").transform;
        kham.pgThongTin = Text(tab, "ThongTin");
        kham.pgKetQua = Text(tab, "KetQua");
        kham.pgNut = Button(tab, "Btn_PhanGiai");
        Button(tab, "Btn_PhanGiai_TuChon");
        Button(tab, "Btn_PhanGiai_BoChon");
        // Reactivating the panel runs KhamDaUI's Awake with every field above already in place.
        up.SetActive(true);

        // The gem merger (NPC_GemUpgrade) and its panel (GemUpgradeUI: rows built by the script's own default row).
        var gemUi = Child(canvas, "GemUpgradeUI").AddComponent<GemUpgradeUI>();
        gemUi.mainPanel = Panel(canvas, "GemUpgradePanel");
        gemUi.contentParent = Child(gemUi.mainPanel, "Content").transform;
        gemUi.btnClose = Button(gemUi.mainPanel, "BtnClose");
        var gemNpc = new GameObject("NPC_ThoGhepNgoc");
        gemNpc.transform.position = GemNpcAt;
        gemNpc.AddComponent<BoxCollider2D>();
        // NPC_GemUpgrade gets only its chat bubble and text here.
        var ghep = gemNpc.AddComponent<NPC_GemUpgrade>();
        ghep.chatBubble = Child(gemNpc, "ChatBubble");
        ghep.txtChat = Text(ghep.chatBubble, "TxtChat");

        var code = Child(canvas, "GiftcodeUI").AddComponent<GiftcodeUIManager>();
        // Both gift-code panels are children of the manager's own GameObject, unlike the other
        // panels, which are built directly on the canvas.
        code.mainPanel = Panel(code.gameObject, "GiftcodePanel");
        code.codeInputField = Input(code.mainPanel, "InputCode");
        code.confirmButton = Button(code.mainPanel, "BtnConfirm");
        code.closeButton = Button(code.mainPanel, "BtnClose");
        code.popupPanel = Panel(code.gameObject, "GiftcodePopup");
        code.popupTitleText = Text(code.popupPanel, "TxtTitle");
        code.popupMessageText = Text(code.popupPanel, "TxtMessage");
        code.popupCloseButton = Button(code.popupPanel, "BtnClose");
        // Both gift-code panels start hidden, and the only way shown to open them is the HUD
        // button below.
        code.mainPanel.SetActive(false);
        code.popupPanel.SetActive(false);
        // The HUD's gift-code button calls OpenPanel on the manager.
        Button(hud, "Btn_Giftcode").onClick.AddListener(code.OpenPanel);
    }

    // The player prefab's skill list (SkillManager, Inspector): the skills the game's code asks for by name, 5 levels of 5% each, with what each does.
    static void InventorySkills()
    {
        // Both player prefabs get the same list; the male prefab's order also sets the order of
        // the skill rows above.
        foreach (var prefab in new[] { s_Male, s_Female })
        {
            var sm = prefab != null ? prefab.GetComponent<SkillManager>() : null;
            // A missing prefab or SkillManager is skipped, and so is any list that already has
            // skills, so the defaults never add to or replace a list that is already filled, and
            // running this twice adds nothing.
            if (sm == null || sm.skills.Count > 0) continue;
            // Each tuple gives a skill's code, display name and description, and all six get the
            // same maxLevel of 5 and effectPerLevel of 0.05.
            foreach (var (ma, ten, moTa) in new[] { ("Bargaining", "Mặc Cả", "Bán đắt hơn, mua của thương nhân rẻ hơn 5% mỗi cấp."),
                         ("LuckyHarvest", "Thu Hoạch May Mắn", "5% mỗi cấp cơ hội thu hoạch gấp đôi."), ("Swiftness", "Nhanh Nhẹn", "Đi nhanh hơn 5% mỗi cấp."),
                         ("ChefMastery", "Bếp Trưởng", "5% mỗi cấp cơ hội nấu được gấp đôi món."), ("EcoProtector", "Bảo Vệ Môi Trường", "5% mỗi cấp cơ hội nhặt được gấp đôi đồ rơi."),
                         ("TrueFarmer", "Nông Dân Thực Thụ", "5% mỗi cấp cơ hội hồi đầy máu khi sang ngày mới.") })
                sm.skills.Add(new SkillManager.Skill { skillName = ma, displayName = ten, description = moTa, maxLevel = 5, effectPerLevel = 0.05f });
        }
    }

    // Where the hub's storage chest, village mailbox, smith and gem merger stand.
    public static readonly Vector2 ChestAt = new Vector2(4f, -3f), MailboxAt = new Vector2(-4f, -3f), SmithAt = new Vector2(0f, -6f), GemNpcAt = new Vector2(4f, -8f);

    /// <summary>
    /// A backpack or equipment slot is a child with a background Image plus the parts that
    /// SlotParts adds.
    /// </summary>
    static InventorySlot Slot(GameObject parent, string name)
    {
        var go = Child(parent, name);
        go.AddComponent<Image>();
        return SlotParts(go);
    }

    /// <summary>
    /// SlotParts builds the Icon, Amount and KhungChon children first, then adds InventorySlot and
    /// points its three fields at them.
    /// </summary>
    static InventorySlot SlotParts(GameObject go)
    {
        var icon = Child(go, "Icon").AddComponent<Image>();
        var amount = Text(go, "Amount");
        var frame = Child(go, "KhungChon");
        var slot = go.AddComponent<InventorySlot>();
        slot.itemIcon = icon;
        slot.amountText = amount;
        slot.khungChon = frame;
        return slot;
    }
}
