using UnityEngine;

/// <summary>
/// Cho Sprite thú cưng đi theo Player.
/// </summary>
public class PetFollower : MonoBehaviour
{
    public Transform target; // Người chơi
    public float followSpeed = 3f;
    public float followDistance = 1.5f; // Chỉ đi theo khi cách xa hơn 1.5 đơn vị.

    private SpriteRenderer spriteRenderer;
    private Animator animator;
    public bool isFighting = false; // Dùng cho chiến đấu Turn-Based.

    private void Awake()
    {
        // The pet persists across scene loads. This only works when the object is at the root of
        // the hierarchy.
        DontDestroyOnLoad(gameObject); // Giữ Pet qua các scene.
        
        // Khởi tạo thành phần cần thiết
        spriteRenderer = GetComponent<SpriteRenderer>();
        // Missing components are added here, so Initialize and Update can use them without null
        // checks.
        if (spriteRenderer == null) spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        
        animator = GetComponent<Animator>();
        if (animator == null) animator = gameObject.AddComponent<Animator>();
    }

    public void Initialize(PetBaseData petData, Transform playerTarget)
    {
        target = playerTarget;
        HieuUngNhanVat.Cua(gameObject, true);
        // Gán Sprite từ PetBaseData.
        if (petData != null)
        {
            spriteRenderer.sprite = petData.icon;
        }
    }

    private void Update()
    {
        // While fighting, the pet neither moves nor changes animation.
        if (target == null || isFighting) return;

        // Chạy theo Player nếu đủ điều kiện khoảng cách.
        if (Vector2.Distance(transform.position, target.position) > followDistance)
        {
            // The speed is in units per second, so movement does not depend on frame rate.
            // MoveTowards never overshoots the target.
            transform.position = Vector2.MoveTowards(transform.position, target.position, followSpeed * Time.deltaTime);
            
            // Trạng thái hướng sang nhìn theo X.
            if (target.position.x > transform.position.x) spriteRenderer.flipX = true;
            else if (target.position.x < transform.position.x) spriteRenderer.flipX = false;
            
            // Animation chạy bộ
            if (animator.runtimeAnimatorController != null) animator.Play("Walk");
        }
        else
        {
            // Đứng yên thì "Idle"
            if (animator.runtimeAnimatorController != null) animator.Play("Idle");
        }
    }
}
