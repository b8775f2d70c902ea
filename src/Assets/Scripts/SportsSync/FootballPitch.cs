using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// Sân / trận đấu đá bóng.
/// Đặt BẤT KỲ vị trí nào trong Scene đều được — vị trí đó là "đường giữa" của
/// sân, khỏi phải gắn lên nền.
/// 
/// Bố trí một sân:
/// 1. Tạo object trống (vd "QuanhSan0"), gắn script này, để pitchIndex
///    khác nhau cho mỗi sân (0, 1, 2...).
/// 2. Kéo quả bóng của sân đó vào ô "Ball".
/// 3. Tạo 2 điểm rỗng, đặt ở chỗ 2 đội hiện ra, kéo vào spawnDoi1 / spawnDoi2.
/// </summary>
public class FootballPitch : NetworkBehaviour
{
    [Header("Số thứ tự sân (mỗi sân một số khác nhau: 0, 1, ...)")]
    public int pitchIndex = 0;

    [Header("Tham chiếu (kéo thả trong Inspector)")]
    [Tooltip("Quả bóng của sân này — object gốc riêng có FootballBall")]
    public FootballBall ball;
    [Tooltip("Chỗ đội 1 hiện ra khi vào sân")]
    public Transform spawnDoi1;
    [Tooltip("Chỗ đội 2 hiện ra khi vào sân")]
    public Transform spawnDoi2;
    [Tooltip("Tâm sân — chỗ đặt bóng lúc giao bóng và sau mỗi bàn thắng")]
    public Transform tamSan;

    [Tooltip("Biên sân: bóng chạm mép thì nảy ngược lại, không lăn ra ngoài")]
    public BoxCollider2D bienSan;
    [Tooltip("Khung thành của ĐỘI 1 — bóng vào đây thì ĐỘI 2 được tính bàn")]
    public BoxCollider2D khungThanh1;
    [Tooltip("Khung thành của ĐỘI 2 — bóng vào đây thì ĐỘI 1 được tính bàn")]
    public BoxCollider2D khungThanh2;

    // ====================== ĐỒNG BỘ (chỉ server ghi được) ========================
    public readonly SyncVar<string> tenDoi1 = new SyncVar<string>("");
    public readonly SyncVar<string> tenDoi2 = new SyncVar<string>("");

    public readonly SyncVar<int> tiSo1 = new SyncVar<int>(0);
    public readonly SyncVar<int> tiSo2 = new SyncVar<int>(0);

    public readonly SyncVar<int> trangThai = new SyncVar<int>(0);
    public readonly SyncVar<int> giayConLai = new SyncVar<int>(0);
    public readonly SyncVar<string> thongBao = new SyncVar<string>("");

    public override void Awake()
    {
        // base.Awake must run before anything touches the SyncVars.
        base.Awake(); // QUAN TRỌNG: giữ vùng đồng bộ của FishNet
        // Subscribing in Awake, before the object is networked, means the first synced state
        // changes also raise the callback.
        CoiNhuTramKhac();
    }

    /// <summary>
    /// Khi trạng thái trận đổi, máy client phát âm thanh tương ứng (bàn thắng / còi).
    /// Lần gọi phía server được bỏ qua.
    /// </summary>
    private void KhiDoiTrangThai(int cu, int moi, bool laServer)
    {
        // Only the client-side call plays the sound, so a host hears it once.
        if (laServer) return;

        // State 4 plays the goal sound; 2, 3 and 5 play the whistle; any other value is silent.
        string tiengDeKeu = moi == 4 ? "goal" : (moi == 2 || moi == 3 || moi == 5) ? "whistle" : null;
        if (tiengDeKeu != null)
            GameAudioManager.PlayAt(tiengDeKeu, transform.position, gameObject, 60f);
    }

    // ====================== TÍNH SẴN ========================
    
    /// <summary>Tâm sân (điểm mốc "giữa sân"); không đặt thì lấy vị trí của object chứa script.</summary>
    public Vector3 ViTriTamSan
    {
        get
        {
            return tamSan != null ? tamSan.position : transform.position;
        }
    }

    /// <summary>Chỗ hiện ra của đội 1 (side=0) hoặc đội 2 (side=1), xê ra một chút cho khỏi chồng nhau.</summary>
    public Vector3 ViTriVao(int side)
    {
        // Any side other than 0 means team 2. A missing spawn point falls back to this object's
        // position.
        Transform diem = side == 0 ? spawnDoi1 : spawnDoi2;
        Vector3 goc = diem != null ? diem.position : transform.position;
        return PlayerTeleport.ScatterAround(goc, 1.2f);
    }

    /// <summary>Trả 0 nếu bóng đang ở khung thành đội 1, 1 nếu ở đội 2, -1 nếu không ở đâu cả.</summary>
    public int KhungThanhChua(Vector3 viTriBong)
    {
        // Edges count as inside. If the two boxes overlap, goal 0 wins.
        if (khungThanh1 != null && ChamVao(khungThanh1, viTriBong)) return 0;
        if (khungThanh2 != null && ChamVao(khungThanh2, viTriBong)) return 1;
        return -1;
    }

    /// <summary>Đội nào đang "phòng thủ" khung thành này — tức là đội có điểm spawn GẦN khung thành đó nhất.</summary>
    public int DoiPhongThuKhung(int khung)
    {
        BoxCollider2D box = khung == 0 ? khungThanh1 : khungThanh2;
        // When a goal or a spawn point is missing, the goal index itself is taken as its defender.
        if (box == null || spawnDoi1 == null || spawnDoi2 == null) return khung;

        Vector3 a = spawnDoi1.position;
        Vector3 b = spawnDoi2.position;
        if (Vector2.Distance(a, b) < 1f) return khung; // quá sát nhau, không phân biệt được

        Vector3 tamKhung = box.bounds.center;
        // A tie goes to team 0. Distances ignore z.
        return Vector2.Distance(tamKhung, a) <= Vector2.Distance(tamKhung, b) ? 0 : 1;
    }

    private static bool ChamVao(BoxCollider2D box, Vector3 p)
    {
        Bounds b = box.bounds;
        return p.x >= b.min.x && p.x <= b.max.x && p.y >= b.min.y && p.y <= b.max.y;
    }

    /// <summary>
    /// Kẹp bóng lại trong biên sân và nảy vận tốc đang phá ra ngoài.
    /// </summary>
    public Vector3 GiuTrongSan(ref Vector3 viTri, Vector3 vanToc)
    {
        // Without bounds, position and velocity are returned unchanged.
        if (bienSan == null) return vanToc;

        Bounds b = bienSan.bounds;

        // Each axis is clamped on its own and its speed reversed at 60%: an x speed of 5 becomes
        // -3.
        if (viTri.x < b.min.x) { viTri.x = b.min.x; vanToc.x = -vanToc.x * 0.6f; }
        if (viTri.x > b.max.x) { viTri.x = b.max.x; vanToc.x = -vanToc.x * 0.6f; }
        if (viTri.y < b.min.y) { viTri.y = b.min.y; vanToc.y = -vanToc.y * 0.6f; }
        if (viTri.y > b.max.y) { viTri.y = b.max.y; vanToc.y = -vanToc.y * 0.6f; }

        return vanToc;
    }

    private void CoiNhuTramKhac()
    {
        if (ball != null)
            ball.pitchIndex = pitchIndex;

        // Theo dõi MỌI đổi trạng thái trận để phát âm thanh ở máy mình.
        trangThai.OnChange += KhiDoiTrangThai;
    }
}
