// Stand-in for FishNet's FishNet.Object.Synchronizing SyncTypeSettings, ReadPermission and WritePermission (FishNet runtime).
namespace FishNet.Object.Synchronizing
{
    public enum ReadPermission : byte { Observers, OwnerOnly, ExcludeOwner }
    public enum WritePermission : byte { ServerOnly, ClientUnsynchronized }

    /// <summary>
    /// Holds only the two permissions; FishNet's struct also has SendRate and Channel.
    /// </summary>
    public struct SyncTypeSettings
    {
        public WritePermission WritePermission;
        public ReadPermission ReadPermission;
        public SyncTypeSettings(ReadPermission readPermission) { WritePermission = WritePermission.ServerOnly; ReadPermission = readPermission; }
    }
}
