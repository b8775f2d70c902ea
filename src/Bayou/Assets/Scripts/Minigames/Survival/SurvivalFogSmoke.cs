using UnityEngine;

/// <summary>
/// Khói Sương Quên cuộn quanh mép vòng bo (SurvivalDarkness dựng và cập nhật).
/// Hạt sinh trên viền vòng tròn, số hạt theo chu vi (hạt mỗi đơn vị), không quá trần hạt.
/// </summary>
public class SurvivalFogSmoke : MonoBehaviour
{
    private ParticleSystem he;
    private Color mau = new Color(0.72f, 0.35f, 1f);
    private float hatMoiDonVi = 1.6f;
    private float tranHat = 260f;
    private Vector2 tam;
    private float banKinh = -1f;

    private void Awake()
    {
        he = gameObject.AddComponent<ParticleSystem>();
        var main = he.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3f);
        var shape = he.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radiusThickness = 0f;          // chỉ sinh trên viền
        var r = GetComponent<ParticleSystemRenderer>();
        if (r != null)
        {
            r.sortingOrder = 440;
            var sh = Shader.Find("Sprites/Default");
            if (sh != null) r.sharedMaterial = new Material(sh);
        }
        ApKieu();
    }

    public void Hien(bool hien)
    {
        if (he == null) return;
        if (hien && !he.isPlaying) he.Play();
        else if (!hien && he.isPlaying) he.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    public void DatKieu(Color mauKhoi, float hat, float tran)
    {
        if (mauKhoi == mau && Mathf.Approximately(hat, hatMoiDonVi) && Mathf.Approximately(tran, tranHat)) return;
        mau = mauKhoi;
        hatMoiDonVi = hat;
        tranHat = tran;
        ApKieu();
    }

    /// Đặt tâm và bán kính vòng bo hiện tại.
    public void Dat(Vector2 tamBo, float banKinhBo)
    {
        if (tamBo == tam && Mathf.Approximately(banKinhBo, banKinh)) return;
        tam = tamBo;
        banKinh = banKinhBo;
        transform.position = tam;
        var shape = he.shape;
        shape.radius = banKinh;
        ApKieu();
    }

    private void ApKieu()
    {
        if (he == null) return;
        var main = he.main;
        main.startColor = new Color(mau.r, mau.g, mau.b, 0.35f);
        main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(tranHat));
        var em = he.emission;
        float chuVi = 2f * Mathf.PI * Mathf.Max(0f, banKinh);
        // Mỗi hạt sống ~3 giây: nhịp sinh giữ số hạt trên viền ≈ chu vi × hạt mỗi đơn vị, không quá trần.
        em.rateOverTime = Mathf.Min(chuVi * hatMoiDonVi, tranHat) / 3f;
    }
}
