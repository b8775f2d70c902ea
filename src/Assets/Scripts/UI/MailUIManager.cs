/*
 * Shows the local player's mailbox as a grid of mail slots, plus a detail panel for one mail.
 * OpenMailbox finds the PlayerMailbox on the local player, subscribes to its synced mail list's
 * change event and draws the grid. CloseMailbox and OnDestroy unsubscribe from that event. On the
 * client, each list change rebuilds the whole grid, and it refreshes the detail panel if that
 * panel shows the changed mail. The claim and delete buttons only send commands with the mail ID,
 * so the UI changes when the synced list reports the result.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MailUIManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first manager. Any later manager destroys its own object, so this
    /// reference keeps pointing at the first one.
    /// </summary>
    public static MailUIManager Instance;

    [Header("Bảng danh sách Thư")]
    public GameObject mailPanel; 
    public Transform mailGrid; 
    public GameObject mailSlotPrefab; 
    public Button btnCloseMailbox;

    [Header("Bảng chi tiết Thư")]
    public GameObject detailPanel;
    public TextMeshProUGUI txtDetailTitle;
    public TextMeshProUGUI txtDetailContent;
    public Image detailRewardIcon;
    public GameObject detailRewardItemArea;
    public TextMeshProUGUI txtDetailRewardName;
    public TextMeshProUGUI txtDetailCoins;
    public TextMeshProUGUI txtDetailDiamonds;
    public Button btnClaimReward;
    public TextMeshProUGUI txtClaimButton; 
    public Button btnCloseDetail;
    public Button btnDeleteMail;

    /// <summary>
    /// This is the mailbox whose OnChange this manager is subscribed to. It is non-null only
    /// between OpenMailbox and CloseMailbox, and holding it lets the handler be removed from the
    /// same list.
    /// </summary>
    private PlayerMailbox activeMailbox;
    /// <summary>
    /// The last mail passed to OpenMailDetail. OnMailboxChanged matches it by mailID to decide
    /// whether to refresh the detail panel.
    /// </summary>
    private MailData selectedMail;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        if (mailPanel != null) mailPanel.SetActive(false);
        if (detailPanel != null) detailPanel.SetActive(false);

        if (btnCloseMailbox != null)
        {
            // Clears listeners added from code before adding the handler, so the close action is
            // registered once.
            btnCloseMailbox.onClick.RemoveAllListeners();
            btnCloseMailbox.onClick.AddListener(CloseMailbox);
        }

        if (btnCloseDetail != null)
        {
            btnCloseDetail.onClick.RemoveAllListeners();
            btnCloseDetail.onClick.AddListener(() => {
                if (detailPanel != null) detailPanel.SetActive(false);
            });
        }
    }

    public void OpenMailbox()
    {
        if (PlayerStats.Instance == null) return;
        PlayerMailbox pm = PlayerStats.Instance.GetComponent<PlayerMailbox>();
        if (pm == null) return;

        // Ngắt kết nối event của mailbox cũ nếu có
        if (activeMailbox != null)
        {
            // Removing the handler before re-subscribing matters. Otherwise opening the mailbox
            // twice would add the handler twice, and every change would redraw the grid twice.
            activeMailbox.mailbox.OnChange -= OnMailboxChanged;
        }

        activeMailbox = pm;
        
        // Kết nối event theo dõi thay đổi danh sách thư theo thời gian thực (VD vừa gửi có người khác gửi tiếp)
        activeMailbox.mailbox.OnChange += OnMailboxChanged;

        if (mailPanel != null) mailPanel.SetActive(true);
        // Hiding the detail panel on open keeps a mail from an earlier visit from showing over the
        // fresh list.
        if (detailPanel != null) detailPanel.SetActive(false);

        RedrawUI();
    }

    public void CloseMailbox()
    {
        if (activeMailbox != null)
        {
            activeMailbox.mailbox.OnChange -= OnMailboxChanged;
            activeMailbox = null;
        }

        if (mailPanel != null) mailPanel.SetActive(false);
        if (detailPanel != null) detailPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (activeMailbox != null)
        {
            activeMailbox.mailbox.OnChange -= OnMailboxChanged;
        }
    }

    private void OnMailboxChanged(FishNet.Object.Synchronizing.SyncListOperation op, int index, MailData oldItem, MailData newItem, bool asServer)
    {
        // Skips the server-side invocation of the callback, so only the client-side call redraws
        // the UI.
        if (asServer) return;
        RedrawUI();

        // Nếu đang xem chi tiết thư đó, cập nhật ngay trạng thái nhận quà của chi tiết
        if (detailPanel != null && detailPanel.activeSelf && selectedMail.mailID == newItem.mailID)
        {
            OpenMailDetail(newItem);
        }
    }

    public void RedrawUI()
    {
        if (activeMailbox == null) return;

        // 1. Dọn dẹp Grid Thư: xoá toàn bộ rồi tạo lại
        ClearGrid(mailGrid);

        // Rebuilds from scratch: one slot is made per list entry, in list order, and an empty list
        // leaves the grid empty. Destroy is deferred to the end of the frame, so old and new slots
        // coexist briefly.
        if (mailSlotPrefab != null && mailGrid != null)
        {
            for (int i = 0; i < activeMailbox.mailbox.Count; i++)
            {
                MailData currentMail = activeMailbox.mailbox[i];
                GameObject instance = Instantiate(mailSlotPrefab, mailGrid);
                MailSlotUI slotUI = instance.GetComponent<MailSlotUI>();

                if (slotUI != null)
                {
                    if (slotUI.txtTitle != null)
                    {
                        slotUI.txtTitle.text = currentMail.title;
                    }

                    // Kích hoạt lớp phủ mờ xám nếu thư đã được nhận quà
                    if (slotUI.claimedOverlay != null)
                    {
                        slotUI.claimedOverlay.SetActive(currentMail.isClaimed);
                    }

                    // Each button's lambda captures its own row's mail as it was at redraw time.
                    // That stays current because every list change rebuilds the grid.
                    MailData tempMail = currentMail;
                    if (slotUI.btnOpen != null)
                    {
                        slotUI.btnOpen.onClick.RemoveAllListeners();
                        slotUI.btnOpen.onClick.AddListener(() => OpenMailDetail(tempMail));
                    }
                }
            }
        }
    }

    private void OpenMailDetail(MailData mail)
    {
        // Stored first so that later change events can be compared against the mail being shown.
        selectedMail = mail;

        if (detailPanel != null) detailPanel.SetActive(true);

        // 1. Hiển thị Nội dung thư và Tiêu đề
        if (txtDetailTitle != null) txtDetailTitle.text = mail.title;
        if (txtDetailContent != null) txtDetailContent.text = mail.content;
        
        // 2. Hiển thị phần thưởng (Xu & Kim Cương)
        if (txtDetailCoins != null) txtDetailCoins.text = mail.coins > 0 ? $"+{mail.coins} Xu" : "0";
        // Like the coins line above, amounts of zero or less show "0". For example, diamonds 20
        // shows "+20 KC".
        if (txtDetailDiamonds != null) txtDetailDiamonds.text = mail.diamonds > 0 ? $"+{mail.diamonds} KC" : "0";

        // 3. Hiển thị vật phẩm gửi kèm (Icon + Số lượng)
        if (!string.IsNullOrEmpty(mail.itemName) && mail.itemAmount > 0)
        {
            // An item reward shows only when the mail has a non-empty name and a positive amount.
            // A name that the lookup cannot find also hides the reward area.
            ItemData data = FindItemDataLocal(mail.itemName);
            if (data != null)
            {
                if (detailRewardIcon != null)
                {
                    detailRewardIcon.sprite = data.icon;
                    detailRewardIcon.enabled = true;
                }
                if (txtDetailRewardName != null)
                {
                    // Ghi số lượng ngay trực tiếp vào tên vật phẩm
                    txtDetailRewardName.text = $"{data.itemName} x{mail.itemAmount}";
                }
                if (detailRewardItemArea != null)
                {
                    detailRewardItemArea.SetActive(true);
                }
            }
            else
            {
                if (detailRewardItemArea != null) detailRewardItemArea.SetActive(false);
            }
        }
        else
        {
            if (detailRewardItemArea != null) detailRewardItemArea.SetActive(false);
        }

        // 4. Thiết lập Nút bấm "NHẬN QUÀ"
        if (btnClaimReward != null)
        {
            // Cleared on every open so the buttons act only on the mail shown now. Without this,
            // each mail viewed would add another claim handler, and one click would claim several
            // mails.
            btnClaimReward.onClick.RemoveAllListeners();
            if (mail.isClaimed)
            {
                // Thư đã nhận quà trước đó: Khoá không cho bấm nhiều lần
                btnClaimReward.interactable = false;
                if (txtClaimButton != null) txtClaimButton.text = "ĐÃ NHẬN";
            }
            else
            {
                // Thư chưa nhận: Cho phép bấm nhận quà
                btnClaimReward.interactable = true;
                if (txtClaimButton != null) txtClaimButton.text = "NHẬN QUÀ";
                btnClaimReward.onClick.AddListener(() => {
                    if (activeMailbox != null)
                    {
                        // Sends only the ID. The button and overlay change when the updated entry
                        // comes back through OnMailboxChanged.
                        activeMailbox.CmdClaimMail(mail.mailID);
                    }
                });
            }
        }

        // 5. Thiết lập Nút Xoá Thư
        if (btnDeleteMail != null)
        {
            btnDeleteMail.onClick.RemoveAllListeners();
            btnDeleteMail.onClick.AddListener(() => {
                if (activeMailbox != null)
                {
                    activeMailbox.CmdDeleteMail(mail.mailID);
                }
                // The panel closes right away, without waiting for the list change that removes
                // the slot.
                if (detailPanel != null) detailPanel.SetActive(false);
            });
        }
    }

    private void ClearGrid(Transform grid)
    {
        if (grid == null) return;
        foreach (Transform child in grid)
        {
            Destroy(child.gameObject);
        }
    }

    private ItemData FindItemDataLocal(string itemName)
    {
        // Resolves the mail's item name through ItemData.FindItem. A name with no match gives
        // null, which hides the reward area.
        return ItemData.FindItem(itemName);
    }
}
