using UnityEngine;

/// <summary>
/// Hiệu ứng quanh chân nhân vật khi đi (chỉ máy khách): bụi bồng lên khi chạy (batBuiChay) và dấu chân
/// in xuống ở vùng tuyết / bão cát (batDauChan, HieuUngNho.VungMem). Vẽ cùng lớp với thân nhân vật.
/// </summary>
public class HieuUngQuanhNguoi : MonoBehaviour
{
    const float BUOC_BUI = 0.55f, BUOC_CHAN = 0.45f;
    static readonly Vector2 LECH_CHAN = new Vector2(0f, -0.4f);

    [Tooltip("Thân nhân vật — lấy lớp vẽ")]
    public SpriteRenderer than;

    private Vector2 viTriCu;
    private float daDiBui, daDiChan;
    private bool chanTrai;

    private void OnEnable() { viTriCu = transform.position; }

    private void Update()
    {
        Vector2 p = transform.position;
        Vector2 d = p - viTriCu;
        viTriCu = p;
        float quang = d.magnitude;
        if (quang < 0.0001f || quang > 2f) return;   // đứng yên hoặc vừa dịch chuyển tức thời
        CauHinhHieuUng cfg = CauHinhHieuUng.Lay();
        int lop = than != null ? than.sortingLayerID : 0, thuTu = than != null ? than.sortingOrder - 1 : 0;
        Vector2 chan = p + LECH_CHAN;

        daDiBui += quang;
        if (cfg.batBuiChay && daDiBui >= BUOC_BUI) { daDiBui = 0f; HieuUngNho.Bui(chan, lop, thuTu); }

        daDiChan += quang;
        if (!cfg.batDauChan || daDiChan < BUOC_CHAN) return;
        daDiChan = 0f;
        int vung = HieuUngNho.VungMem(chan, gameObject.scene);
        if (vung == 0) return;
        chanTrai = !chanTrai;
        Vector2 ngang = new Vector2(-d.y, d.x).normalized * (chanTrai ? 0.08f : -0.08f);
        HieuUngNho.DauChan(chan + ngang, d, vung == 1, lop, thuTu);
    }
}
