using UnityEngine;

/// <summary>
/// <b>NPC_HamNguc</b> - Người gác Hầm ngục. Bấm để mở bảng Hầm ngục.
///
/// Gắn trên một NPC: cần Collider2D (đã ghi rõ BoxCollider2D để tự thêm).
/// Gắn NPCChatBubble lên NPC này để đứng trò chuyện và nói câu chào lúc bấm.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class NPC_HamNguc : MonoBehaviour
{
    private static readonly string[] CAU_RAO =
    {
        "Hầm ngục sâu năm mươi tầng, ngươi có dám xuống không?",
        "Thú cưng phải thật mạnh mới qua được tầng trùm!",
        "Huy chương hầm ngục giúp thú cưng mạnh lên mãi mãi đấy!",
        "Mỗi ngày đều có lượt vào miễn phí, đừng bỏ phí nhé!",
        "Ai sẽ đứng đầu bảng xếp hạng hầm ngục đây?"
    };

    private static readonly string[] CAU_CHAO =
    {
        "Chào nhà thám hiểm! Chọn đội thú cưng rồi vào ải nào.",
        "Hầm ngục hôm nay nguy hiểm lắm, cẩn thận nhé!",
        "Ngươi muốn thử sức ở tầng nào?"
    };

    [Tooltip("Phải đứng trong tầm này mới mở được bảng.")]
    public float tamTuongTac = 3f;

    private NPCChatBubble bong;

    private void Awake()
    {
        // The same bubble shows idle lines from CAU_RAO and click greetings from CAU_CHAO. Both
        // arrays are static and shared by every instance.
        bong = NPCChatBubble.GanVao(gameObject, CAU_RAO, CAU_CHAO, null);
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        // When the player is too far, an info notice is shown and nothing opens.
        if (Vector2.Distance(transform.position,
                PlayerStats.Instance.transform.position) > tamTuongTac)
        {
            GameNotice.Show("Lại gần Người Gác Hầm hơn nhé!", GameNotice.Kind.Info);
            return;
        }

        // The panel opens before the greeting, and the greeting is skipped if no bubble is
        // attached.
        HamNgucUI.Mo();
        if (bong != null) bong.NoiChao();
    }
}
