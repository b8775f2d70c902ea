/*
 * Builds and animates the clockwork gear puzzle panel. Each VeBangBr pass throws away the panel's
 * children, re-runs the gear simulation on the current placements in datBr, and rebuilds the
 * links, gears, distance labels, axles, gear box and right-hand control column from that result.
 * Box slots and most buttons change the shared fields (datBr, chonBr, tangBr, quayBr, vongBr,
 * choBr) and then redraw. While spinning, CapNhatQuayBr advances vongBr and ApDungGocBr turns the
 * gears and both clock hands by the simulated ratios. Installing sends the placements and locks
 * input until KhiCoKetQuaBanhRang or a four-second timeout releases it. A dialogue routine for
 * quest 37 sits alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NhiemVuChinhUI : MonoBehaviour
{
    // ---------------------------------------------------------------------
    // Nhiệm vụ 36 — bộ máy đồng hồ
    // ---------------------------------------------------------------------

    void VeBangBr()
    {
        // Without a panel root or a loaded puzzle there is nothing to draw.
        if (ruotBr == null || deBr == null) return;
        // The old children go, and banhBr is cleared, so the dictionary holds only the gear
        // transforms created in this pass, which are the ones ApDungGocBr rotates.
        for (int i = ruotBr.childCount - 1; i >= 0; i--) Destroy(ruotBr.GetChild(i).gameObject);
        banhBr.Clear();

        var M = deBr.M;
        // The simulation is recomputed on every redraw, so kqBr always matches the datBr being
        // shown.
        kqBr = NhiemVu36De.MoPhong(deBr, datBr);
        // Exam mode hides right/wrong colouring, the spin button and the install button.
        bool thi = Thi(2);

        var khung = GiaoDienChung.Khung(ruotBr, "Khung", TAM_BR, new Vector2(1080f, 560f));
        GiaoDienChung.Anh(khung, "Nen", Vector2.zero, new Vector2(1060f, 540f),
            null, new Color(0.19f, 0.14f, 0.10f, 1f));
        for (int li = 0; li < M.SoLien; li++)
        {
            // Links are stored as flat triples: axle a, axle b, and the layer t the link belongs
            // to (0 is the layer chosen by the "Tầng trước" button).
            int a = M.lien[li * 3], b = M.lien[li * 3 + 1], t = M.lien[li * 3 + 2];
            bool hienTai = t == tangBr;
            // A state of -1 is used when the simulation gave no per-link array. State 1 paints the
            // link green and 2 paints it red, but only outside exam mode. Any other state falls
            // back to the layer colour.
            int tr = kqBr.lien != null && li < kqBr.lien.Length ? kqBr.lien[li] : -1;
            Color mau = !thi && tr == 1 ? new Color(0.45f, 0.88f, 0.45f, 1f)
                      : !thi && tr == 2 ? new Color(1f, 0.35f, 0.30f, 1f)
                      : t == 0 ? MAU_TRUOC : MAU_SAU;
            // Links on the layer being edited stay nearly opaque, and the other layer's links
            // fade.
            mau.a = hienTai ? 0.95f : 0.28f;
            var p1 = new Vector2(M.x[a], M.y[a]);
            var p2 = new Vector2(M.x[b], M.y[b]);
            // The bar sits at the midpoint, is as wide as the link is long, and is turned by
            // atan2. For example, p1 (0,0) and p2 (100,100) give a width of about 141.4 at 45°.
            var doan = GiaoDienChung.Anh(khung, $"Lien{li}", (p1 + p2) / 2f,
                new Vector2((p2 - p1).magnitude, hienTai ? 8f : 5f), null, mau);
            doan.rectTransform.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Atan2(p2.y - p1.y, p2.x - p1.x) * Mathf.Rad2Deg);
            doan.raycastTarget = false;
        }
        // Bánh: tầng sau vẽ trước, tầng trước đè lên.
        foreach (int tang in new[] { 1, 0 })
        {
            for (int t = 0; t < M.SoTruc; t++)
            {
                // Each axle owns two slots, d = axle*2 + layer. datBr[d] is an index into
                // deBr.hop, or negative when empty, and the tooth count r comes from that box
                // entry.
                int d = t * 2 + tang;
                if (datBr[d] < 0) continue;
                int r = deBr.hop[datBr[d]];
                float ban = BanKinhBr(r);
                var mau = tang == 0 ? MAU_TRUOC : MAU_SAU;
                mau.a = tang == tangBr ? 1f : 0.35f;
                var b = GiaoDienChung.Anh(khung, $"Banh{d}", new Vector2(M.x[t], M.y[t]),
                    new Vector2(ban * 2f, ban * 2f), AnhBanhRang(r), mau);
                b.raycastTarget = false;
                // The transform is kept so ApDungGocBr can turn this gear during a spin.
                banhBr[d] = b.rectTransform;
            }
        }
        // Nhãn khoảng cách trên mỗi đường nối, lệch ra một bên.
        for (int li = 0; li < M.SoLien; li++)
        {
            int a = M.lien[li * 3], b = M.lien[li * 3 + 1], t = M.lien[li * 3 + 2];
            bool hienTai = t == tangBr;
            var p1 = new Vector2(M.x[a], M.y[a]);
            var p2 = new Vector2(M.x[b], M.y[b]);
            var dongBr = (p2 - p1).normalized;
            // The perpendicular pushes the label 16 units to the left of the a→b direction, which
            // keeps it off the bar. A direction of (1,0) puts it 16 above the midpoint.
            var ngangBr = new Vector2(-dongBr.y, dongBr.x);
            var viBr = (p1 + p2) / 2f + ngangBr * 16f;
            var nen = GiaoDienChung.Anh(khung, $"NhanNen{li}", viBr, new Vector2(78f, 26f),
                HinhTron(), new Color(0.08f, 0.06f, 0.05f, hienTai ? 0.85f : 0.40f), true);
            nen.raycastTarget = false;
            var mauChu = t == 0 ? MAU_TRUOC : MAU_SAU;
            mauChu.a = hienTai ? 1f : 0.45f;
            GiaoDienChung.Chu(nen.transform, "So", L.F("{0} răng", deBr.khoang[li]), Vector2.zero,
                new Vector2(78f, 26f), 15f, mauChu, TextAlignmentOptions.Center, true).raycastTarget = false;
        }
        // Trục vẽ sau cùng, đè lên chỗ hai đường tắt nhau.
        for (int t = 0; t < M.SoTruc; t++)
        {
            var
                viTriTruc = new Vector2(M.x[t], M.y[t]);
            // The pale ring marks axles that CoTangBr reports for the current layer.
            if (CoTangBr(M, t, tangBr))
                GiaoDienChung.Anh(khung, $"Vien{t}", viTriTruc, new Vector2(40f, 40f), HinhTron(),
                        new Color(1, 1, 1, 0.35f)).raycastTarget = false;
            GiaoDienChung.Anh(khung, $"Truc{t}", viTriTruc, new Vector2(22f, 22f), HinhTron(),
                new Color(0.1f, 0.08f, 0.07f, 1f)).raycastTarget = false;
            // The tooth count is shown only for the gear on the layer being edited.
            int d = t * 2 + tangBr;
            if (datBr[d] >= 0)
                GiaoDienChung.Chu(khung, $"Z{t}", deBr.hop[datBr[d]].ToString(),
                    viTriTruc + new Vector2(0f, 26f), new Vector2(60f, 28f), 20f,
                    new Color(0.15f, 0.09f, 0.04f, 1f), TextAlignmentOptions.Center, true).raycastTarget = false;
            var nhan = GiaoDienChung.Anh(khung, $"TenNen{t}", viTriTruc + new Vector2(0f, -28f),
                new Vector2(96f, 24f), HinhTron(), new Color(0.08f, 0.06f, 0.05f, 0.8f), true);
            nhan.raycastTarget = false;
            GiaoDienChung.Chu(nhan.transform, "Ten", TenTrucBr(M, t), Vector2.zero,
                new Vector2(96f, 24f), 14f,
                t == M.vao || t == M.ra ? new Color(1f, 0.86f, 0.55f, 1f) : new Color(0.92f, 0.88f, 0.8f, 1f),
                TextAlignmentOptions.Center, t == M.vao || t == M.ra).raycastTarget = false;
            // This almost fully transparent 120×120 disc exists only to catch taps. It is created
            // after the axle's visuals, so it is last among them in sibling order.
            var cham = GiaoDienChung.Anh(khung, $"Cham{t}", viTriTruc, new Vector2(120f, 120f), HinhTron(), new Color(1, 1, 1, 0.001f));
            cham.raycastTarget = true;
            var nut = cham.gameObject.AddComponent<Button>();
            // The loop variable is copied because closures would otherwise share t and every
            // button would see its final value.
            int truc = t; nut.onClick.AddListener(() => ChamTrucBr(truc));
        }

        // Hộp bánh răng, xếp theo số răng; bánh đã lắp thì mờ đi.
        var hop = GiaoDienChung.Khung(ruotBr, "Hop", new Vector2(TAM_BR.x, -268f), new Vector2(1080f, 120f));
        // daDung marks box gears already placed. The bounds check skips empty slots (-1) and any
        // index outside the box.
        var daDung = new bool[deBr.hop.Length];
        foreach (var h in datBr) if (h >= 0 && h < daDung.Length) daDung[h] = true;
        var thuTu = new List<int>();
        for (int h = 0; h < deBr.hop.Length; h++) thuTu.Add(h);
        // Gears are sorted by tooth count, with the box index as tie-breaker, so equal-sized gears
        // keep a fixed order from redraw to redraw.
        thuTu.Sort((p, q) => deBr.hop[p] != deBr.hop[q] ? deBr.hop[p].CompareTo(deBr.hop[q]) : p.CompareTo(q));
        // Slots share the 1040-wide row and cap at 88. Eleven gears or fewer get 88; fifteen get
        // about 69.3. Centres run from -520 + buoc*(k+0.5).
        float buoc = Mathf.Min(88f, 1040f / Mathf.Max(1, thuTu.Count));
        for (int k = 0; k < thuTu.Count; k++)
        {
            int h = thuTu[k];
            var tam = new Vector2(-520f + buoc * (k + 0.5f), 0f);
            bool dangChon = h == chonBr;
            var o = GiaoDienChung.Anh(hop, $"O{h}", tam,
                new Vector2(buoc - 6f, 104f), HinhTron(),
                dangChon ? new Color(1f, 0.92f, 0.62f, 1f) : new Color(0.30f, 0.23f, 0.16f, daDung[h] ? 0.35f : 1f), true);
            var banh = GiaoDienChung.Anh(o.transform, "Banh", new Vector2(0f, 10f), new Vector2(64f, 64f),
                AnhBanhRang(deBr.hop[h]), new Color(MAU_TRUOC.r, MAU_TRUOC.g, MAU_TRUOC.b, daDung[h] ? 0.25f : 1f));
            banh.raycastTarget = false;
            var chu = GiaoDienChung.Chu(o.transform, "Z", daDung[h] ? L.T("đã lắp") : L.F("{0} răng", deBr.hop[h]), new Vector2(0f, -36f), new Vector2(buoc - 6f, 26f), 15f,
                dangChon ? new Color(0.25f, 0.15f, 0.05f, 1f) : GiaoDienChung.KEM, TextAlignmentOptions.Center, true);
            chu.raycastTarget = false;
            // Only unplaced gears get a button; placed ones are just dimmed.
            if (!daDung[h])
            {
                o.raycastTarget = true;
                var nut = o.gameObject.AddComponent<Button>();
                int hop2 = h;
                nut.onClick.AddListener(() =>
                {
                    // While an install is pending, selection is frozen.
                    if (choBr) return;
                    quayBr = false; vongBr = 0f;
                    // Tapping the selected gear again deselects it. Any change stops the spin,
                    // since placements may be about to change.
                    chonBr = chonBr == hop2 ? -1 : hop2;
                    VeBangBr();
                });
            }
        }

        var luat = GiaoDienChung.Chu(ruotBr, "Luat",
            L.T("Kim phút 12 vòng → kim giờ đúng 1 vòng, xuôi chiều · hai bánh cùng trục quay cùng nhau · bánh chỉ khớp với bánh CÙNG TẦNG ở trục bên cạnh, tổng số răng phải bằng khoảng cách hai trục."),
            new Vector2(TAM_BR.x, -362f), new Vector2(1080f, 44f), 16f, TcUi.MO, TextAlignmentOptions.Center, false);
        luat.enableAutoSizing = true; luat.fontSizeMin = 11; luat.fontSizeMax = 16;

        // Cột bên phải.
        var phai = GiaoDienChung.Khung(ruotBr, "Phai", new Vector2(560f, -20f), new Vector2(340f, 760f));
        GiaoDienChung.Chu(phai, "Dang", L.T("Đang lắp ở:"), new Vector2(0f, 340f), new Vector2(300f, 30f), 20f, GiaoDienChung.TD, TextAlignmentOptions.Left, true);
        // The ">> " prefix marks which layer is currently being edited.
        GiaoDienChung.NutVang(phai, "Truoc", (tangBr == 0 ? ">> " : "") + L.T("Tầng trước"), new Vector2(-80f, 292f), new Vector2(156f, 54f), 18f, out _)
            .onClick.AddListener(() => { tangBr = 0; VeBangBr(); });
        GiaoDienChung.NutVang(phai, "Sau", (tangBr == 1 ? ">> " : "") + L.T("Tầng sau"), new Vector2(80f, 292f), new Vector2(156f, 54f), 18f, out _)
            .onClick.AddListener(() => { tangBr = 1; VeBangBr(); });
        var camBr = GiaoDienChung.Chu(phai, "Cam",
            chonBr >= 0 ? L.F("Đang cầm bánh {0} răng: chạm một trục để lắp vào tầng này.", deBr.hop[chonBr])
                        : L.T("Chọn bánh trong hộp rồi chạm trục để lắp. Chạm bánh đã lắp (tầng đang chọn) để tháo ra."),
            new Vector2(0f, 228f), new Vector2(310f, 66f), 17f, chonBr >= 0 ? GiaoDienChung.VANG : GiaoDienChung.KEM,
            TextAlignmentOptions.Center, false);
        camBr.enableAutoSizing = true; camBr.fontSizeMin = 12; camBr.fontSizeMax = 17;
        // Đồng hồ nhỏ.
        kimPhutBr = MatDongHoBr(phai, L.T("Kim phút"), new Vector2(-80f, 118f), 44f, 6f);
        kimGioBr = MatDongHoBr(phai, L.T("Kim giờ"), new Vector2(80f, 118f), 30f, 8f);
        chuVongBr = GiaoDienChung.Chu(phai, "Vong", "", new Vector2(0f, 28f), new Vector2(310f, 28f), 16f, GiaoDienChung.KEM, TextAlignmentOptions.Center, false);
        chuVongBr.enableAutoSizing = true; chuVongBr.fontSizeMin = 11; chuVongBr.fontSizeMax = 16;

        // Kết quả.
        var mauKq = kqBr.Dat ? TcUi.XANH : kqBr.trangThai == 2 || kqBr.trangThai == 3 ? TcUi.RUBY : GiaoDienChung.KEM;
        if (thi) mauKq = GiaoDienChung.VANG;
        var kqChu = GiaoDienChung.Chu(phai, "KetQua",
            thi ? L.T("PHÒNG THI: bảng không báo đúng sai. Tự kiểm thật kỹ rồi bấm \"Nộp bài\", mỗi vòng chỉ nộp được một lần.") : ChuKetQuaBr(deBr, kqBr, datBr), new Vector2(0f, -66f), new Vector2(310f, 150f), 19f, mauKq, TextAlignmentOptions.Center, !thi && kqBr.Dat);
        kqChu.enableAutoSizing = true; kqChu.fontSizeMin = 12; kqChu.fontSizeMax = 19;

        // Phòng thi không có "Quay thử".
        TextMeshProUGUI chuQuay;
        var nutQuay = GiaoDienChung.NutVang(phai, "Quay", quayBr ? L.T("Dừng") : L.T("Quay thử"), new Vector2(0f, -176f),
            new Vector2(300f, 60f), 24f, out chuQuay);
        // The button flips its own label instead of redrawing. Starting a spin resets vongBr to
        // zero. Jammed layouts refuse to spin and show the same message as the result text.
        nutQuay.onClick.AddListener(() =>
        {
            if (quayBr) { quayBr = false; chuQuay.text = L.T("Quay thử"); }
            else if (kqBr.trangThai == 2 || kqBr.trangThai == 3)
            {
                HopNhac.ChoiLacTong();
                GameNotice.Show(ChuKetQuaBr(deBr, kqBr, datBr), GameNotice.Kind.Warn);
            }
            else { vongBr = 0f; quayBr = true; chuQuay.text = L.T("Dừng"); }
        });
        if (thi) nutQuay.gameObject.SetActive(false);
        GiaoDienChung.NutVang(phai, "ThaoHet", L.T("Tháo hết"), new Vector2(0f, -244f), new Vector2(300f, 54f), 22f, out _)
            .onClick.AddListener(() => { if (choBr) return; for (int d = 0; d < datBr.Length; d++) datBr[d] = -1; chonBr = -1; quayBr = false; vongBr = 0f; VeBangBr(); });
        var nutLap = GiaoDienChung.NutVang(phai, "Lap", choBr ? "..." : L.T("Lắp vào tháp"), new Vector2(0f, -318f), new Vector2(300f, 66f), 26f, out _);
        // Clickable only when the current layout simulates as correct and no install is pending.
        nutLap.interactable = kqBr.Dat && !choBr;
        nutLap.onClick.AddListener(() =>
        {
            if (choBr || PlayerStats.Instance == null) return;
            // The layout is simulated again at click time, so a layout that no longer succeeds is
            // never sent.
            if (!NhiemVu36De.MoPhong(deBr, datBr).Dat) return;
            choBr = true;
            // A copy of the placements is sent, and choBr makes the next redraw show "..." and
            // disable editing.
            PlayerStats.Instance.CmdNvLapBanhRang((int[])datBr.Clone());
            VeBangBr();
            // The timeout unlocks the panel if no result arrives.
            StartCoroutine(MoKhoaBr());
        });

        // Admin: lắp sẵn lời giải để test được mà không phải tính.
        if (goi != null && goi.laAdmin)
        {
            GiaoDienChung.NutVang(phai, "AdminLap", "[Admin] Lắp sẵn lời giải", new Vector2(0f, -378f), new Vector2(300f, 40f), 16f, out _)
                .onClick.AddListener(() =>
                {
                    // The stored solution is applied only when it has exactly one entry per slot.
                    if (deBr.loiGiai != null && deBr.loiGiai.Length == datBr.Length)
                    {
                        datBr = (int[])deBr.loiGiai.Clone(); chonBr = -1; VeBangBr();
                    }
                });
        }

        // Chế độ thi: thay nút lắp bằng nút nộp bài.
        if (thi)
        {
            nutLap.gameObject.SetActive(false);
            bool coBanh = false;
            foreach (var h in datBr) if (h >= 0) coBanh = true;
            // The submit button takes the install button's spot. coBanh is true once at least one
            // slot is filled.
            NutNopThi(phai, 2, new Vector2(0f, -318f), new Vector2(300f, 66f), coBanh);
        }

        // Freshly created gears start unrotated. This reapplies the angles for the current vongBr,
        // so a redraw mid-spin or after a spin keeps them.
        ApDungGocBr();
    }

    // Một cái mặt đồng hồ tự vẽ, trả về kim của nó.
    static RectTransform MatDongHoBr(RectTransform cha, string ten, Vector2 tam, float daiKim, float dayKim)
    {
        var mat = GiaoDienChung.Anh(cha, "Mat" + ten, tam, new Vector2(128f, 128f), HinhTron(),
            new Color(0.98f, 0.93f, 0.80f, 1f));
        mat.raycastTarget = false;
        for (int i = 0; i < 12; i++)
        {
            // Ticks go clockwise from the top at 30° steps. i=3 gives 90°, so the tick sits at
            // (52,0) and is turned -90° so it points outward. Ticks where i is a multiple of 3 are
            // drawn larger.
            float goc = i * 30f * Mathf.Deg2Rad;
            var vach = GiaoDienChung.Anh(mat.transform, "Vach" + i, new Vector2(Mathf.Sin(goc), Mathf.Cos(goc)) * 52f,
                new Vector2(i % 3 == 0 ? 5f : 3f, i % 3 == 0 ? 12f : 8f), null, new Color(0.25f, 0.18f, 0.12f, 1f));
            vach.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -i * 30f);
            vach.raycastTarget = false;
        }
        // The hand is thickness wide and length tall, pivoted at its bottom centre, so turning it
        // sweeps around the dial centre.
        var kim = GiaoDienChung.Anh(mat.transform, "Kim", Vector2.zero, new Vector2(dayKim, daiKim), null, new Color(0.30f, 0.12f, 0.08f, 1f));
        kim.rectTransform.pivot = new Vector2(0.5f, 0f);     // đứng điểm tựa ở tâm
        kim.rectTransform.anchoredPosition = Vector2.zero;
        kim.raycastTarget = false;
        var tru = GiaoDienChung.Anh(mat.transform, "Tam", Vector2.zero, new Vector2(12f, 12f), HinhTron(), new Color(0.30f, 0.12f, 0.08f, 1f));
        tru.raycastTarget = false;
        GiaoDienChung.Chu(cha, "Nhan" + ten, ten, tam + new Vector2(0f, -80f), new Vector2(150f, 26f), 17f, GiaoDienChung.TD, TextAlignmentOptions.Center, true);
        // The caller keeps this transform and turns it in ApDungGocBr.
        return kim.rectTransform;
    }

    static string ChuKetQuaBr(NhiemVu36De.De d, NhiemVu36De.KetQua kq, int[] dat)
    {
        // States: 0 is correct, 5 is one turn but reversed, 3 is an axle driven two ways (kq.cho
        // is the axle), 2 is overlapping gears on a link (kq.cho is the link), 4 is a wrong ratio,
        // and anything else means nothing reaches the hour axle.
        if (kq == null) return "";
        switch (kq.trangThai)
        {
            case 0: return L.T("Chuẩn rồi: kim phút 12 vòng, kim giờ đúng 1 vòng, xuôi chiều. Bấm \"Lắp vào tháp\".");
            case 5: return L.T("Đúng 1 vòng nhưng kim giờ quay NGƯỢC chiều! Cho truyền qua thêm một lần ăn khớp nữa.");
            case 3: return L.F("Kẹt! {0} bị hai đường kéo quay hai kiểu khác nhau.", TenTrucBr(d.M, kq.cho));
            case 2:
            {
                int li = kq.cho; var M = d.M;
                // With no valid link index, state 2 falls back to the "nothing connected" message.
                if (li < 0 || li >= M.SoLien) return L.T("Kim giờ đứng im: chưa có đường truyền nào nối tới trục kim giờ.");
                int a = M.lien[li * 3], b = M.lien[li * 3 + 1], t = M.lien[li * 3 + 2];
                // A tooth count of 0 is reported when that end of the link has no gear or the slot
                // is out of range.
                int hA = dat != null && a * 2 + t < dat.Length && dat[a * 2 + t] >= 0 ? d.hop[dat[a * 2 + t]] : 0;
                int hB = dat != null && b * 2 + t < dat.Length && dat[b * 2 + t] >= 0 ? d.hop[dat[b * 2 + t]] : 0;
                return L.F("Kẹt! Bánh {0} răng và bánh {1} răng chồng lên nhau, hai trục chỉ cách {2} răng.", hA, hB, d.khoang[li]);
            }
            case 4:
            {
                // raTu/raMau is hour-axle turns per minute turn. Times 12, that gives turns for
                // twelve minute turns, which is then reduced by Euclid's gcd. raTu=1 and raMau=8
                // give 12/8; the gcd is 4, so the result is "3/2".
                long tu = Math.Abs(kq.raTu) * 12L;
                long mau = kq.raMau;
                long u = tu, v = mau;
                while (v != 0) { long tp = u % v; u = v; v = tp; }
                // When both terms are zero the gcd comes out 0, and forcing 1 avoids dividing by
                // zero.
                if (u == 0) u = 1;
                tu /= u; mau /= u;
                string tyso = mau == 1 ? tu.ToString() : tu + "/" + mau;
                return L.F("Kim phút 12 vòng thì kim giờ quay {0} vòng{1}. Cần đúng 1 vòng, xuôi chiều.", tyso, kq.raTu < 0 ? L.T(" (ngược chiều)") : "");
            }
            default: return L.T("Kim giờ đứng im: chưa có đường truyền nào nối tới trục kim giờ.");
        }
    }

    void CapNhatQuayBr()
    {
        // Unscaled time keeps the spin running even when timeScale is zero. The speed in turns per
        // second comes from config.
        vongBr += Time.unscaledDeltaTime * NhiemVuChinhConfig.Lay().vongMoiGiayNv36;
        // At twelve minute turns the spin clamps and stops. The redraw restores the "Quay thử"
        // label and leaves every angle at its twelve-turn position.
        if (vongBr >= 12f) { vongBr = 12f; quayBr = false; VeBangBr(); return; }
        ApDungGocBr();
    }

    void ApDungGocBr()
    {
        if (kqBr == null || deBr == null || kqBr.quay == null) return;
        foreach (var kvp in banhBr)
        {
            if (kvp.Value == null) continue;
            // Integer division maps both slots of an axle to that axle, so both layers on an axle
            // turn together.
            int d = kvp.Key, t = d / 2;
            // Axles the simulation marks as not turning, or with a zero denominator, get ratio 0
            // and stay still.
            double tyLe = t < kqBr.quay.Length && kqBr.quay[t] && kqBr.mauSo[t] != 0
                ? (double)kqBr.tu[t] / kqBr.mauSo[t] : 0d;
            // A negative z angle turns clockwise on screen. At vongBr 3 with ratio -1/2, the angle
            // is +540°, so the gear turns counter-clockwise.
            kvp.Value.localRotation = Quaternion.Euler(0f, 0f, (float)(-360.0 * vongBr * tyLe));
        }
        int ra = deBr.M.ra;
        double tyLeKimGio = kqBr.quay[ra] && kqBr.mauSo[ra] != 0
            ? (double)kqBr.tu[ra] / kqBr.mauSo[ra] : 0;
        // The minute hand is the input axle, one full turn per unit of vongBr.
        float gocKimPhut = -360f * vongBr;
        float gocKimGio = (float)(-360.0 * vongBr * tyLeKimGio);
        if (kimPhutBr != null) kimPhutBr.localRotation = Quaternion.Euler(0f, 0f, gocKimPhut);
        if (kimGioBr != null) kimGioBr.localRotation = Quaternion.Euler(0f, 0f, gocKimGio);
        // The turn readout stays empty until spinning has advanced past zero.
        if (chuVongBr != null) chuVongBr.text = vongBr <= 0 ? "" : L.F("Kim phút: {0} vòng · Kim giờ: {1} vòng",
            vongBr.ToString("0.0"), (vongBr * tyLeKimGio).ToString("0.00"));
    }

    IEnumerator MoKhoaBr()
    {
        // Realtime waiting means the timeout is not affected by timeScale.
        yield return new WaitForSecondsRealtime(4f);
        // After the wait, the lock is released only if no result has cleared it in the meantime.
        // The panel is redrawn only if it is still open.
        if (!choBr) yield break;   // máy đã tự mở khi có kết quả
        choBr = false;
        if (bangBr != null) VeBangBr();
    }

    // Nhận kết quả lắp bánh răng: đúng thì đóng bảng, sai thì mở khoá để lắp lại.
    void KhiCoKetQuaBanhRang(int trangThai)
    {
        // The lock is cleared first, so a redraw after a failure re-enables editing and the
        // install button.
        choBr = false;
        if (trangThai == 0)
        {
            DongBangBr();
            // On success the panel closes and a short melody plays before the notice.
            HopNhac.ChoiDay(new[] { 4, 2, 4, 2, 6 }, 0.14f, null, null, 0);
            GameNotice.Show(L.T("Đồng hồ Đình Làng chạy chuẩn rồi! Ghé Thợ Rèn nhận tiền công."), GameNotice.Kind.Good);
            return;
        }
        HopNhac.ChoiLacTong();
        GameNotice.Show(L.T("Máy chưa chạy đúng, xem lại các bánh răng nhé."), GameNotice.Kind.Warn);
        if (bangBr != null) VeBangBr();
    }

    void VeChoDen37(NvChinhTienDo td)
    {
        // Progress from any other quest is treated as step 3, so it lands in the closing or idle
        // branch.
        switch (td.nv == 37 ? td.buoc : 3)
        {
            case 0:
                TrangNhieu(NhiemVu37DuLieu.LOI_GIAO, L.T("Nhận lời"), () =>
                {
                    // Accepting sends the accept command when a local player exists and then
                    // closes the dialogue.
                    PlayerStats.Instance?.CmdNvNhan();
                    DongHoiThoai();
                });
                return;
            case 1:
                TrangChu(L.T("Sơ đồ kho ở trong bảng lẻn kho. Đi từng bước một, nhìn kỹ hướng mấy con chó trước khi đi.") + "\n\n" + L.T("Mỗi lượt: đi 1 ô hoặc đứng chờ · chó đi tới đi lui, nhìn thẳng 3 ô về hướng sắp đi · tường và bụi cây chặn tầm nhìn, đứng trong bụi thì không bị thấy · 1 khúc xương: ném ra thì chó trong tầm 4 ô đứng gặm 3 lượt."), null);
                NutPhu(L.T("Đóng"), DongHoiThoai);
                // From the instructions page the player can open the warehouse sneaking panel
                // directly.
                NutDuoi(L.T("Lẻn vào kho"), () =>
                {
                    DongHoiThoai();
                    MoBangLk();
                });
                return;
            default:
                // The closing lines show once right after completion, and the flag is cleared when
                // they are dismissed.
                if (vuaXongNv37)
                {
                    TrangNhieu(NhiemVu37DuLieu.LOI_KET, L.T("Không có gì!"), () =>
                    {
                        vuaXongNv37 = false;
                        DongHoiThoai();
                    });
                    return;
                }
                TrangChu(L.T("Từ hôm lấy lại sổ, thằng em ta ngoan hẳn, chẳng dám giấu gì nữa."), null);
                NutDuoi(L.T("Đóng"), DongHoiThoai);
                return;
        }
    }
}
