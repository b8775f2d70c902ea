using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using TMPro;
using UnityEngine;

/// <summary>
/// Rùa lấy miễn phí, hạn {perHour} con / giờ game (reset mỗi TimeManager.OnHourChanged).
/// Gắn 1 NPC (Collider2D) ngoài map arena. Click = FishNet ServerRpc: server Instantiate+Spawn
/// rùa (mang prefab có NetworkObject) rồi giao cho người chơi.
/// Bong bóng chat báo số rùa còn lại.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class ArenaTurtleSpawnerNPC : NetworkBehaviour
{
    [Tooltip("Số rùa mỗi giờ (reset về đây mỗi giờ game).")][Label("Số rùa mỗi giờ")] public int perHour = 20;
    public readonly SyncVar<int> remaining = new SyncVar<int>(20);

    [Tooltip("Prefab con rùa (phải là network prefab spawnable + có ArenaTurtle).")][Label("Prefab con rùa")] public GameObject turtlePrefab;
    [Tooltip("Chỗ rùa xuất hiện (để trống = ngay NPC).")][Label("Chỗ rùa xuất hiện")] public Transform spawnPoint;
    [Tooltip("Bong bóng chat trên đầu NPC (GameObject bật/tắt) — giống các NPC khác.")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    public bool ConRua => remaining.Value > 0; // true khi còn rùa

    public override void OnStartServer()
    {
        base.OnStartServer();
        remaining.Value = perHour;
        global::TimeManager.OnHourChanged += OnHour;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // The event is static, so it must be unsubscribed. Otherwise a stopped server object would
        // still receive hour resets.
        global::TimeManager.OnHourChanged -= OnHour;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (chatBubble != null) chatBubble.SetActive(false); // giống các NPC khác: chat tắt lúc khởi động
        // Mỗi lần số rùa đổi -> hiện bong bóng.
        remaining.OnChange += (old, v, asServer) => ShowChat($"Còn {v} con rùa!");
        InvokeRepeating(nameof(Announce), 20f, 30f); // nhắc liên tục kể cả khi số rùa không đổi
    }

    private void OnHour(int hour)
    {
        // Only the server writes the SyncVar. On other peers the hour tick does nothing.
        if (IsServerInitialized) remaining.Value = perHour;
    }

    private void Announce() => ShowChat($"Rùa đang có: {remaining.Value} con!");

    private void ShowChat(string msg)
    {
        if (chatBubble == null || txtChat == null) return;
        txtChat.text = msg;
        chatBubble.SetActive(true);
        // Restart the 4s timer so a newer message is not hidden early by an older pending
        // HideChat.
        CancelInvoke(nameof(HideChat));
        Invoke(nameof(HideChat), 4f);
    }

    private void HideChat()
    {
        if (chatBubble != null) chatBubble.SetActive(false);
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerArenaShooter.Local == null) return;
        CmdTake();
    }

    /// <summary>
    /// Lấy 1 con rùa cho phân thân của account (server). Trả null nếu hết rùa
    /// hoặc thiếu tham số hoặc prefab không có ArenaTurtle.
    /// </summary>
    [Server]
    public ArenaTurtle ServerPhanThanLayRua(Transform than, string taiKhoan)
    {
        if (than == null || string.IsNullOrEmpty(taiKhoan)) return null;
        if (remaining.Value <= 0) return null;
        if (turtlePrefab == null) return null;
        Vector3 target = spawnPoint != null ? spawnPoint.position : transform.position;
        GameObject go = Instantiate(turtlePrefab, target, Quaternion.identity);
        // Move before Spawn so the turtle is spawned into this NPC's scene. The scene checks in
        // PlayerHasTurtle and TimTrongScene rely on that.
        if (go.scene != gameObject.scene) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
        InstanceFinder.ServerManager.Spawn(go);
        ArenaTurtle turtle = go.GetComponent<ArenaTurtle>();
        // A prefab without ArenaTurtle is despawned here and returns null before the decrement, so
        // no stock is used up.
        if (turtle == null) { InstanceFinder.ServerManager.Despawn(go); return null; }
        // arena_center = mốc đăng ký (NPC ArenaRegistrationNPC), không có thì chỗ xuất hiện
        Vector3 registerPos = ArenaRegistrationNPC.Instance != null ? ArenaRegistrationNPC.Instance.transform.position : target;
        turtle.ServerGiaoChoPhanThan(than, taiKhoan, registerPos);
        // Stock drops only after a turtle is handed over. With perHour = 20, the 21st request in
        // the same game hour gets null.
        remaining.Value--;
        return turtle;
    }

    private bool PlayerHasTurtle(int clientId)
    {
        foreach (var t in FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None))
        {
            // Only turtles in this NPC's scene count. A turtle in another arena scene does not
            // block a take here.
            if (t != null && t.gameObject.scene == gameObject.scene && t.ownerClientId.Value == clientId) return true;
        }
        return false;
    }

    [ServerRpc(RequireOwnership = false)]
    private void CmdTake(NetworkConnection conn = null)
    {
        if (conn == null) return;
        PlayerStats stats = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (stats == null) return;
        var shooter = stats.GetComponent<PlayerArenaShooter>();
        // The registration check runs first, so an unregistered player gets that message even when
        // stock is zero.
        if (shooter == null || !shooter.registered.Value)
        {
            stats.TargetNotifyClient(conn, "Bạn chưa đăng ký chơi!");
            return;
        }
        if (remaining.Value <= 0)
        {
            stats.TargetNotifyClient(conn, "Hết rùa rồi! Chờ giờ sau.");
            return;
        }
        // Limit of one turtle per connection. It holds until the player's turtle no longer exists
        // in this scene.
        if (PlayerHasTurtle(conn.ClientId))
        {
            stats.TargetNotifyClient(conn, "Bạn đang dắt 1 con rồi — giao xong hẵng lấy tiếp!");
            return;
        }
        if (turtlePrefab == null) return;
        Vector3 target = spawnPoint != null ? spawnPoint.position : transform.position;
        GameObject go = Instantiate(turtlePrefab, target, Quaternion.identity);
        if (go.scene != gameObject.scene) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene); // rùa sống cùng scene với NPC
        InstanceFinder.ServerManager.Spawn(go); // prefab phải có NetworkObject
        var turtle = go.GetComponent<ArenaTurtle>();
        // arena_center = mốc đăng ký (NPC đăng ký), không có thì chỗ xuất hiện.
        Vector3 registerPos = ArenaRegistrationNPC.Instance != null ? ArenaRegistrationNPC.Instance.transform.position
                                                                    : target;
        if (turtle != null) turtle.ServerAssignOwner(stats, registerPos);
        remaining.Value--;
        stats.TargetNotifyClient(conn, $"Đã nhả 1 con rùa! Dắt về NPC đăng ký. Còn {remaining.Value} con.");
    }

    // Tìm NPC rùa trong scene cho trước.
    public static ArenaTurtleSpawnerNPC TimTrongScene(UnityEngine.SceneManagement.Scene scene)
    {
        // Returns the first match. With FindObjectsSortMode.None the order is unspecified if a
        // scene holds several spawner NPCs.
        var all = FindObjectsByType<ArenaTurtleSpawnerNPC>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].gameObject.scene == scene) return all[i];
        }
        return null;
    }
}
