using System.Collections.Generic;
using UnityEngine;
using FishNet.Object;
using FishNet.Connection;
using FishNet.Managing;

// Purpose: Server RPCs for Winter gift box submission, winter shop + freeze stun system
public class PlayerWinterEvent : NetworkBehaviour
{
    /// <summary>
    /// Assigned only on the owning client, so it refers to the local player's instance.
    /// </summary>
    public static PlayerWinterEvent LocalInstance;

    [Header("Đóng băng & Choáng")]
    public GameObject stunIcon; // Icon để trên đầu nhân vật báo bị choáng

    private float stunTimer = 0f;
    private bool isStunned = false;
    private PlayerController playerController;
    /// <summary>
    /// Time.time until which the stun icon stays visible on this client.
    /// </summary>
    private float hienStunDen;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (stunIcon != null) stunIcon.SetActive(false);

        if (IsOwner)
        {
            LocalInstance = this;
            playerController = GetComponent<PlayerController>();
        }
    }

    // --- HỆ THỐNG COMBAT: ĐÓNG BĂNG (ICE WAVE) DO SERVER GỌI ---
    [Server]
    public void ServerChoang(float duration)
    {
        // Gửi lệnh chỉ riêng cho người bị Frostbite (Owner)
        if (Owner != null && Owner.IsValid)
        {
            // Only the owning client gets the input lock; Owner can be null or invalid when no
            // client owns this object.
            TargetFreezePlayer(Owner, duration);
        }

        // Đồng thời phát một lệnh ObserversRpc để thông báo mọi người nhìn thấy icon băng
        ObserversHienStun(duration);
    }

    /// <summary>
    /// Runs on every observer, including the owner, so the stun sound plays once and only for the
    /// stunned player.
    /// </summary>
    [ObserversRpc]
    private void ObserversHienStun(float duration)
    {
        if (IsOwner) GameAudioManager.Play("stun", 1f, 1f);
        if (stunIcon == null) return;

        stunIcon.SetActive(true);
        // Max keeps the longest overlapping stun. Example: a 5 s stun at t=10 and a 2 s stun at
        // t=11 keep the icon until t=15, not t=13.
        hienStunDen = Mathf.Max(hienStunDen, Time.time + duration);
    }

    void Update()
    {
        // Ẩn icon băng trên người chơi khác khi hết thời gian hiển thị
        if (!isStunned && stunIcon != null && stunIcon.activeSelf && Time.time >= hienStunDen)
        {
            stunIcon.SetActive(false);
        }

        if (!IsOwner) return;

        if (isStunned)
        {
            // Only the owner counts down and releases input; other clients rely on hienStunDen.
            stunTimer -= Time.deltaTime;
            if (stunTimer <= 0f)
            {
                UnstunPlayer();
            }
        }
    }

    // Kiểm tra máy chủ đã sẵn sàng chưa + mùa sự kiện đang Đông không,
    // và lấy năm/ngày hiện tại
    bool SanSang(NetworkConnection conn, out int currentYear, out int currentDay)
    {
        // Out parameters must be set before the early returns.
        currentYear = 0;
        currentDay = 0;

        // Every failure path here sends its own error message, so callers only need to return.
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null)
        {
            TargetReceiveWinterResponse(conn, false, "Máy chủ chưa sẵn sàng, thử lại sau.");
            return false;
        }

        // The season must match this exact string.
        if (global::TimeManager.Instance.GetCurrentSeason() != "Đông")
        {
            TargetReceiveWinterResponse(conn, false, "Sự kiện chỉ diễn ra vào Mùa Đông!");
            return false;
        }

        currentYear = global::TimeManager.Instance.currentYear.Value;
        currentDay = global::TimeManager.Instance.currentDay.Value;
        return true;
    }

    // =========================================================
    // RPC: client gửi lên server khi đổi hộp quà lấy điểm
    // =========================================================

    [ServerRpc]
    public void CmdSubmitGiftBoxServerRpc(string boxName, NetworkConnection conn = null)
    {
        PlayerStats playerStats = GetComponent<PlayerStats>();
        // Returns with no reply to the client.
        if (playerStats == null || string.IsNullOrEmpty(playerStats.accountUsername)) return;

        int currentYear, currentDay;
        if (!SanSang(conn, out currentYear, out currentDay)) return;

        // Đúng ngày: NPC chỉ nhận hộp quà trong ngày 1-24
        if (!WinterEventCore.IsSubmitPhase(currentDay))
        {
            TargetReceiveWinterResponse(conn, false, "Chưa đến thời gian nộp hộp quà (Ngày 1-24).");
            return;
        }

        // Đúng món: phải là hộp quà Winter
        ItemData box = ItemData.FindItem(boxName);
        if (box == null || !box.isGiftBox)
        {
            TargetReceiveWinterResponse(conn, false, "Món này không phải hộp quà!");
            return;
        }

        // Đúng hộp: NPC chỉ nhận đúng loại hộp đang được hỏi
        // (nếu tìm thấy NPC Event trong scene; nếu không thì vẫn nhận để không kẹt)
        ItemData hopDuocNop = NPC_WinterEvent.LayHopDuocNop();
        // If there is no requested box, any gift box is accepted. Names are compared
        // case-insensitively.
        if (hopDuocNop != null && !string.Equals(box.itemName, hopDuocNop.itemName, System.StringComparison.OrdinalIgnoreCase))
        {
            TargetReceiveWinterResponse(conn, false, "Ông già Noel chỉ nhận " + hopDuocNop.itemName + " thôi!");
            return;
        }

        // Trừ hộp
        if (!playerStats.ServerTryConsumeItem(boxName, 1))
        {
            TargetReceiveWinterResponse(conn, false, "Bạn không có hộp quà này để nộp!");
            return;
        }

        // Làm mới ba lô client ngay, trước khi ghi DB
        playerStats.TargetRemoveItemFromBackpack(conn, boxName, 1);

        // Điểm mỗi hộp: random 1-10 điểm, cộng ngay trong lúc nộp
        int random = Random.Range(1, 11);
        DatabaseManager.Instance.AddWinterPoints(playerStats.accountUsername, random, currentYear);
        // Reads the stored total back so the client shows the database value, not a local sum.
        int newMyPoints = DatabaseManager.Instance.GetWinterPoints(playerStats.accountUsername, currentYear);

        TargetUpdateWinterPointsLocal(conn, newMyPoints);
        TargetReceiveWinterResponse(conn, true, $"Bạn đã nộp hộp quà và nhận được {random} Điểm Mùa Đông!");
    }

    // =========================================================
    // RPC: client xin lấy số điểm hiện tại
    // =========================================================

    [ServerRpc]
    public void CmdRequestMyPoints(NetworkConnection conn = null)
    {
        PlayerStats playerStats = GetComponent<PlayerStats>();
        if (playerStats == null || string.IsNullOrEmpty(playerStats.accountUsername)) return;

        // Returns without telling the client, and skips the season check used by the other RPCs.
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int currentYear = global::TimeManager.Instance.currentYear.Value;
        int myPoints = DatabaseManager.Instance.GetWinterPoints(playerStats.accountUsername, currentYear);
        TargetUpdateWinterPointsLocal(conn, myPoints);
    }

    // =========================================================
    // RPC: client đổi điểm lấy vật phẩm trong cửa hàng Winter
    // =========================================================

    [ServerRpc]
    public void CmdBuyWinterShopItem(string itemName, NetworkConnection conn = null)
    {
        PlayerStats playerStats = GetComponent<PlayerStats>();
        if (playerStats == null || string.IsNullOrEmpty(playerStats.accountUsername)) return;

        int currentYear, currentDay;
        if (!SanSang(conn, out currentYear, out currentDay)) return;

        // Đúng ngày: cửa hàng chỉ mở trong ngày 25-30
        if (!WinterEventCore.IsShopPhase(currentDay))
        {
            TargetReceiveWinterResponse(conn, false, "Cửa hàng chỉ mở từ ngày 25 đến 30.");
            return;
        }

        WinterShopItem[] storeItems = NPC_WinterEvent.LayKhoHang();
        if (storeItems == null)
        {
            TargetReceiveWinterResponse(conn, false, "Máy chủ chưa cấu hình cửa hàng. Hãy báo quản trị viên!");
            Debug.LogError("[WinterEvent] Không tìm thấy NPC_WinterEvent nào có danh sách đồ. Kiểm tra NPC sự kiện có nằm trong scene mà server nạp không.");
            return;
        }

        // Hàng bán và giá được chọn theo năm và tháng hiện tại
        int thang = global::TimeManager.Instance.currentMonth.Value;
        // The list and the price below use the same year and month, so a purchase is checked
        // against this month's stock.
        List<WinterShopItem> hangTuanNay = WinterEventCore.GetRandomShopItems(
            new List<WinterShopItem>(storeItems), currentYear, thang);

        // Null means the item is not in this month's list.
        WinterShopItem? selectedItem = null;
        foreach (var storeItem in hangTuanNay)
        {
            // Exact, case-sensitive name match, unlike the gift box check.
            if (storeItem.item != null && storeItem.item.itemName == itemName)
            {
                selectedItem = storeItem;
                break;
            }
        }

        if (selectedItem == null)
        {
            TargetReceiveWinterResponse(conn, false, "Món này không có trong cửa hàng!");
            return;
        }

        int giaThangNay = WinterEventCore.GiaThangNay(
            selectedItem.Value.item.itemName, selectedItem.Value.pointCost, currentYear, thang);
        // Only negative prices are rejected; a price of zero is allowed.
        if (giaThangNay < 0)
        {
            TargetReceiveWinterResponse(conn, false, "Món này đang cấu hình sai giá, hãy báo quản trị viên!");
            Debug.LogError($"[WinterEvent] Món '{itemName}' có giá âm: {giaThangNay}.");
            return;
        }

        // Backpack space is checked before points are spent, so a full backpack normally costs
        // nothing.
        if (playerStats.ServerChoTrongConLai(selectedItem.Value.item, 1) < 1)
        {
            TargetReceiveWinterResponse(conn, false, "Ba lô đã đầy, không nhận được " + itemName + "! Hãy dọn bớt rồi đổi lại.");
            return;
        }

        // Trừ điểm
        if (!DatabaseManager.Instance.SpendWinterPoints(playerStats.accountUsername, giaThangNay, currentYear))
        {
            TargetReceiveWinterResponse(conn, false, "Không đủ điểm Mùa Đông!");
            return;
        }

        // Cấp đồ
        int added = playerStats.ServerAddItem(selectedItem.Value.item, 1);
        if (added > 0)
        {
            playerStats.TargetAddItemToBackpack(conn, selectedItem.Value.item, added);
        }

        // Lấy lại điểm chính xác từ DB sau khi đổi để client hiển thị đúng
        int newMyPoints = DatabaseManager.Instance.GetWinterPoints(playerStats.accountUsername, currentYear);

        TargetUpdateWinterPointsLocal(conn, newMyPoints);

        if (added <= 0)
        {
            TargetReceiveWinterResponse(conn, false, "Balo đầy nên không nhận được " + itemName + "! Điểm vẫn bị trừ, hãy dọn balo.");
            return;
        }

        TargetReceiveWinterResponse(conn, true, $"Đổi thành công {itemName}!");
    }

    // =========================================================
    // TargetRpc: server gọi xuống riêng client người chơi
    // =========================================================

    [TargetRpc]
    private void TargetUpdateWinterPointsLocal(NetworkConnection conn, int newPoints)
    {
        if (WinterShopUIManager.Instance != null)
            WinterShopUIManager.Instance.UpdateMyPointsLocal(newPoints);
    }

    [TargetRpc]
    private void TargetReceiveWinterResponse(NetworkConnection conn, bool isSuccess, string message)
    {
        GameNotice.Show(message, isSuccess ? GameNotice.Kind.Success : GameNotice.Kind.Error);
    }

    // Hàm áp dụng trạng thái choáng từ xa
    [TargetRpc]
    public void TargetFreezePlayer(NetworkConnection conn, float duration)
    {
        // Khóa nhận Input điều khiển di chuyển tạm thời
        if (playerController != null) playerController.enabled = false;
        isStunned = true;
        // A new freeze replaces the remaining time rather than adding to it.
        stunTimer = duration;

        if (stunIcon != null) stunIcon.SetActive(true);
    }

    /// <summary>
    /// Called from Update when the owner's timer runs out; it also restores input and hides the
    /// icon.
    /// </summary>
    public void UnstunPlayer()
    {
        isStunned = false;

        if (playerController != null) playerController.enabled = true;
        if (stunIcon != null) stunIcon.SetActive(false);
    }
}
