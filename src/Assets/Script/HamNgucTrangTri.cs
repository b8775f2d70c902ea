/*
 * Builds the decorative scenery for one dungeon floor and provides one-shot particle bursts. The
 * floor number picks one of five colour themes, ten floors per theme. DungSan is the entry point:
 * it places a background sprite, a stone wall frame, six torches, two smoke layers and one themed
 * particle system under the given parent. The background is loaded from Resources or, failing
 * that, painted pixel by pixel. All particle systems come from TaoHat, which shares two cached
 * materials. Those materials, and the glow sprite, use one lazily built soft-dot texture that is
 * kept in static fields.
 */
using UnityEngine;

/// <summary>
/// Trang trí hầm ngục: nền gạch chiều sâu, tường viền sáng, đuốc có lửa,
/// hạt phát sáng trôi, khói tầng sâu, và particle bung ra lúc thu thập.
/// Nền lấy từ Resources nếu có, nếu không thì vẽ bằng code.
/// </summary>
public static class HamNgucTrangTri
{
    /// <summary>
    /// Pixels per world unit for every generated sprite, so one generated texture pixel covers 1/16
    /// unit; it is also the wall thickness in pixels, which makes the wall exactly one unit wide.
    /// </summary>
    public const int PPU = 16;
    /// <summary>
    /// Lazily created and reused by every particle system: matSang is the additive-glow material
    /// and matMo is the alpha-blended one.
    /// </summary>
    private static Material matMo, matSang;
    private static Sprite anhTron;
    private static Texture2D texKhoi;

    // ----- Bảng màu theo chủ đề -----
    private static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

    /// <summary>
    /// One colour theme; the nen1→nen2 blend forms the floor, and chiTiet is used for cracks, veins
    /// and scattered specks.
    /// </summary>
    public struct ChuDe
    {
        public string ten;
        public Color nen1, nen2, chiTiet;     // gạch tầng (nhạt → đậm)
        public Color tuong, tuongVien;        // tường đá + viền phát sáng
        public Color khoi;                    // khói tầng
        public Color hat;                     // hạt bay
        public Color lua;                     // đuốc/lửa
        public int kieuHat;                   // 0 lá rêu xoáy, 1 đốm bụi, 2 sương độc, 3 tàn lửa, 4 tinh thể băng
    }

    /// <summary>
    /// Order matters: the index is the floor group (floors 1–10 use 0, 11–20 use 1, and so on) and
    /// also the suffix of the Resources background key.
    /// </summary>
    public static readonly ChuDe[] CHU_DE = new ChuDe[]
    {
        new ChuDe{ten="Rừng Rêu",     nen1=C(0.20f,0.31f,0.18f), nen2=C(0.29f,0.42f,0.22f), chiTiet=C(0.40f,0.55f,0.26f),
                  tuong=C(0.22f,0.17f,0.12f), tuongVien=C(0.12f,0.09f,0.06f), khoi=new Color(0.7f,0.95f,0.7f,0.07f),
                  hat=new Color(0.85f,1f,0.45f,0.9f), lua=new Color(1f,0.65f,0.2f), kieuHat=0},
        new ChuDe{ten="Hang Đá",      nen1=C(0.24f,0.25f,0.30f), nen2=C(0.33f,0.34f,0.39f), chiTiet=C(0.45f,0.46f,0.52f),
                  tuong=C(0.20f,0.21f,0.25f), tuongVien=C(0.10f,0.10f,0.13f), khoi=new Color(0.75f,0.8f,0.95f,0.06f),
                  hat=new Color(0.9f,0.9f,1f,0.5f), lua=new Color(1f,0.7f,0.3f), kieuHat=1},
        new ChuDe{ten="Đầm Lầy Độc",  nen1=C(0.15f,0.22f,0.20f), nen2=C(0.22f,0.31f,0.25f), chiTiet=C(0.33f,0.20f,0.40f),
                  tuong=C(0.16f,0.18f,0.14f), tuongVien=C(0.07f,0.09f,0.06f), khoi=new Color(0.65f,0.95f,0.55f,0.09f),
                  hat=new Color(0.6f,1f,0.4f,0.7f), lua=new Color(0.55f,1f,0.4f), kieuHat=2},
        new ChuDe{ten="Núi Lửa",      nen1=C(0.17f,0.12f,0.11f), nen2=C(0.25f,0.17f,0.15f), chiTiet=C(0.95f,0.45f,0.12f),
                  tuong=C(0.14f,0.10f,0.09f), tuongVien=C(0.06f,0.04f,0.04f), khoi=new Color(0.95f,0.55f,0.35f,0.07f),
                  hat=new Color(1f,0.6f,0.2f,0.95f), lua=new Color(1f,0.45f,0.15f), kieuHat=3},
        new ChuDe{ten="Băng Giá",     nen1=C(0.58f,0.68f,0.78f), nen2=C(0.72f,0.82f,0.90f), chiTiet=C(0.88f,0.95f,1f),
                  tuong=C(0.40f,0.50f,0.62f), tuongVien=C(0.22f,0.28f,0.38f), khoi=new Color(0.95f,0.98f,1f,0.08f),
                  hat=new Color(1f,1f,1f,0.9f), lua=new Color(0.55f,0.85f,1f), kieuHat=4},
    };

    /// <summary>
    /// Integer division groups floors by ten and the clamp holds the index in 0..4; e.g. floor 45 →
    /// 44/10 = 4, floor 60 → 5 clamped to 4, floor 0 → -1/10 = 0 (C# truncates toward zero).
    /// </summary>
    public static ChuDe LayChuDe(int tang) => CHU_DE[Mathf.Clamp((tang - 1) / 10, 0, CHU_DE.Length - 1)];

    /// <summary>Chỉ số chủ đề (0..4) của tầng — dùng làm khóa nền theo chủ đề.</summary>
    public static int SoChuDe(int tang) => Mathf.Clamp((tang - 1) / 10, 0, CHU_DE.Length - 1);

    // ======================================================================
    //  DỰNG SÀN
    // ======================================================================
    /// <summary>goc = góc TRÁI-DƯỚI sàn; nền vẽ từ goc đến goc+(rong,cao).</summary>
    public static void DungSan(Transform cha, Vector3 goc, float rong, float cao, int tang, bool laTangTrum)
    {
        // Everything below is positioned from goc in world units; the background and wall are both
        // centred at goc + (rong/2, cao/2) because their sprite pivots are centred.
        ChuDe cd = LayChuDe(tang);
        // Seeding from the floor number makes the generated background repeat exactly on every
        // rebuild of the same floor; e.g. floor 3 seeds 3*7919+17 = 23774.
        System.Random rnd = new System.Random(tang * 7919 + 17);

        // ---- Nền gạch: Resources theo chủ đề (sinh 1 lần, lặp mọi tầng) -> fallback PCG ----
        string kichBanNen = "HamNguc/Nen_" + SoChuDe(tang);
        // rnd is only consumed when no prepared background exists, because VeNen is the only
        // caller that draws from it here.
        Sprite nen = Resources.Load<Sprite>(kichBanNen);
        if (nen == null)
            nen = VeNen(cd, Mathf.RoundToInt(rong * PPU), Mathf.RoundToInt(cao * PPU), SoChuDe(tang), rnd, laTangTrum);
        GameObject goNen = new GameObject("Nen"); goNen.transform.SetParent(cha, false);
        goNen.transform.position = goc + new Vector3(rong * 0.5f, cao * 0.5f, 0f);
        SpriteRenderer srNen = goNen.AddComponent<SpriteRenderer>();
        srNen.sprite = nen; srNen.sortingOrder = -2000;
        // Stretches a loaded sprite of any size to exactly rong×cao; a generated one is already
        // rong×cao up to pixel rounding (rong 10.03 → 160 px → 10 units → scale 1.003).
        if (nen.bounds.size.x > 0.01f)
            goNen.transform.localScale = new Vector3(rong / nen.bounds.size.x, cao / nen.bounds.size.y, 1f);

        // ---- Tường viền sàn ----
        Sprite tuongSp = VeTuong(cd, Mathf.RoundToInt(rong * PPU), Mathf.RoundToInt(cao * PPU), PPU, rnd);
        GameObject goT = new GameObject("Tuong"); goT.transform.SetParent(cha, false);
        goT.transform.position = goc + new Vector3(rong * 0.5f, cao * 0.5f, 0f);
        SpriteRenderer srT = goT.AddComponent<SpriteRenderer>();
        // Sorting -1990 puts the wall above the background (-2000) and below the torch glow
        // (-1985).
        srT.sprite = tuongSp; srT.sortingOrder = -1990;

        // Boss floors swap the theme's fire colour for red, and that colour tints the torch glow
        // and flames.
        Color vien = laTangTrum ? new Color(1f, 0.25f, 0.2f) : cd.lua;

        // ---- Đuốc ở 6 điểm quanh sàn ----
        Vector3[] vt = new Vector3[]{
            new Vector3(-0.5f, -0.5f), new Vector3(rong + 0.5f, -0.5f),
            new Vector3(-0.5f, cao + 0.5f), new Vector3(rong + 0.5f, cao + 0.5f),
            new Vector3(rong * 0.5f, cao + 0.5f), new Vector3(rong * 0.5f, -0.5f)
        };
        // Offsets are relative to goc: the four corners plus the middle of the top and bottom
        // edges, each 0.5 outside the floor, which is the centre of the one-unit wall band.
        foreach (Vector3 p in vt) DungDuoc(cha, goc + p, vien);

        // ---- Khói tầng sâu (chỉ một ít, hạt to chậm) ----
        Color khoi = laTangTrum ? new Color(1f, 0.35f, 0.3f, cd.khoi.a * 1.6f) : cd.khoi;
        // Two smoke layers: this one sits low in sorting (-1800) with up to 26 full-size puffs;
        // the second draws at 1400, above anything with a lower order, and has 12 smaller puffs at
        // 55% of the alpha.
        DungKhoi(cha, goc, rong, cao, khoi, -1800, 26, 1f);
        // lớp khói thứ hai, hạt nhỏ hơn, mờ hơn
        DungKhoi(cha, goc, rong, cao, new Color(khoi.r, khoi.g, khoi.b, khoi.a * 0.55f), 1400, 12, 0.7f);

        // ---- Hạt bay theo chủ đề ----
        DungHatBay(cha, goc, rong, cao, cd, laTangTrum);
    }

    // ----- Nền gạch PCG: rêu/đá/vết độc/mạch lửa/lưới băng theo chủ đề -----
    private static Sprite VeNen(ChuDe cd, int w, int h, int kieu, System.Random rnd, bool trum)
    {
        // w and h are the floor size in pixels; each pixel gets one Color entry, filled row by row
        // from the bottom.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[w * h];
        // Random offsets shift the noise fields per floor; the second noise layer uses them
        // swapped so the two layers do not line up.
        float soX = (float)rnd.NextDouble() * 100f, soY = (float)rnd.NextDouble() * 100f;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // 2 lớp perlin cho gạch có cấu trúc (không nhiễu hạt)
                float n1 = Mathf.PerlinNoise(x * 0.045f + soX, y * 0.045f + soY);
                // Higher-frequency layer adds fine grain; the blend weight n1*0.85+n2*0.3 is
                // clamped, e.g. n1=0.5, n2=0.5 → 0.575 of the way from nen1 to nen2.
                float n2 = Mathf.PerlinNoise(x * 0.18f + soY, y * 0.18f + soX);
                Color c = Color.Lerp(cd.nen1, cd.nen2, Mathf.Clamp01(n1 * 0.85f + n2 * 0.3f));
                // Low-fi: chia màu thành 24 nấc mỗi kênh.
                c.r = Mathf.Round(c.r * 24f) / 24f; c.g = Mathf.Round(c.g * 24f) / 24f; c.b = Mathf.Round(c.b * 24f) / 24f;

                // Vết nứt: vùng nền tối có biên cứng.
                if (kieu == 2 && n1 < 0.32f) c = Color.Lerp(c, cd.chiTiet, 0.55f);   // vết độc (đầm lầy)
                // chủ đề 4: mạch dung nham (đường sáng)
                if (kieu == 3 && Mathf.Abs(n1 - 0.5f) < 0.012f) c = Color.Lerp(c, cd.chiTiet, 0.85f);
                // chủ đề 5: lưới băng mảnh
                if (kieu == 4 && Mathf.Abs(n2 - 0.5f) < 0.010f) c = Color.Lerp(c, cd.chiTiet, 0.70f);

                // Index y*w+x matches the bottom-to-top row order that Texture2D.SetPixels
                // expects.
                px[y * w + x] = c;
            }
        }
        // ---- Chi tiết (cụm điểm nhỏ rải ngẫu nhiên) ----
        // Rêu: cụm rêu xanh; Đá: vết sỏi xám; Lửa: đốm tối; Đầm lầy/Băng: chấm nhạt.
        {
            // About one speck cluster per 90 pixels; a 160×160 floor gets 25600/90 = 284 clusters.
            int so = (w * h) / 90;
            for (int i = 0; i < so; i++)
            {
                // Next's upper bound is exclusive, so x and y lie in 2..size-4, leaving room for
                // the cluster offsets (-1..+2); Pha still guards every write.
                int x = rnd.Next(2, w - 3), y = rnd.Next(2, h - 3);
                Color cm = cd.chiTiet;
                // Cluster strength is a random blend of 0.35–0.75 toward the speck colour.
                float g = 0.35f + (float)rnd.NextDouble() * 0.4f;
                if (kieu == 0) // rêu trên đất
                {
                    // Moss is a three-pixel vertical stalk plus one pixel to each side at 80%
                    // strength.
                    for (int m = 0; m < 3; m++) Pha(px, w, x, y + m, cm, g);
                    Pha(px, w, x - 1, y + 1, cm, g * 0.8f);
                    Pha(px, w, x + 1, y + 2, cm, g * 0.8f);
                }
                else if (kieu == 1 || kieu == 3) // đá / lửa
                {
                    // The lava theme's detail colour is the bright vein orange, so its specks use
                    // a fixed near-black instead; the stone theme uses its own detail colour.
                    Color dam = kieu == 3 ? new Color(0.09f, 0.07f, 0.07f) : cm;
                    Pha(px, w, x, y, dam, g); Pha(px, w, x + 1, y, dam, g);
                    Pha(px, w, x, y + 1, dam, g); Pha(px, w, x + 1, y + 1, dam, g * 0.7f);
                    // Two faint dark pixels on the row below the 2×2 blob act as its shadow, since
                    // texture rows grow upward.
                    Pha(px, w, x, y - 1, Color.black, 0.25f); Pha(px, w, x + 1, y - 1, Color.black, 0.25f);
                }
                else // đầm lầy / băng
                {
                    // One pixel plus weaker right and upper neighbours, at 60% of the cluster
                    // strength.
                    Pha(px, w, x, y, cm, g);
                    Pha(px, w, x + 1, y, cm, g * 0.6f); Pha(px, w, x, y + 1, cm, g * 0.6f);
                }
            }
        }
        // ---- Vignette: tối dần về mép ----
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Distance in pixels to the nearest of the four image edges.
                float khoangCach = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                // Darkening is 0.35 at the edge and fades to 0 at 22 px inward; boss floors add a
                // flat 0.18 everywhere, e.g. at distance 11: 0.175 normally, 0.355 on a boss
                // floor.
                float am = Mathf.Clamp01(1f - khoangCach / 22f) * 0.35f + (trum ? 0.18f : 0f);
                Color c = px[y * w + x];
                // Boss floors darken toward a deep red instead of black.
                px[y * w + x] = Color.Lerp(c, trum ? new Color(0.18f, 0.02f, 0.03f) : Color.black, am);
            }

        tex.SetPixels(px); tex.Apply();
        // Creating the sprite at PPU makes its world size w/16 × h/16, matching rong×cao.
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), PPU);
    }

    /// <summary>Pha màu vào một điểm ảnh, bỏ qua điểm nằm ngoài ảnh.</summary>
    private static void Pha(Color[] px, int w, int x, int y, Color c, float k)
    {
        // The x checks stop an out-of-row x from wrapping into the neighbouring row (x = w would
        // otherwise hit the next row's first pixel); the index checks reject rows above or below
        // the image.
        int i = y * w + x; if (x < 0 || i < 0 || i >= px.Length || x >= w) return;
        px[i] = Color.Lerp(px[i], c, k);
    }

    /// <summary>Tường viền quanh lòng sàn: tấm đá có vân + đường viền sáng sát mép trong.</summary>
    private static Sprite VeTuong(ChuDe cd, int w, int h, int day, System.Random rnd)
    {
        // day is the border thickness in pixels added on every side.
        int W = w + day * 2, H = h + day * 2;
        Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Only the border band is painted; the interior stays fully transparent.
                if (x >= day && x < W - day && y >= day && y < H - day) { px[y * W + x] = Color.clear; continue; }
                // Mạch ngang từng dải + so le ô, kèm biến độ rời rạc -> tấm tường vài bản màu.
                int soDay = (y / 4) % 2 * 4;
                // Mortar runs along every 4th row and every 8th column, with the columns shifted
                // by 4 on alternate 4-row courses; e.g. at y=5 the shift is 4, so x=4 is mortar.
                bool mang = (y % 4) == 0 || ((x + soDay) % 8) == 0;
                // An integer hash of the coordinates keeps its low four bits (0..15), scaled to
                // 0..0.12, giving a fixed per-pixel shade variation without randomness.
                float bien = (((x * 73856093) ^ (y * 19349663)) & 0xF) / 15f * 0.12f;
                // Non-mortar pixels move up to 12% of the way toward a 1.25× brighter stone
                // colour.
                Color c = mang ? cd.tuongVien : Color.Lerp(cd.tuong, cd.tuong * 1.25f, bien);
                // Viền sáng sát mép trong.
                if (((x == day - 1 || x == W - day || y == day - 1 || y == H - day) && x >= day - 1 && x <= W - day && y >= day - 1 && y <= H - day))
                    c = Color.Lerp(c, Color.white, 0.18f);
                // Multiplying a Color by 1.25 also scales alpha, so alpha is reset to keep the
                // wall fully opaque.
                c.a = 1f;
                px[y * W + x] = c;
            }
        tex.SetPixels(px); tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), PPU);
    }

    // ======================================================================
    //  ĐUỐC
    // ======================================================================
    private static void DungDuoc(Transform cha, Vector3 vt, Color lua)
    {
        GameObject go = new GameObject("Duoc"); go.transform.SetParent(cha, false); go.transform.position = vt;
        // Quầng sáng ấm dưới đuốc.
        GameObject qg = new GameObject("Raldavex"); qg.transform.SetParent(go.transform, false);
        // AnhTron is one world unit wide, so this glow spans 2.6 units.
        qg.transform.localScale = Vector3.one * 2.6f;
        SpriteRenderer qr = qg.AddComponent<SpriteRenderer>(); qr.sprite = AnhTron();
        // A faint 16% alpha tint; sorting -1985 keeps it above the wall but below the smoke and
        // particles.
        qr.color = new Color(lua.r, lua.g, lua.b, 0.16f); qr.sortingOrder = -1985;
        // Nhấp nháy nhẹ.
        qg.AddComponent<HamNgucNhapNhay>();
        // Flames use the additive material, with at most 60 particles drawn at 1450.
        ParticleSystem ps = TaoHat(go.transform, "Lua", true, 60, 1450);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.0f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
        // Each flame particle picks a random colour between the torch colour and a pale yellow.
        main.startColor = new ParticleSystem.MinMaxGradient(lua, new Color(1f, 0.95f, 0.6f));
        var em = ps.emission; em.rateOverTime = 28f;
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 0.08f;
        sh.rotation = new Vector3(0f, 0f, 0f);
        // World-space upward velocity of 0.6–1.1 plus a tiny sideways jitter makes the flame rise
        // regardless of how the parent is rotated.
        var vol = ps.velocityOverLifetime; vol.enabled = true; vol.space = ParticleSystemSimulationSpace.World;
        vol.y = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
        vol.x = new ParticleSystem.MinMaxCurve(-0.1f, 0.1f);
        vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        MoDan(ps, 1f, 0.15f);
        ps.Play();
    }

    // ======================================================================
    //  KHÓI + HẠT BAY
    // ======================================================================
    private static void DungKhoi(Transform cha, Vector3 goc, float rong, float cao, Color mau, int thuTu, int toiDa, float coHat)
    {
        // Smoke uses the alpha-blended material, so overlapping puffs do not brighten into glare.
        ParticleSystem ps = TaoHat(cha, "Khoi", false, toiDa, thuTu);
        ps.transform.position = goc + new Vector3(rong * 0.5f, cao * 0.5f, 0f);
        var main = ps.main;
        // Start speed is zero, so all motion comes from the slow rightward drift set below.
        main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
        main.startSpeed = 0f;
        // coHat scales puff size: 3.5–7 units for the first layer, 2.45–4.9 for the second.
        main.startSize = new ParticleSystem.MinMaxCurve(3.5f * coHat, 7f * coHat);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = mau;
        // Prewarm makes the smoke already spread out on the first frame instead of building up.
        main.prewarm = true;
        // Rate = toiDa/11 with lifetimes of 9–14 s keeps the live count near the cap; e.g. 26/11 ≈
        // 2.36 per second × ~11.5 s ≈ 27, capped at 26.
        var em = ps.emission; em.rateOverTime = toiDa / 11f;
        // The spawn box is one unit larger than the floor on each side, so it covers the wall band
        // too.
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Box; sh.scale = new Vector3(rong + 2f, cao + 2f, 0.1f);
        var vol = ps.velocityOverLifetime; vol.enabled = true; vol.space = ParticleSystemSimulationSpace.World;
        vol.x = new ParticleSystem.MinMaxCurve(0.12f, 0.35f);
        vol.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.08f);
        vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        var rot = ps.rotationOverLifetime; rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
        // Smoke fades in over its first 20% of life and out over its last 25%.
        MoDan(ps, 0.20f, 0.25f);
        ps.Play();
    }

    /// <summary>
    /// Emits one themed particle system per floor, chosen by kieuHat.
    /// </summary>
    private static void DungHatBay(Transform cha, Vector3 goc, float rong, float cao, ChuDe cd, bool trum)
    {
        // Tối giản: 1 hệ hạt cho mỗi sàn.
        bool noi = cd.kieuHat == 0 || cd.kieuHat == 3;
        // Only moss and lava particles use the additive material.
        ParticleSystem ps = TaoHat(cha, "HatBay", noi, 90, 1500);
        ps.transform.position = goc + new Vector3(rong * 0.5f, cao * 0.5f, 0f);
        var main = ps.main;
        var em = ps.emission;
        var sh = ps.shape;
        var vol = ps.velocityOverLifetime;
        vol.enabled = true; vol.space = ParticleSystemSimulationSpace.World; vol.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        // On boss floors every theme except lava turns red, keeping the theme's alpha.
        Color mau = (trum && cd.kieuHat != 3) ? new Color(1f, 0.45f, 0.35f, cd.hat.a) : cd.hat;
        main.startColor = mau;
        sh.shapeType = ParticleSystemShapeType.Box;
        main.prewarm = true;

        switch (cd.kieuHat)
        {
            case 0: // lá rêu bay lên xoáy nhẹ
                sh.scale = new Vector3(rong, cao, 0.1f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                em.rateOverTime = 7f;
                vol.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                vol.y = new ParticleSystem.MinMaxCurve(-0.15f, 0.30f);
                var noise0 = ps.noise; noise0.enabled = true; noise0.strength = 0.35f; noise0.frequency = 0.4f;
                break;
            case 1: // đốm bụi mịn bay ngang trôi
                sh.scale = new Vector3(rong, cao, 0.1f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
                em.rateOverTime = 9f;
                vol.x = new ParticleSystem.MinMaxCurve(0.05f, 0.20f);
                vol.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                break;
            case 2: // sương độc nổi lên
                sh.scale = new Vector3(rong, cao, 0.1f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.25f);
                em.rateOverTime = 10f;
                vol.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
                vol.y = new ParticleSystem.MinMaxCurve(0.20f, 0.45f);
                break;
            case 3: // tro tàn lửa bay lên
                // Embers spawn from a thin strip 0.3 below the floor bottom and rise at 1.2–2.4
                // units per second.
                sh.scale = new Vector3(rong, 0.5f, 0.1f);
                ps.transform.position = goc + new Vector3(rong * 0.5f, -0.3f, 0);
                main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
                em.rateOverTime = 14f;
                vol.x = new ParticleSystem.MinMaxCurve(-0.2f, 0.25f);
                vol.y = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
                var noise = ps.noise; noise.enabled = true; noise.strength = 0.4f; noise.frequency = 0.6f;
                break;
            default: // tinh thể tuyết rơi
                // Snow spawns from a strip 0.6 above the top, 4 units wider than the floor, and
                // falls down and to the left; 6–9 s at 1–1.6 units per second covers 6–14.4 units.
                sh.scale = new Vector3(rong + 4f, 0.5f, 0.1f);
                ps.transform.position = goc + new Vector3(rong * 0.5f, cao + 0.6f, 0);
                main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
                em.rateOverTime = 16f;
                vol.x = new ParticleSystem.MinMaxCurve(-0.6f, -0.2f);
                vol.y = new ParticleSystem.MinMaxCurve(-1.6f, -1f);
                break;
        }
        // Fades in over 15% and out over the last 30% of each particle's life.
        MoDan(ps, 0.15f, 0.30f);
        ps.Play();
    }

    // ======================================================================
    //  BUNG HẠT — một lần, tự hủy sau khi tắt
    // ======================================================================
    /// <summary>trongLuc âm = bay lên, dương = rơi. Mặc định 0 là không có trọng lực.</summary>
    public static void Bung(Transform cha, Vector3 vt, Color mau, int soHat, float toc, float co, float song, bool sang, int thuTu, float trongLuc = 0f)
    {
        // The cap equals the burst count, so the single burst fits exactly.
        ParticleSystem ps = TaoHat(cha, "Bung", sang, soHat, thuTu);
        ps.transform.position = vt;
        var main = ps.main;
        // A non-looping, 0.1 s emission; together with zero rate and one burst at time 0, all
        // particles appear at once.
        main.loop = false; main.duration = 0.1f;
        // Lifetime, speed and size each vary between 60% (40% for speed) and 100% of the given
        // value.
        main.startLifetime = new ParticleSystem.MinMaxCurve(song * 0.6f, song);
        main.startSpeed = new ParticleSystem.MinMaxCurve(toc * 0.4f, toc);
        main.startSize = new ParticleSystem.MinMaxCurve(co * 0.6f, co);
        main.startColor = mau;
        main.gravityModifier = trongLuc;
        var em = ps.emission; em.rateOverTime = 0f;
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)soHat) });
        var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = 0.1f;
        MoDan(ps, 0.05f, 0.5f);
        ps.Play();
        // The object is destroyed 0.3 s after the longest possible lifetime; e.g. song = 0.8 → 1.1
        // s.
        Object.Destroy(ps.gameObject, song + 0.3f);
    }

    // ======================================================================
    //  TIỆN ÍCH
    // ======================================================================
    public static Sprite AnhTron()
    {
        // Built once and shared by every torch glow.
        if (anhTron == null)
        {
            Texture2D t = TexKhoi();
            // Using the texture width as pixels-per-unit makes this sprite exactly one world unit
            // wide.
            anhTron = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), t.width);
        }
        return anhTron;
    }

    /// <summary>Chấm tròn mép mềm có nhiễu nhẹ, dùng cho khói/sương/hạt.</summary>
    private static Texture2D TexKhoi()
    {
        // Built once; AnhTron and both materials reuse this same texture.
        if (texKhoi != null) return texKhoi;
        const int S = 64; texKhoi = new Texture2D(S, S, TextureFormat.RGBA32, false);
        texKhoi.filterMode = FilterMode.Bilinear; texKhoi.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // r is the distance from the centre normalized to the radius: 0 at the centre, 1
                // at the edge midpoints, above 1 in the corners.
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(S / 2f, S / 2f)) / (S / 2f);
                float a = Mathf.Clamp01(1f - r);
                // Squaring softens the falloff; r = 0.5 gives 0.25 alpha before the noise.
                a = a * a;
                // Noise scales alpha by 60–100%; fixed offsets make the texture identical on every
                // build.
                a *= Mathf.Lerp(0.6f, 1f, Mathf.PerlinNoise(x * 0.1f + 3.7f, y * 0.1f + 1.3f));
                // Colour is white so the particle or sprite colour alone decides the hue.
                px[y * S + x] = new Color(1f, 1f, 1f, a);
            }
        texKhoi.SetPixels(px); texKhoi.Apply();
        return texKhoi;
    }

    /// <summary>
    /// Returns one cached material per sang value and creates it only on the first request.
    /// </summary>
    private static Material Mat(bool sang)
    {
        if (sang && matSang != null) return matSang;
        if (!sang && matMo != null) return matMo;
        // Urp/2D: ParticlesUnlit + ColorMode=Multiply + _BaseMap
        Shader sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        Material m;
        if (sh != null)
        {
            m = new Material(sh);
            m.SetFloat("_Surface", 1f);          // transparent
            m.SetFloat("_Blend", 0f);            // alpha blend
            m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // sang adds the source onto the destination (DstBlend One) for glow; otherwise
            // standard alpha blending.
            m.SetFloat("_DstBlend", sang ? (float)UnityEngine.Rendering.BlendMode.One : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_ColorMode", 0f);        // Multiply
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 3000 places the material in the transparent range.
            m.renderQueue = 3000;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", TexKhoi());
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // The texture is also set as mainTexture for shaders that read _MainTex rather than
            // _BaseMap.
            m.mainTexture = TexKhoi();
        }
        else
        {
            // Used when the URP particle shader is not found; the legacy particle shader is the
            // second choice.
            Shader fb = Shader.Find("Sprites/Default");
            if (fb == null) fb = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            m = new Material(fb) { mainTexture = TexKhoi() };
        }
        if (sang) matSang = m; else matMo = m;
        return m;
    }

    private static ParticleSystem TaoHat(Transform cha, string ten, bool sang, int toiDa, int thuTu)
    {
        GameObject go = new GameObject(ten); go.transform.SetParent(cha, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A newly added system can already be playing; stopping and clearing it first lets callers
        // change settings such as duration, which Unity rejects while a system plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        // Nothing emits until the caller has finished configuring and calls Play.
        main.playOnAwake = false;
        main.maxParticles = toiDa;
        // World simulation leaves emitted particles in place if the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Hierarchy scaling lets parent scale affect particle size and shape.
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        // sharedMaterial assigns the cached material itself, so every system of a kind shares one
        // material.
        r.sharedMaterial = Mat(sang);
        r.sortingOrder = thuTu;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        return ps;
    }

    /// <summary>Hạt hiện dần trong đoạn đầu (hien), giữ rõ, rồi tắt dần trong đoạn cuối (tat) của đời.</summary>
    private static void MoDan(ParticleSystem ps, float hien, float tat)
    {
        // The colour keys are white, so only alpha changes over life, on top of the start colour;
        // e.g. hien 0.2, tat 0.25 fades in over the first 20%, holds until 75%, then fades to
        // zero.
        var col = ps.colorOverLifetime; col.enabled = true;
        Gradient g = new Gradient();
        g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Clamp01(hien)), new GradientAlphaKey(1f, Mathf.Clamp01(1f - tat)), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(g);
    }
}
