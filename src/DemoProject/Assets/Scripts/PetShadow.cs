using UnityEngine;

/// <summary>
/// Bóng tự co lại khi thú cưng cất cánh, nở ra lúc hạ cánh —
/// nhìn là biết nó đang bay, không cần một dòng chữ nào.
///
/// Script coi mọi trạng thái Animator khác "Idle" là đang bay, rồi hạ
/// bóng xuống, thu nhỏ và làm nhạt dần.
/// </summary>
public class PetShadow : MonoBehaviour
{
    [Header("Bóng")]
    [Tooltip("Object con làm bóng (thường tên là Circle). Bỏ trống thì script tự tìm theo tên.")]
    public Transform bong;

    [Header("Loài này có bay không")]
    [Tooltip("Chỉ bật cho loài mà hoạt ảnh di chuyển là BAY (rồng, ưng sư).\n" +
             "\n" +
             "Loài đi bộ thì bóng phải đứng yên tuyệt đối — hạ bóng khi nó đang chạy trên mặt đất là sai hẳn.")]
    public bool loaiBietBay;

    [Tooltip("Tên object con dùng làm bóng, khi ô trên bỏ trống.")]
    public string tenObjectBong = "Circle";

    [Header("Lúc đang bay")]
    [Tooltip("Hạ bóng xuống thêm bấy nhiêu ô lưới so với vị trí bạn đã canh lúc đứng đất.")]
    [Min(0)] public float haXuong = 0.30f;

    [Tooltip("Bóng còn lại bao nhiêu phần so với cỡ lúc đứng đất.")]
    [Range(0.15f, 1f)] public float coConLai = 0.60f;

    [Tooltip("Độ đậm còn lại bao nhiêu phần so với lúc đứng đất.")]
    [Range(0f, 1f)] public float damConLai = 0.45f;

    [Tooltip("Cất cánh / hạ cánh mất bấy nhiêu giây.")]
    [Min(0.01f)] public float giayChuyen = 0.18f;

    Vector3 viTriDat;     // vị trí canh lúc đứng đất — làm gốc
    Vector3 coDat;
    SpriteRenderer anhBong;
    Animator animator;

    float tren;            // 0 = đứng đất, 1 = đang bay
    float damDat = 1f;

    /// <summary>
    /// Only a layer-0 state named exactly "Idle" counts as grounded. Every other state counts as
    /// flying.
    /// </summary>
    static readonly int BAM_IDLE = Animator.StringToHash("Idle");

    void Awake()
    {
        if (bong == null && !string.IsNullOrEmpty(tenObjectBong))
        {
            Transform c = transform.Find(tenObjectBong);
            if (c != null) bong = c;
        }
        // Without a shadow object, the script stays disabled for good.
        if (bong == null) { enabled = false; return; }

        // The ground pose is captured once here. LateUpdate rebuilds the shadow from these values
        // every frame, overwriting any other changes to it.
        viTriDat = bong.localPosition;
        coDat = bong.localScale;
        anhBong = bong.GetComponent<SpriteRenderer>();
        // The starting alpha becomes the grounded opacity that damConLai scales.
        if (anhBong != null) damDat = anhBong.color.a;
        animator = GetComponent<Animator>();

        // For walking species, the shadow keeps the pose set in the editor.
        if (!loaiBietBay) enabled = false;
    }

    // LateUpdate, KHÔNG Update: chạy sau Animator để không bị nó ghi đè.
    void LateUpdate()
    {
        if (bong == null) return;

        // Đang bay = trạng thái hiện tại của Animator không phải "Idle".
        bool dangBay = animator != null && animator.runtimeAnimatorController != null
                       && animator.GetCurrentAnimatorStateInfo(0).shortNameHash != BAM_IDLE;

        // tren moves by 1 / giayChuyen per second, so a full takeoff takes giayChuyen seconds
        // (0.18 s by default). The Min(0.01) limit avoids dividing by zero.
        tren = Mathf.MoveTowards(tren, dangBay ? 1f : 0f, Time.deltaTime / giayChuyen);

        bong.localPosition = viTriDat + new Vector3(0f, -haXuong * tren, 0f);
        // This interpolates between full size and coConLai. For example, with coConLai 0.6 and
        // tren 0.5, the scale is ×0.8.
        bong.localScale = coDat * Mathf.Lerp(1f, coConLai, tren);
        if (anhBong != null)
        {
            Color c = anhBong.color;
            c.a = damDat * Mathf.Lerp(1f, damConLai, tren);
            anhBong.color = c;
        }
    }
}
