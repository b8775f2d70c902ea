/*
 * Builds the visual and sound effects for actions aimed at a Moc target: a petal shower, confetti,
 * a fireworks show, shooting stars, a rising crown, a water splash, and thrown tomato, egg, stink
 * bomb and cake. Each effect creates particles with Moi, sets their motion fields (p, v, g, keo,
 * r, ph), and gives them a ve callback that draws them from a progress value k and sometimes a
 * xong callback that runs on expiry to chain the next stage. Delayed stages go through Sau, and
 * positions are re-read from the Moc on every draw, so effects follow a moving target.
 */
using UnityEngine;

public partial class HieuUngHanhDong : MonoBehaviour
{
    #region ƯNG HOA 60 GIÂY

    /// <summary>
    /// Drops 55 petals, one every 0.045 s, so the last one starts about 2.43 s after the sound.
    /// </summary>
    void TungHoa(Moc nhan)
    {
        Am("sparkle", nhan.Dau, nhan);
        for (int i = 0; i < 55; i++)
        {
            Sau(i * 0.045f, () =>
            {
                // About 65% of the petals take the first colour and the rest the second.
                Color mau = Random.value < .65f ? C("#ff9ec4") : C("#fff4f8");
                var h = Moi(AnhCanh, false, 3);
                // Each petal starts a random distance above the feet and within 130 units on
                // either side.
                h.p = nhan.Chan + Px(R(-130, 130), -(120 + R(80, 170)));
                h.v = Px(0, R(55, 85)); h.ph = R(0, 6); h.r = R(0, 6);
                h.ve = (x, k) =>
                {
                    // The random ph set above puts each petal's sideways sway out of step with the
                    // others.
                    var p = x.p + Px(Mathf.Sin(t * 2.5f + x.ph) * 18, 0);
                    Dat(x, p, 14, mau, MoCuoi(k, .75f), -(x.r + t * 2) * Mathf.Rad2Deg);
                    // Multiplying scale.x by a cosine after Dat narrows the petal and mirrors it
                    // when the cosine turns negative, which reads as a flip.
                    var s = x.sr.transform.localScale; s.x *= Mathf.Cos(t * 3 + x.ph); x.sr.transform.localScale = s;
                };
            });
        }
    }

    #endregion

    #region PHAO GIẤY (thưởng quay ưng)

    /// <summary>
    /// A white ring expands from the burst point while 90 confetti pieces fly out.
    /// </summary>
    void PhaoGiay(Moc nhan)
    {
        Vector3 o = nhan.Dau + Px(0, -50);
        Am("reward", o, nhan);
        // The ring's size goes from 20 to 160 as k runs from 0 to 1, while its alpha falls from 1
        // to 0.
        var v = Moi(AnhVong, false, .35f); v.ve = (x, k) => Dat(x, o, (10 + k * 70) * 2, Color.white, 1 - k, 0);
        string[] dm = { "#ff5a5f", "#ffd23f", "#3bceac", "#4d9de0", "#e15ff0", "#ffffff" };
        for (int i = 0; i < 90; i++)
        {
            // Angles between -0.95π and -0.05π always have a negative sine, so every piece gets a
            // negative vertical component and none leaves close to horizontal.
            float goc = R(-.95f * Mathf.PI, -.05f * Mathf.PI), toc = R(180, 430); // bắn lên
            // Colours cycle through the six entries in order, so piece i takes entry i % 6.
            Color mau = C(dm[i % dm.Length]);
            var h = Moi(AnhVuong, false, R(2f, 2.8f));
            h.p = o; h.v = Px(Mathf.Cos(goc) * toc, Mathf.Sin(goc) * toc); h.g = 260f * U; h.keo = 2.4f; h.r = R(0, 6);
            // The height argument follows a cosine of the piece's own r, so pieces seem to tumble
            // at different phases.
            h.ve = (x, k) => Dat2(x, x.p, 10, 6 * Mathf.Cos(t * 9 + x.r), mau, MoCuoi(k, .7f), -(x.r + t * 6) * Mathf.Rad2Deg);
        }
    }

    #endregion

    #region PHÁO HOA

    /// <summary>
    /// Each table entry is a delay and a burst type; the extra 0.2 s makes the first rocket fire at
    /// 0 s, and the last three share 3.6 s.
    /// </summary>
    void PhaoHoa(Moc nhan)
    {
        BauTroi(nhan, 6.4f, .62f);
        var phong = new[]
        {
            (-.2f, "cau"), (.55f, "vong"), (1.2f, "tim"), (1.85f, "lieu"),
            (2.5f, "nhieu"), (3.4f, "cau"), (3.4f, "nhieu"), (3.4f, "vong"),
        };
        for (int i = 0; i < phong.Length; i++)
        {
            // Copying i into so gives each closure its own index; capturing the loop variable
            // itself would hand every delayed call the final value.
            int so = i; string kieu = phong[i].Item2;
            Sau(phong[i].Item1 + .2f, () => Phong(nhan, kieu, so));
        }
    }

    /// <summary>
    /// Spawns one spark; a positive song fixes its life, otherwise the life is picked between 1.3
    /// and 1.9.
    /// </summary>
    Hat TiaSang(Vector3 o, Vector3 v, Color m, bool lapLanh = false, float g = 85f, float keo = 1.5f, float song = -1f)
    {
        var x = Moi(AnhVet, true, song > 0 ? song : R(1.3f, 1.9f));
        x.p = o; x.v = v; x.g = g * U; x.keo = keo; x.co1 = lapLanh; x.m = m; x.ph = R(0, 6);
        x.ve = (h, k) =>
        {
            // Alpha holds at 1 until k = 0.55 and then falls linearly, e.g. k = 0.775 gives 0.5
            // and k = 1 gives 0.
            float a = k > .55f ? 1 - (k - .55f) / .45f : 1f;
            // With lapLanh set, the last 40% of life flickers, scaling alpha between 0.4 and 1.
            if (k > .6f && h.co1) a *= .4f + .6f * Mathf.Abs(Mathf.Sin(t * 35 + h.ph));
            // Length grows with speed but never drops below 8, and the angle follows the velocity,
            // so the streak points where it moves.
            float ddv = Mathf.Max(8, h.v.magnitude / U * .05f + 6);
            float dp = Mathf.Atan2(h.v.y, h.v.x) * Mathf.Rad2Deg;
            // Sparks show white for the first 12% of life before taking their own colour.
            Color sac = k < .12f ? Color.white : h.m;
            Dat2(h, h.p, ddv, 7 * (1 - k * .4f), sac, a, dp);
        };
        return x;
    }

    /// <summary>
    /// Launches one rocket from near the feet to a point 320–400 units above them, then bursts it
    /// in the pattern named by kieu.
    /// </summary>
    void Phong(Moc nhan, string kieu, int i)
    {
        Vector3 chan = nhan.Chan;
        // Index i picks a horizontal offset from LECH_PHAO by modulo, so rockets spread sideways
        // in a set order, with up to 30 units of jitter.
        Vector3 dich = new(chan.x + (LECH_PHAO[i % LECH_PHAO.Length] + R(-30, 30)) * U, chan.y + R(320f, 400f) * U, 0);
        Vector3 goc = chan + Px(R(-30, 30), -10);
        Am("ui_whoosh", goc, nhan);
        var h = Moi(AnhTron, true, 1.05f);
        h.ve = (x, k) => { // vệt kéo lên, bật ease-out
            // Ease-out: at k = 0.5 the rocket has covered 1 − 0.5^2.4 ≈ 0.81 of the path.
            float kk = 1 - Mathf.Pow(1 - k, 2.4f);
            Vector3 p = Vector3.Lerp(goc, dich, kk) + Px(Mathf.Sin(k * 20) * 2, 0);
            Dat(x, p, 16, Color.white, 1, 0);
            // A new trail dot is spawned on every run of this callback, so the trail's density
            // follows how often ve is called.
            var d = Moi(AnhCham, true, .5f); d.p = p + Px(R(-2, 2), 0); d.v = Px(R(-15, 15), R(20, 60));
            d.ve = (y, kk2) => Dat(y, y.p, 4.4f * (1 - kk2), Color.Lerp(C("#fff6d0"), C("#ffb347"), kk2), (1 - kk2) * .9f, 0);
        };
        // Runs when the rocket expires, so the burst always happens at dich.
        h.xong = (_) =>
        {
            Am("explosion", dich, nhan);
            Chop(dich, .18f);
            // Index i picks the palette by modulo; the first two colours of a palette are used by
            // the ring and sphere bursts.
            var dmang = BANG_MAU[i % BANG_MAU.Length];
            var nen = Moi(AnhTron, true, .45f);
            nen.ve = (x, k) => Dat(x, dich, 230 * (.4f + k), C("#fff2d6"), .42f * (1 - k), 0);
            // A kieu that matches none of the branches still gets the sound, flash and background
            // glow, but no sparks.
            if (kieu == "cau" || kieu == "nhieu")
            {
                int sl = kieu == "nhieu" ? 110 : 90;
                for (int j = 0; j < sl; j++)
                {
                    float a0 = R(0, 2 * Mathf.PI), toc = R(.35f, 1f) * 340;
                    // The "nhieu" burst mixes palettes with j % 6, so BANG_MAU must hold at least
                    // six palettes of two colours each.
                    Color mau = kieu == "nhieu" ? C(BANG_MAU[j % 6][j % 2]) : C(dmang[j % 2]);
                    var tia = TiaSang(dich, Px(Mathf.Cos(a0) * toc, Mathf.Sin(a0) * toc), mau, kieu == "nhieu");
                    // About a quarter of "nhieu" sparks split into four short white sparks where
                    // they end.
                    if (kieu == "nhieu" && Random.value < .25f)
                        tia.xong = (x) =>
                        {
                            for (int b = 0; b < 4; b++) TiaSang(x.p, Px(R(-60, 60), R(-60, 60)), Color.white, false, 20, 1.5f, .35f);
                        };
                }
            }
            else if (kieu == "vong")
            {
                // Two evenly spaced rings: 64 sparks at speed 310 in the first colour and 32 at
                // 160 in the second, so the inner ring stays half the size.
                for (int j = 0; j < 64; j++)
                {
                    float a0 = j / 64f * Mathf.PI * 2;
                    TiaSang(dich, Px(Mathf.Cos(a0) * 310, Mathf.Sin(a0) * 310), C(dmang[0]));
                }
                for (int j = 0; j < 32; j++)
                {
                    float a0 = j / 32f * Mathf.PI * 2;
                    TiaSang(dich, Px(Mathf.Cos(a0) * 160, Mathf.Sin(a0) * 160), C(dmang[1]));
                }
            }
            else if (kieu == "tim")
            {
                for (int j = 0; j < 70; j++)
                {
                    float a0 = j / 70f * Mathf.PI * 2;
                    // The well-known parametric heart curve, with y negated and scaled by 18, sets
                    // each spark's velocity so the spread traces a heart.
                    float tx = 16 * Mathf.Pow(Mathf.Sin(a0), 3), ty = -(13 * Mathf.Cos(a0) - 5 * Mathf.Cos(2 * a0) - 2 * Mathf.Cos(3 * a0) - Mathf.Cos(4 * a0));
                    TiaSang(dich, Px(tx * 18, ty * 18), C(j % 2 == 1 ? "#ff4d8d" : "#ff9ec7"));
                }
            }
            else if (kieu == "lieu")
            {
                for (int j = 0; j < 80; j++)
                {
                    float a0 = R(0, 2 * Mathf.PI), toc = R(.4f, 1f) * 290;
                    // The willow burst uses heavier gravity (160), more drag (2.2), flicker and a
                    // longer life (2.2–2.8) so the sparks droop and trail.
                    TiaSang(dich, Px(Mathf.Cos(a0) * toc, Mathf.Sin(a0) * toc), C("#ffcf5a"), true, 160f, 2.2f, R(2.2f, 2.8f));
                }
            }
        };
    }

    #endregion

    #region BĂNG TUYẾT

    /// <summary>
    /// Fires 26 shooting stars every 0.15 s from 0.3 s (the last at 4.05 s), then the large star at
    /// 4.3 s.
    /// </summary>
    void SaoBang(Moc nhan)
    {
        Am("sparkle", nhan.Dau, nhan);
        BauTroi(nhan, 6f, .62f, true);
        string[] mau = { "#ffffff", "#bfe6ff", "#ffe9a8", "#ffc4e6" };
        for (int i = 0; i < 26; i++)
        {
            int so = i;
            Sau(.3f + i * .15f, () =>
            {
                float day = DinhManHinh(nhan.Dau);
                // Start points spread from 560 units left to 160 right of the feet, near the
                // height DinhManHinh returns.
                var p = new Vector3(nhan.Chan.x + R(-560f, 160f) * U, day - R(-40, 90) * U, 0);
                MotSaoBang(p, Px(R(420, 560), R(220, 300)), C(mau[so % 4]));
            });
        }
        Sau(4.3f, () => SaoLon(nhan));
    }

    /// <summary>
    /// The streak length is fixed at launch from the speed, and a round glow with the same life is
    /// drawn at the streak's current p.
    /// </summary>
    void MotSaoBang(Vector3 o, Vector3 v, Color m)
    {
        var x = Moi(AnhVet, true, R(1f, 1.3f)); x.p = o; x.v = v;
        float dai = v.magnitude / U * .32f, goc = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
        x.ve = (h, k) =>
        {
            Dat2(h, h.p, dai, 9, m, MoCuoi(k, .7f), goc);
            // About 35% of draws add a small white sparkle at the head.
            if (Random.value < .35f) Lap(h.p, Px(0, R(5, 25)), 9, R(.6f, 1f), Color.white);
        };
        var lam = Moi(AnhTron, true, x.life);
        lam.ve = (h, k) => Dat(h, x.p, 24, m, MoCuoi(k, .7f));
    }

    /// <summary>
    /// The big star moves from 380 units left of the head, near the top, to 50 units above the
    /// head, then bursts there.
    /// </summary>
    void SaoLon(Moc nhan)
    {
        Vector3 tu = new(nhan.Dau.x - 380 * U, DinhManHinh(nhan.Dau) - 40 * U, 0);
        var x = Moi(AnhVet, true, 1.1f);
        var dau = Moi(AnhLap, true, 1.1f);
        x.ve = (h, k) =>
        {
            Vector3 mien = nhan.Dau + Px(0, -50);
            // Ease-in: at k = 0.5 only a quarter of the path is covered, so the star speeds up
            // toward the end.
            float ko = k * k; // ease-in
            Vector3 p = Vector3.Lerp(tu, mien, ko);
            Vector3 huong = mien - tu;
            Dat2(h, p, huong.magnitude / U * .35f, 18, C("#fff3b0"), 1, Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg);
            // The separate dau particle is positioned inside this callback, so it shares the
            // streak's head and its 1.1 life.
            Dat(dau, p, 44, Color.white, 1, 0);
            if (Random.value < .7f) Lap(p, Px(R(-30, 30), R(10, 50)), 12, .8f, Color.white);
        };
        x.xong = (_) =>
        {
            Vector3 tam = nhan.Dau + Px(0, -50);
            Am("reward", tam, nhan);
            Chop(tam, .3f);
            for (int i = 0; i < 40; i++)
            {
                float a0 = R(0, 2 * Mathf.PI), toc = R(80, 260);
                // Stars whose index is not a multiple of 3 are gold: 26 of the 40, the other 14
                // white.
                Color mau = i % 3 != 0 ? C("#ffe27a") : Color.white;
                var s = Moi(AnhSao, true, R(.8f, 1.3f));
                s.p = tam; s.v = Px(Mathf.Cos(a0) * toc, Mathf.Sin(a0) * toc); s.keo = 2.6f; s.r = R(0, 360);
                s.ve = (h, k) => Dat(h, h.p, 18 * (1 - k * .5f), mau, 1 - k, h.r + t * 230);
            }
            var vang = Moi(AnhTron, true, 1.4f);
            vang.ve = (h, k) => Dat(h, nhan.Dau + Px(0, -40), 220, C("#fff0aa"), .55f * (1 - k));
        };
    }

    #endregion

    #region VƯƠNG MIỆN

    void VuongMien(Moc nhan)
    {
        // tia sáng chiếu từ trên xuống
        var tia = Moi(AnhCot, true, 1.6f);
        tia.ve = (h, k) =>
        {
            // The column's alpha peaks near k ≈ 0.43 and reaches 0 at k ≈ 0.87, staying dark for
            // the rest of its 1.6 life.
            float al = Mathf.Sin(Mathf.PI * Mathf.Min(1, k * 1.15f)) * .75f;
            Vector3 chan = nhan.Chan;
            // Height runs from the feet to DinhManHinh plus 0.5, with a floor of 3, and is divided
            // by U when passed to Dat2.
            float tren = Mathf.Max(3, DinhManHinh(nhan.Dau) - chan.y + .5f);
            Dat2(h, chan, 124, tren / U, C("#ffe8a0"), al, 0);
        };
        // vầng sáng + vầng raldavex tròn dưới chân
        var vang = Moi(AnhTron, true, 2994, 8f);
        var vien = Moi(AnhVong, true, 2994, 8f);
        // This callback also places vien, so the ring has the halo's life, alpha and position.
        vang.ve = (h, k) =>
        {
            // Fades in over the first 8% of life, then MoCuoi takes over, with a pulse between 0.4
            // and 0.7 on top.
            float al = (k < .08f ? k / .08f : MoCuoi(k, .9f)) * (.55f + .15f * Mathf.Sin(t * 4));
            Vector3 c = nhan.Chan + Px(0, -4);
            Dat2(h, c, 156, 44, C("#ffe68c"), al, 0);
            Dat2(vien, c, (52 + Mathf.Sin(t * 3) * 4) * 2, 28, C("#ffe278"), al, 0);
            if (Random.value < .35f) Lap(nhan.Chan + Px(R(-48, 48), -R(0, 14)), Px(0, -R(40, 80)), 12, 1.3f, Color.white);
        };
        // vương miện: bay lên (ease-out-back) rồi lơ lửng
        Vector3 viTri = nhan.Dau;
        var sang = Moi(AnhTron, true, 3006, 8f);
        var vm = Moi(AnhVuongMien, false, 3007, 8f);
        vm.ve = (h, k) =>
        {
            float tuoi = h.age;
            const float bay = 1.1f;
            // Cubic ease-out over age 1.1: at age 0.55 progress is 1 − 0.5³ = 0.875, leaving the
            // crown 190 × 0.125 ≈ 24 (+2) units above the head.
            float tien = tuoi < bay ? 1 - Mathf.Pow(1 - tuoi / bay, 3) : 1;
            // After arriving, the crown bobs by up to 8 units for 0.3 of age, then rests 2 units
            // above the head.
            float nay = tuoi > bay && tuoi < bay + .3f ? Mathf.Sin((tuoi - bay) / .3f * Mathf.PI) * 8 : 0;
            Vector3 p = nhan.Dau + Px(0, -(190 * (1 - tien) + nay + 2));
            viTri = p;
            float al = MoCuoi(k, .92f);
            Dat(h, p, 66, Color.white, al, 0);
            Dat(sang, p + Px(0, 6), 88, C("#ffe68c"), .55f * al);
            // co1 records that the arrival burst has run, so the sound and 16 stars fire once, not
            // on every later draw.
            if (!h.co1 && tuoi >= bay)
            {
                h.co1 = true;
                Am("level_up", p, nhan);
                for (int j = 0; j < 16; j++)
                {
                    float a0 = j / 16f * Mathf.PI * 2;
                    var s = Moi(AnhSao, true, .7f);
                    // Horizontal speed 200 against vertical 120 makes the star ring spread as a
                    // flat oval.
                    s.p = p; s.v = Px(Mathf.Cos(a0) * 200, Mathf.Sin(a0) * 120); s.keo = 3;
                    s.ve = (x, kk) => Dat(x, x.p, 16, C("#ffe066"), 1 - kk, t * 230);
                }
            }
            if (tuoi > bay && Random.value < .22f)
                Lap(p + Px(R(-34, 34), R(-10, 26)), Vector3.zero, 16, .55f, Color.white);
        };
    }

    #endregion

    #region CÀ CHUA / TRỨNG

    /// <summary>
    /// Throws a tomato along the hand path to the face; on impact it splatters and sticks five red
    /// stains to nhan.
    /// </summary>
    void CaChua(Moc lam, Moc nhan)
    {
        var duong = Tay(lam, nhan);
        Bay(duong, () => nhan.Mat, .55f, 110f, AnhCaChua, k => 30, Color.white, 9, cuoi =>
        {
            Am("hit", cuoi, nhan);
            Bung(cuoi, 18, 80, 220, 60, 600, .7f, 9, C("#de281e"));
            var mau = C("#d22319", .9f);
            // Only the first stain passes true as the last argument.
            Dinh(nhan, AnhCham, -8, 0, 26, 21, mau, 4f, true);
            Dinh(nhan, AnhCham, 10, -14, 16, 13, mau, 4f, false);
            Dinh(nhan, AnhCham, -18, 22, 14, 11, mau, 4f, false);
            Dinh(nhan, AnhCham, 14, 18, 18, 14, mau, 4f, false);
            Dinh(nhan, AnhCham, 2, 40, 12, 10, mau, 4f, false);
        });
    }

    void Trung(Moc lam, Moc nhan)
    {
        Bay(Tay(lam, nhan), () => nhan.Dau, .55f, 120f, AnhTrung, k => 22, Color.white, 10, cuoi =>
        {
            Am("hit", cuoi, nhan);
            for (int i = 0; i < 9; i++)
            {
                // Shard angles run from −3 to 0 radians, half a turn on one side.
                float a0 = R(-3f, 0), toc = R(90, 200);
                var m = Moi(AnhManh, false, .9f);
                m.p = cuoi; m.v = Px(Mathf.Cos(a0) * toc, Mathf.Sin(a0) * toc); m.g = 700f * U;
                m.r = R(0, 360);
                m.ve = (x, k) => Dat(x, x.p, 10, C("#f6eee0"), 1 - k, x.r + t * 460);
            }
            Dinh(nhan, AnhCham, 0, -30, 40, 28, C("#fffdf6"), 4.5f, false);
            // The yolk stain is placed after the white one at nearly the same offset.
            Dinh(nhan, AnhCham, 2, -28, 18, 14, C("#ffbe1e", .95f), 4.5f, true);
        });
    }

    #endregion

    #region ĐỔI NƯỚC / THỨC ĂN

    void DoiNuoc(Moc nhan)
    {
        var xo = Moi(AnhXo, false, 1.4f);
        xo.ve = (x, k) =>
        {
            // The bucket stays level until k = 0.3, then tilts to 2.3 radians by k = 0.5 and
            // holds.
            float quay = k < .3f ? 0 : Mathf.Min(1, (k - .3f) / .2f) * 2.3f;
            // Alpha ramps up over the first 10% and down over the last 20%.
            float al = k > .8f ? 1 - (k - .8f) / .2f : Mathf.Min(1, k / .1f);
            Dat(x, nhan.Dau + Px(-8, -70), 67, Color.white, al, quay * Mathf.Rad2Deg);
        };
        Sau(.55f, () =>
        {
            Am("water", nhan.Dau, nhan);
            Nhuom(nhan, new Color(.27f, .59f, 1), .45f, 2.2f);
            // mưa rơi + giọt đập đất vỡ thành bọt
            for (int i = 0; i < 70; i++)
                Sau(i * .008f, () =>
                {
                    var giot = Moi(AnhCham, false, .55f);
                    giot.p = nhan.Dau + Px(R(-26, 20), -60); giot.v = Px(R(-30, 30), R(250f, 380f)); giot.g = 600f * U;
                    giot.ve = (x, k) =>
                    {
                        float nen = nhan.Chan.y + 4 * U;
                        if (x.p.y < nen)
                        {
                            for (int j = 0; j < 2; j++)
                            {
                                var bot = Moi(AnhCham, false, .35f);
                                bot.p = new Vector3(x.p.x, nen, 0); bot.v = Px(R(-90, 90), R(-120f, -60f)); bot.g = 500f * U;
                                bot.ve = (y, kk) => Dat(y, y.p, 5, C("#78beff"), 1 - kk);
                            }
                            x.age = x.life;
                        }
                        else Dat2(x, x.p, 6, 12, C("#6eb9ff", .85f), 1, 0);
                    };
                });
            var vong = Moi(AnhTron, false, 2994, 3.2f);
            // Fades in over the first 10% of k, then linearly to 0, with a peak alpha of 0.55.
            vong.ve = (x, k) => Dat2(x, nhan.Chan + Px(0, 2), 124, 30, C("#5fb4ff"), (k < .1f ? k / .1f : 1 - (k - .1f) / .9f) * .55f, 0);
        });
    }

    void BomThoi(Moc lam, Moc nhan)
    {
        Bay(Tay(lam, nhan), () => nhan.Chan + Px(0, -30), .5f, 90f, AnhBom, k => 24, Color.white, 6, cuoi =>
        {
            Am("stun", cuoi, nhan);
            Nhuom(nhan, new Color(.47f, .78f, .24f), .45f, 3);
            // mây khói lớn dạt ra
            for (int i = 0; i < 14; i++)
                Sau(i * .18f, () =>
                {
                    var may = Moi(AnhTron, false, 2.2f);
                    may.p = nhan.Chan + Px(R(-55, 55), -R(10, 70)); may.v = Px(0, -R(15, 35)); may.r = R(18, 30);
                    may.ve = (x, k) => Dat(x, x.p, x.r * 2 * (.6f + k * .7f), C("#8fd14f"), Mathf.Sin(Mathf.PI * k) * .42f);
                });
            // 3 làn mùi uốn lượn bốc lên trên đầu
            for (int i = 0; i < 3; i++)
            {
                float ph = i;
                var cha = new GameObject("MuiHDV");
                cha.transform.SetParent(transform, false);
                var lr = cha.AddComponent<LineRenderer>();
                lr.sharedMaterial = matDuong;
                // positionCount of 21 matches the j = 0..20 loop below, which sets every point.
                lr.positionCount = 21; lr.useWorldSpace = true; lr.widthMultiplier = 3f * U; lr.numCapVertices = 2;
                lr.sortingOrder = 3006;
                // A particle with no sprite carries the LineRenderer in lr, so ve redraws the line
                // for 4 units of life.
                var tia = Moi(null, false, 4f);
                tia.lr = lr;
                tia.ve = (x, k) =>
                {
                    Vector3 goc2 = nhan.Dau;
                    float cg = goc2.x + (-30 + ph * 30) * U;
                    // The modulo makes each wisp's base climb 40 units and wrap back, so the smell
                    // keeps rising.
                    float day = goc2.y + (20 + (x.age * 28f + ph * 12) % 40) * U;
                    for (int j = 0; j <= 20; j++)
                        lr.SetPosition(j, new Vector3(cg + Mathf.Sin(j * .5f + t * 5 + ph) * 5 * U, day + j * 2.2f * U, 0));
                    var c = C("#6fbf2f", Mathf.Sin(Mathf.PI * k) * .85f);
                    lr.startColor = c; lr.endColor = new Color(c.r, c.g, c.b, 0);
                };
            }
            // bốn con ruồi bay quanh đầu
            for (int i = 0; i < 4; i++)
            {
                // Phases 1.57 apart spread the four flies about a quarter turn from each other on
                // the same loop.
                float ph = i * 1.57f;
                var sao = Moi(AnhRuoi, false, 3008, 4.2f);
                sao.ve = (x, k) =>
                {
                    float ang = t * 4f + ph;
                    // A different frequency on y (1.7 times x) makes the orbit a wobbling figure
                    // rather than an ellipse.
                    var p = nhan.Dau + Px(Mathf.Cos(ang) * 42, -(-28 + Mathf.Sin(ang * 1.7f) * 12));
                    Dat(x, p, 20, Color.white, MoCuoi(k, .85f));
                    // The fast sine on scale.y squashes the fly to 0.8–1.0 of its height, a wing
                    // flutter.
                    var s = x.sr.transform.localScale; s.y *= .8f + .2f * Mathf.Abs(Mathf.Sin(t * 60 + ph)); x.sr.transform.localScale = s;
                };
            }
        });
    }

    void BanhKem(Moc lam, Moc nhan)
    {
        Bay(Tay(lam, nhan), () => nhan.Mat, .6f, 100f, AnhBanh, k => 48, Color.white, 7, cuoi =>
        {
            Am("hit", cuoi, nhan);
            Bung(cuoi, 16, 70, 190, 40, 500, .7f, 10, Color.white);
            var kem = Moi(AnhKem, false, 3006, 5f);
            // The cream stays opaque until age 4, then 5 − age fades it to 0 at age 5, matching
            // its 5 life.
            kem.ve = (x, k) => Dat(x, nhan.Mat, 64, Color.white, x.age > 4f ? 5 - x.age : 1);
            // Three drips at these x offsets; the middle one runs at twice the speed of the side
            // ones.
            float[] lx = { -14f, 6f, 16f }, s = { 1, 2, 1 };
            for (int i = 0; i < 3; i++)
            {
                float dich = lx[i], nh = s[i];
                var dot = Moi(AnhCham, false, 3006, 5f);
                dot.ve = (x, k) =>
                {
                    // Height grows 4 per unit of age from 5 and stops at 13 after age 2; drip
                    // length stops at 22, at age ≈ 1.83 for the middle and ≈ 3.67 for the sides.
                    float rong = 3f, cao = Mathf.Min(5 + Mathf.Min(x.age * 4, 8), 13);
                    Vector3 p = nhan.Mat + Px(dich, 20 + Mathf.Min(x.age * 6 * nh, 22));
                    Dat2(x, p, rong * 2, cao * 2, C("#fffaf3"), x.age > 4f ? 5 - x.age : 1, 0);
                };
            }
        });
    }

    #endregion
}
