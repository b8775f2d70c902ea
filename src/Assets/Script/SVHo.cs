/// <summary>
/// Five families numbered 0 to 4, starting with Can.
/// </summary>
public enum SVHo
{
    Can = 0,    
    Ban = 1,    
    No = 2,     
    Phep = 3,   
    Dac = 4,    
}
