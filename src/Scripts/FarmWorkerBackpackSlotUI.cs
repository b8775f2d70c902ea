using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Gắn vào một ô đồ trong ScrollView Backpack của FarmWorkerManager
/// Ô này xử lý phần hiển thị icon + gửi yêu cầu lấy đồ lên Server
/// </summary>
public class FarmWorkerBackpackSlotUI : MonoBehaviour
{
    [Header("UI")]
    public Image iconImage;
    public TextMeshProUGUI txtCount;
    public Button btnTake;
    public TextMeshProUGUI txtEmpty; // Hiển thị khi không có đồ

    private string workerId = "";
    private int slotIndex = -1;

    /// <summary>Gán data cho ô này khi refresh</summary>
    public void Setup(string wid, int index, string itemName, int count)
    {
        workerId = wid;
        slotIndex = index;

        if (txtEmpty != null) txtEmpty.gameObject.SetActive(false);

        ItemData itemData = ItemData.FindItem(itemName);

        if (iconImage != null)
        {
            iconImage.enabled = true;
            // If the item is not found, the previous sprite stays on the image.
            if (itemData != null && itemData.icon != null)
                iconImage.sprite = itemData.icon;
        }

        if (txtCount != null)
            txtCount.text = count > 1 ? $"x{count}" : "";

        if (btnTake != null)
        {
            btnTake.gameObject.SetActive(true);
            btnTake.onClick.RemoveAllListeners();
            btnTake.onClick.AddListener(OnClickTake);
        }
    }

    /// <summary>Gán ô trống</summary>
    public void SetEmpty(int index)
    {
        slotIndex = index;
        if (iconImage != null) iconImage.enabled = false;
        if (txtCount != null) txtCount.text = "";
        if (btnTake != null) btnTake.gameObject.SetActive(false);
        if (txtEmpty != null) txtEmpty.gameObject.SetActive(true);
    }

    private void OnClickTake()
    {
        // Sends the stored worker and slot index, with null as the third argument.
        if (FarmWorkerManager.Instance != null)
            FarmWorkerManager.Instance.TakeItemFromWorkerServerRpc(workerId, slotIndex, null);
    }
}
