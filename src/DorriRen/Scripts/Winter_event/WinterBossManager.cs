/*
 * Runs a server-only daily schedule for a winter boss, plus a timed boss that an admin can call at
 * any moment. Update first handles an admin-called boss, which bypasses the schedule until its
 * real-time deadline passes or the boss is gone. On days 1–24 of "Đông", Update picks a random
 * hour each day, spawns one boss within a five-hour window, and removes it afterwards. SpawnBoss
 * places the boss at a random WinterBossSpawnArea, spawns it on the network and announces it in
 * world chat. DespawnBoss is the single removal path, and every exit from the schedule uses it.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using System.Collections.Generic;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Scene = UnityEngine.SceneManagement.Scene;

public class WinterBossManager : NetworkBehaviour
{
    /// <summary>
    /// Singleton reference kept by Awake; any later copy destroys its own GameObject.
    /// </summary>
    public static WinterBossManager Instance;

    public GameObject bossPrefab;

    [Header("Thông báo")]
    [Tooltip("Tên boss hiện trong thông báo kênh thế giới.")]
    public string tenBoss = "Nguyệt Cốt Ma Long";

    [Header("Thời gian hoạt động ngẫu nhiên")]
    public float minSpawnHour = 8;
    public float maxSpawnHour = 20;

    [Header("Gọi tay bằng lệnh Admin")]
    [Tooltip("Boss do Admin gọi sẽ tự biến mất sau bấy nhiêu PHÚT THỰC.\n" +
             "BẮT BUỘC phải có hạn: Boss Mùa Đông KHÔNG có máu nên không chết được, " +
             "mà lúc Admin gọi thì lịch tự động đang bị chặn — không hẹn giờ thì nó đứng mãi.")]
    public float adminForceMinutes = 10f;

    /// <summary>
    /// Holds -1 while no hour has been chosen for the day. The checks below use &lt; 0 for "not
    /// chosen" and &gt; 0 for "chosen".
    /// </summary>
    private float currentDaySpawnHour = -1;
    private GameObject currentBoss;
    /// <summary>
    /// Only scheduled spawns set this flag. It stops a second spawn inside the same window, even
    /// after the boss is removed.
    /// </summary>
    private bool hasSpawnedToday;
    /// <summary>
    /// Starts at 0, so the first spawn attempt in a window happens at once. After that, attempts
    /// repeat every 2 seconds while SpawnBoss fails.
    /// </summary>
    private float checkTimer;
    
    private bool adminForced;
    /// <summary>
    /// Compared with Time.time, so it counts real seconds regardless of the in-game clock.
    /// </summary>
    private float adminForceEndTime;

    public float GetCurrentDaySpawnHour()
    {
        return currentDaySpawnHour;
    }

    public override void Awake()
    {
        base.Awake();
        if (Instance == null) Instance = this;
        else Destroy(gameObject);
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
    }

    void Update()
    {
        if (!IsServer) return;

        // --- BOSS ADMIN GỌI: CHẠY THEO GIỜ ĐỀ, KHÔNG THEO LỊCH ---
        if (adminForced)
        {
            // Unity's null check is also true for a destroyed boss, so an admin boss that vanishes
            // ends forced mode.
            if (currentBoss == null)
            {
                adminForced = false; // Tự chết đã huỷ quái → coi như xong, đừng đứng chờ mãi
            }
            else if (Time.time >= adminForceEndTime)
            {
                DespawnBoss();
                adminForced = false;
            }
            else
            {
                // Returning here skips the schedule entirely, so it can neither despawn the admin
                // boss nor spawn a second one.
                return;
            }
        }

        if (global::TimeManager.Instance == null) return;

        string currentSeason = global::TimeManager.Instance.GetCurrentSeason();
        int currentDay = global::TimeManager.Instance.currentDay.Value;
        float currentHour = global::TimeManager.Instance.currentHour.Value;

        // CHECK MÙA ĐÔNG VÀ NGÀY ĐÚNG QUY ĐỊNH
        if (currentSeason == "Đông" && currentDay >= 1 && currentDay <= 24)
        {
            // BẮT ĐẦU NGÀY MỚI: Reset giờ spawn và cờ
            if (currentHour < 2f)
            {
                // Runs every frame before hour 2. After the first pass both flags are back to
                // their initial state, so the reset happens once per night.
                if (currentBoss != null) DespawnBoss();

                if (hasSpawnedToday || currentDaySpawnHour > 0)
                {
                    hasSpawnedToday = false; 
                    currentDaySpawnHour = -1f; 
                }
            }

            // RANDOM GIỜ SPAWN (Chỉ chạy 1 lần sau 2h sáng)
            if (currentDaySpawnHour < 0 && currentHour > 2f)
            {
                // With the defaults 8 and 20, a roll of 13.4 gives a window from 13.4 to 18.4. At
                // exactly hour 2.0 neither this step nor the reset runs.
                currentDaySpawnHour = Random.Range(minSpawnHour, maxSpawnHour);
            }

            // KIỂM TRA SPAWN & DESPAWN
            if (currentDaySpawnHour > 0)
            {
                float startTime = currentDaySpawnHour;
                float endTime = currentDaySpawnHour + 5f; // Spawn trong 5 tiếng

                // Đang trong khung giờ spawn VÀ hôm nay chưa spawn
                if (currentHour >= startTime && currentHour < endTime && !hasSpawnedToday)
                {
                    checkTimer -= Time.deltaTime;
                    if (checkTimer <= 0f)
                    {
                        checkTimer = 2f; 
                        SpawnBoss();
                    }
                }
                // Hết giờ spawn -> Xoá boss
                else if (currentHour >= endTime && currentBoss != null)
                {
                    // The boss is removed once the hour passes the window's end, but
                    // hasSpawnedToday keeps it from returning that day.
                    DespawnBoss();
                }
            }
        }
        else if (currentBoss != null)
        {
            // Covers every other season and days 25–30 of winter.
            DespawnBoss(); // Hết mùa → Xoá boss
        }
    }

    /// <summary>
    /// Returns false when there is no prefab or no usable spawn area. Passing false for markToday
    /// leaves the daily schedule untouched.
    /// </summary>
    bool SpawnBoss(bool markToday = true)
    {
        if (bossPrefab != null)
        {
            WinterBossSpawnArea[] tatCa = FindObjectsOfType<WinterBossSpawnArea>(true);
            List<WinterBossSpawnArea> dsPoint = new List<WinterBossSpawnArea>();

            for (int i = 0; i < tatCa.Length; i++)
            {
                if (tatCa[i] == null) continue;

                // Keeps only areas that belong to a valid scene, which lets the admin error
                // message blame an unloaded scene.
                if (!tatCa[i].gameObject.scene.IsValid()) continue;

                dsPoint.Add(tatCa[i]);
            }

            if (dsPoint.Count == 0) return false;

            // Set only after a point is found, so a failed search still lets the 2-second retry
            // try again.
            if (markToday) hasSpawnedToday = true; // CHỐT: Hôm nay đã spawn rồi (mới chặn nếu tính vào lịch)

            // The integer Range excludes its upper bound, so three points give index 0, 1 or 2.
            WinterBossSpawnArea diemDuoc = dsPoint[Random.Range(0, dsPoint.Count)];

            currentBoss = Instantiate(bossPrefab, diemDuoc.transform.position, Quaternion.identity);

            WinterBossAI ai = currentBoss.GetComponent<WinterBossAI>();
            if (ai != null) ai.spawnArea = diemDuoc;

            // The boss is moved into the chosen area's scene before the network spawn, which
            // passes no owner.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(currentBoss, diemDuoc.gameObject.scene);
            InstanceFinder.ServerManager.Spawn(currentBoss, null, default(Scene));

            // Chỉ in tên boss, KHÔNG ghép chữ "Mùa Đông": nếu admin đổi `tenBoss`
            // sẽ in ra "Boss Mùa Đông + tên mới" → rất lủng lẳng và gây khó hiểu.
            string tenHienThi = string.IsNullOrWhiteSpace(tenBoss) ? "Boss Mùa Đông" : tenBoss.Trim();
            InstanceFinder.ServerManager.Broadcast(new WorldChatBroadcastMsg
            {
                senderName = "Hệ Thống",
                message = tenHienThi + " đã xuất hiện! Hãy đi tìm nó!"
            });

            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports the result to the admin through the message. On success the boss lasts a fixed
    /// real-time span.
    /// </summary>
    public bool AdminForceSpawn(out string message)
    {
        if (!IsServerInitialized)
        {
            message = "Server chưa khởi động.";
            return false;
        }

        if (bossPrefab == null)
        {
            message = "WinterBossManager chưa gán Boss Prefab.";
            return false;
        }

        // Replaces any current boss, scheduled or forced.
        if (currentBoss != null) DespawnBoss();

        if (!SpawnBoss(markToday: false))
        {
            message = "Không tìm thấy điểm spawn (WinterBossSpawnArea) nào — scene chứa nó chưa được load trên Server.";
            return false;
        }

        // Never shorter than 10 seconds. The default of 10 minutes gives 600 seconds, while 0
        // minutes gives 10 seconds and the message reads "0.2 phút".
        float thoiGian = Mathf.Max(10f, adminForceMinutes * 60f);
        // Forced mode is turned on only after a successful spawn, so a failure leaves the schedule
        // running.
        adminForced = true;
        adminForceEndTime = Time.time + thoiGian;

        message = $"Đã gọi Boss Mùa Đông. Tự biến mất sau {thoiGian / 60f:0.#} phút thực.";
        return true;
    }

    /// <summary>
    /// Does nothing when there is no boss, so callers may call it without checking first.
    /// </summary>
    void DespawnBoss()
    {
        if (currentBoss != null)
        {
            InstanceFinder.ServerManager.Despawn(currentBoss);
            Destroy(currentBoss);
            // Clearing the reference is what lets Update and AdminForceSpawn see that no boss
            // exists.
            currentBoss = null;
        }
    }
}
