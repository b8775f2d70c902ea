/*
 * Drives the login, registration and change-password screens. Each button checks its input locally
 * and disables the controls, then a coroutine connects the FishNet client if needed, waits for
 * AuthManager.Instance to be spawned, and sends CmdLogin, CmdRegister or CmdChangePassword. Server
 * answers arrive through AuthManager's static OnAuthResponse and OnChangePasswordResponse events,
 * which re-enable the controls, show status text, and on success either hide this object or return
 * to the login panel. A remember-me toggle stores the username and an XOR-then-Base64 encoded
 * password in PlayerPrefs after a successful login, and ShowLoginPanel fills them back in. Other
 * code can queue a message in the static PendingDisconnectMessage, which is polled every frame and
 * shown once.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using FishNet;
using System.Collections;
using System;
using System.Text; // Mã hóa mật khẩu khi ghi nhớ đăng nhập

/// <summary>
/// Only one of the three panels is active at a time, because each Show method switches the other
/// two off and clears every input field.
/// </summary>
public class AuthUIManager : MonoBehaviour
{
    [Header("UI Panels")]
    public GameObject panelLogin;
    public GameObject panelRegister;
    public GameObject panelChangePassword;

    [Header("Change Password Inputs")]
    public TMP_InputField inputChangeUser;
    public TMP_InputField inputChangeOldPass;
    public TMP_InputField inputChangeNewPass;
    public TMP_InputField inputChangeConfirmPass;

    [Header("Login Inputs")]
    public TMP_InputField inputLoginUser;
    public TMP_InputField inputLoginPass;

    [Header("Register Inputs")]
    public TMP_InputField inputRegUser;
    public TMP_InputField inputRegPass;
    public TMP_InputField inputRegConfirmPass;
    public TMP_InputField inputCharName;
    public TMP_Dropdown dropdownGender;

    [Header("UI Buttons")]
    public Button btnLogin;
    public Button btnRegister;
    public Button btnSwitchToRegister;
    public Button btnSwitchToLogin;

    [Header("Change Password Buttons")]
    public Button btnSubmitChangePassword;
    public Button btnSwitchToChangePassword;
    public Button btnCancelChangePassword;

    [Header("Ghi Nhớ Đăng Nhập")]
    [Tooltip("Ô tích 'Nhớ tài khoản'. Kéo thả một Toggle vào đây.")]
    public Toggle toggleRememberMe;

    // Khóa lưu PlayerPrefs
    private const string PREF_REMEMBER = "Nongtrai_RememberLogin";
    /// <summary>
    /// Holds the trimmed username as plain text, and is read only when PREF_REMEMBER equals 1.
    /// </summary>
    private const string PREF_USER = "Nongtrai_SavedUser";
    /// <summary>
    /// Holds the password after EncodeText, so it must always be read back through DecodeText.
    /// </summary>
    private const string PREF_PASS = "Nongtrai_SavedPass";

    // Số ký tự tối đa của tên nhân vật
    private const int CHAR_NAME_LIMIT = 15;

    [Header("Status Feedback")]
    public TextMeshProUGUI txtStatus;
    public TextMeshProUGUI txtChangePasswordStatus;

    // Key XOR cho mã hóa "Ghi nhớ đăng nhập" (obfuscation, không phải mã hóa mạnh)
    private const string ENCODE_KEY = "YOUR_ENCODE_KEY";

    [Header("Notification Panel")]
    public GameObject panelNotification;
    public TextMeshProUGUI txtNotificationMsg;
    public Button btnCloseNotification;
    /// <summary>
    /// Static, so any script can set it without a reference to this component, even while this
    /// object is inactive. Update checks it every frame, shows it once and resets it to empty, so a
    /// message set while the object is disabled appears as soon as it is active again.
    /// </summary>
    public static string PendingDisconnectMessage = "";

    void Start()
    {
        // Both events are static, so these handlers stay attached until OnDestroy removes them.
        AuthManager.OnAuthResponse += OnAuthResponseReceived;
        AuthManager.OnChangePasswordResponse += OnChangePasswordResponseReceived;
        
        // If no ClientManager exists yet, connection-state changes are never observed, and the UI
        // will not return to login on its own after a disconnect.
        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionStateChanged;
        }

        // TrangTriDropdown.Ap is applied to the gender dropdown with the argument 5, before any
        // listeners are added.
        TrangTriDropdown.Ap(dropdownGender, 5);

        if (btnLogin != null) btnLogin.onClick.AddListener(OnLoginClicked);
        if (btnRegister != null) btnRegister.onClick.AddListener(OnRegisterClicked);
        if (btnSwitchToRegister != null) btnSwitchToRegister.onClick.AddListener(ShowRegisterPanel);
        if (btnSwitchToLogin != null) btnSwitchToLogin.onClick.AddListener(ShowLoginPanel);
        if (btnSubmitChangePassword != null) btnSubmitChangePassword.onClick.AddListener(OnChangePasswordClicked);
        if (btnSwitchToChangePassword != null) btnSwitchToChangePassword.onClick.AddListener(ShowChangePasswordPanel);
        if (btnCancelChangePassword != null) btnCancelChangePassword.onClick.AddListener(ShowLoginPanel);

        if (btnCloseNotification != null) btnCloseNotification.onClick.AddListener(HideNotificationPanel);

        if (inputCharName != null)
        {
            // The limit and the per-keystroke filter work together: the filter rejects characters
            // other than ASCII letters and digits, and the limit stops input after 15 of them.
            inputCharName.characterLimit = CHAR_NAME_LIMIT;
            inputCharName.onValidateInput = ValidateCharNameInput;

            // Gợi ý ký tự cho phép ngay trên ô nhập (placeholder hiển thị khi chưa gõ)
            var placeholder = inputCharName.placeholder as TextMeshProUGUI;
            if (placeholder != null)
                placeholder.text = $"Tên nhân vật (viết liền, không dấu, tối đa {CHAR_NAME_LIMIT} ký tự)";
        }

        // Showing the login panel first also clears every field and then reloads any remembered
        // credentials.
        ShowLoginPanel();
        // Runs after HideNotificationPanel so that a message queued before Start is not hidden
        // straight away.
        HideNotificationPanel();

        // Hiện thông báo đang chờ (nếu có) khi vào màn hình
        CheckPendingDisconnectMessage();
    }

    void Update()
    {
        // Update stops while this GameObject is inactive, so a queued message waits until the auth
        // window is shown again.
        CheckPendingDisconnectMessage();
    }

    private void CheckPendingDisconnectMessage()
    {
        // Clearing the static after showing it means each queued message appears once, even though
        // this check runs every frame.
        if (!string.IsNullOrEmpty(PendingDisconnectMessage))
        {
            ShowNotificationPanel(PendingDisconnectMessage);
            PendingDisconnectMessage = "";
        }
    }

    private void OnClientConnectionStateChanged(FishNet.Transporting.ClientConnectionStateArgs args)
    {
        // Only a full stop of the local client is handled. Starting and started states leave the
        // UI unchanged.
        if (args.ConnectionState == FishNet.Transporting.LocalConnectionState.Stopped)
        {
            // When KetNoiLai.SeTuKetNoiLai() returns true, the screen is left exactly as it is,
            // which may be hidden in-game.
            if (KetNoiLai.SeTuKetNoiLai())
            {
                return; // Sẽ tự động kết nối lại, giữ trạng thái game
            }

            // Nếu không thể kết nối lại -> quay về màn hình đăng nhập
            gameObject.SetActive(true);
            ShowLoginPanel();
            // Re-enables the controls in case the disconnect happened while a coroutine had them
            // disabled and was waiting for a reply.
            SetInteractionEnabled(true);
        }
    }

    /// <summary>
    /// Hiển thị màn hình Đăng nhập và mở khóa thao tác.
    /// </summary>
    /// <param name="thongBao">Thông báo hiển thị bên cạnh màn hình đăng nhập (Ví dụ lý do kết nối lỗi / bị chặn)</param>
    public void HienManDangNhap(string thongBao)
    {
        // Activates this object first, because it may have been hidden by HideAuthWindow after a
        // login. A null or empty message only shows the login panel.
        gameObject.SetActive(true);
        ShowLoginPanel();
        SetInteractionEnabled(true);
        if (!string.IsNullOrEmpty(thongBao))
        {
            ShowNotificationPanel(thongBao);
        }
    }

    private void OnDestroy()
    {
        // Unsubscribing matters because the static events would otherwise keep calling handlers on
        // a destroyed component.
        AuthManager.OnAuthResponse -= OnAuthResponseReceived;
        AuthManager.OnChangePasswordResponse -= OnChangePasswordResponseReceived;
        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionStateChanged;
        }
    }

    // --- Điều khiển hiển thị Panel ---

    private void ShowLoginPanel()
    {
        if (panelLogin != null) panelLogin.SetActive(true);
        if (panelRegister != null) panelRegister.SetActive(false);
        if (panelChangePassword != null) panelChangePassword.SetActive(false);
        ClearFields();
        // Must run after ClearFields, or the remembered username and password would be wiped
        // straight after being filled in.
        LoadSavedLogin(); // Tự điền + tích sẵn "Nhớ tài khoản" (đặt SAU ClearFields)
    }

    private void ShowRegisterPanel()
    {
        if (panelLogin != null) panelLogin.SetActive(false);
        if (panelRegister != null) panelRegister.SetActive(true);
        if (panelChangePassword != null) panelChangePassword.SetActive(false);
        ClearFields();
    }

    private void ShowChangePasswordPanel()
    {
        if (panelLogin != null) panelLogin.SetActive(false);
        if (panelRegister != null) panelRegister.SetActive(false);
        if (panelChangePassword != null) panelChangePassword.SetActive(true);
        ClearFields();
    }

    // --- Ghi nhớ đăng nhập (PlayerPrefs) ---

    private void LoadSavedLogin()
    {
        // Any stored value other than 1, or a missing key, counts as "not remembered". The toggle
        // is set to match either way.
        bool remember = PlayerPrefs.GetInt(PREF_REMEMBER, 0) == 1;
        if (toggleRememberMe != null) toggleRememberMe.isOn = remember;
        if (!remember) return;
        if (inputLoginUser != null) inputLoginUser.text = PlayerPrefs.GetString(PREF_USER, "");
        // A corrupt or empty stored value decodes to an empty password rather than throwing.
        if (inputLoginPass != null) inputLoginPass.text = DecodeText(PlayerPrefs.GetString(PREF_PASS, ""));
    }

    private void SaveOrClearLogin()
    {
        // Called only after a successful login, so a failed attempt never overwrites or removes
        // saved credentials.
        if (toggleRememberMe != null && toggleRememberMe.isOn)
        {
            PlayerPrefs.SetInt(PREF_REMEMBER, 1);
            // A null field is stored as an empty string, so LoadSavedLogin later fills an empty
            // box.
            PlayerPrefs.SetString(PREF_USER, inputLoginUser != null ? inputLoginUser.text.Trim() : "");
            PlayerPrefs.SetString(PREF_PASS, EncodeText(inputLoginPass != null ? inputLoginPass.text : ""));
        }
        else
        {
            // Unticking the toggle removes all three keys, so the next ShowLoginPanel leaves the
            // fields empty and the toggle off.
            PlayerPrefs.DeleteKey(PREF_REMEMBER);
            PlayerPrefs.DeleteKey(PREF_USER);
            PlayerPrefs.DeleteKey(PREF_PASS);
        }
        // Writes the changes to disk immediately instead of waiting for Unity to save on quit.
        PlayerPrefs.Save();
    }

    // Obfuscation đơn giản (XOR + Base64) cho mật khẩu lưu tại máy - ngăn lộ plaintext
    // Không phải mã hóa mật mã mạnh, chỉ ngăn người khác nhìn thấy password qua file PlayerPrefs
    private static string EncodeText(string raw)
    {
        // Null and empty passwords are both stored as empty strings, which DecodeText maps back to
        // empty.
        if (string.IsNullOrEmpty(raw)) return "";
        char[] chars = raw.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            chars[i] = (char)(chars[i] ^ ENCODE_KEY[i % ENCODE_KEY.Length]);
        // The XORed characters can be control characters, so they are turned into UTF-8 bytes and
        // then Base64 to get a printable PlayerPrefs string.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(new string(chars)));
    }

    private static string DecodeText(string encoded)
    {
        if (string.IsNullOrEmpty(encoded)) return "";
        try
        {
            // Reverses EncodeText step by step: Base64 to bytes, bytes to UTF-8 text, then the
            // same XOR, since applying XOR twice with the same key character restores the
            // original.
            char[] chars = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)(chars[i] ^ ENCODE_KEY[i % ENCODE_KEY.Length]);
            return new string(chars);
        }
        catch { return ""; }
    }

    private void ClearFields()
    {
        if (inputLoginUser != null) inputLoginUser.text = "";
        if (inputLoginPass != null) inputLoginPass.text = "";
        
        if (inputRegUser != null) inputRegUser.text = "";
        if (inputRegPass != null) inputRegPass.text = "";
        if (inputRegConfirmPass != null) inputRegConfirmPass.text = "";
        if (inputCharName != null) inputCharName.text = "";
        // Index 0 is the first gender option, and it is also the value sent when no dropdown is
        // assigned.
        if (dropdownGender != null) dropdownGender.value = 0;

        if (inputChangeUser != null) inputChangeUser.text = "";
        if (inputChangeOldPass != null) inputChangeOldPass.text = "";
        if (inputChangeNewPass != null) inputChangeNewPass.text = "";
        if (inputChangeConfirmPass != null) inputChangeConfirmPass.text = "";

        // Both status lines are cleared, so switching panels also removes any green or red result
        // message.
        if (txtStatus != null) txtStatus.text = "";
        if (txtChangePasswordStatus != null) txtChangePasswordStatus.text = "";
    }

    // --- Xử lý sự kiện khi bấm nút ---

    private void OnLoginClicked()
    {
        if (inputLoginUser == null || inputLoginPass == null) return;

        // The username is trimmed but the password is not, so leading or trailing spaces in a
        // password are sent as typed.
        string user = inputLoginUser.text.Trim();
        string pass = inputLoginPass.text;

        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            ShowStatusMessage("Vui lòng điền đầy đủ tên đăng nhập và mật khẩu!", Color.red);
            return;
        }

        // Controls are disabled before the coroutine starts so a second click cannot start a
        // parallel request. They come back on a timeout path or when the server replies.
        SetInteractionEnabled(false);
        // Login passes an empty character name and gender 0. The coroutine ignores both when
        // isLogin is true.
        StartCoroutine(AutoConnectAndAction(true, user, pass, "", 0));
    }

    // --- Tên nhân vật: chỉ cho phép a-z, A-Z, 0-9 (viết liền, không dấu) ---
    // Validate ngay lúc gõ: ký tự không hợp lệ (dấu cách, dấu tiếng Việt, ký tự đặc biệt)
    // sẽ bị từ chối không ghi vào ô nhập
    private char ValidateCharNameInput(string text, int charIndex, char addedChar)
    {
        // Only ASCII letters and digits pass. For example, 'a' and '7' are kept, while a space,
        // 'é' or '_' fail.
        bool allowed =
            (addedChar >= 'a' && addedChar <= 'z') ||
            (addedChar >= 'A' && addedChar <= 'Z') ||
            (addedChar >= '0' && addedChar <= '9');

        // Returning '\0' tells TMP_InputField to drop the keystroke, so a rejected character never
        // reaches the text.
        return allowed ? addedChar : '\0';
    }

    private void OnRegisterClicked()
    {
        if (inputRegUser == null || inputRegPass == null || inputRegConfirmPass == null) return;

        string user = inputRegUser.text.Trim();
        string pass = inputRegPass.text;
        string confirm = inputRegConfirmPass.text;
        // Trimmed so that a name made only of spaces counts as empty in the check below.
        string charName = inputCharName != null ? inputCharName.text.Trim() : "";
        int gender = dropdownGender != null ? dropdownGender.value : 0;

        // Checks run in a fixed order: missing fields, then password mismatch, then the
        // AuthManager name rules. Only the first failure is reported.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(confirm) || string.IsNullOrEmpty(charName))
        {
            ShowStatusMessage("Vui lòng điền đầy đủ các thông tin đăng ký!", Color.red);
            return;
        }

        if (pass != confirm)
        {
            ShowStatusMessage("Mật khẩu xác nhận không trùng khớp!", Color.red);
            return;
        }

        // Kiểm tra tên nhân vật tại client để báo ngay
        if (!AuthManager.IsValidCharName(charName, out string charNameError))
        {
            // Hiện bảng hướng dẫn to, rõ ràng thay vì chỉ 1 dòng chữ nhỏ
            ShowNotificationPanel(
                "TÊN NHÂN VẬT CHƯA HỢP LỆ\n\n" + charNameError + "\n\n" + AuthManager.CharNameRules());
            // The short status line points to the notification panel, which holds AuthManager's
            // error text and CharNameRules().
            ShowStatusMessage("Tên nhân vật chưa hợp lệ, xem bảng hướng dẫn.", Color.red);
            return;
        }

        SetInteractionEnabled(false);
        StartCoroutine(AutoConnectAndAction(false, user, pass, charName, gender));
    }

    private void OnChangePasswordClicked()
    {
        // If any of the four change-password fields is unassigned, the click does nothing and
        // shows no message.
        if (inputChangeUser == null || inputChangeOldPass == null || inputChangeNewPass == null || inputChangeConfirmPass == null) return;

        string user = inputChangeUser.text.Trim();
        string oldPass = inputChangeOldPass.text;
        string newPass = inputChangeNewPass.text;
        string confirm = inputChangeConfirmPass.text;

        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(oldPass) || string.IsNullOrEmpty(newPass) || string.IsNullOrEmpty(confirm))
        {
            ShowChangePasswordStatusMessage("Vui lòng điền đầy đủ các thông tin đổi mật khẩu!", Color.red);
            return;
        }

        if (newPass != confirm)
        {
            ShowChangePasswordStatusMessage("Mật khẩu mới xác nhận không trùng khớp!", Color.red);
            return;
        }

        // SetInteractionEnabled does not include the change-password inputs or buttons, so these
        // stay usable while the request is pending.
        SetInteractionEnabled(false);
        StartCoroutine(AutoConnectAndChangePassword(user, oldPass, newPass));
    }

    // --- Tự động Kết nối & Gửi lệnh đổi mật khẩu ---
    private IEnumerator AutoConnectAndChangePassword(string user, string oldPass, string newPass)
    {
        // Connects only when a ClientManager exists and is not started. An already running client
        // goes straight to waiting for AuthManager.
        if (InstanceFinder.ClientManager != null && !InstanceFinder.ClientManager.Started)
        {
            ShowChangePasswordStatusMessage("Đang kết nối tới máy chủ...", Color.yellow);
            // NetworkConnectUI's connect path is preferred when it exists, and
            // ClientManager.StartConnection is used directly otherwise.
            if (NetworkConnectUI.Instance != null)
                NetworkConnectUI.Instance.ConnectAsClient();
            else
                InstanceFinder.ClientManager.StartConnection();

            // The countdown uses Time.deltaTime once per frame, so 5 means about five seconds of
            // game time. At 60 fps that is roughly 300 frames.
            float timeout = 5f;
            while (!InstanceFinder.ClientManager.Started && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null;
            }

            if (!InstanceFinder.ClientManager.Started)
            {
                // Stops the pending attempt so the next click starts a fresh connection instead of
                // finding a half-open one.
                InstanceFinder.ClientManager.StopConnection();
                ShowChangePasswordStatusMessage("Không thể kết nối máy chủ !", Color.red);
                SetInteractionEnabled(true);
                yield break;
            }
        }

        // A second five-second wait follows the connection wait, so the worst case before giving
        // up is about ten seconds.
        float spawnTimeout = 5f;
        while ((AuthManager.Instance == null || !AuthManager.Instance.IsSpawned) && spawnTimeout > 0)
        {
            spawnTimeout -= Time.deltaTime;
            yield return null;
        }

        if (AuthManager.Instance == null || !AuthManager.Instance.IsSpawned)
        {
            ShowChangePasswordStatusMessage("Lỗi kết nối: Máy chủ chưa sẵn sàng (Timeout)!", Color.red);
            SetInteractionEnabled(true);
            yield break;
        }

        if (AuthManager.Instance != null)
        {
            ShowChangePasswordStatusMessage("Đang tiến hành đổi mật khẩu...", Color.yellow);
            // The result is not returned here. It arrives later through OnChangePasswordResponse,
            // which re-enables the controls.
            AuthManager.Instance.CmdChangePassword(user, oldPass, newPass);
        }
        else
        {
            ShowChangePasswordStatusMessage("Lỗi kết nối: Không tìm thấy AuthManager!", Color.red);
            SetInteractionEnabled(true);
        }
    }

    // --- Tự động Kết nối & Gửi lệnh Đăng nhập / Đăng ký ---
    private IEnumerator AutoConnectAndAction(bool isLogin, string user, string pass, string charName, int gender)
    {
        // 1. Kiểm tra & Thiết lập kết nối ClientManager của FishNet
        if (InstanceFinder.ClientManager != null && !InstanceFinder.ClientManager.Started)
        {
            ShowStatusMessage("Đang kết nối đường truyền tới máy chủ...", Color.yellow);

            // Same connect sequence as the change-password coroutine, but failures here also open
            // the notification panel.
            if (NetworkConnectUI.Instance != null)
                NetworkConnectUI.Instance.ConnectAsClient();
            else
                InstanceFinder.ClientManager.StartConnection();

            float timeout = 5f; // Timeout 5 giây
            while (!InstanceFinder.ClientManager.Started && timeout > 0)
            {
                timeout -= Time.deltaTime;
                yield return null; // Đợi tối ưu, tránh treo game
            }

            if (!InstanceFinder.ClientManager.Started)
            {
                InstanceFinder.ClientManager.StopConnection();
                // A failed login gets the longer text about maintenance, while a failed
                // registration gets the short retry text.
                string msg = isLogin
                    ? "Không kết nối được tới máy chủ.\n\nCó thể máy chủ đang BẢO TRÌ hoặc chưa mở cửa.\nVui lòng kiểm tra lại đường truyền và thử lại sau ít phút."
                    : "Không kết nối được tới máy chủ. Vui lòng thử lại sau!";
                ShowStatusMessage("Không thể kết nối tới máy chủ!", Color.red);
                ShowNotificationPanel(msg);
                SetInteractionEnabled(true);
                yield break;
            }
        }

        // 2. Chờ đợi đối tượng mạng AuthManager được spawn/đồng bộ xong
        float spawnTimeout = 5f;
        // Unlike the change-password wait, this one also requires
        // AuthManager.Instance.NetworkObject to be non-null before sending.
        while ((AuthManager.Instance == null || AuthManager.Instance.NetworkObject == null || !AuthManager.Instance.IsSpawned) && spawnTimeout > 0)
        {
            spawnTimeout -= Time.deltaTime;
            yield return null;
        }

        if (AuthManager.Instance == null || AuthManager.Instance.NetworkObject == null || !AuthManager.Instance.IsSpawned)
        {
            ShowStatusMessage("Máy chủ chưa sẵn sàng!", Color.red);
            ShowNotificationPanel("Máy chủ đang khởi động hoặc BẢO TRÌ nên chưa xử lý được yêu cầu.\n\nVui lòng chờ một lát rồi thử lại.");
            SetInteractionEnabled(true);
            yield break;
        }

        // 3. Khi đã kết nối và sẵn sàng, gửi lệnh tương ứng
        if (AuthManager.Instance != null)
        {
            if (isLogin)
            {
                ShowStatusMessage("Đang xác thực đăng nhập...", Color.yellow);
                // Controls stay disabled after the command is sent. Only OnAuthResponseReceived, a
                // disconnect or HienManDangNhap turns them back on.
                AuthManager.Instance.CmdLogin(user, pass);
            }
            else
            {
                ShowStatusMessage("Đang tiến hành đăng ký tài khoản...", Color.yellow);
                // The gender is the dropdown index taken when the button was clicked, sent as a
                // plain int.
                AuthManager.Instance.CmdRegister(user, pass, charName, gender);
            }
        }
        else
        {
            ShowStatusMessage("Lỗi kết nối: Không tìm thấy AuthManager mạng!", Color.red);
            SetInteractionEnabled(true);
        }
    }

    // --- Phản hồi từ Server thông qua Event ---

    private void OnAuthResponseReceived(bool isSuccess, string message, bool isLogin)
    {
        // Runs first, so that LoginCooldownRoutine can disable the controls again when needed
        // later in this method.
        SetInteractionEnabled(true);

        if (isSuccess)
        {
            ShowStatusMessage(message, Color.green);

            if (isLogin)
            {
                // Đăng nhập thành công -> Ghi nhớ / xóa thông tin theo tick "Nhớ tài khoản"
                SaveOrClearLogin();
                // Called only on a successful login, after the credentials are saved or cleared.
                PlayerFriendManager.XoaLichSuChat(); // dọn hội thoại cũ nếu còn sót giữa 2 phiên
                Debug.Log("[AuthUI Client] Đăng nhập thành công! Hãy tải dữ liệu nhân vật.");
                // Invoke looks the method up by name, so nameof keeps it valid if HideAuthWindow
                // is renamed. The one-second delay leaves the green message visible.
                Invoke(nameof(HideAuthWindow), 1f);
            }
            else // Đăng ký thành công -> Chuyển sang Panel Đăng nhập
            {
                // The delay keeps the success text on screen for 1.5 seconds, because
                // ShowLoginPanel clears the status text and fields.
                Invoke(nameof(ShowLoginPanel), 1.5f);
            }
        }
        else
        {
            ShowStatusMessage(message, Color.red);

            if (isLogin)
            {
                // A failed registration shows only the red status line, while a failed login also
                // opens the notification panel.
                ShowNotificationPanel(message);
                // Bị từ chối vì tài khoản đang online -> chặn nhập lại trong 5s
                if (message.Contains("online"))
                    StartCoroutine(LoginCooldownRoutine(5));
            }
        }
    }

    private void OnChangePasswordResponseReceived(bool isSuccess, string message)
    {
        SetInteractionEnabled(true);

        if (isSuccess)
        {
            ShowChangePasswordStatusMessage(message, Color.green);
            // Returning to login also clears the change-password fields, including the new
            // password.
            Invoke(nameof(ShowLoginPanel), 1.5f);
        }
        else
        {
            ShowChangePasswordStatusMessage(message, Color.red);
        }
    }

    // Coroutine đếm ngược + khóa nút đăng nhập trong khi cooldown
    private IEnumerator LoginCooldownRoutine(int seconds)
    {
        // StartCoroutine runs this line straight away, before the first yield, so the controls are
        // locked within the same call.
        SetInteractionEnabled(false);
        // With 5 seconds the status shows 5, 4, 3, 2 and 1, each for one second, and then the
        // ready message.
        for (int i = seconds; i > 0; i--)
        {
            ShowStatusMessage($"Vui lòng chờ {i} giây để đăng nhập lại...", Color.red);
            yield return new WaitForSeconds(1f);
        }
        SetInteractionEnabled(true);
        ShowStatusMessage("Bạn có thể thử đăng nhập lại ngay bây giờ.", Color.yellow);
    }

    private void HideAuthWindow()
    {
        // Deactivating this object also stops Update, so queued disconnect messages wait until
        // HienManDangNhap or a connection stop reactivates it.
        gameObject.SetActive(false);
    }

    // --- Tiện ích quản lý Interactions ---

    private void ShowStatusMessage(string msg, Color color)
    {
        if (txtStatus != null)
        {
            txtStatus.text = msg;
            txtStatus.color = color;
        }
    }

    private void ShowChangePasswordStatusMessage(string msg, Color color)
    {
        if (txtChangePasswordStatus != null)
        {
            txtChangePasswordStatus.text = msg;
            txtChangePasswordStatus.color = color;
        }
    }

    private void SetInteractionEnabled(bool enabled)
    {
        // Covers only the login and register controls. The change-password and notification
        // controls are never disabled here.
        if (btnLogin != null) btnLogin.interactable = enabled;
        if (btnRegister != null) btnRegister.interactable = enabled;
        if (btnSwitchToLogin != null) btnSwitchToLogin.interactable = enabled;
        if (btnSwitchToRegister != null) btnSwitchToRegister.interactable = enabled;

        if (inputLoginUser != null) inputLoginUser.interactable = enabled;
        if (inputLoginPass != null) inputLoginPass.interactable = enabled;
        
        if (inputRegUser != null) inputRegUser.interactable = enabled;
        if (inputRegPass != null) inputRegPass.interactable = enabled;
        if (inputRegConfirmPass != null) inputRegConfirmPass.interactable = enabled;
        if (inputCharName != null) inputCharName.interactable = enabled;
        if (dropdownGender != null) dropdownGender.interactable = enabled;
    }

    public void ShowNotificationPanel(string message)
    {
        // Needs both the panel and its text field. If either is missing, the message is dropped
        // without any fallback.
        if (panelNotification != null && txtNotificationMsg != null)
        {
            txtNotificationMsg.text = message;
            panelNotification.SetActive(true);
        }
    }

    public void HideNotificationPanel()
    {
        if (panelNotification != null)
        {
            panelNotification.SetActive(false);
        }
    }
}
