/*
 * Runs only on the server and spawns treasure chests during an in-game hour window read from
 * TimeManager each frame. On days when FarmElectionManager reports a golden hour, the window can
 * open earlier. While the window is open, a timer spawns a random chest prefab at a random point
 * inside the box bounds, up to a per-scene cap. When the window closes, chests in this scene can
 * be despawned, except those being opened or already opened.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;

public class TreasureManager : NetworkBehaviour
{
    public static TreasureManager Instance;

    [Header("Cấu hình Rương")]
    public List<GameObject> chestPrefabs;
    public int maxChestsOnMap = 5;
    public float chestSpawnInterval = 10f;

    [Header("Khung giờ mở kho báu (giờ trong game)")]
    [Tooltip("Giờ bắt đầu sinh rương. Mặc định 20 = 8 giờ tối.")]
    public int startHour = 20;
    [Tooltip("Giờ kết thúc. Mặc định 24 nghĩa là chạy tới hết ngày.")]
    public int endHour = 24;
    [Tooltip("Hết giờ thì dọn sạch rương chưa ai mở. Tắt nếu muốn rương nằm lại qua đêm.")]
    public bool clearChestsWhenClosed = true;

    [Header("Vùng Spawn Rương")]
    public BoxCollider2D spawnArea;

    private int currentChestCount = 0;
    private float chestTimer = 0f;
    private bool wasOpenLastFrame = false;

    public override void Awake()
    {
        // A second instance destroys its own GameObject, so the first one stays in Instance.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Update()
    {
        if (!IsServer) return;
        if (global::TimeManager.Instance == null) return;

        // Hôm nay có giờ vàng của cuộc bầu nông trường -> kho báu có thể mở sớm hơn startHour.
        int effectiveStart = startHour;
        var fe = FarmElectionManager.Instance;
        // Min can only move the start earlier: with startHour 20, a golden hour from 18 gives 18,
        // but one from 22 leaves 20.
        if (fe != null && fe.GioVangHomNay()) effectiveStart = Mathf.Min(startHour, fe.gioVangMoTu);
        // endHour is exclusive, so with the default of 24, every hour from effectiveStart upward
        // counts as open.
        bool open = global::TimeManager.Instance.currentHour.Value >= effectiveStart && global::TimeManager.Instance.currentHour.Value < endHour;

        // This triggers only on the open-to-closed transition, so the clear runs once per closing
        // and not on every closed frame.
        if (wasOpenLastFrame && !open && clearChestsWhenClosed) ClearAllChests();
        wasOpenLastFrame = open;

        // The reset makes the first chest after the window opens wait a full interval.
        if (!open) { chestTimer = 0f; return; }
        HandleChestSpawning();
    }

    private void ClearAllChests()
    {
        var chests = FindObjectsByType<TreasureChest>(FindObjectsSortMode.None);
        int removed = 0, kept = 0;
        foreach (var c in chests)
        {
            // Bỏ qua rương của scene khác: mỗi scene chỉ dọn rương của chính nó.
            if (c == null || c.gameObject.scene != gameObject.scene) continue;
            // Không phá rương đang có người mở -> không mất đồ. Rương bỏ
            // hoang (chưa ai mở) vẫn dọn như cũ khi hết giờ.
            if (c.DangBanRon) { kept++; continue; }
            var no = c.GetComponent<NetworkObject>();
            if (no != null && no.IsSpawned) { InstanceFinder.ServerManager.Despawn(no); removed++; }
        }
        // Only busy chests stay counted, because the unbusy ones in this scene were just
        // despawned.
        currentChestCount = kept;
        if (removed > 0 || kept > 0)
            Debug.Log($"[TreasureManager] Hết giờ kho báu: dọn {removed} rương, " +
                      $"chừa lại {kept} rương đang có người mở.");
    }

    private void HandleChestSpawning()
    {
        if (chestPrefabs == null || chestPrefabs.Count == 0 || spawnArea == null) return;

        chestTimer += Time.deltaTime;
        // With an interval of 10, time builds up over frames until it reaches 10. The timer then
        // resets to 0, and any overshoot is lost.
        if (chestTimer < chestSpawnInterval) return;
        chestTimer = 0f;

        // Đếm lại số rương thật sự còn trong scene này trước mỗi lần sinh rương.
        currentChestCount = 0;
        foreach (var c in FindObjectsByType<TreasureChest>(FindObjectsSortMode.None))
            if (c != null && c.gameObject.scene == gameObject.scene) currentChestCount++;
        // The recount includes opened and opening chests, so they still take up slots under the
        // cap.
        if (currentChestCount >= maxChestsOnMap) return;

        GameObject prefabToSpawn = chestPrefabs[Random.Range(0, chestPrefabs.Count)];

        Bounds bounds = spawnArea.bounds;
        float randomX = Random.Range(bounds.min.x, bounds.max.x);
        float randomY = Random.Range(bounds.min.y, bounds.max.y);
        Vector2 spawnPos = new Vector2(randomX, randomY);

        GameObject newChest = Instantiate(prefabToSpawn, spawnPos, Quaternion.identity);
        // The chest must join this scene before Spawn so that the scene checks in ClearAllChests
        // and the recount find it.
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(newChest, gameObject.scene);
        InstanceFinder.ServerManager.Spawn(newChest);
        currentChestCount++;
    }
}
