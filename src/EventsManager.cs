/*
 * Applies gameplay tweaks through Harmony patches on the game's stash, item, camping, weapon,
 * revive, death, repair and drop code, plus a one-time quest-event setup. Awake creates the player
 * lists and subscribes startItemsKill, which unsubscribes itself on first call. It adds a fixed
 * set of quest events unless the client is a non-master in a room. When per-city stashes are
 * enabled, opening a stash chest points the stash panel at a container looked up by area in
 * CityStashData and kept in _cachedStash. Every unpause clears that cache. Most other patches act
 * only for local players or the world host and read their odds and timings from HardcoreBalance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace HardcoreRebalance
{

    public static class EventsManager
    {
        /// <summary>
        /// Values are powers of two; RestingMenu_Show matches only the Guard name against menu
        /// children.
        /// </summary>
        private enum CampingActivities { None = 0, Sleep = 2, Guard = 4, Repair = 8 }


        internal static void Awake()
        {
            SL.OnGameplayResumedAfterLoading += startItemsKill;
            EventsManager.allPlayers = new List<Character>();
            EventsManager.oversleptPlayers = new List<Character>();
            EventsManager.wellPlayers = new List<Character>();
        }

        /// <summary>
        /// Handler runs on the first gameplay resume only, because it removes itself before doing
        /// anything else.
        /// </summary>
        private static void startItemsKill()
        {
            SL.OnGameplayResumedAfterLoading -= startItemsKill;

            // Non-master clients in a Photon room skip the setup, so only the master or an offline
            // session adds the events.
            if (PhotonNetwork.isNonMasterClientInRoom == true) {
                return;
            }

            // Static guard that keeps the events from being added twice in one process run.
            if (startStash == true) {
                return;
            }

            startStash = true;

            // Each listed quest event is added with a count of 1.
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("dlMPJtXDWU6R1YEfsezlSA"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("ypT9_eYB6UK2gnAaqJVA3g"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("EEdVb-dL10qjF70lw0UZKw"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("1iyLYN6eXUCQY9ZjD0kd1w"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("Q-U-VKV68Uezx3jM4ZB8Jg"), 1);
            QuestEventManager.Instance.AddEvent(QuestEventDictionary.GetQuestEvent("_P9lL0G5RUOfVC4ydwa1kQ"), 1);
        }
        
        static bool reviver = false;
                
        /// <summary>
        /// Point in the scene named "Levant" near which sleep kits may still be deployed inside a
        /// town.
        /// </summary>
        static Vector3 levantSlums = new Vector3(-160, 4.4f, 66);

        public static AreaManager areaManager;
        /// <summary>
        /// Read by ItemDropper_GenerateItem, which generates nothing while it is null.
        /// </summary>
        public static Character player;
        public static List<Character> allPlayers;
        private static int onlinePlayersNo;

        private static List<Character> oversleptPlayers;
        private static List<Character> wellPlayers;
        private const int minAmbush = 20;

        /// <summary>
        /// Clears the cached stash on every unpause, so the next TryGetStash looks the container up
        /// for the area now loaded.
        /// </summary>
        [HarmonyPatch(typeof(NetworkLevelLoader), "UnPauseGameplay")]
        public class NetworkLevelLoader_UnPauseGameplay
        {
            [HarmonyPostfix]
            public static void Postfix(NetworkLevelLoader __instance, string _identifier)
            {
                if (!HardcoreRebalanceBase.PerCityStashStored)
                    return;

                _cachedStash = null;
            }
        }

        /// <summary>
        /// Harmony fills this empty reverse-patch body with a copy of ItemContainer.ShowContent.
        /// Calling Reversefix runs that base logic directly, bypassing TreasureChest's version and
        /// the prefix below.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ItemContainer), nameof(ItemContainer.ShowContent))]
        public class ItemContainer_ShowContent
        {
            [HarmonyReversePatch]
            public static void Reversefix(ItemContainer __instance, Character _character) { }
        }


        #region City Stashes 
        /// <summary>
        /// When per-city stashes are on, this replaces TreasureChest.ShowContent entirely by
        /// returning false. For a stash-type chest it first points the stash panel at the area's
        /// container, if one is found. Whatever kind of chest it is, it then shows contents through
        /// the base ItemContainer logic.
        /// </summary>
        [HarmonyPatch(typeof(TreasureChest), "ShowContent")]
        public class TreasureChest_ShowContent
        {
            [HarmonyPrefix]
            public static bool Prefix(TreasureChest __instance, Character _character)
            {
                if (!HardcoreRebalanceBase.PerCityStashStored)
                    return true;

                if (__instance.SpecialType == ItemContainer.SpecialContainerTypes.Stash && TryGetStash(_character, out var stash))
                    _character.CharacterUI.StashPanel.SetStash(stash);

                ItemContainer_ShowContent.Reversefix(__instance, _character);
                return false;
            }
        }

        [HarmonyPatch(typeof(TreasureChest), nameof(TreasureChest.InitDrops))]
        public class TreasureChest_InitDrops
        {
            [HarmonyPostfix]
            public static void Postfix(TreasureChest __instance)
            {
                if (!HardcoreRebalanceBase.PerCityStashStored)
                    return;
            }
        }

        private static bool startStash = false;
        private static ItemContainer _cachedStash;

        /// <summary>
        /// Keyed by area ID. Item1 is the UID that TryGetStash passes to ItemManager.GetItem. The
        /// position arrays are not read by TryGetStash, and one entry has none.
        /// </summary>
        static readonly Dictionary<int, (string, Vector3[])> CityStashData = new Dictionary<int, (string, Vector3[])>()
        {
            [100] = (
                "ImqRiGAT80aE2WtUHfdcMw",
                new Vector3[]
                {
                    new Vector3(-367.85f, -1488.25f, 596.277f),
                    new Vector3(-373.539f, -1488.25f, 583.187f)
                }
            ),
            [500] = (
                "ImqRiGAT80aE2WtUHfdcMw",
                new Vector3[]
                {
                    new Vector3(-386.62f, -1493.132f, 773.86f),
                    new Vector3(-372.41f, -1493.132f, 773.86f),
                }
            ),
            [200] = (
                "ImqRiGAT80aE2WtUHfdcMw",
                new Vector3[]
                {
                    new Vector3(-371.628f, -1493.41f, 569.91f),
                }
            ),
            [300] = (
                "ZbPXNsPvlUeQVJRks3zBzg",
                new Vector3[]
                {
                    new Vector3(-369.28f, -1502.535f, 592.85f),
                    new Vector3(-380.53f, -1502.535f, 593.08f),
                }
            ),
            [400] = (
                "ImqRiGAT80aE2WtUHfdcMw",
                new Vector3[]
                {
                    new Vector3(-178.672f, -1515.915f, 597.934f),
                    new Vector3(-182.373f, -1515.915f, 606.291f),
                    new Vector3(-383.484f, -1504.82f, 583.343f),
                    new Vector3(-392.681f, -1504.82f, 586.551f),
                }
            ),
            [601] = (
                "IqUugGqBBkaOcQdRmhnMng", new Vector3[] {}
            ),
        };

        /// <summary>
        /// Looks up the stash only while the cache is empty and the current area has an entry. An
        /// area missing from CityStashData leaves stash null and returns false. Once cached, the
        /// same container is returned until the unpause patch clears it, whatever area the
        /// character is in.
        /// </summary>
        public static bool TryGetStash(Character character, out ItemContainer stash)
        {
            if (_cachedStash == null && AreaManager.Instance.CurrentArea != null
                && CityStashData.TryGetValue(AreaManager.Instance.CurrentArea.ID, out var data))
            {
                _cachedStash = (TreasureChest)ItemManager.Instance.GetItem(data.Item1);
            }

            stash = _cachedStash;
            return stash != null;
        }

        #endregion

        #region Items usage

        /// <summary>
        /// Learning item -2051 lowers the local player's Mortality level by 4, or by 2 in hardcore
        /// mode. The item is then destroyed and removed from skill knowledge, so each learn is
        /// consumed once.
        /// </summary>
        [HarmonyPatch(typeof(CharacterKnowledge), "AddItem")]
        public class CharacterKnowledge_AddItem
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterKnowledge __instance, Item _item, ref Character ___m_character)
            {
                Character character = ___m_character;
                if (character != null && character.IsLocalPlayer && _item.ItemID == -2051)
                {
                    int mortalityReduction = 4;
                    if (character.HardcoreMode)
                    {
                        mortalityReduction = 2;
                    }
                    character.StatusEffectMngr.ReduceStatusLevel(HardcoreEffects.Mortality.ToString(), mortalityReduction);

                    ItemManager.Instance.DestroyItem(_item.UID);
                    character.Inventory.SkillKnowledge.RemoveItem(_item);
                }
            }
        }

        [HarmonyPatch(typeof(Item), "Use", new Type[]
        {
            typeof(Character)
        })]
        public class Item_Usage
        {
            // For a local player, using item -2052 lowers Mortality by 10, removes one from the
            // inventory and plays a ring cast. The prefix returns true in every case, so the
            // game's Use still runs afterward.
            [HarmonyPrefix]
            public static bool Prefix(Item __instance, Character _character)
            {
                if (_character.IsLocalPlayer == false) {
                    return true;
                }

                if (__instance.ItemID == -2052) {
                    _character.StatusEffectMngr.ReduceStatusLevel(HardcoreEffects.Mortality.ToString(), 10);

                    _character.Inventory.RemoveItem(-2052, 1);
                    _character.SpellCastAnim(Character.SpellCastType.Ring, Character.SpellCastModifier.Immobilized, 0);
                }

                return true;
            }
        }

        #endregion

        #region Sleeping

        /// <summary>
        /// Blocks a local player from deploying a sleep kit in a town or city. The one exception is
        /// the Levant scene within 30 units of levantSlums.
        /// </summary>
        [HarmonyPatch(typeof(BasicDeployable), "TryDeploying", new Type[] { typeof(Character) })]
        public class BasicDeployable_TryDeploying
        {

            [HarmonyPrefix]
            public static bool Prefix(BasicDeployable __instance, Character _usingCharacter)
            {
                if (_usingCharacter == null) {
                    return true;
                }

                if (_usingCharacter.IsLocalPlayer == false) {
                    return true;
                }

                if (AreaManager.Instance.GetIsCurrentAreaTownOrCity() == true && __instance.Item.IsSleepKit) {
                    float dist = Vector3.Distance(levantSlums, _usingCharacter.transform.position);
                    if (SceneManagerHelper.ActiveSceneName == "Levant" && dist < 30) {
                        return true;
                    }
                    _usingCharacter.CharacterUI.ShowInfoNotification("Vagrancy is not allowed");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Before the resting menu shows with camping guard enabled, each activity child whose
        /// object name contains "Guard" is deactivated. This removes the guard option from the
        /// menu.
        /// </summary>
        [HarmonyPatch(typeof(RestingMenu), "Show")]
        public class RestingMenu_Show
        {
            [HarmonyPrefix]
            public static void Prefix(RestingMenu __instance)
            {
                if (!HardcoreRebalanceBase.CampingGuardStored)
                    return;

                Debug.Log("Showing Menu----");
                foreach (Transform child in __instance.m_restingActivitiesHolder.transform) {

                    var activities = ((CampingActivities[])Enum.GetValues(typeof(CampingActivities)))
                        .Where(a => a != CampingActivities.None);

                    foreach (var activity in activities) {
                        if (child.gameObject.name.Contains(CampingActivities.Guard.ToString())) {
                            child.gameObject.SetActive(false);
                        }
                    }
                }
                Debug.Log("Disabling Guard----");
            }
        }

        #endregion

        #region Weapons


        /// <summary>
        /// Item 5600010 in a local player's hands may break after each use. Random.Range(1, 101) on
        /// ints rolls 1 to 100, so a flintBreakChance of 15 breaks it on rolls 1–15, a 15% chance.
        /// Breaking removes one from the stack.
        /// </summary>
        [HarmonyPatch(typeof(Item), "OnUse")]
        public class Item_OnUse
        {
            [HarmonyPostfix]
            public static void Postfix(Item __instance, Character _targetChar)
            {
                if (__instance.ItemID != 5600010 || __instance.OwnerCharacter.IsLocalPlayer == false) {
                    return;
                }
                int roll = UnityEngine.Random.Range(1, 101);
                if (roll <= HardcoreBalance.flintBreakChance) {
                    __instance.RemoveQuantity(1);
                    __instance.m_ownerCharacter.CharacterUI.ShowInfoNotification("Flint and Steel broke on use.");
                }
            }
        }


        [HarmonyPatch(typeof(Character), "UpdateReviveInteraction")]
        public class Character_UpdateReviveInteraction
        {
            /// <summary>
            /// Runs as a postfix, so the hold time set here applies from the next revive
            /// interaction update on.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Character __instance)
            {
                if (__instance == null) {
                    return;
                }
                // Characters without a child named ReviveInteraction are left unchanged.
                Transform transform = __instance.transform.Find("ReviveInteraction");
                if (transform != null) {
                    transform.GetComponent<InteractionRevive>().HoldActivationTime = HardcoreBalance.reviveTimer;
                }
            }
        }

        #endregion

        #region On death

        /// <summary>
        /// Overwrites the effect's private coin-loss ranges just before Activate reads them, for
        /// local players only. The new values stay on that effect instance afterward.
        /// </summary>
        [HarmonyPatch(typeof(DefeatCoinLost), nameof(DefeatCoinLost.Activate))]
        public class DefeatCoinLost_Activate
        {
            [HarmonyPrefix]
            public static void Prefix(DefeatCoinLost __instance, Character _affectedCharacter, ref int ___m_minLostCoins, ref int ___m_maxLostCoins, ref int ___m_minPercentLost, ref int ___m_maxPerentLost)
            {
                if (_affectedCharacter == null || _affectedCharacter.IsLocalPlayer == false) {
                    return;
                }

                Debug.Log("lossing COINS");

                ___m_minLostCoins = 50;
                ___m_maxLostCoins = 500;
                ___m_minPercentLost = 30;
                ___m_maxPerentLost = 90;
            }
        }

        /// <summary>
        /// Same approach as the coin patch: a local player's defeat damages equipment by 100 to
        /// 800, written into the effect's private fields before Activate runs.
        /// </summary>
        [HarmonyPatch(typeof(DefeatDamageEquipment), nameof(DefeatDamageEquipment.Activate))]
        public class DefeatDamageEquipment_Activate
        {
            [HarmonyPrefix]
            public static void Prefix(DefeatDamageEquipment __instance, Character _affectedCharacter, ref int ___m_minDamage, ref int ___m_maxDamage)
            {
                if (_affectedCharacter == null || _affectedCharacter.IsLocalPlayer == false) {
                    return;
                }

                Debug.Log("breaking ARMOR");

                ___m_minDamage = 100;
                ___m_maxDamage = 800;
            }
        }

        #endregion

        #region Repair on rest

        /// <summary>
        /// Before the repair runs, flags every equipped item of a local player as RepairedInRest.
        /// Non-local characters, or a null slot array, only log an error line.
        /// </summary>
        [HarmonyPatch(typeof(CharacterEquipment), nameof(CharacterEquipment.RepairEquipment))]
        public class CharacterEquipment_RepairEquipment
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterEquipment __instance, bool _forceRepair, ref EquipmentSlot[] ___m_equipmentSlots)
            {
                if (__instance.m_character.IsLocalPlayer && ___m_equipmentSlots != null) {
                    foreach (var equipmentSlot in ___m_equipmentSlots) {
                        if (equipmentSlot != null && equipmentSlot.EquippedItem != null && equipmentSlot.HasItemEquipped) {
                            Debug.Log("SHOULD REPAIR: " + equipmentSlot.SlotName);
                            equipmentSlot.EquippedItem.RepairedInRest = true;
                        }
                    }
                } else Debug.Log("HARD ERROR ---------------");
            }
        }


        /// <summary>
        /// Clears the RepairedInRest flag on equipped items whose durability is 0 or below, undoing
        /// the flag set by CharacterEquipment_RepairEquipment for broken gear.
        /// </summary>
        [HarmonyPatch(typeof(CharacterEquipment), nameof(CharacterEquipment.RepairEquipmentAfterRest))]
        public class CharacterEquipment_RepairEquipmentAfterRest
        {
            [HarmonyPrefix]
            public static void Prefix(CharacterEquipment __instance, ref EquipmentSlot[] ___m_equipmentSlots)
            {
                if (__instance.m_character.IsLocalPlayer && ___m_equipmentSlots != null) {
                    foreach (var equipmentSlot in ___m_equipmentSlots) {
                        if (equipmentSlot != null && equipmentSlot.EquippedItem != null && equipmentSlot.HasItemEquipped) {
                            if (equipmentSlot.EquippedItem.CurrentDurability <= 0) {
                                equipmentSlot.EquippedItem.RepairedInRest = false;
                                Debug.Log("BROKEN ITEM: " + equipmentSlot.SlotName);
                            }
                        }
                    }
                } else Debug.Log("HARD ERROR ---------------");
            }
        }

        #endregion

        #region Trinket Drop

        /// <summary>
        /// Each GenerateItem call on the host rolls separately. Random.Range(1, 200) on ints yields
        /// 1 to 199, so a trinketDropChance of 10 adds item -2053 to the container about 10 in 199
        /// times, roughly 5%.
        /// </summary>
        [HarmonyPatch(typeof(ItemDropper), "GenerateItem")]
        public class ItemDropper_GenerateItem
        {
            [HarmonyPrefix]
            public static void Prefix(ItemDropper __instance, ItemContainer _container, BasicItemDrop _itemDrop, int _spawnAmount)
            {
                if (player != null && player.IsWorldHost && UnityEngine.Random.Range(1, 200) <= HardcoreBalance.trinketDropChance) {
                    ItemManager.Instance.GenerateItemNetwork(-2053).ChangeParent(_container.transform);
                }
            }
        }

        #endregion
    }
}
