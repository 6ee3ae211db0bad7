namespace HardcoreRebalance
{
    /// <summary>
    /// The blessing skills, valued by their item IDs; mortality carried over unlearns them all.
    /// </summary>
    public enum Blessings
    {
        Vitality = -2054,
        Endurance = -2055,
        Fortune = -2056
    }
}
