/*
 * Adds hardcore death and survival rules to the game through Harmony patches and SideLoader load
 * events, with DeathManager holding the shared static state. When all players are defeated, the
 * host heals living AI and gives each player items -2057; Fixer later turns those items into
 * Mortality levels and strips learned blessings. The hardcore-death prefix then allows permanent
 * death only once some player has Mortality 5 or more. Other patches block sleeping in towns,
 * close city gates and sailing at night, hide the guard activity, add a flint break chance, set
 * the revive hold time, play animations when looting, raise defeat penalties, control rest
 * repairs, drop rare trinkets and swap the city stash. Awake must run first, since it creates the
 * player lists and hooks the load events that fill player and allPlayers.
 */
using HarmonyLib;
using SideLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HardcoreRebalance
{
    public static class DeathManager
    {
        private static bool reviver = false;
        /// <summary>
        /// Kept as a lookup for the other patches: Fixer sets player to the first local character
        /// and rebuilds allPlayers from the lobby, and the defeat and permadeath patches read both.
        /// </summary>
        public static AreaManager areaManager;
        public static Character player;
        public static List<Character> allPlayers;

        /// <summary>
        /// The lobby size seen by the last Fixer run, which Update compares against to notice
        /// players joining or leaving.
        /// </summary>
        private static int onlinePlayersNo;
        private static List<Character> oversleptPlayers;
        private static List<Character> wellPlayers;

        /// <summary>
        /// Set by startItemsKill so its quest events are added only once, even if the method is
        /// reached again.
        /// </summary>
        private static bool startStash;
        /// <summary>
        /// The stash container for the current area, filled on first lookup by TryGetStash and
        /// cleared by the UnPauseGameplay postfix so the next area looks up its own chest.
        /// </summary>
        private static ItemContainer _cachedStash;

        /// <summary>
        /// Centre of the one spot where sleep kits may still be deployed inside a town; the
        /// vagrancy patch allows it within 30 units of this point in the Levant scene.
        /// </summary>
        private static Vector3 levantSlums = new Vector3(-160, 4.4f, 66);

        /// <summary>
        /// Out of a roll from 1 to 199, so a value of 1 gives each GenerateItem call a 1 in 199
        /// chance of an extra trinket.
        /// </summary>
        private static int trinketDropChance = 1;

        /// <summary>
        /// Share of MaxHealth given back to every living AI when all players are defeated; an enemy
        /// with 200 max health regains 120.
        /// </summary>
        private static float deathEnemyHealMult = 0.6f;
        /// <summary>
        /// Percent chance, compared against a roll from 1 to 100, that item 5600010 loses one unit
        /// after use.
        /// </summary>
        private static int flintBreakChance = 30;
        /// <summary>
        /// Written into every revive interaction's HoldActivationTime after each
        /// UpdateReviveInteraction call.
        /// </summary>
        private static float reviveTimer = 4f;
        
        private static int minAmbush = 20;

        /// <summary>
        /// Creates the three lists and hooks both handlers to the load event; until Fixer has run,
        /// player stays null and Update returns at once.
        /// </summary>
        internal static void Awake()
        {
            SL.OnGameplayResumedAfterLoading += Fixer;
            SL.OnGameplayResumedAfterLoading += startItemsKill;

            allPlayers = new List<Character>();
            oversleptPlayers = new List<Character>();
            wellPlayers = new List<Character>();
        }

        /// <summary>
        /// Rebuilds allPlayers from the lobby, then, for each local player holding items -2057,
        /// adds one Mortality level per item, removes the items and removes every learned skill
        /// whose ID is in Blessings. With three items the status is added three times, so Mortality
        /// climbs by three before the items are taken away.
        /// </summary>
        private static void Fixer()
        {
            player = CharacterManager.Instance.GetFirstLocalCharacter();
            Debug.Log("--------------FIXER--------------");


            // Saved before the rebuild so Update can compare later lobby counts to this one.
            onlinePlayersNo = Global.Lobby.PlayersInLobby.Count;

            // Cleared first so players who left do not stay in the list when it is refilled from
            // the lobby.
            allPlayers.Clear();

            foreach (PlayerSystem p in Global.Lobby.PlayersInLobby)
            {
                allPlayers.Add(p.ControlledCharacter);
            }

            foreach (Character c in allPlayers)
            {
                // Only local players are processed, so each client converts its own characters'
                // items and no character is handled twice across machines.
                if (c.Inventory.OwnsItem(-2057) && c.IsLocalPlayer)
                {
                    int mortals = c.Inventory.ItemCount(-2057);

                    for (int i = 0; i < mortals; i++)
                    {
                        c.StatusEffectMngr.AddStatusEffect(HardcoreEffects.Mortality.ToString());
                    }
                    // Removed only after all status levels are added, so the loop count is taken
                    // from the full stack.
                    c.Inventory.RemoveItem(-2057, mortals);

                    bool notification = false;
                    // Every Blessings value is checked, and any learned one is destroyed as an
                    // item and also dropped from skill knowledge.
                    foreach (Blessings blessingId in Enum.GetValues(typeof(Blessings)))
                    {
                        if (c.Inventory.SkillKnowledge.IsItemLearned((int)blessingId))
                        {
                            Item blessing = c.Inventory.SkillKnowledge.GetItemFromItemID((int)blessingId);
                            ItemManager.Instance.DestroyItem(blessing);
                            c.Inventory.SkillKnowledge.RemoveItem(blessing);
                            notification = true;
                        }
                    }

                    // One notification covers all the blessings removed, and none shows when no
                    // blessing was learned.
                    if (notification != false)
                        c.CharacterUI.ShowInfoNotification("Blessings lost");
                }
            }
        }

        /// <summary>
        /// Reruns Fixer whenever the lobby count differs from the saved count or from the size of
        /// allPlayers, so a join or leave rebuilds the list and converts any pending -2057 items.
        /// </summary>
        internal static void Update()
        {
            if (player == null)
                return;

            if(Global.Lobby.PlayersInLobby != null)
            {
                if (onlinePlayersNo != Global.Lobby.PlayersInLobby.Count || allPlayers.Count != Global.Lobby.PlayersInLobby.Count)
                    Fixer();
            }
        }

        //PERSISTENT HARDCORE ITEMS
        static void startItemsKill()
        {
            // Unhooks itself first, so it runs on the first load only, even on the paths that
            // return early.
            SL.OnGameplayResumedAfterLoading -= startItemsKill;
            // Only the master client or a solo game adds the quest events; a non-master client
            // leaves them to the host.
            if (PhotonNetwork.isNonMasterClientInRoom)
                return;
            if (startStash)
                return;
            startStash = true;
            // Each of the six quest events is added once with a stack of 1.
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("dlMPJtXDWU6R1YEfsezlSA"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("ypT9_eYB6UK2gnAaqJVA3g"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("EEdVb-dL10qjF70lw0UZKw"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("1iyLYN6eXUCQY9ZjD0kd1w"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("Q-U-VKV68Uezx3jM4ZB8Jg"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("_P9lL0G5RUOfVC4ydwa1kQ"), 1);
        }

        /// <summary>
        /// Maps each city area to the identifier of the chest used as its stash and a set of
        /// positions; TryGetStash looks up this table by casting the current area ID to AreaEnum.
        /// </summary>
        private static readonly Dictionary<AreaManager.AreaEnum, (string ChestIdentifier, Vector3[] positions)> CityStashData =
            new Dictionary<AreaManager.AreaEnum, (string, Vector3[])>
        {
            // Cierzo
            [AreaManager.AreaEnum.CierzoVillage]       = ("ImqRiGAT80aE2WtUHfdcMw", new[] { new Vector3(-367.85f, -1488.25f, 596.277f), new Vector3(-373.539f, -1488.25f, 583.187f) }),
            
            // Berg
            [AreaManager.AreaEnum.Berg]                = ("ImqRiGAT80aE2WtUHfdcMw", new[] { new Vector3(-386.620f, -1493.132f, 773.86f), new Vector3(-372.410f, -1493.132f, 773.86f) }),
            
            // Monsoon
            [AreaManager.AreaEnum.Monsoon]             = ("ImqRiGAT80aE2WtUHfdcMw", new[] { new Vector3(-371.628f, -1493.41f, 569.91f) }),
            
            // Levant
            [AreaManager.AreaEnum.Levant]              = ("ZbPXNsPvlUeQVJRks3zBzg", new[] { new Vector3(-369.280f, -1502.535f, 592.85f), new Vector3(-380.530f, -1502.535f, 593.080f) }),
            
            // Harmattan
            [AreaManager.AreaEnum.Harmattan]           = ("ImqRiGAT80aE2WtUHfdcMw", new[] { new Vector3(-178.672f, -1515.915f, 597.934f), new Vector3(-182.373f, -1515.915f, 606.291f), new Vector3(-383.484f, -1504.820f, 583.343f), new Vector3(-392.681f, -1504.820f, 586.551f) }),
            
            // New Sirocco
            [AreaManager.AreaEnum.NewSirocco]          = ("IqUugGqBBkaOcQdRmhnMng", new Vector3[0]) 
        };

        [HarmonyPatch(typeof(NetworkLevelLoader), "UnPauseGameplay")]
        public class NetworkLevelLoader_UnPauseGameplay
        {
            /// <summary>
            /// Runs after gameplay unpauses following a load and, when PerCityStash is enabled,
            /// clears the cached stash so the new area resolves its own chest.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(NetworkLevelLoader __instance, string _identifier)
            {
                if (!HardcoreRebalanceBase.PerCityStash.Value)
                {
                    return;
                }
                _cachedStash = null;
            }
        }

        /// <summary>
        /// Returns the cached stash, or on a cache miss looks up the current area in CityStashData
        /// and fetches that chest by identifier and caches it. It returns false when there is no
        /// current area, the area is not in the table or no item matches the identifier; while the
        /// cache is empty each call tries the lookup again.
        /// </summary>
        public static bool TryGetStash(Character character, out ItemContainer stash)
        {
            if (_cachedStash == null && AreaManager.Instance.CurrentArea != null && CityStashData.TryGetValue((AreaManager.AreaEnum)AreaManager.Instance.CurrentArea.ID, out var stashData))
            {
                // The cast to TreasureChest assumes the identifier names a chest; a null result
                // leaves the cache empty so a later call looks it up again.
                _cachedStash = (TreasureChest)ItemManager.Instance.GetItem(stashData.ChestIdentifier);
            }
            stash = _cachedStash;

            return stash != null;
        }

        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch(typeof(ItemContainer), nameof(ItemContainer.ShowContent))]
        public class ItemContainer_ShowContent
        {
            /// <summary>
            /// Harmony fills this empty body with a copy of the original ItemContainer.ShowContent,
            /// so calling it runs the base container behaviour without TreasureChest's own
            /// override.
            /// </summary>
            [HarmonyReversePatch(HarmonyReversePatchType.Original)]
            public static void Reversefix(ItemContainer __instance, Character _character)
            {
            }
        }

        [HarmonyPatch(typeof(TreasureChest), "ShowContent")]
        public class TreasureChest_ShowContent
        {
            /// <summary>
            /// With PerCityStash on, it replaces TreasureChest.ShowContent for every chest: a city
            /// stash first points the stash panel at the area's chest, and then any chest runs the
            /// base ItemContainer.ShowContent. Returning false skips the TreasureChest version.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(TreasureChest __instance, Character _character)
            {
                if (!HardcoreRebalanceBase.PerCityStash.Value)
                {
                    return true;
                }
                // When no stash is found for the area, the panel is left unchanged but the base
                // show still runs.
                if (__instance.SpecialType == ItemContainer.SpecialContainerTypes.CityStash && TryGetStash(_character, out ItemContainer stash))
                {
                    _character.CharacterUI.StashPanel.SetStash(stash);
                }
                ItemContainer_ShowContent.Reversefix(__instance, _character);
                return false;
            }
        }

        [HarmonyPatch(typeof(TreasureChest), "InitDrops")]
        public class TreasureChest_InitDrops
        {
            [HarmonyPostfix]
            public static void Postfix(TreasureChest __instance)
            {
                if (!HardcoreRebalanceBase.PerCityStash.Value)
                {
                    return;
                }
            }
        }

        //DIMINISHING RETURNS SYSTEM
        [HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
        public class CharacterKnowledge_AddItem
        {
            /// <summary>
            /// Catches skill item -2051 as it is learned by a local player, lowers Mortality by 4,
            /// or by 2 in hardcore mode, and then destroys the item and removes it from knowledge
            /// so it does not stay as a learned skill.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
            {
                // ___m_character is the private field that Harmony injects, holding the character
                // this knowledge belongs to.
                Character character = ___m_character;
                if (character != null && character.IsLocalPlayer && _item.ItemID == -2051)
                {
                    int mortalityReduction = 4;
                    if (character.HardcoreMode)
                        mortalityReduction = 2;
                    character.StatusEffectMngr.ReduceStatusLevel(HardcoreEffects.Mortality.ToString(), mortalityReduction);
                    ItemManager.Instance.DestroyItem(_item.UID);
                    character.Inventory.SkillKnowledge.RemoveItem(_item);
                }
            }
        }
        
        //MORTALITY HIDE
        [HarmonyPatch(typeof(Item), "Use", new Type[]
        {
            typeof(Character)
        })]
        public class Item_Usage
        {
            // When a local player uses item -2052, it removes 10 Mortality levels, takes one -2052
            // from the inventory and plays the DropCorpse cast animation. It returns true in every
            // case, so the game's own Use still runs afterwards.
            [HarmonyPrefix]
            public static bool Prefix(Item __instance, Character _character)
            {
                if (!_character.IsLocalPlayer)
                    return true;
                
                if (__instance.ItemID == -2052)
                {
                    _character.StatusEffectMngr.ReduceStatusLevel(HardcoreEffects.Mortality.ToString(), 10);
                    _character.Inventory.RemoveItem(-2052, 1);
                    _character.SpellCastAnim(Character.SpellCastType.DropCorpse, Character.SpellCastModifier.NONE, 0);
                }
                return true;
            }
        }
        
        //VAGRANCY BLOCK
        [HarmonyPatch(typeof(BasicDeployable), "TryDeploying", new Type[]
        {
            typeof(Character)
        })]
        public class BasicDeployable_TryDeploying
        {
            // Stops sleep kits from being deployed in any town or city, showing a notice, with one
            // exception inside the Levant scene within 30 units of levantSlums. Other deployables,
            // non-local users and areas outside towns are left to the original method.
            [HarmonyPrefix]
            public static bool Prefix(BasicDeployable __instance, Character _usingCharacter)
            {
                if (_usingCharacter == null || !_usingCharacter.IsLocalPlayer)
                    return true;
                if (!AreaManager.Instance.GetIsCurrentAreaTownOrCity()) 
                    return true;
                
                if (__instance.Item.IsSleepKit)
                {
                    // Both tests must pass: a point 25 units from levantSlums in the Levant scene
                    // is allowed, while the same distance in another scene is not.
                    if (Vector3.Distance(levantSlums, _usingCharacter.transform.position) < 30f && SceneManagerHelper.ActiveSceneName == "Levant")
                        return true;
                    
                    _usingCharacter.CharacterUI.ShowInfoNotification("Vagrancy is not allowed");
                    return false;
                }
                
                return true;
            }
        }
        
        //CITY NIGHT CURFEW
        [HarmonyPatch(typeof(CharacterManager), "RequestAreaSwitch")]
        public class CharacterManager_RequestAreaSwitch
        {
            /// <summary>
            /// Between 20:00 and 04:00 it refuses four gate transitions into cities from their
            /// neighbouring regions and the sea trip from the marsh to Monsoon, showing a notice
            /// and skipping the original switch. Because &amp;&amp; binds tighter than ||, each
            /// scene pair is tested as one unit.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(CharacterManager __instance, Character _character, Area _areaToSwitchTo, int _longTravelTime, int _spawnPoint, float _offset, string _overrideLocKey)
            {
                UnityEngine.Debug.Log("Time is: " + EnvironmentConditions.Instance.TimeOfDay);
                // Both bounds are strict: a time of 21.5 or 3.9 is night, while exactly 20 or 4
                // still lets travel through.
                if (EnvironmentConditions.Instance.TimeOfDay > 20 || EnvironmentConditions.Instance.TimeOfDay < 4)
                {
                    if (_areaToSwitchTo.SceneName == "Levant" && SceneManagerHelper.ActiveSceneName == "Abrassar" || _areaToSwitchTo.SceneName == "CierzoNewTerrain" && SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain" || 
                        _areaToSwitchTo.SceneName == "Berg" && SceneManagerHelper.ActiveSceneName == "Emercar" || _areaToSwitchTo.SceneName == "Harmattan" && SceneManagerHelper.ActiveSceneName == "AntiqueField")
                    {
                        _character.CharacterUI.ShowInfoNotification("Gates are closed at night...");
                        return false;
                    }
                    if (_areaToSwitchTo.SceneName == "Monsoon" && SceneManagerHelper.ActiveSceneName == "HallowedMarshNewTerrain")
                    {
                        _character.CharacterUI.ShowInfoNotification("No sailing at night...");
                        return false;
                    }
                }
                return true;
            }
        }
        
        //GUARDING REMOVAL
        [HarmonyPatch(typeof(RestingMenu), "Show")]
        public class RestingMenu_Show
        {
            /// <summary>
            /// With CampingGuard enabled, it deactivates every child of the resting activities
            /// holder whose GameObject name contains "Guard" before the menu shows; a void prefix
            /// lets the original Show run afterwards.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(RestingMenu __instance)
            {
                if (!HardcoreRebalanceBase.CampingGuard.Value)
                    return;
                UnityEngine.Debug.Log("Showing Menu----");
                foreach (UnityEngine.Transform transform in __instance.m_restingActivitiesHolder.transform)
                {
                    foreach (DeathManager.CampingActivities campingActivities in new DeathManager.CampingActivities[]
                    {
                        DeathManager.CampingActivities.Sleep,
                        DeathManager.CampingActivities.Guard,
                        DeathManager.CampingActivities.Repair
                    })
                    {
                        // The test always compares against Guard, so only guard entries are hidden
                        // on any pass of the inner loop.
                        if (transform.gameObject.name.Contains(DeathManager.CampingActivities.Guard.ToString()))
                        {
                            transform.gameObject.SetActive(false);
                        }
                    }
                }
                UnityEngine.Debug.Log("Disabling Guard----");
            }
        }
        
        //LEATHER FLINT AND STEEL BREAK CHANCE
        [HarmonyPatch(typeof(Item), "OnUse")]
        public class Item_OnUse
        {
            [HarmonyPostfix]
            public static void Postfix(Item __instance, Character _targetChar)
            {
                // Only item 5600010 used by a local owner is checked; every other item returns
                // before the roll.
                if (__instance.ItemID != 5600010 || !__instance.OwnerCharacter.IsLocalPlayer)
                    return;

                // Range(1, 101) with int bounds gives 1 to 100, so with flintBreakChance 30 a roll
                // of 1 to 30 breaks one unit, which is 30 percent.
                if (UnityEngine.Random.Range(1, 101) <= DeathManager.flintBreakChance)
                {
                    __instance.RemoveQuantity(1);
                    __instance.m_ownerCharacter.CharacterUI.ShowInfoNotification("Flint and Steel broke on use.");
                }
            }
        }
        
        //REVIVE TIMER CONTROL
        [HarmonyPatch(typeof(Character), "UpdateReviveInteraction")]
        public class Character_UpdateReviveInteraction
        {
            /// <summary>
            /// Sets the hold time of the child "ReviveInteraction" after every revive update, which
            /// overrides whatever value the original update left there.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Character __instance)
            {
                if (__instance == null)
                    return;
                
                UnityEngine.Transform transform = __instance.transform.Find("ReviveInteraction");
                if (transform != null)
                {
                    transform.GetComponent<InteractionRevive>().HoldActivationTime = DeathManager.reviveTimer;
                }
            }
        }
        
        
        //RESTRICT LOOTING WHILE COMBAT
        [HarmonyPatch(typeof(InteractionTriggerBase), "TryActivateBasicAction", new Type[]
        {
            typeof(Character),
            typeof(int)
        })]
        public class InteractionTriggerBase_TryActivateBasicAction
        {
            // Only for the master client or a solo game, and when the interaction opens a
            // container or takes an item: it plays a Gather, Inspiration or PickUp animation and,
            // in combat, sheathes the weapon and shows a warning when looting a container. It
            // returns true on every path, so the interaction is never blocked, only delayed
            // visually.
            [HarmonyPrefix]
            public static bool Prefix(InteractionTriggerBase __instance, Character _character, int _toggleState)
            {
                // Non-master clients and a missing character skip all animation handling.
                if (PhotonNetwork.isNonMasterClientInRoom || !_character)
                    return true;

                if (__instance.CurrentTriggerManager as InteractionActivator)
                {
                    InteractionActivator interactionActivator = __instance.CurrentTriggerManager as InteractionActivator;
                    if (interactionActivator.BasicInteraction != null)
                    {
                        IInteraction basicInteraction = interactionActivator.BasicInteraction;
                        
                        // In combat, opening a container shows the warning and plays Inspiration;
                        // out of combat, Gather plays only when the PickupAnim setting is on.
                        if (basicInteraction is InteractionOpenContainer)
                        {
                            if (_character.InCombat)
                            {
                                _character.CharacterUI.ShowInfoNotification("It's dangerous to loot in combat...");
                                _character.SendSheathe(false);
                                _character.SpellCastAnim(Character.SpellCastType.Inspiration, Character.SpellCastModifier.NONE, 0);
                            }
                            else if (HardcoreRebalanceBase.PickupAnim.Value)
                                _character.SpellCastAnim(Character.SpellCastType.Gather, Character.SpellCastModifier.NONE, 0);
                            return true;
                        }
                        // Taking an item in combat sheathes and plays Gather, while out of combat
                        // PickUp plays only when PickupAnim is on.
                        if (basicInteraction is InteractionTake)
                        {
                            if (_character.InCombat)
                            {
                                _character.SendSheathe(false);
                                _character.SpellCastAnim(Character.SpellCastType.Gather, Character.SpellCastModifier.NONE, 0);
                            }
                            else if (HardcoreRebalanceBase.PickupAnim.Value)
                                _character.SpellCastAnim(Character.SpellCastType.PickUp, Character.SpellCastModifier.NONE, 0);
                            return true;
                        }
                    }
                }
                return true;
            }
        }
        
        
        [HarmonyPatch(typeof(DefeatCoinLost), "Activate")]
        public class DefeatCoinLost_Activate
        {
            /// <summary>
            /// Before a local player's coin loss runs, it overwrites the injected private fields of
            /// this DefeatCoinLost instance with 50 to 500 coins and 30 to 90 percent. The values
            /// stay on the instance once written.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(DefeatCoinLost __instance, Character _affectedCharacter, ref int ___m_minLostCoins, ref int ___m_maxLostCoins, ref int ___m_minPercentLost, ref int ___m_maxPerentLost)
            {
                if (_affectedCharacter != null && _affectedCharacter.IsLocalPlayer)
                {
                    UnityEngine.Debug.Log("lossing COINS");
                    ___m_minLostCoins = 50;
                    ___m_maxLostCoins = 500;
                    ___m_minPercentLost = 30;
                    ___m_maxPerentLost = 90;
                }
            }
        }
        
        
        [HarmonyPatch(typeof(DefeatDamageEquipment), "Activate")]
        public class DefeatDamageEquipment_Activate
        {
            /// <summary>
            /// Before a local player's equipment damage on defeat, it sets the instance's damage
            /// range to 100 to 800 through the injected private fields.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(DefeatDamageEquipment __instance, Character _affectedCharacter, ref int ___m_minDamage, ref int ___m_maxDamage)
            {
                if (_affectedCharacter != null && _affectedCharacter.IsLocalPlayer)
                {
                    UnityEngine.Debug.Log("breaking ARMOR");
                    ___m_minDamage = 100;
                    ___m_maxDamage = 800;
                }
            }
        }

        [HarmonyPatch(typeof(CharacterEquipment), "RepairEquipment")]
        public class CharacterEquipment_RepairEquipment
        {
            /// <summary>
            /// For a local character, it flags each slot that holds an equipped item with
            /// RepairedInRest = true before the original repair runs; a non-local character or
            /// missing slots only log an error line.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(CharacterEquipment __instance, bool _forceRepair, ref EquipmentSlot[] ___m_equipmentSlots)
            {
                if (__instance.m_character.IsLocalPlayer && ___m_equipmentSlots != null)
                {
                    foreach (EquipmentSlot equipmentSlot in ___m_equipmentSlots)
                    {
                        if (equipmentSlot != null && equipmentSlot.EquippedItem != null && equipmentSlot.HasItemEquipped)
                        {
                            UnityEngine.Debug.Log("SHOULD REPAIR: " + equipmentSlot.SlotName);
                            equipmentSlot.EquippedItem.RepairedInRest = true;
                        }
                    }
                }
                else
                    UnityEngine.Debug.Log("HARD ERROR ---------------");
            }
        }
        
        [HarmonyPatch(typeof(CharacterEquipment), "RepairEquipmentAfterRest")]
        public class CharacterEquipment_RepairEquipmentAfterRest
        {
            /// <summary>
            /// For a local character, it clears RepairedInRest on each equipped item whose
            /// durability is 0 or below, leaving the flag as set elsewhere for items with
            /// durability above zero.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(CharacterEquipment __instance, ref EquipmentSlot[] ___m_equipmentSlots)
            {
                if (__instance.m_character.IsLocalPlayer && ___m_equipmentSlots != null)
                {
                    foreach (EquipmentSlot equipmentSlot in ___m_equipmentSlots)
                    {
                        if (equipmentSlot != null && equipmentSlot.EquippedItem != null && equipmentSlot.HasItemEquipped && equipmentSlot.EquippedItem.CurrentDurability <= 0f)
                        {
                            equipmentSlot.EquippedItem.RepairedInRest = false;
                            UnityEngine.Debug.Log("BROKEN ITEM: " + equipmentSlot.SlotName);
                        }
                    }
                }
                else
                    UnityEngine.Debug.Log("HARD ERROR ---------------");
            }
        }
        
        
        [HarmonyPatch(typeof(DefeatScenariosManager), "OnAllPlayersDefeated")]
        public class DefeatScenariosManager_OnAllPlayersDefeated
        {
            /// <summary>
            /// Runs only on the world host, and reads DeathManager.player, so Fixer must already
            /// have set it. Every living AI regains deathEnemyHealMult of its max health, and each
            /// player in allPlayers gets one to three -2057 items moved into the pouch and a hit to
            /// the inventory of 1000 to 2999.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(DefeatScenariosManager __instance)
            {
                if (DeathManager.player.IsWorldHost)
                {
                    foreach (Character character in CharacterManager.Instance.Characters.Values)
                    {
                        // Dead AI are skipped, so a defeat heals only enemies still standing.
                        if (character.IsAI && character.Stats.CurrentHealth > 0f)
                        {
                            character.Stats.AffectHealth(character.Stats.MaxHealth * DeathManager.deathEnemyHealMult);
                        }
                    }
                    // The prefab is fetched once and reused for every player in the loop.
                    Item itemPrefab = ResourcesPrefabManager.Instance.GetItemPrefab(-2057);
                    foreach (Character c in DeathManager.allPlayers)
                    {
                        int mortalityItems = 0;
                        // Range with int bounds excludes the upper bound, so roll is 1 to 10.
                        // Hardcore: 1-4 gives 1 item (40%), 5-9 gives 2 (50%), 10 gives 3 (10%).
                        // Otherwise: 1-7 gives 1 (70%), 8-9 gives 2 (20%), 10 gives 3 (10%).
                        int roll = UnityEngine.Random.Range(1, 11);
                        if (c.HardcoreMode)
                        {
                            if (roll <= 4)
                                mortalityItems = 1;
                            else if (roll > 9)
                                mortalityItems = 3;
                            else
                                mortalityItems = 2;
                        }
                        else if (roll <= 7)
                            mortalityItems = 1;
                        else if (roll > 9)
                            mortalityItems = 3;
                        else
                            mortalityItems = 2;
                        c.Inventory.GenerateItem(itemPrefab, mortalityItems, false);
                        // Every owned -2057 item is moved, including any left from earlier
                        // defeats, so Fixer later counts them all.
                        foreach (Item item in c.Inventory.GetOwnedItems(-2057))
                        {
                            c.Inventory.TakeItemToPouch(item);
                        }
                        // Range(1000, 3000) with int bounds yields 1000 to 2999 as the hit value
                        // passed to the inventory.
                        int inventoryDamage = UnityEngine.Random.Range(1000, 3000);
                        c.Inventory.OnCharacterReceivedHit(inventoryDamage, false);
                    }
                }
            }
        }
        
        [HarmonyPatch(typeof(DefeatScenariosManager), "DefeatHardcoreDeath")]
        public class DefeatScenariosManager_DefeatHardcoreDeath
        {
            /// <summary>
            /// When the local first player is in hardcore mode and no one in allPlayers has
            /// Mortality 5 or more, it calls StartDefeat by name and returns false, so the normal
            /// defeat runs instead of the permanent death. Otherwise it returns true and the
            /// original hardcore death proceeds.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(DefeatScenariosManager __instance)
            {
                if (DeathManager.player.HardcoreMode)
                {
                    bool preventPermadeath = true;
                    // preventPermadeath stays true only while no player has reached Mortality level 5; one
                    // player at 5 or more is enough to let the permanent hardcore death proceed.
                    foreach (Character character in DeathManager.allPlayers)
                    {
                        if (preventPermadeath && character.StatusEffectMngr.GetStatusLevel(HardcoreEffects.Mortality.ToString()) >= 5)
                        {
                            preventPermadeath = false;
                        }
                    }
                    UnityEngine.Debug.Log("STOP DEATH CHECK ---------------------");
                    if (preventPermadeath)
                    {
                        UnityEngine.Debug.Log("STOPING PERMADEATH-----------------------------------------");
                        At.Invoke(__instance, "StartDefeat");
                        return false;
                    }
                    return true;
                }
                return true;
            }
        }
        
        //TRINKET DROPS
        [HarmonyPatch(typeof(ItemDropper), "GenerateItem")]
        public class ItemDropper_GenerateItem
        {
            /// <summary>
            /// On the world host, each call to GenerateItem has a 1 in 199 chance to create item
            /// -2053 over the network and parent it to the target container; a void prefix lets the
            /// original drop generation run as well.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(ItemDropper __instance, ItemContainer _container, BasicItemDrop _itemDrop, int _spawnAmount)
            {
                if (DeathManager.player != null && DeathManager.player.IsWorldHost && UnityEngine.Random.Range(1, 200) <= DeathManager.trinketDropChance)
                {
                    ItemManager.Instance.GenerateItemNetwork(-2053).ChangeParent(_container.transform);
                }
            }
        }

        /// <summary>
        /// Flag-style values for resting activities; the resting menu patch matches child names
        /// against the Guard name only.
        /// </summary>
        private enum CampingActivities
        {
            None,
            Sleep = 2,
            Guard = 4,
            Repair = 8
        }
    }
}
