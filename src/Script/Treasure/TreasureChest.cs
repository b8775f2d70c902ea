using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;

/// <summary>
/// Server-authoritative chest: a player or clone who stays within interactRadius for openTime
/// seconds opens it once, its loot is handed out, and then it despawns itself.
/// </summary>
public class TreasureChest : NetworkBehaviour
{
    public List<ItemData> possibleRewards;
    public GameObject dropItemPrefab;
    [Header("Cấu hình Rương")]
    public float openTime = 5f; // Thời gian phải đứng gần để mở (giây)
    public float interactRadius = 1.5f;
    public int minDrop = 1;
    public int maxDrop = 3;

    [Header("Animation (Tuỳ chọn)")]
    public Animator anim;
    public string openAnimName = "Chest_Open";

    // --- BIẾN ĐỒNG BỘ ---
    public readonly SyncVar<bool> isOpening = new SyncVar<bool>(false);
    public readonly SyncVar<bool> hasBeenOpened = new SyncVar<bool>(false);

    private Transform openingPlayer;
    private float currentOpenTimer = 0f;
    // Tên chủ của phân thân đang mở rương: khi rương mở xong loot sẽ về phân thân này.
    private string phanThanDangMo = "";

    public override void OnStartServer()
    {
        base.OnStartServer();
        if (anim == null) anim = GetComponent<Animator>();
    }

    void Update()
    {
        // Only the server runs the opening timer; clients see just the SyncVars and the open
        // animation.
        if (!IsServer || hasBeenOpened.Value || !isOpening.Value) return;

        if (openingPlayer == null)
        {
            // Người mở đã biến mất: huỷ trạng thái "đang mở" để người khác mở tiếp được.
            Debug.Log("[TreasureChest] Người mở rương đã rời đi, mở khoá rương cho người khác.");
            CancelOpening();
            return;
        }

        // Ai đang mở mà chạy xa tâm rương hơn bán kính tương tác thì huỷ.
        if (Vector2.Distance(transform.position, openingPlayer.position) > interactRadius)
        {
            CancelOpening();
            return;
        }

        // With openTime 5 the opener must stay in range for 5 seconds. Any cancel resets the timer
        // to zero rather than pausing it.
        currentOpenTimer += Time.deltaTime;
        if (currentOpenTimer >= openTime) FinishOpening();
    }

    // Khi người mở bước RA khỏi trigger, huỷ luôn quá trình thay vì chờ
    // tới bán kính check trong Update.
    void OnTriggerExit2D(Collider2D collision)
    {
        if (!IsServer || !isOpening.Value || openingPlayer == null) return;
        var stats = collision.GetComponent<PlayerStats>();
        if (stats != null && stats.transform == openingPlayer)
        {
            CancelOpening();
        }
    }

    void OnTriggerStay2D(Collider2D collision)
    {
        ThuBatDauMo(collision);
    }

    /// <summary>Logic dùng chung giữa OnTriggerEnter2D và OnTriggerStay2D — nhờ Stay
    /// mà người chơi đứng sẵn trong vùng rương vẫn được nhận là người mở.</summary>
    private void ThuBatDauMo(Collider2D collision)
    {
        // The isOpening guard lets the first qualifying collider claim the chest; everyone else is
        // ignored until CancelOpening.
        if (!IsServer || hasBeenOpened.Value || isOpening.Value) return;

        PlayerStats player = collision.GetComponent<PlayerStats>();
        if (player == null) return;
        // Touching the trigger is not enough: the player's centre must be within interactRadius,
        // measured on x and y only.
        if (Vector2.Distance(transform.position, player.transform.position) > interactRadius) return;

        BeginOpening(player.transform);
    }

    private void BeginOpening(Transform player)
    {
        isOpening.Value = true;
        openingPlayer = player;
        currentOpenTimer = 0f;
    }

    /// <summary>
    /// Undoes everything BeginOpening and ServerPhanThanBatDauMo set, including the clone owner, so
    /// a later opening by a plain player drops loot on the ground.
    /// </summary>
    private void CancelOpening()
    {
        isOpening.Value = false;
        openingPlayer = null;
        phanThanDangMo = "";
        currentOpenTimer = 0f;
        // With BufferLast a late-joining client receives only the latest call, and false plays
        // nothing.
        RpcSyncChestState(false);
    }

    private void FinishOpening()
    {
        // hasBeenOpened is set first so Update and both trigger handlers stop at their guards from
        // this frame on.
        hasBeenOpened.Value = true;
        isOpening.Value = false;
        RpcSyncChestState(true);
        StartCoroutine(SpawnDropsRoutine(0.5f));
    }

    private IEnumerator SpawnDropsRoutine(float delay)
    {
        yield return new WaitForSeconds(delay);

        if (dropItemPrefab != null && possibleRewards != null && possibleRewards.Count > 0)
        {
            // Integer Random.Range excludes its max, hence the +1: with minDrop 1 and maxDrop 3
            // the amount is 1, 2 or 3.
            int dropAmount = Random.Range(minDrop, maxDrop + 1);

            // Rương do phân thân mở: nạp thẳng đồ vào túi của phân thân đó thay vì rơi ra đất.
            if (!string.IsNullOrEmpty(phanThanDangMo) && CloneManager.Instance != null)
            {
                for (int i = 0; i < dropAmount; i++)
                {
                    // Each roll gives one of a random reward; null entries are skipped, so the
                    // clone may receive fewer items than dropAmount.
                    ItemData reward = possibleRewards[Random.Range(0, possibleRewards.Count)];
                    if (reward != null)
                        CloneManager.Instance.ServerNhanDoLamViec(phanThanDangMo, reward.itemName, 1);
                }
                phanThanDangMo = "";
                // The chest is still despawned on this path; yield break only skips the ground
                // drops.
                Invoke("DespawnChest", 2f);
                yield break;
            }

            for (int i = 0; i < dropAmount; i++)
            {
                ItemData rewardItem = possibleRewards[Random.Range(0, possibleRewards.Count)];
                // Each drop lands within 1 unit of the chest centre.
                Vector2 randomPos = (Vector2)transform.position + (Random.insideUnitCircle * 1.0f);

                GameObject spawned = Instantiate(dropItemPrefab, randomPos, Quaternion.identity);

                DroppedItem dropScript = spawned.GetComponent<DroppedItem>();
                if (dropScript != null)
                {
                    dropScript.itemData.Value = rewardItem;
                    dropScript.amount.Value = 1;
                }

                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(spawned, this.gameObject.scene);
                FishNet.InstanceFinder.ServerManager.Spawn(spawned);
            }
        }

        // Also reached when there is no prefab or no rewards, so an empty chest still despawns 2
        // seconds later.
        Invoke("DespawnChest", 2f);
    }

    private void DespawnChest()
    {
        if (IsServer) Despawn();
    }

    // ----- PHÂN THÂN: phân thân cũng có thể mở rương kho báu -----
    /// <summary>Server bắt đầu mở rương cho một phân thân cụ thể. Loot khi rương mở xong
    /// được nạp thẳng vào túi phân thân đó.</summary>
    [FishNet.Object.Server]
    public bool ServerPhanThanBatDauMo(Transform than, string taiKhoanChu)
    {
        // Returns false and changes nothing when the body or owner name is missing, the chest is
        // busy or already opened, or the body is beyond interactRadius.
        if (than == null || string.IsNullOrEmpty(taiKhoanChu)) return false;
        if (hasBeenOpened.Value || isOpening.Value) return false;
        if (Vector2.Distance(transform.position, than.position) > interactRadius) return false;
        phanThanDangMo = taiKhoanChu;
        BeginOpening(than);
        return true;
    }

    /// <summary>Rương đang bận (đang mở hoặc đã mở): để TreasureManager biết mà không despawn giữa chừng.</summary>
    public bool DangBanRon => hasBeenOpened.Value || isOpening.Value;

    [ObserversRpc(BufferLast = true)]
    private void RpcSyncChestState(bool opened)
    {
        // Dành cho mọi người (cả host): phát animation mở rương.
        if (anim != null && opened && !string.IsNullOrEmpty(openAnimName)) anim.Play(openAnimName);
    }

    // --- VISUALIZE RADIUS ---
    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, interactRadius);
    }
    private void OnTriggerEnter2D(Collider2D collision)
    {
        ThuBatDauMo(collision);
    }
}
