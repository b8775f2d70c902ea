/*
 * A persistent singleton waits for the player's tutorial step through NhanTrangThai, then runs one
 * long coroutine, Chay, that starts at that step. From there it walks the player through farming,
 * selling, seed buying, a forest trap, the barn and a tour of on-screen buttons. Each phase is
 * built from small waiting coroutines (Noi, Hoi, ChoUI, ChoTheGioi, ChoDi, QuaMap). Each one sets
 * the overlay in phu, shows a line, and yields until the player acts or presses a skip button. The
 * practice plot's crop, the trap and the chicken exist only on this client, while milestones and
 * skips are reported through PlayerStats commands. Dung is the only place DangChay goes back to
 * false: it stops the coroutine, removes practice objects, unlocks movement and releases held
 * panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Hướng dẫn tân thủ — BẢN THẬT.
/// Người mới thật sự làm từng việc thật trên game thật:
///   · cuốc - gieo hạt - tưới - (bón phân) - thu hoạch, rồi bán thu hoạch, rồi mua hạt giống;
///   · mở ba lô chọn túi hạt giống để gieo;
///   · rời làng sang Khu Vực Rừng, xem một cái BẪY tập, chơi Oẳn Tù Tì để bắt thú tập;
///   · mang gà tập về chuồng trong làng, cho ăn bằng máng ăn, vuốt ve, nhận trứng;
///   · cuối cùng giới thiệu nhanh các nút trên màn hình.
/// Chỗ nào tới được sẽ đưa tới tận nơi (vòng sáng + mũi tên); người chơi chỉ cần bấm điểm
/// đích. Mọi bước đều có đường bỏ qua nếu kẹt. Xong nhận quà THẬT bằng các lệnh máy chủ.
/// </summary>
public class HuongDanUI : MonoBehaviour
{
    /// <summary>
    /// Single instance created by TuSinh; every static entry point returns without effect while it
    /// is null.
    /// </summary>
    private static HuongDanUI may;

    /// <summary>
    /// Overlay whose DatKieu, Noi, Chon and animation calls every lesson step uses; it is built
    /// once in BatDau and only hidden or shown afterwards.
    /// </summary>
    private HuongDanManPhu phu;
    /// <summary>
    /// Confirmation layer for skipping, built on the first HoiBoQua and reused.
    /// </summary>
    private GameObject hopXacNhan;
    /// <summary>
    /// Handle of the running Chay coroutine, kept so Dung can stop it from anywhere.
    /// </summary>
    private Coroutine chay;
    /// <summary>
    /// True for a replay: no milestones are reported, a skip is not sent, and ChoCoDo stops waiting
    /// for gifts.
    /// </summary>
    private bool xemLai;
    /// <summary>
    /// Scene the lesson is tied to: set in BatDau and again after a successful QuaMap; being in any
    /// other scene while not crossing a portal pauses the lesson.
    /// </summary>
    private Scene sceneLucChay;
    /// <summary>
    /// Last PlayerStats.Instance that Update saw; a different value means the local player was
    /// replaced or removed.
    /// </summary>
    private PlayerStats nguoiTruoc;
    /// <summary>
    /// True while this client waits for a step reply; ChanBangTuBat holds auto-opening panels
    /// during that time.
    /// </summary>
    private bool choTrangThai;
    /// <summary>
    /// Unscaled time of the next CmdHdXin request.
    /// </summary>
    private float hanHoi;
    /// <summary>
    /// Unscaled time at which the wait is abandoned and panels are released.
    /// </summary>
    private float hetCho;
    /// <summary>
    /// Requests sent for the current player, capped at 6.
    /// </summary>
    private int soLanHoi;

    // Trạng thái ảo của ô TẬP (chỉ vẽ trên máy người chơi).
    private FarmPlot oTap;
    /// <summary>
    /// Virtual crop state of the practice plot; only VeOTap passes it to the plot through BatTap.
    /// </summary>
    private FarmPlot.PlotState tState;
    /// <summary>
    /// Whether the current stage has been watered; LonSau only grows the crop while this is still
    /// true.
    /// </summary>
    private bool tTuoi;
    /// <summary>
    /// Set by the harvest action and read as the end condition of the harvest step.
    /// </summary>
    private bool daThuCay;
    /// <summary>
    /// Growth stage, from 0 up to MaxStage().
    /// </summary>
    private int tStage;

    /// <summary>
    /// Practice chicken spawned in the barn step.
    /// </summary>
    private HuongDanGaTap ga;
    /// <summary>
    /// Practice trap spawned in the forest step.
    /// </summary>
    private GameObject bay;
    /// <summary>
    /// Guide ring under the destination; DonDoTap destroys it and Update scales it.
    /// </summary>
    private GameObject vongSang;
    // Tên scene đang chờ người chơi bước qua cổng để tới (rỗng = không chờ).
    private string choQuaMap;

    /// <summary>
    /// Seconds after which a skip button appears even when the target is visible.
    /// </summary>
    private const float GIAY_CHO_BO_QUA = 45f;
    private const string MAU_TEN_NGUOI_CHOI = "#7FE0D0";
    /// <summary>
    /// Farthest distance for the "take me there" help; beyond it ChoDi ends the walk without moving
    /// the player, and QuaMap does not move them.
    /// </summary>
    private const float KC_DI_TOI_DA = 70f;

    /// <summary>Đang chạy hướng dẫn.</summary>
    public static bool DangChay { get; private set; }

    /// <summary>Các bảng tự bật có phải chờ không (đang học hoặc đang chờ trạng thái từ máy chủ).</summary>
    public static bool ChanBangTuBat => DangChay || (may != null && may.choTrangThai);

    // ---------------------------------------------------------------------
    // KHỞI TẠO
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void TuSinh()
    {
        // Guard so a second call cannot create a second instance.
        if (may != null) return;
        var go = new GameObject("[HuongDanUI]");
        // Kept across scene loads because the lesson coroutine continues after the player crosses
        // a portal into another scene.
        DontDestroyOnLoad(go);
        may = go.AddComponent<HuongDanUI>();
    }
    public static void NhanTrangThai(int buoc, bool xemLaiThoi)
    {
        // Entry point that receives the tutorial step and replay flag; XuLyTrangThai decides
        // whether to start.
        if (may != null) may.XuLyTrangThai(buoc, xemLaiThoi);
    }
    public static void XemLai()
    {
        // Only asks for a replay; nothing starts here, since BatDau is reached only through
        // NhanTrangThai. The request is ignored while a lesson runs or no player exists.
        var me = PlayerStats.Instance;
        if (may == null || me == null || DangChay) return;
        try { me.CmdHdXemLai(); }
        catch (Exception ex) { Debug.LogWarning("[Hướng dẫn] Xem lại: " + ex.Message); }
    }

    /// <summary>Nhận lệnh thao tác lên ô TẬP: kiểm lại bên client rồi xử.</summary>
    public static void KhiLenhOTap(FarmPlot p, FarmInteraction.HanhDong hd, string thamSo)
    {
        // Only commands aimed at the current oTap reach XuLyLenhTap, which then checks the action
        // against the virtual crop state.
        if (may == null || p == null) return;
        if (p != may.oTap) { p.TatTap(); return; }   // ô tập đã dọn, lệnh cũ tới muộn
        may.XuLyLenhTap(hd, thamSo);
    }

    // ---------------------------------------------------------------------
    private void XuLyTrangThai(int buoc, bool xemLaiThoi)
    {
        // Any reply ends the wait, so ChanBangTuBat stops holding panels unless a lesson starts
        // below.
        choTrangThai = false;
        var me = PlayerStats.Instance;
        if (me == null) return;

        // Bot / chế độ nền: bỏ qua toàn bộ.
        if (BotCauHinh.Bat || Application.isBatchMode)
        {
            // Bots and batch mode never see the lesson: they report a skip unless the step is
            // already final, and release held panels.
            if (!HuongDanConfig.LaKetThuc(buoc)) { try { me.CmdHdBoQua(); } catch { } }
            MoKhoaBang();
            return;
        }
        // Ignores further replies while running; Update's retries can produce several.
        if (DangChay) return;

        // Already finished and not asked to replay: only the held panels need releasing.
        if (!xemLaiThoi && HuongDanConfig.LaKetThuc(buoc))
        {
            // Đã xong từ trước: chỉ cần mở khóa bảng chờ.
            MoKhoaBang();
            return;
        }

        xemLai = xemLaiThoi;
        // A replay always starts at step 1, skipping the greeting question; otherwise the given
        // step is used, and 0 or less makes Chay ask first.
        BatDau(xemLai ? 1 : buoc);
    }

    /// <summary>Người chơi vào map ngoài làng khi đang học: không giam, chỉ tạm dừng mềm.</summary>
    public static void DungKhiQuaMap()
    {
        // Skipped while choQuaMap is set, because then the scene change is the portal crossing the
        // lesson asked for.
        if (may != null && DangChay && string.IsNullOrEmpty(may.choQuaMap))
            may.Dung(false, L.T("Bạn đã rời khỏi làng — hướng dẫn tạm dừng, vào lại game sẽ làm tiếp."));
    }

    /// <summary>
    /// Subscribes and unsubscribes in pairs so the handler is not left on SceneManager's static
    /// event.
    /// </summary>
    private void OnEnable()  { SceneManager.activeSceneChanged += KhiDoiSceneChinh; }
    private void OnDisable() { SceneManager.activeSceneChanged -= KhiDoiSceneChinh; }
    private void KhiDoiSceneChinh(Scene cu, Scene moi)
    {
        if (!DangChay) return;
        // Ignores invalid scenes and a return to the lesson's own scene; any other active scene
        // goes through DungKhiQuaMap and its choQuaMap check.
        if (!moi.IsValid() || moi == sceneLucChay) return;
        DungKhiQuaMap();
    }

    private static void MoKhoaBang()
    {
        // Releases panels that waited on ChanBangTuBat; a failure is only logged so Dung and the
        // bot path still finish.
        try { LoginRewardPanelUI.BatNeuDangCho(); }
        catch (Exception ex) { Debug.LogWarning("[Hướng dẫn] Mở bảng chờ: " + ex.Message); }
    }

    // ---------------------------------------------------------------------
    // VÒNG SÁNG dẫn đường và nút Xem lại hướng dẫn trong Sách hướng dẫn.
    // ---------------------------------------------------------------------
    private static Sprite vong;
    /// <summary>
    /// Unscaled time before which GanNutXemLai will not search again.
    /// </summary>
    private float hanGanNut;
    private GameObject nutXemLai;

    private void Update()
    {
        var me = PlayerStats.Instance;
        // A new or vanished local player pauses any lesson and restarts the step request cycle.
        if (me != nguoiTruoc)
        {
            nguoiTruoc = me;
            if (DangChay) Dung(false, L.T("Hướng dẫn tạm dừng — vào lại game sẽ làm tiếp."));
            choTrangThai = me != null;
            // Timeline for a player appearing at time T: requests at T+2.5, 4.5, 6.5, 8.5, 10.5
            // and 12.5 (six in all), and at T+15 the wait is abandoned.
            hanHoi = Time.unscaledTime + 2.5f;
            hetCho = Time.unscaledTime + 15f;
            soLanHoi = 0;
        }

        // Requests are sent only for the owned, spawned player object.
        if (me != null && choTrangThai && me.IsSpawned && me.IsOwner)
        {
            if (Time.unscaledTime >= hanHoi && soLanHoi < 6)
            {
                soLanHoi++;
                hanHoi = Time.unscaledTime + 2f;
                try { me.CmdHdXin(); }
                catch (Exception ex) { Debug.LogWarning("[Hướng dẫn] Xin trạng thái: " + ex.Message); }
            }
            // No reply within 15 s: stop holding panels so the game is not blocked by a missing
            // answer.
            if (Time.unscaledTime > hetCho)
            {
                choTrangThai = false;
                MoKhoaBang();
            }
        }

        // Two pause triggers: the player object is gone, or it sits in a scene other than
        // sceneLucChay while no portal crossing is expected.
        if (DangChay && me == null)
            Dung(false, L.T("Bạn đã rời khỏi làng — hướng dẫn tạm dừng, vào lại game sẽ làm tiếp."));
        else if (DangChay && string.IsNullOrEmpty(choQuaMap)
                 && me.gameObject.scene != sceneLucChay)
            Dung(false, L.T("Bạn đã rời khỏi làng — hướng dẫn tạm dừng, vào lại game sẽ làm tiếp."));

        // Thở nhẹ của vòng sáng.
        if (vongSang != null)
        {
            // Breathing pulse: the scale factor swings between 0.88 and 1.12 about every 1.26 s,
            // so the ring stays between about 1.41 and 1.79 units.
            var nhip = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 5f);
            vongSang.transform.localScale = new Vector3(1.6f * nhip, 1.6f * nhip, 1f);
        }

        // Runs every frame but throttles itself to one search every 3 s until the button exists.
        GanNutXemLai();
    }

    // ---------------------------------------------------------------------
    // ĐIỀU KHIỂN TOÀN BỘ BÀI HỌC
    // ---------------------------------------------------------------------
    private void BatDau(int tu)
    {
        var me = PlayerStats.Instance;
        if (me == null) return;
        if (phu == null)
        {
            // The overlay's skip button always opens the confirmation dialog rather than stopping
            // directly.
            phu = HuongDanManPhu.Dung(transform);
            phu.khiBamBoQua = HoiBoQua;
        }
        // Đóng mọi bảng đang mở từ trước.
        try { DongPanelKhiQuaMap.DongHet(); } catch { }
        phu.gameObject.SetActive(true);
        phu.HienBoQua(true);
        // Must be set before DangChay, because Update compares the player's scene with it on the
        // next frame.
        sceneLucChay = me.gameObject.scene;
        DangChay = true;
        // Movement stays locked except inside ChoDi and QuaMap, which unlock it while the player
        // walks.
        PlayerInput.KhoaDiChuyen = true;
        phu.BeVao();
        chay = StartCoroutine(Chay(tu));
    }

    /// <summary>Kết thúc bài học. baoBoQua = người chơi chủ động bỏ.</summary>
    private void Dung(bool baoBoQua, string thongBao = null)
    {
        // Stopping the coroutine leaves any waiting sub-step unfinished, so the state it would
        // have restored is reset here instead.
        if (chay != null) StopCoroutine(chay);
        chay = null;
        choQuaMap = null;
        DonDoTap();
        PlayerInput.KhoaDiChuyen = false;
        if (phu != null) phu.gameObject.SetActive(false);
        if (hopXacNhan != null) hopXacNhan.SetActive(false);
        // Remembers whether a lesson was actually running, so repeated Dung calls show the notice
        // at most once.
        bool coDangChay = DangChay;
        DangChay = false;
        // The server hears of a skip only when the player chose it and this is not a replay.
        if (baoBoQua && !xemLai && PlayerStats.Instance != null)
        {
            try { PlayerStats.Instance.CmdHdBoQua(); } catch { }
        }
        if (coDangChay && !string.IsNullOrEmpty(thongBao))
            GameNotice.Show(thongBao, GameNotice.Kind.Info);
        MoKhoaBang();
    }

    private void DonDoTap()
    {
        // TatTap returns the shared plot to its real appearance; farm panels close only when a
        // plot is selected.
        if (oTap != null) { oTap.TatTap(); oTap = null; }
        if (FarmUIManager.Instance != null && FarmUIManager.Instance.DangChon != null)
            FarmUIManager.Instance.HideAllPanels();
        if (ga != null) Destroy(ga.gameObject);
        if (bay != null) Destroy(bay);
        if (vongSang != null) Destroy(vongSang);
        ga = null; bay = null; vongSang = null;
    }

    private void HoiBoQua()
    {
        if (phu == null) return;
        if (hopXacNhan == null)
        {
            // Built once under the overlay; the 4000-unit dim layer with raycastTarget swallows
            // clicks behind the dialog.
            var hop = GiaoDienChung.Hop(phu.transform, "XacNhanBoQua", Vector2.zero, new Vector2(4000f, 4000f));
            var lop = hop.gameObject;
            var img = lop.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.5f);
            img.raycastTarget = true;
            var khung = GiaoDienChung.Khung(hop, "Hop", Vector2.zero, new Vector2(760f, 300f));
            GiaoDienChung.Chu(khung, "Loi",
                L.T(xemLai ? "Dừng xem lại hướng dẫn?" : "Bỏ qua hướng dẫn?\nBạn sẽ KHÔNG nhận quà hoàn thành (đồ đã nhận vẫn giữ)."),
                new Vector2(0, 50), new Vector2(700f, 140f), 28f,
                GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
            GiaoDienChung.NutVang(khung, "Co", L.T("Bỏ qua"), new Vector2(-150, -90), new Vector2(240, 60), 26,
                out _).onClick.AddListener(() =>
                {
                    // Confirming reports the skip through Dung(true), which stops the lesson and
                    // releases panels.
                    Dung(true, L.T("Đã bỏ qua hướng dẫn. Xem lại bất cứ lúc nào trong Sách hướng dẫn."));
                });
            GiaoDienChung.NutVang(khung, "Khong", L.T("Học tiếp"), new Vector2(150, -90), new Vector2(240, 60), 26,
                out _).onClick.AddListener(() => lop.SetActive(false));
            hopXacNhan = lop;
        }
        hopXacNhan.SetActive(true);
        hopXacNhan.transform.SetAsLastSibling();
    }

    private IEnumerator Chay(int tu)
    {
        var me = PlayerStats.Instance;
        // The name is wrapped in noparse so any rich-text tags inside a player name are shown as
        // text instead of styling the line.
        string tenGoc = me != null ? me.playerName.Value : "";
        string ten = string.IsNullOrEmpty(tenGoc) ? ""
            : "<b><color=" + MAU_TEN_NGUOI_CHOI + "><noparse>" + tenGoc + "</noparse></color></b>";

        // Step 0 or less asks first; the skip button is hidden because the question already offers
        // a "no" answer.
        if (tu <= 0)
        {
            phu.HienBoQua(false);
            int chon = -1;
            yield return Hoi(L.F("Chào mừng {0} tới làng Nông Trại! Mình là Cô Teen nè!\nBạn có muốn Teen dẫn đi một vòng cho biết cách chơi không? (khoảng 5 phút, xong có quà: xu, kim cương và hạt giống)", ten),
                new[] { L.T("Có, hướng dẫn tôi"), L.T("Không, tôi tự chơi") }, k => chon = k);
            // Any answer other than the first, including a negative index, declines and ends
            // through Dung(true), which reports a skip.
            if (chon != 0)
            {
                yield return DiMat(L.T("Ok nha! Muốn xem hướng dẫn sau thì mở Sách hướng dẫn → \"Xem lại hướng dẫn tân thủ\". Chơi vui nhé!"));
                Dung(true);
                yield break;
            }
            phu.HienBoQua(true);
            tu = 1;
        }

        // Each phase runs when the start step is at or below its number, so resuming with tu = 3
        // runs seed buying, forest, barn and the button tour. Milestones are reported as phases
        // begin or end: 2 when farming finishes, 5 after the catch, 6 after the barn.
        if (tu <= 1) { BaoMoc(1); yield return PhanTrongTrot(); }
        if (tu <= 2) yield return PhanBaLoBan();
        if (tu <= 3) { BaoMoc(3); yield return PhanMuaHat(); }
        if (tu <= 4) { BaoMoc(4); yield return PhanRung(); }
        if (tu <= 5) yield return PhanChuong();
        if (tu <= 6) yield return PhanGiaoDien();

        // 1000 is the final milestone and is never sent on a replay.
        if (!xemLai) BaoMoc(1000);
        phu.HienBoQua(false);
        string qua = xemLai
            ? L.T("(Đây là bản xem lại nên không có quà.)")
            : L.F("Quà của bạn: {0:N0} xu, {1} kim cương, {2} túi {3} và {4} túi {5}.",
                2000, 10,
                HuongDanConfig.QUA_CUOI_SO_LUONG[0], L.T(HuongDanConfig.QUA_CUOI_VAT_PHAM[0]),
                HuongDanConfig.QUA_CUOI_SO_LUONG[1], L.T(HuongDanConfig.QUA_CUOI_VAT_PHAM[1]));
        yield return Noi(L.F("Chúc mừng {0}, bạn đã hoàn thành hướng dẫn! {1}\nQuên gì thì mở Sách hướng dẫn, có nút xem lại. Chúc bạn chơi vui!", ten, qua),
            L.T("Bắt đầu chơi!"));
        // DiMat(null) plays the leave animation without a new line before the final Dung(false),
        // which sends no skip.
        yield return DiMat(null);
        Dung(false);
    }

    private IEnumerator DiMat(string loiChao)
    {
        // Switches to the plain overlay mode with no target before the character leaves.
        phu.DatKieu(HuongDanManPhu.Kieu.PhuKin, null, null, null);
        phu.HienBoQua(false);
        if (!string.IsNullOrEmpty(loiChao)) phu.Noi(loiChao);
        bool xong = false;
        phu.BeDiMat(() => xong = true);
        // Waits for the leave animation's callback but no longer than 4 s, then 0.3 s more before
        // the caller continues.
        float het = Time.unscaledTime + 4f;
        while (!xong && Time.unscaledTime < het) yield return null;
        yield return new WaitForSeconds(0.3f);
    }

    /// <summary>Báo mốc đã qua lên máy chủ (bản xem lại thì không báo).</summary>
    private void BaoMoc(int moc)
    {
        // The happy reaction plays for milestones 2 to 999, not for the start (1) or the finish
        // (1000).
        if (moc > 1 && moc < 1000 && phu != null) phu.BeVui();
        if (xemLai) return;
        try { PlayerStats.Instance?.CmdHdBuoc(moc); }
        catch (Exception ex) { Debug.LogWarning($"[Hướng dẫn] Báo mốc {moc}: {ex.Message}"); }
    }


    // ---------------------------------------------------------------------
    // LỜI THOẠI CHUNG
    // ---------------------------------------------------------------------
    
    private string tHat = "";

    /// <summary>
    /// Yields frame by frame until phu.Chon becomes non-negative, the overlay's signal that a
    /// button was pressed.
    /// </summary>
    private IEnumerator ChoBam()
    {
        while (phu.Chon < 0) yield return null;
    }

    private IEnumerator Noi(string loi, string nut = null)
    {
        phu.DatKieu(HuongDanManPhu.Kieu.PhuKin, null, null, null);
        phu.Noi(loi, nut ?? L.T("Tiếp"));
        yield return ChoBam();
    }

    /// <summary>
    /// The pressed button's index is handed to kq, so callers read it after the yield through their
    /// own captured variable.
    /// </summary>
    private IEnumerator Hoi(string loi, string[] luaChon, Action<int> kq)
    {
        phu.DatKieu(HuongDanManPhu.Kieu.PhuKin, null, null, null);
        phu.Noi(loi, luaChon);
        int chon;
        while ((chon = phu.Chon) < 0) yield return null;
        kq(chon);
    }

    /// <summary>Khoét lỗ quanh một nút giao diện, chờ tới khi xong (kẹt lâu thì cho bỏ qua).</summary>
    private IEnumerator ChoUI(Func<RectTransform> timGoc, string loi, Func<bool> xong)
    {
        // Every lookup also scrolls the target into view through HienTrongThanh, so a button in a
        // scrolling bar is brought on screen while highlighted.
        Func<RectTransform> tim = () => HienTrongThanh(timGoc());
        phu.DatKieu(HuongDanManPhu.Kieu.LoUI, () => HuongDanManPhu.KhungUI(tim()), null, null);
        phu.Noi(loi);
        float bd = Time.unscaledTime;
        bool coNutBo = false;
        while (!xong())
        {
            bool khongThay = tim() == null;
            // Skip button rule: the target has been missing for over 3 s, or 45 s have passed
            // regardless; it is offered at most once.
            if (!coNutBo && (khongThay && Time.unscaledTime - bd > 3f || Time.unscaledTime - bd > GIAY_CHO_BO_QUA))
            {
                phu.Noi(loi, L.T("Bỏ qua bước này"));
                coNutBo = true;
            }
            // After the skip is offered, any button press ends the step even if xong() is still
            // false.
            if (coNutBo && phu.Chon >= 0) break;
            yield return null;
        }
    }

    /// <summary>Khoét lỗ quanh một vật trong thế giới; chạm vào lỗ thì gọi khiCham.</summary>
    private IEnumerator ChoTheGioi(Func<Bounds?> khung, string loi, Action khiCham, Func<bool> xong)
    {
        // The hole follows the target's current bounds each time it is read; a null result means
        // nothing to outline.
        phu.DatKieu(HuongDanManPhu.Kieu.LoTheGioi, () =>
        {
            var k = khung();
            if (!k.HasValue) return null;
            return HuongDanManPhu.KhungTheGioi(k.Value);
        }, () =>
        {
            // Exceptions from the touch action are logged instead of escaping, so a broken
            // callback cannot break the overlay.
            try { khiCham?.Invoke(); }
            catch (Exception ex) { Debug.LogError("[Hướng dẫn] " + ex); }
        }, null);
        phu.Noi(loi);
        float bd = Time.unscaledTime;
        bool coNutBo = false;
        while (!xong())
        {
            // Same skip rule as ChoUI: the target has been missing for over 3 s, or 45 s have
            // passed.
            if (!coNutBo && (!khung().HasValue && Time.unscaledTime - bd > 3f || Time.unscaledTime - bd > GIAY_CHO_BO_QUA))
            {
                phu.Noi(loi, L.T("Bỏ qua bước này"));
                coNutBo = true;
            }
            if (coNutBo && phu.Chon >= 0) break;
            yield return null;
        }
    }

    /// <summary>Mở khóa di chuyển, vẽ vòng sáng + mũi tên tới đích, chờ người chơi đi tới.</summary>
    private IEnumerator ChoDi(Func<Vector3> dich, string loi, float banKinh = 1.6f)
    {
        var me = PlayerStats.Instance;
        if (me == null) yield break;
        // The ring is created on first use and then only toggled.
        if (vongSang == null) vongSang = TaoVongSang();
        vongSang.SetActive(true);
        PlayerInput.KhoaDiChuyen = false;
        // No overlay hole: only an arrow toward the destination, which is read again each frame.
        phu.DatKieu(HuongDanManPhu.Kieu.KhongPhu, null, null, () => dich());
        phu.Noi(loi + "\n" + GoiYDiChuyen());
        float bd = Time.unscaledTime;
        bool coNut = false;
        while (true)
        {
            me = PlayerStats.Instance;
            if (me == null) yield break;
            Vector3 toi = dich();
            vongSang.transform.position = new Vector3(toi.x, toi.y, 0f);
            // Arrival uses 2D distance, so a z difference does not matter.
            if (Vector2.Distance(me.transform.position, toi) <= banKinh) break;
            // After 30 s an offer to move the player appears, once.
            if (!coNut && Time.unscaledTime - bd > 30f)
            {
                phu.Noi(loi + "\n" + GoiYDiChuyen(), L.T("Đưa tôi tới đó"));
                coNut = true;
            }
            if (coNut && phu.Chon >= 0)
            {
                // Targets farther than KC_DI_TOI_DA end the walk without moving the player.
                if (Vector2.Distance(me.transform.position, toi) > KC_DI_TOI_DA) break;
                // Lands on the player's side of the target, min(1, 0.6 × radius) away; with the
                // default radius 1.6 that is 0.96 units from the target.
                Vector3 diem = toi + (me.transform.position - toi).normalized * Mathf.Min(1f, banKinh * 0.6f);
                me.DkDiToiTaiCho(new Vector3(diem.x, diem.y, me.transform.position.z));
                // One frame is given for the move before the step ends.
                yield return null;
                break;
            }
            yield return null;
        }
        // Relocks movement and hides the ring however the loop ended, except when the player
        // object vanished.
        PlayerInput.KhoaDiChuyen = true;
        vongSang.SetActive(false);
    }

    private static string GoiYDiChuyen()
    {
        var pi = PlayerInput.Instance;
        // With no PlayerInput the mode's default value is used, which falls through to the later
        // checks.
        var kieu = pi != null ? pi.Mode : default(PlayerInput.ControlMode);
        if (kieu == PlayerInput.ControlMode.Analog)
            return L.T("(Kéo vòng tròn điều khiển ở góc màn hình để đi.)");
        if (kieu == PlayerInput.ControlMode.FourButton)
            return L.T("(Bấm các nút mũi tên trên màn hình để đi.)");
        if (Application.isMobilePlatform)
            return L.T("(Chạm vào mặt đất chỗ muốn tới để đi.)");
        return L.T("(Dùng phím W A S D / mũi tên, hoặc bấm chuột vào chỗ muốn tới.)");
    }

    /// <summary>Chờ quà từ máy chủ về ba lô (tối đa vài giây).</summary>
    private IEnumerator ChoCoDo(string ten, int toiThieu, float giay)
    {
        // A replay grants nothing, so there is nothing to wait for.
        if (xemLai) yield break;
        float het = Time.unscaledTime + giay;
        while (SoLuong(ten) < toiThieu && Time.unscaledTime < het) yield return null;
    }

    // ---------------------------------------------------------------------
    // Tìm một nút giao diện theo tên (đường dẫn) trong mọi scene đang mở,
    // rồi nhớ lại cho lần sau.
    private readonly Dictionary<string, RectTransform> nhoUI = new Dictionary<string, RectTransform>();

    private RectTransform TimUI(string ten)
    {
        // A cached entry is reused only while the object still exists; a destroyed one compares
        // equal to null and triggers a new search.
        if (nhoUI.TryGetValue(ten, out var rt) && rt != null) return rt;
        // Paths use '/': the first part is matched against every transform name, and the rest are
        // resolved below it with Find.
        var phan = ten.Split('/');
        for (int s = 0; s < SceneManager.sceneCount && rt == null; s++)
        {
            var sc = SceneManager.GetSceneAt(s);
            if (!sc.isLoaded) continue;
            foreach (var goc in sc.GetRootGameObjects())
            {
                // Includes inactive objects, so a button under a hidden parent is still found;
                // PhanGiaoDien checks activeInHierarchy itself.
                foreach (var t in goc.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name != phan[0]) continue;
                    Transform k = t;
                    for (int m = 1; m < phan.Length && k != null; m++) k = k.Find(phan[m]);
                    if (k is RectTransform r) { rt = r; break; }
                }
                if (rt != null) break;
            }
        }
        // Fallback by root name; GameObject.Find only returns active objects.
        if (rt == null)
        {
            var go = GameObject.Find(phan[0]);
            Transform k = go != null ? go.transform : null;
            for (int m = 1; m < phan.Length && k != null; m++) k = k.Find(phan[m]);
            rt = k as RectTransform;
        }
        // Only successful lookups are cached, so a failed search is tried again on the next call.
        if (rt != null) nhoUI[ten] = rt;
        return rt;
    }

    // ---------------------------------------------------------------------
    // DANH SÁCH NÚT GIỚI THIỆU
    // ---------------------------------------------------------------------
    #region giới thiệu nút
    // Mỗi dòng: TÊN NÚT (đường dẫn dưới Canvas) - lời giới thiệu.
    // Sửa thứ tự/nội dung ở đây là đủ, không cần đụng logic.
    private static readonly string[,] NUT_GIOI_THIEU = new string[,]
    {
        { "Panel_infoplayer", "Đây là thông tin của bạn: cấp độ, máu, xu và kim cương. Làm việc tốn máu — ăn uống hoặc nghỉ để hồi." },
        { "Panel_TimeUI",  "Đồng hồ và mùa trong game. Mỗi mùa trồng được loại cây khác nhau, cây đúng mùa lớn tốt hơn." },
        { "Btn_Tutorial",  "Sách hướng dẫn: giải thích mọi tính năng. Có nút xem lại hướng dẫn tân thủ này." },
        { "OpenBackpackBtn", "Ba lô — bạn đã biết rồi!" },
        { "FamOpenButton", "Fam (bang hội): cùng bạn bè làm nông trại chung, góp quỹ, đá bóng giữa các fam." },
        { "TeencodeNut/Nut", "Teencode: mạng xã hội trong game — đăng bài, kết bạn, khoe đất." },
        { "HudSocialBtn",  "Bạn bè: kết bạn, xem thông tin người chơi khác." },
        { "HudChatBtn",    "Trò chuyện với mọi người trong làng." },
        { "Button_Skill",  "Kỹ năng: nâng cấp để làm việc khoẻ hơn, thu hoạch nhiều hơn." },
        { "Btn_Pet",       "Thú cưng: nuôi pet đi theo, đấu pet, khám phá hầm ngục." },
        { "Btn_OpenSettings", "Cài đặt: âm thanh, ngôn ngữ, kiểu điều khiển (joystick / chạm để đi)." }
    };

    // =====================================================================
    // TRỒNG CÂY THẬT — bài học chính của game: cuốc, gieo, tưới, (bón), hái.
    // Ô tập là ô đất chung gần nhất; cây trên đó chỉ vẽ trên máy người chơi,
    // còn nông sản thu được là thật.
    // =====================================================================
    #endregion giới thiệu nút

    #region Trồng cây
    private static readonly Vector3[] gocKhung = new Vector3[4];
    /// <summary>
    /// Reusable four-corner buffers for GetWorldCorners in HienTrongThanh, shared to avoid
    /// allocating every frame.
    /// </summary>
    private static readonly Vector3[] gocMuc = new Vector3[4];

    private IEnumerator PhanTrongTrot()
    {
        // A client that is also the server skips the practice plot and reports milestone 2, so a
        // resume starts at selling.
        if (ODatMang.LaServer)
        {
            yield return Noi(L.T("(Máy này đang chạy kiêm server — bỏ qua phần trồng cây tập.)"));
            BaoMoc(2);
            yield break;
        }
        // If no suitable shared plot exists, milestone 2 is reported so the lesson moves on.
        oTap = TimOTap();
        if (oTap == null)
        {
            yield return Noi(L.T("Ở đây không có ô đất chung nào — Teen bỏ qua phần trồng cây nha."));
            BaoMoc(2);
            yield break;
        }
        yield return Noi(L.T("Nghề chính ở làng là trồng trọt. Teen chọn cho bạn một ô đất chung làm ô TẬP: cây trên ô tập chỉ là ảo trên máy bạn, không ảnh hưởng ai — nhưng nông sản thu được là THẬT!"));
        // Local copy so the walk target stays the same plot even after oTap is cleared.
        var o = oTap;
        yield return ChoDi(() => o.transform.position, L.T("Hãy đi tới ô đất có vòng sáng nhé."));

        // Resets the virtual crop to bare soil before it is drawn for the first time.
        tState = FarmPlot.PlotState.Raw;
        tTuoi = false;
        tStage = 0;
        tHat = "";
        daThuCay = false;
        VeOTap();

        yield return ChamO(L.T("Chạm vào ô đất để mở bảng thao tác."));
        // Done as soon as tilling moves the state out of Raw.
        yield return ChoUI(() => NutFarm(f => f.btnTill), L.T("Đất hoang phải xới trước. Bấm nút Cuốc Đất!"),
            () => tState != FarmPlot.PlotState.Raw);

        // Waits up to 6 s for the seed gift; without a seed the player-driven planting part is
        // skipped.
        yield return ChoCoDo("Hạt Giống Củ Cải Trắng", 1, 6f);
        if (SoLuong("Hạt Giống Củ Cải Trắng") > 0)
        {
            if (FarmUIManager.Instance != null) FarmUIManager.Instance.HideAllPanels();
            yield return ChoUI(NutBaLo,
                L.F("Teen vừa tặng bạn 1 túi {0} nè. Muốn gieo thì phải CHỌN hạt trong ba lô trước — bấm nút Ba lô!", L.T("Hạt Giống Củ Cải Trắng")),
                BaLoDangMo);
            yield return ChoUI(() => OTrongBaLo("Hạt Giống Củ Cải Trắng"), L.T("Chạm vào túi hạt giống để chọn nó."),
                () => DangChonMon("Hạt Giống Củ Cải Trắng"));
            yield return Noi(L.T("Tốt lắm! Hạt đã được chọn. Teen đóng ba lô giúp nha, giờ quay lại ô đất gieo hạt nào."));
            if (InventoryManager.Instance != null) InventoryManager.Instance.CloseInventory();
            yield return ChamO(L.T("Chạm lại vào ô đất."));
            yield return ChoUI(() => NutFarm(f => f.btnPlant), L.T("Bấm nút Gieo Hạt!"),
                () => tState == FarmPlot.PlotState.Planted);
        }
        // Fallback when the player never planted, for example after skipping a step: plants a
        // radish for them.
        if (tState != FarmPlot.PlotState.Planted)
        {
            tState = FarmPlot.PlotState.Planted;
            tStage = 0;
            tTuoi = false;
            tHat = "Hạt Giống Củ Cải Trắng";
            VeOTap();
            FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Gieo, tHat);
            yield return Noi(L.T("Teen gieo giúp bạn một hạt củ cải nè. Bình thường bạn chọn hạt trong ba lô rồi bấm Gieo Hạt."));
            yield return ChamO(L.T("Chạm vào ô đất."));
        }

        // Reopens the plot's panel if it was closed in between.
        if (FarmUIManager.Instance == null || FarmUIManager.Instance.DangChon != oTap)
            yield return ChamO(L.T("Chạm vào ô đất."));
        // Done when either flag shows watering: LonSau may already have grown the crop and cleared
        // tTuoi, so a higher stage counts too.
        int stageTruoc = tStage;
        yield return ChoUI(() => NutFarm(f => f.btnWater), L.T("Đất khô thì cây không lớn. Bấm Tưới Nước!"),
            () => tTuoi || tStage > stageTruoc);
        // 1.5 s is longer than LonSau's 1.2 s delay, so the growth is visible before the next
        // line.
        yield return new WaitForSeconds(1.5f);
        yield return Noi(L.T("Cây lớn thêm một chút rồi! Mỗi lần lớn, đất lại khô — ngoài game thật bạn phải quay lại tưới tiếp."));

        if (FarmUIManager.Instance == null || FarmUIManager.Instance.DangChon != oTap)
            yield return ChamO(L.T("Chạm vào ô đất."));
        stageTruoc = tStage;
        // The fertilizer step is skipped when the crop is already at its last stage.
        if (tStage < MaxStage())
            yield return ChoUI(() => NutFarm(f => f.btnFertilize),
                L.T("Bón phân làm cây lớn NGAY một giai đoạn (thật thì tốn 1 Phân Bón hoặc 5 kim cương — ô tập miễn phí). Bấm Bón Phân!"),
                () => tStage > stageTruoc);

        if (FarmUIManager.Instance != null) FarmUIManager.Instance.HideAllPanels();
        phu.DatKieu(HuongDanManPhu.Kieu.PhuKin, null, null, null);
        phu.Noi(L.T("Teen tua nhanh cho cây chín luôn nha…"));
        // Fast-forward: one stage every 0.7 s; from stage 2 with a maximum of 4 that is two steps,
        // about 1.4 s.
        while (tStage < MaxStage())
        {
            yield return new WaitForSeconds(0.7f);
            tStage++;
            // Intermediate stages show as watered; the last one does not.
            tTuoi = tStage < MaxStage();
            VeOTap();
            FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Tuoi, "");
        }
        tTuoi = false;
        VeOTap();

        yield return ChoTheGioi(() => KhungO(oTap), L.T("Củ cải chín rồi! Chạm vào cây để thu hoạch."),
            () =>
            {
                var cp = oTap != null ? oTap.GetComponent<ClickablePlot>() : null;
                if (cp != null) cp.BamTuHuongDan();
            },
            () => daThuCay);
        // Milestone 2 is reported after the harvest, before the practice view is cleared.
        BaoMoc(2);
        yield return new WaitForSeconds(0.8f);
        if (oTap != null) { oTap.TatTap(); oTap = null; }
        yield return Noi(L.F("Thu hoạch xong! Cây vừa rồi là cây tập — ô này là đất CHUNG của cả làng, ai cũng trồng được. Còn {0} {1} là thật, đã vào ba lô của bạn!",
            3, L.T("Củ Cải Trắng")));
    }

    /// <summary>
    /// Virtual state machine Raw → Tilled → Planted → Dead; each action returns without effect when
    /// the current state does not allow it.
    /// </summary>
    private void XuLyLenhTap(FarmInteraction.HanhDong hd, string thamSo)
    {
        if (oTap == null) return;
        int max = MaxStage();
        switch (hd)
        {
            case FarmInteraction.HanhDong.Cuoc:
                if (tState != FarmPlot.PlotState.Raw) return;
                tState = FarmPlot.PlotState.Tilled;
                tTuoi = false;
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Cuoc, "");
                phu.BeVui();
                break;
            case FarmInteraction.HanhDong.Gieo:
                if (tState != FarmPlot.PlotState.Tilled) return;
                // Uses the seed named in the command, falling back to white radish when it is
                // missing or the item has no growth stages.
                tHat = string.IsNullOrEmpty(thamSo) ? "Hạt Giống Củ Cải Trắng" : thamSo;
                var hatGieo = ItemData.FindItem(tHat);
                if (hatGieo == null || hatGieo.growthStages == null) tHat = "Hạt Giống Củ Cải Trắng";
                tState = FarmPlot.PlotState.Planted;
                tStage = 0;
                tTuoi = false;
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Gieo, tHat);
                phu.BeVui();
                break;
            case FarmInteraction.HanhDong.Tuoi:
                // Watering needs a planted, unwatered, unripe crop; growth follows after 1.2 s in
                // LonSau.
                if (tState != FarmPlot.PlotState.Planted || tTuoi || tStage >= max) return;
                tTuoi = true;
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Tuoi, "");
                StartCoroutine(LonSau(1.2f));
                break;
            case FarmInteraction.HanhDong.BonPhan:
                // Fertilizer grows one stage at once and clears the watered flag.
                if (tState != FarmPlot.PlotState.Planted || tStage >= max) return;
                tStage++;
                tTuoi = false;
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.BonPhan, "");
                break;
            // Clearing works from any state and returns the plot to bare soil.
            case FarmInteraction.HanhDong.Pha:
                tState = FarmPlot.PlotState.Raw;
                tStage = 0;
                tTuoi = false;
                tHat = "";
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Pha, "");
                break;
            // Harvest only at the last stage; it sets daThuCay, which ends the harvest wait.
            case FarmInteraction.HanhDong.Thu:
                if (tState != FarmPlot.PlotState.Planted || tStage < max) return;
                tState = FarmPlot.PlotState.Dead;
                tTuoi = false;
                daThuCay = true;
                var cay = ItemData.FindItem(tHat);
                FarmInteraction.ChoiHieuUng(oTap, ODatMang.LoaiHieuUng.Thu,
                    cay != null && cay.harvestItem != null ? cay.harvestItem.itemName : "Củ Cải Trắng");
                if (FarmUIManager.Instance != null) FarmUIManager.Instance.HideAllPanels();
                break;
        }
        // Redraws after every accepted action; rejected ones returned earlier without redrawing.
        VeOTap();
    }

    /// <summary>Tưới xong thì cây tập lớn thêm một giai đoạn sau ít giây.</summary>
    private IEnumerator LonSau(float giay)
    {
        yield return new WaitForSeconds(giay);
        // Growth is cancelled if, during the wait, the plot was cleared, the state changed, or
        // fertilizer reset tTuoi, so one stage is never added twice.
        if (oTap == null || tState != FarmPlot.PlotState.Planted || !tTuoi) yield break;
        tStage = Mathf.Min(tStage + 1, MaxStage());
        tTuoi = false;
        VeOTap();
    }

    private void VeOTap()
    {
        if (oTap == null) return;
        string ten = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : "";
        // The owner label shows the player's name only while a crop is planted.
        oTap.BatTap(tState, tTuoi, tStage, tHat, tState == FarmPlot.PlotState.Planted ? ten : "");
    }

    private int MaxStage()
    {
        // Final stage index = number of growth sprites minus 1; five sprites give stages 0–4, so
        // the maximum is 4. Without data it is 3.
        var hat = ItemData.FindItem(string.IsNullOrEmpty(tHat) ? "Hạt Giống Củ Cải Trắng" : tHat);
        if (hat == null || hat.growthStages == null || hat.growthStages.Length == 0) return 3;
        return hat.growthStages.Length - 1;
    }

    /// <summary>Ô đất chung gần người chơi nhất, ưu tiên ô còn hoang.</summary>
    private FarmPlot TimOTap()
    {
        var me = PlayerStats.Instance;
        if (me == null) return null;
        Vector2 viTri = me.transform.position;
        FarmPlot tot = null;
        float gan = float.MaxValue;
        foreach (var f in FarmPlot.AllPlots)
        {
            if (f == null || !f.isActiveAndEnabled) continue;
            if (f.gameObject.scene != me.gameObject.scene || !f.LaDatChung) continue;
            // Plots whose state is the enum's default value are passed over.
            if (f.currentState.Value == default(FarmPlot.PlotState)) continue;
            // Both components are required because the lesson opens the panel through
            // ClickablePlot and receives actions through FarmInteraction.
            if (f.GetComponent<ClickablePlot>() == null || f.GetComponent<FarmInteraction>() == null) continue;
            // Non-raw plots get a 6-unit penalty: a raw plot 8 units away (score 8) beats a tilled
            // plot 3 units away (score 9).
            float kc = Vector2.Distance(viTri, f.transform.position)
                       + (f.currentState.Value == FarmPlot.PlotState.Raw ? 0f : 6f);
            if (kc < gan)
            {
                gan = kc;
                tot = f;
            }
        }
        return tot;
    }

    private IEnumerator ChamO(string loi)
    {
        // Captures the plot once, so the highlight and the touch target stay on it even if oTap
        // changes.
        var o = oTap;
        yield return ChoTheGioi(() => KhungO(o), loi,
            () =>
            {
                var cp = o != null ? o.GetComponent<ClickablePlot>() : null;
                if (cp != null) cp.BamTuHuongDan();
            },
            () => FarmUIManager.Instance != null && FarmUIManager.Instance.DangChon == o);
    }

    private static Bounds? KhungO(FarmPlot o)
    {
        if (o == null) return null;
        // Without a soil renderer a 1-unit box at the plot is used; a visible crop widens the
        // bounds.
        Bounds k = o.soilRenderer != null ? o.soilRenderer.bounds : new Bounds(o.transform.position, Vector3.one);
        if (o.cropRenderer != null && o.cropRenderer.enabled) k.Encapsulate(o.cropRenderer.bounds);
        return k;
    }

    private static RectTransform NutFarm(Func<FarmUIManager, Button> lay)
    {
        var ui = FarmUIManager.Instance;
        var nut = ui != null ? lay(ui) : null;
        // An inactive button counts as not found, so ChoUI's 3 s missing-target skip applies.
        if (nut == null || !nut.gameObject.activeInHierarchy) return null;
        return (RectTransform)nut.transform;
    }

    /// <summary>Cuộn thanh nút / danh sách chứa nút để nút hiện trong khung nhìn.</summary>
    private static RectTransform HienTrongThanh(RectTransform rt)
    {
        if (rt == null) return null;
        var thanh = rt.GetComponentInParent<ThanhNutCuonVong>();
        // A looping button bar is scrolled to the button first if it is not fully visible.
        if (thanh != null && !thanh.NutNamTron(rt)) thanh.LuotToiNut(rt);

        var cuon = rt.GetComponentInParent<ScrollRect>();
        if (cuon != null && cuon.vertical && cuon.content != null && rt != cuon.content)
        {
            (cuon.viewport != null ? cuon.viewport : (RectTransform)cuon.transform).GetWorldCorners(gocKhung);
            rt.GetWorldCorners(gocMuc);
            float lech = 0f;
            if (gocMuc[1].y > gocKhung[1].y) lech = gocMuc[1].y - gocKhung[1].y;
            else if (gocMuc[0].y < gocKhung[0].y) lech = gocMuc[0].y - gocKhung[0].y;
            // Divides by the content's world scale to turn the world offset into a local shift; a
            // near-zero scale falls back to 1.
            float tiLe = Mathf.Abs(cuon.content.lossyScale.y) > 1e-5f ? cuon.content.lossyScale.y : 1f;
            // Ignores offsets of 1 unit or less; the velocity is zeroed so scroll inertia does not
            // undo the jump.
            if (Mathf.Abs(lech) > 1f)
            {
                cuon.velocity = Vector2.zero;
                // An item 20 units above the top gives an offset of 20, and the content moves down
                // by 20 / scale, bringing the item's top edge to the viewport's.
                cuon.content.anchoredPosition -= new Vector2(0f, lech / tiLe);
            }
        }
        return rt;
    }
    #endregion Trồng cây

    // =====================================================================
    // BA LÔ THẬT — nông sản thu hoạch xong nằm trong ba lô, ai cũng cần biết.
    // =====================================================================
    #region Ba lô
    private static int SoLuong(string ten)
    {
        // Reads 0 without an inventory manager, which makes ChoCoDo wait until its timeout.
        if (InventoryManager.Instance == null) return 0;
        return InventoryManager.Instance.GetItemCount(ten);
    }

    private static bool BaLoDangMo()
    {
        return InventoryManager.Instance != null && InventoryManager.Instance.inventoryWindow != null
               && InventoryManager.Instance.inventoryWindow.activeInHierarchy;
    }

    private static RectTransform NutBaLo()
    {
        var inv = InventoryManager.Instance;
        if (inv == null || inv.openBackpackBtn == null) return null;
        return (RectTransform)inv.openBackpackBtn.transform;
    }

    private static RectTransform OTrongBaLo(string ten)
    {
        var inv = InventoryManager.Instance;
        if (inv == null || inv.allBackpackSlots == null) return null;
        // Returns the first active slot holding the named item, or null.
        foreach (var o in inv.allBackpackSlots)
        {
            if (o == null || !o.activeInHierarchy) continue;
            var slot = o.GetComponent<InventorySlot>();
            if (slot != null && slot.currentItem != null && slot.currentItem.itemName == ten)
                return (RectTransform)o.transform;
        }
        return null;
    }

    private static bool DangChonMon(string ten)
    {
        var slot = InventoryManager.Instance != null ? InventoryManager.Instance.SelectedSlot : null;
        return slot != null && slot.currentItem != null && slot.currentItem.itemName == ten;
    }
    #endregion Ba lô

    #region Bán hàng
    private IEnumerator PhanBaLoBan()
    {
        // Opens the backpack only if it is closed; after a skip it may still be closed, and the
        // tour below is then left out.
        if (InventoryManager.Instance != null && !BaLoDangMo())
            yield return ChoUI(NutBaLo, L.T("Nông sản thu được nằm trong ba lô. Bấm nút Ba lô để xem!"), BaLoDangMo);
        if (BaLoDangMo())
        {
            var o = OTrongBaLo("Củ Cải Trắng");
            // Outlines the radish slot when one exists; otherwise it shows the plain overlay.
            phu.DatKieu(o != null ? HuongDanManPhu.Kieu.LoTheGioi : HuongDanManPhu.Kieu.PhuKin,
                () => HuongDanManPhu.KhungUI(OTrongBaLo("Củ Cải Trắng")), null, null);
            phu.Noi(L.T("Đây là ba lô: mọi vật phẩm của bạn ở đây. Chạm vào một món để Dùng / Vứt / Tách. Ba lô đầy thì nhặt thêm không được đâu nhé!"), L.T("Tiếp"));
            yield return ChoBam();
            InventoryManager.Instance.CloseInventory();
            InventoryManager.Instance.HideActionMenu();
        }

        // Count recorded before the shop, so a sale shows as a drop from it.
        int conCuCai = SoLuong("Củ Cải Trắng");
        var npc = GanNhat<NPCShopInteraction>();
        // Without a shop keeper or shop UI, the step ends with a single line.
        if (npc == null || ShopUIManager.Instance == null)
        {
            yield return Noi(L.T("Muốn đổi nông sản ra xu thì mang tới người bán hàng trong làng nhé."));
            yield break;
        }
        if (conCuCai <= 0)
            yield return Noi(L.F("Muốn đổi nông sản ra xu thì tới gặp {0}. Teen chỉ chỗ cho nè.", npc.npcName));

        yield return ChoDi(() => npc.transform.position, L.F("Mang củ cải đi bán cho {0} nào. Đi theo mũi tên nhé!", npc.npcName));
        yield return ChoTheGioi(() => KhungVat(npc.gameObject), L.F("Chạm vào {0} để mở cửa hàng.", npc.npcName),
            () => ShopUIManager.Instance.OpenSellShop(),
            () => ShopUIManager.Instance != null && ShopUIManager.Instance.shopPanel != null
                  && ShopUIManager.Instance.shopPanel.activeSelf);

        // The sale step ends when radishes drop below the recorded count or coins rise above their
        // earlier value, whichever comes first.
        if (conCuCai > 0)
        {
            int xuTruoc = PlayerStats.Instance != null ? PlayerStats.Instance.coins.Value : 0;
            yield return ChoUI(() =>
                {
                    if (ShopUIManager.Instance == null || ShopUIManager.Instance.shopPanel == null) return null;
                    return (RectTransform)ShopUIManager.Instance.shopPanel.transform;
                },
                L.F("Chọn {0} trong danh sách rồi bấm Bán. Giá bán nằm ngay cạnh món đồ.", L.T("Củ Cải Trắng")),
                () => SoLuong("Củ Cải Trắng") < conCuCai
                      || (PlayerStats.Instance != null && PlayerStats.Instance.coins.Value > xuTruoc));
            yield return new WaitForSeconds(0.5f);
            yield return Noi(L.T("Bán được rồi, xu đã vào túi! Nông sản quý thì bán được nhiều xu hơn."));
        }
        else
        {
            yield return Noi(L.T("Đây là cửa hàng bán vật phẩm: chọn món, chọn số lượng rồi bấm Bán."));
        }

        // Closes the sell shop only if the lesson left it open.
        if (ShopUIManager.Instance != null && ShopUIManager.Instance.shopPanel != null
            && ShopUIManager.Instance.shopPanel.activeSelf)
            ShopUIManager.Instance.CloseSellShop();
    }

    /// <summary>
    /// Nearest object of type T in the player's scene by 2D distance; null when none exists or no
    /// player exists.
    /// </summary>
    private static T GanNhat<T>() where T : Component
    {
        var me = PlayerStats.Instance;
        if (me == null) return null;
        T tot = null;
        float gan = float.MaxValue;
        foreach (var g in FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            if (g == null || g.gameObject.scene != me.gameObject.scene) continue;
            float kc = Vector2.Distance(g.transform.position, me.transform.position);
            if (kc < gan)
            {
                gan = kc;
                tot = g;
            }
        }
        return tot;
    }

    private static Bounds? KhungVatNullable(GameObject go)
    {
        if (go == null) return null;
        return KhungVat(go);
    }

    /// <summary>
    /// Bounds merge the first child renderer and the collider, with a 1-unit box as a last resort.
    /// </summary>
    private static Bounds? KhungVat(GameObject go)
    {
        if (go == null) return null;
        var r = go.GetComponentInChildren<Renderer>();
        var col = go.GetComponent<Collider2D>();
        Bounds k;
        if (r != null)
        {
            k = r.bounds;
            if (col != null) k.Encapsulate(col.bounds);
        }
        else if (col != null) k = col.bounds;
        else k = new Bounds(go.transform.position, Vector3.one);
        // Each side is raised to at least 1 unit so the hole stays tappable: a 0.4 × 2 object
        // becomes 1 × 2.
        if (k.size.x < 1f || k.size.y < 1f)
            k.size = new Vector3(Mathf.Max(1f, k.size.x), Mathf.Max(1f, k.size.y), 1f);
        return k;
    }
    #endregion Bán hàng

    // =====================================================================
    // MUA HẠT GIỐNG THẬT bằng xu — hạt giống đổi theo mùa nên dặn thêm.
    // =====================================================================
    #region Mua hàng
    private IEnumerator PhanMuaHat()
    {
        // Without a merchant, its stock component or the merchant UI, the step ends with a single
        // line.
        var npc = GanNhat<NPCMerchantInteraction>();
        var kho = npc != null ? npc.GetComponent<NPCMerchantManager>() : null;
        if (npc == null || kho == null || MerchantUI.Instance == null)
        {
            yield return Noi(L.T("Hạt giống mua ở thương nhân trong làng — tìm người có bong bóng rao \"hạt giống mùa mới\" nhé."));
            yield break;
        }

        var me = PlayerStats.Instance;
        int xuTruoc = me != null ? me.coins.Value : 0;
        // Waits up to 5 s for the coins to rise by at least 300, the gift this line announces; a
        // replay does not wait.
        if (!xemLai)
        {
            // Chờ xu tặng về tới túi (tối đa vài giây).
            float het = Time.unscaledTime + 5f;
            while (Time.unscaledTime < het && me != null && me.coins.Value < xuTruoc + 300) yield return null;
        }

        yield return ChoDi(() => npc.transform.position,
            xemLai ? L.F("Hạt giống bán ở {0}. Đi theo mũi tên nhé!", npc.npcName)
                   : L.F("Teen tặng thêm {0:N0} xu để mua thử nè. Hạt giống bán ở {1} — đi theo mũi tên nhé!", 300, npc.npcName));
        yield return ChoTheGioi(() => KhungVat(npc.gameObject), L.F("Chạm vào {0} để xem hàng.", npc.npcName),
            () => MerchantUI.Instance.OpenShop(kho),
            () => MerchantUI.Instance != null && MerchantUI.Instance.shopPanel != null
                  && MerchantUI.Instance.shopPanel.activeSelf);

        me = PlayerStats.Instance;
        int xu = me != null ? me.coins.Value : 0;
        int kc = me != null ? me.diamonds.Value : 0;
        // 0 means nothing buyable was found, and then the purchase step is skipped.
        int giaRe = GiaReNhat(kho);
        bool muaDuoc = false;
        // The purchase step runs only when the player can afford the cheapest item.
        if (giaRe > 0 && xu >= giaRe)
        {
            bool daBam = false;
            float bamLuc = 0f;
            // Records only the first buy-button press after subscribing.
            Action nghe = () =>
            {
                if (daBam) return;
                daBam = true;
                bamLuc = Time.unscaledTime;
            };
            // Subscribed for this step only; the finally block detaches the handler from the
            // static event when the step ends.
            MerchantUI.KhiBamMua += nghe;
            try
            {
                yield return ChoUI(() =>
                    {
                        if (MerchantUI.Instance == null || MerchantUI.Instance.shopPanel == null) return null;
                        return (RectTransform)MerchantUI.Instance.shopPanel.transform;
                    },
                    L.T("Hàng đổi theo mùa. Chọn một túi hạt giống (hoặc món bất kỳ) vừa túi tiền rồi bấm Mua."),
                    () =>
                    {
                        var cur = PlayerStats.Instance;
                        // A real purchase shows as coins or diamonds below their values when the
                        // shop opened.
                        if (cur != null && (cur.coins.Value < xu || cur.diamonds.Value < kc))
                        {
                            muaDuoc = true;
                            return true;
                        }
                        // If the buy button was pressed but no balance dropped within 2 s, the
                        // step ends without counting a purchase.
                        return daBam && Time.unscaledTime - bamLuc > 2f;
                    });
            }
            finally
            {
                MerchantUI.KhiBamMua -= nghe;
            }
            yield return new WaitForSeconds(0.4f);
        }

        if (muaDuoc)
            yield return Noi(L.T("Tuyệt! Mỗi mùa cây trồng khác nhau, nhớ ghé thương nhân xem hạt giống mới nhé."));
        else
            yield return Noi(L.T("Hôm nay hàng hơi đắt so với túi tiền của bạn — không sao! Bán nông sản lấy thêm xu rồi quay lại mua nhé. Mỗi mùa thương nhân bán hạt giống khác nhau."));
        if (MerchantUI.Instance != null) MerchantUI.Instance.CloseShop();
    }

    /// <summary>
    /// Lowest positive price over the normal stock and the mystery items still in stock; prices 50,
    /// 0 and 30 give 30. 0 means nothing was found.
    /// </summary>
    private static int GiaReNhat(NPCMerchantManager kho)
    {
        int re = 0;
        if (kho == null) return 0;
        foreach (var s in kho.normalShop)
        {
            if (s.price > 0 && (re == 0 || s.price < re)) re = s.price;
        }
        foreach (var s in kho.mysteryShop)
        {
            if (s.price > 0 && s.currentStock > 0 && (re == 0 || s.price < re)) re = s.price;
        }
        return re;
    }
    #endregion Mua hàng

    // =====================================================================
    // RỪNG THẬT — cổng, vùng đặt bẫy, bẫy TẬP, Oẳn Tù Tì.
    // =====================================================================
    #region Rừng
    private IEnumerator PhanRung()
    {
        var me = PlayerStats.Instance;
        if (me == null) yield break;
        yield return Noi(L.T("Giờ tới vật nuôi! Con vật không mua được ngay đâu — phải đặt BẪY trong Khu Vực Rừng để bắt. Mình cùng sang rừng xem nhé!"));

        // The player is led through a portal only when not already in the forest.
        if (!LaScene(me, "KhuVucRung"))
        {
            var cong = TimCong(me.gameObject.scene, "KhuVucRung");
            if (cong == null)
            {
                yield return Noi(L.T("Teen không tìm thấy cổng sang rừng ở đây — nhớ là bẫy chỉ đặt được trong Khu Vực Rừng nhé."));
            }
            else
            {
                bool toi = false;
                yield return QuaMap(cong, "KhuVucRung", L.T("Đi theo mũi tên rồi BƯỚC VÀO cổng để sang Khu Vực Rừng."), k => toi = k);
                // A failed crossing has already ended or paused the lesson inside QuaMap.
                if (!toi) yield break;
            }
        }

        me = PlayerStats.Instance;
        if (me == null) yield break;
        // Default trap spot 1.2 units right of the player, used when no trap area is reachable.
        Vector3 choBay = me.transform.position + new Vector3(1.2f, 0f, 0f);
        if (LaScene(me, "KhuVucRung"))
        {
            var vung = VungDatBay(me.gameObject.scene);
            if (vung != null)
            {
                Vector3 diem = DiemTrongVung(vung, me.transform.position);
                // The player is led to the trap area only when it is within teleport range.
                if (Vector2.Distance(diem, me.transform.position) <= KC_DI_TOI_DA)
                {
                    yield return ChoDi(() => diem, L.T("Đây là Khu Vực Rừng! Đi theo mũi tên tới VÙNG ĐẶT BẪY."));
                    choBay = PlayerStats.Instance != null
                        ? PlayerStats.Instance.transform.position + new Vector3(1.2f, 0f, 0f)
                        : diem;
                }
            }
            yield return Noi(L.T("Bẫy thật CHỈ đặt được trong vùng này. Cách đặt: mua Bẫy Bắt Thú, đứng trong vùng, mở ba lô chạm vào bẫy rồi bấm Dùng.\nKhoảng 1 ngày game bẫy mới sập — sập rồi mà bỏ quá 1 ngày thì thú xổng mất đấy!"));
        }

        // The practice trap is created whether or not the player is in the forest.
        bay = TaoBayTap(choBay);
        phu.DatKieu(HuongDanManPhu.Kieu.LoTheGioi, () =>
        {
            var k = KhungVatNullable(bay);
            if (!k.HasValue) return null;
            return HuongDanManPhu.KhungTheGioi(k.Value);
        }, null, null);
        phu.Noi(L.T("Teen đặt thử một cái bẫy TẬP ở đây — bẫy tập sập ngay thôi…"));
        yield return new WaitForSeconds(3f);
        // Shakes only while the trap exists; RungBay stops on its own after it is destroyed.
        if (bay != null) StartCoroutine(RungBay(bay));
        GameAudioManager.PlayAt("sparkle", choBay, bay, 8f);

        bool daCham = false;
        // Any tap on the trap ends this step.
        yield return ChoTheGioi(() => KhungVatNullable(bay), L.T("Bẫy sập rồi, có con gì bên trong! Chạm vào bẫy."),
            () => daCham = true, () => daCham);

        int luaChon = -1;
        yield return Hoi(L.T("Muốn bắt phải thắng Oẳn Tù Tì với con thú. Chọn đi:"),
            new[] { L.T("Kéo"), L.T("Búa"), L.T("Bao") }, k => luaChon = k);
        var tenTay = new[] { L.T("Kéo"), L.T("Búa"), L.T("Bao") };
        // Clamp keeps a skipped or invalid answer in range. With Kéo = 0, Búa = 1, Bao = 2, (x +
        // 2) % 3 maps 0→2, 1→0 and 2→1, so the player always wins.
        int tayNguoi = Mathf.Clamp(luaChon, 0, 2);
        int tayThu = (tayNguoi + 2) % 3;   // luôn là tay thua
        if (bay != null) Destroy(bay);
        yield return Noi(L.F("Bạn ra {0}, con thú ra {1} — bạn THẮNG! Bắt được 1 {2} (Tập).\nThua thật thì con thú chạy mất, có khi còn bị nó cắn đấy!",
            tenTay[tayNguoi], tenTay[tayThu], L.T("Gà Trắng")));
        // Milestone 5 is reported before the trip back, so a resume starts at the barn.
        BaoMoc(5);

        me = PlayerStats.Instance;
        // When no portal back exists, QuaMap still waits for the player to reach the village on
        // their own.
        if (me != null && !LaScene(me, "SampleScene"))
        {
            var congVe = TimCong(me.gameObject.scene, "SampleScene");
            bool toi = false;
            yield return QuaMap(congVe, "SampleScene",
                congVe != null
                    ? L.T("Giờ mang gà về chuồng trong làng: đi theo mũi tên rồi bước vào cổng về làng.")
                    : L.T("Giờ mang gà về chuồng trong làng — hãy đi về làng nhé, Teen chờ ở chuồng nha!"),
                k => toi = k);
            if (!toi) yield break;
        }
    }

    /// <summary>Hướng dẫn có đang chờ người chơi sang đúng scene này không.</summary>
    public static bool ChoPhepCong(string tenScene)
    {
        // Public check for whether the lesson currently expects a crossing into this scene; the
        // name comparison ignores case.
        return may != null && !string.IsNullOrEmpty(may.choQuaMap)
               && string.Equals(may.choQuaMap, tenScene, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Dẫn người chơi qua cổng sang scene khác; kq(true) khi đã tới nơi.</summary>
    private IEnumerator QuaMap(MapPortal cong, string tenDich, string loi, Action<bool> kq)
    {
        // Setting this keeps Update and DungKhiQuaMap from pausing the lesson when the scene
        // changes.
        choQuaMap = tenDich;
        // The portal's collider centre is preferred as the target point over its transform
        // position.
        var vung = cong != null ? cong.GetComponent<Collider2D>() : null;
        Func<Vector3> tamCong = () =>
        {
            if (vung != null) return vung.bounds.center;
            return cong != null ? cong.transform.position : Vector3.zero;
        };
        if (cong != null && vongSang == null) vongSang = TaoVongSang();
        if (vongSang != null) vongSang.SetActive(cong != null);
        PlayerInput.KhoaDiChuyen = false;
        Func<Vector3?> muiTen = null;
        if (cong != null) muiTen = () => tamCong();
        // Arrow only when a portal exists; otherwise the player just gets the text.
        phu.DatKieu(HuongDanManPhu.Kieu.KhongPhu, null, null, muiTen);
        phu.Noi(loi + "\n" + GoiYDiChuyen());

        float bd = Time.unscaledTime;
        bool coNut = false;
        bool dangChuyen = false;
        while (true)
        {
            var me = PlayerStats.Instance;
            // Losing the player object ends the lesson without a notice.
            if (me == null)
            {
                choQuaMap = null;
                kq(false);
                Dung(false);
                yield break;
            }
            if (LaScene(me, tenDich)) break;

            if (cong != null && vongSang != null && vongSang.activeSelf)
            {
                var tam = tamCong();
                vongSang.transform.position = new Vector3(tam.x, tam.y, 0f);
            }
            // Within 0.3 units of the portal the crossing is treated as underway and the overlay
            // is hidden, so it does not cover the transition.
            if (!dangChuyen && cong != null && cong.KhoangCachToi(me.transform.position) < 0.3f)
                dangChuyen = true;
            if (dangChuyen && phu.gameObject.activeSelf)
                phu.gameObject.SetActive(false);
            if (!coNut && cong != null && !dangChuyen && Time.unscaledTime - bd > 30f)
            {
                phu.Noi(loi + "\n" + GoiYDiChuyen(), L.T("Đưa tôi tới cổng"));
                coNut = true;
            }
            // The teleport help moves the player only within range, then resets both the offer and
            // the 180 s timer.
            if (coNut && !dangChuyen && phu.Chon >= 0)
            {
                var tam = tamCong();
                if (Vector2.Distance(me.transform.position, tam) <= KC_DI_TOI_DA)
                    me.DkDiToiTaiCho(new Vector3(tam.x, tam.y, me.transform.position.z));
                coNut = false;
                bd = Time.unscaledTime;
            }
            // After 180 s without a crossing (the timer restarts after each teleport), the lesson
            // pauses.
            if (Time.unscaledTime - bd > 180f)
            {
                choQuaMap = null;
                kq(false);
                Dung(false, L.T("Hướng dẫn tạm dừng — vào lại game sẽ làm tiếp."));
                yield break;
            }
            yield return null;
        }

        // Gives the new scene 1.5 s to settle before the lesson continues.
        yield return new WaitForSeconds(1.5f);
        var moi = PlayerStats.Instance;
        if (moi == null)
        {
            choQuaMap = null;
            kq(false);
            Dung(false);
            yield break;
        }
        // Rebinding the lesson to the new scene before clearing choQuaMap keeps Update from seeing
        // the arrival as leaving.
        sceneLucChay = moi.gameObject.scene;
        choQuaMap = null;
        if (vongSang != null) vongSang.SetActive(false);
        phu.gameObject.SetActive(true);
        PlayerInput.KhoaDiChuyen = true;
        kq(true);
    }

    private static bool LaScene(PlayerStats me, string ten)
    {
        // Scene names are compared without case.
        return me != null && string.Equals(me.gameObject.scene.name, ten, StringComparison.OrdinalIgnoreCase);
    }

    private static MapPortal TimCong(Scene sc, string dich)
    {
        var me = PlayerStats.Instance;
        MapPortal tot = null;
        float gan = float.MaxValue;
        foreach (var c in FindObjectsByType<MapPortal>(FindObjectsSortMode.None))
        {
            if (c == null || c.gameObject.scene != sc) continue;
            if (!string.Equals(c.targetSceneName, dich, StringComparison.OrdinalIgnoreCase)) continue;
            // The nearest matching portal in the given scene wins; without a player every distance
            // is 0, so the first match is kept.
            float kc = me != null ? c.KhoangCachToi(me.transform.position) : 0f;
            if (kc < gan)
            {
                gan = kc;
                tot = c;
            }
        }
        return tot;
    }

    private static BoxCollider2D VungDatBay(Scene sc)
    {
        var me = PlayerStats.Instance;
        BoxCollider2D tot = null;
        float gan = float.MaxValue;
        foreach (var s in FindObjectsByType<WildAnimalSpawner>(FindObjectsSortMode.None))
        {
            if (s == null || s.spawnArea == null || s.gameObject.scene != sc) continue;
            // Distance to the nearest point of each spawn area, which is 0 for an area the player
            // is already inside.
            float kc = me != null
                ? Vector2.Distance(s.spawnArea.bounds.ClosestPoint(me.transform.position), me.transform.position)
                : 0f;
            if (kc < gan)
            {
                gan = kc;
                tot = s.spawnArea;
            }
        }
        return tot;
    }

    /// <summary>Điểm trong vùng đặt bẫy gần người chơi, kéo vào phía giữa vùng.</summary>
    private static Vector3 DiemTrongVung(BoxCollider2D vung, Vector3 nguoi)
    {
        var k = vung.bounds;
        // Margin is half an extent, capped at 2. For an area spanning x 0–20 with the player at x
        // −5: clamped to 2, then moved up to 6 toward the centre at 10, giving x 8 when y already
        // matches.
        float leX = Mathf.Min(2f, k.extents.x * 0.5f);
        float leY = Mathf.Min(2f, k.extents.y * 0.5f);
        var diem = new Vector3(Mathf.Clamp(nguoi.x, k.min.x + leX, k.max.x - leX),
                               Mathf.Clamp(nguoi.y, k.min.y + leY, k.max.y - leY), 0f);
        var giua = new Vector3(k.center.x, k.center.y, 0f);
        return Vector3.MoveTowards(diem, giua, 6f);
    }

    private GameObject TaoBayTap(Vector3 p)
    {
        var go = new GameObject("BayTap_HuongDan");
        go.transform.position = new Vector3(p.x, p.y, 0f);
        var me = PlayerStats.Instance;
        // Placed in the player's scene, so it is removed along with that scene if the player
        // leaves.
        if (me != null) SceneManager.MoveGameObjectToScene(go, me.gameObject.scene);
        var sr = go.AddComponent<SpriteRenderer>();
        var mon = ItemData.FindItem("Bẫy Bắt Thú (Thường)");
        sr.sprite = mon != null ? mon.icon : null;
        sr.sortingOrder = 6;
        if (sr.sprite != null)
        {
            // Scales so the sprite's longer side is about 1.1 units; a 2.2-unit-wide icon gets
            // scale 0.5.
            float lon = Mathf.Max(sr.sprite.bounds.size.x, sr.sprite.bounds.size.y);
            float tiLe = lon > 0f ? 1.1f / lon : 1f;
            go.transform.localScale = new Vector3(tiLe, tiLe, 1f);
        }
        return go;
    }

    private static IEnumerator RungBay(GameObject b)
    {
        Vector3 goc = b.transform.position;
        float t = 0f;
        while (b != null)
        {
            t += Time.deltaTime;
            // Shakes 0.06 units for the first 0.4 s of every 1.2 s cycle, resting the other 0.8 s.
            float lech = Mathf.Repeat(t, 1.2f) < 0.4f ? Mathf.Sin(t * 60f) * 0.06f : 0f;
            b.transform.position = goc + new Vector3(lech, 0f, 0f);
            yield return null;
        }
    }
    #endregion Rừng

    // =====================================================================
    // CHUỒNG TRẠI THẬT — gà tập, máng ăn, nhặt trứng.
    // =====================================================================
    #region Chuồng trại
    private IEnumerator PhanChuong()
    {
        var me = PlayerStats.Instance;
        if (me == null) yield break;
        Scene sc = me.gameObject.scene;
        var chuong = TimChuong(sc);
        var prefab = PrefabGa();
        // Without a chicken prefab or a barn area, the step is only described in text and
        // milestone 6 is reported.
        if (prefab == null || chuong == null)
        {
            yield return Noi(L.T("Bắt được rồi thì mang lồng về chuồng trong làng thả vào, ngày nào cũng cho ăn và vuốt ve nhé."));
            BaoMoc(6);
            yield break;
        }

        // Targets the barn area's centre with z set to 0.
        Vector3 giua = chuong.bounds.center;
        giua.z = 0f;
        yield return ChoDi(() => giua, L.T("Mang gà vào giữa CHUỒNG của làng — đi theo mũi tên."), 2f);
        yield return Noi(L.T("Ngoài game thật: mở ba lô, chạm vào lồng con vật rồi bấm Dùng là thả vào chuồng. Lần này Teen thả giúp nè!"), L.T("Thả gà!"));
        // Spawned 1 unit right of the centre; if creation fails the step ends with milestone 6.
        ga = HuongDanGaTap.Tao(prefab, giua + new Vector3(1f, 0f, 0f), chuong);
        if (ga == null)
        {
            BaoMoc(6);
            yield break;
        }
        ga.LapLanh();

        // Only a trough within 14 units of the barn centre is used; without one the feeding part
        // is skipped.
        var mang = MangGanNhat(sc, giua);
        if (mang != null)
        {
            bool daAn = false;
            yield return ChoTheGioi(() => KhungVat(mang.gameObject),
                L.T("Gà cần ăn mỗi ngày. Chạm vào MÁNG ĂN để đổ thức ăn (thật thì cần Thức ăn gia súc trong ba lô)."),
                () =>
                {
                    if (ga != null) ga.GoiToi(mang.transform.position + new Vector3(0f, -0.5f, 0f));
                    daAn = true;
                },
                () => daAn);
            phu.DatKieu(HuongDanManPhu.Kieu.PhuKin, null, null, null);
            phu.Noi(L.T("Gà đang chạy tới máng…"));
            // Waits up to 8 s for the chicken to reach the trough.
            float het = Time.unscaledTime + 8f;
            while (ga != null && !ga.DaToiNoi && Time.unscaledTime < het) yield return null;
        }
        if (ga != null) ga.LapLanh();
        yield return Noi(L.T("Gà ăn no rồi, lấp lánh luôn!"));

        bool daVuot = false;
        yield return ChoTheGioi(() => ga != null ? ga.KhungBam() : (Bounds?)null,
            L.T("Vuốt ve mỗi ngày gà mới vui. Chạm vào con gà!"),
            () =>
            {
                if (ga != null) ga.TraiTim();
                daVuot = true;
            },
            () => daVuot);
        yield return new WaitForSeconds(0.8f);

        var trung = ItemData.FindItem("Trứng gà vàng");
        yield return Noi(L.T("Được ăn và vuốt ve đủ, hôm sau gà đẻ trứng ngon (bỏ đói thì dễ ra đồ cùi). Teen tua nhanh qua một ngày nha!"));
        // Shows the egg icon over the chicken; with no such item, null is passed.
        if (ga != null) ga.HienSanPham(trung != null ? trung.icon : null);

        bool daNhat = false;
        yield return ChoTheGioi(() => ga != null ? ga.KhungBam() : (Bounds?)null,
            L.T("Gà đẻ trứng rồi! Chạm vào gà để nhặt."),
            () =>
            {
                daNhat = true;
                if (ga == null) return;
                ga.HienSanPham(null);
                GameAudioManager.PlayAt("harvest", ga.transform.position, ga.gameObject, 8f);
                if (VisualEffectManager.Instance != null)
                    VisualEffectManager.Instance.PlayHarvestEffect(ga.transform.position, "Trứng gà vàng");
            },
            () => daNhat);
        // Milestone 6 is reported right after the egg pickup, before the closing line.
        BaoMoc(6);
        yield return Noi(L.F("Quả {0} là thật, đã vào ba lô! Con gà tập thì về rừng rồi — muốn nuôi thật hãy đi đặt bẫy nhé.\nLưu ý: thả thú vào chuồng làng thì người khác thu hoạch hộ sẽ bị tính tội ác.",
            L.T("Trứng gà vàng")));
        if (ga != null)
        {
            ga.LapLanh();
            // Sparkles first, then is destroyed 0.6 s later.
            Destroy(ga.gameObject, 0.6f);
            ga = null;
        }
    }

    private static GameObject PrefabGa()
    {
        var barn = BarnManager.Instance;
        // Falls back to a search that includes inactive objects when the manager's Instance is not
        // set.
        if (barn == null) barn = FindFirstObjectByType<BarnManager>(FindObjectsInactive.Include);
        if (barn == null || barn.animalMappings == null) return null;
        foreach (var m in barn.animalMappings)
        {
            if (m.animalItem != null && m.animalPrefab != null
                && string.Equals(m.animalItem.itemName, "Gà Trắng", StringComparison.OrdinalIgnoreCase))
                return m.animalPrefab;
        }
        // Second pass: any mapping whose item name starts with the first prefix, used only when no
        // exact name matched.
        foreach (var m in barn.animalMappings)
        {
            if (m.animalItem != null && m.animalPrefab != null
                && m.animalItem.itemName.StartsWith("Gà", StringComparison.OrdinalIgnoreCase))
                return m.animalPrefab;
        }
        return null;
    }

    private static BoxCollider2D TimChuong(Scene sc)
    {
        // Only a loaded scene is searched; the barn area is the BoxCollider2D on an object named
        // KhuChuongTrai, inactive ones included.
        if (!sc.IsValid() || !sc.isLoaded) return null;
        foreach (var goc in sc.GetRootGameObjects())
        {
            foreach (var c in goc.GetComponentsInChildren<BoxCollider2D>(true))
            {
                if (c.gameObject.name == "KhuChuongTrai") return c;
            }
        }
        return null;
    }

    private static Trough MangGanNhat(Scene sc, Vector3 p)
    {
        Trough tot = null;
        // Starting at 14 makes that the search radius: troughs farther than 14 units are never
        // chosen.
        float gan = 14f;
        foreach (var m in Trough.AllTroughs)
        {
            if (m == null || m.gameObject.scene != sc) continue;
            float kc = Vector2.Distance(m.transform.position, p);
            if (kc < gan)
            {
                gan = kc;
                tot = m;
            }
        }
        return tot;
    }
    #endregion Chuồng trại

    // =====================================================================
    // GIỚI THIỆU CÁC NÚT trên màn hình
    // =====================================================================
    #region Giao diện
    private IEnumerator PhanGiaoDien()
    {
        yield return Noi(L.T("Cuối cùng, Teen giới thiệu nhanh mấy nút trên màn hình nha."));
        // Walks the rows in table order, skipping buttons that are missing or inactive.
        for (int i = 0; i < NUT_GIOI_THIEU.GetLength(0); i++)
        {
            var rt = TimUI(NUT_GIOI_THIEU[i, 0]);
            if (rt == null || !rt.gameObject.activeInHierarchy) continue;
            // The button is scrolled into view each time its bounds are read.
            phu.DatKieu(HuongDanManPhu.Kieu.LoTheGioi, () => HuongDanManPhu.KhungUI(HienTrongThanh(rt)), null, null);
            phu.Noi(L.T(NUT_GIOI_THIEU[i, 1]), L.T("Tiếp"));
            yield return ChoBam();
        }
    }

    private static GameObject TaoVongSang()
    {
        var go = new GameObject("VongSang_HuongDan");
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = AnhVong();
        sr.color = new Color(1f, 0.85f, 0.3f, 0.85f);
        // Drawn below the practice trap (order 6).
        sr.sortingOrder = 3;
        var me = PlayerStats.Instance;
        // Moved into the player's scene, so it is removed if that scene unloads.
        if (me != null) SceneManager.MoveGameObjectToScene(go, me.gameObject.scene);
        return go;
    }

    /// <summary>Vẽ một vành tròn trắng mờ viền (dùng chung cho mọi vòng sáng).</summary>
    private static Sprite AnhVong()
    {
        // The ring sprite is built once and shared by every ring.
        if (vong != null) return vong;
        var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        var px = new Color32[96 * 96];
        // Ring between radius 34.56 and 46.08 px on a 96 px texture.
        float trong = 96 * 0.36f;
        float ngoai = 96 * 0.48f;
        for (int y = 0; y < 96; y++)
        {
            for (int x = 0; x < 96; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(48f, 48f));
                // Alpha fades over 3 px at each edge: a pixel at distance 36 gets min(1.44, 10.08)
                // / 3 = 0.48, about 122; at 40 it clamps to fully opaque.
                float a = Mathf.Clamp01(Mathf.Min(d - trong, ngoai - d) / 3f);
                px[y * 96 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        // 96 pixels per unit makes the sprite 1 unit wide; Update's 1.6 scale sets its size in the
        // world.
        vong = Sprite.Create(tex, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f), 96f);
        return vong;
    }

    /// <summary>Gắn nút "Xem lại hướng dẫn tân thủ" dưới Sách hướng dẫn (thử lại mỗi vài giây).</summary>
    private void GanNutXemLai()
    {
        // Stops once the button exists; until then it retries every 3 s while a player exists.
        if (nutXemLai != null || Time.unscaledTime < hanGanNut || PlayerStats.Instance == null) return;
        hanGanNut = Time.unscaledTime + 3f;
        var sach = TimUI("Panel_Guide");
        if (sach == null) return;

        var nut = TcUi.Nut(sach, "NutXemLaiHuongDan", Vector2.zero, new Vector2(400f, 56f),
            L.T("Xem lại hướng dẫn tân thủ"), -1, TcUi.NAU_NUT, GiaoDienChung.KEM, 22f, () =>
            {
                sach.gameObject.SetActive(false);
                // Closes the guide panel first, then requests the replay.
                XemLai();
            });
        var rt = (RectTransform)nut.transform;
        // Anchored to the panel's bottom centre with a top pivot, so it hangs 4 units below the
        // panel.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -4f);
        var chu = nut.GetComponentInChildren<TMP_Text>(true);
        if (chu != null)
        {
            // Text shrinks between 14 and 22 to fit longer translations inside the 400-wide
            // button.
            chu.enableAutoSizing = true;
            chu.fontSizeMin = 14f;
            chu.fontSizeMax = 22f;
            chu.overflowMode = TextOverflowModes.Overflow;
            chu.margin = new Vector4(14f, 0f, 14f, 0f);
        }
        nutXemLai = nut.gameObject;
    }
    #endregion Giao diện
}
