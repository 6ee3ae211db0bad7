namespace HardcoreRebalance
{
    /// <summary>
    /// The mod's status effects; each name is the status identifier passed to the game.
    /// </summary>
    public enum HardcoreEffects
    {
        EnemyHealing,
        Mortality
    }
}
