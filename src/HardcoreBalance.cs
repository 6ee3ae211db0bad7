namespace HardcoreRebalance
{
    /// <summary>
    /// Balance values: trinket drop chance out of 199, flint and steel break chance in percent,
    /// and the revive hold time in seconds.
    /// </summary>
    public static class HardcoreBalance
    {
        public static int trinketDropChance = 1;
        public static int flintBreakChance = 30;
        public static float reviveTimer = 4f;
    }
}
