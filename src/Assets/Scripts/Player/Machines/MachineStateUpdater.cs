using UnityEngine;

/// <summary>
/// Shows the local player's refinery machine each frame: the body as broken or repaired, and up to
/// five gem animators.
/// </summary>
public class MachineStateUpdater : MonoBehaviour
{
    [Header("Cấu hình Sprite Cỗ máy (dùng khi KHÔNG có ảnh động)")]
    public SpriteRenderer machineRenderer;
    public Sprite brokenSprite;   // Bị hỏng
    public Sprite repairedSprite; // Trạng thái đã sửa xong (Khác hoàn toàn với lúc active)

    [Header("Ảnh động cỗ máy — kéo thả clip, ưu tiên hơn Sprite ở trên")]
    [Tooltip("Animator nằm trên chính cỗ máy. ĐỂ TRỐNG thì quay về dùng hai ô Sprite bên trên.")]
    public Animator machineAnimator;
    [Tooltip("Clip chạy khi máy CHƯA sửa. Kéo thẳng file .anim vào đây.")]
    public AnimationClip clipMayHong;
    [Tooltip("Clip chạy khi máy ĐÃ sửa xong.")]
    public AnimationClip clipMayChay;

    // Tên state trong Animator Controller.
    [HideInInspector] public string stateMayHong;
    [HideInInspector] public string stateMayChay;

    [Header("Cấu hình hiển thị Ngọc động (Tối đa 5 ô)")]
    public Animator[] gemAnimators = new Animator[5];

    private PlayerRefineryMachine localMachine;

    // Bấm vào cỗ máy: mở bảng Luyện Kim cho máy của mình.
    private void OnMouseDown()
    {
        // Clicks that land on UI are ignored. Without a machine there is nothing to open.
        if (UIClickGuard.IsPointerOverUI() || localMachine == null || RefineryUIManager.Instance == null) return;
        RefineryUIManager.Instance.OpenRefinery(localMachine);
    }

    private void Update()
    {
        // The local player can appear after this object, so the lookup is retried every frame
        // until it succeeds.
        if (localMachine == null && PlayerStats.Instance != null)
        {
            localMachine = PlayerStats.Instance.GetComponent<PlayerRefineryMachine>();
        }

        if (localMachine == null)
        {
            // With no machine, the body is drawn as broken and every gem is hidden.
            VeTrangThai(false);
            DisableAllGemAnimators();
            return;
        }

        // 1. Đổi sprite hoặc clip thân máy
        VeTrangThai(localMachine.isRepaired.Value);

        // 2. Quản lý ảnh động của 5 Ô ngọc (chỉ hiển thị khi máy đã sửa xong và ngọc không bị khóa)
        for (int i = 0; i < gemAnimators.Length; i++)
        {
            if (gemAnimators[i] == null) continue;

            bool isRepaired = localMachine.isRepaired.Value;
            // The socket list can be shorter than gemAnimators; an index past its end counts as an
            // empty socket.
            bool hasGem = i < localMachine.gemSockets.Count && !string.IsNullOrEmpty(localMachine.gemSockets[i]);
            bool isUnlocked = localMachine.IsSocketUnlocked(i);

            if (isRepaired && hasGem && isUnlocked)
            {
                ItemData gemData = PlayerRefineryMachine.FindItemDataLocal(localMachine.gemSockets[i]);
                // A gem without an animator controller hides its slot rather than keeping the
                // previous controller.
                if (gemData != null && gemData.gemAnimator != null)
                {
                    gemAnimators[i].runtimeAnimatorController = gemData.gemAnimator;
                    gemAnimators[i].gameObject.SetActive(true);
                }
                else
                {
                    gemAnimators[i].gameObject.SetActive(false);
                }
            }
            else
            {
                gemAnimators[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Starts empty, so the first valid state is always played.
    /// </summary>
    private string stateDangChay = "";

    // Đổi sprite HOẶC clip. Có Animator thì dùng clip, không thì dùng Sprite.
    private void VeTrangThai(bool daSua)
    {
        // 1) Thân máy là ẢNH ĐỘNG.
        if (machineAnimator != null)
        {
            string state = daSua ? stateMayChay : stateMayHong;
            // With an Animator present, an empty state name leaves the body unchanged; the sprites
            // are not used either.
            if (string.IsNullOrEmpty(state)) return; // chưa có tên state thì KHÔNG ghép animation bừa

            // Chỉ phát lại khi trạng thái ĐỔI. Gọi mỗi khung hình thì animation bị giật
            // về khung đầu liên tục — thấy RUNG.
            if (stateDangChay != state)
            {
                // Restarts layer 0 of the new state from its first frame.
                machineAnimator.Play(state, 0, 0f);
                stateDangChay = state;
            }
            return;
        }

        // No Animator and no renderer: nothing to draw.
        if (machineRenderer == null) return;

        // 2) Không có ảnh động thì đổi Sprite.
        Sprite sprite = daSua ? repairedSprite : brokenSprite;
        // A missing sprite for the current state keeps whatever is already shown.
        if (sprite != null && machineRenderer.sprite != sprite)
        {
            machineRenderer.sprite = sprite;
        }
    }

    private void DisableAllGemAnimators()
    {
        for (int i = 0; i < gemAnimators.Length; i++)
        {
            if (gemAnimators[i] != null)
            {
                gemAnimators[i].gameObject.SetActive(false);
            }
        }
    }
}
