using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Nhạc nền cả game: một gameobject không bị huỷ qua các scene, tự đổi bản nhạc theo scene đang đứng,
/// âm lượng lấy từ <see cref="AudioSettings"/>.
///
/// Mỗi scene tìm nhạc tại <c>Resources/NhacNen/BGM_&lt;tên scene&gt;</c>. UIScene dùng nhạc của SampleScene.
///
/// Chuyển scene: nhạc cũ tắt dần trong khi nhạc mới bật lên, thay vì cắt đứt.
/// </summary>
public class NhacNen : MonoBehaviour
{
    private const string THU_MUC = "NhacNen/BGM_";
    private const float GIAY_CHUYEN = 2f;
    private const float GIAY_ON_DINH = 0.75f;     // scene phải đứng yên chừng này giây mới đổi bài

    private static NhacNen may;
    private readonly AudioSource[] nguon = new AudioSource[2];
    private AudioClip baiCan;
    private string sceneMuon = "";
    private string sceneDaChon = "";
    private float onDinhTu;
    private float heSoMo = 1f;          // hệ số hạ tạm âm lượng, 1 = đủ
    private ResourceRequest dangTai;
    private string sceneDangTai;

    /// <summary>Tự sinh sau khi scene đầu tiên load — không cần đặt vào từng scene.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void TuSinh()
    {
        // Only one player exists; none is created in batch mode or in the server process.
        if (may != null || Application.isBatchMode || GameAudioManager.IsServerProcess) return;
        var go = new GameObject("[NhacNen]");
        DontDestroyOnLoad(go);
        go.AddComponent<NhacNen>();
    }

    /// <summary>Hạ/nâng tạm âm lượng nhạc nền. 0=lặng 1=đủ.</summary>
    public static void HaTam(float heSo)
    {
        if (may != null) may.heSoMo = Mathf.Clamp01(heSo);
    }

    private void Awake()
    {
        // A second copy removes its whole GameObject.
        if (may != null && may != this) { Destroy(gameObject); return; }
        may = this;

        // 2 nguồn, mỗi nguồn một bản nhạc: cái đang tắt dần và cái sắp lên.
        for (int i = 0; i < nguon.Length; i++)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.loop = true;
            s.playOnAwake = false;
            s.spatialBlend = 0f;        // 2D thuần
            s.volume = 0f;
            s.priority = 0;             // ưu tiên cao nhất
            s.ignoreListenerPause = true;       // vẫn phát khi AudioListener bị pause
            nguon[i] = s;
        }
    }

    private void OnDestroy()
    {
        if (may == this) may = null;
    }

    private float AmLuongDich => AudioSettings.MusicEnabled ? AudioSettings.MusicVolume * heSoMo : 0f;

    private void Update()
    {
        float now = Time.unscaledTime;

        // Đổi scene: scene hiện tại phải ổn định ít nhất GIAY_ON_DINH giây mới thay bài.
        string moi = SceneHienTai();
        // Each change restarts the timer, so scenes that flick past in under 0.75 s never trigger
        // a load.
        if (moi != sceneMuon) { sceneMuon = moi; onDinhTu = now; }

        // Only one load runs at a time; a newer scene waits until the current load ends.
        if (dangTai == null && !string.IsNullOrEmpty(sceneMuon) && sceneMuon != sceneDaChon
            && now - onDinhTu >= GIAY_ON_DINH)
        {
            sceneDaChon = sceneMuon;
            sceneDangTai = sceneMuon;
            dangTai = Resources.LoadAsync<AudioClip>(THU_MUC + sceneMuon);
        }

        if (dangTai != null && dangTai.isDone)
        {
            var clip = dangTai.asset as AudioClip;
            dangTai = null;
            if (sceneDangTai == sceneDaChon)
            {
                // A missing clip sets baiCan to null, which fades every source to silence.
                baiCan = clip;
                // Không có bản riêng (hoặc trùng bài đang phát): bài cũ tự tắt dần.
                if (clip != null && NguonCua(clip) == null)
                {
                    // The chosen source is hard-stopped and its old clip may be unloaded before
                    // the new clip starts at volume 0.
                    var s = NguonRanhNhat(); TatHan(s);
                    s.clip = clip; s.volume = 0f; s.Play();
                }
            }
            else if (clip != null && NguonCua(clip) == null)
            {
                // Scene đã đổi trong lúc tải: bỏ bài vừa tải.
                Resources.UnloadAsset(clip);
            }
        }

        float dich = AmLuongDich;
        // Per-second speed is max(0.05, max(dich, MusicVolume)) / 2; at volume 0.6 that is 0.3/s,
        // so a full fade takes about 2 s at any volume, and the 0.05 floor keeps fades moving when
        // muted.
        float tocDo = Time.unscaledDeltaTime / GIAY_CHUYEN * Mathf.Max(0.05f, Mathf.Max(dich, AudioSettings.MusicVolume));

        foreach (var s in nguon)
        {
            if (s == null || s.clip == null) continue;
            bool minh = baiCan != null && s.clip == baiCan;
            float dat = minh ? dich : 0f;
            s.volume = Mathf.MoveTowards(s.volume, dat, tocDo);
            if (minh && !s.isPlaying) s.Play();
            // Below 0.0005 the source counts as silent and is stopped so its clip can be freed.
            if (!minh && s.volume <= 0.0005f) TatHan(s);
        }
    }

    private AudioSource NguonCua(AudioClip c)
    {
        foreach (var s in nguon) if (s != null && s.clip == c) return s;
        return null;
    }

    private AudioSource NguonRanhNhat()
    {
        var nho = nguon[0];
        foreach (var s in nguon)
        {
            // An empty source is preferred; otherwise the quietest one is reused.
            if (s.clip == null) return s;
            if (s.volume < nho.volume) nho = s;
        }
        return nho;
    }

    private void TatHan(AudioSource s)
    {
        if (s == null || s.clip == null) return;
        var c = s.clip;
        s.Stop(); s.clip = null; s.volume = 0f;
        // The clip is unloaded only when it is not the target and no other source still holds it.
        if (c != baiCan && NguonCua(c) == null) Resources.UnloadAsset(c);
    }

    // Ưu tiên scene chứa nhân vật (nếu không nằm trong DontDestroyOnLoad), không thì lấy scene đang active.
    private static string SceneHienTai()
    {
        var ps = PlayerStats.Instance;
        // The player's own scene takes priority over the active scene.
        if (ps != null && ps.gameObject.scene.IsValid() && ps.gameObject.scene.name != "DontDestroyOnLoad")
            return ps.gameObject.scene.name;
        var sc = SceneManager.GetActiveScene();
        var name = sc.IsValid() ? sc.name : "";
        // UIScene shares SampleScene's music.
        return name == "UIScene" ? "SampleScene" : name;
    }
}
