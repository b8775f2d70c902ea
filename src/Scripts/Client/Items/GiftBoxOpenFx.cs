using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hiệu ứng mở Hộp Quà (Gift Box) khi xài hộp: hộp vỡ nắp theo khung hình,
/// rồi một "cuộn" hiện tên từng món quà trúng (nền ô, cửa sổ lăn, vạch giữa, phần thưởng chạy từ phải sang trái và dừng ở món đã trúng).
/// Cấu hình và animation khung hình lấy ở <see cref="GiftBoxOpenConfig"/>; lớp này không biết tên hộp nào.
///
/// Dùng: <c>GiftBoxOpenFx.Phat(tenHop, cacLuotTrung)</c> — trả về true nếu đã phát.
/// Trả về false ⇒ nơi gọi cứ xài hộp như trước (không phụ thuộc FX này).
/// </summary>
public class GiftBoxOpenFx : MonoBehaviour
{
    /// <summary>
    /// Phát hiệu ứng mở hộp. <paramref name="cacLuotTrung"/>: thứ tự món trúng cho từng lần xài;
    /// tên món có thể trùng nhau.
    /// </summary>
    public static bool Phat(string tenHop, string[] cacLuotTrung)
    {
        // Null or empty returns false without queuing; DienMotHop reads luot[0] and needs at least
        // one win.
        if (cacLuotTrung == null || cacLuotTrung.Length == 0)
            return false;

        if (instance == null)
        {
            GiftBoxOpenConfig cfg = Resources.Load<GiftBoxOpenConfig>("GiftBoxOpenConfig");
            // If the config is missing or invalid, nothing is created. Each later call tries to
            // load it again.
            if (cfg == null || !cfg.HopLe)
                return false;
            var go = new GameObject(nameof(GiftBoxOpenFx));
            // This survives scene loads, so a queued box is not cut off when the scene changes.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<GiftBoxOpenFx>();
            instance.cfg = cfg;
            instance.DungGiaoDien();
        }

        // The array reference is stored, not copied. Calls made while a box is playing wait their
        // turn in order.
        instance._hangDoi.Enqueue(new YeuCau { tenHop = tenHop, luot = cacLuotTrung });
        // StartCoroutine runs ChayHangDoi up to its first yield at once, so dangChay is already
        // true before Phat returns. A second call in the same frame only enqueues and never starts
        // a second loop.
        if (!instance.dangChay)
            instance.StartCoroutine(instance.ChayHangDoi());
        return true;
    }

    public static bool DangChay => instance != null && instance.dangChay;

    static GiftBoxOpenFx instance;
    private readonly Queue<YeuCau> _hangDoi = new Queue<YeuCau>();
    GiftBoxOpenConfig cfg;
    bool dangChay;
    bool tuaNhanh;

    // Khung giao diện (tạo bằng mã).
    CanvasGroup nhomGoc;
    RectTransform hopRt;
    Image hopImg;
    Image hopHaoRaldavex;
    Image loeSang;
    TextMeshProUGUI tieuDe;
    RectTransform cuonRt;
    CanvasGroup cuonNhom;
    RectTransform daiRt;        // dải ô di chuyển
    RectTransform vachGiua;     // vạch chỉ điểm ở giữa cửa sổ
    TextMeshProUGUI chuTrung;   // dòng "Trúng: ..."
    RectTransform khayRt;

    Sprite anhToaTron;
    Sprite anhDocNgang;

    float Buoc => cfg.cellSize + cfg.cellSpacing;
    /// <summary>
    /// Unscaled time keeps the effect running while timeScale is 0. After a tap everything plays
    /// four times faster.
    /// </summary>
    float DT => Time.unscaledDeltaTime * (tuaNhanh ? 4f : 1f);

    /// <summary>
    /// Clearing the static lets the next Phat rebuild from scratch.
    /// </summary>
    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    #region Giao diện
    void DungGiaoDien()
    {
        anhToaTron = TaoAnhToaTron(128);
        anhDocNgang = TaoAnhDocNgang(64);

        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // This draws above overlay canvases with a lower sortingOrder.
        canvas.sortingOrder = 5000;

        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        gameObject.AddComponent<GraphicRaycaster>();

        nhomGoc = gameObject.AddComponent<CanvasGroup>();

        // ----- Nền tối phía sau hộp (chặn thao tác, bấm vào để tua nhanh) -----
        Image nen = TaoAnh("NenToi", transform, new Color(0f, 0f, 0f, 0.8f));
        KeoGian(nen.rectTransform);
        // The dark background is the only raycast target, because TaoAnh and TaoChu turn raycasts
        // off. A tap anywhere speeds playback. Input passes through only while blocksRaycasts is
        // false.
        nen.raycastTarget = true;
        var nut = nen.gameObject.AddComponent<Button>();
        nut.transition = Selectable.Transition.None;
        nut.onClick.AddListener(() => tuaNhanh = true);

        // ----- Tiêu đề: tên hộp -----
        tieuDe = TaoChu("TieuDe", transform, 40f, new Color(1f, 0.88f, 0.45f));
        tieuDe.rectTransform.anchoredPosition = new Vector2(0f, 450f);
        tieuDe.rectTransform.sizeDelta = new Vector2(1200f, 60f);

        // ----- Hộp quà (vỡ nắp theo khung hình) -----
        float coHop = cfg.boxSize;
        // Quầng sáng phía sau hộp (dùng chung cho lúc xuất hiện và lúc nó vỡ) — nằm DƯỚI Image hộp nên bị hộp che đi.
        hopHaoRaldavex = TaoAnh("HaoRaldavexHop", transform, new Color(1f, 0.85f, 0.35f, 0f), anhToaTron);
        hopHaoRaldavex.rectTransform.sizeDelta = Vector2.one * coHop * 2.2f;

        hopImg = TaoAnh("Hop", transform, Color.white, cfg.boxFrames[0]);
        hopImg.preserveAspect = true; // giữ tỉ lệ của khung hình gốc
        hopRt = hopImg.rectTransform;
        hopRt.sizeDelta = Vector2.one * coHop; // vuông, hiển thị trọn

        // ----- Cửa sổ cuộn phần thưởng -----
        float rongCuon = cfg.visibleCells * Buoc;
        float caoCuon = cfg.cellSize + 60f;                 // một hàng ô + khoảng thoáng

        Image khungCuon = TaoAnh("KhungQuay", transform, new Color(0.06f, 0.07f, 0.1f, 0.96f));
        cuonRt = khungCuon.rectTransform;
        cuonRt.sizeDelta = new Vector2(rongCuon + 24f, caoCuon + 24f);
        cuonRt.anchoredPosition = new Vector2(0f, 0f);  // cuộn ngay ở giữa màn hình
        cuonNhom = khungCuon.gameObject.AddComponent<CanvasGroup>();

        // Viền vàng sáng
        Image vien = TaoAnh("Vien", cuonRt, new Color(1f, 0.8f, 0.3f, 0.35f));
        KeoGian(vien.rectTransform, -3f);
        // The border extends 3 units outside the frame, and as the first child the window contents
        // draw over it.
        vien.transform.SetAsFirstSibling();

        // Ô nhìn (cắt) + dải bên trong
        RectTransform onhin = TaoRt("ONhin", cuonRt);
        onhin.sizeDelta = new Vector2(rongCuon, caoCuon);
        // This clips cells that have scrolled outside the window.
        onhin.gameObject.AddComponent<RectMask2D>();

        daiRt = TaoRt("Dai", onhin);
        daiRt.sizeDelta = Vector2.zero; // sẽ dựng từng ô khi quay

        // ----- QUẦNG TỐI HAI BÊN -----
        foreach (int huong in new[] { -1, +1 })
        {
            // Gradient tối dần từ mép vào giữa
            Image gradMep = TaoAnh(huong < 0 ? "MepTrai" : "MepPhai", onhin, new Color(0.06f, 0.07f, 0.1f, 1f), anhDocNgang);
            gradMep.rectTransform.sizeDelta = new Vector2(Buoc * 1.3f, caoCuon);
            // Each gradient is flush with its edge of the window. Flipping the right one keeps the
            // opaque end on the outside.
            gradMep.rectTransform.anchoredPosition = new Vector2(huong * (rongCuon - Buoc * 1.3f) / 2f, 0f);
            gradMep.rectTransform.localScale = new Vector3(huong < 0 ? 1 : -1, 1, 1); // lật để loang vào giữa
        }
        vachGiua = TaoRt("VachGiua", cuonRt);
        TaoAnh("Vach", vachGiua, new Color(1f, 0.82f, 0.2f, 1f)).rectTransform.sizeDelta = new Vector2(4f, caoCuon);
        // Mũi tên nhỏ trên và dưới vạch chỉ giữa
        foreach (int huong in new[] { -1, +1 })
        {
            Image mui = TaoAnh("Mui", vachGiua, new Color(1f, 0.82f, 0.2f, 1f));
            mui.rectTransform.sizeDelta = new Vector2(20f, 20f);
            mui.rectTransform.anchoredPosition = new Vector2(0f, huong * (caoCuon / 2f + 2f));
            // A square rotated 45 degrees reads as a point.
            mui.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f); // xoay 45 độ làm mũi nhọn
        }

        // ----- Dòng "Trúng:" -----
        chuTrung = TaoChu("ChuTrung", transform, 42f, new Color(1f, 0.9f, 0.4f));
        chuTrung.rectTransform.anchoredPosition = new Vector2(0f, -(caoCuon / 2f + 70f));
        chuTrung.rectTransform.sizeDelta = new Vector2(1400f, 60f);

        // ----- Khay món đã trúng (hiện dần bên dưới) -----
        khayRt = TaoRt("Khay", transform);
        khayRt.anchoredPosition = new Vector2(0f, -(caoCuon / 2f + 170f));
        khayRt.sizeDelta = new Vector2(1400f, 110f);
        var hlg = khayRt.gameObject.AddComponent<HorizontalLayoutGroup>();
        hlg.childAlignment = TextAnchor.MiddleCenter;
        hlg.spacing = 16f;
        hlg.childControlWidth = hlg.childControlHeight = false;
        hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;

        AnHet();
    }

    void AnHet()
    {
        nhomGoc.alpha = 0f;
        nhomGoc.blocksRaycasts = false;
        hopImg.gameObject.SetActive(false);
        hopHaoRaldavex.color = MauAlpha(hopHaoRaldavex.color, 0f);
        cuonRt.gameObject.SetActive(false);
        chuTrung.text = "";
        tieuDe.text = "";
        XoaCon(khayRt);
        XoaCon(daiRt);
    }
    #endregion

    #region Vòng chạy chính
    IEnumerator ChayHangDoi()
    {
        dangChay = true;
        while (_hangDoi.Count > 0)
        {
            YeuCau yc = _hangDoi.Dequeue();
            yield return DienMotHop(yc);
        }
        dangChay = false;
    }

    IEnumerator DienMotHop(YeuCau yc)
    {
        // Speed-up is reset for each box, so a tap applies only to the box that is playing.
        tuaNhanh = false;
        AnHet();
        if (ItemTooltipUI.Instance != null)
            ItemTooltipUI.Instance.Hide(); // đóng tooltip vật phẩm (để nó không che/đè lên hiệu ứng)

        ItemData hop = ItemData.FindItem(yc.tenHop);
        KhoQua kho = TaoKhoQua(hop, yc.luot);

        tieuDe.text = (hop != null) ? hop.itemName : "Hộp Quà";
        nhomGoc.blocksRaycasts = true;

        // ----- Hộp xuất hiện + rung theo khung hình khi mở Hộp Quà -----
        Sprite[] khungHop = (hop != null && hop.khungMoHop != null && hop.khungMoHop.Length > 0 && hop.khungMoHop[0] != null)
            ? hop.khungMoHop : cfg.boxFrames;
        hopImg.gameObject.SetActive(true);
        hopImg.sprite = khungHop[0];
        hopRt.anchoredPosition = new Vector2(0f, 40f);
        hopRt.localScale = Vector3.one;
        hopHaoRaldavex.rectTransform.anchoredPosition = hopRt.anchoredPosition;
        hopHaoRaldavex.rectTransform.localScale = Vector3.one;
        cuonNhom.alpha = 0f;
        cuonRt.localScale = Vector3.one;
        vachGiua.localScale = Vector3.one;

        GameAudioManager.Play("box_appear");
        yield return Tween(0.25f, t =>
        {
            nhomGoc.alpha = t;
            // Xuất hiện từ nhỏ (50%) rồi nở ra (100%)
            hopRt.localScale = Vector3.one * Mathf.LerpUnclamped(0.5f, 1f, EaseOutBack(t));
        });

        // fps is clamped to at least 1, so each frame lasts at most one second and zero is never
        // divided by.
        float moiKhung = 1f / Mathf.Max(1f, cfg.boxFps);
        for (int i = 0; i < khungHop.Length; i++)
        {
            if (khungHop[i] != null) hopImg.sprite = khungHop[i];
            // This runs from 0 up to (n-1)/n and never reaches 1. Glow alpha peaks just below 0.35
            // before the burst.
            float chin = (float)i / khungHop.Length;
            hopHaoRaldavex.color = MauAlpha(hopHaoRaldavex.color, chin * 0.35f);
            // A rattle plays on every third frame, with pitch rising from 0.9 toward 1.4.
            if (i % 3 == 0) GameAudioManager.Play("box_rattle", 1f, 0.9f + 0.5f * chin);
            yield return Cho(moiKhung);
        }

        // Vỡ nắp: nở phồng rồi nhỏ đi + quầng sáng bung ra
        GameAudioManager.Play("box_open");
        yield return Tween(0.3f, t =>
        {
            // Sin goes 0 → 1 → 0, so the box swells to 1.18× and returns to 1×.
            hopRt.localScale = Vector3.one * (1f + Mathf.Sin(t * Mathf.PI) * 0.18f);
            hopHaoRaldavex.color = MauAlpha(hopHaoRaldavex.color, Mathf.Lerp(0.95f, 0.45f, t));
            hopHaoRaldavex.rectTransform.localScale = Vector3.one * (1f + t * 0.4f);
        });

        // ----- Cửa sổ cuộn xuất hiện -----
        cuonRt.gameObject.SetActive(true);
        // With the strip at -oGiuaDau*Buoc, cell oGiuaDau sits under the centre line and cells
        // 0..oGiuaDau-1 fill the left half. Example: visibleCells 7 gives 4, so 3.5 visible cells
        // on the left are covered with one to spare.
        int oGiuaDau = cfg.visibleCells / 2 + 1;

        // Lần 1: dựng sẵn dải cho lần quay đầu tiên trước khi cửa sổ hiện ra.
        DungDai(kho, null, oGiuaDau, oGiuaDau + cfg.minCellsPassed, yc.luot[0], out _);
        daiRt.anchoredPosition = new Vector2(-oGiuaDau * Buoc, 0f);

        // Hộp bay lên và thu nhỏ, cửa sổ cuộn hiện dần.
        Vector2 hopTu = hopRt.anchoredPosition;
        Vector2 hopDen = new Vector2(0f, 250f);   // đi LÊN theo y trên Canvas UI (hệ tọa độ gốc ở TÂM màn hình, y+ hướng lên)
        GameAudioManager.Play("ui_whoosh");
        yield return Tween(0.35f, t =>
        {
            float ease = EaseOutCubic(t);
            hopRt.anchoredPosition = Vector2.LerpUnclamped(hopTu, hopDen, ease);
            hopRt.localScale = Vector3.one * Mathf.Lerp(1.0f, 0.5f, ease); // thu nhỏ lại khi bay lên
            hopHaoRaldavex.rectTransform.anchoredPosition = hopRt.anchoredPosition;
            hopHaoRaldavex.color = MauAlpha(hopHaoRaldavex.color, Mathf.Lerp(0.45f, 0.18f, ease));
            hopHaoRaldavex.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.4f, 0.6f, ease);
            cuonNhom.alpha = ease;
            cuonRt.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, ease);
        });
        string monGiuaCu = null;
        for (int i = 0; i < yc.luot.Length; i++)
        {
            chuTrung.text = "";
            int o, oThang;
            if (i == 0)
            {
                // Dải của lần đầu đã dựng sẵn ở trên.
                o = oGiuaDau;
                oThang = oGiuaDau + cfg.minCellsPassed;
            }
            else
            {
                // Lần quay sau: dựng lại dải ngắn hơn, ô xuất phát giữ món vừa trúng ở lần trước.
                o = oGiuaDau;
                // Later spins cover fewer cells but never fewer than 8. Example: minCellsPassed 30
                // gives 15.
                oThang = oGiuaDau + Mathf.Max(8, cfg.minCellsPassed / 2);
                // The start cell repeats the previous winner, so replacing the strip is not
                // visible. That cell was centred when the last spin ended, and it is centred again
                // at -o * Buoc.
                DungDai(kho, monGiuaCu, o, oThang, yc.luot[i], out _);
                daiRt.anchoredPosition = new Vector2(-o * Buoc, 0f);
            }
            // This relies on DungDai adding cells in index order and on XoaCon having detached the
            // old ones. LamSangO later moves this cell to the end, so child indices hold only
            // until the strip is rebuilt.
            RectTransform oThangRt = daiRt.GetChild(oThang) as RectTransform;

            yield return QuayToi(o, oThang, i == 0 ? cfg.firstSpinDuration : cfg.nextSpinDuration);

            yield return LamSangO(oThangRt, yc.luot[i], kho);
            monGiuaCu = yc.luot[i];
        }

        yield return Cho(0.5f);
        yield return Tween(0.35f, t => nhomGoc.alpha = 1f - t);
        AnHet();
    }

    /// <summary>
    /// Dải ô quay đúng thời lượng <paramref name="thoiGian"/>: nhanh → giảm tốc → dừng trong phạm vi ô trúng, rồi trượt về chính giữa ô.
    /// Mỗi lần sang ô mới vạch chỉ giữa nảy lên và phát tick.
    /// </summary>
    IEnumerator QuayToi(int oBatDau, int oTrung, float thoiGian)
    {
        float xBatDau = -oBatDau * Buoc;
        // Điểm dừng lệch ngẫu nhiên ±0.38 ô quanh tâm ô trúng.
        float lechViTri;
        // The offset stays within ±0.38 of a cell, below the half-cell rounding limit.
        // RoundToInt(-x / Buoc) therefore still lands on oTrung, and the final tick matches the
        // winning cell.
        lechViTri = Random.Range(-0.38f, 0.38f) * cfg.cellSize;

        float xDen = -oTrung * Buoc + lechViTri;
        float xThat = -oTrung * Buoc;
        int oCu = oBatDau;
        float nayVach = 0f;

        float t = 0f;
        while (t < 1f)
        {
            // Durations are clamped to at least 0.1 s, so a zero config value cannot divide by
            // zero.
            t = Mathf.Min(1f, t + DT / Mathf.Max(0.1f, thoiGian));
            float x = Mathf.LerpUnclamped(xBatDau, xDen, EaseOutQuart(t));
            daiRt.anchoredPosition = new Vector2(x, 0f);

            // Ô đang nằm dưới vạch giữa
            int oCuGiua = Mathf.RoundToInt(-x / Buoc);
            if (oCuGiua != oCu) { oCu = oCuGiua; nayVach = 1f; GameAudioManager.Play("roll_tick", 1f, 0.95f + 0.2f * t); }
            // The bounce set by a tick decays to zero in about 1/9 s at normal speed.
            nayVach = Mathf.Max(0f, nayVach - DT * 9f);
            vachGiua.localScale = new Vector3(1f + nayVach * 0.8f, 1f + nayVach * 0.06f, 1f);

            yield return null;
        }
        vachGiua.localScale = Vector3.one;
        GameAudioManager.Play("roll_stop");
        yield return Cho(0.12f);
        // After the random stop, the strip slides back so the winning cell sits exactly centred.
        yield return Tween(0.28f, e => daiRt.anchoredPosition = new Vector2(Mathf.Lerp(xDen, xThat, EaseInOut(e)), 0f));
    }

    /// <summary>Ô trúng bùng sáng, tên hiện lên, rồi thêm một ô vào khay món đã trúng.</summary>
    IEnumerator LamSangO(RectTransform o, string tenMon, KhoQua kho)
    {
        ItemData mon = ItemData.FindItem(tenMon);
        Color mau = kho.Mau(tenMon);
        // These lookups depend on the child names given in TaoO; renaming them there silently
        // disables the glow and border here.
        Image haoRaldavex = o != null ? o.Find("HaoRaldavex")?.GetComponent<Image>() : null;
        Image vien = o != null ? o.Find("Vien")?.GetComponent<Image>() : null;

        // Đẩy ô trúng lên trên cùng để nó không bị các ô bên cạnh che mất.
        if (o != null) o.SetAsLastSibling();

        if (vien != null)
            vien.color = Color.Lerp(mau, Color.white, 0.35f);

        chuTrung.text = "Trúng: " + (mon != null ? mon.itemName : tenMon);
        chuTrung.color = Color.Lerp(mau, Color.white, 0.25f);

        GameAudioManager.Play("reveal_" + kho.Bac(tenMon));
        yield return Tween(0.3f, t =>
        {
            if (o != null)
                o.localScale = Vector3.one * (1f + Mathf.Sin(t * Mathf.PI * 0.5f) * 0.14f);
            if (haoRaldavex != null)
                haoRaldavex.color = MauAlpha(mau, Mathf.Lerp(0f, 1f, t));
            chuTrung.rectTransform.localScale = Vector3.one * Mathf.LerpUnclamped(0.6f, 1f, EaseOutBack(t));
        });

        ThemVaoKhay(mon, tenMon, mau);

        float giu = 0f;
        while (giu < cfg.highlightHold)
        {
            giu += DT;
            // The glow pulses between alpha 0.5 and 1.0 for highlightHold seconds.
            float nhacNhay = 0.75f + 0.25f * Mathf.Sin(giu * 7f);
            if (haoRaldavex != null) haoRaldavex.color = MauAlpha(mau, nhacNhay);
            yield return null;
        }
    }
    #endregion

    #region Dải cuộn
    /// <summary>Dựng lại dải ô: ô oBatDau giữ monGiua (nếu có), ô oTrung là món trúng, còn lại ngẫu nhiên theo kho.</summary>
    void DungDai(KhoQua kho, string monGiua, int oBatDau, int oTrung, string monTrung, out int tongO)
    {
        XoaCon(daiRt);

        // This gives enough cells after the winner to fill the right half, plus slack for the
        // random stop offset. Example: visibleCells 7, oTrung 34 gives 34 + 3 + 3 = 40 cells.
        tongO = oTrung + cfg.visibleCells / 2 + 3;
        for (int i = 0; i < tongO; i++)
        {
            // The winner takes priority if the start and win indices coincide.
            string ten = (i == oTrung) ? monTrung : (i == oBatDau && monGiua != null) ? monGiua : kho.RandomTen();
            RectTransform o = TaoO(ten, kho.Mau(ten), cfg.cellSize);
            o.SetParent(daiRt, false);
            o.anchoredPosition = new Vector2(i * Buoc, 0f);
        }
    }

    /// <summary>
    /// Một ô quà: vỏ màu theo độ hiếm, bên trong là icon của món + tên món bên dưới.
    /// Món chưa có icon => hiện tên món bằng chữ lớn.
    /// </summary>
    RectTransform TaoO(string tenMon, Color mau, float co)
    {
        ItemData mon = ItemData.FindItem(tenMon);

        var o = TaoRt("O", null);
        o.sizeDelta = Vector2.one * co;
        Image haoRaldavex = TaoAnh("HaoRaldavex", o, MauAlpha(mau, 0f), anhToaTron);
        haoRaldavex.rectTransform.sizeDelta = Vector2.one * co * 1.9f;

        // 1. Vỏ ô
        Image vien = TaoAnh("Vien", o, Color.Lerp(mau, Color.black, 0.45f));
        KeoGian(vien.rectTransform);
        // 2. Ruột ô (tối phía sau)
        Image ruot = TaoAnh("Ruot", o, new Color(0.12f, 0.13f, 0.17f, 1f));
        KeoGian(ruot.rectTransform, 4f);
        // 3. Vạch màu độ hiếm dưới chân ô
        Image vach = TaoAnh("VachHiem", o, mau);
        vach.rectTransform.anchorMin = new Vector2(0, 0); vach.rectTransform.anchorMax = new Vector2(1, 0);
        vach.rectTransform.pivot = new Vector2(0.5f, 0);
        vach.rectTransform.sizeDelta = new Vector2(-8f, 6f);
        vach.rectTransform.anchoredPosition = new Vector2(0, 4f);

        // 4. Icon của món — nếu có
        if (mon != null && mon.icon != null)
        {
            Image icon = TaoAnh("Icon", o, Color.white, mon.icon);
            icon.preserveAspect = true;
            icon.rectTransform.sizeDelta = Vector2.one * co * 0.62f;
            icon.rectTransform.anchoredPosition = new Vector2(0f, co * 0.08f);

            // Tên món nhỏ gọn ngay dưới icon
            TextMeshProUGUI ten = TaoChu("Ten", o, 16f, new Color(1, 1, 1, 0.85f));
            ten.rectTransform.anchorMin = new Vector2(0f, 0f); ten.rectTransform.anchorMax = new Vector2(1f, 0f);
            ten.rectTransform.pivot = new Vector2(0.5f, 0f);
            ten.rectTransform.sizeDelta = new Vector2(-12f, 24f);
            ten.rectTransform.anchoredPosition = new Vector2(0f, 12f);
            ten.overflowMode = TextOverflowModes.Ellipsis;
            ten.textWrappingMode = TextWrappingModes.NoWrap;
            ten.text = mon.itemName;
        }
        else
        {
            // Món chưa có icon => dùng chữ lớn
            TextMeshProUGUI ten = TaoChu("Ten", o, 20f, Color.white);
            KeoGian(ten.rectTransform, 10f);
            ten.textWrappingMode = TextWrappingModes.Normal;
            ten.text = mon != null ? mon.itemName : tenMon;
        }

        // Moved first after all parts are added, so the glow draws behind the border and the
        // inside of the cell.
        haoRaldavex.transform.SetAsFirstSibling(); // quầng sáng nằm sau cùng
        return o;
    }

    /// <summary>Món trúng được giữ vào khay (ICON của nó + tên).</summary>
    void ThemVaoKhay(ItemData mon, string tenMon, Color mau)
    {
        RectTransform o = TaoO(tenMon, mau, 84f);
        o.SetParent(khayRt, false);
        // Ô trong khay bỏ chữ nếu món đã có icon; không có icon thì giữ chữ.
        Image vien = o.Find("Vien")?.GetComponent<Image>();
        if (vien != null)
            vien.color = mau;
        Transform ten = o.Find("Ten");
        // The name is hidden only when an icon shows what the item is.
        if (ten != null && mon != null && mon.icon != null)
            ten.gameObject.SetActive(false);
        // The tray may be cleared while this tween runs; a destroyed cell compares equal to null
        // in Unity.
        StartCoroutine(Tween(0.25f, t => { if (o != null) o.localScale = Vector3.one * EaseOutBack(t); }));
    }
    #endregion

    #region Kho quà & màu
    /// <summary>Kho quà lấy từ bảng thưởng của hộp, hoặc suy ra từ lượt trúng nếu hộp chưa khai.</summary>
    static KhoQua TaoKhoQua(ItemData hop, string[] luot)
    {
        var kho = new KhoQua();
        if (hop != null && hop.possibleRewards != null)
        {
            foreach (GiftReward tt in hop.possibleRewards)
            {
                if (tt.item != null)
                    kho.Them(tt.item.itemName, Mathf.Max(0.01f, tt.dropChance), tt.bacMau);
            }
        }
        // With no reward table, the pool is the wins themselves at weight 1 each. A repeated win
        // adds up, so it appears more often.
        if (kho.ten.Count == 0)
        {
            foreach (string mon in luot)
                kho.Them(mon, 1f);
        }
        return kho;
    }

    /// <summary>Màu theo ĐỘ HIẾM = tỉ lệ trúng thực của chính bảng thưởng: càng hiếm càng nổi (xám Thường đến vàng Huyền thoại).</summary>
    static Color MauDoHiem(float tiLe)
    {
        if (tiLe < 0f) return new Color(0.75f, 0.78f, 0.85f);   // không có trong kho
        if (tiLe >= 0.25f) return new Color(0.62f, 0.68f, 0.78f); // Thường
        if (tiLe >= 0.10f) return new Color(0.30f, 0.58f, 1.00f); // Hiếm
        if (tiLe >= 0.03f) return new Color(0.72f, 0.38f, 1.00f); // Sử thi
        return new Color(1.00f, 0.76f, 0.18f);                    // Huyền thoại
    }

    /// <summary>Màu theo BẬC admin khai (1 Thường · 2 Hiếm · 3 Sử thi · 4 Huyền thoại · 5 Cực phẩm), không theo tỉ lệ.</summary>
    static Color MauTheoBac(int bac)
    {
        switch (bac)
        {
            case 1: return new Color(0.62f, 0.68f, 0.78f); // Thường = xám
            case 2: return new Color(0.30f, 0.58f, 1.00f); // Hiếm = xanh dương
            case 3: return new Color(0.72f, 0.38f, 1.00f); // Sử thi = tím
            case 4: return new Color(1.00f, 0.76f, 0.18f); // Huyền thoại = vàng
            case 5: return new Color(1.00f, 0.45f, 0.12f); // Cực phẩm = cam đỏ
            default: return new Color(0.75f, 0.78f, 0.85f);
        }
    }

    /// <summary>Kho thưởng cho dải cuộn: món + tỉ lệ + BẬC màu admin khai (nếu có).</summary>
    class KhoQua
    {
        public readonly List<string> ten = new List<string>();
        public readonly List<float> trongSo = new List<float>();
        readonly Dictionary<string, int> bacGan = new Dictionary<string, int>(); // tên món -> bậc (nếu có)
        float tong;
        public void Them(string t, float w, int bac = 0)
        {
            if (string.IsNullOrEmpty(t)) return;
            // Only a positive tier is recorded; 0 leaves colour to the rate.
            if (bac > 0) bacGan[t] = bac; // bản ghi sau ghi đè bậc của bản ghi trước
            int i = ten.IndexOf(t);
            // Duplicate names merge into one entry, and their weights add.
            if (i >= 0) trongSo[i] += w; else { ten.Add(t); trongSo.Add(w); }
            tong += w;
        }
        /// <summary>Màu món: ưu tiên BẬC admin khai, không thì theo tỉ lệ.</summary>
        public Color Mau(string t)
        {
            int bac;
            return (!string.IsNullOrEmpty(t) && bacGan.TryGetValue(t, out bac))
                ? MauTheoBac(bac) : MauDoHiem(TiLe(t));
        }
        /// <summary>Bậc 1..4 của món (âm thanh ô trúng): bậc khai nếu có, không thì suy từ tỉ lệ.</summary>
        public int Bac(string t)
        {
            int bac;
            if (!string.IsNullOrEmpty(t) && bacGan.TryGetValue(t, out bac))
                return Mathf.Clamp(bac, 1, 4); // cực phẩm dùng âm thanh huyền thoại
            float tiLe = TiLe(t);
            // Example: weights 70/25/5 give rates 0.70 and 0.25 (both tier 1) and 0.05 (tier 3).
            // Items not in the pool return -1 and count as tier 1.
            if (tiLe < 0f || tiLe >= 0.25f) return 1;
            if (tiLe >= 0.10f) return 2;
            if (tiLe >= 0.03f) return 3;
            return 4;
        }
        public string RandomTen()
        {
            // An empty pool yields an empty name, which Them would never have stored.
            if (ten.Count == 0) return "";
            // Floating-point rounding can leave r slightly above zero after the last weight, so
            // the loop falls back to the last item.
            float r = Random.Range(0f, tong);
            for (int i = 0; i < ten.Count; i++)
            {
                r -= trongSo[i];
                if (r <= 0f) return ten[i];
            }
            return ten[ten.Count - 1];
        }
        public float TiLe(string t)
        {
            int i = ten.IndexOf(t);
            // -1 means the item is not in the pool; MauDoHiem and Bac both treat it separately.
            return (i < 0 || tong <= 0f) ? -1f : trongSo[i] / tong;
        }
    }
    #endregion

    #region Thư viện nhỏ
    IEnumerator Cho(float giay)
    {
        float t = 0f;
        while (t < giay) { t += DT; yield return null; }
    }

    IEnumerator Tween(float giay, System.Action<float> buoc)
    {
        float t = 0f;
        while (t < 1f)
        {
            // The final step always calls buoc with t = 1 exactly, so end states are exact even
            // when a frame overshoots.
            t = Mathf.Min(1f, t + DT / Mathf.Max(0.01f, giay));
            buoc(t);
            yield return null;
        }
    }

    static float EaseOutQuart(float t) => 1f - Mathf.Pow(1f - t, 4f);
    static float EaseOutCubic(float t) => 1f - Mathf.Pow(1f - t, 3f);
    /// <summary>
    /// Smoothstep: slope is zero at both ends.
    /// </summary>
    static float EaseInOut(float t) => t * t * (3f - 2f * t);
    static float EaseOutBack(float t)
    {
        const float c1 = 1.70158f, c3 = c1 + 1f;
        // This is 0 at t = 0 and 1 at t = 1, peaking near 1.1 midway.
        return 1f + c3 * Mathf.Pow(t - 1f, 3f) + c1 * Mathf.Pow(t - 1f, 2f);
    }

    static Color MauAlpha(Color c, float a) { c.a = a; return c; }

    static RectTransform TaoRt(string ten, Transform cha)
    {
        // Layer 5 is Unity's built-in UI layer.
        var rt = new GameObject(ten, typeof(RectTransform)) { layer = 5 }.transform as RectTransform;
        if (cha != null) rt.SetParent(cha, false);
        return rt;
    }

    static Image TaoAnh(string ten, Transform cha, Color mau, Sprite anh = null)
    {
        var im = TaoRt(ten, cha).gameObject.AddComponent<Image>();
        im.sprite = anh;
        im.color = mau;
        im.raycastTarget = false;
        return im;
    }

    TextMeshProUGUI TaoChu(string ten, Transform cha, float co, Color mau)
    {
        var tx = TaoRt(ten, cha).gameObject.AddComponent<TextMeshProUGUI>();
        if (cfg != null && cfg.font != null) tx.font = cfg.font;
        tx.fontSize = co;
        tx.color = mau;
        tx.alignment = TextAlignmentOptions.Center;
        tx.raycastTarget = false;
        return tx;
    }

    static void KeoGian(RectTransform rt, float thut = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(thut, thut);
        rt.offsetMax = new Vector2(-thut, -thut);
    }

    static void XoaCon(Transform t)
    {
        if (t == null) return;
        for (int i = t.childCount - 1; i >= 0; i--)
            Destroy(t.GetChild(i).gameObject);
        // Destroy only takes effect at the end of the frame, so children are detached now;
        // otherwise DungDai, run in the same frame, would still count the old cells and
        // GetChild(oThang) would return a cell about to vanish.
        t.DetachChildren();
    }

    static Sprite TaoAnhToaTron(int co)
    {
        var tex = new Texture2D(co, co, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        float tam = co / 2f;
        for (int y = 0; y < co; y++)
            for (int x = 0; x < co; x++)
            {
                // Alpha falls off quadratically from the centre to 0 at the edge and in the
                // corners.
                float kc = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(tam, tam)) / tam;
                float a = Mathf.Clamp01(1f - kc);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, co, co), new Vector2(0.5f, 0.5f));
    }

    static Sprite TaoAnhDocNgang(int rong)
    {
        var tex = new Texture2D(rong, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int x = 0; x < rong; x++)
            tex.SetPixel(x, 0, new Color(1f, 1f, 1f, 1f - (float)x / (rong - 1)));
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, rong, 1), new Vector2(0.5f, 0.5f));
    }

    struct YeuCau { public string tenHop; public string[] luot; }
    #endregion
}
