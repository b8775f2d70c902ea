using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng hình cho các chiêu vẽ bằng sprite sheet (trường kỹ năng).
/// </summary>
public partial class SurvivalSkillFx : MonoBehaviour
{
    // ──────────────── mìn ném xuống đất ────────────────
    private IEnumerator MinAnNamCho(Vector2 diem, Vector2 tuNem, float bay)
    {
        Sprite[] dai = SurvivalSpriteFx.Bo("minan");
        SpriteRenderer sr = TaoHinh("fx_min_an", dai != null ? dai[0] : AnhMin(),
            new Color(1f, 1f, 1f, 0.75f), 64);
        if (dai != null)
        {
            sr.transform.localScale = Vector3.one
                * (2.2f / dai[0].bounds.size.x);
        }
        else
        {
            sr.transform.localScale = Vector3.one * 0.5f;
        }
        // Điểm chạm đất của sprite nằm hơi cao hơn điểm rơi.
        Vector2 dat = diem + new Vector2(0f, 0.396f);

        float t0 = Time.time;
        while (sr != null && Time.time - t0 < bay)
        {
            // Guards the division. With bay of 0 or less the loop never runs anyway and the mine
            // lands at once.
            float p = (Time.time - t0) / Mathf.Max(0.01f, bay);
            Vector2 v = Vector2.Lerp(tuNem, dat, p);
            // Adds a parabolic arc on top of the straight line, peaking 0.6 units higher at p 0.5.
            v.y += 2.4f * p * (1f - p);
            sr.transform.position = v;
            yield return null;
        }
        // If the sprite was destroyed mid-flight, it is never registered in minAnHinh.
        if (sr == null) yield break;
        sr.transform.position = dat;

        // Stored under the drop point, not the raised landing point, because XoaMinAn matches
        // against the drop point.
        minAnHinh.Add(new KeyValuePair<Vector2, SpriteRenderer>(diem, sr));
        float het = Time.time + 20f;
        while (sr != null && Time.time < het)
        {
            if (dai != null)
                sr.sprite = dai[Mathf.FloorToInt((Time.time - t0) * 10f) % dai.Length];
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    private void XoaMinAn(Vector2 diem)
    {
        // Walks backwards so RemoveAt does not skip entries. Dead entries met on the way are
        // dropped. Only the first mine within 0.3 is removed.
        for (int i = minAnHinh.Count - 1; i >= 0; i--)
        {
            var it = minAnHinh[i];
            SpriteRenderer sr = it.Value;
            if (sr == null) { minAnHinh.RemoveAt(i); continue; }
            if (Vector2.Distance(it.Key, diem) <= 0.3f)
            {
                Destroy(sr.gameObject);
                minAnHinh.RemoveAt(i);
                return;
            }
        }
    }

    // ───────── gai băng mọc ngay trước mặt ─────────
    /// <summary>
    /// Gai băng mọc lần lượt theo hướng đánh, mỗi gai một chiếc cách đều
    /// như chuỗi sát thương đang chém tới.
    /// </summary>
    private IEnumerator GaiBangMoc(Vector2 tu, Vector2 den, float giay)
    {
        Sprite[] gai = SurvivalSpriteFx.Bo("gaibang");
        Vector2 tria = den - tu; float d = tria.magnitude;
        // A zero-length direction falls back to straight down.
        Vector2 h = d > 0.001f ? tria / d : Vector2.down;
        // One spike per 0.9 units, plus one at the start, clamped to 1..8. A distance of 3.6 gives
        // 5 spikes.
        int soGai = Mathf.Clamp(Mathf.RoundToInt(d / 0.9f) + 1, 1, 8);
        for (int i = 0; i < soGai; i++)
        {
            Vector2 tai = tu + h * 0.9f * i;
            if (gai != null)
            {
                // Spike i starts 0.05*i s later and lives 0.05*i s less, so all spikes end
                // together. With giay 1, the fourth spike (i 3) starts at 0.15 s and lasts 0.85 s.
                StartCoroutine(PhatBaDoan(gai, 1, 8, 9,
                    19, 20, gai.Length, 22f,
                    tai + new Vector2(0f, 0.296f),
                    1.7f, giay - 0.05f * i, null, Vector2.zero, Color.white,
                    LOP, null, null, false, 0f, false));
            }
            Bui(tai, 3, new Color(0.8f, 0.95f, 1f, 0.5f), 0.3f);
            yield return new WaitForSeconds(0.05f);
        }
    }

    // ──────────────── hạt bay dồn về một điểm ────────────────
    /// <summary>
    /// 6 đốm huyết bay về đúng một điểm. Vận tốc được chia theo quãng đường
    /// để đốm nào cũng đến nơi cùng lúc, bất kể xa hay gần.
    /// </summary>
    private IEnumerator DongMau(Vector2 tu, Vector2 den)
    {
        return DongHat(tu, den, new Color(1f, 0.15f, 0.2f, 1f), 0f);
    }

    private IEnumerator DongHat(Vector2 tu, Vector2 den, Color mau, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        for (int i = 0; i < 6; i++)
        {
            Vector2 chech = UnityEngine.Random.insideUnitCircle * 0.3f;
            heSang.Emit(new ParticleSystem.EmitParams
            {
                position = tu + chech,
                velocity = (den - tu - chech) / 0.35f,
                startLifetime = 0.35f,
                startSize = UnityEngine.Random.Range(0.12f, 0.22f),
                startColor = mau
            }, 1);
            yield return new WaitForSeconds(0.03f);
        }
    }

    /// <summary>
    /// Bóng ma: thân nhuốm xanh lam, độ mờ nhấp nháy trong suốt thời gian chiêu.
    /// Khi đang tàng hình thì giữ nguyên màu hiện có. Hết giờ trả màu và độ mờ
    /// về đúng trạng thái (tàng hình hay không).
    /// </summary>
    private IEnumerator BongMa(Transform chu, float giay)
    {
        SpriteRenderer than = chu.GetComponent<SpriteRenderer>();
        SurvivalFighter f = chu.GetComponent<SurvivalFighter>();
        float het = Time.time + giay;
        while (than != null && Time.time < het)
        {
            Color sau = than.color;
            if (!(f != null && f.IsClientInitialized && f.tangHinh.Value))
            {
                // Alpha oscillates between 0.4 and 0.6.
                than.color = new Color(0.55f, 0.75f, 1f,
                    0.5f + 0.1f * Mathf.Sin(Time.time * 10f));
            }
            else
            {
                // While invisible, the colour read at the top of this pass is written back, so the
                // invisibility alpha is left alone.
                than.color = sau;
            }
            yield return null;
        }
        // Colour is restored only for an initialized fighter that is not a soul. Alpha becomes
        // 0.35 for the owner while invisible, 0 for others while invisible, and 1 when visible.
        if (than != null && f != null && f.IsClientInitialized && !f.laHon.Value)
        {
            Color dang = Color.white;
            dang.a = f.tangHinh.Value ? (f.IsOwner ? 0.35f : 0f) : 1f;
            than.color = dang;
        }
    }

    /// <summary>
    /// Vầng hào raldavex tròn gắn theo thân, nhịp to nhỏ và rắc đốm sáng.
    /// Ẩn khi chủ là hồn, hoặc đang tàng hình / ngoài tầm nhìn với người khác.
    /// </summary>
    private IEnumerator HaoRaldavexTam(Transform chu, float giay, Color mau,
                                    bool laCuaToi)
    {
        SpriteRenderer sr = TaoHinh("fx_hao_raldavex_tk", AnhTron(), mau, 0);
        // Parented without keeping world position, so LECH_THAN is an offset from the body.
        sr.transform.SetParent(chu, false);
        sr.transform.localPosition = SurvivalHaoRaldavexBua.LECH_THAN;
        SurvivalFighter f = chu.GetComponent<SurvivalFighter>();
        float het = Time.time + giay;
        float hanHat = 0f;
        while (sr != null && chu != null && Time.time < het)
        {
            // Scale pulses between 2.15 and 2.65.
            float nhip = 2.4f + 0.25f * Mathf.Sin(Time.time * 5f);
            sr.transform.localScale = Vector3.one * nhip;
            // Visible when there is no fighter or it is not yet initialized. Otherwise hidden for
            // a soul, always shown to the owner, and shown to others only when not invisible and
            // inside the line of sight.
            bool hien = f == null || !f.IsClientInitialized
                     || (!f.laHon.Value && (f.IsOwner
                         || (!f.tangHinh.Value
                             && SurvivalDarkness.TrongTamNhin(chu.position))));
            sr.enabled = hien;
            if (hien && Time.time >= hanHat)
            {
                // Sparks are throttled to at most one every 0.12 s.
                hanHat = Time.time + 0.12f;
                Sang((Vector2)chu.position + UnityEngine.Random.insideUnitCircle * 0.5f,
                     1, new Color(mau.r, mau.g, mau.b, 1f), 0.6f, 0.4f);
            }
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    // ──────────────── thiên thạch ────────────────
    /// <summary>Vòng cảnh báo nhấp nháy nhanh dần, thiên thạch rơi xuống và nổ ở tâm vòng.</summary>
    private IEnumerator ThienThach(Vector2 p, float banKinh, float tre)
    {
        // Vòng cảnh báo chỉ hiện trong tối đa 0.75 giây cuối trước khi nổ.
        float bao = Mathf.Min(0.75f, tre);
        // With tre 2, it waits 1.25 s and then warns for 0.75 s. With tre 0.5, there is no wait
        // and the warning lasts 0.5 s.
        float troTruoc = Mathf.Max(0f, tre - bao);
        if (troTruoc > 0f) yield return new WaitForSeconds(troTruoc);
        LineRenderer vong = TaoDuong("fx_vong_bao", 0.08f,
            new Color(1f, 0.3f, 0.2f, 0.9f), 64);
        vong.loop = true;
        vong.positionCount = 36;
        for (int i = 0; i < 36; i++)
        {
            // The y radius is scaled by 0.85, so the ring is drawn as a flattened ellipse.
            float a = i / 36f * Mathf.PI * 2f;
            vong.SetPosition(i, new Vector3(p.x + Mathf.Cos(a) * banKinh,
                p.y + Mathf.Sin(a) * banKinh * 0.85f, 0f));
        }
        Sprite[] cot = SurvivalSpriteFx.Bo("thienthach");
        // At least 2 units wide. A radius of 1.5 gives 3 / 0.6 = 5.
        float coAnh = Mathf.Max(2f, banKinh * 2f / 0.6f);
        // With bao 0.75, the fall starts 0.2 s into the warning. With bao 0.55 or less, it starts
        // at once.
        float batDauRoi = Mathf.Max(0f, bao - 0.55f); // thiên thạch bắt đầu rơi khi vòng còn đang nháy
        float t0 = Time.time;
        bool daRoi = false;
        while (Time.time - t0 < bao)
        {
            float p2 = (Time.time - t0) / bao;
            // Blink rate grows quadratically from 6 to 24 rad/s, and alpha swings between 0.4 and
            // 0.95.
            float tan = Mathf.Lerp(6f, 24f, p2 * p2);
            Color m = new Color(1f, 0.3f, 0.2f, 0.4f + 0.55f * Mathf.Abs(Mathf.Sin((Time.time - t0) * tan)));
            if (vong != null) vong.startColor = vong.endColor = m;
            if (!daRoi && Time.time - t0 >= batDauRoi && cot != null)
            {
                daRoi = true;
                StartCoroutine(PhatDoan(cot, 1, cot.Length, 20f,
                    p + new Vector2(-0.02f, 0.03f) * coAnh, coAnh, 0f, Color.white,
                    false, 0f, null, Vector2.zero, false, 67, null, false, false));
            }
            yield return null;
        }
        if (vong != null) Destroy(vong.gameObject);
        // If the loop never ran (tre of 0 gives bao 0) or ended before batDauRoi, the meteor sheet
        // is played here so the blast is not drawn without it.
        if (!daRoi && cot != null)
            SurvivalSpriteFx.ChoiDoan("thienthach", 11, p, 0f, coAnh, 20f, Color.white);
        Sang(p, 24, new Color(1f, 0.6f, 0.25f), banKinh * 2.6f, 0.35f);
        RungGan(p, banKinh + 2f, 0.55f);
    }

    /// <summary>Đại bộc phá nổ sau một quãng trễ; thiếu ảnh thì dùng vụ nổ thường.</summary>
    private IEnumerator DaiBocPhaSau(Vector2 p, float banKinh, float tre)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        Sprite[] dai = SurvivalSpriteFx.Bo("daibocpha");
        if (dai == null) { StartCoroutine(BocPha(p, banKinh)); NoDaNo(p, banKinh * 0.7f, true); yield break; }
        // A radius of 2 gives 4 * 128 / 102 ≈ 5.02 wide.
        float rong = banKinh * 2f * 128f / 102f;
        StartCoroutine(PhatDoan(dai, 1, dai.Length, 16f, p, rong, 0f, Color.white,
            false, 0f, null, Vector2.zero, false, 67, null, false, false));
        Sang(p, 30, new Color(1f, 0.8f, 0.35f), banKinh * 1.8f, 0.4f);
        RungGan(p, banKinh + 2f, 0.6f);
    }

    /// <summary>
    /// Hào raldavex bằng sprite sheet bám theo thân cho tới khi hết giờ.
    /// Trả về false khi không có bộ ảnh hay không có chủ.
    /// </summary>
    private bool HaoRaldavexVe(string bo, Transform chu, float giay, float co, float lechY, float fps)
    {
        Sprite[] khung = SurvivalSpriteFx.Bo(bo);
        // Returning false lets the caller draw something else. HaoRaldavexAnh relies on k having
        // at least one frame.
        if (khung == null || chu == null) return false;
        StartCoroutine(HaoRaldavexAnh(khung, chu, giay, co, lechY, fps));
        return true;
    }

    private IEnumerator HaoRaldavexAnh(Sprite[] k, Transform chu, float giay,
                                    float co, float lechY, float fps)
    {
        // The sorting layer is taken once at start and is not updated while following.
        SpriteRenderer sr = TaoHinh("fx_hao_raldavex_anh", k[0], Color.white,
                                    LopSauNguoi(chu));
        SurvivalFighter f = chu.GetComponent<SurvivalFighter>();
        SurvivalThanAo ao = chu.GetComponent<SurvivalThanAo>();
        float coAnh = k[0].bounds.size.x;
        float t0 = Time.time;
        float het = t0 + giay;
        while (sr != null && chu != null && Time.time < het)
        {
            float t = Time.time - t0;
            // Phóng theo tỉ lệ thân ảo, không nhỏ hơn kích thước gốc.
            float phong = Mathf.Max(1f, ao != null ? ao.TiLe : 1f);
            sr.sprite = k[Mathf.FloorToInt(t * fps) % k.Length];
            sr.transform.localScale = Vector3.one * (co * phong / coAnh);
            sr.transform.position = (Vector2)chu.position + new Vector2(0f, lechY * phong);
            // Fades in over 0.2 s and out over the last 0.3 s. With giay 1, alpha is 0.5 at t 0.1
            // and 1 from t 0.2 to 0.7.
            sr.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Min(t / 0.2f,
                                                        (het - Time.time) / 0.3f)));
            // Same visibility rule as HaoRaldavexTam, re-evaluated every frame.
            sr.enabled = f == null || !f.IsClientInitialized
                      || (!f.laHon.Value && (f.IsOwner
                          || (!f.tangHinh.Value
                              && SurvivalDarkness.TrongTamNhin(chu.position))));
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }

    /// <summary>
    /// Tay đao: xoay theo hướng chém, lệch 40 độ và lật khi chém sang trái;
    /// dịch sprite để điểm neo trùng vào vị trí ra đòn.
    /// </summary>
    private void BanTayDaoTac(Sprite[] k, Vector2 nan, Vector2 trom)
    {
        Vector2 ve = nan - trom;
        Vector2 h = ve.sqrMagnitude > 0.0001f ? ve.normalized : Vector2.right;
        bool trai = h.x < -0.05f;
        // The 40 degree tilt is subtracted when facing right and added when facing left, mirroring
        // the swing.
        float xoay = Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg - (trai ? -40f : 40f);
        // The anchor offset scales with the 3.3 sprite width: (21, 14) / 128 * 3.3 ≈ (0.54, 0.36),
        // with y negated when facing left.
        Vector2 lech = new Vector2(21f, 14f * (trai ? -1f : 1f)) / 128f * 3.3f;
        // The offset is rotated with the sprite so the anchor lands exactly on nan.
        Vector2 vi = nan - (Vector2)(Quaternion.Euler(0f, 0f, xoay) * (Vector3)lech);
        StartCoroutine(PhatDoan(k, 1, k.Length, 14f, vi, 3.3f, xoay, Color.white,
            false, 0f, null, Vector2.zero, false, 67, null, false, trai));
    }

    /// <summary>
    /// Đạn sương bay thẳng từ tu tới den trong giay giây, xoay theo hướng bay,
    /// tới nơi thì lóe sáng.
    /// </summary>
    private IEnumerator DanTruSuong(Sprite[] k, Vector2 tu, Vector2 den, float giay)
    {
        Vector2 tria = den - tu;
        Vector2 h = tria.sqrMagnitude > 0.0001f ? tria.normalized : Vector2.right;
        // Lùi sprite để đầu đạn nằm đúng vị trí bay.
        Vector2 lui = h * 0.234375f;
        SpriteRenderer sr = TaoHinh("fx_dan_tru", k[0], Color.white, 67);
        sr.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(h.y, h.x) * Mathf.Rad2Deg);
        sr.transform.localScale = Vector3.one * (1.2f / k[0].bounds.size.x);
        float t0 = Time.time;
        while (sr != null)
        {
            float t = Time.time - t0;
            float p = Mathf.Clamp01(t / giay);
            sr.transform.position = (Vector3)(Vector2.Lerp(tu, den, p) - lui);
            sr.sprite = k[Mathf.FloorToInt(t * 16f) % k.Length];
            // Leaves on the frame the bullet reaches den. The flash below plays even if the sprite
            // was destroyed externally.
            if (p >= 1f) break;
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
        Sang(den, 10, new Color(0.78f, 0.45f, 1f), 1.6f, 0.25f);
    }

    // ───────── vùng skill đặt xuống đất ─────────
    /// <summary>
    /// Vẽ / huỷ một vùng chiêu thức ở tâm cho trước.
    /// </summary>
    /// <param name="kieu">"*" khi huỷ là huỷ mọi vùng của chủ</param>
    /// <param name="giay"> &lt;= 0 là huỷ</param>
    /// <param name="tre">thời gian chờ trước khi vùng hiện ra</param>
    public static void VeVung(string kieu, Vector2 tam, Vector2 vanToc, float banKinh,
                              float giay, float tre, Transform bam, Transform chu,
                              Vector2 huongNon, bool laCuaToi)
    {
        SurvivalSkillFx hd = Lay();
        // A duration of zero or less cancels. Only areas of the same chu match, and "*" matches
        // every kind.
        if (giay <= 0f)
        {
            for (int i = hd.vungHinh.Count - 1; i >= 0; i--)
            {
                VungHinh v = hd.vungHinh[i];
                if (v.chu != chu) continue;
                if (kieu == "*" || v.kieu == kieu)
                {
                    v.tat = true;
                    // Both flags are set: tat stops loops run in VeMotVung, and dk.tat stops
                    // PhatBaDoan, which receives dk as its control.
                    v.dk.tat = true;
                    hd.vungHinh.RemoveAt(i);
                }
            }
            return;
        }
        // het includes the delay, so it is measured from now, not from when the area appears.
        var mo = new VungHinh { chu = chu, kieu = kieu, het = Time.time + tre + giay };
        hd.vungHinh.Add(mo);
        hd.StartCoroutine(hd.VeMotVung(mo, kieu, tam, vanToc, banKinh, giay,
            tre, bam, huongNon, laCuaToi));
    }

    private IEnumerator VeMotVung(VungHinh vh, string kieu, Vector2 tam, Vector2 vanToc,
                                  float banKinh, float giay, float tre,
                                  Transform bam, Vector2 huongNon, bool laCuaToi)
    {
        if (tre > 0f) yield return new WaitForSeconds(tre);
        // A cancel during the delay means nothing is ever drawn.
        if (vh.tat) yield break;

        SurvivalFighter fBam = bam != null
            ? bam.GetComponent<SurvivalFighter>() : null;
        // Evaluated on every call, so it follows the current position of bam. It hides the area
        // from non-owners while the followed fighter is invisible.
        Func<bool> hien = () =>
        {
            Vector2 ay = bam != null ? (Vector2)bam.position : tam;
            if (fBam != null && fBam.IsClientInitialized && !fBam.IsOwner
                && fBam.tangHinh.Value) return false;
            return NenVe(ay, laCuaToi);
        };
        float fps;
        switch (kieu)
        {
            case "vung_lua":
            {
                Sprite[] k = SurvivalSpriteFx.Bo("vetlua");
                if (k == null) yield break;
                // A radius of 1 gives max(1, 3.51) * 0.85 ≈ 2.98, and never less than 0.85.
                float coL = Mathf.Max(1f, banKinh * 2f / 0.57f) * 0.85f;
                yield return PhatBaDoan(k, 1, 8, 9, k.Length, 0, 0, 16f,
                    tam + new Vector2(0f, 0.28f * coL - 0.2f), coL, giay, null,
                    Vector2.zero, Color.white, 65, vh.dk, hien);
                yield break;
            }
            case "vung_loclua":
            {
                // Lốc lửa trôi theo vận tốc, dừng lại khi chạm tường.
                Sprite[] k = SurvivalSpriteFx.Bo("loclua");
                if (k == null) yield break;
                // A radius of 1 gives 4 / 0.41 ≈ 9.76, and never less than 2.2.
                float coL = Mathf.Max(2.2f, banKinh * 2f / 0.41f);
                SpriteRenderer s = TaoHinh("fx_loclua", k[0], Color.white, LOP);
                s.transform.localScale = Vector3.one * (coL / k[0].bounds.size.x);
                Vector2 p = tam;
                float t0 = Time.time;
                while (s != null && !vh.tat && Time.time - t0 < giay)
                {
                    Vector2 dich = p + vanToc * Time.deltaTime;
                    // After one wall hit, velocity stays zero and the tornado stays where it
                    // stopped. The probe is 0.3 around the next position.
                    if (SurvivalVaCham.Vuong(dich, 0.3f)) vanToc = Vector2.zero;
                    else p = dich;
                    s.transform.position = p + new Vector2(0f, 0.26f * coL - 0.2f);
                    s.sprite = k[Mathf.FloorToInt((Time.time - t0) * 16f) % k.Length];
                    // Uses NenVe directly, so the follower's invisibility does not hide the
                    // tornado.
                    s.enabled = NenVe(p, laCuaToi);
                    if (s.enabled && UnityEngine.Random.value < 0.4f)
                        Sang(p + UnityEngine.Random.insideUnitCircle * 0.4f,
                             1, new Color(1f, 0.6f, 0.2f), 1f, 0.4f);
                    yield return null;
                }
                // The sprite fades out whether time ran out or the area was cancelled.
                if (s != null) yield return MoDan(s, DC_THU);
                yield break;
            }
            case "vung_causet":
            {
                Sprite[] k = SurvivalSpriteFx.Bo("causet");
                if (k == null) yield break;
                yield return PhatBaDoan(k, 1, 1, 1, k.Length, 0, 0, 18f,
                    tam + new Vector2(0f, 0.654f), 3f, giay, null,
                    Vector2.zero, Color.white, 67, vh.dk, hien);
                yield break;
            }
            case "vung_vongtieu":
                yield return VongTieu(vh, bam, banKinh, giay, hien);
                yield break;
            case "vung_suoihoi":
                fps = DC_FPS;
                Sprite[] soi = SurvivalSpriteFx.Bo("suoihoi");
                if (soi == null) yield break;
                float coS = Mathf.Max(1.5f, banKinh * 2f / 0.42f);
                yield return PhatBaDoan(soi, 1, 1, 1, soi.Length, 0, 0, fps,
                    tam + new Vector2(0f, 0.21f * coS - 0.45f), coS, giay, null, Vector2.zero, Color.white, LopSauNguoi(vh.chu), vh.dk, hien);
                yield break;
            case "vung_ketgioi":
            {
                Sprite[] kg = SurvivalSpriteFx.Bo("ketgioi");
                if (kg != null)
                {
                    // A radius of 1.5 gives 3 * 128 / 101 ≈ 3.80.
                    float msg = banKinh * 2f * (128f / 101f);
                    Vector2 trungTam = tam + new Vector2(0f, -0.4f + 0.078125f * msg);
                    yield return PhatBaDoan(kg, 1, 4, 5, 14, 15, kg.Length, 12f,
                        trungTam, msg, giay, null, Vector2.zero, Color.white, LopSauNguoi(vh.chu), vh.dk, hien);
                    yield break;
                }
                // Thiếu ảnh kết giới thì dùng khung phản đòn nhuộm xanh.
                Sprite[] nghi = KhungPhanDon();
                float coN = banKinh * 2f / 0.76f;
                if (nghi == null) yield break;
                yield return PhatBaDoan(nghi, 1, 1, 1, nghi.Length, 0, 0, 12f,
                    tam + new Vector2(0f, -0.8f + 0.34f * coN), coN, giay,
                    null, Vector2.zero, new Color(0.7f, 1f, 0.85f, 0.55f), 0, vh.dk, hien);
                yield break;
            }
            case "vung_hoden":
            {
                // The flash ring is started without waiting and plays whichever sheet is found.
                base.StartCoroutine(VongLoeAnh(AnhVanhDay(), tam,
                    banKinh * 2.2f, 0.4f, new Color(0.6f, 0.3f, 1f, 0.9f), 0.6f));
                Sprite[] hoden = SurvivalSpriteFx.Bo("hoden");
                if (hoden != null)
                {
                    // A radius of 2 gives 2.6 * 128 / 110 ≈ 3.03, and never less than 2.
                    float coHd = Mathf.Max(2f, banKinh * 1.3f * 128f / 110f);
                    yield return PhatBaDoan(hoden, 1, 1, 1, hoden.Length, 0, 0, 14f,
                        tam, coHd, giay, null, Vector2.zero, Color.white, 65, vh.dk, hien);
                    yield break;
                }
                Sprite[] k = SurvivalSpriteFx.Bo("xoayhut");
                if (k == null) yield break;
                float co = Mathf.Max(2f, banKinh * 1.25f / 0.47f);
                yield return PhatBaDoan(k, 1, 1, 1, k.Length, 0, 0, 20f,
                    tam + new Vector2(0f, 0.1f * co), co, giay, null, Vector2.zero, Color.white, 65, vh.dk, hien);
                yield break;
            }
            case "vung_lockiem":
            {
                // Lốc kiếm bám theo thân; thiếu ảnh thì dùng vòng chém.
                Sprite[] lockiem = SurvivalSpriteFx.Bo("lockiem");
                // Both the sheet and its fallback need bam. Without it, nothing is drawn.
                if (lockiem != null && bam != null)
                {
                    float coK = banKinh * 2f * 128f / 109f;
                    yield return PhatBaDoan(lockiem, 1, 1, 1, lockiem.Length, 0, 0, 18f,
                        tam, coK, giay, bam, GIUA_THAN,
                        Color.white, 67, vh.dk, hien);
                    yield break;
                }
                Sprite[] v = SurvivalSpriteFx.Bo("chemvong");
                if (v == null || bam == null) yield break;
                float co = Mathf.Max(2.4f, banKinh * 2f / 0.84f);
                yield return PhatBaDoan(v, 1, 4, 5, 14, 15, v.Length, 30f,
                    tam, co, giay, bam, Vector2.zero, Color.white, 67, vh.dk, hien);
                yield break;
            }
            case "vung_ronglua":
            {
                // Rồng lửa phun theo hướng nón, xoay và lật theo hướng; thiếu ảnh
                // thì phun lửa thường từ vị trí hiện tại của chủ.
                Vector2 hp = huongNon.sqrMagnitude > 0.0001f
                    ? huongNon.normalized : Vector2.down;
                Sprite[] ron = SurvivalSpriteFx.Bo("ronglua");
                if (ron != null)
                {
                    // Never less than 6 wide.
                    float co = Mathf.Max(6f, banKinh * 0.9f * (256f / 134f));
                    float xoay = Mathf.Atan2(hp.y, hp.x) * Mathf.Rad2Deg;
                    bool trai = hp.x < -0.05f;
                    // Offset scales with co / 256 and is mirrored in y when facing left, like the
                    // sprite.
                    Vector2 ld = new Vector2(-10f, 2f * (trai ? -1f : 1f)) / 256f * co;
                    Vector2 vi = hp * 0.5f - (Vector2)(Quaternion.Euler(0f, 0f, xoay)
                                                        * (Vector3)ld);
                    yield return PhatBaDoan(ron, 1, 4, 5, 12, 13, ron.Length, 14f,
                        tam + vi, co, giay, bam, vi, Color.white, LopSauNguoi(vh.chu),
                        vh.dk, hien, false, xoay, trai);
                    yield break;
                }
                float t0 = Time.time;
                // Flames are re-emitted every 0.12 s from the follower's current position.
                while (!vh.tat && Time.time - t0 < giay)
                {
                    Vector2 goc = bam != null ? (Vector2)bam.position : tam;
                    if (hien())
                        SurvivalMagicFx.PhunLua(goc, goc + hp * banKinh, 50f);
                    yield return new WaitForSeconds(0.12f);
                }
                yield break;
            }
            case "vung_canquet":
            {
                // Để lại vệt sáng khi vật bám đang di chuyển.
                float t0 = Time.time;
                Vector3 cu = bam != null ? bam.position : (Vector3)tam;
                // Stops as soon as the followed object is destroyed.
                while (!vh.tat && bam != null && Time.time - t0 < giay)
                {
                    Vector3 ai = bam.position;
                    // 0.0004 is 0.02 units squared, so a trail appears only after moving more than
                    // 0.02 in one 0.05 s step.
                    if (hien() && (ai - cu).sqrMagnitude > 0.0004f)
                        Sang((Vector2)ai + UnityEngine.Random.insideUnitCircle * 0.3f,
                             2, new Color(1f, 0.45f, 0.2f), 1f, 0.3f);
                    cu = ai;
                    yield return new WaitForSeconds(0.05f);
                }
                yield break;
            }
        }
    }

    /// <summary>Phóng tiêu cỏ bay từ tu tới cuoi trong giay giây.</summary>
    public static void PhiTieuCo(Vector2 tu, Vector2 cuoi, float giay)
        => Lay().StartCoroutine(Lay().TieuCoBay(tu, cuoi, giay));
}
