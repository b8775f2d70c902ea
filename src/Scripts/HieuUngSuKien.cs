using System.Collections.Generic;
using UnityEngine;

public partial class HieuUngHanhDong : MonoBehaviour
{
    private static Sprite AnhBongXP
    {
        get
        {
            // Built on the first read and kept in anhBongXP, so later reads reuse the same sprite.
            anhBongXP ??= Ve(160, 160, 0.5f, 0.5f, (x, y) =>
            {
                float a = x - 80f, b = y - 80f;
                // Distance from the centre (80,80) is divided by 78, leaving a thin margin: pixel
                // (158,80) gives r = 1 and is drawn, while (159,80) gives about 1.013 and is
                // transparent.
                float r = Mathf.Sqrt(a * a + b * b) / 78f;
                if (r > 1f) return Clear;
                // Maps atan2's range of -π..π onto 0..1. Doubling it before Repeat makes the hue
                // run through its cycle twice around the ring.
                float ang = Mathf.Atan2(b, a) / (Mathf.PI * 2f) + 0.5f;
                var sac = Color.HSVToRGB(Mathf.Repeat(ang * 2f, 1f), 0.45f, 1f);
                // The rim band peaks at r = 0.93 and reaches zero at 0.86 and 1.0. The inner band
                // peaks at 0.8 but reaches at most 0.35, and only where sin(ang·2π) is positive,
                // so it covers half the circle.
                float vienSac = Mathf.Clamp01(1f - Mathf.Abs(r - 0.93f) / 0.07f);
                float gai = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.08f) * 0.35f
                    * Mathf.Clamp01(Mathf.Sin(ang * Mathf.PI * 2f) * 1.5f);
                // bóng đổ: đậm dần ra mép
                float ba = 0.06f + 0.18f * r * r;
                // vết sáng ở góc trên trái
                float sang = Mathf.Clamp01(1f - (Mathf.Pow((x - 44f) / 14f, 2f) + Mathf.Pow((y - 42f) / 7f, 2f)));
                // Pixels on either band take the full hue; everywhere else the pale blue is
                // shifted only 30% toward it.
                Color to = Color.Lerp(new Color(0.85f, 0.93f, 1f), sac, Mathf.Max(vienSac, gai) > 0.05f ? 1f : 0.3f);
                // Alpha is the strongest of shading, rim and band, so the bare interior runs from
                // 0.06 at the centre to 0.24 near the edge.
                float a0 = Mathf.Max(ba, Mathf.Max(vienSac * 0.95f, gai));
                // The highlight is an ellipse centred at (44,42) with radii 14 and 7. It whitens
                // the colour and raises the alpha inside that ellipse.
                if (sang > 0f) { to = Color.Lerp(to, Color.white, sang); a0 = Mathf.Max(a0, sang * 0.95f); }
                to.a = a0;
                return to;
            }, 3);
            return anhBongXP;
        }
    }

    // ---------------------------------------------------------------- vĩnh viễn

    private static Sprite AnhVV(string ten, float pivotX = 0.5f, float pivotY = 0.5f)
    {
        string key = ten + "@" + pivotX + "," + pivotY;
        if (anhVV.TryGetValue(key, out var cache)) return cache;
        var tex = Resources.Load<Texture2D>("HanhDongVV/" + ten);
        if (tex != null)
        {
            tex.filterMode = FilterMode.Point;
            // Pixels-per-unit equals the texture width, so every sprite is one unit wide whatever
            // its resolution.
            cache = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(pivotX, pivotY), tex.width, 0, SpriteMeshType.FullRect);
        }
        // Also stores null when the texture is absent, so a missing resource is looked up only
        // once and later calls return null from the cache.
        anhVV[key] = cache;
        return cache;
    }

    /// <summary>
    /// Without a sprite, a 32-pixel size is assumed: scale 2.1 gives 67.2.
    /// </summary>
    private static float RongVV(Sprite s, float tiLe) => s != null ? s.texture.width * tiLe : 32f * tiLe;
    private static float CaoVV(Sprite s, float tiLe) => s != null ? s.texture.height * tiLe : 32f * tiLe;

    /// <summary>
    /// Runs from 0 at u = 0 to 1 at u = 1 and overshoots in between: at u = 0.8 it gives 1 - 0.0232
    /// + 0.076 ≈ 1.053, which makes the sprite pop.
    /// </summary>
    private static float Nay(float u) =>
        u <= 0f ? 0f : u >= 1f ? 1f : 1f + 2.9f * Mathf.Pow(u - 1f, 3f) + 1.9f * Mathf.Pow(u - 1f, 2f);

    private static float Em(float u)
    {
        // Clamping first keeps the smoothstep curve within 0..1 for any input; u = 0.25 gives
        // 0.156.
        u = Mathf.Clamp01(u);
        return u * u * (3f - 2f * u);
    }

    private BongNguoi TaoBong(Moc nhan)
    {
        // Returns null when the target has no transform or no Than renderer to copy.
        if (nhan == null || nhan.tf == null || nhan.Than == null) return null;
        var b = new BongNguoi { moc = nhan };
        foreach (var r in nhan.tf.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            // Records each renderer's own forceRenderingOff before hiding it, so TraBong can put
            // back exactly what was there. Inactive children are included as well.
            b.an.Add(new KeyValuePair<Renderer, bool>(r, r.forceRenderingOff));
            r.forceRenderingOff = true;
        }
        var o = new GameObject("BongNguoiHDV");
        o.transform.SetParent(transform, false);
        b.sr = o.AddComponent<SpriteRenderer>();
        b.sr.sharedMaterial = nhan.Than.sharedMaterial;
        b.h = Moi(null, false, 600f);
        b.h.rieng = o;
        b.h.ve = (x, k) => VeBong(b);
        b.h.xong = _ => TraBong(b);
        // Drawn once immediately, so the copy appears in the same frame the originals are hidden.
        VeBong(b);
        return b;
    }
    private static void VeBong(BongNguoi b)
    {
        var r = b.moc.Than;
        // If either renderer is gone, the holder's age is set to its life and nothing is drawn.
        if (r == null || b.sr == null) { if (b.h != null) b.h.age = b.h.life; return; }
        b.sr.sprite = r.sprite;
        b.sr.flipX = r.flipX;
        b.sr.flipY = r.flipY;
        b.sr.sortingLayerID = r.sortingLayerID;
        b.sr.sortingOrder = r.sortingOrder;
        Bounds bd = r.bounds;
        Vector3 c = r.transform.position;
        float day = bd.min.y;
        // Positive ep squashes and negative ep stretches: f = 0.6 gives height ×0.4 and width
        // ×1.27.
        float f = Mathf.Clamp(b.ep, -0.5f, 0.6f);
        // Khi co hẹp đáy, quy tâm theo CHÂN (điểm ép lên đất) chứ không theo
        // giữa hộp — nếu không bóng tự đẩy nhau ra theo hướng ngược chiều.
        Vector3 moXoay = new Vector3(c.x, day + (c.y - day) * (1f - f), c.z) + Px(b.lechPx, -b.nangPx);
        Vector3 tam = new Vector3(bd.center.x, day + (bd.center.y - day) * (1f - f), 0f) + Px(b.lechPx, -b.nangPx);
        Quaternion xoay = Quaternion.Euler(0f, 0f, b.xoayDo);
        // Rotating the offset from tam to the pivot by xoayDo swings the copy around tam. At zero
        // rotation it lands exactly on moXoay.
        Vector3 nhacK = moXoay - tam; nhacK.z = 0f;
        b.sr.transform.position = tam + xoay * nhacK;
        b.sr.transform.rotation = xoay;
        Vector3 ls = r.transform.lossyScale;
        b.sr.transform.localScale = new Vector3(ls.x * (1f + f * 0.45f), ls.y * (1f - f), 1f);
        Color c2 = r.color;
        // Multiplies by the copy's own fade, so b.alpha can dim the copy without touching the
        // source colour.
        c2.a *= Mathf.Clamp01(b.alpha);
        b.sr.color = c2;
    }
    private static void TraBong(BongNguoi b)
    {
        // The tra flag makes restoring run once, even when it is reached both directly and through
        // xong.
        if (b == null || b.tra) return;
        b.tra = true;
        // Renderers destroyed in the meantime are skipped; the rest get their recorded flag back.
        foreach (var p in b.an) if (p.Key != null) p.Key.forceRenderingOff = p.Value;
        if (b.h != null) b.h.age = b.h.life;
        if (b.sr != null) b.sr.enabled = false;
    }

    private void VmLocXoay(Moc nhan, BongNguoi b, System.Action ket)
    {
        float dx = 700f;        // về lúc đầu từ ngoài khung hình
        float to = 1f, mo = 1f;
        var vong = new Hat[18];
        for (int i = 0; i < 18; i++) vong[i] = Moi(AnhVong, false, THU_TU + 5, 2.7f);
        var pheu = Moi(AnhTron, false, THU_TU + 4, 2.7f);
        var dieu = Moi(null, false, 2.7f);
        Am("ui_whoosh", nhan.Chan, nhan);
        dieu.ve = (x, k) =>
        {
            float u = x.age;
            // The slide-in eases out from 700 to 0 over 1.1 s: at u = 0.55, 1 - 0.5² = 0.75, so dx
            // = 175.
            dx = u < 1.1f ? Mathf.Lerp(700f, 0f, 1f - Mathf.Pow(1f - u / 1.1f, 2f))
               : u < 1.9f ? 0f : 0f;
            // Size holds at 1 during the slide, grows 0.25 per second until 1.9 s (reaching 1.2),
            // then grows 1.2 per second.
            to = u < 1.1f ? 1f : u < 1.9f ? 1f + (u - 1.1f) * 0.25f : 1.2f + (u - 1.9f) * 1.2f;
            // Fades out over the 0.8 s after 1.9 s: u = 2.3 gives mo = 0.5.
            mo = u > 1.9f ? Mathf.Max(0f, 1f - (u - 1.9f) / 0.8f) : 1f;
            Dat2(pheu, Tren(nhan, dx, 115f * to), 160f * to, 260f * to, C("#c8d0da"), 0.45f * mo);
            for (int i = 0; i < 18; i++)
            {
                float f = i / 17f;
                // Rings are stacked up to 230·to high, and their radius grows quadratically from
                // 14 at the base to 84 at the top, so the funnel widens upward. The sway also
                // grows with height.
                float bk = (14f + f * f * 70f) * to;
                float lech = Mathf.Sin(t * 5f + f * 4f) * 14f * f * to;
                var mm = (i % 2 == 0) ? C("#aab6c4") : C("#f5f8fc");
                Dat2(vong[i], Tren(nhan, dx + lech, f * 230f * to), bk * 2f, bk * 0.56f, mm,
                    0.85f * mo, Mathf.Sin(t * 9f + i) * 6f);
            }
            // Almost every frame adds a piece of debris while the funnel is visible. Fewer are
            // added as mo drops.
            if (Random.value < 0.95f * mo)
            {
                float ang = R(0f, Mathf.PI * 2f), cao = R(0f, 200f) * to;
                var sai = Moi(AnhCham, false, THU_TU + 6, 0.7f);
                var mm = new[] { C("#7cc05a"), C("#c9a23a"), C("#e07a3a") }[Random.Range(0, 3)];
                sai.ve = (y, kk) =>
                {
                    // Debris orbits wider the higher it sits, from 20 at the base to 80 at 230.
                    // The vertical part of the orbit is flattened to 0.28 of the horizontal.
                    float quy = (20f + cao / 230f * 60f) * to, g = ang + t * 8f;
                    Dat2(y, Tren(nhan, dx + Mathf.Cos(g) * quy, cao - Mathf.Sin(g) * quy * 0.28f),
                        18f, 9f, mm, (1f - kk) * mo, t * 340f);
                };
            }
            // Dust rises at the base only while the funnel is still sliding in.
            if (u < 1.1f && Random.value < 0.5f) Khoi(Tren(nhan, dx, 0f), 1, new Color(0.86f, 0.8f, 0.67f, 0.7f), 0.6f, -20f);
        };
        // At 1.9 s, when the fade begins, the scatter, dizziness and wobble start on the target.
        Sau(1.9f, () =>
        {
            Chop(nhan.Nguc, 0.12f);
            for (int i = 0; i < 20; i++)
            {
                float ang = R(0f, Mathf.PI * 2f), suc = R(150f, 320f);
                var c = Moi(AnhCham, false, 1.2f);
                c.p = Tren(nhan, 0f, R(20f, 160f));
                c.v = Px(Mathf.Cos(ang) * suc, Mathf.Sin(ang) * suc * 0.6f - 60f);
                c.g = 1.5f * 2.05f;
                c.r = R(0f, 360f);
                var mm = new[] { C("#7cc05a"), C("#c9a23a"), C("#e07a3a") }[i % 3];
                c.ve = (y, _k) => Dat2(y, y.p, 14f, 7f, mm, 1f - _k, y.r + t * 400f);
            }
            b.alpha = 1f;
            VongChoang(nhan, b, 1.3f);
            ChuNay(L.T("Choáng quá~"), C("#e6f6ff"), C("#2a4a6e"), 28f, 1.1f,
                () => Tren(nhan, 110f, 150f));
            var dk = Moi(null, false, 1.3f);
            // Wobble decays linearly over its life: at k = 0.1 it is sin(π/2)·12.6·0.9 ≈ 11.3
            // degrees.
            dk.ve = (x, k) => b.xoayDo = Mathf.Sin(k * Mathf.PI * 5f) * 12.6f * (1f - k);
            // Resets the tilt before handing control back through ket.
            dk.xong = _ => { b.xoayDo = 0f; ket(); };
        });
    }

    private void Khoi(Vector3 o, int so, Color mau, float to = 1f, float lenPx = -20f)
    {
        for (int i = 0; i < so; i++)
        {
            float ang = R(0f, Mathf.PI * 2f), v = R(30f, 90f) * to;
            var h = Moi(AnhTron, false, R(0.5f, 0.9f));
            h.p = o;
            // Vertical speed is halved, which flattens the spread, and lenPx is added to it.
            h.v = Px(Mathf.Cos(ang) * v, Mathf.Sin(ang) * v * 0.5f + lenPx);
            h.keo = 3f;
            h.r = R(16f, 28f) * to;
            // Each puff grows from 0.6 to 1.4 times its radius as k runs 0→1, while alpha falls
            // from 0.75 to 0.
            h.ve = (x, k) => Dat(x, x.p, x.r * (0.6f + k * 0.8f) * 2f, mau, (1f - k) * 0.75f, 0f);
        }
    }

    private void SaoTung(Vector3 o, int so, Color mau, float v = 180f)
    {
        for (int i = 0; i < so; i++)
        {
            // Speeds range from 40% to 100% of v, so the stars fill a disc rather than a ring.
            float ang = R(0f, Mathf.PI * 2f), suc = R(0.4f, 1f) * v;
            var h = Moi(AnhSao, false, R(0.5f, 0.9f));
            h.p = o;
            h.v = Px(Mathf.Cos(ang) * suc, Mathf.Sin(ang) * suc);
            h.keo = 2.8f;
            h.r = R(0f, 360f);
            h.ve = (x, k) => Dat(x, x.p, 14f * (1f - k * 0.5f), mau, 1f - k, x.r + t * 290f);
        }
    }

    private void ChayTalnetixVien(HanhDongVui loai, Moc lam, Moc nhan)
    {
        // A value not listed here plays nothing.
        switch (loai)
        {
            case HanhDongVui.HoaNo: HoaNo(lam, nhan); break;
            case HanhDongVui.BongBongXaPhong: BongBongXaPhong(lam, nhan); break;
            case HanhDongVui.DenLong: DenLongUocNguyen(lam, nhan); break;
            case HanhDongVui.BanTayMeo: BanTayMeo(nhan); break;
            case HanhDongVui.CaVoiMay: CaVoiMay(nhan); break;
            case HanhDongVui.Pinata: Pinata(lam, nhan); break;
        }
    }

    private void HoaNo(Moc lam, Moc nhan)
    {
        var tui = AnhVV("tui_hat", 0.5f, 0.5f);
        Vector3 diemDen() => nhan.Chan + Px(0f, -160f);
        Bay(Tay(lam, nhan), diemDen, 0.75f, 160f, tui, k => RongVV(tui, 2.8f), Color.white, 7.5f, d =>
        {
            Am("explosion", d, nhan);
            Khoi(d, 16, C("#f1e2c2"), 1.7f, -20f);
            Moi(AnhVong, false, 0.32f).ve = (x, k) =>
                Dat(x, d, (14f + k * 120f) * 2f, C("#fff7dc"), 1f - k);
            ChuNay(L.T("Bụp!"), C("#fff3c4"), C("#6b3d12"), 34f, 0.8f,
                () => d + Px(50f, -36f));

            // Nine husk pieces with two alternating colours, each given an extra downward offset
            // on its initial vertical speed.
            for (int i = 0; i < 9; i++)
            {
                float ang = R(0f, Mathf.PI * 2f), v = R(90f, 200f);
                var la = Moi(AnhVuong, false, 1f);
                la.p = d;
                la.v = Px(Mathf.Cos(ang) * v, Mathf.Sin(ang) * v - 80f);
                la.g = 5f * 1.025f;
                la.r = R(0f, 360f);
                var mm = i % 2 == 0 ? C("#b98a4e") : C("#8e6332");
                la.ve = (y, k) => Dat2(y, y.p, 8f, 6f, mm, 1f - k, y.r + t * 500f);
            }
            Vector3 chan = nhan.Chan;
            var cho = new List<Vector2>();
            for (int i = 0; i < 17; i++)
            {
                // Seventeen spots spaced evenly around an ellipse with slight angle jitter, at a
                // radius of 75–185 across and 20–52 deep.
                float g = i / 17f * Mathf.PI * 2f + R(-0.12f, 0.12f);
                cho.Add(new Vector2(Mathf.Cos(g) * R(75f, 185f),
                    Mathf.Sin(g) * R(20f, 52f)));
            }
            // Sorted by an elliptical distance that weights y by 9, so spots close to the feet
            // come first. Combined with the per-index delay below, flowers sprout from the inside
            // out.
            cho.Sort((a, b) => (a.x * a.x + a.y * a.y * 9f).CompareTo(b.x * b.x + b.y * b.y * 9f));
            // A single end time shared by every flower makes them all wilt together 5 s after the
            // burst.
            float het = t + 5f;
            for (int i = 0; i < cho.Count; i++)
            {
                // Copies the loop index so each xong lambda keeps its own value.
                int k = i;
                Vector3 den = chan + Px(cho[i].x, cho[i].y);
                float loe = R(0.45f, 0.65f), cao = R(50f, 110f);
                var r = new[] { C("#7a4f24"), C("#c9873a"), C("#5d3a1a") }[i % 3];
                var h = Moi(AnhCham, false, loe);
                // Seeds move along a straight line with a sine bump of height cao that peaks
                // halfway.
                h.ve = (x, kk) => Dat(x, Vector3.Lerp(d, den, kk) + Vector3.up * (Mathf.Sin(Mathf.PI * kk) * cao * U), 6f, r);
                h.xong = _ =>
                {
                    Khoi(den, 2, new Color(0.6f, 0.45f, 0.25f, 0.7f), 0.5f, -20f);
                    // Delays run from 0.15 s for the first spot to 1.51 s for the seventeenth.
                    // Flower types cycle through indices 0–4.
                    CayHoa(nhan, den, 0.15f + k * 0.085f, k % 5, het);
                };
            }
            Sau(1.2f, () =>
            {
                Moi(AnhVong, false, 1.1f).ve = (x, k) =>
                    Dat2(x, nhan.Chan, 460f * (0.2f + k), 140f * (0.2f + k), C("#ffc3dc"), 1f - k);
                Moi(AnhTim, false, 1.4f).ve = (x, k) =>
                    Dat(x, nhan.Dau + Px(0f, -40f - k * 30f),
                        34f * (k < 0.2f ? k / 0.2f : 1f), C("#ff5c8a"), MoCuoi(k, 0.7f));
                Am("sparkle", nhan.Dau, nhan);
            });
            Sau(2.55f, () =>
            {
                for (int i = 0; i < 4; i++)
                {
                    // Uses spots 2, 6, 10 and 14 for the four butterflies.
                    var ci = cho[(i * 4 + 2) % cho.Count];
                    Buom(chan + Px(ci.x, ci.y - 40f), Px(R(-60f, 60f), -R(50f, 80f)), 2.6f, i);
                }
            });
        });
    }

    private void CayHoa(Moc nhan, Vector3 goc, float tre, int loaiHoa, float het)
    {
        var mam = AnhVV("mam", 0.5f, 0f);    // gốc ở chân ... neo dưới cùng
        var nu = AnhVV("nu", 0.5f, 0f);
        var hoa = AnhVV(TEN_HOA[loaiHoa], 0.5f, 0f);
        bool truoc = goc.y > nhan.Chan.y + 0.01f;
        // Lifetime covers the time left until het plus 0.7 s, which outlasts the 0.6 s wilt fade.
        var n = Moi(mam, false, truoc ? nhan.ThuTu - 1 : THU_TU, Mathf.Max(0.5f, het - t + 0.7f));
        float ph = R(0f, 6f);
        n.ve = (x, k) =>
        {
            float u = x.age - tre;
            // Stays transparent until its own delay tre has passed.
            if (u < 0f) { x.sr.color = Clear; return; }
            float tr = t - het;
            float thu = tr > 0f ? Mathf.Max(0f, 1f - tr / 0.6f) : 1f;
            float rung = Mathf.Sin(t * 2.4f + ph) * 4f;
            // co1 ensures the wilt puffs are emitted only on the first frame after het.
            if (tr > 0f && !x.co1) { x.co1 = true; for (int j = 0; j < 5; j++) Lap(goc + Px(R(-10f, 10f), -R(10f, 40f)), Px(0f, -R(30f, 70f)), 14f, 0.8f, Color.white, 0f); }
            if (u < 0.42f)
            {
                x.sr.sprite = mam;
                // Sprout stage lasts 0.42 s and pops in with the overshoot curve.
                Dat(x, goc, RongVV(mam, 2.1f) * Nay(u / 0.42f), Color.white, thu, rung);
            }
            else if (u < 0.95f)
            {
                float e = u - 0.42f;
                x.sr.sprite = nu;
                // For 0.12 s after switching to the bud, its size swells by up to 25% along a half
                // sine.
                Dat(x, goc, RongVV(nu, 2.1f) * (e < 0.12f ? 1f + 0.25f * Mathf.Sin(e / 0.12f * Mathf.PI) : 1f),
                    Color.white, thu, rung);
            }
            else
            {
                float e = u - 0.95f;
                // The sprite check makes the bloom burst happen on the first blooming frame only.
                if (x.sr.sprite != hoa)
                {
                    x.sr.sprite = hoa;
                    var mm = MAU_HOA[loaiHoa];
                    for (int j = 0; j < 7; j++)
                    {
                        // Angles lie in -π..0, so the sine term of each petal's initial velocity
                        // is never positive.
                        float ang = R(-Mathf.PI, 0f), v = R(40f, 110f);
                        var c = Moi(AnhCham, false, R(0.9f, 1.4f));
                        c.p = goc + Px(0f, -26f);
                        c.v = Px(Mathf.Cos(ang) * v, Mathf.Sin(ang) * v);
                        c.g = 0.615f;
                        c.keo = 1.6f;
                        c.ph = R(0f, 6f);
                        c.ve = (y, kk) => Dat2(y, y.p, 12f * Mathf.Abs(Mathf.Cos(t * 6f + y.ph)) + 2f, 7f, mm, 1f - kk, t * 230f + y.ph * 57f);
                    }
                    Moi(AnhTron, true, 0.35f).ve = (y, kk) => Dat(y, goc + Px(0f, -28f), 80f, new Color(1f, 0.98f, 0.86f), 0.8f * (1f - kk));
                }
                Dat(x, goc, RongVV(hoa, 2.1f) * (e < 0.32f ? Nay(e / 0.32f) : 1f), Color.white, thu, rung);
            }
        };
    }

    private void Buom(Vector3 o, Vector3 v, float song, int loai)
    {
        var tex = Resources.Load<Texture2D>("SuKienTet/buom_" + (1 + loai % 4));
        if (tex == null) return;
        tex.filterMode = FilterMode.Point;
        // The texture is read as a strip of square frames, each as wide as the image is tall:
        // 256×64 gives 4 frames.
        int khung_so = Mathf.Max(1, tex.width / Mathf.Max(1, tex.height));
        var khung = new Sprite[khung_so];
        for (int k = 0; k < khung_so; k++)
            khung[k] = Sprite.Create(tex, new Rect(k * tex.height, 0, tex.height, tex.height),
                new Vector2(0.5f, 0.5f), tex.height);
        var h = Moi(khung[0], false, song);
        h.p = o;
        h.v = v;
        h.ph = R(0f, 6f);
        h.ve = (x, k) =>
        {
            // Flaps at 14 frames per second, with a random offset so butterflies don't flap in
            // step.
            x.sr.sprite = khung[(int)(t * 14f + x.ph) % khung_so];
            x.sr.flipX = x.v.x < 0f;
            Dat(x, x.p + Px(Mathf.Sin(t * 3f + x.ph) * 14f, Mathf.Sin(t * 5f + x.ph) * 6f),
                32f, Color.white, MoCuoi(k, 0.75f));
        };
    }

    private void ChuNay(string s, Color mau, Color vien, float coPx, float song, System.Func<Vector3> viTri)
    {
        // Text rises 18 over its life. Scale starts at 0.5, peaks at 1.2 at k = 0.12, settles to
        // 1.0 by k = 0.22 and then holds.
        Chu(s, mau, vien, coPx, song, k => viTri() + Px(0f, -k * 18f), k => k < 0.12f ? 0.5f + k / 0.12f * 0.7f : k < 0.22f ? 1.2f - (k - 0.12f) * 2f : 1f);
    }
}
