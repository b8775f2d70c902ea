using UnityEngine;

/// <summary>
/// Lịch đợt thời tiết theo giờ game: mỗi ngày game có <c>boutsPerDay</c> đợt, mỗi đợt <c>hoursPerBout</c> giờ,
/// giờ bắt đầu bốc ngẫu nhiên theo (ngày, mã lịch) nên mọi máy cùng ngày thấy cùng lịch.
/// </summary>
public static class ZoneWeatherSchedule
{
    public static bool IsActiveNow(int boutsPerDay, int hoursPerBout, int seed)
    {
        TimeManager tm = TimeManager.Instance;
        if (tm == null || boutsPerDay <= 0 || hoursPerBout <= 0) return false;
        int ngay = ((tm.currentYear.Value * TimeManager.THANG_MOI_NAM) + tm.currentMonth.Value) * TimeManager.NGAY_MOI_THANG + tm.currentDay.Value;
        int gio = tm.currentHour.Value;
        var rng = new System.Random(unchecked(seed * 7919 + ngay));
        for (int i = 0; i < boutsPerDay; i++)
        {
            int batDau = rng.Next(0, TimeManager.GIO_MOI_NGAY);
            int lech = (gio - batDau + TimeManager.GIO_MOI_NGAY) % TimeManager.GIO_MOI_NGAY;
            if (lech < hoursPerBout) return true;
        }
        return false;
    }
}
