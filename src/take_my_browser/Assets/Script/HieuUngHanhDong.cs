/*
 * Plays the arrival effect for a character entering the map. The static entry point takes the
 * instance from May(), hides the character's figure (BongNguoi) and sends kinds 1 to 11 to one
 * staged animation each. Every animation reveals the figure at its own moment, lands it and calls
 * one shared finishing callback. The static bongVaoMap links each transform to the figure its
 * entry effect currently holds, so other code can ask whether an entry is running or cut it short.
 * Helpers for ground dust, squash recovery, dizzy stars and cropped cached sprites are shared by
 * the individual effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HieuUngHanhDong : MonoBehaviour
{
    public static void PhatVaoMap(int kieu, Transform nguoi, Action xong)
    {
        // In batch mode or with no transform nothing is drawn, but xong is still invoked so a
        // caller waiting on it carries on.
        if (Application.isBatchMode || nguoi == null) { xong?.Invoke(); return; }
        var h = May();
        // If starting the effect throws, the exception is logged and xong is still called so the
        // caller is not left waiting.
        try { h.ChayVaoMap(kieu, new Moc(nguoi), xong); }
        catch (Exception e) { Debug.LogException(e); xong?.Invoke(); }
    }

    public static void BoQuaVaoMap(Transform nguoi)
    {
        // Cutting an entry short returns the figure and forgets it at once. The effect's own ket
        // may still run later, and its identity check keeps it from removing a newer entry for the
        // same transform.
        if (nguoi != null && bongVaoMap.TryGetValue(nguoi, out var bong))
        {
            TraBong(bong);
            bongVaoMap.Remove(nguoi);
        }
    }

    /// <summary>
    /// True only while an entry effect still holds a figure for this transform, that is, between
    /// ChayVaoMap registering it and ket or BoQuaVaoMap removing it.
    /// </summary>
    public static bool DangVaoMap(Transform nguoi)
    {
        return nguoi != null && bongVaoMap.ContainsKey(nguoi);
    }

    // ----- Animation VÀO MAP dùng chung cho mọi hiệu ứng -----

    /// <summary>Ẩn bóng người trong lúc chạy hiệu ứng vào map (kiểu 1-11); khi xong hoặc quá 7 giây
    /// thì trả bóng và gọi xong.</summary>
    void ChayVaoMap(int kieu, Moc nhan, Action xong)
    {
        BongNguoi bong = TaoBong(nhan);
        // Without a figure there is nothing to animate, so the caller is released immediately.
        if (bong == null) { xong?.Invoke(); return; }
        // The figure starts invisible, and each kind sets alpha back to 1 at the moment the
        // character should appear.
        bong.alpha = 0f;
        // A second entry for the same transform overwrites this slot, so the earlier ket will find
        // a different figure and leave the slot alone.
        bongVaoMap[nhan.tf] = bong;
        Action ket = delegate
        {
            TraBong(bong);
            // The entry is removed only if it still holds this exact figure, so a finished old
            // effect cannot erase a newer one.
            if (nhan.tf != null && bongVaoMap.TryGetValue(nhan.tf, out var cu) && cu == bong)
                bongVaoMap.Remove(nhan.tf);
            xong?.Invoke();
        };
        // The timer calls ket only while bong.tra is still false, so an animation that already
        // finished does not trigger a second ket.
        Sau(7f, delegate { if (!bong.tra) ket(); }); // phòng hờ nếu hiệu ứng bị dừng giữa chừng
        switch (kieu)
        {
            case 1: VmMayBay(nhan, bong, ket); break;
            case 2: VmCo(nhan, bong, ket); break;
            case 3: VmChuotChui(nhan, bong, ket); break;
            case 4: VmSaoBang(nhan, bong, ket); break;
            case 5: VmKhinhKhiCau(nhan, bong, ket); break;
            case 6: VmDiaBay(nhan, bong, ket); break;
            case 7: VmCauVong(nhan, bong, ket); break;
            case 8: VmCayDau(nhan, bong, ket); break;
            case 9: VmBongBay(nhan, bong, ket); break;
            case 10: VmHopQua(nhan, bong, ket); break;
            case 11: VmLocXoay(nhan, bong, ket); break;
            // Unknown kinds finish at once, returning the figure and calling xong.
            default: ket(); break;
        }
    }

    /// <summary>
    /// Returns the foot point moved by dxPx on the first axis and by lenPx passed negated on the
    /// second. Positive lenPx therefore goes the same way as the negative offsets this file uses to
    /// raise text and particles.
    /// </summary>
    static Vector3 Tren(Moc nhan, float dxPx, float lenPx) // điểm lệch từ chân nhân vật (px)
    {
        return nhan.Chan + Px(dxPx, -lenPx);
    }

    /* Bóng bị ép xuống `ep` rồi phục hồi dần trong `giay` giây, xong thì gọi ket. */
    void DapDat(BongNguoi b, float ep, float giay, Action ket)
    {
        // Lift and rotation are cleared so the recovery starts flat on the ground. The squash then
        // shrinks linearly: with ep 0.4, at k 0.5 it is 0.2.
        b.ep = ep; b.nangPx = 0f; b.xoayDo = 0f;
        var h = Moi(null, false, giay);
        h.ve = delegate(Hat x, float k) { b.ep = ep * (1f - k); };
        h.xong = delegate { ket(); };
    }

    /* Bụi và đất văng ra hai phía khi vật chạm đất; `to` là độ lớn. */
    void BuiDat(Moc nhan, Vector3 o, float to)
    {
        // Shake size and length scale with to. With to 1.35 they are 10.8 and 0.243.
        RungManHinh.RungNeuGan(o, 8f * to, 0.18f * to);
        var vong = Moi(AnhVong, false, 0.6f);
        vong.ve = delegate(Hat x, float k)
        {
            // The ring grows from 0.2 to 1.2 times its base size while its opacity falls from 0.9
            // to 0.
            Dat2(x, o, 380f * to * (0.2f + k), 114f * to * (0.2f + k), C("#f0e1be"), 0.9f * (1f - k));
        };
        for (int i = 0; i < 18; i++)
        {
            // Even and odd indices alternate sides, giving nine puffs to each side.
            float dau = (i % 2 == 0 ? 1f : -1f);
            float mo = R(90f, 260f) * to;
            var u = Moi(AnhTron, false, R(0.7f, 1.1f));
            u.p = o + Px(dau * R(5f, 30f), -R(0f, 10f));
            u.v = Px(dau * mo, -R(10f, 70f) * to);
            u.keo = 3.2f;
            u.r = R(24f, 44f) * to;
            u.ve = delegate(Hat x, float k)
            {
                Dat(x, x.p, x.r * (0.7f + k * 0.9f), k < 0.3f ? C("#f3e6c8") : C("#dcc9a2"), 0.8f * (1f - k), 0f);
            };
        }
        for (int i = 0; i < 12; i++)
        {
            // The angle range keeps the sine negative, so every clod is thrown with a rising
            // vertical component.
            float tia = R(-2.9f, -0.25f);
            float ap = R(150f, 300f) * to;
            var d = Moi(AnhVuong, false, 0.9f);
            d.p = o + Px(0f, -6f);
            d.v = Px(Mathf.Cos(tia) * ap, Mathf.Sin(tia) * ap);
            d.g = 9.225f;
            d.r = R(0f, 360f);
            Color mau = i % 2 == 0 ? C("#8a5a2b") : C("#6d4520");
            // The clod captures the impact height, and once it has fallen more than 0.041 below
            // it, the velocity and g are zeroed so it rests where it landed while fading.
            float dat = o.y;
            d.ve = delegate(Hat x, float k)
            {
                if (x.p.y < dat - 0.041f) { x.v = Vector3.zero; x.g = 0f; } // cắm đất rồi thì giữ yên
                Dat2(x, x.p, 8f, 6f, mau, MoCuoi(k, 0.7f), x.r + t * 340f);
            };
        }
    }

    void VongChoang(Moc nhan, BongNguoi b, float song)
    {
        for (int i = 0; i < 3; i++)
        {
            // 2.094 rad is about a third of a turn, so the three stars circle the head evenly
            // spaced.
            float lech = i * 2.094f;
            var s = Moi(AnhSao, false, song);
            s.ve = delegate(Hat x, float k)
            {
                float ang = t * 6f + lech;
                // Subtracting b.nangPx keeps the ring on the head while the figure is lifted.
                Vector3 dau = nhan.Dau + Px(Mathf.Cos(ang) * 30f, -12f + Mathf.Sin(ang) * 8f - (b != null ? b.nangPx : 0f));
                Dat(x, dau, 16f, C("#ffe066"), MoCuoi(k, 0.75f), t * 290f);
            };
        }
    }

    // ----- ảnh Va Vao Map gốc (nền trong suốt) + cắt -----

    /// <summary>Cắt ảnh HanhDongVV/ten theo chiều cao, từ tỉ lệ tuDuoi đến denDuoi (đếm từ dưới lên),
    /// có lưu đệm theo khoá.</summary>
    static Sprite AnhVVCat(string ten, float tuDuoi, float denDuoi, float pivotY = 0.5f)
    {
        // The key combines the name and both fractions, so each distinct crop is loaded and built
        // once.
        string khoa = ten + "#cat" + tuDuoi + "-" + denDuoi;
        if (anhVV.TryGetValue(khoa, out var co)) return co;
        Texture2D tex = Resources.Load<Texture2D>("HanhDongVV/" + ten);
        if (tex != null)
        {
            tex.filterMode = FilterMode.Point;
            // Example: a 200-pixel-tall texture with tuDuoi 0.25 and denDuoi 0.75 gives rows 50 to
            // 150, a height of 100. Max(1) keeps one row when both fractions round to the same
            // value. Pixels per unit equals the texture width, so the sprite is one unit wide.
            int day = Mathf.RoundToInt(tex.height * tuDuoi), dinh = Mathf.RoundToInt(tex.height * denDuoi);
            co = Sprite.Create(tex, new Rect(0, day, tex.width, Mathf.Max(1, dinh - day)),
                               new Vector2(0.5f, pivotY), tex.width, 0, SpriteMeshType.FullRect);
        }
        // A missing texture caches null as well, so later calls return null without loading again.
        anhVV[khoa] = co;
        return co;
    }

    /*
     * Kiểu 1: máy bay bay ngang qua, bóng người rơi từ trên cao xuống đất.
     */
    void VmMayBay(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite anh = AnhVV("may_bay", 0.5f, 0.5f);
        float rong = RongVV(anh, 2.2f);
        Vector3 vi = Vector3.zero;
        Am("ui_whoosh", nhan.Chan, nhan);
        var x1 = Moi(anh, false, 3006, 3.4f);
        x1.ve = delegate(Hat x, float k)
        {
            // The plane's timeline has three phases. Up to 0.95 s it eases in toward the
            // character. From 0.95 to 1.55 s it hovers, with a dip between 1.15 and 1.55 s. After
            // that it speeds away and climbs. nang is used as the sideways offset and ngang as the
            // height.
            float a = x.age;
            float nang;
            float ngang = 360f;
            float lac = 0f;
            if (a < 0.95f)
            {
                // Ease-out: at a 0.475, 1 − 0.5^1.6 ≈ 0.67, so nang ≈ −284, already two thirds of
                // the way in.
                nang = Mathf.Lerp(-860f, 0f, 1f - Mathf.Pow(1f - a / 0.95f, 1.6f));
            }
            else if (a < 1.55f)
            {
                nang = (a - 0.95f) * 90f;
                float h = (a - 1.15f) / 0.4f;
                if (h > 0f && h < 1f)
                {
                    ngang -= Mathf.Sin(h * Mathf.PI) * 26f;
                    lac = -Mathf.Sin(h * Mathf.PI) * 10f;
                }
            }
            else
            {
                float tt = a - 1.55f;
                // Departure grows quadratically: at tt 0.5, nang is 54 + 225 + 60 = 339.
                nang = 54f + tt * tt * 900f + tt * 120f;
                ngang = 360f + tt * tt * 160f;
                lac = 10f * Mathf.Min(1f, tt * 4f);
            }
            ngang += Mathf.Sin(t * 9f) * 2.5f;
            vi = Tren(nhan, nang, ngang);
            Dat(x, vi, rong, Color.white, 1f, lac);
            // Once departing, puffs are spawned on 95% of frames instead of 35%, and they are
            // faster, bigger and sometimes golden.
            bool chay = a > 1.55f;
            if (UnityEngine.Random.value < (chay ? 0.95f : 0.35f))
            {
                var u = Moi(AnhTron, false, chay ? 0.7f : 0.9f);
                u.p = vi + Px(-rong * 0.45f + R(-4f, 4f), R(-6f, 8f));
                u.v = Px(-R(40f, 90f) * (chay ? 2f : 1f), R(-10f, 10f));
                u.keo = 2f;
                u.r = R(14f, 24f) * (chay ? 1.3f : 1f);
                Color bui = chay && UnityEngine.Random.value < 0.3f ? C("#ffd27a") : C("#f4f4f4");
                u.ve = delegate(Hat y, float kk) { Dat(y, y.p, y.r * (0.6f + kk * 0.8f) * 2f, bui, (1f - kk) * 0.6f); };
            }
        };
        // The figure appears at 0.95 s, when the plane arrives, and falls 330 px with a k² curve
        // so it speeds up. The sideways jitter lasts until landing.
        Sau(0.95f, delegate
        {
            b.alpha = 1f;
            float h = 330f;
            b.nangPx = h;
            var x2 = Moi(null, false, 0.55f);
            x2.ve = delegate(Hat x, float k) { b.nangPx = h * (1f - k * k); b.lechPx = Mathf.Sin(k * 20f) * 3f; };
            // Landing resets the jitter, then plays the crash sound, dust, text and a 0.4 squash
            // that recovers in 0.45 s before ket runs.
            x2.xong = delegate
            {
                b.lechPx = 0f;
                Am("rock_crash", nhan.Chan, nhan);
                BuiDat(nhan, nhan.Chan, 1.35f);
                ChuNay(L.T("Uỵch!"), C("#fff1c9"), C("#5b3416"), 36f, 0.9f, delegate { return Tren(nhan, 80f, 60f); });
                DapDat(b, 0.4f, 0.45f, ket);
            };
        });
        // Fires as the departure starts. vi is the plane's latest position, captured by the
        // closure.
        Sau(1.56f, delegate { ChuNay(L.T("Vút!"), C("#e6f6ff"), C("#1f4a6e"), 34f, 0.9f, delegate { return vi + Px(40f, -40f); }); });
    }

    /*
     * Kiểu 2: cò bay tới thả bọc xuống chỗ nhân vật, bọc lắc rồi bung ra thành tim và sao.
     */
    void VmCo(Moc nhan, BongNguoi b, Action ket)
    {
        Sprite co = AnhVV("co", 0.5f, 0.5f);
        Sprite boc = AnhVV("boc", 0.5f, 0.5f);
        float rongCo = RongVV(co, 2.6f);
        Vector3 bocVi = Vector3.zero;
        var x1 = Moi(co, false, 3006, 3f);
        var day = Moi(AnhVuong, false, 3005, 1.3f);
        var hopB = Moi(boc, false, 3006, 1.3f);
        // The stork glides in for 1.3 s, the same lifetime as the string and bundle particles,
        // then climbs away.
        x1.ve = delegate(Hat x, float k)
        {
            float a = x.age;
            float nang, ngang;
            Vector3 mo;
            if (a < 1.3f)
            {
                float tt = Em(a / 1.3f);
                nang = Mathf.Lerp(780f, 70f, tt);
                ngang = Mathf.Lerp(380f, 255f, tt);
            }
            else
            {
                float sau = a - 1.3f;
                nang = 70f - sau * sau * 520f - sau * 160f;
                ngang = 255f + sau * sau * 240f + sau * 40f;
            }
            ngang += Mathf.Sin(t * 10f) * 6f;
            mo = Tren(nhan, nang, ngang);
            Dat(x, mo, rongCo, Color.white, 1f, Mathf.Sin(t * 2f) * 2.3f);
            // The string and bundle follow the stork only while it carries them. After 1.3 s the
            // second particle takes over the bundle.
            if (a < 1.3f)
            {
                Vector3 tayDu = mo + Px(-rongCo * 0.42f, 6f);
                bocVi = tayDu + Px(Mathf.Sin(t * 3f) * 4f, 56f);
                Dat2(day, (tayDu + bocVi + Px(0f, -20f)) * 0.5f, 2f,
                     Mathf.Abs(tayDu.y - bocVi.y) / U - 20f, C("#e8dcc0"), 1f);
                Dat(hopB, bocVi, RongVV(boc, 2.4f), Color.white, 1f, Mathf.Sin(t * 3f) * 8f);
            }
        };
        Sau(1.3f, delegate
        {
            // b0 freezes the last carried position so the drop starts exactly where the bundle
            // was.
            Vector3 b0 = bocVi;
            var x2 = Moi(boc, false, 3006, 1.95f);
            x2.ve = delegate(Hat x, float k)
            {
                float a = x.age;
                float rung = 0f, phong = 1f;
                Vector3 mn;
                if (a < 0.55f)
                {
                    mn = Vector3.Lerp(b0, Tren(nhan, 0f, 14f), a / 0.55f);
                    // Sideways motion is linear but height follows the squared fraction, so the
                    // bundle drops faster as it falls.
                    mn.y = Mathf.Lerp(b0.y, Tren(nhan, 0f, 14f).y, (a / 0.55f) * (a / 0.55f));
                    rung = Mathf.Sin(a * 9f) * 14f;
                }
                else
                {
                    mn = Tren(nhan, 0f, 14f);
                    // co1 makes the landing dust puff happen once, not every frame.
                    if (!x.co1)
                    {
                        x.co1 = true;
                        Khoi(nhan.Chan, 6, C("#f0e1be"), 0.6f, -20f);
                    }
                    float tay = a - 0.58f;
                    // Two wiggles, from 0.58 to 0.93 s and from 1.03 to 1.38 s, each one full sine
                    // cycle, with the second stronger.
                    if (tay > 0f && tay < 0.35f) rung = Mathf.Sin(tay / 0.35f * Mathf.PI * 2f) * 16f;
                    if (tay > 0.45f && tay < 0.8f) rung = Mathf.Sin((tay - 0.45f) / 0.35f * Mathf.PI * 2f) * 20f;
                }
                // After 1.5 s the bundle swells before bursting. At 1.95 s its scale is 1 + 0.45 ×
                // 1.4 = 1.63, with a small flutter on width.
                float vot = a > 1.5f ? 1f + (a - 1.5f) * 1.4f : 1f;
                if (a > 1.5f) phong = 1f + Mathf.Sin(t * 40f) * 0.06f;
                Dat2(x, mn, RongVV(boc, 2.4f) * vot * phong, CaoVV(boc, 2.4f) * vot, Color.white, 1f, rung);
            };
            x2.xong = delegate
            {
                Am("box_appear", nhan.Chan, nhan);
                Chop(nhan.Nguc, 0.2f);
                Khoi(nhan.Nguc, 16, C("#ffc2dc"), 1.2f, -60f);
                for (int i = 0; i < 8; i++)
                {
                    float ang = R(-2.8f, -0.3f);
                    float toc = R(80f, 170f);
                    // Eight hearts leave the chest at angles in the upper half, so they fan upward
                    // before g acts on them.
                    var r = Moi(AnhTim, false, 1f);
                    r.p = nhan.Nguc;
                    r.v = Px(Mathf.Cos(ang) * toc, Mathf.Sin(ang) * toc);
                    r.g = 1.64f;
                    r.ve = delegate(Hat xx, float k2) { Dat(xx, xx.p, 15f, C("#ff6f9e"), 1f - k2); };
                }
                SaoTung(nhan.Nguc, 10, C("#fff0a8"), 200f);
                ChuNay(L.T("Tèn ten!"), C("#ffe1ee"), C("#7a2a4a"), 34f, 1.1f, delegate { return nhan.Dau + Px(0f, -40f); });
                // The character appears as the bundle bursts, hops 16 px and lands with a light
                // 0.15 squash before ket.
                b.alpha = 1f;
                var aDau = Moi(null, false, 0.35f);
                aDau.ve = delegate(Hat x, float k) { b.nangPx = Mathf.Sin(Mathf.PI * k) * 16f; };
                aDau.xong = delegate { DapDat(b, 0.15f, 0.2f, ket); };
            };
        });
    }

    /*
     * Kiểu 3: chuột chũi đào đường hầm tới, đất bụp lên, bóng người bị hất lên rồi rơi xuống.
     */
    void VmChuotChui(Moc nhan, BongNguoi b, Action ket)
    {
        // The tunnel pieces take one less than nhan.ThuTu as the value other effects set to 3006,
        // placing them one step below the character.
        int sauNguoi = nhan.ThuTu - 1;
        var vet = Moi(AnhVuong, false, sauNguoi, 1.75f);
        var cuaXa = Moi(AnhCham, false, sauNguoi, 1.75f);
        var cuaGan = Moi(AnhCham, false, sauNguoi, 1.75f);
        cuaXa.ve = delegate(Hat x, float k)
        {
            // The mound eases from 350 px on one side to 80 px past the feet over 1.25 s, then
            // trembles in place.
            float ti = x.age < 1.25f ? Mathf.Lerp(-350f, 80f, 1f - Mathf.Pow(1f - x.age / 1.25f, 2f)) : 80f;
            float rung = x.age > 1.25f ? Mathf.Sin(t * 60f) * 3f : 0f;
            float gan = Mathf.Sin(t * 14f) * 3f;
            Vector3 mn = Tren(nhan, ti + rung, 2f);
            Dat2(x, mn, 100f, (44f + gan) * 2f * 0.5f, C("#6d4524"), 1f);
            Dat2(cuaGan, mn + Px(0f, -4f), 84f, (36f + gan) * 0.5f * 2f * 0.9f, C("#7a5230"), 1f);
            // chieu is the distance travelled, and the trail is centred halfway. At ti 80, chieu
            // is 430 and the trail is centred at −135.
            float chieu = ti - -350f;
            Dat2(vet, Tren(nhan, -350f + chieu / 2f, -1f), chieu, 5f, new Color(0.35f, 0.23f, 0.11f, 0.55f), 1f);
            if (x.age < 1.25f && UnityEngine.Random.value < 0.6f)
            {
                var bui = Moi(AnhVuong, false, sauNguoi, 0.5f);
                bui.p = mn + Px(-10f, -6f);
                bui.v = Px(-R(20f, 60f), -R(60f, 120f));
                bui.g = 5.125f;
                bui.ve = delegate(Hat xx, float k2) { Dat(xx, xx.p, 4f, C("#7a4f24"), 1f); };
            }
            // co1 limits the arrival shake to one time.
            if (x.age > 1.25f && !x.co1)
            {
                x.co1 = true;
                RungManHinh.RungNeuGan(nhan.Chan, 4f, 0.25f);
            }
        };
        // At 1.75 s, when the tunnel particles expire, the ground bursts at the mound's resting
        // point.
        Sau(1.75f, delegate
        {
            Vector3 lo = Tren(nhan, 80f, 2f);
            Am("rock_fall", lo, nhan);
            Chop(lo, 0.12f);
            for (int i = 0; i < 22; i++)
            {
                float tia = R(-2.6f, -0.5f);
                float ap = R(160f, 340f);
                var r = Moi(AnhVuong, false, 1.1f);
                r.p = lo + Px(0f, -8f);
                r.v = Px(Mathf.Cos(tia) * ap, Mathf.Sin(tia) * ap);
                r.g = 8.2f;
                r.r = R(0f, 360f);
                Color mau = i % 2 == 0 ? C("#7a4f24") : C("#5d3a1a");
                r.ve = delegate(Hat x, float k)
                {
                    // A clod that falls back below the hole stops falling and keeps 30% of its
                    // sideways speed, so it skids and rests.
                    if (x.p.y < lo.y - 0.082f && x.v.y < 0f) { x.v = new Vector3(x.v.x * 0.3f, 0f, 0f); x.g = 0f; }
                    Dat2(x, x.p, 10f, 8f, mau, MoCuoi(k, 0.7f), x.r + t * 400f);
                };
            }
            Khoi(lo + Px(0f, -10f), 10, new Color(0.78f, 0.67f, 0.47f, 0.8f), 1f, -20f);
            var hoX = Moi(AnhCham, false, sauNguoi, 2.6f);
            var hoG = Moi(AnhCham, false, sauNguoi, 2.6f);
            hoX.ve = delegate(Hat x, float k)
            {
                float bien = MoCuoi(k, 0.75f);
                Dat2(x, lo, 72f, 24f, C("#5a3a1c"), bien);
                Dat2(hoG, lo + Px(0f, 1f), 52f, 16f, C("#2a1a0c"), bien);
            };
            ChuNay(L.T("Bụp!"), C("#fff1c9"), C("#5b3416"), 32f, 0.9f, delegate { return lo + Px(60f, -70f); });
            // The figure appears 80 px over at the hole and slides back to its place while arcing
            // 120 px up, then lands with dust and a squash.
            b.alpha = 1f;
            b.lechPx = 80f;
            var aDau = Moi(null, false, 0.75f);
            aDau.ve = delegate(Hat x, float k) { b.lechPx = Mathf.Lerp(80f, 0f, k); b.nangPx = Mathf.Sin(Mathf.PI * k) * 120f; };
            aDau.xong = delegate
            {
                b.lechPx = 0f;
                BuiDat(nhan, nhan.Chan, 0.6f);
                DapDat(b, 0.3f, 0.35f, ket);
            };
            // Pivot 0 anchors the mole at its bottom edge, so shrinking its height makes it sink
            // into the hole.
            Sprite chuot = AnhVV("chuot_chui", 0.5f, 0f);
            var x2 = Moi(chuot, false, sauNguoi, 1.6f);
            x2.ve = delegate(Hat x, float k)
            {
                float tt = x.age - 0.55f;
                // The mole stays invisible for 0.55 s after the burst. It then rises over 0.25 s,
                // wiggles, and sinks back after 0.85 s.
                if (tt < 0f) { x.sr.color = Clear; return; }
                float bienMo = tt < 0.25f ? Em(tt / 0.25f) : (tt > 0.85f ? 1f - Em((tt - 0.85f) / 0.2f) : 1f);
                float chuyen = tt > 0.3f && tt < 0.85f ? Mathf.Sin(t * 8f) * 7f : 0f;
                Dat2(x, lo + Px(0f, 4f), RongVV(chuot, 2f), CaoVV(chuot, 2f) * Mathf.Clamp01(bienMo), Color.white, 1f, chuyen);
            };
        });
    }

    /* Kiểu 4: sao băng lao xuống chỗ nhân vật rồi nổ, để lại hố cháy và khói.
     */
    void VmSaoBang(Moc nhan, BongNguoi b, Action ket)
    {
        BauTroi(nhan, 2.8f, 0.45f, true);
        // The meteor starts 560 px out on both offsets and ends just above the feet.
        Vector3 tu = Tren(nhan, 560f, 560f);
        Vector3 den = Tren(nhan, 0f, 18f);
        Am("ui_whoosh", den, nhan);
        var vet = Moi(AnhVet, true, 0.6f);
        var vien = Moi(AnhTron, true, 0.6f);
        float goc = Mathf.Atan2(den.y - tu.y, den.x - tu.x) * Mathf.Rad2Deg;
        vien.ve = delegate(Hat x, float k)
        {
            // Position follows k², so the meteor speeds up as it nears the ground.
            float tt = k * k;
            Vector3 mn = Vector3.Lerp(tu, den, tt);
            Dat(x, mn, 80f, new Color(1f, 1f, 0.94f), 1f);
            // The trail is 0.32 of the path long, its centre is placed half that length behind the
            // head, and goc + 180 points it back along the path.
            Dat2(vet, mn - (den - tu).normalized * (0.32f * Vector3.Distance(tu, den) * 0.5f),
                 Vector3.Distance(tu, den) * 0.32f / U, 18f, new Color(1f, 0.75f, 0.35f), 0.9f, goc + 180f);
            if (UnityEngine.Random.value < 0.8f)
                Lap(mn + Px(R(-8f, 8f), R(-8f, 8f)), Px(R(-30f, 30f), R(-20f, 20f)), 14f, 0.5f, Color.white, 0f);
        };
        vien.xong = delegate
        {
            Am("explosion", den, nhan);
            Chop(den, 0.75f);
            RungManHinh.RungNeuGan(den, 10f, 0.32f);
            // The crater and its glowing rim sit one step below the character's value, so they
            // draw under the figure.
            var ho = Moi(AnhCham, false, nhan.ThuTu - 1, 2.6f);
            var vienHo = Moi(AnhVong, true, nhan.ThuTu - 1, 2.6f);
            ho.ve = delegate(Hat x, float k)
            {
                float bien = MoCuoi(k, 0.7f);
                Dat2(x, nhan.Chan, 140f, 36f, C("#3b2a1c"), bien);
                Dat2(vienHo, nhan.Chan, 150f, 40f, C("#ffaa46"), 0.9f * (1f - k));
            };
            for (int i = 0; i < 70; i++)
            {
                // Angles from −π to 0 throw the 70 sparks across the upper half-circle.
                float ang = R(-Mathf.PI, 0f);
                float toc = R(150f, 420f);
                var r = Moi(AnhCham, true, R(0.7f, 1.2f));
                r.p = Tren(nhan, 0f, 12f);
                r.v = Px(Mathf.Cos(ang) * toc, Mathf.Sin(ang) * toc);
                r.g = 3.895f;
                r.keo = 1.5f;
                Color mau = i % 3 == 0 ? C("#fff4c2") : C("#ffb347");
                r.ve = delegate(Hat x, float k) { Dat(x, x.p, 6f * (1f - k * 0.4f), mau, MoCuoi(k, 0.55f)); };
            }
            // Ten smoke puffs are staggered 0.08 s apart so the plume builds up over 0.72 s.
            for (int i = 0; i < 10; i++)
                Sau(i * 0.08f, delegate
                {
                    var d = Moi(AnhTron, false, 1.6f);
                    d.p = Tren(nhan, R(-50f, 50f), R(0f, 20f));
                    d.v = Px(0f, -R(30f, 60f));
                    d.r = R(28f, 48f);
                    d.ve = delegate(Hat x, float k) { Dat(x, x.p, x.r * (0.6f + k), C("#8a8a8a"), Mathf.Sin(Mathf.PI * k) * 0.5f); };
                });
            ChuNay(L.T("ĐÙNG!"), C("#ffe9a8"), C("#6b2a12"), 40f, 1f, delegate { return Tren(nhan, 110f, 110f); });
            // The figure appears already squashed at 0.45 and eases back over 1.4 s, while the
            // dizzy stars run 1.6 s, so ket is called before the stars end.
            b.alpha = 1f;
            b.ep = 0.45f; // bóng bị ép xuống rồi phục hồi dần
            VongChoang(nhan, b, 1.6f);
            var aDau = Moi(null, false, 1.4f);
            aDau.ve = delegate(Hat x, float k) { b.ep = 0.45f * (1f - Em(k)); };
            aDau.xong = delegate { ket(); };
        };
    }
}
