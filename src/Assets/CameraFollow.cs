using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Follows the target in LateUpdate with smoothing, optional map bounds, look-ahead, manual pan,
/// shake and pixel snapping.
/// </summary>
public class CameraFollow : MonoBehaviour
{
    [Header("Mục tiêu theo dõi")]
    private Transform target;
    public float smoothSpeed = 5f;
    public Vector3 offset = new Vector3(0f, 0f, -10f);
    [Header("Khóa góc nhìn Camera (Map Bounds)")]
    public bool useBounds = true;
    public Vector2 minCameraPos;
    public Vector2 maxCameraPos;
    [Tooltip("Các map KHÔNG khoá góc nhìn — camera bám nhân vật tự do, bỏ qua mọi MapBounds.\n" +
             "Nông trại fam nằm trong đây vì mỗi fam một khu đất rải rác khắp map, không thể dùng chung một khung giới hạn (và cũng khỏi phải căn tay cho từng khu).\n" +
             "Sân bóng cũng vậy: các sân đặt cách nhau rất xa nên không có khung chung.")]
    public string[] unboundedScenes = { "NongTraiFam", "SanBong" };
    private bool freeCameraForCurrentScene;

    [Header("Nhìn trước theo hướng di chuyển")]
    [Tooltip("Camera hé nhìn về phía trước mặt khi chạy, giúp bớt cảm giác khô cứng. 0 = tắt.")]
    public float lookAheadDistance = 1.2f;
    [Tooltip("Tốc độ camera đảo sang hướng mới. Càng nhỏ càng thong thả.")]
    public float lookAheadSmooth = 2.5f;
    [Header("Kéo thả camera (pan)")]
    [Tooltip("Cho phép kéo camera đi xem quanh. PC: giữ CHUỘT PHẢI kéo. Mobile: hai ngón kéo.")]
    public bool allowCameraDrag = true;
    [Tooltip("Thả tay xong bao lâu thì camera tự bám lại nhân vật (giây).")]
    public float dragReturnDelay = 2.5f;

    // ========== Pixel perfect ==========
    [Header("Đồ hoạ pixel")]
    [Tooltip("Ghim camera vào lưới pixel để nét chữ và viền ảnh không bị rung/nhoè khi di chuyển.")]
    public bool pixelSnap = true;
    [Tooltip("Phải khớp Pixels Per Unit của ảnh trong game (xem ở Inspector của file ảnh).")]
    public float pixelsPerUnit = 100f;

    // Trạng thái drag
    private bool isDragging;
    private Vector3 dragAnchorWorld;   // điểm thế giới ban đầu nằm dưới con chuột
    private Vector3 manualCamPos;      // vị trí camera hiện tại do drag kiểm soát
    private bool manualActive;
    private float manualReleaseTime;

    private Camera cam;
    private float referenceOrthoSize = 5f;
    private Vector2 worldMin;
    private Vector2 worldMax;
    private bool boundsLoadedForCurrentScene;
    private string lastSceneName = "";

    private int retryCount;
    private const int MAX_RETRIES = 120;

    private Vector3 lastTargetPos;
    private Vector2 lookAheadCurrent;
    private Vector2 lookAheadDir;
    private float stillTime;
    private const float MOVE_EPSILON_SQR = 1e-6f;
    private const float STILL_DELAY = 0.12f;

    private Vector3 shakeOffset;
    private float shakeTimeLeft;
    private float shakeDuration;
    private float shakeStrength;

    // ========== Khung ảo tạm thời ==========
    private bool coKhungTruocCong;
    private Vector2 truocCongMin, truocCongMax;
    private Vector2 truocCongWorldMin, truocCongWorldMax;
    private bool truocCongDaNap, truocCongTuDo;

    private void Awake()
    {
        cam = GetComponent<Camera>();
        if (cam == null) cam = Camera.main;
        if (cam != null && cam.orthographic)
            referenceOrthoSize = cam.orthographicSize;
    }

    private void Start()
    {
        // Chống trùng lặp: Không cho phép đồng thời tồn tại 2 CameraFollow (một cái
        // đi theo DontDestroyOnLoad và một cái ở local scene).
        // Nếu scene mới có CameraFollow nằm ngoài DontDestroyOnLoad mà đã có 1 Camera toàn cục sẵn trong DontDestroyOnLoad,
        // ta sẽ hủy CameraFollow mới này đi để giữ đồng bộ camera.
        if (gameObject.scene.name != "DontDestroyOnLoad")
        {
            // Only a CameraFollow outside DontDestroyOnLoad destroys itself, and only when another
            // one exists inside it.
            CameraFollow[] allCameras = Object.FindObjectsByType<CameraFollow>(FindObjectsSortMode.None);
            bool foundGlobal = false;
            foreach (var cam in allCameras)
            {
                if (cam != this && cam.gameObject.scene.name == "DontDestroyOnLoad")
                {
                    foundGlobal = true;
                    break;
                }
            }
            if (foundGlobal)
            {
                Debug.Log("[CameraFollow] Phát hiện đã có Camera chính toàn cục. Phá hủy camera phụ tại scene '" + gameObject.scene.name + "' để tránh xung đột.");
                Destroy(gameObject);
                return;
            }
        }
    }

    public void SetTarget(Transform newTarget)
    {
        target = newTarget;
        // Clearing the remembered scene makes SnapToTarget treat the target's scene as new and
        // reload bounds for it.
        lastSceneName = "";
        boundsLoadedForCurrentScene = false;
        freeCameraForCurrentScene = false;
        retryCount = 0;
        lookAheadCurrent = Vector2.zero;
        lookAheadDir = Vector2.zero;
        // Starting at STILL_DELAY keeps look-ahead at zero until the new target actually moves.
        stillTime = STILL_DELAY;
        if (target != null) lastTargetPos = target.position;
        UpdateMapBounds();
        SnapToTarget();
    }

    private bool IsUnboundedScene(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName)) return false;
        // Sinh tồn vốn là map vô hạn — không ai viết trong unboundedScenes nên
        // bảo vệ ngay ở đây, không phụ thuộc vào danh sách cấu hình.
        if (string.Equals(sceneName, "SinhTon", System.StringComparison.OrdinalIgnoreCase))
            return true;
        if (unboundedScenes == null) return false;
        foreach (var name in unboundedScenes)
        {
            if (!string.IsNullOrEmpty(name) && string.Equals(name, sceneName, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>true nếu tìm thấy MapBounds phục vụ góc nhìn (hoặc map được đặt cho phép bám tự do).</summary>
    public bool UpdateMapBounds()
    {
        if (target == null) return false;

        // Người chơi sinh tồn → khung camera cố định quanh tâm bản đồ sinh tồn,
        // không dùng MapBounds của scene.
        if (target.GetComponent<SurvivalFighter>() != null)
        {
            // Survival players get a fixed 96 by 96 box, 48 each way around the map centre,
            // whatever scene they are in.
            Vector2 centreSpawn = SurvivalConfig.TAM_BAN_DO;
            float khungRieng = 48f; // bán kính hai chiều
            DatMepThatSu(centreSpawn - Vector2.one * khungRieng, centreSpawn + Vector2.one * khungRieng);
            freeCameraForCurrentScene = false;
            boundsLoadedForCurrentScene = true;
            return true;
        }

        // Kiểm tra và lấy Scene của target
        Scene scene = target.gameObject.scene;
        if (!scene.isLoaded || string.IsNullOrEmpty(scene.name)) return false;

        bool isUnboundedMap = IsUnboundedScene(scene.name);

        const float radius = 10f;
        float expectedAspect = 160f / 9f;

        MapBounds bounds = MapBounds.TimChoDiem(scene, (Vector2)target.position,
            expectedAspect, radius, khongCoThiLayCaiDau: isUnboundedMap);

        if (bounds != null)
        {
            freeCameraForCurrentScene = false;
            // Đặt khung camera theo vùng bản đồ chuẩn của MapBounds.
            Rect rect = bounds.VungBanDoChuan();
            DatMepThatSu(rect.min, rect.max);

            boundsLoadedForCurrentScene = true;
            Debug.Log($"[CameraFollow] Đã cấu hình khung camera map '{scene.name}' ({bounds.name}): mép {rect.min} … {rect.max}");
            return true;
        }

        // "Không khoá góc nhìn" có nghĩa là cho phép bám tự do. Nhưng nếu scene đó có MapBounds
        // thì chưa bật bám tự do, để lần thử sau còn tìm lại khung.
        if (isUnboundedMap)
        {
            // An unbounded scene that has MapBounds, none of which matched this point, returns
            // false and stays non-free, so LateUpdate keeps retrying.
            if (MapBounds.SceneCo(scene)) { freeCameraForCurrentScene = false; return false; }
            freeCameraForCurrentScene = true;
            boundsLoadedForCurrentScene = true;
            Debug.Log("[CameraFollow] Map '" + scene.name + "' không khoá góc nhìn — camera bám nhân vật tự do.");
            return true;
        }

        freeCameraForCurrentScene = false;
        return false;
    }

    /// <summary>
    /// Đặt khung bờ bám camera trực tiếp theo mép bản đồ: min/max của camera và biên thế giới
    /// đều lấy đúng mép đã cho.
    /// </summary>
    public void DatMepThatSu(Vector2 mepMin, Vector2 mepMax)
    {
        // Unlike SetBounds, the world edges equal the camera edges with no viewport padding, so
        // ClampToBounds keeps the whole view inside these edges.
        minCameraPos = mepMin;
        maxCameraPos = mepMax;
        worldMin = mepMin;
        worldMax = mepMax;
    }

    // ========== Khung ảo tạm thời ==========

    /// <summary>
    /// Đặt khung bám camera TẠM THỜI, lưu lại khung hiện tại để <see cref="KhoiPhucKhungTruocCong"/>
    /// trả về sau. <c>freeCameraForCurrentScene</c> + ClampToBounds vẫn là rào chắn cuối mỗi frame.
    /// </summary>
    public void DatKhungQuaCong(Vector2 min, Vector2 max)
    {
        // Lưu khung TRƯỚC cổng để khôi phục được.
        truocCongMin = minCameraPos;
        truocCongMax = maxCameraPos;
        truocCongWorldMin = worldMin;
        truocCongWorldMax = worldMax;
        truocCongDaNap = boundsLoadedForCurrentScene;
        truocCongTuDo = freeCameraForCurrentScene;

        coKhungTruocCong = true;
        SetBounds(min, max);
        boundsLoadedForCurrentScene = true;
        freeCameraForCurrentScene = false;

        // Vào khung khoá thì huỷ cú pan tay đang kéo camera ra ngoài khung.
        manualActive = false;
        isDragging = false;
    }

    /// <summary>
    /// Trả lại <c>minCameraPos</c>/<c>maxCameraPos</c> (và <c>worldMin/worldMax</c>) về đúng khung
    /// như trước khi <see cref="DatKhungQuaCong"/> đặt khung tạm. No-op nếu chưa từng đặt khung ảo.
    /// </summary>
    public void KhoiPhucKhungTruocCong()
    {
        // Does nothing if no frame was saved; the flag is cleared so a second restore also does
        // nothing.
        if (!coKhungTruocCong) return;
        coKhungTruocCong = false;
        minCameraPos = truocCongMin;
        maxCameraPos = truocCongMax;
        worldMin = truocCongWorldMin;
        worldMax = truocCongWorldMax;
        boundsLoadedForCurrentScene = truocCongDaNap;
        freeCameraForCurrentScene = truocCongTuDo;
    }

    public void SetBounds(Vector2 min, Vector2 max)
    {
        minCameraPos = min;
        maxCameraPos = max;

        // worldMin / worldMax phải bao gồm cả khoảng cách camera có thể hiển thị (viewport),
        // nếu không hàm ClampToBounds sẽ luôn ép camera lệch tâm về góc map.
        float cameraY = 10f; // tương đương 2 * referenceOrthoSize
        // The padding is fixed and does not depend on the real ortho size: 10 vertically and about
        // 17.78 horizontally. Example: min (0,0) gives worldMin (-17.78,-10).
        float cameraX = cameraY * (16f / 9f); // maxOrtho * aspect

        worldMin = min - new Vector2(cameraX, cameraY);
        worldMax = max + new Vector2(cameraX, cameraY);
    }

    private float GetAspect()
    {
        // The 16:9 fallback covers a missing camera or a near-zero aspect.
        if (cam != null && cam.aspect > 0.01f) return cam.aspect;
        return 16f / 9f;
    }

    private Vector3 ClampToBounds(Vector3 pos)
    {
        // freeCameraForCurrentScene là rào chắn cuối phía client: map không khoá camera
        // (ví dụ NongTraiFam) thì hàm này vẫn trả vị trí tự do.
        if (freeCameraForCurrentScene) return pos;
        if (!useBounds || !boundsLoadedForCurrentScene) return pos;

        float orthoSize = (cam != null && cam.orthographic) ? cam.orthographicSize : referenceOrthoSize;
        // Example: orthoSize 5, aspect 16/9, half-width about 8.89; worldMin.x 0 and worldMax.x 20
        // allow x only in [8.89, 11.11].
        float minX = worldMin.x + (orthoSize * GetAspect());
        float maxX = worldMax.x - (orthoSize * GetAspect());
        float minY = worldMin.y + orthoSize;
        float maxY = worldMax.y - orthoSize;

        // Nếu khung nhỏ hơn viewport, đặt camera vào giữa khung.
        if (minX > maxX) {
            float centerX = (worldMin.x + worldMax.x) * 0.5f;
            minX = centerX;
            maxX = centerX;
        }
        if (minY > maxY) {
            float centerY = (worldMin.y + worldMax.y) * 0.5f;
            minY = centerY;
            maxY = centerY;
        }

        pos.x = Mathf.Clamp(pos.x, minX, maxX);
        pos.y = Mathf.Clamp(pos.y, minY, maxY);
        return pos;
    }

    private Vector3 ApplyPixelSnap(Vector3 pos)
    {
        if (!pixelSnap || pixelsPerUnit <= 0f) return pos;
        // Rounds to the nearest pixel. Example: 100 pixels per unit turns 1.234 into 1.23. z is
        // left alone, and a value of 0 or less disables snapping.
        pos.x = Mathf.Round(pos.x * pixelsPerUnit) / pixelsPerUnit;
        pos.y = Mathf.Round(pos.y * pixelsPerUnit) / pixelsPerUnit;
        return pos;
    }

    // Trả về true nếu camera đang bị drag kiểm soát (lúc đó bỏ qua follow).
    private bool HandleCameraDrag()
    {
        if (!allowCameraDrag) return false;

        if (cam == null) cam = GetComponent<Camera>();
        if (cam == null) return false;

        // The right mouse button or two or more touches pan; with touches, the midpoint of the
        // first two is used.
        bool dragInput = Input.GetMouseButton(1);
        bool pinchInput = Input.touchCount >= 2;
        bool active = dragInput || pinchInput;

        // Chỉ chặn bắt đầu pan (isDragging) nếu nó bắt đầu từ UI.
        // Nếu isDragging đã là true, bỏ qua check UI để
        // tiếp tục cuộn bình thường ngay cả khi ngón tay trượt qua UI.
        if (active && !isDragging && UIClickGuard.IsPointerOverUI()) return false;

        Vector2 pointerScreen = pinchInput
            ? (Input.GetTouch(0).position + Input.GetTouch(1).position) * 0.5f
            : (Vector2)Input.mousePosition;

        if (active)
        {
            // Đổi màn hình sang thế giới.
            float camZ = -cam.transform.position.z; // khoảng cách từ cam tới mặt phẳng world
            Vector3 pickWorld = cam.ScreenToWorldPoint(new Vector3(pointerScreen.x, pointerScreen.y, camZ));

            if (!isDragging)
            {
                // The first active frame only records the anchor and start position; the camera
                // does not move yet.
                isDragging = true;
                dragAnchorWorld = pickWorld;
                manualCamPos = transform.position;
            }
            else
            {
                // Tay kéo sang trái => camera phải đi sang phải.
                Vector3 delta = dragAnchorWorld - pickWorld;
                manualCamPos += new Vector3(delta.x, delta.y, 0f);
                // The accumulated position itself is clamped, so dragging past an edge does not
                // build up distance that has to be dragged back.
                manualCamPos = ClampToBounds(manualCamPos);
                manualCamPos.z = transform.position.z;
                transform.position = ApplyPixelSnap(manualCamPos);
            }

            manualActive = true;
            // The timestamp is refreshed on every drag frame, so dragReturnDelay counts from the
            // last drag frame.
            manualReleaseTime = Time.time;
            return true;
        }

        if (isDragging) isDragging = false;

        if (manualActive)
        {
            // After release the view holds for dragReturnDelay seconds and is re-clamped each
            // frame in case the bounds change meanwhile.
            if (Time.time - manualReleaseTime < dragReturnDelay)
            {
                transform.position = ApplyPixelSnap(ClampToBounds(manualCamPos));
                return true;
            }
            manualActive = false;
        }
        return false;
    }

    // Cho phép nguồn điều khiển khác bắt đầu/tiếp tục pan camera theo một điểm màn hình.
    public void ExternalDragBegin(Vector2 screenPos)
    {
        if (!allowCameraDrag) return;
        if (cam == null) cam = GetComponent<Camera>();
        if (cam == null) return;

        float camZ = -transform.position.z;
        dragAnchorWorld = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, camZ));
        manualCamPos = transform.position;
        isDragging = true;
        manualActive = true;
        manualReleaseTime = Time.time;
    }

    public void ExternalDragTo(Vector2 screenPos)
    {
        // No anchor is set here; ExternalDragBegin must come first or the delta is measured from a
        // stale anchor.
        if (!allowCameraDrag || cam == null) return;

        float camZ = -transform.position.z;
        Vector3 pickWorld = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, camZ));

        // Kéo trái thì thế giới di chuyển theo hướng ngược lại
        Vector3 delta = dragAnchorWorld - pickWorld;
        manualCamPos += new Vector3(delta.x, delta.y, 0f);
        manualCamPos = ClampToBounds(manualCamPos);
        manualCamPos.z = transform.position.z;
        transform.position = ApplyPixelSnap(manualCamPos);

        manualActive = true;
        manualReleaseTime = Time.time;
    }

    public void ResumeFollowNow()
    {
        manualActive = false;
        isDragging = false;
    }


    // Gọi để rung nhẹ
    public void Shake(float strength = 0.25f, float duration = 0.25f)
    {
        // Overlapping shakes keep the stronger strength and restart the duration. Strength resets
        // to 0 only when a shake runs out.
        shakeStrength = Mathf.Max(shakeStrength, strength);
        // The 0.01 floor keeps the division in the fade from dividing by zero.
        shakeDuration = Mathf.Max(duration, 0.01f);
        shakeTimeLeft = shakeDuration;
    }

    // Gọi khi đổi map/spawn để camera tức thì ở giữa target + clamp (không lerp)
    public void SnapToTarget()
    {
        if (target == null) return;

        string currentScene = target.gameObject.scene.name;
        // Bounds are reloaded only when the scene name changes; an empty name skips the reload.
        if (!string.IsNullOrEmpty(currentScene) && currentScene != lastSceneName)
        {
            lastSceneName = currentScene;
            boundsLoadedForCurrentScene = false;
            freeCameraForCurrentScene = false;
            retryCount = 0;
            UpdateMapBounds();
        }

        lastTargetPos = target.position;
        lookAheadCurrent = Vector2.zero;
        lookAheadDir = Vector2.zero;
        stillTime = STILL_DELAY;

        Vector3 pos = target.position + offset;
        pos = ClampToBounds(pos);
        transform.position = ApplyPixelSnap(pos);
    }

    // LateUpdate để follow/shake/drag diễn ra sau khi target di chuyển xong trong frame hiện tại
    private void LateUpdate()
    {
        if (target == null) return;
        float dt = Time.deltaTime;
        // With time stopped nothing moves, including drag.
        if (dt <= 0f) return;

        // Drag takes priority and skips everything below, including updating lastTargetPos, so on
        // the first follow frame after a pan the look-ahead sees the target's whole movement
        // during the pan as one step.
        if (HandleCameraDrag()) return;

        // Kiểm tra chuyển map / nạp khung chậm trễ trong LateUpdate
        string currentScene = target.gameObject.scene.name;
        if (!string.IsNullOrEmpty(currentScene))
        {
            if (currentScene != lastSceneName)
            {
                lastSceneName = currentScene;
                // A scene change drops the saved pre-gate frame, so a later KhoiPhucKhungTruocCong
                // does nothing.
                coKhungTruocCong = false;
                boundsLoadedForCurrentScene = false;
                freeCameraForCurrentScene = false;
                retryCount = 0;
                UpdateMapBounds();
                SnapToTarget();
                return;
            }

            // One retry per LateUpdate, at most 120. If all fail, boundsLoadedForCurrentScene
            // stays false and ClampToBounds returns positions unchanged.
            if (!boundsLoadedForCurrentScene && retryCount < MAX_RETRIES)
            {
                retryCount++;
                if (UpdateMapBounds())
                {
                    SnapToTarget();
                    return;
                }
            }
        }

        // Tính look-ahead từ chuyển động vừa rồi (smoothed, reset khi đứng yên ngắn)
        if (lookAheadDistance > 0.001f)
        {
            Vector3 delta = target.position - lastTargetPos;
            // 1e-6 squared means movement under 0.001 units per frame counts as standing still.
            if (delta.sqrMagnitude > MOVE_EPSILON_SQR)
            {
                lookAheadDir = ((Vector2)delta).normalized;
                stillTime = 0f;
            }
            else
            {
                stillTime += dt;
            }
            // Look-ahead is held for 0.12 s after the last movement, so single frames without
            // movement do not pull the camera back.
            Vector2 lookAheadTarget = stillTime < STILL_DELAY ? lookAheadDir * lookAheadDistance : Vector2.zero;
            lookAheadCurrent = Vector2.Lerp(lookAheadCurrent, lookAheadTarget,
                1f - Mathf.Exp(-lookAheadSmooth * dt));
        }
        lastTargetPos = target.position;

        // Cập nhật shake
        if (shakeTimeLeft > 0f)
        {
            shakeTimeLeft -= dt;
            // k fades linearly from 1 to 0 over the shake.
            float k = Mathf.Clamp01(shakeTimeLeft / shakeDuration);
            shakeOffset = (Vector3)(Random.insideUnitCircle * shakeStrength * k);

            if (shakeTimeLeft <= 0f)
            {
                shakeOffset = Vector3.zero;
                shakeStrength = 0f;
            }
        }

        Vector3 targetPos = target.position + offset + (Vector3)lookAheadCurrent;
        // Clamping happens before smoothing and shake, so the shake offset and pixel snap can
        // still push the view past the edge by up to shakeStrength.
        targetPos = ClampToBounds(targetPos);

        // Exponential smoothing ổn định khi framerate dao động
        float lerpT = 1f - Mathf.Exp(-smoothSpeed * dt);
        Vector3 smoothedPos = Vector3.Lerp(transform.position, targetPos, lerpT);

        transform.position = ApplyPixelSnap(smoothedPos + shakeOffset);
    }
}
