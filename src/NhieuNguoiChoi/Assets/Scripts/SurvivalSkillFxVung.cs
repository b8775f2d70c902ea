/*
 * Plays the visual effects for survival skills: mine, fire and elemental explosions, flying and
 * ground blades, traps, reflect shots, teleport, hook and chain. Most effects look up a sprite set
 * by key through SurvivalSpriteFx.Bo or Co and hand frame playback to the PhatDoan coroutine.
 * Per-frame motion runs as coroutines on this instance, which the static entry points get from
 * Lay(). Temporary renderers come from TaoHinh and TaoDuong and are destroyed when their timer
 * ends. Glows go through Sang, particles through heKhoi and heSang, and nearby blasts shake the
 * view through RungGan.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public partial class SurvivalSkillFx
{
    /// <summary>Nổ mìn bằng bộ tranh riêng; thiếu tranh thì dùng tranh đặt bom nếu có.</summary>
    void NoMin(Vector2 p, float banKinh)
    {
        // If the "mindinh" set is missing, the single "datbom" clip is played at 2.2 times the
        // radius (at least 1) and nothing else runs. Otherwise the scale is radius*2/0.72, so
        // radius 1.8 gives 5.0, while radius 0.3 gives 0.83, which is raised to 1.
        Sprite[] anh = SurvivalSpriteFx.Bo("mindinh");
        if (anh == null)
        {
            if (SurvivalSpriteFx.Co("datbom"))
            {
                SurvivalSpriteFx.Choi("datbom", p, 0f, Mathf.Max(1f, banKinh * 2.2f), 12f, Color.white);
            }
            return;
        }
        StartCoroutine(PhatDoan(anh, 1, anh.Length, 20f, p, Mathf.Max(1f, banKinh * 2f / 0.72f), 0f,
            Color.white, false, 0f, null, Vector2.zero, false, LOP));
    }

    public static void LoeNhe(Vector2 p, float banKinh)
    {
        SurvivalSkillFx fx = Lay();
        // The glow size is clamped to 0.8..2.5: radius 0.3 gives 0.6, which is raised to 0.8, and
        // radius 2 gives 4, which is capped at 2.5.
        fx.Sang(p, 8, new Color(1f, 0.95f, 0.8f), Mathf.Clamp(banKinh * 2f, 0.8f, 2.5f), 0.18f);
    }

    public static bool NoMinTinh(Vector2 p, float banKinh)
    {
        // Returns false before Lay() is called, so a missing "mindinh" set creates nothing and
        // lets the caller choose another effect.
        if (!SurvivalSpriteFx.Co("mindinh")) return false;
        SurvivalSkillFx fx = Lay();
        fx.NoMin(p, banKinh);
        return true;
    }

    /// <summary>Nhát lửa: biển lửa; bản đầy đủ thêm chớp + vòng cam + tia sáng + rung nhẹ.</summary>
    void NoDaNo(Vector2 p, float banKinh, bool dayDu = false)
    {
        // A missing "hieuungno" set skips everything, including the full-version extras below. The
        // blast is lifted by 0.02 times the radius and scaled by radius*2.4/0.65 with a floor of
        // 0.9, so radius 1 gives about 3.69.
        Sprite[] anh = SurvivalSpriteFx.Bo("hieuungno");
        if (anh == null) return;
        StartCoroutine(PhatDoan(anh, 1, anh.Length, 20f, p + new Vector2(0f, 0.02f * banKinh), Mathf.Max(0.9f, banKinh * 2.4f / 0.65f), 0f,
            Color.white, false, 0f, null, Vector2.zero, false, LOP));
        // Only the full version adds the flash, an orange ring growing from 0.3 to twice the
        // radius over 0.28 s, a large glow and a 0.45 shake.
        if (!dayDu) return;
        StartCoroutine(ChopTam(p, banKinh * 2.2f, new Color(1f, 0.92f, 0.7f, 0.9f), 0.1f));
        StartCoroutine(VongLoeAnh(AnhVanhDay(), p, 0.3f, banKinh * 2f,
            new Color(1f, 0.7f, 0.35f, 1f), 0.28f));
        Sang(p, 30, new Color(1f, 0.65f, 0.25f), banKinh * 2.6f, 0.32f);
        RungGan(p, banKinh, 0.45f);
    }

    IEnumerator NoDaNoSau(Vector2 p, float banKinh, float tre)
    {
        // With tre at 0 or below there is no wait, and the full blast starts in the same frame the
        // coroutine starts.
        if (tre > 0f) yield return new WaitForSeconds(tre);
        NoDaNo(p, banKinh, true);
    }

    /// <summary>Rung nhẹ nếu chủ (người chơi Local) đứng gần nổ — nổ xa thì không rung.</summary>
    static void RungGan(Vector2 p, float banKinh, float manh)
    {
        SurvivalFighter chu = SurvivalFighter.Local;
        // With no Local fighter the distance counts as 0, so the shake plays at full strength.
        float dist = chu != null ? Vector2.Distance(chu.transform.position, p) : 0f;
        float tam = banKinh + 4f; // vùng cảm nhận quanh điểm nổ
        if (dist >= tam) return;
        // Strength falls linearly from manh at the centre to 35% of it at the edge. For example,
        // banKinh 1, manh 0.5 and dist 2.5 give tam 5, a ratio of 0.5 and k = 0.3375.
        float k = Mathf.Lerp(manh, manh * 0.35f, dist / tam);
        SurvivalHitFeel.Rung(k);
    }

    /// <summary>Vòng hiệu ứng sử dụng sprite dạng vòng — co nở + mờ dần, tự hủy.</summary>
    IEnumerator VongLoeAnh(Sprite anh, Vector2 p, float tu, float den, Color mau, float giay)
    {
        SpriteRenderer sr = TaoHinh("fx_vong_day", anh, mau, LOP + 1);
        sr.transform.position = p;
        float t = 0f;
        // The loop also ends if the renderer is destroyed elsewhere, so a missing sr is never
        // touched.
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / giay);
            // Ease-out curve: at k = 0.5 the scale is already 75% of the way from tu to den, while
            // alpha fades linearly to 0.
            float dang = 1f - (1f - k) * (1f - k);
            sr.transform.localScale = Vector3.one * Mathf.Lerp(tu, den, dang);
            Color c = mau;
            c.a = mau.a * (1f - k);
            sr.color = c;
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    /// <summary>Nổ theo nguyên tố: băng vỡ mảnh + khói lạnh, sét tỏa chùm tia, lửa cháy bốc tia sáng.</summary>
    IEnumerator NoNguyenTo(Vector2 p, float banKinh, string loai, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        // Any loai other than "no_bang" or "no_set" gets the fire colour here and the fire branch
        // below.
        Color mau = loai == "no_bang" ? new Color(0.6f, 0.92f, 1f)
            : loai == "no_set" ? new Color(1f, 0.95f, 0.5f)
            : new Color(1f, 0.6f, 0.25f);
        // The flash, two rings, glow and shake are shared by all elements; only the colour
        // differs.
        StartCoroutine(ChopTam(p, banKinh * 2.4f, Color.Lerp(mau, Color.white, 0.55f), 0.13f));
        StartCoroutine(VongLoeAnh(AnhVanhDay(), p, 0.3f, banKinh * 2f, mau, 0.3f));
        StartCoroutine(VongLoeAnh(AnhVanh(), p, 0.3f, banKinh * 2.2f, Color.Lerp(mau, Color.white, 0.3f), 0.42f));
        Sang(p, 50, mau, banKinh * 2.6f, 0.35f);
        RungGan(p, banKinh, 0.55f);
        if (loai == "no_bang")
        {
            // Ice adds 14 shards. Each of the 22 smoke puffs starts at half the radius along a
            // random vector inside the unit circle and moves along that same vector at 0.8 times
            // the radius, so puffs near the centre drift slowest.
            for (int i = 0; i < 14; i++) StartCoroutine(ManhKinh(p, mau, banKinh * 0.4f));
            for (int i = 0; i < 22; i++)
            {
                Vector2 huong = Random.insideUnitCircle;
                heKhoi.Emit(new ParticleSystem.EmitParams
                {
                    position = p + huong * banKinh * 0.5f,
                    velocity = huong * banKinh * 0.8f,
                    startLifetime = Random.Range(0.6f, 1f),
                    startSize = Random.Range(0.6f, 1.1f),
                    startColor = new Color(0.8f, 0.95f, 1f, 0.45f),
                }, 1);
            }
        }
        else if (loai == "no_set")
        {
            // Lightning starts ChumSet with 6 and a random starting angle between 0 and 360.
            StartCoroutine(ChumSet(p, banKinh * 0.75f, 6, Random.Range(0f, 360f), 180f, 0f));
        }
        else
        {
            // The fire blast runs only when its sprite set exists. Sparks still rise either way:
            // three every 0.05 s for 1.4 s, about 84 in total depending on frame timing, so this
            // coroutine stays alive for that whole time.
            if (SurvivalSpriteFx.Co("hieuungno")) NoDaNo(p, banKinh);
            float het = Time.time + 1.4f;
            while (Time.time < het)
            {
                for (int i = 0; i < 3; i++)
                {
                    Vector2 o = p + Random.insideUnitCircle * banKinh * 0.85f;
                    heSang.Emit(new ParticleSystem.EmitParams
                    {
                        position = o,
                        velocity = new Vector2(Random.Range(-0.2f, 0.2f), Random.Range(0.8f, 1.6f)),
                        startLifetime = Random.Range(0.3f, 0.5f),
                        startSize = Random.Range(0.25f, 0.5f),
                        startColor = Color.Lerp(new Color(1f, 0.85f, 0.4f), new Color(1f, 0.35f, 0.1f), Random.value),
                    }, 1);
                }
                yield return new WaitForSeconds(0.05f);
            }
        }
    }

    // ===== HOẠ TIẾT ĂN THEO TRANH =====

    /// <summary>Lưỡi bay: tranh lưỡi bay theo cung nhẹ, kèm dây nối về điểm phóng.</summary>
    IEnumerator LuoiBayAnh(Vector2 tu, Vector2 den)
    {
        Sprite[] tranh = SurvivalSpriteFx.Bo("luoi");
        Vector2 cung = den - tu;
        float dai = cung.magnitude;
        if (dai < 0.05f) yield break;
        // Flight time is one twelfth of the distance with a 0.06 s floor, so 6 units take 0.5 s.
        float giay = Mathf.Max(0.06f, dai / 12f);
        int denKhung = Mathf.Min(8, tranh.Length);
        SpriteRenderer sr = TaoHinh("fx_luoi_bay", tranh[0], Color.white, 66);
        LineRenderer day = TaoDuong("fx_day_luoi", 0.035f, new Color(0.85f, 0.78f, 0.6f, 0.8f), 65);
        day.positionCount = 2;
        float t = 0f;
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / giay);
            Vector2 v = Vector2.Lerp(tu, den, k);
            // The parabola 2k(1-k) lifts the blade by 0.5 at mid-flight and returns it to the
            // target height at the end.
            v.y += 2f * k * (1f - k); // cung nhẹ
            // Only the first 8 frames (or fewer) are stepped through; the index is capped at
            // denKhung-1 so k = 1 stays inside the array.
            int chi = Mathf.Min(denKhung - 1, Mathf.FloorToInt(k * denKhung));
            sr.sprite = tranh[chi];
            sr.transform.position = v;
            // Dividing by the first frame's width makes the blade grow from 1.1 to 1.7 world units
            // wide, whatever the sprite's pixel size.
            sr.transform.localScale = Vector3.one * (Mathf.Lerp(1.1f, 1.7f, k) / tranh[0].bounds.size.x);
            day.SetPosition(0, tu);
            day.SetPosition(1, v);
            yield return null;
        }
        // The rope is removed at once, but the blade fades over 0.18 s before MoDan finishes.
        Destroy(day.gameObject);
        yield return MoDan(sr, 0.18f);
    }

    /// <summary>Dưới chân: phần sau bộ tranh lưỡi bám theo thân đến hết thời gian, kèm bụi.</summary>
    IEnumerator LuoiDuoiChan(Transform chu, Vector2 p, float giay)
    {
        Sprite[] tranh = SurvivalSpriteFx.Bo("luoi");
        int denKhung = Mathf.Min(9, tranh.Length);
        // This is the playback time of the frames from denKhung to the end at 16 fps: with 14
        // frames, frames 9..14 make 6 frames, or 0.375 s. The hold below is giay minus that,
        // floored at 0, so the whole effect lasts about giay.
        float giayMoi = (tranh.Length - denKhung + 1) / 16f;
        DoanAnh giaTri = new DoanAnh();
        StartCoroutine(PhatDoan(tranh, denKhung, tranh.Length, 16f, p + LECH_CHAN, 2f, 0f,
            Color.white, false, Mathf.Max(0f, giay - giayMoi), chu, LECH_CHAN, false, 64, giaTri));
        Bui(p + LECH_CHAN, 6, new Color(0.75f, 0.68f, 0.52f, 0.6f), 0.5f);
        // Everything is started above; the coroutine ends at once.
        yield break;
    }

    /// <summary>Bẫy đặt xuống: ảnh mờ (bẫy của mình rõ hơn) nằm tối đa 45s, ghi vào danh sách đầu bẫy.</summary>
    IEnumerator BayDat(Vector2 p, bool laCuaToi)
    {
        Sprite[] tranh = SurvivalSpriteFx.Bo("baytroi");
        // Tâm ảnh đặt hơi trên điểm bẫy.
        Vector2 goc = p + new Vector2(0f, -0.45f) + new Vector2(0f, 0.75f);
        GameObject quay = new GameObject("fx_bay_troi_goc");
        quay.transform.position = p;
        Color mau = new Color(1f, 1f, 1f, laCuaToi ? 0.5f : 0.22f);
        SpriteRenderer mu = TaoHinh("fx_bay_troi", tranh[0], mau, 63);
        mu.sharedMaterial = SurvivalWorldBar.MatAnDen();
        // The image is parented to a root at p while keeping its own world position, so destroying
        // the root also removes the image.
        mu.transform.SetParent(quay.transform, false);
        mu.transform.position = goc;
        // Rộng cố định 4.29 đơn vị
        mu.transform.localScale = Vector3.one * (4.285714f / tranh[0].bounds.size.x);
        dauBay.Add(mu);
        // The image stays in dauBay for up to 45 s; it is taken out when the timer ends and the
        // root is destroyed.
        float het = Time.time + 45f;
        while (mu != null && Time.time < het) yield return null;
        if (mu != null) dauBay.Remove(mu);
        if (quay != null) Destroy(quay);
    }


    /// <summary>Bộ tranh phản đòn.</summary>
    public static Sprite[] KhungPhanDon() => SurvivalSpriteFx.Bo("phandon");

    /// <summary>Bẫy sập: phần sau bộ tranh bẫy phát tại chỗ, giữ thêm đến hết thời gian.</summary>
    IEnumerator BaySap(Vector2 p, float giay)
    {
        Sprite[] tranh = SurvivalSpriteFx.Bo("baytroi");
        // The offsets add up to a net 0.11 units above p.
        Vector2 goc = p + new Vector2(0f, -0.45f) + new Vector2(0f, 0.56f);
        int denKhung = Mathf.Min(12, tranh.Length);
        // Plays from frame 12 (or the last frame, if fewer) to the end at 12 fps, with a hold of
        // at least 0.3 s.
        StartCoroutine(PhatDoan(tranh, denKhung, tranh.Length, 12f, goc, 3.2f, 0f,
            Color.white, true, Mathf.Max(0.3f, giay), null, Vector2.zero, false, LOP));
        Sang(p, 10, new Color(0.8f, 0.6f, 1f), 1.2f, 0.3f);
        yield break;
    }

    /// <summary>Đạn phản đòn: mở đầu tại thân, đuôi bay thẳng đến đích, nổ chạm ở đích.</summary>
    IEnumerator DanPhanDon(Vector2 tu, Vector2 den)
    {
        Sprite[] khung = SurvivalSpriteFx.Bo("danphandon");
        Vector2 doan = den - tu;
        float dai = doan.magnitude;
        // A zero-length path falls back to pointing up, so the division never runs on a near-zero
        // length.
        Vector2 h = dai > 0.001f ? doan / dai : Vector2.up;
        // The heading angle from the x axis, minus 45: a shot going right rotates the sprite by
        // -45 degrees.
        float goc = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg - 45f;
        Vector2 tam = tu + SurvivalHaoRaldavexBua.LECH_THAN;
        int tre = Mathf.Min(4, khung.Length);
        StartCoroutine(PhatDoan(khung, 1, tre, 20f, tam, 1.6f, goc, Color.white, false, 0f,
            null, Vector2.zero, false, LOP));
        // Waits for the opening frames to finish at 20 fps: 4 frames take 0.2 s.
        yield return new WaitForSeconds(tre / 20f);
        // Đuôi bay thẳng, giữ khung 4
        if (khung.Length >= 5 && dai > 0.3f)
        {
            SpriteRenderer duoi = TaoHinh("fx_danphandon", khung[4], Color.white, 67);
            duoi.transform.rotation = Quaternion.Euler(0f, 0f, goc);
            duoi.transform.localScale = Vector3.one * (1.6f / khung[0].bounds.size.x);
            // The travel time is one sixteenth of the distance, clamped to 0.08..0.5 s: 4 units
            // take 0.25 s.
            float giay = Mathf.Clamp(dai / 16f, 0.08f, 0.5f);
            float t = 0f;
            while (t < giay && duoi != null)
            {
                t += Time.deltaTime;
                duoi.transform.position = Vector2.Lerp(tam, den, Mathf.Clamp01(t / giay));
                yield return null;
            }
            if (duoi != null) Destroy(duoi.gameObject);
        }
        // Nổ chạm tại đích
        if (khung.Length >= 6)
        {
            // The impact frames start at 6, so sets with fewer than 6 frames show only the glow at
            // the target.
            StartCoroutine(PhatDoan(khung, 6, khung.Length, 20f, den, 2.08f, 0f,
                Color.white, false, 0f, null, Vector2.zero, false, LOP));
        }
        Sang(den, 12, new Color(0.55f, 0.95f, 1f), 1.6f, 0.3f);
    }

    /// <summary>Dịch chuyển: vòng sáng tại chỗ đi, bóng thân cũ co lại, rồi vòng sáng tại chỗ đến.</summary>
    void DichChuyen(Transform chu, Vector2 tu, Vector2 den)
    {
        Sprite[] khungDen = SurvivalSpriteFx.Bo("dichchuyen");
        // This is the playback length at 12 fps (9 frames take 0.75 s), or 0.45 s when the set is
        // missing. SurvivalThanAo.ChuiRa receives this value.
        float giayPhat = khungDen != null ? khungDen.Length / 12f : 0.45f;
        if (khungDen != null)
        {
            SurvivalSpriteFx.Choi("dichchuyen", tu, 0f, 1.7f, 14f, Color.white);
        }
        // A ghost is made only when chu has a SpriteRenderer with a sprite; a null chu also skips
        // ChuiRa.
        SpriteRenderer than = chu != null ? chu.GetComponent<SpriteRenderer>() : null;
        if (than != null && than.sprite != null)
        {
            StartCoroutine(BongCoLai(than, tu));
        }
        if (khungDen != null)
        {
            StartCoroutine(CongDen(den, 0.25f));
        }
        if (chu != null) SurvivalThanAo.ChuiRa(chu, 0.25f, giayPhat);
    }

    /// <summary>Vòng sáng ở chỗ đến, hiện sau một lúc chờ.</summary>
    IEnumerator CongDen(Vector2 den, float cho)
    {
        yield return new WaitForSeconds(cho);
        SurvivalSpriteFx.Choi("dichchuyen", den, 0f, 1.7f, 12f, Color.white);
    }

    /// <summary>Bóng thân cũ: co nhỏ, xoay nửa vòng và tụt xuống trong 0.25s.</summary>
    IEnumerator BongCoLai(SpriteRenderer than, Vector2 tu)
    {
        SpriteRenderer sr = TaoHinh("fx_dc_bong", than.sprite, than.color,
            than.sortingOrder);
        // Copying the material, sorting layer and flip makes the ghost match the body it replaces
        // at the departure point.
        sr.sharedMaterial = than.sharedMaterial;
        sr.sortingLayerID = than.sortingLayerID;
        sr.flipX = than.flipX;
        sr.transform.position = tu;
        const float giay = 0.25f;
        float t = 0f;
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / giay);
            // 1-k² shrinks slowly at first and then fast: at k = 0.5 the scale is still 0.75.
            float teo = 1f - k * k;
            sr.transform.localScale = new Vector3(teo, teo, 1f);
            sr.transform.rotation = Quaternion.Euler(0f, 0f, k * 180f);
            sr.transform.position = tu + Vector2.down * (0.25f * k);
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    /// <summary>Móc: mũi móc bay rồi kéo xích đi theo.</summary>
    IEnumerator MocCau(Transform chu, Vector2 tu, Vector2 bam)
    {
        Vector2 doan = bam - tu;
        float dai = doan.magnitude;
        if (dai < 0.05f) yield break;
        Vector2 h = doan / dai;
        // The tip flies at 24 units per second. The pull is given the distance divided by 13 plus
        // 0.35 s, so 6.5 units mean 0.27 s of flight and up to 0.85 s of pull.
        float giayBay = dai / 24f;
        float giayKeo = dai / 13f;
        SpriteRenderer moc = TaoDauMoc(h);
        LineRenderer day = TaoXichDay();
        float t = 0f;
        while (t < giayBay)
        {
            t += Time.deltaTime;
            // The rope's start follows chu every frame; if chu is gone it falls back to the launch
            // point.
            Vector2 tren = chu != null ? (Vector2)chu.position : tu;
            Vector2 mui = Vector2.Lerp(tu, bam, Mathf.Clamp01(t / giayBay));
            DatMoc(moc, mui, h);
            DatDay(day, tren, mui);
            yield return null;
        }
        DatMoc(moc, bam, h);
        Sang(bam, 6, new Color(0.85f, 0.9f, 1f), 1f, 0.15f);
        float het = Time.time + giayKeo + 0.35f;
        while (Time.time < het)
        {
            Vector2 tren = chu != null ? (Vector2)chu.position : bam;
            DatDay(day, tren, bam);
            // The pull ends early once chu is within 0.65 units of the hook point or has been
            // destroyed.
            if (chu == null || Vector2.Distance(tren, bam) < 0.65f) break;
            yield return null;
        }
        Destroy(day.gameObject);
        yield return MoDan(moc, 0.12f);
    }

    /// <summary>Xích: mũi móc bay tới điểm chạm rồi cuộn về tay.</summary>
    IEnumerator XichKeo(Transform chu, Vector2 tu, Vector2 cham)
    {
        Vector2 doan = cham - tu;
        float dai = doan.magnitude;
        if (dai < 0.05f) yield break;
        Vector2 h = doan / dai;
        // The tip flies at 22 units per second.
        float giayBay = dai / 22f;
        SpriteRenderer moc = TaoDauMoc(h);
        LineRenderer day = TaoXichDay();
        float t = 0f;
        while (t < giayBay)
        {
            t += Time.deltaTime;
            Vector2 tren = chu != null ? (Vector2)chu.position : tu;
            Vector2 mui = Vector2.Lerp(tu, cham, Mathf.Clamp01(t / giayBay));
            DatMoc(moc, mui, h);
            DatDay(day, tren, mui);
            yield return null;
        }
        Sang(cham, 6, new Color(0.85f, 0.9f, 1f), 1f, 0.15f);
        // Cuộn xích: mũi kéo dần về phía chủ
        Vector2 dauXich = cham;
        while (true)
        {
            Vector2 tren = chu != null ? (Vector2)chu.position : tu;
            Vector2 phan = tren - dauXich;
            // There is no time limit: the reel stops only within 1 unit of the owner. If chu is
            // destroyed, the target becomes the fixed point tu, so the loop still ends.
            if (phan.magnitude <= 1f) break;
            // The step is 12 units per second but never longer than the remaining gap, so the tip
            // cannot overshoot. The hook faces away from the owner while it reels in.
            dauXich += phan.normalized * Mathf.Min(phan.magnitude, 12f * Time.deltaTime);
            DatMoc(moc, dauXich, -phan.normalized);
            DatDay(day, tren, dauXich);
            yield return null;
        }
        Destroy(day.gameObject);
        yield return MoDan(moc, 0.1f);
    }

    SpriteRenderer TaoDauMoc(Vector2 h)
    {
        Sprite[] tranh = SurvivalSpriteFx.Bo("moc");
        // Uses the first "moc" frame scaled to 1.1 world units wide, or a round sprite at 0.3
        // scale when the set is missing.
        SpriteRenderer moc = TaoHinh("fx_dau_moc", tranh != null ? tranh[0] : AnhTron(), Color.white, LOP + 1);
        if (tranh != null) moc.transform.localScale = Vector3.one * (1.1f / tranh[0].bounds.size.x);
        else moc.transform.localScale = Vector3.one * 0.3f;
        return moc;
    }

    static void DatMoc(SpriteRenderer moc, Vector2 dau, Vector2 h)
    {
        if (moc == null) return;
        // Uses the same minus 45 degree rotation as the reflect shot, and sets the sprite centre
        // 0.33 units behind the given tip along h.
        float goc = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg - 45f;
        moc.transform.rotation = Quaternion.Euler(0f, 0f, goc);
        moc.transform.position = dau - h * 0.33f;
    }

    LineRenderer TaoXichDay()
    {
        LineRenderer lr = TaoDuong("fx_xich_day", 0.07f, new Color(0.42f, 0.45f, 0.52f), LOP);
        lr.positionCount = 2;
        return lr;
    }

    /// <summary>
    /// Returns quietly for a null line, so callers inside coroutines do not need to check.
    /// </summary>
    static void DatDay(LineRenderer l, Vector2 a, Vector2 b)
    {
        if (l == null) return;
        l.SetPosition(0, a);
        l.SetPosition(1, b);
    }
}
