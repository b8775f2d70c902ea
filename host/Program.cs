// The game's start program: what Unity does when the build starts. It loads the first scene, takes the Host button's path when there is
// no -server (the game's NetworkConnectUI starts the dedicated server itself on -server, the game's BotDangNhap the bot on -bot), then runs
// the player loop in real time until Ctrl+C or Application.Quit. The game reads the command line itself (Environment.GetCommandLineArgs): -server, -dbconn, -bot...
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        bool stop = false;
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };

        GameHost.Boot();
        if (!GameHost.HasArg("-server")) GameHost.PressHostButton();

        var clock = Stopwatch.StartNew();
        double last = clock.Elapsed.TotalSeconds;
        while (!PlayerLoopStandIn.QuitRequested)
        {
            if (stop) { Application.Quit(); break; }
            double now = clock.Elapsed.TotalSeconds;
            PlayerLoopStandIn.RunFrame((float)Math.Min(now - last, 1.0 / 3.0));
            last = now;
            double frame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
            double rest = frame - (clock.Elapsed.TotalSeconds - now);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        return 0;
    }
}
