using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public enum ProjectType
{
    UnlockArea = 0,
    ExpandBarn = 1
}

[Serializable]
public struct TownProject
{
    public string projectName;
    public string description;
    public int targetCoins;
    public int currentCoins;
    public bool isCompleted;
    public ProjectType projectType;
    public int zoneIDToUnlock;
    public int bonusAnimalCapacity;
}

public class TownManager : NetworkBehaviour
{
    public static TownManager Instance;

    [Header("Giới hạn Thú nuôi (Đồng bộ mạng FishNet v4+)")]
    public readonly SyncVar<int> maxAnimalCapacity = new SyncVar<int>(5);

    [Header("Cấu hình Dự án Ban đầu (Editor Setup)")]
    [SerializeField] private List<TownProject> initialProjects = new List<TownProject>();

    public readonly SyncList<TownProject> projects = new SyncList<TownProject>();

    // Server-only: Dictionary lưu trữ số xu đóng góp theo maTk của từng dự án. Key outer: ProjectIndex, Key inner: maTk.
    public readonly Dictionary<int, Dictionary<string, int>> projectContributions = new Dictionary<int, Dictionary<string, int>>();

    // Tỷ lệ phần trăm đóng góp tối thiểu của mục tiêu để một người được nhận thưởng xếp hạng (1% mục tiêu).
    public const double PHAN_TRAM_GOP_TOI_THIEU = 1.0;

    /// <summary>
    /// Rewards depend on the project target tier and on rank. Rank 1 gets the first value, ranks
    /// 2–5 the second, ranks 6–10 the third, and everyone below that the fourth. Example: a target
    /// of 2,000,000 falls in the 5,000,000 tier, so rank 3 gets 25.
    /// </summary>
    public static int KimCuongTheoHang(int mucTieu, int hang)
    {
        int[] b;
        // The first tier is strictly below 1,000,000, so a target of exactly 1,000,000 uses the
        // second tier.
        if (mucTieu < 1000000)
            b = new[] { 10, 5, 3, 2 };
        else if (mucTieu <= 5000000)
            b = new[] { 50, 25, 10, 5 };
        else if (mucTieu <= 20000000)
            b = new[] { 100, 50, 20, 10 };
        else
            b = new[] { 300, 150, 60, 30 };
        if (hang <= 1) return b[0];
        if (hang <= 5) return b[1];
        if (hang <= 10) return b[2];
        return b[3];
    }

    public override void Awake()
    {
        base.Awake();
        // Only the first instance becomes Instance. Any later copy destroys its own GameObject and
        // leaves Instance unchanged.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void InitializeInitialProjects()
    {
        // Seeding happens only into an empty list, so calling this again never duplicates
        // projects.
        if (projects.Count == 0)
        {
            foreach (TownProject project in initialProjects)
            {
                projects.Add(project);
            }
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Seeding runs before the restore, so the restore starts from a list that already holds
        // the editor projects.
        InitializeInitialProjects();

        // Nạp lại danh sách dự án Làng tự động từ cơ sở dữ liệu nếu server vừa mở lại
        if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.RestoreTownProjects();
        }
    }

    private PlayerStats GetPlayerStats(NetworkConnection conn)
    {
        // The player's stats are looked up on the connection's first spawned object. A null return
        // makes the caller drop the request.
        if (conn == null || conn.FirstObject == null) return null;
        return conn.FirstObject.GetComponent<PlayerStats>();
    }

    private PlayerStats GetPlayerStatsByUsername(string username)
    {
        if (string.IsNullOrEmpty(username)) return null;

        // This scans every PlayerStats in the scene on each call, and the username match ignores
        // case.
        PlayerStats[] allStats = UnityEngine.Object.FindObjectsByType<PlayerStats>(UnityEngine.FindObjectsSortMode.None);
        foreach (var stats in allStats)
        {
            if (stats != null && stats.accountUsername.Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                return stats;
            }
        }
        return null;
    }

    /// <summary>
    /// RequireOwnership is off so any client can donate. FishNet fills conn with the calling
    /// client.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void DonateToProjectServerRpc(int projectIndex, int amount, NetworkConnection conn = null)
    {
        if (projectIndex < 0 || projectIndex >= projects.Count) return;
        TownProject project = projects[projectIndex];
        if (project.isCompleted) return;

        PlayerStats stats = GetPlayerStats(conn);
        if (stats == null || string.IsNullOrEmpty(stats.accountUsername)) return;

        // Giới hạn số xu có thể đóng góp tối đa = phần còn lại của dự án
        int remaining = project.targetCoins - project.currentCoins;
        // The donation is capped at what the project still needs. Example: with a target of 1000,
        // 900 already given and 500 offered, 100 is taken. A zero or negative amount ends up at 0
        // or below and is rejected.
        int actualDonation = Mathf.Min(amount, remaining);

        if (actualDonation <= 0 || stats.coins.Value < actualDonation)
        {
            Debug.LogWarning("[TownManager] Client " + conn.ClientId + " quyên góp số tiền không hợp lệ hoặc thiếu xu (cần " + actualDonation + " xu, có " + stats.coins.Value + " xu).");
            return;
        }

        // Trừ xu
        stats.SpendCoins(actualDonation);
        // Because of the cap, currentCoins never goes past targetCoins here, so this sum cannot
        // overflow.
        project.currentCoins += actualDonation;

        // Đánh dấu hoàn thành khi đạt mục tiêu
        if (project.currentCoins >= project.targetCoins)
        {
            project.currentCoins = project.targetCoins;
            project.isCompleted = true;
        }

        // TownProject is a struct, so the edited copy must be written back for the SyncList to
        // change and replicate.
        projects[projectIndex] = project;

        // Tích lũy số đóng góp cho tài khoản; đóng góp của cùng 1 tài khoản gộp chung vào 1 bản ghi duy nhất
        string maTk = stats.accountUsername;
        // Contributions are kept per project index and per account in memory only. Repeat
        // donations from one account add up into a single entry.
        if (!projectContributions.ContainsKey(projectIndex))
        {
            projectContributions[projectIndex] = new Dictionary<string, int>();
        }
        if (!projectContributions[projectIndex].ContainsKey(maTk))
        {
            projectContributions[projectIndex][maTk] = 0;
        }
        projectContributions[projectIndex][maTk] += actualDonation;

        Debug.Log("[TownManager] Người chơi '" + maTk + "' đã góp " + actualDonation + " xu vào dự án '" + project.projectName + "'. Tiến trình mới: " + project.currentCoins + "/" + project.targetCoins);

        // Lưu trạng thái nhân vật vào DB
        stats.SaveToDatabase();

        // Lưu trạng thái toàn bộ thế giới/dự án vào cơ sở dữ liệu
        if (WorldSaveManager.Instance != null)
        {
            WorldSaveManager.Instance.SaveWorldState();
        }

        // Nếu dự án vừa hoàn thành
        if (project.isCompleted)
        {
            // Rewards and effects are applied only after the donation and world state have been
            // saved.
            CompleteProject(projectIndex);
        }
    }

    private void CompleteProject(int projectIndex)
    {
        if (projectIndex < 0 || projectIndex >= projects.Count) return;
        TownProject project = projects[projectIndex];

        Debug.Log("<color=green>[TownManager] Dự án '" + project.projectName + "' đã được hoàn thành thành công!</color>");

        string topContributorName = "Không có";

        if (projectContributions.TryGetValue(projectIndex, out Dictionary<string, int> contributions) && contributions.Count > 0)
        {
            // Sắp xếp từ cao xuống thấp
            List<KeyValuePair<string, int>> sortedList = new List<KeyValuePair<string, int>>(contributions);
            // The list is sorted descending. List.Sort is unstable, so the order between equal
            // totals, and therefore their rank, is not fixed.
            sortedList.Sort((x, y) => y.Value.CompareTo(x.Value));

            // Điều kiện tối thiểu: người đó phải đóng góp ít nhất 1% mục tiêu mới có quyền nhận thưởng xếp hạng.
            long toiThieu = (long)Math.Ceiling(project.targetCoins * PHAN_TRAM_GOP_TOI_THIEU / 100.0);
            // This keeps the minimum at least 1 even for a zero or negative target.
            if (toiThieu < 1) toiThieu = 1;

            // Gửi thưởng kim cương xếp hạng.
            for (int i = 0; i < sortedList.Count; i++)
            {
                string maTk = sortedList[i].Key;
                int hang = i + 1;
                // Người đóng góp dưới mức tối thiểu → ngừng phát thưởng.
                if (sortedList[i].Value < toiThieu) break;
                int kimCuong = KimCuongTheoHang(project.targetCoins, hang);

                PlayerStats stats = GetPlayerStatsByUsername(maTk);
                if (stats != null)
                {
                    // Gửi kim cương vào thư của online player
                    PlayerMailbox mailbox = stats.GetComponent<PlayerMailbox>();
                    if (mailbox != null)
                    {
                        mailbox.SendMail("Thưởng hoàn thành dự án", "Cảm ơn đóng góp của bạn! Bạn đạt Hạng " + hang + " đóng góp dự án '" + project.projectName + "' và nhận được " + kimCuong + " Kim Cương.", 0, kimCuong, "", 0);
                    }

                    if (hang == 1)
                    {
                        // The top name is the display name when the player is online and the
                        // account name when offline.
                        topContributorName = stats.playerName.Value;
                    }

                    stats.SaveToDatabase();
                }
                else
                {
                    // Nhân vật đang offline - ghi thưởng vào thư offline trong cơ sở dữ liệu.
                    if (DatabaseManager.Instance != null)
                    {
                        DatabaseManager.Instance.AddOfflineProjectReward(
                            maTk,
                            "Thưởng hoàn thành dự án",
                            "Cảm ơn đóng góp của bạn! Bạn đạt Hạng " + hang + " đóng góp dự án '" + project.projectName + "' và nhận được " + kimCuong + " Kim Cương.",
                            0,
                            kimCuong
                        );
                    }

                    if (hang == 1)
                    {
                        topContributorName = maTk;
                    }
                }
            }
        }

        // Áp dụng hiệu ứng mở khu vực mới (với loại dự án là UnlockArea)
        if (project.projectType == ProjectType.UnlockArea)
        {
            FarmPlot[] allPlots = UnityEngine.Object.FindObjectsByType<FarmPlot>(UnityEngine.FindObjectsSortMode.None);
            int unlockedCount = 0;
            foreach (var plot in allPlots)
            {
                // Only Locked plots in the zone change, so a second completion unlocks nothing
                // new.
                if (plot.zoneID == project.zoneIDToUnlock && plot.currentState.Value == FarmPlot.PlotState.Locked)
                {
                    plot.currentState.Value = FarmPlot.PlotState.Raw;
                    unlockedCount++;
                }
            }
            Debug.Log("[TownManager] Đã mở khóa thành công " + unlockedCount + " ô đất thuộc khu vực ZoneID = " + project.zoneIDToUnlock + ".");
        }
        else if (project.projectType == ProjectType.ExpandBarn)
        {
            // Mở rộng trại tăng sức chứa Vật nuôi tối đa (Server-side replicated variable)
            maxAnimalCapacity.Value += project.bonusAnimalCapacity;
            Debug.Log("[TownManager] Sức chứa chuồng trại đã được mở rộng thêm +" + project.bonusAnimalCapacity + ". Sức chứa tối đa hiện tại: " + maxAnimalCapacity.Value + " con vật.");
        }

        // Gửi thông báo đến tất cả người chơi đang online
        ObserversAnnounceProjectCompletion(project.projectName, topContributorName);
    }

    /// <summary>
    /// This runs on every client observing this object.
    /// </summary>
    [ObserversRpc]
    private void ObserversAnnounceProjectCompletion(string projectName, string topContributorName)
    {
        Debug.Log("<color=gold><b>🎉 [KHO BẠC TRƯỞNG LÀNG] Dự án '" + projectName + "' đã hoàn thành mỹ mãn! Talnetix danh nhà tài trợ lớn nhất (Top 1): " + topContributorName + "! 🎉</b></color>");
    }
}
