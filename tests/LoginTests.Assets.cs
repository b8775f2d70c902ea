// The language buttons of the settings panel (reachable from the login screen) change the login screen's sentences through the
// language tables Resources/NgonNgu/<en|zh|ja>; a sentence no table holds keeps its Vietnamese source.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public partial class LoginTests
{
    [Fact]
    public void LanguageButtonsTranslateTheLoginScreen()
    {
        var ui = Ui;
        // A status sentence is put on screen first so the language buttons can be seen to
        // translate text already shown.
        ui.btnLogin.onClick.Invoke();   // empty fields: the status line asks for them
        Assert.Equal("Vui lòng điền đầy đủ tên đăng nhập và mật khẩu!", ui.txtStatus.text);
        var label = ui.btnLogin.GetComponentInChildren<TextMeshProUGUI>(true);
        var settings = Object.FindFirstObjectByType<SettingsUIManager>(FindObjectsInactive.Include);
        settings.btnOpenSettings.onClick.Invoke();
        Button Language(string code) => settings.panelSettings.GetComponentsInChildren<Button>(true).Single(b => b.name == "Nut_" + code);
        // Vietnamese is restored even when an assertion fails, so later tests do not read
        // translated text.
        try
        {
            Language("en").onClick.Invoke();
            Assert.Equal("Please enter both your username and password!", ui.txtStatus.text);
            Assert.Equal("Log In", label.text);
            Assert.Equal("Password", ((TextMeshProUGUI)ui.inputLoginPass.placeholder).text);
            Language("ja").onClick.Invoke();
            Assert.Equal("ログイン", label.text);
            Language("zh").onClick.Invoke();
            Assert.Equal("登录", label.text);
        }
        finally { Language("vi").onClick.Invoke(); }
        Assert.Equal("Đăng Nhập", label.text);
        // Switching back retranslates the status line already shown to its Vietnamese source.
        Assert.Equal("Vui lòng điền đầy đủ tên đăng nhập và mật khẩu!", ui.txtStatus.text);
    }
}
