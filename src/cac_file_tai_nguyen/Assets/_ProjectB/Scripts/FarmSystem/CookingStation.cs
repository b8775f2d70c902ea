using UnityEngine;

public class CookingStation : MonoBehaviour
{
    /// <summary>
    /// Set only by the local PlayerStats.Instance object entering or leaving the trigger.
    /// </summary>
    private bool canInteract = false; // Người chơi có đang đứng trong vùng bếp không

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Kiểm tra nếu người chơi vừa vào vùng bếp
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            canInteract = true;
            Debug.Log("<color=green>Đã vào khu vực bếp lò! Click trực tiếp vào bếp để nấu ăn.</color>");
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        // Tắt cờ interact khi người chơi bước ra khỏi bếp
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            // Walking away closes the cooking UI, which also returns the pot's ingredients to the
            // backpack.
            canInteract = false;
            
            // Đóng menu nếu bước ra khỏi bếp lúc đang nấu
            if (CookingUI.Instance != null && CookingUI.Instance.cookingPanel != null && CookingUI.Instance.cookingPanel.activeSelf)
            {
                CookingUI.Instance.CloseCookingUI();
            }
        }
    }

    private void OnMouseDown()
    {
        // Clicks that land on UI must not also open the stove underneath.
        if (UIClickGuard.IsPointerOverUI()) return;
        // Kiểm tra nếu đã ở gần bếp
        if (canInteract)
        {
            OpenCookingUI();
            return;
        }

        // Không ở gần bếp
        Debug.LogWarning("Bạn phải chạy lại gần Bếp lò mới có thể nấu ăn!");
    }

    private void OpenCookingUI()
    {
        if (CookingUI.Instance != null)
        {
            CookingUI.Instance.OpenCookingUI();
        }
        else
        {
            Debug.LogError("<color=red>LỖI: Chưa tìm thấy CookingUI! Vui lòng kiểm tra lại UI CookingPanel trong Scene!</color>");
        }
    }
}
