/*
 * Tags each outgoing connection request with a marker carrying SavingGraceSync.ProtocolVersion,
 * and on the host reads that marker inside the game's connection approval to refuse joiners that
 * lack it or carry another version. Install patches AddMarker to run after the game fills in its
 * connection data, and CheckMarker to run before the game's approval. CheckMarker removes the
 * marker before the game sees the payload whatever the setting, and refuses only when hosting with
 * RequireModForAllPlayers on. If either game method can't be found, nothing is patched, and
 * SavingGraceSync's hello timeout is what removes such players.
 */
using System;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SavingGrace
{
    // Refuses joiners without the mod (or with another version of it) when the mod's
    // "require for all players" setting is on.
    internal static class SavingGraceJoinGate
    {
        /// <summary>
        /// Reason sent back to joiners whose payload has no marker at all.
        /// </summary>
        internal const string RejectMessage = "An error Occurred!";
        private const string MarkerPrefix = ",SavingGrace:";
        /// <summary>
        /// Sentinel for "no marker found". A marker whose number can't be parsed becomes 0 instead,
        /// which counts as a version mismatch.
        /// </summary>
        private const int NoMarker = -1;

        public static void Install(Harmony harmony)
        {
            var setData = AccessTools.Method(
                typeof(GameNetworkManager), "SetConnectionDataBeforeConnecting");
            var approval = AccessTools.Method(typeof(GameNetworkManager), "ConnectionApproval");
            // Both methods are needed. With only the first patched, the marker would stay in the
            // payload; with only the second, every joiner would be checked for a marker nobody
            // adds.
            if (setData == null || approval == null)
            {
                Plugin.Log.LogWarning(
                    "Couldn't find the game's join methods, so the join check is off. " +
                    "Players without the mod are removed shortly after joining instead.");
                return;
            }
            try
            {
                harmony.Patch(
                    setData,
                    postfix: new HarmonyMethod(
                        typeof(SavingGraceJoinGate), nameof(AddMarker)));
                harmony.Patch(
                    approval,
                    prefix: new HarmonyMethod(
                        typeof(SavingGraceJoinGate), nameof(CheckMarker)));
                Plugin.Log.LogInfo(
                    "Join check installed: players without the mod are refused at " +
                    "the join screen.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Couldn't install the join check: " + ex);
            }
        }

        // Every client announces the mod in its connection-request payload.
        private static void AddMarker()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
                return;
            // A null payload is treated as empty, so the result is just the marker, e.g.
            // ",SavingGrace:1".
            string payload = Encoding.ASCII.GetString(
                manager.NetworkConfig.ConnectionData ?? new byte[0]);
            // Skips when a marker is already present, so repeated calls don't append it twice.
            if (payload.Contains(MarkerPrefix))
                return;
            manager.NetworkConfig.ConnectionData =
                Encoding.ASCII.GetBytes(payload + MarkerPrefix + SavingGraceSync.ProtocolVersion);
        }

        // Runs before the game's approval: reads and strips the marker.
        private static bool CheckMarker(
            ref NetworkManager.ConnectionApprovalRequest __0,
            NetworkManager.ConnectionApprovalResponse __1)
        {
            // Harmony passes the game method's first two arguments as __0 and __1. __0 is by ref
            // so the stripped payload reaches the game's approval. Returning false skips the
            // game's approval and keeps the refusal written into __1.
            int revision = NoMarker;
            if (__0.Payload != null)
            {
                string payload = Encoding.ASCII.GetString(__0.Payload);
                // LastIndexOf takes the final marker, and everything after it is read as the
                // version. Example: "ABC,SavingGrace:1" gives markerAt 3 and revision 1, and the
                // payload handed on becomes "ABC".
                int markerAt = payload.LastIndexOf(MarkerPrefix, StringComparison.Ordinal);
                if (markerAt >= 0)
                {
                    if (!int.TryParse(
                            payload.Substring(markerAt + MarkerPrefix.Length),
                            out revision))
                        revision = 0;
                    // The game parses the payload as a join code: strip our part.
                    __0.Payload = Encoding.ASCII.GetBytes(payload.Substring(0, markerAt));
                }
            }
            // The marker is already stripped here, so every early return below hands the game a
            // clean payload.
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer || __1 == null)
                return true; // not hosting: let the game's approval decide.
            if (!Plugin.RequireModForAllPlayers.Value)
                return true; // allowing modded and vanilla mixes.
            if (__0.ClientNetworkId == NetworkManager.ServerClientId)
                return true; // the host's own loopback approval.
            if (revision == NoMarker)
            {
                Refuse(__1, RejectMessage, __0.ClientNetworkId, "doesn't have the mod");
                return false;
            }
            if (revision != SavingGraceSync.ProtocolVersion)
            {
                Refuse(__1,
                    "Saving Grace version mismatch: update the mod to match the host.",
                    __0.ClientNetworkId, "has a different mod version");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the game's approval response so the join is denied and no player object is
        /// spawned. Reason is the text the refused client receives, and the log names the client id
        /// and the cause.
        /// </summary>
        private static void Refuse(
            NetworkManager.ConnectionApprovalResponse response,
            string reason, ulong clientId, string why)
        {
            response.Approved = false;
            response.CreatePlayerObject = false;
            response.Reason = reason;
            Plugin.Log.LogWarning(
                $"Refused join from client {clientId}: it {why}.");
        }
    }
}
