/*
 * Server handler that turns a player's animal item into a networked animal. Any client may call
 * ReleaseAnimalServerRpc. The server finds the caller's PlayerStats and looks up the prefab mapped
 * to the item. It then offers the release to FamFarmManager first. Otherwise it checks the shared
 * pen's capacity, creates the animal at the player's position, takes the item, spawns the animal
 * over the network, records its owner, saves the world and notifies the caller.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

/// <summary>
/// Links an item to the prefab released for it; lookup compares items by reference, and the first
/// matching entry wins.
/// </summary>
[System.Serializable]
public class AnimalMapping
{
    public ItemData animalItem;
    public GameObject animalPrefab;
}

public class BarnManager : NetworkBehaviour
{
    public static BarnManager Instance;

    [Header("Cấu hình Ánh xạ Vật phẩm & Prefab")]
    public List<AnimalMapping> animalMappings = new List<AnimalMapping>();

    public override void Awake()
    {
        base.Awake();
        // The first instance becomes Instance; any later copy destroys its whole GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Without required ownership any client can call this; on the server, FishNet fills conn with
    /// the caller's connection.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ReleaseAnimalServerRpc(ItemData animalItem, NetworkConnection conn = null)
    {
        if (conn == null || animalItem == null) return;

        PlayerStats player = PlayerStats.GetPlayerStatsOfConnection(conn);
        if (player == null) { Debug.LogError($"[BarnManager] Không tìm thấy PlayerStats cho Client {conn.ClientId}!"); return; }

        // Tìm prefab tương ứng với vật phẩm thả ra
        GameObject prefabToSpawn = null;
        foreach (var mapping in animalMappings)
        {
            if (mapping.animalItem == animalItem)
            {
                prefabToSpawn = mapping.animalPrefab;
                break;
            }
        }

        // Nếu trang trại gia đình nhận xử lý thì thả vào đó.
        if (FamFarmManager.Instance != null
            && FamFarmManager.Instance.ServerTryReleaseAnimal(player, animalItem, prefabToSpawn))
        {
            return;
        }

        // Kiểm tra số lượng thú nuôi trong chuồng chung (tìm tất cả AnimalAI trên server)
        AnimalAI[] allAnimals = FindObjectsByType<AnimalAI>(FindObjectsSortMode.None);
        // Capacity is 5 when there is no TownManager.
        int maxCapacity = 5;
        if (TownManager.Instance != null) maxCapacity = TownManager.Instance.maxAnimalCapacity.Value;

        int currentCount = 0;
        foreach (var animal in allAnimals)
            if (animal != null && animal.famId <= 0) currentCount++;

        // Capacity is checked before the prefab lookup result, so a full pen reports full even for
        // an unmapped item.
        if (currentCount >= maxCapacity)
        {
            player.TargetNotifyClient(conn, "Chuồng đã đầy, hãy nâng cấp!");
            return;
        }

        // Spawn con vật
        if (prefabToSpawn != null)
        {
            Vector3 spawnPos = player.transform.position;
            GameObject animalObj = Instantiate(prefabToSpawn, spawnPos, Quaternion.identity);
            AnimalAI animalAI = animalObj.GetComponent<AnimalAI>();
            if (animalAI != null && animalAI.roamArea == null)
            {
                GameObject kc = GameObject.Find("KhuChuongTrai");
                if (kc != null) animalAI.roamArea = kc.GetComponent<BoxCollider2D>();
            }

            // The item is consumed before Spawn, so when the player lacks the item the local
            // object is destroyed without ever being networked.
            if (!player.ServerTryConsumeItem(animalItem.itemName, 1))
            {
                Destroy(animalObj);
                player.TargetNotifyClient(conn, $"Bạn không có {animalItem.itemName} trong balo!");
                return;
            }

            Spawn(animalObj);

            if (animalAI != null)
                animalAI.ServerDatChu(player.accountUsername, player.playerName.Value);

            if (WorldSaveManager.Instance != null) WorldSaveManager.Instance.SaveWorldState();

            // Xóa item khỏi balo
            player.TargetRemoveItemFromBackpack(conn, animalItem.itemName, 1);
            player.TargetNotifyClient(conn, $"Đã thả {animalItem.itemName} vào chuồng trại thành công!");
        }
        else
        {
            player.TargetNotifyClient(conn, $"Lỗi: Chưa cấu hình Prefab con vật tương ứng cho vật phẩm '{animalItem.itemName}'!");
        }
    }
}
