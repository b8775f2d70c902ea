/*
 * Holds the UI references for one row of the cage information table: a background, the animal's
 * image and text lines, a prediction area with the khungTot and khungCui frames, and a status
 * line. The con field links the row to an AnimalAI at runtime and is excluded from serialization.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tham chiếu UI của một dòng trong bảng thông tin chuồng trại.
/// </summary>
public class BangChuongTraiHang : MonoBehaviour
{
    [Header("Nền dòng (đổi màu khi là con của bạn)")]
    public Image nen;

    [Header("Con vật")]
    public Image anhCon;
    public TextMeshProUGUI ten;
    [Tooltip("Dòng 'Chủ: ...'")]
    public TextMeshProUGUI chu;
    [Tooltip("Dòng 'Đã ăn | Đã vuốt ve'")]
    public TextMeshProUGUI chamSoc;

    [Header("Dự đoán nông sản")]
    public TextMeshProUGUI tieuDeDuDoan;
    [Tooltip("Khung chứa icon đồ tốt (ẩn/hiện cả khung)")]
    public GameObject khungTot;
    public Image iconTot;
    public TextMeshProUGUI chuTot;
    [Tooltip("Khung chứa icon đồ cùi — tự ẩn khi đã có sản phẩm (lúc đó chỉ còn 1 món chắc chắn)")]
    public GameObject khungCui;
    public Image iconCui;
    public TextMeshProUGUI chuCui;

    [Header("Tình trạng (lớn, ra sản phẩm, lượt thu, chết)")]
    public TextMeshProUGUI tinhTrang;

    [System.NonSerialized]
    public AnimalAI con;
}
