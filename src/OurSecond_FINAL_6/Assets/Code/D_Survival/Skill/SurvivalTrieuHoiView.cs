/*
 * Draws and animates on this client the summoned things that arrive as server message batches, one
 * visual per message id, owned by a single persistent instance created on first use. The CapNhat
 * entry points create a visual the first time an id appears and otherwise only store its target
 * position, facing, state, health and arrival time. Update eases each visual toward its target and
 * rechecks visibility eight times a second. It then picks frames by kind and destroys visuals
 * whose owner object is gone or whose id has had no message for 1.5 s. Xoa removes one id at once
 * and can play a smoke puff.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ảnh của một thứ do người trên server gọi ra: phân thân, ảnh giả, sói, trụ.
///
/// Máu kéo theo SVTrieuHoiMsg.mau.
///
/// Phân thân/ảnh giả dùng bản đồ ảnh thường của chủ (SurvivalVisual) và cầm
/// đúng vũ khí chủ đang cầm (SurvivalVuKhiCam).
/// </summary>
public class SurvivalTrieuHoiView : MonoBehaviour
{
    static SurvivalTrieuHoiView may;
    /// <summary>
    /// Keyed by message id alone, so ids must be unique across all owners or one owner's summon
    /// will take over another's visual.
    /// </summary>
    readonly Dictionary<int, Hinh> ds = new Dictionary<int, Hinh>();
    /// <summary>
    /// Update collects expired ids here and removes them after the loop, because ds cannot be
    /// changed while it is being enumerated.
    /// </summary>
    readonly List<int> xoaTam = new List<int>();
    /// <summary>
    /// Time of the next visibility recheck; Update moves it 0.125 s ahead each time it passes.
    /// </summary>
    float hanXet;

    /// <summary>Nguồn ảnh được vẽ theo: thân, tên, vũ khí và bậc của chủ.</summary>
    public class NguonChep
    {
        public GameObject go;
        public SpriteRenderer than;
        public TMPro.TextMeshPro ten;
        /// <summary>
        /// These delegates are called again every frame by VeNguoi, so a clone keeps following
        /// whatever weapon and tier the owner holds now.
        /// </summary>
        public Func<string> vuKhi;
        public Func<byte> bac;
        public Func<bool> laCuaToi;
    }

    class Hinh
    {
        public int id;
        public SVKieuTrieuHoi kieu;
        public NguonChep chu;
        public GameObject go;
        public SpriteRenderer sr;
        public SurvivalVisual vis;
        public SurvivalVuKhiCam tay;
        public SurvivalWorldBar thanh;
        public TMPro.TextMeshPro ten;
        public Vector2 dich;
        /// <summary>
        /// State 2 starts attack animations and state 1 forces the moving pose; trangThaiCu keeps
        /// last frame's value so that entering state 2 is handled only once.
        /// </summary>
        public byte trangThai;
        public byte trangThaiCu;
        public float lanCuoi;
        public Vector2 huong = Vector2.down;
        public float mau01 = 1f;
        /// <summary>
        /// Starts at -10 so the wolf's 0.41 s attack window is already over before its first
        /// attack.
        /// </summary>
        public float batDauDanh = -10f;
        public bool hien = true;
    }

    /// <summary>
    /// The lambdas check f on each call because the fighter may be destroyed later; they then fall
    /// back to "", 0 and false.
    /// </summary>
    static NguonChep TuFighter(SurvivalFighter f)
    {
        return new NguonChep {
            go = f.gameObject,
            than = f.anhThan != null ? f.anhThan : f.GetComponent<SpriteRenderer>(),
            ten = f.chuTen,
            vuKhi = () => f != null ? f.vuKhiCam.Value : "",
            bac = () => f != null ? f.bacCam.Value : (byte)0,
            laCuaToi = () => f != null && f.IsOwner,
        };
    }

    static SurvivalTrieuHoiView Lay()
    {
        if (may != null) return may;
        GameObject go = new GameObject("SurvivalTrieuHoiView");
        may = go.AddComponent<SurvivalTrieuHoiView>();
        DontDestroyOnLoad(go);
        return may;
    }

    public static void CapNhat(SurvivalFighter chu, SVTrieuHoiMsg[] goi)
    {
        if (goi == null || chu == null) return;
        // The source is passed as a factory so a NguonChep is built only when the batch contains
        // an id not seen before.
        CapNhat(goi, () => TuFighter(chu));
    }

    /// <summary>Vẽ gói theo một nguồn có sẵn thay cho SurvivalFighter.</summary>
    public static void CapNhatThu(NguonChep chu, SVTrieuHoiMsg[] goi)
    {
        if (goi == null || chu == null || chu.go == null) return;
        CapNhat(goi, () => chu);
    }

    static void CapNhat(SVTrieuHoiMsg[] goi, Func<NguonChep> layNguon)
    {
        SurvivalTrieuHoiView v = Lay();
        NguonChep nguon = null;
        foreach (SVTrieuHoiMsg g in goi)
        {
            SVTrieuHoiMsg kho = g;
            if (!v.ds.TryGetValue(kho.id, out Hinh h))
            {
                // The source is built at most once per batch and shared by every new visual in it.
                if (nguon == null) nguon = layNguon();
                h = v.Dung(kho, nguon);
                // An unknown kind or a missing owner object skips the entry, and the same id is
                // tried again in the next batch.
                if (h == null) continue;
                v.ds[kho.id] = h;
                // A new visual is placed directly at its position so it does not glide in from the
                // world origin.
                h.go.transform.position = kho.viTri;
            }
            h.dich      = kho.viTri;
            // A direction with length of 0.01 or less keeps the previous facing, so a summon that
            // has stopped does not snap to face down.
            if (kho.huong.sqrMagnitude > 1e-4f) h.huong = kho.huong;
            h.trangThai = kho.trangThai;
            // Health arrives as a byte, for example 128 gives 128/255 ≈ 0.50 of the bar.
            h.mau01     = kho.mau / 255f;
            h.lanCuoi   = Time.time;
        }
    }

    public static void Xoa(int id, bool tan)
    {
        if (may == null) return;
        if (may.ds.TryGetValue(id, out Hinh h))
        {
            may.Huy(h, tan);
            may.ds.Remove(id);
        }
    }

    Hinh Dung(SVTrieuHoiMsg g, NguonChep chu)
    {
        if (chu == null || chu.go == null) return null;
        SVKieuTrieuHoi k = (SVKieuTrieuHoi)g.kieu;
        Hinh h = new Hinh { id = g.id, kieu = k, chu = chu };
        h.go = new GameObject("TrieuHoi_" + k + "_" + g.id);

        switch (k)
        {
            case SVKieuTrieuHoi.PhanThan:
            case SVKieuTrieuHoi.AnhGia:
            {
                // ảnh riêng của thứ này — không đụng vào ảnh thân của chủ
                SpriteRenderer mau = chu.than;
                h.sr = h.go.AddComponent<SpriteRenderer>();
                if (mau != null)
                {
                    h.sr.sharedMaterial = mau.sharedMaterial;
                    h.sr.sortingLayerID = mau.sortingLayerID;
                    h.sr.sortingOrder   = mau.sortingOrder;
                    h.sr.sprite         = mau.sprite;
                }
                // lấy bản đồ ảnh thường của chủ, nhưng là Animator riêng,
                // không buộc vào thân chủ
                Animator chuAnim = chu.go.GetComponent<Animator>();
                // If the owner has no animator controller, no SurvivalVisual is added and VeNguoi
                // skips frame selection, showing only the copied sprite.
                if (chuAnim != null && chuAnim.runtimeAnimatorController != null)
                {
                    Animator anim = h.go.AddComponent<Animator>();
                    anim.runtimeAnimatorController = chuAnim.runtimeAnimatorController;
                    h.vis = h.go.AddComponent<SurvivalVisual>();
                    h.vis.hoatAnh = anim;
                    h.vis.anhThan = h.sr;
                    h.vis.Dien(0);
                }
                // tên: chép chữ từ prefab của chủ
                if (chu.ten != null)
                {
                    GameObject t = UnityEngine.Object.Instantiate(chu.ten.gameObject, h.go.transform, false);
                    t.transform.localPosition = chu.ten.transform.localPosition;
                    h.ten = t.GetComponent<TMPro.TextMeshPro>();
                }
                h.thanh = SurvivalWorldBar.Gan(h.go.transform, 0.95f, 1.05f, 700);
                h.thanh.Dat(1f);

                // chủ đang cầm thứ gì thì bản này cầm thứ đó
                h.tay = SurvivalVuKhiCam.Gan(h.go, h.sr);
                h.tay.DatVuKhi(chu.vuKhi());
                h.tay.DatBac(chu.bac());

                // Huy removes every ThanThem entry that holds this transform, so each entry added
                // here must leave through Huy.
                SurvivalSkillFx.ThanThem.Add(new KeyValuePair<Transform, float>(h.go.transform, 0.42f));
                // hiệu ứng nhân vật như của chủ
                HieuUngNhanVat.Cua(h.go, true);
                break;
            }
            case SVKieuTrieuHoi.Soi:
                h.sr = AnhCon(h.go.transform, SurvivalSpriteFx.Bo("soilinh"),
                    1.8f, 0.017999977f);
                h.thanh = SurvivalWorldBar.Gan(h.go.transform, 0.75f, 0.8f, 700);
                h.thanh.Dat(1f);
                SurvivalSkillFx.ThanThem.Add(new KeyValuePair<Transform, float>(h.go.transform, 0.42f));
                break;
            case SVKieuTrieuHoi.Tru:
                h.sr = AnhCon(h.go.transform, SurvivalSpriteFx.Bo("trusuong"),
                    2.4f, 0.27000004f);
                h.thanh = SurvivalWorldBar.Gan(h.go.transform, 1.1f, 0.9f, 700);
                h.thanh.Dat(1f);
                SurvivalSkillFx.ThanThem.Add(new KeyValuePair<Transform, float>(h.go.transform, 0.5f));
                break;
            default:
                // An unrecognised kind gets no visual and its empty object is destroyed at once.
                Destroy(h.go);
                return null;
        }
        return h;
    }

    /// <summary>
    /// Scales the child so the first frame is co world units wide, for example a 0.9-wide sprite
    /// with co 1.8 gets scale 2; the Max guards against a zero width.
    /// </summary>
    static SpriteRenderer AnhCon(Transform cha, Sprite[] k, float co, float caoY)
    {
        GameObject go = new GameObject("Anh");
        go.transform.SetParent(cha, false);
        go.transform.localPosition = new Vector3(0f, caoY, 0f);
        SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
        sr.sharedMaterial = SurvivalWorldBar.MatAnDen();
        sr.sortingOrder   = 1;
        if (k != null)
        {
            sr.sprite = k[0];
            go.transform.localScale = Vector3.one * (co / Mathf.Max(1e-4f, k[0].bounds.size.x));
        }
        return sr;
    }

    void Huy(Hinh h, bool tan)
    {
        if (h == null || h.go == null) return;
        // The position is read before Destroy so the smoke can still be placed there.
        Vector2 cho = h.go.transform.position;
        // The loop runs backwards so RemoveAt does not shift entries that have not been checked
        // yet.
        for (int i = SurvivalSkillFx.ThanThem.Count - 1; i >= 0; i--)
            if (SurvivalSkillFx.ThanThem[i].Key == h.go.transform)
                SurvivalSkillFx.ThanThem.RemoveAt(i);
        // chỉ tỏa khói khi đang thấy được
        if (tan && h.hien)
            SurvivalFx.Choi("khoi", cho, cho, 0.8f, 0f, cho, null, false);
        Destroy(h.go);
    }

    // -------------------------------------------------------------- neo ảnh

    void Update()
    {
        bool denHanXet = Time.time >= hanXet;
        if (denHanXet) hanXet = Time.time + 0.125f;

        xoaTam.Clear();
        foreach (var kv in ds)
        {
            Hinh h = kv.Value;
            // A visual is dropped when its object or owner is gone, or after 1.5 s with no message
            // for its id.
            if (h.go == null || h.chu == null || h.chu.go == null
                || Time.time - h.lanCuoi > 1.5f) { xoaTam.Add(kv.Key); continue; }

            Transform t = h.go.transform;
            // Moves a deltaTime*14 share of the remaining distance, about 23% per frame at 60 fps;
            // Lerp clamps at the target on frames longer than about 0.07 s.
            Vector2 viTri = Vector2.Lerp(t.position, h.dich, Time.deltaTime * 14f);
            // Measured before the move: more than 0.03 units from the target counts as moving.
            bool diChuyen = ((Vector2)t.position - h.dich).sqrMagnitude > 9e-4f;
            t.position = viTri;

            // của mình thì luôn thấy, còn lại chỉ thấy khi ở trong tầm nhìn
            if (denHanXet)
            {
                bool laCuaToi = h.chu.laCuaToi();
                h.hien = laCuaToi || SurvivalDarkness.TrongTamNhin(viTri);
                if (h.thanh != null) h.thanh.Hien(h.hien);
                if (h.ten   != null) h.ten.enabled = h.hien;
                // Clone sprites are left out here because VeNguoi sets their enabled flag every
                // frame.
                if (h.sr    != null && h.kieu != SVKieuTrieuHoi.PhanThan
                                    && h.kieu != SVKieuTrieuHoi.AnhGia)
                    h.sr.enabled = h.hien;
            }
            // thanh máu theo máu thật chỉ với sói/trụ
            if (h.thanh != null && h.kieu != SVKieuTrieuHoi.PhanThan
                               && h.kieu != SVKieuTrieuHoi.AnhGia)
                h.thanh.Dat(h.mau01);

            switch (h.kieu)
            {
                case SVKieuTrieuHoi.PhanThan:
                case SVKieuTrieuHoi.AnhGia:
                    VeNguoi(h, diChuyen);
                    break;
                case SVKieuTrieuHoi.Soi:
                    VeSoi(h, diChuyen);
                    break;
                case SVKieuTrieuHoi.Tru:
                    VeTru(h);
                    break;
            }
            // Written after drawing so that the next frame can detect when an attack begins.
            h.trangThaiCu = h.trangThai;
        }
        foreach (int id in xoaTam)
        {
            // Timeouts and lost owners remove visuals without smoke.
            if (ds.TryGetValue(id, out Hinh h)) Huy(h, false);
            ds.Remove(id);
        }
    }

    /// <summary>Bốn hướng: 0 xuống, 1 lên, 2 trái, 3 phải.</summary>
    static byte Huong4(Vector2 h)
    {
        // Ties between |x| and |y| go to the vertical axis, and a zero vector gives 0, facing
        // down.
        if (Mathf.Abs(h.x) > Mathf.Abs(h.y)) return h.x < 0f ? (byte)2 : (byte)3;
        return h.y > 0f ? (byte)1 : (byte)0;
    }

    /// <summary>Vẽ con bản thì giống hệt lính thường — cả hướng, dáng và tay cầm gì.</summary>
    static void VeNguoi(Hinh h, bool diChuyen)
    {
        byte a = Huong4(h.huong);
        byte ki;
        string kh = h.chu.vuKhi();
        bool caiCung = kh == "vk_cung" || kh == "vk_no";
        // Frame index is the base plus direction: for example facing left (2) while attacking with
        // a weapon other than "vk_cung" or "vk_no" gives 22, and while moving it gives 6.
        if (h.trangThai == 2) ki = (byte)((caiCung ? 16 : 20) + a);
        else if (diChuyen || h.trangThai == 1) ki = (byte)(4 + a);
        else ki = a;

        if (h.vis != null)
        {
            // vừa vào đòn đánh thì chạy lại ảnh từ đầu
            if (h.trangThai == 2 && h.trangThaiCu != 2) h.vis.DienLai(ki);
            else h.vis.Dien(ki);
        }
        if (h.tay != null)
        {
            h.tay.DatTrangThai(ki);
            // vừa vào đòn đánh thì vung vũ khí
            if (h.trangThai == 2 && h.trangThaiCu != 2)
                h.tay.Vung(h.huong, 0.3f);
            h.tay.DatVuKhi(h.chu.vuKhi());
            h.tay.DatBac(h.chu.bac());
        }
        // màu theo thân chủ, nhưng không trong suốt
        if (h.sr != null)
        {
            h.sr.enabled = h.hien;
            SpriteRenderer nguon = h.chu.than;
            // The owner's tint is copied with alpha forced to 1, so a faded owner still has an
            // opaque clone.
            if (nguon != null) { Color c = nguon.color; c.a = 1f; h.sr.color = c; }
        }
    }

    /// <summary>Vẽ sói linh: 8 tấm chạy, 9 tấm đánh; nhìn trái bằng lật ngang</summary>
    static void VeSoi(Hinh h, bool diChuyen)
    {
        Sprite[] k = SurvivalSpriteFx.Bo("soilinh");
        if (k == null || h.sr == null) return;
        if (h.trangThai == 2 && h.trangThaiCu != 2) h.batDauDanh = Time.time;

        int o;
        float b = Time.time - h.batDauDanh;
        // Attack frames 8 to 16 play at 22 per second for 9/22 ≈ 0.409 s, for example 0.2 s gives
        // frame 12; this needs at least 17 sprites.
        if (b < 0.4090909f && k.Length >= 17)
            o = 8 + Mathf.Min(8, Mathf.FloorToInt(b * 22f));
        else if (diChuyen || h.trangThai == 1)
            o = Mathf.FloorToInt(Time.time * 14f) % Mathf.Min(8, k.Length);
        else o = 0;

        h.sr.sprite = k[o];
        // A nearly vertical facing keeps the previous flip, so the wolf does not turn back and
        // forth when moving up or down.
        if (Mathf.Abs(h.huong.x) > 0.15f) h.sr.flipX = h.huong.x < 0f;
    }

    /// <summary>Vẽ trụ sương: xoay vòng các tấm ảnh</summary>
    static void VeTru(Hinh h)
    {
        Sprite[] k = SurvivalSpriteFx.Bo("trusuong");
        if (k == null || h.sr == null) return;
        // Loops through every frame at 12 per second on a shared clock, so all towers show the
        // same frame.
        h.sr.sprite = k[Mathf.FloorToInt(Time.time * 12f) % k.Length];
    }

    /// <summary>
    /// The static reference is cleared only when this object is that instance, so the next CapNhat
    /// creates a new one.
    /// </summary>
    void OnDestroy() { if (may == this) may = null; }
}
