using UnityEngine;

/// <summary>
/// Vẽ chỉ báo tầm tấn công cho nút nhắm bằng các LineRenderer ở thế giới: một nét cho thân, một nét
/// cho đầu mũi tên và một vòng mờ chỉ tầm ném. Gọi <c>An</c> để giấu và gọi <c>Hien</c> theo khung
/// để vẽ.
/// </summary>
public class SurvivalAimIndicator : MonoBehaviour
{
    [Header("Màu")]
    public Color mauThan = new Color(1f, 0.85f, 0.25f, 0.85f);
    public Color mauVung = new Color(1f, 0.55f, 0.15f, 0.55f);
    /// <summary>
    /// Độ dày nét vẽ, đơn vị thế giới.
    /// </summary>
    [Tooltip("Độ dày nét vẽ, đơn vị thế giới.")]
    public float doDay = 0.09f;

    private LineRenderer than;
    private LineRenderer dau;
    private SVNutNham.KieuChiBao kieu;
    private float tam = 3f;
    private float gocQuet = 90f;
    private float banKinhNo = 2f;
    private LineRenderer vongTam; // Vòng mờ chỉ tầm ném của chiêu ném.

    void Awake()
    {
        than = Tao("Than", 40);
        dau = Tao("Dau", 3);
        vongTam = Tao("VongTam", 49);
        An();
    }

    private LineRenderer Tao(string ten, int soDiem)
    {
        var go = new GameObject(ten);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.positionCount = soDiem;
        // Width is read only here in Awake, so later changes to doDay do not reach existing lines.
        lr.widthMultiplier = doDay;
        lr.numCapVertices = 2;
        lr.textureMode = LineTextureMode.Stretch;
        lr.alignment = LineAlignment.View;
        var shader = Shader.Find("Sprites/Default");
        if (shader != null) lr.material = new Material(shader);
        lr.sortingOrder = 500;
        return lr;
    }

    /// <summary>
    /// Đặt kiểu và kích thước chỉ báo. Kích thước được kẹp ở mức nhỏ nhất.
    /// </summary>
    public void DatKieu(SVNutNham.KieuChiBao k, float tamMoi, float gocQuetMoi, float banKinhNoMoi = 0f)
    {
        kieu = k;
        tam = Mathf.Max(0.5f, tamMoi);
        gocQuet = Mathf.Max(10f, gocQuetMoi);
        // The default banKinhNo of 0 becomes 0.3, so the blast circle always has a visible size.
        banKinhNo = Mathf.Max(0.3f, banKinhNoMoi);
    }

    /// <summary>
    /// Giấu chỉ báo đi.
    /// </summary>
    public void An()
    {
        if (than != null) than.enabled = false;
        if (dau != null) dau.enabled = false;
        if (vongTam != null) vongTam.enabled = false;
    }

    /// <summary>
    /// Vẽ chỉ báo từ gốc theo hướng; hướng gần bằng không thì giấu chỉ báo. <paramref name="phan"/> chỉ
    /// dùng cho kiểu ném, là tỉ lệ của tầm tới vị trí đáp dự kiến.
    /// </summary>
    public void Hien(Vector2 goc, Vector2 huong, float phan = 1f)
    {
        if (than == null || dau == null) return;
        // This squared threshold means lengths under 0.01; it also keeps normalizing off a zero
        // vector.
        if (huong.sqrMagnitude < 0.0001f) { An(); return; }
        huong = huong.normalized;
        // The range ring is hidden every frame and only VeNem turns it back on, so it never shows
        // for other kinds.
        if (vongTam != null) vongTam.enabled = false;
        than.enabled = true;
        than.startColor = than.endColor = kieu == SVNutNham.KieuChiBao.DuongThang ? mauThan : mauVung;
        switch (kieu)
        {
            case SVNutNham.KieuChiBao.DuongThang: VeThang(goc, huong); break;
            case SVNutNham.KieuChiBao.HinhQuat: VeQuat(goc, huong); break;
            case SVNutNham.KieuChiBao.VongTron: VeNem(goc, huong, phan); break;
        }
    }

    private void VeThang(Vector2 goc, Vector2 huong)
    {
        Vector2 ngon = goc + huong * tam;
        than.positionCount = 2;
        than.SetPosition(0, goc);
        than.SetPosition(1, ngon);
        VeDauMuiTen(ngon, huong);
    }

    private void VeQuat(Vector2 goc, Vector2 huong)
    {
        const int soBuoc = 18;
        float nua = gocQuet * 0.5f;
        float gocTam = Mathf.Atan2(huong.y, huong.x) * Mathf.Rad2Deg;
        // The point count is the origin, 19 arc points and the origin again, so 21 points draw a
        // closed wedge.
        than.positionCount = soBuoc + 3;
        than.SetPosition(0, goc);
        for (int ii = 0; ii <= soBuoc; ii++)
        {
            // With gocQuet 90 the arc runs from 45 degrees below the aim to 45 above, in 5-degree
            // steps.
            float a = (gocTam - nua + gocQuet * ii / soBuoc) * Mathf.Deg2Rad;
            than.SetPosition(ii + 1, goc + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * tam);
        }
        than.SetPosition(soBuoc + 2, goc);
        VeDauMuiTen(goc + huong * tam, huong);
    }

    private void VeNem(Vector2 goc, Vector2 huong, float phan)
    {
        // Vòng chỉ tầm nổ quanh điểm đáp dự kiến.
        float dd = Mathf.Clamp01(phan) * tam;
        // For example, phan 0.5 with tam 3 puts the point 1.5 units out; phan outside 0 to 1 is
        // clamped.
        Vector2 dich = goc + huong * dd;
        dich = SurvivalVaCham.DiemChan(goc, dich);
        const int soDoan = 28;
        // 29 points for 28 segments, so the last point repeats the first and the circle closes.
        than.positionCount = soDoan + 1;
        for (int ii = 0; ii <= soDoan; ii++)
        {
            float a = ii / (float)soDoan * Mathf.PI * 2f;
            than.SetPosition(ii, dich + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * banKinhNo);
        }
        if (vongTam != null)
        {
            vongTam.enabled = true;
            vongTam.startColor = vongTam.endColor = new Color(mauVung.r, mauVung.g, mauVung.b, 0.30f);
            // Awake creates this ring with 49 points, so soV is 48 and the last point lands on the
            // first, closing the ring.
            int soV = vongTam.positionCount - 1;
            for (int ii = 0; ii <= soV; ii++)
            {
                float a = ii / (float)soV * Mathf.PI * 2f;
                vongTam.SetPosition(ii, goc + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * tam);
            }
        }
        VeDauMuiTen(dich, huong);
    }

    private void VeDauMuiTen(Vector2 dinh, Vector2 huong)
    {
        // Arrow size follows range within limits: tam 3 gives 0.66, tam 0.5 gives 0.11 and is
        // raised to 0.25.
        float dai = Mathf.Clamp(tam * 0.22f, 0.25f, 0.7f);
        Vector2 vuong = -huong * dai;
        Vector2 ngang = new Vector2(-huong.y, huong.x) * dai * 0.55f;
        dau.enabled = true;
        dau.startColor = dau.endColor = mauThan;
        dau.positionCount = 3;
        dau.SetPosition(0, dinh + vuong + ngang);
        dau.SetPosition(1, dinh);
        dau.SetPosition(2, dinh + vuong - ngang);
    }
}
