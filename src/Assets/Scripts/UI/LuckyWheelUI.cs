using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

public class LuckyWheelUI : MonoBehaviour
{
    public static LuckyWheelUI Instance;

    [Header("Tham chiếu UI Vòng quay")]
    public GameObject wheelPanel;
    public Transform wheelTransform;
    public Transform pointerTransform;
    public Slider powerSlider;
    public Button btnSpinCoin;
    public Button btnSpinDiamond;
    public Button btnCloseWheel;

    [Header("Chi phí quay")]
    public int coinCost = 100;
    public int diamondCost = 5;

    [Header("Kho quà (tự chép từ PlayerLuckyWheel trên nhân vật — sửa ở PREFAB NGƯỜI CHƠI, không sửa ở đây)")]
    public List<WheelReward> coinRewards = new List<WheelReward>();
    public List<WheelReward> diamondRewards = new List<WheelReward>();

    [Header("Hình ảnh phần thưởng trên vòng quay")]
    public Image[] wheelRewardIcons = new Image[16];
    [Tooltip("(Tuỳ chọn) 16 ô chữ số lượng, cùng thứ tự với 16 ảnh ở trên. Món x1 thì để trống.\nĐể trống cả mảng cũng được — vòng vẫn chạy, chỉ là không hiện số lượng.")]
    public TextMeshProUGUI[] wheelRewardAmounts = new TextMeshProUGUI[16];

    [Header("Cài đặt Lực quay (Client-only)")]
    public float powerSpeed = 2.5f;

    [Header("Căn chỉnh góc quay (Sửa lỗi lệch kim)")]
    public float offsetAngle = 11.25f;

    [Header("Hiệu ứng Pháo Hoa (Spin Effect)")]
    public GameObject fireworkPrefab;
    public RectTransform fireworkContainer;
    public float fireworkSpawnDelayMin = 0.15f;
    public float fireworkSpawnDelayMax = 0.4f;

    [Header("Bảng lịch sử quay (10 lượt gần nhất của cả máy chủ)")]
    [Tooltip("Đang mở vòng quay thì cứ bao nhiêu giây hỏi lại máy chủ một lần (tối thiểu 3).")]
    public float giayLamMoiLichSu = 15f;
    [Tooltip("Chiều cao mỗi dòng lịch sử (px).")]
    public float caoDongLichSu = 32f;
    public float coChuLichSu = 17f;
    public Color mauChuLichSu = new Color(0.95f, 0.89f, 0.75f);
    [Tooltip("Tên của chính mình trong lịch sử.")]
    public Color mauTenToi = new Color(1f, 0.82f, 0.29f);
    [Tooltip("Món hiếm (tỉ lệ dưới ngưỡng ở PlayerLuckyWheel): chữ đậm màu này + nền dòng ánh màu này.")]
    public Color mauMonHiem = new Color(1f, 0.58f, 0.95f);
    public Color mauGioLichSu = new Color(0.76f, 0.69f, 0.55f);
    public Color mauNhanXu = new Color(0.91f, 0.71f, 0.25f);
    public Color mauNhanKimCuong = new Color(0.36f, 0.78f, 0.97f);
    [Tooltip("Ô chứa các dòng lịch sử. Để trống = tự tìm object tên \"ChoLichSu\" trong panel (bố cục VongQuay.json tạo sẵn); không có thì tự dựng một khung bên phải màn hình.")]
    public RectTransform lichSuContainer;

    private bool isHoldingButton = false;
    private bool isSpinning = false;
    private bool targetIsDiamond = false;
    private float currentPower = 0f;
    private float powerDirection = 1f;

    // ===================== Bảng lịch sử quay =====================
    // Dòng lịch sử do máy chủ trả; thời gian là số giây đã trôi tính tới lúc máy chủ trả, để tự đếm tiếp
    // được mà không cần hỏi lại mỗi giây.
    private class DongLichSu
    {
        public string nguoi;       // tên nhân vật
        public string mon;         // tên Resources/Items
        public int soLuong;        // x2–x4 mới hiện; còn lại 1
        public int giay;           // giây đã trôi từ lúc quay trúng, tính tới lúc máy chủ trả
        public bool kimCuong;      // đồng tiền dùng để quay
        public bool hiem;          // món hiếm
    }

    private readonly List<DongLichSu> lichSu = new List<DongLichSu>();
    private readonly List<TextMeshProUGUI> chuGio = new List<TextMeshProUGUI>();
    private bool daNhanLichSu = false;
    private bool coLichSuCho = false;   // vừa nhận lịch sử mới trong lúc đang quay → vẽ lại khi bay xong
    private float lucNhanLichSu;        // giây đang chạy lúc nhận, để tự đếm tiếp "X phút trước"
    private float henHoiLichSu;
    private float henVeGio;

    // Ảnh nền để dựng khung lịch sử phía sau chữ — mượn ảnh của object "LongLichSu" trong panel.
    private Sprite anhBoGoc;
    private bool daTimAnhBoGoc = false;
    private TMP_FontAsset fontLichSu;

    private void Awake()
    {
        // A second copy destroys its whole GameObject, not just this component.
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    private void Start()
    {
        if (wheelPanel != null) wheelPanel.SetActive(false);
        if (powerSlider != null) powerSlider.value = 0;
        SyncConfigFromPlayer();

        if (btnCloseWheel != null)
        {
            btnCloseWheel.onClick.RemoveAllListeners();
            btnCloseWheel.onClick.AddListener(CloseWheelUI);
        }

        SetupSpinButtonEvents();

        // Bảng tin hiển thị (BangVongQuay) phải chặn nhấn chuột để không xuyên qua lên Map phía sau
        Transform bangHienThi = TimTheoTen(wheelPanel != null ? wheelPanel.transform : transform, "BangVongQuay");
        Image nenBang = bangHienThi != null ? bangHienThi.GetComponent<Image>() : null;
        // The background has to catch clicks so they do not pass through to the map behind it.
        if (nenBang != null) nenBang.raycastTarget = true;

        GhiChuNutQuay();
    }

    private void Update()
    {
        // Đang mở bảng: cứ ít nhất 3 giây hỏi máy chủ lịch sử một lần (khi không quay) và cứ 5 giây
        // cập nhật chữ thời gian. Dùng unscaledTime để không phụ thuộc tốc độ game.
        if (wheelPanel != null && wheelPanel.activeInHierarchy)
        {
            // Polling waits while the wheel is spinning. The spin ending resets henHoiLichSu to 0,
            // so a poll goes out on the next frame.
            if (!isSpinning && Time.unscaledTime >= henHoiLichSu)
            {
                // Intervals under 3 s set in the Inspector are raised to 3.
                henHoiLichSu = Time.unscaledTime + Mathf.Max(3f, giayLamMoiLichSu);
                XinLichSu();
            }
            if (Time.unscaledTime >= henVeGio)
            {
                henVeGio = Time.unscaledTime + 5f;
                CapNhatGio();
            }
        }

        if (isHoldingButton && !isSpinning)
        {
            // Tiến trình lực chạy nội suy mượt mà từ 0 đến 1 tại Client để thanh Slider tự động hiển thị chuyển động quét
            currentPower += Time.deltaTime * powerSpeed * powerDirection;
            
            // The value bounces between 0 and 1. With powerSpeed 2.5, one sweep takes 0.4 s.
            if (currentPower >= 1f)
            {
                currentPower = 1f;
                powerDirection = -1f;
            }
            else if (currentPower <= 0f)
            {
                currentPower = 0f;
                powerDirection = 1f;
            }
            
            if (powerSlider != null)
            {
                powerSlider.value = currentPower;
            }
        }
    }

    private void SetupSpinButtonEvents()
    {
        if (btnSpinCoin != null)
        {
            AddEventTrigger(btnSpinCoin.gameObject, EventTriggerType.PointerDown, (data) => { StartCharging(false); });
            AddEventTrigger(btnSpinCoin.gameObject, EventTriggerType.PointerUp, (data) => { ReleaseAndSpin(false); });
        }

        if (btnSpinDiamond != null)
        {
            AddEventTrigger(btnSpinDiamond.gameObject, EventTriggerType.PointerDown, (data) => { StartCharging(true); });
            AddEventTrigger(btnSpinDiamond.gameObject, EventTriggerType.PointerUp, (data) => { ReleaseAndSpin(true); });
        }
    }

    private void AddEventTrigger(GameObject target, EventTriggerType type, System.Action<BaseEventData> action)
    {
        EventTrigger trigger = target.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = target.AddComponent<EventTrigger>();
        }

        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = type;
        entry.callback.AddListener((eventData) => { action(eventData); });
        trigger.triggers.Add(entry);
    }

    private void StartCharging(bool isDiamond)
    {
        if (isSpinning) return;

        isHoldingButton = true;
        targetIsDiamond = isDiamond;
        currentPower = 0f;
        powerDirection = 1f;

        if (powerSlider != null)
        {
            powerSlider.value = 0f;
        }

        // Hiển thị ngay nội dung phần thưởng của loại tiền tương ứng ngay khi nhấn giữ
        LoadRewardIcons(isDiamond);
    }

    private void ReleaseAndSpin(bool isDiamond)
    {
        // A release with no matching press, or one during a spin, is ignored. The buttons stay
        // disabled until AnimateSpin finishes or OnSpinFailed runs.
        if (!isHoldingButton || isSpinning) return;

        isHoldingButton = false;

        if (PlayerStats.Instance != null)
        {
            PlayerLuckyWheel wheelComp = PlayerStats.Instance.GetComponent<PlayerLuckyWheel>();
            if (wheelComp != null)
            {
                // Client gửi yêu cầu lên Server kèm lực quay hiện tại
                wheelComp.CmdSpinWheel(isDiamond, currentPower, null);
                SetButtonsInteractable(false);
            }
            else
            {
                Debug.LogError("[LuckyWheelUI] Không tìm thấy Component PlayerLuckyWheel trên Local Player!");
            }
        }
        else
        {
            Debug.LogError("[LuckyWheelUI] PlayerStats.Instance đang null! Không thể kết nối RPC.");
        }
    }

    public void StartSpinEffect(int oTrung, float power, bool isDiamond, string[] tenMon, int[] soLuong, string thongBao)
    {
        // Máy chủ gửi cả bảng 16 ô kèm ô trúng, Client chỉ việc bày biện và xoay.
        BayMon(tenMon, soLuong);
        // This marks the server's layout as the current one, so a later LoadRewardIcons for the
        // same currency returns early and does not overwrite it with a local shuffle.
        loaiDangBay = isDiamond ? 1 : 0;
        StartCoroutine(AnimateSpin(oTrung, power, isDiamond, thongBao));
    }

    // Bày ảnh + chữ số lượng theo đúng 16 ô mà máy chủ đã bốc.
    // `wheelRewardAmounts` thiếu (prefab cũ chưa nối thêm ô số) thì vẫn quay bình thường, chỉ không có số.
    private void BayMon(string[] tenMon, int[] soLuong)
    {
        for (int i = 0; i < wheelRewardIcons.Length; i++)
        {
            // A missing or unknown item name gives null, and that slot is cleared.
            ItemData item = (tenMon != null && i < tenMon.Length) ? ItemData.FindItem(tenMon[i]) : null;
            int sl = (soLuong != null && i < soLuong.Length) ? soLuong[i] : 0;
            GanO(i, item, sl);
        }
    }

    // Bày một ô: ảnh món + chữ số lượng. `item` rỗng thì xoá trắng cả hai.
    private void GanO(int i, ItemData it, int sl)
    {
        if (i < wheelRewardIcons.Length && wheelRewardIcons[i] != null)
        {
            wheelRewardIcons[i].sprite = it != null ? it.icon : null;
            wheelRewardIcons[i].enabled = it != null && it.icon != null;
        }
        if (wheelRewardAmounts != null && i < wheelRewardAmounts.Length && wheelRewardAmounts[i] != null)
        {
            // Only amounts above 1 are shown. For x1, the text is left empty.
            wheelRewardAmounts[i].text = (it != null && sl > 1) ? "x" + sl : "";
        }
    }

    private IEnumerator SpawnFireworksRoutine()
    {
        if (fireworkPrefab == null || fireworkContainer == null) yield break;
        
        // The container size is read once, so resizing during a spin does not move the spawn area.
        float rectWidth = fireworkContainer.rect.width;
        float rectHeight = fireworkContainer.rect.height;
        
        // The loop stops on its own when AnimateSpin clears isSpinning, which happens after the
        // 1.5 s wait for the result.
        while (isSpinning)
        {
            // The integer Range excludes its upper bound, so this spawns 1 or 2 fireworks.
            int numToSpawn = UnityEngine.Random.Range(1, 3);
            for (int i = 0; i < numToSpawn; i++)
            {
                GameObject fw = Instantiate(fireworkPrefab, fireworkContainer);
                RectTransform fwRect = fw.GetComponent<RectTransform>();
                if (fwRect != null)
                {
                    float randomX = UnityEngine.Random.Range(-rectWidth / 2f, rectWidth / 2f);
                    float randomY = UnityEngine.Random.Range(-rectHeight / 2f, rectHeight / 2f);
                    fwRect.anchoredPosition = new Vector2(randomX, randomY);
                }
                // Dọn sạch tàn dư sau 1.2s là mờ hết rồi, đỡ chật chỗ
                Destroy(fw, 1.2f);
            }
            yield return new WaitForSeconds(UnityEngine.Random.Range(fireworkSpawnDelayMin, fireworkSpawnDelayMax));
        }
    }

    private IEnumerator AnimateSpin(int winningIndex, float power, bool isDiamond, string thongBao)
    {
        isSpinning = true;

        // Bắt đầu sinh pháo hoa nhẹ nhàng xung quanh viền chữ nhật
        StartCoroutine(SpawnFireworksRoutine());

        // Spin time runs from 3 s at power 0 to 5 s at power 1. It follows Time.deltaTime, unlike
        // the history timers, which use unscaled time.
        float duration = 3.0f + (power * 2.0f);
        float elapsed = 0f;
        
        // Ép cứng hình dạng bánh xe và kim chỉ phẳng không bị nghiêng trước mỗi lần bắt đầu quay
        if (wheelTransform != null) wheelTransform.localRotation = Quaternion.identity;
        if (pointerTransform != null) pointerTransform.localRotation = Quaternion.identity;

        float startWheelZ = 0f;
        float startPointerZ = 0f;

        // Tính toán số vòng quay động dựa theo lực (Power):
        // Lực tối thiểu (0f) sẽ quay 4 vòng và 2 vòng, lực tối đa (1f) sẽ quay 7 vòng và 4 vòng.
        float wheelFullRotations = 4f + Mathf.Floor(power * 3f);
        float pointerFullRotations = 2f + Mathf.Floor(power * 2f);

        float anglePerSector = 360f / wheelRewardIcons.Length; // góc mỗi ô theo số ảnh trên vòng quay
        float winningSlotBaseAngle = winningIndex * anglePerSector;

        // Trừ thêm góc offsetAngle để dịch vòng quay sao cho đáp án trùng chính xác khít chữ V
        float targetWheelZ = startWheelZ - (wheelFullRotations * 360f) + winningSlotBaseAngle + offsetAngle;

        // CHO KIM CHẠY VÒNG CUNG TỪ DƯỚI LÊN (+360f) thay vì quay ngược (-360f)
        float targetPointerZ = startPointerZ + (pointerFullRotations * 360f);

        int oCu = 0; // ô vòng quay đang nằm dưới kim chỉ — đổi ô thì mới kêu, đừng kêu đều mỗi frame
        GameAudioManager.Play("ui_whoosh", 1f, 1f);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;
            // This is a cubic ease-out. On the last frame t can pass 1, but Mathf.Lerp clamps its
            // factor and the angles are snapped to their exact targets after the loop.
            float easeT = 1f - Mathf.Pow(1f - t, 3f);

            float currentWheelZ = Mathf.Lerp(startWheelZ, targetWheelZ, easeT);
            float currentPointerZ = Mathf.Lerp(startPointerZ, targetPointerZ, easeT);

            float visualPointer = currentPointerZ;
            float visualWheel = currentWheelZ;

            // Đếm số ô kim đã đi qua so với bánh xe
            int oMoi = Mathf.FloorToInt((visualPointer - visualWheel) / anglePerSector);
            if (oMoi != oCu)
            {
                oCu = oMoi;
                // pitch cao dần theo t khi vòng quay sắp dừng
                GameAudioManager.Play("roll_tick", 1f, 0.95f + 0.2f * Mathf.Clamp01(t));
            }

            if (wheelTransform != null) wheelTransform.localRotation = Quaternion.Euler(0, 0, visualWheel);
            if (pointerTransform != null) pointerTransform.localRotation = Quaternion.Euler(0, 0, visualPointer);

            yield return null;
        }

        // KHÓA CHẾ ĐỘ PHẲNG & CĂN CHỈNH KHỚP TUYỆT ĐỐI SAU KHI QUAY XONG (Z MODE)
        // Kết quả thắng thua do Server quyết định, Client chỉ căn góc cuối.
        if (wheelTransform != null)
        {
            wheelTransform.localRotation = Quaternion.Euler(0, 0, targetWheelZ);
        }
        if (pointerTransform != null)
        {
            pointerTransform.localRotation = Quaternion.Euler(0, 0, targetPointerZ);
        }

        // Ka-ching! — tiền rơi vào tay thì nghe ra tiền
        GameAudioManager.Play("reward", 1f, 1f);
        // Dòng thông báo phần thưởng do Server soạn sẵn.
        if (!string.IsNullOrEmpty(thongBao))
        {
            GameNotice.Show(thongBao, GameNotice.Kind.Good);
        }

        // Chờ xem điệu kết quả thêm 1.5s rồi mới cho đóng
        yield return new WaitForSeconds(1.5f);

        isSpinning = false;
        SetButtonsInteractable(true);

        // Lịch sử về trong lúc đang quay thì dồn lại, bay xong mới vẽ — giữa lúc bay mà đổi bảng thì khó nhìn.
        if (coLichSuCho)
        {
            coLichSuCho = false;
            VeLichSu();
        }
        henHoiLichSu = 0f;
    }

    // Loại tiền của bộ món đang bày trên vòng (-1 = chưa bày).
    private int loaiDangBay = -1;

    // Nạp ảnh món để hiện preview trên vòng quay.
    // Chỉ lấy phần thưởng có món, đảo ngẫu nhiên rồi bày lặp lại cho đủ số ô.
    public void LoadRewardIcons(bool isDiamond)
    {
        // Đổi tiền là đổi bộ, còn mở lại cùng tiền vẫn giữ bộ cũ — kẻo menu bật tắt về là thấy kim nhảy đổi món.
        int loai = isDiamond ? 1 : 0;
        // An early return keeps the board already laid out. Only a currency change, or loaiDangBay
        // being reset to -1, reshuffles it.
        if (loai == loaiDangBay) return;
        loaiDangBay = loai;

        List<WheelReward> source = isDiamond ? diamondRewards : coinRewards;
        List<WheelReward> valid = new List<WheelReward>();
        if (source != null)
        {
            foreach (WheelReward reward in source)
            {
                if (reward.item != null)
                {
                    valid.Add(reward);
                }
            }
        }

        // Fisher-Yates đảo bộ phần thưởng sẽ bày cho ván quay
        for (int i = valid.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            WheelReward temp = valid[i];
            valid[i] = valid[j];
            valid[j] = temp;
        }

        for (int i = 0; i < wheelRewardIcons.Length; i++)
        {
            if (valid.Count == 0)
            {
                GanO(i, null, 0); // bày rỗng: không hiện món, xoá hết số lượng
            }
            else
            {
                // Lặp lại các phần thưởng hợp lệ nếu số ảnh trên vòng quay nhiều hơn số phần thưởng cấu hình
                WheelReward rw = valid[i % valid.Count];
                GanO(i, rw.item, rw.amount);
            }
        }
    }

    public void OpenWheelUI()
    {
        SyncConfigFromPlayer();
        if (wheelPanel != null)
        {
            wheelPanel.SetActive(true);
            if (powerSlider != null) powerSlider.value = 0;
            currentPower = 0f;
            isHoldingButton = false;
            isSpinning = false;
            SetButtonsInteractable(true);
            // Resetting to -1 forces LoadRewardIcons to draw a new shuffle.
            loaiDangBay = -1; // menu mở lại là bốc bộ mới
            LoadRewardIcons(false);
            GhiChuNutQuay();
            coLichSuCho = false;
            VeLichSu();
            // Zero makes the next Update poll the server straight away.
            henHoiLichSu = 0f; // Update sẽ hỏi ngay cho tươi
            // VeLichSu already updates the time labels, so the next refresh is pushed 5 s out.
            henVeGio = Time.unscaledTime + 5f;
        }
    }

    // ===================== Lịch sử quay =====================

    /// <summary>
    /// Server trả lời yêu cầu xem lịch sử: đổ 10 dòng mới nhất vào bảng (hoặc thông báo "chưa ai quay").
    /// Thứ tự mảng ra từ máy chủ là mới nhất trước và giữ nguyên như vậy.
    /// </summary>
    public void NhanLichSu(string[] nguoi, string[] mon, int[] soLuong,
                           bool[] kimCuong, bool[] hiem, int[] giayTruoc)
    {
        lichSu.Clear();
        // The row count comes from nguoi alone. Shorter companion arrays fall back to an empty
        // item, amount 1, coin, not rare and 0 seconds.
        int n = nguoi != null ? nguoi.Length : 0;
        for (int i = 0; i < n; i++)
        {
            lichSu.Add(new DongLichSu
            {
                nguoi = nguoi[i],
                mon = mon != null && i < mon.Length ? mon[i] : "",
                soLuong = soLuong != null && i < soLuong.Length ? soLuong[i] : 1,
                kimCuong = kimCuong != null && i < kimCuong.Length && kimCuong[i],
                hiem = hiem != null && i < hiem.Length && hiem[i],
                giay = giayTruoc != null && i < giayTruoc.Length ? giayTruoc[i] : 0
            });
        }
        daNhanLichSu = true;
        // This is the reference point for CapNhatGio. Every row's age is counted forward from this
        // moment.
        lucNhanLichSu = Time.unscaledTime;

        // The rows are already stored. During a spin only the redraw waits, and the end of
        // AnimateSpin or OnSpinFailed draws them.
        if (isSpinning) { coLichSuCho = true; return; }   // đang bay thì đợi xong rồi mới vẽ
        VeLichSu();
    }

    // Vẽ lại toàn bộ. Số dòng thay đổi mỗi lần nhận nên dựng lại cho gọn — với tối đa 10 dòng thì rẻ,
    // không đáng viết cơ chế tái dùng đồ hoạ.
    private void VeLichSu()
    {
        RectTransform khung = KhungLichSu();
        if (khung == null) return;

        for (int i = khung.childCount - 1; i >= 0; i--)
        {
            // The disabled children still count in childCount until the end of the frame.
            // Disabling them hides the old rows at once, and the new rows are added after them.
            GameObject con = khung.GetChild(i).gameObject;   // tắt ngay vì Destroy chỉ xoá ở cuối frame
            con.SetActive(false);
            Destroy(con);
        }
        chuGio.Clear();

        // The width never drops below 360. For example, a width of 524 gives a name column of
        // round(151.96) = 152, an icon at x 210 that is 28 wide (when the row height is 32), the
        // item name at x 244 that is 192 wide, and the time at x 436.
        float rong = Mathf.Max(360f, khung.rect.width);
        float cao = Mathf.Max(caoDongLichSu, khung.rect.height);

        if (lichSu.Count == 0)
        {
            TaoChu(khung, "ChuTrong",
                daNhanLichSu ? L.T("Chưa có ai quay, hãy là người đầu tiên thử vận may!") : L.T("Đang tải lịch sử..."),
                0f, 0f, rong, cao, coChuLichSu, GiaoDienChung.CoC ? GiaoDienChung.C_PHU : mauGioLichSu,
                TextAlignmentOptions.Center, true);
            return;
        }

        string biSo = PlayerStats.Instance != null ? PlayerStats.Instance.playerName.Value : null;
        bool warm = GiaoDienChung.CoC;
        Color chuMacDinh = warm ? GiaoDienChung.C_CHU : mauChuLichSu;
        Color tenSanh = warm ? GiaoDienChung.C_TIEUDE : mauTenToi;
        Color monHiemMau = warm ? (Color)new Color32(155, 79, 181, 255) : mauMonHiem;
        Color gioMau = warm ? GiaoDienChung.C_PHU : mauGioLichSu;

        float cao2 = caoDongLichSu;
        float xBo = 54f, rongBo = Mathf.Round(rong * 0.29f);
        float xMon = xBo + rongBo + 4f, rongMon = cao2 - 4f;
        float rongGio = 82f;
        float xTen = xMon + rongMon + 6f, rongTen = rong - rongGio - 6f - xTen;

        for (int i = 0; i < lichSu.Count; i++)
        {
            DongLichSu d = lichSu[i];
            // The row's name is compared as a plain string with the local player's name. Your own
            // row takes precedence over the rare colour, and that takes precedence over the
            // alternating stripes.
            bool toiDayHa = !string.IsNullOrEmpty(biSo) && d.nguoi == biSo;

            // Nền dòng: dán tên mình bằng vàng, món hiếm bằng hồng, còn lại nền sọc mờ cho mắt giữ theo hàng
            Color mauNEn = toiDayHa ? new Color(tenSanh.r, tenSanh.g, tenSanh.b, warm ? 0.14f : 0.20f)
                         : (d.hiem ? new Color(monHiemMau.r, monHiemMau.g, monHiemMau.b, warm ? 0.12f : 0.16f)
                         : (warm ? new Color(0.55f, 0.81f, 0.70f, i % 2 == 0 ? 0.16f : 0.05f)
                                 : new Color(1f, 1f, 1f, i % 2 == 0 ? 0.07f : 0.02f)));
            // Each row starts at i * caoDongLichSu, but its height is 2 px less, which leaves a
            // gap between rows.
            RectTransform rector = TaoRect("Dong_" + i, khung, 0f, i * cao2, rong, cao2 - 2f);
            TaoAnh(rector, "Nen", 0f, 0f, rong, cao2 - 2f, LayAnhBoGoc(), mauNEn);

            RectTransform nhan = TaoAnh(rector, "Nhan", 6f, 4f, 42f, cao2 - 10f, LayAnhBoGoc(),
                d.kimCuong ? mauNhanKimCuong : mauNhanXu);
            TaoChu(nhan, "Chu", d.kimCuong ? "KC" : "XU", 0f, 0f, 42f, cao2 - 10f, coChuLichSu - 4f,
                new Color(0.16f, 0.10f, 0.04f), TextAlignmentOptions.Center, true);

            TaoChu(rector, "Ten", d.nguoi, xBo, 0f, rongBo, cao2 - 2f, coChuLichSu, toiDayHa ? tenSanh : chuMacDinh,
                TextAlignmentOptions.MidlineLeft, toiDayHa);

            // Ảnh vật phẩm tìm theo tên món; không tìm thấy thì bỏ trống ô ảnh.
            ItemData vat = string.IsNullOrEmpty(d.mon) ? null : ItemData.FindItem(d.mon);
            if (vat != null && vat.icon != null)
            {
                Image anh = TaoAnh(rector, "Icon", xMon, 1f, rongMon, rongMon, vat.icon, Color.white).GetComponent<Image>();
                anh.preserveAspect = true;
            }
            string tenMon = vat != null ? L.T(vat.itemName) : d.mon;
            if (d.soLuong > 1) tenMon += " x" + d.soLuong;
            TaoChu(rector, "Mon", tenMon, xTen, 0f, rongTen, cao2 - 2f, coChuLichSu, d.hiem ? monHiemMau : chuMacDinh,
                TextAlignmentOptions.MidlineLeft, d.hiem);

            // One time label is added per row, in row order, so chuGio[i] always matches
            // lichSu[i].
            chuGio.Add(TaoChu(rector, "Gio", "", rong - rongGio - 6f, 0f, rongGio, cao2 - 2f, coChuLichSu - 3f,
                gioMau, TextAlignmentOptions.MidlineRight));
        }
        CapNhatGio();
    }

    // Tự cộng thêm số giây đã trôi từ lúc nhận — không cần hỏi lại máy chủ mỗi phút.
    private void CapNhatGio()
    {
        // For example, a row received at 50 s old and redrawn 20 s later shows 70 s, which reads
        // "1 minute ago". Max(0) guards against a negative difference.
        int tang = Mathf.Max(0, (int)(Time.unscaledTime - lucNhanLichSu));
        for (int i = 0; i < chuGio.Count && i < lichSu.Count; i++)
        {
            if (chuGio[i] != null) chuGio[i].text = ChuGio(lichSu[i].giay + tang);
        }
    }

    /// <summary>
    /// Integer division rounds down. 3599 s reads as 59 minutes, and 86400 s switches to days.
    /// </summary>
    private static string ChuGio(int giay)
    {
        if (giay < 60) return L.T("vừa xong");
        if (giay < 3600) return L.F("{0} phút trước", giay / 60);
        if (giay < 86400) return L.F("{0} giờ trước", giay / 3600);
        return L.F("{0} ngày trước", giay / 86400);
    }

    // ------------------------------ Dựng khung & chữ cho bảng lịch sử ------------------------------
    // Hai cách lấy khung: gắn `lichSuContainer` tay trong Inspector; hoặc, lần đầu chạy, đi tìm trong cây UI
    // một chỗ đặt tên "ChoLichSu" — chuẩn để sẵn trong sơ đồ bố cục VongQuay.json. Không có cả hai thì tự dựng
    // một khung neo giữa mép phải của panel.

    private RectTransform KhungLichSu()
    {
        // The first container found, or the one built here, is stored in lichSuContainer, so the
        // search only runs once.
        if (lichSuContainer != null) return lichSuContainer;

        Transform goc = wheelPanel != null ? wheelPanel.transform : transform;
        RectTransform san = TimTheoTen(goc, "ChoLichSu") as RectTransform;
        if (san != null) return lichSuContainer = san;

        // Tự dựng theo neo giữa mép phải: pivot đặt đúng góc đó để cả khối giữ nguyên vị trí
        // khi đổi tỉ lệ màn hình.
        RectTransform khung = TaoRect("KhungLichSu_TuDung", goc, 0f, 0f, 560f, 400f);
        // Putting the pivot on the anchor at the right-middle edge keeps the block pinned there
        // when the aspect ratio changes. The -40 leaves a margin from the edge.
        khung.pivot = khung.anchorMax = khung.anchorMin = new Vector2(1f, 0.5f);
        khung.anchoredPosition = new Vector2(-40f, 0f);
        Image nen = khung.gameObject.AddComponent<Image>();
        nen.color = new Color(0.165f, 0.098f, 0.043f, 0.94f);
        nen.raycastTarget = true;

        TaoChu(khung, "TieuDe", L.T("Lịch sử quay gần đây"), 18f, 8f, 524f, 36f, 24f, new Color(1f, 0.82f, 0.29f),
            TextAlignmentOptions.Center, true);
        // The child is named ChoLichSu, the same name the search above looks for.
        return lichSuContainer = TaoRect("ChoLichSu", khung, 18f, 52f, 524f, 330f);
    }

    // Ảnh nền lấy từ object "LongLichSu" trong panel.
    // Chỉ tìm một lần; không thấy thì dùng nền trơn.
    private Sprite LayAnhBoGoc()
    {
        // A missing LongLichSu is also remembered, so the rows use a plain background without
        // searching again.
        if (daTimAnhBoGoc) return anhBoGoc;
        daTimAnhBoGoc = true;
        Transform bang = TimTheoTen(wheelPanel != null ? wheelPanel.transform : transform, "LongLichSu");
        Image hinh = bang != null ? bang.GetComponent<Image>() : null;
        return anhBoGoc = hinh != null ? hinh.sprite : null;
    }

    // Font của game — lấy font chữ đang dùng ở nút quay, không có thì lấy font chung.
    private TMP_FontAsset LayFontLichSu()
    {
        if (fontLichSu != null) return fontLichSu;
        // If no font is found, the cached value stays null and the next call searches again.
        TextMeshProUGUI chu = btnSpinCoin != null ? btnSpinCoin.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        if (chu != null && chu.font != null) return fontLichSu = chu.font;
        TheTalnetixDanh.LayFont(out TMP_FontAsset tho, out TMP_FontAsset vienSang);
        return fontLichSu = tho;
    }

    // Tìm con theo tên trong cây UI, kể cả object đang tắt.
    private static Transform TimTheoTen(Transform goc, string ten)
    {
        if (goc == null) return null;
        // The search includes inactive objects and the root itself, and returns the first match in
        // hierarchy order.
        foreach (Transform t in goc.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == ten) return t;
        }
        return null;
    }

    // Dựng RectTransform neo góc trên-trái của cha; y tính từ mép trên xuống.
    private static RectTransform TaoRect(string ten, Transform cha, float x, float y, float w, float h)
    {
        GameObject go = new GameObject(ten, typeof(RectTransform));
        go.layer = cha.gameObject.layer;
        RectTransform r = go.transform as RectTransform;
        r.SetParent(cha, false);
        r.pivot = r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
        // Y is given downward from the top edge, so it is negated for the top-left anchor.
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
        return r;
    }

    private static RectTransform TaoAnh(Transform cha, string ten, float x, float y, float w, float h, Sprite anh, Color mau)
    {
        RectTransform r = TaoRect(ten, cha, x, y, w, h);
        Image img = r.gameObject.AddComponent<Image>();
        img.sprite = anh;
        // Sprite có viền thì vẽ kiểu 9-slice để rìa không bị méo khi kéo giãn
        if (anh != null && anh.border != Vector4.zero) { img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2f; }
        img.color = mau;
        img.raycastTarget = false;   // ảnh trang trí không chặn nhấn chuột
        return r;
    }

    private TextMeshProUGUI TaoChu(Transform cha, string ten, string chu, float x, float y, float w, float h,
                                   float co, Color mau, TextAlignmentOptions canh, bool dam = false)
    {
        TextMeshProUGUI t = TaoRect(ten, cha, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        TMP_FontAsset font = LayFontLichSu();
        if (font != null) t.font = font;
        t.text = chu;
        t.fontSize = co;
        t.color = mau;
        t.alignment = canh;
        t.fontStyle = dam ? FontStyles.Bold : FontStyles.Normal;
        // Một dòng, chữ dài quá thì cắt bằng dấu ba chấm
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        // Names come from other players, so tags in them are shown as plain text.
        t.richText = false;          // không đọc thẻ định dạng trong tên người chơi/món
        t.raycastTarget = false;
        return t;
    }

    private void GhiChuNutQuay()
    {
        GhiChuNut(btnSpinCoin, L.T("Quay Xu"), L.F("{0:N0} xu", coinCost));
        GhiChuNut(btnSpinDiamond, L.T("Quay Kim Cương"), L.F("{0:N0} KC", diamondCost));
    }

    // Ghi tên và đơn giá quay lên chữ của nút.
    private static void GhiChuNut(Button nut, string ten, string gia)
    {
        if (nut == null) return;
        TextMeshProUGUI chu = nut.GetComponentInChildren<TextMeshProUGUI>(true);
        if (chu == null) return;
        // Rich text is needed here for the size tag that shrinks the price line to 72%.
        chu.richText = true;
        chu.text = ten + "\n<size=72%>" + gia + "</size>";
    }

    // Xin lịch sử từ máy chủ — Update chỉ gọi khi đang bật bảng.
    private void XinLichSu()
    {
        if (PlayerStats.Instance == null) return;
        PlayerLuckyWheel wheelComp = PlayerStats.Instance.GetComponent<PlayerLuckyWheel>();
        // Requests are not sent until the player object is client-initialized.
        if (wheelComp == null || !wheelComp.IsClientInitialized) return;
        wheelComp.CmdXinLichSu(null);
    }

    public void CloseWheelUI()
    {
        // Không cho đóng khi đang bay — lỡ như đóng luôn panel thì người chơi còn tưởng quay bị mất tiền gì đó.
        if (isSpinning) return;
        if (wheelPanel != null)
        {
            wheelPanel.SetActive(false);
        }
    }

    public void OnSpinFailed()
    {
        isSpinning = false;
        isHoldingButton = false;
        if (powerSlider != null) powerSlider.value = 0;
        SetButtonsInteractable(true);
        // History rows that arrived during a spin attempt that failed are drawn now.
        if (coLichSuCho) { coLichSuCho = false; VeLichSu(); }   // lịch sử về trong lúc quay lỡ — vẽ nốt
    }

    private void SetButtonsInteractable(bool state)
    {
        if (btnSpinCoin != null) btnSpinCoin.interactable = state;
        if (btnSpinDiamond != null) btnSpinDiamond.interactable = state;
        // Disabling the close button too prevents the panel from being closed mid-spin.
        if (btnCloseWheel != null) btnCloseWheel.interactable = state;
    }

    private void SyncConfigFromPlayer()
    {
        if (PlayerStats.Instance != null)
        {
            PlayerLuckyWheel wheelComp = PlayerStats.Instance.GetComponent<PlayerLuckyWheel>();
            if (wheelComp != null)
            {
                coinCost = wheelComp.coinCost;
                diamondCost = wheelComp.diamondCost;
                // Chép cả bảng món để bánh xe bày đúng kho quà đang cấu hình trên nhân vật.
                coinRewards = wheelComp.coinRewards;
                diamondRewards = wheelComp.diamondRewards;
            }
        }
    }
}
