/*
 * Sets up the mod once, when the loader adds this component, and then passes each frame on to the
 * two managers. Awake fills the static setting fields before AIManager.Awake and
 * DeathManager.Awake run, so the settings are in place before either manager starts. It then
 * applies every nested type of those two classes as a Harmony patch class. Update calls the
 * managers in the same order, AIManager first.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace HardcoreRebalance
{
    /// <summary>
    /// The plug-in the loader creates: binds the settings, starts both managers, registers their
    /// patches and drives their Update every frame.
    /// </summary>
    [BepInPlugin(GUID, "HardcoreRebalance", "1.0.0")]
    public class HardcoreRebalanceBase : BaseUnityPlugin
    {
        public const string GUID = "hardcorerebalance";

        public static HardcoreRebalanceBase Instance;

        public static ConfigEntry<bool> EnhancedAI;
        public static ConfigEntry<bool> PerCityStash;
        public static ConfigEntry<bool> CampingGuard;
        public static ConfigEntry<bool> PickupAnim;

        /// <summary>
        /// These copies are taken once in Awake, so they keep the value read at startup even if an
        /// entry's Value changes later; PickupAnim has no such copy.
        /// </summary>
        public static bool EnhancedAIStored;
        public static bool PerCityStashStored;
        public static bool CampingGuardStored;

        internal void Awake()
        {
            Instance = this;

            EnhancedAI = Config.Bind("Settings", "EnhancedAI", true, "Enemies see, hear and grow suspicious from farther away.");
            PerCityStash = Config.Bind("Settings", "PerCityStash", true, "Each city's stash chest opens that city's own stash.");
            CampingGuard = Config.Bind("Settings", "CampingGuard", true, "No guarding at camp.");
            PickupAnim = Config.Bind("Settings", "PickupAnim", true, "Looting and picking up play an animation.");
            EnhancedAIStored = EnhancedAI.Value;
            PerCityStashStored = PerCityStash.Value;
            CampingGuardStored = CampingGuard.Value;

            AIManager.Awake();
            DeathManager.Awake();

            // EventsManager's patches repeat DeathManager's on the same methods, so they stay out.
            Harmony harmony = new Harmony(GUID);
            // AccessTools.all also reaches private nested types, so each nested class of
            // AIManager, then of DeathManager, is handed to its own class processor under the one
            // Harmony id.
            foreach (Type patch in typeof(AIManager).GetNestedTypes(AccessTools.all).Concat(typeof(DeathManager).GetNestedTypes(AccessTools.all)))
            {
                harmony.CreateClassProcessor(patch).Patch();
            }
        }

        internal void Update()
        {
            AIManager.Update();
            DeathManager.Update();
        }
    }
}
