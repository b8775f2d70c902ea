using TMPro;
using UnityEngine;
using System.Globalization;

public class CurrencyUIManager : MonoBehaviour
{
    public static CurrencyUIManager Instance;

    [Header("UI Text Components")]
    public TextMeshProUGUI txtCoins;
    public TextMeshProUGUI txtDiamonds;

    void Awake()
    {
        // The first instance is kept. A later duplicate destroys its whole GameObject, so any
        // other component on that object is destroyed with it.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    void Update()
    {
        // Truy cập trực tiếp qua biến Instance tĩnh của PlayerStats
        if (PlayerStats.Instance != null)
        {
            if (txtCoins != null)
                txtCoins.text = PlayerStats.Instance.coins.Value.ToString("#,##0", CultureInfo.InvariantCulture);

            if (txtDiamonds != null)
                txtDiamonds.text = PlayerStats.Instance.diamonds.Value.ToString("#,##0", CultureInfo.InvariantCulture);
        }
        else
        {
            // Hiển thị số 0 khi không tìm thấy dữ liệu (ví dụ: đang ở màn hình chờ)
            if (txtCoins != null) txtCoins.text = "0";
            if (txtDiamonds != null) txtDiamonds.text = "0";
        }
    }
}
