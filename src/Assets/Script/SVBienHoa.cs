/// <summary>
/// Variant enum from No = 0 up to Doi = 5, implicitly numbered.
/// </summary>
public enum SVBienHoa
{
    No = 0,     
    Xuyen,      
    Re,         
    Vong,       
    Phan,       
    Doi         
}
