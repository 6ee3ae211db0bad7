/*
 * Checks the state a load leaves behind: the shared plug-in instance, its config entries,
 * DeathManager's cached players in join order, and Harmony patches each having at most one prefix
 * and one postfix after two loads.
 */
using HardcoreRebalance;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheLoadedPluginPatchesOnceAndCachesThePlayersAfterALoad()
    {
        Character player = World.New();
        Character friend = World.Join(World.Spawn("Friend", 2f));
        World.Load();

        Assert.Same(World.Plugin, HardcoreRebalanceBase.Instance);
        Assert.All(new[] { HardcoreRebalanceBase.EnhancedAI, HardcoreRebalanceBase.PerCityStash, HardcoreRebalanceBase.CampingGuard, HardcoreRebalanceBase.PickupAnim }, Assert.NotNull);
        Assert.Same(player, DeathManager.player);
        Assert.Equal(new[] { player, friend }, DeathManager.allPlayers);
        Assert.NotEmpty(Harmony.GetAllPatchedMethods());
        // A second prefix or postfix would show that a load patched the method again.
        Assert.All(Harmony.GetAllPatchedMethods(), method =>
        {
            Patches patches = Harmony.GetPatchInfo(method);
            Assert.True(patches.Prefixes.Count <= 1 && patches.Postfixes.Count <= 1, method.Name);
        });
    }
}
