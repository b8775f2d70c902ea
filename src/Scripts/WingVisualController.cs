using FishNet.Object;
using UnityEngine;

/// <summary>
/// Hiển thị cánh sau lưng nhân vật — cánh vẽ trên hoặc dưới nhân vật (sortingOrder)
/// và đi theo hướng nhân vật (networkAnimState).
/// </summary>
public class WingVisualController : NetworkBehaviour
{
    // Tên animation của asset cánh
    private const string ANIM_SIDE  = "Wing_Ngang";   // trái/phải — chỉ có MỘT ảnh, lật trái-phải
    private const string ANIM_FRONT = "Wing_Thang";   // trước (nhìn từ trước)
    private const string ANIM_BACK  = "Wing_Sau";     // sau (nhìn từ sau, nếu có)

    [Header("Cài đặt Hiển thị")]
    [Tooltip("Kéo GameObject con chứa SpriteRenderer cánh vào đây. Tạo 1 GameObject con rỗng tên 'WingObject' trong Player Prefab.")]
    public SpriteRenderer wingRenderer;

    [Tooltip("Kéo Animator của GameObject cánh vào đây để chạy hiệu ứng vỗ cánh.")]
    public Animator wingAnimator;

    [Tooltip("Offset vị trí cánh chung so với nhân vật (X, Y). Thường là (0, 0).")]
    public Vector2 wingOffset = Vector2.zero;

    [Header("Tinh chỉnh tọa độ theo hướng (Tránh lệch tâm)")]
    public Vector2 offsetUp = Vector2.zero;
    public Vector2 offsetDown = Vector2.zero;
    public Vector2 offsetLeft = Vector2.zero;
    public Vector2 offsetRight = Vector2.zero;
    
    private PlayerController _controller;
    private PlayerStats _stats;
    private SpriteRenderer _playerRenderer;
    private string _currentWingAnim = "";

    // Hướng hiện tại của cánh
    private Dir _dir = Dir.Down;
    private bool _hasBackState = false;
    private string _currentAnimState = "";

    // Cập nhật hướng cánh khi nhân vật đổi hướng (networkAnimState SyncVar)
    private void OnAnimStateChanged(string prev, string next, bool asServer)
    {
        // Owner tự cập nhật trong LateUpdate.
        if (IsOwner) return;
        _currentAnimState = next ?? "";
        UpdateWingDirection(_currentAnimState);
    }

    /// <summary>
    /// Chuyển trạng thái animation (Up/Down/Left/Right) thành hướng cánh,
    /// chọn animation cánh và thứ tự vẽ tương ứng.
    /// </summary>
    private void UpdateWingDirection(string animState)
    {
        _dir = ParseDirection(animState);

        // _dir is updated even while the wing is hidden, so LateUpdate's offset and later
        // refreshes use the current facing.
        if (wingRenderer == null || !wingRenderer.enabled) return;
        if (_playerRenderer == null) return;

        // Chọn ảnh cánh:
        // Trái/phải → Wing_Ngang (lật bằng flipX).
        // Lên → Wing_Sau nếu có, không thì Wing_Thang.
        // Xuống → Wing_Thang.
        string wantAnim;
        if (_dir == Dir.Left || _dir == Dir.Right)
            wantAnim = ANIM_SIDE;
        else if (_dir == Dir.Up)
            wantAnim = _hasBackState ? ANIM_BACK : ANIM_FRONT;
        else
            wantAnim = ANIM_FRONT;

        // Chỉ Play khi clip thay đổi.
        if (wingAnimator != null && wingAnimator.runtimeAnimatorController != null
            && wantAnim != _currentWingAnim)
        {
            wingAnimator.Play(wantAnim);
            _currentWingAnim = wantAnim;
        }

        // Đi lên thì cánh vẽ trên nhân vật (sortingOrder+1), còn lại vẽ dưới (sortingOrder−1).
        switch (_dir)
        {
            case Dir.Up:           // đi lên: cánh đè lên nhân vật
                wingRenderer.flipX = false;
                wingRenderer.sortingOrder = _playerRenderer.sortingOrder + 1;
                break;
            // The single side image faces left, so only Right flips it.
            case Dir.Right:        // phải: lật ảnh gốc
                wingRenderer.flipX = true;
                wingRenderer.sortingOrder = _playerRenderer.sortingOrder - 1;
                break;
            case Dir.Down:
            case Dir.Left:         // trái: ảnh gốc
            default:
                wingRenderer.flipX = false;
                wingRenderer.sortingOrder = _playerRenderer.sortingOrder - 1;
                break;
        }
    }
    
    /// <summary>
    /// Áp lại hướng cánh theo trạng thái animation hiện tại.
    /// </summary>
    public void ApLaiHuong()
    {
        UpdateWingDirection(_currentAnimState);
    }
    
    /// <summary>
    /// Parse hướng từ hậu tố của trạng thái animation (_Up/_Left/_Right, còn lại là Down).
    /// </summary>
    private Dir ParseDirection(string animState)
    {
        // Null, empty or unrecognised states all map to Down.
        if (string.IsNullOrEmpty(animState)) return Dir.Down;

        if (animState.EndsWith("_Up")) return Dir.Up;
        if (animState.EndsWith("_Left")) return Dir.Left;
        if (animState.EndsWith("_Right")) return Dir.Right;
        return Dir.Down;
    }

    /// <summary>
    /// Tải lại cánh theo itemId qua ItemData.FindItem.
    /// </summary>
    public void RefreshWingSprite(string itemId)
    {
        if (wingRenderer == null)
        {
            Debug.LogWarning("[WingVisual] wingRenderer chưa được gán trong Inspector!");
            return;
        }

        // Xóa anim cũ trước khi load cái mới.
        _currentWingAnim = "";
        // Reset before any early return. This way a missing back state from the previous wing
        // never carries over.
        _hasBackState = false;

        if (string.IsNullOrEmpty(itemId))
        {
            wingRenderer.enabled = false;
            if (wingAnimator != null) wingAnimator.runtimeAnimatorController = null;
            return;
        }

        ItemData data = ItemData.FindItem(itemId);
        if (data == null)
        {
            Debug.LogWarning($"[WingVisual] Không tìm thấy vật phẩm có itemName '{itemId}'. Đảm bảo file ItemData đã nằm trong thư mục Resources/Items/");
            return;
        }
        if (data.equipType != ItemData.EquipType.Wing)
        {
            Debug.LogWarning($"[WingVisual] Item '{itemId}' không phải loại Wing!");
            return;
        }

        // Gán animator controller cho Wing_Object.
        if (wingAnimator != null && data.wingAnimator != null)
        {
            wingAnimator.runtimeAnimatorController = data.wingAnimator;
            wingRenderer.enabled = true;

            // Kiểm tra state "Wing_Sau" có tồn tại không.
            _hasBackState = HasAnimState(ANIM_BACK);
        }
        else
        {
            wingRenderer.enabled = false;
        }

        // Áp lại hướng sau khi controller mới được gán.
        UpdateWingDirection(_currentAnimState);
    }

    /// <summary>
    /// Kiểm tra animator có state mang tên đã cho ở layer 0.
    /// </summary>
    private bool HasAnimState(string stateName)
    {
        if (wingAnimator == null || wingAnimator.runtimeAnimatorController == null)
            return false;
        // Any exception from HasState is treated as the state being absent.
        try
        {
            return wingAnimator.HasState(0, Animator.StringToHash(stateName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cập nhật vị trí Wing_Object.
    /// Vị trí = vị trí Player + wingOffset + offset theo hướng.
    /// </summary>
    private void LateUpdate()
    {
        if (wingRenderer == null || !wingRenderer.enabled) return;

        // Owner tự lấy hướng từ TrangThaiAnimCucBo thay vì chờ SyncVar networkAnimState.
        if (IsOwner && _controller != null)
        {
            string trai = _controller.TrangThaiAnimCucBo;
            // Empty local states are ignored, so the wing keeps its last direction.
            if (!string.IsNullOrEmpty(trai) && trai != _currentAnimState)
            {
                _currentAnimState = trai;
                UpdateWingDirection(trai);
            }
        }

        Vector2 finalOffset;
        switch (_dir)
        {
            case Dir.Up:    finalOffset = offsetUp; break;
            case Dir.Left:  finalOffset = offsetLeft; break;
            case Dir.Right: finalOffset = offsetRight; break;
            default:        finalOffset = offsetDown; break;
        }
        
        // Runs in LateUpdate, after this frame's direction update. The offset therefore matches
        // the facing chosen in the same frame.
        wingRenderer.transform.position = transform.position + (Vector3)(wingOffset + finalOffset);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        _controller = GetComponent<PlayerController>();
        _stats = GetComponent<PlayerStats>();
        _playerRenderer = GetComponent<SpriteRenderer>();

        if (_controller == null || _stats == null)
        {
            Debug.LogWarning("[WingVisual] Thiếu PlayerController hoặc PlayerStats trên cùng GameObject!");
            // Without these components nothing is subscribed or loaded. LateUpdate then only
            // repositions a wing that was enabled in the prefab.
            return;
        }

        _controller.networkAnimState.OnChange += OnAnimStateChanged;
        // Seeds the direction from the current SyncVar value, so it is correct before any change
        // callback arrives.
        _currentAnimState = _controller.networkAnimState.Value ?? "";

        // An empty id skips loading, which leaves the renderer as the prefab set it.
        if (!string.IsNullOrEmpty(_stats.equippedWingId.Value))
            RefreshWingSprite(_stats.equippedWingId.Value);
    }

    private void OnDestroy()
    {
        if (_controller != null)
        {
            // Unsubscribes so the SyncVar no longer calls into a destroyed object.
            _controller.networkAnimState.OnChange -= OnAnimStateChanged;
        }
    }

    private enum Dir { Down, Up, Left, Right }
}
