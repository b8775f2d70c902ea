using UnityEngine;

/// <summary>
/// Nhịp sự kiện Trao Cờ 30/4 – 1/5: mỗi giây gọi TraoCo.Nhip(),
/// và nhắc một lần khi bước vào ngày cuối.
/// </summary>
public class TraoCoServer : MonoBehaviour
{
    /// <summary>
    /// Unscaled time, so the one-second tick ignores timeScale.
    /// </summary>
    private float hen;
    /// <summary>
    /// Static, so it is shared across instances. It is reset on start and on extend, so the
    /// reminder can fire again after either.
    /// </summary>
    private static bool daNhac;

    /// <summary>Server vừa bật lại sự kiện — cho phép nhắc ngày cuối một lần nữa.</summary>
    public static void DatLaiNhac() { daNhac = false; }

    private void Update()
    {
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 1f;
        // An exception is logged, and the next second tries again.
        try
        {
            TraoCo.Nhip();
            // 86400 giây = 24 giờ. Nhắc đúng một lần khi bước vào ngày cuối cùng của đợt.
            if (TraoCo.DangChay && !daNhac && TraoCo.ConLaiGiay <= 86400)
            {
                daNhac = true;
                TraoCo.ChatTheGioi("Còn 1 ngày nữa ngày hội Trao Cờ khép lại! "
                    + "Tranh thủ tìm khách trao cờ để giữ hạng top nhé.");
            }
        }
        catch (System.Exception e) { Debug.LogError("[Trao Cờ] Nhịp: " + e); }
    }
}
