/*
 * Spawns a short click marker: a fading outward ripple ring, a shrinking, spinning focus ring and
 * a late-appearing dot. All three are sprite layers on one object that destroys itself after 0.6
 * seconds. The ring and dot sprites are drawn pixel by pixel once and shared in static fields by
 * every later marker.
 */
using UnityEngine;

public class ClickMoveEffect : MonoBehaviour
{
    private static Sprite ringSprite, dotSprite;
    private SpriteRenderer ripple, focus, dot;
    private Color baseColor;
    private float t;
    private const float DURATION = .6f;

    public static void Spawn(Vector3 worldPos, Color color)
    {
        GameObject go = new GameObject("ClickMoveFX");
        // z is forced to 0 so the marker sits on the 2D plane whatever depth the click position
        // had.
        go.transform.position = new Vector3(worldPos.x, worldPos.y, 0f);
        go.AddComponent<ClickMoveEffect>().Init(color);
    }

    void Init(Color color)
    {
        baseColor = color;
        ripple = MakeLayer("Ripple", GetRing(), 6000);
        focus = MakeLayer("Focus", GetRing(), 6001);
        dot = MakeLayer("Dot", GetDot(), 6002);
    }

    SpriteRenderer MakeLayer(string name, Sprite sprite, int order)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sortingOrder = order;
        return sr;
    }

    void Update()
    {
        t += Time.deltaTime;
        if (t >= DURATION)
        {
            Destroy(gameObject);
            return;
        }

        float x = Mathf.Clamp01(t / DURATION);

        // The ripple grows from scale 0.5 to 2.3 with ease-out, while its alpha drops from 0.5 to
        // 0.
        float s = Mathf.Lerp(.5f, 2.3f, EaseOut(x));
        ripple.transform.localScale = V(s);
        SetAlpha(ripple, baseColor, (1f - x) * .5f);

        // p reaches 1 at x = 0.6. Until then it drives the focus ring's shrink from 2.4 to 0.75
        // and its alpha, which then fades over the remaining 0.4.
        float p = Mathf.Clamp01(x / DURATION);
        float sFocus = Mathf.Lerp(2.4f, .75f, EaseOut(p));
        focus.transform.localScale = V(sFocus);
        focus.transform.Rotate(0f, 0f, 200f * Time.deltaTime);
        float fa = x < DURATION ? p : Mathf.Lerp(1f, 0f, (x - DURATION) / .4f);
        SetAlpha(focus, baseColor, fa);

        // The dot starts halfway through, growing from 0.05 to 0.6 scale while fading out, tinted
        // 60% of the way toward white.
        float d = Mathf.Clamp01((x - .5f) / .5f);
        float sDot = Mathf.Lerp(.05f, DURATION, EaseOut(d));
        dot.transform.localScale = V(sDot);
        SetAlpha(dot, Color.Lerp(baseColor, Color.white, DURATION), (1f - d) * .95f);
    }

    static Vector3 V(float s) { return new Vector3(s, s, 1f); }

    static float EaseOut(float x) { return 1f - (1f - x) * (1f - x); }

    static void SetAlpha(SpriteRenderer sr, Color c, float a)
    {
        c.a = Mathf.Clamp01(a);
        sr.color = c;
    }

    static Sprite GetRing()
    {
        // The sprite is built only on first use, and every later marker reuses it.
        if (ringSprite != null) return ringSprite;
        ringSprite = BuildCircle(.5f, .34f);
        return ringSprite;
    }

    static Sprite GetDot()
    {
        if (dotSprite != null) return dotSprite;
        dotSprite = BuildCircle(.5f, 0f);
        return dotSprite;
    }

    static Sprite BuildCircle(float outer, float inner)
    {
        const int size = 128;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        Vector2 c = new Vector2(size / 2f, size / 2f);
        var pix = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance from the centre is divided by the texture size, so 0.5 is the edge of
                // the inscribed circle.
                float r = Vector2.Distance(new Vector2(x + .5f, y + .5f), c) / size;
                float a;
                if (inner <= 0f)
                {
                    // The solid dot fades over its outer 0.06 of radius instead of having a hard
                    // edge.
                    a = Mathf.Clamp01((outer - r) / .06f);
                }
                else
                {
                    if (r > outer || r < inner) a = 0f;
                    else
                    {
                        float mid = (outer + inner) / 2f;
                        float half = (outer - inner) / 2f;
                        // The ring's alpha peaks at the middle radius, 0.42, and falls to 0 at
                        // 0.34 and 0.5.
                        a = Mathf.Clamp01(1f - Mathf.Abs(r - mid) / half);
                    }
                }
                pix[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(pix);
        tex.Apply();
        // Pixels-per-unit equals the texture size, so a sprite spans one world unit at scale 1.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f), size);
    }
}
