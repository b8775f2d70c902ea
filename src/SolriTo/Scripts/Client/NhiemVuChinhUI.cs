/*
 * Client side of the main quest UI. It builds world-space floating buttons and a side-bar quest
 * button, turns presses into server commands on the local PlayerStats, and handles the result
 * callbacks that show notices. Each networked action sets its own pending flag and deadline before
 * sending, so repeated presses send nothing. Callbacks clear the flag, and for several actions a
 * per-frame update method also clears it once the deadline passes. Players, dogs and butterflies
 * in a scene are found through cached lists refreshed on timers, and the dig-quest markers are
 * rebuilt only when a key string built from the progress data changes.
 */
using System.Collections.Generic;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>
    /// Creates the greet button once, plus its world-space canvas if missing, and later calls
    /// return early because nutChao is set. The click handler dispatches on maNutChao. The
    /// signature, person, dog and butterfly codes go to their own actions. The helper code hands
    /// over the sickle only when TD.monCam &gt; 0; otherwise it falls through to the last branch
    /// and opens the helper dialogue like any other non-null code.
    /// </summary>
    void DamBaoNutChao()
    {
        if (nutChao != null) return;
        if (canvasNoi == null)
        {
            var cv = new GameObject("CanvasNutNhiemVu", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            cv.transform.SetParent(transform, false);
            canvasNoi = cv.GetComponent<Canvas>();
            canvasNoi.renderMode = RenderMode.WorldSpace;
            canvasNoi.sortingOrder = THU_TU_NUT_NOI;
            var r = (RectTransform)cv.transform;
            r.sizeDelta = new Vector2(CO_NUT_CHAO.x, CO_NUT_CHAO.y);
            r.pivot = new Vector2(0.5f, 1f);
            // Scale 0.011 turns canvas pixels into world units, so a 100 px wide button spans 1.1
            // world units. The top-centre pivot makes the canvas hang down from its position.
            r.localScale = Vector3.one * 0.011f;
        }
        var btn = GiaoDienChung.NutVang(canvasNoi.transform, "NutChaoHoi", L.T("Chào hỏi"), Vector2.zero, CO_NUT_CHAO, 26f, out chuNutChao);
        btn.onClick.AddListener(() =>
        {
            if (maNutChao == MA_KY) { XinKy(); return; }
            if (maNutChao == MA_NGUOI)
            {
                // The target person is copied at click time so the dialogue keeps it even if
                // nguoiNut changes afterwards.
                nguoiTrao = nguoiNut;
                if (nguoiTrao != null) MoHoiThoai(MA_NGUOI);
            }
            else if (maNutChao == MA_CHO) { ChoAn(); }
            else if (maNutChao == MA_BUOM) { VotBuom(); }
            else if (maNutChao == MA_GIUP_VIEC && TD != null && TD.monCam > 0) { DuaLiem(); }
            else if (maNutChao != null) MoHoiThoai(maNutChao);
        });
        nutChao = (RectTransform)btn.transform;
        // Centres the button inside the canvas so that positioning the canvas positions the
        // button.
        nutChao.anchorMin = nutChao.anchorMax = new Vector2(0.5f, 0.5f);
        nutChao.pivot = new Vector2(0.5f, 0.5f);
        nutChao.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Needs a target with a NetworkObject, because the command sends that reference. It marks a
    /// signature request as pending with a 5 s deadline and then sends CmdNvXinKy. It does not
    /// itself check whether a request is already pending.
    /// </summary>
    void XinKy()
    {
        if (nguoiKy == null || PlayerStats.Instance == null) return;
        var noId = nguoiKy.GetComponent<NetworkObject>();
        if (noId == null) return;
        choKy = true;
        henChoKy = Time.unscaledTime + 5f;
        PlayerStats.Instance.CmdNvXinKy(noId);
    }

    /// <summary>Hỏi bạn: ký hay từ chối. Hết thời gian hoặc đóng hộp thoại thì bảng tự đóng.</summary>
    void MoMoiKy(string nguoiXin, NetworkObject doiTuong)
    {
        // Closing any earlier panel first keeps at most one invite panel on screen.
        DongMoiKy();
        var cauHinh = NhiemVuChinhConfig.Lay();
        var bang = GiaoDienChung.DungBang(transform, "BangMoiKy", L.T("Xin Chữ Ký"), new Vector2(980, 620), 3200, DongMoiKy, out bangMoiKy);
        // Placeholders: {0} is the requester's name, {1} the item name, and {2}/{3} the low and
        // high coin amounts from the config, formatted with thousands separators.
        var loi = GiaoDienChung.Chu(GiaoDienChung.Khung(bang, "Loi", new Vector2(0, 60), new Vector2(880, 330)), "Chu", L.F("<b>{0}</b> xin chữ ký của bạn vào {1}.\n\nAi ký đơn phải GÓP XU làm cầu: mất ngẫu nhiên từ {2} tới {3} xu (không quá số xu bạn đang có). Ký tên không được gì cả, chỉ là giúp người ta thôi.\n\nBạn có ký không?", nguoiXin, L.T("Lá Đơn Làm Lại Cầu Gỗ"), NhiemVu18DuLieu.MucThap(cauHinh).ToString("N0"), NhiemVu18DuLieu.MucCao(cauHinh).ToString("N0")), new Vector2(0, 0), new Vector2(840, 300), 27f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        loi.enableAutoSizing = true; loi.fontSizeMin = 18f; loi.fontSizeMax = 27f;
        // Each answer sends CmdNvTraLoiKy with true or false, then closes the panel. With no local
        // PlayerStats nothing is sent, but the panel still closes.
        GiaoDienChung.NutVang(bang, "TuChoi", L.T("Từ chối"), new Vector2(-200, -200), new Vector2(300, 80), 28f, out _).onClick.AddListener(() => { PlayerStats.Instance?.CmdNvTraLoiKy(doiTuong, false); DongMoiKy(); });
        GiaoDienChung.NutVang(bang, "Ky", L.T("Ký tên"), new Vector2(200, -200), new Vector2(300, 80), 28f, out _).onClick.AddListener(() => { PlayerStats.Instance?.CmdNvTraLoiKy(doiTuong, true); DongMoiKy(); });
        // The timeout uses the configured number of seconds and closes the panel without sending
        // any answer.
        StartCoroutine(HetHanMoiKy(bangMoiKy, cauHinh.giayMoiKyNv18));
    }
    System.Collections.IEnumerator HetHanMoiKy(GameObject bang, float giay)
    {
        // Real time is used so the countdown ignores Time.timeScale.
        yield return new WaitForSecondsRealtime(giay);
        // Comparing with the current bangMoiKy stops an older timer from closing a newer panel
        // that was opened after it.
        if (bang != null && bang == bangMoiKy) DongMoiKy();
    }
    void DongMoiKy()
    {
        if (bangMoiKy != null) Destroy(bangMoiKy);
        bangMoiKy = null;
    }

    /// <summary>Người đang có trong scene (quét lại mỗi 1 s).</summary>
    List<PlayerStats> NguoiTrongScene(Scene canh)
    {
        // The scan runs at most once per second. Between scans, callers get the same shared list
        // instance, not a copy.
        if (Time.unscaledTime >= henQuetNguoi)
        {
            henQuetNguoi = Time.unscaledTime + 1f;
            dsNguoi.Clear();
            // Inactive objects are skipped, and only objects in the given scene are kept.
            foreach (var n in FindObjectsByType<PlayerStats>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (n != null && n.gameObject.scene == canh) dsNguoi.Add(n);
        }
        return dsNguoi;
    }

    /// <summary>Chó trong scene (quét lại mỗi 2 s; con đang tắt thì bỏ qua).</summary>
    List<DogAI> ChoTrongScene(Scene canh)
    {
        if (Time.unscaledTime >= henQuetCho)
        {
            // Same caching scheme as the player scan, but with a 2 s interval.
            henQuetCho = Time.unscaledTime + 2f;
            dsCho.Clear();
            foreach (var c in FindObjectsByType<DogAI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (c != null && c.gameObject.scene == canh) dsCho.Add(c);
        }
        return dsCho;
    }

    void ChoAn()
    {
        // The pending flag blocks a second feed command until a result arrives.
        if (choChoAn || choNut == null || PlayerStats.Instance == null) return;
        var net = choNut.GetComponent<NetworkObject>();
        if (net == null) return;
        choChoAn = true;
        henChoChoAn = Time.unscaledTime + 5f;
        PlayerStats.Instance.CmdNvChoAn(net);
    }

    /// <summary>
    /// tra is true when the dog dropped the keys; lan is the feed count shown on a miss.
    /// </summary>
    void KhiCoKetQuaChoAn(bool tra, int lan)
    {
        choChoAn = false;
        GameNotice.Show(tra
            ? L.F("Con chó gặm xong, nhả ra {0}! Mang về trả {1}.", L.T("Chùm Chìa Khoá"), L.T("Người Quản Lý Nhân Công"))
            : L.F("Con chó gặm xương ngon lành, vẫy đuôi... mà chẳng nhả ra gì. Về xin khúc xương khác nhé! (đã cho ăn {0} lần)", lan),
            tra ? GameNotice.Kind.Good : GameNotice.Kind.Info);
    }

    /// <summary>Bươm bướm trong scene (quét lại mỗi 2 s). Quá hạn chờ kết quả vợt thì nhận lại nút.</summary>
    List<ButterflyAI> BuomTrongScene(Scene canh)
    {
        if (Time.unscaledTime >= henQuetBuom)
        {
            henQuetBuom = Time.unscaledTime + 2f;
            dsBuom.Clear();
            foreach (var b in FindObjectsByType<ButterflyAI>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (b != null && b.gameObject.scene == canh) dsBuom.Add(b);
        }
        // The pending-swing flag is released here once its 5 s deadline passes, so the butterfly
        // button works again even if no result ever arrived.
        if (choVot && Time.unscaledTime >= henChoVot) choVot = false;
        return dsBuom;
    }

    /// <summary>Vợt con bên cạnh bạn. Quá 5 s chưa xong thì tạm nhận lại nút (mạng chậm không chồng lần).</summary>
    void VotBuom()
    {
        if (choVot || buomNut == null || PlayerStats.Instance == null) return;
        choVot = true;
        henChoVot = Time.unscaledTime + 5f;
        // The swung-at butterfly is remembered because buomNut can change before the result comes
        // back.
        buomDangVot = buomNut;
        // Only the species from LoaiCua is sent, not the object itself.
        PlayerStats.Instance.CmdNvVotBuom(NhiemVu6DuLieu.LoaiCua(buomNut));
    }

    /// <summary>
    /// kq 1 means caught: the butterfly is hidden and the remaining count, or completion of all 3,
    /// is shown. kq 2 means this species was already caught. Any other value means the wrong
    /// species, so the butterfly flies off for a while.
    /// </summary>
    void KhiCoKetQuaVotBuom(int kq, int conLai)
    {
        choVot = false;
        var b = buomDangVot; buomDangVot = null;
        if (kq == 1)
        {
            if (b != null) b.gameObject.SetActive(false);
            GameNotice.Show(conLai > 0 ? L.F("Vợt trúng rồi! Còn {0} con nữa.", conLai) : L.F("Đủ cả {0} con rồi! Mang về cho {1}.", 3, L.T("Cô Hoa Mùa Xuân")), GameNotice.Kind.Good);
        }
        else if (kq == 2) GameNotice.Show(L.T("Loài này cháu vợt được rồi, tìm những loài còn lại đi!"), GameNotice.Kind.Info);
        else
        {
            if (b != null) StartCoroutine(BuomBayMat(b, NhiemVuChinhConfig.Lay().giayBuomBayMat));
            GameNotice.Show(L.T("Vợt nhầm con rồi, nó bay mất tiêu! Xem lại lời Cô Hoa tả trong bảng Nhiệm Vụ."), GameNotice.Kind.Warn);
        }
    }

    /// <summary>Con vợt sai tạm biến khỏi scene một lúc, rồi xuất hiện lại bình thường và được vợt lại.</summary>
    System.Collections.IEnumerator BuomBayMat(ButterflyAI b, float giay)
    {
        b.gameObject.SetActive(false);
        // Zeroing the scan timer forces the next BuomTrongScene call to rescan, so the hidden
        // butterfly drops out of the list. After re-enabling, it is rescanned again so it returns.
        // This wait uses scaled time, unlike the other timers here.
        henQuetBuom = 0f;
        yield return new WaitForSeconds(giay);
        // The null check covers a butterfly destroyed during the wait.
        if (b != null) { b.gameObject.SetActive(true); henQuetBuom = 0f; }
    }

    void CapNhatGiupViec(PlayerStats me)
    {
        var astd = TD;
        // The helper defaults to hidden (An). Quest 5 step 1 makes it wait (Cho) and step 2 makes
        // it follow (DiTheo). Having just finished quest 5 forces follow whatever the quest state.
        var cd = GiupViecDiTheo.CheDo.An;
        if (me != null && astd != null && astd.nv == 5)
        {
            if (astd.buoc == 1) cd = GiupViecDiTheo.CheDo.Cho;
            else if (astd.buoc == 2) cd = GiupViecDiTheo.CheDo.DiTheo;
        }
        if (me != null && vuaXongNv5) cd = GiupViecDiTheo.CheDo.DiTheo;
        // While hidden and never created, nothing is built. Once created, the helper is always
        // given a mode.
        if (cd == GiupViecDiTheo.CheDo.An && giupViec == null) return;
        if (giupViec == null) giupViec = GiupViecDiTheo.Tao(transform);
        giupViec.DatCheDo(cd, astd != null ? astd.monDung : 0);
        // Releases the sickle-hand-over pending flag after its 5 s deadline.
        if (choDuaLiem && Time.unscaledTime >= henDuaLiem) choDuaLiem = false;
    }

    static Viec ViecGiupViec()
    {
        var astd = TD;
        if (astd == null) return Viec.Khong;
        // The just-finished check comes before the quest-number check, so the helper still points
        // to the village head after progress moves past quest 5. Example: nv=5, buoc=2, monCam=0
        // gives Khong.
        if (vuaXongNv5) return Viec.GapTruongLang;
        if (astd.nv != 5) return Viec.Khong;
        if (astd.buoc == 1) return Viec.NhanNhiemVu;
        if (astd.buoc == 2 && astd.monCam > 0) return Viec.VeTraLoi;
        return Viec.Khong;
    }

    void DuaLiem()
    {
        if (choDuaLiem || PlayerStats.Instance == null) return;
        choDuaLiem = true;
        henDuaLiem = Time.unscaledTime + 5f;
        PlayerStats.Instance.CmdNvDuaLiem();
    }

    void KhiCoKetQuaDuaLiem(bool dung)
    {
        choDuaLiem = false;
        // A correct sickle sets vuaXongNv5, resets trang to 0 and opens the helper dialogue. A
        // wrong one makes the helper react and shows a warning.
        if (dung) { vuaXongNv5 = true; trang = 0; MoHoiThoai(MA_GIUP_VIEC); }
        else { if (giupViec != null) giupViec.NoiSai(); GameNotice.Show(L.T("Không phải cây liềm của cô ấy! Quay lại Thợ Rèn chọn cây khác."), GameNotice.Kind.Warn); }
    }

    void VeDau(string ma, Transform npc, Viec v)
    {
        // A marker shows only for these three tasks, when the NPC exists and is not already
        // talking.
        bool hien = v == Viec.NhanNhiemVu || v == Viec.ChaoHoi || v == Viec.VeTraLoi;
        SpriteRenderer dau = DauCua(ma, hien);
        if (dau == null) return;
        dau.enabled = hien && npc != null && !DangNoi(ma, npc);
        if (!dau.enabled) return;
        SpriteRenderer hn = HinhCua(ma, npc);
        Vector3 diem = DinhDau(npc, hn);
        // The return task gets the AnhHoi sprite and the others get AnhCham.
        dau.sprite = v == Viec.VeTraLoi ? AnhHoi() : AnhCham();
        // The marker floats 0.45 above the head point and bobs by ±0.08 at 3 rad/s, so its y
        // offset ranges from 0.37 to 0.53.
        dau.transform.position = diem + new Vector3(0f, 0.45f + Mathf.Sin(Time.time * 3f) * 0.08f, 0f);
        if (hn != null) { dau.sortingLayerID = hn.sortingLayerID; dau.sortingOrder = hn.sortingOrder + THU_TU_NUT_NOI; }
    }

    void CapNhatQueDo(PlayerStats me)
    {
        var td = TD;
        // Dig mode is active only for quest 12, step 1, in the scene named "Land".
        bool lamDo = me != null && td != null && td.nv == 12 && td.buoc == 1 && me.gameObject.scene.name == "Land";
        // The key joins the dig list and, for admins when a jar exists, adds the jar coordinates
        // to one decimal place. Markers are rebuilt only when the key changes. Example: doLs
        // [12,34,5] gives "12,34,5".
        string khoa = lamDo ? string.Join(",", td.doLs) + (goi.laAdmin && td.coHu ? string.Format("|{0:F1},{1:F1}", td.huX, td.huY) : "") : "";
        if (khoa != khoaCoc) { khoaCoc = khoa; VeLaiCoc(lamDo ? td : null, me); }

        // The dig buttons are hidden outside dig mode or while a panel is open.
        if (!(lamDo && !DangMoBang))
        {
            if (canvasQue != null && canvasQue.gameObject.activeSelf) canvasQue.gameObject.SetActive(false);
            return;
        }
        DamBaoNutQue();
        if (!canvasQue.gameObject.activeSelf) canvasQue.gameObject.SetActive(true);
        if (choDo && Time.unscaledTime >= henChoDo) choDo = false;
        chuDo.text = L.F("Dò ({0})", Mathf.Max(0, td.luotDo));
        // Both buttons are disabled while a dig or probe result is pending or when no tries are
        // left.
        nutDo.interactable = nutDao.interactable = !choDo && td.luotDo > 0;
        var cam = Camera.main; if (cam == null) return;
        var tt = HinhCua(MA_TOI, me.transform);
        // The buttons sit 0.05 below the bottom of the player's sprite bounds, or 0.2 below the
        // transform if the player has no sprite.
        Vector3 neoQue = tt != null && tt.sprite != null
            ? new Vector3(tt.bounds.center.x, tt.bounds.min.y - 0.05f, 0f)
            : me.transform.position - new Vector3(0f, 0.2f, 0f);
        canvasQue.transform.position = neoQue;
        if (canvasQue.worldCamera != cam) canvasQue.worldCamera = cam;
        // Sorting at +40 over the player keeps these buttons above the dig markers, which use +30.
        if (tt != null) { canvasQue.sortingLayerID = tt.sortingLayerID; canvasQue.sortingOrder = tt.sortingOrder + 40; }
    }

    void DamBaoNutQue()
    {
        if (canvasQue != null) return;
        var cv = new GameObject("CanvasQueDo", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        cv.transform.SetParent(transform, false);
        canvasQue = cv.GetComponent<Canvas>();
        canvasQue.renderMode = RenderMode.WorldSpace;
        canvasQue.sortingOrder = THU_TU_NUT_NOI;
        var r = (RectTransform)cv.transform;
        // The width fits two buttons plus a 16 px gap. The offsets of ±(width/2 + 8) centre that
        // gap on the canvas.
        r.sizeDelta = new Vector2(CO_NUT_CHAO.x * 2 + 16, CO_NUT_CHAO.y);
        r.pivot = new Vector2(0.5f, 1f);
        r.localScale = Vector3.one * 0.011f;
        nutDo = GiaoDienChung.NutVang(cv.transform, "NutDo", L.T("Dò"), new Vector2(-(CO_NUT_CHAO.x / 2 + 8), 0), CO_NUT_CHAO, 26f, out chuDo);
        nutDo.onClick.AddListener(() =>
        {
            if (choDo || PlayerStats.Instance == null) return;
            // Probe and dig share one pending flag with a 4 s deadline, so neither can be sent
            // while the other waits.
            choDo = true; henChoDo = Time.unscaledTime + 4f;
            PlayerStats.Instance.CmdNvDo();
        });
        nutDao = GiaoDienChung.NutVang(cv.transform, "NutDao", L.T("Đào"), new Vector2(CO_NUT_CHAO.x / 2 + 8, 0), CO_NUT_CHAO, 26f, out _);
        nutDao.onClick.AddListener(() =>
        {
            if (choDo || PlayerStats.Instance == null) return;
            choDo = true; henChoDo = Time.unscaledTime + 4f;
            PlayerStats.Instance.CmdNvDao();
        });
    }

    void VeLaiCoc(NvChinhTienDo td, PlayerStats me)
    {
        foreach (var c in dsCoc) if (c != null) Destroy(c);
        dsCoc.Clear();
        if (td == null) return;
        var tt = me != null ? HinhCua(MA_TOI, me.transform) : null;
        // doLs is read as flat triples of (x*10, y*10, number). Example: [25,-13,7] makes a marker
        // at (2.5,-1.3) labelled "7". Leftover entries that do not make a full triple are ignored.
        // The last marker is drawn in VANG and the others in KEM.
        int n = td.doLs.Count / 3;
        for (int i = 0; i < n; i++) dsCoc.Add(TaoCoc(new Vector2(td.doLs[i * 3] / 10f, td.doLs[i * 3 + 1] / 10f), td.doLs[i * 3 + 2].ToString(), i == n - 1 ? GiaoDienChung.VANG : GiaoDienChung.KEM, AnhCoc(), tt));
        // Admins also get a "HŨ" marker at the jar position, with no sprite.
        if (goi != null && goi.laAdmin && td.coHu) dsCoc.Add(TaoCoc(new Vector2(td.huX, td.huY), "HŨ", TcUi.RUBY, null, tt));
    }

    GameObject TaoCoc(Vector2 viTri, string chu, Color mauChu, Sprite hinh, SpriteRenderer mau)
    {
        // Each marker has its own canvas and no GraphicRaycaster, so it takes no clicks. The
        // bottom-centre pivot makes it stand on its point.
        var obj = new GameObject("CocDo", typeof(RectTransform), typeof(Canvas));
        obj.transform.SetParent(transform, false);
        obj.transform.position = new Vector3(viTri.x, viTri.y, 0f);
        var c = obj.GetComponent<Canvas>();
        c.renderMode = RenderMode.WorldSpace;
        if (mau != null) { c.sortingLayerID = mau.sortingLayerID; c.sortingOrder = mau.sortingOrder + 30; }
        var r = (RectTransform)obj.transform;
        r.sizeDelta = new Vector2(120f, 150f);
        r.pivot = new Vector2(0.5f, 0f);
        r.localScale = Vector3.one * 0.011f;
        // Hình cọc phía dưới, chữ đặt trên; cả hai không nhận raycast.
        if (hinh != null)
        {
            var imgH = GiaoDienChung.Anh(obj.transform, "Coc", new Vector2(0, -30), new Vector2(60, 84), hinh, Color.white, false);
            imgH.preserveAspect = true;
            imgH.raycastTarget = false;
        }
        var nen = GiaoDienChung.Anh(obj.transform, "Nen", new Vector2(0, 45), new Vector2(100f, 46f), TcUi.The, new Color(0.10f, 0.06f, 0.02f, 0.75f), true);
        nen.raycastTarget = false;
        GiaoDienChung.Chu(nen.transform, "So", chu, Vector2.zero, new Vector2(96f, 44f), 30f, mauChu, TextAlignmentOptions.Center, true);
        return obj;
    }

    /// <summary>Que rung: báo còn khoảng bao nhiêu bước tới hũ, kèm số lượt còn lại.</summary>
    void KhiCoKetQuaDo(int buoc, int conLuot)
    {
        choDo = false;
        string luot = L.F("(còn {0} lượt)", conLuot);
        // buoc 1 or less asks the player to dig, 5 or less is a strong signal, and anything else
        // is a plain info notice.
        if (buoc <= 1) GameNotice.Show(L.T("Que rung bần bật! Hũ ở ngay quanh chân bạn, bấm \"Đào\" đi!") + " " + luot, GameNotice.Kind.Good);
        else if (buoc <= 5) GameNotice.Show(L.F("Que rung mạnh: còn khoảng {0} bước!", buoc) + " " + luot, GameNotice.Kind.Good);
        else GameNotice.Show(L.F("Que rung: còn khoảng {0} bước.", buoc) + " " + luot, GameNotice.Kind.Info);
        // The note index rises as the jar gets closer. Example: buoc 12 gives an info notice and
        // note 4.
        HopNhac.ChoiNot(buoc <= 5 ? 6 : buoc <= 20 ? 4 : 1);
    }

    /// <summary>Kết quả đào: trúng thì báo đã tìm được hũ, trượt thì báo số lượt còn lại.</summary>
    void KhiCoKetQuaDao(bool trung, int conLuot)
    {
        choDo = false;
        if (trung)
        {
            GameNotice.Show(L.F("Keng! Lưỡi xẻng chạm phải... {0}! Mang về cho Thợ Đào ở Nhà Tù.", L.T("Hũ Bạc Của Thợ Đào")), GameNotice.Kind.Good);
            // A hit plays a short five-note sequence instead of a single note.
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            return;
        }
        GameNotice.Show(L.T("Chỉ toàn đất với sỏi...") + " " + L.F("(còn {0} lượt)", conLuot), GameNotice.Kind.Warn);
        HopNhac.ChoiNot(0);
    }

    void CapNhatNutBen(PlayerStats me)
    {
        // Searches for the side bar, including inactive objects, at most once per second until the
        // button has been built.
        if (nutBen == null && Time.unscaledTime >= henTimCot)
        {
            henTimCot = Time.unscaledTime + 1f;
            var n = FindAnyObjectByType<ThanhNutCuonVong>(FindObjectsInactive.Include);
            if (n != null && n.khungNut != null) TaoNutBen(n.khungNut);
        }
        if (nutBen == null) return;
        bool hien = me != null;
        if (nutBen.activeSelf != hien) nutBen.SetActive(hien);
        if (chamBen != null)
        {
            bool chamHien = CoViecGap();
            if (chamBen.activeSelf != chamHien) chamBen.SetActive(chamHien);
            // While visible, the badge pulses between scale 1 and 1.12.
            if (chamHien) chamBen.transform.localScale = Vector3.one * (1f + 0.12f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f)));
        }
    }

    void TaoNutBen(RectTransform khung)
    {
        nutBen = new GameObject("Btn_NhiemVu", typeof(RectTransform));
        nutBen.layer = khung.gameObject.layer;
        nutBen.transform.SetParent(khung, false);
        // Sibling index 0 places the quest button first in the bar.
        nutBen.transform.SetSiblingIndex(0);
        var img = nutBen.AddComponent<Image>();
        var anhCauHinh = NhiemVuChinhConfig.Lay().anhNut;
        // A sprite set in the config takes priority over the built-in one.
        img.sprite = anhCauHinh != null ? anhCauHinh : AnhNut();
        img.preserveAspect = true;
        var nut = nutBen.AddComponent<Button>();
        nut.targetGraphic = img;
        // bangChon is reset to 0 so the panel always opens on its first tab.
        nut.onClick.AddListener(() => { bangChon = 0; MoBang(); });

        chamBen = new GameObject("Cham", typeof(RectTransform));
        chamBen.transform.SetParent(nutBen.transform, false);
        var rc = (RectTransform)chamBen.transform;
        rc.anchorMin = rc.anchorMax = new Vector2(1, 1);
        rc.pivot = new Vector2(0.5f, 0.5f);
        rc.anchoredPosition = new Vector2(-16, -16);
        rc.sizeDelta = new Vector2(34, 34);
        var imgC = chamBen.AddComponent<Image>();
        imgC.sprite = AnhChamDo();
        imgC.raycastTarget = false;
        GiaoDienChung.Chu(chamBen.transform, "Chu", "!", Vector2.zero, new Vector2(34, 34), 26f, Color.white, TextAlignmentOptions.Center, true).raycastTarget = false;
        // The badge starts hidden and is shown per frame by CapNhatNutBen when CoViecGap is true.
        chamBen.SetActive(false);
    }
}
