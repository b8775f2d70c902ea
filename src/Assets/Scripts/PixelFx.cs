/*
 * Builds pixel-art sprites at runtime from rows of characters mapped to colours, and spawns
 * short-lived effect objects that move those sprites on a 1/24-unit grid. Most shape methods
 * (hearts, star, flower, knot, the animated ring, hands and HaoRaldavex frames, the ribbon)
 * assemble row strings and a palette and pass them to Ve. BucDoi writes its pixels straight into a
 * texture instead. Every built sprite is stored under a string key in one static cache, so a
 * repeat call returns the existing Sprite. Bung scatters many Hat particles from a point, and
 * BayToi sends one Bay object along an arc to a Transform and runs a callback when it arrives.
 */
using System.Collections.Generic;
using UnityEngine;

// Hiệu ứng pixel art – dựng sprite tại chỗ từ bảng chữ.
// PPU 24, mọi hạt/sprite bay đều snap theo lưới 1px.
// Có sẵn: bung hạt (trái tim/ngôi sao/hoa), hạt bay tới 1 người,
// nhẫn, tay, hào raldavex, ruy băng, bục đôi.
public static class PixelFx
{
    /// <summary>
    /// PX is the world size of one texture pixel at 24 PPU. Hat and Bay round positions to
    /// multiples of it, so sprites never sit between pixels.
    /// </summary>
    public const float PPU = 24f;
    public const float PX = 1f / 24f;

    /// <summary>
    /// Sprites are cached for the whole run, keyed by name. Lookups also check for null, because a
    /// destroyed Unity object compares equal to null; such an entry is rebuilt and overwritten.
    /// </summary>
    static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    // Vật liệu dùng chung – tạo 1 lần.
    static Material vatLieu;
    /// <summary>
    /// The material is created on first access and then reused. It is rebuilt if the earlier one
    /// was destroyed.
    /// </summary>
    public static Material VatLieu
    {
        get
        {
            if (vatLieu == null)
                vatLieu = new Material(Shader.Find("Sprites/Default")) { name = "KetDuyenPixel" };
            return vatLieu;
        }
    }

    static readonly Color32 DO = new Color32(232, 58, 90, 255);
    static readonly Color32 DO_SAM = new Color32(154, 26, 52, 255);
    static readonly Color32 HONG = new Color32(255, 158, 180, 255);
    static readonly Color32 TRANG = new Color32(255, 255, 255, 255);
    static readonly Color32 VANG = new Color32(245, 200, 64, 255);
    static readonly Color32 VANG_SAM = new Color32(168, 116, 16, 255);
    static readonly Color32 BAC = new Color32(216, 224, 236, 255);
    static readonly Color32 BAC_SAM = new Color32(124, 136, 156, 255);
    static readonly Color32 NGOC = new Color32(92, 224, 200, 255);
    static readonly Color32 XANH = new Color32(42, 168, 168, 255);
    static readonly Color32 DA = new Color32(240, 200, 160, 255);
    static readonly Color32 DA_SAM = new Color32(176, 128, 96, 255);

    // Vẽ sprite từ bảng chữ. Ký tự '.' = trong suốt, còn lại tra mau.
    // Dòng viết từ TRÊN xuống dưới, lưu texture từ dưới lên (quy ước Unity).
    public static Sprite Ve(string khoa, string[] dong, Dictionary<char, Color32> mau, float ppu = PPU, Vector2? pivot = null)
    {
        // Only the key decides reuse. If a second call passes the same key with different rows or
        // colours, it gets back the first sprite.
        if (cache.TryGetValue(khoa, out Sprite cu) && cu != null) return cu;
        int h = dong.Length;
        int w = 0;
        // Width is the longest row, so rows of different lengths are allowed. Missing cells on the
        // right are treated as '.'.
        foreach (string d in dong) w = Mathf.Max(w, d.Length);
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point;
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            // Row 0 of the texture is its bottom, so y counts from the end of the array. For
            // {"ab","c"}: h=2, w=2, texture row 0 reads "c" and row 1 reads "ab".
            string dong_ = dong[h - 1 - y];
            for (int x = 0; x < w; x++)
            {
                char c = x < dong_.Length ? dong_[x] : '.';
                // Any character not in the palette becomes fully transparent, and so does every
                // pixel when mau is null. For example, '.' is never looked up on purpose; it
                // simply has no entry.
                px[y * w + x] = mau != null && mau.TryGetValue(c, out Color32 m) ? m : new Color32(0, 0, 0, 0);
            }
        }
        tex.SetPixels32(px);
        // The second argument drops the CPU-side pixel copy, so the texture cannot be read back or
        // edited after this call.
        tex.Apply(false, true);
        // The pivot defaults to the centre. ppu sets how many texture pixels fit in one world
        // unit.
        Sprite sp = Sprite.Create(tex, new Rect(0, 0, w, h), pivot ?? new Vector2(0.5f, 0.5f), ppu);
        sp.name = khoa;
        cache[khoa] = sp;
        return sp;
    }

    static Dictionary<char, Color32> BangMau(Color32 chinh, Color32 sam, Color32 sang)
    {
        return new Dictionary<char, Color32> { { 'a', chinh }, { 'b', sam }, { 'c', sang }, { 'w', TRANG } };
    }

    // Trái tim 7x6 – viền sẫm, 1 điểm sáng.
    public static Sprite Tim(Color32 mau)
    {
        string[] d = {
            ".bb.bb.",
            "baacaab",
            "baaaaab",
            ".baaab.",
            "..bab..",
            "...b...",
        };
        // The key is built from the colour's r, g and b, so each distinct colour gets its own
        // cached heart. The outline colour comes from SamHon.
        return Ve("tim" + mau.r + "_" + mau.g + "_" + mau.b, d, BangMau(mau, SamHon(mau), new Color32(255, 255, 255, 255)));
    }

    // Trái tim nhỏ 3x3.
    public static Sprite TimNho(Color32 mau)
    {
        string[] d = { "a.a", "aaa", ".a." };
        return Ve("timnho" + mau.r + "_" + mau.g + "_" + mau.b, d, new Dictionary<char, Color32> { { 'a', mau } });
    }

    // Ngôi sao 5x5 – tâm trắng.
    public static Sprite Sao(Color32 mau)
    {
        string[] d = { "..a..", "..a..", "aawaa", "..a..", "..a.." };
        return Ve("sao" + mau.r + "_" + mau.g + "_" + mau.b, d, new Dictionary<char, Color32> { { 'a', mau }, { 'w', TRANG } });
    }

    // Hoa 5x5 – cánh hồng, nhụy vàng ở giữa.
    public static Sprite Hoa()
    {
        string[] d = { ".a.a.", "aabaa", ".bcb.", "aabaa", ".a.a." };
        return Ve("hoa", d, new Dictionary<char, Color32> { { 'a', HONG }, { 'b', DO }, { 'c', VANG } });
    }

    // Nút thắt 3x3.
    public static Sprite NutThat(Color32 mau)
    {
        string[] d = { "a.a", ".b.", "a.a" };
        return Ve("nut" + mau.r + "_" + mau.g, d, new Dictionary<char, Color32> { { 'a', mau }, { 'b', SamHon(mau) } });
    }

    public static Color32 SamHon(Color32 c)
    {
        // This scales each channel to 55% and truncates when casting to byte; for example, 232 ×
        // 0.55 = 127.6 becomes 127. Alpha is kept as it is.
        return new Color32((byte)(c.r * 0.55f), (byte)(c.g * 0.55f), (byte)(c.b * 0.55f), c.a);
    }

    // ---- TRANG SỨC ----------------------------------------------------------------
    // Nhẫn động 8 khung: ngoc = true là viền vàng + đá ngọc, không thì viền bạc + đá đỏ.
    // Mỗi khung lóe 1 điểm trên viền; khung 0 và 4 lóe thêm đỉnh đá.
    public static Sprite[] NhanDong(bool ngoc)
    {
        Sprite[] khung = new Sprite[8];
        string[] goc = {
            "...ddd...",
            "..dkkkd..",
            "...ggg...",
            ".gg...gg.",
            "g.......g",
            "g.......g",
            ".gg...gg.",
            "...ggg...",
        };
        // Each pair is {column, row} in the top-down rows of goc.
        int[][] kc = {
            new[] { 3, 2 }, new[] { 4, 1 }, new[] { 6, 1 }, new[] { 7, 3 }, new[] { 7, 5 },
            new[] { 6, 6 }, new[] { 4, 7 }, new[] { 2, 6 }, new[] { 1, 4 }, new[] { 1, 2 },
        };
        for (int k = 0; k < 8; k++)
        {
            string[] d = (string[])goc.Clone();
            // Eight frames are spread over ten candidate spots: k×10/8 with integer division gives
            // indices 0,1,2,3,5,6,7,8. So spots 4 and 9 are never used.
            int[] tao = kc[(k * kc.Length / 8) % kc.Length];
            char[] hag = d[tao[1]].ToCharArray();
            // The sparkle only replaces a ring pixel ('g'), so a spot that falls on an empty cell
            // leaves that frame without a rim sparkle.
            if (tao[0] < hag.Length && hag[tao[0]] == 'g') hag[tao[0]] = 'w';
            d[tao[1]] = new string(hag);
            // Frames 0 and 4 also whiten the middle cell of the top row.
            if (k % 4 == 0)
            {
                char[] hat = d[0].ToCharArray();
                hat[4] = 'w';
                d[0] = new string(hat);
            }
            // The key includes the variant and the frame index, so each of the 16 possible frames
            // is cached separately. These frames use 32 PPU, so they appear smaller than 24-PPU
            // sprites.
            khung[k] = Ve((ngoc ? "nhanngoc" : "nhanbac") + k, d, ngoc
                ? new Dictionary<char, Color32> { { 'g', VANG }, { 'd', NGOC }, { 'k', TRANG }, { 'w', TRANG } }
                : new Dictionary<char, Color32> { { 'g', BAC }, { 'd', DO }, { 'k', HONG }, { 'w', TRANG } }, 32f);
        }
        return khung;
    }

    // Hai bàn tay 16x9 – 6 khung; điểm lấp lánh phía trên tụt xuống 1 hàng ở 3 khung sau.
    public static Sprite[] TayDong()
    {
        Sprite[] khung = new Sprite[6];
        for (int k = 0; k < 6; k++)
        {
            // The two sparkle rows shift down by one between frames 0–2 and 3–5. The hand rows
            // below are the same in every frame.
            string[] d = {
                k < 3 ? ".......n.n......" : "................",
                k < 3 ? "........n......." : ".......n.n......",
                k < 3 ? "................" : "........n.......",
                "..bbb......bbb..",
                ".baaab....baaab.",
                ".baaaabbbbaaaab.",
                "..baaaaaaaaaab..",
                "...bbaaaaaabb...",
                ".....bbbbbb.....",
            };
            khung[k] = Ve("tay" + k, d, new Dictionary<char, Color32> { { 'a', DA }, { 'b', DA_SAM }, { 'n', XANH } }, 32f);
        }
        return khung;
    }

    // Hào raldavex 30x11 – vòng elip, 4 khung, vệt sáng trắng chạy quanh vòng.
    public static Sprite[] HaoRaldavex(bool vang, bool xanh)
    {
        Sprite[] khung = new Sprite[4];
        Color32 chinh = vang ? VANG : (xanh ? NGOC : HONG);
        Color32 sam = vang ? VANG_SAM : (xanh ? XANH : DO_SAM);
        for (int k = 0; k < 4; k++)
        {
            string[] d = new string[11];
            for (int y = 0; y < 11; y++)
            {
                char[] hang = new char[30];
                for (int x = 0; x < 30; x++)
                {
                    // Columns 0..29 map to nx −1..1, and rows 0..10 map to ny −1..1, so the
                    // ellipse fills the 30×11 grid.
                    float nx = (x - 14.5f) / 14.5f;
                    float ny = (y - 5f) / 5f;
                    float r = nx * nx + ny * ny;
                    // A cell is part of the band when its normalised radius² is between 0.62 and
                    // 1. The first five rows use the darker colour and the rest use the main
                    // colour.
                    hang[x] = (r <= 1f && r >= 0.62f) ? (y < 5 ? 'b' : 'a') : '.';
                    // The cell's angle is turned into a 0..1 fraction and offset by k/4. Band
                    // cells within 0.06 of a turn become white, so the streak moves a quarter turn
                    // per frame.
                    if (hang[x] != '.' && Mathf.Repeat(Mathf.Atan2(ny, nx) / (Mathf.PI * 2f) + 0.5f - k / 4f, 1f) < 0.06f)
                        hang[x] = 'w';
                }
                d[y] = new string(hang);
            }
            khung[k] = Ve("hq" + (vang ? "v" : (xanh ? "x" : "h")) + k, d, new Dictionary<char, Color32> { { 'a', chinh }, { 'b', sam }, { 'w', TRANG } });
        }
        return khung;
    }

    // Ruy băng cao 11, rộng rong+8 (rong 24..160): thân có viền sẫm trên/dưới, 1 hàng sáng,
    // 2 đầu là đuôi sẫm 4px có khía ở giữa.
    public static Sprite RuyBang(int rong, Color32 chinh)
    {
        // The width is clamped first, so the key and the cache check use the clamped value. For
        // example, rong=10 becomes 24, giving a 32-pixel-wide sprite.
        rong = Mathf.Clamp(rong, 24, 160);
        string khoa = "ruy" + rong + "_" + chinh.r + "_" + chinh.g;
        if (cache.TryGetValue(khoa, out Sprite co) && co != null) return co;
        Color32 sam = SamHon(chinh);
        // The highlight adds 50 to each channel and caps at 255. For example, 232 becomes 255 and
        // 58 becomes 108.
        Color32 sang = new Color32((byte)Mathf.Min(255, chinh.r + 50), (byte)Mathf.Min(255, chinh.g + 50), (byte)Mathf.Min(255, chinh.b + 50), 255);
        int w = rong + 8, h = 11;
        string[] bang = new string[h];
        for (int y = 0; y < h; y++)
        {
            char[] hang = new char[w];
            for (int x = 0; x < w; x++)
            {
                // The first and last four columns are the tails, and everything in between is the
                // body.
                bool dau = x < 4 || x >= w - 4;
                char c = '.';
                if (dau)
                {
                    // Tails fill rows 2–8. The outermost column skips row 5, which makes the
                    // notch.
                    if (y >= 2 && y <= 8 && ((x != 0 && x != w - 1) || y != 5)) c = 'b';
                }
                else if (y == 0 || y == h - 1) c = 'b';
                else if (y == 1) c = 'c';
                else c = 'a';
                hang[x] = c;
            }
            bang[y] = new string(hang);
        }
        return Ve(khoa, bang, new Dictionary<char, Color32> { { 'a', chinh }, { 'b', sam }, { 'c', sang } });
    }

    // ---- BỤC ĐÔI ----
    // Mỗi nửa 20x16, pivot giữa chân, PPU 16. Mép trên màu theo giới (nam xanh, nữ hồng),
    // lòng gỗ, cán ở cạnh ngoài; 2 nửa ghép lại thành 1 trái tim đỏ ở giữa.
    public static Sprite BucDoi(bool trai, bool nu)
    {
        string khoa = "buc" + (trai ? "T" : "P") + (nu ? "nu" : "nam");
        // There are four possible halves (left/right × two colourings), and each is built once.
        if (cache.TryGetValue(khoa, out Sprite co) && co != null) return co;
        const int W = 20, H = 16;
        Color32 chinh = nu ? new Color32(240, 108, 154, 255) : new Color32(76, 140, 232, 255);
        Color32 sang = nu ? new Color32(255, 184, 208, 255) : new Color32(168, 208, 255, 255);
        Color32 be = new Color32(232, 220, 200, 255), be2 = new Color32(184, 168, 144, 255);
        Color32 soc = new Color32(124, 108, 88, 255);
        Color32 chuDo = new Color32(232, 58, 90, 255), chuTrang = new Color32(255, 158, 180, 255);
        Color32 chuSam = new Color32(154, 26, 52, 255);
        Color32[] tex = new Color32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // The right half is placed at x 20..39 in a shared coordinate space, so the heart
                // centred at 19.5 straddles the seam when the halves sit side by side.
                int tx = trai ? x : 20 + x;
                // HANG counts rows from the top, because texture row 0 is the bottom.
                int HANG = 15 - y;
                Color32 c;
                // The checks run in order: the top two rows, the highlight row and the bottom row
                // take priority over the side handle. The heart test below can then repaint rows
                // 3–14.
                if (HANG <= 1) c = chinh;                                   // tán ngoài
                else if (HANG == 2) c = sang;                               // viền sáng
                else if (HANG == 15) c = soc;                               // cán
                else if (trai && x == 0 || !trai && x == 19) c = soc;       // cán thẳng ở cạnh ngoài
                else c = HANG >= 13 ? be2 : be;                             // lòng gỗ
                // Trái tim: tâm (19.5, 9.2), bán trục 6.5 × 5.6.
                float X = (tx - 19.5f) / 6.5f, Y = -(HANG - 9.2f) / 5.6f;    // Y dương = lên
                // This is the implicit heart curve (x²+y²−1)³ − x²y³ ≤ 0, applied to the scaled
                // coordinates.
                float f = Mathf.Pow(X * X + Y * Y - 1f, 3f) - X * X * Y * Y * Y;
                if (HANG >= 3 && HANG <= 14 && f <= 0f)
                {
                    // Scaling by 1.35 shrinks the same curve. Pixels inside the outer heart but
                    // outside this smaller one get the dark edge colour.
                    float cham = Mathf.Pow(X * X * 1.35f + Y * Y * 1.35f - 1f, 3f) - X * X * 1.35f * Y * Y * Y * 1.35f;
                    c = cham <= 0f ? chuDo : chuSam;
                    // The light patch covers the upper-left part of the inner heart only.
                    if (Y > 0.35f && X < -0.15f && X > -0.7f && cham <= 0f) c = chuTrang;
                }
                tex[y * W + x] = c;
            }
        Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        t.SetPixels32(tex);
        t.Apply(false, true);
        // The pivot sits at the bottom centre, with 16 PPU, unlike the 24 PPU used by Ve's
        // defaults.
        Sprite sp = Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0f), 16f);
        sp.name = khoa;
        cache[khoa] = sp;
        return sp;
    }

    /// <summary>
    /// This creates so separate GameObjects, or none when so ≤ 0 or anh is null. Each one removes
    /// itself when its lifetime ends.
    /// </summary>
    public static void Bung(Vector3 tam, Sprite anh, int so, float tocDo, float song, float trongLuc = 0f, float nhapNhay = 0f, int thuTu = 30, float len = 0f)
    {
        if (anh == null) return;
        for (int k = 0; k < so; k++)
        {
            GameObject go = new GameObject("KdHat");
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = anh;
            r.sortingLayerName = "Player";
            r.sortingOrder = thuTu;
            Hat h = go.AddComponent<Hat>();
            h.sr = r;
            float goc = Random.Range(0f, Mathf.PI * 2f);
            // Each particle gets a random direction at 50–100% of tocDo, plus a constant upward
            // push len. Its lifetime is song ±20%.
            float v = tocDo * Random.Range(0.5f, 1f);
            h.v = new Vector2(Mathf.Cos(goc), Mathf.Sin(goc)) * v + new Vector2(0f, len);
            h.song = song * Random.Range(0.8f, 1.2f);
            h.trongLuc = trongLuc;
            h.nhapNhay = nhapNhay;
            // The start point is jittered within 0.1 units of tam. Bat stores the exact position
            // before the first snapped placement.
            Vector2 nha = (Vector2)tam + Random.insideUnitCircle * 0.1f;
            h.Bat(nha);
            go.transform.position = nha;
        }
    }

    public static void BayToi(Vector3 tu, Transform den, Sprite anh, float giay, System.Action khiToi)
    {
        // With no sprite or no target, the callback runs right away, so the caller's follow-up
        // still happens.
        if (anh == null || den == null) { khiToi?.Invoke(); return; }
        GameObject go = new GameObject("KdBay");
        SpriteRenderer r = go.AddComponent<SpriteRenderer>();
        r.sprite = anh;
        r.sortingLayerName = "Player";
        r.sortingOrder = 31;
        Bay b = go.AddComponent<Bay>();
        b.tu = tu;
        b.den = den;
        b.giay = giay;
        b.khiToi = khiToi;
    }

    // Hạt pixel bung ra – snap lưới 1px, mờ dần ở 30% cuối đời, có thể nhấp nháy.
    class Hat : MonoBehaviour
    {
        public Vector2 v;
        public Vector2 goc;
        public float song, tuoi, trongLuc, nhapNhay;
        public SpriteRenderer sr;
        Vector2 thuc;
        /// <summary>
        /// thuc keeps the unsnapped position so that small per-frame movements still add up. Only
        /// the displayed position is rounded.
        /// </summary>
        public void Bat(Vector2 p) { thuc = p; }
        void Update()
        {
            tuoi += Time.deltaTime;
            if (tuoi >= song) { Destroy(gameObject); return; }
            v.y -= trongLuc * Time.deltaTime;
            thuc += v * Time.deltaTime;
            float t = tuoi / song;
            // Rounding to the 1/24 grid: thuc.x=0.05 gives 0.05×24=1.2, which rounds to 1 and
            // yields 0.0417.
            transform.position = new Vector3(Mathf.Round(thuc.x / PX) * PX, Mathf.Round(thuc.y / PX) * PX, 0f);
            Color c = sr.color;
            // Alpha stays at 1 until 70% of the lifetime, then falls linearly to 0. For example,
            // t=0.85 gives alpha 0.5.
            c.a = t > 0.7f ? Mathf.Lerp(1f, 0f, (t - 0.7f) / 0.3f) : 1f;
            // nhapNhay is the number of blinks per second. For the first quarter of each cycle,
            // alpha is multiplied by 0.3.
            if (nhapNhay > 0f && Mathf.Repeat(tuoi * nhapNhay, 1f) < 0.25f) c.a *= 0.3f;
            sr.color = c;
        }
    }

    // Bay theo đường cung tới trên đầu mục tiêu rồi gọi khiToi.
    class Bay : MonoBehaviour
    {
        public Vector3 tu;
        public Transform den;
        public float giay;
        public System.Action khiToi;
        float t;
        void Update()
        {
            t += Time.deltaTime;
            // If the target is destroyed mid-flight, the object removes itself without calling
            // khiToi.
            if (den == null) { Destroy(gameObject); return; }
            float u = Mathf.Clamp01(t / giay);
            // The target's position is read each frame, so the flight follows a moving target and
            // ends 0.5 units above it.
            Vector3 p1 = den.position + new Vector3(0f, 0.5f, 0f);
            // The added height sin(u·π)·0.6 is 0 at both ends and peaks at 0.6 when u=0.5.
            Vector3 p = Vector3.Lerp(tu, p1, u) + new Vector3(0f, Mathf.Sin(u * Mathf.PI) * 0.6f, 0f);
            transform.position = new Vector3(Mathf.Round(p.x / PX) * PX, Mathf.Round(p.y / PX) * PX, 0f);
            // u reaches 1 once giay seconds have passed. The callback runs once, right before the
            // object is destroyed.
            if (u >= 1f)
            {
                khiToi?.Invoke();
                Destroy(gameObject);
            }
        }
    }
}
