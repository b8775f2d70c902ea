/*
 * Builds and drives four quest screens in the same UI class: the NV21 bag-weighing panel, the
 * quest 18 petition dialogue pages, the NV16 box-matching panel and the quest 15 trading dialogue.
 * Neither panel is updated in place. Every click changes a field such as canTrai, canPhai, chiBao
 * or chiNang and then rebuilds the whole panel, so each build reads its state fresh. Player
 * actions go to the server through PlayerStats.Instance commands and set choKetQua or choLat to
 * block repeat sends. The KhiCoKetQua callbacks clear those flags, apply the result and redraw.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ---------------- Cân bao (NV21) ----------------
    // Đòn cân nằm ngang giữa panel; mỗi đĩa treo bằng một sợi dây dọc từ đầu đòn xuống.
    private void MoBangCan()
    {
        // The other panels and this panel are closed before rebuilding, so the repeated calls from
        // the click handlers never stack copies of the panel.
        DongHoiThoai();
        DongBang();
        DongBangCan();
        var td = TD;
        // The panel only opens during step 1 of quest 21. In any other state the earlier close
        // calls simply leave nothing open.
        if (td == null || td.nv != 21 || td.buoc != 1) return;
        var cau = NhiemVuChinhConfig.Lay();
        int luot = td.cbKq.Count;
        // The remaining weighings are the configured count minus the results already recorded,
        // floored at zero. For example, with 3 allowed and 2 results the label reads 1 and turns
        // RUBY.
        int con = Mathf.Max(0, cau.soLanCanNv21 - luot);
        int cho = GiayChoCan21();
        // This validity check controls whether the weigh button can be pressed.
        bool daDu = NhiemVu21DuLieu.HopLe(canTrai, canPhai);

        RectTransform bang = GiaoDienChung.DungBang(transform, "BangCanBao", L.T("Cân Bao Hạt"),
            new Vector2(1600, 980), THU_TU_SO, DongBangCan, out bangCan);
        GiaoDienChung.Chu(bang, "Con", L.F("Còn {0} lần cân", con), new Vector2(-480, 405),
            new Vector2(560, 44), 28, con <= 1 ? TcUi.RUBY : GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        if (td.cbLanSai > 0)
        {
            GiaoDienChung.Chu(bang, "Sai", L.F("Đã chỉ sai {0} lần", td.cbLanSai), new Vector2(480, 405),
                new Vector2(560, 44), 22, TcUi.RUBY, TextAlignmentOptions.Right, false);
        }

        int kqNgay = 0;
        // The last result drives the beam only while the pans hold exactly the bags of the last
        // weighing. Moving any bag resets the beam to level.
        if (luot > 0 && luot <= td.cbTrai.Count && luot <= td.cbPhai.Count
            && td.cbTrai[luot - 1] == canTrai && td.cbPhai[luot - 1] == canPhai) kqNgay = td.cbKq[luot - 1];
        // A stored result of 1 rotates the beam 9 degrees, and -1 rotates it -9 degrees.
        float gocXa = kqNgay * 9f;

        // Giàn cân.
        Vector2 tam = new Vector2(0, 320);
        GiaoDienChung.Anh(bang, "De", new Vector2(0, 112), new Vector2(220, 18), null, MAU_GO, false);
        GiaoDienChung.Anh(bang, "Cot", new Vector2(0, 216), new Vector2(18, 210), null, MAU_GO, false);
        GiaoDienChung.Anh(bang, "Don", tam, new Vector2(720, 14), null, MAU_GO, false)
            .rectTransform.localRotation = Quaternion.Euler(0, 0, gocXa);
        GiaoDienChung.Anh(bang, "Chot", tam, new Vector2(30, 30), null, GiaoDienChung.VANG, false);

        // Each pan hangs from a beam end placed 355 units from the pivot along the rotated beam.
        // At 9 degrees the right end lands near (351, 375.5) and the left end near (-351, 264.5).
        float goc = gocXa * Mathf.Deg2Rad;
        for (int ben = 0; ben < 2; ben++)
        {
            float s = ben == 0 ? -1f : 1f; // đĩa trái nằm bên trái tâm đòn
            Vector2 dau = tam + new Vector2(s * 355 * Mathf.Cos(goc), s * 355 * Mathf.Sin(goc));
            // The rope is 90 tall and centred 45 below the end, so it runs from the beam end down
            // to the pan.
            GiaoDienChung.Anh(bang, "Day" + ben, dau + new Vector2(0, -45), new Vector2(3, 90), null, MAU_GO, false);
            Vector2 dia = dau + new Vector2(0, -92);
            GiaoDienChung.Anh(bang, "Dia" + ben, dia, new Vector2(250, 16), null,
                ben == 0 ? MAU_TRAI : MAU_PHAI, false);
            int mat = ben == 0 ? canTrai : canPhai;
            int dem = 0;
            // Bit i of a mask stands for bag i+1. The counter dem advances only for bags on this
            // pan, so the bags pack six per row 40 units apart. The seventh bag, dem 6, starts a
            // second row at x -100, y +68.
            for (int i = 0; i < 12; ++i)
            {
                if ((mat & (1 << i)) == 0) continue;
                Vector2 vi = dia + new Vector2(-100 + (dem % 6) * 40f, 28 + (dem / 6) * 40f);
                Image tren = GiaoDienChung.Anh(bang, "Tren" + ben + "_" + i, vi, new Vector2(36, 36),
                    cau.anhBaoNv21, cau.anhBaoNv21 != null ? Color.white : MAU_BAO, false);
                GiaoDienChung.Chu(tren.transform, "So", (i + 1).ToString(), Vector2.zero, new Vector2(36, 36), 18, GiaoDienChung.NAU, TextAlignmentOptions.Center, true);
                dem++;
            }
        }

        string ketQua = "";
        // The result line appears for a tilted result, or for a level beam when the pans still
        // match the last recorded weighing, which covers a balanced result.
        if (kqNgay != 0 || (luot > 0 && gocXa == 0 && td.cbTrai[luot - 1] == canTrai && td.cbPhai[luot - 1] == canPhai))
            ketQua = L.F("Lần {0}: {1}", luot, L.T(NhiemVu21DuLieu.TenKq(td.cbKq[luot - 1])));
        GiaoDienChung.Chu(bang, "KqCan", ketQua, new Vector2(0, 75), new Vector2(900, 40),
            26, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        // Mười hai bao dưới đĩa; chạm lần lượt: đĩa trái → đĩa phải → bỏ xuống.
        for (int i = 0; i < 12; ++i)
        {
            int k = i;
            bool trai = (canTrai & (1 << i)) != 0, phai = (canPhai & (1 << i)) != 0;
            // The twelve bag buttons sit 108 apart from -594 to 594, centred on the panel.
            Vector2 vi = new Vector2(-594 + i * 108f, -5);
            Image nut = GiaoDienChung.Anh(bang, "Bao" + i, vi, new Vector2(98, 108),
                TcUi.The, trai ? MAU_TRAI : phai ? MAU_PHAI : GiaoDienChung.VANG, true);
            Image ruot = GiaoDienChung.Anh(nut.transform, "Ruot", new Vector2(0, 8), new Vector2(70, 70),
                cau.anhBaoNv21, cau.anhBaoNv21 != null ? Color.white : MAU_BAO, false);
            GiaoDienChung.Chu(ruot.transform, "So", (i + 1).ToString(), Vector2.zero, new Vector2(70, 70), 32, GiaoDienChung.NAU, TextAlignmentOptions.Center, true);
            GiaoDienChung.Chu(nut.transform, "Ben", trai ? L.T("trái") : phai ? L.T("phải") : "", new Vector2(0, -40),
                new Vector2(96, 24), 17, GiaoDienChung.NAU, TextAlignmentOptions.Center, false);
            nut.raycastTarget = true;
            // Each tap cycles a bag from off to left to right to off. Moving a bag to the right
            // clears its left bit, so a bag is never on both pans.
            nut.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                int bit = 1 << k;
                if ((canTrai & bit) != 0) { canTrai &= ~bit; canPhai |= bit; }
                else if ((canPhai & bit) != 0) canPhai &= ~bit;
                else canTrai |= bit;
                MoBangCan();
            });
        }

        int nTr = NhiemVu21DuLieu.Dem(canTrai), nPh = NhiemVu21DuLieu.Dem(canPhai);
        GiaoDienChung.Chu(bang, "Dem", L.F("Đĩa trái: {0} bao  ·  Đĩa phải: {1} bao", nTr, nPh),
            new Vector2(-400, -110), new Vector2(640, 40), 22,
            nTr == nPh ? GiaoDienChung.KEM : TcUi.RUBY, TextAlignmentOptions.Left, false);

        var nutCan = GiaoDienChung.NutVang(bang, "Can", cho > 0 ? L.F("Chờ {0} giây", cho) : L.T("Cân!"),
            new Vector2(170, -110), new Vector2(250, 64), 26, out TextMeshProUGUI _);
        // Weighing needs a valid load, at least one weighing left and no active wait.
        nutCan.interactable = daDu && con > 0 && cho <= 0;
        nutCan.onClick.AddListener(() =>
        {
            // choKetQua blocks a second send until a result arrives. The masks are checked again
            // because the button was built from an older state.
            if (choKetQua || !NhiemVu21DuLieu.HopLe(canTrai, canPhai)) return;
            choKetQua = true;
            HopNhac.ChoiKeng(0);
            PlayerStats.Instance?.CmdNvCanBao(canTrai, canPhai);
            StartCoroutine(MoKhoaLenDay());
        });
        GiaoDienChung.NutVang(bang, "Bo", L.T("Bỏ hết xuống"), new Vector2(460, -110), new Vector2(270, 64),
            24, out TextMeshProUGUI _).onClick.AddListener(() =>
        {
            // Both masks are cleared together, which empties both pans before the rebuild.
            canTrai = canPhai = 0;
            MoBangCan();
        });

        // Sổ cân ghi từng phép cân.
        RectTransform sach = GiaoDienChung.Khung(bang, "SoCan", new Vector2(-370, -300), new Vector2(800, 260));
        GiaoDienChung.Chu(sach, "TieuDe", L.T("Sổ cân"), new Vector2(0, 100),
            new Vector2(760, 36), 24, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        if (luot == 0)
            GiaoDienChung.Chu(sach, "Trong", L.T("Chưa cân lần nào. Chạm vào bao để đặt lên đĩa: chạm 1 lần = đĩa trái, 2 lần = đĩa phải, 3 lần = bỏ xuống."), new Vector2(0, 10),
                new Vector2(760, 120), 20, TcUi.MO, TextAlignmentOptions.TopLeft, false);
        // Each recorded weighing gets one row, 40 units below the previous one. The loop also
        // stops at the shorter history list so indexing stays in range.
        for (int i = 0; i < luot && i < td.cbTrai.Count && i < td.cbPhai.Count; ++i)
        {
            TextMeshProUGUI ch = GiaoDienChung.Chu(sach, "Lan" + i, DongCan(td, i), new Vector2(0, 55 - i * 40f), new Vector2(760, 38), 21,
                GiaoDienChung.KEM, TextAlignmentOptions.Left, false);
            // Auto-sizing between 13 and 21 lets long log lines shrink to fit the 760-wide row.
            ch.enableAutoSizing = true;
            ch.fontSizeMin = 13;
            ch.fontSizeMax = 21;
        }

        // Chỉ ra bao bị tráo.
        RectTransform chi = GiaoDienChung.Khung(bang, "Chi", new Vector2(420, -300), new Vector2(680, 260));
        GiaoDienChung.Chu(chi, "TieuDe", L.T("Bao bị tráo là..."), new Vector2(0, 100),
            new Vector2(640, 36), 24, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        GiaoDienChung.NutVang(chi, "Lui", "<", new Vector2(-200, 40), new Vector2(80, 64), 34,
            out TextMeshProUGUI _).onClick.AddListener(() =>
        {
            // The selection wraps, so both -1 (nothing chosen) and 0 step back to 11. Indices 0 to
            // 11 are shown as bags 1 to 12.
            chiBao = chiBao <= 0 ? 11 : chiBao - 1;
            MoBangCan();
        });
        GiaoDienChung.Chu(GiaoDienChung.Khung(chi, "OSo", new Vector2(0, 40), new Vector2(260, 64)),
            "Chu", chiBao >= 0 ? L.F("Bao số {0}", chiBao + 1) : L.T("Chọn bao"), Vector2.zero,
            new Vector2(250, 56), 27, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
        GiaoDienChung.NutVang(chi, "Toi", ">", new Vector2(200, 40), new Vector2(80, 64), 34,
            out TextMeshProUGUI _).onClick.AddListener(() =>
        {
            // Stepping forward from -1 or from 11 lands on 0.
            chiBao = chiBao < 0 || chiBao >= 11 ? 0 : chiBao + 1;
            MoBangCan();
        });
        for (int sn = 0; sn < 2; sn++)
        {
            // Button 0 sets chiNang to 1 (heavier) and button 1 sets it to 0 (lighter). -1 means
            // nothing has been picked yet, and the picked option gets a bullet and RUBY text.
            int gia = 1 - sn;
            string tenGia = gia == 1 ? L.T("Nặng hơn") : L.T("Nhẹ hơn");
            var nutGia = GiaoDienChung.NutVang(chi, "Nang" + sn, (chiNang == gia ? "• " : "") + tenGia,
                new Vector2(-120 + sn * 240f, -30), new Vector2(220, 56), 23, out TextMeshProUGUI txGia);
            if (chiNang == gia) txGia.color = TcUi.RUBY;
            nutGia.onClick.AddListener(() => { chiNang = gia; MoBangCan(); });
        }
        var nutChi = GiaoDienChung.NutVang(chi, "ChiRa", L.T("Chỉ cho Quản Lý Đất"), new Vector2(0, -95),
            new Vector2(420, 58), 24, out TextMeshProUGUI _);
        // An answer can be sent only when both a bag and heavier or lighter are chosen and no wait
        // is running.
        nutChi.interactable = chiBao >= 0 && chiNang >= 0 && cho <= 0;
        nutChi.onClick.AddListener(() =>
        {
            if (choKetQua || chiBao < 0 || chiNang < 0) return;
            choKetQua = true;
            if (chuCanKq != null) { chuCanKq.text = "..."; chuCanKq.color = GiaoDienChung.KEM; }
            // The bag goes as a 0-based index together with a flag that is true for heavier.
            PlayerStats.Instance?.CmdNvChiBao(chiBao, chiNang == 1);
            StartCoroutine(MoKhoaLenDay());
        });

        // The reference is kept so the answer button can overwrite the text with "..." and
        // DongBangCan can drop it.
        chuCanKq = GiaoDienChung.Chu(bang, "Kq", cho > 0 ? L.F("Ta đang gom 12 bao mới về kho, cháu chờ thêm {0} giây nữa nhé.", cho) : "",
            new Vector2(0, -455), new Vector2(1400, 36), 21, TcUi.RUBY, TextAlignmentOptions.Center, false);

        // The choCan21 handle ensures only one countdown runs at a time.
        if (cho > 0 && choCan21 == null) choCan21 = StartCoroutine(DemChoCan21());
    }

    private IEnumerator DemChoCan21()
    {
        // The loop runs while a wait remains and the panel is open. Each real-time second it
        // rebuilds the panel to refresh the countdown text, but not while an answer is pending.
        while (GiayChoCan21() > 0 && bangCan != null)
        {
            yield return new WaitForSecondsRealtime(1f);
            // Bảng còn mở thì dựng lại để cập nhật số giây chờ.
            if (bangCan != null && !choKetQua)
            {
                // The handle is cleared before rebuilding so the rebuild can start the next
                // countdown itself; the current one then ends.
                choCan21 = null;
                MoBangCan();
                yield break;
            }
        }
        choCan21 = null;
    }

    private void DongBangCan()
    {
        // The root and the text reference are both cleared, so later checks on bangCan or chuCanKq
        // see the panel as gone.
        if (bangCan != null) Destroy(bangCan);
        bangCan = null;
        chuCanKq = null;
    }

    private void KhiCoKetQuaChiBao(bool dung, int baoDung, bool nangDung)
    {
        // Both outcomes clear the pending flag, the chosen bag and weight, and both pans, so a
        // retry starts empty.
        choKetQua = false;
        chiBao = -1; chiNang = -1;
        canTrai = canPhai = 0;
        if (dung)
        {
            // A right answer closes the panel, marks the quest just finished, resets the dialogue
            // page and opens the NPC dialogue with a jingle.
            DongBangCan();
            vuaXongNv21 = true;
            trang = 0;
            HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
            MoHoiThoai("NPC_LandLord");
        }
        else
        {
            HopNhac.ChoiLacTong();
            // A wrong answer sets a real-time deadline from the configured regroup seconds, and
            // the warning reveals the right bag and its weight.
            hetChoCan21 = Time.realtimeSinceStartup + NhiemVuChinhConfig.Lay().giayXepLaiNv21;
            GameNotice.Show(L.F("Không phải rồi! Bao bị tráo là bao số {0}, nó {1}. Để ta gom 12 bao khác về, lần này cháu cân kỹ hơn nhé.", baoDung + 1, L.T(nangDung ? "nặng hơn" : "nhẹ hơn")),
                GameNotice.Kind.Warn);
            if (bangCan != null) MoBangCan(); // dựng lại nút "Cân!" đã đổi thành "Chờ N giây"
        }
    }

    private void VeCanBo18(NvChinhTienDo td)
    {
        // Any quest other than 18 is treated as step 3, which falls through to the finished
        // branch.
        int b = td.nv == 18 ? td.buoc : 3;
        switch (b)
        {
            case 0: // Bước 0: nhận lá đơn.
                TrangNhieu(NhiemVu18DuLieu.LOI_GIAO, L.T("Nhận lá đơn"), () =>
                {
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                break;
            case 1: // Bước 1: đang xin chữ ký.
                TrangChu(L.F("Đơn đã có {0}/3 chữ ký. Đứng gần một người chơi khác, bấm \"Xin chữ ký\" dưới chân họ.", td.kyTen.Count));
                NutPhu(L.T("Xem lá đơn"), () => { DongHoiThoai(); bangChon = 18; MoBang(); });
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                break;
            case 2: // Bước 2: đủ chữ ký, nộp đơn.
                TrangChu(L.T("Đủ ba chữ ký rồi à? Để ta xem nào... chữ ký đẹp cả! Cầu mới sắp có rồi."));
                // While the submission is pending the button reads as waiting and ignores taps.
                // VeHoiThoai redraws the page so the new label shows at once.
                NutDuoi(choKetQua ? L.T("Đang chờ...") : L.T("Nộp đơn"), () =>
                {
                    if (choKetQua) return;
                    choKetQua = true;
                    PlayerStats.Instance?.CmdNvNopDon();
                    VeHoiThoai();
                });
                break;
            default: // Đã xong
                // The thank-you pages show once after finishing; clearing vuaXongNv18 switches
                // later visits to the short closing line.
                if (vuaXongNv18)
                {
                    TrangNhieu(NhiemVu18DuLieu.LOI_KET, L.T("Cảm ơn ông!"), () =>
                    {
                        vuaXongNv18 = false;
                        DongHoiThoai();
                    });
                }
                else
                {
                    TrangChu(L.T("Đơn đã gửi lên rồi, đang chờ thợ về làm cầu đấy."));
                    NutDuoi(L.T("Đóng"), DongHoiThoai);
                }
                break;
        }
    }

    // ------------------------- NV16: thú cưng trốn hộp -------------------------
    private void MoBangLat(int soHop, int soLuot)
    {
        DongHoiThoai();
        DongBang();
        DongSo();
        DongBangNhac();
        DongBangGhep();
        DongBangKbb();
        DongBangRen();
        DongBangLat();
        var td = TD;
        if (td == null || td.nv != 16 || td.buoc != 1 || soHop <= 0) return;

        // The column count grows with the box count: over 20 boxes gives 6, over 12 gives 5,
        // otherwise 4. With 16 boxes that is 5 columns and 4 rows.
        int tren = soHop > 20 ? 6 : soHop > 12 ? 5 : 4;
        int hang = Mathf.CeilToInt(soHop / (float)tren);
        // The box size fits the rows into about 620 units, capped at 150. With 4 rows that is
        // min(150, 143) = 143, with a 157 step.
        float hop = Mathf.Min(150f, 620f / hang - 12f), o = hop + 14f;

        RectTransform bang = GiaoDienChung.DungBang(transform, "BangLatHop", L.T("Thú Cưng Trốn Hộp"),
            new Vector2(1300, 900), THU_TU_SO, DongBangLat, out bangLat);
        chuLatSo = GiaoDienChung.Chu(bang, "So", "", new Vector2(0, 345), new Vector2(1100, 44),
            28, GiaoDienChung.TD, TextAlignmentOptions.Center, true);

        // Fresh arrays match the box count, latDau -1 means no first box is open, and both locks
        // start off.
        latHop = new Image[soHop]; latThu = new Image[soHop]; latHoi = new TextMeshProUGUI[soHop];
        latMo = new bool[soHop]; latDau = -1; choLat = khoaLat = false;
        // These offsets centre the grid. For 16 boxes the top row is at 255.5 and the left column
        // at -314.
        float dinh = (hang - 1) * o / 2f + 20f, trai = -(tren - 1) * o / 2f;
        for (int i = 0; i < soHop; i++)
        {
            int k = i;
            Vector2 vi = new Vector2(trai + (i % tren) * o, dinh - (i / tren) * o);
            latHop[i] = GiaoDienChung.Anh(bang, "Hop" + i, vi, new Vector2(hop, hop), TcUi.The, MAU_HOP, true);
            latHop[i].raycastTarget = true;
            latHop[i].gameObject.AddComponent<Button>().onClick.AddListener(() => MoHop(k));
            latHoi[i] = GiaoDienChung.Chu(latHop[i].transform, "Hoi", "?", Vector2.zero,
                new Vector2(hop, hop), hop * 0.45f, GiaoDienChung.VANG, TextAlignmentOptions.Center, true);
            latThu[i] = GiaoDienChung.Anh(latHop[i].transform, "Thu", Vector2.zero,
                new Vector2(hop * 0.82f, hop * 0.82f), null, Color.white, false);
            latThu[i].preserveAspect = true;
            latThu[i].raycastTarget = false;
            // The animal image stays hidden until HienHop reveals the box.
            latThu[i].enabled = false;
        }

        chuLatTT = GiaoDienChung.Chu(bang, "TT", L.T("Mở hai hộp một lượt, tìm hai chú giống nhau!"),
            new Vector2(0, -360), new Vector2(800, 44), 23, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        nutLatLai = GiaoDienChung.NutVang(bang, "LatLai", L.T("Bày lại"), new Vector2(460, -360),
            new Vector2(260, 60), 24, out TextMeshProUGUI _);
        // Reshuffling marks a pending request that stops blocking box taps after 4 seconds even
        // without a reply.
        nutLatLai.onClick.AddListener(() =>
        {
            if (choLat) return;
            choLat = true;
            henChoLat = Time.unscaledTime + 4f;
            PlayerStats.Instance?.CmdNvBatDauLat();
        });
        // The reshuffle button stays hidden until a run ends out of turns.
        nutLatLai.gameObject.SetActive(false);
        GhiSoLat(soLuot, 0);
    }

    private void DongBangLat()
    {
        if (bangLat != null) Destroy(bangLat);
        bangLat = null;
        latHop = latThu = null; latHoi = null; latMo = null;
        chuLatSo = chuLatTT = null; nutLatLai = null;
        latDau = -1; choLat = khoaLat = false;
    }

    private void GhiSoLat(int luot, int soDoi)
    {
        if (chuLatSo == null || latMo == null) return;
        // The pair total is half the box count, and the turn text turns RUBY at 3 turns or fewer.
        chuLatSo.text = L.F("Còn {0} lượt  ·  Bắt được {1}/{2} đôi", luot, soDoi, latMo.Length / 2);
        chuLatSo.color = luot <= 3 ? TcUi.RUBY : GiaoDienChung.TD;
    }

    private void HienHop(int i, string thu, bool hien)
    {
        if (latHop == null || i < 0 || i >= latHop.Length) return;
        // Thú chưa có ảnh thì hiện tên bằng chữ.
        Sprite anh = hien ? NhiemVu16DuLieu.Anh(thu) : null;
        latThu[i].sprite = anh;
        latThu[i].enabled = hien && anh != null;
        // Without a sprite the animal's name is shown as text. Hiding a box restores the "?" mark.
        latHoi[i].text = hien ? (anh == null ? thu : "") : "?";
        latHop[i].color = hien ? MAU_HOP_MO : MAU_HOP;
    }

    private void MoHop(int i)
    {
        // Taps are ignored while the panel is locked, on boxes already matched, on the open first
        // box, or when there is no player to send from.
        if (bangLat == null || khoaLat || latMo == null || i < 0 || i >= latMo.Length || latMo[i] || i == latDau
            || PlayerStats.Instance == null) return;
        // A pending flip blocks new taps for only 3 seconds, so a lost reply cannot freeze the
        // board.
        if (choLat && Time.unscaledTime < henChoLat) return;
        choLat = true;
        henChoLat = Time.unscaledTime + 3f;
        PlayerStats.Instance.CmdNvLat(i);
    }

    private void KhiCoKetQuaLat(int o, string thu, int kq, int luot, int soDoi)
    {
        choLat = false;
        if (bangLat == null || latMo == null || o < 0 || o >= latMo.Length) return;
        HienHop(o, thu, true);
        // Result 0 opens the first box, 1 or 4 is a match, and other values are a miss. The sound
        // index follows the same split.
        HopNhac.ChoiNot(kq == 1 || kq == 4 ? 4 : kq == 0 ? 2 : 0);
        GhiSoLat(luot, soDoi);
        if (kq == 0) { latDau = o; return; }
        // The first box is read and cleared before the cases split; it may be -1, so every use
        // below checks it.
        int a = latDau; latDau = -1;
        if (kq == 1 || kq == 4)
        {
            latMo[o] = true; if (a >= 0) latMo[a] = true;
            latHop[o].color = GiaoDienChung.VANG; if (a >= 0) latHop[a].color = GiaoDienChung.VANG;
            // Result 4 also finishes the board. Result 3 tells UpHop that the turns ran out.
            if (kq == 4) StartCoroutine(LatXong());
            return;
        }
        StartCoroutine(UpHop(a, o, kq == 3));
    }

    private IEnumerator UpHop(int a, int o, bool het)
    {
        // The lock keeps both boxes visible for 0.85 seconds before they flip back.
        khoaLat = true;
        yield return new WaitForSecondsRealtime(0.85f);
        if (bangLat == null) yield break;
        if (het)
        {
            // Out of turns, the board stays locked and offers a reshuffle, and khoaLat is not
            // cleared here.
            if (chuLatTT != null) { chuLatTT.text = L.T("Hết lượt! Lũ thú chạy tán loạn, đổi chỗ hết rồi..."); chuLatTT.color = TcUi.RUBY; }
            if (nutLatLai != null) nutLatLai.gameObject.SetActive(true);
            HopNhac.ChoiLacTong(); // tiếng hỗn loạn lũ thú chạy
            yield break;
        }
        HienHop(a, null, false); HienHop(o, null, false);
        khoaLat = false;
    }

    private IEnumerator LatXong()
    {
        khoaLat = true;
        if (chuLatTT != null) { chuLatTT.text = L.T("Bắt đủ cả rồi!"); chuLatTT.color = GiaoDienChung.VANG; }
        HopNhac.ChoiDay(new int[] { 2, 4, 6, 4, 6 }, 0.12f, null, null, 0);
        // After a 2-second celebration the panel closes and the NPC dialogue opens with the
        // finished flag and first page set.
        yield return new WaitForSecondsRealtime(2f);
        DongBangLat();
        vuaXongNv16 = true; trang = 0;
        MoHoiThoai("NPCPetUpgradeInteraction");
    }

    private void VeDoiDo15(NvChinhTienDo td)
    {
        int i = NhiemVu15DuLieu.ChiSo(maHoiThoai);
        // An unknown dialogue or any step other than 1 closes the dialogue instead of drawing a
        // page.
        if (i < 0 || td.buoc != 1) { DongHoiThoai(); return; }
        var q = NhiemVu15DuLieu.NGUOI[i];
        if (choKetQua)
        {
            TrangChu(L.T("..."));
            return;
        }
        // A person must be asked once before their offer shows; the request goes through the same
        // pending flag.
        if (!td.nghe.Contains(q.ma))
        {
            TrangChu(L.F("Bạn hỏi {0} xem có món gì muốn đổi không...", L.T(q.ten)));
            NutDuoi(L.T("Hỏi chuyện"), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvNghe(q.ma);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
            return;
        }
        // dcNpc stores two values per person: the item they hold, then the item they want. Person
        // 2 uses entries 4 and 5, and a negative held item means nothing left to trade.
        int muon = td.dcNpc[i * 2], cho = td.dcNpc[i * 2 + 1];
        if (muon < 0) { TrangChu(L.T("...")); return; }
        TrangChu(L.F("\"Tôi đang có {0}. Ai mang {1} tới thì tôi đổi ngay!\"", L.T(NhiemVu15DuLieu.TenDo(muon)), L.T(NhiemVu15DuLieu.TenDo(cho)))
            + "\n\n" + L.F("Bạn đang cầm: {0}.", L.T(NhiemVu15DuLieu.TenDo(td.dcCam))));
        NutPhu(L.T("Sổ đổi đồ"), () => { DongHoiThoai(); bangChon = 15; MoBang(); });
        // The trade button appears only when the item the player holds equals the item this person
        // wants.
        if (cho == td.dcCam)
            NutDuoi(L.F("Đổi lấy {0}", L.T(NhiemVu15DuLieu.TenDo(muon))), () =>
            {
                if (choKetQua) return;
                choKetQua = true;
                PlayerStats.Instance?.CmdNvDoiDo(q.ma);
                VeHoiThoai();
                StartCoroutine(MoKhoaLenDay());
            });
        else NutDuoi(L.T("Đóng"), DongHoiThoai);
    }
}
