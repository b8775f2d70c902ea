using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class SurvivalDamageText : MonoBehaviour
{
    /// <summary>
    /// Created lazily by Hien and kept across scene loads, so it and its pooled texts survive scene
    /// changes.
    /// </summary>
    private static SurvivalDamageText May;
    private const float GIAY_SONG = 0.85f;

    /// <summary>Nảy chữ sát thương; chí mạng thì chữ to hơn, màu vàng, có dấu "!".</summary>
    public static void Hien(Vector3 vt, float satThuong, bool chiMang, Color mau)
    {
        // Zero or negative damage shows nothing.
        if (satThuong <= 0f) return;
        if (May == null)
        {
            GameObject g = new GameObject("SurvivalDamageText");
            May = g.AddComponent<SurvivalDamageText>();
            DontDestroyOnLoad(g);
        }
        May.Ve(vt, satThuong, chiMang, mau);
    }

    private void Ve(Vector3 vt, float st, bool chiMang, Color mau)
    {
        // Inactive texts are reused. New ones are parented under this object so they share its
        // lifetime.
        Chu c = LayRoi();
        c.go.transform.position = vt + new Vector3(Random.Range(-0.25f, 0.25f), 0.35f, 0f);
        c.go.SetActive(true);
        // "{0:0}" rounds to a whole number.
        c.chu.text = chiMang ? string.Format("{0:0}!", st) : string.Format("{0:0}", st);
        c.chu.color = chiMang ? new Color(1f, 0.85f, 0.2f) : mau;
        c.coGoc = chiMang ? 0.16f : 0.1f;
        c.go.transform.localScale = Vector3.one * c.coGoc;
        // Bay lệch ngẫu nhiên sang trái/phải và bay lên (chí mạng bay nhanh hơn).
        c.bay = new Vector3(Random.Range(-0.35f, 0.35f), chiMang ? 1.9f : 1.4f, 0f);
        c.hetSong = Time.time + GIAY_SONG;
    }

    private SurvivalDamageText.Chu LayRoi()
    {
        for (int i = 0; i < kho.Count; i++)
        {
            Chu c = kho[i];
            if (c.go != null && !c.go.activeSelf) return c;
        }
        GameObject g = new GameObject("so");
        g.transform.SetParent(transform, false);
        TextMesh t = g.AddComponent<TextMesh>();
        t.fontSize = 64;
        t.characterSize = 1f;
        t.anchor = TextAnchor.LowerCenter;
        t.alignment = TextAlignment.Center;
        t.fontStyle = FontStyle.Bold;
        // Order 900 draws above the fog ring, which uses 450.
        g.GetComponent<MeshRenderer>().sortingOrder = 900;
        Chu moi = new Chu { go = g, chu = t };
        kho.Add(moi);
        return moi;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < kho.Count; i++)
        {
            Chu c = kho[i];
            if (c.go == null || !c.go.activeSelf) continue;
            float conLai = c.hetSong - Time.time;
            // Deactivating the text returns it to the pool for LayRoi.
            if (conLai <= 0f) { c.go.SetActive(false); continue; }
            c.go.transform.position += c.bay * dt;                       // bay rồi chậm dần
            // Velocity decays toward zero each frame, which gives the slowing drift.
            c.bay = Vector3.Lerp(c.bay, Vector3.zero, dt * 2.2f);
            float nua = conLai / GIAY_SONG;
            Color mau = c.chu.color;
            // Alpha is twice the remaining fraction, so a text stays opaque for the first half of
            // its life, then fades. With 0.2s left, 0.2 / 0.85 ≈ 0.235 gives alpha ≈ 0.47.
            mau.a = Mathf.Clamp01(nua * 2f);                             // mờ dần
            c.chu.color = mau;
            // The scale goes from coGoc × 1.0 at spawn down to coGoc × 0.85 at expiry, because
            // GIAY_SONG doubles as the base factor here.
            c.go.transform.localScale = Vector3.one * c.coGoc * (GIAY_SONG + nua * 0.15f);
        }
    }

    private class Chu
    {
        public GameObject go;
        public TextMesh chu;
        public float hetSong;
        public Vector3 bay;
        public float coGoc;
    }
    /// <summary>
    /// The pool only grows; entries are never removed.
    /// </summary>
    private readonly List<SurvivalDamageText.Chu> kho = new List<Chu>();
}

/// <summary>
/// Bóng tối phía máy khách trong trận sinh tồn: tắt đèn toàn cục của scene, thay bằng đèn quanh chân
/// và nón sáng theo hướng nhìn, vẽ vòng bo. Tắt thì trả lại độ sáng cũ.
/// </summary>
public class SurvivalDarkness : MonoBehaviour
{
    public static SurvivalDarkness Instance { get; private set; }

    // Tự sinh sau khi nạp scene đầu; server thì không sinh.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void TuSinh()
    {
        // AfterSceneLoad runs once, after the first scene loads. The object is then kept across
        // later scene loads.
        if (Instance != null) return;
        if (LaServer()) return;
        GameObject g = new GameObject("SurvivalDarkness");
        Instance = g.AddComponent<SurvivalDarkness>();
        DontDestroyOnLoad(g);
    }

    // Bị hủy thì trả lại độ sáng cũ.
    private void OnDestroy()
    {
        TraLaiSang();
        if (Instance == this) Instance = null;
    }

    // Thoát game cũng phải trả lại độ sáng cũ.
    private void OnApplicationQuit()
    {
        TraLaiSang();
    }

    /// <summary>Bật đèn soi rộng trong một khoảng thời gian (tối thiểu 0,5s).</summary>
    public void BatDenSoi(float giay)
    {
        // Calls always push the expiry out from now; they never extend an earlier one.
        hetDenSoi = Time.time + Mathf.Max(0.5f, giay);
    }

    /// <summary>Nhân tạm bán kính tầm nhìn (0,2–3) trong một khoảng thời gian.</summary>
    public static void DatTamNhin(float heSo, float giay)
    {
        // After expiry the factor reverts to 1 in HeSoTamNhin.
        heSoTam = Mathf.Clamp(heSo, 0.2f, 3f);
        hetHeSoTam = Time.time + Mathf.Max(0.1f, giay);
    }

    public static float HeSoTamNhin()
    {
        float h = Time.time < hetHeSoTam ? heSoTam : 1f;
        // Biến cố 2: tầm nhìn thu hẹp lại.
        if (PlayerSurvival.TranCuoi.bienCo == 2) h *= 0.75f;
        return h;
    }
    // Độ sáng gốc của các đèn đã tắt, để trả lại khi thoát chế độ tối.
    private readonly Dictionary<Light2D, float> luuSang
        = new Dictionary<Light2D, float>();
    /// <summary>
    /// This is a reusable buffer, because luuSang cannot be modified while it is being enumerated.
    /// </summary>
    private readonly List<Light2D> chetRoi = new List<Light2D>();

    /// <summary>Điểm có nằm trong tầm nhìn của người chơi trên máy này không.</summary>
    public static bool TrongTamNhin(Vector3 diem)
    {
        SurvivalLookAsset look = SurvivalLookAsset.Lay();
        if (!look.batBongToi) return true;
        SurvivalFighter moi = SurvivalFighter.Local;
        if (moi == null) return true; // chưa có nhân vật -> coi như thấy.
        Vector2 d = (Vector2)diem - (Vector2)moi.transform.position;
        float m = d.magnitude;
        float heSo = HeSoTamNhin();
        // The checks run in order. The feet radius always counts. An active searchlight replaces
        // the cone test with a full circle. Otherwise both distance and angle must pass.
        if (m <= look.tamQuanhChan * heSo) return true;                      // quanh chân.
        if (Instance != null && Time.time < Instance.hetDenSoi)
            return m <= look.tamDenSoi * heSo;                               // đèn soi: bán kính rộng.
        if (m > look.tamNhin * heSo) return false;
        Vector2 h = SurvivalHUD.HuongNhin;
        // With no facing direction, only the feet radius is visible.
        if (h.sqrMagnitude < 0.0001f) return false; // chưa có hướng nhìn -> không thấy xa.
        // 12° of slack is added to each side of the half-angle: a gocNhin of 60 accepts points
        // within 42° of facing.
        return Vector2.Angle(h.normalized, d / Mathf.Max(0.0001f, m)) <= look.gocNhin * 0.5f + 12f;
    }

    private Light2D denNen, denQuat, denChan; // denNen = đèn nền Global; denQuat = nón theo hướng nhìn; denChan = vòng quanh chân
    private float gocHienTai = LECH_GOC_DEN;
    private LineRenderer vongSuong;
    private SurvivalFogSmoke khoiSuong;
    private bool dangToi;
    private float hanQuetLai;
    private const float CHU_KY_QUET = 1.5f;
    private float hetDenSoi; // hạn đèn soi rộng.
    private static float hetHeSoTam; // hạn hệ số tầm nhìn tạm.
    private static float heSoTam = 1f; // hệ số tầm nhìn tạm.
    private const float LECH_GOC_DEN = -90f;

    private void LateUpdate()
    {
        SurvivalLookAsset look = SurvivalLookAsset.Lay();
        SurvivalFighter moi = SurvivalFighter.Local;
        bool phaiToi = look.batBongToi && moi != null;
        if (phaiToi != dangToi)
        {
            // The rescan timer restarts whenever darkness turns on.
            if (phaiToi) { LamToi(); hanQuetLai = CHU_KY_QUET; }
            else { TraLaiSang(); TatDen(); }
            dangToi = phaiToi;
            if (!phaiToi) return;
        }
        // Passing null hides the ring and the fog when darkness is off.
        if (!dangToi) { VeVongSuong(null); return; }

        hanQuetLai -= Time.deltaTime;
        if (hanQuetLai <= 0f)
        {
            hanQuetLai = CHU_KY_QUET;
            // Rescanning every CHU_KY_QUET seconds catches Global lights that appear after
            // darkness began.
            LamToi();
        }
        CapNhatDen(moi, look);
        VeVongSuong(moi, look);
    }

    // Tắt mọi Light2D kiểu Global (trừ đèn nền của mình) và ghi lại độ sáng gốc.
    private void LamToi()
    {
        // Inactive lights are not found, so they are neither recorded nor dimmed.
        foreach (Light2D den in FindObjectsByType<Light2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (den == null) continue;
            if (den.lightType != Light2D.LightType.Global) continue;
            // Skipping the own base light keeps it from being zeroed and from being restored to a
            // stale value.
            if (den == denNen) continue;
            // Only the first intensity seen is stored, so later rescans do not overwrite the
            // original with 0.
            if (!luuSang.ContainsKey(den)) luuSang[den] = den.intensity;
            if (!Mathf.Approximately(den.intensity, 0f)) den.intensity = 0f;
        }
        // Thu gọn những Light2D đã bị huỷ.
        chetRoi.Clear();
        foreach (KeyValuePair<Light2D, float> kv in luuSang)
            if (kv.Key == null) chetRoi.Add(kv.Key);
        foreach (Light2D den in chetRoi) luuSang.Remove(den);
    }

    private void TraLaiSang()
    {
        foreach (KeyValuePair<Light2D, float> kv in luuSang)
            if (kv.Key != null) kv.Key.intensity = kv.Value;
        luuSang.Clear();
        // Resetting dangToi lets the next LateUpdate re-darken if darkness is still wanted.
        dangToi = false;
    }

    /// <summary>
    /// Cập nhật đèn nền Global, đèn chân tròn quanh người và nón sáng xoay theo hướng nhìn.
    /// </summary>
    private void CapNhatDen(SurvivalFighter moi, SurvivalLookAsset look)
    {
        if (denNen == null)
        {
            // Created as a child and switched to Global; LamToi skips it by reference.
            denNen = TaoDen("SV_DenNen", transform);
            denNen.lightType = Light2D.LightType.Global;
        }
        denNen.intensity = look.sangNen;
        denNen.enabled = true;
        if (denQuat == null) denQuat = TaoDiem("SV_Quat", 0.95f);
        if (denChan == null) denChan = TaoDiem("SV_Chan", 0.7f);
        Vector3 vt = moi.transform.position;
        denQuat.transform.position = vt;
        denChan.transform.position = vt;

        float heSo = HeSoTamNhin();
        // Đèn chân: tròn đủ 360°, bán kính tamQuanhChan.
        denChan.pointLightInnerAngle = 360f;
        denChan.pointLightOuterAngle = 360f;
        denChan.pointLightOuterRadius = look.tamQuanhChan * heSo;
        // The bright core covers 35% of the feet radius.
        denChan.pointLightInnerRadius = look.tamQuanhChan * 0.35f * heSo;
        denChan.enabled = true;

        bool denSoi = Time.time < hetDenSoi;
        float gocSpot = denSoi ? 360f : look.gocNhin;
        denQuat.pointLightOuterAngle = gocSpot;
        // While the searchlight is active, the cone becomes a full circle with the wider radius.
        denQuat.pointLightInnerAngle = denSoi ? 360f : gocSpot * 0.75f;
        denQuat.pointLightOuterRadius = (denSoi ? look.tamDenSoi : look.tamNhin) * heSo;
        denQuat.pointLightInnerRadius = 0.2f;
        denQuat.enabled = true;

        // Nón sáng xoay theo hướng nhìn; chưa có hướng thì nhìn xuống.
        Vector2 huong = SurvivalHUD.HuongNhin;
        if (huong.sqrMagnitude < 0.0001f) huong = Vector2.down;
        // LECH_GOC_DEN shifts the Atan2 angle, measured from +x, by −90°. For Vector2.down the
        // result is −180°.
        float goc = Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg + LECH_GOC_DEN;
        // LerpAngle takes the shortest way around, so the cone never spins the long way when
        // crossing ±180°.
        gocHienTai = Mathf.LerpAngle(gocHienTai, goc, Time.deltaTime * 14f);
        denQuat.transform.rotation = Quaternion.Euler(0f, 0f, gocHienTai);
    }

    private void TatDen()
    {
        if (denNen != null) denNen.enabled = false;
        if (denQuat != null) denQuat.enabled = false;
        if (denChan != null) denChan.enabled = false;
        if (vongSuong != null) vongSuong.enabled = false;
        if (khoiSuong != null) khoiSuong.Hien(false);
    }

    private Light2D TaoDiem(string ten, float manh)
    {
        Light2D d = TaoDen(ten, transform);
        d.lightType = Light2D.LightType.Point;
        d.intensity = manh;
        d.falloffIntensity = 0.7f;
        d.color = new Color(1f, 0.96f, 0.85f);
        return d;
    }

    private static Light2D TaoDen(string ten, Transform cha)
    {
        GameObject g = new GameObject(ten);
        g.transform.SetParent(cha, false);
        return g.AddComponent<Light2D>();
    }

    /// <summary>
    /// Vẽ khói sương quanh vòng bo và, nếu bật, đường viền vòng bo đổi màu theo khoảng cách tới tâm.
    /// </summary>
    private void VeVongSuong(SurvivalFighter toi, SurvivalLookAsset look = null)
    {
        if (look == null) look = SurvivalLookAsset.Lay();
        SVTranMsg ap = PlayerSurvival.TranCuoi;
        // The ring shows only with a local fighter, a radius above 0.1 and pha equal to 3.
        bool coVong = toi != null && ap.banKinhBo > 0.1f && ap.pha == 3;
        if (!coVong)
        {
            if (vongSuong != null) vongSuong.enabled = false;
            if (khoiSuong != null) khoiSuong.Hien(false);
            return;
        }

        if (khoiSuong == null)
        {
            GameObject g = new GameObject("SV_KhoiSuong");
            g.transform.SetParent(transform, false);
            khoiSuong = g.AddComponent<SurvivalFogSmoke>();
        }
        khoiSuong.Hien(true);
        khoiSuong.DatKieu(look.mauKhoi, look.hatMoiDonVi, look.tranHat);
        khoiSuong.Dat(ap.tamBo, ap.banKinhBo);

        if (!look.veDuongVien)
        {
            if (vongSuong != null) vongSuong.enabled = false;
            return;
        }
        if (vongSuong == null) vongSuong = TaoVong();
        vongSuong.enabled = true;
        // There are 73 points because loop is off, so the last point repeats the first to close
        // the circle at 5° per segment.
        vongSuong.positionCount = 73;
        for (int i = 0; i <= 72; i++)
        {
            float goc = i / 72f * Mathf.PI * 2f;
            vongSuong.SetPosition(i, new Vector3(ap.tamBo.x + Mathf.Cos(goc) * ap.banKinhBo, ap.tamBo.y + Mathf.Sin(goc) * ap.banKinhBo, 0f));
        }
        // This is the fraction of the radius from the centre, clamped to 0..1. The Max(1) guards
        // tiny radii. For example, 15 units out on a radius of 20 gives 0.75.
        float cuongDo = Mathf.Clamp01(Vector2.Distance(toi.transform.position, ap.tamBo) / Mathf.Max(1f, ap.banKinhBo));
        // The pulse speeds up from 2 to 8 rad/s near the edge. Its factor swings between 0.1 and
        // 1.
        float xungDoc = 0.55f + 0.45f * Mathf.Sin(Time.time * (2f + cuongDo * 6f));
        Color mau = Color.Lerp(new Color(0.45f, 0.75f, 1f), new Color(1f, 0.35f, 0.3f), cuongDo);
        mau.a = Mathf.Lerp(0.35f, 0.95f, cuongDo) * xungDoc;
        vongSuong.startColor = vongSuong.endColor = mau;
        vongSuong.widthMultiplier = Mathf.Lerp(0.18f, 0.42f, cuongDo);
    }

    private LineRenderer TaoVong()
    {
        GameObject g = new GameObject("SV_VongSuong");
        g.transform.SetParent(transform, false);
        LineRenderer vong = g.AddComponent<LineRenderer>();
        vong.useWorldSpace = true;
        vong.loop = false;
        vong.numCapVertices = 2;
        vong.alignment = LineAlignment.View;
        vong.sortingOrder = 450;
        // If the shader is not found, the renderer keeps its default material.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null) vong.material = new Material(shader);
        return vong;
    }

    private static bool LaServer()
    {
        // The match is case-insensitive via ToLower.
        foreach (string tham in System.Environment.GetCommandLineArgs()) if (tham.ToLower() == "-server") return true;
        return false;
    }

}
