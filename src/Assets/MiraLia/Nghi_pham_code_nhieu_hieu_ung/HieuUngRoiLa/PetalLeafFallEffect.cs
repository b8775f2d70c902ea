using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng hoa bay / lá thu rơi — 2 mẫu chỉnh sẵn trong một script.
///
///   Mỗi mảnh là một SpriteRenderer thường, tự rơi xuống, bị gió đẩy ngang, đung đưa
///   theo sin, tự lật mặt và xoay:
///       y -= tốcĐộ;  x += gió + cos(...)·độDạtNgang
///
/// ─── 2 chế độ ───
///   • HoaBay   (màu hồng trên Gizmo) — nhiều mảnh, rơi nhanh vừa, xoay đều.
///   • LaThuRoi (màu cam trên Gizmo)  — ít mảnh hơn, rơi lúc nhanh lúc chậm,
///     xoay chao võng qua lại.
///
/// ─── VỊ TRÍ ───
///   Vùng rơi là hộp "Kích thước vùng" lấy TÂM object làm trung tâm; mảnh rơi khỏi đáy
///   vùng thì tái phát từ mép trên, ra khỏi mép ngang thì vào lại mép bên kia.
///
/// ─── ẨN / HIỆN ───
///   Kiểm tra mỗi giây: theo cài đặt hiệu ứng, theo mùa và (tùy chọn) theo đợt trong ngày.
///
/// ─── BUILD ───
///   • Chỉ chạy client (có tham số -server thì tự tắt). Số mảnh cố định, tái dùng.
/// </summary>
[ExecuteAlways]
public class PetalLeafFallEffect : MonoBehaviour
{
    public enum Kieu { HoaBay, LaThuRoi }

    [Header("Kiểu hiệu ứng")]
    [Tooltip("Đổi kiểu sẽ tự nạp lại bộ thông số đã chỉnh sẵn cho kiểu đó.")]
    [Label("Kiểu")]
    public Kieu kieu = Kieu.HoaBay;

    [Tooltip("Ảnh cánh hoa hoặc chiếc lá. Kéo hoabay.png / lathu.png trong Assets/sprites vào đây.")]
    [Label("Ảnh")]
    public Sprite anh;

    [Tooltip("Bật: xoay tròn ĐỔI CHIỀU qua lại như lá chao võng. Tắt: xoay đều một chiều.")]
    [Label("Xoay kiểu chao võng")]
    public bool xoayChaoVong = false;

    [Header("Vùng")]
    [Tooltip("Kích thước vùng có hoa/lá bay (rộng × cao), lấy TÂM là vị trí object.")]
    [Label("Kích thước vùng")]
    public Vector2 kichThuocVung = new Vector2(20f, 12f);

    [Tooltip("Có bao nhiêu cánh hoa / chiếc lá cùng lúc. Càng nhiều càng dày nhưng càng nặng máy.")]
    [Label("Số lượng", 0, 200)]
    public int soLuong = 45;

    [Header("Rơi & gió")]
    [Tooltip("Tốc độ rơi xuống trung bình.")]
    [Label("Tốc độ rơi")]
    public float tocDoRoi = 1.1f;

    [Tooltip("Gió thổi ngang. Dương = thổi sang phải, âm = sang trái.")]
    [Label("Tốc độ gió")]
    public float tocDoGio = 0.5f;

    [Tooltip("Biên độ đung đưa trái–phải. Càng lớn càng lượn rộng.")]
    [Label("Độ dạt ngang")]
    public float doDatNgang = 0.9f;

    [Tooltip("Đung đưa nhanh hay chậm. Nhỏ = lượn thong thả.")]
    [Label("Nhịp đung đưa")]
    public float nhipDungDua = 0.55f;

    [Header("Xoay")]
    [Tooltip("Tốc độ LẬT (đảo mặt như xoay trong không gian 3D). 0 = không lật.")]
    [Label("Tốc độ lật")]
    public float tocDoLat = 1.6f;

    [Tooltip("Tốc độ xoay tròn trên mặt phẳng (độ/giây).")]
    [Label("Tốc độ xoay tròn")]
    public float tocDoXoay = 35f;

    [Header("Hình dáng")]
    [Label("Cỡ nhỏ nhất")]
    public float coNhoNhat = 0.55f;
    [Label("Cỡ lớn nhất")]
    public float coLonNhat = 1.0f;

    [Label("Màu pha")]
    public Color mauPha = Color.white;
    [Label("Độ đục", 0f, 1f)]
    public float doDuc = 0.95f;

    [Tooltip("Thứ tự vẽ. Để cao cho hoa/lá nổi trên cảnh.")]
    [Label("Thứ tự vẽ")]
    public int thuTuVe = 46;

    [Header("Chỉ hiện vào mùa")]
    [Tooltip("Để trống = lúc nào cũng có. Điền 'Xuân' hoặc 'Thu' để chỉ hiện đúng mùa đó.\nViết ĐÚNG có dấu: Xuân / Hạ / Thu / Đông.")]
    [Label("Mùa")]
    public string chiHienVaoMua = "Xuân";

    [Header("Xuất hiện theo đợt (tùy chọn)")]
    [Tooltip("Bật: chỉ có vài đợt ngẫu nhiên trong ngày. Tắt: suốt mùa lúc nào cũng có.")]
    [Label("Xuất hiện theo đợt")]
    public bool theoDot = false;

    [Label("Số đợt mỗi ngày")]
    public int soDotMoiNgay = 3;

    [Label("Số giờ mỗi đợt")]
    public int soGioMoiDot = 3;

    [Tooltip("Đổi số này để lịch đợt khác đi. Mỗi vùng nên để một số khác nhau cho đỡ trùng giờ.")]
    [Label("Mã lịch (seed)")]
    public int maLich = 7;

    // --- bên trong ---
    private List<Manh> danhSach = new List<Manh>();
    private Transform hoChua;
    private float nhipKiemTra = 0f;
    private bool dangBat = true;

    private void OnEnable()
    {
        // Only in play mode: with -server the component turns itself off, which runs OnDisable and
        // Xoa, so nothing is ever built there. In the editor it always builds.
        if (Application.isPlaying && LaBanServer()) { enabled = false; return; }
        Dung();
    }

    private void OnDisable() { Xoa(); }

    /// <summary>Nạp bộ thông số chỉnh sẵn của từng kiểu.</summary>
    private void ApDungBoThongSo(Kieu k)
    {
        if (k == Kieu.HoaBay)
        {
            // nhiều cánh, rơi nhanh vừa, xoay đều
            soLuong = 45;
            tocDoRoi = 1.1f;
            tocDoGio = 0.5f;
            doDatNgang = 0.9f;
            nhipDungDua = 0.55f;
            tocDoLat = 1.6f;
            tocDoXoay = 35f;
            xoayChaoVong = false;
            coNhoNhat = 0.55f;
            coLonNhat = 1.0f;
            chiHienVaoMua = "Xuân";
            maLich = 7;
        }
        else
        {
            // ít lá hơn, rơi từ từ, lắc ngang rộng hơn, xoay chao võng
            soLuong = 28;
            tocDoRoi = 0.7f;
            tocDoGio = 0.25f;
            doDatNgang = 1.4f;
            nhipDungDua = 0.32f;
            tocDoLat = 0.5f;
            tocDoXoay = 22f;
            xoayChaoVong = true;
            coNhoNhat = 0.7f;
            coLonNhat = 1.25f;
            chiHienVaoMua = "Thu";
            maLich = 11;
        }
    }

    // =========================================================
    // DỰNG & XÓA
    // =========================================================
    private void Dung()
    {
        // Clear first so that a repeated OnEnable never leaves a second container or stale pieces
        // in the list.
        Xoa();
        // With no sprite no container is made, so hoChua stays null and Update does nothing.
        if (anh == null) return;

        var goChua = new GameObject("_HoaLa");
        // Because of ExecuteAlways, this also runs in edit mode. HideAndDontSave keeps the
        // generated pieces out of the hierarchy and out of the saved scene.
        goChua.hideFlags = HideFlags.HideAndDontSave;
        goChua.transform.SetParent(transform, false);
        hoChua = goChua.transform;
        // A new container starts active, so the flag must match. The first once-per-second check
        // may hide it again.
        dangBat = true;

        // Same range as the inspector limit. Zero or less builds an empty container.
        int n = Mathf.Clamp(soLuong, 0, 200);
        for (int i = 0; i < n; i++) danhSach.Add(TaoMot(i, true));
    }

    private void Xoa()
    {
        danhSach.Clear();
        if (hoChua != null)
        {
            // Destroy is not allowed outside play mode, so edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(hoChua.gameObject);
            else DestroyImmediate(hoChua.gameObject);
            hoChua = null;
        }
    }

    // =========================================================
    // MỘT MẢNH — chỉ là 1 SpriteRenderer có ảnh, không Rigidbody/collider (nhẹ)
    // =========================================================
    private class Manh
    {
        public Transform tf;
        public SpriteRenderer sr;
        public float co, phaDungDua, phaLat, tocDoRoiRieng;   // cỡ / pha sin / pha lật / tốc độ rơi riêng
        public float huongXoay;                               // +1 hoặc -1 (xoay tròn)
        public float nhipKhung;                               // nhịp rơi nhanh/chậm cho kiểu lá thu
    }

    private Manh TaoMot(int chiSo, bool raiKhapVung)
    {
        var m = new Manh();
        var go = new GameObject("Manh_" + chiSo);
        go.transform.SetParent(hoChua, false);
        m.sr = go.AddComponent<SpriteRenderer>();
        m.sr.sprite = anh;
        m.sr.color = mauPha;
        m.sr.sortingOrder = thuTuVe;
        m.tf = go.transform;
        DatLaiMot(m, raiKhapVung);
        return m;
    }

    private void DatLaiMot(Manh m, bool raiKhapVung)
    {
        float hs = kichThuocVung.x * 0.5f;
        float hd = kichThuocVung.y * 0.5f;
        // On the first build pieces are scattered over the whole height so the effect does not
        // begin as a single row. On respawn a piece always starts at the top edge.
        float y = raiKhapVung ? Random.Range(-hd, hd) : hd;        // đợt đầu rải khắp, về đỉnh thì từ trên
        m.tf.localPosition = new Vector3(Random.Range(-hs, hs), y, 0f);
        m.tf.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        m.co = Random.Range(coNhoNhat, coLonNhat);
        m.phaDungDua = Random.Range(0f, Mathf.PI * 2f);
        m.phaLat = Random.Range(0f, Mathf.PI * 2f);
        // Each piece gets its own speed. Example: tocDoRoi 1.1 gives 0.825 to 1.43 units per
        // second.
        m.tocDoRoiRieng = tocDoRoi * Random.Range(0.75f, 1.3f);
        m.huongXoay = Random.value < 0.5f ? -1f : 1f;
        m.nhipKhung = Random.Range(0.18f, 0.42f);
        m.tf.localScale = Vector3.one * m.co;
    }

    // =========================================================
    // THUẬT TOÁN MỖI KHUNG
    // =========================================================
    private void Update()
    {
        if (hoChua == null) return;

        // ẩn/hiện theo đợt + theo mùa, kiểm tra mỗi giây thôi
        if (Application.isPlaying)
        {
            // The visibility rules are checked once per second, not every frame. While hidden,
            // pieces stop moving. In edit mode the check is skipped and the effect always shows.
            nhipKiemTra += Time.deltaTime;
            if (nhipKiemTra >= 1f)
            {
                nhipKiemTra = 0f;
                bool can = NenHienKhong();
                if (can != dangBat)
                {
                    dangBat = can;
                    hoChua.gameObject.SetActive(can);
                }
            }
            if (!dangBat) return;
        }

        // Outside play mode a fixed step of 0.02 is used for each Update call.
        float dt = Application.isPlaying ? Time.deltaTime : 0.02f;
        float gio = Time.time;
        float hd = kichThuocVung.y * 0.5f;
        float hs = kichThuocVung.x * 0.5f;

        for (int i = 0; i < danhSach.Count; i++)
        {
            var m = danhSach[i];
            if (m == null || m.tf == null) continue;

            Vector3 vt = m.tf.localPosition;

            // 1) Rơi — lá thu có đoạn chậm/lơ lửng giữa chừng, hoa thì đều hơn
            float nhanh = 1f;
            if (kieu == Kieu.LaThuRoi)
                nhanh = 0.75f + 0.4f * Mathf.Sin(gio * m.nhipKhung + m.phaDungDua * 1.7f);
            vt.y -= m.tocDoRoiRieng * nhanh * dt;

            // 2) Gió đẩy ngang + sin đung đưa
            float dungNgang = Mathf.Cos(gio * nhipDungDua * Mathf.PI * 2f + m.phaDungDua);
            // The horizontal speed is tocDoGio ± doDatNgang. Example: 0.5 ± 0.9 gives -0.4 to 1.4,
            // so pieces briefly drift against the wind. nhipDungDua counts cycles per second, so
            // 0.55 is one sway every 1.8 s.
            vt.x += (tocDoGio + dungNgang * doDatNgang) * dt;

            // 3) Tái phát từ mép trên khi ra khỏi đáy
            if (vt.y < -hd) { DatLaiMot(m, false); continue; }
            // quấn ngang (ra mép này thì vào lại mép kia)
            if (vt.x > hs)  vt.x -= kichThuocVung.x;
            if (vt.x < -hs) vt.x += kichThuocVung.x;

            m.tf.localPosition = vt;

            // 4) Lật mặt ("flip") — co theo sin, tạo cảm giác lộn mặt
            if (tocDoLat > 0.001f)
            {
                float lat = Mathf.Cos(gio * tocDoLat + m.phaLat);
                // Width never goes below 12% of size, so a piece never vanishes edge-on while
                // turning.
                float rong = Mathf.Max(0.12f, Mathf.Abs(lat));
                m.tf.localScale = new Vector3(m.co * rong, m.co, 1f);
            }
            else
            {
                m.tf.localScale = Vector3.one * m.co;
            }

            // 5) Xoay — chao võng qua lại hoặc xoay đều
            if (xoayChaoVong)
            {
                // The tilt is ±tocDoXoay degrees and uses the same phase as the sideways sway. It
                // overwrites the random starting rotation.
                float gocChao = Mathf.Sin(gio * nhipDungDua * Mathf.PI * 2f + m.phaDungDua) * tocDoXoay;
                m.tf.localRotation = Quaternion.Euler(0f, 0f, gocChao);
            }
            else
            {
                // The rotation accumulates, in a direction fixed per piece when it is placed.
                float gocQuay = tocDoXoay * m.huongXoay * dt;
                m.tf.Rotate(0f, 0f, gocQuay);
            }

            // 6) Mờ dần ở mép dưới (tránh vật xuất hiện/biến mất quá rõ)
            float tyLe = Mathf.InverseLerp(-hd, -hd + kichThuocVung.y * 0.18f, vt.y);
            Color c = mauPha; c.a = mauPha.a * doDuc * Mathf.Clamp01(tyLe);
            m.sr.color = c;
        }
    }

    // Quy tắc ẩn/hiện: cài đặt hiệu ứng, mùa, đợt trong ngày
    private bool NenHienKhong()
    {
        if (!EffectsSettings.Enabled) return false;
        // An empty season means always shown. Otherwise the match is an exact string, accents
        // included. Without a TimeManager the effect is hidden.
        if (!string.IsNullOrEmpty(chiHienVaoMua))
        {
            var tm = TimeManager.Instance;
            if (tm == null) return false;
            if (tm.GetCurrentSeason() != chiHienVaoMua) return false;
        }
        if (theoDot && !ZoneWeatherSchedule.IsActiveNow(soDotMoiNgay, soGioMoiDot, maLich)) return false;
        return true;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = (kieu == Kieu.HoaBay)
            ? new Color(1f, 0.72f, 0.85f, 0.85f)     // hồng
            : new Color(1f, 0.55f, 0.25f, 0.85f);    // cam
        Gizmos.DrawWireCube(new Vector3(transform.position.x, transform.position.y, 0f),
                            new Vector3(kichThuocVung.x, kichThuocVung.y, 0.01f));
    }

    // =========================================================
    // Server check
    // =========================================================
    private static bool LaBanServer()
    {
        foreach (string arg in System.Environment.GetCommandLineArgs())
            if (arg.ToLower() == "-server") return true;
        return false;
    }
}
