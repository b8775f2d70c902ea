using UnityEngine;

/// <summary>
/// Tạo lối đi và cơ chế vùng hoạt động tuần tra cho Thú hoang.
/// </summary>
public class WildAnimalBackground : MonoBehaviour
{
    [Header("Hình ảnh & Hoạt ảnh")]
    public SpriteRenderer spriteRenderer;
    public Animator animator;
    [Tooltip("Bật nếu bộ ảnh nhìn NGANG vẽ con vật quay sang TRÁI.\nTrong pack Farm RPG thì hầu hết con vật đều vẽ quay TRÁI, chỉ vài con vẽ quay phải.")]
    public bool sideSpriteFacesLeft;

    [Header("Cấu hình Di chuyển Ngẫu nhiên")]
    public float moveSpeed = 1f;
    public float minRestTime = 2f;
    public float maxRestTime = 5f;

    public BoxCollider2D roamArea; // Vùng bị giới hạn chặn con thú bước ra ngoài

    private Vector3 spawnPoint;
    private Vector3 targetPos;
    private float restTimer;
    private bool isResting;
    // Hướng nhìn (để chọn 1 trong 3 animation: Down / Up / Right).
    private string currentAnimState = "Idle_Down";
    private Vector3 lastPosition; // dùng để đoán đang đi theo hướng nào

    private void Start()
    {
        spawnPoint = transform.position;
        lastPosition = transform.position;
        GetNewRoamTarget();
    }

    private void Update()
    {
        if (isResting)
        {
            restTimer -= Time.deltaTime;
            if (restTimer <= 0f)
            {
                isResting = false;
                GetNewRoamTarget();
            }
        }
        else
        {
            // MoveTowards never overshoots; the 0.1 check below then starts the rest.
            transform.position = Vector3.MoveTowards(transform.position, targetPos, moveSpeed * Time.deltaTime);
            if (Vector3.Distance(transform.position, targetPos) < 0.1f)
            {
                isResting = true;
                // Float Range gives a rest of minRestTime to maxRestTime seconds.
                restTimer = Random.Range(minRestTime, maxRestTime);
            }
        }

        UpdateVisualsClient();
    }

    private void GetNewRoamTarget()
    {
        if (roamArea == null)
        {
            // Dự phòng nếu không set BoxCollider: Đi bộ trong trong bán kính 3m quanh điểm sinh ban đầu
            Vector2 randomCircle = Random.insideUnitCircle * 3f;
            // Fallback roams within 3 units of the spawn point, not the current position.
            targetPos = spawnPoint + new Vector3(randomCircle.x, randomCircle.y, 0f);
            return;
        }

        Bounds b = roamArea.bounds;
        float randomX = Random.Range(b.min.x, b.max.x);
        float randomY = Random.Range(b.min.y, b.max.y);
        targetPos = new Vector3(randomX, randomY, 0f);
    }

    private void UpdateVisualsClient()
    {
        if (animator == null || spriteRenderer == null) return;

        // Animation con Thú hoang được render trên máy mọi người (Client-side)
        // vì con Thú hoang đi luồn lách nằm ngoài cơ chế đồng bộ (NetworkTransform) của Server.
        Vector3 currentPos = transform.position;
        Vector3 delta = currentPos - lastPosition;
        lastPosition = currentPos;
        // Guards against division by zero when deltaTime is 0, such as while paused.
        float speed = Time.deltaTime > 0 ? delta.magnitude / Time.deltaTime : 0f;

        string nextState = currentAnimState;
        if (speed > 0.01f)
        {
            // Đang đi → chọn animation theo hướng THẬT của nó vừa di chuyển:
            // ngang(phải/trái), lên(Up), xuống(Down) — chỉ 4 hướng chính.
            if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
            {
                nextState = "Walk_Right";
                // Art drawn facing left is flipped when moving right; art facing right is flipped
                // when moving left.
                spriteRenderer.flipX = sideSpriteFacesLeft ? delta.x > 0f : delta.x < 0f;
            }
            else
            {
                nextState = delta.y > 0f ? "Walk_Up" : "Walk_Down";
            }
        }
        else
        {
            // Đứng yên → idle của CHÍNH hướng đang nhìn đến.
            nextState = currentAnimState.Replace("Walk_", "Idle_");
        }

        // When still, Walk_X becomes Idle_X, so the animator needs Idle_Right/Up/Down states. Play
        // runs only on a change so the clip isn't restarted every frame.
        if (nextState != currentAnimState)
        {
            animator.Play(nextState);
            currentAnimState = nextState;
        }
    }
}
