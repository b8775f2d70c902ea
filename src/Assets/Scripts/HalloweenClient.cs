public static class HalloweenClient { }
