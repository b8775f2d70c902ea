using UnityEngine;

/// <summary>
/// FootballConfig.cs — Hằng số dùng chung cho module bóng đá.
/// </summary>
public static class FootballConfig
{
    // ---------- Lịch giải đấu (ngày 10, 20, 30) ----------
    public const int HOUR_DRAW = 12;          // Giờ bốc thăm/công bố lịch
    public const int GIO_MO_MUON = 2;
    public const int GIO_CUOI_MO_MUON = 20;
    public static readonly int[] TOURNAMENT_DAYS = { 10, 20, 30 };

    /// <summary>
    /// Only exact day numbers in TOURNAMENT_DAYS count.
    /// </summary>
    public static bool IsTournamentDay(int day)
    {
        for (int i = 0; i < TOURNAMENT_DAYS.Length; i++)
            if (TOURNAMENT_DAYS[i] == day) return true;
        return false;
    }

    public static bool IsTournamentDayNow()
    {
        TimeManager tm = TimeManager.Instance;
        // Without a TimeManager, no day is a tournament day.
        if (tm == null) return false;
        return IsTournamentDay(tm.currentDay.Value);
    }

    // ---------- Quy mô ----------
    public const int SQUAD_MAX = 5;           // Tối đa 5 cầu thủ/đội chơi chính
    public const int SQUAD_MIN = 1;           // Tối thiểu 1 cầu thủ
    /// <summary>
    /// A power of two gives a full knockout bracket: 16 → 8 → 4 → 2 over four rounds.
    /// </summary>
    public const int MAX_TEAMS = 16;          // Làm tròn 2^4
    public const int MIN_TEAMS = 2;
    /// <summary>
    /// Gives "1–5 cầu thủ" with the current limits.
    /// </summary>
    public static string SquadRangeText() => $"{SQUAD_MIN}–{SQUAD_MAX} cầu thủ";

    // ---------- Sân ----------
    public const string STADIUM_SCENE_NAME = "SanBong"; // Scene sân bóng
    public const int PITCH_COUNT = 2;         // Số sân

    // ---------- Luật trận ----------
    public const float MATCH_SECONDS = 300f;       // 5 phút
    public const float EXTRA_TIME_SECONDS = 180f;  // 3 phút hiệp phụ bàn vàng (nếu hoà cuối trận)
    public const float BREAK_SECONDS = 60f;        // Hết hiệp phụ mà vẫn hoà → nghỉ 1 phút
    public const float KICKOFF_WAIT_SECONDS = 90f; // Chờ 1:30 cho cả 2 đội vào sân trước khi bắt đầu

    // ---------- Bóng (vật lý đẩy) ----------
    public const float BALL_TICK = 0.04f;          // 25 Hz mô phỏng bóng
    /// <summary>
    /// Per step this is 1.6 × 0.04 = 0.064 units/s of speed lost.
    /// </summary>
    public const float BALL_FRICTION = 1.6f;       // Giảm tốc độ/giây
    public const float BALL_MAX_SPEED = 14f;
    public const float BALL_STOP_SPEED = 0.15f;    // Dưới ngưỡng → dừng hẳn
    public const float TOUCH_RADIUS = 0.65f;       // Bán kính chạm bóng của cầu thủ
    public const float DRIBBLE_SPEED = 3.2f;       // Đẩy bóng nhẹ khi cầu thủ chạm vào bóng
    public const float DRIBBLE_COOLDOWN = 0.25f;   // Không đẩy liên tục bởi cùng 1 người
    // Sút
    public const float SHOOT_RADIUS = 1.0f;
    /// <summary>
    /// Shot speed is Lerp(SHOOT_MIN_SPEED, SHOOT_MAX_SPEED, luc), so these two bound every shot.
    /// </summary>
    public const float SHOOT_MIN_SPEED = 5f;
    public const float SHOOT_MAX_SPEED = 14f;
    public const float SHOOT_COOLDOWN = 0.6f;
    public const float SHOOT_HEALTH_COST = 2f;     // Máu trừ mỗi cú sút
    /// <summary>
    /// The HUD adds deltaTime / CHARGE_TIME each frame. Holding 0.6 s gives 0.5, and the full 1.2 s
    /// gives maximum power.
    /// </summary>
    public const float CHARGE_TIME = 1.2f;        // Giữ nút sút bao lâu thì ra sức mạnh tối đa

    // ---------- Bàn thắng ----------
    public const float GOAL_PAUSE_SECONDS = 3f;
    // Giải thưởng sau chung kết
    public const int CHAMPION_GOLD = 1500000;
    public const int CHAMPION_DIAMOND = 500;
    public const int TOP_SCORER_GOLD = 500000;
    public const int TOP_SCORER_DIAMOND = 50;

    // ---------- Trạng thái (số nguyên lưu DB) ----------
    public const int TOUR_REGISTERING = 0;
    /// <summary>
    /// These values are stored as integers, so renumbering them changes the meaning of saved rows.
    /// </summary>
    public const int TOUR_RUNNING = 1;
    public const int TOUR_FINISHED = 2;
    public const int TOUR_CANCELLED = 3;

    public const int MATCH_PENDING = 0;
    public const int MATCH_PLAYING = 1;
    public const int MATCH_DONE = 2;

    public const int PITCH_IDLE = 0;       // Không có trận
    public const int PITCH_WAITING = 1;    // Chờ cả 2 đội vào sân (90s)
    public const int PITCH_PLAYING = 2;    // Đang thi đấu
    public const int PITCH_EXTRA = 3;      // Hiệp phụ bàn vàng
    public const int PITCH_GOAL = 4;       // Vừa vào bàn, đang nghỉ 3s
    public const int PITCH_ENDED = 5;      // Hết trận

    /// <summary>
    /// Both team ids start here; a match only gets a real team once one is assigned.
    /// </summary>
    public const int NO_TEAM = -1;         // Bye / chưa đủ đội — không tạo trận thật

    /// <summary>
    /// PITCH_IDLE and any unknown value both show as an empty pitch.
    /// </summary>
    public static string PitchStateName(int s)
    {
        switch (s)
        {
            case PITCH_WAITING: return "Chờ cầu thủ vào sân";
            case PITCH_PLAYING: return "Đang thi đấu";
            case PITCH_EXTRA: return "HIỆP PHỤ — bàn thắng vàng";
            case PITCH_GOAL: return "VÀOOO!";
            case PITCH_ENDED: return "Hết trận";
            default: return "Sân trống";
        }
    }

    public static string TourStateName(int state)
    {
        switch (state)
        {
            case TOUR_REGISTERING: return "Đang mở đăng ký";
            case TOUR_RUNNING: return "Đang thi đấu";
            case TOUR_FINISHED: return "Đã kết thúc";
            case TOUR_CANCELLED: return "Đã huỷ (không đủ đội)";
            default: return "?";
        }
    }

    /// <summary>
    /// Counts teams still in the round. Example: 16 → "Vòng 1", 8 → "Tứ kết", 3 or 4 → "Bán kết", 2
    /// or fewer → "Chung kết".
    /// </summary>
    public static string RoundName(int teamsInRound)
    {
        if (teamsInRound <= 2) return "Chung kết";
        if (teamsInRound <= 4) return "Bán kết";
        if (teamsInRound <= 8) return "Tứ kết";
        return "Vòng 1";
    }
}

/// <summary>
/// Các class DATA THUẦN (không MonoBehaviour) của giải bóng đá.
/// </summary>
public class FbTournament
{
    public int tourId;
    public int day, month, year;       // Ngày tổ chức
    public int state;                  // FootballConfig.TOUR_*
    public int championFamId;          // 0 nếu chưa kết thúc
    public long createdTime;
    public string topScorerUser = "";  // Có thể rỗng
}

public class FbTeam
{
    public int teamId;
    public int tourId;
    public int famId;
    public int seed;
    public bool eliminated;
    public string famName = "";
    public string famIcon = "";
    /// <summary>
    /// Starts empty rather than null, so readers can loop without a null check.
    /// </summary>
    public string[] players = new string[0];
}

public class FbMatch
{
    public int matchId;
    public int tourId;
    public int round;
    public int slot;                   // Vị trí trong vòng
    public int pitch;
    public int team1Id = FootballConfig.NO_TEAM;
    public int team2Id = FootballConfig.NO_TEAM;
    public int score1;
    public int score2;
    public int winnerTeamId = FootballConfig.NO_TEAM;
    public int state;
    /// <summary>
    /// A bye means exactly one side is NO_TEAM. A match with both sides empty is not a bye.
    /// </summary>
    public bool IsBye => (team1Id == FootballConfig.NO_TEAM) != (team2Id == FootballConfig.NO_TEAM);
}

public class FbScorer
{
    public int tourId;
    public int famId;
    public string username = "";
    public string charName = "";
    public int goals;
}

/// <summary>
/// Info cho tab Bóng đá.
/// </summary>
[System.Serializable]
public class FbInfoData
{
    public bool coGiai;
    public int state;
    public int soDoiDaDangKy;
    public int soDoiToiDa;
    public bool dangMoDangKy;
    public bool famDaDangKy;
    public bool toiLaChuFam;
    public bool laAdmin;
    public string trangThai = "";
    public string[] doiHinh = new string[0];
    public string ghiChu = "";
}

[System.Serializable]
public class FbMatchRow
{
    public int round;
    public string tenVong = "";
    public string doi1 = "";
    public string doi2 = "";
    public int ti1;
    public int ti2;
    public int state;
    public bool laFamToi;
}

[System.Serializable]
public class FbMatchList
{
    public FbMatchRow[] rows;
}

[System.Serializable]
public class FbSquadRow
{
    public bool chon;
    public bool online;
    public string user = "";
    public string name = "";
}

[System.Serializable]
public class FbSquadList
{
    public FbSquadRow[] rows;
    public int canChon;
    public int canChonToiThieu;
}
