using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;

/// <summary>
/// Hiệu ứng trang bị Bí Ngô cho nhân vật.
///
/// Khi đang đeo:
///   • Ẩn các renderer/canvas con của nhân vật (trừ bong bóng chat), chỉ còn thân chính;
///   • Hào raldavex cam, hạt xanh ma/tím bay lên, cặp dơi pixel bay vòng, nhãn "Bí Ngô" trên đầu;
///   • Vệt hạt để lại khi nhân vật di chuyển.
/// Khi bật/tắt thì phát một chùm hạt và âm thanh.
/// </summary>
[DefaultExecutionOrder(32000)]
public class BiNgoVe : MonoBehaviour
{
    private const float PPU = 32f;

    private static readonly List<BiNgoVe> tatCa = new List<BiNgoVe>();

    /// <summary>
    /// Only the first registered instance with a matching ObjectId bursts. If none matches, nothing
    /// happens.
    /// </summary>
    public static void KeoBung(int objectId)
    {
        if (Application.isBatchMode) return;
        NapAnh();
        foreach (var bvs in tatCa)
        {
            if (bvs == null || bvs.st == null) continue;
            if (bvs.st.ObjectId != objectId) continue;
            Vector3 ngan = bvs.transform.position + new Vector3(0f, 0.35f, 0f);
            int lop = bvs.than.sortingLayerID;
            // +4 puts the burst above the halo, particles and bats, which use the body order from
            // -2 to +2.
            int o = bvs.than.sortingOrder + 4;
            Color32[] mau =
            {
                new Color32(255, 150, 40, 255), new Color32(175, 95, 255, 255),
                new Color32(120, 255, 130, 255), new Color32(255, 120, 190, 255),
                new Color32(255, 230, 80, 255),
            };
            for (int i = 0; i < 28; i++)
            {
                Vector2 v = new Vector2(Random.Range(-2.2f, 2.2f), Random.Range(1.8f, 3.6f));
                HatTheGioi.Phun(spVuong, ngan, v, 6.5f, Random.Range(0.8f, 1.2f),
                    3f, 3f, mau[i % mau.Length], 1f, lop, o);
            }
            // vòng sáng nở ra từ điểm bật
            HatTheGioi.Phun(spTron, ngan, Vector2.zero, 0f, 0.35f, 1.2f, 3.5f,
                new Color32(255, 200, 90, 255), 0.7f, lop, o - 1);
            // The sound plays only when the local player is within 12 units.
            if (PlayerStats.Instance != null && Vector2.Distance(PlayerStats.Instance.transform.position,
                    bvs.transform.position) < 12f)
                GameAudioManager.Play("box_open", 1f, 1f);
            return;
        }
    }

    private PlayerStats st;
    private SpriteRenderer than;
    private OutfitVisualController ao;
    private Transform fx;
    private bool dangHien;
    private float lucSinh;

    private static Sprite spTron, spVuong;
    private static Sprite[] spDoi;

    private class Khoi
    {
        public SpriteRenderer sr;
        public Vector2 p, v;
        public float t, song, co;
        public bool truoc;
    }

    private Khoi[] khoi;
    private SpriteRenderer haoDau;
    private SpriteRenderer[] doi; // cặp dơi pixel
    private TextMeshPro nhan;

    // Renderer/Canvas con bị ẩn khi đeo Bí Ngô — chỉ tắt component, không SetActive.
    private readonly List<Renderer> dsR = new List<Renderer>();
    private readonly List<Canvas> dsC = new List<Canvas>();
    /// <summary>
    /// A HashSet records each renderer once even though An turns it off again every frame.
    /// </summary>
    private readonly HashSet<Renderer> tatR = new HashSet<Renderer>();
    private readonly HashSet<Canvas> tatC = new HashSet<Canvas>();
    private float henQuet;

    void Awake()
    {
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        than = GetComponent<SpriteRenderer>();
        ao = GetComponent<OutfitVisualController>();
        // Without a PlayerStats or a body renderer the component is never registered or
        // subscribed.
        if (st == null || than == null) { enabled = false; return; }
        st.hwBiNgo.OnChange += KhiDoi;
        tatCa.Add(this);
        lucSinh = Time.time; // tránh phát hiệu ứng khoác vào ngay khi mới sinh ra
    }

    void OnDestroy()
    {
        tatCa.Remove(this);
        if (st != null) st.hwBiNgo.OnChange -= KhiDoi;
    }

    private void KhiDoi(bool truoc, bool sau, bool asServer)
    {
        if (Application.isBatchMode || this == null) return;
        // Làm mới trang phục theo outfitId hiện hành để lớp phủ Bí Ngô được áp hoặc gỡ.
        if (ao != null && st != null) ao.RefreshOutfit(st.equippedOutfitId.Value);
        // The burst needs a real value change, at least 1 second since Awake, and an active
        // component.
        if (truoc != sau && Time.time - lucSinh > 1f && isActiveAndEnabled)
            Phut();
    }

    // ---------- sinh ảnh ----------

    private static void NapAnh()
    {
        // All three sprite sets are built in one pass, so checking spTron alone tells whether the
        // others exist.
        if (spTron != null) return;

        // Quầng: đốm tròn mờ dần ra mép.
        Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        for (int i = 0; i < 16; i++)
            for (int k = 0; k < 16; k++)
            {
                float d = Vector2.Distance(new Vector2(k + 0.5f, i + 0.5f), new Vector2(8, 8)) / 8f;
                float a = Mathf.Clamp01(1f - d);
                // Smoothstep of a in [0,1], e.g. a = 0.25 gives 0.0625 × 2.5 ≈ 0.16. Pixels 8 or
                // more from the centre (the corners) end up fully transparent.
                a = a * a * (3f - 2f * a); // bước ngọt đầu/cuối
                t.SetPixel(k, i, new Color(1, 1, 1, a));
            }
        // The second argument frees the CPU copy, so the texture can no longer be written with
        // SetPixel after this.
        t.Apply(false, true);
        spTron = Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), PPU, 0, SpriteMeshType.FullRect);

        // Khối nhỏ rơi: 1px
        Texture2D vv = new Texture2D(1, 1, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        vv.SetPixel(0, 0, Color.white);
        vv.Apply(false, true);
        // At 26 pixels per unit a 1-pixel sprite is about 0.04 units, so scale 3 gives about 0.12.
        spVuong = Sprite.Create(vv, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 26f, 0, SpriteMeshType.FullRect);

        // Dơi pixel 9×5, hai khung đập cánh.
        // Ký hiệu: X=tím đậm, o=cam, .=trống
        string[][] c = new string[][]
        {
            new string[] {
                "X.......X",
                "XX.X.X.XX",
                ".XXoXoXX.",
                "...XXX...",
                "....X....",
            },
            new string[] {
                "...X.X...",
                "..XoXoX..",
                ".XXXXXXX.",
                "XX.....XX",
                "X.......X",
            },
        };
        spDoi = new Sprite[2];
        for (int khung = 0; khung < 2; khung++)
        {
            Texture2D tex = new Texture2D(9, 5, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            for (int r = 0; r < 5; r++)
                for (int k = 0; k < 9; k++)
                {
                    // Texture row 0 is the bottom, while the strings are written top row first, so
                    // 4 - r flips them; without it the bats would be drawn upside down.
                    char ch = c[khung][4 - r][k];
                    tex.SetPixel(k, r,
                        ch == 'o' ? new Color32(255, 90, 60, 255) :
                        ch == 'X' ? new Color32(48, 24, 70, 255) : new Color32(0, 0, 0, 0));
                }
            tex.Apply(false, true);
            spDoi[khung] = Sprite.Create(tex, new Rect(0, 0, 9, 5), new Vector2(0.5f, 0.5f), 26f, 0, SpriteMeshType.FullRect);
        }
    }

    // ---------- dựng hình (lazy — chỉ khi thực sự đang đeo) ----------

    private void DungFx()
    {
        NapAnh();
        fx = new GameObject("BiNgoFx").transform;
        fx.SetParent(transform, false);

        // 22 hạt: xanh ma + tím, nổi lên, mờ dần
        khoi = new Khoi[22];
        for (int i = 0; i < khoi.Length; i++)
        {
            var g = new GameObject("k");
            g.transform.SetParent(fx, false);
            var s = g.AddComponent<SpriteRenderer>();
            s.sprite = spTron;
            s.enabled = false;
            // t = 99 is already past song = 1, so every particle respawns with random values on
            // the first Dien frame. Even indices sit in front of the body and odd ones behind it.
            khoi[i] = new Khoi { sr = s, t = 99f, song = 1f, truoc = i % 2 == 0 };
        }

        var h = new GameObject("HaoDau");
        h.transform.SetParent(fx, false);
        haoDau = h.AddComponent<SpriteRenderer>();
        haoDau.sprite = spTron;

        doi = new SpriteRenderer[2];
        for (int i = 0; i < 2; i++)
        {
            var k = new GameObject("Doi" + i);
            k.transform.SetParent(fx, false);
            doi[i] = k.AddComponent<SpriteRenderer>();
            doi[i].sprite = spDoi[0];
        }

        var nh = new GameObject("Nhan");
        nh.transform.SetParent(fx, false);
        nhan = nh.AddComponent<TextMeshPro>();
        nhan.text = L.T("Bí Ngô");
        nhan.fontSize = 2.4f;
        nhan.alignment = TextAlignmentOptions.Center;
        nhan.color = new Color32(255, 160, 50, 255);
        nhan.outlineWidth = 0.28f;
        nhan.outlineColor = new Color32(40, 15, 50, 255);
        nhan.rectTransform.sizeDelta = new Vector2(5f, 1f);
        TMP_FontAsset fa, faR;
        TheTalnetixDanh.LayFont(out fa, out faR);
        if (fa != null) nhan.font = fa;
    }

    // ---------- ẩn/hiện renderer con ----------

    // Quét lại mỗi 0.5 giây thay vì mỗi khung.
    private void Quet()
    {
        dsR.Clear(); dsC.Clear();
        // Bỏ qua cây con của bong bóng chat.
        Transform goc = null;
        var cb = GetComponentInChildren<PlayerChatBubble>(true);
        if (cb != null) goc = cb.transform;

        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || r == than) continue;
            // Without this the effect's own renderers would be found and hidden every scan.
            if (fx != null && r.transform.IsChildOf(fx)) continue;
            if (goc != null && r.transform.IsChildOf(goc)) continue;
            dsR.Add(r);
        }
        // Canvas: bỏ qua cả canvas nằm trong bong bóng chat lẫn canvas chứa bong bóng chat.
        foreach (var cv in GetComponentsInChildren<Canvas>(true))
        {
            if (cv == null) continue;
            // A canvas that contains the chat bubble is also skipped, because disabling a parent
            // canvas would hide the bubble with it.
            if (goc != null && (cv.transform.IsChildOf(goc) || goc.IsChildOf(cv.transform))) continue;
            dsC.Add(cv);
        }
    }

    private void An()
    {
        // Unscaled time keeps the rescan going while timeScale is 0. The henQuet = 0 set when the
        // effect starts forces a scan on its first frame.
        if (Time.unscaledTime >= henQuet) { henQuet = Time.unscaledTime + 0.5f; Quet(); }
        foreach (var r in dsR)
        {
            // Renderers that are already off are skipped, so tatR only holds what this component
            // turned off, and KhoiPhuc never switches on something hidden for another reason.
            if (r == null || !r.enabled) continue;
            r.enabled = false;
            tatR.Add(r);
        }
        foreach (var c in dsC)
        {
            if (c == null || !c.enabled) continue;
            c.enabled = false;
            tatC.Add(c);
        }
    }

    private void KhoiPhuc()
    {
        // Đi qua chính những cái ĐÃ tắt — không quét lại.
        foreach (var r in tatR) if (r != null) r.enabled = true;
        foreach (var c in tatC) if (c != null) c.enabled = true;
        tatR.Clear(); tatC.Clear();
    }

    /// <summary>
    /// With execution order 32000 this runs after most scripts' LateUpdate, so a child renderer
    /// switched back on earlier in the frame is off again before rendering.
    /// </summary>
    void LateUpdate()
    {
        bool muon = st != null && st.hwBiNgo.Value && gameObject.activeInHierarchy;
        if (muon != dangHien)
        {
            dangHien = muon;
            if (muon)
            {
                if (fx == null) DungFx();
                henQuet = 0f; // bắt đầu là quét ngay
                // The start position is reset so the distance covered while hidden is not read as
                // movement on the first frame.
                viTriCu = transform.position;
            } else KhoiPhuc();
            if (fx != null) fx.gameObject.SetActive(muon);
        }
        if (!muon) return;

        An();
        // While the body renderer is off, the whole effect is hidden and Dien is not run, so the
        // particles pause where they are.
        if (!than.enabled) { fx.gameObject.SetActive(false); return; }
        if (!fx.gameObject.activeSelf) fx.gameObject.SetActive(true);

        Dien();
    }

    // ---------- vệt hạt để lại khi nhân vật di chuyển ----------

    private Vector3 viTriCu;
    private float henVet;

    // ---------- diễn mỗi khung ----------

    private void Dien()
    {
        // Giới hạn bước thời gian 50ms để hạt không nhảy xa khi khung hình bị giật.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        float pha = Time.time;
        Bounds bd = than.bounds;
        // Hào raldavex tính theo nửa thân trên.
        float deCao = bd.size.y;
        float giua = bd.center.y - transform.position.y;
        // Offsets are measured from the pivot. For a body 1 unit tall centred 0.5 above the pivot,
        // tay = 0.18 and ngan = 0.72.
        float tay = giua - 0.32f * deCao;
        float ngan = giua + 0.22f * deCao;
        int lop = than.sortingLayerID;
        int o = than.sortingOrder;

        // Alpha theo thân thật để hiệu ứng mờ cùng nhân vật.
        float du = than.color.a;
        float toi = PlayerNightHunter.IsNightNow() ? 1f : 0.55f;
        // The product of the two sines is in [-1,1], so nhip stays between 0.5 and 1.
        float nhip = 0.75f + 0.25f * Mathf.Sin(pha * 6.3f) * Mathf.Sin(pha * 2.1f + 1f); // thở + chập chờn
        // hào raldavex nằm sau để dơi hiện rõ màu
        haoDau.transform.localPosition = new Vector3(0, ngan, 0);
        haoDau.transform.localScale = Vector3.one * (2.3f + 0.15f * Mathf.Sin(pha * 3f));
        haoDau.color = new Color(1f, 0.55f, 0.12f, 0.45f * nhip * toi * du);
        haoDau.sortingLayerID = lop; haoDau.sortingOrder = o - 1;

        foreach (var k in khoi)
        {
            k.t += dt;
            if (k.t >= k.song)
            {
                k.t = 0f; k.song = Random.Range(1.3f, 2.2f);
                k.p = new Vector2(Random.Range(-0.35f, 0.35f), Random.Range(tay + 0.05f, ngan - 0.1f));
                k.v = new Vector2(Random.Range(-0.12f, 0.12f), Random.Range(0.25f, 0.55f));
                k.co = Random.Range(0.5f, 0.8f);
                k.sr.color = Random.value < 0.55f ?
                    (Color)new Color32(120, 255, 120, 255) :
                    (Color)new Color32(175, 95, 255, 255);
                k.sr.enabled = true;
            }
            k.p += k.v * dt;
            float tt = k.t / k.song; // 0→1
            k.sr.transform.localPosition = new Vector3(k.p.x + Mathf.Sin((pha + k.co * 9) * 2f) * 0.05f, k.p.y, 0);
            // Scale grows from 0.6 × co to 1.6 × co over the particle's life.
            k.sr.transform.localScale = Vector3.one * k.co * (0.6f + tt);
            var c = k.sr.color;
            // Alpha is 0 at birth and death and peaks at 0.55 × du when tt = 0.5.
            c.a = Mathf.Sin(tt * Mathf.PI) * 0.55f * du; // nở rồi tan
            k.sr.color = c;
            k.sr.sortingLayerID = lop;
            k.sr.sortingOrder = k.truoc ? o + 1 : o - 1; // quấn nửa trước/sau
        }

        // Cặp dơi bay vòng: trước/sau xen kẽ, đổi khung đập cánh, lật theo chiều bay.
        for (int i = 0; i < 2; i++)
        {
            // The i × PI offset keeps the two bats on opposite sides of the ellipse.
            float gocV = pha * 1.6f + i * Mathf.PI;
            float x = Mathf.Cos(gocV) * 0.62f;
            float y = ngan + 0.12f + Mathf.Sin(gocV) * 0.16f + Mathf.Sin(pha * 5f + i) * 0.05f;
            doi[i].transform.localPosition = new Vector3(x, y, 0);
            // Đổi khung 8 lần mỗi giây, hai con lệch pha nhau
            doi[i].sprite = spDoi[(int)(pha * 8f + i) % 2];
            // x = cos, so horizontal speed has the sign of -sin. The sprite is flipped while the
            // bat moves toward +x.
            doi[i].flipX = -Mathf.Sin(gocV) > 0f;
            doi[i].sortingLayerID = lop;
            // On the lower half of the path the bat draws in front of the body, and on the upper
            // half behind it.
            doi[i].sortingOrder = Mathf.Sin(gocV) < 0f ? o + 2 : o - 2;
            doi[i].color = new Color(1f, 1f, 1f, du);
        }

        // Nhãn ngay trên đầu.
        nhan.transform.localPosition = new Vector3(0, giua + 0.36f * deCao + 0.32f, 0);
        nhan.sortingLayerID = lop; nhan.sortingOrder = o + 20;
        nhan.alpha = du;

        // Vệt hạt: chỉ khi nhân vật thực sự di chuyển.
        Vector3 p = transform.position;
        // A squared threshold of 0.00001 is about 0.003 units of movement per frame.
        bool diChuyen = (p - viTriCu).sqrMagnitude > 0.00001f;
        viTriCu = p;
        if (diChuyen && pha >= henVet)
        {
            // While moving, at most one trail particle is emitted every 0.16 seconds.
            henVet = pha + 0.16f;
            HatTheGioi.Phun(spTron, p + new Vector3(Random.Range(-0.10f, 0.10f), tay + 0.04f, 0),
                new Vector2(0f, 0.08f), 0f, 1.3f, 0.45f, 0.9f,
                new Color32(120, 255, 130, 255), 0.4f * du, lop, o - 3);
        }
    }

    // ---------- phút khoác vào ----------

    private void Phut()
    {
        NapAnh();
        Vector3 t = transform.position;
        int lop = than.sortingLayerID, o = than.sortingOrder + 3;
        for (int i = 0; i < 16; i++)
        {
            // There are 16 evenly spaced directions. Vertical speed is squashed to 0.7 and biased
            // 0.2 upward. i % 3 == 0 makes 6 of the 16 green.
            float gocPhut = i / 16f * Mathf.PI * 2f;
            Vector2 v = new Vector2(Mathf.Cos(gocPhut), Mathf.Sin(gocPhut) * 0.7f + 0.2f) * Random.Range(1.2f, 2f);
            HatTheGioi.Phun(spTron, t, v, 0f, 0.7f, 0.5f, 1.4f,
                i % 3 == 0 ? (Color)new Color32(120, 255, 130, 255) : (Color)new Color32(175, 95, 255, 255),
                0.75f, lop, o);
        }
        if (PlayerStats.Instance != null &&
            Vector2.Distance(PlayerStats.Instance.transform.position, transform.position) < 12f)
            GameAudioManager.Play("sparkle", 1f, 1f);
    }
}

/// <summary>
/// Bể hạt sprite dùng chung, tự cập nhật mỗi khung.
/// </summary>
public class HatTheGioi : MonoBehaviour
{
    private class Hat
    {
        public SpriteRenderer sr;
        public Vector2 p, v;
        public float g, t, song, co0, co1, a0;
        /// <summary>
        /// This is the alive flag, separate from song, the lifetime.
        /// </summary>
        public bool song_;
    }

    private readonly List<Hat> be = new List<Hat>();
    private static HatTheGioi inst;

    private static HatTheGioi Lay()
    {
        if (inst != null) return inst;
        var go = new GameObject("[HatTheGioi]");
        // The pool survives scene loads. If it is destroyed anyway, the Unity null check makes Lay
        // build a new one.
        DontDestroyOnLoad(go);
        inst = go.AddComponent<HatTheGioi>();
        return inst;
    }

    /// <summary>Phát một hạt. g>0 thì rơi; hết thời gian sống thì ẩn để tái dùng.</summary>
    public static void Phun(Sprite sp, Vector3 p, Vector2 v, float trongLuc, float song,
        float co0, float co1, Color mau, float alpha, int lop, int thuTu)
    {
        if (Application.isBatchMode || sp == null) return;
        var tv = Lay();
        Hat hat = tv.be.Find(x => !x.song_);
        if (hat == null)
        {
            // With 160 particles alive, new requests are dropped without notice.
            if (tv.be.Count >= TRAN) return;
            var go = new GameObject("h");
            go.transform.SetParent(tv.transform, false);
            hat = new Hat { sr = go.AddComponent<SpriteRenderer>() };
            tv.be.Add(hat);
        }
        hat.sr.sprite = sp; hat.sr.enabled = true; hat.sr.color = mau;
        hat.sr.sortingLayerID = lop; hat.sr.sortingOrder = thuTu;
        hat.p = p; hat.v = v; hat.g = trongLuc;
        // The 0.05 floor keeps t / song from dividing by zero.
        hat.t = 0f; hat.song = Mathf.Max(0.05f, song);
        hat.co0 = co0; hat.co1 = co1; hat.a0 = alpha; hat.song_ = true;
        // The position is set now, so a reused particle does not flash at its old spot before the
        // next Update.
        hat.sr.transform.position = p;
    }

    private const int TRAN = 160;

    void Update()
    {
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        foreach (var h in be)
        {
            if (!h.song_) continue;
            h.t += dt;
            // Dead particles are only hidden and stay in the list for reuse.
            if (h.t >= h.song) { h.song_ = false; h.sr.enabled = false; continue; }
            h.v.y -= h.g * dt;
            h.v *= (h.g > 0f ? 0.995f : 0.97f); // có trọng lực thì hãm ít; không có thì hãm mạnh hơn
            h.p += h.v * dt;
            float tt = h.t / h.song;
            h.sr.transform.position = h.p;
            h.sr.transform.localScale = Vector3.one * Mathf.Lerp(h.co0, h.co1, tt);
            // Alpha falls as 1 - tt², e.g. at half life it is still 0.75 × a0.
            var c = h.sr.color; c.a = h.a0 * (1f - tt * tt); h.sr.color = c;
        }
    }
}
