// The game started as the program starts it (host/: the first scene, the Host button's path) against the local MariaDB, for the tests:
// players log in through the game's own login (AuthManager), each on its own client connection; frames run the game's clock.
using System;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Connection;
using MySql.Data.MySqlClient;
using UnityEngine;
using Xunit;

public sealed class TestGame : IDisposable
{
    // NONGTRAI_TEST_DB names another database of the same server (one per checkout when several run tests at once).
    public static readonly string Db = "Server=127.0.0.1;Database=" + (Environment.GetEnvironmentVariable("NONGTRAI_TEST_DB") ?? "nongtrai_db") + ";Uid=nongtrai;Pwd=nongtrai;";
    public const string Pass = "matkhau1";
    /// <summary>
    /// A fresh folder per game keeps parallel or repeated tests from sharing config or saved files.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "nongtrai-host-" + Guid.NewGuid().ToString("N"));

    public TestGame()
    {
        PlayerLoopStandIn.Reset();
        // The Teencode board's flush timer is static and counts on the clock of the game that set it; each game starts its clock at 0.
        typeof(TeencodeServer).GetField("hanGhi", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, 0f);
        GameHost.UseProgramFolder(Folder);
        // Written before Boot so the game's first start already points at the test database.
        File.WriteAllText(Path.Combine(Folder, "dbconfig.txt"), Db);
        GameHost.Boot();
        GameHost.PressHostButton();
        Assert.True(GameHost.RunUntil(() => AuthManager.Instance != null && AuthManager.Instance.IsSpawned), "AuthManager spawned");
        // The world's saved state (the boss, the drops, the shop) comes from the database thread: the tests start once it is in.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Waits at most 10 s of real time, sleeping so the database thread can progress; if the
        // world never loads, the test still goes on.
        while (WorldSaveManager.Instance != null && !WorldSaveManager.Instance.DaNapTheGioi && clock.ElapsedMilliseconds < 10000) { GameHost.Frame(); System.Threading.Thread.Sleep(5); }
    }

    public void Dispose()
    {
        // A box's reveal under way plays out first: the bag refresh it holds back (PlayerStats' hold) is static and counts on this game's clock.
        if (GameHost.RunUntil(() => !GiftBoxOpenFx.DangChay && !MoBanhTetFx.DangChay, 40f)) GameHost.Frame();
        if (DatabaseManager.Instance != null) DatabaseManager.Instance.ChoGhiXong();   // queued writes land before the next test's game
        PlayerLoopStandIn.Reset();
        // A folder still held open is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Eight hex characters of a GUID, so usernames stay short and practically never collide.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 8);

    // Registers a new account and logs it in through AuthManager's server calls, on the acting client (the host's own, or a new one
    // with newClient). `row` runs on the account's row (SQL SET list) between registering and logging in. Returns the spawned player.
    public PlayerStats Login(string row = null, bool newClient = false, string user = null)
    {
        // With newClient, the connection read next is the new one, and the player must end up
        // owned by it.
        if (newClient) InstanceFinder.ClientManager.StartConnection();
        NetworkConnection conn = InstanceFinder.ClientManager.Connection;
        user ??= "t" + NewId();
        // An existing user skips registering and only logs in again.
        if (Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u", user) == 0)
        {
            // Display name is "Tn" plus the user without its first letter: "t1a2b3c4d" gives
            // "Tn1a2b3c4d".
            AuthManager.Instance.CmdRegister(user, Pass, "Tn" + user.Substring(1), 0);
            Assert.True(GameHost.RunUntil(() => Scalar("SELECT COUNT(*) FROM accounts WHERE username = @u", user) == 1), "registered " + user);
        }
        // `row` is pasted into the statement as is; only the username goes in as a parameter.
        if (row != null) Sql("UPDATE accounts SET " + row + " WHERE username = @u", user);
        AuthManager.Instance.CmdLogin(user, Pass);
        PlayerStats p = null;
        // Requires the player to be owned by this login's connection, so an older object for the
        // same user on another client does not count.
        Assert.True(GameHost.RunUntil(() => (p = Player(user)) != null && p.Owner == conn), "logged in " + user);
        GameHost.Frame(3);
        return p;
    }

    /// <summary>
    /// IsSpawned leaves out objects not yet spawned or already despawned.
    /// </summary>
    public static PlayerStats Player(string user) =>
        UnityEngine.Object.FindObjectsByType<PlayerStats>(FindObjectsSortMode.None).FirstOrDefault(p => p.accountUsername == user && p.IsSpawned);

    // Makes `p`'s client the acting one: its own server calls come from its connection.
    public static void Act(PlayerStats p) => InstanceFinder.ClientManager.SetActingClient(p.Owner);

    public static void Sql(string sql, string user = null)
    {
        using var conn = new MySqlConnection(Db);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@u", user);
        cmd.ExecuteNonQuery();
    }

    public static long Scalar(string sql, string user = null)
    {
        using var conn = new MySqlConnection(Db);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@u", user);
        object v = cmd.ExecuteScalar();
        // No row or SQL NULL both read as 0, so a SUM over no rows gives 0.
        return v == null || v is DBNull ? 0 : Convert.ToInt64(v);
    }

    public static string Text(string sql, string user = null)
    {
        using var conn = new MySqlConnection(Db);
        conn.Open();
        using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@u", user);
        // Null when there is no row, the value is NULL or it is not a string.
        return cmd.ExecuteScalar() as string;
    }
}
