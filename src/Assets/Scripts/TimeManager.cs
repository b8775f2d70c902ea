using System;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Đồng hồ + lịch của thế giới game (KHÔNG phải TimeManager của FishNet).
///
/// Máy chủ cộng giờ theo từng khung hình: mỗi <see cref="giayThatMoiPhutGame"/> giây thật là một phút game
/// (mặc định 15 giây → 1 giờ game = 15 phút thật, 1 ngày game = 6 giờ thật).
/// Lịch: 60 phút/giờ, 24 giờ/ngày, 30 ngày/tháng, 12 tháng/năm; mùa theo quý (Xuân 1-3, Hạ 4-6, Thu 7-9, Đông 10-12).
/// Giờ/ngày/tháng/năm là SyncVar nên máy khách đọc được; WorldSaveManager nạp lại giờ đã lưu khi server mở.
/// Sự kiện tĩnh (chỉ phát trên máy chủ): OnTimeChanged(giờ, phút) mỗi phút, OnHourChanged(giờ), OnDayChanged(ngày).
/// </summary>
public class TimeManager : NetworkBehaviour
{
    public const int PHUT_MOI_GIO = 60;
    public const int GIO_MOI_NGAY = 24;
    public const int NGAY_MOI_THANG = 30;
    public const int THANG_MOI_NAM = 12;

    public static TimeManager Instance { get; private set; }

    /// <summary>Mỗi phút game: (giờ, phút).</summary>
    public static event Action<int, int> OnTimeChanged;
    /// <summary>Sang giờ mới: giờ mới (0-23).</summary>
    public static event Action<int> OnHourChanged;
    /// <summary>Sang ngày mới: ngày mới trong tháng (1-30).</summary>
    public static event Action<int> OnDayChanged;

    [Header("Nhịp đồng hồ")]
    [Tooltip("Bao nhiêu giây thật là 1 phút game. 15 = 1 giờ game 15 phút thật, 1 ngày game 6 giờ thật.")]
    [SerializeField] private float giayThatMoiPhutGame = 15f;

    public readonly SyncVar<int> currentMinute = new SyncVar<int>(0);
    public readonly SyncVar<int> currentHour = new SyncVar<int>(6);
    public readonly SyncVar<int> currentDay = new SyncVar<int>(1);
    public readonly SyncVar<int> currentMonth = new SyncVar<int>(1);
    public readonly SyncVar<int> currentYear = new SyncVar<int>(1);

    private float giayDon;      // giây thật đã dồn, chưa đủ 1 phút game

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void Update()
    {
        if (!IsServerInitialized) return;
        float buoc = Mathf.Max(0.01f, giayThatMoiPhutGame);
        giayDon += Time.deltaTime;
        while (giayDon >= buoc)
        {
            giayDon -= buoc;
            TangMotPhut();
        }
    }

    /// <summary>Mùa hiện tại: "Xuân", "Hạ", "Thu" hoặc "Đông".</summary>
    public string GetCurrentSeason()
    {
        int m = ((Mathf.Max(1, currentMonth.Value) - 1) % THANG_MOI_NAM) + 1;
        if (m <= 3) return "Xuân";
        if (m <= 6) return "Hạ";
        if (m <= 9) return "Thu";
        return "Đông";
    }

    /// <summary>
    /// Admin đặt ngày giờ. Ngày/tháng/năm ≤ 0 = giữ nguyên; giờ/phút &lt; 0 = giữ nguyên.
    /// Đổi giờ / ngày thì phát sự kiện như lúc đồng hồ tự sang.
    /// </summary>
    public void AdminSetTime(int day, int month, int year, int hour, int minute)
    {
        int gioCu = currentHour.Value;
        int ngayCu = currentDay.Value, thangCu = currentMonth.Value, namCu = currentYear.Value;

        if (year > 0) currentYear.Value = year;
        if (month > 0) currentMonth.Value = Mathf.Clamp(month, 1, THANG_MOI_NAM);
        if (day > 0) currentDay.Value = Mathf.Clamp(day, 1, NGAY_MOI_THANG);
        if (hour >= 0) currentHour.Value = Mathf.Clamp(hour, 0, GIO_MOI_NGAY - 1);
        if (minute >= 0) currentMinute.Value = Mathf.Clamp(minute, 0, PHUT_MOI_GIO - 1);
        giayDon = 0f;

        Debug.Log($"[TimeManager] Admin đặt giờ: {currentHour.Value:00}:{currentMinute.Value:00} ngày {currentDay.Value}/{currentMonth.Value}/{currentYear.Value} ({GetCurrentSeason()}).");

        bool doiNgay = currentDay.Value != ngayCu || currentMonth.Value != thangCu || currentYear.Value != namCu;
        PhatSuKien(currentHour.Value != gioCu || doiNgay, doiNgay);
    }

    /// <summary>Admin cho sang ngày kế tiếp theo lịch (0 giờ 0 phút).</summary>
    public void AdminAdvanceToNextDay()
    {
        currentMinute.Value = 0;
        currentHour.Value = 0;
        giayDon = 0f;
        SangNgayMoi();
        Debug.Log($"[TimeManager] Admin chuyển sang ngày {currentDay.Value}/{currentMonth.Value}/{currentYear.Value} ({GetCurrentSeason()}).");
        PhatSuKien(true, true);
    }

    private void TangMotPhut()
    {
        bool sangGio = false, sangNgay = false;
        int phut = currentMinute.Value + 1;
        if (phut >= PHUT_MOI_GIO)
        {
            phut = 0;
            sangGio = true;
            int gio = currentHour.Value + 1;
            if (gio >= GIO_MOI_NGAY)
            {
                gio = 0;
                sangNgay = true;
                SangNgayMoi();
            }
            currentHour.Value = gio;
        }
        currentMinute.Value = phut;
        PhatSuKien(sangGio, sangNgay);
    }

    private void SangNgayMoi()
    {
        int ngay = currentDay.Value + 1;
        if (ngay > NGAY_MOI_THANG)
        {
            ngay = 1;
            int thang = currentMonth.Value + 1;
            if (thang > THANG_MOI_NAM)
            {
                thang = 1;
                currentYear.Value = currentYear.Value + 1;
            }
            currentMonth.Value = thang;
        }
        currentDay.Value = ngay;
    }

    private void PhatSuKien(bool sangGio, bool sangNgay)
    {
        OnTimeChanged?.Invoke(currentHour.Value, currentMinute.Value);
        if (sangGio) OnHourChanged?.Invoke(currentHour.Value);
        if (sangNgay) OnDayChanged?.Invoke(currentDay.Value);
    }
}
