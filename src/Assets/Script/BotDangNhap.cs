using System.Collections;
using UnityEngine;

// The bot (-bot -bottk NAME -botmk PASS -botten NAME): registers its account if needed and logs in through the login screen's own
// fields and buttons, then walks in a new direction every BotCauHinh.Nhip seconds (BotDieuKhien.Huong, read by PlayerController).
public sealed class BotDangNhap : MonoBehaviour
{
    int ketQua;
    string tin = "";

    // Tự sinh sau khi scene đầu tiên load khi chạy với -bot (BotCauHinh.Bat) — không cần đặt vào scene.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void TuSinh()
    {
        if (!BotCauHinh.Bat) return;
        var go = new GameObject("[BotDangNhap]");
        DontDestroyOnLoad(go);
        go.AddComponent<BotDangNhap>();
    }

    void Start()
    {
        AuthManager.OnAuthResponse += KhiTraLoi;
        StartCoroutine(Chay());
    }

    void OnDestroy() => AuthManager.OnAuthResponse -= KhiTraLoi;

    void KhiTraLoi(bool ok, string msg, bool laDangNhap) { ketQua = ok ? 1 : -1; tin = msg; }

    IEnumerator Chay()
    {
        AuthUIManager ui = null;
        while ((ui = FindFirstObjectByType<AuthUIManager>()) == null || AuthManager.Instance == null || !AuthManager.Instance.IsSpawned) yield return null;
        yield return null;

        ui.btnSwitchToRegister.onClick.Invoke();
        ui.inputRegUser.text = BotCauHinh.TaiKhoan;
        ui.inputRegPass.text = BotCauHinh.MatKhau;
        ui.inputRegConfirmPass.text = BotCauHinh.MatKhau;
        ui.inputCharName.text = BotCauHinh.TenNhanVat;
        ketQua = 0;
        ui.btnRegister.onClick.Invoke();
        while (ketQua == 0) yield return null;
        Debug.Log("[Bot] Đăng ký '" + BotCauHinh.TaiKhoan + "': " + tin);
        yield return new WaitForSeconds(2f);   // the screen goes back to the login panel 1.5 s after a registration

        ui.btnSwitchToLogin.onClick.Invoke();
        ui.inputLoginUser.text = BotCauHinh.TaiKhoan;
        ui.inputLoginPass.text = BotCauHinh.MatKhau;
        ketQua = 0;
        ui.btnLogin.onClick.Invoke();
        while (ketQua == 0) yield return null;
        Debug.Log("[Bot] Đăng nhập '" + BotCauHinh.TaiKhoan + "': " + tin);
        if (ketQua < 0) yield break;

        while (true)
        {
            BotDieuKhien.Huong = UnityEngine.Random.insideUnitCircle.normalized;
            yield return new WaitForSeconds(BotCauHinh.Nhip);
        }
    }
}
