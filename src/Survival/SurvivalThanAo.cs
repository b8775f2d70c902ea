using UnityEngine;

/// <summary>
/// Thân ảo: một bản sao hình ảnh dùng để diễn hiệu ứng cho đối tượng —
/// nhảy, chui ra, phóng to — mà không đụng tới vị trí thật của đối tượng.
///
/// Nguyên lí: mỗi khung hình ẩn SpriteRenderer gốc và vẽ một SpriteRenderer con
/// (thân ảo) chép sprite, màu, lớp vẽ của gốc, cộng thêm độ lệch và tỉ lệ của hiệu ứng.
/// Xong hiệu ứng thì hiện lại gốc và ẩn thân ảo.
/// </summary>
public class SurvivalThanAo : MonoBehaviour {
    public delegate void HamDien(float t, out Vector2 lech, out float tiLe);

    private SpriteRenderer than;          // SpriteRenderer gốc.
    private SpriteRenderer ao;            // Bản sao dùng để diễn.
    private HamDien ham;
    private float batDau;
    private float giay;

    public bool DangDien { get; private set; }
    /// <summary>Độ lệch hiện tại so với vị trí gốc.</summary>
    public Vector2 Lech { get; private set; }
    /// <summary>Tỉ lệ hiện tại (= 1 nếu không có hiệu ứng).</summary>
    public float TiLe { get; private set; } = 1f;

    /// <summary>Lấy thân ảo của đối tượng, chưa có thì gắn thêm.</summary>
    public static SurvivalThanAo Lay(Transform chu) {
        if (chu == null) return null;
        SurvivalThanAo a = chu.GetComponent<SurvivalThanAo>();
        if (a == null) a = chu.gameObject.AddComponent<SurvivalThanAo>();
        return a;
    }

    // ----------------------------------------------------------------
    // Các hiệu ứng dựng sẵn
    // ----------------------------------------------------------------

    /// <summary>Nhảy lên theo đường parabol, kèm trôi ngang rồi về chỗ cũ.</summary>
    public static void Nhay(Transform chu, float giay, float cao, Vector2 troi) {
        SurvivalThanAo a = Lay(chu); if (a == null) return;
        a.Dien(giay, (float t, out Vector2 l, out float s) => {
            // 4t(1-t) peaks at 1 when t = 0.5, so the jump tops out at cao halfway through.
            // sin(tπ) is 0 at both ends, so the drift comes back to the start.
            l = troi * Mathf.Sin(t * Mathf.PI) + Vector2.up * cao * 4f * t * (1f - t);
            s = 1f;
        });
    }

    /// <summary>Ẩn trong khoảng chờ, sau đó phóng từ 0 lên hơi quá cỡ rồi về kích thước thật.</summary>
    public static void ChuiRa(Transform chu, float cho, float giay) {
        SurvivalThanAo a = Lay(chu); if (a == null) return;
        float tong = cho + giay;
        a.Dien(tong, (float t, out Vector2 l, out float s) => {
            // t * tong is the elapsed time in seconds, so the scale stays 0 for the first cho
            // seconds. Example: cho 1, giay 2 and t 0.5 give 1.5 s, so tt is 0.25.
            float tt = Mathf.Clamp01((t * tong - cho) / Mathf.Max(0.01f, giay));
            s = tt <= 0f ? 0f
              : tt < 0.75f ? Mathf.Lerp(0f, 1.12f, tt / 0.75f)
              : Mathf.Lerp(1.12f, 1f, (tt - 0.75f) / 0.25f);
            l = Vector2.zero;
        });
    }

    /// <summary>Phóng to trong một khoảng thời gian, chồng lên hiệu ứng đang diễn.</summary>
    public static void PhongTo(Transform chu, float giay, float toiDa) {
        SurvivalThanAo a = Lay(chu); if (a == null) return;
        a.toBatDau = Time.time;
        a.toHet  = Time.time + Mathf.Max(0.5f, giay);
        a.toMax  = Mathf.Max(1f, toiDa);
        a.BatDau();
    }

    private float toBatDau, toMax = 1f;
    /// <summary>
    /// A value of -1 means no zoom, since Time.time is never below it.
    /// </summary>
    private float toHet = -1f;

    private float HeSoTo() {
        if (Time.time >= toHet) return 1f;                    // hết => nguyên kích thước
        float a = Mathf.Clamp01((Time.time - toBatDau) / 0.35f);   // phóng ra
        // Each side ramps over 0.35 s. With the 0.5 s minimum, the two ramps meet at 0.25 s, so
        // the scale only gets about 71% of the way to toMax.
        float b = Mathf.Clamp01((toHet - Time.time) / 0.35f);      // thu về
        return Mathf.Lerp(1f, toMax, Mathf.Min(a, b));
    }

    // ----------------------------------------------------------------

    public void Dien(float thoiGian, HamDien h) {
        if (h == null) return;
        // The duration is at least 0.05 s, so the division in TinhNgay never divides by zero. A
        // new call replaces any running ham and restarts its clock.
        ham = h; batDau = Time.time; giay = Mathf.Max(0.05f, thoiGian);
        BatDau();
    }

    private void BatDau() {
        than = GetComponent<SpriteRenderer>();
        if (than == null) return;
        if (ao == null) {
            // Tạo đối tượng con giữ SpriteRenderer của thân ảo.
            GameObject o = new GameObject("ThanAo");
            o.transform.SetParent(transform, false);
            ao = o.AddComponent<SpriteRenderer>();
        }
        DangDien = true;
        enabled = true;
        TinhNgay();
    }

    private void Update() {
        if (!DangDien) { enabled = false; return; }
        TinhNgay();
    }

    private void TinhNgay() {
        bool con = ham != null && Time.time < batDau + giay;
        bool to  = Time.time < toHet;
        if (!con && !to) { ham = null; Thoi(); return; }
        Vector2 l = Vector2.zero; float s = 1f;
        if (con) ham(Mathf.Clamp01((Time.time - batDau) / giay), out l, out s);
        else ham = null;
        Lech  = l;
        TiLe  = s * HeSoTo();
    }

    private void Thoi() {
        // DangDien is cleared first because the `enabled = false` below raises OnDisable.
        // OnDisable then skips Thoi instead of re-entering it, and it still resets the zoom window
        // and ham.
        DangDien = false;
        Lech = Vector2.zero; TiLe = 1f;
        if (than != null) than.enabled = true;
        if (ao != null) ao.enabled = false;
        enabled = false;
    }

    /// <summary>
    /// Chép hình của gốc sang thân ảo sau mọi cập nhật khác trong khung hình,
    /// rồi áp độ lệch và tỉ lệ, ẩn gốc.
    /// </summary>
    private void LateUpdate() {
        if (!DangDien || than == null || ao == null) return;
        ao.sprite       = than.sprite;
        ao.flipX        = than.flipX;
        ao.flipY        = than.flipY;
        ao.color        = than.color;
        ao.sharedMaterial = than.sharedMaterial;
        ao.sortingLayerID = than.sortingLayerID;
        ao.sortingOrder   = than.sortingOrder;
        ao.transform.localPosition = Lech;
        ao.transform.localScale    = new Vector3(TiLe, TiLe, 1f);
        ao.enabled = TiLe > 0.01f;   // tỉ lệ gần 0 thì không vẽ
        than.enabled     = false;    // ẩn gốc trong lúc diễn
    }

    /// <summary>Khi bị tắt thì trả gốc về như cũ và bỏ mọi hiệu ứng.</summary>
    private void OnDisable() {
        if (DangDien) Thoi();
        toHet = -1f; ham = null;
    }
}
