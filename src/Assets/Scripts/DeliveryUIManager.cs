/*
 * Single-instance controller for the delivery board panel. Opening the panel rebuilds one row per
 * active quest in the player's PlayerQuestManager. It also subscribes once to that synced list, so
 * any later change rebuilds the rows again. Closing only hides the panel, and the subscription is
 * dropped when this component is disabled.
 */
using FishNet.Object.Synchronizing;
using TMPro;
using UnityEngine;

public class DeliveryUIManager : MonoBehaviour
{
    public static DeliveryUIManager Instance;

    [Header("UI Panels")]
    public GameObject deliveryPanel;
    public Transform contentTransform;
    public GameObject questPrefab;
    public TextMeshProUGUI txtCooldown;

    private PlayerQuestManager subscribedManager;

    private void Awake()
    {
        // The first instance becomes the shared one, and any later copy destroys its own
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
            return;
        }
        Destroy(gameObject);
    }

    private void Start()
    {
        if (deliveryPanel != null) deliveryPanel.SetActive(false);
        if (txtCooldown == null && deliveryPanel != null)
        {
            // When no cooldown label is assigned, one is looked up by child name under the panel,
            // trying two names in turn.
            txtCooldown = deliveryPanel.transform.Find("TxtQuestCooldown")?.GetComponent<TextMeshProUGUI>();
            if (txtCooldown == null)
                txtCooldown = deliveryPanel.transform.Find("TxtCooldown")?.GetComponent<TextMeshProUGUI>();
        }
    }

    private void Update()
    {
        if (deliveryPanel == null || !deliveryPanel.activeSelf) return;
        UpdateCooldownText();
    }

    private void UpdateCooldownText()
    {
        // While the panel is open this only hides the label; no countdown text is ever written.
        if (txtCooldown != null)
            txtCooldown.gameObject.SetActive(false);
    }

    public void OpenDeliveryBoard()
    {
        if (deliveryPanel != null)
        {
            deliveryPanel.SetActive(true);
            UpdateQuestUI();
            TrySubscribeToQuestEvents();
        }
    }

    public void CloseDeliveryBoard()
    {
        if (deliveryPanel != null) deliveryPanel.SetActive(false);
    }

    public void ToggleDeliveryBoard()
    {
        if (deliveryPanel == null) return;
        if (deliveryPanel.activeSelf)
        {
            CloseDeliveryBoard();
            return;
        }
        OpenDeliveryBoard();
    }

    private void TrySubscribeToQuestEvents()
    {
        // This guard stops the handler being added twice, which would rebuild the rows twice per
        // change.
        if (subscribedManager != null) return;
        if (PlayerStats.Instance != null)
        {
            PlayerQuestManager manager = PlayerStats.Instance.GetComponent<PlayerQuestManager>();
            if (manager != null)
            {
                subscribedManager = manager;
                subscribedManager.activeQuests.OnChange += OnQuestsChanged;
            }
        }
    }

    private void OnDisable()
    {
        if (subscribedManager != null)
        {
            // Clearing the reference lets the next open subscribe again.
            subscribedManager.activeQuests.OnChange -= OnQuestsChanged;
            subscribedManager = null;
        }
    }

    private void OnQuestsChanged(SyncListOperation op, int index, DeliveryQuest oldItem, DeliveryQuest newItem, bool asServer)
    {
        // Any operation on the list rebuilds the whole panel, whatever its index or items.
        UpdateQuestUI();
    }

    public void UpdateQuestUI()
    {
        if (contentTransform != null)
        {
            // Old rows are destroyed first, but Destroy takes effect at the end of the frame, so
            // they exist briefly beside the new rows.
            foreach (Transform child in contentTransform)
                Destroy(child.gameObject);
        }
        if (PlayerStats.Instance == null) return;
        PlayerQuestManager manager = PlayerStats.Instance.GetComponent<PlayerQuestManager>();
        if (manager == null) return;

        foreach (DeliveryQuest quest in manager.activeQuests)
        {
            QuestUIElement element = Instantiate(questPrefab, contentTransform).GetComponent<QuestUIElement>();
            if (element != null)
                element.SetupQuest(quest, manager);
            else
                Debug.LogError("[DeliveryUIManager] Prefab nhiệm vụ thiếu component QuestUIElement!");
        }
    }

    private Sprite GetQuestItemSprite(string itemName)
    {
        // Returns the icon of the configured item whose itemName or asset name matches, using the
        // shared config or else loading it from Resources. It returns null for an empty name or
        // when nothing matches.
        if (string.IsNullOrEmpty(itemName)) return null;
        QuestConfig config = QuestConfig.Instance;
        if (config == null)
            config = Resources.Load<QuestConfig>("QuestConfig");
        if (config != null && config.allAvailableItems != null)
        {
            QuestItemPool pool = config.allAvailableItems.Find(x =>
                x.item != null && (x.item.itemName == itemName || x.item.name == itemName));
            if (pool != null && pool.item != null)
                return pool.item.icon;
        }
        return null;
    }
}
