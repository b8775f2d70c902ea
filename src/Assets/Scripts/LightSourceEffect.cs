/*
 * Drives a URP Light2D point light shaped as a full circle or a cone, with optional Perlin-noise
 * flicker of brightness and radius and optional night-only switching. OnEnable copies the
 * inspector values into the light once through Build. Each frame, Update then moves onAmount
 * toward a target and multiplies it with the flicker to set the light's intensity. In play mode
 * the light starts dark and fades in, while in the editor it shows at full brightness. A process
 * started with a -server argument disables the component before any of this runs.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Nguồn sáng 2D — gắn vào BẾP LÒ, ĐÈN LỒNG, LỬA TRẠI.
///
/// Dùng Unity Light2D kiểu Point.
///
/// Hai chế độ hình dạng:
///   1) Tròn đều xung quanh  — đèn, lửa.
///   2) NÓN hắt ra theo một hướng — BẾP LÒ. Góc mở lấy từ coneAngle, mép mềm theo coneSoftness,
///      hướng chiếu theo directionDegrees.
///
/// Có nhấp nháy (độ sáng + bán kính) và tuỳ chọn chỉ bật ban đêm.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(Light2D))]
public class LightSourceEffect : MonoBehaviour
{
    [Header("Vùng sáng")]
    [Tooltip("Màu ánh sáng. Vàng ấm cho đèn/lửa, có thể lạnh cho đèn ma.")]
    [Label("Màu ánh sáng")]
    public Color color = new Color(1f, 0.82f, 0.5f);
    [Tooltip("Bán kính vùng sáng.")]
    [Label("Bán kính vùng sáng")]
    public float radius = 3f;
    [Tooltip("Độ sáng.")]
    [Label("Độ sáng")]
    public float intensity = 1f;
    [Tooltip("Lõi sáng đặc bao nhiêu (tỉ lệ so với bán kính).")]
    [Label("Lõi đặc", 0f, 0.9f)]
    public float innerRatio = 0.25f;
    [Tooltip("Độ mềm của mép (cao = mép mờ mượt).")]
    [Label("Độ mềm mép", 0f, 1f)]
    public float falloff = 0.7f;

    [Header("Hình dạng (cho bếp lò)")]
    [Tooltip("Bật = ánh sáng hình nón/tam giác hắt ra như miệng lò. Tắt = vòng tròn quanh nguồn.")]
    [Label("Ánh sáng tam giác")]
    public bool coneShape = false;
    [Tooltip("Góc mở của nón (nhỏ = tam giác hẹp, lớn = xoè rộng).")]
    [Label("Góc toả", 10f, 180f)]
    public float coneAngle = 70f;
    [Tooltip("Mép nón mềm bao nhiêu.")]
    [Label("Mềm mép nón", 0f, 1f)]
    public float coneSoftness = 0.4f;
    [Tooltip("Hướng chiếu của tam giác (độ). Đổi cho tam giác quay đúng phía miệng lò.")]
    [Label("Hướng chiếu")]
    public float directionDegrees = 90f;

    [Header("Nhấp nháy (cho lửa / đèn lồng)")]
    [Tooltip("0 = sáng đều (bóng đèn). 0.35-0.6 = chập chờn như lửa.")]
    [Label("Độ nhấp nháy", 0f, 1f)]
    public float flickerAmount = 0f;
    [Tooltip("Nhấp nháy nhanh chậm.")]
    [Label("Tốc độ nhấp nháy")]
    public float flickerSpeed = 6f;
    [Tooltip("Vùng sáng phập phồng to nhỏ theo (0 = không đổi bán kính).")]
    [Label("Phập phồng bán kính", 0f, 1f)]
    public float radiusFlicker = 0.12f;

    [Header("Tự bật ban đêm")]
    [Tooltip("Bật = đèn tự sáng lúc tối, tắt lúc trời sáng. Tắt = lúc nào cũng sáng (lửa).")]
    [Label("Chỉ bật ban đêm")]
    public bool onlyAtNight = false;
    [Label("Giờ bắt đầu tối")]
    public int nightStartHour = 18;
    [Label("Giờ trời sáng")]
    public int nightEndHour = 6;
    [Tooltip("Bật/tắt mượt nhanh chậm thế nào.")]
    [Label("Tốc độ bật/tắt")]
    public float fadeSpeed = 3f;

    private Light2D light2d;
    /// <summary>
    /// Fade level from 0 (off) to 1 (full). It moves by fadeSpeed per second, so with fadeSpeed 3 a
    /// full fade takes about a third of a second.
    /// </summary>
    private float onAmount;
    /// <summary>
    /// A random offset into the noise field, so that lights placed side by side flicker out of
    /// step.
    /// </summary>
    private float seed;

    private void OnEnable()
    {
        // Server ở headless không cần ánh sáng — tắt luôn.
        if (Application.isPlaying && IsServerProcess())
        {
            enabled = false;
            return;
        }
        seed = Random.Range(0f, 100f);
        // Color, inner radius, falloff and cone angles are written only here, so inspector changes
        // to them apply when the component is enabled again. Intensity is overwritten every
        // Update, and the outer radius is too when radiusFlicker is above zero.
        Build();
    }

    private void Build()
    {
        light2d = GetComponent<Light2D>();
        if (light2d == null)
        {
            light2d = gameObject.AddComponent<Light2D>();
        }

        light2d.lightType = Light2D.LightType.Point;
        light2d.color = color;
        // Example: radius 3 with innerRatio 0.25 gives a solid core of 0.75.
        light2d.pointLightInnerRadius = radius * innerRatio;
        light2d.pointLightOuterRadius = Mathf.Max(0.01f, radius);
        light2d.falloffIntensity = falloff;
        light2d.intensity = Application.isPlaying ? 0f : intensity;

        if (coneShape)
        {
            // Nón: góc ngoài = góc mở, góc trong nhỏ hơn theo độ mềm mép; xoay GameObject để đổi hướng chiếu.
            float angle = Mathf.Clamp(coneAngle, 1f, 360f);
            light2d.pointLightOuterAngle = angle;
            // Example: coneAngle 70 with coneSoftness 0.4 gives an inner angle of 42, so the outer
            // 28 degrees fade out. Softness 0 gives a hard edge.
            light2d.pointLightInnerAngle = angle * (1f - coneSoftness);
            // The rotation is set on this GameObject's transform, so it also turns any children.
            // In circle mode the rotation is left unchanged.
            transform.localRotation = Quaternion.Euler(0f, 0f, directionDegrees);
        }
        else
        {
            light2d.pointLightOuterAngle = 360f;
            light2d.pointLightInnerAngle = 360f;
        }

        onAmount = Application.isPlaying ? 0f : 1f;
    }

    private void Update()
    {
        if (light2d == null)
        {
            return;
        }

        float target;
        if (!Application.isPlaying)
        {
            target = 1f; // xem trước sáng trong editor
        }
        else
        {
            // The target is 0 whenever EffectsSettings.Enabled is false. Otherwise it is 1, unless
            // onlyAtNight limits it to the hours that IsNight accepts.
            target = EffectsSettings.Enabled ? (onlyAtNight ? (IsNight() ? 1f : 0f) : 1f) : 0f;
        }

        onAmount = Mathf.MoveTowards(onAmount, target, fadeSpeed * Time.deltaTime);

        // Nhấp nháy mềm theo nhiễu Perlin.
        float flicker = 1f;
        if (flickerAmount > 0.001f)
        {
            float n = Mathf.PerlinNoise(seed, Time.time * flickerSpeed);
            // Example: flickerAmount 0.4 with noise 0.5 gives a multiplier of 0.8.
            flicker = 1f - flickerAmount + flickerAmount * n;
        }

        light2d.intensity = intensity * flicker * onAmount;

        // Phập phồng bán kính vùng sáng.
        if (radiusFlicker > 0.001f)
        {
            // The 37 offset and the 0.7 speed factor sample a different stretch of noise, so the
            // radius pulses out of step with the brightness. With radiusFlicker 0.12, the radius
            // stays within about 6% either side of radius.
            float n = Mathf.PerlinNoise(seed + 37f, Time.time * flickerSpeed * 0.7f);
            float f = 1f - radiusFlicker * 0.5f + radiusFlicker * n;
            light2d.pointLightOuterRadius = Mathf.Max(0.01f, radius * f);
        }

        // The Light2D component turns off once the fade reaches zero, and on again as soon as
        // onAmount rises.
        bool shouldBeEnabled = onAmount > 0.001f;
        if (light2d.enabled != shouldBeEnabled)
        {
            light2d.enabled = shouldBeEnabled;
        }
    }

    private bool IsNight()
    {
        if (TimeManager.Instance == null)
        {
            return false;
        }

        int hour = TimeManager.Instance.currentHour.Value;
        // A window that crosses midnight, such as 18 to 6, counts hours 18–23 and 0–5 as night.
        // Equal start and end hours count no hour as night.
        if (nightStartHour > nightEndHour)
        {
            return hour >= nightStartHour || hour < nightEndHour;
        }

        return hour >= nightStartHour && hour < nightEndHour;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(color.r, color.g, color.b, 0.6f);
        Gizmos.DrawWireSphere(transform.position, radius);
    }

    private static bool IsServerProcess()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        foreach (string arg in args)
        {
            // Matches the flag in any argument, ignoring case.
            if (arg.ToLower() == "-server")
            {
                return true;
            }
        }

        return false;
    }
}
