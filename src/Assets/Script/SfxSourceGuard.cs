using UnityEngine;

/// <summary>
/// Gắn cạnh một AudioSource hiệu ứng: khi tắt Hiệu ứng trong Cài đặt (hoặc đang chạy trên server)
/// thì nguồn này bị câm và dừng phát.
/// </summary>
public sealed class SfxSourceGuard : MonoBehaviour
{
    private AudioSource source;

    private void Awake()
    {
        // The AudioSource must sit on the same GameObject; without one, Apply does nothing.
        source = GetComponent<AudioSource>();
    }

    private void OnEnable()
    {
        // Applies at once, because changes made while this was disabled were missed.
        AudioSettings.OnChanged += Apply;
        Apply();
    }

    private void OnDisable()
    {
        AudioSettings.OnChanged -= Apply;
    }

    private void Apply()
    {
        if (source == null) return;
        source.mute = !AudioSettings.SfxEnabled || GameAudioManager.IsServerProcess;
        // Stop ends the clip, so turning sound back on does not resume it mid-way.
        if (source.mute) source.Stop();
    }
}
