using UnityEngine;

/// <summary>
/// Gắn vào prefab người chơi.
/// - Dõi PlayerStats.currentLevel (SyncVar có sẵn) để cột sáng lên cấp; 3 giây đầu sau khi
///   spawn thì thôi, để vào game không cả đàn nhấp nháy.
/// - Chép PlayerStats.syncVien vào VienNhanVat.Ma và PlayerStats.syncAoCauVong vào HieuUngNhanVat.CauVong.
/// </summary>
public class DongBoHieuUngNguoiChoi : MonoBehaviour
{
    PlayerStats ps;
    VienNhanVat vien;
    HieuUngNhanVat hu;
    float batDauLuc;
    /// <summary>
    /// Starts at -1 so the first frame only records the level and never fires the effect.
    /// </summary>
    int capTruoc = -1;

    void Awake()
    {
        ps = GetComponent<PlayerStats>();
        vien = GetComponent<VienNhanVat>();
        hu = GetComponent<HieuUngNhanVat>();
    }

    /// <summary>
    /// Scaled game time, the same clock compared against in LateUpdate.
    /// </summary>
    void Start() { batDauLuc = Time.time; }

    void LateUpdate()
    {
        if (ps == null) return;
        int cap = ps.currentLevel.Value;
        // Fires only when the level rises, and only after the first 3 s from Start.
        if (capTruoc > 0 && cap > capTruoc && Time.time - batDauLuc > 3f)
            HieuUngNho.CotSangLenCap(transform);
        capTruoc = cap;
        // Viền nhân vật theo giá trị đồng bộ.
        if (vien != null) vien.Ma = ps.syncVien.Value;
        // Cầu vồng theo giá trị đồng bộ.
        if (hu != null) hu.CauVong = ps.syncAoCauVong.Value;
    }
}
