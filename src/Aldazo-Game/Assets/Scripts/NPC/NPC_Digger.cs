using UnityEngine;
using TMPro;

/// <summary>
/// NPC_Digger — NPC thợ đào: click để mở UI DiggerNpcUI.
///
/// Yêu cầu trên GameObject:
///   - Collider2D (BoxCollider2D là chuẩn)
///
/// Gán trên Inspector:
///   - bongBong    : GameObject bong bóng thoại
///   - txtThoai    : TextMeshProUGUI trong bong bóng
///   - tamVoi      : bán kính người chơi phải đứng gần
///
/// Click NPC → câu chào → mở DiggerNpcUI.
/// </summary>
[RequireComponent(typeof(Collider2D))]
public class NPC_Digger : MonoBehaviour
{
    [Header("Bong bóng thoại")]
    public GameObject bongBong;
    public TextMeshProUGUI txtThoai;

    [Header("Cài đặt")]
    public string tenNPC = "Thợ Đào";

    /// <summary>Đứng xa hơn bấy nhiêu thì không bấm được.</summary>
    [Tooltip("Đứng xa hơn bấy nhiêu thì không bấm được.")]
    public float tamVoi = 3f;

    /// <summary>Các câu nói lúc đứng yên.</summary>
    [Tooltip("Các câu nói lúc đứng yên.")]
    public string[] cauNoi =
    {
        "Dưới đất còn nhiều thứ hay lắm, chỉ là chưa ai chịu đào...",
        "Mua máy đào của lão đi, lão chỉ chỗ cho.",
        "Thẻ hiếm cỡ nào lão cũng thu, giá tử tế.",
        "Có tấm bản đồ nào không? Đưa lão xem thử."
    };

    /// <summary>Câu chào khi người chơi bấm vào.</summary>
    [Tooltip("Câu chào khi người chơi bấm vào.")]
    public string[] cauChao =
    {
        "Lại đây, lão có việc cho con.",
        "Đào được gì chưa đó?"
    };

    [Header("Nhịp nói")]
    public float nhipNoi = 9f;
    public float thoiGianHien = 3f;
    private float demNguoc;

    private void Start()
    {
        if (bongBong != null) bongBong.SetActive(false);
        // The first idle line comes only after a full nhipNoi, 9 seconds by default, not on the
        // first frame.
        demNguoc = nhipNoi;
    }

    private void Update()
    {
        // With no idle lines the countdown stays frozen, so it resumes where it stopped if lines
        // are added later.
        if (cauNoi == null || cauNoi.Length == 0) return;
        demNguoc -= Time.deltaTime;
        if (demNguoc <= 0f)
        {
            // The timer is reset rather than added to, so any overshoot past zero is dropped and
            // missed lines never come in bursts.
            demNguoc = nhipNoi;
            Noi(cauNoi[Random.Range(0, cauNoi.Length)]);
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        var stats = PlayerStats.Instance;
        if (stats == null) return;

        // Kiểm tra khoảng cách trước khi mở UI
        float dist = Vector2.Distance(transform.position, stats.transform.position);
        // A distance exactly equal to tamVoi still counts as in range.
        if (dist > tamVoi)
        {
            stats.TargetNotifyClient(stats.Owner,
                "Quá xa! Hãy tiến lại gần " + tenNPC + ".");
            return;
        }

        // The idle countdown is not reset on click, so an idle line can replace the greeting
        // before thoiGianHien runs out.
        if (cauChao != null && cauChao.Length > 0)
            Noi(cauChao[Random.Range(0, cauChao.Length)]);

        if (DiggerNpcUI.Instance != null)
        {
            DiggerNpcUI.Instance.Mo();
        }
        else
        {
            Debug.LogError("[NPC_Digger] Khong tim thay DiggerNpcUI. Hay gan script DiggerNpcUI vao mot object duoi Canvas o UIScene.");
        }
    }

    private void Noi(string cau)
    {
        if (bongBong == null || txtThoai == null) return;
        txtThoai.text = cau;
        bongBong.SetActive(true);
        // Cancelling first gives each new line its own full thoiGianHien, so a hide scheduled by
        // the previous line cannot close it early.
        CancelInvoke(nameof(AnBongBong));
        Invoke(nameof(AnBongBong), thoiGianHien);
    }

    private void AnBongBong()
    {
        if (bongBong != null) bongBong.SetActive(false);
    }
}
