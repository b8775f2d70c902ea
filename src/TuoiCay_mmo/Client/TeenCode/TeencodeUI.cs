using UnityEngine;

/// <summary>Bảng Teencode phía client (Bạn Bè ▸ Teencode): bảng tin, hồ sơ, shop, PK.</summary>
public class TeencodeUI : MonoBehaviour
{
    static TeencodeUI inst;

    void Awake() { inst = this; }
    void OnDestroy() { if (inst == this) inst = null; }

    /// <summary>Đóng bảng (vd. khi qua map khác).</summary>
    public static void Dong()
    {
        if (inst != null && inst.gameObject.activeSelf) inst.gameObject.SetActive(false);
    }
}
