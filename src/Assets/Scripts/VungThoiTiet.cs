/*
 * Holds cached arrays of all blizzard, poison smoke and sandstorm zone effects in loaded scenes.
 * Each property getter refreshes the cache through a full object search at most once every five
 * seconds.
 */
using UnityEngine;

public static class VungThoiTiet
{
    static float hen = -1f;
    static BlizzardZoneEffect[] tuyet = new BlizzardZoneEffect[0];
    static PoisonSmokeEffect[] khoiDoc = new PoisonSmokeEffect[0];
    static SandstormZoneEffect[] cat = new SandstormZoneEffect[0];

    static void Quet()
    {
        // Uses unscaled time so pausing does not stop refreshes. The initial -1 forces a scan on
        // first access.
        if (Time.unscaledTime < hen) return;
        hen = Time.unscaledTime + 5f;
        tuyet = Object.FindObjectsByType<BlizzardZoneEffect>(FindObjectsSortMode.None);
        khoiDoc = Object.FindObjectsByType<PoisonSmokeEffect>(FindObjectsSortMode.None);
        cat = Object.FindObjectsByType<SandstormZoneEffect>(FindObjectsSortMode.None);
    }

    public static BlizzardZoneEffect[] Tuyet { get { Quet(); return tuyet; } }
    public static PoisonSmokeEffect[] KhoiDoc { get { Quet(); return khoiDoc; } }
    public static SandstormZoneEffect[] Cat { get { Quet(); return cat; } }
}
