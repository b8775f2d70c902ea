using UnityEngine;
using TMPro;

/// <summary>
/// Phần chung của trò chơi Lưới và Chợ Đen với Quản Giáo: giữ tiền cược của ván,
/// báo thắng/thua về PrisonWardenNPC đúng một lần, đóng bàn giữa chừng tính là thua.
/// </summary>
public abstract class TroChoiQuanGiao : MonoBehaviour
{
    protected int currentBetAmount;
    protected PrisonWardenNPC currentWarden;
    protected bool isGameActive;
    private bool quitReported;

    protected void BatDauVan(int betAmount, PrisonWardenNPC warden)
    {
        currentBetAmount = betAmount;
        currentWarden = warden;
        quitReported = false;
        isGameActive = true;
    }

    /// Báo kết quả ván về Quản Giáo (một lần mỗi ván).
    protected void BaoKetQua(bool thang)
    {
        isGameActive = false;
        if (!quitReported && currentWarden != null && PlayerStats.Instance != null)
            currentWarden.ClaimCardGameRewardServerRpc(currentBetAmount, thang, null);
        quitReported = true;
    }

    /// Đóng bàn: chưa có kết quả thì tính thua.
    protected void DongBan(GameObject panel)
    {
        if (panel != null) panel.SetActive(false);
        BaoKetQua(false);
    }

    protected static void DatChu(TextMeshProUGUI t, string s)
    {
        if (t != null) t.text = s;
    }
}
