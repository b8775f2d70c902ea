// Stand-in for FishNet's FishNet.Managing.Timing.TimeManager (FishNet runtime): the network tick, advanced from the frame time while the server or a client runs.
using System;

namespace FishNet.Managing.Timing
{
    public sealed class TimeManager
    {
        private double _elapsed;

        internal TimeManager(NetworkManager manager) => NetworkManager = manager;

        public NetworkManager NetworkManager { get; }
        public ushort TickRate { get; } = 30;
        public double TickDelta => 1d / TickRate;
        public uint Tick { get; private set; }
        public float ServerUptime { get; private set; }

        public event Action OnPreTick;
        public event Action OnTick;
        public event Action OnPostTick;

        public double TicksToTime(uint ticks) => ticks * TickDelta;
        public double TimePassed(uint previousTick, bool allowNegative = false)
        {
            double t = ((long)Tick - previousTick) * TickDelta;
            return allowNegative || t > 0 ? t : 0;
        }

        internal void ResetTick() { Tick = 0; _elapsed = 0; ServerUptime = 0; FishNet.Object.NetworkBehaviour.ClearSent(); }

        // Called each frame by the NetworkManager: whole ticks elapsed are run (RPCs delivered, events raised per tick when someone listens).
        internal void AdvanceFrame(float deltaTime)
        {
            if (NetworkManager == null || NetworkManager.IsOffline || deltaTime <= 0f) return;
            if (NetworkManager.IsServerStarted) ServerUptime += deltaTime;
            _elapsed += deltaTime;
            uint ticks = (uint)(_elapsed / TickDelta);
            if (ticks == 0) return;
            _elapsed -= ticks * TickDelta;
            FishNet.Object.NetworkBehaviour.DeliverSent(NetworkManager);   // the RPCs sent since the last tick arrive
            if (OnPreTick == null && OnTick == null && OnPostTick == null) { Tick += ticks; return; }
            for (uint i = 0; i < ticks; i++)
            {
                Server.ServerManager.Raise(OnPreTick);
                Tick++;
                Server.ServerManager.Raise(OnTick);
                Server.ServerManager.Raise(OnPostTick);
            }
        }
    }
}
