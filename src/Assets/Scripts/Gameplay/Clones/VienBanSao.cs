using UnityEngine;

/// <summary>
/// Viền của bản sao (Phân Thân): một lớp ảnh chép theo thân, to hơn một chút, tô một màu và nằm
/// ngay sau thân, để nhìn là biết không phải người thật. Các hiệu ứng nhân vật bỏ qua lớp này.
/// </summary>
public class VienBanSao : MonoBehaviour
{
    private SpriteRenderer goc;
    private SpriteRenderer sr;

    public static VienBanSao Gan(SpriteRenderer than, Color mau)
    {
        if (than == null) return null;
        var go = new GameObject("VienBanSao");
        go.transform.SetParent(than.transform, false);
        go.transform.localScale = Vector3.one * 1.12f;
        var v = go.AddComponent<VienBanSao>();
        v.goc = than;
        v.sr = go.AddComponent<SpriteRenderer>();
        v.sr.color = mau;
        v.sr.sortingLayerID = than.sortingLayerID;
        v.sr.sortingOrder = than.sortingOrder - 1;
        return v;
    }

    private void LateUpdate()
    {
        if (goc == null) { Destroy(gameObject); return; }
        sr.sprite = goc.sprite;
        sr.flipX = goc.flipX;
        sr.enabled = goc.enabled;
        sr.sortingOrder = goc.sortingOrder - 1;
    }
}
