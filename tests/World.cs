/*
 * Builds each test's world around one plug-in that is created when the class is first used. New
 * clears the managers, lobby, network flag, coroutines and config switches, then places a loaded
 * local player at the origin. The other helpers spawn, join, move, load and advance frames, and
 * wrap item, mortality and hit calls, so tests work in positions, seconds and levels.
 */
using HardcoreRebalance;
using UnityEngine;
using Xunit;

// Harmony's patches and the managers are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part, as the example does it: the loader creates the plug-in once, and each test builds
/// a fresh world in the stand-in game.
/// </summary>
static class World
{
    /// <summary>
    /// Shared by every test, which reads its coroutine count through this field.
    /// </summary>
    public static readonly HardcoreRebalanceBase Plugin;

    static World()
    {
        Plugin = new GameObject("BepInEx").AddComponent<HardcoreRebalanceBase>();
    }

    /// <summary>A world in the wilds with a local player in the lobby, after a finished load.</summary>
    public static Character New(bool host = true)
    {
        // Coroutines left over from the previous test would otherwise keep running against the new
        // managers.
        Plugin.StopAllCoroutines();
        CharacterManager.Instance = new CharacterManager();
        ItemManager.Instance = new ItemManager();
        AreaManager.Instance = new AreaManager();
        EnvironmentConditions.Instance = new EnvironmentConditions();
        Global.Lobby = new LobbySystem();
        PhotonNetwork.isNonMasterClientInRoom = false;
        // These switches are static and tests turn them off, so all four are set back to on.
        HardcoreRebalanceBase.EnhancedAIStored = HardcoreRebalanceBase.PerCityStash.Value = HardcoreRebalanceBase.CampingGuard.Value = HardcoreRebalanceBase.PickupAnim.Value = true;
        GoTo(1, "Abrassar");
        // The player stands at the origin, so tests measure nearness as distance on x from here.
        Character player = Join(Spawn("Player", 0f));
        player.IsLocalPlayer = true;
        player.IsWorldHost = host;
        // The host flag is set before this load so that the load already sees it.
        Load();
        return player;
    }

    public static Character Spawn(string name, float x, bool ai = false)
    {
        Character character = new GameObject(name).AddComponent<Character>();
        character.transform.position = new Vector3(x, 0f, 0f);
        character.IsAI = ai;
        // Non-AI characters share faction 0 with the player. A spawned character stays out of the
        // lobby until it is passed to Join.
        character.Faction = ai ? 1 : 0;
        return character;
    }

    public static Character Join(Character character)
    {
        Global.Lobby.PlayersInLobby.Add(new PlayerSystem { ControlledCharacter = character });
        return character;
    }

    public static void GoTo(int areaID, string sceneName) => AreaManager.Instance.CurrentArea = new Area { ID = areaID, SceneName = sceneName };

    public static void Load() => NetworkLevelLoader.Instance.UnPauseGameplay("Loading");

    public static void Run(float seconds)
    {
        // Each frame is 0.1 s, and adding 0.5 before truncating rounds to the nearest count: 1.5
        // gives 15 frames, 0.1 gives 1 and 20 gives 200.
        for (int frame = 0; frame < (int)(seconds * 10f + 0.5f); frame++)
            Time.RunFrame(0.1f);
    }

    public static Item[] Give(Character character, int itemID, int count = 1)
    {
        // The array holds every owned item with this ID, including any the character held before.
        character.Inventory.GenerateItem(ResourcesPrefabManager.Instance.GetItemPrefab(itemID), count, false);
        return character.Inventory.GetOwnedItems(itemID).ToArray();
    }

    public static int Mortality(Character character) => character.StatusEffectMngr.GetStatusLevel(HardcoreEffects.Mortality.ToString());

    public static void AddMortality(Character character, int levels)
    {
        // Makes one AddStatusEffect call per level, and the tests count each call as one level.
        for (int i = 0; i < levels; i++)
            character.StatusEffectMngr.AddStatusEffect(HardcoreEffects.Mortality.ToString());
    }

    public static void Hit(Character victim, Character dealer, float damage, float knockBack)
    {
        // Only the dealer, damage and knockback are set; every other argument is null, default or
        // zero.
        victim.OnReceiveHit(null, damage, null, default, default, 0f, 0f, dealer, knockBack);
    }
}
