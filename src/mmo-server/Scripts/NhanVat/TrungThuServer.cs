using System;
using UnityEngine;

/// <summary>
/// Đồng hồ sự kiện Trung Thu phía server (do <see cref="TrungThu.DamBao"/> tạo): mỗi nửa giây một nhịp
/// (thả thỏ, đói, tranh thỏ) và nhắc trước một ngày khi sắp hết sự kiện.
/// </summary>
public class TrungThuServer : MonoBehaviour
{
    float hen;
    static bool daNhac;
    public static void DatLaiNhac() => daNhac = false;

    void Update()
    {
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 0.5f;
        try
        {
            TrungThu.Nhip();
            if (TrungThu.DangChay && !daNhac && TrungThu.ConLaiGiay <= 86400)
            {
                daNhac = true;
                TrungThu.ChatTheGioi("Còn 1 ngày nữa Chị Hằng về cung trăng! Dắt thỏ và đổi điểm nhanh nhé — hết sự kiện điểm quầy sẽ mất.");
            }
        }
        catch (Exception e) { Debug.LogError("[Trung Thu] Nhịp: " + e); }
    }
}
