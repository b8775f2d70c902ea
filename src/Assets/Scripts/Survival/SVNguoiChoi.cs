public class SVNguoiChoi
{
}
