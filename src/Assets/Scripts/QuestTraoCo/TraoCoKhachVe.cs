using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Người chơi thường: dựng khách AI xuất hiện trên map người chơi đang đứng.
/// Mỗi map chỉ hiện khách của map đó.
/// </summary>
public class TraoCoKhachVe : MonoBehaviour
{
    static TraoCoKhachVe inst;

    public static void DamBao()
    {
        // In batch mode, for example on a server, no guest visuals are built.
        if (inst != null || Application.isBatchMode)
            return;
        GameObject go = new GameObject("[TraoCoKhachVe]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<TraoCoKhachVe>();
    }

    const float CAO_NGUOI = 1.0769231f;
    class Ve
    {
        public int id, kieu;
        public GameObject go;
        public Transform than;                 // giữ toàn bộ mảnh, chỉ nhún đúng mảnh trên
        public SpriteRenderer duoi, tren, can, co;
        public NPCChatBubble bong;
        public float sinh, pha, di = -1f;
        public int cach;                       // 1=Đi ra xin cờ
        public float donVi;                    // đơn vị Unity cho 1 pixel ảnh
        public float trenY0;                   // vị trí gốc của mảnh trên
    }
    readonly Dictionary<int, Ve> ds = new Dictionary<int, Ve>();

    void CatHaiNua(Ve v, Sprite a)
    {
        Rect r = a.rect;
        int cao = Mathf.RoundToInt(r.height);
        float ppu = a.pixelsPerUnit;
        Vector2 piv = a.pivot;
        // A tightly packed atlas sprite or one shorter than 8 pixels stays whole. In that case
        // tren stays null and trenY0 stays 0, so Update never bobs it.
        if (cao < 8 || (a.packed && a.packingMode == SpritePackingMode.Tight))
        {   // ảnh nhỏ/đóng gói atlas: giữ nguyên, không tách
            v.duoi = TaoSr(v.than, "Duoi", a, Vector2.zero);
            return;
        }
        int day = Mathf.RoundToInt(cao * 0.42f);
        // phần dưới đứng yên, phần trên chồng lên mép 1 pixel
        Sprite sDuoi = Sprite.Create(a.texture, new Rect(r.x, r.y, r.width, day), Vector2.zero, ppu, 0, SpriteMeshType.FullRect);
        // The top slice starts one row below the cut, so the two halves overlap by 1 pixel and no
        // gap shows while the top bobs. For example, with cao = 40, day = 17: the bottom covers
        // rows 0–16 and the top covers rows 16–39.
        Sprite sTren = Sprite.Create(a.texture, new Rect(r.x, r.y + day - 1, r.width, cao - day + 1), Vector2.zero, ppu, 0, SpriteMeshType.FullRect);
        // The new slices have their pivot at zero. Shifting them by -pivot/ppu puts them where the
        // original sprite's pivot would have placed them.
        v.duoi = TaoSr(v.than, "Duoi", sDuoi, new Vector2(-piv.x / ppu, -piv.y / ppu));
        v.tren = TaoSr(v.than, "Tren", sTren, new Vector2(-piv.x / ppu, (day - 1 - piv.y) / ppu));
        v.trenY0 = (day - 1 - piv.y) / ppu;
    }

    static SpriteRenderer TaoSr(Transform cha, string ten, Sprite s, Vector2 viTri)
    {
        GameObject g = new GameObject(ten);
        g.transform.SetParent(cha, false);
        g.transform.localPosition = viTri;
        SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        return sr;
    }

    static Sprite[] anh;           // ảnh khách
    static Sprite[] khungCo;       // các khung cờ đang vẫy
    static Sprite[] Anh()
    {
        if (anh == null)
        {
            anh = new Sprite[TraoCoConfig.TEN_KHACH.Length];
            for (int i = 0; i < anh.Length; i++)
                anh[i] = Resources.Load<Sprite>("TraoCo/khach_" + (i + 1));
        }
        return anh;
    }

    void Tao(int id, int kieu, Vector2 p, bool hienNgay)
    {
        PlayerStats stats = PlayerStats.Instance;
        if (stats == null)
            return;
        Sprite s = Anh()[Mathf.Clamp(kieu, 0, Anh().Length - 1)];
        if (s == null)
        {   // máy cũ chưa reimport khách mới: lấy đỡ khách nào có sẵn
            s = Array.Find(Anh(), x => x != null);
            if (s == null)
            {
                Debug.LogWarning("[Trao Cờ] Thiếu ảnh khách Resources/TraoCo/khach_*.png");
                return;
            }
        }
        TraoCoConfig cfg = TraoCoConfig.Lay();

        GameObject go = new GameObject("KhachTraoCo_" + id);
        // The guest lives in the player's scene, not in this DontDestroyOnLoad object's scene, so
        // unloading the map also removes it.
        SceneManager.MoveGameObjectToScene(go, stats.gameObject.scene);
        go.transform.position = new Vector3(p.x, p.y, 0f);

        // Tách nửa: phần dưới đứng yên, phần trên nhún
        Transform than = new GameObject("Than").transform;
        than.SetParent(go.transform, false);
        // This scales the sprite so its height is coKhach * CAO_NGUOI units. The 0.05 floor stops
        // a near-zero sprite height from producing a huge scale.
        float scale = cfg.coKhach * CAO_NGUOI / Mathf.Max(0.05f, s.bounds.size.y);
        than.localScale = Vector3.one * scale;
        // With hienNgay, sinh is set 10 s in the past, so the 0.6 s fade-in is already complete on
        // the first frame.
        Ve ve = new Ve { id = id, kieu = kieu, go = go, than = than, sinh = hienNgay ? Time.time - 10 : Time.time, pha = UnityEngine.Random.value * 6f };
        ve.donVi = scale / s.pixelsPerUnit;
        CatHaiNua(ve, s);

        float cheo = s.bounds.size.y * scale;
        if (khungCo == null)
            khungCo = CoVe.Khung(18, 8, 26f);
        ve.can = TaoSr(go.transform, "Can", CoVe.CanTay(26, 26f), new Vector2(cheo * 0.26f, cheo * 0.30f));
        ve.co = TaoSr(go.transform, "Co", khungCo[0], new Vector2(cheo * 0.26f + 1f / 26f, cheo * 0.30f + 24f / 26f));
        ve.can.enabled = ve.co.enabled = false;

        BoxCollider2D col = go.AddComponent<BoxCollider2D>();
        col.isTrigger = true;
        // The minimum size keeps small guests easy to tap. The offset lifts the box so it starts
        // at the feet rather than centring on them.
        col.size = new Vector2(Mathf.Max(0.8f, s.bounds.size.x * scale * 1.5f), Mathf.Max(0.9f, cheo * 1.3f));
        col.offset = new Vector2(0f, cheo * 0.5f);
        KhachTraoCoCham cham = go.AddComponent<KhachTraoCoCham>();
        cham.id = id;

        ve.bong = NPCChatBubble.GanVao(go, new string[0], new string[0], new Vector2(0f, cheo + 0.55f));

        ds[id] = ve;
        DatMau(ve, hienNgay ? 1f : 0f);
    }

    static void DatMau(Ve v, float a)
    {
        Color c = new Color(1f, 1f, 1f, a);
        if (v.duoi != null) v.duoi.color = c;
        if (v.tren != null) v.tren.color = c;
        if (v.can != null) v.can.color = c;
        if (v.co != null) v.co.color = c;
    }

    // 0,5 giây một lần: khách của map nào chỉ render ở map đó
    float hen;
    string mapDang = "";
    public static void XinLai()
    {   // vừa đăng nhập/nhận cờ về: bắt xin danh sách lại ngay (mapDang ở Update)
        if (inst != null)
            inst.mapDang = "\0";
    }

    public static void XoaHet()
    {
        if (inst == null)
            return;
        foreach (Ve v in inst.ds.Values)
            if (v.go != null)
                Destroy(v.go);
        inst.ds.Clear();
    }

    static string MapCuaToi()
    {
        return PlayerStats.Instance != null ? PlayerStats.Instance.gameObject.scene.name : "";
    }

    // ================== Gói máy chủ gửi về ==================
    public static void NhanDanhSach(string map, int[] id, int[] kieu, float[] x, float[] y)
    {
        DamBao();
        if (inst == null || map != MapCuaToi())
            return;
        HashSet<int> moi = new HashSet<int>(id ?? Array.Empty<int>());
        List<int> bo = new List<int>();
        // Keys to drop are collected first because the dictionary cannot change while it is being
        // enumerated.
        foreach (int k in inst.ds.Keys)
            if (!moi.Contains(k))
                bo.Add(k);
        foreach (int k in bo)
        {
            if (inst.ds[k].go != null)
                Destroy(inst.ds[k].go);
            inst.ds.Remove(k);
        }
        if (id != null)
            for (int i = 0; i < id.Length; i++)
                if (!inst.ds.ContainsKey(id[i]))
                    inst.Tao(id[i], i < kieu.Length ? kieu[i] : 0, new Vector2(x[i], y[i]), true);
    }

    public static void NhanKhachMoi(string map, int id, int kieu, float x, float y)
    {
        DamBao();
        if (inst == null || map != MapCuaToi() || inst.ds.ContainsKey(id))
            return;
        inst.Tao(id, kieu, new Vector2(x, y), false);   // xuất hiện dần dần
    }

    // Khách đã trao: tắt va chạm, cầm cờ nói cảm ơn (Đi ra) rồi mờ dần
    public static void NhanKhachDi(int id, int cach, string tenNguoi, bool laMinh)
    {
        // A non-negative di means the guest is already leaving, so repeat calls are ignored.
        if (inst == null || !inst.ds.TryGetValue(id, out Ve v) || v.di >= 0f)
            return;
        v.di = Time.time;
        v.cach = cach;
        if (v.go != null && v.go.GetComponent<Collider2D>() != null)
            v.go.GetComponent<Collider2D>().enabled = false;
        if (cach == 1)
        {   // Đi ra xin cờ thì cầm cờ trên tay
            if (v.can != null) v.can.enabled = true;
            if (v.co != null) v.co.enabled = true;
            string[] dsCam = TraoCoConfig.CAM_ON[Mathf.Clamp(v.kieu, 0, TraoCoConfig.CAM_ON.Length - 1)];
            string loi = laMinh
                ? L.T(dsCam[UnityEngine.Random.Range(0, dsCam.Length)])
                : L.F("Cảm ơn {0} nhé!", string.IsNullOrEmpty(tenNguoi) ? L.T("bạn") : tenNguoi);
            if (v.bong != null) v.bong.Noi(loi);
        }
    }

    void Update()
    {
        if (Time.unscaledTime >= hen)
        {
            hen = Time.unscaledTime + 0.5f;
            PlayerStats ps = PlayerStats.Instance;
            string m = ps != null ? ps.gameObject.scene.name : "";
            if (m != mapDang)
            {
                XoaHet();
                mapDang = m;
                if (ps != null && TraoCoClient.DangChay)
                    ps.CmdTcXinKhach();
            }
        }
        // The map check above runs even when there are no guests, so changing maps still triggers
        // a new request.
        if (ds.Count == 0)
            return;

        PlayerStats me = PlayerStats.Instance;
        SpriteRenderer nguoiToi = me != null ? me.GetComponent<SpriteRenderer>() : null;
        // Removals are deferred until the loop ends, for the same enumeration reason as above.
        List<int> boQua = new List<int>();
        float bay = Time.time;
        foreach (Ve v in ds.Values)
        {
            if (v.go == null)
            {
                boQua.Add(v.id);
                continue;
            }
            // Mảnh trên nhô lên 1 pixel trong 1 giây của mỗi chu kỳ 2,2 giây
            if (v.tren != null)
            {
                bool xoay = Mathf.Repeat(bay + v.pha, 2.2f) < 1f;
                v.tren.transform.localPosition = new Vector3(v.tren.transform.localPosition.x,
                    v.trenY0 + (xoay ? 1f / v.tren.sprite.pixelsPerUnit : 0f), 0f);
            }
            // Xuất hiện rõ dần 0,6 giây, khi đi thì mờ dần
            float alpha = Mathf.Clamp01((bay - v.sinh) / 0.6f);
            if (v.di >= 0f)
            {
                float tDi = bay - v.di;
                float choXin = v.cach == 1 ? 2.6f : 0f;     // đợi nói cảm ơn rồi mới mờ đi
                // With cach 1, the fade starts 2.6 s after leaving and reaches zero at 3.6 s.
                // Otherwise it fades over the first second.
                alpha = Mathf.Min(alpha, 1f - Mathf.Clamp01((tDi - choXin) / 1f));
                if (v.cach == 1 && v.co != null)
                    v.co.sprite = khungCo[((int)((bay + v.pha) * 10f)) % khungCo.Length];  // cờ vẫy
                // Removal waits 0.05 s past full transparency.
                if (tDi > choXin + 1.05f)
                {
                    Destroy(v.go);
                    boQua.Add(v.id);
                    continue;
                }
            }
            DatMau(v, alpha);
            // Khách đứng cao hơn người chơi thì vẽ sau người chơi, thấp hơn thì vẽ trước
            if (nguoiToi != null)
            {
                // A guest above the player sorts 2 behind the player; a guest below sorts 2 in
                // front.
                int ch = nguoiToi.transform.position.y < v.go.transform.position.y ? -2 : 2;
                foreach (SpriteRenderer r in new[] { v.duoi, v.tren, v.can, v.co })
                {
                    if (r == null)
                        continue;
                    r.sortingLayerID = nguoiToi.sortingLayerID;
                    r.sortingOrder = nguoiToi.sortingOrder + ch + (r == v.can || r == v.co ? 1 : 0);  // cờ/cán vẽ trên thân
                }
            }
        }
        foreach (int id in boQua)
            ds.Remove(id);
    }

    void OnDestroy()
    {
        // Only the live instance clears the static, so a stray second copy being destroyed cannot
        // drop it.
        if (inst == this)
            inst = null;
    }
}

/// <summary>Vị khách: chạm vào để nhận cờ (phải đang cầm cờ).</summary>
public class KhachTraoCoCham : MonoBehaviour
{
    public int id;

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI())
            return;
        PlayerStats ps = PlayerStats.Instance;
        if (ps == null)
            return;
        // The distance and flag checks here only give the player early feedback before the request
        // is sent.
        if (Vector2.Distance(ps.transform.position, transform.position) > TraoCoConfig.Lay().banKinhCham)
        {
            GameNotice.Show(L.T("Lại gần vị khách hơn chút nữa nhé!"), GameNotice.Kind.Warn);
            return;
        }
        if (!TraoCoClient.CamCo)
        {
            GameNotice.Show(L.T("Bạn chưa cầm cờ — tới Cô Phát Cờ nhận cờ trước nhé!"), GameNotice.Kind.Warn);
            return;
        }
        ps.CmdTcTrao(id);
    }
}
