/*
 * Drives the gift-code entry panel and its result popup. Start wires the confirm, close and
 * popup-close buttons. Confirming trims the input, shows an error popup for empty text or when no
 * PlayerGiftcodeManager instance exists, and otherwise disables the confirm button and sends the
 * code through CmdRedeemGiftcode. The button stays disabled until something calls
 * OnReceiveResponse, which re-enables it and shows a success or failure popup. Awake keeps the
 * first instance as Instance and destroys any later one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GiftcodeUIManager : MonoBehaviour
{
    public static GiftcodeUIManager Instance;

    [Header("Giao Diện Nhập Code")]
    public GameObject mainPanel;
    public TMP_InputField codeInputField;
    public Button confirmButton;
    public Button closeButton;

    [Header("Giao Diện Popup Thông Báo")]
    public GameObject popupPanel;
    public TextMeshProUGUI popupTitleText;
    public TextMeshProUGUI popupMessageText;
    public Button popupCloseButton;

    void Awake()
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

    void Start()
    {
        if (confirmButton != null) confirmButton.onClick.AddListener(OnConfirmClicked);
        if (closeButton != null) closeButton.onClick.AddListener(ClosePanel);
        if (popupCloseButton != null) popupCloseButton.onClick.AddListener(ClosePopup);
    }

    public void OpenPanel()
    {
        // ClosePanel deactivates this whole object, so opening must reactivate it before the inner
        // panel is shown and its input cleared.
        gameObject.SetActive(true);
        if (mainPanel != null) 
        {
            mainPanel.SetActive(true);
            if (codeInputField != null) codeInputField.text = "";
        }
    }

    public void ClosePanel()
    {
        gameObject.SetActive(false);
    }

    private void OnConfirmClicked()
    {
        if (codeInputField == null) return;

        string input = codeInputField.text.Trim();
        if (string.IsNullOrEmpty(input))
        {
            // Leading and trailing spaces are removed first, so input of only spaces also lands
            // here.
            ShowPopup("Lỗi", "Vui lòng nhập mã quà tặng!");
            return;
        }

        if (PlayerGiftcodeManager.Instance != null)
        {
            // This blocks repeat submissions while a request is in flight; only OnReceiveResponse
            // turns the button back on.
            confirmButton.interactable = false;
            PlayerGiftcodeManager.Instance.CmdRedeemGiftcode(input);
        }
        else
        {
            ShowPopup("Lỗi", "Không tìm thấy kết nối nhân vật.");
        }
    }

    public void OnReceiveResponse(bool isSuccess, string message)
    {
        // The button is re-enabled for both results so the player can try again.
        if (confirmButton != null) confirmButton.interactable = true;

        if (isSuccess)
        {
            ShowPopup("Nhận Quà Thành Công", message);
            // The input is cleared only on success, so a failed code stays in the field for
            // correction.
            if (codeInputField != null) codeInputField.text = "";
        }
        else
        {
            ShowPopup("Thất Bại", message);
        }
    }

    private void ShowPopup(string title, string message)
    {
        if (popupPanel != null)
        {
            popupPanel.SetActive(true);
            if (popupTitleText != null) popupTitleText.text = title;
            if (popupMessageText != null) popupMessageText.text = message;
        }
    }

    private void ClosePopup()
    {
        if (popupPanel != null) popupPanel.SetActive(false);
    }
}
