// The start and the login, as a player does them: the host boots the first scene and takes the Host button's path; the account is
// registered and logged in through the login screen (AuthUIManager), against the local MariaDB (db/schema.sql loaded).
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class LoginTests : IDisposable
{
    readonly TestGame game = new TestGame();
    public void Dispose() => game.Dispose();

    [Fact]
    public void RegisterThenLogInSpawnsTheCharacterFromItsRow()
    {
        string id = Guid.NewGuid().ToString("N").Substring(0, 8), user = "t" + id, name = "Tn" + id, pass = "matkhau1";
        var ui = UnityEngine.Object.FindFirstObjectByType<AuthUIManager>();

        // A name with a space is refused by the server's IsValidCharName (a client that skips the screen's own check).
        AuthManager.Instance.CmdRegister(user, pass, "Ten Sai", 0);
        GameHost.Frame();
        Assert.StartsWith("Tên nhân vật không được có dấu cách", ui.txtStatus.text);

        ui.btnSwitchToRegister.onClick.Invoke();
        ui.inputRegUser.text = user;
        ui.inputRegPass.text = ui.inputRegConfirmPass.text = pass;
        ui.inputCharName.text = name;
        ui.btnRegister.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.txtStatus.text == "Đăng ký tài khoản thành công!"), ui.txtStatus.text);
        Assert.True(GameHost.RunUntil(() => ui.panelLogin.activeSelf), "back to the login panel");
        TestGame.Sql("UPDATE accounts SET level = 7, coins = 1234 WHERE username = @u", user);

        ui.inputLoginUser.text = user;
        ui.inputLoginPass.text = pass;
        ui.btnLogin.onClick.Invoke();
        Assert.True(GameHost.RunUntil(() => ui.txtStatus.text == "Đăng nhập thành công!"), ui.txtStatus.text);

        var player = UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None).Single(p => p.accountUsername == user);
        Assert.True(player.IsOwner);
        Assert.Equal("SampleScene", player.gameObject.scene.name);
        Assert.Equal(name, player.playerName.Value);
        Assert.Equal(7, player.currentLevel.Value);
        Assert.Equal(1234, player.coins.Value);
        Assert.True(GameHost.RunUntil(() => !ui.gameObject.activeSelf), "the login window closes");
    }
}
