/// <summary>
/// Two 16-bit fields, doId and o, in a small value struct.
/// </summary>
public struct DoDaDat
{
    public short doId;
    public short o;
}
