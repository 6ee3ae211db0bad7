/*
 * Rebalances combat and enemy AI through Harmony patches on game methods and two host-side
 * coroutines. Awake creates the shared collections and subscribes Fixer, then NerfStability, to
 * the gameplay-resumed event. Fixer records the first local character in player and rebuilds
 * allPlayers from the lobby. On the world host it also restarts the enemy pull loop and runs a
 * one-shot heal pass. Update reruns Fixer whenever the lobby size no longer matches the stored
 * counts. The hit and stability patches read player and allPlayers, so they rely on Fixer having
 * run, and AIFix copies the static detection values onto each enemy as its AI preset is applied.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace HardcoreRebalance
{
    public static class AIManager
    {

        /// <summary>
        /// First local character, set by Fixer. OnReceiveHit, AIFix, EnemyHealer and EnemyPull read
        /// it, and Update does nothing while it is null.
        /// </summary>
        static Character player;

        /// <summary>
        /// The view, hearing and suspicion values below are copied onto every AICEnemyDetection by
        /// AIFix when enhanced AI is enabled.
        /// </summary>
        private static float goodViewAngle = 40.0f;
        private static float viewAngle = 160.0f;
        private static float viewRange = 80.0f;

        private static float viewVisDetect = 80.0f;
        private static float lowViewRange = 35.0f;

        private static float suspiciousMult = 20;
        private static float suspiciousDelay = 10;

        private static float hearingDetect = 30f;
        private static float hearingDetectRange = 50f;

        private static float chanceToSwitchTargetOnHurt = 80f;

        /// <summary>
        /// Lobby size at the last Fixer run. Update compares it with the live count to notice
        /// players joining or leaving.
        /// </summary>
        private static int playersNo = 0;

        private static int counterNum = 0;

        private static int botRegenTimer = 20;

        /// <summary>
        /// One radius serves three uses: scaling AI-on-AI damage, and the enemy searches around
        /// players in EnemyPull and EnemyHealer. With botDmgMult 0.2, a 50-damage AI-on-AI hit near
        /// a player becomes 10.
        /// </summary>
        private static float botDmgRange = 40;
        private static float botDmgMult = 0.2f;

        /// <summary>
        /// Two slots: [0] holds the first local character and [1] any other local character in the
        /// lobby.
        /// </summary>
        static Character[] players;

        private static List<Character> allPlayers;

        private static List<UID> enemyHOTs;
        private static List<int> enemyTimers;
        
        /// <summary>
        /// Upper bound, in seconds, of the random wait EnemyPull takes before checking each nearby
        /// enemy; Random.Range(0.1f, 3) picks a float in that span.
        /// </summary>
        private static int pullEnemiesTimer = 3;
        
        /// <summary>
        /// Must run before the first gameplay resume, because Fixer and the patches use the
        /// collections created here. Delegates run in subscription order, so Fixer runs before
        /// NerfStability.
        /// </summary>
        internal static void Awake()
        {
            enemyHOTs = new List<UID>();
            enemyTimers = new List<int>();
            players = new Character[2];
            allPlayers = new List<Character>();
            SL.OnGameplayResumedAfterLoading += Fixer;
            SL.OnGameplayResumedAfterLoading += NerfStability;
        }
        
        /// <summary>
        /// Returning false skips the game's UpdateStability for a local player while blocking;
        /// every other character runs the original.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateStability")]
        public class Character_UpdateStability {
            [HarmonyPrefix]
            public static bool Prefix(Character __instance) {
                
                if (__instance.IsLocalPlayer == false) {
                    return true;
                }
                
                if (__instance.Blocking) {
                    return false;
                }

                return true;
            }
        }
        
        /// <summary>
        /// Host-only hit handling with three cases, each needing a non-null dealer. An AI landing a
        /// hit with knockback above 1 on a player gains EnemyHealing. A player doing the same to an
        /// AI strips that effect if present. Any AI-on-AI hit has its damage scaled by how close a
        /// player is.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnReceiveHit")]
        public class Character_OnReceiveHit
        {
            [HarmonyPrefix]
            public static void Prefix( Character __instance, Weapon _weapon, ref float _damage, DamageList _damageList, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
            {
                // Non-host clients leave every hit as the game computed it.
                if (AIManager.player.IsWorldHost == false) {
                    return;
                }
                if (_dealerChar == null) {
                    return;
                }

                if (__instance.IsAI == false && _dealerChar.IsAI == true && _knockBack > 1) {
                    _dealerChar.StatusEffectMngr.AddStatusEffect(HardcoreEffects.EnemyHealing.ToString());
                    return;
                }
                if (__instance.IsAI == true && _dealerChar.IsAI == false && _knockBack > 1) {
                    if (__instance.StatusEffectMngr.HasStatusEffect(HardcoreEffects.EnemyHealing.ToString()) == true) {
                        __instance.StatusEffectMngr.RemoveStatusWithIdentifierName(HardcoreEffects.EnemyHealing.ToString());
                        return;
                    }
                }

                // _damage is taken by ref, so the changes below set the damage the original method
                // applies.
                if (__instance.IsAI == true && _dealerChar.IsAI == true)
                {
                    // The first player within botDmgRange of the struck AI scales damage by
                    // botDmgMult and ends the check. If no player is that close, the hit deals 0,
                    // so enemies far from all players cannot hurt each other. The loop variable
                    // hides the static player field.
                    foreach (var player in allPlayers)
                    {
                        var dist = Vector3.Distance(__instance.transform.position, player.transform.position);
                        if (dist < botDmgRange)
                        {
                            _damage *= botDmgMult; 
                            return;
                        }
                    }

                    _damage = 0;
                }
            }
        }

        /// <summary>
        /// Blocking raises the incoming knock value, by 1.4 for a local player and 1.2 for an AI,
        /// so 10 becomes 14 or 12.
        /// </summary>
        [HarmonyPatch(typeof(Character), "StabilityHit")]
        public class Character_StabilityHit
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, ref float _knockValue, float _angle, bool _block, Character _dealerChar)
            {
                if ((!__instance) || (!_dealerChar))
                    return;

                if (__instance.Blocking)
                {
                    if (__instance.IsLocalPlayer)
                    {
                        _knockValue = _knockValue * 1.4f;
                    } else if (__instance.IsAI)
                    {
                        _knockValue = _knockValue * 1.2f;
                    }
                }
            }
        }

        /// <summary>
        /// Reflects part of a blocked hit back onto the dealer with the angle reversed. The postfix
        /// sees the knock value already raised by the prefix, so 10 against a blocking player
        /// returns 14 / 3 ≈ 4.67, and against a blocking AI 12 / 2 = 6. The reflected hit has a
        /// null dealer, so both StabilityHit patches return early on it and it is not reflected
        /// again.
        /// </summary>
        [HarmonyPatch(typeof(Character), "StabilityHit")]
        public class Character_StabilityHitPost
        {
            [HarmonyPostfix]
            public static void Postfix(Character __instance, ref float _knockValue, float _angle, bool _block, Character _dealerChar)
            {
                if ((!__instance) || (!_dealerChar))
                    return;

                if (__instance.Blocking)
                {
                    if (__instance.IsAI)
                    {
                        _dealerChar.StabilityHit(_knockValue / 2, _angle * -1, false, null);
                    }
                    if (__instance.IsLocalPlayer)
                    {
                        _dealerChar.StabilityHit(_knockValue / 3, _angle * -1, false, null);
                    }
                }
            }
        }

        /// <summary>
        /// Every mana cost a local player pays also drains their stability, through drainStability
        /// with the 2.5 mana factor.
        /// </summary>
        [HarmonyPatch(typeof(CharacterStats), "UseMana")]
        public class CharacterStats_UseMana
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterStats __instance, Tag[] _tags, ref float _amount, ref Character ___m_character)
            {
                if (___m_character.IsLocalPlayer == false) {
                    return;
                }

                drainStability(___m_character, _amount, true);
            }
        }


        /// <summary>
        /// Runs after each AI preset is applied, but only once Fixer has set player and enhanced AI
        /// is enabled. Passing true to GetComponentsInChildren includes inactive children too.
        /// </summary>
        [HarmonyPatch(typeof(AIPreset), "ApplyToCharAI")]
        class AIFix
        {
            [HarmonyPostfix]
            public static void Postfix(CharacterAI _charAI)
            {
                if (AIManager.player != null && HardcoreRebalanceBase.EnhancedAIStored == true) {
                    Debug.Log("APPLYING Enhanced AI--------------");

                    AICEnemyDetection[] all = _charAI.GetComponentsInChildren<AICEnemyDetection>(true);

                    foreach (var item in all)
                    {  
                        item.GoodViewAngle = AIManager.goodViewAngle;
                        item.ViewAngle = AIManager.viewAngle;
                        item.LowViewRange = AIManager.lowViewRange;
                        item.ViewRange = AIManager.viewRange;
                        item.ViewVisDetect = AIManager.viewVisDetect;
                        item.HearingDetect = AIManager.hearingDetect;
                        item.HearingDetectRange = AIManager.hearingDetectRange;
                        item.HearingCanDetect = true;
                        item.SuspiciousMult = AIManager.suspiciousMult;
                        item.SuspiciousDelay = AIManager.suspiciousDelay;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the base stability regen of each lobby character to 5 after every load.
        /// </summary>
        static void NerfStability() {
            foreach (var player in Global.Lobby.PlayersInLobby)
            {
                player.ControlledCharacter.Stats.m_stabilityRegen.BaseValue = 5f;
            }
        }


        /// <summary>
        /// Rebuilds the player data from the lobby. On the host it restarts the pull coroutine and
        /// starts a heal pass.
        /// </summary>
        static void Fixer() {

            counterNum = 0;

            player = CharacterManager.Instance.GetFirstLocalCharacter();
            players[0] = player;
            allPlayers.Clear();

            foreach(var playerSys in Global.Lobby.PlayersInLobby) {
                allPlayers.Add(playerSys.ControlledCharacter);
                // A second local character other than the first fills slot 1. The slot is not
                // cleared here when no such character exists.
                if (playerSys.ControlledCharacter.IsLocalPlayer && playerSys.ControlledCharacter != players[0]) {
                    players[1] = playerSys.ControlledCharacter;
                }
            }

            playersNo = Global.Lobby.PlayersInLobby.Count;

            if (player.IsWorldHost == true) {
                // Stops the previous pull loop so only one EnemyPull runs. EnemyHealer is not
                // tracked, and each host call to Fixer starts a fresh one-shot pass.
                if (pullCO != null)
                    HardcoreRebalanceBase.Instance.StopCoroutine(pullCO);
                pullCO = HardcoreRebalanceBase.Instance.StartCoroutine(EnemyPull());
                HardcoreRebalanceBase.Instance.StartCoroutine(EnemyHealer());
            }
        }

        /// <summary>
        /// After a 2-second wait, restores 1000 health to each living AI within botDmgRange of the
        /// first local character that has more than 2 health. It runs once per start, not in a
        /// loop.
        /// </summary>
        static IEnumerator EnemyHealer() {
            yield return new WaitForSeconds(2f);
            
            List<Character> list = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(player.CenterPosition, botDmgRange, ref list);

            foreach (var enemy in list) {
                if (enemy.IsAI && enemy.Alive  && !enemy.IsDead && enemy.Stats.CurrentHealth > 2) {
                    enemy.Stats.AffectHealth(1000);
                }
            }
        }

        /// <summary>
        /// Reruns Fixer when the lobby count differs from playersNo or from allPlayers.Count,
        /// covering joins, leaves and a stale list.
        /// </summary>
        internal static void Update() {

            if (player == null)
                return;

            {
                if (Global.Lobby.PlayersInLobby != null) {
                    if (playersNo != Global.Lobby.PlayersInLobby.Count || allPlayers.Count != Global.Lobby.PlayersInLobby.Count) {
                        Fixer();
                    }
                }
            }
        }

        static Coroutine pullCO;

        /// <summary>
        /// Cap on stability removed by a single drainStability call.
        /// </summary>
        private const float maxStabilityDrain = 30;

        /// <summary>
        /// Host loop that makes nearby enemies retarget players. For each player it finds
        /// characters within botDmgRange and waits 0.1 to 3 seconds before checking each one. The
        /// list is built before these waits, so positions may have changed by the time an enemy is
        /// checked.
        /// </summary>
        static IEnumerator EnemyPull() {
            while (player != null) {
                foreach(var _player in allPlayers) {
                    if (_player != null) {
                        List<Character> list = new List<Character>();
                        CharacterManager.Instance.FindCharactersInRange(_player.CenterPosition, botDmgRange, ref list);
                        
                        foreach(var enemy in list) {                        
                            var pullDelay = UnityEngine.Random.Range(0.1f, pullEnemiesTimer);
                            
                            yield return new WaitForSeconds(pullDelay);

                            // An enemy retargets only when it is a living hostile AI with a
                            // targeting lock point and has a clear line to the player under
                            // SightHideMask. A coin flip must also pass: Random.Range(1, 3) on
                            // ints returns 1 or 2, so about half of such enemies switch.
                            if (enemy.TargetingSystem?.LockingPoint != null
                                && enemy.IsAlly(_player) == false
                                && enemy.IsAI == true
                                && enemy.Stats.CurrentHealth > 0 
                                && !Physics.Linecast(enemy.CenterPosition, _player.gameObject.GetComponent<Collider>().transform.position, Global.SightHideMask)
                                && UnityEngine.Random.Range(1, 3) == 1) {
                              
                                enemy.TargetingSystem.SwitchTarget(_player.LockingPoint);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mana costs count 2.5 times. Any single drain is capped at maxStabilityDrain and stability is held
        /// within 0 to 100. For example, 20 mana gives 50, capped to 30.
        /// </summary>
        private static void drainStability(Character player, float _amount, bool isMana = false) {

            if (isMana)
            {
                _amount *= 2.5f;
            }

            if (_amount >= maxStabilityDrain)
                _amount = maxStabilityDrain;

            player.m_stability = Mathf.Clamp(player.m_stability - _amount, 0f, 100f);
        }
    }
}
