/*
 * Fills a UI region with decorative, non-clickable particles whose look and motion depend on a
 * style number. Gan builds a child object that holds the component and stores the style, colour
 * and density. Each Update sizes the particle pool to the region's area, then moves and fades
 * every particle using unscaled time. TaoHat creates a particle's Image and DatLai gives it a
 * random start. Expired or out-of-bounds particles are reset in place rather than destroyed, so
 * the pool only grows.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiệu ứng hạt hiện ra phủ kín một vùng UI đã có sẵn (không nhận chuột).
/// </summary>
public class TcHieuUngUI : MonoBehaviour
{
    int kieu;
    Color mau;
    RectTransform khung;

    class Hat
    {
        public RectTransform rt;
        public Image im;
        public Vector2 p, v;
        public float tuoi, tho, xoay, coGoc, pha;
        public Color m;
    }

    readonly System.Collections.Generic.List<Hat> hat = new System.Collections.Generic.List<Hat>();
    float mat = 1f; // hệ số mật độ

    public static TcHieuUngUI Gan(RectTransform cha, int idHieuUng, float matDo = 1f)
    {
        TcGiaoDien.Mau m = TcGiaoDien.Tim(idHieuUng);
        // Only an entry with loai equal to 2 is accepted; any other result, or none, returns null
        // and creates nothing.
        if (m == null || m.loai != 2) return null; // không có/không phải hiệu ứng
        GameObject go = new GameObject("HieuUng", typeof(RectTransform));
        go.transform.SetParent(cha, false);
        TcUi.Keo((RectTransform)go.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        var h = go.AddComponent<TcHieuUngUI>();
        // Update reads khung on every frame, so it is set here, before any frame can run.
        h.kieu = m.kieu; h.mau = m.mau; h.khung = (RectTransform)go.transform; h.mat = matDo;
        return h;
    }

    Sprite AnhHat()
    {
        switch (kieu)
        {
            case 1: return TcGiaoDien.HatSao();
            case 2: return TcGiaoDien.HatCanh();
            case 3: return TcGiaoDien.HatCham();
            case 4: return TcGiaoDien.HatLa();
            case 5: return TcGiaoDien.HatVong();
            case 6: return TcGiaoDien.HatSang();
            // Style 7 takes its sprite from TeencodeIcon rather than TcGiaoDien.
            case 7: return TeencodeIcon.Lay(44);
            default: return TcGiaoDien.HatSang();
        }
    }

    void Update()
    {
        Vector2 co = khung.rect.size;
        // Regions smaller than 4 px on either side are skipped, so nothing spawns into an empty
        // range.
        if (co.x < 4 || co.y < 4) return;
        // The target count is one particle per 9000 square px, scaled by density and clamped to
        // 4–40. For example, 300×300 gives 10, and 600×900 gives 60, which is clamped to 40.
        int dich = Mathf.Clamp(Mathf.RoundToInt(co.x * co.y / 9000f * mat), 4, 40);
        while (hat.Count < dich) hat.Add(TaoHat(co, true));

        // giới hạn dt tối đa 0.05s
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
        float t = Time.unscaledTime;
        foreach (Hat h in hat)
        {
            h.tuoi += dt;
            // Positions are relative to the centre, so a particle also counts as expired once it
            // drifts 20 px past any edge.
            bool het = h.tuoi >= h.tho
                || h.p.y < -co.y / 2 - 20 || h.p.y > co.y / 2 + 20
                || Mathf.Abs(h.p.x) > co.x / 2 + 20;
            if (het) { DatLai(h, co, false); continue; }

            float p = h.tuoi / h.tho;
            // This fades in over the first 20% of life and out over the last 25%. At p=0.1 it
            // gives min(0.5, 3.6)=0.5, and at p=0.9 it gives min(4.5, 0.4)=0.4.
            float congIn = Mathf.Clamp01(Mathf.Min(p * 5f, (1f - p) * 4f));

            switch (kieu)
            {
                case 1: // nở to rồi tắt, đứng yên
                    // The sine rises from 0 to full size at mid-life and back to 0, driving both
                    // scale and alpha.
                    float nho = Mathf.Sin(p * Mathf.PI);
                    h.rt.localScale = Vector3.one * (h.coGoc * nho);
                    h.im.color = h.m.TcA(nho);
                    break;
                case 6: // sao lấp lánh trôi chậm
                    h.v += new Vector2(Mathf.PerlinNoise(h.pha, t * 0.6f) - 0.5f,
                                       Mathf.PerlinNoise(t * 0.6f, h.pha) - 0.5f) * 40f * dt;
                    // Perlin noise nudges velocity each frame, and the clamp keeps the drift under
                    // 22 px/s.
                    h.v = Vector2.ClampMagnitude(h.v, 22f);
                    h.p += h.v * dt;
                    h.im.color = h.m.TcA(congIn * (0.45f + 0.55f * Mathf.Abs(Mathf.Sin(t * 2.5f + h.pha))));
                    break;
                default: // rơi xuống hoặc bay lên, lắc ngang
                    // Horizontal sway amplitude is 18 px for styles 2–4, 8 px for style 5, and 4
                    // px otherwise, which includes style 7.
                    float dat = (kieu == 3 || kieu == 2 || kieu == 4) ? 18f
                              : kieu == 5 ? 8f : 4f;
                    h.p += (h.v + new Vector2(Mathf.Sin(t * 1.7f + h.pha) * dat, 0f)) * dt;
                    // Only styles 2 and 4 spin, at 90°/s. Since pha lies in [0, 6.28), the pha > 3
                    // test sends roughly half clockwise and half the other way.
                    h.xoay += ((kieu == 2 || kieu == 4) ? 90f : 0f) * dt * (h.pha > 3 ? 1 : -1);
                    h.rt.localRotation = Quaternion.Euler(0, 0, h.xoay);
                    h.im.color = h.m.TcA(congIn * (kieu == 3 ? 0.9f : 1f));
                    break;
            }
            h.rt.anchoredPosition = h.p;
        }
    }

    Hat TaoHat(Vector2 co, bool batKy)
    {
        GameObject g = new GameObject("h", typeof(RectTransform));
        g.transform.SetParent(transform, false);
        var h = new Hat { rt = (RectTransform)g.transform, im = g.AddComponent<Image>() };
        h.im.sprite = AnhHat();
        h.im.raycastTarget = false;
        // anchor ở TÂM: anchoredPosition là vị trí TÂM hạt, nở ra đủ mọi hướng
        h.rt.anchorMin = h.rt.anchorMax = new Vector2(0.5f, 0.5f);
        DatLai(h, co, batKy);
        return h;
    }

    void DatLai(Hat h, Vector2 co, bool batKy)
    {
        float rw = co.x / 2f, rh = co.y / 2f;
        h.tuoi = 0;
        h.pha = Random.value * 6.28f;
        h.xoay = Random.value * 360f;

        // c = chiều CAO hạt (px) — RectTransform lấy theo tỉ lệ ảnh nên nở không méo.
        float c;
        switch (kieu)
        {
            case 1: // phóng ra rồi tắt, đứng yên
                c = Random.Range(12f, 22f);
                h.tho = Random.Range(0.8f, 1.8f);
                h.p = new Vector2(Random.Range(-rw, rw), Random.Range(-rh, rh));
                h.v = Vector2.zero;
                // On first creation ages are spread randomly, so the bursts do not all bloom on
                // the same frame.
                h.tuoi = batKy ? Random.value * h.tho : 0; // ban đầu trải đều; nở giữa chừng
                h.xoay = 0f;                               // giữ nguyên dáng
                break;
            case 6: // sao lấp lánh trôi chậm
                c = Random.Range(10f, 18f);
                h.tho = Random.Range(3f, 6f);
                h.p = new Vector2(Random.Range(-rw, rw), Random.Range(-rh, rh));
                h.v = Random.insideUnitCircle * 10f;
                break;
            case 5: // bay lên từ đáy
            case 7:
                c = kieu == 7 ? Random.Range(16f, 26f) : Random.Range(12f, 24f);
                h.tho = Random.Range(2.5f, 4.5f);
                h.p = new Vector2(Random.Range(-rw, rw),
                    batKy ? Random.Range(-rh, rh) : -rh - 10);
                h.v = new Vector2(0, Random.Range(24f, 46f));
                h.xoay = 0f;
                break;
            default: // 2=cánh 3=mưa 4=lá: từ trên rơi xuống
                c = kieu == 3 ? Random.Range(3f, 7f) : Random.Range(10f, 16f);
                h.tho = Random.Range(4f, 7f);
                h.p = new Vector2(Random.Range(-rw, rw),
                    batKy ? Random.Range(-rh, rh) : rh + 10);
                h.v = new Vector2(Random.Range(-8f, 8f), -Random.Range(18f, 36f));
                break;
        }
        if (h.im.sprite != null)
        {
            // The width follows the sprite's aspect ratio, with Max(1) guarding a zero height. For
            // example, a 64×32 sprite with c=10 gives 20×10.
            float ti = h.im.sprite.rect.width / Mathf.Max(1f, h.im.sprite.rect.height);
            h.rt.sizeDelta = new Vector2(c * ti, c);
        }
        h.coGoc = 1f;
        h.rt.localScale = Vector3.one;
        h.rt.localRotation = Quaternion.Euler(0, 0, h.xoay);
        h.rt.anchoredPosition = h.p;
        // Style 4 picks one of the MAU_LA colours per particle; all other styles use the stored
        // colour.
        h.m = kieu == 4 ? MAU_LA[Random.Range(0, MAU_LA.Length)] : mau;
        // Alpha starts at 0 and stays there until Update first sets a colour.
        h.im.color = h.m.TcA(0f);
    }

    static readonly Color[] MAU_LA = {
        new Color(0.94f, 0.54f, 0.14f), new Color(0.88f, 0.34f, 0.18f),
        new Color(0.95f, 0.69f, 0.20f), new Color(0.75f, 0.25f, 0.15f) };
}

public static class TcMauMoRong
{
    /// <summary>
    /// Color is a struct, so this returns a copy with only alpha replaced.
    /// </summary>
    public static Color TcA(this Color c, float a) { c.a = a; return c; }
}
