using UnityEngine;

/// <summary>
/// Vùng BÃO CÁT: đặt object ở tâm vùng, chỉnh kích thước vùng (rộng × cao).
/// Các hiệu ứng nhân vật hỏi VungThoiTiet.Cat để biết người đang đứng trong bão cát.
/// </summary>
public class SandstormZoneEffect : MonoBehaviour
{
    [Header("Vùng bão cát")]
    [Label("Kích thước vùng"), Tooltip("Kích thước vùng có bão cát (rộng × cao), lấy TÂM là vị trí object.")]
    public Vector2 areaSize = new Vector2(12f, 8f);
}
