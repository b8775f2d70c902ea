using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;

/// <summary>
/// Cho vật phẩm "Vật Thể Huyền Thoại" bay lượn trên đầu người chơi.
///
/// GẮN VÀO PREFAB Player.
/// </summary>
public class SpecialOrbitController : NetworkBehaviour
{
    [Header("Quỹ đạo")]
    [Tooltip("Bán kính NGANG của vòng bay.")]
    public float banKinhNgang = 0.75f;

    [Tooltip("Bán kính DỌC. Để nhỏ hơn ngang nhiều thì vòng bay dẹt, đúng góc nhìn từ trên xuống.")]
    public float banKinhDoc = 0.28f;

    [Tooltip("Tâm vòng bay cao hơn chân nhân vật bao nhiêu.")]
    public float caoTam = 0.55f;

    [Tooltip("Bay hết một vòng mất mấy giây. Số nhỏ = bay nhanh.")]
    public float giayMotVong = 4.5f;

    [Header("Lượn khắp người (không đứng yên một tầng)")]
    [Tooltip("Cả vòng bay DÂNG LÊN HẠ XUỐNG trong phạm vi này. Đây là thứ khiến vật thể lượn "
           + "từ chân lên quá đầu chứ không quay mãi quanh đầu. 0 = tắt.")]
    public float phamViDoc = 0.38f;

    [Tooltip("Dâng lên rồi hạ xuống hết một lượt mất mấy giây. Nên để LỆCH hẳn với "
           + "'giây một vòng' (số lẻ, đừng bội số) thì đường bay mới không lặp lại, nhìn mới sống động.")]
    public float giayMotLanQuetDoc = 6.5f;

    [Tooltip("Nghiêng mặt phẳng quỹ đạo bao nhiêu độ. Nghiêng thì một bên cao một bên thấp, "
           + "trông như đang vòng chéo qua người chứ không phải cái vòng dẹt nằm ngang.")]
    public float nghiengQuyDao = 18f;

    [Tooltip("Mặt phẳng quỹ đạo tự xoay bao nhiêu độ mỗi giây — tạo cảm giác ĐẢO LỘN quanh người. "
           + "0 = giữ nguyên một mặt phẳng.")]
    public float tocDoDaoMatPhang = 20f;

    [Header("Chiều sâu")]
    [Tooltip("Ở xa nhỏ đi / ở gần to ra bao nhiêu phần. 0 = không đổi cỡ.")]
    [Range(0f, 0.5f)]
    public float doChenhCo = 0.22f;

    [Tooltip("Vẽ lùi bấy nhiêu bậc khi ở SAU lưng. Cánh ở -1 nên để -3 cho chắc chắn nằm sau.")]
    public int bacKhiOSau = -3;

    [Tooltip("Vẽ vượt bấy nhiêu bậc khi ở TRƯỚC mặt.")]
    public int bacKhiOTruoc = 3;

    [Header("Chuyển động phụ")]
    [Tooltip("Nhấp nhô lên xuống thêm bao nhiêu, cho đỡ cứng.")]
    public float bienDoNhapNho = 0.07f;

    [Tooltip("Nhấp nhô nhanh chậm.")]
    public float tocDoNhapNho = 2.3f;

    [Tooltip("Lắc nghiêng qua lại bao nhiêu độ. Hợp với con bướm, chiếc lông vũ.")]
    public float doLacNghieng = 8f;

    [Tooltip("Phình to thu nhỏ nhè nhẹ như đang thở. 0 = tắt. 0.08 là vừa đẹp.")]
    [Range(0f, 0.4f)]
    public float nhipTho = 0.08f;

    [Header("Ngả nghiêng trong không gian 3D")]
    [Tooltip("Ngả quanh TRỤC DỌC bao nhiêu độ. Ở hai bên sườn thì nghiêng nhất, ra trước/ra sau thì "
           + "quay mặt về phía người xem — trông như vật thể thật sự lượn vòng trong không gian.\n\n"
           + "ĐỪNG để quá 60: tới 90 độ là ảnh mỏng dính thành một vạch rồi biến mất.")]
    [Range(0f, 60f)]
    public float ngaTrucDoc = 32f;

    [Tooltip("Ngả quanh TRỤC NGANG bao nhiêu độ. Ở xa thì chúi xuống, lại gần thì ngửa lên.")]
    [Range(0f, 45f)]
    public float ngaTrucNgang = 14f;

    [Tooltip("Thở nhanh chậm.")]
    public float tocDoTho = 2.6f;

    [Header("Vệt mờ theo sau")]
    [Tooltip("Mỗi vật kéo theo mấy bóng mờ. 0 = tắt. 2-3 rất hợp với sao băng, đốm lửa.")]
    [Range(0, 4)]
    public int soBongMo = 2;

    [Tooltip("Mỗi bóng mờ chậm hơn cái trước bấy nhiêu phần vòng.")]
    public float doTreBongMo = 0.055f;

    [Header("Mặc định")]
    [Tooltip("Chiều cao vật bay khi vật phẩm không tự đặt cỡ riêng.")]
    public float coMacDinh = 0.42f;

    private SpriteRenderer srNhanVat;
    private Transform neo;
    private readonly List<VatBay> dsVat = new List<VatBay>();
    private bool dangDeo;
    private float coHienTai;
    private ItemData.KieuBaySpecial kieuBay;
    private float huongAnhGoc;

    void Awake()
    {
        srNhanVat = GetComponent<SpriteRenderer>();
        // Every orbiting object is parented to this anchor, so positions are local to the player
        // and DonSach only has to destroy the anchor's children.
        GameObject goNeo = new GameObject("SpecialOrbit");
        goNeo.transform.SetParent(transform, false);
        neo = goNeo.transform;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        PlayerStats ps = GetComponent<PlayerStats>();
        // Shows whatever special item is already equipped when this player object starts on the
        // client.
        if (ps != null)
            RefreshSpecial(ps.equippedSpecialId.Value);
    }

    /// <summary>Đổi vật bay. Gọi với chuỗi rỗng là tháo.</summary>
    public void RefreshSpecial(string tenVatPham)
    {
        // Old objects are always cleared first, so calling this again replaces the orbiters
        // instead of stacking them.
        DonSach();
        if (string.IsNullOrEmpty(tenVatPham)) { dangDeo = false; return; }

        ItemData data = ItemData.FindItem(tenVatPham);
        if (data == null) { Debug.LogWarning("[SpecialOrbit] Khong tim thay ItemData cho '" + tenVatPham + "'."); dangDeo = false; return; }

        // Ưu tiên ảnh chuyên dùng để bay, không có mới dùng đến ảnh trên balo.
        Sprite anh = data.specialSprite != null ? data.specialSprite : data.icon;
        if (anh == null)
        {
            Debug.LogWarning("[SpecialOrbit] Vat pham '" + tenVatPham + "' khong co anh nao (ca Icon lan Special Sprite deu trong). Khong hien duoc gi.");
            dangDeo = false; return;
        }

        // A size of 0.001 or less counts as unset and falls back to coMacDinh.
        coHienTai = data.specialCo > 0.001f ? data.specialCo : coMacDinh;
        kieuBay = data.specialKieuBay;
        huongAnhGoc = data.specialHuongAnhGoc;

        // Clamped to 1 to 6, so a count of 0 still produces one orbiter.
        int so = Mathf.Clamp(data.specialSoLuong, 1, 6);
        for (int i = 0; i < so; i++)
        {
            // Mỗi vật lệch pha đều nhau trên vòng tròn, không bao giờ chồng lên nhau.
            float pha = (float)i / so;
            // With 3 objects the phases are 0, 1/3 and 2/3 of a turn.
            TaoVat(anh, data.specialAnimator, pha, false, 1f, $"Vat_{i}");

            // Bóng mờ: cùng hình nhưng chậm pha dần và nhạt màu từng cái.
            for (int k = 1; k <= soBongMo; k++)
            {
                // Alpha is 0.42, 0.21, 0.14 for ghosts 1 to 3. With doTreBongMo at 0.055, ghost 2
                // trails by 0.11 of a turn, and a negative phase is fine because sin and cos
                // repeat.
                float mo = 0.42f / k;  // nhạt dần
                TaoVat(anh, null, pha - doTreBongMo * k, true, mo, $"Vat_{i}_Bong_{k}");
            }
        }

        dangDeo = true;
        Debug.Log($"<color=cyan>[SpecialOrbit] Đã hiện vật bay: {tenVatPham} " +
                  $"({so} cái, {soBongMo} bóng mờ mỗi cái)</color>");
    }

    void TaoVat(Sprite anh, RuntimeAnimatorController anim, float pha, bool laBongMo, float doMo, string ten)
    {
        GameObject go = new GameObject(ten);
        go.transform.SetParent(neo, false);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = anh;
        sr.sortingLayerName = "Player";
        sr.color = new Color(1f, 1f, 1f, doMo);

        // Ghosts are drawn at 86% of the main object's height.
        float tiLe = TiLeChoCao(anh, coHienTai * (laBongMo ? 0.86f : 1f));
        go.transform.localScale = Vector3.one * tiLe;

        // Chỉ vật chính mới có hoạt ảnh.
        if (anim != null && !laBongMo)
        {
            Animator anm = go.AddComponent<Animator>();
            anm.runtimeAnimatorController = anim;
        }

        dsVat.Add(new VatBay { goc = go.transform, sr = sr, lechPha = pha, laBongMo = laBongMo, moGoc = doMo });
    }

    void DonSach()
    {
        foreach (VatBay vb in dsVat)
            if (vb != null && vb.goc != null) Destroy(vb.goc.gameObject);
        dsVat.Clear();
    }

    void LateUpdate()
    {
        if (!dangDeo || dsVat.Count == 0) return;

        // The period is floored at 0.2 s to avoid dividing by zero and to cap the spin speed.
        float chuKy = Mathf.Max(0.2f, giayMotVong);
        float pha0 = Time.time / chuKy;

        int soGoc = srNhanVat != null ? srNhanVat.sortingOrder : 0;

        foreach (VatBay vb in dsVat)
        {
            if (vb == null || vb.goc == null) continue;

            float goc = (pha0 + vb.lechPha) * Mathf.PI * 2f;
            float sin = Mathf.Sin(goc);
            float cos = Mathf.Cos(goc);

            // Điểm trên mặt phẳng quỹ đạo.
            float tren = sin * banKinhNgang;
            // The cos part becomes depth. cos > 0 is treated as behind the player below.
            float phang = cos * banKinhDoc;

            // Mặt phẳng tự xoay chậm, tạo hiệu ứng đảo lộn.
            float gocXoayMat = (nghiengQuyDao + Time.time * tocDoDaoMatPhang) * Mathf.Deg2Rad;
            float cx = Mathf.Cos(gocXoayMat), sx = Mathf.Sin(gocXoayMat);
            // This rotates the point (tren, phang) by gocXoayMat in 2D. zCho is then added to y as
            // screen-vertical offset, since the view is top-down.
            float x = tren * cx - phang * sx;
            float zCho = tren * sx + phang * cx;

            // Cả vòng bay dâng lên hạ xuống qua phạm vi lớn, đây là thứ đưa vật thể lượn
            // từ chân lên quá đầu thay vì chỉ quay ở một cao độ cố định.
            float chuKyQuet = Mathf.Max(0.2f, giayMotLanQuetDoc);
            // Offset by lechPha, so several orbiters rise and fall out of step with each other.
            float phamViHienTai = Mathf.Sin((Time.time / chuKyQuet + vb.lechPha) * Mathf.PI * 2f) * phamViDoc;

            float y = zCho + caoTam + phamViHienTai
                      + Mathf.Sin(Time.time * tocDoNhapNho + vb.lechPha * 6.28f) * bienDoNhapNho;

            // Hướng bay tức thì.
            Vector3 chuyenDong = vb.daCoViTriTruoc ? new Vector3(x, y, 0f) - vb.viTriTruoc : Vector3.zero;
            vb.viTriTruoc = new Vector3(x, y, 0f);
            vb.daCoViTriTruoc = true;

            vb.goc.localPosition = new Vector3(x, y, 0f);

            // Ở XA (cos dương, tức sau lưng) thì nhỏ đi và vẽ lùi về sau; ở gần thì to ra và vẽ vượt lên trước.
            bool oSau = cos > 0f;
            // With doChenhCo at 0.22, scale runs from 0.78 at the far back to 1.22 at the front.
            float hsCo = 1f - cos * doChenhCo;
            float nhipDap = 1f + Mathf.Sin(Time.time * tocDoTho + vb.lechPha * 6.28f) * nhipTho;

            float tiLe = TiLeChoCao(vb.sr.sprite, coHienTai * (vb.laBongMo ? 0.86f : 1f));
            vb.goc.localScale = Vector3.one * (tiLe * hsCo * nhipDap);

            vb.sr.sortingOrder = soGoc + (oSau ? bacKhiOSau : bacKhiOTruoc);

            // Ngả nghiêng, tùy theo kiểu bay riêng của vật phẩm.
            vb.goc.localRotation = TinhGocXoay(vb, chuyenDong, sin, cos);

            // Bóng mờ phía sau lưng thì nhạt thêm một chút nữa.
            float mo = vb.moGoc * (oSau ? 0.72f : 1f);
            Color mau = vb.sr.color;
            vb.sr.color = new Color(mau.r, mau.g, mau.b, mo);
        }
    }

    /// <summary>
    /// Tính độ nghiêng của từng vật theo kiểu bay riêng của nó.
    /// Dùng TRỤC Z (lăn quanh tâm ảnh, bay ngang dọc chiều ngang) CỘNG THÊM TRỤC Y:
    /// trục Z một mình chỉ làm hình chữ nhật to ra nhỏ lại theo chiều ngang, nên muốn ngả
    /// về phía trước/sau thì phải cho thêm một trục nữa. Hai trục vuông góc nhau thì muốn
    /// ngả kiểu nào cũng được.
    /// </summary>
    UnityEngine.Quaternion TinhGocXoay(VatBay v, Vector3 dich, float sin, float cos)
    {
        float goc = 0f;
        bool latNgang = false;

        switch (kieuBay)
        {
            case ItemData.KieuBaySpecial.TuXoay:
                // The angle grows without bound over time. Euler takes any value, so no wrapping
                // is needed.
                goc = Time.time * tocDoTuXoay;
                break;
            case ItemData.KieuBaySpecial.LacNhe:
                goc = Mathf.Sin(Time.time * 1.6f + v.lechPha * 6.28f) * doLacNghieng;
                break;
            case ItemData.KieuBaySpecial.HuongTheoDuong:
                goc = GocTheoHuongBay(dich, out latNgang);
                break;
            case ItemData.KieuBaySpecial.DungYen:
            default:
                goc = 0f;
                break;
        }

        // Flip is set only in HuongTheoDuong mode. Every other mode resets it to false each frame.
        v.sr.flipX = latNgang;

        if (kieuBay == ItemData.KieuBaySpecial.DungYen && !ngaCaKhiDungYen)
            return UnityEngine.Quaternion.Euler(0f, 0f, goc);

        // Yaw peaks at the sides, where sin is ±1, and pitch peaks at front and back, where cos is
        // ±1.
        float ngaY = sin * ngaTrucDoc;
        float ngaX = cos * ngaTrucNgang;
        return UnityEngine.Quaternion.Euler(ngaX, ngaY, goc);
    }

    [Tooltip("Kiểu 'Đứng yên' có ngả nghiêng 3D không. Tắt thì mặt trăng / bong bóng luôn phẳng phiu hướng thẳng vào người xem.")]
    public bool ngaCaKhiDungYen;


    [Tooltip("Vật xoay tròn quanh trục của nó bao nhiêu độ mỗi giây. 0 = không xoay. Ngôi sao / bông tuyết để 40-90 rất đẹp; con bướm / nàng tiên nên để 0.")]
    public float tocDoTuXoay;
    float GocTheoHuongBay(Vector3 dich, out bool latNgang)
    {
        latNgang = false;
        // Very small moves would give an unstable Atan2 angle, so they are treated as no
        // direction.
        if (dich.sqrMagnitude < 0.0000001f) return 0f;

        // Ảnh gốc quay mặt sang bên nào thì nói bằng Specialhướng Ảnh Gốc, trong Inspector.
        float gocGoc = Mathf.Atan2(dich.y, dich.x) * Mathf.Rad2Deg - huongAnhGoc;
        gocGoc = Mathf.DeltaAngle(0f, gocGoc);

        // Quanh nửa vòng phía trái thì lật ảnh lại để không bị ngược đầu, rồi mới chúc theo hướng.
        if (gocGoc > 90f || gocGoc < -90f)
        {
            latNgang = true;
            gocGoc = Mathf.DeltaAngle(0f, gocGoc + 2f * huongAnhGoc - 180f);
        }
        return gocGoc;
    }

    /// <summary>Chiều cao mong muốn tính ra từ kích thước gốc của ảnh, không phải số đoán mò.</summary>
    static float TiLeChoCao(Sprite sprite, float caoMongMuon)
    {
        // Without a usable sprite height, the desired height itself is returned as the scale.
        if (sprite == null) return caoMongMuon;
        float caoGoc = sprite.bounds.size.y;
        if (caoGoc <= 0.0001f) return caoMongMuon;
        // For example, a sprite 1.2 units tall with a target of 0.42 gets a scale of 0.35.
        return caoMongMuon / caoGoc;
    }

    /// <summary>
    /// Per-object state. viTriTruoc holds last frame's local position so each frame's movement
    /// direction can be measured.
    /// </summary>
    private class VatBay
    {
        public Transform goc;
        public SpriteRenderer sr;
        public float lechPha;
        public bool laBongMo;
        public float moGoc;
        public Vector3 viTriTruoc;
        public bool daCoViTriTruoc;
    }
}
