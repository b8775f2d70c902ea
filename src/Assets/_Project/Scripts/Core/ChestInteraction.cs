using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Đặt vào mỗi rương trong thế giới. Bấm là mở rương của người bấm.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class ChestInteraction : MonoBehaviour
{
    [Header("Cài đặt tương tác")]
    [Tooltip("Bấm mở được trong bán kính này.")]
    public float tamVoi = 3f;

    [Header("UI chỉ báo")]
    [Tooltip("Mũi tên nổi trên đầu rương khi đứng gần.")]
    public GameObject muiTen;

    /// <summary>Mọi rương đang có trong scene.</summary>
    static readonly List<ChestInteraction> tatCa = new List<ChestInteraction>();

    /// <summary>
    /// Each enabled chest appears in the shared list at most once. Disabled chests drop out, so
    /// GanNhat never returns them.
    /// </summary>
    void OnEnable()  { if (!tatCa.Contains(this)) tatCa.Add(this); }
    void OnDisable() { tatCa.Remove(this); }

    void Start()
    {
        if (muiTen != null) muiTen.SetActive(false);
    }

    /// <summary>Rương gần nhất trong phạm vi. Null nếu không có.</summary>
    public static ChestInteraction GanNhat(Vector3 vt, float tamToiDa)
    {
        ChestInteraction tot = null;
        float gan = float.MaxValue;
        for (int i = 0; i < tatCa.Count; i++)
        {
            ChestInteraction c = tatCa[i];
            // Destroyed chests compare equal to null and are skipped.
            if (c == null) continue;
            // The Vector3 converts to Vector2, so z is ignored and distance is measured in the XY
            // plane only.
            float d = Vector2.Distance(vt, c.transform.position);
            // Lấy bán kính nhỏ hơn giữa giới hạn truyền vào và tầm với của rương.
            float tam = Mathf.Min(tamToiDa, c.tamVoi);
            // Strict less-than means that on a tie the chest found first wins.
            if (d <= tam && d < gan) { gan = d; tot = c; }
        }
        return tot;
    }

    // Mũi tên nổi trên đầu rương nghĩa là "lại gần rồi bấm".
    void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;
        PlayerStats ps = other.GetComponent<PlayerStats>();
        // Only the local owner's character toggles the arrow. Other players walking through change
        // nothing.
        if (ps == null || !ps.IsOwner) return;
        if (muiTen != null) muiTen.SetActive(true);
    }

    void OnTriggerExit2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;
        PlayerStats ps = other.GetComponent<PlayerStats>();
        if (ps == null || !ps.IsOwner) return;
        if (muiTen != null) muiTen.SetActive(false);
        // Đứng ngoài vòng tức là rời rương: không để bảng mở dở dang chờ ai bấm.
        if (ChestUI.Instance != null && ChestUI.Instance.DangMo) ChestUI.Instance.DongRuong();
    }

    void OnMouseDown()
    {
        // Bấm trúng giao diện nằm đè lên rương thì không mở rương.
        if (UIClickGuard.IsPointerOverUI()) return;

        if (PlayerStats.Instance == null)
        {
            Debug.LogWarning("[Rương] Chưa có PlayerStats.Instance — nhân vật chưa vào game xong?");
            return;
        }

        float dist = Vector2.Distance(PlayerStats.Instance.transform.position, transform.position);
        // This uses only this chest's own tamVoi, not the smaller limit GanNhat applies.
        if (dist > tamVoi)
        {
            Debug.LogWarning($"[Rương] Đứng quá xa ({dist:F2} > {tamVoi}).");
            return;
        }
        PlayerChest kho = PlayerStats.Instance.GetComponent<PlayerChest>();
        if (kho == null)
        {
            Debug.LogError("[Rương] Nhân vật KHÔNG có component PlayerChest. Thêm nó vào PlayerPrefab và NuPlayerPrefab rồi vào lại game.");
            return;
        }

        if (ChestUI.Instance == null)
        {
            Debug.LogError("[Rương] Không tìm thấy ChestUI trong scene. Chạy NongTrai Tools > Rương đồ > Dựng bảng rương trong UIScene, rồi Ctrl+S.");
            return;
        }
        // What opens is the clicker's own PlayerChest. This world object only starts it.
        ChestUI.Instance.MoRuong(kho);
        Debug.Log($"[Rương] Đã mở rương ở khoảng cách {dist:F2}.");
    }
}
