using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hộp thông báo chắn màn hình (bảo trì, mất kết nối...): tiêu đề, nội dung, dòng ghi chú,
/// hàng nút bên dưới và vòng xoay chờ. Dựng bằng <see cref="GiaoDienChung.DungBang"/> trên canvas riêng.
///
///   var hop = HopThongBao.Tao("ThongBaoBaoTri", 32400);
///   hop.Hien("TIÊU ĐỀ", "nội dung", "ghi chú hoặc null");
///   hop.ThemNut("Thử lại", true, () => ..., 260f);
///   hop.KhiBamThoat(() => hop.An());
/// </summary>
public class HopThongBao : MonoBehaviour
{
    static readonly Vector2 CO_BANG = new Vector2(980f, 560f);
    const float Y_NUT = -200f;
    const float CACH_NUT = 24f;

    GameObject canvasGo;
    TextMeshProUGUI tieuDe, noiDung, ghiChu;
    RectTransform bang, vongXoay;
    readonly List<Button> nut = new List<Button>();
    readonly List<float> rongNut = new List<float>();
    System.Action khiThoat;

    /// <summary>Dựng hộp (ẩn sẵn). <paramref name="thuTuVe"/> = sortingOrder của canvas.</summary>
    public static HopThongBao Tao(string ten, int thuTuVe)
    {
        var goc = new GameObject("[" + ten + "]");
        DontDestroyOnLoad(goc);
        var hop = goc.AddComponent<HopThongBao>();
        hop.bang = GiaoDienChung.DungBang(goc.transform, ten, "", CO_BANG, thuTuVe, () => hop.BamThoat(), out hop.canvasGo);
        Transform td = hop.bang.Find("BangTen/TieuDe");
        hop.tieuDe = td != null ? td.GetComponent<TextMeshProUGUI>() : null;
        hop.noiDung = GiaoDienChung.Chu(hop.bang, "NoiDung", "", new Vector2(0f, 20f), new Vector2(CO_BANG.x - 120f, 250f), 30f, GiaoDienChung.KEM);
        hop.ghiChu = GiaoDienChung.Chu(hop.bang, "GhiChu", "", new Vector2(0f, -120f), new Vector2(CO_BANG.x - 120f, 60f), 22f, GiaoDienChung.TD);
        hop.vongXoay = GiaoDienChung.Hop(hop.bang, "VongXoay", new Vector2(0f, -200f), new Vector2(72f, 72f));
        GiaoDienChung.Anh(hop.vongXoay, "Cung", new Vector2(0f, 26f), new Vector2(16f, 20f), null, GiaoDienChung.VANG);
        hop.vongXoay.gameObject.SetActive(false);
        hop.canvasGo.SetActive(false);
        return hop;
    }

    /// <summary>Hiện hộp với tiêu đề, nội dung và ghi chú (null/rỗng = không có ghi chú).</summary>
    public void Hien(string tieuDeMoi, string noiDungMoi, string ghiChuMoi)
    {
        if (tieuDe != null) tieuDe.text = tieuDeMoi ?? "";
        DatNoiDung(noiDungMoi);
        ghiChu.text = ghiChuMoi ?? "";
        ghiChu.gameObject.SetActive(!string.IsNullOrEmpty(ghiChuMoi));
        canvasGo.SetActive(true);
    }

    /// <summary>Đổi riêng dòng nội dung (hộp đang hiện vẫn giữ nguyên).</summary>
    public void DatNoiDung(string noiDungMoi)
    {
        noiDung.text = noiDungMoi ?? "";
    }

    /// <summary>Vòng xoay "đang chờ" thế chỗ hàng nút.</summary>
    public void HienVongXoay(bool hien)
    {
        vongXoay.gameObject.SetActive(hien);
    }

    /// <summary>Thêm một nút vào hàng nút (các nút xếp giữa, cách đều). <paramref name="chinh"/> = nút vàng.</summary>
    public void ThemNut(string chu, bool chinh, System.Action khiBam, float rong)
    {
        Button b;
        if (chinh)
            b = GiaoDienChung.NutVang(bang, "Nut" + nut.Count, chu, Vector2.zero, new Vector2(rong, 78f), 28f, out _);
        else
        {
            var g = GiaoDienChung.Lay();
            Image img = GiaoDienChung.Anh(bang, "Nut" + nut.Count, Vector2.zero, new Vector2(rong, 78f),
                g != null ? g.nutPhu : null, (g != null && g.nutPhu != null) ? Color.white : GiaoDienChung.NAU_NEN, true);
            img.raycastTarget = true;
            b = img.gameObject.AddComponent<Button>();
            var txt = GiaoDienChung.Chu(img.transform, "Chu", chu, Vector2.zero, new Vector2(rong - 24f, 66f), 28f, GiaoDienChung.KEM);
            txt.enableAutoSizing = true; txt.fontSizeMin = 16f; txt.fontSizeMax = 28f;
        }
        if (khiBam != null) b.onClick.AddListener(() => khiBam());
        nut.Add(b);
        rongNut.Add(rong);
        XepNut();
    }

    /// <summary>Bỏ hết các nút.</summary>
    public void XoaNut()
    {
        foreach (Button b in nut) if (b != null) Destroy(b.gameObject);
        nut.Clear();
        rongNut.Clear();
    }

    /// <summary>Việc làm khi bấm nút X (hoặc phím Esc) của hộp.</summary>
    public void KhiBamThoat(System.Action viec)
    {
        khiThoat = viec;
    }

    /// <summary>Ẩn hộp (giữ lại để hiện lần sau).</summary>
    public void An()
    {
        if (canvasGo != null) canvasGo.SetActive(false);
    }

    void BamThoat()
    {
        if (khiThoat != null) khiThoat();
        else An();
    }

    void XepNut()
    {
        float tong = -CACH_NUT;
        foreach (float r in rongNut) tong += r + CACH_NUT;
        float x = -tong / 2f;
        for (int i = 0; i < nut.Count; i++)
        {
            ((RectTransform)nut[i].transform).anchoredPosition = new Vector2(x + rongNut[i] / 2f, Y_NUT);
            x += rongNut[i] + CACH_NUT;
        }
    }

    void Update()
    {
        if (canvasGo == null || !canvasGo.activeSelf) return;
        if (vongXoay.gameObject.activeSelf) vongXoay.Rotate(0f, 0f, -360f * Time.unscaledDeltaTime);
        if (Input.GetKeyDown(KeyCode.Escape)) BamThoat();
    }
}
