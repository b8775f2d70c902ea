using UnityEngine;

/// <summary>
/// Bảng xếp hạng fam — đặt trong nhà chính, click để mở.
///
/// Cần một Collider2D trên cùng object.
/// Người chơi chưa lập fam vẫn click được, để họ được thấy fam khác đang xếp cao thế nào.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class FamLeaderboardBoard : MonoBehaviour
{
    [Header("UI Chỉ báo tương tác")]
    public GameObject arrowIndicator;

    [Header("Cài đặt tương tác")]
    public float interactRange = 3f;

    void Start()
    {
        // The arrow stays hidden until the owning player enters the trigger.
        if (arrowIndicator != null)
            arrowIndicator.SetActive(false);
    }

    void OnTriggerEnter2D(Collider2D collision)
    {
        if (!collision.CompareTag("Player")) return;
        PlayerStats ps = collision.GetComponent<PlayerStats>();
        if (ps != null && ps.IsOwner && arrowIndicator != null)
            arrowIndicator.SetActive(true);
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        if (!collision.CompareTag("Player")) return;
        PlayerStats ps = collision.GetComponent<PlayerStats>();
        if (ps != null && ps.IsOwner && arrowIndicator != null)
            arrowIndicator.SetActive(false);
    }

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        // Distance uses 2D positions only, so z is ignored.
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) > interactRange)
        {
            GameNotice.Show("Bạn đứng quá xa bảng xếp hạng!", GameNotice.Kind.Warn);
            return;
        }

        // The request is sent through the local PlayerFam, which doesn't exist until the local
        // player has spawned.
        if (PlayerFam.Local == null)
        {
            GameNotice.Show("Chưa vào game xong, thử lại sau!", GameNotice.Kind.Warn);
            return;
        }

        PlayerFam.Local.CmdRequestLeaderboard();
    }
}
