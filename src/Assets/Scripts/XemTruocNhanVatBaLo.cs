using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Giới thiệu ảnh bà Lô ngay bên dưới khung xem trước nhân vật, để người chơi thấy
/// trang phục và hiệu ứng của mình thể hiện lên đúng bộ NPC đang trở.
///
/// Tự dựng, không cần ráp prefab vào tay. Gắn vào Image khung xem trước qua GanVao().
/// </summary>
public class XemTruocNhanVatBaLo : MonoBehaviour
{
    [Tooltip("Số pixel cho 1 đơn vị thế giới = chiều cao ô × hệ số này. Thân nhân vật cao ~2 đơn vị.")]
    public float heSoCo = 0.55f;

    private HinhNhanVatUI hinh;
    private string khoaCu;
    private float hen;

    /// <summary>
    /// Tạo một con phủ kín ảnh cũ để dựng nhân vật, rồi tắt ảnh nền cũ.
    /// Gọi nhiều lần cũng chỉ dựng một lần.
    /// </summary>
    public static void GanVao(Image anhCu)
    {
        if (anhCu == null) return;
        // includeInactive is true, so a preview that already exists but is disabled still stops a
        // second one being built.
        if (anhCu.GetComponentInChildren<XemTruocNhanVatBaLo>(true) != null) return;

        var go = new GameObject("HinhNhanVat", typeof(RectTransform)) { layer = anhCu.gameObject.layer };
        go.transform.SetParent(anhCu.transform, false);
        var RT = (RectTransform)go.transform;
        // Zero anchors and offsets make the new object stretch to fill the old image exactly.
        RT.anchorMin = Vector2.zero; RT.anchorMax = Vector2.one;
        RT.offsetMin = Vector2.zero; RT.offsetMax = Vector2.zero;
        go.AddComponent<XemTruocNhanVatBaLo>();

        // Tắt ảnh nền cũ
        anhCu.enabled = false;
    }

    private void Start()
    {
        var RT = (RectTransform)transform;
        // Height is floored at 40 so a zero-height rect still gives a usable scale. Example: at
        // 200 px tall and 0.55, one world unit is 110 px and the origin sits 100 px up.
        float toDo = Mathf.Max(40f, RT.rect.height);
        float pxMoiOTheGioi = toDo * heSoCo;

        hinh = gameObject.AddComponent<HinhNhanVatUI>();
        hinh.KhoiTao(pxMoiOTheGioi, new Vector2(0f, toDo * 0.5f));
        // A null key makes the first Update always build the figure.
        khoaCu = null;
    }

    private void Update()
    {
        if (hinh == null || Time.unscaledTime < hen) return;
        // This checks about three times a second. It uses unscaled time so a timeScale of 0 does
        // not freeze it.
        hen = Time.unscaledTime + 0.33f;

        var ps = PlayerStats.Instance;
        if (ps == null) return;

        var Ov = ps.GetComponent<OutfitVisualController>();
        var thanGoc = Ov != null ? Ov.baseAnimator : null;
        string outfit = ps.equippedOutfitId.Value;
        string wing = ps.equippedWingId.Value;
        string aura = ps.equippedAuraId.Value;
        string title = ps.equippedTitleId.Value;

        string khoaMoi = (thanGoc != null ? thanGoc.name : "") + "|" + outfit + "|" + wing + "|" + aura + "|" + title;

        // The figure is rebuilt only when the base animator name or one of the four equipped ids
        // changes.
        if (khoaMoi == khoaCu) return;
        khoaCu = khoaMoi;
        hinh.DungTheoThan(thanGoc, outfit, wing, aura, title);
    }
}
