using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Khung ảnh chạy chuỗi hình tự lặp (8 hình/giây).
/// </summary>
[RequireComponent(typeof(Image))]
public class TcKhungAnh : MonoBehaviour
{
    Image anh;
    Sprite[] hinh;
    int dangVe = -1;
    public void Dat(Sprite[] dsHinh)
    {
        anh = GetComponent<Image>();
        hinh = dsHinh;
        dangVe = -1;
        Ve();
    }
    void Update() => Ve(); // đổi hình khi chuỗi tới hạn
    void Ve()
    {
        if (anh == null || hinh == null || hinh.Length == 0) return;
        // Frame index at 8 per second from unscaled time, wrapping; all instances stay in step.
        int k = (int)(Time.unscaledTime * 8f) % hinh.Length;
        if (k == dangVe) return;
        dangVe = k;
        // A null entry keeps the previous sprite.
        if (hinh[k] != null) anh.sprite = hinh[k];
    }
}
