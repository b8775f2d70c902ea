/*
 * Lets the player open or close the delivery board by clicking this object, but only while the
 * player is inside its trigger; an arrow shows when clicking is possible, and leaving the trigger
 * hides the arrow and closes the board.
 */
using UnityEngine;

public class DeliveryBoardTrigger : MonoBehaviour
{
    [Header("Cài đặt Tương tác")]
    public GameObject arrowIcon;

    private bool canInteract;

    private void Start()
    {
        if (arrowIcon != null) arrowIcon.SetActive(false);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Only the collider on the GameObject held by PlayerStats.Instance counts, so other bodies
        // entering the area are ignored.
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            canInteract = true;
            if (arrowIcon != null) arrowIcon.SetActive(true);
        }
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (PlayerStats.Instance != null && other.gameObject == PlayerStats.Instance.gameObject)
        {
            canInteract = false;
            if (arrowIcon != null) arrowIcon.SetActive(false);
            if (DeliveryUIManager.Instance != null)
                DeliveryUIManager.Instance.CloseDeliveryBoard();
        }
    }

    private void OnMouseDown()
    {
        // Clicks that land on UI are ignored, so a click on an open panel does not also toggle the
        // board.
        if (UIClickGuard.IsPointerOverUI()) return;
        if (canInteract) ToggleBoard();
    }

    private void ToggleBoard()
    {
        if (DeliveryUIManager.Instance != null)
            DeliveryUIManager.Instance.ToggleDeliveryBoard();
    }
}
