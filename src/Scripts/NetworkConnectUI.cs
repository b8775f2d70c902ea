using FishNet;
using FishNet.Managing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu kết nối cho client. Nút Host và ô nhập IP luôn bị ẩn (xem ApplyClientOnlyUI()).
/// </summary>
public class NetworkConnectUI : MonoBehaviour
{
    public static NetworkConnectUI Instance;

    [Header("UI References")]
    [SerializeField] private TMP_InputField ipInputField;
    [SerializeField] private Button hostButton;
    [SerializeField] private Button clientButton;
    [SerializeField] private GameObject mainMenuPanel;

    [Header("Địa chỉ máy chủ")]
    [Tooltip("IP hoặc tên miền của máy chủ. Bản build cho người chơi dùng thẳng giá trị này, không cần (và không thể) gõ tay.")]
    [SerializeField] private string serverAddress = "203.0.113.10";

    [Header("Công cụ cho người phát triển")]
    [Tooltip("Bật để hiện nút Host và ô nhập IP khi chạy thử trong Unity Editor.\nBẢN BUILD LUÔN ẨN hai thứ này dù ô tick có bật hay không - xem ApplyClientOnlyUI().")]
    [SerializeField] private bool showHostControlsInEditor = true;

    [Header("Hiệu ứng vỡ panel (tuỳ chọn)")]
    [Tooltip("Kéo component PanelShatterEffect (gắn trên MainMenuPanel) vào đây.\nĐể trống thì vào game như cũ, không có hiệu ứng.")]
    [SerializeField] private PanelShatterEffect shatterEffect;

    private void Awake()
    {
        // The first instance wins; a later one keeps running but never replaces Instance.
        if (Instance == null)
        {
            Instance = this;
        }
    }

    private void Start()
    {
        if (hostButton != null)
        {
            hostButton.onClick.AddListener(OnHostButtonClicked);
        }

        if (clientButton != null)
        {
            clientButton.onClick.AddListener(OnClientButtonClicked);
        }

        ApplyClientOnlyUI();

        // The handler is only attached if both managers exist here, and OnDestroy detaches under
        // the same check.
        if (InstanceFinder.NetworkManager != null && InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.OnClientConnectionState += OnClientConnectionStateChanged;
        }

        CauHinhMang.ApDung();
        AutoConfigureEnvironment();
    }

    private void OnDestroy()
    {
        if (InstanceFinder.NetworkManager != null && InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.OnClientConnectionState -= OnClientConnectionStateChanged;
        }
    }

    private void ApplyClientOnlyUI()
    {
        // Bản build public luôn ẩn cả nút Host lẫn ô IP, dù ô tick trong Inspector có được bật hay không.
        bool showHostControls = showHostControlsInEditor;
        // The Inspector value is overwritten, so both controls are always hidden.
        showHostControls = false;

        if (hostButton != null)
        {
            hostButton.gameObject.SetActive(showHostControls);
        }

        if (ipInputField != null)
        {
            ipInputField.gameObject.SetActive(showHostControls);

            // The field is only prefilled when empty; while it stays hidden ConnectAsClient
            // ignores its text anyway.
            if (string.IsNullOrWhiteSpace(ipInputField.text))
            {
                ipInputField.text = serverAddress;
            }
        }
    }

    private void AutoConfigureEnvironment()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        bool hasServerArg = false;
        foreach (var arg in args)
        {
            // Case-insensitive exact match, so "-SERVER" works but "--server" does not.
            if (arg.ToLower() == "-server")
            {
                hasServerArg = true;
                break;
            }
        }

        if (hasServerArg)
        {
            StartAsServer();
        }
        else if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(true);
        }
    }

    private void StartAsServer()
    {
        Application.runInBackground = true;
        // The server keeps ticking when unfocused and is capped at 30 frames per second.
        Application.targetFrameRate = 30;

        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(false);
        }

        CauHinhMang.ApDung();

        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.StartConnection();
            Debug.Log("[NetworkConnectUI] Server started successfully. runInBackground=true, FPS=30.");
        }
    }

    private void OnHostButtonClicked()
    {
        if (InstanceFinder.NetworkManager == null)
        {
            return;
        }

        CauHinhMang.ApDung();

        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.StartConnection();
        }

        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.StartConnection();
        }
    }

    // Cờ trạng thái kết nối, dùng để quyết định có báo bảo trì hay không
    private bool everConnected = false;
    private bool dangThuVao = false;

    // Cờ riêng cho xử lý "thử vào bị từ chối"
    private bool voXong;                // hiệu ứng vỡ panel đã xong
    private bool ketNoiHong = false;    // lần thử vào vừa rồi bị server từ chối
    private HopThongBao hopBaoTri;

    /// <summary>Bấm nút Client: chạy hiệu ứng vỡ panel (nếu có) rồi xin kết nối.</summary>
    private void OnClientButtonClicked()
    {
        // The flags must be reset before connecting, because a Stopped event can arrive during
        // ConnectAsClient.
        dangThuVao = true;
        ketNoiHong = false;
        // With no shatter effect, a failure can be shown as soon as it is reported.
        voXong = true;          // chưa có hiệu ứng cũng coi như xong
        if (hopBaoTri != null) hopBaoTri.An();      // bấm thử lại là bỏ hộp đang hiện ra

        if (shatterEffect != null && mainMenuPanel != null && mainMenuPanel.activeInHierarchy)
        {
            voXong = false;                         // đợi vỡ + mờ xong rồi mới hiện thông báo
            // Whichever finishes last, the effect or the failed connection, triggers
            // ThuHienBaoTri, which needs both flags.
            shatterEffect.Shatter(Input.mousePosition, () =>
            {
                voXong = true;
                ThuHienBaoTri();
            });
            // Lá chắn: nếu coroutine hiệu ứng chết giữa chừng, không kẹt mãi trên màn menu.
            StartCoroutine(DuPhongVoXong());
        }
        else
            Debug.LogWarning($"[PanelShatter] BỎ QUA hiệu ứng — shatterEffect={shatterEffect != null}, " +
                             $"mainMenuPanel={mainMenuPanel != null}, " +
                             $"đang bật={mainMenuPanel != null && mainMenuPanel.activeInHierarchy}.");

        // The connection starts at once, not after the effect, so its result may arrive before the
        // panel finishes breaking.
        ConnectAsClient();
    }

    /// <summary>Nối tới server. Mặc định nối tới <c>serverAddress</c>; ô IP chỉ dùng khi đang hiện.</summary>
    public void ConnectAsClient()
    {
        if (InstanceFinder.NetworkManager == null)
        {
            return;
        }

        string address = serverAddress;
        // Address priority: bot server, then a visible non-empty IP field, then serverAddress.
        if (BotCauHinh.Bat && !string.IsNullOrWhiteSpace(BotCauHinh.MayChu))
            address = BotCauHinh.MayChu;   // chế độ bot: dùng máy chủ riêng, thắng ô IP
        else if (ipInputField != null && ipInputField.gameObject.activeSelf && !string.IsNullOrWhiteSpace(ipInputField.text))
        {
            address = ipInputField.text.Trim();
        }

        if (string.IsNullOrWhiteSpace(address))
        {
            Debug.LogError("[NetworkConnectUI] Chưa điền Server Address trong Inspector!");
            return;
        }

        // Only Bayou and Tugboat receive the address; any other transport keeps its own setting.
        if (InstanceFinder.NetworkManager.TransportManager != null)
        {
            // support both Bayou and Tugboat transports
            if (InstanceFinder.NetworkManager.TransportManager.Transport is FishNet.Transporting.Bayou.Bayou bayou)
            {
                bayou.SetClientAddress(address);
            }
            else if (InstanceFinder.NetworkManager.TransportManager.Transport is FishNet.Transporting.Tugboat.Tugboat tugboat)
            {
                tugboat.SetClientAddress(address);
            }
        }

        CauHinhMang.ApDung();

        if (InstanceFinder.ClientManager != null)
        {
            InstanceFinder.ClientManager.StartConnection();
        }
    }

    // Dự phòng: sau 5 giây (thời gian thực) coi như hiệu ứng vỡ đã xong.
    private System.Collections.IEnumerator DuPhongVoXong()
    {
        yield return new WaitForSecondsRealtime(5f);
        // If the effect callback already ran, nothing happens here, so the box is not shown twice.
        if (!voXong)
        {
            voXong = true;
            ThuHienBaoTri();
        }
    }

    // Trả lại panel + hiện "Máy chủ đang bảo trì"... nếu lần thử vào vừa rồi bị từ chối
    private void ThuHienBaoTri()
    {
        // Clearing ketNoiHong makes each failure show at most one box.
        if (!ketNoiHong || !voXong) return;
        ketNoiHong = false;

        if (mainMenuPanel != null) mainMenuPanel.SetActive(true);

        // The menu is still restored, but no box appears for bots, batch mode or while
        // KetNoiLai.DangThu is set.
        if (BotCauHinh.Bat || Application.isBatchMode || KetNoiLai.DangThu) return;
        // The box is created once and reused; XoaNut clears old buttons so they do not pile up on
        // every failure.
        if (hopBaoTri == null) hopBaoTri = HopThongBao.Tao("ThongBaoBaoTri", 32400);
        hopBaoTri.XoaNut();

        if (Application.internetReachability == NetworkReachability.NotReachable)
            hopBaoTri.Hien(L.T("KHÔNG CÓ MẠNG"),
                L.T("Thiết bị của bạn đang không có kết nối Internet.\nHãy bật Wi-Fi hoặc dữ liệu di động rồi thử lại nhé!"), null);
        else
            hopBaoTri.Hien(L.T("MÁY CHỦ ĐANG BẢO TRÌ"),
                L.T("Máy chủ đang bảo trì hoặc tạm thời không vào được.\nBạn vui lòng quay lại sau ít phút nhé!"),
                L.T("Đồ đạc và nông trại của bạn vẫn được giữ nguyên."));

        // Retry runs the whole click flow again, including the shatter effect and flag reset.
        hopBaoTri.ThemNut(L.T("Thử lại"), true, () => { hopBaoTri.An(); OnClientButtonClicked(); }, 260f);
        hopBaoTri.ThemNut(L.T("Đóng"), false, () => hopBaoTri.An(), 200f);
        hopBaoTri.KhiBamThoat(() => hopBaoTri.An());
    }

    private void OnClientConnectionStateChanged(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState == LocalConnectionState.Started)
        {
            // everConnected stays true for the life of this object, so later disconnects never
            // show the maintenance box.
            everConnected = true; dangThuVao = false; ketNoiHong = false;
            if (hopBaoTri != null) hopBaoTri.An();      // vào được rồi thì đóng hộp thông báo
            if (mainMenuPanel != null) mainMenuPanel.SetActive(false);
        }
        else if (args.ConnectionState == LocalConnectionState.Stopped)
        {
            // Báo bảo trì chỉ khi chưa từng vào được và đang thử vào.
            if (!everConnected && dangThuVao)
            {
                dangThuVao = false;             // chỉ một kết quả được tính mỗi lần thử
                ketNoiHong = true;              // báo lại sau, khi hiệu ứng vỡ panel xong
                ThuHienBaoTri();
            }
            else if (!everConnected && mainMenuPanel != null)
            {
                mainMenuPanel.SetActive(true);  // chưa bao giờ vào: hiện lại menu
            }

            // Every Stopped event, including a failed first attempt, returns to SampleScene if
            // another scene is active.
            if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "SampleScene")
            {
                if (LoadingManager.Instance != null)
                {
                    LoadingManager.Instance.LoadSceneWithLoading("SampleScene");
                }
                else
                {
                    UnityEngine.SceneManagement.SceneManager.LoadScene("SampleScene");
                }
            }
        }
    }
}
