/*
 * Builds a quest helper NPC at runtime and drives it each frame. `Tao` creates the sprite and
 * speech bubble and leaves the object inactive. `DatCheDo` switches mode and shows or hides the
 * object. `LateUpdate` places her beside the warden or beside the player and makes her speak on a
 * timer. `Noi` shows a line and schedules both the bubble's hide time and the next line. One
 * counter, `luot`, cycles through the lines across modes.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Cô giúp việc của nhiệm vụ 5 (chỉ ở máy người chơi).
///  - An: tắt hẳn.
///  - Cho: đứng cạnh Quản Giáo (Nhà Tù), thỉnh thoảng kêu cứu.
///  - DiTheo: đi theo người chơi, dọc đường kể về cây liềm của mình (gợi ý cây đúng).
/// </summary>
public class GiupViecDiTheo : MonoBehaviour
{
    public enum CheDo { An, Cho, DiTheo }

    /// <summary>
    /// In order: the stop distance from the player, the distance beyond which she teleports, her
    /// move speed in units per second, and how long the bubble stays up in seconds.
    /// </summary>
    const float CACH_NGUOI = 1.1f, XA_QUA = 7f, TOC_DO = 4f, GIAY_NOI = 3.5f;

    SpriteRenderer sr;
    TextMeshPro bong;
    CheDo cheDo = CheDo.An;
    int monDung;
    int luot;
    float henNoi, henTatBong;

    /// <summary>
    /// Visible only outside the hidden mode, with the object active and the renderer enabled.
    /// </summary>
    public bool NhinThay => cheDo != CheDo.An && gameObject.activeSelf && sr != null && sr.enabled;

    public static GiupViecDiTheo Tao(Transform cha)
    {
        var go = new GameObject("CoGiupViec_NV5");
        go.transform.SetParent(cha, false);
        var g = go.AddComponent<GiupViecDiTheo>();
        var cfg = NhiemVuChinhConfig.Lay();
        var hinh = new GameObject("Hinh");
        hinh.transform.SetParent(go.transform, false);
        g.sr = hinh.AddComponent<SpriteRenderer>();
        g.sr.sprite = cfg.hinhGiupViec;
        // The animator is added only when the config provides one.
        if (cfg.animGiupViec != null) hinh.AddComponent<Animator>().runtimeAnimatorController = cfg.animGiupViec;
        var chu = new GameObject("Bong");
        chu.transform.SetParent(go.transform, false);
        chu.transform.localPosition = new Vector3(0f, 1.4f, 0f);
        g.bong = chu.AddComponent<TextMeshPro>();
        g.bong.fontSize = 3f;
        g.bong.alignment = TextAlignmentOptions.Center;
        chu.SetActive(false);
        // Created inactive, so nothing shows until `DatCheDo` picks a visible mode.
        go.SetActive(false);
        return g;
    }

    public void DatCheDo(CheDo moi, int liemDung)
    {
        // The sickle index is stored even if the mode is unchanged, so the follow lines pick up
        // the new value.
        monDung = liemDung;
        if (moi == cheDo) return;
        cheDo = moi;
        gameObject.SetActive(moi != CheDo.An);
        // Switching mode delays the first line by 1 second.
        henNoi = Time.unscaledTime + 1f;
        if (moi == CheDo.DiTheo) SatNguoi();
    }

    /// <summary>Người chơi đưa nhầm liềm: cô nói lại.</summary>
    public void NoiSai() => Noi(NhiemVu5DuLieu.BONG_SAI[Random.Range(0, NhiemVu5DuLieu.BONG_SAI.Length)]);

    void Noi(string loi)
    {
        if (bong == null) return;
        bong.text = L.T(loi);
        bong.gameObject.SetActive(true);
        henTatBong = Time.unscaledTime + GIAY_NOI;
        // The next line comes 3.5 s plus 3–6 s later, so lines start 6.5–9.5 s apart.
        henNoi = Time.unscaledTime + GIAY_NOI + Random.Range(3f, 6f);
    }

    void LateUpdate()
    {
        PlayerStats me = PlayerStats.Instance;
        // Without a player she is hidden, and the bubble timer is not checked either.
        if (me == null) { if (sr != null) sr.enabled = false; return; }
        if (bong != null && bong.gameObject.activeSelf && Time.unscaledTime >= henTatBong) bong.gameObject.SetActive(false);

        if (cheDo == CheDo.Cho)
        {
            Transform quanGiao = NhiemVuChinhDuLieu.TimNPCTrongScene(NhiemVu5DuLieu.NOI_CHO, me.gameObject.scene);
            // She is hidden when the warden is not in the player's scene.
            if (sr != null) sr.enabled = quanGiao != null;
            if (quanGiao == null) return;
            transform.position = quanGiao.position + (Vector3)NhiemVu5DuLieu.LECH_CHO;
            if (Time.unscaledTime >= henNoi) Noi(NhiemVu5DuLieu.BONG_CHO[luot++ % NhiemVu5DuLieu.BONG_CHO.Length]);
            return;
        }
        if (cheDo != CheDo.DiTheo) return;
        if (sr != null) sr.enabled = true;
        Vector2 vec = me.transform.position - transform.position;
        // Beyond 7 units she snaps back beside the player. Between 1.1 and 7 units she walks at 4
        // units/s in scaled time, and within 1.1 she stays put. Speech timing uses unscaled time.
        if (vec.magnitude > XA_QUA) SatNguoi();
        else if (vec.magnitude > CACH_NGUOI)
            transform.position = Vector3.MoveTowards(transform.position, me.transform.position, TOC_DO * Time.deltaTime);
        if (Time.unscaledTime >= henNoi)
        {
            string[] loi = NhiemVu5DuLieu.BongDiTheo(monDung);
            Noi(loi[luot++ % loi.Length]);
        }
    }

    void SatNguoi()
    {
        PlayerStats me = PlayerStats.Instance;
        // Places her slightly left of and above the player.
        if (me != null) transform.position = me.transform.position + new Vector3(-0.9f, 0.1f, 0f);
    }
}
