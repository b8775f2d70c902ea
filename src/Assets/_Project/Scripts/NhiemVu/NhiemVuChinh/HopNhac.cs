using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hộp nhạc tổng hợp tiếng ngay lúc chạy: bảy nốt cho trò nhớ dãy nốt,
/// tiếng sai, tiếng keng và chuông gió.
///
/// Khi phát một dãy nốt, chỉ số từng nốt được truyền vào
/// <see cref="ChoiDay"/> qua khiToi (cuối dãy là -1) để nơi gọi tự vẽ ô tương ứng.
/// </summary>
public class HopNhac : MonoBehaviour
{
    /// <summary>Bảy nốt Đô trưởng từ C5 đến B5 (Hz, La = 440).</summary>
    static readonly float[] TAN_SO = { 523.25f, 587.33f, 659.25f, 698.46f, 783.99f, 880f, 987.77f };
    /// <summary>
    /// Sample rate of every generated clip. A 1.1 s note is therefore 44100 × 1.1 = 48510 samples.
    /// </summary>
    const int MAU = 44100;
    const float GIAY_NOT = 1.1f;

    /// <summary>
    /// Created lazily by Lay and kept for the whole run. All static entry points go through it.
    /// </summary>
    static HopNhac may;
    readonly List<AudioSource> nguon = new List<AudioSource>();
    static AudioClip[] clip;
    static AudioClip clipLacTong;
    int luot;
    Coroutine dangChoi;

    /// <summary>
    /// True from ChoiDay until the sequence ends or Dung stops it.
    /// </summary>
    public static bool DangChoi => may != null && may.dangChoi != null;

    static HopNhac Lay()
    {
        if (may != null) return may;
        GameObject go = new GameObject("[HopNhac]");
        // Kept across scene loads, so the sources and any running sequence survive a scene change.
        DontDestroyOnLoad(go);
        may = go.AddComponent<HopNhac>();
        // Six sources are used round-robin by PhatLech. A seventh overlapping sound takes over the
        // source of the oldest one.
        for (int i = 0; i < 6; i++)
        {
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            may.nguon.Add(s);
        }
        return may;
    }

    /// <summary>Chuông gió tổng hợp: ba loại, mỗi loại ba lần gõ lệch nhau một chút.</summary>
    static readonly Dictionary<int, AudioClip> clipChuong = new Dictionary<int, AudioClip>();

    static AudioClip Chuong(int loai)
    {
        // The cache is keyed by the clamped type, so any value below 0 or above 2 reuses clip 0 or
        // clip 2.
        loai = Mathf.Clamp(loai, 0, 2);
        // The null test also catches a cached clip that has been destroyed, and rebuilds it.
        if (clipChuong.TryGetValue(loai, out AudioClip c) && c != null) return c;
        float f = loai == 0 ? 1318.5f : loai == 1 ? 880f : 392f;          // E6 / A5 / G4 — mỗi loại một cao độ
        float dai = loai == 0 ? 0.55f : loai == 1 ? 0.95f : 0.16f;         // thời gian tắt của từng loại
        float[] ty = loai == 2 ? new[] { 1f, 2.01f, 3.9f } : new[] { 1f, 2.76f, 5.4f };
        float[] bonLech = { 1f, 1.26f, 1.5f };
        float[] tre = { 0f, 0.11f, 0.24f };                               // ba lần gõ trễ nhau một chút
        // Clip length covers the latest strike plus three decay times. For type 0: 0.3 + 0.55 × 3
        // = 1.95 s, which is 85995 samples.
        float dt = 0.3f + dai * 3f;
        int m = (int)(MAU * dt);
        float[] s = new float[m];
        // Fixed seed per type, so a rebuilt clip gets the same detune as before.
        System.Random rng = new System.Random(31 + loai);
        for (int bo = 0; bo < bonLech.Length; bo++)
        {
            // Start offset of this strike in samples. The third strike starts at 0.24 × 44100 =
            // 10584.
            int lech = (int)(tre[bo] * MAU);
            // Detunes each strike by up to ±0.5% so the three strikes do not sound identical.
            float fb = f * bonLech[bo] * (1f + ((float)rng.NextDouble() - 0.5f) * 0.01f);
            float biên = bo == 0 ? 1f : 0.75f;
            for (int i = lech; i < m; i++)
            {
                float t = (i - lech) / (float)MAU;
                // A 2 ms fade-in avoids a click at the start of each strike.
                float env = Mathf.Clamp01(t / 0.002f) * Mathf.Exp(-t / dai);
                float v = Mathf.Sin(2 * Mathf.PI * fb * ty[0] * t) + 0.45f * Mathf.Sin(2 * Mathf.PI * fb * ty[1] * t) * Mathf.Exp(-t / (dai * 0.4f))
                    + 0.2f * Mathf.Sin(2 * Mathf.PI * fb * ty[2] * t) * Mathf.Exp(-t / (dai * 0.15f));
                // Strikes overlap, so samples are added together rather than overwritten.
                s[i] += v * env * 0.22f * biên;
            }
        }
        c = AudioClip.Create("ChuongGio_" + loai, m, 1, MAU, false);
        c.SetData(s, 0);
        clipChuong[loai] = c;
        return c;
    }

    /// <summary>Gõ chuông gió ngay, với âm lượng, độ lệch trái/phải và cao độ cho trước.</summary>
    public static void ChoiChuong(int loai, float to, float lech, float cao)
        => Lay().PhatLech(Chuong(loai), to, lech, cao);

    /// <summary>Nốt chuông kim loại: kích ban đầu nhanh + hài bậc hai/bốn, bậc cao tắt nhanh hơn.</summary>
    static AudioClip NotMau(int n)
    {
        if (clip == null) clip = new AudioClip[TAN_SO.Length];
        n = Mathf.Clamp(n, 0, TAN_SO.Length - 1);
        if (clip[n] != null) return clip[n];
        int m = (int)(MAU * GIAY_NOT);
        float[] s = new float[m];
        float f = TAN_SO[n];
        for (int i = 0; i < m; i++)
        {
            float t = i / (float)MAU;
            // A 4 ms fade-in, then decay with a 0.32 s time constant. The upper partials use
            // shorter constants, so they die out first.
            float env = Mathf.Clamp01(t / 0.004f) * Mathf.Exp(-t / 0.32f);
            float v = Mathf.Sin(2 * Mathf.PI * f * t)
                + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2 * t) * Mathf.Exp(-t / 0.12f)
                + 0.12f * Mathf.Sin(2 * Mathf.PI * f * 3.98f * t) * Mathf.Exp(-t / 0.06f);
            s[i] = v * env * 0.42f;
        }
        clip[n] = AudioClip.Create("HopNhac_" + n, m, 1, MAU, false);
        clip[n].SetData(s, 0);
        return clip[n];
    }

    /// <summary>Tiếng sai: hai dao động lệch nhau, trượt xuống dần.</summary>
    static AudioClip LacTong()
    {
        if (clipLacTong != null) return clipLacTong;
        int m = (int)(MAU * 0.9f);
        float[] s = new float[m];
        for (int i = 0; i < m; i++)
        {
            float t = i / (float)MAU;
            float env = Mathf.Clamp01(t / 0.01f) * Mathf.Exp(-t / 0.3f);
            // Pitch slides down linearly. At the last sample (0.9 s) it is 440 × (1 − 0.162) ≈
            // 368.7 Hz.
            float f = 440f * (1f - 0.18f * t);
            float v = Mathf.Sin(2 * Mathf.PI * f * t) + Mathf.Sin(2 * Mathf.PI * f * 1.06f * t);
            s[i] = v * env * 0.28f;
        }
        clipLacTong = AudioClip.Create("HopNhac_LacTong", m, 1, MAU, false);
        clipLacTong.SetData(s, 0);
        return clipLacTong;
    }

    static readonly Dictionary<int, AudioClip> clipKeng = new Dictionary<int, AudioClip>();
    /// <summary>Tiếng keng tổng hợp sẵn: 0 và 1 là tiếng gõ kim loại (1 cao hơn), 2 là tiếng nhiễu dài.</summary>
    static AudioClip Keng(int cao)
    {
        // The key is not clamped. Every value other than 1 and 2 gives the 1040 Hz strike, but
        // each gets its own cache entry.
        if (clipKeng.TryGetValue(cao, out AudioClip c) && c != null) return c;
        float giây = cao == 2 ? 1.2f : 0.7f;
        int m = (int)(MAU * giây);
        float[] s = new float[m];
        System.Random rng = new System.Random(7 + cao);
        float f = cao == 1 ? 1180f : 1040f;
        for (int i = 0; i < m; i++)
        {
            float t = i / (float)MAU;
            float v;
            if (cao != 2)
            {
                // thân ~1000 Hz tắt nhanh, hai vân bậc trên giòn hơn, thêm tiếng gõ nhiễu rất ngắn
                v = (Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t / 0.22f)
                   + 0.6f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t / 0.09f)
                   + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 5.4f * t) * Mathf.Exp(-t / 0.04f)
                   + (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t / 0.008f))
                     * Mathf.Clamp01(t / 0.001f) * 0.4f;
            }
            else
            {
                // nhiễu nhạt, vào chậm rồi tắt dần
                v = (float)(rng.NextDouble() * 2 - 1) * Mathf.Clamp01(t / 0.05f) * Mathf.Exp(-t / 0.45f) * 0.5f;
            }
            s[i] = v;
        }
        c = AudioClip.Create("Keng_" + cao, m, 1, MAU, false);
        c.SetData(s, 0);
        clipKeng[cao] = c;
        return c;
    }

    /// <summary>Gõ một tiếng keng (cao: 0, 1 tiếng gõ; 2 tiếng nhiễu, nhỏ hơn một chút).</summary>
    public static void ChoiKeng(int cao) => Lay().Phat(Keng(cao), cao == 2 ? 0.8f : 1f);

    /// <summary>Phát ở giữa, cao độ gốc, theo cài đặt SFX.</summary>
    void Phat(AudioClip c, float to = 1f) => PhatLech(c, to, 0f, 1f);

    /// <summary>Phát trên nguồn kế tiếp, theo cài đặt SFX, với âm lượng <paramref name="to"/>, độ lệch và cao độ.</summary>
    void PhatLech(AudioClip c, float to, float lech, float cao)
    {
        if (c == null || !AudioSettings.SfxEnabled) return;
        AudioSource nguồn = nguon[luot++ % nguon.Count];
        nguồn.clip = c;
        // A 1.35 gain, capped at 1. For example, SfxVolume 0.8 with to = 1 gives 1.08, which plays
        // at 1.
        nguồn.volume = Mathf.Clamp01(AudioSettings.SfxVolume * 1.35f * to);
        nguồn.panStereo = Mathf.Clamp(lech, -1f, 1f);
        // Pitch is kept between half and double speed.
        nguồn.pitch = Mathf.Clamp(cao, 0.5f, 2f);
        nguồn.Play();
    }

    /// <summary>Phát một nốt.</summary>
    public static void ChoiNot(int n) => Lay().Phat(NotMau(n), 1f);

    /// <summary>Phát tiếng sai.</summary>
    public static void ChoiLacTong() => Lay().Phat(LacTong(), 0.9f);

    /// <summary>
    /// Phát dãy nốt: chờ một chút rồi phát lần lượt từng nốt. Nếu có <paramref name="noiBay"/>,
    /// mỗi nốt bay lên một hình nốt nhạc phía trên đó.
    /// </summary>
    public static void ChoiDay(IList<int> day, float nhip = 0.12f, Action<int> khiToi = null,
        Transform noiBay = null, int ngatCau = 0)
    {
        HopNhac m = Lay();
        // Stops any running sequence and undoes its HaTam(0.2f) before the new one lowers it
        // again.
        m.Dung();
        // The list is copied, so later changes to the caller's list do not affect playback.
        m.dangChoi = m.StartCoroutine(m.VongChoi(new List<int>(day), nhip, khiToi, noiBay, ngatCau));
    }

    /// <summary>Dừng dãy đang phát.</summary>
    public static void DungLai() { if (may != null) may.Dung(); }

    void Dung()
    {
        if (dangChoi != null) StopCoroutine(dangChoi);
        dangChoi = null;
        NhacNen.HaTam(1f);
    }

    IEnumerator VongChoi(List<int> day, float nhip, Action<int> khiToi, Transform noiBay, int ngatCau)
    {
        NhacNen.HaTam(0.2f);
        // Real-time waits keep the sequence running at the same pace when Time.timeScale is 0 or
        // changed.
        yield return new WaitForSecondsRealtime(0.25f);
        for (int i = 0; i < day.Count; i++)
        {
            // A short pause before each group. With ngatCau = 4 it comes before notes 4, 8, and so
            // on. Zero or less means no pauses.
            if (ngatCau > 0 && i > 0 && i % ngatCau == 0)
                yield return new WaitForSecondsRealtime(nhip * 0.6f);  // lặng nhẹ giữa các câu
            // A throwing callback is only logged. Without this, the coroutine would die with
            // dangChoi still set and HaTam never restored.
            try { khiToi?.Invoke(i); } catch (Exception e) { Debug.LogException(e); }
            // Negative entries are rests: the callback still fires, but no note plays.
            if (day[i] >= 0)
            {
                Phat(NotMau(day[i]));
                if (noiBay != null) StartCoroutine(NotBay(noiBay, day[i]));
            }
            yield return new WaitForSecondsRealtime(nhip);
        }
        try { khiToi?.Invoke(-1); } catch (Exception e) { Debug.LogException(e); }
        yield return new WaitForSecondsRealtime(0.4f);
        // Cleared before restoring, so DangChoi is already false once the music level returns.
        dangChoi = null;
        NhacNen.HaTam(1f);
    }

    static Sprite anhNot;

    /// <summary>Nốt nhạc vàng — pixel art 8×10, làm một lần rồi dùng chung.</summary>
    static Sprite AnhNot()
    {
        if (anhNot != null) return anhNot;
        string[] map =
        {
            "....oooo", "....okko", "....oook", "....o..o", "....o...",
            "....o...", ".oooo...", "okkko...", "okkko...", ".ooo....",
        };
        // Gives h = 10 and w = 8.
        int h = map.Length, w = map[0].Length;
        Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)
        { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                char c = map[y][x];
                // The strings list rows top-first, but the texture's row 0 is the bottom, so rows
                // are flipped.
                px[(h - 1 - y) * w + x] = c == 'o' ? new Color32(74, 42, 14, 255)     // viền nâu sẫm
                    : c == 'k' ? new Color32(255, 214, 74, 255)                        // vàng tươi lõi
                    : new Color32(0, 0, 0, 0);
            }
        t.SetPixels32(px);
        // The second argument drops the CPU copy. The texture cannot be written again after this.
        t.Apply(false, true);
        // Pivot is at the bottom centre. At 16 px per unit the sprite is 0.5 × 0.625 world units.
        anhNot = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0f), 16f);
        return anhNot;
    }

    /// <summary>Một nốt trôi lên phía trên NPC, mờ dần và tự hủy.</summary>
    IEnumerator NotBay(Transform npc, int n)
    {
        GameObject go = new GameObject("NotBay");
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = AnhNot();
        SpriteRenderer ho = npc.GetComponentInChildren<SpriteRenderer>();
        if (ho != null)
        {
            sr.sortingLayerID = ho.sortingLayerID;
            sr.sortingOrder = ho.sortingOrder + 70;                        // cùng layer, vẽ trên NPC
        }
        else sr.sortingOrder = 5000;
        Vector3 goc = (ho != null
            ? new Vector3(ho.bounds.center.x, ho.bounds.max.y, 0f)
            : npc.position + Vector3.up * 1.2f) + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), 0.1f + n * 0.05f, 0f);
        // Lives 1.2 s of real time while fading from opaque to transparent.
        for (float t = 0f; t < 1.2f; t += Time.unscaledDeltaTime)
        {
            // If the NPC is destroyed the loop ends early, and the note is still destroyed below.
            if (npc == null) break;
            go.transform.position = goc + new Vector3(Mathf.Sin(t * 6f) * 0.12f, t * 0.9f, 0f);
            sr.color = new Color(1f, 1f, 1f, 1f - t / 1.2f);
            yield return null;
        }
        Destroy(go);
    }

    private void OnDisable()
    {
        // If the singleton is disabled in the middle of a sequence, the music level is still
        // restored.
        if (may == this) NhacNen.HaTam(1f);
    }
}
