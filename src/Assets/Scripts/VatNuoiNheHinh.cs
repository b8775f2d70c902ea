/*
 * Turns an animal prefab into a local display-only copy by stripping its networking and physics.
 * The copy wanders between points supplied by a callback and shows a product icon when its data
 * says one is ready. Tao builds the copy, CapNhat applies data, and Update moves it while ChonAnim
 * picks its animation. Enabled instances sit in the static TatCa list, which TimTaiDiem searches
 * for the animal under a click.
 */
using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

/// <summary>
/// Hình con vật chỉ để hiển thị (không mạng): đi lang thang trong khu, hiện icon sản phẩm khi có.
/// </summary>
public class VatNuoiNheHinh : MonoBehaviour
{
    public int idManh;
    public int idVat;
    public VatNuoiNhe duLieu;

    private Animator anim;
    private SpriteRenderer sr;
    private bool quayTrai;
    private GameObject dauSanPham;
    private SpriteRenderer dauSanPhamSr;
    private System.Func<Vector3> chonDiem;
    private Vector3 dich;
    private float nghiDen;
    private System.Random rd;
    private Vector3 tyLeGoc = Vector3.one;
    private string trangThaiAnim = "";
    private float tocDo = 1f;
    private float coDau = 0.5f;

    private const float NOI_RONG = 0.3f;
    private const float CANH_TOI_THIEU = 1.1f;

    /// <summary>
    /// OnEnable adds to this list and OnDisable removes from it, so it holds only enabled
    /// instances.
    /// </summary>
    public static readonly List<VatNuoiNheHinh> TatCa = new List<VatNuoiNheHinh>();

    public static VatNuoiNheHinh Tao(GameObject prefab, Transform cha, Vector3 viTri, System.Func<Vector3> chonDiem, int idManh, VatNuoiNhe v)
    {
        if (prefab == null) return null;

        // sinh dưới cha tạm đang tắt để các component mạng không kịp chạy
        GameObject tam = new GameObject("TamTat");
        // Because the holder is inactive, the copy is inactive in the hierarchy, so its
        // components' Awake and OnEnable wait until it is activated at the end.
        tam.SetActive(false);
        tam.transform.SetParent(cha, false);
        GameObject vat = Instantiate(prefab, viTri, Quaternion.identity, tam.transform);

        AnimalAI ai = vat.GetComponent<AnimalAI>();
        // Settings are read from AnimalAI before the components below are stripped. Without
        // AnimalAI, speed is 1, icon size is 0.5, and the sprite and animator come from the first
        // child that has one. A speed below 0.3 is raised to 0.3.
        bool quayTraiGoc = ai != null && ai.sideSpriteFacesLeft;
        SpriteRenderer hinhSr = ai != null && ai.spriteRenderer != null ? ai.spriteRenderer : vat.GetComponentInChildren<SpriteRenderer>(true);
        Animator hoatHoa = ai != null && ai.animator != null ? ai.animator : vat.GetComponentInChildren<Animator>(true);
        GameObject dau = ai != null ? ai.productIndicator : null;
        SpriteRenderer dauSr = ai != null ? ai.productIndicatorRenderer : null;
        float tocDoDi = ai != null ? Mathf.Max(0.3f, ai.moveSpeed) : 1f;
        float coBieuTuong = ai != null ? ai.kichThuocBieuTuong : 0.5f;
        if (dauSr == null && dau != null)
            dauSr = dau.GetComponentInChildren<SpriteRenderer>(true);

        VatNuoiNheHinh hinh;

        // bỏ hết phần mạng và vật lý
        foreach (NetworkBehaviour nb in vat.GetComponentsInChildren<NetworkBehaviour>(true))
            DestroyImmediate(nb);
        // Any remaining component from a FishNet namespace is removed too. Transform and
        // NetworkObject are skipped here, and NetworkObject is removed in the next loop, after the
        // rest.
        foreach (Component comp in vat.GetComponentsInChildren<Component>(true))
        {
            if (comp == null || comp is Transform || comp is NetworkObject) continue;
            string khongGian = comp.GetType().Namespace;
            if (khongGian != null && khongGian.StartsWith("FishNet", System.StringComparison.Ordinal))
                DestroyImmediate(comp);
        }
        foreach (NetworkObject no in vat.GetComponentsInChildren<NetworkObject>(true))
            DestroyImmediate(no);
        foreach (Rigidbody2D rb in vat.GetComponentsInChildren<Rigidbody2D>(true))
            DestroyImmediate(rb);

        vat.transform.SetParent(cha, true);
        Destroy(tam);
        vat.name = "Vat_" + v.id.ToString();

        hinh = vat.AddComponent<VatNuoiNheHinh>();
        hinh.idManh = idManh;
        hinh.idVat = v.id;
        hinh.duLieu = v;
        hinh.anim = hoatHoa;
        hinh.sr = hinhSr;
        hinh.quayTrai = quayTraiGoc;
        hinh.dauSanPham = dau;
        hinh.dauSanPhamSr = dauSr;
        hinh.tyLeGoc = vat.transform.localScale;
        hinh.chonDiem = chonDiem;
        hinh.tocDo = tocDoDi;
        hinh.coDau = coBieuTuong;
        // The seed uses both ids, so each animal's rest pauses are repeatable and differ between
        // animals: part 2, animal 3 gives 2*1009+3*7919 = 25775.
        hinh.rd = new System.Random(idManh * 1009 + v.id * 7919);
        // With the target at the spawn point, the first Update counts as arrived, so it starts a
        // rest and fetches the first destination from chonDiem.
        hinh.dich = viTri;

        if (vat.GetComponent<Collider2D>() == null)
        {
            // Every collider becomes a trigger, so the copy never physically blocks anything; a
            // 1x1 trigger box is added when the root has none.
            BoxCollider2D hop = vat.AddComponent<BoxCollider2D>();
            hop.isTrigger = true;
            hop.size = new Vector2(1f, 1f);
        }
        foreach (Collider2D col in vat.GetComponentsInChildren<Collider2D>(true))
            col.isTrigger = true;

        vat.SetActive(true);
        hinh.CapNhat(v);
        return hinh;
    }

    public void CapNhat(VatNuoiNhe v)
    {
        duLieu = v;
        // When lon is false, the animal is drawn at half the scale captured from the prefab.
        transform.localScale = v.lon ? tyLeGoc : tyLeGoc * 0.5f;
        if (dauSanPham != null)
            dauSanPham.SetActive(v.coSanPham);
        if (v.coSanPham && dauSanPhamSr != null)
        {
            // The icon comes from the AnimalAI matched to the data's item; cui selects the poor
            // harvest item instead of the good one.
            AnimalAI ai = BangVatNuoiNhe.ChiSo(BangVatNuoiNhe.Lay()?.Tim(v.vatPham));
            ItemData sanPham = ai != null ? (v.cui ? ai.poorHarvestItem : ai.goodHarvestItem) : null;
            if (sanPham != null && sanPham.icon != null)
                dauSanPhamSr.sprite = sanPham.icon;
            ChinhCoDau();
        }
    }

    private void ChinhCoDau()
    {
        if (dauSanPhamSr == null || dauSanPhamSr.sprite == null) return;
        Transform t = dauSanPhamSr.transform;
        Vector3 kichThuoc = dauSanPhamSr.sprite.bounds.size;
        float canhLon = Mathf.Max(kichThuoc.x, kichThuoc.y);
        float tyLeCha = t.parent != null ? Mathf.Abs(t.parent.lossyScale.x) : 1f;
        if (canhLon <= 0f || tyLeCha <= 0f) return;
        // Scales the icon so its longer side measures coDau world units, whatever the sprite size
        // and parent scale. For example, a 2-unit sprite under a parent scaled 0.5 with coDau 0.5
        // gets 0.5/(2*0.5) = 0.5. coDau is floored at 0.05.
        float tyLe = Mathf.Max(0.05f, coDau) / (canhLon * tyLeCha);
        t.localScale = new Vector3(tyLe, tyLe, 1f);
    }

    private void Update()
    {
        Vector3 viTri = transform.position;
        // While resting, the animal stands still and shows the idle form of its last direction.
        if (Time.time < nghiDen)
        {
            ChonAnim(Vector2.zero);
            return;
        }
        // Within about 0.14 units of the target (squared 0.02) the animal counts as arrived. It
        // rests 1.5 to 5.5 seconds, then heads for a new point. With no chonDiem it stays put and
        // keeps resting.
        if ((dich - viTri).sqrMagnitude < 0.02f)
        {
            nghiDen = Time.time + 1.5f + (float)rd.NextDouble() * 4f;
            if (chonDiem != null)
                dich = chonDiem();
            return;
        }
        Vector3 buoc = Vector3.MoveTowards(viTri, dich, tocDo * Time.deltaTime) - viTri;
        transform.position = viTri + buoc;
        ChonAnim((Vector2)buoc);
        if (sr != null)
            sr.sortingOrder = PlayerStats.Instance != null && PlayerStats.Instance.transform.position.y > transform.position.y ? 7 : 4;
    }

    private void ChonAnim(Vector2 buoc)
    {
        if (anim == null || anim.runtimeAnimatorController == null) return;
        string trangThai;
        if (buoc.sqrMagnitude < 1e-06f)
        {
            // Idle keeps the last facing by turning Walk_ into Idle_; before any walk it defaults
            // to Idle_Down.
            trangThai = string.IsNullOrEmpty(trangThaiAnim) ? "Idle_Down" : trangThaiAnim.Replace("Walk_", "Idle_");
        }
        else if (Mathf.Abs(buoc.x) > Mathf.Abs(buoc.y))
        {
            trangThai = "Walk_Right";
            if (sr != null)
                sr.flipX = quayTrai ? buoc.x > 0f : buoc.x < 0f;
        }
        else
        {
            trangThai = buoc.y > 0f ? "Walk_Up" : "Walk_Down";
        }
        if (trangThai == trangThaiAnim) return;
        trangThaiAnim = trangThai;
        try
        {
            anim.Play(trangThai);
        }
        catch
        {
            // controller không có trạng thái này
        }
    }

    private void OnEnable()
    {
        if (!TatCa.Contains(this)) TatCa.Add(this);
    }

    private void OnDisable()
    {
        TatCa.Remove(this);
    }

    /// <summary>Con vật gần điểm bấm nhất (tính cả icon sản phẩm).</summary>
    public static VatNuoiNheHinh TimTaiDiem(Vector2 diem)
    {
        VatNuoiNheHinh ganNhat = null;
        float khoangCach = float.MaxValue;
        foreach (VatNuoiNheHinh hinh in TatCa)
        {
            if (hinh == null || hinh.sr == null || !hinh.isActiveAndEnabled) continue;
            Bounds bien = hinh.sr.bounds;
            if (hinh.dauSanPham != null && hinh.dauSanPham.activeInHierarchy && hinh.dauSanPhamSr != null && hinh.dauSanPhamSr.sprite != null)
                bien.Encapsulate(hinh.dauSanPhamSr.bounds);
            Vector2 tam = (Vector2)bien.center;
            // The hit box is the sprite plus any visible icon, grown by 0.3 on each side with a
            // half-size of at least 0.55, so small animals stay clickable. Among the hits, the one
            // whose centre is nearest the point wins.
            Vector2 nua = new Vector2(Mathf.Max(bien.extents.x + NOI_RONG, 0.55f), Mathf.Max(bien.extents.y + NOI_RONG, 0.55f));
            Vector2 lech = diem - tam;
            if (Mathf.Abs(lech.x) > nua.x || Mathf.Abs(lech.y) > nua.y) continue;
            float kc = lech.sqrMagnitude;
            if (kc < khoangCach)
            {
                khoangCach = kc;
                ganNhat = hinh;
            }
        }
        return ganNhat;
    }
}
