using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Vẽ các con đường chỉ từ người chơi đến các điểm đào trong scene hiện tại
/// (lấy từ <see cref="PlayerDigging.DiemTrongSceneNay"/>). Mỗi điểm một đường — nhiều món
/// đang đào cùng lúc thì thấy nhiều đường. Mỗi máy tự tính từ vị trí người chơi của nó.
///
/// Đường được vẽ bằng 1 <see cref="LineRenderer"/> (2 đỉnh) cho mỗi điểm, tạo làm con của
/// object này.
/// </summary>
public class DigPathRenderer : MonoBehaviour
{
    [Header("Hiển thị")]
    [Tooltip("Độ dày đường kẻ.")]
    public float doDay = 0.12f;
    [Tooltip("Sorting layer của đường. Phải là layer nằm trên nền đất.")]
    public string sortingLayer = "Default";
    [Tooltip("Số thứ tự vẽ. Để cao hơn tilemap nhưng thấp hơn nhân vật.")]
    public int sortingOrder = 50;
    [Tooltip("Nhấc đường lên khỏi mặt đất chút xíu cho khỏi bị tilemap che.")]
    public float nhacZ = -0.05f;

    [Header("Màu cho từng điểm (lặp lại nếu nhiều điểm hơn màu)")]
    public Color[] mauDuong = new[]
    {
        new Color(1f, 0.78f, 0.25f, 0.85f),
        new Color(0.40f, 0.85f, 1f, 0.85f),
        new Color(0.60f, 1f, 0.50f, 0.85f),
        new Color(1f, 0.55f, 0.85f, 0.85f),
        new Color(1f, 0.45f, 0.35f, 0.85f),
    };

    [Tooltip("Vật liệu cho đường. Để trống thì tự tạo vật liệu Sprites/Default.")]
    public Material vatLieu;

    private readonly List<LineRenderer> duong = new List<LineRenderer>();

    private void Update()
    {
        var nguoiLocal = PlayerDigging.Local;
        if (nguoiLocal == null || !PlayerDigging.CoDuLieu)
        {
            AnHet();
            return;
        }

        var moNgonTay = PlayerDigging.DiemTrongSceneNay();
        if (moNgonTay.Count == 0)
        {
            AnHet();
            return;
        }

        Vector3 viTriNguoi = nguoiLocal.transform.position;
        for (int i = 0; i < moNgonTay.Count; i++)
        {
            var lr = LayDuong(i);
            lr.gameObject.SetActive(true);
            // Colors cycle by index, so a sixth point reuses the first color. An empty array falls
            // back to yellow, which also avoids a modulo by zero.
            var mau = mauDuong.Length > 0 ? mauDuong[i % mauDuong.Length] : Color.yellow;
            lr.startColor = mau;
            // The end fades to 35% of the start alpha, e.g. 0.85 becomes about 0.30, so each line
            // thins out toward its dig point.
            lr.endColor = new Color(mau.r, mau.g, mau.b, mau.a * 0.35f);
            // Both ends use nhacZ in place of their own z, so the whole line sits at one depth in
            // front of the tilemap.
            lr.SetPosition(0, new Vector3(viTriNguoi.x, viTriNguoi.y, nhacZ));
            lr.SetPosition(1, new Vector3(moNgonTay[i].x, moNgonTay[i].y, nhacZ));
        }
        // Thừa đường do xếp trước đó nhiều hơn điểm xếp hiện tại -> tắt dư.
        for (int i = moNgonTay.Count; i < duong.Count; i++)
        {
            if (duong[i] != null) duong[i].gameObject.SetActive(false);
        }
    }

    private void AnHet()
    {
        foreach (var lr in duong)
        {
            // Checking activeSelf avoids calling SetActive on every frame while nothing is shown.
            if (lr != null && lr.gameObject.activeSelf) lr.gameObject.SetActive(false);
        }
    }

    private LineRenderer LayDuong(int i)
    {
        while (duong.Count <= i) duong.Add(null);
        if (duong[i] == null)
        {
            var go = new GameObject($"DuongDao_{i}");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            // Width, material and sorting are set only when a line is created, so later inspector
            // changes do not reach existing lines.
            lr.startWidth = doDay;
            lr.endWidth = doDay;
            lr.numCapVertices = 4;
            lr.textureMode = LineTextureMode.Tile;
            lr.material = vatLieu != null ? vatLieu : new Material(Shader.Find("Sprites/Default"));
            lr.sortingLayerName = sortingLayer;
            lr.sortingOrder = sortingOrder;
            duong[i] = lr;
        }
        return duong[i];
    }

}
