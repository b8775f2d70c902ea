/// <summary>
/// Byte-backed targeting modes: TuThan 0, NhamDiem 1, NhamHuong 2.
/// </summary>
public enum SVNhamTK : byte
{
    TuThan = 0,
    NhamDiem = 1,
    NhamHuong = 2,
}
