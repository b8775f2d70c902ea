using System.Collections.Generic;
using FishNet.Object;
using UnityEngine;

// Chạy sau các MonoBehaviour khác của nhân vật để lớp thú cưỡi đè lên sprite/vị trí đã cập nhật trong frame.
[DefaultExecutionOrder(500)]
public class ThuCuoiVisual : MonoBehaviour
{
    private PlayerStats st;
    private PlayerController pc;
    private SpriteRenderer than;
    // Các lớp vẽ riêng của thú cưỡi, là con của nhân vật.
    private SpriteRenderer srThu, srChan, srChan2, srChan3, srCanhXa, srCanhGan, srHaoRaldavex;
    private int thuTuHaoRaldavexGoc = int.MinValue;
    private Vector3 coHaoRaldavexGoc = Vector3.one, viTriHaoRaldavexGoc = new Vector3(0f, -0.4f, 0f);
    private const float HAO_RALDAVEX_RONG_GOC = 1.1f; // bề rộng quầng hào raldavex gốc
    private const float HAO_RALDAVEX_PHU = 0.85f;
    private const float HAO_RALDAVEX_TOI_DA = 2.4f;

    // Tỷ lệ riêng khi nhìn dọc (lên/xuống).
    private const float HAO_RALDAVEX_PHU_DOC = 0.5f;
    private const float HAO_RALDAVEX_TOI_DA_DOC = 1.45f;
    private const float TI_LE_GIU_NGUOI = 0.8125f; // phần trên của sprite nhân vật được giữ lại khi cưỡi
    private const int DAY_CHAN_SANG_NGANG = 3;
    private const int HA_NGUOI_NGANG = 2; // hạ người 2px khi nhìn ngang
    // Các con của nhân vật không bị dời theo thú cưỡi.
    private static readonly HashSet<string> KHONG_NANG = new HashSet<string>
    { "AuraRenderer", "SetAura", "FootDust", "Square", "KdHaoRaldavex" };

    private string idDangVe;
    private ThuCuoiData data;
    [System.NonSerialized] public bool sieuCapGiau;
    private float tDi, tCanh;
    private bool dangVe;

    // Sprite cắt từ sprite nhân vật — dùng chung mọi instance.
    private static readonly Dictionary<long, Sprite> spriteCat = new Dictionary<long, Sprite>();
    /// <summary>
    /// This maps each cut sprite back to the sprite it was cut from.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> nguoc = new Dictionary<Sprite, Sprite>();
    private const int TRAN_BO_NHO = 6000; // quá số này thì xả toàn bộ sprite đã cắt

    // Vị trí gốc và độ dời đã cộng cho từng con của nhân vật.
    private readonly Dictionary<Transform, Vector3> daGhi = new Dictionary<Transform, Vector3>();
    private readonly Dictionary<Transform, Vector3> daCong = new Dictionary<Transform, Vector3>();
    private readonly List<Transform> conTam = new List<Transform>();

    // Hình khoe: lớp `srThu` vẽ `data.khoe`, thân nhân vật giữ nguyên.
    private OutfitVisualController boDo;
    private bool dangKhoe, khoeBenPhai;
    private float tKhoe;
    private WingVisualController canhNV;
    private bool epCanh;
    private const float DAT_KHOE = -0.58f;
    private const float KHOE_THEM_XA = 0.45f;

    // Chân khi nhìn lên: 2 bàn chân trái/phải cắt từ dải dưới của sprite nhân vật.
    private const int CHAN_SAU_DANG = 2; // độ dạng chân trái/phải (px)
    private const float TI_LE_ONG_CHAN = 0.09375f; // chiều cao dải bàn chân so với sprite
    private Animator anim; // giữ khung Idle_* khi đang đi trên thú cưỡi
    private bool epDung;   // animator đang bị ép về Idle_*

    /// <summary>Hình thú cưỡi đứng nhìn ngang phải (null nếu không có dữ liệu).</summary>
    public Sprite AnhDungNgang(out float ppu)
    {
        // ppu is set even when null is returned, with 26 as the fallback.
        ppu = data != null && data.ppu > 0f ? data.ppu : 26f;
        if (data == null) return null;
        return data.LayHuong(2).dung;
    }

    void Awake()
    {
        // Batch mode renders nothing, so the component turns itself off.
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        pc = GetComponent<PlayerController>();
        than = GetComponent<SpriteRenderer>();
        if (st == null || pc == null || than == null) { enabled = false; return; }
        // Thân và cánh thú cưỡi dùng material của cánh nhân vật nếu có.
        Material mat = than.sharedMaterial;
        WingVisualController wing = GetComponent<WingVisualController>();
        if (wing != null && wing.wingRenderer != null && wing.wingRenderer.sharedMaterial != null) mat = wing.wingRenderer.sharedMaterial;
        srThu = TaoLop("ThuCuoi_Than", mat);
        srCanhXa = TaoLop("ThuCuoi_CanhXa", mat);
        srCanhGan = TaoLop("ThuCuoi_CanhGan", mat);
        // Các lớp chân cắt từ sprite nhân vật dùng material của thân.
        srChan = TaoLop("ThuCuoi_ChanNguoi", than.sharedMaterial);
        srChan2 = TaoLop("ThuCuoi_ChanNguoi2", than.sharedMaterial);
        srChan3 = TaoLop("ThuCuoi_ChanNguoi3", than.sharedMaterial);
    }

    SpriteRenderer TaoLop(string ten, Material m)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        if (m != null) sr.sharedMaterial = m;
        sr.sortingLayerID = than.sortingLayerID;
        sr.enabled = false;
        return sr;
    }

    void OnDisable() { if (than != null) TatVe(); }

    void LateUpdate()
    {
        // A null ID is treated as empty. On the first frame it still differs from the initial
        // idDangVe, which forces a lookup.
        string id = st.thuCuoiId.Value ?? "";
        if (id != idDangVe)
        {
            idDangVe = id;
            ItemData it = string.IsNullOrEmpty(id) ? null : ItemData.FindItem(id);
            data = it != null ? it.thuCuoi : null;
        }

        // Trạng thái animation: ưu tiên bản cục bộ, nếu không có thì lấy bản đồng bộ mạng.
        string anim;
        if (pc.enabled && !string.IsNullOrEmpty(pc.TrangThaiAnimCucBo)) anim = pc.TrangThaiAnimCucBo;
        else anim = pc.networkAnimState.Value ?? "";
        // The mount is drawn only in Idle_ and Walk_ states.
        bool idle = anim.StartsWith("Idle_") || anim.StartsWith("Walk_");

        bool coThuCuoi = !sieuCapGiau && data != null && st.dangCuoi.Value && than.enabled && !DaKham.TatThuCuoi(st);

        // Animation khoe của bộ đồ đang mặc.
        if (boDo == null) boDo = GetComponent<OutfitVisualController>();
        bool coKhoe = !idle && boDo != null && !string.IsNullOrEmpty(anim) && anim == boDo.TenAnimKhoe();
        // Showing off skips all the normal riding layout for this frame.
        if (coThuCuoi && coKhoe && data.CoKhoe) { VeKhoe(); return; }

        if (dangKhoe) { dangKhoe = false; srThu.enabled = false; }

        bool ngang = coThuCuoi && idle;
        // The forced idle is released as soon as the player is not riding or not walking.
        if (!ngang || !anim.StartsWith("Walk_")) TraDangDi();
        if (!ngang)
        {
            if (dangVe) TatVe();
            return;
        }
        dangVe = true;

        // 0 = quay lưng về phía người xem, 1 = trái, 2 = phải, 3 = lên.
        int huong = anim.EndsWith("_Left") ? 1
                  : anim.EndsWith("_Right") ? 2
                  : anim.EndsWith("_Up") ? 3
                  : 0;
        bool nhin = huong == 1 || huong == 2;
        bool timKiemDi = anim.StartsWith("Walk_");
        ThuCuoiData.Huong h = data.LayHuong(huong);
        Sprite dung = h.dung;
        int haDung = h.nhunDung;
        int haDi = 0;
        if (timKiemDi && h.di != null && h.di.Length > 0)
        {
            tDi += Time.deltaTime * Mathf.Max(1f, data.khungDiMoiGiay);
            // tDi is never reset, so the frame index comes from the modulo. At 8 frames per second
            // with 4 frames, tDi is 4.8 after 0.6 s, which gives frame 0.
            int khung = (int)tDi % h.di.Length;
            if (h.di[khung] != null) dung = h.di[khung];
            if (h.nhun != null && khung < h.nhun.Length) haDung = haDi = h.nhun[khung];
        }
        tCanh += Time.deltaTime * Mathf.Max(1f, data.khungCanhMoiGiay);
        // Đang đi: thú cưỡi tự chạy khung đi, nhân vật giữ dáng đứng.
        if (timKiemDi) EpDungYen("Idle_" + anim.Substring(5));

        Sprite body = than.sprite;
        // The animator may leave last frame's cut sprite on the body, so it is mapped back to its
        // source. Without this, the next cut would be taken from a cut sprite.
        if (body != null && nguoc.TryGetValue(body, out Sprite goc)) body = goc;
        if (body == null)
        {
            TatVe();
            return;
        }
        float ppu = body.pixelsPerUnit;
        Rect r = body.rect;
        Vector2 pivot = body.pivot;
        // The clamp keeps at least one row in both the upper and the lower part. For a 32 px tall
        // sprite, 26 rows stay above and 6 go below.
        int hinhCu = Mathf.Clamp(Mathf.RoundToInt(r.height * TI_LE_GIU_NGUOI), 1, (int)r.height - 1);
        int hinhDuoi = (int)r.height - hinhCu;

        // For example, a height of 32 gives 1 and a height of 64 gives 2.
        float nuaLen = Mathf.Max(1f, Mathf.Round(r.height / 32f));
        float ppuThu = data.ppu > 0f ? data.ppu : 26f;
        Vector2 dichCua = new Vector2(0f, (-pivot.y + nuaLen) / ppu);
        // This is the offset from the pivot to the horizontal centre at the seam between the kept
        // upper part and the lower part.
        Vector2 dichThan = new Vector2((r.width * 0.5f - pivot.x) / ppu, (hinhDuoi - pivot.y) / ppu);
        float hoPx = nhin ? HA_NGUOI_NGANG : 0f;
        // Vị trí yên trên thú cưỡi.
        Vector2 yen = dichCua + new Vector2(h.yen.x, h.yen.y - hoPx) / ppuThu;
        Vector2 dHaDung = yen - new Vector2(0f, haDung / ppuThu);
        // This is rounded to whole body pixels because it becomes part of the cut-sprite pivot and
        // of the cache key. It includes the standing bob, so the bob is baked into the body
        // sprite.
        Vector2Int nangMua = new Vector2Int(Mathf.RoundToInt((dHaDung.x - dichThan.x) * ppu),
                                            Mathf.RoundToInt((dHaDung.y - dichThan.y) * ppu));
        // This leaves out the bob. Ordinary children use this offset, and only WingObject gets the
        // offset that includes the bob.
        Vector2 dNhunCon = yen - dichThan;

        // Thân trên của nhân vật.
        than.sprite = LayCat(body, 0, nangMua, 0);

        // Chân nhân vật khi nhìn ngang.
        if (nhin)
        {
            // The legs are shifted 3 px toward the facing side. Subtracting day from the pivot
            // moves the pixels by +day.
            Sprite doan = LayCat(body, 1, nangMua, huong == 2 ? DAY_CHAN_SANG_NGANG : -DAY_CHAN_SANG_NGANG);
            srChan.sprite = doan;
            srChan.flipX = than.flipX; srChan.color = than.color;
            srChan.sortingLayerID = than.sortingLayerID;
            srChan.sortingOrder = than.sortingOrder;
            srChan.enabled = true;
        }
        else if (huong == 3)
        {
            DatChanSau(srChan, LayCat(body, 4, nangMua, 0));                 // phần thân dưới
            DatChanSau(srChan2, LayCat(body, 2, nangMua, -CHAN_SAU_DANG));   // bàn chân trái
            DatChanSau(srChan3, LayCat(body, 3, nangMua, CHAN_SAU_DANG));    // bàn chân phải
        }
        else srChan.enabled = false;
        if (huong != 3) { srChan2.enabled = false; srChan3.enabled = false; }

        // Màu nhuộm thú cưỡi.
        int thuTuCot = than.sortingOrder;
        Color[] menu = ThuCuoiConfig.Lay().mauNhuom;
        int s = st.thuCuoiMau.Value;
        // Index 0 or an index out of range means no dye. The dye multiplies the body's own tint.
        Color mau = than.color * (menu != null && s > 0 && s < menu.Length ? menu[s] : Color.white);

        srThu.sprite = dung;
        srThu.flipX = false;
        srThu.transform.localPosition = dichCua;
        srThu.sortingLayerID = than.sortingLayerID;
        // The layer order relative to the body is aura -4, far wing -3, mount -2, body 0, near
        // wing +1. When facing 0, the mount is drawn in front of the body instead.
        srThu.sortingOrder = huong == 0 ? thuTuCot + 1 : thuTuCot - 2;
        srThu.color = mau;
        srThu.enabled = true;

        // Cánh thú cưỡi chỉ khi nhìn ngang.
        if (nhin && h.CoCanh)
        {
            // canhXa is indexed with the same frame as canhGan, so it must hold at least as many
            // frames.
            int tung = (int)tCanh % h.canhGan.Length;
            Vector3 diaCanh = dichCua - new Vector2(0f, haDi / ppuThu);
            DatCanh(srCanhXa, h.canhXa[tung], diaCanh, thuTuCot - 3, mau);
            DatCanh(srCanhGan, h.canhGan[tung], diaCanh, thuTuCot + 1, mau);
        }
        else
        {
            srCanhXa.enabled = false;
            srCanhGan.enabled = false;
        }
        // Hào raldavex: phóng to theo bề rộng thân thú cưỡi.
        if (srHaoRaldavex == null)
        {
            // The aura is looked up lazily. Its original order, scale and position are captured
            // once so that TatVe can restore them.
            Transform tHuiden = transform.Find("AuraRenderer");
            if (tHuiden != null)
            {
                srHaoRaldavex = tHuiden.GetComponent<SpriteRenderer>();
                if (srHaoRaldavex != null)
                {
                    thuTuHaoRaldavexGoc = srHaoRaldavex.sortingOrder;
                    coHaoRaldavexGoc = tHuiden.localScale;
                    viTriHaoRaldavexGoc = tHuiden.localPosition;
                }
            }
        }
        if (srHaoRaldavex != null)
        {
            srHaoRaldavex.sortingOrder = thuTuCot - 4;
            float heSao = nhin ? HAO_RALDAVEX_PHU : HAO_RALDAVEX_PHU_DOC;
            // For example, rongThan 52 at ppuThu 26 gives 2 units. 2 × 0.85 / 1.1 ≈ 1.545, which
            // stays within 1..2.4, and fy ≈ 1.245.
            float f = Mathf.Clamp(h.rongThan / ppuThu * heSao / HAO_RALDAVEX_RONG_GOC, 1f,
                nhin ? HAO_RALDAVEX_TOI_DA : HAO_RALDAVEX_TOI_DA_DOC);
            // Chiều dọc phóng ít hơn chiều ngang.
            float fy = 1f + (f - 1f) * 0.45f;
            Transform t = srHaoRaldavex.transform;
            t.localScale = new Vector3(coHaoRaldavexGoc.x * f, coHaoRaldavexGoc.y * fy, coHaoRaldavexGoc.z);
            t.localPosition = new Vector3(viTriHaoRaldavexGoc.x + h.tamThanX / ppuThu,
                viTriHaoRaldavexGoc.y, viTriHaoRaldavexGoc.z);
        }

        // Cánh nhân vật vẽ trên thú cưỡi khi nhìn lên.
        if (canhNV == null) canhNV = GetComponent<WingVisualController>();
        if (canhNV != null && canhNV.wingRenderer != null)
        {
            if (huong == 3)
            {
                canhNV.wingRenderer.sortingOrder = thuTuCot + 1;
                epCanh = true;
            }
            else TraCanhNhanVat();
        }

        NangCacVatCon(dNhunCon, dHaDung - dichThan);
    }

    /// <summary>Hình khoe: lớp riêng vẽ `data.khoe`, thân nhân vật giữ nguyên sprite.</summary>
    void VeKhoe()
    {
        if (dangVe) TatVe();
        if (!dangKhoe)
        {
            dangKhoe = true; tKhoe = 0f;
            khoeBenPhai = UnityEngine.Random.value < 0.5f; // chọn ngẫu nhiên bên trái/phải mỗi lần khoe
        }
        tKhoe += Time.deltaTime * Mathf.Max(1f, data.khoeMoiGiay);
        int k = (int)tKhoe % data.khoe.Length;
        Color[] menu = ThuCuoiConfig.Lay().mauNhuom;
        int s = st.thuCuoiMau.Value;
        srThu.sprite = data.khoe[k];
        float lui = data.khoeLech.x - KHOE_THEM_XA;
        srThu.flipX = khoeBenPhai;
        srThu.transform.localPosition = new Vector3(khoeBenPhai ? -lui : lui, DAT_KHOE + data.khoeLech.y, 0f);
        srThu.sortingLayerID = than.sortingLayerID;
        srThu.sortingOrder = than.sortingOrder - 2;
        srThu.color = than.color * (menu != null && s > 0 && s < menu.Length ? menu[s] : Color.white);
        srThu.enabled = srThu.sprite != null;
    }

    void DatChanSau(SpriteRenderer sr, Sprite s)
    {
        sr.sprite = s;
        sr.flipX = false;
        sr.color = than.color;
        sr.sortingLayerID = than.sortingLayerID;
        sr.sortingOrder = than.sortingOrder;
        sr.enabled = s != null;
    }

    // Ép animator về khung Idle_* tương ứng khi đang đi trên thú cưỡi.
    void EpDungYen(string idle)
    {
        if (anim == null) anim = GetComponent<Animator>();
        if (anim == null || anim.runtimeAnimatorController == null) return;
        if (!anim.HasState(0, Animator.StringToHash(idle))) return;
        epDung = true;
        // epDung is set before this early return so that TraDangDi still restores the walk state
        // when the animator was already idle.
        if (anim.GetCurrentAnimatorStateInfo(0).IsName(idle)) return;
        anim.Play(idle, 0, 0f);
        // Update(0) applies the idle frame at once, so the body sprite read right after this call
        // is already the standing one.
        anim.Update(0f);
    }

    /// <summary>Bỏ ép Idle_* — trả animator về Walk_* hiện tại nếu có.</summary>
    void TraDangDi()
    {
        if (!epDung) return;
        epDung = false;
        if (anim == null || pc == null || anim.runtimeAnimatorController == null) return;
        string anim2;
        if (pc.enabled && !string.IsNullOrEmpty(pc.TrangThaiAnimCucBo)) anim2 = pc.TrangThaiAnimCucBo;
        else anim2 = pc.networkAnimState.Value ?? "";
        if (anim2.StartsWith("Walk_") && anim.HasState(0, Animator.StringToHash(anim2)))
        {
            anim.Play(anim2, 0, 0f);
            anim.Update(0f);
        }
    }

    void DatCanh(SpriteRenderer sr, Sprite s, Vector3 vitri, int thuTu, Color mau)
    {
        sr.sprite = s;
        sr.transform.localPosition = vitri;
        sr.sortingLayerID = than.sortingLayerID;
        sr.sortingOrder = thuTu;
        sr.color = mau;
        sr.enabled = s != null;
    }

    void TatVe()
    {
        dangVe = false;
        TraDangDi();
        if (srThu != null) srThu.enabled = false;
        if (srChan != null) srChan.enabled = false;
        if (srChan2 != null) srChan2.enabled = false;
        if (srChan3 != null) srChan3.enabled = false;
        TraCanhNhanVat();
        if (srCanhXa != null) srCanhXa.enabled = false;
        if (srCanhGan != null) srCanhGan.enabled = false;
        if (srHaoRaldavex != null)
        {
            srHaoRaldavex.sortingOrder = thuTuHaoRaldavexGoc;
            srHaoRaldavex.transform.localScale = coHaoRaldavexGoc;
            srHaoRaldavex.transform.localPosition = viTriHaoRaldavexGoc;
        }
        // Trả lại sprite gốc của nhân vật.
        if (than != null && than.sprite != null && nguoc.TryGetValue(than.sprite, out Sprite thuong)) than.sprite = thuong;
        // A zero offset returns every moved child to its recorded base.
        NangCacVatCon(Vector2.zero, Vector2.zero);
    }

    /// <summary>Trả thứ tự vẽ cánh nhân vật về như cũ.</summary>
    void TraCanhNhanVat()
    {
        if (!epCanh) return;
        epCanh = false;
        if (canhNV != null) canhNV.ApLaiHuong();
    }

    void NangCacVatCon(Vector2 nangTinh, Vector2 nangNhun)
    {
        conTam.Clear();
        foreach (Transform con in transform) conTam.Add(con);
        foreach (Transform con in conTam)
        {
            if (con == null || con.name.StartsWith("ThuCuoi_") || KHONG_NANG.Contains(con.name)) continue;
            Vector3 nang = con.name == "WingObject" ? (Vector3)nangNhun : (Vector3)nangTinh;
            // The stored base is trusted only if the position still equals what was written last
            // time. If something else moved the child, its current position becomes the new base.
            Vector3 chuaLun = con.localPosition;
            Vector3 goc = daGhi.TryGetValue(con, out Vector3 daGhiGanNhat)
                && (chuaLun - daGhiGanNhat).sqrMagnitude < 1e-8f
                ? chuaLun - daCong[con] // vị trí chưa bị thay từ bên ngoài: bỏ phần đã cộng
                : chuaLun;
            Vector3 g = goc + nang;
            // A child that was never offset is not touched when the offset is zero. A zero offset
            // restores a moved child's base and forgets it.
            if (nang != Vector3.zero || daCong.ContainsKey(con))
            {
                con.localPosition = g;
                if (nang == Vector3.zero)
                {
                    daGhi.Remove(con);
                    daCong.Remove(con);
                }
                else
                {
                    daGhi[con] = g;
                    daCong[con] = nang;
                }
            }
        }
    }

    static Sprite LayCat(Sprite goc, int phan, Vector2Int nang, int day)
    {
        // The key packs the source sprite's instance ID, a 3-bit part number and three 8-bit
        // fields. Offsets are only kept apart within -128..127, because values outside that range
        // wrap into the same byte. For example, nang (0,-3) with day 3 gives the bytes 128, 125
        // and 131.
        long khoa = ((long)goc.GetInstanceID() << 27) ^ ((phan & 7L) << 24)
            ^ ((nang.x + 128L & 255L) << 16) ^ ((nang.y + 128L & 255L) << 8)
            ^ (day + (long)128 & 255L);
        // A destroyed cached sprite compares equal to null and is rebuilt.
        if (spriteCat.TryGetValue(khoa, out Sprite da) && da != null) return da;
        // Flushing also clears the reverse map.
        if (spriteCat.Count > TRAN_BO_NHO) DonBoNho();
        Rect r = goc.rect;
        Vector2 pivot = goc.pivot;
        int hinhCu = Mathf.Clamp(Mathf.RoundToInt(r.height * TI_LE_GIU_NGUOI), 1, (int)r.height - 1);
        Rect hinh;
        Vector2 pivotMoi;
        if (phan == 0) // thân trên
        {
            hinh = new Rect(r.x, r.y + (r.height - hinhCu), r.width, hinhCu);
            // The rectangle starts hinhDuoi rows up, so the pivot is lowered by the same amount to
            // keep the art in place.
            pivotMoi = new Vector2(pivot.x - nang.x, pivot.y - (r.height - hinhCu) - nang.y);
        }
        else if (phan == 1) // chân (nhìn ngang)
        {
            hinh = new Rect(r.x, r.y, r.width, r.height - hinhCu);
            pivotMoi = new Vector2(pivot.x - nang.x - day, pivot.y - nang.y);
        }
        else
        {
            // The upper bound leaves at least one row for the lower body. At a height of 32, the
            // feet get 3 rows and the lower body gets 3.
            int hChan = Mathf.Clamp(Mathf.RoundToInt(r.height * TI_LE_ONG_CHAN), 1, (int)r.height - hinhCu - 1);
            if (phan == 4) // thân dưới, bỏ dải bàn chân
            {
                hinh = new Rect(r.x, r.y + hChan, r.width, r.height - hinhCu - hChan);
                pivotMoi = new Vector2(pivot.x - nang.x - day, pivot.y - hChan - nang.y);
            }
            else // bàn chân trái (2) / phải (3)
            {
                // With an odd width, the right foot gets the extra column. A width of 25 splits
                // into 12 and 13.
                float nuaTrai = Mathf.Floor(r.width * 0.5f);
                float lechX = phan == 2 ? 0f : nuaTrai;
                hinh = new Rect(r.x + lechX, r.y, phan == 2 ? nuaTrai : r.width - nuaTrai, hChan);
                pivotMoi = new Vector2(pivot.x - lechX - nang.x - day, pivot.y - nang.y);
            }
        }

        // Sprite.Create takes a normalised pivot. Lowering the pivot by nang draws the pixels nang
        // higher.
        Sprite moi = Sprite.Create(goc.texture, hinh, new Vector2(pivotMoi.x / hinh.width, pivotMoi.y / hinh.height), goc.pixelsPerUnit, 0, SpriteMeshType.FullRect);
        moi.name = goc.name + (phan == 3 ? "_chanPhai" : phan == 2 ? "_chanTrai" : phan == 1 ? "_chan" : phan == 0 ? "_cuoi" : "_hong");
        spriteCat[khoa] = moi;
        nguoc[moi] = goc;
        return moi;
    }

    /// <summary>Xả toàn bộ sprite đã cắt.</summary>
    static void DonBoNho()
    {
        foreach (var cap in spriteCat) if (cap.Value != null) Destroy(cap.Value);
        spriteCat.Clear();
        nguoc.Clear();
    }
}
