using UnityEngine;
using System.Collections;

/// <summary>
/// Hiệu ứng các phép: tia lửa bắn theo hình quạt, đốm băng rải về phía đích, tia sét rung.
///
/// Làm bằng hạt thay vì sprite, vì phép này chỉ là hiệu ứng trang trí vài giây.
/// Texture tròn mờ làm ngay khi chạy, nên không cần đưa ảnh vào project.
///
/// Static instance: chỗ gọi không cần giữ tham chiếu.
/// Khi chưa có instance, Lay tự tạo — phép vẫn hiện ra trong Play Mode test.
/// </summary>
public class SurvivalMagicFx : MonoBehaviour
{
    private static SurvivalMagicFx May;

    private ParticleSystem heLua;   // hạt sáng achromatic, tô màu lúc phát
    private ParticleSystem heBang;

    private static UnityEngine.Material matSang;
    private static Texture2D anhHat;

    static SurvivalMagicFx Lay()
    {
        // Unity treats a destroyed instance as null, so a new one is created.
        if (May != null) return May;
        var go = new GameObject("SurvivalMagicFx");
        May = go.AddComponent<SurvivalMagicFx>();
        // Keeps the shared instance and its particle systems alive across scene loads.
        DontDestroyOnLoad(go);
        return May;
    }

    void Awake()
    {
        heLua = TaoHe("Lua", 600, 0.55f, 1.5f);
        heBang = TaoHe("Bang", 600, 0.30f, 0.8f);
    }

    /// <param name="gocQuet">
    /// Góc quạt (độ) của luồng lửa.
    /// </param>
    public static void PhunLua(Vector2 goc, Vector2 den, float gocQuet)
    {
        var fx = Lay();
        if (fx == null || fx.heLua == null) return;
        Vector2 huong = den - goc;
        float gio = huong.magnitude;
        // Skips near-zero distances, which would otherwise make the divide below blow up the
        // direction.
        if (gio < 0.05f) return;
        Vector2 horizontal = huong / gio;

        // Half of the fan on each side: gocQuet 60 gives ±30 degrees.
        float gocDoi = gocQuet * 0.5f;

        for (int i = 0; i < 28; i++)
        {
            float viTri = Random.value * 2f - 1f;
            // Biases sparks toward the fan's centre while keeping the range at -1..1: 0.5 gives
            // 0.375 and 1 stays 1.
            float edge = viTri * Mathf.Lerp(1f, Mathf.Abs(viTri), 0.5f);
            Vector2 dir = Xoay(horizontal, edge * gocDoi);
            float tocDo = gio * Random.Range(0.55f, 1f);
            float tuoi = Random.Range(0.22f, 0.38f);
            fx.heLua.Emit(new ParticleSystem.EmitParams
            {
                position = goc + dir * 0.25f,
                velocity = new Vector3(dir.x, dir.y, 0) * (tocDo / tuoi),
                startLifetime = tuoi,
                startSize = Random.Range(0.75f, 1.5f),
                startColor = MauLua(),
            }, 1);
        }

        for (int i = 0; i < 8; i++)
        {
            // Pale core sparks stay within half of the half-angle, so they hug the centre line.
            float dan = (Random.value * 2f - 1f) * gocDoi * 0.5f;
            Vector2 dir = Xoay(horizontal, dan);
            float tuoi = Random.Range(0.14f, 0.22f);
            fx.heLua.Emit(new ParticleSystem.EmitParams
            {
                position = goc + dir * 0.3f,
                velocity = new Vector3(dir.x, dir.y, 0) * (gio * Random.Range(0.3f, 0.55f) / tuoi),
                startLifetime = tuoi,
                startSize = Random.Range(0.6f, 1f),
                startColor = new Color(1f, 0.96f, 0.75f, 1f),
            }, 1);
        }
    }

    // Lửa trộn ngẫu nhiên giữa màu lõi và màu ngọn — không dùng một màu phẳng.
    static Color MauLua()
    {
        var cfg = SurvivalLookAsset.Lay();
        return Color.Lerp(cfg.mauLuaLoi, cfg.mauLuaNgon, Random.value);
    }

    // Băng: đốm rải dọc đường tới đích, trôi về phía đích.
    public static void TiaBang(Vector2 goc, Vector2 den)
    {
        var fx = Lay();
        if (fx == null || fx.heBang == null) return;
        Vector2 huong = den - goc;
        float gio = huong.magnitude;
        if (gio < 0.05f) return;
        Vector2 horizontal = huong / gio;
        Vector2 ngang = new Vector2(-horizontal.y, horizontal.x);
        Color mau = SurvivalLookAsset.Lay().mauBang;

        for (int i = 0; i < 14; i++)
        {
            float soNgay = Random.value;
            float tuoi = Random.Range(0.18f, 0.34f);
            fx.heBang.Emit(new ParticleSystem.EmitParams
            {
                position = goc + horizontal * (gio * soNgay) + ngang * Random.Range(-0.28f, 0.28f),
                velocity = new Vector3(horizontal.x, horizontal.y, 0) * Random.Range(1.5f, 3.5f)
                         + new Vector3(ngang.x, ngang.y, 0) * Random.Range(-0.6f, 0.6f),
                startLifetime = tuoi,
                startSize = Random.Range(0.28f, 0.6f),
                startColor = Color.Lerp(NhatHon(mau, 0.55f), mau, Random.value),
            }, 1);
        }
    }

    // Sét: đường rung nhanh từ gốc tới đích.
    // Tách khỏi Hỏa/Băng để màu sét không lẫn sang hai phép kia.
    public static void TiaSet(Vector2 goc, Vector2 den)
    {
        var fx = Lay();
        fx.StartCoroutine(fx.VeSet(goc, den));
    }

    IEnumerator VeSet(Vector2 goc, Vector2 den)
    {
        var go = new GameObject("fx_set");
        var l = go.AddComponent<LineRenderer>();
        l.useWorldSpace = true;
        l.widthMultiplier = 0.14f;
        l.numCapVertices = 1;
        l.alignment = LineAlignment.View;
        l.sortingOrder = 70;
        l.material = MatSang();
        Vector2 v = den - goc;
        // When goc equals den, this is zero and every point of the bolt sits at goc.
        Vector2 ngang = new Vector2(-v.y, v.x).normalized;
        l.positionCount = 9;

        // Ba lớp rung, mỗi lớp mờ hơn lớp trước
        for (int lan = 0; lan < 3; lan++)
        {
            for (int i = 0; i < 9; i++)
            {
                float dan = i / 8f;
                // The sine envelope pins both ends at zero jitter, with a peak of 0.45 at the
                // midpoint.
                float dao = Mathf.Sin(dan * Mathf.PI) * 0.45f;
                Vector2 diem = goc + v * dan + ngang * Random.Range(-dao, dao);
                l.SetPosition(i, diem);
            }
            Color m = SurvivalLookAsset.Lay().mauSet;
            // Alpha falls 1, 0.7, 0.4 over three 0.04 s passes, so the bolt lasts about 0.12 s.
            float alpha = 1f - lan * 0.3f;
            Color c1 = NhatHon(m, 0.6f); c1.a = alpha;
            Color c2 = m; c2.a = alpha * 0.7f;
            l.startColor = c1;
            l.endColor = c2;
            yield return new WaitForSeconds(0.04f);
        }
        Destroy(go);
    }

    // MARK: Hệ hạt

    ParticleSystem TaoHe(string ten, int lop, float keoDai, float phongTo)
    {
        var con = new GameObject("He_" + ten);
        con.transform.SetParent(transform, false);
        var he = con.AddComponent<ParticleSystem>();

        // Stops the freshly added system and clears it before its modules are set. The Play at the
        // end restarts it.
        he.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = he.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Each PhunLua call emits 36 particles and each TiaBang call emits 14. Overlapping casts
        // share this cap.
        main.maxParticles = 2500;
        main.gravityModifier = 0f;
        main.startSpeed = 0f;
        main.startLifetime = 0.3f;

        var em = he.emission;
        // With emission off, particles come only from Emit calls. Looping keeps the system running
        // between calls.
        em.enabled = false;
        var shape = he.shape;
        shape.enabled = false;

        // Hiện nhanh rồi mờ dần; kích thước đổi theo đường cong keoDai → phongTo
        var col = he.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, 0.55f), new GradientAlphaKey(0f, 1f) }
        );
        col.color = new ParticleSystem.MinMaxGradient(g);

        var siz = he.sizeOverLifetime;
        siz.enabled = true;
        // The size multiplier eases from keoDai to phongTo. Fire grows from 0.55 to 1.5 and ice
        // from 0.3 to 0.8.
        siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, keoDai, 1f, phongTo));

        var r = con.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sortingOrder = lop;
        r.material = MatSang();

        he.Play();
        return he;
    }

    // Particle/Unlit URP theo kiểu additive (Surface=1, Blend=0, ZWrite=0, ColorMode=0), màu nhân
    // lúc phát ra. Không có shader URP thì dùng Sprites/Default hoặc shader hạt cũ.
    static Material MatSang()
    {
        if (matSang != null) return matSang;
        var tex = AnhHat();
        var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader != null)
        {
            var m = new Material(shader);
            m.SetFloat("_Surface", 1f);   // Transparent — hạt mờ dần, không cần đục
            m.SetFloat("_Blend", 0f);
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // With One as the destination factor, colours add onto the background and overlaps
            // brighten.
            m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // Also set for fallback paths that read the main texture.
            m.mainTexture = tex;
            matSang = m;
        }
        else
        {
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            matSang = new Material(sh) { mainTexture = tex };
        }
        return matSang;
    }

    static Texture2D AnhHat()
    {
        if (anhHat != null) return anhHat;
        var t = new Texture2D(48, 48, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        // Cached before filling, so later calls reuse this same texture.
        anhHat = t;
        var tam = new Vector2(24f, 24f);
        var px = new Color[48 * 48];
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 48; x++)
            {
                // Normalised distance from the centre: 0 at the middle and 1 at the edge. Corners
                // exceed 1 and clamp to transparent.
                float c = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), tam) / 24f;
                float a = Mathf.Clamp01(1f - c);
                // Cubing softens the falloff: c 0.5 gives alpha 0.125.
                a = a * a * a;
                px[y * 48 + x] = new Color(1f, 1f, 1f, a);
            }
        anhHat.SetPixels(px);
        anhHat.Apply();
        return anhHat;
    }

    static Color NhatHon(Color c, float phan)
    {
        // Moves RGB toward white and keeps alpha. With phan 0.55, 0.2 becomes 0.64.
        return new Color(Mathf.Lerp(c.r, 1f, phan), Mathf.Lerp(c.g, 1f, phan), Mathf.Lerp(c.b, 1f, phan), c.a);
    }

    static Vector2 Xoay(Vector2 v, float doDo)
    {
        // Rotates counter-clockwise by doDo degrees.
        float r = doDo * Mathf.Deg2Rad;
        float c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
    }
}
