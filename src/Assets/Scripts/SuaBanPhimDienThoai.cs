using TMPro;
using UnityEngine;

/// <summary>
/// Sửa lỗi ô nhập (InputField) trên điện thoại không đưa được nội dung sang bàn phím ảo.
/// Chỉ tác động trên máy có bàn phím ảo, ngoài editor. Máy tính vẫn gõ chữ bình thường
/// qua bàn phím vật lý, không đổi hành vi gì cả.
///
/// CÁCH SỬA ở đây: khi ô vừa được chọn, chờ đến lúc bàn phím ảo hiện lên, rồi chép nội
/// dung của ô sang bàn phím một lần và đặt con trỏ ở cuối chữ.
/// </summary>
public class SuaBanPhimDienThoai : MonoBehaviour
{
    private TMP_InputField o;
    private bool dangMo; // ô đã được xử lý cho lần focus hiện tại
    private const float NHIP_QUET = 2f; // bắt ô mới (tạo lúc đang chạy) mỗi 2 giây, không cần quét mỗi khung hình vì mấy ô hiếm khi được tạo trong giải

    private void Awake()
    {
        o = GetComponent<TMP_InputField>();
    }

    private void Update()
    {
        if (o == null) return;
        if (o.isFocused && !dangMo)
        {
            // Set before the coroutine starts, so each focus starts only one sync; clearing it on
            // blur lets the next focus sync again.
            dangMo = true;
            StartCoroutine(DongBoChuSangBanPhim());
        }
        else if (!o.isFocused && dangMo)
        {
            dangMo = false;
        }
    }

    /// <summary>
    /// Chạy mỗi khung hình, tối đa 60 khung, từ lúc ô được focus đến lúc bàn phím ảo
    /// chuyển sang Visible — khi đó chép nội dung của ô sang bàn phím rồi dừng.
    /// Dừng luôn nếu ô mất focus trước đó.
    /// </summary>
    private System.Collections.IEnumerator DongBoChuSangBanPhim()
    {
        // Gives up after 60 frames, about one second at 60 fps, without copying if the keyboard
        // never becomes Visible.
        for (int i = 0; i < 60; i++)
        {
            TouchScreenKeyboard t = o.touchScreenKeyboard;
            if (t != null && t.status == TouchScreenKeyboard.Status.Visible)
            {
                string v = o.text ?? "";
                // Writing only when the texts differ leaves the keyboard's text and cursor alone
                // when they already match.
                if (t.text != v)
                {
                    t.text = v;
                    // Places the cursor after the last character, e.g. "abc" gives RangeInt(3, 0);
                    // if setting it throws, the copied text still stands.
                    try { t.selection = new RangeInt(v.Length, 0); } catch { }
                }
                yield break;
            }
            if (!o.isFocused) yield break;
            yield return null;
        }
    }

    /// <summary>
    /// Có thể có ô nhập mới bất cứ lúc nào trong giải (có ô chỉ được tạo ra lúc đang chạy),
    /// nên không gắn thủ công lên từng ô — tự quét mỗi 2 giây, kể cả ô đang ẩn, gắn vào bất
    /// cứ ô nào chưa có script này (dùng chung script thay vì viết riêng cho từng ô,
    /// để sửa một chỗ là mọi ô cùng khỏi).
    /// </summary>
    private class BoQuet : MonoBehaviour
    {
        private float hen;

        private void Update()
        {
            // Unscaled time keeps scanning while timeScale is 0. hen starts at 0, so the first
            // scan runs at once.
            if (Time.unscaledTime < hen) return;
            hen = Time.unscaledTime + NHIP_QUET;
            foreach (TMP_InputField t in FindObjectsByType<TMP_InputField>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Scans repeat, so this check keeps one copy of the script per field.
                if (t != null && t.GetComponent<SuaBanPhimDienThoai>() == null) t.gameObject.AddComponent<SuaBanPhimDienThoai>();
            }
        }
    }

    /// <summary>
    /// Tự gắn bộ quét khi giải vừa chạy, không cần thêm thủ công vào từng scene, không đụng
    /// gì tới các script gốc. Chỉ đăng ký trên máy có bàn phím ảo và ngoài editor, các nền
    /// tảng khác giữ nguyên không đổi gì.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void TuGan()
    {
        if (!TouchScreenKeyboard.isSupported || Application.isEditor) return;
        GameObject g = new GameObject("[SuaBanPhimDienThoai]");
        DontDestroyOnLoad(g);
        g.AddComponent<BoQuet>();
    }
}
