/*
 * A full-screen forging animation, built as one hidden canvas the first time it is needed and kept
 * alive across scene loads. BatDau starts the suspense phase. KetQua stores the outcome, or jumps
 * straight to the reveal if nothing is running. Update advances unscaled time: suspense reveals
 * through Lo once its 1.1 s are up and a result exists, or closes after the 8 s wait. The result
 * phase then runs the success or failure scene until it times out and Dong closes. Every frame a
 * scene first hides every pooled image, then shows and places only what that moment needs. The
 * khiHien callback runs once, at the reveal or at close.
 */
using System;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Hiệu ứng rèn đồ toàn màn hình, dựng hoàn toàn bằng code.
///
/// Hai pha:
///   • <b>Hội họp</b> (BatDau): nền mờ tối dần + quầng sáng + vòng ngoài quay có vạch
///     + vòng trong điền dần theo tiến độ + hạt xoắn vào tâm + nhịp búa (lóe trắng + tia lửa).
///   • <b>Kết quả</b> (KetQua): thành công — chớp trắng + chùm tia quay + giấy màu rơi
///     + băng kết quả mở rộng; thất bại — rung + hai vòng đỏ lan ra + vết nứt zigzag
///     + mảnh kim loại văng + tàn lửa bốc lên + tro rơi + băng kết quả thả từ trên xuống.
///
/// Canvas ở sortingOrder 1000.
///
/// Dùng: <c>HieuUngRenDo.BatDau(icon)</c> khi gửi yêu cầu rèn,
/// <c>HieuUngRenDo.KetQua(thanhCong, tieuDe, phu, icon, khiHien)</c> khi có kết quả. Trong lúc có
/// hiệu ứng, <c>HieuUngRenDo.DangChay</c> là true.
/// </summary>
public class HieuUngRenDo : MonoBehaviour {
    // ===== Thời lượng (giây)
    private const float GIAY_HOI_HOP = 1.1f, GIAY_THANH_CONG = 3.4f, GIAY_THAT_BAI = 3.4f;
    /// <summary>
    /// Measured on t from BatDau, so it includes the 1.1 s of suspense; past 8 s with no result,
    /// Update closes the effect.
    /// </summary>
    private const float GIAY_CHO_TOI_DA = 8f;   // không có kết quả mà hội họp quá lâu → đóng
    // Nhịp búa theo tiến độ hội họp 0..1.
    private static readonly float[] NHIP_BUA = { 0.36f, 0.7f };
    private static readonly Color VANG_SANG = new Color(1f, 0.86f, 0.35f);
    /// <summary>
    /// TaoHat cycles these by confetti index (i % 5), so every colour appears 20 times among the
    /// 100 pieces.
    /// </summary>
    private static readonly Color[] MAU_GIAY = {
        new Color32(255, 210, 74, 255), new Color32(232, 181, 64, 255), new Color32(127, 216, 255, 255),
        new Color32(255, 122, 168, 255), new Color32(143, 227, 168, 255),
    };

    /// <summary>
    /// The single live instance, created on demand by DamBao. Unity's bool test on a destroyed
    /// object is false, so a destroyed instance is rebuilt on the next call.
    /// </summary>
    private static HieuUngRenDo may;

    /// <summary>
    /// Đổi mũi tên <c>→</c> thành chữ "thành" (đã dịch) lúc hiển thị.
    /// </summary>
    private static string BoMuiTen(string s) {
        // Strings without an arrow come back untouched, not even trimmed.
        if (s.IndexOf('→') < 0) return s;
        // The pattern also eats the spaces around the arrow, so "A → B" and "A→B" both become A,
        // the L.T word and B joined by single spaces.
        s = Regex.Replace(s, @"\s*→\s*", " " + L.T("thành") + " ");
        // Trim drops the padding the replacement adds when the arrow sits at the start or end.
        return s.Trim();
    }
    /// <summary>
    /// Tat means idle and hidden; HoiHop is the suspense build-up; KetQua is showing the outcome.
    /// </summary>
    private enum Pha { Tat, HoiHop, KetQua }
    private Pha pha;
    /// <summary>
    /// The result scenes run on u = t - tLo, so each starts at 0 on the frame after the reveal.
    /// </summary>
    private float t, tLo;               // giây từ lúc BatDau; tLo là thời điểm lộ kết quả
    /// <summary>
    /// Suspense can only end in a reveal while coKetQua is true. thanhCong picks the scene, the
    /// sound and the title colours.
    /// </summary>
    private bool coKetQua, thanhCong;
    private string tieuDe = "", phu = "", chuCho = "Đang rèn";
    /// <summary>
    /// The icon for the reveal. Lo swaps it in only if it is non-null, so a null result icon keeps
    /// the suspense icon.
    /// </summary>
    private Sprite anhLo;
    /// <summary>
    /// Pending callback. Lo and Dong both copy and clear it before invoking, so it runs at most
    /// once.
    /// </summary>
    private Action khiHien;
    /// <summary>
    /// How many hammer beats have already sounded. Because of the while loop, a frame that skips
    /// past both beats still plays each one exactly once.
    /// </summary>
    private int nhipDaGo;

    public static bool DangChay => may && may.pha != Pha.Tat;

    public static void BatDau(Sprite icon, string chuCho = null) {
        if (Application.isBatchMode) return;
        // Reset clears any earlier result and callback, so calling BatDau while running restarts
        // from zero and the old callback never runs. A null or empty chuCho falls back to
        // L.T("Đang rèn").
        DamBao(); may.Reset(icon); may.chuCho = string.IsNullOrEmpty(chuCho) ? L.T("Đang rèn") : chuCho;
        may.pha = Pha.HoiHop;
        GameAudioManager.Play("ren_tu");
    }

    /// <summary>
    /// Trả kết quả. Nếu hiệu ứng chưa chạy thì đi thẳng tới lúc lộ kết quả.
    /// </summary>
    public static void KetQua(bool thanhCong, string tieuDe, string phu, Sprite icon,
        Action khiHien) {
        // In batch mode nothing is drawn, and the callback runs right away in the caller's frame.
        if (Application.isBatchMode) { khiHien?.Invoke(); return; }
        DamBao();
        // Idle case: t is set to GIAY_HOI_HOP, so the next Update sees p = 1 and reveals at once.
        // In that same frame both hammer beats play together.
        if (may.pha == Pha.Tat) {
            may.Reset(icon); may.chuCho = L.T("Đang rèn");
            may.pha = Pha.HoiHop; may.t = GIAY_HOI_HOP; // bỏ qua hội họp, lộ kết quả ngay
        }
        // A second call before the reveal overwrites the outcome and replaces the earlier
        // callback, which then never runs. After the reveal, the texts already shown stay as they
        // are.
        may.anhLo = icon; may.coKetQua = true; may.thanhCong = thanhCong;
        // Null title or subtitle becomes empty; the subtitle's arrows are rewritten by BoMuiTen.
        may.tieuDe = tieuDe ?? ""; may.phu = BoMuiTen(phu ?? "");
        may.khiHien = khiHien;
    }

    /// <summary>
    /// Closes at once, which still runs a callback that has not fired yet.
    /// </summary>
    public static void Huy() { if (may && may.pha != Pha.Tat) may.Dong(); }

    private static void DamBao() {
        if (may) return;
        var go = new GameObject("HieuUngRenDo");
        // Keeps the effect and its canvas alive through scene changes, so DangChay stays valid for
        // the whole session.
        DontDestroyOnLoad(go);
        may = go.AddComponent<HieuUngRenDo>();
        // Builds the whole hierarchy once; it ends inactive until Reset shows it.
        may.Dung();
    }

    /// <summary>
    /// Rerolls every particle through TaoHat, so each run looks different, then shows the canvas.
    /// The icon image is only enabled when an icon is given.
    /// </summary>
    private void Reset(Sprite icon) {
        t = tLo = 0; coKetQua = false; khiHien = null; nhipDaGo = 0;
        anhLo = null;
        anh.sprite = icon;
        anh.enabled = icon != null;
        TaoHat();
        canvasGo.SetActive(true);
    }

    private void Dong() {
        // Gọi khiHien nếu chưa được gọi.
        if (khiHien != null) { var r = khiHien; khiHien = null; try { r(); } catch (Exception e) { Debug.LogException(e); } }
        pha = Pha.Tat;
        // The null check covers a canvas that was destroyed along with its owner.
        if (canvasGo) canvasGo.SetActive(false);
    }

    /// <summary>Chạm màn hình: tua tới lúc lộ kết quả, hoặc đóng khi đang bày kết quả.</summary>
    private void ChamManHinh() {
        // During suspense a tap only skips ahead once a result has arrived. During the result,
        // taps in the first 0.5 s are ignored and later ones close.
        if (pha == Pha.HoiHop && coKetQua) t = Mathf.Max(t, GIAY_HOI_HOP); // lộ kết quả liền
        else if (pha == Pha.KetQua && t - tLo > 0.5f) Dong();              // bỏ qua phần còn lại
    }

    // =================================================================== CẬP NHẬT

    private void Update() {
        if (pha == Pha.Tat) return;
        // Unscaled time keeps the effect running while Time.timeScale is 0.
        t += Time.unscaledDeltaTime;

        if (pha == Pha.HoiHop) {
            // Progress for suspense; for example t = 0.55 s gives p = 0.5, and p holds at 1 while
            // waiting for a result.
            float p = Mathf.Clamp01(t / GIAY_HOI_HOP);
            // nhịp búa
            while (nhipDaGo < NHIP_BUA.Length && p >= NHIP_BUA[nhipDaGo]) {
                // Each later beat is pitched 8% higher: 1.0, then 1.08.
                GameAudioManager.Play("ren_bua", 1f, 1f + 0.08f * nhipDaGo);
                nhipDaGo++;
            }
            VeHoiHop(p);
            // This check runs after drawing, so the reveal frame still shows suspense at p = 1 and
            // the result scene first draws on the next frame.
            if (t >= GIAY_HOI_HOP && coKetQua) Lo();
            else if (t >= GIAY_CHO_TOI_DA) Dong(); // chờ quá lâu mà không có kết quả → thôi
            return;
        }

        // u is the time since the reveal, 0 on the first result frame.
        float u = t - tLo;
        if (thanhCong) VeThanhCong(u); else VeThatBai(u);
        // Both outcomes close on their own after 3.4 s unless a tap closes them sooner.
        if (u >= (thanhCong ? GIAY_THANH_CONG : GIAY_THAT_BAI)) Dong();
    }

    private void Lo() {
        // Sets tLo, which makes u start from zero for the result scene.
        pha = Pha.KetQua; tLo = t;
        GameAudioManager.Play(thanhCong ? "ren_thanhcong" : "ren_thatbai");
        // anhLo is cleared so a later reveal without a new icon cannot reuse it.
        if (anhLo != null) { anh.sprite = anhLo; anh.enabled = true; anhLo = null; }
        chuTieuDe.text = tieuDe;
        chuTieuDe.color = thanhCong ? new Color(1f, 0.9f, 0.54f) : new Color32(255, 154, 143, 255);
        chuTieuDe.outlineColor = thanhCong ? new Color32(42, 25, 11, 255) : new Color32(13, 15, 24, 255);
        chuPhu.text = phu;
        // The callback fires at the reveal, not at close; clearing it first keeps Dong from
        // calling it again.
        if (khiHien != null) { var r = khiHien; khiHien = null; try { r(); } catch (Exception e) { Debug.LogException(e); } }
    }

    // ----------------------------------------------------------------- Cảnh — hội họp

    private void AnHet() {
        // Resets every pooled image each frame. Ring ticks and diamonds are not listed; they
        // follow their parent ring's SetActive. The crack segments are handled inside VeThatBai.
        foreach (var im in new[] { chopTrang, cotSang, loi }) im.enabled = false;
        foreach (var m in new[] { tia, tiaLua, vongChan, giay, manh, tan, tro, xoan })
            foreach (var im in m) im.enabled = false;
        bangKetQua.gameObject.SetActive(false);
        chuRen.enabled = chuPhu.enabled = false;
    }

    /// <param name="p">tiến độ hội họp 0→1</param>
    private void VeHoiHop(float p) {
        AnHet();
        // Cancels any leftover failure shake offset.
        rung.anchoredPosition = Vector2.zero;

        // nền mờ tối dần + quầng sáng lớn dần
        phu_.color = new Color(0.07f, 0.05f, 0.12f, 0.15f + 0.45f * p);
        // Over suspense the backdrop alpha climbs from 0.15 to 0.6 and the vignette from 0 to
        // 0.25.
        toiGoc.color = new Color(0, 0, 0, 0.25f * p);
        // The glow diameter is 2·(200+90p): 400 at p = 0 and 580 at p = 1, with alpha going from
        // 0.25 to 0.7.
        DatTron(sang, Vector2.zero, 2 * (200f + 90f * p), new Color(1f, 0.82f, 0.29f, 0.25f + 0.45f * p));

        // vòng ngoài quay
        vongNgoai.gameObject.SetActive(true);
        // The angle is in radians turned into degrees: -1.4 rad/s is about -80°/s, clockwise,
        // while the ring brightens with p.
        vongNgoai.localRotation = Quaternion.Euler(0, 0, -t * 1.4f * Mathf.Rad2Deg);
        vongNgoai.GetComponent<Image>().color = new Color(1f, 0.84f, 0.35f, 0.35f + 0.55f * p);
        for (int i = 0; i < vachVong.Length; i++)
            vachVong[i].color = new Color(1f, 0.89f, 0.51f, 0.4f + 0.5f * p);

        // vòng trong quay ngược + điền dần theo hội họp
        vongTrong.gameObject.SetActive(true);
        // Turns the other way at 2.2 rad/s (about 126°/s). fillAmount = p draws the inner ring as
        // a sweep that is closed at p = 1.
        vongTrong.localRotation = Quaternion.Euler(0, 0, t * 2.2f * Mathf.Rad2Deg);
        vongTrongAnh.fillAmount = p;
        vongTrongAnh.color = new Color(1f, 0.94f, 0.7f, 0.9f);

        // hạt xoắn vào tâm
        for (int i = 0; i < hXoan.Length; i++) {
            // Each of the 26 spiral particles cycles its phase u through [0,1) at 0.7–1.3 cycles
            // per second, starting from its own offset o.
            float u = (t * hXoan[i].v + hXoan[i].o) % 1f;
            for (int k = 0; k < 4; k++) {
                // Four images per particle form a trail: k = 0 is the head, and each later point
                // lags 0.04 of a cycle. Points not yet past 0 are skipped.
                var im = xoan[i * 4 + k];
                float tk = u - k * 0.04f;
                if (tk <= 0) continue;
                // The radius shrinks from 330 to 0 as tk goes 0→1 while the angle turns 5 rad, so
                // each point spirals into the centre.
                float r = 330 * (1 - tk);
                float a = hXoan[i].a + tk * 5f;
                // Trail sizes are 10, 8.2, 6.4 and 4.6, with alpha 0.9, 0.68, 0.46 and 0.24.
                float s = 10 - k * 1.8f;
                im.enabled = true;
                Dat(im.rectTransform, new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r), new Vector2(s, s));
                im.color = new Color(1f, (200f + k * 12f) / 255f, 0.47f, 0.9f - k * 0.22f);
            }
        }

        // ô + rung hội họp
        float rungX = Mathf.Sin(t * 7f) * 9f * p;
        // Despite the X in its name, this offset moves the icon frame vertically: ±9p at 7 rad/s.
        khungO.anchoredPosition = new Vector2(0, rungX);
        // The icon frame grows from 1.0 to 1.1 scale over the suspense.
        khungO.localScale = Vector3.one * (1f + 0.1f * p);
        anh.color = Color.white;

        // búa — lóe trắng + 10 tia lửa khi đến nhịp
        for (int n = 0; n < NHIP_BUA.Length; n++) {
            // Each beat gets a window 0.12 of progress long (about 0.13 s) after it is reached; u
            // runs 0→1 inside it.
            float dt = p - NHIP_BUA[n];
            if (dt <= 0f || dt >= 0.12f) continue;
            float u = dt / 0.12f;
            // Flash diameter is 2·(150(1-u)+40): it shrinks from 380 to 80 while alpha fades from
            // 0.9 to 0.
            DatTron(loi, Vector2.zero, 2 * (150f * (1f - u) + 40), new Color(1, 1, 1, 0.9f * (1 - u)));
            for (int i = 0; i < tiaLua.Length; i++) {
                // 0.628 rad is about 36°, so 10 sparks ring the centre. Adding beat·9 (3.24 rad or
                // 6.3 rad) turns the ring differently for each beat.
                float a = i * 0.628f + NHIP_BUA[n] * 9f;
                // Each spark is a streak from radius 90 out to 130+130u, growing from 40 to 170
                // long. It is placed at its midpoint and rotated so its length points outward.
                float r1 = 90f, r2 = 130f + u * 130f;
                var im = tiaLua[i];
                im.enabled = true;
                Vector2 tam = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ((r1 + r2) / 2);
                Dat(im.rectTransform, tam, new Vector2(4, r2 - r1));
                im.rectTransform.localRotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg - 90);
                im.color = new Color(1f, 0.93f, 0.63f, 1f - u);
            }
        }
        // cuối hội họp → lóe trắng
        if (p > 0.85f) {
            // Over the last 15% the flash swells from 132 to 312 in diameter and from 0.6 to 1
            // alpha. It is drawn after the beats, so it wins when both apply.
            float u = (p - 0.85f) / 0.15f;
            DatTron(loi, Vector2.zero, 2 * (66 + 90f * u), new Color(1, 1, 1, 0.6f + 0.4f * u));
        }

        chuRen.enabled = true;
        // Shows one to three dots, changing three times a second; for example t = 0.5 gives
        // floor(1.5) % 3 = 1, so two dots.
        chuRen.text = chuCho + new string('.', 1 + Mathf.FloorToInt(t * 3f) % 3);
    }

    // --------------------------------------------------------------- Cảnh — thành công

    private void VeThanhCong(float u) {
        AnHet();
        vongNgoai.gameObject.SetActive(false);
        vongTrong.gameObject.SetActive(false);
        rung.anchoredPosition = Vector2.zero;
        khungO.anchoredPosition = Vector2.zero;
        // Pop scale 1.12 decays as exp(-4u); at u = 0.5 it is about 1.016.
        khungO.localScale = Vector3.one * (1f + 0.12f * Mathf.Exp(-u * 4f));

        phu_.color = new Color(0.1f, 0.07f, 0.05f, 0.45f);
        toiGoc.color = new Color(0, 0, 0, 0.2f);
        DatTron(sang, Vector2.zero, 480, new Color(1f, 0.86f, 0.43f, 0.45f));

        anh.color = Color.white;

        // chùm tia quay
        cumTia.localRotation = Quaternion.Euler(0, 0, -u * 0.6f * Mathf.Rad2Deg);
        for (int i = 0; i < tia.Length; i++) {
            tia[i].enabled = true;
            tia[i].color = i % 2 == 1 ? new Color(1f, 0.84f, 0.35f, 0.28f) : new Color(1f, 0.96f, 0.78f, 0.18f);
        }
        cotSang.enabled = true;
        cotSang.color = new Color(1f, 0.94f, 0.7f, 0.22f);

        // giấy rơi (ngang canvas)
        var canvasRt = (RectTransform)canvasGo.transform;
        // The canvas rect is in scaled reference units, so confetti spans the visible screen at
        // any resolution.
        float w = canvasRt.rect.width, h = canvasRt.rect.height;
        for (int i = 0; i < hGiay.Length; i++) {
            var m = hGiay[i];
            // Pieces fall at v·1.2 (312–744 units/s) and wrap every h+40, re-entering 20 units
            // above the top edge. For example h = 1080, m.y = 0 and u = 0 gives y = 560.
            float y = h / 2 + 20 - ((m.y + u * m.v * 1.2f) % (h + 40));
            var im = giay[i];
            im.enabled = true;
            // x in [0,1) spreads pieces across the full width; each is an s by s/2 rectangle.
            Dat(im.rectTransform, new Vector2((m.x - 0.5f) * w, y), new Vector2(m.s, m.s * 0.5f));
            im.rectTransform.localRotation = Quaternion.Euler(0, 0, (m.r + u * m.vr) * Mathf.Rad2Deg);
            im.color = m.cl;
        }

        // băng kết quả mở rộng ngang
        float inSize = Mathf.Min(u / 0.3f, 1f) * 760f;
        bangKetQua.gameObject.SetActive(true);
        bangKetQua.anchoredPosition = new Vector2(0, -230);
        bangKetQua.sizeDelta = new Vector2(inSize, 104);
        bangNen.color = new Color32(184, 50, 42, 255);
        bangVienTren.color = bangVienDuoi.color = GiaoDienChung.TD;
        // The side wings belong to the failure banner only.
        bangTraiCanh.enabled = bangPhaiCanh.enabled = false;
        // The title appears at 0.25 s; the subtitle appears at 0.4 s and fades in over the next
        // 0.3 s.
        chuTieuDe.enabled = u > 0.25f;
        chuPhu.enabled = u > 0.4f;
        ((RectTransform)chuPhu.transform).anchoredPosition = new Vector2(0, -320);
        chuPhu.color = new Color(1f, 0.97f, 0.88f, Mathf.Clamp01((u - 0.4f) / 0.3f));

        // ánh trắng
        chopTrang.enabled = u < 0.35f;
        // The white flash fades from full to zero over the first 0.35 s.
        chopTrang.color = new Color(1, 1, 1, 1f - u / 0.35f);
    }

    // ----------------------------------------------------------------- Cảnh — thất bại

    private void VeThatBai(float u) {
        AnHet();
        vongNgoai.gameObject.SetActive(false);
        vongTrong.gameObject.SetActive(false);
        khungO.anchoredPosition = Vector2.zero;
        khungO.localScale = Vector3.one;

        // rung tắt dần + nền tối
        Vector2 dung = Vector2.zero;
        // The shake lasts 0.35 s with an envelope going 1→0, at up to 20 units horizontally and 13
        // vertically.
        if (u < 0.35f) {
            float e = 1f - u / 0.35f;
            dung = new Vector2(Mathf.Sin(u * 90) * 20 * e, Mathf.Cos(u * 70) * 13 * e);
        }
        rung.anchoredPosition = dung;
        // The backdrop reaches 0.62 alpha by 0.35 s and the vignette 0.75 by 0.4 s.
        phu_.color = new Color(0.06f, 0.08f, 0.13f, Mathf.Min(u / 0.35f, 1f) * 0.62f);
        toiGoc.color = new Color(0, 0, 0, Mathf.Min(u / 0.4f, 1f) * 0.75f);

        // hai vòng đỏ lan ra
        if (u < 0.55f) {
            // Over 0.55 s the two rings grow in diameter from 180 to 1620 and from 132 to 1232
            // while fading out.
            float f = u / 0.55f;
            vongChan[0].enabled = true;
            DatTron(vongChan[0], Vector2.zero, 2 * (90 + f * 720), new Color(0.9f, 0.27f, 0.23f, 1f - f));
            vongChan[1].enabled = true;
            DatTron(vongChan[1], Vector2.zero, 2 * (66 + f * 550), new Color(1f, 0.67f, 0.47f, (1 - f) * 0.6f));
        }

        // icon xỉn màu; sau đó quầng lạnh mờ dần
        bool sap = u < 1.25f;
        // The icon stays greyed until 1.25 s. Then a cold glow fades from 0.35 alpha to zero by u
        // = 1.6.
        anh.color = sap ? new Color(0.55f, 0.58f, 0.66f) : Color.white;
        if (!sap) DatTron(sang, Vector2.zero, 300, new Color(0.55f, 0.78f, 1f, Mathf.Max(0, 0.35f - (u - 1.25f))));
        else sang.color = new Color(0, 0, 0, 0);

        // vết nứt zigzag, mỗi đoạn hiện sau 0.035s
        if (u < 1.0f) {
            // Six vertices give five segments, matching the five images in nut.
            var dinh = new Vector2[] {
                new(-57, 66), new(-22, 26), new(-40, 4), new(4, -22), new(-9, -48), new(31, -66),
            };
            // Segments appear 0.035 s apart, capped at five; u = 0.05 gives 2, and all five show
            // from just after 0.14 s. At u = 0 none show.
            int soRen = Mathf.Min(dinh.Length - 1, Mathf.CeilToInt(u / 0.035f));
            for (int i = 0; i < nut.Length; i++) {
                nut[i].enabled = i < soRen;
                if (!nut[i].enabled) continue;
                Vector2 a = dinh[i], b = dinh[i + 1];
                // Each segment sits at its midpoint, is 3 units longer than the gap so joints
                // overlap, and is turned to point from a to b. Alpha 1-u fades it out by 1 s.
                Dat(nut[i].rectTransform, (a + b) / 2, new Vector2(6, (b - a).magnitude + 3));
                nut[i].rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg - 90);
                nut[i].color = new Color(1f, 0.35f, 0.24f, 1f - u);
            }
        } else foreach (var im in nut) im.enabled = false;

        // mảnh kim loại văng (trọng lực 570)
        if (u < 1.6f) {
            for (int i = 0; i < hManh.Length; i++) {
                var m = hManh[i];
                // Straight flight at speed v along angle a, minus 570·u² downward. For example,
                // straight up at v = 400 gives y = 200 - 142.5 = 57.5 at u = 0.5. The shards fade
                // over 1.6 s and are hidden after that.
                var v = new Vector2(Mathf.Cos(m.a) * m.v * u, Mathf.Sin(m.a) * m.v * u - 570f * u * u);
                var im = manh[i];
                im.enabled = true;
                Dat(im.rectTransform, v, new Vector2(m.s * 2.2f, m.s * 2.4f));
                im.rectTransform.localRotation = Quaternion.Euler(0, 0, (m.r + u * m.vr) * Mathf.Rad2Deg);
                im.color = new Color(1f, 0.81f, 0.35f, Mathf.Max(0, 1f - u / 1.6f));
            }
        }

        // tàn lửa bốc lên
        for (int i = 0; i < hTan.Length; i++) {
            var m = hTan[i];
            // Each ember starts after d·0.4 (0–0.48 s) and lives 2 s. It rises from y = 20 at
            // speed v and sways ±22; its green drops from 200 to 120 as it fades.
            float k = u - m.d * 0.4f;
            if (k < 0 || k > 2f) continue;
            var im = tan[i];
            im.enabled = true;
            Dat(im.rectTransform, new Vector2(m.x + Mathf.Sin(k * 3 + m.w) * 22, 20 + k * m.v), new Vector2(7, 7));
            im.color = new Color(1f, (120 + 80f * (1 - k / 2)) / 255f, 0.24f, 1f - k / 2f);
        }

        // tro rơi
        var canvasRt = (RectTransform)canvasGo.transform;
        float w = canvasRt.rect.width, h = canvasRt.rect.height;
        for (int i = 0; i < hTro.Length; i++) {
            var m = hTro[i];
            // Ash falls at 2v (80–212 units/s), wrapping every h+20 from 10 above the top. It
            // sways ±30 and fades in to 0.55 over 0.6 s.
            float y = h / 2 + 10 - ((m.y + u * m.v * 2f) % (h + 20));
            var im = tro[i];
            im.enabled = true;
            Dat(im.rectTransform, new Vector2((m.x - 0.5f) * w + Mathf.Sin(u * 1.5f + m.w) * 30, y), new Vector2(m.s, m.s));
            im.color = new Color(0.75f, 0.77f, 0.82f, Mathf.Min(u / 0.6f, 1f) * 0.55f);
        }

        // banner từ trên xuống
        if (u > 0.2f) {
            // The drop starts at 0.2 s and lasts 0.45 s. The eased k peaks near 1.09 at x ≈ 0.59,
            // and LerpUnclamped lets the banner sink about 84 units below -230 before it settles.
            float k = DanNay((u - 0.2f) / 0.45f);
            bangKetQua.gameObject.SetActive(true);
            bangKetQua.sizeDelta = new Vector2(660, 112);
            bangKetQua.anchoredPosition = new Vector2(0, Mathf.LerpUnclamped(700f, -230f, k));
            bangNen.color = new Color32(29, 34, 50, 255);
            bangVienTren.color = bangVienDuoi.color = new Color32(178, 58, 51, 255);
            bangTraiCanh.enabled = bangPhaiCanh.enabled = true;
            chuTieuDe.enabled = true;
        }
        // The subtitle appears at 0.75 s and fades in over 0.4 s.
        chuPhu.enabled = u > 0.75f;
        ((RectTransform)chuPhu.transform).anchoredPosition = new Vector2(0, -340);
        chuPhu.color = new Color(0.84f, 0.87f, 0.93f, Mathf.Clamp01((u - 0.75f) / 0.4f));
    }

    /// <summary>easeOutBack.</summary>
    private static float DanNay(float x) {
        // With d = x-1 the curve gives 0 at x = 0 and 1 at x = 1, overshooting to about 1.09 in
        // between. Clamping holds it at 0 before the drop starts.
        x = Mathf.Clamp01(x);
        return 1f + 2.6f * Mathf.Pow(x - 1, 3) + 1.6f * Mathf.Pow(x - 1, 2);
    }

    // ------------------------------------------------------------------- HẠT

    private struct Hat { public float a, v, r, vr, s, x, y, o, w, d; public Color cl; }
    /// <summary>
    /// Sizes must match the image pools built in Dung (26↔104 spiral images, 100, 22, 34 and 46),
    /// because the draw loops index images by particle index.
    /// </summary>
    private Hat[] hXoan, hGiay, hManh, hTan, hTro;

    private void TaoHat() {
        hXoan = new Hat[26];
        // 6.28 is roughly a full turn in radians; the speeds v land in 0.7–1.3 cycles per second.
        for (int i = 0; i < hXoan.Length; i++) hXoan[i] = new Hat { a = Random.value * 6.28f, o = Random.value, v = 0.7f + Random.value * 0.6f };
        hGiay = new Hat[100];
        // y spreads the starting heights over the 1080-unit reference height, so confetti does not
        // start as one row.
        for (int i = 0; i < hGiay.Length; i++) hGiay[i] = new Hat { x = Random.value, y = Random.value * 1080f, v = 260 + Random.value * 360, r = Random.value * 6.28f, vr = (Random.value - 0.5f) * 9, s = 9 + Random.value * 11, cl = MAU_GIAY[i % MAU_GIAY.Length] };
        hManh = new Hat[22];
        for (int i = 0; i < hManh.Length; i++) hManh[i] = new Hat { a = Random.value * 6.28f, v = 310 + Random.value * 480, r = Random.value * 6.28f, vr = (Random.value - 0.5f) * 12, s = 6 + Random.value * 10 };
        hTan = new Hat[34];
        // d staggers ember start times; x keeps embers within ±75 of centre.
        for (int i = 0; i < hTan.Length; i++) hTan[i] = new Hat { x = (Random.value - 0.5f) * 150, v = 66 + Random.value * 130, w = Random.value * 6.28f, d = Random.value * 1.2f };
        hTro = new Hat[46];
        for (int i = 0; i < hTro.Length; i++) hTro[i] = new Hat { x = Random.value, y = Random.value * 1080f, v = 40 + Random.value * 66, w = Random.value * 6.28f, s = 3 + Random.value * 5 };
    }

    // ----------------------------------------------- DỰNG MÁY (Canvas + Image bằng code)

    private GameObject canvasGo;
    /// <summary>
    /// rung is the parent of everything that shakes on failure. The backdrop, vignette, tap layer
    /// and white flash sit beside it on the canvas and stay still.
    /// </summary>
    private RectTransform goc, rung, khungO, vongNgoai, vongTrong, cumTia;
    private Image phu_, toiGoc, sang, loi, oVien, oLong, anh, chopTrang, cotSang, vongTrongAnh, nutCham;
    private Image[] vachVong, kimCuong, tia, tiaLua, vongChan, nut, xoan, giay, manh, tan, tro;
    private RectTransform bangKetQua;
    private Image bangNen, bangVienTren, bangVienDuoi, bangTraiCanh, bangPhaiCanh;
    private TextMeshProUGUI chuRen, chuTieuDe, chuPhu;
    private Sprite spTron, spVong, spToiGoc, spTamGiac, spTia;

    private void Dung() {
        TaoAnhThuTuc();
        var th = GiaoDienChung.Lay();

        canvasGo = new GameObject("HieuUngRenDo", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(transform, false);
        var cv = canvasGo.GetComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 1000 draws this overlay above canvases with lower sorting orders.
        cv.sortingOrder = 1000;
        var sc = canvasGo.GetComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1920, 1080);
        // The reference is 1920×1080, with a match of 0.3, weighted mostly toward width.
        sc.matchWidthOrHeight = 0.3f;

        phu_ = PhuKin("Phu", canvasGo.transform, null);
        rung = PhuKin("Rung", canvasGo.transform, null).transform as RectTransform;
        // Only the stretched RectTransform is used; the Image PhuKin adds is turned off.
        rung.GetComponent<Image>().enabled = false;
        toiGoc = PhuKin("ToiGoc", canvasGo.transform, spToiGoc);

        // lớp bắt chạm toàn màn, trong suốt, nằm dưới cùng
        nutCham = PhuKin("Cham", canvasGo.transform, null);
        nutCham.color = new Color(0, 0, 0, 0);
        nutCham.raycastTarget = true;
        // Every other image and text here has raycastTarget off, so this transparent stretched
        // layer receives the taps. It also blocks taps to UI beneath the overlay.
        nutCham.gameObject.AddComponent<Button>().onClick.AddListener(ChamManHinh);
        nutCham.transform.SetAsFirstSibling();
        // Both moves to first place leave the sibling order as backdrop, tap layer, rung,
        // vignette, and the white flash added last.
        phu_.transform.SetAsFirstSibling();

        // The whole central group sits 40 units above the screen centre.
        goc = Hop(rung, "Goc", new Vector2(0, 40), Vector2.zero);
        cotSang = Anh(goc, "CotSang", Vector2.zero, new Vector2(260, 2400), null);
        cumTia = Hop(goc, "CumTia", Vector2.zero, Vector2.zero);
        tia = new Image[12];
        for (int i = 0; i < tia.Length; i++) {
            // A bottom pivot makes each ray grow outward from the centre; 12 rays at 30° make a
            // full turn.
            tia[i] = Anh(cumTia, "Tia" + i, Vector2.zero, new Vector2(80, 460), spTia);
            tia[i].rectTransform.pivot = new Vector2(0.5f, 0);
            tia[i].rectTransform.localRotation = Quaternion.Euler(0, 0, i * 30);
        }
        sang = Anh(goc, "Sang", Vector2.zero, new Vector2(400, 400), spTron);

        // Created at size 1; DatTron sets the real diameter each frame.
        vongChan = new[] { Anh(goc, "Chan1", Vector2.zero, Vector2.one, spVong), Anh(goc, "Chan2", Vector2.zero, Vector2.one, spVong) };

        var ngoai = Anh(goc, "VongNgoai", Vector2.zero, new Vector2(410, 410), spVong);
        vongNgoai = ngoai.rectTransform;
        vachVong = new Image[24];
        for (int i = 0; i < vachVong.Length; i++) {
            float a = i * 15 * Mathf.Deg2Rad;
            float dai = i % 3 == 0 ? 22 : 11;
            // 24 ticks every 15°, every third one long (22 versus 11). Radius 216 plus half the
            // length places them just outside the 410 ring; Sin for x and Cos for y start at the
            // top and go clockwise.
            vachVong[i] = Anh(vongNgoai, "Vach" + i, new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * (216 + dai / 2), new Vector2(6, dai), null);
            vachVong[i].rectTransform.localRotation = Quaternion.Euler(0, 0, -i * 15);
        }

        // vòng trong điền dần — Radial360 từ đáy
        vongTrongAnh = Anh(goc, "VongTrong", Vector2.zero, new Vector2(310, 310), spVong);
        vongTrongAnh.type = Image.Type.Filled;
        vongTrongAnh.fillMethod = Image.FillMethod.Radial360;
        vongTrongAnh.fillOrigin = 2; // Bottom
        vongTrong = vongTrongAnh.rectTransform;
        kimCuong = new Image[4];
        for (int i = 0; i < 4; i++) {
            float a = i * 90 * Mathf.Deg2Rad;
            // Four squares turned 45° sit at 90° steps on radius 180 and spin with the inner ring.
            kimCuong[i] = Anh(vongTrong, "KimCuong" + i, new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * 180, new Vector2(18, 18), null);
            kimCuong[i].rectTransform.localRotation = Quaternion.Euler(0, 0, 45);
            kimCuong[i].color = new Color(1f, 0.9f, 0.54f);
        }

        xoan = new Image[26 * 4];
        // 26 spiral particles times a 4-point trail.
        for (int i = 0; i < xoan.Length; i++) xoan[i] = Anh(goc, "Xoan", Vector2.zero, Vector2.one * 8, null);

        // ============ Ô icon
        khungO = Hop(goc, "O", Vector2.zero, new Vector2(170, 170));
        // Without the theme there is no sprite, and Anh leaves the image unsliced.
        oVien = Anh(khungO, "Vien", Vector2.zero, new Vector2(170, 170), th != null ? th.theBoGoc : null, true);
        oVien.color = GiaoDienChung.VANG;
        oLong = Anh(khungO, "Long", Vector2.zero, new Vector2(160, 160), th != null ? th.theBoGoc : null, true);
        oLong.color = GiaoDienChung.LONG;
        // When the flag holds and the theme has a frame sprite, the frame uses that sprite and the
        // fill goes fully transparent.
        if (GiaoDienChung.CoC && th.oDo != null) {
            GiaoDienChung.DatAnh(oVien, th.oDo, true);
            oLong.color = new Color(1, 1, 1, 0);
        }
        anh = Anh(khungO, "Icon", Vector2.zero, new Vector2(132, 132), null);
        anh.preserveAspect = true;
        nut = new Image[5];
        // The crack segments are children of the icon frame, so they share its position and scale.
        for (int i = 0; i < 5; i++) nut[i] = Anh(khungO, "Nut" + i, Vector2.zero, Vector2.one, null);

        loi = Anh(goc, "Loi", Vector2.zero, Vector2.one, spTron);
        tiaLua = new Image[10];
        for (int i = 0; i < 10; i++) tiaLua[i] = Anh(goc, "TiaLua" + i, Vector2.zero, Vector2.one, null);

        manh = new Image[22];
        for (int i = 0; i < 22; i++) manh[i] = Anh(goc, "Manh" + i, Vector2.zero, Vector2.one, spTamGiac);
        tan = new Image[34];
        for (int i = 0; i < 34; i++) tan[i] = Anh(goc, "Tan" + i, Vector2.zero, Vector2.one, null);

        // lớp toàn màn — chứa giấy/tro
        var man = Hop(rung, "ToanMan", Vector2.zero, Vector2.zero);
        giay = new Image[100];
        for (int i = 0; i < 100; i++) giay[i] = Anh(man, "Giay" + i, Vector2.zero, Vector2.one, null);
        tro = new Image[46];
        for (int i = 0; i < 46; i++) tro[i] = Anh(man, "Tro" + i, Vector2.zero, Vector2.one, null);

        // ============ Thẻ kết quả
        bangKetQua = Hop(rung, "BangKetQua", new Vector2(0, -230), new Vector2(760, 104));
        bangNen = PhuKin("Nen", bangKetQua, null);
        bangVienTren = Anh(bangKetQua, "VienTren", Vector2.zero, Vector2.zero, null);
        // The 6-unit edges stretch across the band, so they follow its animated width.
        NeoDai(bangVienTren.rectTransform, tren: true);
        bangVienDuoi = Anh(bangKetQua, "VienDuoi", Vector2.zero, Vector2.zero, null);
        NeoDai(bangVienDuoi.rectTransform, tren: false);
        bangTraiCanh = Anh(bangKetQua, "CanhTrai", new Vector2(-342, 0), new Vector2(18, 80), null);
        bangPhaiCanh = Anh(bangKetQua, "CanhPhai", new Vector2(342, 0), new Vector2(18, 80), null);
        bangTraiCanh.color = bangPhaiCanh.color = new Color32(58, 66, 88, 255);

        chuTieuDe = Chu(bangKetQua, "TieuDe", 54, tieuDe: true);
        // The title fills the band, so it is centred on it at any width.
        chuTieuDe.rectTransform.anchorMin = Vector2.zero;
        chuTieuDe.rectTransform.anchorMax = Vector2.one;
        chuTieuDe.rectTransform.sizeDelta = Vector2.zero;
        // The subtitle hangs off rung, not the band, so each scene sets its own height (-320 or
        // -340).
        chuPhu = Chu(rung, "Phu", 30, tieuDe: false);
        chuPhu.rectTransform.sizeDelta = new Vector2(1400, 60);
        chuRen = Chu(goc, "DangRen", 42, tieuDe: true);
        chuRen.rectTransform.anchoredPosition = new Vector2(0, -300);
        chuRen.rectTransform.sizeDelta = new Vector2(600, 60);
        chuRen.color = new Color(1f, 0.9f, 0.54f);
        chuRen.outlineColor = new Color32(26, 16, 32, 255);

        chopTrang = PhuKin("ChopTrang", canvasGo.transform, null);
        // The canvas stays hidden until Reset activates it.
        canvasGo.SetActive(false);
    }

    private static RectTransform Hop(Transform cha, string ten, Vector2 vt, Vector2 co) {
        var go = new GameObject(ten, typeof(RectTransform));
        go.transform.SetParent(cha, false);
        var rt = (RectTransform)go.transform;
        // Centre anchors and pivot make vt an offset from the parent's centre.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = vt;
        rt.sizeDelta = co;
        return rt;
    }

    private static Image Anh(Transform cha, string ten, Vector2 vt, Vector2 co, Sprite sp, bool cuon9 = false) {
        var im = Hop(cha, ten, vt, co).gameObject.AddComponent<Image>();
        im.sprite = sp; im.raycastTarget = false;
        // Sliced drawing is used only when there is a sprite and the caller asks for it.
        if (sp && cuon9) im.type = Image.Type.Sliced;
        im.enabled = true;
        return im;
    }

    private static Image PhuKin(string ten, Transform cha, Sprite sp) {
        var go = new GameObject(ten, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(cha, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        // Zero offsets stretch it to the parent's full rect; it starts transparent and ignores
        // raycasts.
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var im = go.GetComponent<Image>();
        im.sprite = sp; im.raycastTarget = false;
        im.color = new Color(0, 0, 0, 0);
        return im;
    }

    private static void NeoDai(RectTransform rt, bool tren) {
        rt.anchorMin = new Vector2(0, tren ? 1 : 0);
        rt.anchorMax = new Vector2(1, tren ? 1 : 0);
        // The pivot sits on the anchored edge, so a zero position keeps the 6-unit strip flush
        // with the top or bottom.
        rt.pivot = new Vector2(0.5f, tren ? 1 : 0);
        rt.sizeDelta = new Vector2(0, 6);
        rt.anchoredPosition = Vector2.zero;
    }

    private static TextMeshProUGUI Chu(Transform cha, string ten, float co, bool tieuDe) {
        var t = Hop(cha, ten, Vector2.zero, new Vector2(800, 80)).gameObject.AddComponent<TextMeshProUGUI>();
        var th = GiaoDienChung.Lay();
        // Theme fonts are used when present; otherwise the TextMeshPro default stays.
        var ff = th != null ? (tieuDe ? th.fontTieuDe : th.fontChu) : null;
        if (ff != null) t.font = ff;
        t.fontSize = co;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        t.richText = true;
        // No wrapping, so long titles overflow instead of breaking onto a second line.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.outlineWidth = 0.22f;
        t.outlineColor = new Color32(42, 25, 11, 255);
        return t;
    }

    private static void Dat(RectTransform rt, Vector2 vt, Vector2 co) { rt.anchoredPosition = vt; rt.sizeDelta = co; }
    private static void DatTron(Image im, Vector2 vt, float duongKinh, Color mau) {
        im.enabled = true;
        // Sets a square size, so the diameter is also the side of the sprite's box.
        Dat(im.rectTransform, vt, new Vector2(duongKinh, duongKinh));
        im.color = mau;
    }

    // ----------------------------------------------------- ẢNH THỦ TỤC (tạo một lần)

    private void TaoAnhThuTuc() {
        // Each sprite is white, with alpha from a function of x, y in [-1,1]. This one is (1-r)²:
        // 1 at the centre, 0.25 at r = 0.5, and 0 from the edge out to the corners.
        spTron = TaoAnh(128, (x, y) => {
            float r = Mathf.Clamp01(Mathf.Sqrt(x * x + y * y));
            return Mathf.Pow(1f - r, 2f);
        });
        spVong = TaoAnh(256, (x, y) => {
            float r = Mathf.Sqrt(x * x + y * y);
            // A thin ring peaking at r = 0.93 and fading to zero 0.035 to either side.
            return Mathf.Clamp01(1f - Mathf.Abs(r - 0.93f) / 0.035f);
        });
        spToiGoc = TaoAnh(256, (x, y) => {
            float r = Mathf.Sqrt(x * x + y * y) / 1.2f;
            // Clear until r ≈ 0.54 (0.45·1.2), then smoothly darker, full at r ≥ 1.2, so only the
            // corners reach full dark.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, r));
        });
        spTamGiac = TaoAnh(32, (x, y) => {
            // x∈[-1,1], y∈[-1,1]; nhọn ở y=-1 (dưới), đáy rộng ở y=1 (trên)
            float chieuRong = (y + 1f) / 2f;
            // The width grows linearly with y, so this forms a triangle.
            return Mathf.Abs(x) <= chieuRong ? 1f : 0f;
        });
        spTia = TaoAnh(64, (x, y) => {
            // The ray narrows to 0.15 at the bottom, fades to zero at the top and dims toward its
            // sides; with the bottom pivot, its bright end sits at the centre.
            float chieuRong = 0.15f + 0.85f * ((y + 1f) / 2f);
            return Mathf.Abs(x) <= chieuRong ? (1f - (y + 1f) / 2f) * (1f - Mathf.Abs(x) / chieuRong * 0.5f) : 0f;
        });
    }

    private static Sprite TaoAnh(int n, Func<float, float, float> alpha) {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[n * n];
        for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) {
            // Pixel centres map into (-1,1); for example n = 128 and i = 0 give x ≈ -0.992. Row 0
            // is the texture's bottom, so y = -1 is down.
            float x = (i + 0.5f) / n * 2 - 1, y = (j + 0.5f) / n * 2 - 1;
            px[j * n + i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255));
        }
        t.SetPixels32(px);
        // Uploads the pixels without mipmaps and drops the CPU copy, leaving the texture
        // unreadable.
        t.Apply(false, true);
        // 100 pixels per unit with a centred pivot; the on-screen size comes from the
        // RectTransforms.
        return Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
    }
}
