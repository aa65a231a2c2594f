/*
 * Sets the mod up when BepInEx loads it. It binds the config entries that the other classes read,
 * applies the Harmony patches, and creates a hidden object that carries the controller and its
 * audio source. Two small patches hook the game: one registers the network handlers once this
 * client is linked to its player object, and the other resets per-round state after a new level
 * finishes generating.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SavingGrace
{
    /// <summary>
    /// Saving Grace (0.1.0).
    ///
    /// Escape mechanic overview:
    ///  * While a Forest Keeper is holding a player, every spacebar press fills the bar;
    ///    a full bar sends an escape request, limited per round per player.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "yourname.savinggrace";
        public const string Name = "SavingGrace";
        public const string Version = "0.1.0";

        /// <summary>
        /// Assigned first in Awake so that every later step, including the Install calls, can log.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are static, so the controller, UI and audio code read current values
        /// without needing the plugin instance; BepInEx clamps each ranged entry to its
        /// AcceptableValueRange.
        /// </summary>
        internal static ConfigEntry<int> UsesPerRound;
        internal static ConfigEntry<float> StunSeconds;
        internal static ConfigEntry<int> PressesRequired;
        internal static ConfigEntry<float> DecayPerSecond;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> RequireModForAllPlayers;
        internal static ConfigEntry<bool> LogPerformance;
        internal static ConfigEntry<bool> DisableForTesting;

        private void Awake()
        {
            Log = Logger;

            PressesRequired = Config.Bind("General", "PressesRequired", 25,
                new ConfigDescription(
                    "Spacebar presses needed to break free from a Forest Keeper.",
                    new AcceptableValueRange<int>(1, 200)));

            // Per its description, 0 means unlimited; the per-player count is checked through
            // SavingGraceNet.HasUseLeft.
            UsesPerRound = Config.Bind("General", "UsesPerRound", 2,
                new ConfigDescription(
                    "How many times per round each player can escape. 0 = unlimited.",
                    new AcceptableValueRange<int>(0, 100)));

            StunSeconds = Config.Bind("General", "StunSeconds", 5f,
                new ConfigDescription(
                    "Seconds the Forest Keeper is stunned after you escape.",
                    new AcceptableValueRange<float>(0f, 60f)));

            // Uses the same 0–1 scale as the fill, so a value of 0.5 drains a full bar in two
            // seconds.
            DecayPerSecond = Config.Bind("General", "DecayPerSecond", 0f,
                new ConfigDescription(
                    "How fast the fill square drains per second (0-1 scale, 0 = no drain).",
                    new AcceptableValueRange<float>(0f, 2f)));

            LogPerformance = Config.Bind("Debug", "LogPerformance", false,
                "Writes how much time this mod uses per frame to the BepInEx log every 10 seconds. Only for troubleshooting.");

            RequireModForAllPlayers = Config.Bind("Multiplayer", "RequireModForAllPlayers", true,
                "If true, a host refuses players who don't have this mod at the join screen, and you leave lobbies whose host doesn't have it.");

            DisableForTesting = Config.Bind("Debug", "DisableForTesting", false,
                "For performance testing only. Switches off all of the mod's per-frame work, so the escape mechanic does NOT work while this is on.");

            SoundVolume = Config.Bind("General", "SoundVolume", 0.7f,
                new ConfigDescription(
                    "Volume of the sound played on each spacebar press (0 = silent).",
                    new AcceptableValueRange<float>(0f, 1f)));

            // PatchAll applies the attribute-based patch classes in this assembly, such as the two
            // below; the join gate and the keeper registry are then installed explicitly through
            // the same Harmony instance.
            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            SavingGraceJoinGate.Install(harmony);
            ForestGiantRegistry.Install(harmony);

            var controllerObject = new GameObject("SavingGraceController");
            // HideAndDontSave hides the object from the hierarchy and keeps it through scene
            // loads, so the controller's Update keeps running between levels.
            controllerObject.hideFlags = HideFlags.HideAndDontSave;
            controllerObject.AddComponent<SavingGraceController>();
            // The audio source goes on this same object, so it lives exactly as long as the
            // controller.
            SavingGraceAudio.Initialize(controllerObject);

            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }

    /// <summary>Register the network handlers once the local player is connected.</summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject")]
    internal static class RegisterHandlersPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SavingGraceNet.RegisterHandlers();
        }
    }

    /// <summary>Wipe per-round state whenever the next round's level is built.</summary>
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    internal static class RoundResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SavingGraceNet.ResetRound();
        }
    }
}
