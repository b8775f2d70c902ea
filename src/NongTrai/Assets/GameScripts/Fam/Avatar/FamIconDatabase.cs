using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Một icon fam — tĩnh nếu chỉ có một ảnh, động nếu có nhiều ảnh.
///
/// Chỉ giữ <b>mã</b> trong database, không giữ ảnh: cùng icon hiện ở mọi nơi đều
/// lấy từ một chỗ, đổi ảnh thì đổi một lần ở thư viện là mọi fam đang dùng nó đổi theo.
/// </summary>
[System.Serializable]
public class FamIconEntry
{
    [Tooltip("Mã icon. TUYỆT ĐỐI KHÔNG đổi sau khi đã có fam chọn nó — database lưu theo mã này, " +
             "đổi là fam đang dùng mất icon. Ví dụ: rong_lua, cua_bien, canh_do")]
    public string id = "";

    [Tooltip("Tên hiển thị lúc người chơi chọn")]
    public string displayName = "";

    [Tooltip("1 ảnh = icon tĩnh. Nhiều ảnh = icon động (chạy vòng theo thứ tự).")]
    public Sprite[] frames;

    [Tooltip("Số khung hình mỗi giây khi icon động. Chỉ có tác dụng khi kéo từ 2 ảnh trở lên.")]
    [Range(1f, 30f)]
    public float fps = 8f;

    /// <summary>Có phải icon động không — chỉ cần từ 2 ảnh trở lên.</summary>
    public bool IsAnimated => frames != null && frames.Length > 1;

    /// <summary>Ảnh đầu tiên — dùng làm icon nhỏ trong danh sách chọn.</summary>
    public Sprite FirstFrame => (frames == null || frames.Length == 0) ? null : frames[0];

    /// <summary>Ảnh hiển thị tại thời điểm <paramref name="time"/> (giây, Time.unscaledTime).</summary>
    public Sprite GetFrameAt(float time)
    {
        if (frames == null || frames.Length == 0) return null;
        if (frames.Length == 1) return frames[0];
        // Loops the frames at fps. For example, fps 8 at time 1.3 gives floor(10.4) = 10, and with
        // 3 frames 10 % 3 = 1. Max(1, fps) guards values set outside the inspector Range.
        int i = Mathf.FloorToInt(time * Mathf.Max(1f, fps)) % frames.Length;
        return frames[i];
    }
}

/// <summary>
/// Thư viện icon fam — một asset đặt trong thư mục Resources.
///
/// Chỉ icon nằm trong đây mới chọn được và mới hiện được. Thêm bớt icon thoải mái,
/// chỉ đừng đổi mã của icon đã có fam dùng.
/// </summary>
[CreateAssetMenu(menuName = "NongTrai/Fam Icon Library", fileName = "FamIcons")]
public class FamIconLibrary : ScriptableObject
{
    /// <summary>Phải đặt file này theo đúng tên, đúng thư mục Resources — lỗi là không tìm thấy lúc chạy.</summary>
    public const string RESOURCE_PATH = "FamIcons";

    [Tooltip("Danh sách icon cho người chơi chọn. Thêm bớt thoải mái, chỉ đừng đổi 'id' của icon đã dùng.")]
    public List<FamIconEntry> icons = new List<FamIconEntry>();

    static FamIconLibrary _instance;
    /// <summary>
    /// Once a load has failed, Instance keeps returning null for as long as this static stays set,
    /// even if the asset is added later.
    /// </summary>
    static bool _triedLoad;

    /// <summary>Thư viện đang dùng. Lấy từ Resources theo <see cref="RESOURCE_PATH"/>.</summary>
    public static FamIconLibrary Instance
    {
        get
        {
            if (_instance != null) return _instance;
            if (_triedLoad) return null;        // tìm rồi mà không thấy — đừng gọi Load liên tục
            _triedLoad = true;
            _instance = Resources.Load<FamIconLibrary>(RESOURCE_PATH);
            if (_instance == null)
                Debug.LogWarning($"[FamIcon] Chưa có thư viện icon tại Assets/Resources/{RESOURCE_PATH}.asset — fam sẽ không có icon. " +
                                 "Tạo bằng menu: Create > NongTrai > Fam Icon Library.");
            return _instance;
        }
    }

    /// <summary>Tìm icon theo mã. Trả về null nếu không có.</summary>
    public static FamIconEntry Get(string id)
    {
        // Null or empty ids never match, so IsValid is false for them.
        if (string.IsNullOrEmpty(id)) return null;
        FamIconLibrary lib = Instance;
        if (lib == null || lib.icons == null) return null;
        foreach (var e in lib.icons)
            if (e != null && e.id == id) return e;
        return null;
    }

    public static bool IsValid(string id) => Get(id) != null;

    /// <summary>Mã icon đầu tiên — dùng làm mặc định khi lập fam. Rỗng nếu thư viện trống.</summary>
    public static string DefaultId
    {
        get
        {
            FamIconLibrary lib = Instance;
            if (lib == null || lib.icons == null) return "";
            foreach (var e in lib.icons)
                if (e != null && !string.IsNullOrEmpty(e.id)) return e.id;
            return "";
        }
    }

    /// <summary>Toàn bộ icon hợp lệ để hiển thị lưới chọn.</summary>
    public static List<FamIconEntry> All()
    {
        // Returns a new list on each call and never returns null; null entries and empty ids are
        // left out.
        List<FamIconEntry> list = new List<FamIconEntry>();
        FamIconLibrary lib = Instance;
        if (lib == null || lib.icons == null) return list;
        foreach (var e in lib.icons)
            if (e != null && !string.IsNullOrEmpty(e.id)) list.Add(e);
        return list;
    }
}
