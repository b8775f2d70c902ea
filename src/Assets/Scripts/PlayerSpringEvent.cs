/*
 * Runs the spring event exchange with the server holding authority. The owning client calls server
 * RPCs to turn in flowers for points, buy from the month's shop, or ask for its balance. Each
 * server RPC reads the PlayerStats on the same object and the current in-game date from the global
 * TimeManager. It then checks the SpringEventCore phase for that date before touching the
 * inventory or the points that DatabaseManager keeps per account name and year. Replies go back
 * through target RPCs to the caller's connection; they play a sound and update
 * SpringEventUIManager when it exists.
 */
using FishNet.Object;
using UnityEngine;

public class PlayerSpringEvent : NetworkBehaviour
{
    /// <summary>
    /// Set only by the owning client's copy in OnStartClient; it stays null on other clients and on
    /// a server that is not also a client.
    /// </summary>
    public static PlayerSpringEvent LocalInstance;

    public override void OnStartClient()
    {
        base.OnStartClient();
        // With several players spawned, only the local player's object passes this check, so
        // LocalInstance points at that object.
        if (base.IsOwner)
        {
            LocalInstance = this;
        }
    }

    /// <summary>
    /// FishNet fills conn with the calling client's connection, and every reply below targets it.
    /// </summary>
    [ServerRpc]
    public void CmdSubmitFlowers(string[] flowerNames, int[] quantities, FishNet.Connection.NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername))
        {
            TargetReceiveResponse(conn, false, "Không tìm thấy dữ liệu người chơi.");
            return;
        }

        // Unlike the player and phase checks, this return sends no reply, so the client gets no
        // popup.
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int m = global::TimeManager.Instance.currentMonth.Value;
        int d = global::TimeManager.Instance.currentDay.Value;
        int y = global::TimeManager.Instance.currentYear.Value;

        if (!SpringEventCore.IsCollectingPhase(m, d))
        {
            TargetReceiveResponse(conn, false, "Chưa đến thời gian nộp Hoa (Từ ngày 1-15 Mùa Xuân).");
            return;
        }

        // Null arrays also end the call without a reply.
        if (flowerNames == null || quantities == null) return;

        int totalPoints = 0;
        // Names and quantities are paired by index, and the longer array's extra entries are
        // ignored. For example, three names with two quantities only processes the first two.
        int len = Mathf.Min(flowerNames.Length, quantities.Length);

        for (int i = 0; i < len; i++)
        {
            int qty = quantities[i];
            if (qty <= 0) continue;

            ItemData data = ItemData.FindItem(flowerNames[i]);
            // Unknown names and items whose eventKind is not SpringFlower are skipped without
            // counting toward the reply.
            if (data == null || data.eventKind != ItemData.EventItemKind.SpringFlower) continue;

            int owned = stats.ServerCountItem(flowerNames[i]);
            // The request is clamped to what is owned: asking for 10 with 4 in the backpack
            // consumes 4. A repeated name is handled again against the count left after the
            // earlier entry.
            int actual = Mathf.Min(qty, owned);

            // Points and the client-side removal happen only after the server consumed the items,
            // so the client backpack drops by the same amount as the server's.
            if (actual > 0 && stats.ServerTryConsumeItem(flowerNames[i], actual))
            {
                // The value per flower depends on the flower, year and month. For example, 4
                // flowers worth 3 points each add 12.
                int pointPerFlower = SpringEventCore.GetFlowerPoint(flowerNames[i], y, m);
                totalPoints += pointPerFlower * actual;
                stats.TargetRemoveItemFromBackpack(conn, flowerNames[i], actual);
            }
        }

        if (totalPoints > 0)
        {
            // Points accumulate under the account name and the current in-game year.
            DatabaseManager.Instance.AddSpringEventPoints(stats.accountUsername, totalPoints, y);
            string formatString = "Nộp hoa thành công! Bạn nhận được {0} điểm Mùa Xuân.";
            TargetReceiveResponse(conn, true, string.Format(formatString, totalPoints));
        }
        else
        {
            TargetReceiveResponse(conn, false, "Không có hoa nào được nộp.");
        }
    }

    [ServerRpc]
    public void CmdBuySpringItem(string itemCode, FishNet.Connection.NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;

        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null)
        {
            TargetReceiveResponse(conn, false, "Máy chủ chưa sẵn sàng, thử lại sau.");
            return;
        }

        int month = global::TimeManager.Instance.currentMonth.Value;
        int day = global::TimeManager.Instance.currentDay.Value;
        int year = global::TimeManager.Instance.currentYear.Value;

        if (!SpringEventCore.IsShoppingPhase(month, day))
        {
            TargetReceiveResponse(conn, false, "Chưa đến thời gian đổi quà (Từ ngày 16-30 Mùa Xuân).");
            return;
        }

        // A null pool means no NPC on the server supplied stock; this is logged as well as
        // reported to the player.
        System.Collections.Generic.List<SpringShopItem> pool = NPCSpringEventInteraction.LayKhoHang();
        if (pool == null)
        {
            TargetReceiveResponse(conn, false, "Máy chủ chưa cấu hình cửa hàng sự kiện. Hãy báo quản trị viên!");
            Debug.LogError("[SpringEvent] Không tìm thấy NPCSpringEventInteraction nào có danh sách đồ. Kiểm tra NPC sự kiện có nằm trong scene mà server nạp không.");
            return;
        }

        // The purchase is checked against the list returned for the current year and month, not
        // the full pool.
        System.Collections.Generic.List<SpringShopItem> shops = SpringEventCore.GetRandomShopItems(pool, year, month);

        // SpringShopItem is a value type, so a nullable marks "not found"; the first entry whose
        // itemName matches wins.
        SpringShopItem? foundShopItem = null;
        foreach (var shop in shops)
        {
            if (shop.itemData != null && shop.itemData.itemName == itemCode)
            {
                foundShopItem = shop;
                break;
            }
        }

        if (foundShopItem == null)
        {
            TargetReceiveResponse(conn, false, "Món này không có trong cửa hàng tháng này!");
            return;
        }

        SpringShopItem target = foundShopItem.Value;
        int price = target.pricePoints;
        int quantity = target.quantity;

        // A price of zero is allowed; a negative price or a quantity of zero or less is rejected
        // and logged.
        if (price < 0 || quantity <= 0)
        {
            TargetReceiveResponse(conn, false, "Món này đang cấu hình sai giá, hãy báo quản trị viên!");
            Debug.LogError(string.Format("[SpringEvent] Món '{0}' cấu hình sai: giá {1}, số lượng {2}.", itemCode, price, quantity));
            return;
        }

        // Check backpack space
        if (stats.ServerChoTrongConLai(target.itemData, quantity) < quantity)
        {
            TargetReceiveResponse(conn, false, string.Format("Ba lô không đủ chỗ cho {0}x {1}! Hãy dọn bớt rồi đổi lại.", quantity, itemCode));
            return;
        }

        // Deduct points
        if (!DatabaseManager.Instance.DeductSpringEventPoints(stats.accountUsername, price, year))
        {
            TargetReceiveResponse(conn, false, "Không đủ điểm để đổi vật phẩm này.");
            return;
        }

        // Add items
        int added = stats.ServerAddItem(target.itemData, quantity);
        if (added > 0) stats.TargetAddItemToBackpack(conn, target.itemData, added);

        // The balance is read after the deduction so the shop reply can show it directly.
        int currentPoints = DatabaseManager.Instance.GetSpringEventPoints(stats.accountUsername, year);

        if (added < quantity)
        {
            TargetReceiveShopResponse(conn, true, string.Format("Balo đầy nên chỉ nhận được {0}/{1}x {2}. Điểm vẫn bị trừ, hãy dọn balo trước khi đổi tiếp!", added, quantity, itemCode), currentPoints);
        }
        else
        {
            TargetReceiveShopResponse(conn, true, string.Format("Đổi thành công {0}x {1}!", quantity, itemCode), currentPoints);
        }
    }

    [ServerRpc]
    public void CmdRequestPoints(FishNet.Connection.NetworkConnection conn = null)
    {
        PlayerStats stats = GetComponent<PlayerStats>();
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;

        // Missing managers end the request without sending any points.
        if (global::TimeManager.Instance == null || DatabaseManager.Instance == null) return;

        int year = global::TimeManager.Instance.currentYear.Value;
        int points = DatabaseManager.Instance.GetSpringEventPoints(stats.accountUsername, year);

        TargetReceivePoints(conn, points);
    }

    [TargetRpc]
    public void TargetReceivePoints(FishNet.Connection.NetworkConnection conn, int points)
    {
        if (SpringEventUIManager.Instance != null)
        {
            SpringEventUIManager.Instance.UpdatePointsUI(points);
        }
    }

    [TargetRpc]
    public void TargetReceiveResponse(FishNet.Connection.NetworkConnection conn, bool isSuccess, string message)
    {
        GameAudioManager.Play(isSuccess ? "reward" : "error", 1f, 1f);
        if(SpringEventUIManager.Instance != null)
        {
            SpringEventUIManager.Instance.ShowPopup(isSuccess ? "Thành Công" : "Thất Bại", message);
            // Generic replies ask the UI to refresh its points, while shop replies pass the new
            // balance in directly.
            SpringEventUIManager.Instance.RefreshPoints();
        }
    }

    [TargetRpc]
    public void TargetReceiveShopResponse(FishNet.Connection.NetworkConnection conn, bool isSuccess, string message, int currentPoints)
    {
        GameAudioManager.Play(isSuccess ? "trade" : "error", 1f, 1f);
        if(SpringEventUIManager.Instance != null)
        {
            SpringEventUIManager.Instance.ShowPopup(isSuccess ? "Thành Công" : "Thất Bại", message);
            SpringEventUIManager.Instance.UpdatePointsUI(currentPoints);
        }
    }
}
