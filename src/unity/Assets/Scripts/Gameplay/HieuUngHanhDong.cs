/*
 * Plays scripted arrival effects that bring a character (its state held in b) to the marker nhan:
 * hot-air balloon, flying saucer, rainbow slide, beanstalk, balloon bunch and gift box. Each Vm
 * method spawns effect objects with Moi and draws them every frame through their ve callbacks,
 * keyed on x.age. It schedules later phases with Sau at fixed times. The character is moved only
 * by writing b.lechPx, b.nangPx, b.alpha and b.xoayDo, and the last phase of each Vm method calls
 * ket, mostly through DapDat. Locals captured by the closures (len, dx, viTri, moNap, vo, vt, vy,
 * cao) carry state between the callbacks of one effect.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public partial class HieuUngHanhDong : MonoBehaviour
{
    /// <summary>
    /// Balloon timeline by age: it eases down from 520 px above the marker to -4 until 1.7 s, holds
    /// with one small bounce until 2.7 s, then rises faster and faster while drifting right. The
    /// full sprite is drawn one order behind the character and its bottom 16% slice one order in
    /// front.
    /// </summary>
    void VmKhinhKhiCau(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite anh = AnhVV("khinh_khi_cau", .5f, 0f);
        Sprite hg = AnhVVCat("khinh_khi_cau", 0f, .16f, 0f);
        float w = RongVV(anh, 3.2f), H = CaoVV(anh, 3.2f);
        // len is the balloon's lift and dx its sideways offset in pixels; the draw callback
        // rewrites both every frame and the rider copies them.
        int ln = nhan.ThuTu; float len = 520f, dx = 90f;

        var bong = Moi(anh, false, ln - 1, 4.4f);
        var day = Moi(hg, false, ln + 1, 4.4f);
        b.alpha = 1f;

        bong.ve = (x, k) =>
        {
            // The ±10 px sway runs only during the descent; later phases reset dx to 90 or add
            // their own drift.
            float a = x.age; dx = 90f + Mathf.Sin(t * 1.5f) * (a < 1.7f ? 10f : 0f);
            Vector3 neo; float xoay;
            // Ease-out example: at a = 0.85, 1 - 0.5^2.2 ≈ 0.78, so len ≈ 520 - 524 × 0.78 ≈ 110
            // px. The second branch adds a single 6 px sine bump between 1.7 and 1.9 s. The third
            // branch at L = 0.5 gives len = -4 + 32.5 + 20 = 48.5 and dx = 112.5.
            if (a < 1.7f) len = Mathf.Lerp(520f, -4f, 1f - Mathf.Pow(1f - a / 1.7f, 2.2f));
            else if (a < 2.7f) len = -4f + (a < 1.9f ? Mathf.Sin((a - 1.7f) / .2f * Mathf.PI) * 6f : 0f);
            else { float L = a - 2.7f; len = -4f + L * L * 130f + L * 40f; dx = 90f + L * L * 90f; }
            neo = Tren(nhan, dx, len); xoay = Mathf.Sin(t * 1.5f) * 1.7f;
            // Both parts get the same anchor, width and rotation so the front slice stays aligned
            // with the full sprite.
            Dat(x, neo, w, Color.white, 1f, xoay); Dat(day, neo, w, Color.white, 1f, xoay);
            // Until 2.15 s the character is pinned 4 px left of the balloon's offset and 10 px
            // above its lift; after that the jump-off tween owns these fields.
            if (a < 2.15f) { b.lechPx = dx - 4f; b.nangPx = len + 4f + 6f; } // person ACTUALLY rides the basket
            // co1 makes the landing dust fire once, on the first frame at or past 1.7 s.
            if (a >= 1.7f && !x.co1) { x.co1 = true; Khoi(Tren(nhan, 90f, 0), 8, C("#f0e1be"), .8f); }
        };
        // jump-off
        Sau(2.15f, () =>
        {
            // The start values are captured when the jump begins, so the tween starts exactly
            // where the basket left the character.
            float lech0 = b.lechPx, nang0 = b.nangPx;
            var he = Moi(null, false, .6f);
            // The character lerps back to the marker while the sine adds an arc that peaks 70 px
            // up at mid-jump.
            he.ve = (x, k) => { b.lechPx = Mathf.Lerp(lech0, 0f, k); b.nangPx = Mathf.Lerp(nang0, 0f, k) + Mathf.Sin(Mathf.PI * k) * 70f; };
            he.xong = _ => { b.lechPx = 0f; Khoi(nhan.Chan, 6, C("#f0e1be"), .6f); DapDat(b, .25f, .3f, ket); };
        });
        // The label position is fixed relative to the marker; it does not follow the balloon's
        // len.
        Sau(2.75f, () => ChuNay(L.T("Tạm biệt!"), C("#fff1c9"), C("#5b3416"), 28f, 1.2f, () => Tren(nhan, 130f, H * .95f)));
    }

    /// <summary>
    /// A 64×128 beam texture is generated on first use and cached in anhTiaUFO. Its alpha is a band
    /// whose half-width goes from .3 to 1 as tt goes from 0 to 1, with edges softened over .12 and
    /// strength falling from .6 to .2. Example: at tt = 0 and x = 0, clamp(.3 / .12) = 1, so alpha
    /// is .6.
    /// </summary>
    static Sprite AnhTiaUFO
    {
        get
        {
            return anhTiaUFO ?? (anhTiaUFO = VeMem(64, 128, (x, y) =>
            {
                float tt = (1f - y) / 2f;
                return Mathf.Clamp01((Mathf.Lerp(.3f, 1f, tt) - Mathf.Abs(x)) / .12f) * Mathf.Lerp(.6f, .2f, tt);
            }, .5f, 1f));
        }
    }
    /// <summary>
    /// The saucer eases in from 720 px left over .9 s, hovers with a small wobble until 2.55 s,
    /// then accelerates off up and to the right. viTri keeps its latest position so the beam
    /// callback can hang from it.
    /// </summary>
    void VmDiaBay(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite dia = AnhVV("dia_bay", .5f, .5f);
        float w = RongVV(dia, 3f); var viTri = Vector3.zero;
        var d1 = Moi(dia, false, 3006, 3.6f);
        Am("teleport", nhan.Chan, nhan);
        d1.ve = (x, k) =>
        {
            float a = x.age; Vector3 dich;
            if (a < .9f) { float u = Em(a / .9f); dich = Tren(nhan, Mathf.Lerp(-720, 0, u), Mathf.Lerp(530, 280, u)); }
            else if (a < 2.55f) dich = Tren(nhan, Mathf.Sin(t * 3f) * 6f, 280 + Mathf.Sin(t * 4f) * 5f);
            else { float L = a - 2.55f; dich = Tren(nhan, L * L * 1400f, 280 + L * L * 700f); }
            viTri = dich; Dat(x, dich, w, Color.white, 1f, Mathf.Sin(t * 4f) * 3f);
        };
        // The beam (order 3004) sits under the saucer (3006); the ground glow sits one order
        // behind the character.
        var tia = Moi(AnhTiaUFO, true, 3004, 2.65f);
        var san = Moi(AnhTron, true, nhan.ThuTu - 1, 2.65f);
        tia.ve = (x, k) =>
        {
            // Beam and glow stay fully transparent until .95 s after the effect starts.
            float a = x.age - .95f; if (a < 0) { tia.sr.color = Clear; san.sr.color = Clear; return; }
            // m fades in over .2 s, holds, then fades out over .3 s from a = 1.35. Example: a =
            // 1.5 gives m = .5. n stretches the beam to full length over the first .25 s.
            float m = a < .2f ? a / .2f : a > 1.35f ? Mathf.Max(0, 1 - (a - 1.35f) / .3f) : 1f, n = Mathf.Min(1f, a / .25f);
            // The beam starts 24 px off the saucer's centre (Px with positive y is the downward
            // direction in its other uses here).
            Vector3 dia_y = viTri + Px(0, 24);
            // The length is the vertical gap from the beam top to the marker's feet, scaled by n,
            // so the beam reaches the ground once n = 1.
            float dai = (dia_y.y - nhan.Chan.y) / U * n;
            Dat2(tia, dia_y, 150, dai, new Color(.63f, 1f, .86f), .9f * m, 0);
            Dat2(san, nhan.Chan, 150, 34, new Color(.7f, 1f, .9f), .5f * m, 0);
            // Sparkles spawn with probability .5 × m per frame, so they thin out as the beam
            // fades.
            if (UnityEngine.Random.value < .5f * m) Lap(Tren(nhan, R(-50, 50), R(0, 40)), Px(0, -R(60, 120)), 12, .8f, Color.white);
        };
        // At 1.25 s the character fades in over 1 s with falling sparkles, then does an 8 px hop
        // before ket.
        Sau(1.25f, () =>
        {
            var he = Moi(null, false, 1f);
            he.ve = (x, k) => { b.alpha = k; if (UnityEngine.Random.value < .6f) Lap(Tren(nhan, R(-36, 36), 120 * (1f - k)), Px(0, -R(10, 40)), 10, .5f, Color.white); };
            he.xong = _ => { b.alpha = 1f; var td = Moi(null, false, .3f); td.ve = (x, k) => b.nangPx = Mathf.Sin(Mathf.PI * k) * 8f; td.xong = __ => ket(); };
        });
        Sau(2.6f, () => ChuNay(L.T("Vèo!"), C("#e6fff6"), C("#1f5a4a"), 34f, .9f, () => Tren(nhan, 160, 340)));
    }

    /// <summary>
    /// Six LineRenderer bands trace a quadratic Bézier from (-560, 430) through (-150, 450) to (0,
    /// 16) relative to the marker. They draw in over .75 s and erase from the start between 2.2 and
    /// 3.0 s, while the character slides down from .8 s.
    /// </summary>
    void VmCauVong(Moc nhan, BongNguoi b, Action ket)
    {
        var tren = new Vector2(-560, 430); var giua = new Vector2(-150, 450); var den = new Vector2(0, 16);
        // The standard quadratic Bézier; at u = 0.5 it gives .25·tren + .5·giua + .25·den = (-215,
        // 336.5).
        Func<float, Vector2> bz = u => (1 - u) * (1 - u) * tren + 2 * (1 - u) * u * giua + u * u * den;
        var go = new GameObject("CauVongHDV"); go.transform.SetParent(transform, false);
        var lr = new LineRenderer[6];
        for (int i = 0; i < 6; i++)
        {
            var goc = new GameObject("dai" + i); goc.transform.SetParent(go.transform, false);
            lr[i] = goc.AddComponent<LineRenderer>();
            lr[i].sharedMaterial = matDuong; lr[i].useWorldSpace = true;
            lr[i].widthMultiplier = .082f; lr[i].numCapVertices = 2; lr[i].sortingOrder = nhan.ThuTu - 1;
            Color mau = C(MAU_CV[i]); mau.a = .92f; lr[i].startColor = lr[i].endColor = mau;
        }
        var dung = Moi(null, false, 3.2f); dung.rieng = go;
        dung.ve = (x, k) =>
        {
            float a = x.age; float pha_ve = a < .75f ? Em(a / .75f) : 1f;
            // tu is the first visible sample (0 to 40) and den2 the last, so the visible arc is
            // samples tu..den2 of 41.
            int tu = Mathf.FloorToInt((a > 2.2f ? Mathf.Min(1f, (a - 2.2f) / .8f) : 0) * 40);
            int den2 = Mathf.FloorToInt(pha_ve * 40);
            for (int i = 0; i < 6; i++)
            {
                // Each band is offset along the curve normal in 8 px steps: band 0 at -20 px, band
                // 5 at +20 px.
                float lech = (i - 2.5f) * 8; var pts = new List<Vector3>();
                for (int j = tu; j <= den2; j++)
                {
                    float u2 = j / 40f; Vector2 p = bz(u2), p2 = bz(Mathf.Min(1f, u2 + .01f));
                    // The normal comes from a finite difference between u2 and u2 + .01, rotated
                    // 90°.
                    var h = new Vector2(-(p2.y - p.y), p2.x - p.x).normalized;
                    pts.Add(Tren(nhan, p.x + h.x * lech, p.y + h.y * lech));
                }
                lr[i].positionCount = pts.Count; lr[i].SetPositions(pts.ToArray());
            }
            if (a < .8f && UnityEngine.Random.value < .6f)
            {
                Vector2 dau = bz(pha_ve); Lap(Tren(nhan, dau.x, dau.y), Vector3.zero, 16, .6f, Color.white);
            }
        };
        Sau(.8f, () =>
        {
            b.alpha = 1f;
            var bay = Moi(null, false, 1.15f);
            bay.ve = (x, k) =>
            {
                // Ease-in that still ends at u = 1: for example, k = .5 gives u = .25 × 1.3 =
                // .325.
                float u = k * k * (1.6f - .6f * k); Vector2 p = bz(u);
                // The end point (0, 16) minus 16 brings offset and lift to 0 at k = 1, and the 14°
                // tilt decays linearly.
                b.lechPx = p.x; b.nangPx = p.y - 16f; b.xoayDo = 14f * (1 - k);
                if (UnityEngine.Random.value < .8f)
                {
                    var s = Moi(AnhSao, false, .6f);
                    s.p = Tren(nhan, p.x + R(-10, 10), p.y + 30);
                    s.v = Px(0, R(-20, 20));
                    Color sc = C(MAU_CV[UnityEngine.Random.Range(0, 6)]);
                    s.ve = (y, kk) => Dat(y, y.p, 14f * (1 - kk * .5f), sc, 1f - kk, t * 290f);
                }
            };
            bay.xong = _ =>
            {
                b.lechPx = 0; b.xoayDo = 0; Am("sparkle", nhan.Chan, nhan);
                SaoTung(Tren(nhan, 0, 30), 14, C("#fff0a8"), 220f);
                Khoi(nhan.Chan, 6, Color.white, .6f, -20);
                ChuNay(L.T("Wiii~"), C("#fff1c9"), C("#7a3a6a"), 32f, .9f, () => Tren(nhan, 90, 120));
                var dau = Moi(null, false, .35f);
                dau.ve = (x, k) => b.nangPx = Mathf.Sin(Mathf.PI * k) * 28f;
                dau.xong = __ => DapDat(b, .25f, .3f, ket);
            };
        });
    }

    /// <summary>
    /// A 25-point stalk rises 80 px right of the marker to 300 px over 1.2 s, holds until 2.6 s,
    /// then shrinks over .9 s. The bud tip turns into a flower at 1.45 s with a petal burst and the
    /// character placed on it. At 1.95 s the character jumps down.
    /// </summary>
    void VmCayDau(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite nu = AnhVV("nu_to", .5f, .1f), hoa = AnhVV("hoa_to", .5f, .1f);
        float cao = 0;
        var go = new GameObject("CayDauHDV"); go.transform.SetParent(transform, false);
        var than = go.AddComponent<LineRenderer>();
        var loi = new GameObject("loi").AddComponent<LineRenderer>();
        loi.transform.SetParent(go.transform, false);
        // Both renderers take the same points: a 14-wide dark stem two orders behind the character
        // and a 5-wide light core one order above it.
        foreach (var (lr, dd, m, th) in new[] { (than, 14f, C("#3c8a3a"), 0), (loi, 5f, C("#6cc25a"), 1) })
        {
            lr.sharedMaterial = matDuong; lr.useWorldSpace = true;
            lr.widthMultiplier = dd * U; lr.numCapVertices = 3;
            lr.startColor = lr.endColor = m; lr.sortingOrder = nhan.ThuTu - 2 + th;
        }
        var la = new List<Hat>();
        // One leaf for each segment 3, 7, 11, 15, 19 and 23 (six in all); the draw loop uses the
        // same stepping, so c2 indexes la in that order.
        for (int i = 3; i < 24; i += 4) la.Add(Moi(AnhCham, false, nhan.ThuTu - 1, 4f));
        var ngon = Moi(nu, false, nhan.ThuTu - 1, 4f);
        var dung = Moi(null, false, 4f); dung.rieng = go;
        RungManHinh.RungNeuGan(nhan.Chan, 4f, .5f);
        Am("plant", nhan.Chan, nhan);
        dung.ve = (x, k) =>
        {
            float a = x.age;
            cao = a < 1.2f ? 300f * Em(a / 1.2f) : a < 2.6f ? 300f : 300f * (1 - Em((a - 2.6f) / .9f));
            var P = new Vector3[25];
            // The sway scales with s / 24, so the base stays still and the tip moves up to 10 px.
            for (int s = 0; s <= 24; s++) P[s] = Tren(nhan, 80 + Mathf.Sin(s * .55f + t * 2) * 10 * s / 24f, cao * s / 24f);
            than.positionCount = loi.positionCount = 25; than.SetPositions(P); loi.SetPositions(P);
            for (int i = 3, c2 = 0; i < 24; i += 4, c2++)
            {
                // i % 8 < 4 puts leaves at 3, 11 and 19 on the right and 7, 15 and 23 on the left.
                float side = i % 8 < 4 ? 1 : -1; Vector3 L = P[i] + Px(side * 16, 0);
                // Leaves are hidden while the stalk is at most 2 px tall.
                Dat2(la[c2], L, 32f, 14f, C("#4fa845"), cao > 2f ? 1f : 0f, side * 28);
            }
            Vector3 np = P[24];
            if (a < 1.45f)
            {
                ngon.sr.sprite = nu;
                Dat(ngon, np, RongVV(nu, 2.2f) * Mathf.Min(1f, cao / 300f + .2f), Color.white, 1f, Mathf.Sin(t * 3f) * 3.4f);
            }
            else
            {
                ngon.sr.sprite = hoa;
                // After blooming, the flower grows from .7 to full scale over .2 s, then shrinks
                // toward .4 scale as the stalk retracts.
                float pop = (a < 1.65f ? .7f + .3f * (a - 1.45f) / .2f : 1f) * (a > 2.6f ? 1 - Em((a - 2.6f) / .9f) * .6f : 1f);
                Dat(ngon, np, RongVV(hoa, 2.2f) * pop, Color.white, a > 3.3f ? Mathf.Max(0, 1 - (a - 3.3f) / .4f) : 1f, Mathf.Sin(t * 2) * 2.3f);
            }
        };
        Sau(1.45f, () =>
        {
            Vector3 nup = Tren(nhan, 80, 330);
            Chop(nup, .15f); Am("sparkle", nup, nhan);
            for (int i = 0; i < 18; i++)
            {
                float g = R(-Mathf.PI, 0), sp = R(80, 200);
                var h = Moi(AnhCham, false, R(1f, 1.6f));
                h.p = nup; h.v = Px(Mathf.Cos(g) * sp, Mathf.Sin(g) * sp); h.g = 1.23f; h.keo = 1.4f; h.ph = R(0, 6);
                Color hc = new[] { C("#ff9ec4"), C("#ffc8e0"), C("#c8a2ff") }[i % 3];
                h.ve = (y, kk) => { float bleo = Mathf.Abs(Mathf.Cos(t * 6 + y.ph)); Dat2(y, y.p, 14f * bleo + 2, 8f, hc, 1f - kk, t * 230 + y.ph * 57); };
            }
            // The placement is fixed (80 px right, 310 px up) rather than read from cao; at this
            // moment the stalk is at its full 300 px.
            b.alpha = 1; b.lechPx = 80; b.nangPx = 310; // stand on the blossom
            ChuNay(L.T("Tada!"), C("#ffe1ee"), C("#7a2a4a"), 32f, .9f, () => Tren(nhan, 170, 360));
        });
        Sau(1.95f, () =>
        {
            float d0 = b.nangPx;
            var nh = Moi(null, false, .7f);
            // The height falls quadratically from d0 and adds a 50 px arc, while the offset slides
            // back to 0.
            nh.ve = (x, k) => { b.lechPx = Mathf.Lerp(80, 0, k); b.nangPx = d0 * (1 - k * k) + Mathf.Sin(Mathf.PI * k) * 50; };
            nh.xong = _ => { b.lechPx = 0; BuiDat(nhan, nhan.Chan, .7f); DapDat(b, .35f, .35f, ket); };
        });
    }

    /// <summary>
    /// The character starts 250 px up under five balloons and sinks at vy px/s. Balloons 4, 0, 3
    /// and 1 pop at 1.0, 1.6, 2.2 and 2.8 s, each adding 22 to vy; balloon 2 pops at 3.25 s and the
    /// remaining height drops over .3 s. If the callback runs from time 0, about 203 px are lost by
    /// 3.25 s, leaving roughly 47.
    /// </summary>
    void VmBongBay(Moc nhan, BongNguoi b, Action ket)
    {
        string[] mau = { "#ff4d5e", "#ffc83d", "#4aa8ff", "#ff7ac0", "#5fd36a" };
        float vy = 26f; b.alpha = 1f; b.nangPx = 250f;
        var qua = new Hat[5]; var day = new Hat[5];
        for (int i = 0; i < 5; i++) { day[i] = Moi(AnhDay, false, 3004, 4.2f); qua[i] = Moi(AnhBong, false, 3005, 4.2f); }
        var vo = new bool[5]; var vt = new Vector3[5];
        var ve = Moi(null, false, 4.2f);
        ve.ve = (x, k) =>
        {
            // dt is capped at .05 s so a long frame cannot make the character drop by a large
            // step.
            float dt = Mathf.Min(.05f, Time.deltaTime);
            if (b.nangPx > 0)
            {
                b.nangPx = Mathf.Max(0, b.nangPx - vy * dt);
                // Sway is scaled by lift / 80, so it dies out over the last 80 px above the
                // ground.
                b.lechPx = Mathf.Sin(t * 1.6f) * 16f * Mathf.Min(1f, b.nangPx / 80f);
            }
            Vector3 rap = nhan.Lay(.62f, 10f) + Px(b.lechPx, -b.nangPx);
            for (int i = 0; i < 5; i++)
            {
                if (vo[i]) { qua[i].sr.color = Clear; day[i].sr.color = Clear; continue; }
                float ph = i * 1.3f;
                // Balloon heights above the hand: 112 px for balloons 0 and 4, 136 px for 1 and 3,
                // 132 px for 2, each with its own bob phase.
                Vector3 p = rap + Px((i - 2) * 20f + Mathf.Sin(t * 2f + ph) * 6f,
                    -(132f - Mathf.Abs(i - 2) * 10f + i % 2 * 14f) + Mathf.Sin(t * 2.6f + ph) * 4f);
                vt[i] = p;
                Dat(qua[i], p, 34f, C(mau[i]), 1f);
                Vector3 mid = (p + rap) * .5f;
                float dai = Vector3.Distance(p, rap) / U;
                // The rope angle is the hand-to-balloon direction minus 90°, so the rope sprite's
                // long axis follows that line.
                float goc = Mathf.Atan2(p.y - rap.y, p.x - rap.x) * Mathf.Rad2Deg - 90f;
                Dat2(day[i], mid, 6f, dai, Color.white, .85f, goc);
            }
        };
        float[] tro = { 1.00f, 1.60f, 2.20f, 2.80f };
        int[] thu = { 4, 0, 3, 1 };
        for (int i = 0; i < 4; i++)
        {
            // Copying the loop index gives each Sau closure its own value; capturing i would share
            // the for variable, which ends at 4.
            int idx = thu[i];
            Sau(tro[i], () => { vo[idx] = true; vy += 22; VoBong(vt[idx], C(mau[idx]), nhan); });
        }
        Sau(3.25f, () =>
        {
            vo[2] = true; VoBong(vt[2], C(mau[2]), nhan);
            float d0 = b.nangPx;
            var h = Moi(null, false, .3f);
            h.ve = (x, k) => b.nangPx = d0 * (1 - k * k);
            h.xong = _ =>
            {
                b.lechPx = 0; Khoi(nhan.Chan, 8, C("#f0e1be"), .8f);
                ChuNay(L.T("Phịch!"), C("#fff1c9"), C("#5b3416"), 30f, .9f, () => Tren(nhan, 80, 60));
                DapDat(b, .35f, .35f, ket);
            };
        });
    }

    /// <summary>
    /// Pop sound, 10 fragments fired in random directions at 2.5× the gravity used for the petals,
    /// and a "Bụp!" label beside the pop point.
    /// </summary>
    void VoBong(Vector3 p, Color m, Moc nhan)
    {
        Am("pop", p, nhan);
        for (int k = 0; k < 10; k++)
        {
            float g = R(0, 2 * Mathf.PI), sp = R(60, 140);
            var h = Moi(AnhVuong, false, .5f);
            h.p = p; h.v = Px(Mathf.Cos(g) * sp, Mathf.Sin(g) * sp); h.g = 1.23f * 2.5f;
            h.ve = (x, kk) => Dat2(x, x.p, 6f, 4f, m, 1f - kk);
        }
        ChuNay(L.T("Bụp!"), Color.white, C("#6b2a12"), 22f, .6f, () => p + Px(30, -10));
    }

    /// <summary>
    /// The gift box drops 640 px in .5 s, squashes on impact and wobbles twice. At 2 s it switches
    /// to its body slice while the lid flies off, 70 confetti pieces burst out and the character
    /// jumps out; the box fades from 2.7 to 3.4 s.
    /// </summary>
    void VmHopQua(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite hop = AnhVV("hop_qua", .5f, 0f);
        Sprite than = AnhVVCat("hop_qua", 0, .62f, 0f);
        Sprite nap = AnhVVCat("hop_qua", .62f, 1, .5f);
        float w = RongVV(hop, 3f), H = CaoVV(hop, 3f);
        bool moNap = false;
        var ho = Moi(hop, false, nhan.ThuTu + 1, 3.4f);
        ho.ve = (x, k) =>
        {
            float a = x.age;
            float y0; float sq = 1f, st = 1f, xcb = 0f;
            // (a / .5)² makes the fall speed up until impact at .5 s.
            if (a < .5f) y0 = Mathf.Lerp(640, 0, a / .5f * (a / .5f));
            else
            {
                y0 = 0; var pha = a - .5f;
                // Over the first .18 s after impact, the height dips to .78 and the width swells
                // to 1.16 at the midpoint.
                if (pha < .18f) { st = 1 - .22f * Mathf.Sin(pha / .18f * Mathf.PI); sq = 1 + .16f * Mathf.Sin(pha / .18f * Mathf.PI); }
                // co1 fires the impact sound, dust and label once, on the first frame past .5 s.
                if (!x.co1) { x.co1 = true; Am("rock_crash", nhan.Chan, nhan); BuiDat(nhan, Tren(nhan, 70, 0), 1f); ChuNay(L.T("THỊCH!"), C("#fff1c9"), C("#5b3416"), 34f, .9f, () => Tren(nhan, 120, 170)); }
            }
            if (a > .9f && a < 1.25f) xcb = Mathf.Sin((a - .9f) / .35f * Mathf.PI * 4) * 4;          // lắc 1
            if (a > 1.45f && a < 1.85f) xcb = Mathf.Sin((a - 1.45f) / .4f * Mathf.PI * 4) * 6;       // lắc 2
            // Once opened, the body slice (lower 62% of the image) replaces the whole box, and its
            // height is scaled by .62 to match.
            x.sr.sprite = moNap ? than : hop;
            float m0 = a > 2.7f ? Mathf.Max(0, 1 - (a - 2.7f) / .7f) : 1f;
            Dat2(x, Tren(nhan, 70, y0), w * sq, (moNap ? H * .62f : H) * st, Color.white, m0, xcb);
        };
        Sau(2f, () =>
        {
            moNap = true; Am("box_appear", nhan.Nguc, nhan);
            // .81 of H is the middle of the lid slice, which spans .62 to 1.
            Vector3 diemNap = Tren(nhan, 70, H * .81f);
            Chop(diemNap, .25f);
            var np = Moi(nap, false, 3006, 1.1f);
            np.ve = (x, k) =>
            {
                // The lid drifts 160 px right and arcs up to 160 px, then the k² term pulls it
                // down, while it spins a total of -515°.
                Vector3 p = diemNap + Px(k * 160, -Mathf.Sin(Mathf.PI * Mathf.Min(1, k * 1.2f)) * 160 + k * k * 120);
                Dat(x, p, w, Color.white, MoCuoi(k, .75f), -k * 515);
            };
            string[] mau = { "#ff5a5f", "#ffd23f", "#3bceac", "#4d9de0", "#e15ff0", "#ffffff" };
            for (int i = 0; i < 70; i++)
            {
                // With y negative meaning up, angles between -.92π and -.08π send the confetti out
                // in an upward fan.
                float g = R(-.92f * Mathf.PI, -.08f * Mathf.PI), sp = R(200, 440);
                var h = Moi(AnhVuong, false, R(1.6f, 2.2f));
                h.p = diemNap + Px(0, 20); h.v = Px(Mathf.Cos(g) * sp, Mathf.Sin(g) * sp); h.g = 1.23f * 2.5f; h.keo = 2.2f;
                h.r = R(0, 360);
                Color hc = C(mau[i % 6]);
                h.ve = (y, kk) => Dat2(y, y.p, 10f, 6f * Mathf.Abs(Mathf.Cos(t * 9 + y.r)) + 1, hc, MoCuoi(kk, .7f), y.r + t * 340f);
            }
            SaoTung(diemNap, 14, C("#fff0a8"), 240f);
            // The character starts .55 H up and 70 px right, inside the box, and arcs 90 px before
            // landing on the marker.
            b.alpha = 1; b.nangPx = H * .55f; b.lechPx = 70;
            var td = Moi(null, false, .75f);
            td.ve = (x, k) => { b.nangPx = H * .55f * (1 - k) + Mathf.Sin(Mathf.PI * k) * 90; b.lechPx = 70 * (1 - k); };
            td.xong = _ => { b.lechPx = 0; Khoi(nhan.Chan, 6, C("#f0e1be"), .6f); DapDat(b, .3f, .3f, ket); };
        });
        Sau(2.85f, () => Khoi(Tren(nhan, 70, 60), 12, C("#fff0fa"), 1.2f));
    }
}
