// The inventory area's jobs run from the start: the backpack window's buttons (InventoryManager), drag and drop between slots
// (InventorySlot), the chest, the mailbox, gift codes, selling, equipment, gems, XP; checked on the client's window and in accounts' rows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public partial class InventoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own TestGame, which
    /// Dispose shuts down.
    /// </summary>
    readonly TestGame game = new TestGame();
    /// <summary>
    /// Holds the log lines caught since this test began. OnLog and Noticed both lock it before
    /// touching it.
    /// </summary>
    readonly List<string> notices = new List<string>();

    /// <summary>
    /// The handler is added here and removed in Dispose, so a finished test's instance stops
    /// collecting log lines.
    /// </summary>
    public InventoryTests() => Application.logMessageReceived += OnLog;
    public void Dispose() { Application.logMessageReceived -= OnLog; game.Dispose(); }
    /// <summary>
    /// Only lines that start with one of these two prefixes are kept. Noticed matches a substring,
    /// so a test can check the fixed part of a notice whose tail varies.
    /// </summary>
    void OnLog(string text, string stack, LogType type) { if (text.StartsWith("[GameNotice]") || text.StartsWith("[GemUpgrade]")) lock (notices) notices.Add(text); }
    /// <summary>
    /// Searches every notice caught since the test started, so a match from an earlier step also
    /// counts.
    /// </summary>
    bool Noticed(string part) { lock (notices) return notices.Any(n => n.Contains(part)); }

    /// <summary>
    /// Builds the SQL assignment that Login receives: 30 unlocked slots and the items in the given
    /// order. For example, Bag(("A", 2)) gives inventory_data =
    /// '{"unlockedSlots":30,"items":[{"itemName":"A","amount":2}]}'. Other columns are appended as
    /// ", column = value".
    /// </summary>
    static string Bag(params (string name, int amount)[] items) =>
        "inventory_data = '{\"unlockedSlots\":30,\"items\":[" + string.Join(",", items.Select(i => "{\"itemName\":\"" + i.name + "\",\"amount\":" + i.amount + "}")) + "]}'";

    static InventoryManager Inv => InventoryManager.Instance;
    /// <summary>
    /// Reads the InventorySlot component of the i-th backpack slot object.
    /// </summary>
    static InventorySlot Slot(int i) => Inv.allBackpackSlots[i].GetComponent<InventorySlot>();
    /// <summary>
    /// Formats a slot as name, "x", amount, or "" when empty. This is the same form Row uses, so
    /// the window and the saved row are compared with the same strings.
    /// </summary>
    static string Shown(int i) => Slot(i).currentItem == null ? "" : Slot(i).currentItem.itemName + "x" + Slot(i).amount;
    /// <summary>
    /// Reads the account's inventory_data straight from the database and parses it with
    /// JsonUtility. A null column is parsed as "{}", and a null parse result becomes a fresh
    /// InventorySaveData.
    /// </summary>
    static InventorySaveData Saved(PlayerStats p) => JsonUtility.FromJson<InventorySaveData>(TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", p.accountUsername) ?? "{}") ?? new InventorySaveData();
    /// <summary>
    /// Joins the saved items in stored order, for example "ThuocHoiMaux2,ThuocHoiMaux1". An empty
    /// bag gives "".
    /// </summary>
    static string Row(PlayerStats p) => string.Join(",", Saved(p).items.Select(i => i.itemName + "x" + i.amount));
    /// <summary>
    /// Checks slots 0 to n: the n given strings in order, and slot n empty. Shows("Ax1") needs slot
    /// 0 to be "Ax1" and slot 1 to be "". Shows() needs slot 0 empty. Slots after n are not
    /// checked.
    /// </summary>
    static bool Shows(params string[] slots) => Enumerable.Range(0, slots.Length + 1).All(i => Shown(i) == (i < slots.Length ? slots[i] : ""));

    [Fact]
    public void BackpackSplitSortMoveAndDropFromTheWindow()
    {
        // Two stacks of the same item sit at 0 and 2 with the potion between them, which gives
        // sorting something to merge.
        var p = game.Login(Bag(("Củ Cải Trắng", 10), ("ThuocHoiMau", 3), ("Củ Cải Trắng", 5)));
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx10", "ThuocHoiMaux3", "Củ Cải Trắngx5")), Shown(0));
        Inv.openBackpackBtn.onClick.Invoke();
        Assert.True(Inv.inventoryWindow.activeSelf);

        Inv.ShowActionMenu(Slot(0));
        Inv.btnSplit.onClick.Invoke();
        Assert.True(Inv.splitPanel.activeSelf);
        // Splitting 4 off the 10 leaves 6 in slot 0 and puts the new 4 in slot 1. The potion and
        // the 5 move down one slot each, as the next assert expects.
        Inv.splitSlider.value = 4;
        Inv.btnSplitOK.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx6", "Củ Cải Trắngx4", "ThuocHoiMaux3", "Củ Cải Trắngx5")), Shown(1));

        // Sorting merges 6 + 4 + 5 = 15 into one stack, and the potion ends up first.
        Inv.sortBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux3", "Củ Cải Trắngx15")), Shown(0) + " " + Shown(1));

        // A drag is set up by hand: the source goes into slotBeingDragged, OnDrop is called on the
        // target with null event data, and the static is then cleared so no later drop sees a
        // stale source.
        InventorySlot.slotBeingDragged = Slot(1);
        Slot(0).OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        // Dropping slot 1 onto slot 0 exchanges the two stacks.
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx15", "ThuocHoiMaux3")), Shown(0));

        Inv.ShowActionMenu(Slot(1));
        // Dropping from the action menu removes the whole potion stack. The saved row is then
        // waited on separately.
        Inv.btnDrop.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx15")), Shown(1));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Củ Cải Trắngx15", 5f), Row(p));
    }

    [Fact]
    public void SplittingATimedStackKeepsItsExpiryOnBothStacks()
    {
        // Written as raw JSON because Bag has no way to set expireAbsDay.
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"ThuocHoiMau\",\"amount\":3,\"expireAbsDay\":2000000000}]}'");
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux3")), Shown(0));
        Inv.openBackpackBtn.onClick.Invoke();
        Inv.ShowActionMenu(Slot(0));
        Inv.btnSplit.onClick.Invoke();
        // One taken off three gives stacks of 2 and 1. Both must keep the same expireAbsDay in the
        // saved row.
        Inv.splitSlider.value = 1;
        Inv.btnSplitOK.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Row(p) == "ThuocHoiMaux2,ThuocHoiMaux1", 5f), Row(p));
        Assert.All(Saved(p).items, i => Assert.Equal(2000000000, i.expireAbsDay));
    }

    [Fact]
    public void UnlockingBagSlotsCostsDiamondsAndIsRefusedWhenTooPoor()
    {
        // 40 diamonds, with the bag at its starting 30 slots.
        var p = game.Login("diamonds = 40");
        Assert.True(GameHost.RunUntil(() => Inv.currentUnlockedSlots == 30));
        Inv.expandBagBtn.onClick.Invoke();
        // One expansion adds 10 slots and costs 30 diamonds (40 − 30 = 10), and slot index 39, the
        // fortieth, becomes active.
        Assert.True(GameHost.RunUntil(() => Inv.currentUnlockedSlots == 40), Inv.currentUnlockedSlots.ToString());
        Assert.Equal(10, p.diamonds.Value);
        Assert.True(Inv.allBackpackSlots[39].activeSelf);

        // With 10 diamonds left, the second press is refused. The count stays at 40, and the
        // database keeps 40 slots and 10 diamonds.
        Inv.expandBagBtn.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Không đủ Kim Cương")));
        Assert.Equal(40, Inv.currentUnlockedSlots);
        Assert.True(GameHost.RunUntil(() => Saved(p).unlockedSlots == 40 && TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 10, 5f));
    }

    [Fact]
    public void UsingAPotionHealsAndAGiftBoxGivesItsRewards()
    {
        // current_health = 20 is appended after the bag's assignment.
        var p = game.Login(Bag(("ThuocHoiMau", 2), ("Hop_Qua", 1), ("Củ Cải Trắng", 1)) + ", current_health = 20");
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux2", "Hop_Quax1", "Củ Cải Trắngx1")), Shown(0));
        Inv.ShowActionMenu(Slot(0));
        Inv.btnUse.onClick.Invoke();
        // One potion spent (2 → 1) and health goes from 20 to 70, a heal of 50.
        Assert.True(GameHost.RunUntil(() => Shown(0) == "ThuocHoiMaux1"), Shown(0));
        Assert.Equal(70f, p.CurrentHealth);

        Inv.ShowActionMenu(Slot(1));
        Inv.btnUse.onClick.Invoke();
        // Using the gift box starts the reveal effect. The win text is read from the effect
        // object's ChuTrung child.
        Assert.True(GameHost.RunUntil(() => GiftBoxOpenFx.DangChay), "the gift box opens (GiftBoxOpenFx)");
        var won = GameObject.Find("GiftBoxOpenFx").transform.Find("ChuTrung").GetComponent<TMPro.TextMeshProUGUI>();
        Assert.True(GameHost.RunUntil(() => won.text == "Trúng: HatCaRot"), won.text);
        // The box is already gone from the saved row, and the three carrot seeds are appended
        // after the items left.
        Assert.True(GameHost.RunUntil(() => Row(p) == "ThuocHoiMaux1,Củ Cải Trắngx1,HatCaRotx3", 5f), Row(p));
        GameHost.Frame(30);
        Assert.True(GiftBoxOpenFx.DangChay && Shown(1) == "Hop_Quax1", Shown(1));   // the backpack's refresh, sent by now, waits for the reveal
        // Once the effect ends, the carrot stack appears somewhere in slots 0 to 3. The test does
        // not fix which slot.
        Assert.True(GameHost.RunUntil(() => !GiftBoxOpenFx.DangChay && Enumerable.Range(0, 4).Any(i => Shown(i) == "HatCaRotx3"), 15f), Shown(2));

        // A material cannot be used; a consumable the bag no longer holds is refused by the server.
        Inv.ShowActionMenu(Slot(Enumerable.Range(0, 4).First(i => Shown(i) == "Củ Cải Trắngx1")));
        // The material's refusal is checked without waiting, because it is expected on the client
        // during the same press.
        Inv.btnUse.onClick.Invoke();
        Assert.True(Noticed("không dùng trực tiếp được"));
        // The server call is made directly with a box the bag no longer holds.
        p.UseConsumableServerRpc("Hop_Qua");
        Assert.True(GameHost.RunUntil(() => Noticed("Không đủ 'Hop_Qua'")));
    }

    [Fact]
    public void SellingFromTheSellPanelPaysCoinsAndRefusesWhatCannotBeSold()
    {
        // Radishes, a wing and 100 coins.
        var p = game.Login(Bag(("Củ Cải Trắng", 5), ("CanhThienThan", 1)) + ", coins = 100");
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx5", "CanhThienThanx1")), Shown(0));
        var shop = ShopUIManager.Instance;
        shop.OpenSellShop();
        GameHost.Frame();
        Assert.Equal(1, shop.itemListParent.childCount);   // the wing sells for nothing: not listed
        // The only row listed is the radish, and clicking it opens the detail panel.
        shop.itemListParent.GetChild(0).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // 3 sold at 8 coins each gives "24 xu".
        shop.amountSlider.value = 3;
        Assert.Equal("24 xu", shop.txtTotalPrice.text);
        shop.btnSell.onClick.Invoke();
        // 5 − 3 = 2 radishes remain, coins go from 100 to 124, and the detail panel closes.
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx2", "CanhThienThanx1")), Shown(0));
        Assert.Equal(124, p.coins.Value);
        Assert.False(shop.detailPanel.activeSelf);
        Assert.True(GameHost.RunUntil(() => Row(p) == "Củ Cải Trắngx2,CanhThienThanx1" && TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 124, 5f));

        // Direct server calls: the wing at index 1 is refused, and so are 9 radishes from a stack
        // of 2. Coins stay at 124.
        p.SellItemServerRpc(1, 1, "CanhThienThan");
        Assert.True(GameHost.RunUntil(() => Noticed("Vật phẩm này không bán được!")));
        p.SellItemServerRpc(0, 9, "Củ Cải Trắng");
        Assert.True(GameHost.RunUntil(() => Noticed("không đủ để bán")));
        Assert.Equal(124, p.coins.Value);
    }

    [Fact]
    public void EquipByDraggingToTheWingSlotAndUnequip()
    {
        var p = game.Login(Bag(("CanhThienThan", 1), ("Củ Cải Trắng", 1)));
        Assert.True(GameHost.RunUntil(() => Shows("CanhThienThanx1", "Củ Cải Trắngx1")), Shown(0));

        // Into the wrong slot: refused on the client.
        InventorySlot.slotBeingDragged = Slot(0);
        // The wing dropped on equipment slot 0 is refused on the client, so the notice is checked
        // without waiting.
        Inv.equipmentSlots[0].OnDrop(null);
        Assert.True(Noticed("không mặc vào ô này được"));
        // Equipment slot 1 takes the wing, and the radish moves up to bag slot 0.
        Inv.equipmentSlots[1].OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        Assert.True(GameHost.RunUntil(() => Inv.equipmentSlots[1].currentItem != null && Shows("Củ Cải Trắngx1")), Shown(0));
        Assert.Equal("CanhThienThan", Inv.equipmentSlots[1].currentItem.itemName);
        // The saved equippedItems index 1 holds the wing, and the wing has left the bag row.
        Assert.True(GameHost.RunUntil(() => Saved(p).equippedItems[1] == "CanhThienThan" && Row(p) == "Củ Cải Trắngx1", 5f), Row(p));

        // After unequipping, the wing returns to one of the first two bag slots, and the saved
        // equipment entry becomes empty.
        Inv.UnequipSlot(1);
        Assert.True(GameHost.RunUntil(() => Inv.equipmentSlots[1].currentItem == null && Enumerable.Range(0, 2).Any(i => Shown(i) == "CanhThienThanx1")), Shown(1));
        Assert.True(GameHost.RunUntil(() => string.IsNullOrEmpty(Saved(p).equippedItems[1]) && Row(p).Contains("CanhThienThanx1"), 5f), Row(p));
    }

    [Fact]
    public void ChestOpenDepositWithdrawAndBuySlots()
    {
        var p = game.Login(Bag(("Củ Cải Trắng", 7), ("ThuocHoiMau", 2)) + ", diamonds = 5, huong_dan = 1000");   // past the tutorial, which closes open panels
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx7", "ThuocHoiMaux2")), Shown(0));
        // The player is moved next to the chest before the click, and the chest then opens
        // together with the backpack window.
        p.transform.position = Scenes.ChestAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("RuongChua"), "OnMouseDown");
        var chest = ChestUI.Instance;
        Assert.True(GameHost.RunUntil(() => chest.DangMo && chest.chestGrid.childCount > 0), "the chest opens");
        Assert.True(Inv.inventoryWindow.activeSelf);
        // Finds a chest slot by its chiSoORuong value, not by its child order. It returns null
        // when the grid lacks that slot, hence the ?. in the waits.
        InventorySlot ChestSlot(int i) => chest.chestGrid.GetComponentsInChildren<InventorySlot>().FirstOrDefault(c => c.chiSoORuong == i);

        InventorySlot.slotBeingDragged = Slot(0);
        // Bag slot 0's 7 radishes go whole into chest slot 0, and the potion moves up to bag slot
        // 0.
        ChestSlot(0).OnDrop(null);
        Assert.True(GameHost.RunUntil(() => ChestSlot(0)?.amount == 7 && Shows("ThuocHoiMaux2")), Shown(0));
        Assert.Equal("Củ Cải Trắng", ChestSlot(0).currentItem.itemName);
        Assert.True(GameHost.RunUntil(() => Row(p) == "ThuocHoiMaux2" && (TestGame.Text("SELECT chest_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Củ Cải Trắng"), 5f), Row(p));

        // Taking 3 from chest slot 0 leaves 7 − 3 = 4 there and adds a radish stack of 3 after the
        // potion.
        chest.LayRaBaLo(0, 3);
        Assert.True(GameHost.RunUntil(() => ChestSlot(0)?.amount == 4 && Shows("ThuocHoiMaux2", "Củ Cải Trắngx3")), ChestSlot(0)?.amount + " " + Shown(1) + " " + Row(p));
        // Bag index 0 is now the potion stack of 2, and it goes into chest slot 1. The bag keeps
        // only the radish 3.
        chest.CatVaoRuong(0, 2);
        Assert.True(GameHost.RunUntil(() => ChestSlot(1)?.amount == 2 && Shows("Củ Cải Trắngx3")), Shown(0));
        InventorySlot.slotBeingDragged = ChestSlot(1);   // move inside the chest: the two slots swap
        ChestSlot(0).OnDrop(null);
        // After the swap, chest slot 0 holds the potion and chest slot 1 holds the 4 radishes.
        Assert.True(GameHost.RunUntil(() => ChestSlot(0)?.currentItem?.itemName == "ThuocHoiMau" && ChestSlot(1)?.amount == 4));
        InventorySlot.slotBeingDragged = ChestSlot(1);   // chest to backpack: the whole stack, merged into the bag's
        Slot(1).OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        // The 4 from the chest join the bag's 3, giving 7. The potion stays in the chest, so the
        // row lists only radishes.
        Assert.True(GameHost.RunUntil(() => ChestSlot(1)?.currentItem == null && Row(p) == "Củ Cải Trắngx7", 5f), Row(p));

        // With 5 diamonds, buying chest slots is refused, and the balance stays at 5.
        chest.btnMoThemO.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Kim Cương để mở thêm ô")));
        Assert.Equal(5, p.diamonds.Value);
    }

    [Fact]
    public void MailboxClaimAndDelete()
    {
        var p = game.Login("coins = 10");
        var box = p.GetComponent<PlayerMailbox>();
        // The mail carries 50 coins, 2 diamonds and 3 potions. Claiming it takes coins from 10 to
        // 60, diamonds to 2, and fills slot 0 with the potions.
        box.SendMail("Quà hệ thống", "Phần thưởng", 50, 2, "ThuocHoiMau", 3);
        p.transform.position = Scenes.MailboxAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("HopThuLang"), "OnMouseDown");
        var ui = MailUIManager.Instance;
        // Finds the mail's row by title, and returns null once the mail is deleted.
        MailSlotUI Mine() => ui.mailGrid.GetComponentsInChildren<MailSlotUI>().FirstOrDefault(m => m.txtTitle.text == "Quà hệ thống");
        Assert.True(GameHost.RunUntil(() => ui.mailPanel.activeSelf && Mine() != null), "the mailbox opens with the mail");
        Mine().btnOpen.onClick.Invoke();
        Assert.True(ui.detailPanel.activeSelf);
        Assert.Equal("ThuocHoiMau x3", ui.txtDetailRewardName.text);
        ui.btnClaimReward.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Đã nhận quà thành công!") && Shows("ThuocHoiMaux3")), Shown(0));
        Assert.Equal(60, p.coins.Value);
        Assert.Equal(2, p.diamonds.Value);
        // After the claim, the detail button shows the claimed text and is disabled, and the row
        // shows its claimed overlay.
        Assert.True(GameHost.RunUntil(() => ui.txtClaimButton.text == "ĐÃ NHẬN" && Mine()?.claimedOverlay.activeSelf == true));
        Assert.False(ui.btnClaimReward.interactable);

        // A client that claims the same mail again is refused by the server.
        box.CmdClaimMail(box.mailbox.First(m => m.title == "Quà hệ thống").mailID);
        // The repeated claim goes straight to the server and is refused, so coins stay at 60.
        Assert.True(GameHost.RunUntil(() => Noticed("đã được nhận quà trước đó")));
        Assert.Equal(60, p.coins.Value);

        // Deleting removes the mail from the mailbox list and the window, then from mail_data. The
        // coins in the database remain 60.
        ui.btnDeleteMail.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => box.mailbox.All(m => m.title != "Quà hệ thống") && Mine() == null));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 60
            && !(TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("Quà hệ thống"), 5f));
    }

    [Fact]
    public void GiftCodeFromTheHudButtonGivesItsRewardsOnceAndLevelsUp()
    {
        // A fresh code for each run, so an earlier run's use record cannot interfere.
        string code = "GC" + TestGame.NewId();
        TestGame.Sql($"INSERT INTO giftcodes (code, max_uses, coins, diamonds, xp, message) VALUES ('{code}', 0, 300, 4, 1000, 'Chúc mừng')");
        var p = game.Login("coins = 0, level = 1, current_xp = 0");
        var ui = GiftcodeUIManager.Instance;
        // Neither the main panel nor the popup may be open right after login.
        Assert.False(ui.mainPanel.activeInHierarchy || ui.popupPanel.activeInHierarchy);   // nothing of it on screen from the login
        GameObject.Find("Btn_Giftcode").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();   // the HUD's gift code button
        Assert.True(ui.mainPanel.activeSelf);
        ui.codeInputField.text = code;
        ui.confirmButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.popupPanel.activeSelf && ui.popupTitleText.text == "Nhận Quà Thành Công"), ui.popupMessageText.text);
        Assert.Contains("300 Xu", ui.popupMessageText.text);
        Assert.Equal(300, p.coins.Value);
        Assert.Equal(4, p.diamonds.Value);
        // 1000 XP at level 1 gives level 2 with 200 left over, so the first level costs 800, and
        // one skill point is given for the new level.
        Assert.Equal(2, p.currentLevel.Value);
        Assert.Equal(200f, p.CurrentXP);
        Assert.Equal(1, p.SkillPoints);
        // Exactly one use row is recorded for this account and code.
        Assert.Equal(1, TestGame.Scalar($"SELECT COUNT(*) FROM user_giftcodes WHERE username = @u AND code = '{code}'", p.accountUsername));
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT level FROM accounts WHERE username = @u", p.accountUsername) == 2, 5f));

        ui.popupCloseButton.onClick.Invoke();
        ui.codeInputField.text = code;
        ui.confirmButton.onClick.Invoke();
        // The same code a second time, and then an unknown code, both end in the failure popup.
        // Coins stay at 300.
        Assert.True(GameHost.RunUntil(() => ui.popupPanel.activeSelf && ui.popupTitleText.text == "Thất Bại"));
        ui.popupCloseButton.onClick.Invoke();
        ui.codeInputField.text = "KHONGCO" + TestGame.NewId();
        ui.confirmButton.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.popupPanel.activeSelf && ui.popupTitleText.text == "Thất Bại"));
        Assert.Equal(300, p.coins.Value);
        ui.closeButton.onClick.Invoke();   // the panel's X
        Assert.False(ui.mainPanel.activeInHierarchy || ui.popupPanel.activeInHierarchy);
    }

    [Fact]
    public void GiftingAnItemToAnOnlinePlayerSendsItByMailOncePerDay()
    {
        var giver = game.Login(Bag(("Củ Cải Trắng", 5), ("ThuocHoiMau", 1)));
        var receiver = game.Login(newClient: true);
        TestGame.Act(giver);
        string to = receiver.playerName.Value;

        // Gifting to oneself is refused, and so is asking for 9 from a stack of 5.
        giver.CmdGiftItem(0, 2, giver.playerName.Value, "Củ Cải Trắng");
        Assert.True(GameHost.RunUntil(() => Noticed("Không thể tự tặng quà cho chính mình!")));
        giver.CmdGiftItem(0, 9, to, "Củ Cải Trắng");
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn không có đủ số lượng")));

        // 2 of the 5 radishes go to the receiver's mailbox under a title naming the giver. The
        // giver is told, and so is the receiver.
        giver.CmdGiftItem(0, 2, to, "Củ Cải Trắng");
        Assert.True(GameHost.RunUntil(() => Noticed("Đã gửi 2x Củ Cải Trắng tới hòm thư của " + to)));
        Assert.True(Noticed(giver.playerName.Value + " vừa tặng bạn một món quà!"));
        var mail = receiver.GetComponent<PlayerMailbox>().mailbox.Single(m => m.title == "Quà tặng từ " + giver.playerName.Value);
        Assert.Equal(("Củ Cải Trắng", 2), (mail.itemName, mail.itemAmount));
        // The giver's row drops to 5 − 2 = 3, and the mail is stored in the receiver's account
        // row.
        Assert.True(GameHost.RunUntil(() => Row(giver) == "Củ Cải Trắngx3,ThuocHoiMaux1"
            && (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", receiver.accountUsername) ?? "").Contains("Quà tặng từ"), 5f), Row(giver));

        // A second gift on the same day is refused, and the potion stays in the bag.
        giver.CmdGiftItem(1, 1, to, "ThuocHoiMau");
        Assert.True(GameHost.RunUntil(() => Noticed("Hôm nay bạn đã tặng quà rồi!")));
        Assert.Contains("ThuocHoiMau", Row(giver));
    }

    [Fact]
    public void TimedItemsExpireAtLoginAndWhenTheDayChanges()
    {
        // The wing expired yesterday, the potion and the chest's gift box expire today, and the
        // other items have no expiry. At login only the wing is gone, so an item whose day is
        // today stays.
        int today = PlayerStats.GetGameAbsoluteDay();
        Assert.True(today > 0);
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"CanhThienThan\",\"amount\":1,\"expireAbsDay\":" + (today - 1)
            + "},{\"itemName\":\"ThuocHoiMau\",\"amount\":1,\"expireAbsDay\":" + today + "},{\"itemName\":\"Củ Cải Trắng\",\"amount\":2}]}', "
            + "chest_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Hop_Qua\",\"amount\":1,\"expireAbsDay\":" + today + "},{\"itemName\":\"HatCaRot\",\"amount\":4}]}'");
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux1", "Củ Cải Trắngx2")), Shown(0));

        // Moving to the next day removes the items that expired today from both the bag and the
        // chest.
        global::TimeManager.Instance.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx2")), Shown(0));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Củ Cải Trắngx2", 5f), Row(p));
        // The ?? "Hop_Qua" fallback keeps this wait false while the column is null. The carrot
        // seeds must still be in the chest afterwards.
        Assert.True(GameHost.RunUntil(() => !(TestGame.Text("SELECT chest_data FROM accounts WHERE username = @u", p.accountUsername) ?? "Hop_Qua").Contains("Hop_Qua"), 5f));
        Assert.Contains("HatCaRot", TestGame.Text("SELECT chest_data FROM accounts WHERE username = @u", p.accountUsername));
    }

    [Fact]
    public void AskingForTheBackpackAgainAndSpendingDiamonds()
    {
        var p = game.Login(Bag(("ThuocHoiMau", 4)) + ", diamonds = 20");
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux4")), Shown(0));
        // Only the client's slot is cleared. The request then refills slot 0 from the server's
        // copy.
        Slot(0).ClearSlot();
        p.CmdXinNapLaiKho();
        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux4")), Shown(0));

        // 20 − 15 = 5 diamonds. The negative amount that follows leaves the balance at 5.
        p.SpendDiamondsServerRpc(15);
        GameHost.Frame();
        Assert.Equal(5, p.diamonds.Value);
        p.SpendDiamondsServerRpc(-3);
        GameHost.Frame();
        Assert.Equal(5, p.diamonds.Value);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 5, 5f));
    }

    [Fact]
    public void DrinkingAPotionGivesATimedBuffThatComesBackAtLogin()
    {
        var p = game.Login(Bag(("Thuốc Kinh Nghiệm", 1)) + ", level = 5, current_xp = 0");
        Assert.True(GameHost.RunUntil(() => Shows("Thuốc Kinh Nghiệmx1")), Shown(0));
        bool told = false;
        // OnThuocDoi is hooked before the use, so the assert below can see it fire.
        p.OnThuocDoi += () => told = true;
        Inv.ShowActionMenu(Slot(0));
        Inv.btnUse.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => told && Noticed("Thuốc Kinh Nghiệm: ") && Shows()), Shown(0));
        // About an hour remains. The range allows for the seconds that pass during the test.
        Assert.InRange(p.ThuocConLai(LoaiThuoc.KinhNghiem), 3590, 3600);
        // The stored buff data starts with type 5. In the rows built below, 5 goes with KinhNghiem
        // and 2 with GiaBan.
        Assert.StartsWith("5|", TestGame.Text("SELECT data FROM player_buffs WHERE username = @u", p.accountUsername));
        p.AddXP(100);
        // AddXP(100) under the buff gives 110, a 10% bonus.
        Assert.Equal(110f, p.CurrentXP);

        // Stored buffs come back at login, the ones already run out do not.
        string user = "t" + TestGame.NewId();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // One buff has 600 s left and the other expired 10 s ago. At login only the first is
        // restored, and the second reads 0.
        TestGame.Sql($"REPLACE INTO player_buffs (username, data) VALUES (@u, '5|{now + 600};2|{now - 10}')", user);
        var q = game.Login(newClient: true, user: user);
        Assert.InRange(q.ThuocConLai(LoaiThuoc.KinhNghiem), 590, 600);
        Assert.Equal(0, q.ThuocConLai(LoaiThuoc.GiaBan));
    }

    [Fact]
    public void GemsMergeSocketAndDismantle()
    {
        // The five wings use random stats only, and a sixth wing is equipped in slot 1. The bag
        // also holds six level-1 gems, and the account has 10500 coins.
        string wing = "{\"itemName\":\"CanhThienThan\",\"amount\":1,\"useRandomStatsOnly\":true}";
        var p = game.Login("coins = 10500, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Đá Máu Cấp 1\",\"amount\":6},"
            + string.Join(",", Enumerable.Repeat(wing, 5)) + "],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"]}'");
        Assert.True(GameHost.RunUntil(() => Shown(0) == "Đá Máu Cấp 1x6"), Shown(0));

        p.CmdGhepDa("Đá Máu Cấp 1");   // 5 level-1 gems always merge into one level 2 (rate 100%)
        Assert.True(GameHost.RunUntil(() => Noticed("Ghép thành công!"), 15f));
        // A merge costs 2000 coins (10500 → 8500).
        Assert.Equal(8500, p.coins.Value);
        // 6 − 5 leaves one level-1 gem, next to the new level-2 gem.
        Assert.True(GameHost.RunUntil(() => Row(p).StartsWith("Đá Máu Cấp 1x1,") && Row(p).Contains("Đá Máu Cấp 2x1"), 5f), Row(p));
        p.CmdGhepDa("Đá Máu Cấp 1");
        // With a single level-1 gem left, a second merge is refused.
        Assert.True(GameHost.RunUntil(() => Noticed("Cần 5 viên Đá Máu Cấp 1!")));

        // Socketing into empty slot 0, or socketing the wing itself, is refused before anything is
        // spent.
        p.CmdKhamDa(0, "Đá Máu Cấp 2", false);
        Assert.True(GameHost.RunUntil(() => Noticed("Ô này chưa mặc trang bị nào!")));
        p.CmdKhamDa(1, "CanhThienThan", false);
        Assert.True(GameHost.RunUntil(() => Noticed("Đó không phải đá khảm!")));
        p.CmdKhamDa(1, "Đá Máu Cấp 2", false);   // 8000 coins, 75%: the gem is spent either way
        Assert.True(GameHost.RunUntil(() => Noticed("Khảm thành công") || Noticed("Khảm thất bại"), 15f));
        // 8500 − 8000 = 500 coins, whether the socketing succeeded or not.
        Assert.Equal(500, p.coins.Value);
        Assert.True(GameHost.RunUntil(() => !Row(p).Contains("Đá Máu Cấp 2"), 5f), Row(p));
        var gems = Saved(p).equippedItemsData[1].daChiSo ?? new string[0];
        // The socket list on the wing holds the gem only when the success notice appeared.
        Assert.Equal(Noticed("Khảm thành công") ? 1 : 0, gems.Length);

        p.CmdPhanGiai(Enumerable.Repeat("CanhThienThan", 5).ToArray());
        Assert.True(GameHost.RunUntil(() => Noticed("Phân giải 5 món"), 15f));
        // Dismantling the five wings takes the last 500 coins.
        Assert.Equal(0, p.coins.Value);
        // With the single level-1 gem left from the merge, a total of 2 gems means the dismantling
        // gave one.
        Assert.True(GameHost.RunUntil(() => !Row(p).Contains("CanhThienThan") && Saved(p).items.Sum(i => i.itemName.StartsWith("Đá ") ? i.amount : 0) == 2, 5f), Row(p));
        p.CmdKhamDa(1, "Đá Máu Cấp 1", false);
        // With 0 coins, socketing is refused.
        Assert.True(GameHost.RunUntil(() => Noticed("Không đủ vàng!")));
    }

    [Fact]
    public void MailSentToAnOfflinePlayerArrivesAtLogin()
    {
        // The display name is built from the user id, so each run registers a new account.
        string user = "t" + TestGame.NewId(), name = "Tn" + user.Substring(1);
        AuthManager.Instance.CmdRegister(user, TestGame.Pass, name, 0);
        Assert.True(GameHost.RunUntil(() => TestGame.Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u", user) == 1));
        // Sent to the account by display name while it is offline. The mail is stored in its
        // mail_data before login.
        DatabaseManager.Instance.GuiThuVatPhamOffline(name, "Phần thưởng dự án", "Gửi khi vắng mặt", "ThuocHoiMau", 2, 40);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", user) ?? "").Contains("Phần thưởng dự án"), 5f));

        var p = game.Login(user: user);
        var mail = p.GetComponent<PlayerMailbox>().mailbox.Single(m => m.title == "Phần thưởng dự án");
        // At login the mail arrives unclaimed, with 2 potions and 40 coins.
        Assert.Equal(("ThuocHoiMau", 2, 40, false), (mail.itemName, mail.itemAmount, mail.coins, mail.isClaimed));
    }

    [Fact]
    public void UpgradingAnEquippedWingAtTheSmith()
    {
        // The wing is equipped in slot 1, and the bag is empty.
        var p = game.Login("coins = 1500, diamonds = 10, huong_dan = 1000, inventory_data = '{\"unlockedSlots\":30,\"items\":[],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"]}'");
        Assert.True(GameHost.RunUntil(() => Inv.equipmentSlots[1].currentItem != null));
        p.transform.position = Scenes.SmithAt;
        var npc = UnityEngine.Object.FindFirstObjectByType<NPC_UpgradeEquipment>();
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        Assert.True(npc.upgradePanel.activeSelf);
        npc.btnSelectSlots[0].onClick.Invoke();
        // Choosing the empty equipment slot 0 shows the empty-slot text. Choosing slot 1 shows the
        // wing at level 0 of 5.
        Assert.Equal("Ô trang bị này đang trống.", npc.txtItemInfo.text);
        npc.btnSelectSlots[1].onClick.Invoke();
        Assert.Equal("CanhThienThan  [0/5]", npc.txtItemInfo.text);

        npc.btnUpgradeDiamond.onClick.Invoke();   // 1000 coins + 5 diamonds, 90%
        Assert.True(GameHost.RunUntil(() => npc.txtResult.text.StartsWith("Nâng cấp thành công!") || npc.txtResult.text.StartsWith("Thất bại!"), 15f), npc.txtResult.text);
        // The expected level is taken from the shown result: 1 after a success, 0 after a failure.
        int level = npc.txtResult.text.StartsWith("Nâng cấp") ? 1 : 0;
        // 1500 − 1000 = 500 coins and 10 − 5 = 5 diamonds, spent whatever the outcome.
        Assert.Equal((500, 5), (p.coins.Value, p.diamonds.Value));
        Assert.Equal("CanhThienThan  [" + level + "/5]", npc.txtItemInfo.text);
        Assert.True(GameHost.RunUntil(() => Saved(p).equippedItemsData?[1]?.upgradeLevel == level
            && TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 500, 5f));

        // The coin-only upgrade is refused with 500 coins, and the balance is unchanged.
        npc.btnUpgrade.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => npc.txtResult.text.StartsWith("Không đủ Xu!")), npc.txtResult.text);
        Assert.Equal(500, p.coins.Value);
    }

    [Fact]
    public void SpendingASkillPointFromTheSkillWindowRaisesTheSkillAndItsSellBonus()
    {
        // One skill point and Bargaining at level 4.
        var p = game.Login(Bag(("Củ Cải Trắng", 10)) + ", coins = 0, skill_data = '{\"skillPoints\":1,\"skills\":[{\"skillName\":\"Bargaining\",\"level\":4}]}'");
        var skills = p.GetComponent<SkillManager>();
        Assert.True(GameHost.RunUntil(() => skills.GetSkill("Bargaining").currentLevel == 4 && p.SkillPoints == 1));
        // The HUD's skill button opens the window: a row a skill (name, level bar, description, upgrade button).
        GameObject.Find("Btn_KyNang").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        var window = PlayerUIManager.Instance.skillWindow;
        Assert.True(window.activeSelf);
        // The window's row for a skill is named "Skill_" followed by the skill's name.
        var row = window.transform.Find("Skill_Bargaining");
        Assert.Equal("Mặc Cả", row.Find("TxtName").GetComponent<TMPro.TextMeshProUGUI>().text);
        Assert.Equal(4f, row.Find("LevelBar").GetComponent<UnityEngine.UI.Slider>().value);
        var upgrade = row.Find("BtnUpgrade").GetComponent<UnityEngine.UI.Button>();
        upgrade.onClick.Invoke();
        // The upgrade raises the bar to 5 and spends the point, and skill_data is saved with level
        // 5.
        Assert.True(GameHost.RunUntil(() => row.Find("LevelBar").GetComponent<UnityEngine.UI.Slider>().value == 5f && p.SkillPoints == 0));
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT skill_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("\"level\":5"), 5f));

        p.SellItemServerRpc(0, 10, "Củ Cải Trắng");   // 10 × 8 coins, +25% from Bargaining 5
        // 10 × 8 = 80, and 80 × 1.25 = 100 coins.
        Assert.True(GameHost.RunUntil(() => p.coins.Value == 100), p.coins.Value.ToString());

        // With no points left the upgrade is refused. With a point given back, it is refused at
        // the maximum level, and the point is kept.
        upgrade.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Bạn không còn điểm kỹ năng!")));
        p.SkillPoints = 1;
        upgrade.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => Noticed("Kỹ năng này đã đạt cấp tối đa (5)!")));
        Assert.Equal(1, p.SkillPoints);
    }

    [Fact]
    public void HudBarsCurrencyAndItemTooltipFollowThePlayer()
    {
        var p = game.Login(Bag(("ThuocHoiMau", 1)) + ", level = 3, current_xp = 100, current_health = 60, coins = 1234, diamonds = 7");
        var hud = PlayerUIManager.Instance;
        var money = CurrencyUIManager.Instance;
        // Level 3 needs 2400 XP, which fits 800 per level. Health shows 60 of 100.
        Assert.True(GameHost.RunUntil(() => hud.txtLevel.text == "3" && hud.txtXP.text == "100 / 2400" && hud.txtHealth.text == "60 / 100"),
            hud.txtLevel.text + " " + hud.txtXP.text + " " + hud.txtHealth.text);
        // Coins are shown with a thousands separator.
        Assert.Equal(("1,234", "7"), (money.txtCoins.text, money.txtDiamonds.text));

        // 100 + 2400 = 2500 against 2400 needed gives level 4 with 100 left, and the next level
        // needs 3200.
        p.AddXP(2400);
        p.AddCoins(1000);
        Assert.True(GameHost.RunUntil(() => hud.txtLevel.text == "4" && hud.txtXP.text == "100 / 3200" && money.txtCoins.text == "2,234"),
            hud.txtLevel.text + " " + hud.txtXP.text + " " + money.txtCoins.text);
        Assert.Equal("Điểm kỹ năng: 1", hud.txtSkillPoints.text);
        Assert.Equal("100 / 100", hud.txtHealth.text);   // a level up heals fully
        Assert.Equal(100f, hud.healthSlider.value);

        Assert.True(GameHost.RunUntil(() => Shows("ThuocHoiMaux1")), Shown(0));
        // Hovering is called with null event data, and the tooltip must show the potion's heal
        // text.
        Slot(0).OnPointerEnter(null);
        Assert.NotNull(ItemTooltipUI.Instance);
        Assert.Contains(ItemTooltipUI.Instance.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text.Contains("Hồi 50 máu."));
        Slot(0).OnPointerExit(null);
    }

    [Fact]
    public void LearningACollectibleEffectAndLevellingIt()
    {
        var p = game.Login(Bag(("Dấu Chân Hoa", 6)));
        Assert.True(GameHost.RunUntil(() => Shows("Dấu Chân Hoax6")), Shown(0));
        // Learning uses one from the stack of 6, and the saved flag is set.
        p.CmdHocSuuTam(0, "Dấu Chân Hoa", 1);
        Assert.True(GameHost.RunUntil(() => Noticed("Đã học Dấu Chân Hoa!") && Shows("Dấu Chân Hoax5")), Shown(0));
        Assert.True(GameHost.RunUntil(() => Saved(p).dauChanBat == 1, 5f));

        GameHost.Frame(30);
        p.CmdHocSuuTam(0, "Dấu Chân Hoa", 4);   // 5 used: level 2
        // Four more make 5 used, which gives level 2. 6 − 1 − 4 = 1 is left, and the saved list of
        // learnt entries contains "5".
        Assert.True(GameHost.RunUntil(() => Noticed("Dấu Chân Hoa lên Cấp 2!") && Shows("Dấu Chân Hoax1")), Shown(0));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Dấu Chân Hoax1" && Saved(p).suuTamDaHoc.Contains("5"), 5f), Saved(p).suuTamDaHoc);
    }

    [Fact]
    public void RainbowGemFromOneGemOfEachColourAtTheGemMerger()
    {
        var p = game.Login(Bag(("Ngọc Lục Bảo Cấp 1", 2), ("Ngọc Hồng Ngọc Cấp 1", 1), ("Ngọc Lam Bảo Cấp 1", 1), ("Ngọc Hoàng Ngọc Cấp 1", 1)));
        var gems = GemUpgradeManager.Instance;
        // The recipe is found by its code, and its result is the rainbow gem.
        var rainbow = gems.GetRecipes().Single(r => r.ma == "CAUVONG_1");
        Assert.Equal("Ngọc Thất Sắc Cấp 1", rainbow.result.itemName);

        gems.UpgradeGemServerRpc("CAUVONG_1");
        // One gem of each colour is used, so only the spare green one is left next to the new
        // rainbow gem.
        Assert.True(GameHost.RunUntil(() => Row(p) == "Ngọc Lục Bảo Cấp 1x1,Ngọc Thất Sắc Cấp 1x1", 5f), Row(p));
        Assert.True(GameHost.RunUntil(() => Shows("Ngọc Lục Bảo Cấp 1x1", "Ngọc Thất Sắc Cấp 1x1")), Shown(0) + " " + Shown(1));

        gems.UpgradeGemServerRpc("CAUVONG_1");   // one colour left: refused, nothing taken
        gems.UpgradeGemServerRpc("Củ Cải Trắng");
        // The unknown recipe name gives this notice, and the row is unchanged after both refused
        // calls.
        Assert.True(GameHost.RunUntil(() => Noticed("Không ghép được loại ngọc này!")));
        Assert.Equal("Ngọc Lục Bảo Cấp 1x1,Ngọc Thất Sắc Cấp 1x1", Row(p));
    }

    [Fact]
    public void GenerousGemHealsAPlayerStandingNearby()
    {
        // The special gem sits in equippedItemsData for slot 1. DaKham.Co then reports it for the
        // giver.
        var giver = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"],"
            + "\"equippedItemsData\":[null,{\"itemName\":\"CanhThienThan\",\"amount\":1,\"daDacBiet\":\"Da_HaoPhong\"},null,null,null]}'");
        Assert.True(DaKham.Co(giver, DaDacBiet.HaoPhong));
        var other = game.Login("current_health = 40", newClient: true);
        // The second player, at 40 health, is placed 2 units from the giver, and is healed by 10
        // to 50 within 3 seconds.
        other.transform.position = giver.transform.position + new Vector3(2f, 0f, 0f);
        Assert.True(GameHost.RunUntil(() => other.CurrentHealth == 50f, 3f), other.CurrentHealth.ToString());
        Assert.True(GameHost.RunUntil(() => Noticed(giver.playerName.Value + " hào phóng chia sẻ sinh lực! +10 máu")));
        GameHost.Frame(30);
        Assert.Equal(50f, other.CurrentHealth);   // once per 30 game minutes
    }

    [Fact]
    public void ItemCatalogueFindsItemsByNameAndAdminSpawnsThem()
    {
        // The same catalogue entry is found by asset name and by its display name written in lower
        // case.
        var potion = ItemData.FindItem("Thuoc_KinhNghiem");
        Assert.Same(potion, ItemData.FindItem("thuốc kinh nghiệm"));
        // A null item is written after the potion and must read back as null.
        var w = FishNet.Serializing.WriterPool.Retrieve();
        w.WriteItemData(potion);
        w.WriteItemData(null);
        var r = FishNet.Serializing.ReaderPool.Retrieve(w.GetArraySegment());
        Assert.Equal("Thuốc Kinh Nghiệm", r.ReadItemData().itemName);   // sent by asset name, read back from Resources/Items
        Assert.Null(r.ReadItemData());

        var p = game.Login("is_admin = 1");
        // The admin's spawn adds 3 potions to slot 0. An unknown name only gives the notice, so
        // the saved row holds just those 3.
        p.CmdAdminSpawnItem("Thuoc_KinhNghiem", 3);
        Assert.True(GameHost.RunUntil(() => Shows("Thuốc Kinh Nghiệmx3")), Shown(0));
        p.CmdAdminSpawnItem("Không Có Món Này", 1);
        Assert.True(GameHost.RunUntil(() => Noticed("[Admin] Không tìm thấy vật phẩm nào khớp với 'Không Có Món Này'!")));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Thuốc Kinh Nghiệmx3", 5f), Row(p));

        var q = game.Login(Bag(("ThuocHoiMau", 1)), newClient: true);   // not an admin: ignored
        q.CmdAdminSpawnItem("Thuoc_KinhNghiem", 3);
        // After 60 frames the non-admin's row still holds only its own potion.
        GameHost.Frame(60);
        Assert.Equal("ThuocHoiMaux1", Row(q));
    }

    [Fact]
    public void BuffsRunOutOnTheServersFiveSecondCheck()
    {
        string user = "t" + TestGame.NewId();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The stored KinhNghiem buff runs out in 6 seconds and the GiaBan buff in 600.
        DatabaseManager.Instance.LuuThuoc(user, $"5|{now + 6};2|{now + 600}");
        DatabaseManager.Instance.ChoGhiXong();
        var p = game.Login(user: user);
        Assert.True(p.ThuocConLai(LoaiThuoc.KinhNghiem) > 0);
        bool told = false;
        p.OnThuocDoi += () => told = true;
        // Sleeps until one second after the short buff expires. Math.Max keeps the wait at zero if
        // that moment has already passed.
        System.Threading.Thread.Sleep((int)Math.Max(0, (now + 7 - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) * 1000));
        Assert.True(GameHost.RunUntil(() => told, 6f), "the client is told");
        // The stored data keeps only the GiaBan entry, and about 500 to 600 seconds of it remain.
        Assert.True(GameHost.RunUntil(() => TestGame.Text("SELECT data FROM player_buffs WHERE username = @u", user) == $"2|{now + 600}", 5f));
        Assert.InRange(p.ThuocConLai(LoaiThuoc.GiaBan), 500, 600);
    }

    [Fact]
    public void EquippedWingAuraAndOutfitAreShownOnTheCharacter()
    {
        // The wing is in slot 1, the outfit in slot 3, and an aura item is in the bag.
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Hq_Kinh\",\"amount\":1}],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"Outfit_geisha\",\"\"]}'");
        var wing = p.GetComponent<WingVisualController>();
        var body = p.GetComponent<Animator>();
        var aura = p.transform.Find("AuraRenderer").GetComponent<Animator>();
        Assert.True(GameHost.RunUntil(() => wing.wingRenderer.enabled && body.runtimeAnimatorController != null && body.runtimeAnimatorController.name == "Outfit_geisha"));
        Assert.Equal("CanhThienThan", wing.wingAnimator.runtimeAnimatorController.name);

        Assert.True(GameHost.RunUntil(() => Shows("Hq_Kinhx1")), Shown(0));
        InventorySlot.slotBeingDragged = Slot(0);
        // Dropping the aura item on equipment slot 2 puts its animator controller on the
        // AuraRenderer child.
        Inv.equipmentSlots[2].OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        Assert.True(GameHost.RunUntil(() => aura.runtimeAnimatorController != null && aura.runtimeAnimatorController.name == "Hq_Kinh"));

        Inv.UnequipSlot(1);
        Inv.UnequipSlot(3);
        // Taking off the wing hides its renderer. Taking off the outfit returns the body to the
        // "Player" controller.
        Assert.True(GameHost.RunUntil(() => !wing.wingRenderer.enabled && body.runtimeAnimatorController?.name == "Player"));   // back to the body
    }

    [Fact]
    public void EventItemsLeaveBagAndChestAtLoginAndTheChestRefusesThem()
    {
        // Tết items are in both the bag and the chest. At login they are removed from both, and
        // everything else stays.
        var p = game.Login(Bag(("TET_li_xi_vang", 2), ("Củ Cải Trắng", 1)) + ", huong_dan = 1000, chest_data = "
            + "'{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"TET_li_xi_vang\",\"amount\":3},{\"itemName\":\"HatCaRot\",\"amount\":4}]}'");
        string Chest() => TestGame.Text("SELECT chest_data FROM accounts WHERE username = @u", p.accountUsername) ?? "";
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx1")), Shown(0));
        Assert.True(GameHost.RunUntil(() => Row(p) == "Củ Cải Trắngx1" && !Chest().Contains("TET_") && Chest().Contains("HatCaRot"), 5f), Row(p) + " " + Chest());

        var tet = ItemData.FindItem("TET_li_xi_vang");
        p.TargetAddItemToBackpack(p.Owner, tet, p.ServerAddItem(tet, 1));   // a Tết drop while the event runs (SkRoiKhiThuHoach)
        p.transform.position = Scenes.ChestAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("RuongChua"), "OnMouseDown");
        var chest = ChestUI.Instance;
        // The bag shows the new Tết drop in slot 1 after the radish.
        Assert.True(GameHost.RunUntil(() => chest.DangMo && chest.chestGrid.childCount > 0 && Shows("Củ Cải Trắngx1", "TET_li_xi_vangx1")), Shown(1));
        // Storing it is refused. The bag keeps it, and no Tết item reaches chest_data.
        chest.CatVaoRuong(1, 1);
        Assert.True(GameHost.RunUntil(() => Noticed("Đồ Tết không cất rương được")));
        Assert.True(Shows("Củ Cải Trắngx1", "TET_li_xi_vangx1"), Shown(1));
        Assert.DoesNotContain("TET_", Chest());
    }

    [Fact]
    public void GemTabsAtTheSmithMergeSocketAndDismantleAfterAMapChange()
    {
        string wing = "{\"itemName\":\"CanhThienThan\",\"amount\":1,\"useRandomStatsOnly\":true}";
        // Six level-1 gems, one level-2 gem and five wings, plus one wing equipped in slot 1.
        var p = game.Login("coins = 10500, huong_dan = 1000, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Đá Máu Cấp 1\",\"amount\":6},"
            + "{\"itemName\":\"Đá Máu Cấp 2\",\"amount\":1},"
            + string.Join(",", Enumerable.Repeat(wing, 5)) + "],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"]}'");
        Assert.True(GameHost.RunUntil(() => Shown(0) == "Đá Máu Cấp 1x6" && Inv.equipmentSlots[1].currentItem != null), Shown(0));
        // To the City and back first: each map change closes the open panels (DongPanelKhiQuaMap), the smith's tabs must come back.
        FarmingTests.WalkTo(p, "City");
        GameHost.Frame(100);   // past the portal cooldown
        FarmingTests.WalkTo(p, Scenes.First);
        p.transform.position = Scenes.SmithAt;
        var npc = UnityEngine.Object.FindFirstObjectByType<NPC_UpgradeEquipment>();
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        var ui = KhamDaUI.Instance;
        // Presses the button on the given row of a tab's list.
        void Pick(Transform list, int row) => list.GetChild(row).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // The chosen gem is kept in the bag: the panel reads it again after the call. Each result shows when the forge effect ends.
        ui.nutTab[KhamDaUI.TAB_GHEP].onClick.Invoke();
        Pick(ui.ghepDanhSach, 0);
        Assert.Equal("Máu\nCấp 1", ui.ghepDanhSach.GetChild(0).Find("Ten").GetComponent<TMPro.TextMeshProUGUI>().text);
        ui.ghepNut.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.ghepKetQua.text.StartsWith("Ghép thành công!")), ui.ghepKetQua.text);
        // The merge costs 2000 coins (10500 → 8500).
        Assert.Equal(8500, p.coins.Value);

        ui.nutTab[KhamDaUI.TAB_KHAM].onClick.Invoke();
        npc.btnSelectSlots[1].onClick.Invoke();
        // The new level-2 gem joins the one already held, giving 2, somewhere in slots 0 to 6.
        Assert.True(GameHost.RunUntil(() => Enumerable.Range(0, 7).Any(i => Shown(i) == "Đá Máu Cấp 2x2")));
        GameHost.Frame(15);
        Pick(ui.khamDanhSach, 1);
        // Row 1 of the socket list is the level-2 gem, and the line names it together with the
        // equipped wing.
        Assert.StartsWith("<b>Đá Máu Cấp 2</b>  →  CanhThienThan", ui.khamThongTin.text);
        Assert.True(GameHost.RunUntil(() => ui.khamNutVang.interactable, 8f));
        ui.khamNutVang.onClick.Invoke();   // 8000 coins, 75%
        Assert.True(GameHost.RunUntil(() => ui.khamKetQua.text.StartsWith("Khảm thành công") || ui.khamKetQua.text.StartsWith("Khảm thất bại")), ui.khamKetQua.text);
        // 8500 − 8000 = 500 coins, whatever the outcome.
        Assert.Equal(500, p.coins.Value);

        ui.nutTab[KhamDaUI.TAB_PHAN_GIAI].onClick.Invoke();
        ui.pgTuChon.onClick.Invoke();
        // The auto-select fills the dismantle list. Dismantling takes the last 500 coins and
        // leaves gems in the row.
        Assert.True(GameHost.RunUntil(() => ui.pgNut.interactable, 8f), ui.pgThongTin.text);
        ui.pgNut.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.pgKetQua.text.StartsWith("Phân giải 5 món")), ui.pgKetQua.text);
        Assert.True(GameHost.RunUntil(() => !Row(p).Contains("CanhThienThan") && Row(p).Contains("Đá Máu") && TestGame.Scalar("SELECT coins FROM accounts WHERE username = @u", p.accountUsername) == 0, 5f), Row(p));

        ui.nutTab[KhamDaUI.TAB_KHAM].onClick.Invoke();   // no coins left: the socket buttons stay off
        GameHost.Frame(200);
        Pick(ui.khamDanhSach, 1);
        // The gem line still shows its coin cost, but the coin button stays off.
        Assert.Contains("Vàng: ", ui.khamThongTin.text);
        Assert.False(ui.khamNutVang.interactable);
    }

    [Fact]
    public void RainbowGemFromTheGemMergersPanel()
    {
        var p = game.Login(Bag(("Ngọc Lục Bảo Cấp 1", 2), ("Ngọc Hồng Ngọc Cấp 1", 1), ("Ngọc Lam Bảo Cấp 1", 1), ("Ngọc Hoàng Ngọc Cấp 1", 1)) + ", huong_dan = 1000");
        Assert.True(GameHost.RunUntil(() => Shown(3) == "Ngọc Hoàng Ngọc Cấp 1x1"), Shown(3));
        // The recipe's display name is used to find its row in the panel.
        string rainbow = GemUpgradeManager.Instance.GetRecipes().Single(r => r.ma == "CAUVONG_1").displayName;
        p.transform.position = Scenes.GemNpcAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("NPC_ThoGhepNgoc"), "OnMouseDown");
        var ui = GemUpgradeUI.Instance;
        // Finds the first button whose label starts with that name.
        UnityEngine.UI.Button Rainbow() => ui.contentParent.GetComponentsInChildren<UnityEngine.UI.Button>()
            .First(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text.StartsWith(rainbow));
        Assert.True(ui.mainPanel.activeSelf);
        Assert.True(Rainbow().interactable);

        Rainbow().onClick.Invoke();
        // The panel closes during the merge and opens again once it is done. By then the rainbow
        // row is off, because one colour is missing.
        Assert.True(GameHost.RunUntil(() => !ui.mainPanel.activeSelf));
        Assert.True(GameHost.RunUntil(() => ui.mainPanel.activeSelf && Shows("Ngọc Lục Bảo Cấp 1x1", "Ngọc Thất Sắc Cấp 1x1"), 15f), Shown(0) + " " + Shown(1));
        Assert.False(Rainbow().interactable);   // one colour left
        Assert.True(GameHost.RunUntil(() => Row(p) == "Ngọc Lục Bảo Cấp 1x1,Ngọc Thất Sắc Cấp 1x1", 5f), Row(p));
    }

    [Fact]
    public void TwoQuickMergesAtTheGemMergersPanelLeaveNoDimOverTheScreen()
    {
        // Two gems of each colour are enough for two rainbow merges.
        var p = game.Login(Bag(("Ngọc Lục Bảo Cấp 1", 2), ("Ngọc Hồng Ngọc Cấp 1", 2), ("Ngọc Lam Bảo Cấp 1", 2), ("Ngọc Hoàng Ngọc Cấp 1", 2)) + ", huong_dan = 1000");
        Assert.True(GameHost.RunUntil(() => Shown(3) == "Ngọc Hoàng Ngọc Cấp 1x2"), Shown(3));
        string rainbow = GemUpgradeManager.Instance.GetRecipes().Single(r => r.ma == "CAUVONG_1").displayName;
        p.transform.position = Scenes.GemNpcAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("NPC_ThoGhepNgoc"), "OnMouseDown");
        var ui = GemUpgradeUI.Instance;
        var row = ui.contentParent.GetComponentsInChildren<UnityEngine.UI.Button>()
            .First(b => b.GetComponentInChildren<TMPro.TextMeshProUGUI>().text.StartsWith(rainbow));

        // Pressed twice before the first result is back: both merges are made, one effect after the other.
        row.onClick.Invoke();
        row.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => !ui.mainPanel.activeSelf));
        // The server must hold two rainbow gems. After the panel reopens, no GemMergeOverlay
        // object may remain.
        Assert.True(GameHost.RunUntil(() => p.ServerCountItem("Ngọc Thất Sắc Cấp 1") == 2, 5f), Row(p));
        Assert.True(GameHost.RunUntil(() => ui.mainPanel.activeSelf, 15f), "the panel opens again");
        Assert.Null(GameObject.Find("GemMergeOverlay"));
    }

    [Fact]
    public void LoginDropsItemsNoLongerInTheGameAndUnequipsWrongSlots()
    {
        // An unknown item stack is in the bag. The wing sits in equipment slot 3, and an unknown
        // item sits in slot 4.
        var p = game.Login("inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"MonDaBo\",\"amount\":2},{\"itemName\":\"Củ Cải Trắng\",\"amount\":1}],"
            + "\"equippedItems\":[\"\",\"\",\"\",\"CanhThienThan\",\"AoDaBo\"]}'");
        // At login the wing goes back to the bag after the radish, and the outfit id is cleared.
        Assert.True(GameHost.RunUntil(() => Shows("Củ Cải Trắngx1", "CanhThienThanx1")), Shown(0) + " " + Shown(1));
        Assert.True(Noticed("Đã trả CanhThienThan từ ô trang bị về ba lô"));
        Assert.True(Noticed("Đã dọn 2 vật phẩm không còn tồn tại"));
        Assert.Equal("", p.equippedOutfitId.Value);
        // All saved equipment entries end up empty, and the row holds only the radish and the
        // wing.
        Assert.True(GameHost.RunUntil(() => Row(p) == "Củ Cải Trắngx1,CanhThienThanx1" && Saved(p).equippedItems.All(string.IsNullOrEmpty), 5f), Row(p));
    }

    [Fact]
    public void EquipmentStatsAreRecalculatedOnEquipAndUnequip()
    {
        // The wing carries +40 max health from its random stat.
        var p = game.Login("current_health = 100, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"CanhThienThan\",\"amount\":1,\"randMaxHealth\":40}]}'");
        var hud = PlayerUIManager.Instance;
        Assert.True(GameHost.RunUntil(() => Shows("CanhThienThanx1") && hud.txtHealth.text == "100 / 100"), hud.txtHealth.text);
        InventorySlot.slotBeingDragged = Slot(0);
        Inv.equipmentSlots[1].OnDrop(null);
        InventorySlot.slotBeingDragged = null;
        // 100 + 40 gives a maximum of 140.
        Assert.True(GameHost.RunUntil(() => hud.txtHealth.text == "100 / 140"), hud.txtHealth.text);
        Assert.Equal(140f, p.maxHealth);

        // Health is raised to 140, then the wing is removed. Maximum and current health both drop
        // back to 100.
        p.Heal(40);
        Inv.UnequipSlot(1);
        Assert.True(GameHost.RunUntil(() => p.maxHealth == 100f && hud.txtHealth.text == "100 / 100"), hud.txtHealth.text);
        // The wing returns to the bag still carrying its randMaxHealth of 40.
        Assert.True(GameHost.RunUntil(() => Row(p) == "CanhThienThanx1" && Saved(p).items[0].randMaxHealth == 40f, 5f), Row(p));
    }

    [Fact]
    public void BuyingTenMoreChestSlotsForDiamonds()
    {
        var p = game.Login("diamonds = 35, huong_dan = 1000");
        p.transform.position = Scenes.ChestAt;
        PlayerLoopStandIn.SendMessage(GameObject.Find("RuongChua"), "OnMouseDown");
        var chest = ChestUI.Instance;
        // The chest starts empty with 30 slots. Buying 10 more costs 30 diamonds (35 → 5), for 40
        // of 300.
        Assert.True(GameHost.RunUntil(() => chest.DangMo && chest.txtSoO.text == "0 / 30 ô"), chest.txtSoO.text);
        chest.btnMoThemO.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => chest.txtSoO.text == "0 / 40 ô" && Noticed("Đã mở thêm 10 ô rương! Tổng 40/300.")), chest.txtSoO.text);
        Assert.Equal(5, p.diamonds.Value);
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT chest_data FROM accounts WHERE username = @u", p.accountUsername) ?? "").Contains("\"unlockedSlots\":40")
            && TestGame.Scalar("SELECT diamonds FROM accounts WHERE username = @u", p.accountUsername) == 5, 5f));
    }

    [Fact]
    public void AForgeCardChosenAtTheSmithRaisesTheRateAndIsSpent()
    {
        var p = game.Login("coins = 1500, diamonds = 10, huong_dan = 1000, inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Thẻ May Mắn +15%\",\"amount\":1}],"
            + "\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"]}'");
        Assert.True(GameHost.RunUntil(() => Inv.equipmentSlots[1].currentItem != null && Shows("Thẻ May Mắn +15%x1")), Shown(0));
        p.transform.position = Scenes.SmithAt;
        var npc = UnityEngine.Object.FindFirstObjectByType<NPC_UpgradeEquipment>();
        PlayerLoopStandIn.SendMessage(npc.gameObject, "OnMouseDown");
        npc.btnSelectSlots[1].onClick.Invoke();
        npc.btnUpgradeDiamond.onClick.Invoke();   // the card panel (TheRenChonUI) asks first: 90% + 15%
        // The card's button object is named "The" plus the card type's integer value. A
        // "KhongDung" button is also shown.
        var card = GameObject.Find("The" + (int)LoaiTheRen.TiLe15);
        Assert.NotNull(GameObject.Find("KhongDung"));
        card.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        // With the card, the upgrade succeeds, and the result text says the card was used. The
        // card panel is gone afterwards.
        Assert.True(GameHost.RunUntil(() => npc.txtResult.text.StartsWith("Nâng cấp thành công!"), 15f), npc.txtResult.text);
        Assert.Contains("Thẻ May Mắn +15% đã được dùng.", npc.txtResult.text);
        Assert.Null(GameObject.Find("BangChonTheRen"));
        // The card has left the bag, so the row is empty, and the wing is saved at level 1.
        Assert.True(GameHost.RunUntil(() => Shows() && Saved(p).equippedItemsData?[1]?.upgradeLevel == 1 && Row(p) == "", 5f), Row(p));

        // A second upgrade naming the same card is refused, and coins stay at 1500 − 1000 = 500.
        p.CmdUpgradeEquipment(1, false, (int)LoaiTheRen.TiLe15);   // the card is gone: refused
        Assert.True(GameHost.RunUntil(() => npc.txtResult.text.Contains("Bạn không có Thẻ May Mắn +15% trong ba lô!"), 15f), npc.txtResult.text);
        Assert.Equal(500, p.coins.Value);
    }

    /// <summary>
    /// Builds inventory_data with an empty bag and the wing equipped in slot 1, carrying the given
    /// special gem.
    /// </summary>
    static string Wearing(string gem) => "inventory_data = '{\"unlockedSlots\":30,\"items\":[],\"equippedItems\":[\"\",\"CanhThienThan\",\"\",\"\",\"\"],"
        + "\"equippedItemsData\":[null,{\"itemName\":\"CanhThienThan\",\"amount\":1,\"daDacBiet\":\"" + gem + "\"},null,null,null]}'";

    [Fact]
    public void StinkMagnetAndFreeloaderGemsActOnPlayersAndDropsNearby()
    {
        var stinky = game.Login(Wearing("Da_HoiHam"));
        var magnet = game.Login(Wearing("Da_NamCham") + ", current_health = 100", newClient: true);
        var freeloader = game.Login(Wearing("Da_AnKe") + ", current_health = 10", newClient: true);
        Vector3 at = stinky.transform.position;
        // The other two players stand 1 unit from the wearer of the first gem.
        magnet.transform.position = at + new Vector3(1f, 0f, 0f);
        freeloader.transform.position = at + new Vector3(0f, 1f, 0f);
        // The player at 100 health loses 10 within 3 seconds.
        Assert.True(GameHost.RunUntil(() => magnet.CurrentHealth == 90f, 3f), magnet.CurrentHealth.ToString());
        Assert.True(GameHost.RunUntil(() => Noticed("Mùi hôi nồng nặc từ " + stinky.playerName.Value + "! -10 máu")));
        Assert.Equal(10f, freeloader.CurrentHealth);   // at the 10% floor: spared

        // Creates a dropped radish at the given point and spawns it on the server in the first
        // player's scene.
        GameObject Drop(Vector3 where)
        {
            var drop = UnityEngine.Object.Instantiate(Scenes.DroppedItemPrefab().gameObject, where, Quaternion.identity);
            drop.GetComponent<DroppedItem>().itemData.Value = ItemData.FindItem("Củ Cải Trắng");
            FishNet.InstanceFinder.ServerManager.Spawn(drop, null, stinky.gameObject.scene);
            return drop;
        }
        TestGame.Act(stinky);
        var first = Drop(at);
        // The random state is saved and the seed set, and the state is restored before any assert,
        // so a failed pickup leaves no seed behind.
        var luck = UnityEngine.Random.state;
        UnityEngine.Random.InitState(70051);   // a seed whose next draws all fall in the freeloader's 10% share
        PlayerLoopStandIn.SendMessage(first, "OnMouseDown");
        bool picked = GameHost.RunUntil(() => first == null);   // the pickup (and its draws) runs on the server at the next tick
        UnityEngine.Random.state = luck;
        Assert.True(picked, "the first drop is picked up");
        // The notice counts 1 of 20 shares for today. The picker and the freeloader each end with
        // one radish.
        Assert.True(GameHost.RunUntil(() => Noticed("Đá Ăn Ké: " + stinky.playerName.Value + " nhặt Củ Cải Trắng, bạn cũng được x1! (1/20 hôm nay)")));
        Assert.True(GameHost.RunUntil(() => Row(freeloader) == "Củ Cải Trắngx1" && Row(stinky) == "Củ Cải Trắngx1", 5f), Row(freeloader));

        var second = Drop(magnet.transform.position + new Vector3(1f, 0f, 0f));
        // The drop placed by the magnet wearer is picked up and lands in that player's row.
        Assert.True(GameHost.RunUntil(() => second == null && Row(magnet) == "Củ Cải Trắngx1", 5f), Row(magnet));
        Assert.Equal("Củ Cải Trắngx1", Row(freeloader));   // a share at most every 5 s
    }
}
