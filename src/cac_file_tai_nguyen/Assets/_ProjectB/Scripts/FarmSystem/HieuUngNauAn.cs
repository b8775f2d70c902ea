using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiệu ứng nấu ăn vẽ bằng code trên một canvas riêng: nấu thành công = món ăn phóng to
/// từ tâm nồi kèm chấm pháo bông bung ra; thất bại = cụm khói xám bốc lên. Tự tắt sau 2.5 giây.
/// </summary>
public class HieuUngNauAn : MonoBehaviour
{
    const float GIAY_DIEN = 2.5f;
    const int SO_HAT = 12;

    private static HieuUngNauAn ban;
    private RectTransform goc;
    private Image anhMon;
    private Image[] hat;
    private Vector2[] huong;
    private bool thanhCong;
    private float t;

    /// <summary>Chơi hiệu ứng tại toạ độ màn hình <paramref name="viTri"/> (tâm nồi).</summary>
    public static void Choi(bool thanhCong, Sprite mon, Vector2 viTri)
    {
        if (Application.isBatchMode) return;
        if (ban == null)
        {
            var go = new GameObject("[HieuUngNauAn]");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 900;
            ban = go.AddComponent<HieuUngNauAn>();
        }
        ban.BatDau(thanhCong, mon, viTri);
    }

    /// <summary>Tắt ngay hiệu ứng đang chạy (đóng bảng nấu).</summary>
    public static void Tat()
    {
        if (ban != null && ban.goc != null) ban.goc.gameObject.SetActive(false);
    }

    void BatDau(bool ok, Sprite mon, Vector2 viTri)
    {
        if (goc == null)
        {
            goc = (RectTransform)new GameObject("Goc", typeof(RectTransform)).transform;
            goc.SetParent(transform, false);
            anhMon = new GameObject("Mon", typeof(RectTransform)).AddComponent<Image>();
            anhMon.transform.SetParent(goc, false);
            anhMon.preserveAspect = true;
            hat = new Image[SO_HAT];
            huong = new Vector2[SO_HAT];
            for (int i = 0; i < SO_HAT; i++)
            {
                hat[i] = new GameObject("Hat" + i, typeof(RectTransform)).AddComponent<Image>();
                hat[i].transform.SetParent(goc, false);
                hat[i].rectTransform.sizeDelta = new Vector2(14f, 14f);
            }
        }
        thanhCong = ok;
        t = 0f;
        goc.gameObject.SetActive(true);
        goc.position = viTri;
        anhMon.sprite = mon;
        anhMon.enabled = ok && mon != null;
        for (int i = 0; i < SO_HAT; i++)
        {
            float goc0 = i * Mathf.PI * 2f / SO_HAT;
            huong[i] = ok ? new Vector2(Mathf.Cos(goc0), Mathf.Sin(goc0)) * Random.Range(120f, 220f)
                          : new Vector2(Random.Range(-40f, 40f), Random.Range(80f, 160f));
            hat[i].color = ok ? Color.HSVToRGB(Random.value, 0.7f, 1f) : new Color(0.55f, 0.55f, 0.55f, 0.8f);
        }
    }

    void Update()
    {
        if (goc == null || !goc.gameObject.activeSelf) return;
        t += Time.unscaledDeltaTime;
        float k = Mathf.Clamp01(t / GIAY_DIEN);
        anhMon.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(40f, 160f, Mathf.Min(1f, k * 3f));
        for (int i = 0; i < SO_HAT; i++)
        {
            hat[i].rectTransform.anchoredPosition = huong[i] * k;
            Color c = hat[i].color; c.a = 1f - k; hat[i].color = c;
        }
        if (t >= GIAY_DIEN) goc.gameObject.SetActive(false);
    }
}
