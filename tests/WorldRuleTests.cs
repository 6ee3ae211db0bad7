/*
 * Checks the rules tied to place and time: quest events added on load, per-city stash chests,
 * sleep kits in towns, travel at night, the resting menu, flint breaking, revive time, looting and
 * rest repair. World.GoTo sets the area, and World.Load follows it wherever a rule takes effect on
 * load. Results are read back from notifications, the opened container, the last spell cast or the
 * active scene.
 */
using System.Linq;
using HardcoreRebalance;
using UnityEngine;
using Xunit;

public class WorldRuleTests
{
    /// <summary>
    /// These are the UIDs of the quest events whose stack the first load should bring to one.
    /// </summary>
    private static readonly string[] QuestEvents = { "dlMPJtXDWU6R1YEfsezlSA", "ypT9_eYB6UK2gnAaqJVA3g", "EEdVb-dL10qjF70lw0UZKw", "1iyLYN6eXUCQY9ZjD0kd1w", "Q-U-VKV68Uezx3jM4ZB8Jg", "_P9lL0G5RUOfVC4ydwa1kQ" };

    [Fact]
    public void TheFirstLoadAloneAddsEachQuestEventOnce()
    {
        // World.New has already loaded once, so this second load shows that the events are not
        // added again.
        World.New();
        World.Load();

        Assert.All(QuestEvents, uid => Assert.Equal(1, QuestEventManager.Instance.GetEventCurrentStack(uid)));
    }

    /// <summary>
    /// Registers the chest in WorldItems under its UID, either the one given or its own, so lookups
    /// by UID find it.
    /// </summary>
    private static TreasureChest Chest(string uid = null, ItemContainer.SpecialContainerTypes type = ItemContainer.SpecialContainerTypes.CityStash)
    {
        TreasureChest chest = new GameObject("Chest").AddComponent<TreasureChest>();
        chest.UID = uid ?? chest.UID;
        chest.SpecialType = type;
        ItemManager.Instance.WorldItems[chest.UID] = chest;
        return chest;
    }

    [Fact]
    public void ACityStashChestOpensThatCitysStashEachLoad()
    {
        Character player = World.New();
        // The first two are plain chests under fixed UIDs that the asserts expect as the Levant
        // and Cierzo stashes; the third is the CityStash chest.
        TreasureChest levant = Chest("ZbPXNsPvlUeQVJRks3zBzg", ItemContainer.SpecialContainerTypes.None);
        TreasureChest cierzo = Chest("ImqRiGAT80aE2WtUHfdcMw", ItemContainer.SpecialContainerTypes.None);
        TreasureChest chest = Chest();

        // After the load in Levant, showing the chest puts the Levant stash in the stash panel.
        // The chest itself is still the opened container, and its drops are not initialized.
        World.GoTo(300, "Levant");
        World.Load();
        chest.ShowContent(player);
        Assert.Same(levant, player.CharacterUI.StashPanel.Stash);
        Assert.Same(chest, player.CharacterUI.OpenedContainer);
        Assert.False(chest.DropsInitialized);
        Assert.True(DeathManager.TryGetStash(player, out ItemContainer stash));
        Assert.Same(levant, stash);

        // After moving to Cierzo and loading again, the same chest shows the Cierzo stash.
        World.GoTo(100, "CierzoNewTerrain");
        World.Load();
        chest.ShowContent(player);
        Assert.Same(cierzo, player.CharacterUI.StashPanel.Stash);
    }

    [Fact]
    public void AStashChestOpensAsBeforeOutsideTheCitiesOrWithPerCityStashOff()
    {
        Character player = World.New();
        TreasureChest chest = Chest();
        // In the starting area no stash is set and TryGetStash fails, but the chest still opens.
        chest.ShowContent(player);
        Assert.Null(player.CharacterUI.StashPanel.Stash);
        Assert.Same(chest, player.CharacterUI.OpenedContainer);
        Assert.False(DeathManager.TryGetStash(player, out _));

        // Even with a Levant stash registered, PerCityStash off makes the chest open as a normal
        // container, which initializes its drops.
        Chest("ZbPXNsPvlUeQVJRks3zBzg");
        HardcoreRebalanceBase.PerCityStash.Value = false;
        World.GoTo(300, "Levant");
        World.Load();
        chest.ShowContent(player);
        Assert.Null(player.CharacterUI.StashPanel.Stash);
        Assert.True(chest.DropsInitialized);
    }

    [Fact]
    public void SleepKitsAreRefusedInTownsSaveTheLevantSlums()
    {
        Character player = World.New();
        // Each call tries to deploy a new sleep kit for the player.
        BasicDeployable Deploy()
        {
            BasicDeployable kit = new BasicDeployable { Item = new Item { IsSleepKit = true } };
            kit.TryDeploying(player);
            return kit;
        }
        Assert.True(Deploy().Deployed);

        World.GoTo(100, "CierzoNewTerrain");
        // In Cierzo the kit is refused and the vagrancy notification is posted.
        Assert.False(Deploy().Deployed);
        Assert.Equal(new[] { "Vagrancy is not allowed" }, player.CharacterUI.Notifications);

        World.GoTo(300, "Levant");
        Assert.False(Deploy().Deployed);
        // In Levant the kit is refused at the origin but accepted at this point, which the test
        // name places in the slums.
        player.transform.position = new Vector3(-150f, 4.4f, 60f);
        Assert.True(Deploy().Deployed);
    }

    [Fact]
    public void CityGatesAndTheMonsoonFerryCloseAtNight()
    {
        Character player = World.New();
        // The origin scene is set first, and ActiveSceneName then shows whether the requested
        // switch went through.
        void Travel(string from, int areaID, string scene)
        {
            World.GoTo(0, from);
            CharacterManager.Instance.RequestAreaSwitch(player, new Area { ID = areaID, SceneName = scene }, 0, 0, 0f, null);
        }

        // At time 22, Abrassar to Levant and the marsh to Monsoon are refused, each with its own
        // notification. The marsh to Levant is still allowed.
        EnvironmentConditions.Instance.TimeOfDay = 22f;
        Travel("Abrassar", 300, "Levant");
        Assert.Equal("Abrassar", SceneManagerHelper.ActiveSceneName);
        Travel("HallowedMarshNewTerrain", 200, "Monsoon");
        Assert.Equal("HallowedMarshNewTerrain", SceneManagerHelper.ActiveSceneName);
        Assert.Equal(new[] { "Gates are closed at night...", "No sailing at night..." }, player.CharacterUI.Notifications);
        Travel("HallowedMarshNewTerrain", 300, "Levant");
        Assert.Equal("Levant", SceneManagerHelper.ActiveSceneName);

        // At time 12, the same Abrassar to Levant trip goes through.
        EnvironmentConditions.Instance.TimeOfDay = 12f;
        Travel("Abrassar", 300, "Levant");
        Assert.Equal("Levant", SceneManagerHelper.ActiveSceneName);
    }

    [Fact]
    public void TheRestingMenuHidesGuardWhileCampingGuardIsOn()
    {
        World.New();
        string[] Shown()
        {
            RestingMenu menu = new RestingMenu();
            menu.Show();
            // Returns only the active entries, by name and in holder order.
            return menu.m_restingActivitiesHolder.transform.Cast<Transform>().Where(entry => entry.gameObject.activeSelf).Select(entry => entry.gameObject.name).ToArray();
        }
        // With CampingGuard on, Guard is hidden. Turning it off shows Guard between Sleep and
        // Repair.
        Assert.Equal(new[] { "Sleep", "Repair" }, Shown());

        HardcoreRebalanceBase.CampingGuard.Value = false;
        Assert.Equal(new[] { "Sleep", "Guard", "Repair" }, Shown());
    }

    [Fact]
    public void FlintAndSteelBreaksOnALowRollForALocalPlayerOnly()
    {
        Character player = World.New();
        Character remote = World.Spawn("Remote", 2f);
        Item flint = World.Give(player, 5600010)[0];
        Item remoteFlint = World.Give(remote, 5600010)[0];
        flint.Quantity = remoteFlint.Quantity = 3;

        // Seed 1 gives a low roll, so one flint is lost (3 to 2) and a notification is posted.
        // Seed 0 breaks nothing.
        UnityEngine.Random.InitState(1);
        flint.Use(player);
        Assert.Equal(2, flint.Quantity);
        Assert.Equal(new[] { "Flint and Steel broke on use." }, player.CharacterUI.Notifications);
        UnityEngine.Random.InitState(0);
        flint.Use(player);
        Assert.Equal(2, flint.Quantity);

        // The same seed leaves the remote player's quantity at 3.
        UnityEngine.Random.InitState(1);
        remoteFlint.Use(remote);
        Assert.Equal(3, remoteFlint.Quantity);
    }

    [Fact]
    public void ReviveHoldsForFourSeconds()
    {
        Character player = World.New();

        // After this update the revive interaction is found as a child named ReviveInteraction.
        player.UpdateReviveInteraction();
        Assert.Equal(4f, player.transform.Find("ReviveInteraction").GetComponent<InteractionRevive>().HoldActivationTime);
    }

    private static void Interact(Character character, IInteraction interaction)
    {
        // Wraps the interaction in an activator and a trigger, then runs the trigger's basic
        // action for the character.
        new InteractionTriggerBase { CurrentTriggerManager = new InteractionActivator { BasicInteraction = interaction } }.TryActivateBasicAction(character, 0);
    }

    [Fact]
    public void LootingInCombatWarnsSheathesAndPlaysALongerCast()
    {
        Character player = World.New();
        ItemContainer corpse = new GameObject("Corpse").AddComponent<ItemContainer>();
        Item loot = ItemManager.Instance.GenerateItemNetwork(1);
        loot.ChangeParent(corpse.transform);
        // In combat, opening a container warns, sheathes and casts Inspiration, and still opens
        // it. Taking from it then casts Gather and moves the loot into the pouch.
        player.InCombat = true;

        Interact(player, new InteractionOpenContainer { Container = corpse });
        Assert.Equal(new[] { "It's dangerous to loot in combat..." }, player.CharacterUI.Notifications);
        Assert.True(player.Sheathed);
        Assert.Equal(Character.SpellCastType.Inspiration, player.LastSpellCast);
        Assert.Same(corpse, player.CharacterUI.OpenedContainer);
        Interact(player, new InteractionTake { Item = loot });
        Assert.Equal(Character.SpellCastType.Gather, player.LastSpellCast);
        Assert.Contains(loot, player.Inventory.Pouch.Items);

        // Out of combat, a loose pickup casts PickUp and opening the container casts Gather.
        player.InCombat = false;
        Interact(player, new InteractionTake { Item = ItemManager.Instance.GenerateItemNetwork(1) });
        Assert.Equal(Character.SpellCastType.PickUp, player.LastSpellCast);
        Interact(player, new InteractionOpenContainer { Container = corpse });
        Assert.Equal(Character.SpellCastType.Gather, player.LastSpellCast);
    }

    [Fact]
    public void LootingPlaysNothingWithPickupAnimOffOrOnANonMasterClient()
    {
        Character player = World.New();
        ItemContainer corpse = new GameObject("Corpse").AddComponent<ItemContainer>();
        // With PickupAnim off, nothing is cast, but the container still opens.
        HardcoreRebalanceBase.PickupAnim.Value = false;
        Interact(player, new InteractionOpenContainer { Container = corpse });
        Assert.Null(player.LastSpellCast);
        Assert.Same(corpse, player.CharacterUI.OpenedContainer);

        HardcoreRebalanceBase.PickupAnim.Value = true;
        // On a non-master client, even in combat, neither the cast nor the warning happens.
        PhotonNetwork.isNonMasterClientInRoom = true;
        player.InCombat = true;
        Interact(player, new InteractionOpenContainer { Container = corpse });
        Assert.Null(player.LastSpellCast);
        Assert.Empty(player.CharacterUI.Notifications);
    }

    [Fact]
    public void RestRepairsEquippedGearButLeavesBrokenPiecesBroken()
    {
        Character player = World.New();
        EquipmentSlot[] slots = player.Inventory.Equipment.m_equipmentSlots;
        slots[0].EquippedItem = new Item { CurrentDurability = 40f };
        slots[1].EquippedItem = new Item { CurrentDurability = 0f };

        // After both repair calls, the piece at 40 is back to 100 and the piece at 0 stays broken.
        player.Inventory.Equipment.RepairEquipment(false);
        player.Inventory.Equipment.RepairEquipmentAfterRest();
        Assert.Equal(100f, slots[0].EquippedItem.CurrentDurability);
        Assert.Equal(0f, slots[1].EquippedItem.CurrentDurability);
    }
}
