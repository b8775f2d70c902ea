using TMPro;
using UnityEngine;

/// <summary>
/// Hiệu ứng trên đầu nhân vật khi một viên đá đặc biệt phát tác (PlayerStats.RpcHieuUngDau):
/// chữ tên hiệu ứng nổi lên, mờ dần. Gắn ở object con "HieuUngDau" của nhân vật.
/// </summary>
public class HieuUngDauNguoi : MonoBehaviour
{
    const float GIAY_SONG = 1.6f, BAY_LEN = 0.8f;
    static readonly string[] TEN = { "", "Hồi Hàm", "Ăn Ké", "Nam Châm", "Hảo Phong", "Canh Gác", "May Mắn", "Mùa Màng", "Chăn Nuôi" };
    static readonly Color[] MAU =
    {
        Color.white, new Color(1f, 0.4f, 0.4f), new Color(0.9f, 0.7f, 1f), new Color(0.6f, 0.85f, 1f), new Color(0.5f, 1f, 0.6f),
        new Color(1f, 0.6f, 0.3f), new Color(1f, 0.9f, 0.35f), new Color(0.7f, 1f, 0.4f), new Color(1f, 0.8f, 0.6f)
    };

    private TextMeshPro chu;
    private float batDau = -1f;

    public void Phat(HieuUngDau loai)
    {
        int i = (int)loai;
        if (i <= 0 || i >= TEN.Length) return;
        if (chu == null)
        {
            var go = new GameObject("ChuHieuUng");
            go.transform.SetParent(transform, false);
            chu = go.AddComponent<TextMeshPro>();
            chu.fontSize = 4f;
            chu.alignment = TextAlignmentOptions.Center;
            chu.fontStyle = FontStyles.Bold;
            GameFont.ApDung(chu);
        }
        chu.text = "✦ " + L.T(TEN[i]);
        chu.color = MAU[i];
        chu.gameObject.SetActive(true);
        batDau = Time.time;
    }

    private void Update()
    {
        if (chu == null || batDau < 0f) return;
        float t = (Time.time - batDau) / GIAY_SONG;
        if (t >= 1f) { chu.gameObject.SetActive(false); batDau = -1f; return; }
        chu.transform.localPosition = new Vector3(0f, BAY_LEN * t, 0f);
        Color c = chu.color; c.a = 1f - t; chu.color = c;
    }
}
