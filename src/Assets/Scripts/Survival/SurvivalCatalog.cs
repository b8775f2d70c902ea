public static class SurvivalCatalog
{
}
