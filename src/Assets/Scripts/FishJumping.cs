using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class FishJumping : MonoBehaviour
{
    private Vector3 startPoint;
    private Vector3 endPoint;
    private float duration; // Thời gian lấy từ clip animation
    private float timeElapsed;
    private SpriteRenderer spriteRenderer;

    // Hàm này sẽ được gọi từ FishSpawner để truyền dữ liệu
    public void SetupJump(Vector3 start, Vector3 end)
    {
        startPoint = start;
        endPoint = end;
        timeElapsed = 0f;
        
        transform.position = startPoint;
        // Until SetupJump runs, duration is 0 and Update does nothing.
        spriteRenderer = GetComponent<SpriteRenderer>();

        // Xoay mặt con cá theo hướng nó bơi
        if (spriteRenderer != null)
        {
            spriteRenderer.flipX = endPoint.x < startPoint.x;
        }

        // Lấy thời gian chính xác từ animation clip của con cá vàng
        Animator anim = GetComponent<Animator>();
        if (anim != null)
        {
            // Ép Animator tính toán lại để lấy được độ dài clip chính xác nhất
            anim.Update(0f);
            var stateInfo = anim.GetCurrentAnimatorStateInfo(0);
            duration = stateInfo.length;

            // Backup: nếu lấy bị lỗi trả về 0 thì lấy tạm 1 giây
            if (duration <= 0) 
            {
                duration = 1f;
            }
        }
        else
        {
            duration = 1f; // Backup nếu quên gắn Animator
        }
    }

    void Update()
    {
        // Holds the fish still until SetupJump has set a duration.
        if (duration <= 0) return;

        timeElapsed += Time.deltaTime;

        // Tính toán tỷ lệ thời gian (từ 0 đến 1)
        float t = Mathf.Clamp01(timeElapsed / duration);

        // Nội suy tuyến tính (Lerp) để con cá bay mượt mà từ đáy lên đỉnh theo animation
        transform.position = Vector3.Lerp(startPoint, endPoint, t);

        // Tự động hủy con cá sau khi kết thúc chu trình nhảy
        if (t >= 1f)
        {
            Destroy(gameObject);
        }
    }
}
