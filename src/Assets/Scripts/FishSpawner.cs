using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Collider2D))] // Bắt buộc phải có 1 Collider2D để làm vùng sinh cá
public class FishSpawner : MonoBehaviour
{
    [Header("Màu nước của vùng")]
    [Tooltip("Chọn đúng màu nước chỗ đặt vùng này — cá nhảy lên có vệt nước đúng màu đó.")]
    public BoCaNhay.MauNuoc mauNuoc;

    [Tooltip("Bật (nên để): tự lấy MỌI con cá đúng màu nước từ Resources/BoCaNhay — không cần kéo prefab nào.\n" +
             "Tắt: dùng danh sách Fish Prefabs bên dưới (kéo cả đống cũng được, vẫn chỉ lấy cá đúng màu nước).")]
    public bool tuDongTheoMauNuoc = true;

    [Header("Fish Settings (chỉ dùng khi tắt tự động)")]
    public GameObject[] fishPrefabs; // Mảng chứa các Prefab cá vàng của bạn

    // Màu khung vẽ trong Scene theo màu nước của vùng (xanh, tím, lục).
    private static readonly Color[] MAU_KHUNG = new Color[]
    {
        new Color(0.25f, 0.6f, 1f, 0.9f),
        new Color(0.75f, 0.35f, 1f, 0.9f),
        new Color(0.3f, 0.9f, 0.35f, 0.9f),
    };

    [Header("Spawn Settings")]
    public float minSpawnDelay = 2f;
    public float maxSpawnDelay = 5f;

    [Header("Jump Settings")]
    public float maxJumpDistance = 3f;

    private Collider2D spawnArea;
    private float timer;

    void Start()
    {
        // TẮT HẲN ở server headless: không cần hiệu ứng cá nhảy,
        // đỡ cả Update mỗi frame chỉ để đếm timer.
        if (Application.isBatchMode || GameAudioManager.IsServerProcess) { enabled = false; return; }
        
        // Lưu lại vùng Collider hiện tại
        spawnArea = GetComponent<Collider2D>();
        
        // Chọn thời gian ngẫu nhiên cho lần sinh cá đầu tiên
        SetNextSpawnTime();
    }

    // Danh sách cá thực sự dùng: theo kho (lọc đúng màu nước),
    // không thì lấy danh sách tay trên Inspector (cũng được lọc theo màu nước).
    private GameObject[] dsLoc;

    private GameObject[] DanhSachCa()
    {
        var bo = BoCaNhay.Lay();

        var theoMau = bo != null ? bo.Theo(mauNuoc) : null;
        // The automatic list is returned directly. Only the manual list is cached in dsLoc.
        if (tuDongTheoMauNuoc && theoMau != null && theoMau.Length > 0) return theoMau;

        if (dsLoc == null)
        {
            var l = new List<GameObject>();
            if (fishPrefabs != null)
                foreach (var p in fishPrefabs)
                {
                    if (p == null) continue;
                    // Giữ cá đúng màu nước, hoặc cá không có trong kho
                    if (bo == null || theoMau == null || System.Array.IndexOf(theoMau, p) >= 0 || !bo.CoTrongBo(p))
                        l.Add(p);
                }
            // If filtering removes everything, the unfiltered fishPrefabs are used.
            dsLoc = l.Count > 0 ? l.ToArray() : fishPrefabs;
        }
        return dsLoc;
    }

    private void OnValidate()
    {
        // At runtime the cache is rebuilt only after an Inspector change clears it.
        dsLoc = null; // Lọc lại khi đổi giá trị trong Inspector
    }

    // Vẽ khung vùng theo màu nước trong Scene.
    private void OnDrawGizmos()
    {
        var col = GetComponent<Collider2D>();
        if (col == null) return;

        // The clamp keeps enum values beyond the three colors on the last color.
        Gizmos.color = MAU_KHUNG[Mathf.Clamp((int)mauNuoc, 0, MAU_KHUNG.Length - 1)];
        Bounds b = col.bounds;
        Gizmos.DrawWireCube(b.center, b.size);
    }

    void Update()
    {
        timer -= Time.deltaTime;
        // At most one fish per frame. The overshoot past zero is dropped, not carried over.
        if (timer <= 0)
        {
            SpawnJumpingFish();
            SetNextSpawnTime();
        }
    }

    void SetNextSpawnTime()
    {
        timer = UnityEngine.Random.Range(minSpawnDelay, maxSpawnDelay);
    }

    void SpawnJumpingFish()
    {
        var ds = DanhSachCa();
        if (ds == null || ds.Length == 0) return;
        if (spawnArea == null) return;

        GameObject randomFish = ds[UnityEngine.Random.Range(0, ds.Length)];
        if (randomFish == null) return;

        Vector3 pointA = GetRandomPointInCollider();
        Vector3 pointB = GetRandomPointInCollider();
        // pointB takes A's height, so the clamp below limits only horizontal distance. For A.x =
        // 0, B.x = 5 and a max of 3, B.x becomes 3, and the result may lie outside the collider's
        // shape.
        pointB.y = pointA.y; // Ép điểm kết thúc cùng độ cao với điểm xuất phát

        // Giới hạn khoảng cách nhảy
        if (Vector3.Distance(pointA, pointB) > maxJumpDistance)
        {
            Vector3 dir = (pointB - pointA).normalized;
            pointB = pointA + (dir * maxJumpDistance);
        }

        // Sinh ra con cá vàng và truyền 2 điểm vào script xử lý nhảy
        GameObject newFish = Instantiate(randomFish, pointA, Quaternion.identity);

        // Đưa con cá vào đúng scene của vùng này, để nó bị huỷ cùng scene.
        SceneManager.MoveGameObjectToScene(newFish, gameObject.scene);

        FishJumping jumpScript = newFish.GetComponent<FishJumping>();
        if (jumpScript == null)
        {
            jumpScript = newFish.AddComponent<FishJumping>();
        }
        jumpScript.SetupJump(pointA, pointB);
    }

    Vector3 GetRandomPointInCollider()
    {
        Bounds bounds = spawnArea.bounds;

        // Up to 10 tries to land inside the collider's shape. The fallback point is only inside
        // the bounds box. Both paths return z = 0.
        for (int i = 0; i < 10; i++)
        {
            float randX = UnityEngine.Random.Range(bounds.min.x, bounds.max.x);
            float randY = UnityEngine.Random.Range(bounds.min.y, bounds.max.y);
            Vector2 randomPoint = new Vector2(randX, randY);

            if (spawnArea.OverlapPoint(randomPoint)) return randomPoint;
        }

        return new Vector3(
            UnityEngine.Random.Range(bounds.min.x, bounds.max.x),
            UnityEngine.Random.Range(bounds.min.y, bounds.max.y),
            0
        );
    }
}
