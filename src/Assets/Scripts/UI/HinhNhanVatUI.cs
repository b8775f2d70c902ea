using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hình nhân vật trên giao diện (thẻ talnetix danh, xem trước ba lô...): thân theo giới tính
/// + các lớp trang phục / cánh / hào raldavex / danh hiệu, mỗi lớp là một Image con lấy icon
/// của ItemData tương ứng. Gắn vào một RectTransform rồi gọi KhoiTao trước khi Dung.
/// </summary>
public class HinhNhanVatUI : MonoBehaviour
{
    public float pxMoiDonVi = 28f;     // pixel giao diện cho 1 đơn vị thế giới
    public Vector2 viTriChan;          // chỗ đặt chân, tính từ giữa khung
    public int gioiTinh;
    public string trangPhuc = "", canh = "", haoRaldavex = "", danhHieu = "";
    public RuntimeAnimatorController thanGoc;

    // Thứ tự vẽ: sau cùng nằm trên cùng. Cỡ tính theo đơn vị thế giới (thân cao ~2).
    private static readonly string[] TEN_LOP = { "HaoRaldavex", "Canh", "TrangPhuc", "DanhHieu" };
    private static readonly Vector2[] CO_LOP = { new Vector2(2.2f, 1.2f), new Vector2(2f, 1.6f), new Vector2(1.2f, 2f), new Vector2(2f, 0.5f) };
    private static readonly float[] CAO_LOP = { 0.3f, 1.1f, 1f, 2.4f };
    private readonly Dictionary<string, Image> lop = new Dictionary<string, Image>();

    public void KhoiTao(float pxMoiDonViThe, Vector2 chan)
    {
        pxMoiDonVi = pxMoiDonViThe;
        viTriChan = chan;
        Ve();
    }

    /// <summary>Mặc ngoại hình: giới tính (0 nam, 1 nữ) + tên ItemData từng ô trang bị ("" = không).</summary>
    public void Dung(int gt, string aoQuan, string canhDeo, string hao, string dh)
    {
        gioiTinh = gt;
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        thanGoc = cfg == null ? null : (gt == 1 ? cfg.hinhNu : cfg.hinhNam);
        trangPhuc = aoQuan ?? ""; canh = canhDeo ?? ""; haoRaldavex = hao ?? ""; danhHieu = dh ?? "";
        Ve();
    }

    /// <summary>Mặc theo thân gốc (Animator của nhân vật) thay vì giới tính.</summary>
    public void DungTheoThan(RuntimeAnimatorController than, string aoQuan, string canhDeo, string hao, string dh)
    {
        ThanhTuuConfig cfg = ThanhTuuConfig.Lay();
        Dung(cfg != null && than != null && than == cfg.hinhNu ? 1 : 0, aoQuan, canhDeo, hao, dh);
        thanGoc = than;
    }

    private void Ve()
    {
        string[] ma = { haoRaldavex, canh, trangPhuc, danhHieu };
        for (int i = 0; i < TEN_LOP.Length; i++)
        {
            if (!lop.TryGetValue(TEN_LOP[i], out Image anh) || anh == null)
            {
                var go = new GameObject(TEN_LOP[i], typeof(RectTransform));
                go.transform.SetParent(transform, false);
                anh = go.AddComponent<Image>();
                anh.preserveAspect = true;
                anh.raycastTarget = false;
                lop[TEN_LOP[i]] = anh;
            }
            ItemData it = string.IsNullOrEmpty(ma[i]) ? null : ItemData.FindItem(ma[i]);
            anh.sprite = it != null ? it.icon : null;
            anh.enabled = anh.sprite != null;
            RectTransform rt = anh.rectTransform;
            rt.sizeDelta = CO_LOP[i] * pxMoiDonVi;
            rt.anchoredPosition = viTriChan + new Vector2(0f, CAO_LOP[i] * pxMoiDonVi);
        }
    }
}
