using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;

/// <summary>
/// Quản lý độ phì nhiêu của vườn cây tự nhiên (Chỉ chạy trên Server).
/// Tự động duy trì số lượng cây tối đa, trồng cây mới ở vị trí ngẫu nhiên.
/// </summary>
public class OrchardManager : MonoBehaviour
{
    public static OrchardManager Instance; // Singleton

    [Header("Danh sách Prefab cây (chọn ngẫu nhiên khi trồng)")]
    public GameObject[] orchardTreePrefabs;
    
    [Header("Số cây tối đa hoạt động cùng lúc trong vườn")]
    [Tooltip("Không nên vượt quá số lượng OrchardSpawnPoint có trong scene")]
    public int maxActiveTrees = 8;

    [Header("Thời gian chờ mọc cây (giây thực)")]
    [Tooltip("Hệ thống sẽ random khoảng thời gian này để mọc cây mới, tạo cảm giác tự nhiên.")]
    public float minRespawnDelaySeconds = 30f; 
    public float maxRespawnDelaySeconds = 120f; 

    private readonly List<OrchardSpawnPoint> allSpawnPoints = new List<OrchardSpawnPoint>();
    private readonly List<OrchardSpawnPoint> availablePoints = new List<OrchardSpawnPoint>();
    
    private int activeTreeCount = 0;
    private bool isInitialized = false;

    void Awake()
    {
        // A duplicate destroys its whole GameObject, not just this component.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Start()
    {
        // Chờ server khởi động rồi mới sinh cây
        StartCoroutine(WaitForServerAndInit());
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private IEnumerator WaitForServerAndInit()
    {
        // This waits one frame at a time until the server is running. On a pure client it keeps
        // waiting.
        while (!InstanceFinder.IsServerStarted)
        {
            yield return null;
        }

        // The guard stops the orchard from being set up twice.
        if (!isInitialized)
        {
            isInitialized = true;
            InitializeOrchard();
        }
    }

    private void InitializeOrchard()
    {
        // Tìm tất cả các điểm sinh sản có sẵn trong scene
        var allPoints = FindObjectsOfType<OrchardSpawnPoint>();
        foreach (var point in allPoints)
        {
            // Only points in this manager's own scene are used, so other loaded maps do not share
            // them.
            if (point.gameObject.scene == gameObject.scene)
            {
                allSpawnPoints.Add(point);
                availablePoints.Add(point);
            }
        }

        if (allSpawnPoints.Count == 0)
        {
            Debug.LogError("[OrchardManager] Không tìm thấy OrchardSpawnPoint nào trong scene! Hãy thêm vào.");
            return;
        }

        Debug.Log($"[OrchardManager] Tìm thấy {allSpawnPoints.Count} điểm sinh. Bắt đầu vòng lặp sinh thái tự nhiên...");

        // Trồng sẵn tối đa 2 cây ban đầu (không vượt quá số tối đa và số điểm trống)
        int initialTrees = Mathf.Min(2, maxActiveTrees, availablePoints.Count);
        for (int i = 0; i < initialTrees; i++)
        {
            SpawnTreeAtRandomPoint();
        }

        // Bắt đầu vòng lặp mọc cây mới theo từng khoảng random tự nhiên
        StartCoroutine(NaturalSpawnRoutine());
    }

    private IEnumerator NaturalSpawnRoutine()
    {
        while (true)
        {
            // Chờ một khoảng thời gian ngẫu nhiên
            float randomDelay = UnityEngine.Random.Range(minRespawnDelaySeconds, maxRespawnDelaySeconds);
            yield return new WaitForSeconds(randomDelay);

            // The server state is checked again because it may have stopped while the loop was
            // waiting.
            if (InstanceFinder.IsServerStarted)
            {
                if (activeTreeCount < maxActiveTrees)
                {
                    if (availablePoints.Count > 0)
                    {
                        SpawnTreeAtRandomPoint();
                    }
                }
            }
        }
    }

    private void SpawnTreeAtRandomPoint()
    {
        if (!InstanceFinder.IsServerStarted) return;
        if (orchardTreePrefabs == null || orchardTreePrefabs.Length == 0)
        {
            Debug.LogError("[OrchardManager] Chưa gán orchardTreePrefabs trong Inspector!");
            return;
        }

        if (availablePoints.Count == 0 || activeTreeCount >= maxActiveTrees) return;

        // Chọn điểm ngẫu nhiên trong danh sách điểm đang trống
        int rndIndex = UnityEngine.Random.Range(0, availablePoints.Count);
        var point = availablePoints[rndIndex];
        
        // Đánh dấu không còn trống, loại bỏ khỏi pool trống tức thì để chống trùng
        availablePoints.RemoveAt(rndIndex);
        point.isOccupied = true;

        GameObject prefabToSpawn = orchardTreePrefabs[UnityEngine.Random.Range(0, orchardTreePrefabs.Length)];

        GameObject treeGo = UnityEngine.Object.Instantiate(prefabToSpawn, point.transform.position, Quaternion.identity);
        // The tree is moved into the orchard's scene, so it belongs to the same map as its spawn
        // points.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(treeGo, gameObject.scene);

        var treeScript = treeGo.GetComponent<OrchardTree>();
        if (treeScript != null)
        {
            // The point is set before Spawn, so the tree can hand it back through OnTreeDied.
            treeScript.SetSpawnPoint(point);
        }

        // Spawn trên server để đồng bộ mọi client
        InstanceFinder.ServerManager.Spawn(treeGo);
        activeTreeCount++;

        Debug.Log($"[OrchardManager] Trồng cây tại {point.transform.position}. Tổng đang sống: {activeTreeCount}");
    }

    /// <summary>
    /// Gọi từ OrchardTree.cs khi cây chết để trả lại điểm trống.
    /// </summary>
    public void OnTreeDied(OrchardSpawnPoint freedPoint)
    {
        if (freedPoint == null) return;

        // The count is clamped at 0, so an extra death call cannot make it negative.
        activeTreeCount = Mathf.Max(0, activeTreeCount - 1);

        // Trả lại điểm trống vào danh sách pool để cho phép mọc lại sau này
        if (!availablePoints.Contains(freedPoint))
        {
            freedPoint.isOccupied = false;
            availablePoints.Add(freedPoint);
        }
    }
}
