using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Khách phương xa của nhiệm vụ 33.
///
/// Ba chế độ:
///  - An: tắt hẳn.
///  - Cho: đứng cạnh bàn bán hàng, thỉnh thoảng chào người chơi.
///  - DiTheo: đi theo người chơi, thỉnh thoảng hiện một emoji trong bong bóng
///    rồi tự ẩn. Xa quá thì dịch ngay lại sát người chơi.
/// </summary>
public class KhachPhuongXaNv33 : MonoBehaviour
{
    public enum CheDo { An, Cho, DiTheo }

    public CheDo DangCheDo => cheDo;
    /// <summary>
    /// Needs a non-hidden mode, an active object and an enabled sprite. HienAn turns the sprite off
    /// when there is no player or no merchant.
    /// </summary>
    public bool NhinThay => cheDo != CheDo.An && gameObject.activeSelf
        && sr != null && sr.enabled;

    const float CACH_NGUOI = 1.2f;                 // xa hơn thì bước theo, gần hơn thì đứng
    const float XA_QUA = 7f;                       // xa hơn thì dịch ngay lại sát người chơi
    const float TOC_DO_MIN = 2.6f, TOC_DO_MAX = 7f;
    const float CO_BONG = 110f;                     // cỡ bong bóng (đơn vị canvas)

    SpriteRenderer sr;
    Animator an;
    Canvas canvas;
    GameObject bong;
    Image nenBong, mat;
    CheDo cheDo = CheDo.An;

    float henAnBong, henRanh;
    int   ranh;
    PlayerStats nguoiDaTim;
    SpriteRenderer hinhNguoi;

    public static KhachPhuongXaNv33 Tao(Transform cha)
    {
        GameObject thanTo = new GameObject("KhachPhuongXa_NV33");
        thanTo.transform.SetParent(cha, false);
        KhachPhuongXaNv33 k = thanTo.AddComponent<KhachPhuongXaNv33>();

        NhiemVuChinhConfig cfg = NhiemVuChinhConfig.Lay();
        GameObject hinh = new GameObject("Hinh");
        hinh.transform.SetParent(thanTo.transform, false);
        k.sr = hinh.AddComponent<SpriteRenderer>();
        k.sr.sprite = cfg.hinhKhachNv33 != null ? cfg.hinhKhachNv33 : cfg.hinhGiupViec;
        RuntimeAnimatorController anim = cfg.animKhachNv33 != null ? cfg.animKhachNv33 : cfg.animGiupViec;
        if (anim != null)
        {
            k.an = hinh.AddComponent<Animator>();
            k.an.runtimeAnimatorController = anim;
        }
        k.TaoBong();
        // Starts inactive while cheDo is already An. The first DatCheDo with Cho or DiTheo turns
        // it on.
        thanTo.SetActive(false);
        return k;
    }

    void TaoBong()
    {
        GameObject go = new GameObject("BongEmoji",
            typeof(RectTransform), typeof(Canvas));
        go.transform.SetParent(transform, false);
        canvas = go.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        RectTransform rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(CO_BONG, CO_BONG);
        rt.pivot = new Vector2(0.5f, 0f);               // chân tại mũi đuôi bóng
        // 110 canvas units × 0.02 gives a bubble 2.2 world units wide.
        rt.localScale = new Vector3(0.02f, 0.02f, 1f);  // 1 px = 1/50 đơn vị world
        rt.localPosition = new Vector3(0f, 1f, 0f);

        bong = new GameObject("Bong", typeof(RectTransform), typeof(Image));
        RectTransform vo = (RectTransform)bong.transform;
        vo.SetParent(go.transform, false);
        vo.anchorMin = Vector2.zero; vo.anchorMax = Vector2.one;
        vo.offsetMin = vo.offsetMax = Vector2.zero;
        nenBong = bong.GetComponent<Image>();
        nenBong.preserveAspect = true;
        nenBong.raycastTarget = false;

        GameObject nhinGo = new GameObject("Mat", typeof(RectTransform), typeof(Image));
        RectTransform nvo = (RectTransform)nhinGo.transform;
        nvo.SetParent(bong.transform, false);
        // emoji ở phần trên bong bóng, chừa đuôi phía dưới
        nvo.anchorMin = new Vector2(0.1f, 0.24f); nvo.anchorMax = new Vector2(0.9f, 0.93f);
        nvo.offsetMin = nvo.offsetMax = Vector2.zero;
        mat = nhinGo.GetComponent<Image>();
        mat.preserveAspect = true;
        mat.raycastTarget = false;
        bong.SetActive(false);
    }

    public void DatCheDo(CheDo moi)
    {
        // Setting the same mode again does not reset the emoji timer.
        if (moi == cheDo) return;
        cheDo = moi;
        if (moi == CheDo.An) { gameObject.SetActive(false); return; }
        gameObject.SetActive(true);
        // The first greeting or emoji comes at least 1 s after the mode changes.
        henRanh = Time.unscaledTime + 1f;
        if (moi == CheDo.DiTheo) HienSatNguoi();
    }

    /// <summary>Hiện emoji theo tên trong bong bóng suốt <paramref name="giay"/> giây rồi hẹn lần hiện kế.</summary>
    public void HienMat(string ten, float giay)
    {
        EmojiLibrary lib = EmojiLibrary.Get();
        int số = NhiemVu33DuLieu.SoEmo(ten);
        EmojiLibrary.HoatAnh ho = lib != null ? lib.LayDong(số) : null;
        // An unknown name or missing library does nothing and leaves henRanh unchanged. In DiTheo,
        // the next name is then tried on the next frame.
        if (ho == null || bong == null) return;
        nenBong.sprite = lib.bongBong;
        nenBong.color = lib.bongBong != null ? Color.white : Color.clear;
        EmojiChay.Gan(mat, ho);
        bong.SetActive(true);
        henAnBong = Time.unscaledTime + giay;
        // The next idle emoji comes 6–10 s after this one disappears.
        henRanh = Time.unscaledTime + giay + Random.Range(6f, 10f);
    }

    void LateUpdate()
    {
        PlayerStats tỷ = PlayerStats.Instance;
        if (tỷ == null) { HienAn(false); return; }
        if (bong != null && bong.activeSelf && Time.unscaledTime >= henAnBong)
            bong.SetActive(false);

        if (cheDo == CheDo.Cho)
        {
            // đứng cạnh NPC bán hàng trong scene của người chơi; không thấy thì ẩn
            UnityEngine.Transform ban = NhiemVuChinhDuLieu.TimNPCTrongScene("NPCMerchantInteraction",
                tỷ.gameObject.scene);
            HienAn(ban != null);
            if (ban == null) return;
            // Re-placed every frame, so it follows the merchant if the merchant moves.
            transform.position = ban.position + (Vector3)LECH_CHO;
            Vector2 huongTy = (Vector2)(tỷ.transform.position - transform.position);
            // 36 is 6², so it turns only when the player is within 6 units.
            if (huongTy.sqrMagnitude < 36f) huong = huongTy;    // người chơi ở gần thì quay về phía đó
            ChoiAnim(false);
            KhopVe(tỷ);
            if (Time.unscaledTime >= henRanh)
            {
                HienMat("teen_chao", 2.5f);
                // Overrides the 6–10 s set by HienMat. The greeting repeats every 4.5 s, leaving 2
                // s between bubbles.
                henRanh = Time.unscaledTime + 4.5f;
            }
            return;
        }
        if (cheDo != CheDo.DiTheo) return;

        HienAn(true);
        Vector3 dich = tỷ.transform.position;
        Vector2 vec = (Vector2)(dich - transform.position);
        float xa = vec.magnitude;
        if (xa > XA_QUA) { HienSatNguoi(); return; }       // xa quá thì dịch lại sát

        bool diCanh = xa > CACH_NGUOI;
        if (diCanh)
        {
            // càng xa càng đi nhanh
            float nhanh = Mathf.Clamp(xa * 2.2f, TOC_DO_MIN, TOC_DO_MAX);
            // Movement uses scaled time while the emoji timers use real time. With timeScale 0 the
            // guest stops, but the bubbles keep appearing.
            transform.position = Vector3.MoveTowards(transform.position, dich, nhanh * Time.deltaTime);
            huong = vec;
        }
        ChoiAnim(diCanh);
        KhopVe(tỷ);

        if (Time.unscaledTime >= henRanh)
        {
            HienMat(MAT_RANH[ranh++ % MAT_RANH.Length], 2.5f);
        }
    }

    static readonly Vector2 LECH_CHO = new Vector2(1.3f, -0.15f);  // ngay cạnh bàn bán hàng

    void HienSatNguoi()
    {
        PlayerStats tỷ = PlayerStats.Instance;
        if (tỷ == null) return;
        transform.position = tỷ.transform.position + new Vector3(-0.9f, 0.1f, 0f);
    }

    void HienAn(bool hien)
    {
        if (sr != null && sr.enabled != hien) sr.enabled = hien;
        if (canvas != null && canvas.enabled != hien) canvas.enabled = hien;
    }

    // --- hoạt ảnh và lớp vẽ ---

    string animDang = "";
    Vector2 huong = Vector2.down;
    int coTrai = -1;                              // -1: chưa kiểm tra có state hướng trái

    void ChoiAnim(bool di)
    {
        if (an == null || sr == null) return;
        string loi;
        // CACH_NGUOI also serves as a ratio here. Up or Down is chosen only when |y| > 1.2 × |x|.
        if (Mathf.Abs(huong.y) > Mathf.Abs(huong.x) * CACH_NGUOI)
            loi = (di ? "Walk_" : "Idle_") + (huong.y > 0 ? "Up" : "Down");
        else
            loi = (di ? "Walk_" : "Idle_") + (huong.x < -0.05f && CoTrang(di ? "Walk_Left" : "Idle_Left") ? "Left" : "Right");
        if (loi != animDang) { animDang = loi; an.Play(loi); }
        // When no Left state exists, the Right animation is mirrored to face left.
        sr.flipX = loi.EndsWith("Right") && huong.x < -0.05f;
    }

    bool CoTrang(string ten)
    {
        // Checked once, using whichever name is asked first. That answer is then reused for both
        // Walk_Left and Idle_Left.
        if (coTrai < 0)
            coTrai = an != null && an.HasState(0, Animator.StringToHash(ten)) ? 1 : 0;
        return coTrai == 1;
    }

    /// <summary>Vẽ cùng lớp, thứ tự và chất liệu với hình người chơi; đặt bong bóng trên đầu khách.</summary>
    void KhopVe(PlayerStats tỷ)
    {
        if (sr == null) return;
        SpriteRenderer mat = HinhNguoi(tỷ);
        if (mat == null) return;
        if (sr.sortingLayerID != mat.sortingLayerID) sr.sortingLayerID = mat.sortingLayerID;
        if (sr.sortingOrder != mat.sortingOrder) sr.sortingOrder = mat.sortingOrder;
        if (sr.sharedMaterial != mat.sharedMaterial) sr.sharedMaterial = mat.sharedMaterial;
        if (canvas != null)
        {
            canvas.sortingLayerID = mat.sortingLayerID;
            // Bubble is drawn 50 orders above the player so it stays on top of both figures.
            canvas.sortingOrder = mat.sortingOrder + 50;
            if (sr.sprite != null)
                canvas.transform.position = new Vector3(sr.bounds.center.x, sr.bounds.max.y + 0.05f, 0f);
        }
    }

    SpriteRenderer HinhNguoi(PlayerStats me)
    {
        // The result is cached per player instance. A new PlayerStats triggers a fresh search.
        if (me == nguoiDaTim && hinhNguoi != null) return hinhNguoi;
        nguoiDaTim = me;
        hinhNguoi = me.GetComponent<SpriteRenderer>();
        if (hinhNguoi == null || hinhNguoi.sprite == null)
        {
            float to = 0f;
            hinhNguoi = null;
            foreach (SpriteRenderer r in me.GetComponentsInChildren<SpriteRenderer>(false))
            {
                // Skips empty sprites and sprites under a Canvas, then keeps the child sprite with
                // the largest on-screen area.
                if (r.sprite == null || r.GetComponentInParent<Canvas>() != null) continue;
                float dt = r.bounds.size.x * r.bounds.size.y;
                if (dt > to) { to = dt; hinhNguoi = r; }
            }
        }
        return hinhNguoi;
    }

    // ---- emoji hiện lần lượt khi đi theo ----
    static readonly string[] MAT_RANH =
    {
        "teen_vui", "bachkim_nghi", "mattroi_nhay", "teen_like", "noel_ngac",
    };
}
