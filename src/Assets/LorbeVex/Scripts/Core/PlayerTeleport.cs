using System;
using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// PlayerTeleport
/// Script đảm nhiệm việc chuyển cảnh (Scene Teleportation) cho Player.
/// Hỗ trợ xử lý chuyển Scene của FishNet ở phía Server, Client và TargetRpc phản hồi.
/// </summary>
public class PlayerTeleport : NetworkBehaviour
{
    public const string PRISON_SCENE = "NhaTu"; // Tên scene nhà tù, khớp với tên file Scene trong Build Settings.

    [Header("Cấu hình Dịch chuyển")]
    public float teleportCooldown = 3f; // Thời gian chờ giữa mỗi lần dịch chuyển, tính bằng giây.
    /// <summary>
    /// Starting at -99 means the first CanTeleport check passes right after startup: 0 - (-99) = 99
    /// &gt; 3.
    /// </summary>
    private float lastTeleportTime = -99f; // Thời điểm lần dịch chuyển cuối cùng (chờ giữa các lần).

    // KHÔNG CÒN DÙNG. Trước đây chặn dịch chuyển trong map xa quá số này, nhưng mọi cổng
    // thật đều xa hơn nên bị chặn oan. Server giờ tra đúng cổng thật (xem CongTucThoi.cs).
    [Tooltip("KHÔNG CÒN DÙNG. Trước đây chặn dịch chuyển trong map xa quá số này, nhưng mọi cổng thật đều xa hơn nên bị chặn oan. Server giờ tra đúng cổng thật (xem CongTucThoi.cs).")]
    public float maxInstantTeleportDistance = 60f;

    // Vết chân: toạ độ gần đây người chơi đã đứng, server ghi lại mỗi NHIP_GHI_VET giây,
    // giữ SO_VET_CHAN toạ độ gần nhất theo vòng.
    private const float TAM_VOI_CONG = 4f;
    private const int SO_VET_CHAN = 20;
    private const float NHIP_GHI_VET = 0.05f;
    private readonly Vector3[] vetChan = new Vector3[SO_VET_CHAN];
    private int soVetDaGhi;
    /// <summary>
    /// Starting at -99 makes the first server Update record a footprint immediately.
    /// </summary>
    private float lanGhiVetCuoi = -99f;

    // Sai lệch cho phép giữa toạ độ đích client gửi lên và điểm đến thật của cổng.
    private const float SAI_LECH_DIEM_DEN = 0.5f;

    // Lưu đích đến ở static để vẫn còn khi đổi Scene.
    private static Vector3 staticTargetPos;
    private static string staticTargetScene;
    // Kiểm tra xem có đang trong quá trình dịch chuyển (phòng FishNet Scene replace lần 2 khi khởi động)
    private static bool staticIsPendingTeleport;

    /// <summary>
    /// Kiểm tra xem người chơi có thể dịch chuyển hay không (hết thời gian hồi chiêu Cooldown).
    /// </summary>
    public bool CanTeleport()
    {
        // Strictly greater, so a request at exactly teleportCooldown seconds is still refused.
        return Time.time - lastTeleportTime > teleportCooldown;
    }

    /// <summary>
    /// Cập nhật thời gian dịch chuyển để bắt đầu tính thời gian chờ Cooldown.
    /// </summary>
    public void SetPortalCooldown()
    {
        lastTeleportTime = Time.time;
    }

    /// <summary>
    /// Người dịch chuyển sẽ xuất hiện hoàn toàn ngẫu nhiên một đoạn ngắn gần tọa độ tâm đích,
    /// tránh việc nhiều người dịch chuyển chồng chéo lên nhau cùng một điểm.
    /// </summary>
    public static Vector3 ScatterAround(Vector3 center, float radius = 0.7f)
    {
        // A zero or negative radius places the player exactly on the centre.
        if (radius <= 0f) return center;
        float goc = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
        // The square root spreads points evenly over the disc. Without it, half the points would
        // land within radius/2, which is only a quarter of the area.
        float len = radius * Mathf.Sqrt(UnityEngine.Random.value); // căn bậc hai để rải đều mặt tròn
        // Only x and y move. z is kept so depth ordering in the 2D scene stays the same.
        return new Vector3(center.x + Mathf.Cos(goc) * len, center.y + Mathf.Sin(goc) * len, center.z);
    }

    // Dịch chuyển tức thời trong cùng một map (ví dụ: ra khỏi mỏ, vào phòng, vùng đất...)
    [ServerRpc]
    public void RequestTeleportInstantlyServerRpc(Vector3 targetPos)
    {
        PlayerStats ps = GetComponent<PlayerStats>();

        string tuChoi;
        if (!CoCongTucThoiHopLe(targetPos, out tuChoi))
        {
            Debug.LogWarning($"[PlayerTeleport Server] TỪ CHỐI {(ps != null ? ps.playerName.Value : "?")}: " +
                             $"xin nhảy tới {targetPos} — {(string.IsNullOrEmpty(tuChoi) ? "không có cổng hợp lệ ở cạnh" : tuChoi)}");
            if (ps != null)
                ps.TargetNotifyClient(Owner, string.IsNullOrEmpty(tuChoi) ? "Không dùng được cổng này!" : tuChoi);

            // Client đã tự dịch chuyển trước, nên kéo về chỗ an toàn gần nhất
            // để hai bên không lệch nhau.
            TargetKeoVeChoCu(Owner, ChoAnToanGanNhat(targetPos));
            return;
        }

        // Chỉ rải khi cổng đã khớp, để phần kiểm tra dùng đúng toạ độ client gửi.
        targetPos = ScatterAround(targetPos, 0.7f);
        transform.position = targetPos;
        
        NetworkTransform nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport();
    }

    /// <summary>
    /// Gửi yêu cầu chuyển scene tới Server (Server tự kiểm tra
    /// xem client có thực sự đang đứng cạnh CỔNG THẬT hay không, không tin lời client).
    /// </summary>
    [ServerRpc]
    public void RequestTeleportServerRpc(string targetScene, Vector3 targetPos)
    {
        if (string.IsNullOrEmpty(targetScene))
        {
            Debug.LogError("[PlayerTeleport Server] Không thể chuyển scene vì tên scene đích trống!");
            TargetCancelTeleport(Owner);
            return;
        }

        // Server-Authoritative: Bắt buộc Server kiểm tra thời gian hồi chiêu Cooldown
        if (!CanTeleport())
        {
            Debug.LogWarning($"[PlayerTeleport Server] Người chơi {Owner.ClientId} yêu cầu dịch chuyển quá nhanh! Bị từ chối do Cooldown.");
            TargetCancelTeleport(Owner);
            return;
        }

        PlayerStats ps = GetComponent<PlayerStats>();

        // Đang bị giam thì chỉ được đi vào nhà tù, không qua cổng khác.
        if (ps != null && ps.isImprisoned.Value && targetScene != PRISON_SCENE)
        {
            Debug.LogWarning($"[PlayerTeleport Server] {ps.playerName.Value} đang bị giam, chặn đi '{targetScene}'.");
            ps.TargetNotifyClient(Owner, "Bạn đang thụ án, không ra khỏi nhà tù được!");
            TargetCancelTeleport(Owner);
            return;
        }

        // Đang thi đấu trên sân bóng thì không cho rời đi cho đến khi hết trận.
        PlayerFootball pf = GetComponent<PlayerFootball>();
        // Any pitchIndex of zero or more blocks leaving. Negative values let the request continue.
        if (pf != null && pf.pitchIndex.Value >= 0)
        {
            if (ps != null) ps.TargetNotifyClient(Owner, "Bạn đang thi đấu, hết trận mới rời sân được!");
            TargetCancelTeleport(Owner);
            return;
        }

        // Phải có một cổng thật khớp CÙNG LÚC tên scene và tọa độ đích,
        // và người chơi phải đứng cạnh cổng đó.
        if (!CoCongHopLe(targetScene, targetPos))
        {
            Debug.LogWarning($"[PlayerTeleport Server] TỪ CHỐI {(ps != null ? ps.playerName.Value : "?")}: " +
                             $"xin đi '{targetScene}' tại {targetPos} nhưng không có cổng hợp lệ nào " +
                             "ở cạnh. Có thể là client bị sửa, cũng có thể cổng đặt sai.");
            if (ps != null)
                ps.TargetNotifyClient(Owner, "Không dùng được cổng này!");
            TargetCancelTeleport(Owner);
            return;
        }

        // Cập nhật thời gian dịch chuyển để bắt đầu tính Cooldown
        SetPortalCooldown();

        // Rải vị trí đến sau phần kiểm tra, vì lúc kiểm tra phải dùng chính xác
        // toạ độ mà client vừa gửi lên.
        ServerTeleportTo(targetScene, ScatterAround(targetPos, 0.7f));
    }

    /// <summary>
    /// Ghi vị trí hiện tại của người chơi vào vòng vết chân, mỗi NHIP_GHI_VET giây.
    /// </summary>
    [Server]
    private void GhiVetChan()
    {
        if (Time.time - lanGhiVetCuoi < NHIP_GHI_VET) return;
        lanGhiVetCuoi = Time.time;
        // Overwrites the oldest slot once 20 are written. At 0.05 s per write, the ring holds
        // about the last second of positions.
        vetChan[soVetDaGhi % SO_VET_CHAN] = transform.position;
        soVetDaGhi++;
    }

    /// <summary>
    /// Chỗ an toàn để kéo người chơi về khi cổng bị từ chối: nếu server vẫn thấy
    /// người chơi ở xa điểm đến thì giữ nguyên chỗ đó, không thì lấy vết chân gần nhất
    /// nằm ngoài điểm đến.
    /// </summary>
    [Server]
    private Vector3 ChoAnToanGanNhat(Vector3 diemDenBiTuChoi)
    {
        const float BU_THUA = 2f; // ngưỡng coi như đã đứng ở điểm đến
        // If the server still sees the player more than 2 units from the refused destination, that
        // spot is used as is. Otherwise the client's jump was already applied on the server, so a
        // footprint is searched instead.
        if (Vector3.Distance(transform.position, diemDenBiTuChoi) > BU_THUA)
            return transform.position;

        int mau = Mathf.Min(soVetDaGhi, SO_VET_CHAN);
        for (int k = 1; k <= mau; k++)
        {
            // Walks the ring from newest to oldest: k = 1 is the slot written last. With
            // soVetDaGhi = 23, k = 1 reads slot 22 % 20 = 2 and k = 20 reads slot 3. Adding
            // SO_VET_CHAN before the second modulo keeps the index non-negative.
            Vector3 cho = vetChan[((soVetDaGhi - k) % SO_VET_CHAN + SO_VET_CHAN) % SO_VET_CHAN];
            if (Vector3.Distance(cho, diemDenBiTuChoi) > BU_THUA) return cho;
        }
        // Reached when every stored footprint is also within 2 units of the destination, or none
        // were recorded.
        return transform.position;
    }

    /// <summary>
    /// Người chơi đang hoặc vừa đứng cạnh cổng (theo vị trí hiện tại hoặc vết chân).
    /// </summary>
    [Server]
    private bool TungDungCanh(ICongTucThoi cong)
    {
        if (cong.KhoangCachToi(transform.position) <= TAM_VOI_CONG) return true;
        // Before the ring fills, only the first soVetDaGhi slots hold real positions, so unwritten
        // zero slots are never tested. Footprints let a player whose own client already moved them
        // through the portal still count as having stood beside it.
        for (int i = 0; i < Mathf.Min(soVetDaGhi, SO_VET_CHAN); i++)
            if (cong.KhoangCachToi(vetChan[i]) <= TAM_VOI_CONG) return true;
        return false;
    }

    /// <summary>
    /// Kiểm tra trên server xem trong map hiện tại có cổng nào dẫn tới đúng
    /// tên scene và toạ độ đích client gửi lên, và người chơi đang đứng cạnh cổng đó.
    /// </summary>
    [Server]
    private bool CoCongHopLe(string targetScene, Vector3 targetPos)
    {
        List<MapPortal> cac = MapPortal.TatCa;
        for (int i = 0; i < cac.Count; i++)
        {
            MapPortal cong = cac[i];
            if (cong == null) continue;
            if (cong.gameObject.scene != gameObject.scene) continue; // chỉ xét cổng cùng map với người chơi
            // All three conditions must hold for the same portal. Scene names match without regard
            // to case. This check uses only the current position, not footprints.
            if (string.Equals(cong.targetSceneName, targetScene, StringComparison.OrdinalIgnoreCase)
                && Vector3.Distance(cong.spawnPosition, targetPos) <= SAI_LECH_DIEM_DEN
                && cong.KhoangCachToi(transform.position) <= TAM_VOI_CONG)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Kiểm tra trên server cổng tức thời trong cùng map: điểm đến phải khớp
    /// toạ độ client gửi, người chơi phải từng đứng cạnh cổng và cổng phải cho qua.
    /// Nếu cổng không cho qua thì trả về lý do.
    /// </summary>
    private bool CoCongTucThoiHopLe(Vector3 targetPos, out string lyDo)
    {
        // An empty reason tells the caller that no portal matched at all, so it shows its generic
        // message.
        lyDo = "";
        List<ICongTucThoi> cac = SoCongTucThoi.TatCa;
        for (int i = 0; i < cac.Count; i++)
        {
            ICongTucThoi cong = cac[i];
            if (cong == null) continue;
            GameObject go = cong.gameObject;
            if (go == null || go.scene != gameObject.scene) continue;
            Transform diemDen = cong.DiemDenCong;
            if (diemDen == null) continue;
            // The client must send the portal's own destination to within 0.5 units. Scattering
            // happens later, so this compares unscattered points.
            if (Vector3.Distance(diemDen.position, targetPos) > SAI_LECH_DIEM_DEN) continue;
            if (!TungDungCanh(cong)) continue;

            PlayerStats ps = GetComponent<PlayerStats>();
            string loi;
            // The first portal matching both destination and proximity decides the result. If it
            // refuses, other portals are not tried.
            if (!cong.ChoQua(ps, out loi))
            {
                lyDo = loi;
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Server từ chối cổng: kéo người chơi về chỗ an toàn và khôi phục khung camera
    /// như trước khi qua cổng.
    /// </summary>
    [TargetRpc]
    private void TargetKeoVeChoCu(NetworkConnection conn, Vector3 choCu)
    {
        if (!IsOwner) return;

        transform.position = choCu;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.position = choCu;
            rb.linearVelocity = Vector2.zero;
        }

        NetworkTransform nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport();

        if (Camera.main != null)
        {
            CameraFollow camFollow = Camera.main.GetComponent<CameraFollow>();
            if (camFollow != null)
            {
                // The pre-portal camera bounds are restored before snapping, so the camera doesn't
                // clamp to the refused area.
                camFollow.KhoiPhucKhungTruocCong();
                camFollow.SnapToTarget();
            }
        }
    }

    /// <summary>
    /// Client đi qua cổng trong cùng map: tự dịch chuyển ngay, báo server kiểm tra
    /// và đặt khung camera của vùng mới.
    /// </summary>
    public void ClientDiQuaCongTrongMap(Vector3 diemDen, Vector2 camMin, Vector2 camMax)
    {
        if (!IsOwner) return;

        transform.position = diemDen;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.position = diemDen;
            rb.linearVelocity = Vector2.zero;
        }

        NetworkTransform nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport();

        // The client moves before the server answers. If the server refuses, TargetKeoVeChoCu
        // moves the player back.
        RequestTeleportInstantlyServerRpc(diemDen);

        if (Camera.main != null)
        {
            CameraFollow camFollow = Camera.main.GetComponent<CameraFollow>();
            if (camFollow != null)
            {
                camFollow.DatKhungQuaCong(camMin, camMax);
                camFollow.SnapToTarget();
            }
        }
    }

    /// <summary>
    /// Dịch chuyển sang Scene khác, chạy hoàn toàn phía Server.
    /// </summary>
    [Server]
    public void ServerTeleportTo(string targetScene, Vector3 targetPos)
    {
        if (string.IsNullOrEmpty(targetScene)) return;

        Debug.Log($"[PlayerTeleport Server] Nhận yêu cầu dịch chuyển cho Player {Owner.ClientId} -> Map: '{targetScene}' tại Vị trí: {targetPos}");

        Scene scene = gameObject.scene;
        // Captured before the load, because moving the NetworkObject changes gameObject.scene.
        string currentSceneName = scene.name;

        // Ra khỏi mỏ nếu đang ở trong mỏ.
        PlayerVisibility lxtTruc = GetComponent<PlayerVisibility>();
        // Mine exit, dig cancel and world save run before the scene request, while the player is
        // still in the old scene.
        if (lxtTruc != null && lxtTruc.isInMine.Value) lxtTruc.ServerSetMineState(false);

        // Huỷ lượt đào đang làm.
        PlayerDigging pdTp = GetComponent<PlayerDigging>();
        if (pdTp != null && DigQuestManager.Instance != null)
            DigQuestManager.Instance.HuyLuotDao(pdTp);

        // Lưu trạng thái thế giới trước khi chuyển map.
        if (WorldSaveManager.Instance != null) WorldSaveManager.Instance.SaveWorldState();

        // Kiểm tra nếu Scene đích đã được tải sẵn trên máy chủ
        Scene loadedScene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(targetScene);
        SceneLoadData sld;
        // A scene already loaded on the server is looked up by name with handle 0, so this
        // connection joins that instance instead of getting a new one.
        if (loadedScene.isLoaded)
        {
            sld = new SceneLoadData(new SceneLookupData(0, targetScene));
            Debug.Log($"[PlayerTeleport Server] Scene '{targetScene}' đã được nạp trên Server. " +
                      $"Sử dụng instance Scene hiện tại (handle: 0, name: {targetScene}) cho Connection {Owner.ClientId}");
        }
        else
        {
            sld = new SceneLoadData(targetScene);
            Debug.Log($"[PlayerTeleport Server] Scene '{targetScene}' chưa được nạp trên Server. " +
                      $"Nạp instance mới cho Connection {Owner.ClientId}");
        }

        sld.ReplaceScenes = ReplaceOption.None; // Không thay thế scene nào, scene cũ được giải phóng riêng bên dưới
        sld.MovedNetworkObjects = new[] { NetworkObject }; // Di chuyển NetworkObject của người chơi này sang scene mới
        sld.PreferredActiveScene = new PreferredScene(new SceneLookupData(0, targetScene)); // Đặt Scene mới làm Active Scene cho client

        // Position is set before LoadConnectionScenes, so the moved object arrives already at the
        // destination.
        transform.position = targetPos;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.position = targetPos;
            rb.linearVelocity = Vector2.zero;
        }
        
        NetworkTransform nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport();

        // Xin máy chủ (server code) nạp Scene mới cho Connection (người chơi) này
        if (base.SceneManager != null)
        {
            base.SceneManager.LoadConnectionScenes(Owner, sld);
        }
        else
        {
            InstanceFinder.SceneManager.LoadConnectionScenes(Owner, sld);
        }

        // Yêu cầu FishNet giải phóng Scene cũ ở phía người chơi (client) để phòng chống rò rỉ bộ nhớ RAM và CPU khi nạp map nhiều lần
        if (!string.IsNullOrEmpty(currentSceneName) && currentSceneName != targetScene)
        {
            SceneUnloadData unloadData = new SceneUnloadData(currentSceneName);
            unloadData.Options.Mode = FishNet.Managing.Scened.UnloadOptions.ServerUnloadMode.KeepUnused; // Lưu trữ scene ở phía server nhưng unload trên phía client
            if (base.SceneManager != null)
            {
                base.SceneManager.UnloadConnectionScenes(Owner, unloadData);
            }
            else
            {
                InstanceFinder.SceneManager.UnloadConnectionScenes(Owner, unloadData);
            }
            Debug.Log($"[PlayerTeleport Server] Đã yêu cầu FishNet giải phóng scene cũ '{currentSceneName}' cho Connection {Owner.ClientId}");
        }

        // Gửi TargetRpc trở lại để báo client hoàn tất quá trình dịch chuyển
        TargetFinishTeleport(Owner, targetPos, targetScene);

        // Ghi nhận người chơi đã vào map đích.
        PlayerStats ps = GetComponent<PlayerStats>();
        if (ps != null) ps.HoaVaoMap(targetScene);
    }

    /// <summary>
    /// Tìm Scene đã được nạp theo tên (không phân biệt hoa thường).
    /// </summary>
    private Scene FindLoadedScene(string sceneName)
    {
        for (int i = 0; i < UnityEngine.SceneManagement.SceneManager.sceneCount; i++)
        {
            Scene s = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i);
            if (s.name.Equals(sceneName, StringComparison.OrdinalIgnoreCase) && s.isLoaded)
            {
                return s;
            }
        }
        // A default Scene is invalid, so callers check IsValid before using it.
        return default;
    }

    /// <summary>
    /// The snap can happen from OnStartClient, Start, Update or the coroutine, whichever sees the
    /// scene first. Each clears staticIsPendingTeleport before snapping, so it runs only once.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        CheckPendingTeleport();
    }

    private void Start()
    {
        CheckPendingTeleport();
    }

    private void Update()
    {
        // Server ghi vết chân liên tục.
        if (IsServerInitialized)
            GhiVetChan();

        // Quét thường xuyên đề phòng FishNet Scene load không bắn sự kiện OnStartClient hoặc Start đúng thời điểm
        if (IsOwner && staticIsPendingTeleport)
        {
            CheckPendingTeleport();
        }
    }

    private void CheckPendingTeleport()
    {
        if (IsOwner && staticIsPendingTeleport)
        {
            string currentScene = gameObject.scene.name;
            // Also requires the player object itself to be in the target scene, not just that the
            // scene is loaded.
            if (!string.IsNullOrEmpty(currentScene) && currentScene.Equals(staticTargetScene, StringComparison.OrdinalIgnoreCase))
            {
                Scene s = FindLoadedScene(staticTargetScene);
                if (s.IsValid() && s.isLoaded)
                {
                    staticIsPendingTeleport = false;
                    ExecuteTeleportSnap(staticTargetPos, s);
                }
            }
        }
    }

    /// <summary>
    /// Gửi TargetRpc phản hồi cho Client biết Scene mới đã được nạp và người chơi đã ở vị trí mới.
    /// Client dùng hàm này để tắt Loading Panel và bật lại input chuyển Scene.
    /// </summary>
    [TargetRpc]
    private void TargetFinishTeleport(NetworkConnection conn, Vector3 targetPos, string targetSceneName)
    {
        if (IsOwner) GameAudioManager.Play("teleport", 1f, 1f);

        Debug.Log($"[PlayerTeleport Client] Nhận phản hồi dịch chuyển hoàn tất. TargetScene: '{targetSceneName}', TargetPos: {targetPos}, Owner={IsOwner}");
        // The client keeps its own cooldown time too, so local CanTeleport checks match the server
        // after a successful move.
        SetPortalCooldown(); // Cập nhật thời gian bắt đầu tính hồi chiêu cooldown sau khi dịch chuyển thành công

        if (IsOwner)
        {
            // Dọn dẹp mọi bảng giao diện còn mở, nếu không bảng cũ sẽ kẹt lại.
            DongPanelKhiQuaMap.DongHet();

            // Tạm dừng mô phỏng vật lý và điều khiển trong lúc chuyển Scene
            Rigidbody2D rb = GetComponent<Rigidbody2D>();
            // Physics stays off until ExecuteTeleportSnap turns it back on. Otherwise the body
            // could fall or drift while the scene loads.
            if (rb != null) rb.simulated = false;

            // Lưu vị trí và scene mục tiêu để snap ngay khi bước vào Scene mới
            staticTargetPos = targetPos;
            staticTargetScene = targetSceneName;
            staticIsPendingTeleport = true;

            Scene s = FindLoadedScene(targetSceneName);
            if (s.IsValid() && s.isLoaded)
            {
                staticIsPendingTeleport = false;
                ExecuteTeleportSnap(targetPos, s);
            }
            else
            {
                StartCoroutine(RoutineWaitAndSnap(targetPos, targetSceneName));
            }
        }
    }

    private IEnumerator RoutineWaitAndSnap(Vector3 targetPos, string targetSceneName)
    {
        Scene scene = default;
        while (true)
        {
            // Polls once per frame until a loaded scene with this name appears.
            scene = FindLoadedScene(targetSceneName);
            if (scene.IsValid() && scene.isLoaded) break;
            yield return null;
        }
        // Nếu chưa bị CheckPendingTeleport snap trước đó thì snap tại đây
        if (staticIsPendingTeleport)
        {
            staticIsPendingTeleport = false;
            ExecuteTeleportSnap(targetPos, scene);
        }
    }

    private void ExecuteTeleportSnap(Vector3 targetPos, Scene scene)
    {
        transform.position = targetPos;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null)
        {
            rb.position = targetPos;
            rb.linearVelocity = Vector2.zero;
            rb.simulated = true;
        }
        
        NetworkTransform nt = GetComponent<NetworkTransform>();
        if (nt != null) nt.Teleport();

        // Thiết lập Scene mới làm Active Scene và tắt Loading Panel ngay lập tức
        if (scene.isLoaded)
        {
            // SetActiveScene needs a loaded scene, hence the isLoaded guard.
            UnityEngine.SceneManagement.SceneManager.SetActiveScene(scene);
            Debug.Log($"[PlayerTeleport Client] Đã chuyển Active Scene sang '{scene.name}' và snap vị trí thành công.");
        }

        if (LoadingManager.Instance != null)
        {
            LoadingManager.Instance.HideLoading();
        }
        else
        {
            Debug.LogWarning("[PlayerTeleport Client] LoadingManager.Instance đang bị null! Không thể tắt UI Loading panel.");
        }

        // Cho camera theo dõi lại Local Player ở Scene mới
        CameraFollow camFollow = UnityEngine.Object.FindFirstObjectByType<CameraFollow>();
        if (camFollow != null)
        {
            camFollow.SetTarget(transform);
            camFollow.SnapToTarget();
            Debug.Log($"[PlayerTeleport Client] Đã kết nối Camera theo chân Local Player thành công ở Scene mới.");
        }
        else
        {
            Debug.LogWarning("[PlayerTeleport Client] Không tìm thấy CameraFollow trong scene mới!");
        }

        // Hỏi server ai đang ở trong map này để hiện bảng chào cho người vừa tới.
        // IsOwner: chỉ người dịch chuyển xin.
        if (IsOwner && scene.isLoaded)
        {
            CmdXinDanhSachNguoiTrongMap(scene.name);
        }
    }

    /// <summary>
    /// Client đã sang map mới, xin server liệt kê người đang ở đó. Server tự
    /// đọc playerName của từng người rồi trả về, không để client tự khai.
    /// </summary>
    [ServerRpc]
    private void CmdXinDanhSachNguoiTrongMap(string tenScene)
    {
        if (string.IsNullOrEmpty(tenScene)) return;
        PlayerStats minh = GetComponent<PlayerStats>();
        string tenMinh = minh != null ? minh.playerName.Value : "";

        List<string> danhSach = new List<string>();
        foreach (PlayerStats ps in UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None))
        {
            // Players are matched by scene name. Anyone sharing the caller's name, or with an
            // empty name, is left out.
            if (ps == null || ps.gameObject.scene.name != tenScene) continue;
            string ten = ps.playerName.Value;
            if (string.IsNullOrEmpty(ten) || ten == tenMinh) continue;
            danhSach.Add(ten);
        }
        // Sent even when the list is empty, so the banner still appears in an empty map.
        TargetBangChaoMap(Owner, tenScene, danhSach.ToArray());
    }

    /// <summary>
    /// Server trả lời đúng 1 người vừa tới: cả map đang có ai.
    /// Map trống thì gửi danh sách rỗng.
    /// </summary>
    [TargetRpc]
    private void TargetBangChaoMap(NetworkConnection conn, string tenScene, string[] tenNguoiKhac)
    {
        if (!IsOwner) return;   // chỉ mình mình được biết map này còn ai
        MapArrivalBanner.DamBaoCo().Hien(tenScene, tenNguoiKhac);
    }

    /// <summary>
    /// Gửi TargetRpc phản hồi khi dịch chuyển bị hủy hoặc thất bại do kiểm tra bảo mật máy chủ.
    /// </summary>
    [TargetRpc]
    private void TargetCancelTeleport(NetworkConnection conn)
    {
        // Only hides the loading panel. Position and physics are left untouched.
        if (IsOwner)
        {
            if (LoadingManager.Instance != null)
            {
                LoadingManager.Instance.HideLoading();
            }
        }
    }
}
