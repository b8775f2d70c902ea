using System.Collections.Generic;
using FishNet;
using UnityEngine;

/// <summary>
/// [Server] Thả ngẫu nhiên vật phẩm (prefab DroppedItem) trong một vùng quanh spawner, theo nhịp,
/// giữ tối đa maxActive món trong scene. WorldSaveManager cũng mượn dropPrefab để khôi phục món rơi đã lưu.
/// </summary>
public class RandomItemSpawner : MonoBehaviour
{
    [Tooltip("Prefab có DroppedItem + NetworkObject")]
    public GameObject dropPrefab;
    public List<ItemData> possibleItems = new List<ItemData>();
    [Tooltip("Kích thước vùng thả, tâm là vị trí spawner")]
    public Vector2 areaSize = new Vector2(10f, 10f);
    public int maxActive = 10;
    public float spawnIntervalSeconds = 60f;
    [Tooltip("Món thả ra tự biến mất sau bấy nhiêu giờ game (-1 = không)")]
    public int hoursTillExpire = 24;

    private float hen;

    private void Update()
    {
        if (!InstanceFinder.IsServerStarted || dropPrefab == null || possibleItems.Count == 0) return;
        if (Time.time < hen) return;
        hen = Time.time + Mathf.Max(1f, spawnIntervalSeconds);

        int dangCo = 0;
        foreach (DroppedItem d in DroppedItem.TatCa)
            if (d != null && d.gameObject.scene == gameObject.scene) dangCo++;
        if (dangCo >= maxActive) return;

        ItemData mon = possibleItems[Random.Range(0, possibleItems.Count)];
        if (mon == null) return;
        Vector3 viTri = transform.position + new Vector3(Random.Range(-0.5f, 0.5f) * areaSize.x, Random.Range(-0.5f, 0.5f) * areaSize.y, 0f);
        GameObject go = Instantiate(dropPrefab, viTri, Quaternion.identity, transform);
        InstanceFinder.ServerManager.Spawn(go);
        DroppedItem drop = go.GetComponent<DroppedItem>();
        if (drop == null) return;
        drop.itemData.Value = mon;
        drop.amount.Value = 1;
        drop.hoursTillExpire = hoursTillExpire;
    }
}
