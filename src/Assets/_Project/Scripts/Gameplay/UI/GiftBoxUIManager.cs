/*
 * Shows a popup that lists reward entries, each with an item icon and an "x" count. The
 * string-only ShowRewards merges repeated names into counts in first-seen order, then hands
 * parallel name and count arrays to the second overload. That overload clears the container, adds
 * one prefab per name that ItemData.FindItem resolves, fills its "Icon" and "Amount" children, and
 * shows the panel. Awake keeps the first instance as Instance and wires the close button, which
 * only hides the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;



public class GiftBoxUIManager : MonoBehaviour
{
    public static GiftBoxUIManager Instance;

    [Header("UI Elements")]
    public GameObject popupPanel;
    public Transform rewardsContainer; // Thùng chứa các ô phần thưởng
    public GameObject rewardPrefab;    // Prefab của 1 ô phần thưởng
    public Button closeButton;

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(ClosePopup);
        }
    }

    void Start()
    {
    }

    /// <summary>
    /// Giao diện nhận phần thưởng dạng danh sách tên, tự động gộp số lượng trùng nhau.
    /// </summary>
    public void ShowRewards(string[] rollItemNames)
    {
        List<string> namesList = new List<string>();
        List<int> qtyList = new List<int>();

        if (rollItemNames != null)
        {
            foreach (string name in rollItemNames)
            {
                // IndexOf is a linear search, so merging costs one scan per input name. For
                // example, ["Gem", "Coin", "Gem"] gives names ["Gem", "Coin"] and counts [2, 1].
                int index = namesList.IndexOf(name);
                if (index >= 0)
                {
                    qtyList[index]++;
                }
                else
                {
                    namesList.Add(name);
                    qtyList.Add(1);
                }
            }
        }

        ShowRewards(namesList.ToArray(), qtyList.ToArray());
    }

    public void ShowRewards(string[] itemNames, int[] quantities)
    {
        // If any of the three references is unassigned, nothing is cleared or shown.
        if (popupPanel == null || rewardsContainer == null || rewardPrefab == null)
        {
            return;
        }

        // Destroy runs at the end of the frame, so old entries still sit in the container during
        // this call; the new ones are added after them.
        foreach (Transform child in rewardsContainer)
        {
            Destroy(child.gameObject);
        }

        // quantities is read at the same index as itemNames, so it must be at least as long.
        for (int i = 0; i < itemNames.Length; i++)
        {
            ItemData item = ItemData.FindItem(itemNames[i]);
            // A name with no matching item is skipped and gets no entry, but its count is still
            // used only by index.
            if (item != null)
            {
                GameObject rewardObj = Instantiate(rewardPrefab, rewardsContainer);
                
                // The prefab is expected to have direct children named exactly "Icon" and
                // "Amount"; a missing child leaves that part unfilled.
                Transform iconTransform = rewardObj.transform.Find("Icon");
                Transform amountTransform = rewardObj.transform.Find("Amount");

                if (iconTransform != null)
                {
                    Image img = iconTransform.GetComponent<Image>();
                    if (img != null) img.sprite = item.icon;
                }

                if (amountTransform != null)
                {
                    TextMeshProUGUI txt = amountTransform.GetComponent<TextMeshProUGUI>();
                    // A count of 2 is shown as "x2".
                    if (txt != null) txt.text = "x" + quantities[i];
                }
            }
        }

        popupPanel.SetActive(true);
    }

    public void ClosePopup()
    {
        if (popupPanel != null)
        {
            popupPanel.SetActive(false);
        }
    }
}
