/*
 * Runs the always-on special stone effects on the server from one hidden object that survives
 * scene loads and is created on the first DangKy. Players sit in a static list that DangKy and Huy
 * maintain. Every half second Update drops destroyed entries, takes a copy of the list and, for
 * each valid wearer, applies Hôi Hám damage, Hào Phóng healing and Nam Châm pickup. KhiNhatDo is
 * static and is called when someone picks something up; it uses the same list to give Ăn Ké
 * wearers in that scene a chance at a copy of the item. Area effect cooldowns are counted in game
 * minutes for each wearer–target pair.
 */
using FishNet.Connection;
using FishNet.Object;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Chạy ở server các hiệu ứng đá đặc biệt luôn hoạt động: Hôi Hám, Hào Phóng,
/// Nam Châm (định kỳ mỗi nhịp) và Ăn Ké (khi có người nhặt đồ).
/// </summary>
public class DaKhamServer : MonoBehaviour
{
    /// <summary>
    /// Created lazily by DangKy and cleared by OnDestroy.
    /// </summary>
    static DaKhamServer instance;
    /// <summary>
    /// Static so that KhiNhatDo can reach registered players without the instance; destroyed
    /// players stay in it until the next tick prunes them.
    /// </summary>
    static readonly List<PlayerStats> nguoiChoi = new List<PlayerStats>();
    const float NHIP_GIAY = 0.5f;

    /// <summary>
    /// Key comes from Khoa(wearer, target); the value is the game minute of the last hit.
    /// </summary>
    readonly Dictionary<string, long> hoiChieuHoiHam = new Dictionary<string, long>();
    readonly Dictionary<string, long> hoiChieuHaoPhong = new Dictionary<string, long>();
    /// <summary>
    /// Time.time until which a player's magnet stays paused after a full-backpack failure.
    /// </summary>
    readonly Dictionary<PlayerStats, float> namChamNghiDen = new Dictionary<PlayerStats, float>();
    const float NGHI_KHI_BALO_DAY = 5f;

    float demNhip;

    public static void DangKy(PlayerStats p)
    {
        if (p == null) return;
        // The host object is marked DontDestroyOnLoad, so one instance keeps ticking across scene
        // changes.
        if (instance == null)
        {
            GameObject go = new GameObject("[DaKhamServer]");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<DaKhamServer>();
        }
        // Registering the same player twice adds them only once.
        if (!nguoiChoi.Contains(p)) nguoiChoi.Add(p);
    }

    public static void Huy(PlayerStats p)
    {
        nguoiChoi.Remove(p);
        if (instance != null) instance.namChamNghiDen.Remove(p);
    }

    void OnDestroy()
    {
        // Clears the static reference only when it points to this object, so destroying a stray
        // duplicate leaves the live instance in place.
        if (instance == this) instance = null;
    }

    void Update()
    {
        demNhip += Time.deltaTime;
        if (demNhip < NHIP_GIAY) return;
        // Resetting to zero, instead of subtracting the interval, drops the leftover time, so at
        // low frame rates ticks come a little later than every 0.5 seconds.
        demNhip = 0f;

        // Uses Unity's null check, which also removes players whose components were destroyed.
        nguoiChoi.RemoveAll(delegate(PlayerStats p) { return p == null; });
        if (nguoiChoi.Count == 0) return;

        DaKhamConfig c = DaKhamConfig.Lay();
        long bayGio = PhutGame();
        // Effects loop over this copy, so their calls cannot disturb the iteration if the static
        // list changes meanwhile.
        List<PlayerStats> ds = new List<PlayerStats>(nguoiChoi);

        foreach (PlayerStats p in ds)
        {
            if (!HopLe(p)) continue;
            // The magnet below is not limited by the map list; it only excludes one scene, by
            // name, inside NamCham.
            if (DaKham.Co(p, DaDacBiet.HoiHam) && !MapTatHieuUngVung(c, p.gameObject.scene)) HoiHam(p, ds, c, bayGio);
            if (DaKham.Co(p, DaDacBiet.HaoPhong) && !MapTatHieuUngVung(c, p.gameObject.scene)) HaoPhong(p, ds, c, bayGio);
            if (DaKham.Co(p, DaDacBiet.NamCham)) NamCham(p, c);
        }
    }

    static bool HopLe(PlayerStats p)
    {
        // Requires server initialisation and an active object, so inactive or client-only copies
        // are skipped both as wearers and as targets.
        return p != null && p.IsServerInitialized && p.gameObject.activeInHierarchy;
    }

    static long PhutGame()
    {
        if (TimeManager.Instance != null) return DaKham.PhutGameTuyetDoi();
        // Fallback khi không có TimeManager: dùng realtime
        return (long)(Time.time / 15f); // ~15 giây thật = 1 phút game
    }

    // ==================================================================
    //  MAP TẮT HIỆU ỨNG — các scene trong danh sách không áp hiệu ứng vùng.
    // ==================================================================
    static bool MapTatHieuUngVung(DaKhamConfig c, Scene scene)
    {
        if (c.mapTatHieuUngVung == null) return false;
        for (int i = 0; i < c.mapTatHieuUngVung.Length; i++)
        {
            string ten = c.mapTatHieuUngVung[i];
            if (string.IsNullOrEmpty(ten)) continue;
            // Case-insensitive, so "arena" matches a scene named Arena; empty entries are ignored.
            if (string.Equals(ten, scene.name, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    static string Khoa(PlayerStats a, PlayerStats b)
    {
        // Players without a username fall back to their instance ID. The key is ordered
        // wearer|target, so A hitting B and B hitting A have separate cooldowns.
        string ta = string.IsNullOrEmpty(a.accountUsername) ? "#" + a.GetInstanceID() : a.accountUsername;
        string tb = string.IsNullOrEmpty(b.accountUsername) ? "#" + b.GetInstanceID() : b.accountUsername;
        return ta + "|" + tb;
    }

    static bool ConHoiChieu(Dictionary<string, long> bang, string khoa, long bayGio, int hoiChieu)
    {
        long onhon;
        if (!bang.TryGetValue(khoa, out onhon)) return false;
        if (bayGio < onhon) { bang.Remove(khoa); return false; }   // qua ngày game
        // Example: with a 30-minute cooldown and a last hit at minute 100, minute 125 is still
        // cooling down (25 < 30) and minute 130 fires again.
        return bayGio - onhon < hoiChieu;
    }

    static void Bao(PlayerStats p, string msg)
    {
        // The message is sent only when the player has a valid owning connection.
        if (p != null && p.Owner != null && p.Owner.IsValid) p.TargetNotifyClient(p.Owner, msg);
    }

    // ==============================================================
    //  HÔI HÁM / HÀO PHÓNG — quyết ở server, trừ/cộng qua đường đã có.
    // ==============================================================
    void HoiHam(PlayerStats deo, List<PlayerStats> ds, DaKhamConfig c, long bayGio)
    {
        // Distances are compared squared to avoid a square root; the Vector2 cast ignores depth.
        float r2 = c.hoiHamBanKinh * c.hoiHamBanKinh;
        foreach (PlayerStats p in ds)
        {
            if (p == deo || !HopLe(p)) continue;
            if (p.gameObject.scene != deo.gameObject.scene) continue;   // A ở ĐẢO, B ở NHÀ → không trúng
            if (((Vector2)(p.transform.position - deo.transform.position)).sqrMagnitude > r2) continue;
            if (p.CurrentHealth <= 0f) continue;

            string k = Khoa(deo, p);
            if (ConHoiChieu(hoiChieuHoiHam, k, bayGio, c.hoiHamHoiChieuPhutGame)) continue;

            // Example: maxHealth 200 with a floor of 0.10 gives a floor of 20; at 25 health the
            // damage is min(10, 5) = 5, and at 20 or below it is skipped with no cooldown
            // recorded.
            float san = p.maxHealth * Mathf.Clamp01(c.hoiHamSanMau);
            float satThuong = Mathf.Min(c.hoiHamSatThuong, p.CurrentHealth - san);
            if (satThuong <= 0f) continue;

            p.TakeDamage(satThuong);
            p.ServerTrangThai(HieuUngNhanVat.TrangThai.TrungDoc, 3f);
            p.ServerHieuUngDau(HieuUngDau.HoiHam);
            hoiChieuHoiHam[k] = bayGio;
            Bao(p, string.Format("Mùi hôi nồng nặc từ {0}! -{1:0} máu", deo.playerName.Value, satThuong));
        }
    }

    void HaoPhong(PlayerStats deo, List<PlayerStats> ds, DaKhamConfig c, long bayGio)
    {
        float r2 = c.haoPhongBanKinh * c.haoPhongBanKinh;
        foreach (PlayerStats p in ds)
        {
            if (p == deo || !HopLe(p)) continue;
            if (p.gameObject.scene != deo.gameObject.scene) continue;
            if (((Vector2)(p.transform.position - deo.transform.position)).sqrMagnitude > r2) continue;
            // Dead targets and targets at full health are skipped before the cooldown check, so
            // they use up no cooldown.
            if (p.CurrentHealth <= 0f || p.CurrentHealth >= p.maxHealth) continue;

            string k = Khoa(deo, p);
            if (ConHoiChieu(hoiChieuHaoPhong, k, bayGio, c.haoPhongHoiChieuPhutGame)) continue;

            // Healing is capped at the missing health.
            float hoi = Mathf.Min(c.haoPhongHoiMau, p.maxHealth - p.CurrentHealth);
            if (hoi <= 0f) continue;

            p.Heal(hoi);
            p.ServerHieuUngDau(HieuUngDau.HaoPhong);
            deo.ServerHieuUngDau(HieuUngDau.HaoPhong);
            hoiChieuHaoPhong[k] = bayGio;
            Bao(p, string.Format("{0} hào phóng chia sẻ sinh lực! +{1:0} máu", deo.playerName.Value, hoi));
        }
    }

    // ==============================================================
    //  NAM CHÂM — tự nhặt món đồ rớt gần nhất trong bán kính.
    // ==============================================================
    void NamCham(PlayerStats p, DaKhamConfig c)
    {
        Scene scene = p.gameObject.scene;
        if (scene.name == "VuonCay") return;

        if (p.Owner == null || !p.Owner.IsValid) return;

        // A pause set when the backpack was full blocks the magnet until it runs out.
        if (namChamNghiDen.TryGetValue(p, out float treoDen) && Time.time < treoDen) return;

        float r2 = c.namChamBanKinh * c.namChamBanKinh;
        Vector2 vi = p.transform.position;
        DroppedItem tim = null;
        float gan = float.MaxValue;
        foreach (DroppedItem it in DroppedItem.TatCa)
        {
            if (it == null || !it.IsServerInitialized || !it.IsSpawned) continue;
            if (it.gameObject.scene != scene) continue;
            float d = ((Vector2)it.transform.position - vi).sqrMagnitude;
            // Keeps the nearest item; on an exact tie the one found first wins.
            if (d > r2 || d >= gan) continue;
            gan = d; tim = it;
        }
        if (tim == null) return;

        // Each wearer picks up at most one item per tick, so at most about two items a second.
        if (!tim.ServerNhatBoi(p, p.Owner, false))
        {
            // Balo đầy → tạm nghỉ hút đồ một lúc.
            namChamNghiDen[p] = Time.time + NGHI_KHI_BALO_DAY;
            return;
        }
        p.ServerHieuUngDau(HieuUngDau.NamCham);
    }

    // ==============================================================
    //  ĂN KÉ — khi có người nhặt đồ, người đeo đá cùng map có cơ hội
    //  nhận thêm một phần như vậy.
    // ==============================================================
    public static void KhiNhatDo(PlayerStats nguoiNhat, ItemData item, int soLuong, Scene scene)
    {
        // Pets are never copied, and nothing happens until at least one player has registered.
        if (item == null || soLuong <= 0 || nguoiChoi.Count == 0) return;
        if (item.type == ItemData.ItemType.Pet) return;

        DaKhamConfig c = DaKhamConfig.Lay();
        if (MapTatHieuUngVung(c, scene)) return;

        int ngay = PlayerStats.GetGameAbsoluteDay();
        foreach (PlayerStats p in new List<PlayerStats>(nguoiChoi))
        {
            if (p == nguoiNhat || !HopLe(p)) continue;
            if (p.gameObject.scene != scene) continue;                                  // đúng map
            if (!DaKham.Co(p, DaDacBiet.AnKe)) continue;
            if (p.Owner == null || !p.Owner.IsValid) continue;
            if (string.IsNullOrEmpty(p.serverInventoryJson)) continue;                  // chưa tải xong balo

            // The daily count starts over whenever the stored game day differs from today.
            if (p.anKeNgay != ngay) { p.anKeNgay = ngay; p.anKeSoLan = 0; }             // qua ngày game → đếm lại
            if (p.anKeSoLan >= c.anKeToiDaMoiNgay) continue;
            if (Time.time - p.anKeLanCuoi < c.anKeHoiChieuGiay) continue;
            // The roll passes only below anKeTiLe, so 10 gives about a one-in-ten chance.
            if (UnityEngine.Random.Range(0f, 100f) >= c.anKeTiLe) continue;

            // The backpack may take only part of the amount; the copy, the counters and the
            // message all use the amount actually added.
            int nhan = p.ServerAddItem(item, soLuong);                                  // nhét được bao nhiêu
            if (nhan <= 0) continue;
            // The daily count and the cooldown only advance when something was actually given.
            p.anKeSoLan++;
            p.anKeLanCuoi = Time.time;
            p.TargetAddItemToBackpack(p.Owner, item, nhan);
            if (nguoiNhat != null) nguoiNhat.ServerHieuUngDau(HieuUngDau.AnKe);     // hiệu ứng trên đầu cả hai
            p.ServerHieuUngDau(HieuUngDau.AnKe);
            string tenNguoiNhat = nguoiNhat != null ? nguoiNhat.playerName.Value : "Ai đó";
            Bao(p, string.Format("Đá Ăn Ké: {0} nhặt {1}, bạn cũng được x{2}! ({3}/{4} hôm nay)",
                tenNguoiNhat, item.itemName, nhan, p.anKeSoLan, c.anKeToiDaMoiNgay));
        }
    }
}
