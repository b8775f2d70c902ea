using UnityEngine;

/// <summary>
/// Tiếng bước chân của nhân vật mình (PlayerController gắn cho chủ nhân vật): cứ đi đủ một bước
/// thì phát "footstep" (Resources/AmThanh/footstep), cao độ lệch nhẹ cho đỡ đều. Đứng yên thì im.
/// </summary>
public class PlayerFootstepAudio : MonoBehaviour
{
    [Tooltip("Đi bao xa (đơn vị) thì kêu một bước")]
    public float doDaiBuoc = 0.9f;
    [Range(0f, 1f)] public float amLuong = 0.35f;

    private Vector3 viTriCu;
    private float daDi;

    private void OnEnable()
    {
        viTriCu = transform.position;
        daDi = 0f;
    }

    private void Update()
    {
        Vector3 p = transform.position;
        float d = Vector2.Distance(p, viTriCu);
        viTriCu = p;
        if (d <= 0.0001f || d > 2f) { daDi = 0f; return; }   // đứng yên hoặc vừa dịch chuyển tức thời
        daDi += d;
        if (daDi < doDaiBuoc) return;
        daDi = 0f;
        GameAudioManager.Play("footstep", amLuong, Random.Range(0.9f, 1.1f));
    }
}
