using UnityEngine;
using UnityEngine.UI;

/// <summary>Đổi frame ảnh liên tục, hoặc cho ảnh nhún/lắc nhẹ.</summary>
public class AnhQuaDong : MonoBehaviour
{
    private Image anh;
    private Sprite[] khung;
    private float giayMoiKhung = 0.09f;
    private bool nhun;
    private float pha;
    private RectTransform rt;
    private Vector2 viTriGoc;

    /// <summary>Đặt khung đầu tiên; nếu không đứng yên và có từ 2 khung trở lên thì lặp khung liên tục.</summary>
    public static void GanKhung(Image anh, Sprite[] khung, float giayMoiKhung, bool dungYen)
    {
        if (anh == null || khung == null || khung.Length == 0) return;
        anh.sprite = khung[0];
        if (dungYen || khung.Length < 2) return;

        // Each call adds a new component, so calling twice on one image stacks two animations.
        var hieuUng = anh.gameObject.AddComponent<AnhQuaDong>();
        hieuUng.anh = anh;
        hieuUng.khung = khung;
        // Each frame lasts at least 0.02 s.
        hieuUng.giayMoiKhung = Mathf.Max(0.02f, giayMoiKhung);
        // The offset falls within one full loop, so images start on different frames.
        hieuUng.pha = Random.value * khung.Length * hieuUng.giayMoiKhung;   // lệch pha để mỗi ảnh chạy khác nhau
    }

    /// <summary>Cho ảnh nhún lên xuống, phình và lắc nhẹ, trừ khi đứng yên.</summary>
    public static void GanNhun(Image anh, bool dungYen)
    {
        if (anh == null || dungYen) return;

        var hieuUng = anh.gameObject.AddComponent<AnhQuaDong>();
        hieuUng.anh = anh;
        hieuUng.nhun = true;
        hieuUng.pha = Random.value * 10f;   // lệch pha ngẫu nhiên
        hieuUng.rt = (RectTransform)anh.transform;
        hieuUng.viTriGoc = hieuUng.rt.anchoredPosition;
    }

    private void Update()
    {
        // unscaledTime — vẫn chạy khi game bị pause
        float t = Time.unscaledTime + pha;

        if (!nhun)
        {
            // Example: 0.09 s per frame, 4 frames, t = 0.5 gives (int)5.55 = 5, 5 % 4 = frame 1.
            int i = (int)(t / giayMoiKhung) % khung.Length;
            // The sprite is assigned only when the frame changes.
            if (anh.sprite != khung[i]) anh.sprite = khung[i];
            return;
        }

        // Bobs ±3 units, scales ±8% and tilts ±6°, each on its own period.
        rt.anchoredPosition = viTriGoc + new Vector2(0f, Mathf.Sin(t * 3.2f) * 3f);
        float vua = 1f + Mathf.Sin(t * 4.1f) * 0.08f;
        rt.localScale = new Vector3(vua, vua, 1f);
        rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 2.3f) * 6f);
    }
}
