using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Phần ngoài ruộng.
/// Rương được rải ngẫu nhiên nhưng CẢ MÁY CHỦ và mọi client đều dùng cùng một hạt giống,
/// nên mọi người thấy đúng một bộ rương ở cùng chỗ.
/// </summary>
public class SurvivalWorldView : MonoBehaviour
{
    /// <summary>
    /// Zero means "no world yet". Any other value is rebuilt by Update the first frame it differs
    /// from the seed last used.
    /// </summary>
    public static int HatGiong;
    public static SurvivalWorldView Instance { get; private set; }
    [Header("Hình rương (Resources/Animations/Chest)")]
    [Tooltip("Tên file, không cần đuôi .png. Đổi sang tấm khác là đổi luôn kiểu rương.")]
    public string anhRuongGo = "chest_01_16x32";
    [Tooltip("Xám bạc, hợp với rương sắt.")]
    public string anhRuongSat = "chest_06_16x32";
    [Tooltip("Viền vàng kim, hợp với Két Cổ.")]
    public string anhKetCo = "chest_07_16x32";
    [Tooltip("Bật nắp mất bao nhiêu giây.")]
    public float giayMoNap = 0.35f;

    [Header("Prefab rương — để trống thì dùng hình trong bộ Super Retro")]
    public GameObject ruongGoPrefab;
    public GameObject ruongSatPrefab;
    public GameObject ketCoPrefab;

    private class Hinh
    {
        public GameObject go;
        public SVNguon loai;
        public bool daMo;
        public Sprite[] khung;     // null = tự tô màu
        public SpriteRenderer anh;
    }
    private readonly List<Hinh> hinh = new List<Hinh>();
    private int hatDaDung;

    private void Awake()
    {
        // Only one instance lives. A duplicate destroys its whole GameObject.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update()
    {
        // Don sets hatDaDung back to 0, so calling Don while HatGiong is still set rebuilds the
        // chests on the next frame.
        if (HatGiong != 0 && HatGiong != hatDaDung) Dung(HatGiong);
    }

    public void Dung(int hat)
    {
        // Don must run before hatDaDung is set, because Don zeroes it.
        Don();
        hatDaDung = hat;
        PhienBanRuong++;
        // The global Random state is saved and restored, so seeding here does not change the
        // sequence other code sees.
        var trangThaiCu = Random.state;
        Random.InitState(hat);

        // Rải trong nửa cạnh 48 quanh tâm, hơi thu về hai bên lề cho khỏi rơi sát mép.
        float nuaCanh = 48f;

        // The counts, the order of these loops and the spread factors must match on every machine.
        // A chest's index in hinh is its shared id. Each point uses two draws, x first, then y.
        for (int i = 0; i < 70; i++) TaoHinh(DiemNgauNhien(nuaCanh * 0.95f), SVNguon.RuongGo);
        for (int i = 0; i < 12; i++) TaoHinh(DiemNgauNhien(nuaCanh * 0.75f), SVNguon.RuongSat);
        // Két Cổ land within 0.28 × 48 = 13.44 units of the centre on each axis.
        for (int i = 0; i < 4;  i++) TaoHinh(DiemNgauNhien(nuaCanh * 0.28f), SVNguon.KetCo);
        Random.state = trangThaiCu;
    }

    private static Vector2 DiemNgauNhien(float nuaCanh)
    {
        // The spread is a square around TAM_BAN_DO, not a circle.
        return SurvivalConfig.TAM_BAN_DO
             + new Vector2(Random.Range(-nuaCanh, nuaCanh), Random.Range(-nuaCanh, nuaCanh));
    }

    private void TaoHinh(Vector2 vt, SVNguon loai)
    {
        var prefab = loai == SVNguon.KetCo ? ketCoPrefab : loai == SVNguon.RuongSat ? ruongSatPrefab : ruongGoPrefab;
        GameObject go;
        Sprite[] khung = null;
        SpriteRenderer r = null;
        if (prefab != null)
        {
            go = Object.Instantiate(prefab, vt, Quaternion.identity);
            r = go.GetComponentInChildren<SpriteRenderer>();
        }
        else
        {
            go = new GameObject("ruong");
            go.transform.position = vt;
            r = go.AddComponent<SpriteRenderer>();
            r.sortingOrder = 5;
            var matAn = SurvivalWorldBar.MatAnDen();
            if (matAn != null) r.sharedMaterial = matAn; // bóng tối đè lên rương bằng vật liệu Sprite-Lit
            khung = SurvivalChestArt.Lay(TenAnh(loai));
            if (khung != null)
            {
                r.sprite = khung[0];
                r.color = Color.white;                // hình gốc 16×32 — giữ nguyên tỷ lệ
                go.transform.localScale = Vector3.one * (loai == SVNguon.KetCo ? 1.35f : 1f);
            }
            else
            {
                r.sprite = AnhVuong();
                go.transform.localScale = Vector3.one * (loai == SVNguon.KetCo ? 0.9f : 0.6f);
                r.color = loai == SVNguon.KetCo ? new Color(0.85f, 0.56f, 0.16f)
                        : loai == SVNguon.RuongSat ? new Color(0.55f, 0.62f, 0.7f)
                        : new Color(0.55f, 0.4f, 0.24f);
            }
        }
        // worldPositionStays keeps the chest at vt whatever the parent's transform is.
        go.transform.SetParent(transform, true);
        // The position in this list is the index that DanhDauDaMo and RuongGanNhat use.
        hinh.Add(new Hinh { go = go, loai = loai, khung = khung, anh = r });
    }

    private string TenAnh(SVNguon loai)
    {
        return loai == SVNguon.KetCo ? anhKetCo : loai == SVNguon.RuongSat ? anhRuongSat : anhRuongGo;
    }

    /// <summary>Mở rương: đánh dấu đã mở rồi bật nắp; không có khung hình thì làm mờ rương đi.</summary>
    public void DanhDauDaMo(int chiSo)
    {
        // Out-of-range, already opened or destroyed chests are ignored. Repeated calls do not bump
        // PhienBanRuong again.
        if (chiSo < 0 || chiSo >= hinh.Count) return;
        var h = hinh[chiSo];
        if (h.daMo || h.go == null) return;
        h.daMo = true;
        PhienBanRuong++;
        if (h.khung != null && h.anh != null) StartCoroutine(BatNap(h));
        else if (h.anh != null)
        {
            var c = h.anh.color; c.a = 0.28f; h.anh.color = c;
        }
    }

    private IEnumerator BatNap(Hinh h)
    {
        // At most 4 frames play. With 0.35 s and 4 frames each lasts 0.0875 s, and never less than
        // 0.02 s.
        int kh = Mathf.Min(4, h.khung.Length);
        float moiKhung = Mathf.Max(0.02f, giayMoNap / Mathf.Max(1, kh));
        for (int i = 0; i < kh; i++)
        {
            // Stops quietly if the chest was destroyed mid-animation.
            if (h.anh == null) yield break;
            h.anh.sprite = h.khung[i];
            yield return new WaitForSeconds(moiKhung);
        }
    }

    /// <summary>Lấy vị trí các rương chưa mở.</summary>
    public void LayRuongChuaMo(List<Vector2> ra)
    {
        // The caller's list is cleared and refilled, so it can be reused every frame.
        ra.Clear();
        foreach (var h in hinh)
            if (!h.daMo && h.go != null) ra.Add(h.go.transform.position);
    }

    /// <summary>
    /// Tăng mỗi khi bộ rương thay đổi (dựng lại hoặc mở một cái).
    /// </summary>
    public int PhienBanRuong { get; private set; }

    // Hinh — inner type can't appear in a public signature, so this returns the
    // index into the parallel list rather than the Hinh itself. -1 = none in range.
    /// <summary>Chỉ mục rương gần nhất, nhưng chỉ tính hộp CHƯA mở: mở rồi thì đi tìm hộp khác.</summary>
    public int RuongGanNhat(Vector2 vt, float tam)
    {
        // Returns -1 when no unopened chest is within tam. On equal distance the lower index wins,
        // because d >= gan is skipped.
        int ket = -1;
        float gan = float.MaxValue;
        for (int i = 0; i < hinh.Count; i++)
        {
            if (hinh[i].daMo || hinh[i].go == null) continue;
            float d = Vector2.Distance(vt, hinh[i].go.transform.position);
            if (d > tam || d >= gan) continue;
            gan = d; ket = i;
        }
        return ket;
    }

    public void Don()
    {
        // Clearing also destroys the drop objects. PhienBanRuong is not bumped here.
        foreach (var h in hinh) { if (h.go != null) Destroy(h.go); }
        hinh.Clear();
        hatDaDung = 0;
        foreach (var go in hinhDoRoi) { if (go != null) Destroy(go); }
        hinhDoRoi.Clear();
    }

    // --- Đồ rơi

    private readonly List<GameObject> hinhDoRoi = new List<GameObject>();

    /// <summary>
    /// Vẽ lại toàn bộ đồ rơi đang nằm trên sân theo danh sách nhận được.
    /// </summary>
    public void VeDoRoi(SVDoRoiMsg[] ds)
    {
        // A null array counts as empty, which hides every pooled drop.
        int n = ds != null ? ds.Length : 0;

        // Thiếu hình thì tạo thêm, dư hình thì ẩn đi; không xóa hẳn, đỡ tốn công tạo lại vào lần sau.
        while (hinhDoRoi.Count < n) hinhDoRoi.Add(TaoHinhDoRoi());

        // Pooled object i always shows ds[i]. The pool only grows, and extra objects are
        // deactivated.
        for (int i = 0; i < hinhDoRoi.Count; i++)
        {
            var go = hinhDoRoi[i];
            // A pooled object destroyed elsewhere is skipped, so that drop entry is not drawn.
            if (go == null) continue;
            if (i >= n) { go.SetActive(false); continue; }

            var d = ds[i];
            go.SetActive(true);
            go.transform.position = d.viTri;
            var r = go.GetComponent<SpriteRenderer>();
            if (r == null) continue;
            var anh = SurvivalIcon.Lay(SurvivalCatalog.Tra(d.mon.ma));
            // Items with an icon are drawn at 0.8. Without one they fall back to a 0.42 square
            // tinted by tier colour.
            if (anh != null) { r.sprite = anh; r.color = Color.white; go.transform.localScale = Vector3.one * 0.8f; }
            else { r.sprite = AnhVuong(); r.color = SurvivalConfig.MauCuaBac((SVBac)d.mon.bac); go.transform.localScale = Vector3.one * 0.42f; }
        }
    }

    private GameObject TaoHinhDoRoi()
    {
        var go = new GameObject("do_roi");
        go.transform.SetParent(transform, true);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = AnhVuong();
        // Sorting order 8 draws drops above the built-in chests, which use 5.
        r.sortingOrder = 8;
        // Để bóng tối che cả đồ rơi.
        var matDoRoi = SurvivalWorldBar.MatAnDen();
        if (matDoRoi != null) r.sharedMaterial = matDoRoi;
        return go;
    }

    /// <summary>Sprite trắng 1×1 để tô màu làm ô đồ. Cache ở static để mọi nơi dùng chung một cái.</summary>
    private static Sprite anhVuong;
    private static Sprite AnhVuong()
    {
        if (anhVuong != null) return anhVuong;
        // This is a separate cached sprite from SurvivalWorldBar.AnhVuong. It keeps the texture's
        // default filtering.
        var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tex.SetPixel(0, 0, Color.white);
        tex.Apply();
        anhVuong = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        return anhVuong;
    }
}
