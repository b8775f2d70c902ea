/*
 * Runs the client side of three main-quest minigames on the quest UI: the forge rhythm panel for
 * quest 14, the suspect dialogue for quest 13, and the rock-paper-scissors panel for quest 11.
 * Each one closes other panels, builds its widgets through GiaoDienChung, and sends the player's
 * action to the server through a PlayerStats command. A waiting flag (choRen, choKetQua, choKbb)
 * then blocks repeated input until a KhiCoKetQua… handler clears it, or, in the forge and
 * rock-paper-scissors panels, until a timer runs out. In the forge, each stage uses an interval
 * pattern from the server: the player hears it, taps it back, and the tapped intervals are sent
 * for judging, while a heat value that falls with time limits each attempt.
 */
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI
{
    /// <summary>
    /// phang is a packed list of patterns, each given as its length followed by that many
    /// millisecond intervals; for example {2, 400, 600, 3, 300, 300, 500} gives [400, 600] and
    /// [300, 300, 500].
    /// </summary>
    private void MoBangRen(int[] phang)
    {
        // The forge panel is closed too, so opening it again rebuilds it instead of stacking a
        // second copy.
        DongHoiThoai(); DongBang(); DongSo(); DongBangNhac(); DongBangGhep(); DongBangKbb(); DongBangRen();
        NvChinhTienDo td = TD;
        if (td == null || td.nv != 14 || td.buoc != 1 || phang == null) return;
        renMau.Clear();
        int i = 0;
        while (i < phang.Length)
        {
            int n = phang[i++];
            // A zero or negative length, or a length that would run past the end, ends parsing and
            // keeps the patterns read so far.
            if (n <= 0 || i + n > phang.Length) break;
            int[] m = new int[n];
            System.Array.Copy(phang, i, m, 0, n);
            renMau.Add(m);
            i += n;
        }
        // Each stage indexes renMau by renCd, so with fewer patterns than stages the panel is not
        // opened.
        if (renMau.Count < NhiemVu14DuLieu.CONG_DOAN.Length) return;
        renCd = 0;
        // renBatDau anchors the heat curve computed in NhietDo; resetting it makes the bar full
        // again.
        renBatDau = Time.unscaledTime;
        renGo.Clear();
        choRen = dangNghe = renXong = false;
        RectTransform khung = GiaoDienChung.DungBang(transform, "BangLoRen", L.T("Lò Rèn"), new Vector2(1200f, 840f),
            THU_TU_SO, DongBangRen, out bangRen);
        chuCongDoan = GiaoDienChung.Chu(khung, "CongDoan", "", new Vector2(0f, 320f), new Vector2(1100f, 44f),
            30f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(khung, "NhanNhiet", L.T("Độ nóng"), new Vector2(-420f, 255f), new Vector2(200f, 40f),
            22f, GiaoDienChung.KEM, TextAlignmentOptions.Right, false);
        Image anhKhung = GiaoDienChung.Anh(khung, "KhungNhiet", new Vector2(80f, 255f), new Vector2(760f, 34f),
            TcUi.The, new Color(0.12f, 0.08f, 0.04f, 1f), true);
        khungNhiet = (RectTransform)anhKhung.transform;
        thanhNhiet = GiaoDienChung.Anh(khungNhiet, "Thanh", Vector2.zero, new Vector2(752f, 26f),
            TcUi.The, GiaoDienChung.VANG, true);
        RectTransform thanh = thanhNhiet.rectTransform;
        // The bar is anchored and pivoted on its left edge, so when CapNhatBangRen shrinks its
        // width it empties toward the left.
        thanh.anchorMin = thanh.anchorMax = new Vector2(0f, 0.5f);
        thanh.pivot = new Vector2(0f, 0.5f);
        thanh.anchoredPosition = new Vector2(4f, 0f);
        // san rèn
        RectTransform san = GiaoDienChung.Khung(khung, "San", new Vector2(0f, 60f), new Vector2(1000f, 300f));
        GiaoDienChung.Anh(san, "De", new Vector2(0f, -70f), new Vector2(420f, 90f), TcUi.The, new Color(0.22f, 0.22f, 0.25f, 1f), true);
        GiaoDienChung.Anh(san, "ChanDe", new Vector2(0f, -125f), new Vector2(160f, 40f), TcUi.The, new Color(0.16f, 0.16f, 0.18f, 1f), true);
        anhSat = GiaoDienChung.Anh(san, "Sat", new Vector2(0f, -10f), new Vector2(360f, 30f), TcUi.The, GiaoDienChung.VANG, true);
        hangCham = GiaoDienChung.Hop(san, "Cham", new Vector2(0f, 90f), new Vector2(900f, 50f));
        chuRen = GiaoDienChung.Chu(khung, "TrangThai", "", new Vector2(0f, -140f), new Vector2(1100f, 60f),
            26f, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
        nutNghe = GiaoDienChung.NutVang(khung, "Nghe", L.T("Nghe Thợ Rèn gõ"), new Vector2(-260f, -260f),
            new Vector2(400f, 100f), 28f, out chuNghe);
        nutNghe.onClick.AddListener(() =>
        {
            // The listen button has two jobs: once the iron is cold it asks the server to reheat,
            // otherwise it plays the sample rhythm.
            if (NhietDo() <= 0f) NungLai();
            else StartCoroutine(NgheMau());
        });
        nutGo = GiaoDienChung.NutVang(khung, "Go", L.T("GÕ!"), new Vector2(260f, -260f),
            new Vector2(400f, 100f), 44f, out _);
        nutGo.onClick.AddListener(GoBua);
        if (goi != null && goi.laAdmin)
            GiaoDienChung.NutVang(khung, "Admin", "[Admin] Gõ hộ", new Vector2(0f, -355f),
                new Vector2(260f, 48f), 20f, out _).onClick.AddListener(() =>
                {
                    // The admin button sends the expected pattern itself as the tapped intervals,
                    // with the same waiting flag and 4-second timeout as a real attempt.
                    if (choRen || renXong || renCd >= renMau.Count) return;
                    choRen = true;
                    henChoRen = Time.unscaledTime + 4f;
                    PlayerStats.Instance?.CmdNvRenGo(renCd, renMau[renCd]);
                });
        VeCongDoan(L.T("Bấm \"Nghe Thợ Rèn gõ\" để nghe nhịp mẫu, rồi bấm \"GÕ!\" lại y hệt."), GiaoDienChung.KEM);
    }

    /// <summary>
    /// Only panel state is cleared here; renCd, renXong and renMau stay as they are until MoBangRen
    /// resets them.
    /// </summary>
    private void DongBangRen()
    {
        if (bangRen != null) Destroy(bangRen);
        bangRen = null;
        chamRen.Clear();
        thanhNhiet = anhSat = null;
        khungNhiet = hangCham = null;
        chuNghe = chuRen = chuCongDoan = null;
        nutNghe = nutGo = null;
        // NgheMau exits without clearing dangNghe when it finds the panel gone, so the flag is
        // reset here.
        choRen = dangNghe = false;
        renGo.Clear();
    }

    /// <summary>1 = con do vua lo, 0 = nguoi.</summary>
    private float NhietDo()
    {
        if (renXong) return 1f;
        // Heat drops linearly from 1 to 0 over giayNguoiNv14 seconds (at least 1) and keeps
        // falling below 0; with 30 seconds, 15 seconds after the start gives 0.5. After the last
        // stage it stays at 1.
        return 1f - (Time.unscaledTime - renBatDau) / Mathf.Max(1f, NhiemVuChinhConfig.Lay().giayNguoiNv14);
    }

    private void VeCongDoan(string trangThai, Color mau)
    {
        if (bangRen == null) return;
        // The clamp keeps the label and dot count valid even if renCd has moved past the last
        // stage.
        int cd = Mathf.Clamp(renCd, 0, NhiemVu14DuLieu.CONG_DOAN.Length - 1);
        if (chuCongDoan != null) chuCongDoan.text = L.F("Công đoạn {0}/{1} · {2}", cd + 1,
            NhiemVu14DuLieu.CONG_DOAN.Length, L.T(NhiemVu14DuLieu.CONG_DOAN[cd]));
        // The dots are destroyed and rebuilt because each stage can need a different number of
        // strikes.
        foreach (Image c in chamRen) if (c != null) Destroy(c.gameObject);
        chamRen.Clear();
        int so = NhiemVu14DuLieu.SO_NHAT[cd];
        for (int i = 0; i < so; i++)
        {
            // The dots are centred 64 units apart; with 4 strikes x is -96, -32, 32 and 96.
            float x = (i - (so - 1) / 2f) * 64f;
            chamRen.Add(GiaoDienChung.Anh(hangCham, "Cham" + i, new Vector2(x, 0f), new Vector2(40f, 40f),
                HinhTron(), new Color(0.2f, 0.14f, 0.08f, 1f), false));
        }
        if (chuRen != null) { chuRen.text = trangThai; chuRen.color = mau; }
    }

    private void ToCham(int sang)
    {
        // Lights the first sang dots and dims the rest, so 0 clears all of them.
        for (int i = 0; i < chamRen.Count; i++)
            if (chamRen[i] != null)
                chamRen[i].color = i < sang ? GiaoDienChung.VANG : new Color(0.2f, 0.14f, 0.08f, 1f);
    }

    private void CapNhatBangRen()
    {
        float mucNhiet = Mathf.Clamp01(NhietDo());
        if (thanhNhiet != null)
        {
            // The bar fills 752 units at full heat and shrinks to nothing at 0 or below.
            thanhNhiet.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, 752f * mucNhiet), 26f);
            thanhNhiet.color = Color.Lerp(new Color(0.55f, 0.12f, 0.06f), new Color(1f, 0.85f, 0.4f), mucNhiet);
        }
        if (anhSat != null)
        {
            Color mac = Color.Lerp(new Color(0.35f, 0.3f, 0.3f), new Color(1f, 0.55f, 0.15f), mucNhiet);
            // nhayDen is set 0.15 s ahead on each strike, giving a white flash of weight 0.9 that
            // fades to 0 over those 0.15 s.
            anhSat.color = Color.Lerp(mac, Color.white, Mathf.Clamp01(nhayDen - Time.unscaledTime) * 6f);
        }
        // If the server has not replied within the 4 seconds set in henChoRen, the wait is dropped
        // so the player can try again.
        if (choRen && Time.unscaledTime >= henChoRen)
        {
            choRen = false;
            renGo.Clear();
            ToCham(0);
        }
        bool nguoiQua = mucNhiet <= 0f && !renXong;
        // Comparing against the label text applies the cold-iron change only once, not on every
        // call.
        if (nguoiQua && !choRen && chuRen != null && chuNghe != null && chuNghe.text != L.T("Nung lại"))
        {
            chuNghe.text = L.T("Nung lại");
            chuRen.text = L.T("Thanh sắt nguội mất rồi! Bấm \"Nung lại\" để nung (nhịp sẽ khác).");
            chuRen.color = TcUi.RUBY;
            renGo.Clear();
            ToCham(0);
        }
        // Tapping needs warm iron and no pending request or playback. Listening stays enabled
        // while cold because the same button then reheats.
        if (nutGo != null) nutGo.interactable = !choRen && !dangNghe && !nguoiQua && !renXong;
        if (nutNghe != null) nutNghe.interactable = !choRen && !dangNghe && !renXong;
    }

    private void NungLai()
    {
        // Reheating uses the same wait and 4-second timeout as an attempt; the server reply is
        // expected to reset the timer.
        if (choRen) return;
        choRen = true;
        henChoRen = Time.unscaledTime + 4f;
        PlayerStats.Instance?.CmdNvBatDauRen();
    }

    private IEnumerator NgheMau()
    {
        // The guard stops overlapping playback and playback while a request is pending or after
        // the last pattern.
        if (dangNghe || choRen || renCd >= renMau.Count) yield break;
        dangNghe = true;
        renGo.Clear();
        ToCham(0);
        if (chuRen != null) { chuRen.text = L.T("Nghe cho kỹ..."); chuRen.color = GiaoDienChung.KEM; }
        // Background music is lowered during playback and restored to full volume on every way out
        // below.
        NhacNen.HaTam(0.2f);
        yield return new WaitForSecondsRealtime(0.35f);
        int[] m = renMau[renCd];
        // A pattern of n intervals plays n+1 strikes; [400, 600] strikes at 0, 0.4 and 1.0 s and
        // lights 1, 2, then 3 dots.
        for (int i = 0; i <= m.Length; i++)
        {
            // Closing the panel mid-playback stops the loop and restores the music.
            if (bangRen == null) { NhacNen.HaTam(1f); yield break; }
            HopNhac.ChoiKeng(0);
            nhayDen = Time.unscaledTime + 0.15f;
            ToCham(i + 1);
            if (i < m.Length) yield return new WaitForSecondsRealtime(m[i] / 1000f);
        }
        yield return new WaitForSecondsRealtime(0.5f);
        NhacNen.HaTam(1f);
        if (bangRen == null) yield break;
        ToCham(0);
        dangNghe = false;
        if (chuRen != null) { chuRen.text = L.T("Tới lượt bạn! Bấm \"GÕ!\" đúng nhịp vừa nghe."); chuRen.color = GiaoDienChung.TD; }
    }

    private void GoBua()
    {
        // Taps are ignored while waiting, listening, finished, or once the iron is cold.
        if (choRen || dangNghe || renXong || NhietDo() <= 0f) return;
        if (renCd >= renMau.Count || PlayerStats.Instance == null) return;
        float now = Time.unscaledTime;
        // A gap of more than 2.5 s since the last tap starts a new sequence, and this tap becomes
        // its first.
        if (renGo.Count > 0 && now - renGo[renGo.Count - 1] > 2.5f) renGo.Clear();
        renGo.Add(now);
        HopNhac.ChoiKeng(1);
        nhayDen = now + 0.15f;
        ToCham(renGo.Count);
        int so = NhiemVu14DuLieu.SO_NHAT[renCd];
        // A stage needs SO_NHAT[renCd] taps; judging starts only once that many are collected.
        if (renGo.Count < so) return;
        int[] inervals = new int[so - 1];
        for (int i = 0; i < inervals.Length; i++)
            inervals[i] = Mathf.RoundToInt((renGo[i + 1] - renGo[i]) * 1000f);
        renGo.Clear();
        choRen = true;
        // The server's reply goes to KhiCoKetQuaRen; without one, CapNhatBangRen unlocks input
        // after 4 s.
        henChoRen = now + 4f;
        if (chuRen != null) { chuRen.text = "..."; chuRen.color = GiaoDienChung.KEM; }
        PlayerStats.Instance.CmdNvRenGo(renCd, inervals);
    }

    private void KhiCoKetQuaRen(int cd, int kq)
    {
        choRen = false;
        renGo.Clear();
        if (bangRen == null) return;
        // Code -3 moves the heat start far into the past, so the iron reads cold at once and the
        // player must reheat.
        if (kq == -3) { renBatDau = -9999f; return; }
        // -1 means the stage passed. A result of 0 or more is the index of the wrong interval,
        // shown as strike kq+2 because interval i ends at strike i+2. Any other negative value
        // means the wrong number of strikes.
        if (kq != -1)
        {
            ToCham(0);
            if (chuRen != null)
            {
                chuRen.text = kq >= 0
                    ? L.F("Lệch nhịp ở nhát thứ {0}! Nghe lại rồi gõ lại.", kq + 2)
                    : L.T("Sai số nhát rồi! Gõ lại nhé.");
                chuRen.color = TcUi.RUBY;
            }
            return;
        }
        // Passing the last stage finishes the forge; otherwise the next stage's dots and label are
        // drawn.
        if (cd >= NhiemVu14DuLieu.CONG_DOAN.Length - 1)
        {
            renXong = true;
            StartCoroutine(RenXong());
            return;
        }
        renCd = cd + 1;
        HopNhac.ChoiDay(new[] { 2, 4 }, 0.12f, null);
        VeCongDoan(L.F("Đạt! Sang công đoạn {0}. Nghe mẫu mới nào.", L.T(NhiemVu14DuLieu.CONG_DOAN[renCd])), TcUi.XANH);
    }

    private IEnumerator RenXong()
    {
        // Lights every dot as the finished look before the closing delay.
        ToCham(chamRen.Count);
        if (chuRen != null) { chuRen.text = L.T("Xèo...! Con dao ra lò!"); chuRen.color = GiaoDienChung.VANG; }
        HopNhac.ChoiKeng(2);
        yield return new WaitForSecondsRealtime(2.2f);
        DongBangRen();
        // The panel closes before the follow-up dialogue opens on its first page, with vuaXongNv14
        // set for that dialogue.
        vuaXongNv14 = true;
        trang = 0;
        MoHoiThoai("NPC_UpgradeEquipment");
    }

    private void VeNghiPham13(NvChinhTienDo td)
    {
        int ix = NhiemVu13DuLieu.ChiSo(maHoiThoai);
        // An id that matches no suspect closes the dialogue.
        if (ix < 0) { DongHoiThoai(); return; }
        NhiemVu13DuLieu.NghiPham np = NhiemVu13DuLieu.NGHI_PHAM[ix];
        string ten = L.T(np.ten);

        // vachKetQua 1 is a correct accusation, shown as paged LOI_DUNG text; each page is
        // formatted with the suspect's name, and the last page's button clears the result.
        if (vachKetQua == 1)
        {
            string[] vb = NhiemVu13DuLieu.LOI_DUNG;
            int i = Mathf.Clamp(trang, 0, vb.Length - 1);
            TrangChu(L.F(vb[i], ten), $"{i + 1}/{vb.Length}");
            if (i < vb.Length - 1) NutDuoi(L.T("Tiếp"), () => { trang++; VeHoiThoai(); });
            else NutDuoi(L.T("Về báo Quản Giáo"), () => { vachKetQua = 0; DongHoiThoai(); });
            return;
        }
        // vachKetQua 2 is a wrong accusation; this result screen shows no matter which quest step
        // is current.
        if (vachKetQua == 2)
        {
            TrangChu(L.F("{0} nhíu mày: \"Cháu nói linh tinh gì thế?\"\n\nĐâu đó vang lên tiếng cười khúc khích... Bóng sương đã trốn sang người khác. Ai cũng kể chuyện khác đi, phải hỏi lại từ đầu!", ten), null);
            NutDuoi(L.T("Đóng"), () => { vachKetQua = 0; DongHoiThoai(); });
            return;
        }
        // Questioning and accusing are offered only during step 1 of the quest.
        if (td.buoc != 1) { DongHoiThoai(); return; }

        // While a request is pending, only a placeholder is shown and no buttons are offered.
        if (choKetQua) { TrangChu(L.T("..."), null); return; }
        if (xacNhanVach)
        {
            TrangChu(L.F("Chắc chắn {0} là bóng sương đội lốt?\n\nVạch nhầm thì bóng sương trốn sang người khác, ai cũng kể chuyện khác đi và bạn phải hỏi lại cả 12 người.", ten), null);
            NutPhu(L.T("Thôi"), () => { xacNhanVach = false; VeHoiThoai(); });
            NutDuoi(L.T("Chắc chắn"), () =>
            {
                // Checking choKetQua again inside the button stops a double click from sending the
                // accusation twice.
                if (choKetQua) return;
                choKetQua = true;
                xacNhanVach = false;
                PlayerStats.Instance?.CmdNvVachMat(np.ma);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }
        // A suspect not yet questioned offers only the question button; the server's reply is
        // expected to add their id to td.nghe.
        if (!td.nghe.Contains(np.ma))
        {
            TrangChu(L.F("Bạn hỏi {0} vài câu về công việc hằng ngày...", ten), null);
            NutDuoi(L.T("Hỏi chuyện"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNghe(np.ma);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }
        // The statement comes from td.gmCau at this suspect's index; if that list is too short,
        // "..." is shown.
        string cau = ix < td.gmCau.Count ? NhiemVu13DuLieu.Cau(ix, td.gmCau[ix]) : null;
        int da = SoDaHoiNv13(td);
        int n = NhiemVu13DuLieu.NGHI_PHAM.Length;
        string noi = (cau != null ? "\"" + L.T(cau) + "\"" : "...") + "\n\n"
            + (da >= n ? L.T("Đã hỏi đủ 12 người. Nghĩ ai nói sai thì vạch mặt người đó.")
                       : L.F("Hỏi đủ 12 người mới vạch mặt được · đã hỏi {0}/{1}.", da, n));
        TrangChu(noi, null);
        // The accuse button appears only after every suspect in NGHI_PHAM has been questioned.
        if (da >= n) NutPhu(L.T("Vạch mặt"), () => { xacNhanVach = true; VeHoiThoai(); });
        NutDuoi(L.T("Đóng"), DongHoiThoai);
    }

    /// <summary>Phan hoi vach mat thi vang ve, du hop thoai he mat cung phai hien.</summary>
    private void KhiCoKetQuaVachMat(bool dung, string ma)
    {
        choKetQua = false;
        // The dialogue for the accused suspect is reopened if it was closed or another one is
        // showing, so the result is always seen.
        if (hoiThoai == null || maHoiThoai != ma) MoHoiThoai(ma);
        vachKetQua = dung ? 1 : 2;
        trang = 0;
        xacNhanVach = false;
        // A correct accusation plays a rising run of notes and a wrong one a falling run.
        if (dung) HopNhac.ChoiDay(new[] { 2, 4, 6, 4, 6 }, 0.12f, null);
        else HopNhac.ChoiDay(new[] { 4, 2, 0 }, 0.18f, null);
        VeHoiThoai();
    }

    private void MoBangKbb()
    {
        DongHoiThoai(); DongBang(); DongSo(); DongBangNhac(); DongBangGhep(); DongBangKbb();
        NvChinhTienDo td = TD;
        // The panel opens only during step 1 of quest 11.
        if (td == null || td.nv != 11 || td.buoc != 1) return;
        // Out-of-range opponent indexes are clamped to the first or last opponent.
        int ix = Mathf.Clamp(td.kbbNguoi, 0, NhiemVu11DuLieu.CAO_THU.Length - 1);
        NhiemVu11DuLieu.CaoThu thu = NhiemVu11DuLieu.CAO_THU[ix];
        // moc is the number of wins in a row needed, at least 1, with one dot per win.
        int moc = Mathf.Max(1, NhiemVuChinhConfig.Lay().soThangLienNv11);
        RectTransform khung = GiaoDienChung.DungBang(transform, "BangKeoBuaBao", L.T("Kéo Búa Bao"), new Vector2(1200f, 840f),
            THU_TU_SO, DongBangKbb, out bangKbb);
        choKbb = false;

        GiaoDienChung.Chu(khung, "Ten", L.F("Cao thủ {0}/{1} · {2}", ix + 1, NhiemVu11DuLieu.CAO_THU.Length, L.T(thu.ten)),
            new Vector2(0f, 320f), new Vector2(1100f, 44f), 30f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(khung, "NhanThang", L.T("Thắng liền"), new Vector2(-260f, 255f), new Vector2(200f, 40f),
            22f, GiaoDienChung.KEM, TextAlignmentOptions.Right, false);
        chamThang = new Image[moc];
        for (int i = 0; i < moc; i++)
            chamThang[i] = GiaoDienChung.Anh(khung, "Cham" + i, new Vector2(-120f + i * 56f, 255f), new Vector2(40f, 40f),
                HinhTron(), new Color(0.2f, 0.14f, 0.08f, 1f), false);
        // san cuoc
        RectTransform san = GiaoDienChung.Khung(khung, "San", new Vector2(0f, 105f), new Vector2(1000f, 220f));
        GiaoDienChung.Chu(san, "NhanBan", L.T("Bạn"), new Vector2(-300f, 75f), new Vector2(300f, 36f), 22f,
            TcUi.MO, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(san, "NhanNpc", L.T(thu.ten), new Vector2(300f, 75f), new Vector2(360f, 36f), 22f,
            TcUi.MO, TextAlignmentOptions.Center, true);
        chuBan = GiaoDienChung.Chu(san, "Ban", "?", new Vector2(-300f, 5f), new Vector2(340f, 80f), 56f, GiaoDienChung.TD,
            TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(san, "VS", "VS", new Vector2(0f, 5f), new Vector2(120f, 80f), 40f, TcUi.MO,
            TextAlignmentOptions.Center, true);
        chuNpc = GiaoDienChung.Chu(san, "Npc", "?", new Vector2(300f, 5f), new Vector2(340f, 80f), 56f, GiaoDienChung.TD,
            TextAlignmentOptions.Center, true);
        chuKetQua = GiaoDienChung.Chu(san, "KetQua", L.T("Chọn Kéo, Búa hoặc Bao"), new Vector2(0f, -70f),
            new Vector2(900f, 44f), 28f, GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
        GiaoDienChung.Chu(khung, "NhanLS", L.T("Ba ván gần nhất"), new Vector2(0f, -40f), new Vector2(1000f, 32f),
            20f, TcUi.MO, TextAlignmentOptions.Center, false);
        chuLichSu = GiaoDienChung.Chu(khung, "LichSu", "", new Vector2(0f, -110f), new Vector2(1000f, 100f),
            21f, GiaoDienChung.KEM, TextAlignmentOptions.Top, false);

        nutNuoc = new Button[3];
        for (int i = 0; i < 3; i++)
        {
            // Each listener captures its own copy n, so every button sends its own move rather
            // than a shared loop variable.
            int n = i;
            nutNuoc[i] = GiaoDienChung.NutVang(khung, "Nuoc" + i, L.T(NhiemVu11DuLieu.TEN_NUOC[i]),
                new Vector2(-330f + i * 330f, -245f),
                new Vector2(280f, 100f), 38f, out _);
            nutNuoc[i].onClick.AddListener(() => RaNuoc(n));
        }
        TextMeshProUGUI goiY = GiaoDienChung.Chu(khung, "GoiY", "\"" + L.T("Cái tay nào cũng có thói quen của nó...") + "\"",
            new Vector2(0f, -345f), new Vector2(1100f, 36f), 21f, TcUi.MO, TextAlignmentOptions.Center, false);
        goiY.fontStyle = FontStyles.Italic;
        VeLaiKbb();
    }

    private void DongBangKbb()
    {
        if (bangKbb != null) Destroy(bangKbb);
        bangKbb = null;
        // Clearing choKbb stops any pending timeout from redrawing a closed panel.
        chuBan = chuNpc = chuKetQua = chuLichSu = null;
        chamThang = null;
        nutNuoc = null;
        choKbb = false;
    }

    private void VeLaiKbb()
    {
        // Dots light up to the current win streak, which KhiCoKetQuaKbb sets from the server.
        if (chamThang != null)
            for (int i = 0; i < chamThang.Length; i++)
                if (chamThang[i] != null)
                    chamThang[i].color = i < thangLienKbb ? GiaoDienChung.VANG : new Color(0.2f, 0.14f, 0.08f, 1f);
        if (chuLichSu != null)
        {
            StringBuilder sb = new StringBuilder();
            // The list is written newest first. Each record holds the player's move, the
            // opponent's move and the result, where 1 is a win, 2 a loss and anything else a draw.
            for (int i = lichSuKbb.Count - 1; i >= 0; i--)
            {
                int[] v = lichSuKbb[i];
                sb.Append(L.F("Bạn {0}  ·  Đối thủ {1}  →  {2}",
                    L.T(NhiemVu11DuLieu.TEN_NUOC[v[0]]), L.T(NhiemVu11DuLieu.TEN_NUOC[v[1]]),
                    v[2] == 1 ? L.T("Thắng") : v[2] == 2 ? L.T("Thua") : L.T("Hoà"))).Append('\n');
            }
            chuLichSu.text = sb.ToString();
        }
        if (nutNuoc != null)
            foreach (Button b in nutNuoc)
                if (b != null) b.interactable = !choKbb;
    }

    private void RaNuoc(int nuoc)
    {
        // Only one move can be pending at a time.
        if (choKbb || PlayerStats.Instance == null) return;
        choKbb = true;
        // henKbb works as a token for this move, so MoKhoaKbb can tell whether a later move has
        // started since.
        henKbb = Time.unscaledTime;
        if (chuBan != null) chuBan.text = L.T(NhiemVu11DuLieu.TEN_NUOC[nuoc]);
        if (chuNpc != null) chuNpc.text = "...";
        if (chuKetQua != null) { chuKetQua.text = L.T("Oẳn tù tì..."); chuKetQua.color = GiaoDienChung.KEM; }
        VeLaiKbb();
        PlayerStats.Instance.CmdNvKbb(nuoc);
        StartCoroutine(MoKhoaKbb());
    }

    private IEnumerator MoKhoaKbb()
    {
        // A move at 10 s that is answered, followed by a new move at 12 s, changes henKbb, so the
        // first timer does nothing at 14 s and cannot unlock the second move early.
        float batDau = henKbb;
        yield return new WaitForSecondsRealtime(4f);
        // Het gio ma van cho ket qua: mo nut cho ra nuoc lai
        if (choKbb && henKbb == batDau) { choKbb = false; VeLaiKbb(); }
    }

    private void KhiCoKetQuaKbb(int nguoi, int npc, int kq, int thangLien, int caoThu, bool haGuc)
    {
        // Moves outside 0 to 2 would index past TEN_NUOC, so such results are dropped.
        if (nguoi < 0 || nguoi > 2 || npc < 0 || npc > 2) return;
        lichSuKbb.Add(new[] { nguoi, npc, kq });
        while (lichSuKbb.Count > 3) lichSuKbb.RemoveAt(0);
        thangLienKbb = thangLien;
        StartCoroutine(LatNuoc(nguoi, npc, kq, caoThu, haGuc));
    }
}
