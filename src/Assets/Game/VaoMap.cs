using UnityEngine;

/// <summary>Hiệu ứng vào map (Vé Vào Map của sự kiện Hoa): mọi người trong map thấy người chơi xuất hiện
/// theo kiểu đã chọn (<see cref="SuKienHoaConfig.VAO_MAP"/>, số 1..11). Server gửi qua PlayerStats.RpcVaoMap.</summary>
public static class VaoMapQuanLy
{
    static readonly Color[] MAU =
    {
        new Color(0.75f, 0.85f, 1f), new Color(1f, 1f, 1f), new Color(0.6f, 0.45f, 0.3f), new Color(1f, 0.9f, 0.4f),
        new Color(1f, 0.55f, 0.35f), new Color(0.55f, 1f, 0.6f), new Color(1f, 0.5f, 0.8f), new Color(0.4f, 0.85f, 0.35f),
        new Color(1f, 0.4f, 0.45f), new Color(1f, 0.75f, 0.3f), new Color(0.7f, 0.7f, 0.75f),
    };

    /// <summary>Phát hiệu ứng xuất hiện kiểu <paramref name="kieu"/> tại chỗ người chơi.</summary>
    public static void Nhan(PlayerStats p, byte kieu)
    {
        if (p == null || kieu < 1 || kieu > SuKienHoaConfig.VAO_MAP.Length) return;
        Color mau = MAU[(kieu - 1) % MAU.Length];
        SpriteRenderer than = p.GetComponentInChildren<SpriteRenderer>();
        int lop = than != null ? than.sortingLayerID : 0, thuTu = than != null ? than.sortingOrder + 4 : 100;
        Vector3 goc = p.transform.position;
        for (int i = 0; i < 24; i++)
        {
            float a = i / 24f * Mathf.PI * 2f;
            HatTheGioi.Phun(GiangSinhClient.Tron(), goc + new Vector3(0f, 0.4f, 0f), new Vector2(Mathf.Cos(a), Mathf.Sin(a) + 0.6f) * 2.2f,
                3f, Random.Range(0.6f, 1f), 0.35f, 0.05f, mau, 1f, lop, thuTu);
        }
        if (PlayerStats.Instance != null && Vector2.Distance(PlayerStats.Instance.transform.position, goc) < 12f)
            GameAudioManager.Play("sparkle", 1f, 1f);
    }
}

/// <summary>Bảng chọn hiệu ứng vào map (Tủ Sưu Tầm → Vào map): chỉ chọn được vé đã mở; "Tắt" để vào map bình thường.</summary>
public class VaoMapUI : MonoBehaviour
{
    static VaoMapUI inst;
    GameObject bang;

    public static void Mo()
    {
        if (inst == null)
        {
            var go = new GameObject("[VaoMapUI]");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<VaoMapUI>();
        }
        inst.Dung();
    }

    void Dung()
    {
        if (bang != null) Destroy(bang);
        PlayerStats ps = PlayerStats.Instance;
        string daMo = ps != null ? ps.moTalnetixVienClient : "";
        int dangBat = ps != null ? ps.vaoMapBatClient : 0;
        var khung = GiaoDienChung.DungBang(transform, "BangVaoMap", L.T("Hiệu ứng vào map"), new Vector2(900f, 620f), 970,
            () => { if (bang != null) Destroy(bang); bang = null; }, out bang);
        for (int i = 0; i <= SuKienHoaConfig.VAO_MAP.Length; i++)
        {
            int so = i;
            bool mo = so == 0 || SuKienHoaConfig.DaMo(daMo, SuKienHoaConfig.MaVaoMap(so));
            string chu = so == 0 ? L.T("Tắt") : L.T(SuKienHoaConfig.VAO_MAP[so - 1].nhan);
            if (so == dangBat) chu = "✔ " + chu;
            var nut = GiaoDienChung.NutVang(khung, "VaoMap" + so, chu,
                new Vector2(-280f + (so % 3) * 280f, 200f - (so / 3) * 90f), new Vector2(260f, 70f), 20f, out _);
            nut.interactable = mo;
            nut.onClick.AddListener(() =>
            {
                PlayerStats.Instance?.CmdChonVaoMap(so);
                if (PlayerStats.Instance != null) PlayerStats.Instance.vaoMapBatClient = so;
                if (bang != null) Destroy(bang);
                bang = null;
                GameAudioManager.Play("ui_click", 1f, 1f);
            });
        }
    }
}
