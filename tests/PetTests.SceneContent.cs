// The pets area's HUD pieces that the scenes hold: the dig quest's HUD and the world boss's HP bar.
using System;
using TMPro;
using UnityEngine;
using Xunit;

public partial class PetTests
{
    // A quest taken from the Digger lists its points on the HUD (the one of this map marked); a dig counts down there until its result.
    [Fact]
    public void TheDigHudListsTheQuestsPointsAndCountsDownADig()
    {
        var p = game.Login(row: "diamonds = 40, current_health = 100");
        Click(p, Scenes.PetThoDao, typeof(NPC_Digger));
        Btn("DiggerCanvas", "BtnMuaMay").onClick.Invoke();
        // The quest is taken only after the machine shows 100/100 uses, since a quest asked for
        // without a machine is refused.
        Assert.True(GameHost.RunUntil(() => DigState().Contains("Máy đào còn <b>100/100</b> lần."), 3), DigState());
        Btn("DiggerCanvas", "BtnNhanNv").onClick.Invoke();
        var list = Serialized.Get<TextMeshProUGUI>(DigQuestUI.Instance, "txtDanhSach");
        var dig = Serialized.Get<TextMeshProUGUI>(DigQuestUI.Instance, "txtDangDao");
        // The fifth point of the list is the one on this map, and it carries the "← ĐANG Ở ĐÂY"
        // mark.
        Assert.True(GameHost.RunUntil(() => list.text.Contains("5. " + TenMap.Hien(Scenes.First) + " ← ĐANG Ở ĐÂY"), 3), list.text);
        Assert.True(list.gameObject.activeInHierarchy);

        // Digging the first point: "Đang đào... Ns — đứng yên!" until the result, then the point is done.
        DigResultMsg? ketQua = null;
        Action<DigResultMsg> nghe = m => ketQua = m;
        PlayerDigging.OnKetQua += nghe;
        try
        {
            // (6, -9) stands on the point dug here; the same spot digs hub_1 in the Digger test.
            p.transform.position = new Vector3(6f, -9f, 0f);
            EventTests.UseFromBag(p, "Máy Đào");
            Assert.True(GameHost.RunUntil(() => dig.text.StartsWith("Đang đào... ") && dig.text.EndsWith("s — đứng yên!"), 3), dig.text);
            // 35 s leaves room for a dig of up to 30 s.
            Assert.True(GameHost.RunUntil(() => ketQua != null, 35), "dig result");
            Assert.Equal("", dig.text);
            Assert.True(GameHost.RunUntil(() => list.text.Contains(". " + TenMap.Hien(Scenes.First) + " — xong"), 3), list.text);
        }
        finally { PlayerDigging.OnKetQua -= nghe; }
    }

    // The boss's HP bar over its spawn point: none while no boss is up; its name and health, following it, while it is.
    [Fact]
    public void TheWorldBossHpBarShowsItsHealthWhileItIsUp()
    {
        game.Login();
        var boss = WorldBossManager.Instance;
        var time = global::TimeManager.Instance;
        var bar = UnityEngine.Object.FindFirstObjectByType<WorldBossFloatingUI>(FindObjectsInactive.Include);
        Assert.False(bar.hpSlider.gameObject.activeInHierarchy);
        // A random year gives a date the world's saved boss state has not seen.
        time.AdminSetTime(14, -1, 100 + new System.Random().Next(1000000), 23, 0);
        time.AdminAdvanceToNextDay();
        Assert.True(GameHost.RunUntil(() => bar.hpSlider.gameObject.activeInHierarchy, 2), "the bar shows");
        Assert.Equal(("Rồng Lửa", 5000000f, 5000000f), (bar.txtName.text, bar.hpSlider.maxValue, bar.hpSlider.value));
        // HP is set on the server's value; the bar must pick up the change by itself.
        boss.currentHp.Value = 1234567;   // worn down
        Assert.True(GameHost.RunUntil(() => bar.hpSlider.value == 1234567f, 2), "the bar follows its health");
    }
}
