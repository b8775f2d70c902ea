/*
 * Client-side visuals and HUD for a server-driven creature feature. ThoAnh lazily loads and slices
 * the shared sprites. ThoNgocVe is a persistent singleton that mirrors the server's list of
 * creatures on the local player's current scene: it takes full snapshots, single spawns and
 * departures, and polls for scene changes so it can clear the list and ask for a new one.
 * ThoDatVisual sits on each player, reads that player's synced ttTho value every LateUpdate and
 * keeps a follower that walks along the player's recent path. The two click components route taps
 * to TrungThuUI, and ThoNgocHud polls the local player's state to drive a top-of-screen box.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FishNet.Broadcast;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using Mathf = UnityEngine.Mathf;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;
using Application = UnityEngine.Application;

/// <summary>
/// Ảnh dùng chung cho Thỏ Ngọc.
///
/// • <see cref="ThoNgocVe"/>       thỏ xuất hiện trên map, chạm vào để nhận
/// • <see cref="ThoDatVisual"/>    thỏ đã nhận đi theo sau người chơi
/// • <see cref="ThoNgocHud"/>      hộp trạng thái ở mép trên: Thỏ + nút Cho ăn
///
/// Client chỉ hiển thị trạng thái máy chủ gửi về và gửi yêu cầu.
/// </summary>
public static class ThoAnh
{
    /// <summary>
    /// Pixels per world unit used when slicing frames, so a 100-pixel-tall frame is 2 units tall.
    /// </summary>
    public const float PPU = 50f;

    static Sprite ngoi, doi;
    static Sprite[] nhay;
    static bool daNap;

    /// <summary>File tho_nhay.png là một DẢI KHUNG ngang — tách theo chiều cao.</summary>
    static void Nap()
    {
        if (daNap)
        {
            return;
        }
        // Set before any load, so missing resources are not retried on each access and the fields
        // simply stay null or empty.
        daNap = true;
        ngoi = Resources.Load<Sprite>("TrungThu/tho_ngoi");
        doi = Resources.Load<Sprite>("TrungThu/tho_doi");
        Texture2D dai = Resources.Load<Texture2D>("TrungThu/tho_nhay");
        List<Sprite> ds = new List<Sprite>();
        if (dai != null && dai.height > 0)
        {
            dai.filterMode = FilterMode.Point;
            // Frames are assumed square, so the count is width divided by height; a 512×64 strip
            // gives 8 frames.
            int n = Mathf.Max(1, dai.width / dai.height);
            for (int i = 0; i < n; i++)
            {
                // Each frame is cut left to right with its pivot at bottom centre, so the sprite
                // stands on its transform position.
                ds.Add(Sprite.Create(dai, new Rect(i * dai.height, 0, dai.height, dai.height),
                    new Vector2(0.5f, 0), PPU, 0, SpriteMeshType.FullRect));
            }
        }
        nhay = ds.ToArray();
        // With no sitting sprite, the last jump frame stands in for it, and the hungry sprite
        // falls back to whichever sitting sprite resulted.
        if (ngoi == null && nhay.Length > 0)
        {
            ngoi = nhay[nhay.Length - 1];
        }
        if (doi == null)
        {
            doi = ngoi;
        }
    }

    public static Sprite Ngoi { get { Nap(); return ngoi; } }
    public static Sprite DoiAnh { get { Nap(); return doi; } }
    public static Sprite[] Nhay { get { Nap(); return nhay; } }

    /// <summary>Khung hình cho pha nhảy (0..nhay.Length).</summary>
    public static Sprite KhungNhay(float t)
    {
        Nap();
        if (nhay.Length == 0)
        {
            return ngoi;
        }
        // The phase is truncated and clamped, so 2.7 picks frame 2 and anything past the end holds
        // the last frame.
        return nhay[Mathf.Clamp((int)t, 0, nhay.Length - 1)];
    }

    /// <summary>Nhãn lơ lửng trên đầu thỏ.</summary>
    public static TextMeshPro TaoNhan(Transform cha, float y)
    {
        // The label is a child at local height y in a 5×1 unit box. The font from
        // TheTalnetixDanh.LayFont is applied only when it is non-null; otherwise TextMeshPro keeps
        // its default font.
        GameObject go = new GameObject("Nhan");
        go.transform.SetParent(cha, false);
        go.transform.localPosition = new Vector3(0, y, 0);
        TextMeshPro t = go.AddComponent<TextMeshPro>();
        t.fontSize = 2.2f;
        t.alignment = TextAlignmentOptions.Center;
        t.color = new Color(1f, 0.9f, 0.5f);
        t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(40, 20, 10, 255);
        t.rectTransform.sizeDelta = new Vector2(5f, 1f);
        TMP_FontAsset f, tv;
        TheTalnetixDanh.LayFont(out f, out tv);
        if (f != null)
        {
            t.font = f;
        }
        return t;
    }
}

/// <summary>
/// Thỏ Ngọc xuất hiện trên map hiện tại.
/// <para>
/// Máy chủ quyết định thỏ ở đâu. Sang map khác là xoá hết rồi xin lại danh sách.
/// </para>
/// </summary>
public class ThoNgocVe : MonoBehaviour
{
    /// <summary>
    /// Per-creature record. lucNhay starts at -9 so the jump phase begins far past the frame count
    /// and the creature sits until its first scheduled jump. di is -1 until departure, when it
    /// becomes the start time of the fade.
    /// </summary>
    sealed class Ve
    {
        public int id, tham;
        public GameObject go;
        public SpriteRenderer sr;
        public float pha;
        public float henNhay;
        public float lucNhay = -9;
        public float di = -1;
    }

    /// <summary>
    /// Keyed by server id; every add, remove and lookup in this class goes through this map.
    /// </summary>
    readonly Dictionary<int, Ve> ds = new Dictionary<int, Ve>();
    /// <summary>
    /// Scene name seen at the last poll; Update compares against it to detect a map change.
    /// </summary>
    string mapDang = "";
    float hen;

    static ThoNgocVe inst;

    /// <summary>Tự tạo nếu chưa có — không phụ thuộc scene.</summary>
    public static void DamBao()
    {
        if (inst != null || Application.isBatchMode)
            return;
        GameObject go = new GameObject("[ThoNgocVe]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ThoNgocVe>();
    }

    public static void XinLai()
    {
        // A value no scene name matches, so the next poll treats it as a change, clears everything
        // and requests the list again.
        if (inst != null) inst.mapDang = "\0";
    }

    /// <summary>Bỏ cả đàn.</summary>
    public static void XoaHet()
    {
        if (inst == null) return;
        foreach (Ve v in inst.ds.Values)
        {
            // The object may already be gone with its scene; Unity's null check skips it.
            if (v.go != null) Destroy(v.go);
        }
        inst.ds.Clear();
    }

    static string MapToi()
    {
        return PlayerStats.Instance != null ? PlayerStats.Instance.gameObject.scene.name : "";
    }

    public static int ThamCua(int id)
    {
        Ve v;
        // Unknown ids, or no instance, give 0.
        return inst != null && inst.ds.TryGetValue(id, out v) ? v.tham : 0;
    }

    /// <summary>Snapshot của cả map — bỏ thỏ đã mất, thêm thỏ chưa có.</summary>
    public static void NhanDanhSach(string map, int[] id, int[] tham, float[] x, float[] y)
    {
        DamBao();
        // Snapshots for a scene other than the local player's are dropped, e.g. a reply that
        // arrives after the player has moved on.
        if (inst == null || map != MapToi())
            return;
        // Bỏ trước cái đã mất.
        HashSet<int> giu = new HashSet<int>(id ?? Array.Empty<int>());
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        List<int> bo = new List<int>();
        foreach (KeyValuePair<int, Ve> kv in inst.ds)
        {
            if (!giu.Contains(kv.Key))
                bo.Add(kv.Key);
        }
        foreach (int b in bo)
        {
            if (inst.ds[b].go != null) Destroy(inst.ds[b].go);
            inst.ds.Remove(b);
        }
        if (id == null) return;
        // Only ids not yet present are created, so existing creatures keep their position and
        // animation. The tham, x and y arrays are indexed alongside id and must be at least as
        // long.
        for (int i = 0; i < id.Length; i++)
        {
            if (!inst.ds.ContainsKey(id[i]))
                inst.Tao(id[i], tham[i], new Vector2(x[i], y[i]));
        }
    }

    /// <summary>Thỏ đã đi — bay lên rồi mờ dần.</summary>
    public static void NhanDi(int id)
    {
        Ve v;
        // Repeat departures are ignored, so the fade timer is not restarted.
        if (inst == null || !inst.ds.TryGetValue(id, out v) || v.di >= 0)
            return;
        v.di = Time.time;
        // The collider is disabled so a departing creature can no longer be clicked.
        Collider2D co = v.go != null ? v.go.GetComponent<Collider2D>() : null;
        if (co != null)
            co.enabled = false;
    }

    public static void NhanMoi(string map, int id, int tham, float x, float y)
    {
        DamBao();
        // Duplicates and spawns for another scene are ignored.
        if (inst == null || map != MapToi() || inst.ds.ContainsKey(id))
            return;
        inst.Tao(id, tham, new Vector2(x, y));
    }

    void Tao(int id, int tham, Vector2 p)
    {
        PlayerStats st = PlayerStats.Instance;
        if (st == null)
        {
            return;
        }
        // Chỉ máy mình thấy.
        GameObject go = new GameObject("ThoNgoc_" + id);
        // Placed in the player's scene so it unloads with that scene rather than living in the
        // DontDestroyOnLoad scene with this manager.
        SceneManager.MoveGameObjectToScene(go, st.gameObject.scene);
        go.transform.position = new Vector3(p.x, p.y, 0);

        GameObject vc = new GameObject("Than");
        vc.transform.SetParent(go.transform, false);
        SpriteRenderer sr = vc.AddComponent<SpriteRenderer>();
        sr.sprite = ThoAnh.Ngoi;

        // The trigger collider lets ThoNgocCham receive OnMouseDown. The 0.45 offset centres the
        // 1.1 box above the bottom-pivoted sprite.
        BoxCollider2D co = go.AddComponent<BoxCollider2D>();
        co.isTrigger = true;
        co.size = new Vector2(1.1f, 1.1f);
        co.offset = new Vector2(0, 0.45f);
        go.AddComponent<ThoNgocCham>().id = id;

        // The first jump comes 2–6 s after creation, so a freshly spawned group does not jump in
        // unison.
        ds[id] = new Ve
        {
            id = id, tham = tham, go = go, sr = sr,
            pha = Random.value * 6f,
            henNhay = Time.time + Random.Range(2f, 6f)
        };
    }

    void Update()
    {
        // Quét 0.5 s/lần để phát hiện đổi map.
        if (Time.unscaledTime >= hen)
        {
            // Unscaled time keeps the poll running even when timeScale is 0.
            hen = Time.unscaledTime + 0.5f;
            PlayerStats st = PlayerStats.Instance;
            string map = st != null ? st.gameObject.scene.name : "";
            if (map != mapDang)
            {
                // On any scene change the list is cleared. A new list is requested only when the
                // event is running and the scene is listed in TrungThuConfig.cacMap.
                XoaHet();
                mapDang = map;
                if (st != null && TrungThuClient.DangChay
                    && Array.IndexOf(TrungThuConfig.Lay().cacMap, map) >= 0)
                {
                    st.CmdTtXinTho();
                }
            }
        }
        if (ds.Count == 0)
        {
            return;
        }

        // The local player's renderer supplies the sorting layer and order used for depth below.
        SpriteRenderer chu = PlayerStats.Instance != null
            ? PlayerStats.Instance.GetComponent<SpriteRenderer>() : null;
        List<int> bo = new List<int>();
        foreach (Ve v in ds.Values)
        {
            if (v.go == null)
            {
                bo.Add(v.id);
                continue;
            }
            float t = Time.time;
            // Each jump schedules the next one 3–8 s later and flips the facing with a 50% chance.
            if (t >= v.henNhay)
            {
                v.lucNhay = t;
                v.henNhay = t + Random.Range(3f, 8f);
                if (Random.value < 0.5f)
                {
                    v.sr.flipX = !v.sr.flipX;
                }
            }
            // The phase advances 16 frames per second after a jump, so a 4-frame strip plays in
            // 0.25 s and then falls back to sitting.
            float pha = (t - v.lucNhay) * 16f;
            Sprite[] d = ThoAnh.Nhay;
            if (d.Length > 0 && pha < d.Length)
            {
                v.sr.sprite = ThoAnh.KhungNhay(pha);
            }
            else
            {
                v.sr.sprite = ThoAnh.Ngoi;
            }

            float mo = 1;
            if (v.di >= 0)
            {
                // A departing creature fades over 0.6 s while rising at 1.5 units/s; 0.3 s after
                // leaving its alpha is 0.5.
                mo = 1f - Mathf.Clamp01((t - v.di) / 0.6f);
                v.go.transform.position += new Vector3(0, Time.deltaTime * 1.5f, 0);
            }
            v.sr.color = new Color(1, 1, 1, mo);
            if (chu != null)
            {
                v.sr.sortingLayerID = chu.sortingLayerID;
                // When the player is lower on screen than the creature, the creature draws just
                // behind the player; otherwise just in front.
                v.sr.sortingOrder = chu.transform.position.y < v.go.transform.position.y
                    ? chu.sortingOrder - 1 : chu.sortingOrder + 1;
            }
            // Once fully faded it is destroyed, and its id is removed after the loop to avoid
            // changing the dictionary mid-enumeration.
            if (mo <= 0)
            {
                Destroy(v.go);
                bo.Add(v.id);
            }
        }
        foreach (int b in bo)
        {
            ds.Remove(b);
        }
    }

    void OnDestroy()
    {
        // Clearing the static lets DamBao create a fresh instance later.
        if (inst == this)
            inst = null;
    }
}

public class ThoNgocCham : MonoBehaviour
{
    public int id;

    void OnMouseDown()
    {
        // Clicks that land on UI are ignored so they do not pass through to the world.
        if (UIClickGuard.IsPointerOverUI())
            return;
        PlayerStats st = PlayerStats.Instance;
        if (st == null)
            return;
        // The local player must be within TrungThuConfig.banKinhCham of the creature; otherwise
        // only a warning is shown.
        if (Vector2.Distance(st.transform.position, transform.position) > TrungThuConfig.Lay().banKinhCham)
        {
            GameNotice.Show(L.T("Lại gần Thỏ Ngọc hơn nhé!"), GameNotice.Kind.Warn);
            return;
        }
        // The creature's tham is looked up from ThoNgocVe by the id that Tao assigned.
        TrungThuUI.MoDat(id, ThoNgocVe.ThamCua(id));
    }
}

/// <summary>
/// Thỏ đã nhận, đi theo sau lưng người chơi, với nhãn sao và số lần đã ăn.
/// </summary>
public class ThoDatVisual : MonoBehaviour
{
    /// <summary>
    /// SAU is the follow distance in world units; TOC_TOI_THIEU is the minimum chase speed in units
    /// per second.
    /// </summary>
    const float SAU = 1.05f;
    const float TOC_TOI_THIEU = 2.6f;

    PlayerStats st;
    SpriteRenderer than;
    GameObject tho;
    SpriteRenderer sr;
    TextMeshPro nhan;
    /// <summary>
    /// The follower's own position, tracked separately from its transform and written back each
    /// frame.
    /// </summary>
    Vector3 p;
    float pha;
    bool phai;
    /// <summary>
    /// Recent player positions, oldest first, capped at 80.
    /// </summary>
    readonly List<Vector3> vet = new List<Vector3>();

    void Awake()
    {
        if (Application.isBatchMode)
        {
            enabled = false;
            return;
        }
        st = GetComponent<PlayerStats>();
        than = GetComponent<SpriteRenderer>();
        // Both the PlayerStats and the SpriteRenderer are needed, since LateUpdate reads them
        // without null checks.
        if (st == null || than == null)
        {
            enabled = false;
        }
    }

    void OnDisable()
    {
        // Player bị tắt — bỏ luôn thỏ.
        if (tho != null)
        {
            Destroy(tho);
        }
        tho = null;
    }

    void OnDestroy()
    {
        if (tho != null)
        {
            Destroy(tho);
        }
    }

    void Tao()
    {
        tho = new GameObject("ThoDat_" + st.ObjectId);
        // Kept in the player's scene so it unloads with it.
        SceneManager.MoveGameObjectToScene(tho, gameObject.scene);
        GameObject vc = new GameObject("Than");
        vc.transform.SetParent(tho.transform, false);
        sr = vc.AddComponent<SpriteRenderer>();
        sr.sprite = ThoAnh.Ngoi;
        // Sharing the player's material keeps lighting consistent between the two.
        if (than.sharedMaterial != null)
        {
            // Cùng sáng cùng tối với người.
            sr.sharedMaterial = than.sharedMaterial;
        }
        nhan = ThoAnh.TaoNhan(tho.transform, 1.15f);

        BoxCollider2D co = tho.AddComponent<BoxCollider2D>();
        co.isTrigger = true;
        co.size = new Vector2(1.1f, 1.1f);
        co.offset = new Vector2(0, 0.45f);
        // Clicking the follower is handled by ThoDatCham, which needs to know its owner.
        tho.AddComponent<ThoDatCham>().chu = st;

        vet.Clear();
        // Starts SAU units to the player's right with an empty trail.
        p = transform.position + new Vector3(SAU, 0, 0);
        tho.transform.position = p;
    }

    void LateUpdate()
    {
        int tt = st.ttTho.Value;
        // The follower exists only while the state says so and the player is visible and active.
        // Otherwise it is destroyed, and Tao rebuilds it from scratch later.
        bool co = TrungThuClient.CoTho(tt) && than.enabled && gameObject.activeInHierarchy;
        if (!co)
        {
            if (tho != null)
            {
                Destroy(tho);
                tho = null;
            }
            return;
        }
        if (tho == null)
        {
            Tao();
        }
        Vector3 goc = transform.position;
        // When the player changes scene, the follower moves with it and resets beside the player.
        if (tho.scene != gameObject.scene)
        {
            SceneManager.MoveGameObjectToScene(tho, gameObject.scene);
            vet.Clear();
            p = goc + new Vector3(SAU, 0, 0);
        }
        // Đường người chơi đã đi. Chỉ ghi điểm cách điểm trước hơn 0,1 ô.
        if (vet.Count == 0 || (vet[vet.Count - 1] - goc).sqrMagnitude > 0.01f)
        {
            vet.Add(goc);
            if (vet.Count > 80)
                vet.RemoveAt(0);
        }
        // Đánh rơi xa hẳn (dịch chuyển) thì xếp lại ngay chỗ người.
        if ((p - goc).sqrMagnitude > 64f)
        {
            p = goc;
            vet.Clear();
            vet.Add(goc);
        }

        // While hungry, the target stays at the current position, so the follower stops.
        bool doi = TrungThuClient.DangDoi(tt);
        Vector3 dich = p;
        if (!doi)
        {
            // Đi men theo vết, giữ cách sau lưng một đoạn SAU.
            float cX = SAU;
            dich = vet.Count > 0 ? vet[0] : goc;
            // Walks back from the newest point until one is at least SAU from the player, or the
            // remaining budget fits in the segment. With 0.3-spaced points in a line, the budget
            // drops 1.05→0.75→0.45→0.15 and the target becomes the point 0.9 behind.
            for (int i = vet.Count - 1; i > 0; i--)
            {
                float ch = Vector3.Distance(vet[i], vet[i - 1]);
                if (Vector3.Distance(vet[i], goc) >= SAU || cX <= ch)
                {
                    dich = vet[i];
                    break;
                }
                cX -= ch;
            }
            // Within SAU − 0.105 of the player the follower holds still rather than creeping
            // closer.
            if (Vector3.Distance(goc, p) < SAU - 0.105f)
                dich = p;
        }
        Vector3 e = dich - p;
        float goc1 = e.magnitude;
        // A 0.08 dead zone stops jitter around the target.
        bool chay = goc1 > 0.08f;
        if (chay)
        {
            // Speed is at least 2.6, or three times the gap, so a follower 2 units behind moves at
            // 6 units/s. Taking the Min of the gap and the step keeps it from overshooting.
            float nhanh = Mathf.Max(TOC_TOI_THIEU, goc1 * 3f);
            p += e / goc1 * Mathf.Min(goc1, nhanh * Time.deltaTime);
            // Facing changes only on clear horizontal movement, so walking vertically keeps the
            // last facing.
            if (Mathf.Abs(e.x) > 0.02f)
                phai = e.x > 0;
            pha += Time.deltaTime * 14f;
        }
        else
        {
            pha = 0; // đứng lại thì ĐỨNG, không được cứ nhồi nốt pha cũ
        }
        tho.transform.position = p;
        sr.flipX = phai;
        Sprite[] d = ThoAnh.Nhay;
        // Hungry shows the hungry sprite; moving cycles the jump frames at 14 per second, wrapping
        // with modulo; otherwise it sits.
        sr.sprite = doi ? ThoAnh.DoiAnh : chay && d.Length > 0 ? d[(int)pha % d.Length] : ThoAnh.Ngoi;

        // Nhãn
        int tham = TrungThuClient.Tham(tt);
        int danAn = TrungThuClient.DaAn(tt);
        // The hunger line takes priority over DangTranh; only one status line is ever shown above
        // the stars and count.
        string noi = string.Format("<color=#FFD24A>{0}</color> {1}/{2}",
            TrungThuConfig.Sao(tham), danAn, tham);
        if (doi)
        {
            noi = "<color=#FF7A6A>" + L.T("Đói quá…") + "</color>\n" + noi;
        }
        else if (TrungThuClient.DangTranh(tt))
        {
            noi = "<color=#FF9C3A>" + L.T("Đang bị tranh!") + "</color>\n" + noi;
        }
        // Text is reassigned only when it changes, rather than on every frame.
        if (nhan.text != noi)
        {
            nhan.text = noi;
        }

        int lop = than.sortingLayerID;
        sr.sortingLayerID = lop;
        nhan.sortingLayerID = lop;
        // Depth follows the same rule as wild creatures; the label is always 20 orders above the
        // player.
        sr.sortingOrder = p.y > goc.y ? than.sortingOrder - 1 : than.sortingOrder + 1;
        nhan.sortingOrder = than.sortingOrder + 20;
        // Follower and label take the player's alpha, so they fade together with the player.
        Color a = than.color;
        sr.color = new Color(1, 1, 1, a.a);
        nhan.alpha = a.a;
    }
}

/// <summary>Chạm vào thỏ đi theo — chủ thì mở hộp của nó, người khác thì tranh.</summary>
public class ThoDatCham : MonoBehaviour
{
    /// <summary>
    /// Set by ThoDatVisual.Tao to the player being followed.
    /// </summary>
    public PlayerStats chu;

    void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI() || chu == null)
            return;
        PlayerStats st = PlayerStats.Instance;
        if (st == null)
            return;
        // The owner's click opens the panel with no distance check.
        if (chu == st)
        {
            TrungThuUI.Mo(1);
            return;
        }
        // Anyone else must be within banKinhCham plus 0.6 units before TrungThuUI.MoTranh is
        // opened for that owner.
        if (Vector2.Distance(st.transform.position, transform.position)
                > TrungThuConfig.Lay().banKinhCham + 0.6f)
        {
            GameNotice.Show(L.T("Lại gần hơn mới tranh được!"), GameNotice.Kind.Warn);
            return;
        }
        TrungThuUI.MoTranh(chu);
    }
}

/// <summary>
/// Hộp Thỏ Ngọc của riêng mình — đã ăn bao nhiêu, còn bao lâu, nút Cho ăn khi đói.
/// <para>
/// Nằm giữa <b>mép trên</b>, 620×110.
/// </para>
/// </summary>
public class ThoNgocHud : MonoBehaviour
{
    GameObject canvasGo;
    RectTransform hop;
    TextMeshProUGUI chu;
    UnityEngine.UI.Button nutAn;
    /// <summary>
    /// Next time Update does work, in unscaled time.
    /// </summary>
    float hen;

    static ThoNgocHud inst;

    /// <summary>Tự tạo nếu chưa có — không phụ thuộc scene.</summary>
    public static void DamBao()
    {
        if (inst != null || Application.isBatchMode)
            return;
        GameObject go = new GameObject("[ThoNgocHud]");
        DontDestroyOnLoad(go);
        inst = go.AddComponent<ThoNgocHud>();
    }

    void Dung()
    {
        // Built lazily on first need: an overlay canvas at sorting order 850, scaled from
        // 1920×1080 with a 0.3 match weighting.
        canvasGo = new GameObject("ThoNgocHud",
            typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        canvasGo.transform.SetParent(transform, false);
        Canvas c = canvasGo.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 850;
        CanvasScaler sc = canvasGo.GetComponent<CanvasScaler>();
        sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        sc.referenceResolution = new Vector2(1920, 1080);
        sc.matchWidthOrHeight = 0.3f;

        // Giữa mép trên, lùi xuống một đoạn.
        hop = GiaoDienChung.Khung(canvasGo.transform, "Hop", Vector2.zero, new Vector2(620, 110));
        // Anchored and pivoted at top centre, then pushed 150 units down.
        hop.anchorMin = hop.anchorMax = new Vector2(0.5f, 1f);
        hop.pivot = new Vector2(0.5f, 1f);
        hop.anchoredPosition = new Vector2(0, -150);

        Image anh = GiaoDienChung.Anh(hop, "Tho", new Vector2(-255, 0), new Vector2(80, 80),
            ThoAnh.Ngoi, Color.white, false);
        anh.preserveAspect = true;
        anh.raycastTarget = false;
        // The image is hidden when no sprite could be loaded.
        anh.enabled = anh.sprite != null;

        chu = GiaoDienChung.Chu(hop, "Chu", "", new Vector2(-30, 0), new Vector2(360, 96),
            19, GiaoDienChung.KEM, TMPro.TextAlignmentOptions.Left, false);
        chu.enableAutoSizing = true;
        chu.fontSizeMin = 12;
        chu.fontSizeMax = 19;

        nutAn = GiaoDienChung.NutVang(hop, "ChoAn", L.T("Cho ăn"),
            new Vector2(225, 0), new Vector2(140, 64), 21, out _);
        // Only sends the request; the button's visibility and interactable state are set in
        // Update.
        nutAn.onClick.AddListener(() =>
        {
            PlayerStats.Instance?.CmdTtChoAn();
            GameAudioManager.Play("ui_click", 1f, 1f);
        });
        // Bấm vào hộp để mở bảng Thỏ Ngọc.
        hop.gameObject.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => TrungThuUI.Mo(1));
    }

    void Update()
    {
        if (Time.unscaledTime < hen)
        {
            return;
        }
        // Refreshes four times a second in unscaled time.
        hen = Time.unscaledTime + 0.25f;
        PlayerStats st = PlayerStats.Instance;
        int tt = st != null ? st.ttTho.Value : 0;
        if (!TrungThuClient.CoTho(tt))
        {
            if (canvasGo != null && canvasGo.activeSelf)
            {
                canvasGo.SetActive(false);
            }
            return;
        }
        if (canvasGo == null)
        {
            Dung();
        }
        if (!canvasGo.activeSelf)
        {
            canvasGo.SetActive(true);
        }

        bool doi = TrungThuClient.DangDoi(tt);
        // Seconds left until ttHet, clamped at 0; 125 displays as 2:05 below.
        long left = Math.Max(0, st.ttHet.Value - SuKienTetConfig.BayGioUnix());
        StringBuilder sb = new StringBuilder();
        sb.Append(L.F("Thỏ Ngọc <color=#FFD24A>{0}</color> · đã ăn {1}/{2}",
            TrungThuConfig.Sao(TrungThuClient.Tham(tt)),
            TrungThuClient.DaAn(tt), TrungThuClient.Tham(tt))).Append('\n');
        if (doi)
        {
            // The hunger countdown compares TrungThuClient.HanDoi with unscaled time and is shown
            // in whole seconds, never below 0.
            sb.Append("<color=#FF7A6A>")
              .Append(L.F("ĐÓI! Cho ăn trong {0:0} giây", Mathf.Max(0, TrungThuClient.HanDoi - Time.unscaledTime)))
              .Append("</color>");
        }
        else
        {
            sb.Append(L.F("Dắt về Chị Hằng · còn {0}:{1:00}", left / 60, left % 60));
        }
        chu.text = sb.ToString();
        // The feed button appears only while hungry and is clickable only when
        // TrungThuClient.Banh() is above 0.
        nutAn.gameObject.SetActive(doi);
        nutAn.interactable = TrungThuClient.Banh() > 0;
    }

    void OnDestroy()
    {
        // Clearing the static lets DamBao create a new HUD later.
        if (inst == this)
            inst = null;
    }
}
