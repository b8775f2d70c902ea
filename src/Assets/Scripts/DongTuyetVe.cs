using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// ĐỐNG TUYẾT VẼ TRÊN MÀN — dùng chung cho mọi loại.
///
/// Đống chỉ là ảnh trên từng máy, ai cũng thấy; bấm vào thì gửi lệnh đắp lên máy chủ.
/// </summary>
public class DongTuyetVe : MonoBehaviour
{
    class Ve
    {
        public int id, dang;
        public GameObject go;
        public SpriteRenderer sr;
        public float lucNay = -9f, di = -1f;
    }
    readonly Dictionary<int, Ve> ds = new Dictionary<int, Ve>();
    /// <summary>
    /// XinLai puts a value here that differs from the current scene name, so the next half-second
    /// check counts as a map change and asks for the list again.
    /// </summary>
    string mapDang = "";

    static DongTuyetVe inst;
    public static void DamBao()
    {
        // In batch mode inst stays null, so every Nhan call in this class returns without drawing.
        if (inst != null || Application.isBatchMode) return;
        var g = new GameObject("[DongTuyetVe]");
        DontDestroyOnLoad(g);
        inst = g.AddComponent<DongTuyetVe>();
    }

    /// <summary>Buộc lần kiểm tra map kế tiếp phải xin lại danh sách đống.</summary>
    public static void XinLai() { if (inst != null) inst.mapDang = "\0"; }

    /// <summary>Sự kiện tắt (hoặc đổi map) — dọn hết, không để đống tuyết treo suốt đời.</summary>
    public static void XoaHet()
    {
        if (inst == null) return;
        foreach (var v in inst.ds.Values) if (v.go != null) Destroy(v.go);
        inst.ds.Clear();
    }

    static Sprite[] anh;
    static Sprite Anh(int dang)
    {
        if (anh == null)
            anh = new[] { Resources.Load<Sprite>("GiangSinh/tuyet_1"),
                          Resources.Load<Sprite>("GiangSinh/tuyet_2"),
                          Resources.Load<Sprite>("GiangSinh/tuyet_3"),
                          Resources.Load<Sprite>("GiangSinh/nguoi_tuyet") };
        // Forms outside 0..3 are clamped. A missing sprite falls back to the first one that
        // loaded, and to null if none did.
        var s = anh[Mathf.Clamp(dang, 0, 3)];
        return s != null ? s : Array.Find(anh, a => a != null);
    }

    static string MapToi() => PlayerStats.Instance != null ? PlayerStats.Instance.gameObject.scene.name : "";

    /// <summary>Máy chủ gửi trọn danh sách (ghi đè mọi đống), đuổi đống đã tan. Chữ ký (map, id[], dang[], x[], y[]).</summary>
    public static void NhanDanhSach(string map, int[] id, int[] dang, float[] x, float[] y)
    {
        DamBao();
        if (inst == null || map != MapToi()) return;
        var con = new HashSet<int>(id ?? Array.Empty<int>());
        var bo = new List<int>();
        // Keys are collected first because removing from the dictionary while enumerating it
        // throws.
        foreach (var kv in inst.ds) if (!con.Contains(kv.Key)) bo.Add(kv.Key);
        foreach (var k in bo)
        {
            if (inst.ds[k].go != null) Destroy(inst.ds[k].go);
            inst.ds.Remove(k);
        }
        if (id == null) return;
        // dang, x and y must be at least as long as id, or indexing throws.
        for (int i = 0; i < id.Length; i++)
            inst.DatDong(id[i], dang[i], new Vector2(x[i], y[i]), false);
    }

    /// <summary>Có đống mới. Chữ ký (map, id, dang, x, y).</summary>
    public static void NhanMoi(string map, int id, int dang, float x, float y)
    {
        DamBao();
        if (inst == null || map != MapToi()) return;
        inst.DatDong(id, dang, new Vector2(x, y), true);
    }

    /// <summary>Đống tan → từ từ lún xuống rồi biến mất.</summary>
    public static void NhanDi(int id)
    {
        // di >= 0 means the pile is already sinking. A repeated message would otherwise restart
        // its timer.
        if (inst == null || !inst.ds.TryGetValue(id, out var v) || v.di >= 0f) return;
        v.di = Time.time;
        // Tắt vùng bấm ngay, không đợi lún xong.
        var col = v.go != null ? v.go.GetComponent<Collider2D>() : null;
        if (col != null) col.enabled = false;
    }

    /// <summary>Đắp xong 1 cục — BỤI TUYẾT tung ngay tại đống cho biết là có đắp thật (chỉ cho người ở gần nghe).</summary>
    public static void NhanDap(int id)
    {
        if (inst == null || !inst.ds.TryGetValue(id, out var v) || v.go == null) return;
        var c = v.go.transform.position + new Vector3(0f, 0.35f, 0f);
        int lp = v.sr.sortingLayerID, so = v.sr.sortingOrder + 2;
        for (int i = 0; i < 10; i++)
        {
            // Angles between 0.3 and 2.8 rad all have a positive sine, so the dust fans upward.
            float g = UnityEngine.Random.Range(0.3f, 2.8f);
            HatTheGioi.Phun(GiangSinhClient.Tron(), c,
                new Vector2(Mathf.Cos(g), Mathf.Sin(g)) * UnityEngine.Random.Range(0.8f, 1.6f),
                3f, 0.6f, 0.25f, 0.45f, Color.white, 0.9f, lp, so);
        }
        if (PlayerStats.Instance != null && Vector2.Distance(PlayerStats.Instance.transform.position, v.go.transform.position) < 12f)
            GameAudioManager.Play("ui_click", 1f, 1f);
    }

    void DatDong(int id, int dang, Vector2 p, bool moi)
    {
        var me = PlayerStats.Instance;
        if (me == null) return;
        // A known id only changes its form. The position sent again is ignored. If its GameObject
        // was destroyed, the pile is built again.
        if (ds.TryGetValue(id, out var v) && v.go != null)
        {
            if (v.dang != dang)
            {
                v.dang = dang;
                v.sr.sprite = Anh(dang);
                v.lucNay = Time.time;
                CapNhatVaCham(v);
                if (dang == 3) NhanSao(v);
            }
            return;
        }
        var go = new GameObject("DongTuyet_" + id);
        // Moving the object into the player's scene lets it unload with that scene, not live on
        // with the DontDestroyOnLoad host.
        SceneManager.MoveGameObjectToScene(go, me.gameObject.scene);
        go.transform.position = new Vector3(p.x, p.y, 0f);
        // The sprite sits on a child, so the squash and sink scaling in Update never resizes the
        // collider on the root.
        var tho = new GameObject("Than"); tho.transform.SetParent(go.transform, false);
        var sr = tho.AddComponent<SpriteRenderer>();
        sr.sprite = Anh(dang);
        var col = go.AddComponent<BoxCollider2D>();
        col.isTrigger = true; // Trigger: chỉ để bấm, không chặn đường.
        go.AddComponent<DongTuyetCham>().id = id;
        // A snow pile from a full list gets lucNay = -9, so its age is already past 0.4 s and it
        // does not pulse. Only newly announced piles pop.
        v = new Ve { id = id, dang = dang, go = go, sr = sr, lucNay = moi ? Time.time : -9f };
        CapNhatVaCham(v);
        ds[id] = v;
    }

    static void CapNhatVaCham(Ve v)
    {
        var col = v.go.GetComponent<BoxCollider2D>();
        var s = v.sr.sprite != null ? (Vector2)v.sr.sprite.bounds.size : Vector2.one;
        // Vùng này chỉ để con trỏ chuột bắt được.
        col.size = new Vector2(Mathf.Max(1.1f, s.x), Mathf.Max(1f, s.y));
        // The offset lifts the box so its lower edge sits at the pile's origin. A 0.8 x 0.6 sprite
        // gives size 1.1 x 1 and offset y 0.5.
        col.offset = new Vector2(0f, Mathf.Max(1f, s.y) * 0.5f);
    }

    static void NhanSao(Ve v)
    {
        var c = v.go.transform.position + new Vector3(0f, 1f, 0f);
        for (int i = 0; i < 14; i++)
        {
            float g = i / 14f * Mathf.PI * 2f;
            HatTheGioi.Phun(GiangSinhClient.Tron(), c, new Vector2(Mathf.Cos(g), Mathf.Sin(g)) * 1.4f,
                0f, 0.8f, 0.3f, 0.1f, new Color32(255, 240, 150, 255), 1f, v.sr.sortingLayerID, v.sr.sortingOrder + 3);
        }
    }

    void Update()
    {
        // Unscaled time keeps the map check running even when timeScale is 0.
        if (Time.unscaledTime >= hen)
        {
            hen = Time.unscaledTime + 0.5f;
            var toi = PlayerStats.Instance;
            string mapMoi = toi != null ? toi.gameObject.scene.name : "";
            if (mapMoi != mapDang)
            {
                XoaHet();
                XeTuanLocVe.XoaHet();
                mapDang = mapMoi;
                if (toi != null && GiangSinhClient.DangChay) toi.CmdGsXinDong();
            }
        }
        if (ds.Count == 0) return;
        var me = PlayerStats.Instance != null ? PlayerStats.Instance.GetComponent<SpriteRenderer>() : null;
        var bo = new List<int>();
        foreach (var v in ds.Values)
        {
            if (v.go == null) { bo.Add(v.id); continue; }

            // Đắp xong một cục thì đống phồng lên rồi dẹt lại cho cú đắp đập vào mắt.
            float tuoiNay = Time.time - v.lucNay;
            // Half a sine over 0.4 s. At 0.2 s phong is 1, so the scale is 0.92 wide and 1.15
            // tall.
            float phong = tuoiNay < 0.40f ? Mathf.Sin(tuoiNay / 0.40f * Mathf.PI) : 0f;
            v.sr.transform.localScale = new Vector3(1f - phong * 0.08f, 1f + phong * 0.15f, 1f);

            float a = 1f;
            if (v.di >= 0f)
            {
                // The sink takes 1.2 s. At 0.6 s alpha and height are both 0.5, and this replaces
                // the pulse scale.
                a = 1f - Mathf.Clamp01((Time.time - v.di) / 1.20f);
                v.sr.transform.localScale = new Vector3(1f, a, 1f); // Lún dần xuống.
            }
            v.sr.color = new Color(1f, 1f, 1f, a);

            // Xếp đống tuyết TRƯỚC hay SAU nhân vật theo độ cao.
            if (me != null)
            {
                v.sr.sortingLayerID = me.sortingLayerID;
                // A player lower on screen than the pile is in front of it, so the pile draws one
                // order behind.
                v.sr.sortingOrder = me.transform.position.y < v.go.transform.position.y
                    ? me.sortingOrder - 1 : me.sortingOrder + 1;
            }
            if (a <= 0f) { Destroy(v.go); bo.Add(v.id); }
        }
        foreach (var k in bo) ds.Remove(k);
    }

    float hen;

    void OnDestroy() { if (inst == this) inst = null; }
}

/// <summary>Bấm vào đống tuyết để đắp.</summary>
public class DongTuyetCham : MonoBehaviour
{
    public int id;

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        var me = PlayerStats.Instance;
        if (me == null || !GiangSinhClient.DangChay) return;
        if (Vector2.Distance(me.transform.position, transform.position) > GiangSinhConfig.Lay().banKinhCham)
        {
            GameNotice.Show(L.T("Lại gần đống tuyết hơn nhé!"), GameNotice.Kind.Warn);
            return;
        }
        if (!me.gsCamTuyet.Value)
        {
            GameNotice.Show(L.T("Bạn chưa cầm tuyết — tới Ông Già Noel lấy 1 cục rồi quay lại đắp nhé!"), GameNotice.Kind.Info);
            return;
        }
        me.CmdGsDap(id);
    }
}

/// <summary>
/// Xe tuần lộc bay ngang map + rải quà — mỗi máy tự tính đường bay và tự vẽ.
/// Bấm vào hộp quà thì gửi lệnh nhặt lên máy chủ.
/// </summary>
public class XeTuanLocVe : MonoBehaviour
{
    const float CAO = 2.6f;
    static XeTuanLocVe inst;
    GameObject xe;
    SpriteRenderer srXe;
    Vector2 a, b;
    float t0, giay;
    readonly Dictionary<int, Qua> qua = new Dictionary<int, Qua>();

    class Qua
    {
        public int id;
        public Vector2 p;
        public float roi;
        public GameObject go;
        public SpriteRenderer sr;
        public float di = -1f;
    }

    static XeTuanLocVe Lay()
    {
        if (inst != null) return inst;
        var g = new GameObject("[XeTuanLocVe]");
        DontDestroyOnLoad(g);
        inst = g.AddComponent<XeTuanLocVe>();
        return inst;
    }

    /// <summary>Dọn sạch xe và quà, lần sau bay lại thì dựng mới.</summary>
    public static void XoaHet()
    {
        if (inst == null) return;
        if (inst.xe != null) Destroy(inst.xe);
        inst.xe = null;
        foreach (var q in inst.qua.Values) if (q.go != null) Destroy(q.go);
        inst.qua.Clear();
    }

    static Sprite[] khungXe;
    static Sprite spHop;
    static void NapAnh()
    {
        if (khungXe != null) return;
        var tex = Resources.Load<Texture2D>("GiangSinh/xe_bay_dong");
        var ds = new List<Sprite>();
        if (tex != null && tex.width >= 16)
        {
            tex.filterMode = FilterMode.Point;
            // The sheet is read as 16 equal frames side by side. Integer division drops leftover
            // pixels on the right.
            int rong = tex.width / 16;
            for (int i = 0; i < 16; i++)
                ds.Add(Sprite.Create(tex, new Rect(i * rong, 0, rong, tex.height),
                    new Vector2(0.5f, 0.5f), 32f));
        }
        else
        {
            var t = Resources.Load<Sprite>("GiangSinh/xe_bay");
            if (t != null) ds.Add(t);
        }
        khungXe = ds.ToArray();
        spHop = ItemData.FindItem("Hop_Qua")?.icon;
    }

    /// <summary>Thông báo xe bắt đầu bay VÀ lịch rải quà.</summary>
    public static void NhanXe(string map, int idXe,
        Vector2 diemA, Vector2 diemB, float giayBay, float daBay,
        int[] id, float[] x, float[] y, float[] roi)
    {
        if (Application.isBatchMode) return;
        var me = PlayerStats.Instance;
        if (me == null || me.gameObject.scene.name != map) return;
        var mv = Lay();
        // A new flight clears the previous sleigh and its gifts.
        XoaHet();
        NapAnh();
        mv.a = diemA; mv.b = diemB; mv.giay = giayBay;
        // t0 is moved back by the time already flown, so a player who joins late sees the sleigh
        // and the gift schedule at the same point as everyone else.
        mv.t0 = Time.time - daBay;

        // When joining more than 1 s after the flight ended, no sleigh is built, but the gifts
        // still are.
        if (daBay < giayBay + 1f && khungXe.Length > 0)
        {
            mv.xe = new GameObject("XeTuanLoc");
            SceneManager.MoveGameObjectToScene(mv.xe, me.gameObject.scene);
            mv.srXe = mv.xe.AddComponent<SpriteRenderer>();
            mv.srXe.sprite = khungXe[0];
            mv.srXe.flipX = diemB.x < diemA.x;
            if (daBay < 1f) GameAudioManager.Play("sparkle", 1f, 1f);
        }
        for (int i = 0; i < id.Length; i++)
        {
            var go = new GameObject("QuaNoel_" + id[i]);
            SceneManager.MoveGameObjectToScene(go, me.gameObject.scene);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spHop;
            // Thu hộp về bề ngang 0.55 đơn vị.
            go.transform.localScale = Vector3.one * (spHop != null ? 0.55f / Mathf.Max(0.01f, spHop.bounds.size.x) : 1f);
            // Vùng bấm rộng hơn hộp cho dễ nhặt.
            var col = go.AddComponent<BoxCollider2D>();
            col.isTrigger = true;
            // Collider size is in local units and gets multiplied by the scale, so 0.90 / scale
            // keeps the click area at least 0.9 world units wide. With a sprite 1.1 wide and scale
            // 0.5, the size is max(1.76, 1.8) = 1.8 local, which is 0.9 in the world.
            col.size = Vector2.one * (spHop != null ? Mathf.Max(spHop.bounds.size.x * 1.6f, 0.90f / go.transform.localScale.x) : 1f);
            go.AddComponent<QuaNoelCham>().id = id[i];
            go.SetActive(false); // Ẩn tới lúc rơi khỏi xe.
            mv.qua[id[i]] = new Qua { id = id[i], p = new Vector2(x[i], y[i]), roi = roi[i], go = go, sr = sr };
        }
    }

    /// <summary>Quà này đã có người nhặt — mờ dần rồi biến mất ngay tại chỗ.</summary>
    public static void NhanQuaDi(int id)
    {
        if (inst == null || !inst.qua.TryGetValue(id, out var q) || q.di >= 0f) return;
        q.di = Time.time;
        var col = q.go != null ? q.go.GetComponent<Collider2D>() : null;
        if (col != null) col.enabled = false;
    }

    void Update()
    {
        if (xe == null && qua.Count == 0) return;
        float tht = Time.time - t0;
        var me = PlayerStats.Instance != null ? PlayerStats.Instance.GetComponent<SpriteRenderer>() : null;
        int lp = me != null ? me.sortingLayerID : 0;
        int so = me != null ? me.sortingOrder + 40 : 100;

        if (xe != null)
        {
            // The 0.1 floor avoids dividing by zero. LerpUnclamped carries the sleigh 15% past
            // point b before it is removed.
            float xt = tht / Mathf.Max(0.1f, giay);
            if (xt > 1.15f) { Destroy(xe); xe = null; }
            else
            {
                var p = Vector2.LerpUnclamped(a, b, xt) + new Vector2(0f, CAO + Mathf.Sin(tht * 3f) * 0.12f);
                xe.transform.position = p;
                // Frames advance at 12 per second. The sleigh only exists when khungXe is not
                // empty.
                srXe.sprite = khungXe[(int)(tht * 12f) % khungXe.Length];
                srXe.sortingLayerID = lp; srXe.sortingOrder = so;
                // Vệt đuôi ánh kim phía sau xe.
                if (UnityEngine.Random.value < 0.5f)
                    HatTheGioi.Phun(GiangSinhClient.Tron(), p + new Vector2(UnityEngine.Random.Range(-0.6f, 0.6f), -0.2f),
                        new Vector2(0f, -0.3f), 0f, 0.8f, 0.15f, 0.05f,
                        new Color32(255, 245, 180, 255), 0.9f, lp, so - 1);
            }
        }

        var bo = new List<int>();
        foreach (var q in qua.Values)
        {
            if (q.go == null) { bo.Add(q.id); continue; }
            // A gift shows 0.7 s before its drop time, falls for 0.7 s and lands exactly at roi.
            // The small bounce covers the next 0.3 s.
            float dang = tht - (q.roi - 0.7f);
            if (dang < 0f) continue; // Xe vẫn đang trên trời — đừng hiện trước.
            if (!q.go.activeSelf) q.go.SetActive(true);

            // Bay ra khỏi xe rồi RƠI, có nẩy nhẹ khi chạm đất.
            float tt = Mathf.Clamp01(dang / 0.7f);
            float doi = dang > 0.7f && dang < 1f ? Mathf.Sin((dang - 0.7f) / 0.3f * Mathf.PI) * 0.15f : 0f;
            // Height follows CAO * (1 - tt²), so the gift leaves at sleigh height and speeds up as
            // it falls. At tt = 0.5 it is 1.95 above its ground point.
            q.go.transform.position = new Vector3(q.p.x, q.p.y + CAO * (1f - tt * tt) + doi, 0f);
            float mo = 1f;
            if (q.di >= 0f)
            {
                // The gift fades over 0.35 s and rises 0.5 units as it goes.
                mo = 1f - Mathf.Clamp01((Time.time - q.di) / 0.35f);
                q.go.transform.position += new Vector3(0f, (1f - mo) * 0.5f, 0f);
            }
            q.sr.color = new Color(1f, 1f, 1f, mo);
            if (me != null)
            {
                q.sr.sortingLayerID = lp;
                // While falling, the gift draws over the player. After landing it is sorted by
                // height like the snow piles.
                q.sr.sortingOrder = tt < 1f ? so - 2
                    : (me.transform.position.y < q.p.y ? me.sortingOrder - 1 : me.sortingOrder + 1);
            }
            if (mo <= 0f) { Destroy(q.go); bo.Add(q.id); }
        }
        foreach (var k in bo) qua.Remove(k);
    }

    void OnDestroy() { if (inst == this) inst = null; }
}

public class QuaNoelCham : MonoBehaviour
{
    public int id;

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        var me = PlayerStats.Instance;
        if (me == null) return;
        // The extra 0.4 gives some slack beyond the configured pickup radius.
        if (Vector2.Distance(me.transform.position, transform.position) > GiangSinhConfig.Lay().banKinhNhat + 0.4f)
        {
            GameNotice.Show(L.T("Lại gần hộp quà hơn nhé!"), GameNotice.Kind.Warn);
            return;
        }
        me.CmdGsNhatQua(id);
    }
}
