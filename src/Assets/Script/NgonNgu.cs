/// <summary>
/// Language codes vi, en, zh and ja; vi is the default value.
/// </summary>
public enum NgonNgu
{
    vi,
    en,
    zh,
    ja
}
