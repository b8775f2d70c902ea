/*
 * Plays client-side skill visuals from a name and the points the server sends. Callers enter
 * through the static Choi overloads, which strip a "pt:" prefix together with the follow target,
 * create the singleton on demand and offer the call to SurvivalSkillFx.Ve first. Otherwise a
 * grenade may fly on its own, bombs may get a countdown ring, and the delayed coroutine ChoRoiVe
 * tries its fallbacks in order: sprite assets (VeAnhTay), inspector prefabs from the lookup table,
 * magic effects, a flying arrow, then a small flare. All coroutines run on the live Instance, and
 * loaded sprites are cached in static fields.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng kỹ năng phía client: ten = tên kỹ năng do server gửi, tu/den = toạ độ.
/// Có asset thì dùng asset, không thì vẽ bằng code. pt: = bỏ chủ theo dõi.
/// </summary>
public class SurvivalFx : MonoBehaviour
{
    /// <summary>SurvivalFx đang sống trong scene.</summary>
    public static SurvivalFx Instance { get; private set; }

    /// <summary>
    /// Only the first instance survives scene loads; a later copy destroys itself. The
    /// case-insensitive lookup is built here from bang, so a later entry with the same name
    /// replaces an earlier one, and entries added to bang after Awake are never found.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            // Returning here keeps the copy from overwriting Instance or filling its own table.
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        foreach (var b in bang)
        {
            if (b != null && !string.IsNullOrEmpty(b.ten)) tra[b.ten] = b;
        }
    }

    private void OnDestroy()
    {
        // Clears the static only when this object is the live one, so a destroyed duplicate leaves
        // the surviving instance registered.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// server gửi tên + toạ độ nên tên lạ hay hình tự vẽ cũng là bình thường.
    /// </summary>
    public static void Choi(string ten, Vector2 tu, Vector2 den, float banKinh, float tre)
    {
        // Uses the start point as the source too, so the visual begins exactly at the server's
        // start point.
        Choi(ten, tu, den, banKinh, tre, tu);
    }

    /// <summary>Hiệu ứng có thể bắt đầu từ vũ khí/tay, còn mục tiêu vẫn bám theo điểm server gửi.</summary>
    public static void Choi(string ten, Vector2 tu, Vector2 den, float banKinh, float tre, Vector2 nguon)
    {
        // No follow target and not flagged as the local player's effect.
        Choi(ten, tu, den, banKinh, tre, nguon, null, false);
    }

    /// <summary>
    /// Hiệu ứng có chủ theo dõi. Tên bắt đầu bằng <c>pt:</c> thì bỏ chủ theo dõi.
    /// </summary>
    public static void Choi(string ten, Vector2 tu, Vector2 den, float banKinh, float tre, Vector2 nguon, Transform chu, bool laCuaToi)
    {
        // For example "pt:chem" becomes "chem" and chu becomes null, so the effect is drawn at
        // fixed points.
        if (ten != null && ten.StartsWith("pt:"))
        {
            ten = ten.Substring(3);
            chu = null;
        }

        // An instance made here has an empty bang, so its prefab table finds nothing and only
        // code-drawn or asset visuals play.
        if (Instance == null)
        {
            var go = new GameObject("SurvivalFx");
            Instance = go.AddComponent<SurvivalFx>();
            DontDestroyOnLoad(go);
        }

        // When Ve reports that it handled the name, nothing else draws, which prevents a double
        // effect.
        if (SurvivalSkillFx.Ve(ten, tu, den, banKinh, tre, nguon, chu, laCuaToi)) return;

        // Ưu tiên asset; vẽ bằng code giữ lại làm nền.
        if (ten == "luudan" && SurvivalSpriteFx.Co("luudanbay"))
        {
            // The grenade coroutine throws and explodes on its own, so returning here skips
            // ChoRoiVe, which would draw a second explosion.
            Instance.StartCoroutine(Instance.NemLuuDan(nguon, tu, banKinh, tre));
            return;
        }
        if (ten == "bom" || ten == "min" || ten == "bom_hon")
        {
            // The ring appears only when the delay exceeds 0.15 s; with tre 0.1 the bomb still
            // explodes but without warning. There is no return: the ring runs beside ChoRoiVe,
            // which waits the same tre, so the blast lands as the ring ends.
            if (tre > 0.15f) Instance.StartCoroutine(Instance.VongDemNguoc(tu, banKinh, tre, ten == "bom_hon"));
        }
        Instance.StartCoroutine(Instance.ChoRoiVe(ten, tu, den, banKinh, tre));
    }

    private IEnumerator ChoRoiVe(string ten, Vector2 tu, Vector2 den, float banKinh, float tre)
    {
        // Waiting tre lines the visual up with the server's impact time; with zero or less it
        // draws right away.
        if (tre > 0f) yield return new WaitForSeconds(tre);
        // Sprite assets take priority; every later branch is a fallback.
        if (VeAnhTay(ten, tu, den, banKinh)) yield break;

        // Vệt chém dao trên vùng quét.
        if (ten == "chem") VetChem.Ve(tu, den - tu, Mathf.Max(banKinh, (den - tu).magnitude), 110f, new Color(1f, 0.92f, 0.7f));

        // A configured prefab wins over the code-drawn effects below. Its flight time is at least
        // 0.05 s so Bay never divides by zero, while Destroy uses the raw giaySong.
        if (tra.TryGetValue(ten, out var e) && e.prefab != null)
        {
            var obj = Instantiate(e.prefab, tu, Quaternion.identity);
            if (e.bay)
            {
                StartCoroutine(Bay(obj.transform, tu, den, Mathf.Max(0.05f, e.giaySong)));
                VetBay.Gan(obj, new Color(1f, 0.95f, 0.8f), 0.12f, 0.16f, 59);
            }
            Destroy(obj, e.giaySong);
            yield break;
        }

        // Hiệu ứng riêng: vẽ từ đúng thông số server gửi, đẹp và dùng chung.
        switch (ten)
        {
            // Fire uses the sweep angle of weapon "vk_gaylua" from the catalog (45 when missing),
            // and "vung_lua" uses a full 360-degree circle.
            case "lua":
                SurvivalMagicFx.PhunLua(tu, den, GocQuetCua("vk_gaylua"));
                yield break;
            case "vung_lua":
                SurvivalMagicFx.PhunLua(tu, den, 360f);
                yield break;
            case "bang":
                SurvivalMagicFx.TiaBang(tu, den);
                yield break;
            case "set":
                SurvivalMagicFx.TiaSet(tu, den);
                yield break;
        }

        // Projectile names fall back to the arrow sprite; when that sprite cannot be loaded they
        // drop to the flare below.
        if (LaDonBay(ten))
        {
            var mui = AnhMuiTen();
            if (mui != null) { VeVatBay(mui, tu, den, ten == "quai_ban"); yield break; }
        }

        // An area skill flares at the target with its radius. Otherwise the flare sits 80% along
        // the path with radius 0.4: tu (0,0) and den (10,0) give (8,0).
        if (banKinh > 0f) SurvivalSkillFx.LoeNhe(den, banKinh);
        else SurvivalSkillFx.LoeNhe(tu + (den - tu) * 0.8f, 0.4f);
    }

    /// <summary>
    /// Returns true only when a sprite asset drew the effect; false tells ChoRoiVe to keep trying
    /// fallbacks. An "_x" suffix marks piercing and is removed so that "phitieu_x" matches
    /// "phitieu".
    /// </summary>
    private bool VeAnhTay(string ten, Vector2 tu, Vector2 den, float banKinh)
    {
        bool xuyen = ten.EndsWith("_x");
        if (xuyen) ten = ten.Substring(0, ten.Length - 2);
        Vector2 huong = den - tu;
        float xa = huong.magnitude;
        // A zero-length path falls back to pointing right, which keeps the angle and the scaling
        // free of NaN.
        Vector2 chieu = xa > 0.001f ? huong / xa : Vector2.right;
        float goc = Mathf.Atan2(chieu.y, chieu.x) * Mathf.Rad2Deg;
        switch (ten)
        {
            case "chem":
                if (!SurvivalSpriteFx.Co("chemkiem")) return false;
                // Centred 55% along the path and sized at least 1.8 or 1.55 times the distance:
                // distance 2 gives a centre 1.1 along and size 3.1.
                SurvivalSpriteFx.Choi("chemkiem", tu + chieu * xa * 0.55f, goc, Mathf.Max(1.8f, xa * 1.55f), 18f, Color.white, false, 0f, false, false);
                return true;
            case "dao":
                if (!SurvivalSpriteFx.Co("daogam")) return false;
                // The knife is not rotated; instead it gets a flag that is set when the direction
                // points left. The two-handed blade further down is rotated and passes the
                // left-facing flag in the last position.
                SurvivalSpriteFx.Choi("daogam", tu + chieu * Mathf.Max(0.5f, xa * 0.55f), 0f, Mathf.Max(2.4f, xa * 2f), 24f, Color.white, false, 0f, chieu.x < -0.05f, false);
                return true;
            case "daidao":
                if (!SurvivalSpriteFx.Co("daidao")) return false;
                SurvivalSpriteFx.Choi("daidao", tu + chieu * xa * 0.5f, goc, Mathf.Max(2.6f, xa * 2.4f), 24f, Color.white, false, 0f, false, chieu.x < -0.05f);
                return true;
            case "dam":
                if (!SurvivalSpriteFx.Co("thuongdam")) return false;
                SurvivalSpriteFx.Choi("thuongdam", tu + chieu * xa * 0.55f, goc, Mathf.Max(1.8f, xa * 1.2f), 22f, Color.white, false, 0f, false, false);
                return true;
            case "phitieu":
            case "phitieu_co":
            {
                // DiemCam supplies the actual end point given piercing. Flight runs at 16 units
                // per second with at least 0.04 s, so 8 units take 0.5 s.
                var dich = SurvivalSkillFx.DiemCam(tu, den, xuyen, out _);
                float nga = Vector2.Distance(tu, dich), giay = Mathf.Max(0.04f, nga / 16f);
                // The named star uses its own routine when "tieumanh" exists; otherwise every star
                // uses the spinning sprite.
                if (ten == "phitieu_co" && SurvivalSpriteFx.Co("tieumanh")) { SurvivalSkillFx.PhiTieuCo(tu, dich, giay); return true; }
                if (!SurvivalSpriteFx.Co("phitieuxoay")) return false;
                SurvivalSpriteFx.Bay("phitieuxoay", tu, dich, giay, 0.75f, 20f, Color.white, 0f, 0f, 900f);
                return true;
            }
            case "cao_su":
            {
                if (!SurvivalSpriteFx.Co("sungcaosu")) return false;
                var dich = SurvivalSkillFx.DiemCam(tu, den, xuyen, out _);
                float nga = Vector2.Distance(tu, dich);
                // The slingshot flies at 15 units per second, rotated to the aim angle.
                SurvivalSpriteFx.Bay("sungcaosu", tu, dich, Mathf.Max(0.04f, nga / 15f), 0.6f, 20f, Color.white, goc, 0f, 0f);
                return true;
            }
            case "ten_no":
                if (!SurvivalSpriteFx.Co("datbom")) return false;
                // Explosive arrows fly first and then explode in TenRoiNo.
                StartCoroutine(TenRoiNo(tu, den, banKinh));
                return true;
            case "luudan":
                // Either explosion asset is enough, because NoLuuDan falls back to "datbom".
                if (!SurvivalSpriteFx.Co("luudanno") && !SurvivalSpriteFx.Co("datbom")) return false;
                NoLuuDan(tu, banKinh);
                return true;
            case "bom":
            case "min":
            {
                // A mine first offers itself to NoMinTinh. The bomb sprite is 2.2 times the radius
                // and at least 1: radius 1.5 gives 3.3.
                if (ten == "min" && SurvivalSkillFx.NoMinTinh(tu, banKinh)) return true;
                if (!SurvivalSpriteFx.Co("datbom")) return false;
                // Asset bom nổ to hơn sát thương cố ý: vệt/cú quét luôn đọc được trên màn hình.
                SurvivalSpriteFx.Choi("datbom", tu, 0f, Mathf.Max(1f, banKinh * 2.2f), 12f, Color.white, false, 0f, false, false);
                return true;
            }
            case "bom_hon":
                if (!SurvivalSpriteFx.Co("datbom")) return false;
                SurvivalSpriteFx.Choi("datbom", tu, 0f, Mathf.Max(1f, banKinh * 2.2f), 12f,
                    new Color(0.62f, 0.95f, 1f, 0.9f), false, 0f, false, false);
                return true;
            case "dichchuyen":
                if (!SurvivalSpriteFx.Co("dichchuyen")) return false;
                // Teleport plays the same sprite at both the start and the destination.
                SurvivalSpriteFx.Choi("dichchuyen", tu, 0f, 1.7f, 14f, Color.white, false, 0f, false, false);
                SurvivalSpriteFx.Choi("dichchuyen", den, 0f, 1.7f, 14f, Color.white, false, 0f, false, false);
                return true;
            case "hoiphuc":
                if (!SurvivalSpriteFx.Co("hoimau")) return false;
                SurvivalSpriteFx.Choi("hoimau", tu, 0f, 1.9f, 10f, Color.white, false, 0f, false, false);
                return true;
            case "moccau":
            case "xich":
                if (!SurvivalSpriteFx.Co("moc")) return false;
                // The hook and chain animate in NemMoc.
                StartCoroutine(NemMoc(tu, den));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Splits the delay into 78% flight (at least 0.12 s) and a settle hop of the remainder (at
    /// least 0.05 s): tre 1 gives 0.78 and 0.22, while tre 0.1 gives 0.12 and 0.05, totalling 0.17.
    /// </summary>
    private IEnumerator NemLuuDan(Vector2 nguon, Vector2 diemRoi, float banKinh, float tre)
    {
        Vector2 gio = diemRoi - nguon;
        float nga = gio.magnitude;
        Vector2 huong = nga > 0.001f ? gio / nga : Vector2.down;
        float bay = Mathf.Max(0.12f, tre * 0.78f), noi = Mathf.Max(0.05f, tre - bay);
        // The arc lands short of the target by the smaller of 0.4 and 12% of the range, with an
        // arc height of 18% of the range clamped to 0.4–1.4. A low second hop then reaches the
        // exact point.
        Vector2 cham = diemRoi - huong * Mathf.Min(0.4f, nga * 0.12f);

        // Bay cao từ chính tay cầm, rơi đúng trọng tâm.
        SurvivalSpriteFx.Bay("luudanbay", nguon, cham, bay, 0.75f, 18f, Color.white,
            0f, Mathf.Clamp(nga * 0.18f, 0.4f, 1.4f), 0f);
        yield return new WaitForSeconds(bay);
        SurvivalSpriteFx.Bay("luudanbay", cham, diemRoi, noi, 0.75f, 18f, Color.white, 0f, 0.15f, 0f);
        yield return new WaitForSeconds(noi);
        NoLuuDan(diemRoi, banKinh);
    }

    /// <summary>
    /// With 11 or more frames the explosion starts from frame 6. Size is 2r/0.88 with a minimum of
    /// 1, so r 2 gives about 4.55, and it is raised by 5% of that size. Otherwise it falls back to
    /// the bomb sprite or a flare.
    /// </summary>
    private void NoLuuDan(Vector2 diem, float banKinh)
    {
        var khung = SurvivalSpriteFx.Bo("luudanno");
        if (khung != null)
        {
            int dau = khung.Length >= 11 ? 6 : 0;
            float kich = Mathf.Max(1f, banKinh * 2f / 0.88f);
            SurvivalSpriteFx.ChoiDoan("luudanno", dau, diem + Vector2.up * kich * 0.05f, 0f, kich, 14f, Color.white);
            return;
        }
        if (SurvivalSpriteFx.Co("datbom"))
            SurvivalSpriteFx.Choi("datbom", diem, 0f, Mathf.Max(1f, banKinh * 2.2f), 12f, Color.white, false, 0f, false, false);
        else SurvivalSkillFx.LoeNhe(diem, banKinh);
    }

    /// <summary>
    /// The wait uses the same formula as VeVatBay (distance/14 clamped to 0.06–0.5 s), so the blast
    /// appears as the arrow arrives. Without the arrow sprite it still waits and explodes.
    /// </summary>
    private IEnumerator TenRoiNo(Vector2 tu, Vector2 den, float banKinh)
    {
        var mui = AnhMuiTen();
        float giay = Mathf.Clamp((den - tu).magnitude / 14f, 0.06f, 0.5f);
        if (mui != null) VeVatBay(mui, tu, den, false);
        yield return new WaitForSeconds(giay);
        SurvivalSpriteFx.Choi("datbom", den, 0f, Mathf.Max(0.9f, banKinh * 2.2f), 14f, Color.white, false, 0f, false, false);
    }

    /// <summary>
    /// The hook sprite is rotated 45 degrees less than the aim and stops 0.33 units (1.1 × 0.3)
    /// short of the target. For 0.18 s the chain end follows the hook's flight; the hook is then
    /// held for 0.22 s before the chain is removed.
    /// </summary>
    private IEnumerator NemMoc(Vector2 tu, Vector2 den)
    {
        var goc = den - tu;
        float nga = Mathf.Max(0.01f, goc.magnitude);
        var huong = goc / nga;
        float xoay = Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg - 45f;
        // Móc dừng ngay trước mục tiêu, xích nối từ điểm phát tới móc.
        var dichTam = den - huong * 1.1f * 0.3f;

        var xich = TaoXich();
        SurvivalSpriteFx.Bay("moc", tu, dichTam, 0.18f, 1.1f, 24f, Color.white, xoay, 0f, 0f);
        float batDau = Time.time;
        while (Time.time < batDau + 0.18f)
        {
            float t = Mathf.Clamp01((Time.time - batDau) / 0.18f);
            xich.SetPosition(0, tu);
            xich.SetPosition(1, Vector2.Lerp(tu, dichTam, t));
            yield return null;
        }
        SurvivalSpriteFx.Choi("moc", dichTam, xoay, 1.1f, 24f, Color.white, true, 0.22f, false, false);
        xich.SetPosition(0, tu);
        xich.SetPosition(1, dichTam);
        yield return new WaitForSeconds(0.22f);
        Destroy(xich.gameObject);
    }

    /// <summary>
    /// Builds a two-point world-space line drawn above the sprites at order 60. The material is
    /// assigned only when the shader is found.
    /// </summary>
    private LineRenderer TaoXich()
    {
        var go = new GameObject("fx_xich");
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.widthMultiplier = 0.07f;
        line.alignment = LineAlignment.View;
        line.sortingOrder = 64;
        line.startColor = line.endColor = new Color(0.42f, 0.45f, 0.52f, 1f);
        var shader = Shader.Find("Sprites/Default");
        if (shader != null) line.material = new Material(shader);
        return line;
    }

    /// <summary>Vòng đỏ/xanh nhấp nháy nhanh dần: cảnh báo cú nổ sắp tới.</summary>
    private IEnumerator VongDemNguoc(Vector2 tam, float banKinh, float tre, bool cuaHon)
    {
        // Draws a 40-point closed circle with a radius of at least 0.3. The callers start it only
        // when tre is above 0.15, so the division by tre is never by zero.
        var go = new GameObject("fx_dem_nguoc");
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = true;
        line.widthMultiplier = 0.07f;
        line.alignment = LineAlignment.View;
        line.sortingOrder = 63;
        var shader = Shader.Find("Sprites/Default");
        if (shader != null) line.material = new Material(shader);

        float r = Mathf.Max(0.3f, banKinh);
        const int doanSo = 40;
        line.positionCount = doanSo;
        for (int i = 0; i < doanSo; i++)
        {
            float a = i / (float)doanSo * Mathf.PI * 2f;
            line.SetPosition(i, new Vector3(tam.x + Mathf.Cos(a) * r, tam.y + Mathf.Sin(a) * r, 0f));
        }

        var mau = cuaHon ? new Color(0.55f, 0.95f, 1f) : new Color(1f, 0.28f, 0.22f);
        float batDau = Time.time;
        while (Time.time < batDau + tre)
        {
            float du = (Time.time - batDau) / tre;
            // Frequency goes from 4 to 22 by the square of progress: halfway through it is 4 + 18
            // × 0.25 = 8.5.
            float tanSoNhap = Mathf.Lerp(4f, 22f, du * du); // nhấp càng lúc càng dồn
            // Alpha pulses between 0.35 and 1.
            float doSang = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin((Time.time - batDau) * tanSoNhap));
            var c = mau;
            c.a = doSang;
            line.startColor = line.endColor = c;
            yield return null;
        }
        Destroy(go);
    }

    /// <summary>Góc quét của vũ khí theo mã; không có thì 45 độ.</summary>
    private static float GocQuetCua(string maVuKhi)
    {
        // A missing item or a non-positive angle both give 45.
        var mon = SurvivalCatalog.Tra(maVuKhi);
        return mon != null && mon.gocQuet > 0f ? mon.gocQuet : 45f;
    }

    private static bool LaDonBay(string ten)
    {
        // Only these names draw a flying arrow in ChoRoiVe.
        return ten == "ten" || ten == "ten_no" || ten == "manh" || ten == "quai_ban";
    }

    /// <summary>Ảnh mũi tên hướng phải, chỉ tìm nạp một lần.</summary>
    private static Sprite AnhMuiTen()
    {
        // The flag is set before loading, so a missing sprite is searched for only once. LoadAll
        // is tried first to pick up sub-sprites, then a plain Load.
        if (daTimMuiTen) return anhMuiTen;
        daTimMuiTen = true;
        var bo = Resources.LoadAll<Sprite>("Hero/arrow/idle/arrow_idle_RIGHT");
        if (bo != null && bo.Length > 0) anhMuiTen = bo[0];
        if (anhMuiTen == null) anhMuiTen = Resources.Load<Sprite>("Hero/arrow/idle/arrow_idle_RIGHT");
        if (anhMuiTen == null) Debug.LogWarning("[SinhTon] Không nạp được hình mũi tên 'Hero/arrow/idle/arrow_idle_RIGHT'. Kiểm tra file đã đặt Texture Type = Sprite chưa.");
        return anhMuiTen;
    }

    /// <summary>
    /// The arrow faces the path, with flight time distance/14 clamped to 0.06–0.5 s. It is
    /// destroyed 0.02 s later so Bay can reach the end first.
    /// </summary>
    private void VeVatBay(Sprite s, Vector2 tu, Vector2 den, bool cuaQuai)
    {
        var go = new GameObject("fx_bay");
        go.transform.position = tu;
        var v = den - tu;
        if (v.sqrMagnitude > 0.0001f) go.transform.right = v.normalized;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        sr.sortingOrder = 60;
        // Đòn của quái nhuộm tím, còn lại giữ màu gốc.
        sr.color = cuaQuai ? new Color(0.85f, 0.55f, 1f) : Color.white;
        float giay = Mathf.Clamp(v.magnitude / 14f, 0.06f, 0.5f);
        VetBay.Gan(go, cuaQuai ? new Color(0.85f, 0.55f, 1f) : new Color(1f, 0.95f, 0.8f), 0.08f, 0.12f, 59);
        StartCoroutine(Bay(go.transform, tu, den, giay));
        Destroy(go, giay + 0.02f);
    }

    /// <summary>
    /// Stops early if the transform is destroyed. Lerp clamps, so a last frame past giay still
    /// lands exactly on den.
    /// </summary>
    private static IEnumerator Bay(Transform t, Vector2 tu, Vector2 den, float giay)
    {
        float troi = 0f;
        while (troi < giay && t != null)
        {
            troi += Time.deltaTime;
            t.position = Vector2.Lerp(tu, den, troi / giay);
            yield return null;
        }
    }

    /// <summary>
    /// A 1×1 white sprite at 1 pixel per unit, so the object's scale equals its world size. It is
    /// created once and shared.
    /// </summary>
    private static Sprite AnhVuong()
    {
        if (anhVuong != null) return anhVuong;
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.SetPixel(0, 0, Color.white);
        tex.Apply();
        anhVuong = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        return anhVuong;
    }

    private static Sprite anhVuong;
    private static Sprite anhMuiTen;
    private static bool daTimMuiTen;

    // ---- hình tự vẽ khi chưa có asset ----
    private void VeDuong(Vector2 tu, Vector2 den)
    {
        // A bar centred between the points, stretched to their distance (at least 0.2) and 0.12
        // thick, fading out over 0.18 s.
        var go = new GameObject("fx_duong");
        go.transform.position = (tu + den) * 0.5f;
        var v = den - tu;
        go.transform.right = v.normalized;
        go.transform.localScale = new Vector3(Mathf.Max(0.2f, v.magnitude), 0.12f, 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = AnhVuong();
        sr.color = new Color(1f, 0.92f, 0.55f, 0.9f);
        sr.sortingOrder = 60;
        StartCoroutine(MoDanRoiHuy(go, sr, 0.18f));
    }

    private void VeVongTron(Vector2 tam, float banKinh)
    {
        // The square sprite is scaled to the diameter and fades out over 0.35 s.
        var go = new GameObject("fx_no");
        go.transform.position = tam;
        go.transform.localScale = Vector3.one * banKinh * 2f;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = AnhVuong();
        sr.color = new Color(1f, 0.55f, 0.25f, 0.55f);
        sr.sortingOrder = 60;
        StartCoroutine(MoDanRoiHuy(go, sr, 0.35f));
    }

    /// <summary>
    /// Fades alpha linearly from its starting value, then destroys the object unless it is already
    /// gone.
    /// </summary>
    private static IEnumerator MoDanRoiHuy(GameObject go, SpriteRenderer sr, float giay)
    {
        float troi = 0f;
        var goc = sr.color;
        while (troi < giay && go != null)
        {
            troi += Time.deltaTime;
            var c = goc;
            c.a = goc.a * (1f - troi / giay);
            sr.color = c;
            yield return null;
        }
        if (go != null) Destroy(go);
    }

    /// <summary>
    /// One inspector row that maps a server effect name to a prefab.
    /// </summary>
    [System.Serializable]
    public class BoHieuUng
    {
        [Tooltip("Tên hiệu ứng do server gửi: chem, ten, no, lua, bang, set, luoi, xich, bom_hon, luot, dichchuyen, khien, bocpha...")]
        public string ten;
        [Tooltip("Prefab hiệu ứng. Tự huỷ sau 'giaySong' giây. KHÔNG cần NetworkObject.")]
        public GameObject prefab;
        [Tooltip("Bật nếu prefab cần bay từ điểm phát tới điểm đích (đạn, tên).")]
        public bool bay;
        [Tooltip("Sống bao nhiêu giây rồi tự huỷ.")]
        public float giaySong = 1f;
    }

    [Header("Bảng hiệu ứng — để trống thì tự vẽ bằng code")]
    public List<BoHieuUng> bang = new List<BoHieuUng>();

    /// <summary>
    /// Filled in Awake; case-insensitive, so "Chem" and "chem" find the same entry.
    /// </summary>
    private readonly Dictionary<string, BoHieuUng> tra = new Dictionary<string, BoHieuUng>(System.StringComparer.OrdinalIgnoreCase);
}
