/*
 * Drives the main-quest dialog pages and panels: the rock-paper-scissors reveal against a ladder
 * of masters, handing a scarf to another player and receiving one, the image jigsaw, the helper
 * and sickle pages, and the quiz. Buttons send a Cmd request through PlayerStats.Instance and set
 * choKetQua to block repeat clicks while waiting. The KhiCoKetQua handlers clear that flag, set a
 * vuaXong flag and reset trang to 0 before opening the next dialog. The jigsaw keeps its grid
 * size, deadline, pieces and done or timed-out flags in shared fields that ViTriO, ThaManh,
 * CapNhatBangGhep and HetGioGhep all read.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Phần giao diện nhiệm vụ chính: kéo búa bao với các cao thủ, trao khăn (nv10),
/// ghép ảnh (nv9), cô giúp việc và chọn liềm (nv5), trả lời câu hỏi.
/// </summary>
public partial class NhiemVuChinhUI : MonoBehaviour
{
    /// <summary>Chờ đủ nhịp rồi mới lật nước của NPC và báo kết quả ván.</summary>
    private IEnumerator LatNuoc(int nguoi, int npc, int kq, int caoThu, bool haGuc)
    {
        // Holds the NPC's hand back until 0.45 s of real time have passed since henKbb. If the
        // result arrives 0.3 s after henKbb, it waits 0.15 s more. Past 0.45 s it reveals at once.
        // Unscaled time keeps the reveal working while timeScale is 0.
        float conLai = 0.45f - (Time.unscaledTime - henKbb);
        if (conLai > 0f) yield return new WaitForSecondsRealtime(conLai);

        // npc indexes TEN_NUOC directly, so it must be a valid hand index.
        if (chuNpc != null) chuNpc.text = L.T(NhiemVu11DuLieu.TEN_NUOC[npc]);
        if (chuKetQua != null)
        {
            // kq 1 is a player win and 2 a loss; any other value counts as a draw. The same
            // mapping picks the colour and the note.
            chuKetQua.text = kq == 1 ? L.T("Thắng!") : kq == 2 ? L.T("Thua rồi!") : L.T("Hoà!");
            chuKetQua.color = kq == 1 ? TcUi.XANH : kq == 2 ? TcUi.RUBY : GiaoDienChung.KEM;
        }
        HopNhac.ChoiNot(kq == 1 ? 4 : kq == 2 ? 0 : 2);
        // With no knockout the round ends here: clearing choKbb lets the player pick another hand
        // on the redrawn board.
        if (!haGuc) { choKbb = false; VeLaiKbb(); yield break; }

        VeLaiKbb();
        // On a knockout every hand button is disabled, so no round can be sent during the 3 s
        // celebration.
        if (nutNuoc != null) foreach (var b in nutNuoc) if (b != null) b.interactable = false;
        // The clamp only guards the lookup. cuoi uses the raw caoThu, so any value at or past the
        // last index counts as the final master. With 5 masters, caoThu 4 or more is final.
        var cao = NhiemVu11DuLieu.CAO_THU[Mathf.Clamp(caoThu, 0, NhiemVu11DuLieu.CAO_THU.Length - 1)];
        bool cuoi = caoThu >= NhiemVu11DuLieu.CAO_THU.Length - 1;
        if (chuKetQua != null) { chuKetQua.text = L.F("Hạ được {0}!", L.T(cao.ten)); chuKetQua.color = GiaoDienChung.VANG; }
        if (chuLichSu != null) chuLichSu.text = "\"" + L.T(cao.thua) + "\"";
        HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f);
        // Clears the history and win streak so the next master starts fresh.
        lichSuKbb.Clear(); thangLienKbb = 0;
        yield return new WaitForSecondsRealtime(3f);

        DongBangKbb();
        choKbb = false;
        // After the final master, trang is reset so the lucky-wheel dialog opens on its first
        // page. Otherwise caoThu + 1 is a valid index, because cuoi was false.
        if (cuoi)
        {
            vuaXongNv11 = true; trang = 0;
            MoHoiThoai("NPCLuckyWheelInteraction");
        }
        else
            GameNotice.Show(L.F("Người tiếp theo: {0}, ngay ở Thành Phố.", L.T(NhiemVu11DuLieu.CAO_THU[caoThu + 1].ten)), GameNotice.Kind.Good);
    }

    /// <summary>
    /// Confirmation page for handing the scarf to nguoiTrao.
    /// </summary>
    private void VeTraoKhan(NvChinhTienDo td)
    {
        var p = nguoiTrao;
        // The target must still exist and share the local PlayerStats' scene. Otherwise the page
        // offers only a close button.
        if (p == null || PlayerStats.Instance == null || p.gameObject.scene != PlayerStats.Instance.gameObject.scene)
        {
            TrangChu(L.T("Người ấy đi mất rồi. Tìm người khác nhé!"), null);
            NutDuoi(L.T("Đóng"), DongHoiThoai);
            return;
        }
        // Only quest 10 step 1 may trade; any other progress closes the dialog.
        if (td.nv != 10 || td.buoc != 1) { DongHoiThoai(); return; }
        TrangChu(L.F("Trao {0} cho {1}?\n\nBà Tuyết dặn: chỉ trao cho người chưa từng nhận khăn. Trao rồi là khăn tan thành bông tuyết, mang may mắn tới cho người ấy, không lấy lại được.",
            L.T("Chiếc Khăn Len May Mắn"), p.playerName.Value), null);
        NutPhu(L.T("Thôi"), DongHoiThoai);
        // VeHoiThoai redraws this page after the click, so the label switches to the waiting text.
        // The handler also ignores clicks while waiting or after the target is gone.
        NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Trao khăn"), () =>
        {
            if (choKetQua || nguoiTrao == null) return;
            choKetQua = true;
            // The server receives the target's NetworkObject and answers through
            // KhiCoKetQuaTraoKhan, which clears choKetQua.
            PlayerStats.Instance?.CmdNvTraoKhan(nguoiTrao.NetworkObject);
            VeHoiThoai();
            StartCoroutine(MoKhoaLenDay());
        });
    }

    /// <summary>
    /// Result codes: 0 success, 3 too far away, 2 tutorial not finished, 1 already received, and
    /// anything else not ready yet.
    /// </summary>
    private void KhiCoKetQuaTraoKhan(int kq, string ten, int xu)
    {
        choKetQua = false;
        if (kq == 0)
        {
            // Success resets trang so the winter-event dialog starts on page one.
            vuaXongNv10 = true; trang = 0;
            GameNotice.Show(L.F("{0} đã nhận khăn và được {1} xu may mắn! Hoàn thành nhiệm vụ.", ten, xu.ToString("N0")), GameNotice.Kind.Good);
            HopNhac.ChoiDay(new[] { 4, 5, 6, 4, 6 }, 0.12f);
            MoHoiThoai("NPC_WinterEvent");
            return;
        }
        string tb = kq == 3 ? L.F("Lại gần {0} hơn chút nữa!", ten)
                  : kq == 2 ? L.F("{0} còn là người mới, chưa xong hướng dẫn tân thủ. Tìm người khác nhé!", ten)
                  : kq == 1 ? L.F("{0} đã nhận khăn rồi, mỗi người chỉ nhận một lần trong đời. Tìm người khác nhé!", ten)
                  : L.F("{0} chưa sẵn sàng, thử lại sau giây lát.", ten);
        GameNotice.Show(tb, GameNotice.Kind.Info);
        // On failure only the person dialog (MA_NGUOI) is closed; other open dialogs stay.
        if (hoiThoai != null && maHoiThoai == MA_NGUOI) DongHoiThoai();
    }

    private void MoQuaKhan(string nguoiTrao, int xu)
    {
        // Closes any earlier popup first, so at most one is alive through bangKhan.
        DongBangKhan();
        var khung = GiaoDienChung.DungBang(transform, "QuaKhan", L.T("Quà Từ Người Lạ"), new Vector2(920f, 640f),
            3170, DongBangKhan, out bangKhan);

        // A null or empty giver name falls back to the stranger text.
        var chu = GiaoDienChung.Chu(GiaoDienChung.Khung(khung, "Loi", new Vector2(0f, 90f), new Vector2(820f, 220f)),
            "Chu", L.F("{0} quàng lên vai bạn một chiếc khăn len ấm áp của Bà Tuyết.\n\nChớp mắt một cái, chiếc khăn tan thành những bông tuyết lấp lánh, để lại may mắn:",
                string.IsNullOrEmpty(nguoiTrao) ? L.T("Một người lạ") : nguoiTrao),
            Vector2.zero, new Vector2(780f, 200f), 26f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        chu.enableAutoSizing = true; chu.fontSizeMin = 18f; chu.fontSizeMax = 26f;

        // When xu reaches the config threshold xuLenTheGioiNv10, the amount gets a larger font and
        // a longer melody.
        bool dayDu = xu >= NhiemVuChinhConfig.Lay().xuLenTheGioiNv10;
        GiaoDienChung.Chu(khung, "Xu", "+" + xu.ToString("N0") + " " + L.T("xu"),
            new Vector2(0f, -70f), new Vector2(820f, 90f), dayDu ? 72f : 58f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(khung, "Ghi", L.T("Mỗi người chỉ nhận được khăn một lần trong đời. Tới lượt nhiệm vụ của Bà Tuyết, bạn cũng sẽ được trao khăn cho một người lạ khác."),
            new Vector2(0f, -150f), new Vector2(820f, 60f), 19f, TcUi.MO, TextAlignmentOptions.Center, false);

        GiaoDienChung.NutVang(khung, "CamOn", L.T("Cảm ơn!"), new Vector2(0f, -235f), new Vector2(300f, 70f), 28f, out _)
            .onClick.AddListener(DongBangKhan);
        HopNhac.ChoiDay(dayDu ? new[] { 0, 2, 4, 6, 4, 6, 6 } : new[] { 2, 4, 6 }, 0.13f);
    }

    private void DongBangKhan()
    {
        // Nulling after Destroy makes repeat calls harmless, so callers can close it
        // unconditionally.
        if (bangKhan != null) Destroy(bangKhan);
        bangKhan = null;
    }

    /// <summary>Xem lại tấm ảnh của nhiệm vụ 9 trong một bảng riêng.</summary>
    private void MoXemAnh9()
    {
        // Needs both the texture and the image entry for td.monDung; without either it returns
        // before touching any open panel.
        var td = TD;
        var tex = td != null ? NhiemVu9DuLieu.Tai(td.monDung) : null;
        var anh = td != null ? NhiemVu9DuLieu.LayAnh(td.monDung) : null;
        if (tex == null || anh == null) return;

        // Shares the soGo slot and THU_TU_SO order with the other so panels. soLoai 3 marks this
        // one as the photo viewer.
        DongSo();
        var khung = GiaoDienChung.DungBang(transform, "TamAnh", L.T(anh.tieuDe), new Vector2(900f, 940f),
            THU_TU_SO, DongSo, out soGo);
        soLoai = 3;
        var vien = GiaoDienChung.Khung(khung, "Khung", new Vector2(0f, -10f), new Vector2(780f, 780f));
        // A RawImage shows the texture directly without building a sprite.
        var go = new GameObject("Anh", typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(vien, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(760f, 760f);
        go.GetComponent<RawImage>().texture = tex;
    }

    /// <summary>Bàn ghép ảnh: cắt ảnh thành lưới mảnh, xáo và rải bên phải để kéo vào khung.</summary>
    private void MoBangGhep()
    {
        // Closes every other dialog and panel so the puzzle is the only one open. Clearing
        // choKetQua drops any earlier wait.
        DongHoiThoai();
        DongBang();
        DongSo();
        DongBangNhac();
        DongBangGhep();
        DongBangKbb();
        choKetQua = false;
        var td = TD;
        if (td == null) return;

        var ruot = GiaoDienChung.DungBang(transform, "BangGhepAnh", L.T("Ghép Ảnh"), new Vector2(1400f, 880f),
            THU_TU_SO, DongBangGhep, out bangGhep);
        var tex = NhiemVu9DuLieu.Tai(td.monDung);
        // Without a texture only a message is shown. manhGhep is already empty from DongBangGhep,
        // so no pieces exist.
        if (tex == null)
        {
            GiaoDienChung.Chu(ruot, "Thieu", L.T("Chưa có ảnh trong Resources/NhiemVuChinh/Nv9."), Vector2.zero,
                new Vector2(900f, 60f), 28f, TcUi.RUBY, TextAlignmentOptions.Center, false);
            return;
        }

        var cfg = NhiemVuChinhConfig.Lay();
        // soCotGhep is stored for ViTriO and ThaManh. The clamp keeps the grid between 2×2 and
        // 6×6, which is 4 to 36 pieces. o is one slot's side.
        int soCot = soCotGhep = Mathf.Clamp(cfg.soCotNv9, 2, 6);
        float o = CO_KHUNG_GHEP / soCot;
        manhGhep.Clear();
        ghepXong = false; hetGio = false;
        ruotGhep = ruot;
        // CapNhatBangGhep checks this unscaled-time deadline.
        henGhep = Time.unscaledTime + cfg.giayGhepNv9;

        GiaoDienChung.Khung(ruot, "Khung", TAM_KHUNG_GHEP, new Vector2(660f, 660f));
        // Dark placeholders sit in every slot, 4 units smaller than the slot so gaps show.
        for (int i = 0; i < soCot * soCot; i++)
            GiaoDienChung.Anh(ruot, "Cho" + i, ViTriO(i), new Vector2(o - 4f, o - 4f), TcUi.The, new Color(0f, 0f, 0f, 0.28f), true);

        chuGioGhep = GiaoDienChung.Chu(ruot, "Gio", "", new Vector2(360f, 330f), new Vector2(600f, 46f), 30f,
            GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        chuBaoGhep = GiaoDienChung.Chu(ruot, "Bao", L.T("Kéo từng mảnh vào khung bên trái. Đặt đúng chỗ thì mảnh tự hít vào."),
            new Vector2(-320f, 330f), new Vector2(660f, 46f), 20f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        chuBaoGhep.enableAutoSizing = true; chuBaoGhep.fontSizeMin = 14f; chuBaoGhep.fontSizeMax = 20f;
        // Counts the background children. ThaManh inserts locked pieces at this index: above the
        // frame, but below loose pieces still being moved.
        soNenGhep = ruot.childCount;

        // Cắt phần vuông giữa ảnh rồi chia đều thành lưới
        int canh = Mathf.Min(tex.width, tex.height);
        float lechX = (tex.width - canh) / 2f, lechY = (tex.height - canh) / 2f;
        float coManh = (float)canh / soCot;
        // Random positions stay inside a right-hand rectangle, inset by half a slot so whole
        // pieces fit.
        float xMin = 70f + o / 2f, xMax = 680f - o / 2f;
        float yMin = -400f + o / 2f, yMax = 280f - o / 2f;

        var thuTu = new List<int>();
        for (int i = 0; i < soCot * soCot; i++) thuTu.Add(i);
        // A Fisher–Yates shuffle randomises creation order, and so the stacking of the scattered
        // pieces.
        for (int i = thuTu.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (thuTu[i], thuTu[j]) = (thuTu[j], thuTu[i]);
        }

        foreach (int dung in thuTu)
        {
            // dung is the piece's correct slot. Rows count from the top, but texture rects count
            // from the bottom, hence soCot - 1 - hang. With 4 columns, dung 1 gives hang 0 and cot
            // 1, so the rect starts at y = lechY + 3 × coManh, the top row.
            int hang = dung / soCot, cot = dung % soCot;
            var sp = Sprite.Create(tex, new Rect(lechX + cot * coManh, lechY + (soCot - 1 - hang) * coManh, coManh, coManh),
                new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            var viTri = new Vector2(Random.Range(xMin, xMax), Random.Range(yMin, yMax));
            var img = GiaoDienChung.Anh(ruot, "Manh" + dung, viTri, new Vector2(o, o), sp, Color.white, false);
            // Raycasts are enabled so the piece can receive pointer input.
            img.raycastTarget = true;
            var vien = img.gameObject.AddComponent<Outline>();
            vien.effectColor = new Color(0.16f, 0.09f, 0.03f, 0.95f);
            vien.effectDistance = new Vector2(2f, -2f);
            // ManhGhep gets references back to this UI and to its own transform, image and
            // outline.
            var m = img.gameObject.AddComponent<ManhGhep>();
            m.ui = this;
            m.dung = dung;
            m.rt = img.rectTransform;
            m.cha = ruot;
            m.img = img;
            m.vien = vien;
            manhGhep.Add(m);
        }

        if (goi != null && goi.laAdmin)
        {
            GiaoDienChung.NutVang(ruot, "AdminGhep", "[Admin] Ghép sẵn", new Vector2(560f, -410f), new Vector2(220f, 40f), 16f, out _)
                .onClick.AddListener(() =>
                {
                    for (int k = 0; k < manhGhep.Count - 1; k++)
                    {
                        var mg = manhGhep[k];
                        if (mg == null || mg.khoa) continue;
                        // Moves each unlocked piece onto its slot and runs the normal ThaManh
                        // path, so locking and the completion report happen as for a manual drop.
                        mg.rt.anchoredPosition = ViTriO(mg.dung);
                        ThaManh(mg);
                    }
                });
        }
        // Writes the timer text at once rather than leaving it blank.
        CapNhatBangGhep();
    }

    /// <summary>Đường tới đúng slot đó (tọa độ chung của khung, trái→phải, trên→dưới).</summary>
    private Vector2 ViTriO(int i)
    {
        // Returns a slot centre relative to TAM_KHUNG_GHEP. With 3 columns, slot 0 is at (-o, +o),
        // slot 4 at the centre and slot 8 at (+o, -o).
        int soCot = soCotGhep, hang = i / soCot, cot = i % soCot;
        float o = CO_KHUNG_GHEP / soCot;
        return TAM_KHUNG_GHEP + new Vector2((cot - (soCot - 1) / 2f) * o, ((soCot - 1) / 2f - hang) * o);
    }

    private void DongBangGhep()
    {
        if (bangGhep != null) Destroy(bangGhep);
        // Nulling chuGioGhep makes CapNhatBangGhep stop once the panel is gone.
        bangGhep = null; ruotGhep = null; chuGioGhep = null; chuBaoGhep = null;
        manhGhep.Clear();
    }

    /// <summary>Thả tay: gần đúng ô thì hít vào, sai thì thôi — được nhấc lên lần nữa.</summary>
    private void ThaManh(ManhGhep m)
    {
        // Drops are ignored once the puzzle is done or has timed out.
        if (ghepXong || hetGio || m == null) return;
        float o = CO_KHUNG_GHEP / soCotGhep;
        var viTri = ViTriO(m.dung);
        // The snap tolerance is 35% of a slot. If o is 100, the piece must land within 35 units of
        // its slot centre, otherwise it stays loose.
        if ((m.rt.anchoredPosition - viTri).magnitude > o * 0.35f) return;

        m.rt.anchoredPosition = viTri;
        // A locked piece stops catching raycasts and loses its outline, so it can no longer be
        // picked up.
        m.khoa = true;
        m.img.raycastTarget = false;
        if (m.vien != null) Destroy(m.vien);
        m.rt.SetSiblingIndex(soNenGhep);   // cắm xuống lớp nền, đè lên viền khung
        int soXong = 0; foreach (var x in manhGhep) if (x != null && x.khoa) soXong++;
        // The note rises with each locked piece and cycles through 0 to 6.
        HopNhac.ChoiNot(soXong % 7);
        // The puzzle is complete only when every piece in manhGhep is locked. ghepXong then blocks
        // further drops, and the server's verdict arrives in KhiCoKetQuaGhep.
        if (soXong < manhGhep.Count) return;

        ghepXong = true;
        if (chuBaoGhep != null) { chuBaoGhep.text = L.T("Xong rồi! Đang dán keo..."); chuBaoGhep.color = TcUi.XANH; }
        PlayerStats.Instance?.CmdNvGhepXong();
    }

    private void CapNhatBangGhep()
    {
        // Stops updating after completion, a timeout or closing the panel.
        if (chuGioGhep == null || ghepXong || hetGio) return;
        float kConLai = henGhep - Time.unscaledTime;
        if (kConLai <= 0f) { HetGioGhep(); return; }
        // Rounds up, so 0.2 s left still shows 0:01. For example, 75.3 s becomes 76 and reads
        // "1:16".
        int sg = Mathf.CeilToInt(kConLai);
        chuGioGhep.text = L.F("Keo khô sau {0}:{1:00}", sg / 60, sg % 60);
        // Turns red in the last 30 seconds.
        chuGioGhep.color = kConLai <= 30f ? TcUi.RUBY : GiaoDienChung.TD;
    }

    private void HetGioGhep()
    {
        hetGio = true;
        // Locks and fades every piece so nothing can be moved after the timeout.
        foreach (var m in manhGhep)
            if (m != null) { m.khoa = true; m.img.raycastTarget = false; m.img.color = new Color(1f, 1f, 1f, 0.45f); }
        if (chuGioGhep != null) { chuGioGhep.text = L.T("Hết giờ!"); chuGioGhep.color = TcUi.RUBY; }
        if (chuBaoGhep != null)
        {
            chuBaoGhep.text = L.T("Ối, keo khô mất rồi, mảnh ảnh lại bung ra hết! Ta quét keo mới, cháu thử lại nhé.");
            chuBaoGhep.color = TcUi.RUBY;
        }
        HopNhac.ChoiLacTong();
        if (ruotGhep == null) return;
        var nutThu = GiaoDienChung.NutVang(ruotGhep, "ThuLai", L.T("Thử lại"), new Vector2(360f, -410f), new Vector2(260f, 56f), 24f, out _);
        // Moved last so the button draws above the pieces.
        nutThu.transform.SetAsLastSibling();
        nutThu.onClick.AddListener(() =>
        {
            // A retry asks the server to start a new attempt; choKetQua blocks double clicks until
            // a reply clears it.
            if (choKetQua) return;
            choKetQua = true;
            PlayerStats.Instance?.CmdNvBatDauGhep();
            StartCoroutine(MoKhoaLenDay());
        });
    }

    private void KhiCoKetQuaGhep(bool dung)
    {
        var td = TD;
        var anh = td != null ? NhiemVu9DuLieu.LayAnh(td.monDung) : null;
        // A rejected solution is handled like a timeout: pieces are locked and faded, and the
        // retry button appears.
        if (!dung)
        {
            ghepXong = false;
            HetGioGhep();
            return;
        }
        // On success, resetting trang makes the next dialog start on its first page. The timer and
        // hint lines are reused to show the image title and caption.
        vuaXongNv9 = true; trang = 0;
        if (chuGioGhep != null) { chuGioGhep.text = anh != null ? L.F("\"{0}\"", L.T(anh.tieuDe)) : ""; chuGioGhep.color = GiaoDienChung.TD; }
        if (chuBaoGhep != null) { chuBaoGhep.text = anh != null ? L.T(anh.ke) : ""; chuBaoGhep.color = GiaoDienChung.KEM; }
        GameNotice.Show(L.T("Tấm ảnh liền lại rồi! Mang trả Thợ Ghép Ngọc."), GameNotice.Kind.Good);
        if (ruotGhep == null) return;
        var nut = GiaoDienChung.NutVang(ruotGhep, "TraAnh", L.T("Trả ảnh cho Thợ Ghép Ngọc"), new Vector2(360f, -410f), new Vector2(380f, 56f), 22f, out _);
        nut.onClick.AddListener(() => MoHoiThoai("NPC_GemUpgrade"));
    }

    /// <summary>Cô giúp việc: lúc nhờ dẫn đường (nv5 bước 1) và lời tạm biệt khi vừa xong.</summary>
    private void VeGiupViec(NvChinhTienDo td)
    {
        // Quest 5 step 1 pages through LOI_GAP, and its last button sends the guide request.
        if (td.nv == 5 && td.buoc == 1)
        {
            TrangNhieu(NhiemVu5DuLieu.LOI_GAP, L.T("Đi theo tôi"), () =>
            {
                PlayerStats.Instance?.CmdNvDanGiupViec();
                DongHoiThoai();
            });
            return;
        }
        // The farewell shows once after completion, because its button clears vuaXongNv5.
        if (vuaXongNv5)
        {
            TrangNhieu(NhiemVu5DuLieu.LOI_KET, L.T("Tạm biệt cô!"), () =>
            {
                vuaXongNv5 = false;
                DongHoiThoai();
            });
            return;
        }
        DongHoiThoai();
    }

    /// <summary>
    /// Builds one clickable card per entry in LIEM under the dialog root.
    /// </summary>
    private void VeThoRen5(NvChinhTienDo td)
    {
        var chu = GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "Loi",
            new Vector2(0f, 172f), new Vector2(760f, 130f)),
            "Chu", L.T("Cô giúp việc gửi cây liềm à? Đây, có 3 cây người ta gửi mài, ta chẳng nhớ cây nào của ai. Cháu nhận đúng cây nhé, cầm nhầm của người khác là phiền to!"),
            Vector2.zero, new Vector2(720f, 116f), 24f, GiaoDienChung.KEM,
            TextAlignmentOptions.MidlineLeft, false);
        chu.enableAutoSizing = true; chu.fontSizeMin = 16f; chu.fontSizeMax = 24f;
        for (int i = 0; i < NhiemVu5DuLieu.LIEM.Length; i++)
        {
            // chon is copied per iteration so each click handler sends its own card's index.
            int chon = i;
            var liem = NhiemVu5DuLieu.LIEM[i];
            // monCam is 1-based against the 0-based loop, so the value i + 1 marks card i as held.
            bool daCam = td.monCam == i + 1;
            // Cards sit 255 units apart from x = -255, so three entries land at -255, 0 and 255.
            var the = GiaoDienChung.Anh(ruotHoiThoai, "Liem" + i,
                new Vector2(-255f + i * 255f, -45f), new Vector2(240f, 250f),
                TcUi.The, daCam ? GiaoDienChung.TD : GiaoDienChung.VANG, true);
            var long_ = GiaoDienChung.Anh(the.transform, "Long", Vector2.zero,
                new Vector2(230f, 240f), TcUi.The,
                daCam ? (Color)new Color32(90, 58, 16, 255) : GiaoDienChung.LONG, true);
            var anh = GiaoDienChung.Anh(long_.transform, "Anh", new Vector2(0f, 50f),
                new Vector2(120f, 120f), NhiemVu5DuLieu.Anh(liem.anh), Color.white, false);
            anh.preserveAspect = true;
            var moTa = GiaoDienChung.Chu(long_.transform, "MoTa", L.T(liem.moTa),
                new Vector2(0f, -60f), new Vector2(210f, 80f), 20f, GiaoDienChung.KEM,
                TextAlignmentOptions.Center, false);
            moTa.enableAutoSizing = true; moTa.fontSizeMin = 14f; moTa.fontSizeMax = 20f;
            if (daCam)
                GiaoDienChung.Chu(long_.transform, "Cam", L.T("đang cầm"),
                    new Vector2(0f, 104f), new Vector2(200f, 28f), 18f, TcUi.XANH,
                    TextAlignmentOptions.Center, true);
            // Lớp nền của thẻ hứng click chọn
            the.raycastTarget = true;
            // The click sends the 0-based index chon and closes the dialog.
            the.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                PlayerStats.Instance?.CmdNvLayLiem(chon);
                DongHoiThoai();
            });
        }
        GiaoDienChung.Chu(ruotHoiThoai, "Goi", L.T("Chạm vào cây liềm muốn lấy · nghe kỹ cô giúp việc kể trên đường"), new Vector2(0f, -200f), new Vector2(740f, 40f), 20f, TcUi.MO, TextAlignmentOptions.Center, false);
    }

    /// <summary>Lời thoại nhiều trang: "Tiếp" qua trang sau, trang cuối hiện nút kết.</summary>
    private void TrangNhieu(string[] ds, string chuCuoi, UnityEngine.Events.UnityAction khiXong)
    {
        // trang is clamped so a stale page number still shows a valid line.
        var n = ds.Length;
        // A multi-page list shows a counter such as "2/3"; a single page shows none.
        TrangChu(L.T(ds[Mathf.Clamp(trang, 0, n - 1)]), n > 1 ? $"{Mathf.Min(trang + 1, n)}/{n}" : null);
        // With 3 pages, pages 0 and 1 show the next button, which increments trang and redraws.
        // Page 2 shows chuCuoi wired to khiXong.
        if (trang < n - 1)
            NutDuoi(L.T("Tiếp"), () => { trang++; VeHoiThoai(); });
        else
            NutDuoi(chuCuoi, khiXong);
    }

    private void VeCauHoi(NvChinhTienDo td)
    {
        // td.cau holds indices into CAU_HOI. An out-of-range position or index shows the loading
        // text instead.
        if (td.cauDang < 0 || td.cauDang >= td.cau.Count) { TrangChu(L.T("Đang tải câu hỏi..."), null); return; }
        int troDo = td.cau[td.cauDang];
        if (troDo < 0 || troDo >= NhiemVuChinhDuLieu.CAU_HOI.Length) { TrangChu(L.T("Đang tải câu hỏi..."), null); return; }
        var c = NhiemVuChinhDuLieu.CAU_HOI[troDo];

        GiaoDienChung.Chu(ruotHoiThoai, "SoCau", L.F("Câu {0}/{1}", td.cauDang + 1, td.cau.Count),
            new Vector2(0f, 225f), new Vector2(740f, 40f), 26f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.Chu(GiaoDienChung.Khung(ruotHoiThoai, "CauHoi", new Vector2(0f, 135f), new Vector2(760f, 130f)),
            "Chu", L.T(c.hoi), Vector2.zero, new Vector2(720f, 120f), 29f, GiaoDienChung.KEM,
            TextAlignmentOptions.Center, false);

        // thuTu is captured so the answer is tied to the question that was drawn, even if progress
        // changes before the click.
        int thuTu = td.cauDang;
        for (int d = 0; d < 3; d++)
        {
            int chon = d;
            // Answers are lettered A to C from 'A' + d. c.dapAn must hold at least three entries.
            var nut = GiaoDienChung.NutVang(ruotHoiThoai, "DapAn" + d, string.Format("{0}.  {1}", (char)('A' + d), L.T(c.dapAn[d])),
                new Vector2(0f, 20f - d * 84f), new Vector2(720f, 72f), 26f, out _);
            // Buttons are disabled while an answer is pending, and the handler checks the flag
            // again.
            nut.interactable = !choKetQua;
            nut.onClick.AddListener(() =>
            {
                if (choKetQua) return;
                // phanHoi is cleared on each click, so earlier feedback disappears until a new one
                // is set.
                choKetQua = true; phanHoi = null;
                PlayerStats.Instance?.CmdNvTraLoi(thuTu, chon);
                VeHoiThoai();
            });
        }
        if (!string.IsNullOrEmpty(phanHoi))
            GiaoDienChung.Chu(ruotHoiThoai, "PhanHoi", phanHoi, new Vector2(0f, -225f), new Vector2(740f, 44f), 25f,
                mauPhanHoi, TextAlignmentOptions.Center, true);
    }
}
