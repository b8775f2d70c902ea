using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tiếng hiệu ứng cả game, gọi bằng tên: <c>GameAudioManager.Play("coin")</c>.
///
/// Tiếng nằm ở Resources/AmThanh/&lt;tên&gt;; tải một lần rồi giữ. Âm lượng và bật/tắt theo
/// <see cref="AudioSettings"/>. Play: tiếng 2D. PlayAt: tiếng tại một chỗ trong thế giới, chỉ nghe khi
/// máy quay (người nghe) ở trong bán kính, càng xa càng nhỏ.
/// Máy chủ riêng (-server hoặc batchmode) không phát gì.
/// </summary>
public class GameAudioManager : MonoBehaviour
{
    const string THU_MUC = "AmThanh/";
    const int SO_NGUON = 12;

    static GameAudioManager may;
    static bool? laServer;
    static readonly Dictionary<string, AudioClip> daTai = new Dictionary<string, AudioClip>();
    readonly List<AudioSource> nguon = new List<AudioSource>();
    int luot;

    /// <summary>Tiến trình này là máy chủ riêng (chạy với tham số -server).</summary>
    public static bool IsServerProcess
    {
        get
        {
            if (laServer == null)
            {
                laServer = false;
                foreach (string a in System.Environment.GetCommandLineArgs())
                    if (a.ToLower() == "-server") { laServer = true; break; }
            }
            return laServer.Value;
        }
    }

    /// <summary>Phát tiếng 2D.</summary>
    public static void Play(string ten, float amLuong = 1f, float cao = 1f)
    {
        AudioClip clip = Clip(ten);
        if (clip == null) return;
        Lay().PhatNguon(clip, AudioSettings.SfxVolume * amLuong, cao);
    }

    /// <summary>Phát tiếng tại vị trí <paramref name="viTri"/> của vật <paramref name="nguonPhat"/>;
    /// người nghe xa hơn <paramref name="banKinh"/> thì không nghe.</summary>
    public static void PlayAt(string ten, Vector3 viTri, GameObject nguonPhat, float banKinh = 14f)
    {
        if (nguonPhat == null) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        Vector2 lech = (Vector2)(cam.transform.position - viTri);
        float kc = lech.magnitude;
        if (kc > banKinh) return;
        AudioClip clip = Clip(ten);
        if (clip == null) return;
        float giam = banKinh > 0f ? 1f - 0.7f * (kc / banKinh) : 1f;
        Lay().PhatNguon(clip, AudioSettings.SfxVolume * giam, 1f);
    }

    /// <summary>Tiếng thông báo (chuông) — vẫn phát khi game đang tạm dừng.</summary>
    public static void PlayNotice(string ten)
    {
        AudioClip clip = Clip(ten);
        if (clip == null) return;
        AudioSource s = Lay().PhatNguon(clip, AudioSettings.SfxVolume, 1f);
        if (s != null) s.ignoreListenerPause = true;
    }

    static AudioClip Clip(string ten)
    {
        if (string.IsNullOrEmpty(ten) || Application.isBatchMode || IsServerProcess) return null;
        if (!AudioSettings.SfxEnabled || AudioSettings.SfxVolume <= 0f) return null;
        if (!daTai.TryGetValue(ten, out AudioClip clip))
        {
            clip = Resources.Load<AudioClip>(THU_MUC + ten);
            if (clip == null) Debug.LogWarning("[GameAudioManager] Không có tiếng: Resources/" + THU_MUC + ten);
            daTai[ten] = clip;
        }
        return clip;
    }

    static GameAudioManager Lay()
    {
        if (may != null) return may;
        var go = new GameObject("[GameAudioManager]");
        DontDestroyOnLoad(go);
        may = go.AddComponent<GameAudioManager>();
        return may;
    }

    void Awake()
    {
        for (int i = 0; i < SO_NGUON; i++)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            nguon.Add(s);
        }
    }

    void OnDestroy()
    {
        if (may == this) may = null;
    }

    // Lấy nguồn đang rảnh; hết thì dùng xoay vòng nguồn cũ nhất.
    AudioSource PhatNguon(AudioClip clip, float amLuong, float cao)
    {
        AudioSource s = nguon.Find(x => x != null && !x.isPlaying);
        if (s == null) { s = nguon[luot % nguon.Count]; luot++; }
        if (s == null) return null;
        s.ignoreListenerPause = false;
        s.pitch = cao;
        s.PlayOneShot(clip, Mathf.Clamp01(amLuong));
        return s;
    }
}
