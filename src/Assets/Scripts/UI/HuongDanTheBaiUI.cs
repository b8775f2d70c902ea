/*
 * Opens a help panel filled from a game manager that implements IHuongDanTheBai: its title, its
 * rules text, and one row per DongHuongDan it returns. Each row is a clone of a hidden template,
 * with text and an image written into children named "Anh", "Ten" and "MoTa". The rows are
 * destroyed and rebuilt on every open. Closing only hides the panel.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Một mục trong hướng dẫn: hình, tên, mô tả.
/// </summary>
public struct DongHuongDan
{
    public Sprite anh;
    public string ten;
    public string moTa;
    public DongHuongDan(Sprite anh, string ten, string moTa) { this.anh = anh; this.ten = ten; this.moTa = moTa; }
}

/// <summary>
/// Nhấn nút hướng dẫn -> bật bảng hướng dẫn luật chơi + toàn bộ thẻ/vật phẩm.
/// Đóng bằng nút 'X' (btnDong). Tiếng click dùng GameAudioManager.
/// </summary>
[RequireComponent(typeof(Button))]
public class HuongDanTheBaiUI : MonoBehaviour
{
    [Tooltip("Game manager cài IHuongDanTheBai (CardGameManager / BlackMarketGameManager / ElementalGameManager)")]
    public MonoBehaviour nguon;
    public GameObject bang;
    public TMP_Text txtTieuDe;
    public TMP_Text txtLuat;
    public Transform noiDung;
    public GameObject dongMau;
    public Button btnDong;
    public ScrollRect cuon;

    /// <summary>
    /// Holds the clones from the last open, so the next Mo can destroy them before building new
    /// rows.
    /// </summary>
    readonly List<GameObject> cacDong = new List<GameObject>();

    void Awake()
    {
        // RequireComponent guarantees this Button exists, so clicking this object always calls Mo.
        GetComponent<Button>().onClick.AddListener(Mo);
        if (btnDong != null) btnDong.onClick.AddListener(Dong);
        // The template stays inactive so it never shows as an empty row, which is why each clone
        // is activated explicitly.
        if (dongMau != null) dongMau.SetActive(false);
        if (bang != null) bang.SetActive(false);
    }

    public void Mo()
    {
        // nguon is typed MonoBehaviour so it can be assigned in the inspector. If it does not
        // implement IHuongDanTheBai, the cast gives null and Mo returns without opening or playing
        // a sound.
        var nguonHd = nguon as IHuongDanTheBai;
        if (nguonHd == null || bang == null) return;
        if (txtTieuDe != null) txtTieuDe.text = nguonHd.TieuDeHuongDan;
        if (txtLuat != null) txtLuat.text = nguonHd.LuatChoi;

        // Xóa dòng cũ
        foreach (var go in cacDong) if (go != null) Destroy(go);
        cacDong.Clear();

        // Dựng từng dòng từ mẫu
        if (dongMau != null && noiDung != null)
        {
            foreach (DongHuongDan dong in nguonHd.DanhSachLa())
            {
                var go = Instantiate(dongMau, noiDung);
                go.SetActive(true);
                cacDong.Add(go);

                var imgTr = go.transform.Find("Anh");
                var img = imgTr != null ? imgTr.GetComponent<Image>() : null;
                if (img != null)
                {
                    img.sprite = dong.anh;
                    img.preserveAspect = true;
                    // A Unity Image with no sprite draws as a plain white box, so the image is
                    // hidden when the row has no sprite.
                    img.enabled = dong.anh != null;
                }
                GanChu(go.transform, "Ten", dong.ten);
                GanChu(go.transform, "MoTa", dong.moTa);
            }
        }

        bang.SetActive(true);
        // Moving the panel to the last sibling makes it draw above the other children of its
        // parent.
        bang.transform.SetAsLastSibling();
        if (cuon != null) cuon.verticalNormalizedPosition = 1f; // kéo lên đầu (Luật chơi ở trên)
        GameAudioManager.Play("ui_open", 1f, 1f);
    }

    public void Dong()
    {
        if (bang != null) bang.SetActive(false);
        GameAudioManager.Play("ui_close", 1f, 1f);
    }

    /// <summary>
    /// If the named child or its TMP_Text is missing, that field is skipped without error.
    /// </summary>
    static void GanChu(Transform cha, string ten, string chu)
    {
        var tr = cha.Find(ten);
        var tmp = tr != null ? tr.GetComponent<TMP_Text>() : null;
        if (tmp != null) tmp.text = chu;
    }
}
