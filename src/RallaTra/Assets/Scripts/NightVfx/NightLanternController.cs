using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Đèn của thợ săn trong Ban Đêm.
///
/// Trong map săn: một quầng sáng NHỎ luôn bám người chơi, cộng thêm đèn dầu khi được bật.
/// Vòng sáng lớn của đèn dầu là thứ duy nhất làm ma hiện ra.
/// Dầu yếu thì đèn chập chờn, người chơi tự biết sắp hụt tầm nhìn.
///
/// Tầm sáng lấy từ PlayerNightHunter; script này chỉ đổi màu + độ sáng theo IsInHunterMap.
/// Để trống 2 đèn thì script tự dựng lúc chạy, vẽ lại màu là xong.
/// </summary>
public class NightLanternController : MonoBehaviour
{
    [Header("Nguồn sáng (để trống thì tự tạo lúc chạy)")]
    [Tooltip("Quầng sáng nhỏ luôn bám người khi ở trong map săn.")]
    [Label("Đèn vùng nhìn")]
    public Light2D visionLight;
    [Tooltip("Vòng sáng lớn của đèn dầu — thứ duy nhất làm ma hiện ra.")]
    [Label("Đèn dầu")]
    public Light2D lanternLight;

    [Header("Vùng nhìn (khi tắt đèn)")]
    [Label("Màu vùng nhìn")]
    public Color visionColor = new Color(0.45f, 0.55f, 0.75f);
    [Label("Độ sáng vùng nhìn", 0f, 2f)]
    public float visionIntensity = 0.55f;

    [Header("Đèn dầu")]
    [Label("Màu đèn dầu")]
    public Color lanternColor = new Color(1f, 0.82f, 0.45f);
    [Label("Độ sáng đèn dầu", 0f, 3f)]
    public float lanternIntensity = 1.35f;
    [Label("Lõi sáng đặc", 0f, 0.9f)]
    public float innerRatio = 0.22f;       // tỷ lệ bán kính lõi sáng đặc
    [Label("Độ mềm mép", 0f, 1f)]
    public float falloff = 0.75f;

    [Header("Nhấp nháy ngọn lửa")]
    [Label("Độ nhấp nháy", 0f, 1f)]
    public float flickerAmount = 0.14f;    // 0 = không nhấp, 1 = chập chờn
    [Label("Tốc độ nhấp nháy")]
    public float flickerSpeed = 5.5f;
    [Label("Tốc độ bật/tắt mượt")]
    public float fadeSpeed = 6f;

    [Header("Cảnh báo sắp cạn dầu")]
    [Tooltip("Dầu dưới mức này (phần trăm) thì đèn chập chờn hẳn lên cho người chơi biết.")]
    [Label("Ngưỡng dầu yếu (%)", 0f, 1f)]
    public float lowOilPercent = 0.2f;

    private PlayerNightHunter hunter;
    private float lanternOnAmount;
    private float visionOnAmount;
    private float seed;

    void Awake()
    {
        hunter = GetComponent<PlayerNightHunter>();
        seed = Random.Range(0f, 100f);

        // Tiến trình server thì không cần đèn.
        if (Application.isPlaying && IsServerProcess()) { enabled = false; return; }

        EnsureLights();
    }

    /// <summary>Tự tạo đèn còn trống và cấu hình tĩnh một lần.</summary>
    void EnsureLights()
    {
        if (visionLight == null) visionLight = CreateLight("NightVisionLight");
        if (lanternLight == null) lanternLight = CreateLight("NightLanternLight");

        // Cấu hình một lần; cả hai bắt đầu tắt, còn lại đổi theo map.
        ApplyStatic(visionLight, visionColor, 2.2f, 0.35f, 0.9f);
        ApplyStatic(lanternLight, lanternColor, 5f, innerRatio, falloff);
        // Both lights start dark and disabled; Update fades them in.
        visionLight.intensity = 0f;
        lanternLight.intensity = 0f;
        visionLight.enabled = false;
        lanternLight.enabled = false;
    }

    Light2D CreateLight(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.zero;
        return go.AddComponent<Light2D>();
    }

    void ApplyStatic(Light2D l, Color col, float radius, float inner, float fall)
    {
        if (l == null) return;
        l.lightType = Light2D.LightType.Point;
        l.color = col;
        l.pointLightInnerRadius = radius * inner;
        l.pointLightOuterRadius = Mathf.Max(0.01f, radius);
        l.pointLightInnerAngle = 360f;
        l.pointLightOuterAngle = 360f;
        l.falloffIntensity = fall;
    }

    void Update()
    {
        if (hunter == null || visionLight == null || lanternLight == null) return;

        bool inMap = hunter.IsInHunterMap;
        // The lantern only shows inside the hunter map, even if LanternActive is true elsewhere.
        bool lanternOn = inMap && hunter.LanternActive;

        // Bật/tắt mượt thay vì chớp tắt, không bị giật.
        visionOnAmount = Mathf.MoveTowards(visionOnAmount, inMap ? 1f : 0f, fadeSpeed * Time.deltaTime);
        lanternOnAmount = Mathf.MoveTowards(lanternOnAmount, lanternOn ? 1f : 0f, fadeSpeed * Time.deltaTime);

        // Tầm sáng lấy thẳng từ hunter, phòng khi nó đổi lúc chơi.
        float r = Mathf.Max(0.5f, hunter.lanternRadius.Value);
        lanternLight.pointLightOuterRadius = r;
        lanternLight.pointLightInnerRadius = r * innerRatio;

        // Nhấp nháy + cảnh báo dầu yếu.
        float flick = 1f;
        float flickerMix = flickerAmount;
        float maxOil = hunter.maxOil.Value;
        // The maxOil > 0 check avoids dividing by zero. 20 of 100 oil is 0.2, which meets the 0.2
        // threshold and raises the flicker to at least 0.45.
        if (maxOil > 0f && hunter.oil.Value / maxOil <= lowOilPercent)
            flickerMix = Mathf.Max(flickerMix, 0.45f);            // dầu cạn: chập chờn rõ

        if (flickerMix > 0.001f)
        {
            float n = Mathf.PerlinNoise(seed, Time.time * flickerSpeed);
            // flick runs from 1-flickerMix to 1: a mix of 0.45 gives 0.55..1.
            flick = 1f - flickerMix + flickerMix * n;             // dao động quanh 1
        }

        visionLight.intensity = visionIntensity * visionOnAmount;
        lanternLight.intensity = lanternIntensity * flick * lanternOnAmount;

        // Chỉ bật light đang có độ sáng; light 0 mà vẫn enabled cũng không gây hại,
        // nhưng tắt hẳn giúp URP bỏ qua hoàn toàn.
        SetEnabled(visionLight, visionOnAmount > 0.001f);
        SetEnabled(lanternLight, lanternOnAmount > 0.001f);
    }

    void SetEnabled(Light2D l, bool on) { if (l != null && l.enabled != on) l.enabled = on; }

    /// <summary>Client mới dựng đèn; bản server tắt component để không có đèn trên đó.</summary>
    static bool IsServerProcess()
    {
        // Matches -server in any letter case.
        var args = System.Environment.GetCommandLineArgs();
        foreach (var a in args)
            if (a.ToLower() == "-server") return true;
        return false;
    }
}
