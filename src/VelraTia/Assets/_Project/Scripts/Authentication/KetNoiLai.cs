/*
 * Keeps a stored account name and session code and, when the FishNet client connection stops
 * without an announced reason, retries connecting and re-authenticating with them behind a
 * blocking notice. GhiPhien stores the pair and creates a single persistent host object. Its
 * Update subscribes to whichever ClientManager is current, and KhiDoiTrangThai starts the Thu
 * coroutine when the client stops. Thu loops through connecting, waiting for AuthManager to spawn,
 * sending CmdKetNoiLai and polling the static result that NhanKetQua writes. Success hides the
 * notice; failure forgets the session and shows the login screen with a message.
 */
using System.Collections;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

public class KetNoiLai : MonoBehaviour
{
    /// <summary>
    /// Delay in seconds before each attempt, indexed by attempt minus one; eight attempts over
    /// eight entries wait 39 s in total, and the index is clamped so any extra attempt reuses the
    /// last 10 s.
    /// </summary>
    static readonly float[] CHO_TRUOC_LAN = { 1, 2, 3, 4, 5, 6, 8, 10 };
    const int SO_LAN_THU = 8;
    const float CHO_KET_NOI = 8.0f;
    const float CHO_AUTH = 8.0f;
    const float CHO_TRA_LOI = 12.0f;
    
    const int SO_LAN_DON_PHIEN = 5;
    const float CHO_DON_PHIEN = 4.0f;

    public static bool DangThu { get; private set; }

    static KetNoiLai may;

    static string taiKhoan;
    static string maPhien;

    /// <summary>
    /// int.MinValue means no reply has arrived yet; NhanKetQua overwrites it, and Thu resets it
    /// before each request.
    /// </summary>
    static int ketQua = int.MinValue;
    static string tinNhan = "";

    ClientManager daDangKy;
    HopThongBao hop;

    public static void GhiPhien(string user, string ma)
    {
        taiKhoan = user;
        maPhien = ma;
        DamBao();
    }

    public static void QuenPhien()
    {
        taiKhoan = null;
        maPhien = null;
    }

    public static void NhanKetQua(int kq, string msg)
    {
        ketQua = kq;
        tinNhan = msg ?? "";
    }

    public static bool SeTuKetNoiLai()
    {
        if (DangThu) return true;
        if (string.IsNullOrEmpty(maPhien) || string.IsNullOrEmpty(taiKhoan)) return false;
        if (!string.IsNullOrEmpty(AuthUIManager.PendingDisconnectMessage)) return false;
        if (InstanceFinder.IsServerStarted) return false;
        return true;
    }

    static void DamBao()
    {
        if (may != null) return;
        var go = new GameObject("KetNoiLai");
        DontDestroyOnLoad(go);
        may = go.AddComponent<KetNoiLai>();
    }

    void Update()
    {
        var cli = InstanceFinder.ClientManager;
        // The reference comparison catches a replaced ClientManager, moving the handler off the
        // old one and onto the new one.
        if (cli != null && cli != daDangKy)
        {
            if (daDangKy != null) daDangKy.OnClientConnectionState -= KhiDoiTrangThai;
            cli.OnClientConnectionState += KhiDoiTrangThai;
            daDangKy = cli;
        }
    }

    void OnDestroy()
    {
        if (daDangKy != null) daDangKy.OnClientConnectionState -= KhiDoiTrangThai;
    }

    void KhiDoiTrangThai(ClientConnectionStateArgs args)
    {
        if (args.ConnectionState != LocalConnectionState.Stopped) return;
        if (DangThu) return;

        // A pending disconnect message means the drop was announced, so the session is discarded
        // and no retry starts.
        if (!string.IsNullOrEmpty(AuthUIManager.PendingDisconnectMessage))
        {
            QuenPhien();
            return;
        }

        if (!SeTuKetNoiLai()) return;

        StartCoroutine(Thu());
    }

    IEnumerator Thu()
    {
        DangThu = true;
        HienManChe(L.T("Đang kết nối lại với máy chủ..."));
        DongPanelKhiQuaMap.DongHet();

        int lan = 1;
        while (lan <= SO_LAN_THU)
        {
            // For example, attempt 1 waits 1 s and attempt 7 waits 8 s.
            yield return new WaitForSecondsRealtime(CHO_TRUOC_LAN[Mathf.Min(lan - 1, CHO_TRUOC_LAN.Length - 1)]);

            // If QuenPhien ran during the wait, the loop ends and falls through to the generic
            // failure message.
            if (string.IsNullOrEmpty(maPhien)) break;

            DatChu(L.T("Đang kết nối lại với máy chủ...") + "\n<size=75%><color=#C9B895>" + L.F("Lần {0}/{1}", lan, SO_LAN_THU) + "</color></size>");

            float t = 10f;
            // Waits up to 10 s of unscaled time for SampleScene to become active, then continues
            // either way.
            while (t > 0f && SceneManager.GetActiveScene().name != "SampleScene") { t -= Time.unscaledDeltaTime; yield return null; }

            var cli = InstanceFinder.ClientManager;
            if (cli == null) { lan++; continue; }

            if (!cli.Started)
            {
                if (NetworkConnectUI.Instance != null) NetworkConnectUI.Instance.ConnectAsClient();
                else { CauHinhMang.ApDung(); cli.StartConnection(); }
            }

            t = CHO_KET_NOI;
            while (t > 0f && !cli.Started) { t -= Time.unscaledDeltaTime; yield return null; }
            // Each failed stage stops the connection so the next attempt starts from an unstarted
            // client.
            if (!cli.Started) { cli.StopConnection(); lan++; continue; }

            t = CHO_AUTH;
            while (t > 0f && (AuthManager.Instance == null || !AuthManager.Instance.IsSpawned)) { t -= Time.unscaledDeltaTime; yield return null; }
            if (AuthManager.Instance == null || !AuthManager.Instance.IsSpawned) { cli.StopConnection(); lan++; continue; }

            // Up to five session requests per connection. Result 0 with a message shows that
            // message and retries after 4 s, and any other unfinished result just retries. The
            // loop ends early if the client stops.
            for (int dp = 0; dp < SO_LAN_DON_PHIEN && cli.Started; dp++)
            {
                ketQua = int.MinValue;
                AuthManager.Instance.CmdKetNoiLai(taiKhoan, maPhien);

                t = CHO_TRA_LOI;
                while (t > 0f && ketQua == int.MinValue && cli.Started) { t -= Time.unscaledDeltaTime; yield return null; }

                if (ketQua == 1) { XongThanhCong(); yield break; }
                if (ketQua == -1) { ThatBai(tinNhan); yield break; }

                if (ketQua == 0 && !string.IsNullOrEmpty(tinNhan))
                    DatChu(tinNhan + "\n<size=75%><color=#C9B895>" + L.F("Lần {0}/{1}", lan, SO_LAN_THU) + "</color></size>");

                yield return new WaitForSecondsRealtime(CHO_DON_PHIEN);
            }

            if (cli.Started) cli.StopConnection();
            lan++;
        }

        ThatBai(L.T("Không kết nối lại được máy chủ.\n\nVui lòng kiểm tra mạng rồi đăng nhập lại. Nếu mạng vẫn ổn thì có thể máy chủ đang bảo trì — bạn quay lại sau ít phút nhé."));
    }

    void XongThanhCong()
    {
        DangThu = false;
        AnManChe();
        GameNotice.Show("Đã kết nối lại!", GameNotice.Kind.Good);
    }

    void ThatBai(string msg)
    {
        // Forgetting the session first makes SeTuKetNoiLai false, so the Stopped event raised by
        // StopConnection below does not start another retry.
        QuenPhien();
        DangThu = false;
        AnManChe();
        var cli = InstanceFinder.ClientManager;
        if (cli != null && cli.Started) cli.StopConnection();
        // Inactive objects are included so the login UI is found even while hidden.
        var ui = FindFirstObjectByType<AuthUIManager>(FindObjectsInactive.Include);
        if (ui != null) ui.HienManDangNhap(msg);
    }

    void HienManChe(string chu)
    {
        if (hop == null) hop = HopThongBao.Tao("ManCheKetNoiLai", 32000);
        hop.Hien(L.T("MẤT KẾT NỐI"), chu, L.T("Đừng tắt game nhé — nối lại được là vào chơi tiếp ngay."));
        hop.HienVongXoay(true);
    }

    void AnManChe()
    {
        if (hop != null) hop.An();
    }

    void DatChu(string chu)
    {
        if (hop != null) hop.DatNoiDung(chu);
    }
}
