/*
 * Shows the land-rental panel with one slot per LandPlotGroup listed by
 * LandRentalManager.Instance. OpenUI shows the panel, builds the slots and hooks the rented flag,
 * tenant name and end-day change events of each group. CloseUI and OnDestroy unhook them, and a
 * subscribed flag keeps the hooks from being added twice. While the panel is visible, any hooked
 * change rebuilds every slot. ShowResult reports an action's outcome through GameNotice and a
 * timed result panel, then refreshes the slots.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Quản lý toàn bộ giao diện thuê đất.
///
/// Mỗi slot đại diện 1 LandPlotGroup.
/// </summary>
public class LandRentalUI : MonoBehaviour
{
    /// <summary>
    /// Set by the first LandRentalUI to wake. Any later copy destroys its own GameObject in Awake,
    /// so Instance refers to the first one.
    /// </summary>
    public static LandRentalUI Instance;

    [Header("Panel chinh")]
    public GameObject mainPanel;

    [Header("Slot UI — 1 slot cho moi manh dat")]
    public Transform slotContainer;
    public GameObject slotPrefab;

    [Header("Thong bao ket qua")]
    public GameObject resultPanel;
    public TextMeshProUGUI txtResultMessage;
    public float resultDisplayTime = 3f;

    [Header("Nut dong")]
    public Button btnClose;

    /// <summary>
    /// Holds the slots made by the last BuildSlots call, so the next call can destroy them before
    /// creating new ones.
    /// </summary>
    private List<LandRentalSlotUI> slots = new List<LandRentalSlotUI>();
    /// <summary>
    /// Kept so that a new ShowResult can stop the running hide timer before starting another.
    /// </summary>
    private Coroutine resultCoroutine;

    // ================================================================
    // LIFECYCLE
    // ================================================================

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            return;
        }

        Destroy(gameObject);
    }

    private void Start()
    {
        if (btnClose != null)
        {
            btnClose.onClick.AddListener(CloseUI);
        }

        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        if (resultPanel != null)
        {
            resultPanel.SetActive(false);
        }
    }

    // ================================================================
    // MO / DONG
    // ================================================================

    public void OpenUI()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(true);
        }

        // Slots are built before subscribing, so the panel shows current data at once and later
        // changes rebuild it through RefreshIfOpen.
        BuildSlots();
        SubscribeToPlotChanges();
    }

    public void CloseUI()
    {
        if (mainPanel != null)
        {
            mainPanel.SetActive(false);
        }

        UnsubscribeFromPlotChanges();
    }

    // ================================================================
    // LANG NGHE THAY DOI TU SERVER
    // ================================================================

    private bool subscribed = false;

    private void OnDestroy()
    {
        UnsubscribeFromPlotChanges();
    }

    private void SubscribeToPlotChanges()
    {
        // Repeated OpenUI calls without a CloseUI in between add each handler only once. Groups
        // added to allPlotGroups after this point get no handlers until the next subscription.
        if (subscribed || LandRentalManager.Instance == null)
        {
            return;
        }

        foreach (LandPlotGroup group in LandRentalManager.Instance.allPlotGroups)
        {
            if (group == null)
            {
                continue;
            }

            group.isRented.OnChange += OnPlotDataChanged;
            group.tenantCharname.OnChange += OnPlotTextChanged;
            group.rentEndDay.OnChange += OnPlotIntChanged;
        }

        subscribed = true;
    }

    private void UnsubscribeFromPlotChanges()
    {
        // With the manager gone there is nothing to unhook, so only the flag is reset, and a later
        // OpenUI can subscribe again.
        if (!subscribed || LandRentalManager.Instance == null)
        {
            subscribed = false;
            return;
        }

        foreach (LandPlotGroup group in LandRentalManager.Instance.allPlotGroups)
        {
            if (group == null)
            {
                continue;
            }

            group.isRented.OnChange -= OnPlotDataChanged;
            group.tenantCharname.OnChange -= OnPlotTextChanged;
            group.rentEndDay.OnChange -= OnPlotIntChanged;
        }

        subscribed = false;
    }

    // Callbacks — phai khop signature SyncVar<bool/string/int>
    private void OnPlotDataChanged(bool prev, bool next, bool asServer) { RefreshIfOpen(); }
    private void OnPlotTextChanged(string prev, string next, bool asServer) { RefreshIfOpen(); }
    private void OnPlotIntChanged(int prev, int next, bool asServer) { RefreshIfOpen(); }

    /// <summary>
    /// The three handlers above differ only in their parameter types so they can match bool, string
    /// and int change events. Changes that arrive while the panel is hidden are ignored, because
    /// OpenUI rebuilds anyway.
    /// </summary>
    private void RefreshIfOpen()
    {
        if (mainPanel != null && mainPanel.activeSelf)
        {
            BuildSlots();
        }
    }

    // ================================================================
    // XAY SLOT UI
    // ================================================================

    private void BuildSlots()
    {
        // Xoa slot cu
        foreach (LandRentalSlotUI slot in slots)
        {
            if (slot != null)
            {
                Destroy(slot.gameObject);
            }
        }
        // Unity's Destroy takes effect at the end of the frame, so the old slot objects stay in
        // slotContainer until then, while the list is emptied now.
        slots.Clear();

        // This check comes after the clearing, so missing references leave an empty panel rather
        // than stale slots.
        if (LandRentalManager.Instance == null || slotContainer == null || slotPrefab == null)
        {
            return;
        }

        // Tao slot moi — moi plot group 1 slot
        foreach (LandPlotGroup group in LandRentalManager.Instance.allPlotGroups)
        {
            if (group == null)
            {
                continue;
            }

            GameObject slotObj = Instantiate(slotPrefab, slotContainer);
            LandRentalSlotUI slotUI = slotObj.GetComponent<LandRentalSlotUI>();

            if (slotUI != null)
            {
                slotUI.Setup(group);
                slots.Add(slotUI);
            }
        }
    }

    // ================================================================
    // THONG BAO KET QUA
    // ================================================================

    public void ShowResult(bool success, string message)
    {
        GameNotice.Show(message, success ? GameNotice.Kind.Success : GameNotice.Kind.Error);

        if (resultPanel != null && txtResultMessage != null)
        {
            // Stopping the previous timer keeps its pending hide from cutting the new message
            // short. With resultDisplayTime 3, a second result shown 2 seconds after the first
            // still stays up for its full 3 seconds.
            if (resultCoroutine != null)
            {
                StopCoroutine(resultCoroutine);
            }
            resultCoroutine = StartCoroutine(ShowResultCoroutine(success, message));
        }

        RefreshIfOpen();
    }

    private IEnumerator ShowResultCoroutine(bool success, string message)
    {
        if (resultPanel != null)
        {
            resultPanel.SetActive(true);
        }

        if (txtResultMessage != null)
        {
            // Green for success and red for failure, wrapped around the message as a TextMeshPro
            // rich-text color tag.
            string color = success ? "#00FF88" : "#FF4444";
            txtResultMessage.text = $"<color={color}>{message}</color>";
        }

        yield return new WaitForSeconds(resultDisplayTime);

        if (resultPanel != null)
        {
            resultPanel.SetActive(false);
        }
    }
}
