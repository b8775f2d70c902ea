/*
 * Holds a networked food count for a trough that grazing animals draw from, and shows a full or
 * empty sprite based on it. A click on the local client checks distance and the selected backpack
 * item, then asks the server through AddFoodServerRpc. The server consumes the item from the
 * sender's stats, raises the SyncVar, saves the world and tells that client to remove the item.
 * Each SyncVar change redraws the sprite, troughs sit in the static AllTroughs list while enabled,
 * and server code takes food one portion at a time through ConsumeFood.
 */
using UnityEngine;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using System.Collections.Generic;

/// <summary>
/// Máng ăn đồng bộ cho gia súc ăn cỏ.
/// Mỗi máng lưu số phần thức ăn đồng bộ qua mạng (SyncVar).
/// Khi bấm vào, nếu người chơi đang cầm "Thức ăn gia súc" sẽ thêm vào máng.
/// </summary>
[RequireComponent(typeof(BoxCollider2D))]
public class Trough : NetworkBehaviour
{
    [Header("Cài đặt")]
    public float interactRange = 3f;

    [Header("Hình ảnh Máng ăn")]
    public SpriteRenderer spriteRenderer;
    public Sprite emptySprite;
    public Sprite fullSprite;

    // Đăng ký toàn cục để gia súc tự tìm đường đến máng ăn chứa cỏ
    public static readonly List<Trough> AllTroughs = new List<Trough>();

    public override void Awake()
    {
        // Subscribed once here so that later changes to the count, on server and client alike,
        // redraw the sprite.
        currentFood.OnChange += OnFoodStateChanged;
    }

    private void OnEnable()
    {
        if (!AllTroughs.Contains(this))
            AllTroughs.Add(this);
    }

    private void OnDisable()
    {
        AllTroughs.Remove(this);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // OnEnable may already have registered this trough, so the Contains check keeps the list
        // free of duplicates; the saved food amount is restored only on the server.
        if (!AllTroughs.Contains(this))
            AllTroughs.Add(this);

        if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.RestoreTroughState(this);
        }
    }

    public readonly SyncVar<int> currentFood = new SyncVar<int>(0);

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Draws the sprite from whatever count the client holds when it starts.
        UpdateVisuals(currentFood.Value);
    }

    private void OnFoodStateChanged(int prev, int next, bool asServer)
    {
        UpdateVisuals(next);
    }

    private void UpdateVisuals(int foodAmount)
    {
        if (spriteRenderer != null)
        {
            // Any positive count, such as 1 or 5, shows the full sprite; 0 shows the empty one.
            spriteRenderer.sprite = (foodAmount > 0) ? fullSprite : emptySprite;
        }
    }

    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        if (PlayerStats.Instance == null) return;

        float dist = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (dist > interactRange)
        {
            GameNotice.Show("Bạn đứng quá xa máng ăn, hãy lại gần hơn!", GameNotice.Kind.Warn);
            return;
        }

        if (InventoryManager.Instance != null && InventoryManager.Instance.SelectedSlot != null)
        {
            InventorySlot slot = InventoryManager.Instance.SelectedSlot;
            // This client-side check only decides whether to send the request; the server checks
            // and consumes the item on its own side.
            if (slot.currentItem != null && slot.currentItem.itemName == "Thức ăn gia súc" && slot.amount >= 1)
            {
                // Gọi Server RPC trên client local để cho ăn, quản lý bởi Server
                AddFoodServerRpc(1);
                return;
            }
            else
            {
                GameNotice.Show("Hãy mở Balo và bấm chọn 'Thức ăn gia súc' trước khi cho ăn!", GameNotice.Kind.Warn);
                return;
            }
        }

        GameNotice.Show("Hãy mở Balo và bấm chọn 'Thức ăn gia súc' để thêm vào máng!", GameNotice.Kind.Warn);
    }

    [ServerRpc(RequireOwnership = false)]
    public void AddFoodServerRpc(int amount, NetworkConnection conn = null)
    {
        // RequireOwnership is false so any client may feed; the caller is identified by conn,
        // whose first object must carry PlayerStats or the request is dropped.
        if (amount <= 0) return;

        var stats = (conn != null && conn.FirstObject != null) ? conn.FirstObject.GetComponent<PlayerStats>() : null;
        if (stats == null) return;

        bool success = stats.ServerTryConsumeItem("Thức ăn gia súc", amount);
        if (!success)
        {
            stats.TargetNotifyClient(conn, "Bạn không có đủ Thức ăn gia súc!");
            return;
        }

        // Food is added only after the item was consumed, then the world is saved and the client's
        // backpack is told to drop the same amount.
        currentFood.Value += amount;
        if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.SaveWorldState();
        }
        Debug.Log($"[Trough] Client {conn.ClientId} đã thêm {amount} phần thức ăn vào máng. Tổng hiện có: {currentFood.Value}");

        // Đồng bộ việc trừ đồ xuống client
        stats.TargetRemoveItemFromBackpack(conn, "Thức ăn gia súc", amount);
    }

    public bool ConsumeFood()
    {
        // Only the server may change the SyncVar, so elsewhere this returns false without touching
        // the count; each success removes exactly one portion.
        if (!IsServerInitialized) return false;
        if (currentFood.Value > 0)
        {
            currentFood.Value--;
            return true;
        }
        return false;
    }
}
