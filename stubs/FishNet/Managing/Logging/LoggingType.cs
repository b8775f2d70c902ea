// Stand-in for FishNet's FishNet.Managing.Logging.LoggingType (FishNet runtime).
namespace FishNet.Managing.Logging
{
    public enum LoggingType : byte { Off = 0, Error = 1, Warning = 2, Common = 3 }
}
