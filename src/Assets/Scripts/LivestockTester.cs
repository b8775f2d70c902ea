/*
 * Lets a client ask the server to create a copy of animalPrefab at a given position. The server
 * moves that copy into this object's scene if needed, then network-spawns it without an owner.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Transporting;
using FishNet.Object.Synchronizing;

public class LivestockTester : NetworkBehaviour
{
    [Header("Cấu hình Prefab Thử nghiệm")]
    public GameObject animalPrefab;

    /// <summary>
    /// As a FishNet ServerRpc, this body runs on the server. By default it is only accepted from
    /// the client that owns this object.
    /// </summary>
    [ServerRpc]
    private void SpawnAnimalServerRpc(Vector3 spawnPosition)
    {
        if (animalPrefab == null)
        {
            Debug.LogWarning("[LivestockTester] Hãy gán con vật prefab vào animalPrefab trong Inspector trước khi test!");
            return;
        }

        GameObject animalInstance = Instantiate(animalPrefab, spawnPosition, Quaternion.identity);
        
        // Đảm bảo GameObject được thêm vào cùng Map Scene để sync đúng Scene Filter
        if (animalInstance.scene != gameObject.scene)
        {
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(animalInstance, gameObject.scene);
        }

        // Thực hiện Spawn mạng (không gán owner)
        Spawn(animalInstance);
        Debug.Log($"[LivestockTester] Đã triệu hồi thành công {animalPrefab.name} tại vị trí {spawnPosition} trên Server.");
    }
}
