/*
 * Lays out every active child of khungNut as a strip of equal-sized buttons pinned to the
 * top-right corner, recomputing sizes, arrows and positions each LateUpdate. One offset, lech, in
 * canvas units along the scroll axis, drives placement: dragging changes it directly and records
 * velocity, while arrows, the wheel and LuotToiNut set a target, dich. XepHang then eases toward
 * dich, coasts on the velocity, or settles on the nearest slot, and finally wraps lech when
 * looping or clamps it otherwise. Screen pixels are turned into canvas units by dividing by the
 * root canvas scale factor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Một cột dọc (hoặc hàng ngang) nút neo ở góc trên bên phải màn hình,
/// lướt được bằng tay, con lăn hoặc mũi tên, có thể quay vòng.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
public class ThanhNutCuonVong : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
{
    [Header("Thành phần")]
    [Tooltip("Khung chứa các nút (có RectMask2D). Mọi nút con đang BẬT trong khung này đều được xếp vào.")]
    public RectTransform khungNut;

    [Tooltip("Mũi tên đầu TRƯỚC (cột dọc: phía trên · hàng ngang: bên trái). Để trống cũng được.")]
    public Button nutTrai;

    [Tooltip("Mũi tên đầu SAU (cột dọc: phía dưới · hàng ngang: bên phải). Để trống cũng được.")]
    public Button nutPhai;

    [Header("Hướng")]
    [Tooltip("Bật = một CỘT DỌC (lướt lên xuống). Tắt = một HÀNG NGANG (lướt trái phải).")]
    public bool hangDoc = true;

    [Header("Kích thước")]
    [Tooltip("Cỡ một nút (pixel theo khung chuẩn của Canvas).")]
    public Vector2 coNut = new Vector2(100f, 100f);

    [Tooltip("Khoảng cách giữa hai nút.")]
    public float khoangCach = 10f;

    [Tooltip("Độ dày của mũi tên (cột dọc: chiều cao · hàng ngang: bề ngang).")]
    public float rongMuiTen = 48f;

    [Tooltip("Hiện tối đa bấy nhiêu nút cùng lúc. Màn hình nhỏ hơn thì tự hiện ít hơn.")]
    [Min(1)]
    public int soNutHienToiDa = 6;

    [Tooltip("Cách mép PHẢI (x) và mép TRÊN (y) màn hình, chưa tính phần tai thỏ.")]
    public Vector2 leManHinh = new Vector2(10f, 10f);

    [Tooltip("Cột (hoặc hàng) không được dài quá bấy nhiêu phần màn hình (0.7 = 70%).")]
    [Range(0.2f, 1f)]
    public float daiToiDaTheoManHinh = 0.7f;

    [Header("Cảm giác lướt")]
    [Tooltip("Tắt thì lướt tới nút cuối là dừng, không quay vòng.")]
    public bool vongTron = true;

    [Tooltip("Thả tay rồi trôi thêm bao lâu (càng lớn càng trôi xa).")]
    [Range(0.01f, 0.5f)]
    public float quanTinh = 0.135f;

    [Tooltip("Tốc độ hít vào ô sau khi dừng trôi.")]
    public float tocDoHit = 12f;

    private RectTransform rt;
    private Canvas canvas;
    /// <summary>
    /// Scroll offset in canvas units; 0 puts the first button at the start of the frame, and while
    /// looping it is kept in [0, tongDai).
    /// </summary>
    private float lech;
    /// <summary>
    /// Drag velocity in canvas units per second, used for coasting after release.
    /// </summary>
    private float vanToc;
    private bool dangKeo;
    /// <summary>
    /// Target offset for an animated move; null lets coasting or nearest-slot settling take over.
    /// </summary>
    private float? dich;
    private bool coVong;
    /// <summary>
    /// Distance between the starts of adjacent buttons, set each layout; it stays 0 until the first
    /// layout, so LuotMotNut and LuotToiNut do nothing before then.
    /// </summary>
    private float buoc;
    private float tongDai;

    private readonly List<RectTransform> cacNut = new List<RectTransform>();
    private static readonly Vector3[] gocNut = new Vector3[4];
    private static readonly Vector3[] gocKhung = new Vector3[4];

    /// <summary>Cỡ nút theo hướng lướt.</summary>
    private float CoTheoHuong => hangDoc ? coNut.y : coNut.x;

    /// <summary>Cỡ nút theo hướng vuông góc với hướng lướt.</summary>
    private float CoNgangHuong => hangDoc ? coNut.x : coNut.y;

    private void Awake()
    {
        rt = GetComponent<RectTransform>();
        if (nutTrai != null) nutTrai.onClick.AddListener(() => LuotMotNut(-1));
        if (nutPhai != null) nutPhai.onClick.AddListener(() => LuotMotNut(1));
    }

    private void OnEnable()
    {
        canvas = GetComponentInParent<Canvas>();
    }

    public void OnBeginDrag(PointerEventData e)
    {
        dangKeo = true;
        dich = null;
        vanToc = 0f;
    }

    public void OnDrag(PointerEventData e)
    {
        // Dividing by the canvas scale turns pixels into canvas units; dragging up or left makes
        // lech larger, which moves the buttons the same way as the finger.
        float doi = (hangDoc ? e.delta.y : -e.delta.x) / TiLeCanvas();
        lech += doi;
        float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
        // Velocity is smoothed halfway toward each new sample, and dt has a floor of 0.0001 s so a
        // zero frame time cannot divide by zero.
        vanToc = Mathf.Lerp(vanToc, doi / dt, 0.5f);
    }

    public void OnEndDrag(PointerEventData e)
    {
        dangKeo = false;
    }

    public void OnScroll(PointerEventData e)
    {
        Vector2 lan = e.scrollDelta;
        float luong = Mathf.Abs(lan.y) > Mathf.Abs(lan.x) ? lan.y : lan.x;
        // The larger wheel axis decides: negative steps forward, positive steps back, and values
        // under 0.01 are ignored.
        if (Mathf.Abs(luong) > 0.01f) LuotMotNut(luong < 0f ? 1 : -1);
    }

    /// <summary>Lướt thêm một nút về phía trước (1) hoặc phía sau (-1).</summary>
    public void LuotMotNut(int huong)
    {
        if (buoc <= 0f) return;
        // Steps from a pending target so that repeated clicks add up, otherwise from the nearest
        // slot; with buoc 110 and lech 250, goc is 220 and a forward step gives dich 330.
        float goc = dich ?? Mathf.Round(lech / buoc) * buoc;
        dich = goc + huong * buoc;
        vanToc = 0f;
    }

    /// <summary>Lướt sao cho nút này về đầu khung (quay vòng thì đi đường ngắn nhất).</summary>
    public void LuotToiNut(RectTransform nut)
    {
        GomNut();
        int viTri = cacNut.IndexOf(nut);
        if (viTri < 0 || buoc <= 0f) return;

        float toi = viTri * buoc;
        if (coVong && tongDai > 0f)
        {
            float nuaVong = tongDai / 2f;
            // Takes the wrapped distance that is within half a loop; with tongDai 660, lech 600
            // and index 0 the difference is 60, so toi becomes 660 and the wrap in XepHang maps it
            // back to 0.
            float chenh = Mathf.Repeat(toi - lech + nuaVong, tongDai) - nuaVong;
            toi = lech + chenh;
        }
        dich = toi;
        vanToc = 0f;
        dangKeo = false;
    }

    /// <summary>Nút có nằm trọn trong khung không (lệch tối đa 2 điểm).</summary>
    public bool NutNamTron(RectTransform nut)
    {
        // A missing button or frame is reported as fully visible.
        if (nut == null || khungNut == null) return true;

        nut.GetWorldCorners(gocNut);
        khungNut.GetWorldCorners(gocKhung);
        const float dungSai = 2f;
        if (hangDoc)
            return gocNut[0].y >= gocKhung[0].y - dungSai && gocNut[1].y <= gocKhung[1].y + dungSai;
        return gocNut[0].x >= gocKhung[0].x - dungSai && gocNut[2].x <= gocKhung[2].x + dungSai;
    }

    private void LateUpdate()
    {
        // Unscaled time keeps scrolling animated even when Time.timeScale is zero.
        XepHang(Time.unscaledDeltaTime);
    }

    /// <summary>Xếp lại ngay, không trôi.</summary>
    public void XepLai()
    {
        if (rt == null) rt = GetComponent<RectTransform>();
        // With dt 0 the easing factor 1 - e^0 is 0 and coasting adds nothing, so only the layout,
        // wrapping and clamping take effect.
        XepHang(0f);
    }

    private void XepHang(float dt)
    {
        if (khungNut == null) return;
        if (rt == null) rt = GetComponent<RectTransform>();

        GomNut();
        int soNut = cacNut.Count;
        buoc = CoTheoHuong + khoangCach;
        tongDai = soNut * buoc;

        // Số nút hiện được tùy theo chỗ trống trên màn hình
        Rect vungAnToan = VungAnToanTheoCanvas(out float cheMepPhai, out float cheMepTren);
        float choTrong = hangDoc
            ? vungAnToan.height - leManHinh.y * 2f
            : vungAnToan.width - leManHinh.x * 2f;
        float daiToiDa = Mathf.Min((hangDoc ? DoCaoCanvas() : BeNgangCanvas()) * daiToiDaTheoManHinh, choTrong);
        // n buttons take n·buoc − khoangCach, so after reserving both arrows the count is
        // (daiToiDa − 2·(rongMuiTen + khoangCach) + khoangCach) / buoc; with 700, 48, 10 and buoc
        // 110 that is 5.4, giving 5.
        int vuaCho = Mathf.Max(1, Mathf.FloorToInt((daiToiDa - 2f * (rongMuiTen + khoangCach) + khoangCach) / buoc));
        int soHien = Mathf.Clamp(Mathf.Min(soNutHienToiDa, vuaCho), 1, Mathf.Max(1, soNut));

        // Arrows and wrapping appear only when some buttons are hidden; when all of them fit, the
        // clamp below pins lech to 0.
        coVong = vongTron && soNut > soHien;
        bool canMuiTen = soNut > soHien;
        float daiKhung = soHien * buoc - khoangCach;
        float choMuiTen = canMuiTen ? rongMuiTen + khoangCach : 0f;

        // Cả thanh neo ở góc trên bên phải
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        // The offset adds the safe-area insets so the bar clears notches on the right and top
        // edges.
        rt.anchoredPosition = new Vector2(-(leManHinh.x + cheMepPhai), -(leManHinh.y + cheMepTren));
        float daiThanh = daiKhung + 2f * choMuiTen;
        rt.sizeDelta = hangDoc ? new Vector2(CoNgangHuong, daiThanh) : new Vector2(daiThanh, CoNgangHuong);

        // Khung nút nằm giữa hai mũi tên
        khungNut.anchorMin = khungNut.anchorMax = new Vector2(0.5f, 0.5f);
        khungNut.pivot = new Vector2(0.5f, 0.5f);
        khungNut.anchoredPosition = Vector2.zero;
        khungNut.sizeDelta = hangDoc ? new Vector2(CoNgangHuong, daiKhung) : new Vector2(daiKhung, CoNgangHuong);

        DatMuiTen(nutTrai, canMuiTen, true);
        DatMuiTen(nutPhai, canMuiTen, false);

        // Trôi / hít vào ô
        if (!dangKeo && soNut > 0)
        {
            if (dich.HasValue)
            {
                // The easing factor 1 − e^(−tocDoHit·dt) does not depend on frame rate; with
                // tocDoHit 12 at 60 fps it closes about 18% of the gap each frame.
                lech = Mathf.Lerp(lech, dich.Value, 1f - Mathf.Exp(-tocDoHit * dt));
                if (Mathf.Abs(lech - dich.Value) < 0.5f)
                {
                    lech = dich.Value;
                    dich = null;
                }
            }
            else if (Mathf.Abs(vanToc) > 30f)
            {
                // Coasting runs while speed is above 30 units/s, and velocity is multiplied by
                // quanTinh^dt, so with 0.135 only 13.5% of it remains after one second.
                lech += vanToc * dt;
                vanToc *= Mathf.Pow(quanTinh, dt);
            }
            else
            {
                vanToc = 0f;
                // Once slow, the strip eases toward the nearest multiple of buoc, so it always
                // comes to rest on a button boundary.
                float oGanNhat = Mathf.Round(lech / buoc) * buoc;
                lech = Mathf.Lerp(lech, oGanNhat, 1f - Mathf.Exp(-tocDoHit * dt));
            }
        }

        if (coVong)
        {
            if (tongDai > 0f)
            {
                float lechCu = lech;
                lech = Mathf.Repeat(lech, tongDai);
                // Shifts the target by the same wrap amount so an ongoing move keeps its relative
                // distance instead of jumping a whole loop.
                if (dich.HasValue) dich = dich.Value + (lech - lechCu);
            }
        }
        else
        {
            // Largest offset at which the last button ends at the frame end: content length
            // (tongDai − khoangCach) minus frame length.
            float lechToiDa = Mathf.Max(0f, tongDai - khoangCach - daiKhung);
            lech = Mathf.Clamp(lech, 0f, lechToiDa);
            if (dich.HasValue) dich = Mathf.Clamp(dich.Value, 0f, lechToiDa);
        }

        // Đặt từng nút
        for (int i = 0; i < soNut; i++)
        {
            RectTransform nut = cacNut[i];
            float viTri = i * buoc - lech;
            // Wrapped positions lie in [−buoc, tongDai − buoc), so a button partly scrolled past
            // the start stays drawn there; with buoc 110, tongDai 660 and lech 500, button 0 goes
            // to 160.
            if (coVong) viTri = Mathf.Repeat(viTri + buoc, tongDai) - buoc;

            nut.sizeDelta = coNut;
            if (hangDoc)
            {
                nut.anchorMin = nut.anchorMax = new Vector2(0.5f, 1f);
                nut.pivot = new Vector2(0.5f, 1f);
                nut.anchoredPosition = new Vector2(0f, -viTri);
            }
            else
            {
                nut.anchorMin = nut.anchorMax = new Vector2(0f, 0.5f);
                nut.pivot = new Vector2(0f, 0.5f);
                nut.anchoredPosition = new Vector2(viTri, 0f);
            }
        }
    }

    private void GomNut()
    {
        cacNut.Clear();
        for (int i = 0; i < khungNut.childCount; i++)
        {
            RectTransform con = khungNut.GetChild(i) as RectTransform;
            if (con != null && con.gameObject.activeSelf) cacNut.Add(con);
        }
    }

    private void DatMuiTen(Button nut, bool hien, bool dauTruoc)
    {
        if (nut == null) return;
        if (nut.gameObject.activeSelf != hien) nut.gameObject.SetActive(hien);
        if (!hien) return;

        RectTransform rtNut = (RectTransform)nut.transform;
        Vector2 neo = hangDoc
            ? new Vector2(0.5f, dauTruoc ? 1f : 0f)
            : new Vector2(dauTruoc ? 0f : 1f, 0.5f);
        rtNut.anchorMin = rtNut.anchorMax = neo;
        rtNut.pivot = new Vector2(0.5f, 0.5f);

        float be = CoNgangHuong * 0.8f;
        Vector2 co = hangDoc ? new Vector2(be, rongMuiTen) : new Vector2(rongMuiTen, be);
        // Mũi tên đã xoay 90 độ thì đổi chiều cỡ
        bool xoayNgang = Mathf.Abs(Mathf.Repeat(rtNut.localEulerAngles.z, 180f) - 90f) < 1f;
        rtNut.sizeDelta = xoayNgang ? new Vector2(co.y, co.x) : co;

        float nua = rongMuiTen * 0.5f;
        rtNut.anchoredPosition = hangDoc
            ? new Vector2(0f, dauTruoc ? -nua : nua)
            : new Vector2(dauTruoc ? nua : -nua, 0f);
    }

    private float TiLeCanvas()
    {
        if (canvas == null) canvas = GetComponentInParent<Canvas>();
        Canvas goc = canvas != null ? canvas.rootCanvas : null;
        // Falls back to 1 when there is no canvas or the scale factor is zero, negative or NaN;
        // the negated comparison also catches NaN.
        if (goc == null || !(goc.scaleFactor > 0.0001f)) return 1f;
        return goc.scaleFactor;
    }

    private RectTransform RtCanvas()
    {
        if (canvas == null) canvas = GetComponentInParent<Canvas>();
        Canvas goc = canvas != null ? canvas.rootCanvas : null;
        if (goc == null) return null;
        return goc.transform as RectTransform;
    }

    private float BeNgangCanvas()
    {
        RectTransform c = RtCanvas();
        // Screen width over the scale factor is used while the canvas rect is not laid out yet,
        // that is, while its width is 1 or less.
        if (c == null || !(c.rect.width > 1f)) return Screen.width / TiLeCanvas();
        return c.rect.width;
    }

    private float DoCaoCanvas()
    {
        RectTransform c = RtCanvas();
        if (c == null || !(c.rect.height > 1f)) return Screen.height / TiLeCanvas();
        return c.rect.height;
    }

    /// <summary>Vùng an toàn theo đơn vị Canvas, kèm phần bị che ở mép phải và mép trên.</summary>
    private Rect VungAnToanTheoCanvas(out float cheMepPhai, out float cheMepTren)
    {
        float tiLe = TiLeCanvas();
        Rect vung = Screen.safeArea;
        // The insets are measured from the right and top because Screen.safeArea has its origin at
        // the bottom-left.
        cheMepPhai = Mathf.Max(0f, Screen.width - vung.xMax) / tiLe;
        cheMepTren = Mathf.Max(0f, Screen.height - vung.yMax) / tiLe;
        return new Rect(vung.x / tiLe, vung.y / tiLe, vung.width / tiLe, vung.height / tiLe);
    }
}
