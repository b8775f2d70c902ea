using UnityEngine;

/// <summary>
/// <b>SurvivalRegisterNPC</b> - Người Gác Sương Quên (City). Bấm khi đứng gần để mở bảng đăng ký
/// trận Sương Quên (SurvivalNpcUI). Tên lớp là mã NPC của nhiệm vụ chính — đừng đổi tên.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class SurvivalRegisterNPC : MonoBehaviour
{
    [Tooltip("Phải đứng trong tầm này mới mở được bảng.")]
    public float tamTuongTac = 3f;

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI() || PlayerStats.Instance == null || SurvivalNpcUI.Instance == null) return;
        if (Vector2.Distance(transform.position, PlayerStats.Instance.transform.position) <= tamTuongTac)
            SurvivalNpcUI.Instance.Mo();
        else
            GameNotice.Show("Lại gần Người Gác Sương Quên hơn nhé!", GameNotice.Kind.Info);
    }
}
