/*
 * Keeps the sound-effect and music on/off flags and volumes in PlayerPrefs. Properties read the
 * stored values on each access, falling back to on, 0.65 and 0.45. Each setter saves immediately
 * and then raises OnChanged so listeners can reapply the settings.
 */
using System;
using UnityEngine;

/// <summary>
/// Tuỳ chọn âm thanh (hiệu ứng và nhạc) lưu trong PlayerPrefs, báo thay đổi
/// qua OnChanged.
/// </summary>
public static class AudioSettings
{
    const string EnabledKey = "audio_sfx_enabled";
    const string VolumeKey = "audio_sfx_volume";
    const string MusicKey = "audio_music_enabled";
    const string MusicVolumeKey = "audio_music_volume";

    /// <summary>
    /// Any stored int other than zero counts as enabled.
    /// </summary>
    public static bool SfxEnabled => PlayerPrefs.GetInt(EnabledKey, 1) != 0;
    /// <summary>
    /// Clamping on read also covers an out-of-range stored value, e.g. a stored 1.4 reads back as
    /// 1.
    /// </summary>
    public static float SfxVolume => Mathf.Clamp01(PlayerPrefs.GetFloat(VolumeKey, 0.65f));
    public static bool MusicEnabled => PlayerPrefs.GetInt(MusicKey, 1) != 0;
    public static float MusicVolume => Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, 0.45f));
    public static event Action OnChanged;

    public static void SetSfxEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(EnabledKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        OnChanged?.Invoke();
    }

    public static void SetSfxVolume(float volume)
    {
        PlayerPrefs.SetFloat(VolumeKey, Mathf.Clamp01(volume));
        PlayerPrefs.Save();
        OnChanged?.Invoke();
    }

    public static void SetMusicEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(MusicKey, enabled ? 1 : 0);
        PlayerPrefs.Save();
        OnChanged?.Invoke();
    }

    public static void SetMusicVolume(float volume)
    {
        PlayerPrefs.SetFloat(MusicVolumeKey, Mathf.Clamp01(volume));
        PlayerPrefs.Save();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Drops all subscribers at subsystem registration, which runs before the first scene loads, so
    /// handlers from an earlier play session do not stay attached.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(
        UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetEvents()
    {
        OnChanged = null;
    }
}
