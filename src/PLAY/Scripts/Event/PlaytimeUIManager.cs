using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Purpose: HUD countdown to next playtime reward + unclaimed-mail notification badge

/// <summary>
/// PlaytimeUIManager hiển thị đồng hồ đếm ngược mốc quà tiếp theo trên màn hình.
/// Nó cũng đếm số thư chưa nhận để hiển thị huy hiệu thông báo.
/// </summary>
public class PlaytimeUIManager : MonoBehaviour
{
    public static PlaytimeUIManager Instance;

    [Header("Tham chiếu UI HUD")]
    public TextMeshProUGUI txtCountdown;
    public GameObject mailNotificationBadge;
    public TextMeshProUGUI txtUnclaimedCount;

    private void Awake()
    {
        // The first instance wins; any later copy destroys its whole GameObject.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Update()
    {
        if (PlayerStats.Instance == null) return;

        // Looked up every frame, so it follows whichever player is current and waits until one
        // exists.
        PlayerMailbox mb = PlayerStats.Instance.GetComponent<PlayerMailbox>();
        if (mb == null) return;

        UpdateCountdown(mb);
        UpdateMailBadge(mb);
    }

    private void UpdateCountdown(PlayerMailbox playerMailbox)
    {
        if (txtCountdown == null) return;

        PlayerMailbox.RewardMilestone nextMilestone = null;
        float totalMins = playerMailbox.currentPlayedSeconds.Value / 60f;

        // Tìm mốc nhận quà tiếp theo chưa đạt đủ thời gian
        foreach (var m in playerMailbox.milestones)
        {
            if (totalMins < m.minutes)
            {
                nextMilestone = m;
                break;
            }
        }

        if (nextMilestone != null)
        {
            float requiredSeconds = nextMilestone.minutes * 60f;
            // Clamped at zero. Example: 90.5 s remaining shows "01:30".
            float remainSeconds = Mathf.Max(0, requiredSeconds - playerMailbox.currentPlayedSeconds.Value);

            int minutes = (int)(remainSeconds / 60f);
            int seconds = (int)(remainSeconds % 60f);
            txtCountdown.text = string.Format("{0:00}:{1:00}", minutes, seconds);
        }
        else
        {
            // Shown once every milestone has been reached, or when the list is empty.
            txtCountdown.text = "Hết Quà";
        }
    }

    private void UpdateMailBadge(PlayerMailbox playerMailbox)
    {
        if (mailNotificationBadge == null) return;

        int unclaimedCount = 0;
        for (int i = 0; i < playerMailbox.mailbox.Count; i++)
        {
            if (!playerMailbox.mailbox[i].isClaimed)
            {
                unclaimedCount++;
            }
        }

        // The badge is hidden when nothing is left unclaimed.
        if (unclaimedCount > 0)
        {
            mailNotificationBadge.SetActive(true);
            if (txtUnclaimedCount != null)
                txtUnclaimedCount.text = unclaimedCount.ToString();
        }
        else
        {
            mailNotificationBadge.SetActive(false);
        }
    }
}
