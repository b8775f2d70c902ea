/*
 * Runs a rock-paper-scissors contest window for a moon rabbit, hosted on one lazily created
 * component that persists across scene loads. Mo builds the panel and starts a choice deadline. A
 * button click passes the chosen hand to PlayerStats.Instance.CmdTtRaTay and locks the other
 * buttons. NhanVan reports each round: a draw reopens the buttons with a new deadline, while a
 * final result disables them and schedules closing. Huy marks an open contest as cancelled, and
 * Update refreshes the countdown and destroys the panel once the close time passes, using unscaled
 * time so it also runs while paused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Khung tranh Thỏ Ngọc bằng oẳn tù tì: hai bên cùng chọn tay trong thời hạn, hiện kết quả từng ván, hoà thì ra lại.
/// Khi có kết quả cuối (hoặc bị huỷ), khung tự đóng sau vài giây.
/// </summary>
public class ThoTranhUI : MonoBehaviour
{
    /// <summary>
    /// Shared instance, created by Lay on first use and reused afterwards because its GameObject
    /// survives scene loads.
    /// </summary>
    private static ThoTranhUI inst;

    private GameObject bang;
    private readonly Button[] nut = new Button[3];
    private TextMeshProUGUI chuDem, chuKq, chuVan;
    private Image anhToi, anhDoi;
    /// <summary>
    /// han is the unscaled-time deadline for choosing; dongLuc is the unscaled time to close the
    /// panel, with -1 meaning none is scheduled, since Update checks dongLuc &gt; 0.
    /// </summary>
    private float han, dongLuc = -1f;
    /// <summary>
    /// daChon is set once a hand is picked this round; het marks the contest finished or cancelled,
    /// which blanks the countdown and ignores clicks.
    /// </summary>
    private bool daChon, het;

    private static ThoTranhUI Lay()
    {
        if (inst != null) return inst;
        var go = new GameObject("[ThoTranhUI]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ThoTranhUI>();
        return inst;
    }

    /// <summary>Nạp sprite tay oẳn tù tì từ Resources/CuaKenh.</summary>
    private static Sprite AnhTay(int t)
    {
        // Sprites load on the first call and are cached for later calls; index 0, 1, 2 matches the
        // button order built in Mo.
        if (anhTay == null)
            anhTay = new[] { Resources.Load<Sprite>("CuaKenh/tay_keo"), Resources.Load<Sprite>("CuaKenh/tay_bua"), Resources.Load<Sprite>("CuaKenh/tay_bao") };
        // Out-of-range indices return null, and callers then disable the image.
        if (t < 0 || t >= 3) return null;
        return anhTay[t];
    }
    private static Sprite[] anhTay;

    /// <summary>Mở cửa sổ tranh Thỏ Ngọc.</summary>
    public static void Mo(string tenDoi, bool laNguoiDat, float giay, int tham, int daAn)
    {
        var u = Lay();
        // Any earlier panel is destroyed first, so at most one panel is open.
        if (u.bang != null) Destroy(u.bang);

        var khung = GiaoDienChung.DungBang(u.transform, "BangTranhTho", L.T("Tranh Thỏ Ngọc!"), new Vector2(900, 640), 975, null, out u.bang);
        string diff = laNguoiDat
            ? L.F("<b>{0}</b> muốn tranh Thỏ Ngọc của bạn!", tenDoi)
            : L.F("Bạn tranh Thỏ Ngọc của <b>{0}</b>!", tenDoi);
        GiaoDienChung.Chu(khung, "Dau", diff, new Vector2(0, 200), new Vector2(800, 50), 26, GiaoDienChung.TD, TextAlignmentOptions.Center);

        GiaoDienChung.Chu(khung, "Tho", L.F("Thỏ {0} · đã ăn {1}/{2} bánh — thắng thì thỏ thuộc về bạn", TrungThuConfig.Sao(tham), daAn, tham),
            new Vector2(0, 150), new Vector2(800, 40), 20, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);

        u.chuVan = GiaoDienChung.Chu(khung, "Van", L.T("Ván 1"), new Vector2(0, 105), new Vector2(400, 36), 20, GiaoDienChung.C_PHU, TextAlignmentOptions.Center, false);

        for (int i = 0; i < 3; i++)
        {
            // Per-iteration copy so each click listener captures its own index rather than the
            // shared loop variable.
            int tay = i;
            var nt = GiaoDienChung.NutVang(khung, "Tay" + i, "", new Vector2(-170 + i * 170, 0), new Vector2(150, 150), 20, out _);
            u.nut[i] = nt;
            var anhTay = GiaoDienChung.Anh(nt.transform, "Anh", new Vector2(0, 14), new Vector2(90, 90), AnhTay(i), Color.white, false);
            anhTay.preserveAspect = true;
            anhTay.raycastTarget = false;
            anhTay.enabled = anhTay.sprite != null;
            GiaoDienChung.Chu(nt.transform, "Ten", L.T(TrungThuConfig.TenTay(i)), new Vector2(0, -50), new Vector2(140, 30), 21, GiaoDienChung.C_CHU, TextAlignmentOptions.Center);
            nt.onClick.AddListener(() => u.Chon(tay));
        }

        u.chuDem = GiaoDienChung.Chu(khung, "Dem", "", new Vector2(0, -115), new Vector2(700, 40), 22, GiaoDienChung.TD, TextAlignmentOptions.Center);

        // Hai ảnh tay kết quả, ẩn cho đến khi có kết quả ván.
        u.anhToi = GiaoDienChung.Anh(khung, "TayToi", new Vector2(-300, -195), new Vector2(76, 76), null, Color.white, false);
        u.anhDoi = GiaoDienChung.Anh(khung, "TayDoi", new Vector2(300, -195), new Vector2(76, 76), null, Color.white, false);
        u.anhToi.preserveAspect = u.anhDoi.preserveAspect = true;
        u.anhToi.raycastTarget = u.anhDoi.raycastTarget = false;
        u.anhToi.enabled = u.anhDoi.enabled = false;

        u.chuKq = GiaoDienChung.Chu(khung, "Kq", "", new Vector2(0, -190), new Vector2(480, 70), 24, GiaoDienChung.TD, TextAlignmentOptions.Center);

        // For example, giay = 10 at unscaled time 50 sets the deadline to 60, and Update shows
        // 10.0 counting down.
        u.han = Time.unscaledTime + giay;
        // Clears state left on the shared instance by an earlier contest.
        u.daChon = false; u.het = false; u.dongLuc = -1f;
        GameAudioManager.Play("ui_open");
    }

    private void Chon(int tay)
    {
        // The chosen button stays interactable, so this guard is what stops a second send in the
        // same round.
        if (daChon || het) return;
        daChon = true;
        GameAudioManager.Play("ui_click");
        PlayerStats.Instance?.CmdTtRaTay(tay);
        // Khoá nút — chỉ chọn được một lần.
        for (int i = 0; i < 3; i++) if (nut[i] != null) nut[i].interactable = (i == tay);
    }

    /// <summary>Có kết quả một ván — cập nhật khung, hoặc hẹn đóng khi đã hết.</summary>
    public static void NhanVan(int tayToi, int tayDoi, int kq, bool het, int van, float giay)
    {
        var u = Lay();
        // Ignored when no panel is open, for example after it has closed.
        if (u.bang == null) return;
        if (u.anhToi != null) { u.anhToi.sprite = AnhTay(tayToi); u.anhToi.enabled = u.anhToi.sprite != null; }
        if (u.anhDoi != null) { u.anhDoi.sprite = AnhTay(tayDoi); u.anhDoi.enabled = u.anhDoi.sprite != null; }

        string kết = L.F("Bạn {0} · Đối thủ {1}", L.T(TrungThuConfig.TenTay(tayToi)), L.T(TrungThuConfig.TenTay(tayDoi)));
        // het false means the round was a draw and another round follows.
        if (!het)
        {
            u.chuKq.text = kết + "\n" + L.T("HOÀ — ra lại!");
            u.daChon = false; u.han = Time.unscaledTime + giay;
            // van is the round just played, so the label shows the next one: van 1 gives "Ván 2".
            if (u.chuVan != null) u.chuVan.text = L.F("Ván {0}", van + 1);
            // Mở lại nút.
            foreach (var nt in u.nut) if (nt != null) nt.interactable = true;
        }
        else
        {
            u.het = true;
            // kq above zero is a win, below zero a loss, and zero a draw that never broke.
            u.chuKq.text = kết + "\n" + (kq > 0 ? "<color=#3E8E3E>" + L.T("THẮNG! Thỏ Ngọc là của bạn") + "</color>" : kq < 0 ? "<color=#C0392B>" + L.T("THUA! Thỏ Ngọc thuộc về đối thủ") + "</color>" : L.T("Hoà mãi — người dắt giữ thỏ"));
            GameAudioManager.Play(kq > 0 ? "coin" : "hit");
            foreach (var nt in u.nut) if (nt != null) nt.interactable = false;
            u.dongLuc = Time.unscaledTime + 2.8f;
        }
    }

    public static void Huy()
    {
        // Returns without creating an instance when nothing is open.
        if (inst == null || inst.bang == null) return;
        inst.het = true;
        if (inst.chuKq != null) inst.chuKq.text = L.T("Ván tranh bị huỷ (một bên đã rời đi).");
        inst.dongLuc = Time.unscaledTime + 2f;
    }

    void Update()
    {
        if (bang == null) return;
        // Đếm ngược chỉ khi ván chưa hết; nếu ván đã hết thì ẩn nhãn đếm ngược.
        if (!het && chuDem != null)
            chuDem.text = daChon ? L.T("Chờ đối thủ…") : L.F("Chọn nhanh: {0:0.0} giây", Mathf.Max(0, han - Time.unscaledTime));
        else if (chuDem != null) chuDem.text = "";
        // After the close time, the panel is destroyed and bang nulled, so later NhanVan and Huy
        // calls return early.
        if (dongLuc > 0 && Time.unscaledTime >= dongLuc) { Destroy(bang); bang = null; }
    }
}
