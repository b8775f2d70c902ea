using System;
using UnityEngine;

/// <summary>
/// Global FX on/off flag. Persisted in PlayerPrefs (key "fx_enabled") so the
/// player's choice survives restarts. Subscribe via OnChanged to react in real time.
/// </summary>
public static class EffectsSettings
{
    const string KEY = "fx_enabled";

    static bool enabled = true;
    static bool loaded;

    public static event Action OnChanged;

    public static bool Enabled
    {
        get
        {
            if (!loaded)
            {
                // Read lazily on first access, and it defaults to on when nothing is saved.
                enabled = PlayerPrefs.GetInt(KEY, 1) == 1;
                loaded = true;
            }
            return enabled;
        }
        set
        {
            // An unchanged value skips the write and the event, but the first set after startup
            // always persists.
            if (loaded && enabled == value) return;
            enabled = value;
            loaded = true;
            PlayerPrefs.SetInt(KEY, value ? 1 : 0);
            PlayerPrefs.Save();
            OnChanged?.Invoke();
        }
    }
}
