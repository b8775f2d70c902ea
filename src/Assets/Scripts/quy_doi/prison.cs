using UnityEngine;
using FishNet;
using System.Collections.Generic;

public class PrisonManager : MonoBehaviour
{
    public static PrisonManager Instance;

    [Header("Cau hinh Nha Tu")]
    [Tooltip("So gio GAME phai ngoi tu (1 gio game = X giay thuc trong TimeManager)")]
    public int prisonHours = 24;

    [Tooltip("Ten scene nha tu. Phai khop voi CrimeSystem.prisonSceneName va PlayerTeleport.PRISON_SCENE.\n" +
             "Doc tu o nay chu KHONG doc gameObject.scene.name, vi script tu chuyen sang " +
             "DontDestroyOnLoad nen ten scene cua no se thanh 'DontDestroyOnLoad'.")]
    public string prisonSceneName = "NhaTu";

    [Tooltip("Ten Scene se duoc tha ve")]
    public string releaseSceneName = "SampleScene";

    [Tooltip("Vi tri spawn khi duoc tha")]
    public Vector3 releasePosition = Vector3.zero;

    [Tooltip("Vi tri nhot lai khi ap giai mot tu nhan dang o ngoai ve nha tu")]
    public Vector3 prisonSpawnPosition = Vector3.zero;

    [Header("UI Nha Tu (tuy chon)")]

    // Theo doi so gio game con lai cua tung tu nhan (accountUsername -> gio con lai)
    private Dictionary<string, int> inmateHoursLeft = new Dictionary<string, int>();

    // Co cho biet danh sach tu nhan da duoc nap tu database len hay chua.
    private bool inmatesLoaded = false;

    // Luu so gio con lai cua mot tu nhan xuong MySQL ngay lap tuc.
    // Dung sau moi lan tru gio de server sap roi van khong mat du lieu.
    private void PersistInmate(string username, int hoursLeft)
    {
        if (DatabaseManager.Instance == null) return;
        DatabaseManager.Instance.SaveInmate(username, hoursLeft);
    }

    // ----------------------------------------------------------------
    private void Awake()
    {
        // A duplicate is destroyed before it loads anything. The check in OnDestroy keeps it from
        // clearing the live Instance.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // DontDestroyOnLoad only works on root objects, so the object is detached first.
        if (transform.parent != null) transform.SetParent(null);
        DontDestroyOnLoad(gameObject);

        LoadInmatesFromDB();
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // Nap toan bo tu nhan dang thi hanh tu database vao inmateHoursLeft.
    // Day la buoc bat buoc sau restart server.
    //
    // Goi lan dau trong Awake. LoadInmatesFromDB() con duoc goi lai trong
    // HandleHourChanged de dam bao du neu PrisonManager khoi tao truoc khi server san sang.
    private void LoadInmatesFromDB()
    {
        if (inmatesLoaded) return;
        // The load waits until the server has started. Until then inmatesLoaded stays false, and
        // the next hour change tries again.
        if (!InstanceFinder.IsServerStarted) return;
        if (DatabaseManager.Instance == null) return;

        // This replaces the whole map, so entries registered before the first successful load are
        // dropped.
        inmateHoursLeft = DatabaseManager.Instance.LoadAllInmates();
        inmatesLoaded = true;

        if (inmateHoursLeft.Count > 0)
        {
            Debug.Log($"[PrisonManager] Nap lai {inmateHoursLeft.Count} ban an dang thi hanh tu DB.");
        }
    }


    // ----------------------------------------------------------------
    // GOI KHI TU NHAN VAO TU
    // ----------------------------------------------------------------
    public void RegisterInmate(PlayerStats stats)
    {
        if (stats == null) return;
        string username = stats.accountUsername;
        if (string.IsNullOrEmpty(username)) return;

        // Chi dang ky lan dau
        if (!inmateHoursLeft.ContainsKey(username))
        {
            // DaKham.GioTu tra ve gio tu (dang game) cho tu nhan nay
            inmateHoursLeft[username] = DaKham.GioTu(stats, prisonHours);
            Debug.Log($"[PrisonManager] {stats.playerName.Value} vao tu. Con lai: {prisonHours} gio game.");
        }

        // Khoa teleport cho tu nhan
        var teleport = stats.GetComponent<PlayerTeleport>();
        if (teleport != null)
        {
            TargetLockTeleport(stats, true);
        }
    }

    // ----------------------------------------------------------------
    // TU DONG TRU GIO MOI GIO GAME
    // ----------------------------------------------------------------
    private void OnEnable()
    {
        TimeManager.OnHourChanged += HandleHourChanged;
    }

    private void OnDisable()
    {
        // The event is static, so without this unsubscribe it would keep calling into a destroyed
        // object.
        TimeManager.OnHourChanged -= HandleHourChanged;
    }

    private void HandleHourChanged(int hour)
    {
        if (!InstanceFinder.IsServerStarted) return;

        // This retries the load in case Awake ran before the server started. After one success it
        // does nothing.
        LoadInmatesFromDB();

        string prisonScene = prisonSceneName;

        // Duyet tung tu nhan trong server (chi chay tren server)
        var players = FindObjectsByType<PlayerStats>(FindObjectsSortMode.None);
        foreach (var p in players)
        {
            // Players whose flag is off are skipped, so any entry they still have is neither cut
            // nor removed.
            if (p == null || !p.isImprisoned.Value) continue;

            string username = p.accountUsername;
            if (string.IsNullOrEmpty(username)) continue;

            // Tu nhan dang o ngoai nha tu -> ap giai ve lai
            if (p.gameObject.scene.name != prisonScene)
            {
                PlayerTeleport teleport = p.GetComponent<PlayerTeleport>();
                if (teleport != null)
                {
                    // The escort back does not skip the hour. The decrement below still runs in
                    // this tick.
                    teleport.ServerTeleportTo(prisonScene, PlayerTeleport.ScatterAround(prisonSpawnPosition, 0.7f));
                    Debug.Log($"[PrisonManager] {p.playerName.Value} dang o ngoai nha tu, ap giai ve lai.");
                }
            }

            // An imprisoned player missing from the map gets a fresh sentence here, and it is cut
            // by one hour in this same tick.
            if (!inmateHoursLeft.ContainsKey(username))
            {
                inmateHoursLeft[username] = DaKham.GioTu(p, prisonHours);
            }

            // Each hour change takes one hour from every imprisoned player found. For example, a
            // stored 3 goes to 2, then 1, then 0 on the third change, which releases the player.
            inmateHoursLeft[username]--;
            Debug.Log($"[PrisonManager] {p.playerName.Value} con {inmateHoursLeft[username]} gio game trong tu.");

            if (inmateHoursLeft[username] <= 0)
            {
                // The entry leaves the map and the database before ReleasePrisoner runs, so the
                // next hour change cannot count it again.
                inmateHoursLeft.Remove(username);
                if (DatabaseManager.Instance != null) DatabaseManager.Instance.RemoveInmate(username);
                ReleasePrisoner(p);
            }
            else
            {
                // Only players still serving are saved. Released players are removed instead, so
                // nothing is saved for them.
                PersistInmate(username, inmateHoursLeft[username]);
            }
        }
    }

    // Tha tu nhan va dua ve scene duoc tha.
    private void ReleasePrisoner(PlayerStats stats)
    {
        if (stats == null) return;

        string username = stats.accountUsername;
        if (!string.IsNullOrEmpty(username))
        {
            inmateHoursLeft.Remove(username);
            if (DatabaseManager.Instance != null) DatabaseManager.Instance.RemoveInmate(username);
        }

        CrimeSystem crime = stats.GetComponent<CrimeSystem>();
        if (crime != null)
        {
            // CrimeSystem handles the whole release here. The else branch resets the player by
            // hand.
            crime.ServerReleasePrisoner();
        }
        else
        {
            // Khong co CrimeSystem -> thao tac don gian.
            stats.crimePoints.Value = 0;
            stats.isImprisoned.Value = false;
            // This save runs after both flags are cleared, so the database holds the released
            // state.
            stats.SaveToDatabase();
            PlayerTeleport teleport2 = stats.GetComponent<PlayerTeleport>();
            if (teleport2 != null)
            {
                teleport2.ServerTeleportTo(releaseSceneName, PlayerTeleport.ScatterAround(releasePosition, 0.7f));
            }
        }

        Debug.Log($"[PrisonManager] {stats.playerName.Value} duoc tha tu, ve {releaseSceneName}!");
    }

    // Tra ve so gio game con lai cua tu nhan
    public int GetRemainingHours(string username)
    {
        // An unknown username returns 0, the same as a finished sentence.
        if (inmateHoursLeft.ContainsKey(username))
        {
            return inmateHoursLeft[username];
        }
        return 0;
    }

    private void TargetLockTeleport(PlayerStats stats, bool locked)
    {
        Debug.Log($"[PrisonManager] Khoa teleport cho {stats.playerName.Value}: {locked}");
    }
}
