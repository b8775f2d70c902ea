/// <summary>
/// Three night ghost kinds; Wisp is the default zero value.
/// </summary>
public enum NightGhostType
{

    Wisp,

    Shadow,


    Ancient
}
