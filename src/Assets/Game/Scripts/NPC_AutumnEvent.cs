/*
 * Runs the autumn fishing event NPC. It holds the normal and VIP trap items with their prices and
 * the top-10 reward table. LayCauHinh lets other code find this configuration in the scene.
 * Interact, called on click or from outside, first resets the chat bubble to a welcome line. It
 * then reads the date from TimeManager and asks AutumnEventCore which phase applies, opening the
 * shop, submit or reward view, or a popup when no phase matches.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TMPro;

public class NPC_AutumnEvent : MonoBehaviour
{
    [Header("Bẫy Thường (Bằng Xu)")]
    public ItemData normalTrapItem;
    public int normalTrapPriceXu;

    [Header("Bẫy VIP (Bằng Kim Cương)")]
    public ItemData vipTrapItem;
    public int vipTrapPriceDiamond;

    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Nội dung hội thoại")]
    public string[] chatLines;
    public string[] welcomeLines;

    [Header("Cấu hình Quà Top 10")]
    public List<AutumnRewardConfig> topRewards = new List<AutumnRewardConfig>();

    /// <summary>Tìm NPC mùa thu đang có cấu hình.</summary>
    public static NPC_AutumnEvent LayCauHinh()
    {
        // Including inactive objects means a disabled NPC still counts. With
        // FindObjectsSortMode.None the order is unspecified, so when several NPCs qualify, which
        // one is returned is not fixed.
        var tatCa = Object.FindObjectsByType<NPC_AutumnEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        // Ưu tiên NPC đã cấu hình đủ, nếu không có thì lấy NPC đầu tiên.
        foreach (var npc in tatCa)
        {
            // An NPC counts as configured when it has a normal trap item and at least one top
            // reward. The VIP trap is not checked here.
            if (npc != null && npc.normalTrapItem != null && npc.topRewards != null && npc.topRewards.Count > 0)
                return npc;
        }
        // The fallback returns any NPC even if it is unconfigured, so callers must check its
        // fields. The method returns null only when no NPC exists at all.
        foreach (var npc in tatCa)
        {
            if (npc != null) return npc;
        }
        return null;
    }

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;
    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat(false));
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        Interact();
    }

    /// <summary>
    /// Mở UI sự kiện theo giai đoạn hiện tại.
    /// </summary>
    public void Interact()
    {
        if (chatCoroutine != null)
        {
            StopCoroutine(chatCoroutine);
        }

        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            string randomWelcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
            txtChat.text = randomWelcome;
            chatBubble.SetActive(true);
        }
        chatCoroutine = StartCoroutine(RoutineRandomChat(true));

        // If the cached singleton is empty, this looks it up once, including inactive panels, so a
        // hidden UI can still be opened.
        if (AutumnEventUIManager.Instance == null)
        {
            AutumnEventUIManager.Instance = FindAnyObjectByType<AutumnEventUIManager>(FindObjectsInactive.Include);
        }

        // Without a clock the greeting has already played, but no panel or popup opens.
        if (TimeManager.Instance == null) return;

        int currentMonth = TimeManager.Instance.currentMonth.Value;
        int currentDay = TimeManager.Instance.currentDay.Value;
        int currentYear = TimeManager.Instance.currentYear.Value;

        // The racing check uses only the month and runs first. If the core's ranges overlapped
        // with submit or reward, this branch would win.
        if (AutumnEventCore.IsRacingPhase(currentMonth))
        {
            if (AutumnEventUIManager.Instance != null)
            {
                // Items and prices go to the UI straight from the inspector fields set on this
                // NPC.
                AutumnEventUIManager.Instance.OpenShopPhase(normalTrapItem, normalTrapPriceXu, vipTrapItem, vipTrapPriceDiamond);
            }
        }
        else if (AutumnEventCore.IsSubmitPhase(currentMonth, currentDay))
        {
            if (AutumnEventUIManager.Instance != null)
            {
                AutumnEventUIManager.Instance.OpenSubmitPhase();
            }
        }
        else if (AutumnEventCore.IsRewardPhase(currentMonth, currentDay))
        {
            if (AutumnEventUIManager.Instance != null)
            {
                AutumnEventUIManager.Instance.OpenRewardPhase(topRewards);
            }
        }
        else
        {
            if (AutumnEventUIManager.Instance != null)
            {
                AutumnEventUIManager.Instance.ShowPopup("Thông Báo", "Sự kiện Câu Cá Mùa Thu chỉ diễn ra vào Tháng 7, 8 và 9. Hẹn gặp lại vào năm sau!");
            }
        }
    }

    IEnumerator RoutineRandomChat(bool startWithDisplay)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);
            // The wait follows the same rule as elsewhere: from 3 up to chatInterval, and exactly
            // 3 seconds when chatInterval is below 3.
            float waitTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(waitTime);
            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string randomLine = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = randomLine;
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                yield return null;
            }
        }
    }
}
