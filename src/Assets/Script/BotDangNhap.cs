using System.Collections;
using UnityEngine;

// The bot (-bot -bottk NAME -botmk PASS -botten NAME -botcode CODE): registers its account if needed and logs in through the login
// screen's own fields and buttons, redeems its gift code through the gift code panel, then walks in a new direction every
// BotCauHinh.Nhip seconds (BotDieuKhien.Huong, read by PlayerController), using the "OpenBot" hooks on what is within its reach.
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

        GiftcodeUIManager qua = null;
        while ((qua = GiftcodeUIManager.Instance) == null || PlayerGiftcodeManager.Instance == null) yield return null;
        qua.OpenPanel();
        qua.codeInputField.text = BotCauHinh.MaQua;
        qua.confirmButton.onClick.Invoke();
        while (!qua.confirmButton.interactable) yield return null;   // máy chủ trả lời thì nút bấm lại được
        Debug.Log("[Bot] Mã quà '" + BotCauHinh.MaQua + "': " + qua.popupMessageText.text);
        qua.popupCloseButton.onClick.Invoke();
        qua.ClosePanel();

        while (true)
        {
            ChamQuanh();
            BotDieuKhien.Huong = UnityEngine.Random.insideUnitCircle.normalized;
            yield return new WaitForSeconds(BotCauHinh.Nhip);
        }
    }

    // Các móc "OpenBot" thay cho bấm chuột: nhặt đồ rơi, xem bẫy đã sập, chạm vật nuôi trong tầm tay.
    static void ChamQuanh()
    {
        if (PlayerStats.Instance == null) return;
        Vector2 o = PlayerStats.Instance.transform.position;
        foreach (DroppedItem d in DroppedItem.TatCa)
            if (d != null && Vector2.Distance(d.transform.position, o) <= 3f) d.BotNhat();
        foreach (AnimalTrap b in FindObjectsByType<AnimalTrap>(FindObjectsSortMode.None))
            if (b.isTriggered.Value && Vector2.Distance(b.transform.position, o) <= b.interactRange) b.BotKiemTraBay();
        foreach (AnimalAI a in FindObjectsByType<AnimalAI>(FindObjectsSortMode.None))
            if (Vector2.Distance(a.transform.position, o) <= a.interactRange) a.BotTuongTac();
    }
}
