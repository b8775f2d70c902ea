/*
 * Runs a dungeon fight on the client as a fixed-step simulation, records a log of it, and submits
 * that log when the fight ends. BatDau parses the start packet, reuses a single persistent host
 * object, resets the simulation and log, and builds the panel. Update advances the simulation one
 * tick at a time, logging the input direction before each step. Button clicks go through SuKien,
 * which applies an event and logs it at the current tick. Once the simulation reports it is
 * finished, the log is sent once. NhanKetQua stops the fight and shows the server's verdict.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Trận Hầm Ngục phía máy khách: chạy HamNgucMoPhong 10 nhịp/giây với hướng chạy của người chơi
/// (PlayerInput), ghi nhật ký (hướng + mua nâng cấp / dùng chiêu / chọn thẻ) rồi gửi server chấm lại.
/// Bảng nhỏ hiện đợt, tinh thể, máu đội pet và các nút nâng cấp / chiêu / thẻ.
/// </summary>
public class HamNgucTranDau : MonoBehaviour
{
    /// <summary>
    /// Seconds per simulation tick, the inverse of the config's tick rate.
    /// </summary>
    const float GIAY_MOI_NHIP = 1f / HamNgucConfig.TICK_MOI_GIAY;

    /// <summary>
    /// True from a successful BatDau until NhanKetQua arrives.
    /// </summary>
    public static bool DangChoi { get; private set; }
    /// <summary>
    /// The one instance, created lazily and kept across scene loads so a fight survives map
    /// changes.
    /// </summary>
    static HamNgucTranDau may;

    HamNgucMoPhong m;
    HamNgucMoPhong.NhatKy nk;
    /// <summary>
    /// Unspent frame time, carried over so ticks keep a fixed length whatever the frame rate.
    /// </summary>
    float tichLuy;
    /// <summary>
    /// Set once the log is sent, so Update neither ticks nor sends again.
    /// </summary>
    bool daGui;
    GameObject goc;
    TextMeshProUGUI chuTrangThai;
    readonly TextMeshProUGUI[] chuNangCap = new TextMeshProUGUI[4];
    readonly Button[] nutThe = new Button[3];
    readonly TextMeshProUGUI[] chuThe = new TextMeshProUGUI[3];

    public static void BatDau(string json)
    {
        HamNgucBatDauGoi goi = null;
        try { goi = JsonUtility.FromJson<HamNgucBatDauGoi>(json); }
        catch { }
        // A packet that fails to parse or has no team starts nothing, and any running fight is
        // left untouched.
        if (goi == null || goi.doi == null) return;
        if (may == null)
        {
            var go = new GameObject("HamNgucTranDau");
            DontDestroyOnLoad(go);
            may = go.AddComponent<HamNgucTranDau>();
        }
        HamNgucUI.Dong();
        may.m = new HamNgucMoPhong(goi.tang, (uint)goi.hatGiong, goi.doi);
        may.nk = new HamNgucMoPhong.NhatKy();
        may.tichLuy = 0f;
        may.daGui = false;
        DangChoi = true;
        if (!Application.isBatchMode) may.DungBang();
    }

    public static void NhanKetQua(string json)
    {
        DangChoi = false;
        // Nulling the simulation makes Update return at once, so no further ticks or sends happen.
        if (may != null) { may.m = null; if (may.goc != null) may.goc.SetActive(false); }
        HamNgucKetQuaGoi kq = null;
        try { kq = JsonUtility.FromJson<HamNgucKetQuaGoi>(json); }
        catch { }
        if (kq == null) return;
        string chu = !kq.hopLe ? kq.loi
            : kq.thang ? L.F("Qua tầng {0} trong {1} giây! +{2:N0} xu", kq.tang, kq.giay, kq.xu)
                + (kq.lanDau ? L.F(", {0} huy chương mỗi loại", kq.hcMoiLoai) : "")
            : L.F("Thất bại ở tầng {0} (đợt {1}). Quà an ủi {2:N0} xu.", kq.tang, kq.dotToi, kq.xu);
        GameNotice.Show(chu, kq.hopLe && kq.thang ? GameNotice.Kind.Success : GameNotice.Kind.Info);
    }

    void Update()
    {
        if (m == null || daGui) return;
        tichLuy += Time.deltaTime;
        // A slow frame runs several ticks to catch up. The loop stops at the tick that finishes
        // the fight.
        while (tichLuy >= GIAY_MOI_NHIP && !m.xong)
        {
            tichLuy -= GIAY_MOI_NHIP;
            int h = Huong();
            nk.GhiHuong(h);
            m.Buoc(h);
        }
        VeLai();
        if (!m.xong) return;
        // The flag is set before the send, so a failed or repeated frame cannot submit twice.
        daGui = true;
        if (PlayerStats.Instance != null) PlayerStats.Instance.CmdHamNgucKetThuc(nk.DongGoi());
    }

    // 0 = đứng; 1 lên, 2 lên-phải, 3 phải ... 8 lên-trái (theo chiều kim đồng hồ).
    static int Huong()
    {
        PlayerInput pi = PlayerInput.Instance;
        Vector2 d = pi != null ? pi.GetMoveDirection(Vector2.zero) : Vector2.zero;
        // Input under 0.2 in length counts as standing still.
        if (d.sqrMagnitude < 0.04f) return 0;
        int o = Mathf.RoundToInt(Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg / 45f);
        // The angle is taken from up toward the right and rounded to 45° steps, then wrapped to
        // 0..7 and shifted to 1..8. For example, (1,0) gives 90°, then 2, then 3 (right); (-1,0)
        // gives -90°, then -2, then 6, then 7 (left).
        return ((o % 8) + 8) % 8 + 1;
    }

    /// <summary>Mua nâng cấp (SK_MUA) / dùng chiêu (SK_CHIEU) / chọn thẻ (SK_THE): áp ngay và ghi nhật ký ở nhịp hiện tại.</summary>
    void SuKien(int loai, int thamSo)
    {
        if (m == null || m.xong) return;
        // Only events the simulation accepts are logged, so the server's replay sees the same
        // sequence.
        if (m.ApSuKien(loai, thamSo)) nk.GhiSuKien(m.tick, loai, thamSo);
    }

    void DungBang()
    {
        if (goc != null) { goc.SetActive(true); return; }
        RectTransform k = GiaoDienChung.DungBang(transform, "BangTranDau", L.T("Hầm Ngục"), new Vector2(900f, 560f), 320, null, out goc);
        chuTrangThai = GiaoDienChung.Chu(k, "TrangThai", "", new Vector2(0f, 150f), new Vector2(820f, 150f), 22f, GiaoDienChung.NAU);
        for (int i = 0; i < 4; i++)
        {
            // Copied per iteration so each button's closure keeps its own index.
            int loai = i;
            GiaoDienChung.NutVang(k, "NangCap" + i, "", new Vector2(-300f + i * 200f, 10f), new Vector2(190f, 64f), 18f, out chuNangCap[i])
                .onClick.AddListener(() => SuKien(HamNgucMoPhong.SK_MUA, loai));
        }
        GiaoDienChung.NutVang(k, "HoiMau", L.T("Hồi máu"), new Vector2(-110f, -80f), new Vector2(200f, 60f), 20f, out _)
            .onClick.AddListener(() => SuKien(HamNgucMoPhong.SK_CHIEU, 0));
        GiaoDienChung.NutVang(k, "HuGoi", L.T("Hú gọi"), new Vector2(110f, -80f), new Vector2(200f, 60f), 20f, out _)
            .onClick.AddListener(() => SuKien(HamNgucMoPhong.SK_CHIEU, 1));
        for (int i = 0; i < 3; i++)
        {
            int chon = i;
            nutThe[i] = GiaoDienChung.NutVang(k, "The" + i, "", new Vector2(-260f + i * 260f, -180f), new Vector2(240f, 70f), 18f, out chuThe[i]);
            nutThe[i].onClick.AddListener(() => SuKien(HamNgucMoPhong.SK_THE, chon));
        }
    }

    void VeLai()
    {
        if (goc == null || m == null) return;
        int song = 0, mau = 0, mauMax = 0;
        // Negative health counts as zero in the team total.
        foreach (var p in m.pets) { if (p.song) song++; mau += Mathf.Max(0, p.mau); mauMax += p.mauMax; }
        chuTrangThai.text = L.F("Tầng {0} · Đợt {1}/{2} · {3} giây\nTinh thể: {4} · Pet còn {5}/{6} · Máu đội {7}/{8}",
            m.tang, m.dot, HamNgucConfig.SO_DOT, m.tick / HamNgucConfig.TICK_MOI_GIAY, m.tinhThe100 / 100, song, m.pets.Count, mau, mauMax);
        for (int i = 0; i < 4; i++)
            chuNangCap[i].text = L.T(HamNgucConfig.TEN_NANG_CAP[i]) + " (" + HamNgucConfig.GiaNangCap(i, m.capNangCap[i]) / 100 + ")";
        for (int i = 0; i < 3; i++)
        {
            // A negative entry means no card is on offer in that slot, so its button is hidden.
            bool co = m.theMoi[i] >= 0;
            nutThe[i].gameObject.SetActive(co);
            if (co) chuThe[i].text = L.T(HamNgucConfig.TEN_THE[m.theMoi[i]]);
        }
    }
}
