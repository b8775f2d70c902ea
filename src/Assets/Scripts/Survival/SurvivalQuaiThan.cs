public static class SurvivalQuaiThan
{
}
