/// <summary>
/// Byte-backed summon kinds PhanThan, Soi, Tru and AnhGia, valued 0 to 3.
/// </summary>
public enum SVKieuTrieuHoi : byte
{
    PhanThan = 0,
    Soi = 1,
    Tru = 2,
    AnhGia = 3,
}
