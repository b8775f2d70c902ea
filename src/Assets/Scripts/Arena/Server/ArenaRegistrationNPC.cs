using FishNet.Object;
using FishNet.Connection;
using UnityEngine;
using TMPro;

/// <summary>
/// NPC đăng ký đua rùa. Bấm cậu NPC:
///    - Chưa đăng ký → gửi yêu cầu đăng ký lên server.
///    - Đã đăng ký + có rùa trong tầm → NỘP rùa.
///    - Đã đăng ký, không có rùa → BXH tuần NÀY (ai dắt rùa được nhiều nhất).
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class ArenaRegistrationNPC : NetworkBehaviour
{
    public static ArenaRegistrationNPC Instance { get; private set; }

    [Tooltip("Khoảng cách rùa phải ở gần NPC mới nộp được.")]
    [Label("Tầm nộp rùa")]
    public float submitRange = 2.5f;
    [Tooltip("Bong bóng chat trên đầu NPC (GameObject bật/tắt).")]
    public GameObject chatBubble;
    public TextMeshProUGUI txtChat;

    public override void OnStartServer()
    {
        base.OnStartServer();
        // The server always takes the singleton. A client only takes it when it is unset, so a
        // host keeps the server's assignment.
        Instance = this;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (Instance == null) Instance = this;
        if (chatBubble != null) chatBubble.SetActive(false);
    }

    private void OnMouseDown()
    {
        // Clicks that land on UI over the NPC are ignored.
        if (UIClickGuard.IsPointerOverUI()) return;
        PlayerArenaShooter p = PlayerArenaShooter.Local;
        if (p == null) return;
        // This branch uses the client's replicated registration flag. The server makes its own
        // decision again in CmdInteract.
        if (p.registered.Value)
        {
            ShowChat("Dắt rùa lại nộp, hoặc xem bảng xếp hạng tuần!");
            CmdInteract(null);
        }
        else
        {
            ShowChat("Cởi hết trang bị + 5 kim cương thì ta cho đăng ký!");
            p.CmdRegister();
        }
    }

    private void ShowChat(string msg)
    {
        if (chatBubble == null || txtChat == null) return;
        txtChat.text = msg;
        chatBubble.SetActive(true);
        // Cancelling first makes repeated clicks restart the 4 s timer instead of hiding the
        // bubble early.
        CancelInvoke(nameof(HideChat));
        Invoke(nameof(HideChat), 4f);
    }

    private void HideChat()
    {
        if (chatBubble != null) chatBubble.SetActive(false);
    }

    [ServerRpc(RequireOwnership = false)]
    private void CmdInteract(NetworkConnection conn = null)
    {
        if (conn == null) return;
        PlayerStats ps = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (ps == null) return;

        // Delivering a turtle takes priority. The leaderboard is only sent when no owned turtle is
        // in range.
        ArenaTurtle turtle = FindMyTurtleNear(conn.ClientId);
        if (turtle != null)
        {
            turtle.ServerDeliver(ps);
            return;
        }
        // Không có rùa: gửi BXH tuần NÀY.
        string json = TurtleLeaderboardManager.Instance != null
            ? TurtleLeaderboardManager.Instance.GetTopJson() : "";
        TargetLeaderboard(conn, json);
    }

    /// <summary>Rùa của client này, cùng scene và trong tầm NPC.</summary>
    private ArenaTurtle FindMyTurtleNear(int clientId)
    {
        // All turtles are scanned on each call and the first match is returned. A match must have
        // the same owner and be in the same scene, so copies of the arena in other scenes are
        // ignored.
        foreach (var t in FindObjectsByType<ArenaTurtle>(FindObjectsSortMode.None))
        {
            if (t == null || t.gameObject.scene != gameObject.scene) continue;
            if (t.ownerClientId.Value != clientId) continue;
            // The distance is measured in 3D, so any z offset counts toward the range.
            if (Vector3.Distance(t.transform.position, transform.position) <= submitRange)
                return t;
        }
        return null;
    }

    [TargetRpc]
    private void TargetLeaderboard(NetworkConnection conn, string json)
    {
        if (ArenaHudUI.Instance != null) ArenaHudUI.Instance.ShowLeaderboard(json);
    }
}
