/*
 * Exchanges a hello and a welcome over named messages, so modded clients run on the host's press
 * count, uses per round and bar decay. It also removes players whose mod is missing or differs.
 * OnNetworkReady starts the exchange: the host registers for hellos and starts a timer for each
 * connecting client, while a client sends its ProtocolVersion and waits for the welcome carrying
 * the host's numbers. Tick enforces both timers and shows any error on the main menu after
 * leaving. The static flags and the Pending map are shared across these calls and reset by
 * OnNetworkReady.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SavingGrace
{
    // Keeps modded machines in one lobby agreeing on the numbers that need it (how many
    // button presses an escape needs, how many uses a round allows, how fast the bar empties),
    // and handles lobbies where only some players have the mod:
    //   - require on: players without the mod can't join (SavingGraceJoinGate refuses the
    //     connection at the game's join screen) nor stay (fallback timer below).
    //   - require off, mixed lobby: modded players follow the host's numbers, the rest use
    //     their own configs.
    internal static class SavingGraceSync
    {
        // Bumped whenever the messages or the network logic change shape; machines with
        // a different value are refused or removed.
        internal const int ProtocolVersion = 1;

        private const string HelloMsg = "SavingGrace_Hello";
        private const string WelcomeMsg = "SavingGrace_Welcome";

        // Host: how long a client may take to say hello.
        private const float HostWaitsForHello = 30f;
        // Modded client: how long to wait for the host's numbers.
        private const float ClientWaitsForWelcome = 15f;

        /// <summary>
        /// Set only by a welcome with a matching version; OnNetworkReady clears it for each new
        /// session.
        /// </summary>
        private static bool welcomed;
        /// <summary>
        /// Compared against Time.time.
        /// </summary>
        private static float welcomeDeadline;
        private static int syncedPresses;
        private static int syncedUses;
        private static float syncedDecay;

        // A pop-up to show on the menu after leaving a lobby; dropped after a minute.
        private static string pendingError;
        /// <summary>
        /// Uses unscaled time, so a paused or slowed game doesn't stretch the one-minute window.
        /// </summary>
        private static float errorExpiry;
        /// <summary>
        /// Throttles menu lookups to one every half second.
        /// </summary>
        private static float nextErrorCheck;

        /// <summary>
        /// Host only: maps a client id to the Time.time deadline for its hello.
        /// </summary>
        private static readonly Dictionary<ulong, float> Pending = new Dictionary<ulong, float>();

        // -- the values in effect for this machine ---------------------------

        private static bool UseSynced
        {
            // The host always uses its own config. A client uses the synced numbers only after a
            // welcome, and its own config before then or when the host never answers.
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return welcomed && manager != null && !manager.IsServer;
            }
        }

        public static int PressesRequired => UseSynced ? syncedPresses : Plugin.PressesRequired.Value;
        public static int UsesPerRound => UseSynced ? syncedUses : Plugin.UsesPerRound.Value;
        public static float DecayPerSecond => UseSynced ? syncedDecay : Plugin.DecayPerSecond.Value;

        // True while hosting or after the host's numbers arrived.
        public static bool IsActive
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                if (manager == null)
                    return false;
                // A client whose host never answered stays inactive.
                return manager.IsServer || welcomed;
            }
        }

        // -- handshake --------------------------------------------------------

        public static void OnNetworkReady()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null)
                return;
            var messages = manager.CustomMessagingManager;
            // Cleared first so numbers from an earlier lobby aren't reused.
            welcomed = false;

            if (manager.IsServer)
            {
                Pending.Clear();
                messages.RegisterNamedMessageHandler(HelloMsg, OnHello);
                // Unsubscribing first keeps a repeated call from adding the callbacks twice.
                manager.OnClientConnectedCallback -= OnClientConnected;
                manager.OnClientConnectedCallback += OnClientConnected;
                manager.OnClientDisconnectCallback -= OnClientDisconnected;
                manager.OnClientDisconnectCallback += OnClientDisconnected;
                return;
            }

            // The welcome handler is registered before the hello goes out, so the reply can't
            // arrive unhandled.
            messages.RegisterNamedMessageHandler(WelcomeMsg, OnWelcome);
            welcomeDeadline = Time.time + ClientWaitsForWelcome;
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(ProtocolVersion);
                messages.SendNamedMessage(
                    HelloMsg, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnClientConnected(ulong clientId)
        {
            if (clientId == NetworkManager.ServerClientId)
                return; // The host's own client.
            // Example: a client connecting at Time.time 100 is due by 130. Tick removes its entry
            // after that and kicks it only when the mod is required.
            Pending[clientId] = Time.time + HostWaitsForHello;
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            Pending.Remove(clientId);
        }

        private static void OnHello(ulong senderId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int revision);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
                return;
            // Any answer clears the wait, even one with a wrong version, so Tick doesn't also act
            // on this client.
            Pending.Remove(senderId);

            if (revision != ProtocolVersion)
            {
                Kick(senderId, "Saving Grace version mismatch: update the mod to match the host.");
                return;
            }
            // Sixteen bytes: version, presses and uses as ints and decay as a float, four bytes
            // each, read in the same order by OnWelcome.
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(ProtocolVersion);
                writer.WriteValueSafe(Plugin.PressesRequired.Value);
                writer.WriteValueSafe(Plugin.UsesPerRound.Value);
                writer.WriteValueSafe(Plugin.DecayPerSecond.Value);
                manager.CustomMessagingManager.SendNamedMessage(
                    WelcomeMsg, senderId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void Kick(ulong clientId, string reason)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
                return;
            Plugin.Log.LogWarning($"Removing client {clientId}: {reason}");
            // DisconnectClient passes reason along to the removed client.
            manager.DisconnectClient(clientId, reason);
        }

        private static void OnWelcome(ulong senderId, FastBufferReader reader)
        {
            // All four values are read before any check, in the order OnHello writes them.
            reader.ReadValueSafe(out int revision);
            reader.ReadValueSafe(out int presses);
            reader.ReadValueSafe(out int uses);
            reader.ReadValueSafe(out float decay);
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer)
                return;
            // An answer arrived, so Tick's timeout no longer applies, whatever the version.
            welcomeDeadline = 0f;

            if (revision != ProtocolVersion)
            {
                LeaveWithError("Saving Grace version mismatch: this lobby's host has a " +
                    "different version of the mod.");
                return;
            }
            syncedPresses = presses;
            syncedUses = uses;
            syncedDecay = decay;
            welcomed = true;
            Plugin.Log.LogInfo(
                $"Saving Grace: using host settings (presses {presses}, uses per round {uses}).");
        }

        // -- removal and pop-up ----------------------------------------------

        private static void LeaveWithError(string message)
        {
            Plugin.Log.LogWarning(message);
            // Stored before disconnecting so Tick can show it once the menu loads; it expires
            // after 60 seconds.
            pendingError = message;
            errorExpiry = Time.unscaledTime + 60f;
            MethodInfo disconnect =
                AccessTools.Method(typeof(GameNetworkManager), "Disconnect");
            // Prefers the game's own Disconnect; without it, only the netcode session is shut
            // down.
            if (disconnect != null && GameNetworkManager.Instance != null)
                disconnect.Invoke(GameNetworkManager.Instance, null);
            else if (NetworkManager.Singleton != null)
                NetworkManager.Singleton.Shutdown();
        }

        private static void TryShowError()
        {
            // Expiry is checked before the throttle, so a stale message is dropped on the next
            // call.
            if (Time.unscaledTime > errorExpiry)
            {
                pendingError = null; // too old to show
                return;
            }
            if (Time.unscaledTime < nextErrorCheck)
                return;
            nextErrorCheck = Time.unscaledTime + 0.5f;
            // No MenuManager means the menu isn't loaded yet, and the message stays pending for a
            // later check.
            MenuManager menu = Object.FindObjectOfType<MenuManager>();
            if (menu == null)
                return;
            MethodInfo show = AccessTools.Method(
                typeof(MenuManager), "DisplayMenuNotification",
                new[] { typeof(string), typeof(string) });
            if (show != null)
                show.Invoke(menu, new object[] { pendingError, "[ Back ]" });
            else
                Plugin.Log.LogWarning("Couldn't show the menu pop-up (method not found); the reason is in this log.");
            // Cleared after any attempt, so the pop-up shows at most once.
            pendingError = null;
        }

        // Drives the pop-up and both handshake timeouts.
        public static void Tick()
        {
            // Runs before the listening check because the pop-up is shown after the session has
            // ended.
            if (pendingError != null)
                TryShowError();

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                return;

            if (manager.IsServer)
            {
                if (Pending.Count == 0)
                    return;
                // Expired ids are collected first because removing from Pending while enumerating
                // it would throw.
                List<ulong> expired = null;
                foreach (KeyValuePair<ulong, float> pair in Pending)
                {
                    if (Time.time > pair.Value)
                    {
                        if (expired == null)
                            expired = new List<ulong>();
                        expired.Add(pair.Key);
                    }
                }
                if (expired == null)
                    return;
                foreach (ulong clientId in expired)
                {
                    Pending.Remove(clientId);
                    // With the requirement off, a silent client is just dropped from Pending and
                    // may stay.
                    if (Plugin.RequireModForAllPlayers.Value)
                        Kick(clientId, "This lobby requires the Saving Grace mod.");
                }
                return;
            }

            // welcomeDeadline 0 means no pending wait: already answered or timed out.
            if (!welcomed && welcomeDeadline > 0f && Time.time > welcomeDeadline)
            {
                welcomeDeadline = 0f;
                // Without the requirement, a silent host just leaves this client on its own
                // config.
                if (Plugin.RequireModForAllPlayers.Value)
                    LeaveWithError(
                        "This lobby's host doesn't have the Saving Grace mod. " +
                        "Everyone needs it to play together.");
            }
        }
    }
}
