/*
 * Builds a stripped-down, self-driven copy of a regular animal prefab for the tutorial. Tao
 * instantiates the prefab under an inactive temporary parent and copies the sprite, animator,
 * speed, indicator and effect prefabs out of AnimalAI. It then removes the FishNet, Rigidbody2D
 * and collider components, moves the copy into a scene and attaches this component. Each frame,
 * Update either walks straight to a point given by GoiToi or wanders to random points inside the
 * pen, resting between moves, while ChonAnim picks Walk or Idle states from the frame's step.
 * KhungBam, HienSanPham, TraiTim and LapLanh serve the tutorial's tap area, product icon and
 * effects.
 */
using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>
/// Gà tập cho màn hướng dẫn: dựng từ prefab con vật thường rồi bỏ AnimalAI, FishNet và va chạm,
/// chỉ giữ anim đi lại; khung bấm = thân + bóng sản phẩm.
/// </summary>
public class HuongDanGaTap : MonoBehaviour
{
    Animator anim;
    SpriteRenderer sr;
    bool quayTrai;
    BoxCollider2D chuong;
    Vector3 dich;
    float nghiDen;
    /// <summary>
    /// Null while wandering; Update clears it on arrival, which is what makes DaToiNoi true again.
    /// </summary>
    Vector3? diToi;                     // có giá trị → đi thẳng tới điểm này
    GameObject dauSanPham;              // bóng sản phẩm trên đầu
    SpriteRenderer dauSanPhamSr;
    GameObject timPrefab, lapLanhPrefab;
    float tocDo = 1f;
    float coDau = 0.5f;

    public bool DaToiNoi => !diToi.HasValue;
    public SpriteRenderer HinhChinh => sr;

    /// <summary>Dựng gà từ prefab thường rồi gỡ logic.</summary>
    public static HuongDanGaTap Tao(GameObject prefab, Vector3 viTri, BoxCollider2D chuong)
    {
        if (prefab == null) return null;

        // Under an inactive parent the copy stays inactive in the hierarchy, so its scripts do not
        // wake up before they are stripped.
        var tam = new GameObject("HdTamTat");
        tam.SetActive(false);
        var go = Object.Instantiate(prefab, viTri, Quaternion.identity, tam.transform);

        // Every setting is read here, before any component is destroyed. Without AnimalAI, the
        // fallbacks are the first child SpriteRenderer and Animator, speed 1 and icon size 0.5.
        var ai = go.GetComponent<AnimalAI>();
        bool quayTrai = ai != null && ai.sideSpriteFacesLeft;
        SpriteRenderer sr = ai != null && ai.spriteRenderer != null
            ? ai.spriteRenderer : go.GetComponentInChildren<SpriteRenderer>(true);
        Animator anim = ai != null && ai.animator != null
            ? ai.animator : go.GetComponentInChildren<Animator>(true);

        GameObject dau = ai != null ? ai.productIndicator : null;
        SpriteRenderer dauSr = ai != null ? ai.productIndicatorRenderer : null;
        if (dauSr == null && dau != null) dauSr = dau.GetComponentInChildren<SpriteRenderer>(true);
        // Speed is held to at least 0.3, so a moveSpeed of 0.1 becomes 0.3.
        float tocDo = ai != null ? Mathf.Max(0.3f, ai.moveSpeed) : 1f;
        float coDau = ai != null ? ai.kichThuocBieuTuong : 0.5f;
        GameObject heartFx = ai != null ? ai.heartEffectPrefab : null;
        GameObject sparkleFx = ai != null ? ai.sparkleEffectPrefab : null;

        // Gỡ logic: NetworkBehaviour, các component FishNet, NetworkObject, Rigidbody2D và collider.
        foreach (var mb in go.GetComponentsInChildren<FishNet.Object.NetworkBehaviour>(true))
            Object.DestroyImmediate(mb);
        // The remaining components from FishNet namespaces go next; NetworkObject is skipped here
        // and removed only after everything that sits on it.
        foreach (var c in go.GetComponentsInChildren<Component>(true))
        {
            // Null entries, such as missing scripts, are skipped.
            if (c == null || c is Transform || c is FishNet.Object.NetworkObject) continue;
            string ns = c.GetType().Namespace;
            if (ns != null && ns.StartsWith("FishNet", StringComparison.Ordinal)) Object.DestroyImmediate(c);
        }
        foreach (var no in go.GetComponentsInChildren<FishNet.Object.NetworkObject>(true))
            Object.DestroyImmediate(no);
        foreach (var rb in go.GetComponentsInChildren<Rigidbody2D>(true)) Object.DestroyImmediate(rb);
        foreach (var c in go.GetComponentsInChildren<Collider2D>(true)) Object.DestroyImmediate(c);

        // Detaches while keeping the world position, so the temporary parent can be destroyed
        // without taking the copy with it.
        go.transform.SetParent(null, true);
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go,
            PlayerStats.Instance != null ? PlayerStats.Instance.gameObject.scene
                                         : UnityEngine.SceneManagement.SceneManager.GetActiveScene());
        Object.Destroy(tam);
        go.name = "GaTap_HuongDan";

        var hd = go.AddComponent<HuongDanGaTap>();
        hd.anim = anim;
        hd.sr = sr;
        hd.quayTrai = quayTrai;
        hd.tocDo = tocDo;
        hd.chuong = chuong;
        hd.dich = viTri;
        hd.dauSanPham = dau;
        hd.dauSanPhamSr = dauSr;
        hd.coDau = coDau;
        hd.timPrefab = heartFx;
        hd.lapLanhPrefab = sparkleFx;

        // The copy is activated only after all fields are set; the product indicator starts hidden
        // until HienSanPham.
        go.SetActive(true);
        if (dau != null) dau.SetActive(false);
        return hd;
    }

    /// <summary>Khung vùng chạm: thân + bóng sản phẩm (nếu đang hiện).</summary>
    public Bounds KhungBam()
    {
        // Without a sprite, falls back to a 1×1 box at the position.
        if (sr == null) return new Bounds(transform.position, Vector3.one);
        var b = sr.bounds;
        if (dauSanPham != null && dauSanPham.activeInHierarchy && dauSanPhamSr != null)
            b.Encapsulate(dauSanPhamSr.bounds);
        // Adds 0.3 on each side, then forces at least 1.2 per axis; a 0.4×0.5 body becomes
        // 1.0×1.1, then 1.2×1.2.
        b.Expand(new Vector3(0.6f, 0.6f, 0f));
        if (b.size.x < 1.2f || b.size.y < 1.2f)
            b.size = new Vector3(Mathf.Max(b.size.x, 1.2f), Mathf.Max(b.size.y, 1.2f), 1f);
        return b;
    }

    /// <summary>Đi thẳng tới điểm p; tới nơi thì nghỉ một lúc.</summary>
    public void GoiToi(Vector3 p) => diToi = p;

    /// <summary>
    /// A null icon hides the indicator. Otherwise the icon is scaled so its longest side is coDau
    /// world units (minimum 0.05), dividing out the parent's x scale; a 2-unit icon with coDau 0.5
    /// and parent scale 1 gives a scale of 0.25.
    /// </summary>
    public void HienSanPham(Sprite icon)
    {
        if (dauSanPham == null) return;
        dauSanPham.SetActive(icon != null);
        if (icon == null || dauSanPhamSr == null) return;
        dauSanPhamSr.sprite = icon;
        var t = dauSanPhamSr.transform;
        var kich = icon.bounds.size;
        float longNhat = Mathf.Max(kich.x, kich.y);
        float theGoc = t.parent != null ? Mathf.Abs(t.parent.lossyScale.x) : 1f;
        if (longNhat > 0f && theGoc > 0f)
        {
            float s = Mathf.Max(0.05f, coDau) / (longNhat * theGoc);
            t.localScale = new Vector3(s, s, 1f);
        }
    }

    /// <summary>
    /// Plays the sound, then releases 3 hearts 0.2 s apart; LapLanh releases 5 sparkles 0.1 s
    /// apart.
    /// </summary>
    public void TraiTim() { GameAudioManager.PlayAt("animal_love", transform.position, gameObject, 8f); StartCoroutine(BayLen(timPrefab, 3, 0.2f)); }
    public void LapLanh() { GameAudioManager.PlayAt("sparkle", transform.position, gameObject, 8f); StartCoroutine(BayLen(lapLanhPrefab, 5, 0.1f)); }

    IEnumerator BayLen(GameObject mau, int so, float gian)
    {
        if (mau == null) yield break;
        for (int i = 0; i < so; i++)
        {
            // Each copy spawns 0.5 above the animal with a random x offset within ±0.35, and lives
            // 1.5 s.
            var p = transform.position + new Vector3(Random.Range(-0.35f, 0.35f), 0.5f, 0f);
            var o = Instantiate(mau, p, Quaternion.identity);
            Destroy(o, 1.5f);
            StartCoroutine(TroiLen(o));
            yield return new WaitForSeconds(gian);
        }
    }

    static IEnumerator TroiLen(GameObject o)
    {
        float t = 0f;
        Vector3 dau = o.transform.position;
        // For up to 1.2 s the effect rises 0.8 units per second and sways ±0.2; its scale reaches
        // 0.4 after 0.5 s because Lerp clamps t*2. The loop ends early once the object is
        // destroyed.
        while (t < 1.2f && o != null)
        {
            t += Time.deltaTime;
            o.transform.position = dau + new Vector3(Mathf.Sin(t * 5f) * 0.2f, t * 0.8f, 0f);
            o.transform.localScale = Vector3.Lerp(Vector3.zero, new Vector3(0.4f, 0.4f, 1f), t * 2f);
            yield return null;
        }
    }

    void Update()
    {
        Vector3 truoc = transform.position;
        Vector3 muc;
        // An ordered target overrides the rest timer and the wander point.
        if (diToi.HasValue) muc = diToi.Value;
        else
        {
            if (Time.time < nghiDen)
            {
                ChonAnim(Vector2.zero);                 // Idle theo hướng cũ
                return;
            }
            muc = dich;
        }
        // Arrival means being within about 0.17 units (squared distance 0.03).
        if ((muc - truoc).sqrMagnitude < 0.03f)
        {
            // Arriving at an ordered point gives a fixed 2.5 s rest facing the last direction.
            if (diToi.HasValue) { diToi = null; nghiDen = Time.time + 2.5f; ChonAnim(Vector2.zero); return; }
            // Arriving at a wander point gives a rest of 1.5–4.5 s, then picks the next point.
            nghiDen = Time.time + 1.5f + Random.value * 3f;
            dich = DiemNgauNhien();
            return;
        }
        Vector3 nhip = Vector3.MoveTowards(truoc, muc, tocDo * Time.deltaTime);
        transform.position = nhip;
        Vector2 buoc = (Vector2)(nhip - truoc);
        ChonAnim(buoc);
        if (sr != null)
            sr.sortingOrder = PlayerStats.Instance != null && PlayerStats.Instance.transform.position.y > transform.position.y
                ? 7 : 4;
    }

    Vector3 DiemNgauNhien()
    {
        // Without a pen, the next point is within 1.5 units of the current spot.
        if (chuong == null) return transform.position + (Vector3)(Random.insideUnitCircle * 1.5f);
        var b = chuong.bounds;
        // Points stay 0.5 inside each pen edge.
        return new Vector3(Random.Range(b.min.x + 0.5f, b.max.x - 0.5f),
                           Random.Range(b.min.y + 0.5f, b.max.y - 0.5f), 0f);
    }

    string trangThai = "";

    void ChonAnim(Vector2 buoc)
    {
        if (anim == null || anim.runtimeAnimatorController == null) return;
        string mode;
        // Idle keeps the last walking direction, so Walk_Up becomes Idle_Up; before any walk, it
        // uses Idle_Down.
        if (buoc.sqrMagnitude < 0.000001f)
            mode = string.IsNullOrEmpty(trangThai) ? "Idle_Down" : trangThai.Replace("Walk_", "Idle_");
        else if (Mathf.Abs(buoc.x) > Mathf.Abs(buoc.y))
        {
            mode = "Walk_Right";
            if (sr != null)
                sr.flipX = quayTrai ? buoc.x > 0f : buoc.x < 0f;
        }
        else mode = buoc.y > 0f ? "Walk_Up" : "Walk_Down";

        // Play is called only on a change of state, so the current clip is not restarted every
        // frame.
        if (mode == trangThai) return;
        trangThai = mode;
        try { anim.Play(mode); } catch { }
    }
}
