/*
 * Spawns short-lived combat effects: particle bursts and streaks emitted on three shared particle
 * systems (heVet, heKhoi, heSang), plus coroutines that create temporary sprites and line
 * renderers, move or fade them each frame, then destroy them. Projectile coroutines ask DiemCam
 * where a shot stops and fly a sprite there with a trail from GanVetSang. They end with a flash, a
 * ring, a stuck-and-fade, or ThaVet, which hides the sprite and destroys it once its trail has
 * faded. Mine coroutines fly along a parabolic arc, then blink faster and faster until their delay
 * runs out. Sprite sets from SurvivalSpriteFx win when present, with procedural fallbacks
 * otherwise; Hero arrow sprites and the trail material are looked up once and kept in static
 * state.
 */
using System.Collections;
using UnityEngine;

public partial class SurvivalSkillFx : MonoBehaviour
{
    /// <summary>Một cú gió bung tỏa quanh điểm: hạt xanh nhạt bay ra mọi hướng.</summary>
    private void BungGio(Vector2 p)
    {
        for (var i = 0; i < 16; i++)
        {
            // The direction is normalized, so each of the 16 particles starts on a ring of radius
            // 0.3 and flies straight outward at 3 to 5 units per second.
            var r = Random.insideUnitCircle.normalized;
            heVet.Emit(new ParticleSystem.EmitParams
            {
                position = p + r * 0.3f, velocity = r * Random.Range(3f, 5f),
                startLifetime = Random.Range(0.15f, 0.25f), startSize = Random.Range(0.06f, 0.1f),
                startColor = new Color(0.8f, 1f, 0.6f, 0.9f)
            }, 1);
        }
    }

    /// <summary>Gió thổi ngược sau lưng người đang chạy, đôi khi kèm bụi dưới chân.</summary>
    public static void GioSauLung(Vector2 p, Vector2 huongDi)
    {
        // Being static, this fetches an instance through Lay and emits on that instance's systems;
        // each call adds one streak particle and, about half the time, one dust puff.
        var inst = Lay();
        // A direction with squared length at or below 0.0001 (length about 0.01) falls back to
        // down, so the wind then blows upward, because velocity uses -thuan.
        var thuan = huongDi.sqrMagnitude > 0.0001f ? huongDi.normalized : Vector2.down;
        // ngang is the direction rotated 90 degrees counterclockwise; it scatters the spawn point
        // up to 0.4 to either side of the path.
        var ngang = new Vector2(-thuan.y, thuan.x);
        inst.heVet.Emit(new ParticleSystem.EmitParams
        {
            position = p + ngang * Random.Range(-0.4f, 0.4f) + Vector2.up * Random.Range(-0.2f, 0.5f),
            velocity = -thuan * Random.Range(3f, 5f),
            startLifetime = Random.Range(0.14f, 0.22f), startSize = Random.Range(0.05f, 0.08f),
            startColor = new Color(0.8f, 1f, 0.6f, 0.75f)
        }, 1);
        // The dust puff sits 0.55 below p, spreads up to 0.2 sideways, and drifts backward at 0.6
        // with a small upward lift of 0.2.
        if (Random.value < 0.5f)
            inst.heKhoi.Emit(new ParticleSystem.EmitParams
            {
                position = p + Vector2.down * 0.55f + ngang * Random.Range(-0.2f, 0.2f),
                velocity = -thuan * 0.6f + Vector2.up * 0.2f,
                startLifetime = 0.40f, startSize = Random.Range(0.25f, 0.4f),
                startColor = new Color(0.7f, 0.66f, 0.55f, 0.35f)
            }, 1);
    }

    /// <summary>Làn khói tím khi tàng hình, kèm chút ánh sáng.</summary>
    private void KhoiTangHinh(Vector2 p)
    {
        for (var i = 0; i < 18; i++)
        {
            // The offset is not normalized, so particles start anywhere inside radius 0.4, and the
            // fixed upward 0.4 added to velocity makes the whole cloud rise.
            var r = Random.insideUnitCircle;
            heKhoi.Emit(new ParticleSystem.EmitParams
            {
                position = p + r * 0.4f, velocity = r * Random.Range(0.6f, 1.4f) + Vector2.up * 0.4f,
                startLifetime = Random.Range(0.5f, 0.8f), startSize = Random.Range(0.5f, 0.9f),
                startColor = new Color(0.62f, 0.56f, 0.78f, 0.6f)
            }, 1);
        }
        // The smoke is followed by 8 glow particles at speed 0.9, each living roughly 0.4 seconds.
        Sang(p, 8, new Color(0.8f, 0.7f, 1f), 0.9f, 0.4f);
    }

    /// <summary>Vệt lướt từ điểm đầu tới điểm cuối: hạt xanh dọc đường và bụi ở chỗ xuất phát.</summary>
    private void VetLuot(Vector2 tu, Vector2 den)
    {
        var duong = den - tu;
        var dai = duong.magnitude;
        // Paths shorter than 0.05 emit nothing, which also keeps the division on the next line
        // away from a near-zero length.
        if (dai < 0.05f) return;
        var doc = duong / dai;
        var ngang = new Vector2(-doc.y, doc.x);
        // The 14 particles are spread evenly along the segment (dai times a random 0 to 1) and up
        // to 0.35 to either side, all moving forward along it.
        for (var i = 0; i < 14; i++)
            heVet.Emit(new ParticleSystem.EmitParams
            {
                position = tu + doc * (dai * Random.value) + ngang * Random.Range(-0.35f, 0.35f),
                velocity = doc * Random.Range(4f, 7f),
                startLifetime = Random.Range(0.12f, 0.2f), startSize = Random.Range(0.05f, 0.09f),
                startColor = new Color(0.7f, 0.88f, 1f, 0.85f)
            }, 1);
        // Eight dust particles are added 0.5 below the start point.
        Bui(tu + Vector2.down * 0.5f, 8, new Color(0.7f, 0.66f, 0.55f, 0.5f), 0.5f);
    }

    /// <summary>Quái cào: có bộ ảnh thì chiếu ảnh, thiếu ảnh thì vệt chém + ba vết cào đỏ mờ dần.</summary>
    private IEnumerator QuaiCao(Vector2 tu, Vector2 den)
    {
        // When the sprite set exists, it is played and the coroutine returns early; the slash and
        // claw marks below are only the fallback.
        var bo = SurvivalSpriteFx.Bo("quai_can");
        if (bo != null)
        {
            // The sprite animation runs in its own coroutine, so this one only waits 0.1875
            // seconds before the red glow and does not wait for the animation to end.
            StartCoroutine(PhatDoan(bo, 1, bo.Length, 16f, den + GIUA_THAN, 2.2f, 0f, Color.white, false, 0f, null, default, false, LOP));
            yield return new WaitForSeconds(0.1875f);
            Sang(den, 8, new Color(1f, 0.3f, 0.25f), 1.4f, 0.25f);
            yield break;
        }
        // A zero-length attack falls back to pointing down so the slash and marks still get a
        // direction.
        var huong = (den - tu).sqrMagnitude > 0.0001f ? (den - tu).normalized : Vector2.down;
        var doBen = new Color(1f, 0.25f, 0.2f, 1f);
        VetChem.Ve(den - huong * 0.7f, huong, 1f, 100f, new Color(1f, 0.4f, 0.35f));
        // The marks lie along the attack direction rotated 55 degrees; ngang, perpendicular to
        // them, spaces the three marks apart.
        var doc = SurvivalCombat.Xoay(huong, 55f);
        var ngang = new Vector2(-doc.y, doc.x);
        var cao = new LineRenderer[3];
        for (var i = 0; i < 3; i++)
        {
            // Offsets are (i - 1) * 0.18, so i = 0, 1, 2 give -0.18, 0 and +0.18; each mark is
            // 0.76 long, centred on tam.
            var tam = den + SurvivalHaoRaldavexBua.LECH_THAN + ngang * (i - 1) * 0.18f;
            var ve = TaoDuong("fx_cao", 0.07f, doBen, LOP + 1);
            // The width curve is 0.2 at both ends and full at the middle, so each mark tapers.
            ve.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.2f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.2f));
            ve.positionCount = 2;
            ve.SetPosition(0, tam - doc * 0.38f);
            ve.SetPosition(1, tam + doc * 0.38f);
            cao[i] = ve;
            // The 0.025 second pause makes the three marks appear one after another.
            yield return new WaitForSeconds(0.025f);
        }
        Sang(den, 8, new Color(1f, 0.35f, 0.25f), 1.4f, 0.25f);
        // Alpha falls linearly from 1 to 0 over 0.25 seconds; for example, at t = 0.1 the alpha is
        // 0.6. The null check skips any mark already destroyed.
        var t = 0f;
        while (t < 0.25f)
        {
            t += Time.deltaTime;
            var mau = doBen;
            mau.a = 1f - t / 0.25f;
            foreach (var ve in cao)
                if (ve != null) ve.startColor = ve.endColor = mau;
            yield return null;
        }
        foreach (var ve in cao) if (ve != null) Destroy(ve.gameObject);
    }

    /// <summary>Cầu tím: viên sáng bay thẳng từ điểm đầu tới điểm cuối kèm vệt sáng, tới nơi thì tóe sáng.</summary>
    private IEnumerator CauTim(Vector2 tu, Vector2 den, float giay)
    {
        var mau = new Color(0.78f, 0.45f, 1f, 1f);
        // The orb is scaled to 0.45 and placed at tu before the trail is attached, so the trail
        // starts at the launch point.
        var cau = TaoHinh("fx_cau_tim", AnhTron(), mau, LOP + 1);
        cau.transform.localScale = Vector3.one * 0.45f;
        cau.transform.position = tu;
        var vet = GanVetSang(cau.gameObject, mau, 0.22f, 0.16f);
        var t = 0f;
        while (t < giay)
        {
            t += Time.deltaTime;
            // Clamp01 makes the last frame land exactly on den even when t overshoots giay; if
            // giay is zero or less, the loop never runs.
            var p = Vector2.Lerp(tu, den, Mathf.Clamp01(t / giay));
            cau.transform.position = p;
            // One glow particle is emitted per frame, so the density of the sparkle trail follows
            // the frame rate.
            heSang.Emit(new ParticleSystem.EmitParams
            {
                position = p + Random.insideUnitCircle * 0.05f,
                velocity = Random.insideUnitCircle * 0.3f, startLifetime = 0.22f,
                startSize = Random.Range(0.12f, 0.2f), startColor = mau
            }, 1);
            yield return null;
        }
        // The orb is hidden and left to die after its trail fades, then 10 glow particles burst at
        // the target.
        ThaVet(cau, vet);
        Sang(den, 10, mau, 1.6f, 0.25f);
    }

    /// <summary>Mìn nằm chờ: bay vòng cung từ nguồn tới điểm rồi chớp đỏ ngày càng dày tới lúc nổ.</summary>
    private IEnumerator MinNamCho(Vector2 nguon, Vector2 diem, float tre)
    {
        // The mine is sorted one layer below LOP and its light at LOP, so the light draws on top;
        // the light stays off until blinking starts.
        var min = TaoHinh("fx_min", AnhMin(), Color.white, LOP - 1);
        min.transform.localScale = Vector3.one * 0.55f;
        var den = TaoHinh("fx_min_den", AnhTron(), new Color(1f, 0.15f, 0.1f, 1f), LOP);
        den.transform.localScale = Vector3.one * 0.32f;
        den.enabled = false;
        // The flight takes 40% of the delay, capped at 0.2 seconds; for example, tre = 1 gives 0.2
        // and tre = 0.3 gives 0.12. The rest of the time is spent blinking.
        var giayBay = Mathf.Min(0.2f, tre * 0.4f);
        var t = 0f;
        while (t < giayBay)
        {
            t += Time.deltaTime;
            var a = Mathf.Clamp01(t / giayBay);
            var p = Vector2.Lerp(nguon, diem, a);
            // The arc height 2.4 * a * (1 - a) is zero at both ends and peaks at 0.6 when a = 0.5.
            p.y += 2.4f * a * (1f - a);
            min.transform.position = p;
            yield return null;
        }
        // The mine snaps to the exact target, and the light is placed 0.08 above it.
        min.transform.position = diem;
        den.transform.position = diem + new Vector2(0f, 0.08f);
        var batDau = Time.time;
        var con = tre - giayBay;
        while (Time.time < batDau + con)
        {
            // c runs from 0 to 1 over the remaining time, and the Max guard avoids dividing by
            // zero; the blink rate climbs from 3 to 16 with c squared, for example 6.25 at c =
            // 0.5, so it stays slow early and speeds up near the end.
            var c = (Time.time - batDau) / Mathf.Max(0.01f, con);
            var tan = Mathf.Lerp(3f, 16f, c * c);
            den.enabled = Mathf.Sin((Time.time - batDau) * tan * Mathf.PI * 2f) > 0f;
            yield return null;
        }
        // Only the mine and its light are removed here; no explosion is drawn by this coroutine.
        Destroy(min.gameObject);
        Destroy(den.gameObject);
    }

    /// <summary>Bắn một mũi tên: dừng ở thân đầu tiên trên đường bay, hoặc xuyên thẳng tới điểm cuối.</summary>
    private IEnumerator BanTen(string loai, Vector2 tu, Vector2 den, float banKinh, bool xuyen, float tre = 0f)
    {
        // An optional start delay is honoured only when it exceeds 0.01 seconds.
        if (tre > 0.01f) yield return new WaitForSeconds(tre);
        var duong = den - tu;
        var dai = duong.magnitude;
        // A shot shorter than 0.05 is skipped entirely, which also protects the division below.
        if (dai < 0.05f) yield break;
        var huong = duong / dai;
        // The flight angle in degrees rotates the sprite to point along the path.
        var doXoay = Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg;
        // Two special loai values change the sprite state, tint, trail colour, speed and the way
        // the shot ends.
        var laNo = loai == "dan_no";
        var laLua = loai == "ten_no";
        // Bộ ảnh riêng của loại đạn thắng; thiếu thì dùng ảnh mũi tên của Hero.
        var rieng = SurvivalSpriteFx.Bo(loai);
        var hinh = rieng != null ? rieng[0] : AnhTenHero(laNo ? "idle" : "shot");
        // A custom sprite set keeps its own colours through a white tint; only the Hero fallback
        // arrow is tinted.
        var mau = rieng != null ? Color.white : laLua ? new Color(1f, 0.72f, 0.45f, 1f) : laNo ? new Color(0.8f, 0.9f, 1f, 1f) : Color.white;
        var mauVet = laLua ? new Color(1f, 0.55f, 0.2f, 1f) : laNo ? new Color(0.6f, 0.85f, 1f, 1f) : new Color(1f, 0.93f, 0.7f, 1f);
        // Ai nằm sớm nhất trên đường bay thì mũi tên dừng ngay đó.
        var mui = DiemCam(tu, den, xuyen, out var trungThan);
        // The flight time comes from the real stopping distance at 20 or 26 units per second, with
        // at least 0.04 seconds; for example, 10 units at 20 takes 0.5 seconds.
        var dai2 = Vector2.Distance(tu, mui);
        var tocDo = laNo ? 26f : 20f;
        var giay = Mathf.Max(0.04f, dai2 / tocDo);
        var sr = TaoHinh("fx_ten", hinh != null ? hinh : AnhTron(), mau, LOP);
        // The scale makes the sprite 1 unit wide for a custom set or 2 units for the Hero arrow,
        // whatever its pixel size; dan_no is shrunk a further 0.85.
        var maoQuay = hinh != null ? (rieng != null ? 1f : 2f) / Mathf.Max(0.0001f, hinh.bounds.size.x) : 1f;
        if (laNo) maoQuay *= 0.85f;
        sr.transform.localScale = hinh != null ? Vector3.one * maoQuay : new Vector3(0.6f, 0.12f, 1f);
        sr.transform.rotation = Quaternion.Euler(0f, 0f, doXoay);
        sr.transform.position = tu;
        // Piercing shots get a trail 1.3 times wider that lasts 0.22 seconds instead of 0.14.
        var vet = GanVetSang(sr.gameObject, mauVet, (laNo ? 0.16f : 0.12f) * (xuyen ? 1.3f : 1f), xuyen ? 0.22f : 0.14f);
        var t = 0f;
        // The loop also stops if the sprite is destroyed during flight, and the check after it
        // then ends the coroutine.
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            sr.transform.position = Vector2.Lerp(tu, mui, Mathf.Clamp01(t / giay));
            yield return null;
        }
        if (sr == null) yield break;
        sr.transform.position = mui;
        // ten_no always ends with a 12-particle flash at its stopping point, whether it hit a body
        // or not.
        if (laLua)
        {
            Sang(mui, 12, mauVet, 2f, 0.3f);
            ThaVet(sr, vet);
            yield break;
        }
        // On a body hit, a ring grows from 0.2 to 0.7 (or 0.9 for dan_no), glow bursts, and the
        // arrow is released through ThaVet.
        if (trungThan)
        {
            StartCoroutine(VongLoe(mui, 0.2f, laNo ? 0.9f : 0.7f, new Color(mauVet.r, mauVet.g, mauVet.b, 0.9f), 0.15f));
            Sang(mui, laNo ? 8 : 6, mauVet, 1.4f, 0.2f);
            ThaVet(sr, vet);
            yield break;
        }
        // A miss leaves the arrow stuck at the block point: the trail stops emitting, the Hero
        // sprite switches to its stuck state, dust rises, and after 0.45 seconds MoDan fades and
        // destroys it.
        vet.emitting = false;
        var cam = rieng == null ? AnhTenHero("stuck") : null;
        if (cam != null) sr.sprite = cam;
        Bui(mui, 3, new Color(0.7f, 0.66f, 0.55f, 0.45f), 0.25f);
        yield return new WaitForSeconds(0.45f); // Giữ một nhịp rồi mờ dần trong 0.3 giây.
        yield return MoDan(sr, 0.3f);
    }

    /// <summary>Nạp ảnh mũi tên Hero theo kiểu và nhớ lại; thiếu file thì ghi cảnh báo và trả null.</summary>
    private static Sprite AnhTenHero(string kieu)
    {
        // Null results are cached as well, so a missing file warns once and is not loaded again.
        if (anhTenHero.TryGetValue(kieu, out var bo)) return bo;
        var ds = Resources.LoadAll<Sprite>("Hero/arrow/" + kieu + "/arrow_" + kieu + "_RIGHT");
        var s = ds != null && ds.Length > 0 ? ds[0] : null;
        if (s == null) Debug.LogWarning("[SinhTon] Không nạp được mũi tên Hero/arrow/" + kieu + "/arrow_" + kieu + "_RIGHT.");
        anhTenHero[kieu] = s;
        return s;
    }

    /// <summary>Điểm mũi tên dừng: ở thân người chơi, quái hoặc thân thêm đầu tiên trên đường bay;
    /// khi <paramref name="xuyen"/> thì bay tới điểm chặn cuối.</summary>
    public static Vector2 DiemCam(Vector2 tu, Vector2 den, bool xuyen, out bool trungThan)
    {
        trungThan = false;
        // SurvivalVaCham.DiemChan gives where the path is blocked; piercing shots fly all the way
        // there and ignore bodies.
        var diem = SurvivalVaCham.DiemChan(tu, den);
        if (xuyen) return diem;
        // The direction is taken along the clipped path, falling back to right when it has zero
        // length.
        var huong = (diem - tu).sqrMagnitude > 0.0001f ? (diem - tu).normalized : Vector2.right;
        var docTot = float.MaxValue;
        var banKinhTot = 0f;
        // Candidates are players that are not laHon (invisible ones only when owned by this
        // client), monsters not DaChet, and extra bodies whose transform is active; XetThan keeps
        // the nearest one along the path.
        foreach (var f in SurvivalFighter.TrenMayKhach)
            if (f != null && !f.laHon.Value && (!f.tangHinh.Value || f.IsOwner))
                XetThan(tu, diem, f.transform.position, 0.42f, ref docTot, ref banKinhTot);
        foreach (var m in SurvivalMonster.TrenMayKhach)
            if (m != null && !m.DaChet)
                XetThan(tu, diem, m.transform.position, m.BanKinhThanKhach(), ref docTot, ref banKinhTot);
        foreach (var than in ThanThem)
            if (than.Key != null && than.Key.gameObject.activeInHierarchy)
                XetThan(tu, diem, than.Key.position, than.Value, ref docTot, ref banKinhTot);
        // With no body on the path, the block point is returned and trungThan stays false.
        if (docTot == float.MaxValue) return diem;
        // The shot stops half a body radius short of the body's distance along the path, never
        // closer than 0.2; for example, a player at 3 with radius 0.42 gives 2.79.
        trungThan = true;
        // Rút một chút khỏi thân, tối thiểu 0.2.
        return tu + huong * Mathf.Max(0.2f, docTot - banKinhTot * 0.5f);
    }

    /// <summary>
    /// A body is skipped if it lies within 0.3 of the start (0.09 is 0.3 squared), if it is off the
    /// path by more than 0.22 plus its radius, if it is closer than 0.1 along the path, or if it is
    /// not strictly nearer than the current best, so on a tie the first one found wins.
    /// </summary>
    private static void XetThan(Vector2 tu, Vector2 cuoi, Vector2 p, float banKinh, ref float docTot, ref float banKinhTot)
    {
        if ((p - tu).sqrMagnitude < 0.09f) return; // Bỏ qua thân nằm ngay điểm xuất phát.
        if (!SurvivalCombat.TrenDuongBay(tu, cuoi, p, 0.22f + banKinh, out var doc)) return;
        if (doc < 0.1f || doc >= docTot) return;
        docTot = doc;
        banKinhTot = banKinh;
    }

    /// <summary>Mìn dính: bay vòng cung rồi bám theo chủ (nếu còn), chớp đỏ dày dần kèm vòng bán kính, hết giờ thì nổ.</summary>
    private IEnumerator MinDinh(Transform chu, Vector2 tuNem, float banKinh, float tre)
    {
        // The mine draws above LOP and its light above that, while the radius ring sits below and
        // is a closed loop of 36 points.
        var min = TaoHinh("fx_min_dinh", AnhMin(), Color.white, LOP + 1);
        min.transform.localScale = Vector3.one * 0.5f;
        var den = TaoHinh("fx_min_dinh_den", AnhTron(), new Color(1f, 0.15f, 0.1f, 1f), LOP + 2);
        den.transform.localScale = Vector3.one * 0.3f;
        den.enabled = false;
        var vong = TaoDuong("fx_min_dinh_vong", 0.06f, new Color(1f, 0.28f, 0.22f, 0.8f), LOP - 2);
        vong.loop = true;
        vong.positionCount = 36;
        vong.enabled = false;
        var lech = new Vector2(0f, -0.15f);
        // Without an owner the target is the throw point itself, so the mine stays where it was
        // thrown.
        var cuoi = chu != null ? (Vector2)chu.position + lech : tuNem;
        // The flight takes 35% of the delay, capped at 0.2 seconds, and the arc peaks at 0.5
        // halfway.
        var giayBay = Mathf.Min(0.2f, tre * 0.35f);
        var t = 0f;
        while (t < giayBay)
        {
            t += Time.deltaTime;
            // While ConBam holds, the target is read again each frame so the mine follows a moving
            // owner; otherwise it keeps the last known point.
            if (ConBam(chu)) cuoi = (Vector2)chu.position + lech;
            var a = Mathf.Clamp01(t / giayBay);
            var p = Vector2.Lerp(tuNem, cuoi, a);
            p.y += 2f * a * (1f - a);
            min.transform.position = p;
            yield return null;
        }
        Sang(cuoi, 6, new Color(1f, 0.5f, 0.3f), 1f, 0.2f);
        var batDau = Time.time;
        // The blink phase lasts at least 0.05 seconds, and its rate climbs from 3 to 18 with
        // progress squared.
        var con = Mathf.Max(0.05f, tre - giayBay);
        while (Time.time < batDau + con)
        {
            if (ConBam(chu)) cuoi = (Vector2)chu.position + lech;
            var c = (Time.time - batDau) / con;
            var tan = Mathf.Lerp(3f, 18f, c * c);
            var on = Mathf.Sin((Time.time - batDau) * tan * Mathf.PI * 2f) > 0f;
            // While the owner is hidden, the mine, light and ring are all turned off, but the
            // position keeps being updated.
            var an = BiAn(chu);
            min.enabled = !an;
            min.transform.position = cuoi;
            den.enabled = !an && on;
            den.transform.position = cuoi + new Vector2(0f, 0.06f);
            vong.enabled = !an;
            if (!an)
            {
                // The ring alpha switches between CO_TIEU_CO and 0.4 in step with the blinking
                // light.
                var mau = new Color(1f, 0.28f, 0.22f, on ? CO_TIEU_CO : 0.4f);
                vong.startColor = vong.endColor = mau;
                // The 36 points sit 10 degrees apart on a circle of radius banKinh around the
                // current target.
                for (var i = 0; i < 36; i++)
                {
                    var goc = i / 36f * Mathf.PI * 2f;
                    vong.SetPosition(i, new Vector3(cuoi.x + Mathf.Cos(goc) * banKinh, cuoi.y + Mathf.Sin(goc) * banKinh, 0f));
                }
            }
            yield return null;
        }
        Destroy(min.gameObject);
        Destroy(den.gameObject);
        Destroy(vong.gameObject);
        // Ảnh nổ riêng trước, rồi ảnh nổ chung, thiếu cả hai thì vòng cam.
        if (SurvivalSpriteFx.Co("mindinh"))
            NoMin(cuoi, banKinh);
        else if (SurvivalSpriteFx.Co("datbom"))
            SurvivalSpriteFx.Choi("datbom", cuoi, 0f, Mathf.Max(1f, banKinh * 2.2f), DC_FPS, Color.white, false, 0f, false, false);
        else StartCoroutine(VongLoe(cuoi, 0.3f, banKinh * 2f, new Color(1f, 0.6f, 0.3f, 1f), 0.3f));
        // The glow speed grows with the blast radius, at three times banKinh.
        Sang(cuoi, 18, new Color(1f, 0.6f, 0.25f), banKinh * 3f, 0.3f);
    }

    /// <summary>
    /// Null means the mine is no longer attached. Fighters and monsters count as attached until
    /// they are client-initialized and laHon or DaChet; any other transform counts only while it is
    /// active.
    /// </summary>
    private static bool ConBam(Transform chu)
    {
        if (chu == null) return false;
        var f = chu.GetComponent<SurvivalFighter>();
        if (f != null) return !f.IsClientInitialized || !f.laHon.Value;
        var m = chu.GetComponent<SurvivalMonster>();
        if (m != null) return !m.IsClientInitialized || !m.DaChet;
        return chu.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Only a client-initialized fighter that is invisible and not owned by this client counts as
    /// hidden, the same rule DiemCam uses.
    /// </summary>
    private static bool BiAn(Transform chu)
    {
        if (chu == null) return false;
        var f = chu.GetComponent<SurvivalFighter>();
        return f != null && f.IsClientInitialized && f.tangHinh.Value && !f.IsOwner;
    }

    private void NoNho(Vector2 p, float banKinh, bool laManh)
    {
        // Có ảnh nổ thì chiếu ảnh (mảnh thì xoay ngẫu nhiên, chiếu nhanh hơn), thiếu thì vòng cam.
        if (SurvivalSpriteFx.Co("datbom"))
            SurvivalSpriteFx.Choi("datbom", p, laManh ? Random.Range(0f, 360f) : 0f, Mathf.Max(0.6f, banKinh * 2.2f), laManh ? 16f : DC_FPS, Color.white, false, 0f, false, false);
        else StartCoroutine(VongLoe(p, 0.2f, banKinh * 2f, new Color(1f, 0.6f, 0.3f, 1f), 0.25f));
        // A fragment gets 6 glow particles and a full blast 12, moving at 2.5 times the radius.
        Sang(p, laManh ? 6 : 12, new Color(1f, 0.6f, 0.25f), banKinh * 2.5f, 0.25f);
    }

    /// <summary>Vật liệu vệt bay: tìm shader một lần (Resources trước, rồi theo tên), máy không hỗ trợ thì dùng vật liệu hình.</summary>
    private static Material MatVet()
    {
        // daTimVet ensures the search runs only once, even when it ends on the fallback material.
        if (daTimVet) return matVet;
        daTimVet = true;
        var sh = Resources.Load<Shader>("HieuUng/VetBay");
        // If the Resources shader is missing or unsupported, a shader is looked up by name; if
        // that also fails, MatHinh is used. Every trail shares this one material.
        if (sh == null || !sh.isSupported) sh = Shader.Find("NongTrai/VetBay");
        matVet = sh != null && sh.isSupported ? new Material(sh) : MatHinh();
        return matVet;
    }

    /// <summary>Gắn vệt bay sáng vào viên đạn: đuôi thu nhỏ và mờ dần.</summary>
    public static TrailRenderer GanVetSang(GameObject go, Color mau, float rong, float giay)
    {
        // The trail is added to the given object, so it is destroyed along with that object.
        var vet = go.AddComponent<TrailRenderer>();
        vet.time = giay;
        vet.minVertexDistance = 0.03f;
        vet.widthMultiplier = rong;
        // Width goes from the full rong at the head to 0 at the tail.
        vet.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        vet.numCapVertices = 2;
        vet.alignment = LineAlignment.View; // Vệt luôn quay về phía camera.
        vet.textureMode = LineTextureMode.Stretch;
        vet.sortingOrder = LOP - 1;
        vet.sharedMaterial = MatVet();
        // Gradient cùng màu, chỉ độ trong mờ dần.
        var dai = new Gradient();
        // Alpha is 1 at the head, 0.5 at 40% of the length, and 0 at the tail.
        dai.SetKeys(
            new[] { new GradientColorKey(mau, 0f), new GradientColorKey(mau, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.5f, 0.4f), new GradientAlphaKey(0f, 1f) });
        vet.colorGradient = dai;
        // Clearing drops any points recorded so far, so the trail begins at the object's current
        // position.
        vet.Clear();
        return vet;
    }

    /// <summary>Ẩn viên đạn, tắt vệt và hủy sau khi vệt tan hết.</summary>
    private static void ThaVet(SpriteRenderer sr, TrailRenderer vet)
    {
        // The object is destroyed 0.05 seconds after its trail lifetime, so a 0.14 trail is
        // removed after 0.19 seconds, after its tail has faded.
        if (sr == null) return;
        sr.enabled = false;
        var doi = 0.05f;
        if (vet != null) { vet.emitting = false; doi += vet.time; }
        Destroy(sr.gameObject, doi);
    }

    /// <summary>
    /// The ring scales from tu to den while its alpha fades from the given value to 0 over giay
    /// seconds, then it is destroyed.
    /// </summary>
    private IEnumerator VongLoe(Vector2 p, float tu, float den, Color mau, float giay)
    {
        var v = TaoHinh("fx_vong_loe", AnhVanh(), mau, LOP + 1);
        v.transform.position = p;
        var t = 0f;
        while (t < giay)
        {
            t += Time.deltaTime;
            var a = Mathf.Clamp01(t / giay);
            v.transform.localScale = Vector3.one * Mathf.Lerp(tu, den, a);
            var mau2 = mau;
            mau2.a = mau.a * (1f - a);
            v.color = mau2;
            yield return null;
        }
        Destroy(v.gameObject);
    }

    /// <summary>
    /// so particles fly in random directions from a 0.1 ring, at tocDo times 0.6 to 1.2, living doi
    /// times 0.7 to 1.1.
    /// </summary>
    private void Sang(Vector2 p, int so, Color mau, float tocDo, float doi)
    {
        for (var i = 0; i < so; i++)
        {
            var r = Random.insideUnitCircle.normalized;
            heSang.Emit(new ParticleSystem.EmitParams
            {
                position = p + r * 0.1f, velocity = r * tocDo * Random.Range(0.6f, 1.2f),
                startLifetime = doi * Random.Range(0.7f, 1.1f), startSize = Random.Range(0.1f, 0.22f),
                startColor = mau
            }, 1);
        }
    }

    /// <summary>
    /// Vertical speed is halved so dust spreads flat; speed is loang times 2.5, so the default 0.5
    /// gives at most 1.25.
    /// </summary>
    private void Bui(Vector2 p, int so, Color mau, float loang = 0.5f)
    {
        for (var i = 0; i < so; i++)
        {
            var r = Random.insideUnitCircle;
            heKhoi.Emit(new ParticleSystem.EmitParams
            {
                position = p + r * 0.2f, velocity = new Vector2(r.x, r.y * 0.5f) * loang * 2.5f,
                startLifetime = Random.Range(0.35f, 0.6f), startSize = Random.Range(0.3f, 0.55f),
                startColor = mau
            }, 1);
        }
    }

    /// <summary>
    /// Alpha fades from the sprite's own value to 0 over giay seconds; the fade stops if the sprite
    /// is destroyed, and otherwise the object is destroyed at the end.
    /// </summary>
    private static IEnumerator MoDan(SpriteRenderer sr, float giay)
    {
        if (sr == null) yield break;
        var goc = sr.color;
        var t = 0f;
        while (t < giay && sr != null)
        {
            t += Time.deltaTime;
            var color = goc;
            color.a = goc.a * (1f - t / giay);
            sr.color = color;
            yield return null;
        }
        if (sr != null) Destroy(sr.gameObject);
    }
}
