/*
 * Plays one-shot and flying sprite animations and skill effects, and draws the aiming guide shown
 * while a skill button is held. SurvivalSpriteFx loads frame sets from Resources, sorts them by
 * the number at the end of each frame name and caches them. Each play borrows a pooled object and
 * registers it with one lazily created persistent instance. That instance's Update picks frames
 * from elapsed time, moves flying items, and returns items to the pool when their time is up.
 * SurvivalSkillFx coroutines build on those frame sets. SurvivalSkillIndicator redraws its
 * circles, crosshair or arrow from scratch on each Ve call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng hình ảnh cho kỹ năng: lao pháp thuật, phạt lôi, vòng spell,
/// bùa trên bug, vòng sắt, vệt kiếm, phi tiêu, bay trời.
/// Toàn bộ hình đã tạo sẵn trong <c>Assets/Resources/SurvivalFx</c>.
/// </summary>
public partial class SurvivalSkillFx : MonoBehaviour
{
    /// <summary>
    /// Flies a spinning star from tu to cuoi over giay seconds, cycling through the star frames at
    /// 22 per second and spinning 1100 degrees per second, then releases the trail and flashes at
    /// the landing point.
    /// </summary>
    private IEnumerator TieuCoBay(Vector2 tu, Vector2 cuoi, float giay)
    {
        var khung = SurvivalSpriteFx.Bo("tieumanh");
        if (khung == null) yield break;
        var sr = TaoHinh("fx_tieu_co", khung[0], Color.white, 67);
        // Cỡ cố định (viên ngôi sao nhỏ ~0.95m) lao qua quãng cự ly dài.
        sr.transform.position = tu;
        // Scales by the first frame's own width so the star is CO_TIEU_CO world units wide
        // whatever the sprite's native size.
        sr.transform.localScale = Vector3.one * (CO_TIEU_CO / khung[0].bounds.size.x);
        // Vệt loe to theo ngôi sao bay qua
        var vet = GanVetSang(sr.gameObject, MAU_TIEU_CO, 0.24f, 0.12f);
        // The 0.04 s floor keeps the division below from being by zero and the flight from ending
        // before its first frame.
        giay = Mathf.Max(0.04f, giay);
        float dauGiay = Time.time;
        // sr compares equal to null once its object is destroyed during a yield, which ends the
        // loop without touching it.
        while (sr != null)
        {
            float s = Time.time - dauGiay;
            float u = Mathf.Clamp01(s / giay);
            sr.transform.position = Vector2.Lerp(tu, cuoi, u);
            sr.transform.rotation = Quaternion.Euler(0, 0, -s * 1100f);
            sr.sprite = khung[Mathf.FloorToInt(s * 22f) % khung.Length];
            // The position is set to exactly cuoi before breaking, so the end point is reached
            // even when a frame overshoots giay.
            if (u >= 1f) break;
            yield return null;
        }
        if (sr == null) yield break;
        ThaVet(sr, vet);
        Sang(cuoi, 8, MAU_TIEU_CO, 1.3f, DC_THU);
    }

    /// <summary>
    /// Vòng ngôi sao nhỏ lấp lánh xoay quanh người đang ghìm Thần Tiêu
    /// (hiện khi tiêu đang bật, ẩn hẳn khi tắt).
    /// </summary>
    private IEnumerator VongTieu(VungHinh vh, Transform bam, float banKinh,
                                  float giay, Func<bool> hien)
    {
        var khung = SurvivalSpriteFx.Bo("tieumanh");
        // Falls back to a second frame set; if that is missing too, the stars use AnhTron with a
        // width divisor of 1.
        if (khung == null) khung = SurvivalSpriteFx.Bo("phitieuxoay");
        if (bam == null) yield break;
        var dang = new List<SpriteRenderer>();
        var vet = new List<TrailRenderer>();
        for (int i = 0; i < 3; i++)
        {
            var sao = TaoHinh("fx_vong_tieu",
                khung != null ? khung[0] : AnhTron(), Color.white, 67);
            sao.transform.localScale = Vector3.one * (CO_TIEU_CO /
                (khung != null ? khung[0].bounds.size.x : 1f));
            dang.Add(sao);
            vet.Add(GanVetSang(sao.gameObject, MAU_TIEU_CO, 0.2f, 0.16f));
        }
        // Orbit radius is three quarters of banKinh but never under 0.85: banKinh 2 gives 1.5,
        // banKinh 1 gives 0.85.
        float r = Mathf.Max(0.85f, banKinh * 0.75f);
        float dauGiay = Time.time, hetSang = 0f;
        // Runs until the owning VungHinh is switched off, the followed transform is destroyed, or
        // giay seconds pass.
        while (!vh.tat && bam != null && Time.time - dauGiay < giay)
        {
            // hien is polled every frame, so the ring can hide and reappear while the coroutine
            // keeps running and keeps its orbit phase.
            bool sang = hien();
            // Grows from 0 to 1 over the first 0.15 s so the stars spread out from the centre
            // instead of popping in at full radius.
            float lon = Mathf.Clamp01((Time.time - dauGiay) / 0.15f);
            for (int i = 0; i < dang.Count; i++)
            {
                // Stars sit 120 degrees apart and orbit at 420 degrees per second; the sine term
                // is scaled by 0.8 so the path is a flattened ellipse.
                float gocDo = (Time.time - dauGiay) * 420f + i * 120f;
                Vector2 o = (Vector2)bam.position + SurvivalHaoRaldavexBua.LECH_THAN
                          + new Vector2(Mathf.Cos(gocDo * Mathf.Deg2Rad),
                                        Mathf.Sin(gocDo * Mathf.Deg2Rad) * 0.8f) * r * lon;
                dang[i].transform.position = o;
                dang[i].transform.rotation = Quaternion.Euler(0, 0,
                    -(Time.time - dauGiay) * 1200f);
                if (khung != null)
                    dang[i].sprite = khung[(Mathf.FloorToInt((Time.time - dauGiay) * 16f)
                                            + i * 4) % khung.Length];
                // Hiding both the renderer and the trail emission makes the ring vanish fully
                // while hien() is false.
                dang[i].enabled = sang;
                vet[i].emitting = sang;
            }
            if (sang && Time.time >= hetSang)
            {
                // Throttles the sparkle to at most one every 0.125 s, placed on a randomly chosen
                // star.
                hetSang = Time.time + 0.125f;
                Sang(dang[UnityEngine.Random.Range(0, dang.Count)].transform.position, 1,
                     MAU_TIEU_CO, 0.5f, 0.3f);
            }
            yield return null;
        }
        for (int i = 0; i < dang.Count; i++)
            ThaVet(dang[i], vet[i]);
    }

    /// <summary>
    /// Dấu sáng nhỏ bắn ra từ vũ khí khi đánh trúng — giữ cả trong tầm ngắm.
    /// </summary>
    public static void DomSangVuKhi(Vector2 p, Color mau)
    {
        var f = Lay();
        // Jitters the spawn point within 0.35 units of p, and the velocity gives an upward drift
        // of 0.35–0.9 per second with a little sideways spread.
        Vector2 lech = UnityEngine.Random.insideUnitCircle * 0.35f;
        f.heSang.Emit(new ParticleSystem.EmitParams
        {
            position = p + lech,
            velocity = new Vector2(UnityEngine.Random.Range(-0.25f, 0.25f),
                                   UnityEngine.Random.Range(0.35f, 0.9f)),
            startLifetime = UnityEngine.Random.Range(0.35f, 0.6f),
            startSize = UnityEngine.Random.Range(0.05f, 0.11f),
            startColor = Color.Lerp(mau, Color.white, UnityEngine.Random.value * 0.4f),
        }, 1);
    }

    /// <summary>Phản đòn: vòng loe ở người đánh, tia lửa giật ba lần tới đích rồi nổ sáng.</summary>
    private IEnumerator PhanDon(Vector2 tu, Vector2 den)
    {
        // The ring and the bolt start from tu shifted by LECH_THAN, but the skip test below
        // measures from tu itself.
        Vector2 goc = tu + SurvivalHaoRaldavexBua.LECH_THAN;
        StartCoroutine(VongLoe(goc, 1.6f, 2.8f, new Color(1f, 0.4f, 0.2f), 0.28f));
        // With the squared length at or below 0.04, that is 0.2 units or closer, only the ring
        // plays and no bolt is drawn.
        if (!((den - tu).sqrMagnitude > 0.04f)) yield break;
        var tia = TaoDuong("fx_phandon", 0.12f, new Color(1f, 0.45f, 0.2f), 68);
        Vector2 doan = den - goc;
        // Unit vector perpendicular to the bolt, used to push the inner points sideways.
        Vector2 ngang = new Vector2(-doan.y, doan.x).normalized;
        tia.positionCount = 8;
        for (int lan = 0; lan < 3; lan++)
        {
            for (int i = 0; i < 8; i++)
            {
                float u = i / 7f;
                // The jitter limit follows a sine over the bolt, 0 at both ends and 0.35 in the
                // middle, so the bolt always starts at goc and ends at den.
                float bien = Mathf.Sin(u * Mathf.PI) * 0.35f;
                tia.SetPosition(i, goc + doan * u + ngang * UnityEngine.Random.Range(-bien, bien));
            }
            // Each of the three flickers re-randomises the path and fades: alpha 1, 0.7, 0.4 and
            // green 0.5, 0.4, 0.3 across the passes.
            var mau = new Color(1f, 0.5f - lan * 0.1f, 0.2f, 1f - lan * 0.3f);
            tia.startColor = new Color(1f, 0.9f, 0.7f, mau.a);
            tia.endColor = mau;
            yield return new WaitForSeconds(0.045f);
        }
        // The bolt is destroyed after the third flicker, about 0.135 s in total, before the final
        // flash at the target.
        UnityEngine.Object.Destroy(tia.gameObject);
        Sang(den, 14, new Color(1f, 0.45f, 0.2f), 1.2f, 0.3f);
    }

    private readonly List<Vector2> setDich = new List<Vector2>();
    private readonly Dictionary<Transform, Dictionary<string, KeyValuePair<float, DoanAnh>>> bamNguoi
        = new Dictionary<Transform, Dictionary<string, KeyValuePair<float, DoanAnh>>>();
    private readonly List<KeyValuePair<Vector2, SpriteRenderer>> minAnHinh
        = new List<KeyValuePair<Vector2, SpriteRenderer>>();
    private readonly List<VungHinh> vungHinh = new List<VungHinh>();
    /// <summary>
    /// Keeps a SpriteRenderer together with a done flag and a time stored in hetMoi, which starts
    /// at -1.
    /// </summary>
    private class DoanAnh
    {
        public SpriteRenderer sr;
        public bool xong;
        public float hetMoi = -1f;
    }

    private class DieuKhien { public bool tat; public SpriteRenderer sr; }

    /// <summary>
    /// Tracks an effect attached to a transform; VongTieu stops as soon as its tat flag is set.
    /// </summary>
    private class VungHinh
    {
        public Transform chu;
        public string kieu;
        public DieuKhien dk = new DieuKhien();
        public bool tat;
        public float het;
    }

    private delegate Color HamMau(float x, float y, int n);

    /// <summary>
    /// Shared across every SurvivalSkillFx instance because it is static.
    /// </summary>
    private static readonly List<SpriteRenderer> dauBay = new List<SpriteRenderer>();

    public static readonly List<KeyValuePair<Transform, float>> ThanThem
        = new List<KeyValuePair<Transform, float>>();
    private static readonly Dictionary<string, Sprite> anhTenHero
        = new Dictionary<string, Sprite>();
    private static readonly Vector2 LECH_CHAN = new Vector2(0f, -0.55f);
    private static readonly Vector2 GIUA_THAN = new Vector2(0f, 0.07f);

    private static readonly Color MAU_TIEU_CO = new Color(0.62f, 0.95f, 1f);
}

/// <summary>
/// Vẽ báo hiệu ngắm cho kỹ năng khi giữ nút Kỹ năng.
/// Nguồn số liệu là dòng SVMon của Kỹ năng (giaTri là bán kính đo bằng
/// đơn vị thế giới).
/// </summary>
public class SurvivalSkillIndicator : MonoBehaviour
{
    private static readonly Color VIEN = new Color(0.11f, 0.55f, 0.31f, 0.95f);
    private static readonly Color RUOT = new Color(0.37f, 0.89f, 0.6f, 0.17f);
    private static readonly Color DAU = new Color(0.62f, 1f, 0.78f, 0.95f);

    private SpriteRenderer ruot;
    private LineRenderer vien, vongDau, congNgang, congDoc, muiTen, dauMuiTen;
    private static Sprite anhTron;

    /// <summary>Hình dáng báo hiệu theo Kỹ năng.</summary>
    public enum Kieu { Khong, NhamDiem, NhamHuong, TuThan }

    /// <summary>Chọn kiểu theo mã Kỹ năng.</summary>
    public static Kieu KieuCua(SVMon g, out float tam)
    {
        // tam is always assigned, 0 for no indicator, so callers can read it without checking the
        // result first.
        tam = 0f;
        if (g == null) return Kieu.Khong;
        switch (g.ma)
        {
            case "kn_dichchuyen": tam = g.giaTri; return Kieu.NhamDiem;
            case "kn_luot":
            case "kn_moccau": tam = g.giaTri; return Kieu.NhamHuong;
            case "kn_bocpha": tam = g.giaTri; return Kieu.TuThan;
            // Gives a fixed 1-unit circle around the player whatever giaTri holds.
            case "kn_baytroi": tam = 1f; return Kieu.TuThan; // vạch quanh chân cho thấy bắn vào đâu cũng được
            default: return Kieu.Khong;
        }
    }

    /// <summary>
    /// Builds every renderer once and starts hidden; Ve later only moves and toggles them. The
    /// outer circle has 74 points and the reticle ring 26.
    /// </summary>
    private void Awake()
    {
        ruot = TaoAnh("Ruot", 300);
        vien = TaoDuong("Vien", 74, 0.16f, 320, VIEN);
        vongDau = TaoDuong("VongDau", 26, 0.12f, 330, DAU);
        congNgang = TaoDuong("CongNgang", 2, 0.11f, 330, DAU);
        congDoc = TaoDuong("CongDoc", 2, 0.11f, 330, DAU);
        muiTen = TaoDuong("MuiTen", 2, 0.13f, 330, DAU);
        dauMuiTen = TaoDuong("DauMuiTen", 3, 0.13f, 330, DAU);
        An();
    }

    public void An()
    {
        Bat(ruot, false); Bat(vien, false); Bat(vongDau, false);
        Bat(congNgang, false); Bat(congDoc, false); Bat(muiTen, false); Bat(dauMuiTen, false);
    }

    /// <param name="goc">Tâm bắn (đầu người chơi, tọa độ thế giới).</param>
    /// <param name="huong">Hướng ngắm (đã chuẩn hóa).</param>
    /// <param name="phan">Tỷ lệ xa dần theo lực kéo (0..1), chỉ dùng cho NHẮM ĐIỂM.</param>
    /// <param name="tam">Bán kính hiệu lực (đơn vị thế giới) — vòng vẽ đúng bằng chừng nó chạm.</param>
    public void Ve(Kieu kieu, Vector2 goc, Vector2 huong, float phan, float tam)
    {
        // Hides everything first so only the shape for the current kind shows, and a zero or
        // negative range leaves the indicator hidden.
        An();
        if (kieu == Kieu.Khong || tam <= 0f) return;
        switch (kieu)
        {
            case Kieu.NhamDiem: VeNhamDiem(goc, huong, phan, tam); break;
            case Kieu.NhamHuong: VeNhamHuong(goc, huong, tam); break;
            case Kieu.TuThan: VeVongQuanhChan(goc, tam); break;
        }
    }

    private void VeNhamDiem(Vector2 goc, Vector2 huong, float phan, float tam)
    {
        Bat(ruot, true);
        ruot.transform.position = goc;
        // AnhTron is 128 pixels at 128 pixels per unit, one world unit across, so scaling by tam*2
        // gives a filled disc of radius tam matching the outline.
        ruot.transform.localScale = Vector3.one * tam * 2f;
        ruot.color = RUOT;
        VeVongTron(vien, goc, tam);
        Bat(vien, true);

        // Dấu nhắm: vòng nhỏ dò theo hướng ngắm, kịch theo lực (xa dần đến tối đa tầm)
        Vector2 d = huong.normalized;
        // The reticle slides along the aim direction by phan of the range: phan 0.5 with tam 6
        // puts it 3 units out, and phan is clamped so it never leaves the circle.
        Vector2 tamDay = goc + d * Mathf.Clamp01(phan) * tam;
        // Reticle size follows the range within limits: tam 4 gives r 0.52 and cross arms 0.806;
        // tam 10 gives 1.3, clamped to 0.75.
        float r = Mathf.Clamp(tam * 0.13f, 0.28f, 0.75f);
        float f = r * 1.55f;
        congNgang.SetPosition(0, tamDay + Vector2.left * f);
        congNgang.SetPosition(1, tamDay + Vector2.right * f);
        congDoc.SetPosition(0, tamDay + Vector2.down * f);
        congDoc.SetPosition(1, tamDay + Vector2.up * f);
        VeVongTron(vongDau, tamDay, r);
        Bat(congNgang, true); Bat(congDoc, true); Bat(vongDau, true);
    }

    private void VeNhamHuong(Vector2 goc, Vector2 huong, float tam)
    {
        Vector2 d = huong.normalized;
        Vector2 mui = goc + d * tam;
        muiTen.SetPosition(0, goc);
        muiTen.SetPosition(1, mui);
        // Arrowhead length is 20% of the range within 0.25–0.7: tam 3 gives 0.6, with wings set
        // 0.6 back and 0.33 to each side of the tip.
        float bien = Mathf.Clamp(tam * 0.2f, 0.25f, 0.7f);
        Vector2 lui = -d * bien;
        Vector2 vuong = new Vector2(-d.y, d.x) * bien * 0.55f;
        dauMuiTen.SetPosition(0, mui + lui + vuong);
        dauMuiTen.SetPosition(1, mui);
        dauMuiTen.SetPosition(2, mui + lui - vuong);
        Bat(muiTen, true); Bat(dauMuiTen, true);
    }

    private void VeVongQuanhChan(Vector2 goc, float banKinh)
    {
        Bat(ruot, true);
        ruot.transform.position = goc;
        ruot.transform.localScale = Vector3.one * banKinh * 2f;
        ruot.color = RUOT;
        VeVongTron(vien, goc, banKinh);
        Bat(vien, true);
    }

    private static void VeVongTron(LineRenderer l, Vector2 tam, float r)
    {
        // Spreads points over n segments; the last point lands on angle 2π, the same spot as the
        // first, so the outline closes. A line needs at least 2 points, or n is 0.
        int n = l.positionCount - 1;
        for (int i = 0; i <= n; i++)
        {
            float u = (float)i / n * Mathf.PI * 2f;
            l.SetPosition(i, new Vector3(tam.x + Mathf.Cos(u) * r, tam.y + Mathf.Sin(u) * r, 0f));
        }
    }

    private static void Bat(Renderer r, bool b) { if (r != null) r.enabled = b; }

    /// <summary>
    /// Lines use world space and face the camera; the Sprites/Default material is only assigned
    /// when that shader is found.
    /// </summary>
    private LineRenderer TaoDuong(string ten, int soDiem, float day, int lop, Color mau)
    {
        var o = new GameObject(ten);
        o.transform.SetParent(transform, false);
        var l = o.AddComponent<LineRenderer>();
        l.useWorldSpace = true;
        l.positionCount = soDiem;
        l.widthMultiplier = day;
        l.numCapVertices = 2;
        l.alignment = LineAlignment.View;
        l.startColor = l.endColor = mau;
        l.sortingOrder = lop;
        var sh = Shader.Find("Sprites/Default");
        if (sh != null) l.material = new Material(sh);
        return l;
    }

    private SpriteRenderer TaoAnh(string ten, int lop)
    {
        var o = new GameObject(ten);
        o.transform.SetParent(transform, false);
        var sr = o.AddComponent<SpriteRenderer>();
        sr.sprite = AnhTron();
        sr.sortingOrder = lop;
        return sr;
    }

    /// <summary>Tròn mềm có chút viền: tràn nhạt ra ngoài rồi bóp mép lại.</summary>
    private static Sprite AnhTron()
    {
        // The texture is built once and shared by every indicator through the static field.
        if (anhTron != null) return anhTron;
        const int k = 128;
        var tex = new Texture2D(k, k, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        Vector2 tam = new Vector2(k / 2f, k / 2f);
        var mang = new Color[k * k];
        for (int y = 0; y < k; y++)
            for (int x = 0; x < k; x++)
            {
                // Distance from each pixel centre to the texture centre, normalised so 1 is the
                // edge.
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), tam) / (k / 2f);
                // Alpha is 0 outside the circle and falls off smoothly inside; at half radius
                // r^2.2 ≈ 0.218, which gives alpha ≈ 0.88.
                float a = r >= 1f ? 0f : Mathf.SmoothStep(1f, 0f, Mathf.Pow(r, 2.2f));
                mang[y * k + x] = new Color(1f, 1f, 1f, a);
            }
        tex.SetPixels(mang);
        tex.Apply();
        anhTron = Sprite.Create(tex, new Rect(0, 0, k, k), new Vector2(0.5f, 0.5f), k);
        return anhTron;
    }
}

/// <summary>
/// Hiển thị 1 chuỗi ảnh từ thư mục Resources/SurvivalFx cho 1 lần rồi tự biến mất.
///
/// Mỗi lần gọi mượn 1 đối tượng từ bộ nhớ đệm; Update dựng khung đúng theo thời gian
/// và trả đối tượng về ngay khi chuỗi ảnh chạy hết.
/// </summary>
public class SurvivalSpriteFx : MonoBehaviour
{
    /// <summary>
    /// Single shared runner created on first use by Lay; all playing items and the pool belong to
    /// it.
    /// </summary>
    private static SurvivalSpriteFx May;
    private readonly List<Hinh> dangChay = new List<Hinh>();
    private readonly Stack<Hinh> kho = new Stack<Hinh>();
    /// <summary>
    /// Caches loaded frame sets by name, including null for names that found nothing, so a missing
    /// set is not searched again.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> boNho = new Dictionary<string, Sprite[]>();
    /// <summary>
    /// Caches frame sub-arrays under the key name#startFrame so ChoiDoan reuses them instead of
    /// copying each call.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> doanNho = new Dictionary<string, Sprite[]>();

    /// <summary>Thư mục nguồn — MỌI sprite FX nằm đúng đây, không rải đâu khác.</summary>
    public const string THU_MUC = "SurvivalFx/";

    /// <summary>Thứ tự vẽ chung cho mọi FX.</summary>
    public const int THU_TU_VE = 65;

    /// <summary>Nạp và sắp xếp một bộ khung theo số ở cuối tên tệp.</summary>
    public static Sprite[] Bo(string ten)
    {
        if (string.IsNullOrEmpty(ten)) return null;
        // TryGetValue returns true for a cached null as well, so a missing set returns null here
        // without reloading.
        if (boNho.TryGetValue(ten, out Sprite[] co)) return co;

        Sprite[] khung = Resources.LoadAll<Sprite>(THU_MUC + ten);
        if (khung == null || khung.Length == 0)
        {
            boNho[ten] = null;
            return null;
        }

        // Sorts by the number at the end of each name, so "x_2" comes before "x_10"; names with no
        // trailing number sort last.
        Array.Sort(khung, (a, b) => SoCuoi(a.name).CompareTo(SoCuoi(b.name)));
        boNho[ten] = khung;
        return khung;
    }

    public static bool Co(string ten) => Bo(ten) != null;

    private static int SoCuoi(string ten)
    {
        int i = ten.Length;
        while (i > 0 && Char.IsDigit(ten[i - 1])) i--;
        // A name with no trailing digits, or digits too long for an int, gets Int32.MaxValue.
        return i >= ten.Length || !Int32.TryParse(ten.Substring(i), out int n)
            ? Int32.MaxValue
            : n;
    }

    public static void Choi(string ten, Vector2 viTri, float gocDo, float coThe, float fps, Color mau,
                            bool lap = false, float giaySong = 0f, bool latX = false, bool latY = false)
    {
        var khung = Bo(ten);
        if (khung == null) return;

        SurvivalSpriteFx f = Lay();
        Hinh h = f.Muon(khung, coThe, mau, fps, lap);
        h.anh.flipX = latX;
        h.anh.flipY = latY;
        h.go.transform.position = viTri;
        h.go.transform.rotation = Quaternion.Euler(0, 0, gocDo);
        // Looping plays last giaySong seconds (at least 0.05); one-shot plays last one pass, e.g.
        // 12 frames at 24 fps give 0.5 s.
        h.hetLuc = Time.time + (lap ? Mathf.Max(0.05f, giaySong) : khung.Length / Mathf.Max(1f, fps));
        f.dangChay.Add(h);
    }

    public static void ChoiDoan(string ten, int tuKhung, Vector2 viTri, float gocDo,
                                float coThe, float fps, Color mau)
    {
        var khung = Bo(ten);
        if (khung == null) return;

        // Clamping keeps the start inside the set: asking for frame 15 of 10 starts at frame 9 and
        // plays a single frame.
        tuKhung = Mathf.Clamp(tuKhung, 0, khung.Length - 1);
        string khoa = ten + "#" + tuKhung;
        if (!doanNho.TryGetValue(khoa, out Sprite[] doan))
        {
            // Example: 10 frames starting at 3 gives a 7-frame slice that lasts 7/fps seconds.
            doan = new Sprite[khung.Length - tuKhung];
            Array.Copy(khung, tuKhung, doan, 0, doan.Length);
            doanNho[khoa] = doan;
        }

        SurvivalSpriteFx f = Lay();
        Hinh h = f.Muon(doan, coThe, mau, fps, false);
        h.go.transform.position = viTri;
        h.go.transform.rotation = Quaternion.Euler(0, 0, gocDo);
        h.hetLuc = Time.time + doan.Length / Mathf.Max(1f, fps);
        f.dangChay.Add(h);
    }

    public static void Bay(string ten, Vector2 tu, Vector2 den, float giay, float coThe,
                           float fps, Color mau, float gocDo = 0f, float caoVong = 0f, float xoayMoiGiay = 0f)
    {
        var khung = Bo(ten);
        if (khung == null) return;

        SurvivalSpriteFx f = Lay();
        // Flights loop their frames and last exactly giayBay seconds (floor 0.03), not one pass
        // through the set.
        Hinh h = f.Muon(khung, coThe, mau, fps, true);
        h.bay = true;
        h.tu = tu;
        h.den = den;
        h.giayBay = Mathf.Max(0.03f, giay);
        h.caoVong = caoVong;
        h.xoayMoiGiay = xoayMoiGiay;
        h.gocGoc = gocDo;
        h.go.transform.position = tu;
        h.go.transform.rotation = Quaternion.Euler(0, 0, gocDo);
        h.hetLuc = Time.time + h.giayBay;
        f.dangChay.Add(h);
    }

    private static SurvivalSpriteFx Lay()
    {
        // Unity reports a destroyed component as null, so a lost runner is replaced by a new one.
        if (May != null) return May;

        var go = new GameObject("SurvivalSpriteFx");
        May = go.AddComponent<SurvivalSpriteFx>();
        // Keeps the runner, its pool and its children across scene loads.
        DontDestroyOnLoad(go);
        return May;
    }

    private Hinh Muon(Sprite[] khung, float coThe, Color mau, float fps, bool lap)
    {
        // Reuses a pooled item when one is available; every field a previous play may have set is
        // reset below, because pooled items keep old values.
        Hinh h = kho.Count > 0 ? kho.Pop() : TaoMoi();
        h.khung = khung;
        h.batDau = Time.time;
        h.fps = Mathf.Max(1f, fps);
        h.lap = lap;
        h.bay = false;
        h.caoVong = 0f;
        h.xoayMoiGiay = 0f;
        h.anh.sprite = khung[0];
        h.anh.color = mau;
        h.anh.flipX = false;
        h.anh.flipY = false;

        // Scale makes the first frame coThe world units wide: width 0.5 with coThe 2 gives scale
        // 4. Both floors avoid a zero or tiny scale.
        float rong = Mathf.Max(0.0001f, khung[0].bounds.size.x);
        h.tiLe = Mathf.Max(0.01f, coThe) / rong;
        h.go.transform.localScale = Vector3.one * h.tiLe;
        h.go.SetActive(true);
        return h;
    }

    private Hinh TaoMoi()
    {
        var go = new GameObject("fx_anh");
        go.transform.SetParent(transform, false);
        var anh = go.AddComponent<SpriteRenderer>();
        anh.sortingOrder = THU_TU_VE;
        return new Hinh { go = go, anh = anh };
    }

    private void Update()
    {
        float now = Time.time;
        // Walks backwards so RemoveAt does not skip the next item.
        for (int i = dangChay.Count - 1; i >= 0; i--)
        {
            Hinh h = dangChay[i];
            // The object was destroyed from outside, so the item is dropped instead of being
            // returned to the pool.
            if (h.go == null)
            {
                dangChay.RemoveAt(i);
                continue;
            }

            if (now >= h.hetLuc)
            {
                h.go.SetActive(false);
                dangChay.RemoveAt(i);
                kho.Push(h);
                continue;
            }

            // Frame index comes from elapsed time, so a slow frame skips images instead of slowing
            // the animation. Looping wraps; one-shot holds the last frame.
            int so = Mathf.FloorToInt((now - h.batDau) * h.fps);
            so = h.lap ? so % h.khung.Length : Mathf.Min(so, h.khung.Length - 1);
            if (so >= 0 && h.anh.sprite != h.khung[so]) h.anh.sprite = h.khung[so];

            if (h.bay)
            {
                float u = Mathf.Clamp01((now - h.batDau) / h.giayBay);
                Vector2 chinh = Vector2.Lerp(h.tu, h.den, u);
                // Adds a parabolic hop that is 0 at both ends and peaks at caoVong at u 0.5; with
                // caoVong 2 and u 0.25 it lifts by 1.5.
                if (h.caoVong > 0f) chinh.y += h.caoVong * 4f * u * (1f - u);
                h.go.transform.position = chinh;
                if (h.xoayMoiGiay != 0f)
                    h.go.transform.rotation = Quaternion.Euler(0, 0, h.gocGoc + h.xoayMoiGiay * (now - h.batDau));
            }
        }
    }

    private class Hinh
    {
        public GameObject go;
        public SpriteRenderer anh;
        public Sprite[] khung;
        public float batDau, fps, hetLuc;
        public bool lap;
        public bool bay;
        public Vector2 tu, den;
        public float giayBay, caoVong, xoayMoiGiay, gocGoc;
        public float tiLe;
    }
}
