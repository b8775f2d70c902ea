using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cho một khung-ảnh trên Image chạy lần lượt (animation emoji).
///
/// Dùng chỗ nào cũng được: gắn lên Image bất kỳ — bảng chọn, bong bóng, mặt đất.
/// Tự động hiểu sprite nào thuộc bộ động: nằm trong danh sách khung của một
/// <see cref="EmojiLibrary.HoatAnh"/> thì chạy; không thì giữ nguyên hình tĩnh.
/// </summary>
[RequireComponent(typeof(Image))]
public class EmojiChay : MonoBehaviour
{
    private Image img;
    private Sprite[] khung;
    private float fps = 8f;
    private float t;

    /// <summary>Gắn vào img theo emoji động <paramref name="h"/>. h null/rỗng sẽ tắt EmojiChay trên img.</summary>
    public static EmojiChay Gan(Image img, EmojiLibrary.HoatAnh h)
    {
        if (img == null) return null;
        EmojiChay e = img.GetComponent<EmojiChay>();
        if (h == null || h.khung == null || h.khung.Length == 0)
        {
            if (e != null) e.enabled = false;
            return null;
        }
        if (e == null) e = img.gameObject.AddComponent<EmojiChay>();
        e.img = img;
        e.khung = h.khung;
        // Clamped to at least 1 so an fps of zero or below in the asset can't freeze the animation
        // on frame 0 or produce a negative frame index.
        e.fps = Mathf.Max(1f, h.fps);
        e.t = 0f;
        e.enabled = true;
        // Show the first frame right away so the old sprite doesn't linger until the next Update.
        img.sprite = h.khung[0];
        return e;
    }

    void OnEnable() { t = 0f; }

    void Update()
    {
        if (img == null || khung == null || khung.Length == 0) return;
        // Unscaled time keeps emojis animating when Time.timeScale is 0.
        t += Time.unscaledDeltaTime;
        // Example: fps 8, 4 frames, t = 0.6 s gives 4 % 4 = frame 0.
        int i = (int)(t * fps) % khung.Length;
        if (img.sprite != khung[i]) img.sprite = khung[i];
    }
}
