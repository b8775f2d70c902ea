using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Managing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;

public class AuthManager : NetworkBehaviour
{
    public static AuthManager Instance;

    // Các sự kiện để gửi kết quả về Client
    public static event Action<bool, string, bool> OnAuthResponse;
    public static event Action<bool, string> OnChangePasswordResponse;

    private sealed class Phien
    {
        public string ma;
        public DateTime hetHan;
    }

    // Phiên đăng nhập còn hiệu lực, ánh xạ tài khoản -> mã phiên.
    // Người chơi bị rớt kết nối tạm thời chứng minh được chính mình bằng mã này.
    private static readonly Dictionary<string, Phien> phienTheoTaiKhoan =
        new Dictionary<string, Phien>(StringComparer.OrdinalIgnoreCase);

    // Thời gian giữ mã phiên (giờ).
    private const int GIO_GIU_PHIEN = 12;

    [Header("Player Prefab to Spawn")]
    public GameObject playerPrefab; // Liên kết Player Prefab vào đây bên trong Inspector trên Unity Editor Server
    public GameObject femalePlayerPrefab; // Prefab nhân vật nữ (nếu null thì dùng playerPrefab cho tất cả)

    // Tên nhân vật là mã định danh lâu dài: HUD và chat gọi đúng nó, nên phải viết liền,
    // không dấu, ký tự trần, dài vừa phải.
    public const int CHARNAME_MIN_LEN = 3;
    public const int CHARNAME_MAX_LEN = 15;

    [Header("Điểm xuất hiện")]
    [Tooltip("Tâm khu vực nhân vật xuất hiện khi vừa đăng nhập.")]
    public Vector2 spawnCenter = Vector2.zero;
    [Tooltip("Bán kính rải quanh tâm. Người vào cùng lúc sẽ đứng cách nhau chứ không chồng khít.")]
    public float spawnScatterRadius = 1.6f;

    // Xoay đều quanh tâm: người vào sau đứng cách người vào trước một góc 137,5 độ.
    private int spawnCounter;

    private Vector3 GetScatteredSpawnPos()
    {
        // With no radius, everyone spawns on the centre and the counter does not advance.
        if (spawnScatterRadius <= 0f) return spawnCenter;
        spawnCounter++;
        // Counter 2 gives 275°. The angle keeps rotating even after the ring size repeats.
        float goc = spawnCounter * 137.5f * Mathf.Deg2Rad;
        // The radius cycles through 12 rings. Counter 1 gives sqrt(1/12 + 0.15) ≈ 0.48, so r ≈
        // 0.77 with a radius of 1.6. The range runs from about 0.39R at counter 12 up to about
        // 1.03R at counter 11.
        float r = spawnScatterRadius * Mathf.Sqrt((spawnCounter % 12) / 12f + 0.15f);
        return new Vector3(spawnCenter.x + Mathf.Cos(goc) * r, spawnCenter.y + Mathf.Sin(goc) * r, 0f);
    }

    /// <summary>Quy tắc đặt tên nhân vật, dùng để hướng dẫn trên màn tạo tài khoản.</summary>
    public static string CharNameRules()
    {
        return "Quy tắc đặt tên nhân vật:\n" +
               "  • Viết liền, không có dấu cách\n" +
               "  • Không dấu tiếng Việt (Quỳnh viết thành Quynh)\n" +
               "  • Chỉ dùng chữ A-Z và số 0-9\n" +
               $"  • Dài từ {CHARNAME_MIN_LEN} đến {CHARNAME_MAX_LEN} ký tự";
    }

    /// <summary>Kiểm tra tên nhân vật, trả về lý do cụ thể khi sai.</summary>
    public static bool IsValidCharName(string charName, out string error)
    {
        error = "";
        // This rejects null, empty and whitespace-only names.
        if (string.IsNullOrWhiteSpace(charName))
        {
            error = "Bạn chưa nhập tên nhân vật.";
            return false;
        }
        // Spaces are checked before length, so "a b" reports the space rather than the length.
        foreach (char c in charName)
        {
            if (char.IsWhiteSpace(c))
            {
                error = "Tên nhân vật không được có dấu cách, phải viết liền.\n" +
                        "Ví dụ: \"Nong Dan Vui\" hãy viết thành \"NongDanVui\".";
                return false;
            }
        }
        // Length counts UTF-16 characters before the ASCII check. For example, "ab" is rejected as
        // too short with length 2.
        if (charName.Length < CHARNAME_MIN_LEN)
        {
            error = $"Tên nhân vật quá ngắn, cần ít nhất {CHARNAME_MIN_LEN} ký tự " +
                    $"(bạn mới nhập {charName.Length}).";
            return false;
        }
        if (charName.Length > CHARNAME_MAX_LEN)
        {
            error = $"Tên nhân vật quá dài, tối đa {CHARNAME_MAX_LEN} ký tự " +
                    $"(bạn đang nhập {charName.Length}).";
            return false;
        }
        foreach (char c in charName)
        {
            bool laChuCaiKhongDau = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
            bool laSo = (c >= '0' && c <= '9');
            if (laChuCaiKhongDau || laSo) continue;
            // Accented letters such as 'ỳ' in "Quỳnh" get the no-diacritics message. Any other
            // non-ASCII-alphanumeric character gets the special-character message.
            if (char.IsLetter(c))
            {
                error = $"Tên nhân vật không được có dấu tiếng Việt (chữ \"{c}\").\n" +
                        "Hãy gõ không dấu, ví dụ \"Quỳnh\" viết thành \"Quynh\".";
                return false;
            }
            error = $"Tên nhân vật không được chứa ký tự đặc biệt (\"{c}\").\n" +
                    "Chỉ dùng chữ cái A-Z và số 0-9.";
            return false;
        }
        return true;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The handler is added only when a ServerManager exists. OnStopServer removes it under the
        // same condition.
        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.OnRemoteConnectionState += HandleRemoteConnectionState;
        }
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (InstanceFinder.ServerManager != null)
        {
            InstanceFinder.ServerManager.OnRemoteConnectionState -= HandleRemoteConnectionState;
        }
    }

    private void HandleRemoteConnectionState(NetworkConnection conn, FishNet.Transporting.RemoteConnectionStateArgs args)
    {
        // Only a fully stopped connection triggers cleanup.
        if (args.ConnectionState != FishNet.Transporting.RemoteConnectionState.Stopped) return;
        if (conn == null) return;
        
        // Dọn dẹp bộ nhớ (giải phóng các Scene khác SampleScene đã load cho connection này khi rớt mạng / đăng xuất)
        List<Scene> scenesToUnload = new List<Scene>();
        foreach (var s in conn.Scenes)
        {
            // SampleScene is skipped because logins add connections to it directly rather than
            // loading it per connection.
            if (s.IsValid() && s.name != "SampleScene")
            {
                scenesToUnload.Add(s);
            }
        }
        
        foreach (var s in scenesToUnload)
        {
            var unloadData = new FishNet.Managing.Scened.SceneUnloadData(s.name);
            // KeepUnused leaves the scene loaded on the server even if no connection remains in
            // it.
            unloadData.Options.Mode = FishNet.Managing.Scened.UnloadOptions.ServerUnloadMode.KeepUnused;

            if (base.SceneManager != null)
            {
                base.SceneManager.UnloadConnectionScenes(conn, unloadData);
            }
            else if (InstanceFinder.SceneManager != null)
            {
                InstanceFinder.SceneManager.UnloadConnectionScenes(conn, unloadData);
            }
            Debug.Log($"[AuthManager Server] Đã giải phóng Scene '{s.name}' cho Connection {conn.ClientId} do ngắt kết nối/đăng xuất.");
        }
    }
    
    void Awake()
    {
        // A second AuthManager destroys its whole GameObject, not just this component.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    // --- RPC ĐĂNG NHẬP ---
    [ServerRpc(RequireOwnership = false)]
    public void CmdLogin(string user, string pass, NetworkConnection conn = null)
    {
        // Gọi DatabaseManager kiểm tra
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[AuthManager Server] DatabaseManager.Instance bị null! Hãy chắc chắn có DatabaseManager trong scene của Server.");
            // isLogin is true here and false for registration, so the client can tell which screen
            // the reply belongs to.
            TargetAuthResponse(conn, false, "Lỗi kết nối cơ sở dữ liệu trên Server!", true);
            return;
        }
        
        if (!DatabaseManager.Instance.XacThucDangNhap(user, pass))
        {
            Debug.LogWarning($"[AuthManager Server] Từ chối '{user}': sai tài khoản hoặc mật khẩu " +
                             $"(Connection {(conn != null ? conn.ClientId : -1)}).");
            TargetAuthResponse(conn, false, "Sai tài khoản hoặc mật khẩu!", true);
            return;
        }
        
        VaoGame(user, pass, conn, false);
    }

    // Người chơi bị rớt kết nối tạm thời xin vào lại bằng mã phiên, KHÔNG cần gõ mật khẩu lại.
    [ServerRpc(RequireOwnership = false)]
    public void CmdKetNoiLai(string user, string maPhien, NetworkConnection conn = null)
    {
        if (DatabaseManager.Instance == null)
        {
            // A missing database is answered with 0, so the client may retry.
            TargetKetQuaKetNoiLai(conn, 0, "Máy chủ chưa sẵn sàng.");
            return;
        }
        if (!KiemPhien(user, maPhien))
        {
            Debug.LogWarning($"[AuthManager Server] Từ chối kết nối lại '{user}': mã phiên sai hoặc hết hạn.");
            TargetKetQuaKetNoiLai(conn, -1, "Phiên đăng nhập đã hết hạn, vui lòng đăng nhập lại.");
            return;
        }
        Debug.Log($"[AuthManager Server] '{user}' kết nối lại bằng mã phiên " +
                  $"(Connection {(conn != null ? conn.ClientId : -1)}).");
        VaoGame(user, null, conn, true);
    }

    // Hai đường vào game (đăng nhập và kết nối lại) dùng chung đoạn này.
    private void VaoGame(string user, string pass, NetworkConnection conn, bool laKetNoiLai)
    {
        // Chống đăng nhập 2 lần chồng chéo trên CÙNG 1 Connection: người chơi xin vào
        // trong khi chính kết nối của họ đã có nhân vật -> từ chối, không cho kick chính mình.
        if (conn != null && conn.Objects != null)
        {
            // This runs before the account scan, so a connection that already owns a PlayerStats
            // is refused instead of kicking its own character.
            foreach (NetworkObject nob in conn.Objects)
            {
                if (nob != null && nob.GetComponent<PlayerStats>() != null)
                {
                    Debug.LogWarning($"[AuthManager Server] Connection {conn.ClientId} đã có nhân vật " +
                                     $"mà xin đăng nhập '{user}' — từ chối.");
                    TargetAuthResponse(conn, false, "Bạn đang trong game rồi!", true);
                    return;
                }
            }
        }

        // Quét toàn bộ nhân vật đang sống
        PlayerStats[] activePlayers = FindObjectsOfType<PlayerStats>();
        foreach (PlayerStats player in activePlayers)
        {
            // Accounts match case-insensitively, the same as the session dictionary, so "Abc" and
            // "abc" are one account.
            if (string.Equals(player.accountUsername, user, StringComparison.OrdinalIgnoreCase))
            {
                // Nếu máy đó kết nối vẫn còn ACTIVE
                if (player.Owner != null && player.Owner.IsActive)
                {
                    player.TargetNotifyClient(player.Owner, "Tài khoản của bạn đang có người khác muốn vào!");

                    if (!laKetNoiLai)
                    {
                        // For a fresh login the current code is revoked so the device being kicked
                        // cannot come back with it. A reconnect keeps its code so the same code
                        // can retry once the old character is gone.
                        HuyPhien(user); // Khoá mã phiên hiện có để không còn ai xen vào giữa được
                    }

                    // Kick người cũ ra
                    StartCoroutine(DelayedKick(player.Owner, player));

                    // The new request is never admitted here. It is told to retry, and DelayedKick
                    // removes the old character 3 seconds later.
                    TraLoi(conn, laKetNoiLai, false,
                           laKetNoiLai ? "Đang dọn phiên cũ, thử lại sau vài giây..."
                                       : "Tài khoản đang có người online. Đã kick người kia ra, vui lòng thử lại!", true);
                    return;
                }
                else
                {
                    // TIẾN HÀNH TIÊU DIỆT ZOMBIE PlayerStats!
                    Debug.Log($"[AuthManager Server] Phát hiện ZOMBIE PlayerStats của '{user}'. Đang tiêu diệt...");
                    
                    // Sao lưu dữ liệu cũ trước khi đè!
                    try { player.SaveToDatabaseNow(); } catch {}
                    
                    // A spawned object goes through the ServerManager so clients drop it too. An
                    // unspawned one only needs a local Destroy.
                    if (player.IsSpawned && InstanceFinder.ServerManager != null)
                    {
                        InstanceFinder.ServerManager.Despawn(player.gameObject, FishNet.Object.DespawnType.Destroy);
                    }
                    else
                    {
                        Destroy(player.gameObject);
                    }
                }
            }
        }

        // --- DATABASE CHECK ---
        // Kết nối lại: mật khẩu đã được xác thực từ lần trước, chỉ cần nạp lại dữ liệu nhân vật.
        DatabaseManager.LoginResult result = laKetNoiLai
            ? DatabaseManager.Instance.NapTaiKhoanDaXacThuc(user)
            : DatabaseManager.Instance.CheckLogin(user, pass);

        // This is called for every lookup result, before the ban and success checks.
        DatabaseManager.Instance.QuenVanTay(user);

        // TÀI KHOẢN BỊ KHOÁ: dừng ngay tại đây.
        if (result.isBanned)
        {
            Debug.LogWarning($"[AuthManager Server] Từ chối '{user}': tài khoản đang bị khoá.");
            // Revoking the session stops CmdKetNoiLai from getting around the ban. thuLai is
            // false, so a reconnect receives -1.
            HuyPhien(user); // Tài khoản bị khoá thì phiên cũ cũng vào không được.
            TraLoi(conn, laKetNoiLai, false, result.banMessage, false);
            return;
        }

        if (result.success)
        {
            Debug.Log($"[AuthManager Server] Người chơi '{user}' đăng nhập THÀNH CÔNG. Tên nhân vật: {result.charName}, Giới tính: {result.gender}");

            // Log IP đăng nhập vào bảng login_log để quản trị
            if (conn != null)
            {
                string clientIP = conn.GetAddress();
                DatabaseManager.Instance.LogLoginIp(user, clientIP);
            }

            // Cấu hình nhân vật điều khiển
            if (playerPrefab != null && conn != null)
            {
                try
                {
                    // 1. Spawn nhân vật cho người chơi tại một điểm rải quanh tâm khu vực xuất hiện
                    Vector3 spawnPos = GetScatteredSpawnPos();
                    GameObject newPlayerObject = Instantiate(
                        (result.gender == 1 && femalePlayerPrefab != null) ? femalePlayerPrefab : playerPrefab,
                        spawnPos,
                        Quaternion.identity);

                    // 2. Chọn Scene mục tiêu dựa trên crimePoints (nếu bản án >= 100 -> mọc trong NhaTu)
                    string targetSceneName = (result.crimePoints >= 100) ? "NhaTu" : "SampleScene";
                    Scene targetScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(targetSceneName);
                    
                    // If NhaTu is not loaded on the server, the player falls back to SampleScene,
                    // and the additive load below is skipped.
                    if (!targetScene.IsValid() || !targetScene.isLoaded)
                    {
                        targetSceneName = "SampleScene";
                        targetScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName("SampleScene");
                    }

                    // The move happens before Spawn, so the object is already in its scene when it
                    // is spawned.
                    if (targetScene.IsValid() && targetScene.isLoaded)
                    {
                        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(newPlayerObject, targetScene);
                    }
                    
                    // Spawning with conn makes that connection the owner. The conn.Objects check
                    // at the top of VaoGame relies on this.
                    Spawn(newPlayerObject, conn);

                    // 3. Load Additive nếu là NhaTu, sau đó add connection vào scene đó
                    if (targetSceneName != "SampleScene")
                    {
                        var loadData = new FishNet.Managing.Scened.SceneLoadData(new FishNet.Managing.Scened.SceneLookupData(0, targetSceneName));
                        // ReplaceOption.All asks FishNet to replace the scenes loaded for this
                        // connection with the target scene.
                        loadData.ReplaceScenes = FishNet.Managing.Scened.ReplaceOption.All;

                        if (base.SceneManager != null)
                            base.SceneManager.LoadConnectionScenes(conn, loadData);
                        else if (InstanceFinder.SceneManager != null)
                            InstanceFinder.SceneManager.LoadConnectionScenes(conn, loadData);
                    }
                    else
                    {
                        if (base.SceneManager != null)
                            base.SceneManager.AddConnectionToScene(conn, targetScene);
                        else if (InstanceFinder.SceneManager != null)
                            InstanceFinder.SceneManager.AddConnectionToScene(conn, targetScene);
                    }

                    PlayerStats ps = newPlayerObject.GetComponent<PlayerStats>();
                    if (ps != null)
                    {
                        ps.InitFromDatabase(user, result.isAdmin, result.charName,
                            result.level, result.currentXP, result.currentHealth,
                            result.coins, result.diamonds, result.inventoryData,
                            result.deliveryData, result.mailData, result.cookingData,
                            result.miningData, result.skillData, result.petsData,
                            result.minigameData,
                            result.crimePoints, result.crimeNgay);
                    }
                    else
                    {
                        Debug.LogWarning("[AuthManager Server] Không tìm thấy Component PlayerStats trên Player Prefab.");
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are only logged. The success reply and session code below are
                    // still sent.
                    Debug.LogError($"[AuthManager Server] Lỗi khi Instantiate hoặc Spawn nhân vật: {ex.Message}");
                }
            }
            else
            {
                Debug.LogError("[AuthManager Server] playerPrefab bị null hoặc NetworkConnection conn bị null! Không thể spawn nhân vật.");
            }

            TraLoi(conn, laKetNoiLai, true, laKetNoiLai ? "Đã kết nối lại!" : "Đăng nhập thành công!", false);

            // Cấp mã phiên cho máy này: từ bây giờ mọi lần xin vào lại của nó phải có mã này.
            if (conn != null)
            {
                // The code is issued only on success and only with a connection. A reconnect also
                // gets a fresh code, which replaces the one it just used.
                TargetNhanPhien(conn, user, CapPhien(user));
            }
        }
        else
        {
            Debug.LogWarning($"[AuthManager Server] Người chơi '{user}' đăng nhập THẤT BẠI.");
            TraLoi(conn, laKetNoiLai, false, "Tài khoản hoặc mật khẩu không chính xác!", false);
        }
    }

    // Kết nối lại trả bằng cổng riêng: client PHẢI biết đang ngồi ở màn nào
    // (TargetAuthResponse tin kịch bản đang đăng nhập, mơ hồ ở màn kết nối lại).
    private void TraLoi(NetworkConnection conn, bool laKetNoiLai, bool ok, string msg, bool thuLai)
    {
        if (!laKetNoiLai)
        {
            // On the login path thuLai is ignored. The client always receives isLogin true.
            TargetAuthResponse(conn, ok, msg, true);
            return;
        }
        // Reconnect results are 1 for success, 0 for retry later and -1 for logging in again. For
        // example, a ban gives -1 and an active duplicate gives 0.
        TargetKetQuaKetNoiLai(conn, ok ? 1 : (thuLai ? 0 : -1), msg);
    }

    // --- MÃ PHIÊN KẾT NỐI LẠI ---

    private static string CapPhien(string user)
    {
        var goc = new byte[24];
        // The 24 bytes come from a cryptographic RNG.
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(goc);
        string ma = Convert.ToBase64String(goc);
        // Each account holds one session. Issuing a new code replaces the old one, so a device
        // still holding the previous code is refused from then on. The code expires 12 hours after
        // issue.
        phienTheoTaiKhoan[user] = new Phien { ma = ma, hetHan = DateTime.UtcNow.AddHours(GIO_GIU_PHIEN) };
        return ma;
    }

    /// <summary>Thu hồi phiên của tài khoản. Gọi khi đăng xuất / bị khoá / bị kick.</summary>
    public static void HuyPhien(string user)
    {
        if (!string.IsNullOrEmpty(user)) phienTheoTaiKhoan.Remove(user);
    }

    /// <summary>Thu hồi MỌI phiên. Gọi khi server dựng lại world (reload / new game),
    /// để client còn giữ phiên cũ không tự vào lại bằng connection id sắp bị cấp lại cho người khác.</summary>
    public static void HuyTatCaPhien()
    {
        phienTheoTaiKhoan.Clear();
    }

    private static bool KiemPhien(string user, string ma)
    {
        // A null or empty user or code always fails.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(ma)) return false;
        if (!phienTheoTaiKhoan.TryGetValue(user, out Phien p)) return false;

        // An expired entry is removed only when it is checked. Entries that are never checked stay
        // until they are replaced or revoked.
        if (DateTime.UtcNow > p.hetHan)
        {
            phienTheoTaiKhoan.Remove(user);
            return false;
        }

        // So sánh hằng thời gian: không dò được mã từng ký tự qua việc đo độ trễ phản hồi.
        if (p.ma.Length != ma.Length) return false;
        int lech = 0;
        // Every character pair is XOR-ed and OR-ed into one value, so any mismatch leaves it
        // non-zero, and the loop always runs to the end wherever the first difference is.
        for (int k = 0; k < ma.Length; k++) lech |= p.ma[k] ^ ma[k];
        return lech == 0;
    }

    [TargetRpc]
    private void TargetKetQuaKetNoiLai(NetworkConnection conn, int ketQua, string msg)
    {
        KetNoiLai.NhanKetQua(ketQua, msg);
    }

    [TargetRpc]
    private void TargetNhanPhien(NetworkConnection conn, string user, string maPhien)
    {
        KetNoiLai.GhiPhien(user, maPhien);
    }

    // --- RPC ĐĂNG KÝ ---
    [ServerRpc(RequireOwnership = false)]
    public void CmdRegister(string user, string pass, string charName, int gender, NetworkConnection conn = null)
    {
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[AuthManager Server] DatabaseManager.Instance bị null!");
            TargetAuthResponse(conn, false, "Lỗi kết nối cơ sở dữ liệu trên Server!", false);
            return;
        }

        string charNameError;
        if (!IsValidCharName(charName, out charNameError))
        {
            Debug.LogWarning($"[AuthManager Server] Từ chối đăng ký '{user}': tên nhân vật không hợp lệ. {charNameError}");
            // The full rules are appended after a blank line so the player sees what to change.
            TargetAuthResponse(conn, false, charNameError + "\n\n" + CharNameRules(), false);
            return;
        }

        string registerResult = DatabaseManager.Instance.RegisterUser(user, pass, charName, gender);
        // Success is recognised only by the exact text "Thành công", ignoring case. Any other
        // return is passed to the client as the error message.
        if (registerResult.Equals("Thành công", StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log($"[AuthManager Server] Đăng ký tài khoản '{user}' (Tên nhân vật: '{charName}', Giới tính: {gender}) THÀNH CÔNG.");
            TargetAuthResponse(conn, true, "Đăng ký tài khoản thành công!", false);
        }
        else
        {
            Debug.LogWarning($"[AuthManager Server] Đăng ký tài khoản '{user}' THẤT BẠI: {registerResult}");

            // Trả đúng lý do thật (trùng tài khoản hay trùng tên nhân vật) thay vì một câu chung chung.
            TargetAuthResponse(conn, false, registerResult, false);
        }
    }

    [TargetRpc]
    public void TargetAuthResponse(NetworkConnection conn, bool isSuccess, string message, bool isLogin)
    {
        OnAuthResponse?.Invoke(isSuccess, message, isLogin);
    }

    /// <summary>
    /// Kick nhân vật cũ và ngắt kết nối cũ sau 3 giây.
    /// </summary>
    private IEnumerator DelayedKick(NetworkConnection conn, PlayerStats oldPlayerStats)
    {
        // The old owner already received the notice from VaoGame before this wait.
        yield return new WaitForSeconds(3.0f);
        
        // 1. Huỷ bỏ / Despawn phiên bản nhân vật cũ trên thế giới trước tiên 
        // để ngăn chặn nhân vật cũ lưu đè dữ liệu rỗng vào Database.
        if (oldPlayerStats != null && oldPlayerStats.gameObject != null)
        {
            // Thực hiện lưu dữ liệu lần cuối để đảm bảo không bị mất level/vàng của phiên bản cũ
            try { oldPlayerStats.SaveToDatabaseNow(); } catch(Exception ex) { Debug.LogError($"[AuthManager] Lỗi ngầm khi lưu dữ liệu nhân vật cũ: {ex.Message}"); }
            
            // The object is despawned for clients first, then destroyed locally.
            if (oldPlayerStats.NetworkObject != null && oldPlayerStats.NetworkObject.IsSpawned)
            {
                oldPlayerStats.NetworkObject.Despawn();
            }
            Destroy(oldPlayerStats.gameObject);
        }
        
        // 2. Sau khi đã diệt dứt điểm nhân vật cũ trên thế giới và hoàn tất lưu database, 
        // tới lúc ngắt kết nối cũ này.
        if (conn != null && conn.IsActive)
        {
            conn.Disconnect(true);
        }
    }

    [ServerRpc(RequireOwnership = false)]
    public void CmdChangePassword(string user, string oldPass, string newPass, NetworkConnection conn = null)
    {
        if (DatabaseManager.Instance == null)
        {
            Debug.LogError("[AuthManager Server] DatabaseManager.Instance bị null!");
            TargetChangePasswordResponse(conn, false, "Lỗi kết nối cơ sở dữ liệu trên Server!");
            return;
        }

        string changeResult = DatabaseManager.Instance.ChangePassword(user, oldPass, newPass);
        if (changeResult.Equals("Thành công", StringComparison.OrdinalIgnoreCase))
        {
            // Đổi mật khẩu xong thì các phiên cũ không còn được coi là bằng chứng của tài khoản nữa.
            HuyPhien(user);
            TargetChangePasswordResponse(conn, true, "Đổi mật khẩu thành công!");
        }
        else
        {
            TargetChangePasswordResponse(conn, false, changeResult);
        }
    }

    [TargetRpc]
    public void TargetChangePasswordResponse(NetworkConnection conn, bool isSuccess, string message)
    {
        OnChangePasswordResponse?.Invoke(isSuccess, message);
    }
}
