using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hiệu ứng sưu tầm đang bật của một nhân vật: dấu chân để lại khi đi (dauChanId) theo cấp
/// (suuTamCap), cùng mã khung chat / hiệu ứng tên cho các bảng chữ đọc lại. Server không vẽ.
/// </summary>
public class SuuTamVisual : MonoBehaviour
{
    const float BUOC = 0.45f;          // đi bao xa thì in một dấu
    const float GIAY_SONG_GOC = 1.2f;  // dấu chân cấp 1 sống bao lâu; mỗi cấp thêm 0.3 giây

    private PlayerStats st;
    [System.NonSerialized] public int dauChan, khungChat, ten;
    [System.NonSerialized] public int capDauChan, capKhungChat, capTen;
    private Vector3 viTriIn;
    private Sprite anhDauChan;
    private int anhCuaSo = -1;
    private readonly List<(SpriteRenderer sr, float het)> dau = new List<(SpriteRenderer, float)>();

    void Awake()
    {
        if (Application.isBatchMode) { enabled = false; return; }
        st = GetComponent<PlayerStats>();
        viTriIn = transform.position;
    }

    void LateUpdate()
    {
        if (st == null) return;
        int cap = st.suuTamCap.Value;
        dauChan = st.dauChanId.Value; khungChat = st.khungChatId.Value; ten = st.tenHieuUngId.Value;
        capDauChan = cap % 10; capKhungChat = cap / 10 % 10; capTen = cap / 100 % 10;

        for (int i = dau.Count - 1; i >= 0; i--)
        {
            if (dau[i].sr != null && Time.time < dau[i].het) continue;
            if (dau[i].sr != null) Destroy(dau[i].sr.gameObject);
            dau.RemoveAt(i);
        }
        if (dauChan <= 0) { viTriIn = transform.position; return; }
        if ((transform.position - viTriIn).sqrMagnitude < BUOC * BUOC) return;
        viTriIn = transform.position;
        if (anhCuaSo != dauChan)
        {
            anhCuaSo = dauChan;
            ItemData it = ItemData.FindItem(SuuTamBang.FileItem(PlayerStats.MaSuuTam(ItemData.LoaiSuuTam.DauChan, dauChan)));
            anhDauChan = it != null ? it.icon : null;
        }
        var go = new GameObject("DauChan");
        go.transform.position = transform.position;
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = anhDauChan;
        sr.sortingOrder = -1;
        dau.Add((sr, Time.time + GIAY_SONG_GOC + 0.3f * Mathf.Max(0, capDauChan - 1)));
    }

    void OnDestroy()
    {
        foreach (var d in dau) if (d.sr != null) Destroy(d.sr.gameObject);
    }
}
