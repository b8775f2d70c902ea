/*
 * Builds a full-screen tutorial overlay at runtime and drives it frame by frame. Dung creates its
 * own overlay Canvas with a dim backdrop, a clickable highlight hole, an arrow, the character
 * image, a text box with a row for answer buttons, and a skip button, then starts in PhuKin mode.
 * Callers switch modes with DatKieu, passing callbacks for the hole's screen rect (usually from
 * KhungUI or KhungTheGioi), the hole's click and the arrow's world target. Update calls these
 * every frame, so the highlights follow targets that move. Noi shows a line with its answer
 * buttons and exposes the choice through Chon, which callers poll. The character animation and the
 * delay in BeDiMat run on unscaled time, so they keep going while Time.timeScale is 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Màn phủ của hướng dẫn tân thủ: lớp tối phủ màn hình (có thể khoét lỗ quanh một nút giao diện hay một vật
/// trong thế giới), bé Teen (ảnh HuongDanNhanVat) với khung lời thoại và các nút trả lời, nút "Bỏ qua".
/// </summary>
public class HuongDanManPhu : MonoBehaviour
{
    /// <summary>
    /// PhuKin dims the screen with no hole, LoUI and LoTheGioi also cut a hole from timLo's rect,
    /// and KhongPhu hides the backdrop. The arrow works the same in every mode.
    /// </summary>
    public enum Kieu { PhuKin, LoUI, LoTheGioi, KhongPhu }

    public Action khiBamBoQua;
    /// <summary>Nút trả lời người chơi vừa bấm (-1 = chưa bấm).</summary>
    public int Chon { get; private set; } = -1;

    Image nen, lo, be, muiTen;
    TextMeshProUGUI chu;
    RectTransform hangNut;
    GameObject nutBoQua;
    readonly List<GameObject> nut = new List<GameObject>();
    Kieu kieu;
    Func<Rect?> timLo;
    Action khiChamLo;
    Func<Vector3?> dichMuiTen;
    /// <summary>
    /// khungBe, batDauBe and lapBe hold the current frame set, its unscaled start time and whether
    /// it loops. ChoiBe sets them and Update reads them.
    /// </summary>
    Sprite[] khungBe;
    float batDauBe;
    bool lapBe;

    public static HuongDanManPhu Dung(Transform cha)
    {
        var go = new GameObject("HuongDanManPhu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        go.transform.SetParent(cha, false);
        var cv = go.GetComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 5000 draws this canvas above overlay canvases that have a lower order.
        cv.sortingOrder = 5000;
        var p = go.AddComponent<HuongDanManPhu>();
        var goc = (RectTransform)go.transform;
        // The backdrop is 4000×4000 so it covers the screen. raycastTarget lets it catch clicks so
        // they don't reach UI behind it.
        p.nen = GiaoDienChung.Anh(goc, "Nen", Vector2.zero, new Vector2(4000f, 4000f), null, new Color(0f, 0f, 0f, 0.55f));
        p.nen.raycastTarget = true;
        p.lo = GiaoDienChung.Anh(goc, "Lo", Vector2.zero, Vector2.zero, null, new Color(1f, 0.9f, 0.4f, 0.25f));
        p.lo.raycastTarget = true;
        // The hole is created after the backdrop, so it draws and takes clicks on top of it. Its
        // listener calls whatever khiChamLo holds at that moment, so DatKieu can swap the handler
        // without touching the Button.
        p.lo.gameObject.AddComponent<Button>().onClick.AddListener(() => p.khiChamLo?.Invoke());
        p.muiTen = GiaoDienChung.Anh(goc, "MuiTen", Vector2.zero, new Vector2(60f, 60f), null, GiaoDienChung.VANG);
        p.be = GiaoDienChung.Anh(goc, "BeTeen", new Vector2(-620f, -260f), new Vector2(260f, 260f), null, Color.white);
        p.be.preserveAspect = true;
        var khung = GiaoDienChung.Khung(goc, "Loi", new Vector2(120f, -300f), new Vector2(1100f, 220f));
        p.chu = GiaoDienChung.Chu(khung, "Chu", "", new Vector2(0f, 30f), new Vector2(1040f, 140f), 26f, GiaoDienChung.KEM, TextAlignmentOptions.TopLeft, false);
        p.hangNut = GiaoDienChung.Hop(khung, "Nut", new Vector2(0f, -70f), new Vector2(1040f, 64f));
        p.nutBoQua = GiaoDienChung.NutVang(goc, "BoQua", L.T("Bỏ qua"), new Vector2(760f, 440f), new Vector2(200f, 60f), 24f, out _).gameObject;
        p.nutBoQua.GetComponent<Button>().onClick.AddListener(() => p.khiBamBoQua?.Invoke());
        // Starts with no callbacks, so nothing is highlighted until the first DatKieu call.
        p.DatKieu(Kieu.PhuKin, null, null, null);
        return p;
    }

    /// <summary>Khung (toạ độ màn hình) của một nút giao diện; null nếu không có.</summary>
    public static Rect? KhungUI(RectTransform rt)
    {
        // A missing or inactive control returns null, which hides the hole instead of placing it
        // on something hidden.
        if (rt == null || !rt.gameObject.activeInHierarchy) return null;
        var g = new Vector3[4];
        rt.GetWorldCorners(g);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
        // give the min and max.
        return Rect.MinMaxRect(g[0].x, g[0].y, g[2].x, g[2].y);
    }

    /// <summary>Khung (toạ độ màn hình) của một vùng trong thế giới; null nếu không có camera.</summary>
    public static Rect? KhungTheGioi(Bounds b)
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        Vector3 a = cam.WorldToScreenPoint(b.min), c = cam.WorldToScreenPoint(b.max);
        // Only the two extreme bounds corners are projected. Min/Max puts them back in order in
        // case the projection swaps them.
        return Rect.MinMaxRect(Mathf.Min(a.x, c.x), Mathf.Min(a.y, c.y), Mathf.Max(a.x, c.x), Mathf.Max(a.y, c.y));
    }

    public void DatKieu(Kieu k, Func<Rect?> lo, Action khiCham, Func<Vector3?> muiTenToi)
    {
        kieu = k; timLo = lo; khiChamLo = khiCham; dichMuiTen = muiTenToi;
        // Refreshes at once so the new hole and arrow show before the next Update.
        CapNhatLo();
    }

    /// <summary>Bé Teen nói; mỗi chữ trong <paramref name="traLoi"/> là một nút (không có nút thì chỉ nói).</summary>
    public void Noi(string loi, params string[] traLoi)
    {
        // Resets the choice so an answer to an earlier line isn't read as the reply to this one.
        Chon = -1;
        chu.text = loi ?? "";
        foreach (var n in nut) if (n != null) Destroy(n);
        nut.Clear();
        // Noi("text") passes an empty array, not null, so the talking animation still plays. Only
        // an explicit null skips it.
        if (traLoi == null) return;
        // The 1040-wide row is split evenly. With 3 answers rong ≈ 346.7, the centres fall at
        // -346.7, 0 and 346.7, and each button is 16 narrower to leave a gap. With 0 answers, Max
        // avoids dividing by zero and the loop doesn't run.
        float rong = 1040f / Mathf.Max(1, traLoi.Length);
        for (int i = 0; i < traLoi.Length; i++)
        {
            // Copies i so each button's lambda keeps its own index.
            int chon = i;
            var b = GiaoDienChung.NutVang(hangNut, "Nut" + i, traLoi[i], new Vector2(-520f + rong * (i + 0.5f), 0f), new Vector2(rong - 16f, 60f), 24f, out _);
            b.onClick.AddListener(() => Chon = chon);
            nut.Add(b.gameObject);
        }
        ChoiBe(HuongDanNhanVat.Lay()?.noi, true);
    }

    public void HienBoQua(bool hien) { if (nutBoQua != null) nutBoQua.SetActive(hien); }

    public void BeVao() => ChoiBe(HuongDanNhanVat.Lay()?.moiVao, false);
    public void BeVui() => ChoiBe(HuongDanNhanVat.Lay()?.vui, false);

    /// <summary>Bé Teen đi mất; xong thì gọi <paramref name="xong"/>.</summary>
    public void BeDiMat(Action xong)
    {
        var anh = HuongDanNhanVat.Lay()?.diMat;
        ChoiBe(anh, false);
        float fps = HuongDanNhanVat.Lay() != null ? Mathf.Max(1f, HuongDanNhanVat.Lay().fps) : 10f;
        // The wait matches the clip's length. For example, 12 frames at 8 fps waits 1.5 s, and
        // with no frames it waits 0.5 s.
        StartCoroutine(GoiSau(anh != null ? anh.Length / fps : 0.5f, xong));
    }

    IEnumerator GoiSau(float giay, Action xong)
    {
        yield return new WaitForSecondsRealtime(giay);
        xong?.Invoke();
    }

    void ChoiBe(Sprite[] khung, bool lap)
    {
        // A null or empty frame set leaves the current sprite and animation unchanged.
        if (khung == null || khung.Length == 0) return;
        khungBe = khung; lapBe = lap; batDauBe = Time.unscaledTime;
        be.sprite = khung[0];
    }

    void CapNhatLo()
    {
        if (nen == null) return;
        Rect? r = (kieu == Kieu.LoUI || kieu == Kieu.LoTheGioi) && timLo != null ? timLo() : null;
        nen.gameObject.SetActive(kieu != Kieu.KhongPhu);
        lo.gameObject.SetActive(r.HasValue);
        if (r.HasValue)
        {
            lo.rectTransform.position = r.Value.center;
            // Adds 16 pixels, an 8-pixel margin on each side of the target.
            lo.rectTransform.sizeDelta = r.Value.size + new Vector2(16f, 16f);
        }
        Camera cam = Camera.main;
        // The arrow needs both a target callback and a main camera. It is placed 60 pixels above
        // the target's screen point.
        Vector3? dich = dichMuiTen != null && cam != null ? dichMuiTen() : null;
        muiTen.gameObject.SetActive(dich.HasValue);
        if (dich.HasValue) muiTen.rectTransform.position = cam.WorldToScreenPoint(dich.Value) + new Vector3(0f, 60f, 0f);
    }

    void Update()
    {
        CapNhatLo();
        // With a single frame, the one ChoiBe set stays static.
        if (khungBe == null || khungBe.Length < 2) return;
        float fps = HuongDanNhanVat.Lay() != null ? Mathf.Max(1f, HuongDanNhanVat.Lay().fps) : 10f;
        int i = (int)((Time.unscaledTime - batDauBe) * fps);
        // The frame index is elapsed time × fps. For 4 frames at 10 fps after 0.55 s, i = 5: a
        // looping set shows frame 1 and a non-looping set holds the last frame, 3.
        be.sprite = khungBe[lapBe ? i % khungBe.Length : Mathf.Min(i, khungBe.Length - 1)];
    }
}
