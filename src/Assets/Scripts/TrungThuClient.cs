public static class TrungThuClient { }
