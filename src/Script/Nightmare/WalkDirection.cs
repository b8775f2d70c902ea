// Hướng đi của ma đêm, theo đúng thứ tự tên hướng trong NightGhostAI.dirNames (left, up, down, right).
public enum WalkDirection
{
    Left = 0,
    Up = 1,
    Down = 2,
    Right = 3,
}
