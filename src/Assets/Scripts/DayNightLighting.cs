/*
 * Colors the global 2D light each frame by sampling a gradient at the fraction of the day the
 * shared clock has reached, and eases that fraction so the tint changes gradually.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class DayNightLighting : MonoBehaviour
{
    [Header("Cài đặt Ánh sáng")]
    public Light2D globalLight;
    public Gradient lightColor;

    private float smoothTimePercent = -1f;

    private void Update()
    {
        if (TimeManager.Instance == null || globalLight == null) return;
        float hour = TimeManager.Instance.currentHour.Value;
        float minute = TimeManager.Instance.currentMinute.Value;
        float timePercent = (hour + minute / 60f) / 24f;
        // The first frame (sentinel -1) and any gap over half a day, such as 0.99 to 0.0 at
        // midnight, snap straight to the clock so the tint never sweeps backward through the
        // gradient.
        if (smoothTimePercent < 0f)
            smoothTimePercent = timePercent;
        else if (Mathf.Abs(timePercent - smoothTimePercent) > 0.5f)
            smoothTimePercent = timePercent;
        else
            smoothTimePercent = Mathf.MoveTowards(smoothTimePercent, timePercent, 0.15f * Time.deltaTime);
        globalLight.color = lightColor.Evaluate(smoothTimePercent);
    }
}
