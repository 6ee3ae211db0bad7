/*
 * Checks the mortality and defeat rules. One part covers what a load does with the local player's
 * -2057 items and blessings. Another covers what OnAllPlayersDefeated does to enemies, players and
 * gear, and how coin and durability losses differ between local and remote characters. The rest
 * covers the -2051 and -2052 items that lower mortality and the extra -2053 item in drops.
 * Mortality is read and raised through the status effect manager via World helpers. Random results
 * are checked as ranges or fixed with a seed.
 */
using System.Linq;
using HardcoreRebalance;
using UnityEngine;
using Xunit;

public class DeathManagerTests
{
    [Fact]
    public void CarriedMortalityBecomesLevelsAndStripsEveryBlessing()
    {
        Character player = World.New();
        Character remote = World.Join(World.Spawn("Remote", 2f));
        // The local player carries three -2057 items and the joined remote carries two.
        World.Give(player, -2057, 3);
        World.Give(remote, -2057, 2);
        player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork((int)Blessings.Vitality));
        player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork((int)Blessings.Fortune));
        World.Load();

        // The three items become three mortality levels and are removed. Every blessing is
        // unlearned, and one notification is posted.
        Assert.Equal(3, World.Mortality(player));
        Assert.False(player.Inventory.OwnsItem(-2057));
        Assert.False(player.Inventory.SkillKnowledge.IsItemLearned((int)Blessings.Vitality));
        Assert.False(player.Inventory.SkillKnowledge.IsItemLearned((int)Blessings.Fortune));
        Assert.Equal(new[] { "Blessings lost" }, player.CharacterUI.Notifications);
        // The remote is not local, so it keeps its two items and gains no level.
        Assert.Equal(2, remote.Inventory.ItemCount(-2057));
        Assert.Equal(0, World.Mortality(remote));
    }

    [Fact]
    public void WithoutMortalityItemsBlessingsStay()
    {
        Character player = World.New();
        player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork((int)Blessings.Endurance));
        World.Load();

        Assert.True(player.Inventory.SkillKnowledge.IsItemLearned((int)Blessings.Endurance));
        // With no -2057 items, the load unlearns nothing and posts no notification.
        Assert.Empty(player.CharacterUI.Notifications);
    }

    [Fact]
    public void DefeatHealsLivingEnemiesAndLeavesMortalityAndWearOnEachPlayer()
    {
        Character player = World.New();
        Character friend = World.Join(World.Spawn("Friend", 2f));
        World.Load();
        // This enemy is spawned after the load at x=500, far from both players, yet the defeat
        // still heals it.
        Character enemy = World.Spawn("Enemy", 500f, true);
        Character dead = World.Spawn("Dead", 5f, true);
        enemy.Stats.CurrentHealth = 10f;
        dead.Stats.CurrentHealth = 0f;
        // Give returns the friend's owned items of ID 1, and the first one is checked for wear.
        Item carried = World.Give(friend, 1)[0];

        new DefeatScenariosManager().OnAllPlayersDefeated();
        // The living enemy goes from 10 to 70, and the one at 0 is not healed.
        Assert.Equal(70f, enemy.Stats.CurrentHealth, 3);
        Assert.Equal(0f, dead.Stats.CurrentHealth);
        // Each player gets one to three -2057 items in the pouch, and none of them go into the
        // friend's bag.
        Assert.All(new[] { player, friend }, character =>
            Assert.InRange(character.Inventory.Pouch.Items.Count(item => item.ItemID == -2057), 1, 3));
        Assert.False(friend.Inventory.Bag.Items.Any(item => item.ItemID == -2057));
        // The asserted drop, measured from a durability of 100, lies between 1000 and 2999.
        Assert.InRange(100f - carried.CurrentDurability, 1000f, 2999f);
    }

    [Fact]
    public void DefeatPenaltiesOnlyOnTheHostWithOneToThreeMortalityInBothModes()
    {
        foreach (bool hardcore in new[] { false, true })
        {
            Character player = World.New();
            player.HardcoreMode = hardcore;
            // A separate seed per mode makes each mode's roll repeatable.
            UnityEngine.Random.InitState(hardcore ? 2 : 7);
            new DefeatScenariosManager().OnAllPlayersDefeated();
            Assert.InRange(player.Inventory.ItemCount(-2057), 1, 3);
        }

        // On a non-host nothing happens: the enemy keeps 10 health and no -2057 item is given.
        Character client = World.New(host: false);
        Character enemy = World.Spawn("Enemy", 5f, true);
        enemy.Stats.CurrentHealth = 10f;
        new DefeatScenariosManager().OnAllPlayersDefeated();
        Assert.Equal(10f, enemy.Stats.CurrentHealth);
        Assert.False(client.Inventory.OwnsItem(-2057));
    }

    [Fact]
    public void HardcoreDefeatIsANormalDefeatUntilAPlayerReachesMortalityFive()
    {
        Character player = World.New();
        Character friend = World.Join(World.Spawn("Friend", 2f));
        World.Load();
        player.HardcoreMode = true;
        // The same manager is reused, and its Outcome is read after each defeat.
        DefeatScenariosManager defeat = new DefeatScenariosManager();

        // At four levels on the friend, a hardcore defeat is still "Defeat". The fifth level turns
        // it into "Permadeath".
        World.AddMortality(friend, 4);
        defeat.OnAllPlayersDefeated();
        Assert.Equal("Defeat", defeat.Outcome);
        World.AddMortality(friend, 1);
        defeat.OnAllPlayersDefeated();
        Assert.Equal("Permadeath", defeat.Outcome);

        // This is a new world where only the joined friend has hardcore on, and the reused manager
        // is still expected to report "Permadeath".
        World.New();
        World.Join(World.Spawn("Hardcore friend", 2f)).HardcoreMode = true;
        World.Load();
        defeat.OnAllPlayersDefeated();
        Assert.Equal("Permadeath", defeat.Outcome);
    }

    [Fact]
    public void LocalPlayersLoseMoreCoinsOnDefeat()
    {
        Character player = World.New();
        Character remote = World.Spawn("Remote", 2f);
        player.Inventory.Money = remote.Inventory.Money = 1000;

        new DefeatCoinLost().Activate(player);
        new DefeatCoinLost().Activate(remote);
        // Out of 1000 coins, the local player loses 300 to 500 and the remote loses 50 to 100.
        Assert.InRange(1000 - player.Inventory.Money, 300, 500);
        Assert.InRange(1000 - remote.Inventory.Money, 50, 100);
    }

    [Fact]
    public void LocalPlayersGearTakesMoreDamageOnDefeat()
    {
        Character player = World.New();
        Character remote = World.Spawn("Remote", 2f);
        Item armour = player.Inventory.Equipment.m_equipmentSlots[0].EquippedItem = new Item { CurrentDurability = 1000f };
        Item remoteArmour = remote.Inventory.Equipment.m_equipmentSlots[0].EquippedItem = new Item { CurrentDurability = 1000f };

        new DefeatDamageEquipment().Activate(player);
        new DefeatDamageEquipment().Activate(remote);
        // From 1000 durability, the local armour loses 100 to 800 and the remote armour loses 5 to
        // 50.
        Assert.InRange(1000f - armour.CurrentDurability, 100f, 800f);
        Assert.InRange(1000f - remoteArmour.CurrentDurability, 5f, 50f);
    }

    [Fact]
    public void CleansingLiftsFourMortalityLevelsOrTwoInHardcore()
    {
        Character player = World.New();
        World.AddMortality(player, 10);
        // The item is never put in an inventory. Learning it as a skill is what applies its
        // effect.
        Item cleansing = ItemManager.Instance.GenerateItemNetwork(-2051);

        player.Inventory.SkillKnowledge.AddItem(cleansing);
        // Learning it takes 10 levels to 6. It is left unlearned and is removed from the item
        // manager.
        Assert.Equal(6, World.Mortality(player));
        Assert.False(player.Inventory.SkillKnowledge.IsItemLearned(-2051));
        Assert.Null(ItemManager.Instance.GetItem(cleansing.UID));

        player.HardcoreMode = true;
        // In hardcore mode, a second one removes only two levels, 6 to 4.
        player.Inventory.SkillKnowledge.AddItem(ItemManager.Instance.GenerateItemNetwork(-2051));
        Assert.Equal(4, World.Mortality(player));
    }

    [Fact]
    public void TheTrinketLiftsTenMortalityLevelsAndIsUsedUp()
    {
        Character player = World.New();
        World.AddMortality(player, 12);
        Item[] trinkets = World.Give(player, -2052, 2);

        // Using one of two -2052 items takes 12 levels to 2, uses up that one item and casts
        // DropCorpse.
        trinkets[0].Use(player);
        Assert.Equal(2, World.Mortality(player));
        Assert.Equal(1, player.Inventory.ItemCount(-2052));
        Assert.Equal(Character.SpellCastType.DropCorpse, player.LastSpellCast);
    }

    [Fact]
    public void TheHostAddsATrinketToADropOnlyWhenTheRollHits()
    {
        World.New();
        ItemContainer loot = new GameObject("Loot").AddComponent<ItemContainer>();
        // Seed 659 makes the host's roll hit, so -2053 is placed ahead of item 1. Seed 0 misses.
        UnityEngine.Random.InitState(659);
        new ItemDropper().GenerateItem(loot, new BasicItemDrop { ItemID = 1 }, 1);
        Assert.Equal(new[] { -2053, 1 }, loot.Items.Select(item => item.ItemID));

        loot = new GameObject("Loot").AddComponent<ItemContainer>();
        UnityEngine.Random.InitState(0);
        new ItemDropper().GenerateItem(loot, new BasicItemDrop { ItemID = 1 }, 1);
        Assert.Equal(new[] { 1 }, loot.Items.Select(item => item.ItemID));

        // On a client, the same hitting seed adds nothing.
        World.New(host: false);
        loot = new GameObject("Loot").AddComponent<ItemContainer>();
        UnityEngine.Random.InitState(659);
        new ItemDropper().GenerateItem(loot, new BasicItemDrop { ItemID = 1 }, 1);
        Assert.Equal(new[] { 1 }, loot.Items.Select(item => item.ItemID));
    }
}
