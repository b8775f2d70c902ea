/*
 * Represents an item lying in the world whose ItemData and amount are synced from the server, and
 * each client redraws its sprite when the data changes. Every enabled instance sits in the static
 * TatCa list and listens to TimeManager hour and day events, but only the server acts on them to
 * despawn it on expiry. A pickup starts from a client click or BotNhat and goes through
 * PickupServerRpc, which revalidates the caller. It ends in ServerNhatBoi, which adds the item to
 * the picker's backpack and then shrinks or despawns this object. ServerPhanThanNhat instead hands
 * the whole stack to CloneManager and despawns it.
 */
using System.Collections.Generic;
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;

[RequireComponent(typeof(BoxCollider2D))]
[RequireComponent(typeof(SpriteRenderer))]
public class DroppedItem : NetworkBehaviour
{
    [Header("Tham chiếu Đối tượng")]
    public SpriteRenderer sr;

    public readonly SyncVar<ItemData> itemData = new SyncVar<ItemData>();
    public readonly SyncVar<int> amount = new SyncVar<int>(1);

    /// <summary>
    /// Positive values count down by one per hour change. Zero or below disables the countdown and
    /// lets the daily despawn apply.
    /// </summary>
    [HideInInspector]
    public int hoursTillExpire = -1;
    /// <summary>
    /// A positive value despawns the item once the hour reaches its truncated value. Zero or below
    /// disables this check.
    /// </summary>
    [HideInInspector]
    public float expirationHour = -1f;

    public static readonly List<DroppedItem> TatCa = new List<DroppedItem>();

    private int daysAlive;

    public override void Awake()
    {
        if (sr == null) sr = GetComponent<SpriteRenderer>();
        itemData.OnChange += OnItemDataChanged;
    }

private void OnEnable()
{
global::TimeManager.OnDayChanged += HandleDayChanged;
global::TimeManager.OnHourChanged += HandleHourChanged;
    
    // Thêm vào danh sách để quản lý prefab
    if (!TatCa.Contains(this)) TatCa.Add(this);
}

private void OnDisable()
{
global::TimeManager.OnDayChanged -= HandleDayChanged;
global::TimeManager.OnHourChanged -= HandleHourChanged;
    
    // Xóa khỏi danh sách
    TatCa.Remove(this);
}

public int DaysAlive { get => daysAlive; set => daysAlive = value; }

private void Start()
{
    if (itemData.Value != null) UpdateVisuals(itemData.Value);
}

private void HandleHourChanged(int hour)
{
    if (!base.IsServerInitialized) return;

    // Example: hoursTillExpire 3 despawns the item on the third hour change, before expirationHour
    // is checked.
    if (hoursTillExpire > 0)
    {
        hoursTillExpire--;
        if (hoursTillExpire <= 0)
        {
            Debug.Log($"[DroppedItem] Quả '{itemData.Value?.itemName}' đã hết hạn. Tự biến mất.");
            Despawn();
            return;
        }
    }

    // Check specific expiration hour
    if (expirationHour > 0 && hour >= (int)expirationHour)
    {
        // Example: expirationHour 13.5 truncates to 13, so the hour 13 event despawns the item.
        Debug.Log($"[DroppedItem] Vật phẩm '{itemData.Value?.itemName}' đến giờ hết hạn ({expirationHour}h).");
        Despawn();
    }
}

private void HandleDayChanged(int day)
{
    if (!base.IsServerInitialized) return;
    
    // Items with an expiration are managed by HandleHourChanged.
    if (hoursTillExpire > 0 || expirationHour > 0) return;

    daysAlive++;
    // daysAlive starts at 0, so the first day change despawns a non-expiring item unless DaysAlive
    // was set negative.
    if (daysAlive >= 1)
    {
        Debug.Log($"[DroppedItem] '{itemData.Value?.itemName}' quá hạn 1 ngày. Biến mất.");
        Despawn();
    }
}

private void OnItemDataChanged(ItemData prev, ItemData next, bool asServer)
{
    UpdateVisuals(next);
}

private void UpdateVisuals(ItemData item)
{
    if (sr != null && item != null) sr.sprite = item.icon;
}

// Handle click from local client
    private void OnMouseDown()
    {
        if (UIClickGuard.IsPointerOverUI()) return;
        
        if (PlayerStats.Instance == null) return;
        
        // This range check only gives the local player feedback. The server repeats it with the
        // same 3 unit limit.
        float distance = Vector2.Distance(transform.position, PlayerStats.Instance.transform.position);
        if (distance > 3f)
        {
            Debug.LogWarning($"[DroppedItem] Quá xa để nhặt ({distance:F2}m > 3m)!");
            return;
        }
        
        PickupServerRpc();
    }
    
[ObserversRpc]
    private void RpcBayVeNguoi(NetworkObject nguoi)
    {
        if (sr != null && nguoi != null)
            HieuUngNho.BayVeNguoi(sr.sprite, transform.position, nguoi.transform, sr.sortingOrder);
    }

    public void BotNhat()
{
    PickupServerRpc();
}

[ServerRpc(RequireOwnership = false)]
private void PickupServerRpc(NetworkConnection conn = null)
{
    if (itemData.Value == null) return;
    // The picker comes from the calling connection's first object, not from client input, so a
    // null connection or a missing PlayerStats ends the request.
    PlayerStats picker = conn != null && conn.FirstObject != null ? conn.FirstObject.GetComponent<PlayerStats>() : null;
    if (picker == null) return;
    if (Vector2.Distance(transform.position, picker.transform.position) > 3f) return;
    ServerNhatBoi(picker, conn);
}

// Thực hiện trên SERVER: Nhặt vật phẩm và xác nhận Despawn
    [Server]
    public bool ServerNhatBoi(PlayerStats picker, NetworkConnection conn, bool baoKhiDay = true)
    {
if (itemData.Value == null || picker == null) return false;
        
        // Bỏ qua nếu object đã bị despawn (có thể do 2 lần click nhanh hoặc server race)
        if (!IsSpawned) return false;
        
        // Data guard: PlayerStats may not hold inventory data yet.
        if (string.IsNullOrEmpty(picker.serverInventoryJson)) return false;
        
        int finalAmount = amount.Value;
        
        // Check for Eco Protector
        SkillManager sm = picker.GetComponent<SkillManager>();
        if (sm != null)
        {
            var ecoSkill = sm.GetSkill("EcoProtector");
            if (ecoSkill != null)
            {
                // The skill's total effect is used as a probability against Random.value, so 0.25
                // doubles about a quarter of pickups.
                float chance = ecoSkill.GetTotalEffect();
                if (UnityEngine.Random.value <= chance)
                {
                    finalAmount *= 2;
                }
            }
        }

// added can be below finalAmount when the backpack is nearly full. Zero leaves the item untouched.
int added = picker.ServerAddItem(itemData.Value, finalAmount);
if (added <= 0)
        {
            if (baoKhiDay)
                picker.TargetNotifyClient(conn, "Balo đầy! Hãy dọn chỗ trống rồi nhặt lại.");
            return false;
        }

        // Nhặt quả ở vườn cây được báo là trộm.
        if (gameObject.scene.name == "VuonCay" && CrimeManager.Instance != null)
        CrimeManager.Instance.NotifyOrchardTheft(picker, picker.transform.position);

        // Report the amount actually added to the picker's backpack.
        picker.TargetAddItemToBackpack(conn, itemData.Value, added);

        picker.TargetPickupSound(conn);

        // Daily-quest progress: only for items that actually landed in inventory.
        DaKhamServer.KhiNhatDo(picker, itemData.Value, added, gameObject.scene);

        // Broadcast the FX to every observer.
        RpcBayVeNguoi(picker.NetworkObject);

        // What remains is based on the synced amount, not finalAmount. Amount 5 with 3 added
        // leaves 2, while amount 5 doubled to 10 with 7 added gives -2 and despawns the item.
        int conLai = amount.Value - added;
        if (conLai > 0)
        {
            amount.Value = conLai;
            return true;
        }

        Despawn();
        return true;
    }

    [Server]
    public bool ServerPhanThanNhat(string taiKhoanChu)
    {
if (itemData.Value == null) return false;
        if (string.IsNullOrEmpty(taiKhoanChu)) return false;

        if (CloneManager.Instance == null) return false;

        // Items in the orchard are not redirected.
        if (gameObject.scene.name == "VuonCay") return false;

        // The stack is passed by item name at its synced amount, with no doubling, backpack check
        // or quest progress.
        CloneManager.Instance.ServerNhanDoLamViec(taiKhoanChu, itemData.Value.itemName, amount.Value);
        Despawn();
        return true;
    }
}
