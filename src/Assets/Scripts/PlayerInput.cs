using UnityEngine;

/// <summary>
/// Hướng đi của nhân vật mình theo kiểu điều khiển đang chọn (đặt một cái trong scene).
///
///  - Default: phím W A S D / mũi tên, hoặc bấm chuột vào chỗ muốn tới.
///  - Touch: chạm (giữ) vào mặt đất, nhân vật đi tới chỗ ngón tay.
///  - FourButton: 4 nút mũi tên trên màn hình (<see cref="OnScreenDpad"/> đẩy vào <see cref="SetDpad"/>).
///  - Analog: cần ảo (<see cref="OnScreenJoystick"/> đẩy vào <see cref="SetJoystick"/>).
/// Phím bàn phím luôn dùng được. Kiểu chọn lưu trong PlayerPrefs.
/// PlayerController hỏi <see cref="GetMoveDirection"/> mỗi khung hình.
/// </summary>
public class PlayerInput : MonoBehaviour
{
    public enum ControlMode { Default, Touch, FourButton, Analog }

    const string KHOA_LUU = "control_mode";
    const float TOI_NOI = 0.1f;     // cách đích chừng này là coi như tới

    public static PlayerInput Instance { get; private set; }

    /// <summary>Khoá đi lại (hướng dẫn tân thủ đang giữ nhân vật).</summary>
    public static bool KhoaDiChuyen;
    /// <summary>Chặn đi bằng chạm/bấm chuột (map đang dùng chạm cho việc khác).</summary>
    public static bool ChanDiBangCham;

    [Tooltip("Phím ảo 4 hướng — hiện khi chọn kiểu 4 nút. Trống = tự tìm trong scene.")]
    [SerializeField] private OnScreenDpad dpad;
    [Tooltip("Cần ảo — hiện khi chọn kiểu Analog. Trống = tự tìm trong scene.")]
    [SerializeField] private OnScreenJoystick joystick;

    public ControlMode Mode { get; private set; }

    private Vector2 huongDpad, huongCan;
    private Vector2 dich;
    private bool coDich;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        ControlMode macDinh = Application.isMobilePlatform ? ControlMode.Touch : ControlMode.Default;
        int luu = PlayerPrefs.GetInt(KHOA_LUU, (int)macDinh);
        Mode = luu >= 0 && luu <= (int)ControlMode.Analog ? (ControlMode)luu : macDinh;
    }

    private void Start()
    {
        if (dpad == null) dpad = FindFirstObjectByType<OnScreenDpad>(FindObjectsInactive.Include);
        if (joystick == null) joystick = FindFirstObjectByType<OnScreenJoystick>(FindObjectsInactive.Include);
        HienNutAo();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Đổi kiểu điều khiển (lưu lại cho lần sau).</summary>
    public void SetMode(ControlMode mode)
    {
        Mode = mode;
        PlayerPrefs.SetInt(KHOA_LUU, (int)mode);
        PlayerPrefs.Save();
        huongDpad = huongCan = Vector2.zero;
        coDich = false;
        HienNutAo();
    }

    public void SetDpad(Vector2 huong) { huongDpad = Vector2.ClampMagnitude(huong, 1f); }

    public void SetJoystick(Vector2 huong) { huongCan = Vector2.ClampMagnitude(huong, 1f); }

    /// <summary>Hướng đi (độ dài ≤ 1) cho nhân vật đang đứng ở <paramref name="viTri"/>.</summary>
    public Vector2 GetMoveDirection(Vector2 viTri)
    {
        if (KhoaDiChuyen) { coDich = false; return Vector2.zero; }

        Vector2 phim = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
        if (phim.sqrMagnitude > 0.01f) { coDich = false; return Vector2.ClampMagnitude(phim, 1f); }

        switch (Mode)
        {
            case ControlMode.FourButton: return huongDpad;
            case ControlMode.Analog: return huongCan;
        }

        // Default / Touch: đi tới chỗ bấm. Touch thì giữ tay là đích chạy theo ngón tay.
        bool bam = Mode == ControlMode.Touch ? Input.GetMouseButton(0) : Input.GetMouseButtonDown(0);
        if (bam && !ChanDiBangCham && Camera.main != null && Input.touchCount < 2 && !UIClickGuard.IsPointerOverUI())
        {
            dich = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            coDich = true;
        }
        if (!coDich || ChanDiBangCham) return Vector2.zero;

        Vector2 lech = dich - viTri;
        if (lech.magnitude <= TOI_NOI) { coDich = false; return Vector2.zero; }
        return lech.normalized;
    }

    private void HienNutAo()
    {
        if (dpad != null) dpad.gameObject.SetActive(Mode == ControlMode.FourButton);
        if (joystick != null) joystick.gameObject.SetActive(Mode == ControlMode.Analog);
    }
}
