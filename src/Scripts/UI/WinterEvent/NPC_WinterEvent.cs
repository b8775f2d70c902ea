/*
 * Clicking or interacting with this winter NPC shows a welcome line, then opens the submit or shop
 * window depending on the current day, but only in winter. The ambient chat coroutine is restarted
 * before the distance and season checks, so a refused click still shows the welcome. The static
 * lookups scan every instance in the scene, inactive ones included, so code without a reference to
 * the NPC can read its configured box and stock.
 */
using UnityEngine;
using TMPro;
using System.Collections;

/// <summary>
/// NPC Ông Già Tuyết.
///   - Click NPC → mở Shop Phase (Mua sắm) hoặc Submit Phase (Nộp hộp).
/// </summary>
public class NPC_WinterEvent : MonoBehaviour
{
    /// <summary>
    /// Returns the first non-null hopDuocNop found, or null if no instance sets one.
    /// FindObjectsSortMode.None gives no ordering, so with several configured NPCs the winner is
    /// arbitrary.
    /// </summary>
    public static ItemData LayHopDuocNop()
    {
        NPC_WinterEvent[] deTim = UnityEngine.Object.FindObjectsByType<NPC_WinterEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < deTim.Length; i++)
        {
            if (deTim[i] != null && deTim[i].hopDuocNop != null) return deTim[i].hopDuocNop;
        }
        return null;
    }

    /// <summary>
    /// Same scan as LayHopDuocNop, but instances with a null or empty shopItems are skipped. Null
    /// means no NPC has stock.
    /// </summary>
    public static WinterShopItem[] LayKhoHang()
    {
        NPC_WinterEvent[] deTim = UnityEngine.Object.FindObjectsByType<NPC_WinterEvent>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int i = 0; i < deTim.Length; i++)
        {
            if (deTim[i] != null && deTim[i].shopItems != null && deTim[i].shopItems.Length > 0)
                return deTim[i].shopItems;
        }
        return null;
    }

    [Header("Cài đặt Shop Mùa Đông")]
    [Tooltip("Kho hàng tổng. Mỗi kỳ hệ thống bốc ngẫu nhiên 10 món ra bán.\n\nSERVER đọc thẳng từ đây khi người chơi bấm đổi — giá lấy ở đây, không tin con số client gửi lên.")]
    public WinterShopItem[] shopItems;

    [Tooltip("CHỈ hộp này được nộp lấy điểm. Để trống thì nhận mọi hộp quà (kiểu cũ).\n\nVì sao phải khoá: giá trị các hộp chênh nhau hàng trăm lần (Hộp Đá Huyền Bí mở ra trung bình ~2 triệu xu, Hộp Hạt Giống ~1.200 xu) mà điểm nhận về thì như nhau — nộp nhầm hộp xịn là mất trắng.")]
    public ItemData hopDuocNop;

    [Header("Giao diện Bong bóng Chat")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    [Header("Nội dung hội thoại")]
    public string[] chatLines;
    public string[] welcomeLines;

    [Header("Thời gian hội thoại")]
    public float chatInterval = 8f;
    public float displayDuration = 3f;

    private Coroutine chatCoroutine;

    private void Start()
    {
        chatCoroutine = StartCoroutine(RoutineRandomChat());
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return; // click xuyên qua UI thì không tính
        Interact();
    }

    public void Interact()
    {
        // Stopping the old loop first leaves one coroutine driving the bubble. Two running loops
        // would hide and show it against each other.
        if (chatCoroutine != null) StopCoroutine(chatCoroutine);

        if (welcomeLines != null && welcomeLines.Length > 0 && txtChat != null && chatBubble != null)
        {
            string welcome = welcomeLines[Random.Range(0, welcomeLines.Length)];
            txtChat.text = welcome;
            chatBubble.SetActive(true);
        }
        // Passing true makes the new loop wait displayDuration before its first hide, so the
        // welcome stays on screen. For example, with displayDuration 3 it is visible for 3 s.
        chatCoroutine = StartCoroutine(RoutineRandomChat(true));

        // The fallback lookup includes inactive objects, so a manager whose window is currently
        // hidden is still found.
        if (WinterShopUIManager.Instance == null)
            WinterShopUIManager.Instance = UnityEngine.Object.FindAnyObjectByType<WinterShopUIManager>(FindObjectsInactive.Include);

        // ── Click trong game ⇒ phải đứng sát ông già tuyết ──────────────────────
        PlayerWinterEvent nguoiChoi = PlayerWinterEvent.LocalInstance;
        // The distance check is skipped when there is no local player, so interaction then
        // proceeds. The limit of 6 units is fixed here and is separate from any inspector value.
        if (nguoiChoi != null &&
            Vector2.Distance(transform.position, nguoiChoi.transform.position) > 6f)
        {
            if (WinterShopUIManager.Instance != null)
                WinterShopUIManager.Instance.ShowPopup("Thông Báo", "Bạn đang đứng quá xa NPC!");
            return;
        }

        if (TimeManager.Instance == null) return;

        // Kiểm tra mùa Đông
        if (TimeManager.Instance.GetCurrentSeason() != "Đông")
        {
            if (WinterShopUIManager.Instance != null)
                WinterShopUIManager.Instance.ShowPopup("Thông Báo", "Sự kiện chỉ diễn ra vào Mùa Đông!");
            return;
        }

        // The submit phase is tested first, so a day that counts as both phases opens the submit
        // window. A day in neither phase opens nothing, without a popup.
        int day = TimeManager.Instance.currentDay.Value;

        if (WinterEventCore.IsSubmitPhase(day))
        {
            if (WinterShopUIManager.Instance != null)
                WinterShopUIManager.Instance.OpenSubmitPhase();
        }
        else if (WinterEventCore.IsShopPhase(day))
        {
            if (WinterShopUIManager.Instance != null)
                WinterShopUIManager.Instance.OpenShopPhase(this);
        }
    }

    private IEnumerator RoutineRandomChat(bool startWithDisplay = false)
    {
        if (startWithDisplay)
        {
            yield return new WaitForSeconds(displayDuration);
        }

        while (true)
        {
            if (chatBubble != null) chatBubble.SetActive(false);
            // The wait is drawn between 3 s and chatInterval. With chatInterval 8, the wait falls
            // between 3 and 8 s. With chatInterval 2, Max raises the upper bound to 3, so the wait
            // is always 3 s.
            float waitTime = Random.Range(3f, Mathf.Max(3f, chatInterval));
            yield return new WaitForSeconds(waitTime);

            if (chatLines != null && chatLines.Length > 0 && txtChat != null && chatBubble != null)
            {
                string line = chatLines[Random.Range(0, chatLines.Length)];
                txtChat.text = line;
                chatBubble.SetActive(true);
                yield return new WaitForSeconds(displayDuration);
            }
            else
            {
                // With no lines or no bubble, the bubble stays hidden and the loop simply waits
                // another random interval.
                yield return null;
            }
        }
    }
}
