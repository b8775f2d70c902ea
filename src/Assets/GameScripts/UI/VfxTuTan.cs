using UnityEngine;

/// <summary>
/// VfxTuTan — VFX được spawn lúc có sự kiện rồi tự huỷ sau giaySong giây.
///
/// Gắn vào Prefab của VFX, KHÔNG gắn rời trên scene.
/// </summary>
public class VfxTuTan : MonoBehaviour
{
    [Tooltip("Sống bao nhiêu giây rồi tự huỷ. Tool tự điền bằng đúng độ dài clip.")]
    [Min(0.05f)]
    public float giaySong = 0.75f;

    private void Start()
    {
        // The countdown starts on Start, i.e. the first active frame, not at instantiation.
        // Min(0.05) keeps it above zero.
        Destroy(gameObject, giaySong);
    }
}
