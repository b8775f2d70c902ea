/*
 * Builds two weather effects, rain and a lightning strike, from short-lived particles whose
 * per-frame ve callbacks place and tint them, and generates every sprite they use from pixel
 * functions. Each sprite property fills its static field on first read, so a texture is built once
 * and then shared. Ve supersamples a colour function in a y-down pixel frame, while VeMem takes
 * one alpha sample per pixel over a [-1,1] square with y up. The circle, rounded-rectangle,
 * polygon and edge-distance tests feed both. Effects chain through callbacks: cloud callbacks
 * spawn raindrops, raindrops spawn ripples at the ground line, and the lightning body is handed to
 * Sau.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class HieuUngHanhDong : MonoBehaviour
{
    private void MayMua(Moc nhan)
    {
        Am("water", nhan.Dau, nhan);
        var may = Moi(AnhMay, false, 3006, 8f);
        var may2 = Moi(AnhMay, false, 3007, 8f);
        float tichMua = 0f;
        // may2 has no ve of its own; it is drawn from may's callback, so both clouds share one
        // centre and one fade value.
        may.ve = (h, k) =>
        {
            // Fades in over the first 6% of k and out over the last 8%: k=0.03 gives 0.5, and
            // k=0.96 gives 1-(0.04/0.08)=0.5.
            float a = k < 0.06f ? k / 0.06f : (k > 0.92f ? 1f - (k - 0.92f) / 0.08f : 1f);
            Vector3 c = nhan.Dau + Px(0f, -75f + Mathf.Sin(t*2)*3f);
            Dat(h, c, 112, C("#6b7385"), a, 0f);
            Dat(may2, c + Px(-4, -6), 140f * 2f / 3f, C("#8a92a3"), a * 0.9f, 0f);
            // Drop spawning stops here, but the clouds above are still drawn, so they finish their
            // fade.
            if (k >= 0.93f) return;
            // The accumulator carries fractional drops between frames, giving about 110 drops per
            // second at any frame rate: at deltaTime 0.016 it gains 1.76, spawns one drop and
            // keeps 0.76.
            tichMua += Time.deltaTime * 110f;
            while (tichMua >= 1f)
            {
                tichMua -= 1f;
                var hat = Moi(AnhVuong, false, 0.8f);
                hat.p = c + Px(R(-42f, 42f), 18f);
                hat.v = Px(0f, R(320f, 420f));
                hat.ve = (pb, kk) =>
                {
                    // The ground line is read from nhan.Chan on every frame rather than captured
                    // once.
                    float sanX = nhan.Chan.y + 2f * U;
                    // A drop counts as landed once its y is below the ground line; the ripple is
                    // placed at the drop's x but snapped to the ground y.
                    if (pb.p.y < sanX)
                    {
                        var van = Moi(AnhVong, false, 0.25f);
                        Vector3 viTri = new Vector3(pb.p.x, sanX, 0f);
                        van.ve = (vb, k2) =>
                        {
                            // Over its 0.25 life the ripple widens from 6 to 24 and from 3 to 9
                            // while alpha falls from 1 to 0.
                            Dat2(vb, viTri, 6f + k2 * 18f, 3f + k2 * 6f, C("#aac8ff"), 1f - k2, 0f);
                        };
                        // Setting age to life ends the drop's lifetime, and the return skips
                        // drawing it on this frame.
                        pb.age = pb.life;
                        return;
                    }
                    Dat2(pb, pb.p, 2f, 11f, C("#aac8ff", 0.8f), 1f, 0f);
                };
            }
        };
    }
    
    private void SetDanh(Moc nhan)
    {
        var may = Moi(AnhMay, false, 3006, 1.6f);
        var may2 = Moi(AnhMay, false, 3007, 1.6f);
        may.ve = (h, k) =>
        {
            // Fades in over the first quarter of k and out over the last: k=0.125 gives 0.5, and
            // k=0.875 gives 1-(0.125/0.25)=0.5.
            float a = k < 0.25f ? k / 0.25f : (k > 0.75f ? 1f - (k - 0.75f) / 0.25f : 1f);
            Vector3 c = nhan.Dau + Px(0f, -95f);
            Dat(h, c, 140f, C("#2c2f3a"), a, 0f);
            Dat(may2, c + Px(6, -7), 112f, C("#3d4150"), a, 0f);
        };
        // This block runs once, through Sau with 0.55, while the 1.6-life clouds are still
        // showing.
        Sau(0.55f, () =>
        {
            Vector3 dau = nhan.Dau;
            Am("thunder", dau, nhan);
            Chop(dau, 0.9f);
            Nhuom(nhan, new Color(0.06f, 0.05f, 0.04f), 0.85f, 3.2f);
            // The bolt path starts at y=-90 and climbs by random steps of 14 to 24 until y reaches
            // 10. Steps of 24 give 6 points (the fifth step lands on 30), and steps of 14 give 9.
            var diem = new List<Vector3>();
            float x = 0f, y = -90f;
            diem.Add(dau + Px(x, y));
            while (y < 10f)
            {
                y += R(14f, 24f);
                x += R(-16f, 16f);
                diem.Add(dau + Px(x, y));
            }
            // Two lines share the same points: a wide translucent blue glow and a thin white core.
            foreach (var rong in new (float, Color)[]{(14f, new Color(0.63f,0.78f,1f,0.55f)),(4f, Color.white)})
            {
                var go = new GameObject("SetHDV");
                // worldPositionStays is false, but the points are still world positions because
                // useWorldSpace is set below.
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = matCong;
                lr.positionCount = diem.Count;
                lr.SetPositions(diem.ToArray());
                lr.useWorldSpace = true;
                lr.widthMultiplier = rong.Item1 * U;
                lr.numCornerVertices = 2;
                lr.sortingOrder = 3010;
                // A particle with no sprite is used only to fade this line over 0.35. m is copied
                // per loop pass, so each line keeps its own colour.
                var hat = Moi((Sprite)null, false, 0.35f);
                hat.lr = lr;
                var m = rong.Item2;
                hat.ve = (h, k) =>
                {
                    var mau = m;
                    // Alpha is scaled from the original colour on each frame, not compounded, so
                    // the glow goes from 0.55 to 0 linearly.
                    mau.a *= 1f - k;
                    hat.lr.startColor = hat.lr.endColor = mau;
                };
            }
            // 14 smoke puffs start 0.2 apart, so the last one starts 2.6 after the strike.
            for (int j = 0; j < 14; j++)
                Sau(j * 0.2f, () =>
                {
                    var gio = Moi(AnhTron, false, 1.4f);
                    gio.p = nhan.Dau + Px(R(-20f, 20f), R(-5f, 25f));
                    gio.v = Px(0f, -R(30f, 50f));
                    gio.r = R(9f, 15f);
                    gio.ve = (h, k) =>
                    {
                        // The puff sways by sin(age*3)*6 and its size grows from 1.2r at k=0 to
                        // 3.2r at k=1. Alpha is sin(πk)*0.55, which is zero at both ends and peaks
                        // at k=0.5.
                        Dat(h, h.p + Px(Mathf.Sin(h.age * 3f) * 6f, 0f), h.r * 2f * (0.6f + k),
                            C("#777777"), Mathf.Sin(Mathf.PI * k) * 0.55f, 0f);
                    };
                });
            // 12 sparks burst from 20 above the head at random angles and speeds of 100 to 240.
            for (int j = 0; j < 12; j++)
            {
                float goc = R(0f, Mathf.PI * 2f), sao = R(100f, 240f);
                var mm = Moi(AnhVuong, true, 0.5f);
                mm.p = dau + Px(0f, 20f);
                mm.v = Px(Mathf.Cos(goc) * sao, Mathf.Sin(goc) * sao);
                mm.g = 4.1f;
                mm.ve = (h, k) => Dat(h, h.p, 4f, C("#fff096"), 1f - k, 0f);
            }
        });
    }
    
    // ===== Sprite procedural =====
    private static Sprite AnhCham => anhCham ??= Ve(64, 64, 0.5f, 0.5f, (x, y) => TrongTron(x, y, 32, 32, 31f) ? Color.white : Color.clear);
    /// <summary>
    /// Radial falloff (1-r)^1.5: 1 at the centre, about 0.354 at r=0.5, and 0 at the edge.
    /// </summary>
    private static Sprite AnhTron => anhTron ??= VeMem(64, 64, (x, y) => Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)), 1.5f));
    private static Sprite AnhVuong => anhVuong ??= Ve(8, 8, 0.5f, 0.5f, (x, y) => Color.white, 1);
    /// <summary>
    /// A ring peaking at radius 0.88 that falls to zero 0.1 on either side, at 0.78 and 0.98.
    /// </summary>
    private static Sprite AnhVong => anhVong ??= VeMem(128, 128, (x, y) => Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sqrt(x * x + y * y) - 0.88f) / 0.1f));
    /// <summary>
    /// Two crossed bars of half-width 0.16, each fading along its length, plus a centre glow that
    /// reaches zero at radius 0.4. The sum can pass 1; VeMem clamps it.
    /// </summary>
    private static Sprite AnhLap => anhLap ??= VeMem(64, 64, (x, y) => Mathf.Max(
            Mathf.Clamp01(1f - Mathf.Abs(x) / 0.16f) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(y)), 1.5f),
            Mathf.Clamp01(1f - Mathf.Abs(y) / 0.16f) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(x)), 1.5f))
        + 0.6f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y) * 2.5f), 2f));   // lấp lánh
    /// <summary>
    /// Ellipse centred at (16,9) with radii 15 and 8.
    /// </summary>
    private static Sprite AnhCanh => anhCanh ??= Ve(32, 18, 0.5f, 0.5f, (x, y) =>
    {
        float px = (x - 16f) / 15f, py = (y - 9f) / 8f;
        return px * px + py * py <= 1f ? Color.white : Color.clear;   // ngoài elip: trong suốt
    });
    private static Sprite AnhVet => anhVet ??= VeMem(128, 16, (x, y) =>
    {
        // The pivot x of 0.94 below matches the tip spot at t=0.94, so the sprite hangs from its
        // outer end.
        float t = (x + 1f) / 2f;                       // 0 = đáy, 1 = mép ngoài
        float doc = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(y)), 1.6f);
        float vet = Mathf.Pow(t, 1.8f) * doc;          // vệt dài phần thân
        // Scaling the x distance by 8 makes the tip spot short along the streak but as tall as the
        // whole strip.
        float moi = Mathf.Clamp01(1f - Mathf.Sqrt((t - 0.94f) * 8f  * (t - 0.94f) * 8f + y * y));
        return Mathf.Max(vet, moi);                    // vệt + đầu mép rõ
    }, 0.94f);   // pivot ở mép ngoài
    private static Sprite AnhCot => anhCot ??= VeMem(64, 256, (x, y) =>
    {
        float t = (y + 1f) / 2f;                      // 0 đáy, 1 ngọn
        float ban = Mathf.Lerp(1f, 0.61f, t);         // thuôn lên phía ngọn
        // The half-width narrows from 1 at the base to 0.61 at the top, with a soft edge 0.18
        // wide, and alpha drops to 0 at the top. At t=0.5 the half-width is 0.805.
        return Mathf.Clamp01((ban - Mathf.Abs(x)) / 0.18f) * Mathf.Lerp(1f, 0f, t);
    }, 0.5f, 0f);
    private static Sprite AnhTim => anhTim ??= Ve(64, 60, 0.5f, 0.5f, (x, y) =>
    {
        // Heart curve (x²+y²-1)³-x²y³≤0 in normalised coordinates. py is negated because Ve's y
        // runs downward, which keeps the lobes at the top.
        float px = (x - 32f) / 28f, py = -(y - 31f) / 28f, f = px * px + py * py - 1f;
        if (f * f * f - px * px * py * py * py > 0f) return Clear;
        float nu = x - 20f, ro = y - 17f;
        return nu * nu * 0.6f + ro * ro * 1.4f < 30f ? Color.white : Xam(0.9f);
    });
    /// <summary>
    /// Star centred at (32,33) with outer radius 30 and inner radius 30*0.45=13.5.
    /// </summary>
    private static Sprite AnhSao => anhSao ??= Ve(64, 64, 0.5f, 0.5f, (x, y) => TrongDaGiac(x, y, SaoNamCanh(32, 33, 30, 0.45f)) ? Color.white : Clear);
    private static Sprite AnhBong => anhBong ??= Ve(72, 96, 0.5f, 0.54f, (x, y) =>
    {
        float c = (x - 36) / 34f, d = (y - 44) / 43f;
        if (c * c + d * d <= 1f)
        {
            float nh = x - 26, nh2 = y - 28;
            float tron = Mathf.Clamp01(1f - Mathf.Sqrt(nh * nh + nh2 * nh2) / 14f);
            return Color.Lerp(Xam(0.88f), Color.white, tron);
        }
        // A small triangle below the ellipse, spanning y 84 to 95, forms the knot.
        if (TrongDaGiac(x, y, new Vector2[] { new Vector2(30, 95), new Vector2(42, 95), new Vector2(36, 84) })) return Xam(0.88f);
        return Clear;
    });
    private static Sprite AnhDay => anhDay ??= Ve(16, 96, 0.5f, 0.5f, (x, y) =>
    {
        // One full sine period over the 96-pixel height with amplitude 3; the stroke is 2.4 pixels
        // wide.
        float x0 = 8f + Mathf.Sin(y / 96f * Mathf.PI * 2f) * 3f;   // dây lượn sóng
        return Mathf.Abs(x - x0) < 1.2f ? Color.white : Clear;
    });
    
    // ===== Khung kỹ năng =====
    private static Sprite AnhLike => anhLike ??= Ve(96, 96, 0.5f, 0.5f, (x, y) =>
    {
        float dx = x - 48f, dy = y - 48f;
        float r = Mathf.Sqrt(dx * dx + dy * dy);
        // Everything beyond radius 47 is clear: the disc is blue up to 41, with a white rim from
        // 41 to 47.
        if (r > 47f) return Clear;
        // ngón cái
        float u = dx / 2f, v = dy / 2f;
        // The thumb is tested in half-scale coordinates. && binds tighter than ||, so the
        // rectangle and NGON_CAI are separate alternatives.
        if (u >= -11f && u <= -5f && v >= -2f && v <= 12f || TrongDaGiac(u, v, NGON_CAI)) return Color.white;
        return r <= 41f ? C("#2f7cf6") : Color.white;
    });
    private static Sprite AnhCaChua => anhCaChua ??= Ve(64, 64, 0.5f, 0.5f, (x, y) =>
    {
        // The calyx is tested before the fruit body, so it is drawn over it.
        if (TrongDaGiac(x, y, SaoNamCanh(32, 14, 13, 0.4f))) return C("#3e9a2c");
        if (Mathf.Abs(x - 32) < 2f && y < 8 && y > 1) return C("#2f7a22");   // cuống
        float px = (x - 32f) / 28f, py = (y - 35f) / 25f;
        if (px * px + py * py > 1f) return Clear;
        float nh = x - 22, nh2 = y - 26;
        return Color.Lerp(C("#d8261a"), C("#ff8a6a"), Mathf.Clamp01(1f - Mathf.Sqrt(nh * nh + nh2 * nh2) / 22f));
    });
    private static Sprite AnhTrung => anhTrung ??= Ve(48, 60, 0.5f, 0.5f, (x, y) =>
    {
        float px = (x - 24f) / 19f, py = (y - 30f) / 25f;
        if (px * px + py * py > 1f) return Clear;
        float nh = x - 17, nh2 = y - 19;
        return Color.Lerp(C("#e9dcc4"), Color.white, Mathf.Clamp01(1f - Mathf.Sqrt(nh * nh + nh2 * nh2) / 26f));
    });
    private static Sprite AnhManh => anhManh ??= Ve(16, 16, 0.5f, 0.5f, (x, y) =>
        TrongDaGiac(x, y, new[] { new Vector2(1, 13), new Vector2(8, 1), new Vector2(15, 13) }) ? Color.white : Clear);
    private static Sprite AnhBanh => anhBanh ??= Ve(96, 80, 0.5f, 0.5f, (x, y) =>
    {
        // Halving maps the 96x80 texture onto a 48x40 frame. Tests run in priority order, so
        // earlier parts cover later ones.
        float u = (x - 48f) / 2f, v = (y - 50f) / 2f;                    // hệ khung 48x40
        if (TrongTron(u, v, 0, -15, 4.5f)) return C("#e01e3c");          // cherry
        // Five cream blobs, at q = -14, -7, 0, 7 and 14.
        for (int q = -14; q <= 14; q += 7) if (TrongTron(u, v, q, -9, 4f)) return Color.white;   // kem
        if (TrongChuNhatBo(u, v, -19, -10, 38, 11, 6f)) return C("#ffd6e4");    // lớp kem trên
        if (TrongChuNhatBo(u, v, -18, -2, 36, 14, 3f)) return C("#9b5a2e");     // đế bánh
        return Clear;
    });
    /// <summary>
    /// Pivot 0.3214286 is (112-76)/112: Ve's y runs downward, so row 76 from the top is 36 from the
    /// bottom, which puts the pivot at the frame origin.
    /// </summary>
    private static Sprite AnhXo => anhXo ??= Ve(96, 112, 0.5f, 0.3214286f, (x, y) =>
    {
        float u = (x - 48f) / 2f, v = (y - 76f) / 2f;     // hệ khung 48x56, gốc ngang cán
        float nh = Mathf.Sqrt(u * u + (v + 16f) * (v + 16f));
        // The handle is only drawn where v<-16, above the rim, as an arc of radius 20 around the
        // rim centre.
        if (v < -16f && Mathf.Abs(nh - 20f) < 1.2f) return C("#5b3315");   // cán xô
        float px = u / 17f, py = (v + 16f) / 4f;
        if (px * px + py * py <= 1f) return C("#62c6ff");  // nước trong xô
        if (v >= -16f && v <= 16f)
        {
            // The bucket's half-width tapers from 17 at the rim to 13 at v=16.
            float c = Mathf.Lerp(17, 13, (v + 16f) / 32f);
            if (Mathf.Abs(u) <= c)
            {
                // Two dark bands, at v -8 to -5 and 6 to 9.
                if (!(v >= -8 && v <= -5) && !(v >= 6 && v <= 9)) return C("#8a5326");   // thân xô
                return C("#5b3315");   // đai xô
            }
        }
        return Clear;
    });
    private static Sprite AnhMay => anhMay ??= Ve(224, 144, 0.5f, 0.5f, (x, y) =>
    {
        float cu = (x - 112f) / 2f, cv = (y - 72f) / 2f;     // toạ độ trong hệ khung 224x144
        float b = 24f;
        // The cloud outline is the union of five overlapping circles sized from b=24.
        bool phu = TrongTron(cu, cv, -1.3f * b, 0.25f * b, 0.9f * b) || TrongTron(cu, cv, 0, -0.15f * b, 1.15f * b)
                   || TrongTron(cu, cv, 1.3f * b, 0.2f * b, 0.9f * b) || TrongTron(cu, cv, -0.6f * b, 0.45f * b, b)
                   || TrongTron(cu, cv, 0.6f * b, 0.45f * b, b);
        // Shading goes from 1 at cv≤-30 (the top, since y runs downward) to 0.82 at cv≥35.
        return phu ? Xam(Mathf.Lerp(1f, 0.82f, Mathf.Clamp01((cv + 30f) / 65f))) : Clear;
    });
    /// <summary>
    /// Pivot 0.4166667 is (96-56)/96, the frame origin after Ve's downward y.
    /// </summary>
    private static Sprite AnhVuongMien => anhVuongMien ??= Ve(128, 96, 0.5f, 0.4166667f, (x, y) =>
    {
        float u = (x - 64f) / 2f, v = (y - 56f) / 2f;
        if (TrongTron(u, v, -24, -14, 2.6f) || TrongTron(u, v, 0, -20, 2.6f) || TrongTron(u, v, 24, -14, 2.6f)) return C("#fff7c2"); // đầu nhọn
        if (TrongTron(u, v, 0, 1, 3.6f)) return C("#e8344e");  // ngọc giữa
        if (TrongTron(u, v, -12, 3, 2.6f) || TrongTron(u, v, 12, 3, 2.6f)) return C("#3db4ff");       // ngọc sườn
        bool trong = TrongDaGiac(u, v, VUONG_MIEN);
        // A distance below 1 gives an outline both inside and outside the edge, in half-scale
        // units, so about 2 pixels.
        float vien = KhoangCachDaGiac(u, v, VUONG_MIEN);
        if (trong || vien < 1f)
        {
            if (vien < 1f) return C("#8a5208");   // viền đậm
            // g runs from 0 at v=-20 to 1 at v=8, blended in two halves through the middle colour.
            float g = Mathf.InverseLerp(-20, 8, v);   // vàng nhạt (trên) → cam (dưới)
            return g < 0.5f ? Color.Lerp(C("#fff3a0"), C("#ffc93c"), g * 2) : Color.Lerp(C("#ffc93c"), C("#d48b12"), (g - 0.5f) * 2);
        }
        return Clear;
    });
    private static Sprite AnhRuoi => anhRuoi ??= Ve(40, 32, 0.5f, 0.5f, (x, y) =>
    {

        float u = (x - 20f) / 2f, v = (y - 18f) / 2f;
        // The body is tested first, so it covers the wings, which sit at (±3,-3), above it.
        if ((u / 3.2f) * (u / 3.2f) + (v / 2.6f) * (v / 2.6f) <= 1f) return C("#1b1b1b");   // thân
        if ((u + 3) / 3.5f * ((u + 3) / 3.5f) + (v + 3) / 2f * ((v + 3) / 2f) <= 1f
            || (u - 3) / 3.5f * ((u - 3) / 3.5f) + (v + 3) / 2f * ((v + 3) / 2f) <= 1f) return C("#dcf0ff", 0.75f); // cánh
        return Clear;
    });
    private static Sprite AnhBom => anhBom ??= Ve(48, 56, 0.5f, 0.45f, (x, y) =>
    {
        // The stem rectangle is tested before the body circle of radius 18 at (24,36). The lighter
        // circle inside the body forms the dent.
        if (x >= 20 && x <= 28 && y >= 4 && y <= 16) return C("#9acd32");            // cuống
        if (!TrongTron(x, y, 24, 36, 18)) return Clear;
        return TrongTron(x, y, 18, 30, 6) ? C("#6f9446") : C("#4b6b2e");             // thân + lõm
    });
    
    /// <summary>
    /// Pivot 0.453125 is (128-70)/128, the frame origin after Ve's downward y.
    /// </summary>
    private static Sprite AnhKem => anhKem ??= Ve(128, 128, 0.5f, 0.453125f, (x, y) =>
    {
        float u = (x - 64f) / 2f, v = (y - 70f) / 2f;                 // hệ khung 64x64, gốc cụm bóng
        if (TrongTron(u, v, 3, -13, 4.5f)) return C("#e01e3c");      // cherry
        float qu = (u - 3) / 10f, qv = (v + 4) / 6f;
        if (qu * qu + qv * qv <= 1f) return C("#ffd6e4");            // lớp màu tươi (bóng trên)
        if (TrongDaGiac(u, v, KEM)) return C("#fffaf3");             // cụm kem chính
        return Clear;
    });

    // rìa cụm kem: đa giác 14 đỉnh lượn sóng
    private static Vector2[] TaoKem()
    {
        // Vertex radius is 24+5·sin(q*2.7), between 19 and 29, with y squashed to 0.9; q=0 gives
        // (24,0).
        var d = new Vector2[14];
        for (int q = 0; q < 14; q++)
        {
            float goc = q / 14f * Mathf.PI * 2f, nhieu = 24f + Mathf.Sin(q * 2.7f) * 5f;
            d[q] = new Vector2(Mathf.Cos(goc) * nhieu, Mathf.Sin(goc) * nhieu * 0.9f);
        }
        return d;
    }
    private static Color Xam(float v) => new Color(v, v, v);
    // ===== Tiện tóan vẽ ảnh =====
    private static bool TrongTron(float x, float y, float cx, float cy, float r)
    {
        float a = x - cx, b = y - cy;
        // The boundary counts as inside.
        return a * a + b * b <= r * r;
    }

    // hình chữ nhật có đỉnh bo tròn (x0,y0 = góc trên trái)
    private static bool TrongChuNhatBo(float x, float y, float x0, float y0, float w, float h, float bo)
    {
        // Anything outside the full bounding box is rejected before the corner test.
        if (x < x0 || x > x0 + w || y < y0 || y > y0 + h) return false;
        // Clamping to the rectangle shrunk by bo leaves inner points unchanged (distance 0). The
        // corner (x0,y0) maps to (x0+bo,y0+bo), at distance bo√2, so it is outside.
        float vX = Mathf.Clamp(x, x0 + bo, x0 + w - bo), vY = Mathf.Clamp(y, y0 + bo, y0 + h - bo);
        return TrongTron(x, y, vX, vY, bo);
    }
    private static Vector2[] SaoNamCanh(float cx, float cy, float r, float trong)
    {
        var diem = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Ten vertices at 36° steps starting at -90°, with odd indices at the inner radius. In
            // Ve's y-down frame the first vertex is the top point.
            float goc = i * Mathf.PI / 5f - Mathf.PI / 2f;
            float bk = i % 2 == 1 ? r * trong : r;
            diem[i] = new Vector2(cx + Mathf.Cos(goc) * bk, cy + Mathf.Sin(goc) * bk);
        }
        return diem;
    }
    private static bool TrongDaGiac(float x, float y, Vector2[] d)
    {
        bool trong = false;
        // Even-odd crossing test. j trails i starting from the last vertex, so the closing edge is
        // included. The straddle check runs first, so the division only happens when d[j].y
        // differs from d[i].y.
        for (int i = 0, j = d.Length - 1; i < d.Length; j = i++)
            if (d[i].y > y != d[j].y > y && x < (d[j].x - d[i].x) * (y - d[i].y) / (d[j].y - d[i].y) + d[i].x) trong = !trong;
        return trong;
    }
    private static float KhoangCachDaGiac(float x, float y, Vector2[] d)
    {
        float nn = float.MaxValue;
        Vector2 p = new Vector2(x, y);
        for (int i = 0, j = d.Length - 1; i < d.Length; j = i++)
        {
            Vector2 P = d[j], B = d[i] - P;
            // The projection parameter is clamped to the segment. Max guards zero-length edges,
            // and an empty array returns float.MaxValue.
            float ph = Mathf.Clamp01(Vector2.Dot(p - P, B) / Mathf.Max(0.0001f, B.sqrMagnitude));
            nn = Mathf.Min(nn, Vector2.Distance(p, P + B * ph));
        }
        return nn;
    }
    
    // vẽ ảnh: khử bậc thang bằng lưới con
    private static Sprite Ve(int w, int h, float pivotX, float pivotY, System.Func<float, float, Color> f, int ss = 3)
    {
        var s = new Texture2D(w, h, TextureFormat.RGBA32, false);
        s.wrapMode = TextureWrapMode.Clamp;
        s.filterMode = FilterMode.Bilinear;
        var a = s;
        var mau = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float r = 0, g = 0, b = 0, phu = 0;
                for (int j = 0; j < ss; j++)
                    for (int i = 0; i < ss; i++)
                    {
                        // Samples sit at sub-pixel centres. y is flipped so that f sees y=0 on the
                        // top row, while texture row 0 is the bottom.
                        float px = x + (i + 0.5f) / ss, py = h - 1 - y + (j + 0.5f) / ss;
                        Color c = f(px, py);
                        // Colour is weighted by alpha, and alpha becomes the average coverage. One
                        // opaque white sample out of 9 gives alpha 1/9 with full white colour.
                        r += c.r * c.a; g += c.g * c.a; b += c.b * c.a; phu += c.a;
                    }
                var n = ss*ss;
                // Pixels with no coverage become white at zero alpha.
                Color toi = phu > 0.0001f ? new Color(r / phu, g / phu, b / phu, phu / n) : new Color(1f, 1f, 1f, 0f);
                mau[y * w + x] = toi;
            }
        }
        a.SetPixels32(mau);
        // Uploads without mipmaps and marks the texture no longer readable, freeing its CPU copy.
        a.Apply(false, true);
        // pixelsPerUnit equals w, so every sprite is one unit wide.
        return Sprite.Create(a, new Rect(0, 0, w, h), new Vector2(pivotX, pivotY), w);
    }
    // vẽ mềm (1 mẫu/điểm, trắng-alpha) cho ảnh LƯỚT: tròn, vòng, ánh sao, nét nhấn
    private static Sprite VeMem(int w, int h, System.Func<float, float, float> alpha, float pivotX = 0.5f, float pivotY = 0.5f)
    {
        var s = new Texture2D(w, h, TextureFormat.RGBA32, false);
        s.wrapMode = TextureWrapMode.Clamp;
        s.filterMode = FilterMode.Bilinear;
        var a = s;
        var mau = new Color32[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Pixel centres map to [-1,1] with y up, unlike Ve: for x=0 on a 64-wide texture,
                // u is 0.5/64*2-1≈-0.984.
                float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / h * 2f - 1f;
                // Alpha is clamped before scaling, so summed shapes such as AnhLap saturate at
                // 255.
                mau[y * w + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(u, v)) * 255f));
            }
        a.SetPixels32(mau);
        a.Apply(false, true);
        return Sprite.Create(a, new Rect(0, 0, w, h), new Vector2(pivotX, pivotY), w);
    }
}
