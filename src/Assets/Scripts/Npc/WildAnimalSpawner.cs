using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Quản lý sinh thú hoang động vật trang trí.
/// </summary>
public class WildAnimalSpawner : MonoBehaviour
{
    [Header("Danh sách thú hoang")]
    public List<GameObject> animalPrefabs = new List<GameObject>(); // Kéo thả 4 prefab Gà, Bò, Cừu, Chuột vào đây trong Inspector

    [Header("Cấu hình số lượng")]
    public int maxWildAnimals = 10;

    [Header("Vùng hoạt động")]
    public BoxCollider2D spawnArea;

    private List<GameObject> activeWildAnimals = new List<GameObject>();

    private void Start()
    {
        // Tạo lúc mới vào game
        for (int i = 0; i < maxWildAnimals; i++)
        {
            // Failed spawns are skipped here; Update tops up the count later.
            SpawnWildAnimal();
        }
    }

    private void Update()
    {
        if (animalPrefabs == null || animalPrefabs.Count == 0 || spawnArea == null) return;

        // Xóa dọn dẹp list nếu object bị hủy hoặc NPC null
        activeWildAnimals.RemoveAll((item) => item == null);

        // Nếu thiếu so với hạn ngạch tối đa thì tạo bù và kiểm tra xem có prefab hợp lệ không
        while (activeWildAnimals.Count < maxWildAnimals)
        {
            // Destroyed animals were dropped above because they compare equal to null. Breaking on
            // failure is required: the count would not grow, so the loop would never end.
            if (!SpawnWildAnimal())
            {
                break; // Nếu không spawn thành công (prefab null hoặc bị chặn), thoát vòng lặp tạm thời để tránh spam log
            }
        }
    }

    private bool SpawnWildAnimal()
    {
        if (animalPrefabs == null || animalPrefabs.Count == 0 || spawnArea == null) return false;

        // Chọn ngẫu nhiên 1 con thú bất kì trong danh sách Prefabs
        int randomIndex = Random.Range(0, animalPrefabs.Count);
        GameObject prefabToSpawn = animalPrefabs[randomIndex];

        if (prefabToSpawn == null)
        {
            Debug.LogWarning($"[WildAnimalSpawner] Prefab tại index {randomIndex} đang bị null!");
            return false;
        }

        // CHỐT CHẶN AI GÕ NHẦM: Không cho phép đẻ quái (NPC) Goku ra thành thú hoang gà gù!
        if (prefabToSpawn.GetComponent<WinterBossAI>() != null)
        {
            // Any prefab with WinterBossAI is rejected; returning false ends this frame's refill.
            Debug.LogError($"[WildAnimalSpawner] LỖI: Bạn đã kéo nhầm Prefab Goku vào danh sách Thú Hoang! Hệ thống chặn tự động.");
            return false;
        }

        Bounds b = spawnArea.bounds;
        float randomX = Random.Range(b.min.x, b.max.x);
        float randomY = Random.Range(b.min.y, b.max.y);
        Vector3 spawnPos = new Vector3(randomX, randomY, 0f);

        GameObject wildAnimal = Instantiate(prefabToSpawn, spawnPos, Quaternion.identity);

        // ĐẢM BẢO OBJECT ĐƯỢC ĐẶT ĐÚNG VÀO CÙNG MÔI TRƯỜNG SCENE VỚI NGƯỜI CHƠI
        if (wildAnimal.scene != gameObject.scene)
        {
            // Instantiate puts the object in the active scene, which may not be the spawner's.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(wildAnimal, gameObject.scene);
        }

        // Chuyển thành tài nguyên cục bộ (thú hoang điều khiển Client-side)
        var netObject = wildAnimal.GetComponent<FishNet.Object.NetworkObject>();
        if (netObject != null)
        {
            // Network components are removed so each animal stays local to this machine.
            Destroy(netObject);
        }

        var netTransform = wildAnimal.GetComponent<FishNet.Component.Transforming.NetworkTransform>();
        if (netTransform != null)
        {
            Destroy(netTransform);
        }

        // Truyền vùng hoạt động cho script thú hoang
        WildAnimalBackground bg = wildAnimal.GetComponent<WildAnimalBackground>();
        if (bg != null)
        {
            // Every spawned animal roams inside the same spawn box.
            bg.roamArea = spawnArea;
        }

        activeWildAnimals.Add(wildAnimal);
        return true;
    }
}
