/*
 * Server-side singleton that converts a player's diamonds into gold at the diamondToGold rate and
 * hands that rate to clients through BuildInfo. The instance persists across scene loads, and a
 * later duplicate destroys itself.
 */
using UnityEngine;

/// <summary>
/// Quản lý CHỢ ĐEN (server): giao dịch đổi tiền lẻ (kim cương → vàng).
/// </summary>
public class BlackMarketManager : MonoBehaviour
{
    public static BlackMarketManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // DontDestroyOnLoad needs a root object, so any parent is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    private void OnDestroy()
    {
        // A destroyed duplicate must not clear the live instance's reference.
        if (Instance == this) Instance = null;
    }

    // =================== ĐỔI TIỀN (kim cương → vàng) ===================

    [Header("Đổi tiền")]
    [Tooltip("1 kim cương đổi được bao nhiêu vàng. MỘT CHIỀU — không có đường ngược lại.")]
    public int diamondToGold = 1000;

    /// <summary>Đổi kim cương → vàng.</summary>
    public void ServerExchangeDiamondToGold(PlayerBlackMarket player, int diamondAmount)
    {
        // With no player or stats, there is no one to reply to.
        if (player == null || player.Stats == null) return;

        if (diamondAmount <= 0)
        {
            player.SendResult(false, "Số kim cương không hợp lệ.");
            return;
        }
        if (player.Stats.diamonds.Value < diamondAmount)
        {
            player.SendResult(false, "Bạn không đủ kim cương.");
            return;
        }

        // The product is taken in long: 3,000,000 diamonds × 1000 is 3,000,000,000, which is above
        // int.MaxValue.
        long gold = (long)diamondAmount * diamondToGold;
        player.Stats.SpendDiamonds(diamondAmount);
        // With 2,147,000,000 coins, roomLeft is 483,647, so the added coins stop at int.MaxValue.
        int roomLeft = int.MaxValue - player.Stats.coins.Value;
        player.Stats.AddCoins((int)System.Math.Min(gold, roomLeft));
        player.Stats.SaveToDatabase();
        player.SendResult(true, $"Đã đổi {diamondAmount} kim cương lấy {gold:N0} vàng.", refreshInfo: true);
    }

    public BlackMarketInfoMsg BuildInfo(string username)
    {
        return new BlackMarketInfoMsg
        {
            diamondToGold = diamondToGold,
        };
    }
}
