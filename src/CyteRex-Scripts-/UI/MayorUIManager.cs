using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MayorUIManager : MonoBehaviour
{
    public static MayorUIManager Instance;

    [Header("Bảng Giao diện")]
    public GameObject mayorUIPanel;
    public Button btnClose;

    [Header("Cấu hình Danh sách cuộn (Scroll View)")]
    public Transform contentContainer;   // Content object bên trong Scroll View
    public ProjectItemUI projectItemPrefab;  // Prefab ProjectItemUI đã cắm ủng bảng con

    private readonly List<ProjectItemUI> spawnedSlots = new List<ProjectItemUI>();

    private void Awake()
    {
        // Only one instance is kept; a later copy destroys its whole GameObject, not just this
        // component.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        // Start runs after every Awake, so the panel always begins hidden whatever state the scene
        // saved it in.
        if (mayorUIPanel != null) mayorUIPanel.SetActive(false);

        if (btnClose != null)
        {
            btnClose.onClick.AddListener(HideMayorUI);
        }
    }

    private void Update()
    {
        // Liên tục cập nhật tiến trình thi công nếu bảng đang mở
        if (mayorUIPanel != null && mayorUIPanel.activeSelf)
        {
            // Every frame the panel is open, Setup is called again on each row.
            RefreshUI();
        }
    }

    public void OpenMayorUI()
    {
        if (mayorUIPanel != null)
        {
            mayorUIPanel.SetActive(true);
            RefreshUI();
        }
    }

    public void HideMayorUI()
    {
        if (mayorUIPanel != null)
        {
            mayorUIPanel.SetActive(false);
        }
    }

    public void RefreshUI()
    {
        if (TownManager.Instance == null || TownManager.Instance.projects == null) return;

        // Nếu chưa có dòng hiển thị nào hoặc số lượng công trình thay đổi thì rebuild lại hoàn toàn
        if (spawnedSlots.Count != TownManager.Instance.projects.Count)
        {
            RebuildUIList();
            return;
        }

        // Cập nhật nội dung các dòng công trình đang hiển thị hiện tại
        for (int i = 0; i < TownManager.Instance.projects.Count; i++)
        {
            if (spawnedSlots[i] != null)
            {
                spawnedSlots[i].Setup(i, TownManager.Instance.projects[i]);
            }
        }
    }

    private void RebuildUIList()
    {
        // 1. Xóa sạch các dòng cũ
        foreach (var slot in spawnedSlots)
        {
            if (slot != null) Destroy(slot.gameObject);
        }
        spawnedSlots.Clear();

        // Dọn dẹp rác cả trong contentContainer (chỉ mang tính backup)
        if (contentContainer != null)
        {
            // Destroy is deferred until the end of the frame, so walking the children while
            // destroying them is fine. Old rows stay visible beside the new ones until then.
            foreach (Transform child in contentContainer)
            {
                if (child != null) Destroy(child.gameObject);
            }
        }

        if (TownManager.Instance == null || TownManager.Instance.projects == null || projectItemPrefab == null)
        {
            return;
        }

        // 2. Instantiate các dòng mới nhắm thẳng vào Content bên trong Scroll View
        for (int i = 0; i < TownManager.Instance.projects.Count; i++)
        {
            TownProject project = TownManager.Instance.projects[i];
            // Row i is created under contentContainer and added at position i, so spawnedSlots
            // stays aligned with projects by index.
            ProjectItemUI itemObj = Instantiate(projectItemPrefab, contentContainer);
            itemObj.Setup(i, project);
            spawnedSlots.Add(itemObj);
        }
    }
}
