// Tapping another player's character (PlayerNameUI.OnMouseDown) opens its small menu (ChamNguoiChoiUI): Thông tin, Hành Động,
// Kết Duyên, Tặng quà (the bag's selected item). The tapping player is the client on screen (PlayerStats.Instance: the last logged in).
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class SocialTests
{
    internal static void Tap(PlayerStats target, string entry)
    {
        // The tap reaches the target's object as the OnMouseDown message, the handler that opens
        // the menu.
        PlayerLoopStandIn.SendMessage(target.gameObject, "OnMouseDown");
        // GameObject.Find only sees active objects, so this also fails unless the tap left the
        // menu panel open.
        Press(GameObject.Find("BangChamNguoiChoi"), entry);
    }
    /// <summary>
    /// Only active child buttons are searched, and First throws when no name matches exactly, which
    /// fails the test.
    /// </summary>
    static void Press(GameObject panel, string button) => panel.GetComponentsInChildren<Button>().First(b => b.name == button).onClick.Invoke();

    [Fact]
    public void TapAPlayerThenHanhDongSendsAFunAction()
    {
        var b = Online();
        // Logged in last, a is the client on screen and so the one who taps b.
        var a = Online(row: "coins = 6000", newClient: true);
        Tap(b, "HanhDong");
        Assert.True(HanhDongVuiUI.DangMo);
        Press(GameObject.Find("BangHanhDongVui"), "Nut" + HanhDongVui.ThaLike);
        Assert.True(GameHost.RunUntil(() => a.GetComponentInChildren<PlayerChatBubble>(true).bubbleText.text == "Thả like cho " + b.playerName.Value + "!"), "the like");
        // The stored coins fall from 6000 to 1000, so the like costs 5000.
        Assert.True(GameHost.RunUntil(() => Col("coins", a) == 1000), "paid");
    }

    [Fact]
    public void TapAPlayerThenKetDuyenProposesWithTheRing()
    {
        var b = Online(row: "gender = 1");
        // a's bag holds a single Nhẫn Bạc, the ring the proposal uses.
        var a = Online(row: "inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Nhẫn Bạc\",\"amount\":1}]}'", newClient: true);
        Tap(b, "KetDuyen");
        Press(GameObject.Find("NgoLoi"), "Cach0");   // Kết Duyên · Nhẫn Bạc
        Assert.True(GameHost.RunUntil(() => Said("Đã ngỏ lời với " + b.playerName.Value)), "proposed");
    }

    [Fact]
    public void TapAPlayerThenTangQuaMailsTheSelectedBagItem()
    {
        // b's mail starts as NULL, which is why the later read falls back to an empty string.
        var b = Online(row: "mail_data = NULL");
        var a = Online(row: "inventory_data = '{\"unlockedSlots\":30,\"items\":[{\"itemName\":\"Củ Cải Trắng\",\"amount\":3}]}'", newClient: true);
        var inv = InventoryManager.Instance;
        // The bag loads from the row asynchronously; the slot is selected only once it shows all 3
        // radishes.
        Assert.True(GameHost.RunUntil(() => inv.allBackpackSlots[0].GetComponent<InventorySlot>().amount == 3), "the bag");
        // Opening the slot's action menu makes it the bag's selected item, which Tặng quà sends.
        inv.ShowActionMenu(inv.allBackpackSlots[0].GetComponent<InventorySlot>());
        Tap(b, "TangQua");
        Assert.True(GameHost.RunUntil(() => Said("Đã gửi 1x Củ Cải Trắng tới hòm thư của " + b.playerName.Value + "!")), "sent");
        // Exactly one radish leaves: a's saved bag drops from 3 to 2 while b's mail names a as the
        // giver.
        Assert.True(GameHost.RunUntil(() => (TestGame.Text("SELECT mail_data FROM accounts WHERE username = @u", b.accountUsername) ?? "").Contains("Quà tặng từ " + a.playerName.Value)
            && TestGame.Text("SELECT inventory_data FROM accounts WHERE username = @u", a.accountUsername).Contains("\"Củ Cải Trắng\",\"amount\":2"), 5f), "mailed");
    }
}
