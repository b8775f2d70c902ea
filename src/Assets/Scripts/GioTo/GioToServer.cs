using UnityEngine;

/// <summary>
/// Nhịp sự kiện Giỗ Tổ trên máy chủ: cứ 5 giây gọi GioTo.Nhip một lần và nhắc
/// cả server một lần khi sự kiện còn dưới 1 ngày.
/// </summary>
public class GioToServer : MonoBehaviour
{
    /// <summary>Thời điểm chạy nhịp tiếp theo (5 giây một lần).</summary>
    private float hen;

    /// <summary>Nhắc sắp hết hạn một lần mỗi đợt, không lặp lại mỗi nhịp.</summary>
    private static bool daNhac;

    /// <summary>Gọi khi bật lại đợt mới để nhắc đúng cho đợt đó.</summary>
    public static void DatLaiNhac()
    {
        // Static, so the once-per-round flag is shared by every instance and must be reset for
        // each new round.
        daNhac = false;
    }

    private void Update()
    {
        if (Time.unscaledTime < hen)
            return;
        // Set before the tick runs, so a throwing tick retries after 5 seconds instead of every
        // frame.
        hen = Time.unscaledTime + 5f;
        try
        {
            GioTo.Nhip();

            // Nhắc MỘT lần khi còn dưới 1 ngày: hết sự kiện là lễ vật và điểm
            // trong bảng cũng mất, không đổi được thú cưỡi nữa.
            const int NHAC_KHI_CON_GIAY = 24 * 60 * 60;
            // DangChay keeps an expired or stopped round from triggering the reminder.
            if (GioTo.DangChay && !daNhac && GioTo.ConLaiGiay <= NHAC_KHI_CON_GIAY)
            {
                daNhac = true;
                GioTo.ChatTheGioi("Còn 1 ngày nữa hội Giỗ Tổ khép lại! Dâng hết lễ vật, "
                                  + "góp rương đổi quà nhanh nhé — hết sự kiện lễ vật và điểm sẽ mất (rương thì vẫn giữ).");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("[Giỗ Tổ] Nhịp: " + e);
        }
    }
}
