/*
 * Shows a pet-challenge request panel naming the challenger, and on accept or decline sends that
 * name with the answer through PetCombatManager.CmdReplyChallenge, then hides the panel and clears
 * the stored name.
 */
using UnityEngine;
using TMPro;
using FishNet.Object;
using FishNet.Connection;

public class ChallengeRequestUI : MonoBehaviour
{
    public static ChallengeRequestUI Instance;

    [Header("UI References")]
    public GameObject panel;
    public TextMeshProUGUI messageText;

    private string currentChallengerName;

    private void Awake()
    {
        // Only the first instance becomes the static Instance; any later one still hides its own
        // panel but is not reachable through Instance.
        if (Instance == null)
            Instance = this;

        if (panel != null)
            panel.SetActive(false);
    }

    public void ShowRequest(string challengerName)
    {
        currentChallengerName = challengerName;

        if (messageText != null)
            messageText.text = $"Người chơi <color={(GiaoDienChung.CoC ? "#C84F78" : "yellow")}>{challengerName}</color> muốn thách đấu Pet với bạn!";

        if (panel != null)
            panel.SetActive(true);
    }

    public void OnAcceptClicked()
    {
        // A reply is sent only while a name is stored, and HidePanel clears it, so a repeated
        // click after hiding sends nothing.
        if (PetCombatManager.Instance != null && !string.IsNullOrEmpty(currentChallengerName))
        {
            PetCombatManager.Instance.CmdReplyChallenge(currentChallengerName, true);
        }
        HidePanel();
    }

    public void OnDeclineClicked()
    {
        if (PetCombatManager.Instance != null && !string.IsNullOrEmpty(currentChallengerName))
        {
            PetCombatManager.Instance.CmdReplyChallenge(currentChallengerName, false);
        }
        HidePanel();
    }

    private void HidePanel()
    {
        if (panel != null)
            panel.SetActive(false);
        currentChallengerName = "";
    }
}
