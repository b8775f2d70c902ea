/*
 * Draws a thin light band that sweeps across inventory slots holding tier 2 or 3 items, as ranked
 * by DoHiem.Bac and allowed by the batAnhChayO switch. CapNhat is the entry point: it finds or
 * lazily builds a child object under the slot, and Dung sets that child up once as a masked inset
 * area with a rotated band inside. LateUpdate then moves and fades the band each frame from a
 * per-slot phase, so slots flash at different moments. The mask and band sprites are generated in
 * code and shared by every instance through static fields.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dải sáng mảnh lướt ngang ô đồ quý / huyền thoại: cứ lâu lâu một lần (lệch giữa các ô).
/// Ô thường: không gắn gì. Tạo lazy; ô không còn đồ quý thì ẩn đi; không chạm prefab.
/// </summary>
public class AnhChayO : MonoBehaviour
{
    /// <summary>
    /// Fraction trimmed from each side of the slot; 0.12 leaves the middle 76% in both directions.
    /// </summary>
    const float LE_TRONG = 0.12f;
    const int BO_GOC = 4;
    RectTransform vung, dai;
    Image anhDai;
    Color mau;
    float pha;
    static Sprite anh;
    static Sprite anhMatNa;

    public static void CapNhat(InventorySlot o, ItemData it)
    {
        if (o == null || Application.isBatchMode) return;
        // Passing true also finds an effect hidden by an earlier call, so a slot reuses one child
        // instead of stacking new ones.
        AnhChayO a = o.GetComponentInChildren<AnhChayO>(true);
        // A null item or the switch turned off yields tier 0, which takes the hide path below.
        int bac = it != null && CauHinhHieuUng.Lay().batAnhChayO ? DoHiem.Bac(it) : 0;
        if (bac < 2)
        {
            if (a != null) a.gameObject.SetActive(false);
            return;
        }
        if (a == null)
        {
            GameObject go = new GameObject("AnhChay", typeof(RectTransform));
            go.transform.SetParent(o.transform, false);
            a = go.AddComponent<AnhChayO>();
            a.Dung(o);
        }
        a.gameObject.SetActive(true);
        a.mau = DoHiem.MAU[bac];
        // Random start offset within the cycle, so neighbouring slots do not sweep in step.
        a.pha = Random.Range(0f, 2.5f);
    }

    void Dung(InventorySlot o)
    {
        vung = (RectTransform)transform;
        vung.anchorMin = new Vector2(LE_TRONG, LE_TRONG);
        vung.anchorMax = new Vector2(1 - LE_TRONG, 1 - LE_TRONG);
        vung.offsetMin = vung.offsetMax = Vector2.zero;
        // Ngay sau icon.
        if (o.itemIcon != null && o.itemIcon.transform.parent == o.transform)
            transform.SetSiblingIndex(o.itemIcon.transform.GetSiblingIndex() + 1);
        // Mask = ô; dải sáng vượt khỏi viền thì bị cắt.
        Image m = gameObject.AddComponent<Image>();
        // Created on first use and then shared by every slot's mask.
        m.sprite = anhMatNa ?? (anhMatNa = TaoMatNa());
        m.raycastTarget = false;
        gameObject.AddComponent<Mask>().showMaskGraphic = false;
        GameObject go = new GameObject("Dai", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        dai = (RectTransform)go.transform;
        dai.anchorMin = dai.anchorMax = new Vector2(0f, 0.5f);
        dai.pivot = new Vector2(0.5f, 0.5f);
        // Tilted 25 degrees clockwise; LateUpdate sizes the band taller than the area so the
        // tilted ends still reach past the clipped edges.
        dai.localRotation = Quaternion.Euler(0, 0, -25);
        anhDai = go.AddComponent<Image>();
        anhDai.sprite = anh ?? (anh = TaoAnh());
        anhDai.raycastTarget = false;
    }

    void LateUpdate()
    {
        if (dai == null || vung == null) return;
        float w = vung.rect.width, h = vung.rect.height;
        const float CHU_KY = 2.6f, CHAY = 1f;
        // With a 2.6 s cycle and a 1 s run, t runs over 0..2.6: the band moves and shows while t ≤
        // 1 and is fully transparent for the remaining 1.6 s.
        float t = Mathf.Repeat(Time.unscaledTime + pha, CHU_KY) / CHAY;
        dai.sizeDelta = new Vector2(w * 0.32f, h * 1.6f);  // dọc cho hợp tư thế nghiêng
        // Travels from 35% of the width left of the area to 35% past its right edge; with w = 100
        // the centre moves from -35 to 135, so the 32-wide band enters and leaves outside the
        // mask.
        dai.anchoredPosition = new Vector2(Mathf.Lerp(-w * 0.35f, w * 1.35f, Mathf.Clamp01(t)), 0);
        // Tier colour mixed halfway toward white, at half opacity.
        anhDai.color = new Color(Mathf.Lerp(mau.r, 1f, 0.5f), Mathf.Lerp(mau.g, 1f, 0.5f),
                                 Mathf.Lerp(mau.b, 1f, 0.5f), t <= CHAY ? 0.5f : 0f);
    }

    static Sprite TaoMatNa()
    {
        Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        Color32[] c = new Color32[32 * 32];
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // Each pixel centre is compared with the nearest point of the inner square 4..28;
            // within radius 4 it is opaque, giving a rounded rectangle. Corner pixel (0,0) sits
            // 3.5 px off on both axes, 24.5 > 16, so it stays transparent.
            float ex = Mathf.Clamp(x + 0.5f, 4, 28), ey = Mathf.Clamp(y + 0.5f, 4, 28);
            float dx = x + 0.5f - ex, dy = y + 0.5f - ey;
            bool trong = dx * dx + dy * dy <= 4f * 4f;
            c[y * 32 + x] = new Color32(255, 255, 255, (byte)(trong ? 255 : 0));
        }
        // Passing true as the second argument uploads the pixels and drops the CPU-side copy.
        t.SetPixels32(c); t.Apply(false, true);
        return Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100);
    }

    static Sprite TaoAnh()
    {
        Texture2D t = new Texture2D(16, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color32[] c = new Color32[64];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 16; x++)
            {
                float dx = (x + 0.5f) / 16f * 2f - 1f;  // -1..1
                // Alpha falls off quadratically from the middle columns: x = 7 gives dx = -0.0625
                // and alpha about 224, x = 0 gives dx = -0.9375 and alpha about 1. Every row is
                // identical.
                c[y * 16 + x] = new Color32(255, 255, 255, (byte)(Mathf.Pow(1f - Mathf.Abs(dx), 2f) * 255));
            }
        t.SetPixels32(c); t.Apply(false, true);
        return Sprite.Create(t, new Rect(0, 0, 16, 4), new Vector2(0.5f, 0.5f), 100);
    }
}
