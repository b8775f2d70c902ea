using System.Collections.Generic;
using UnityEngine;

/// Hai hiệu ứng cảm giác đòn: nhấp nháy khi trúng và rung máy quay.
/// Cả hai đều tắt khi tắt cảm giác đòn trong thiết lập giao diện.
public class SurvivalHitFeel : MonoBehaviour
{
    /// <summary>
    /// Keeps the renderer's colour and animator speed from before the first hit so they can be
    /// restored.
    /// </summary>
    class DangNhay { public SpriteRenderer anh; public Animator may; public Color mauCu; public float tocCu; public float hetNhay, hetKhung; }

    /// <summary>
    /// Created lazily and kept across scene loads.
    /// </summary>
    static SurvivalHitFeel May;
    static CameraFollow cam;
    readonly List<DangNhay> ds = new List<DangNhay>();

    static SurvivalHitFeel Lay()
    {
        if (May != null) return May;
        var go = new GameObject("SurvivalHitFeel");
        May = go.AddComponent<SurvivalHitFeel>();
        DontDestroyOnLoad(go);
        return May;
    }

    public static void Trung(SpriteRenderer anh, Animator may, float manh)
    {
        if (anh == null) return;
        var L = SurvivalLookAsset.Lay();
        if (!L.batCamGiacDon) return;
        manh = Mathf.Clamp01(manh);
        // Strength 0.5 gives a 0.08 s flash.
        float dNhay = Mathf.Lerp(0.05f, 0.11f, manh);
        float dKhung = Mathf.Lerp(L.giayKhungNhe, L.giayKhungNang, manh);
        var H = Lay();
        var dn = H.Tim(anh);
        // Only the first hit records the original state, so the flash colour is never saved as the
        // original.
        if (dn == null)
        {
            dn = new DangNhay { anh = anh, may = may, mauCu = anh.color,
                tocCu = may != null ? may.speed : 1f };
            H.ds.Add(dn);
        }
        // Gọi lần nữa khi đang nhấp nháy: kéo dài cả hai thời điểm kết thúc.
        HieuUngNhanVat.ChopTrungDon(anh.gameObject);
        anh.color = L.mauNhayTrung;
        // Freezes the animation until hetKhung (hit-stop).
        if (dn.may != null) dn.may.speed = 0f;
        dn.hetNhay = Mathf.Max(dn.hetNhay, Time.time + dNhay);
        dn.hetKhung = Mathf.Max(dn.hetKhung, Time.time + dKhung);
    }

    DangNhay Tim(SpriteRenderer a)
    {
        for (int i = 0; i < ds.Count; i++) if (ds[i].anh == a) return ds[i];
        return null;
    }

    void Update()
    {
        // Iterates backwards so RemoveAt does not skip entries.
        for (int i = ds.Count - 1; i >= 0; i--)
        {
            var dn = ds[i];
            if (dn.anh == null) { ds.RemoveAt(i); continue; }
            bool xongNhay = Time.time >= dn.hetNhay, xongKhung = Time.time >= dn.hetKhung;
            // Restores the colour only if it is still the flash colour, so a colour set elsewhere
            // meanwhile is kept.
            if (xongNhay && dn.anh.color == SurvivalLookAsset.Lay().mauNhayTrung) dn.anh.color = dn.mauCu;
            // Chỉ trả tốc độ cũ nếu hoạt ảnh vẫn đang bị dừng.
            if (xongKhung && dn.may != null && dn.may.speed == 0f) dn.may.speed = dn.tocCu;
            if (xongNhay && xongKhung) ds.RemoveAt(i);
        }
    }

    /// Rung máy quay một lần; nhỏ dần theo thời gian.
    public static void Rung(float manh)
    {
        var L = SurvivalLookAsset.Lay();
        if (!L.batCamGiacDon || L.doRung <= 0) return;
        // Cached because searching the scene on every shake is costly.
        if (cam == null) cam = Object.FindFirstObjectByType<CameraFollow>();
        if (cam == null) return;
        manh = Mathf.Clamp01(manh);
        // Full strength with doRung 1 shakes by 0.26 for 0.24 s.
        cam.Shake(Mathf.Lerp(0.04f, 0.26f, manh) * L.doRung,
            Mathf.Lerp(0.08f, 0.24f, manh));
    }

    /// Camera cũ đã bị chuyển scene hủy; thử lại lần sau.
    public static void QuenCamera() { cam = null; }
}
