/*
 * Runs a player's escape from the Forest Keeper's eat animation across the network. The player's
 * client calls SendRequest. The host, either directly or through the request message, checks in
 * HandleRequest that the sender owns that player, that a giant holds them and that uses remain; it
 * then counts the use, broadcasts a release and applies it locally. Clients run the same
 * ApplyRelease on receipt: it stops the eat coroutine, clears the grab fields, optionally stuns
 * the giant and forces its animator out of the eat states. Uses is per-machine state, kept in step
 * by counting on both sides and cleared by ResetRound.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SavingGrace
{
    // Lets one player be released from the Forest Keeper's eat animation. Host decides,
    // clients are shown: an escape request goes to the host, who checks the grab and the
    // number of uses, keeps the use count, and tells every machine to release.
    internal static class SavingGraceNet
    {
        private const string RequestMsg = "SavingGrace_Request";
        private const string ReleaseMsg = "SavingGrace_Release";

        /// <summary>
        /// Escapes used this round, keyed by index into StartOfRound.allPlayerScripts; a missing
        /// key means none used.
        /// </summary>
        private static readonly Dictionary<int, int> Uses = new Dictionary<int, int>();
        /// <summary>
        /// Static, so the animator dump is logged once per game session rather than once per
        /// escape.
        /// </summary>
        private static bool loggedAnimatorInfo;

        // A fresh round restores everyone's escapes.
        public static void ResetRound() => Uses.Clear();

        public static bool HasUseLeft(int playerId)
        {
            // Reads the limit through SavingGraceSync, so a welcomed client uses the host's
            // number; zero or less means unlimited. Example with limit 2: used 0 or 1 returns
            // true, used 2 returns false.
            int limit = SavingGraceSync.UsesPerRound;
            if (limit <= 0)
                return true;
            return !Uses.TryGetValue(playerId, out int used) || used < limit;
        }

        public static void RegisterHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null)
                return;
            var messages = manager.CustomMessagingManager;
            // Every machine handles releases; only the host answers requests.
            messages.RegisterNamedMessageHandler(ReleaseMsg, OnReleaseMessage);
            if (manager.IsServer)
                messages.RegisterNamedMessageHandler(RequestMsg, OnRequestMessage);
            // Starts the handshake once these handlers exist, so this must run after the network
            // has started.
            SavingGraceSync.OnNetworkReady();
        }

        // -- requests ---------------------------------------------------------

        public static void SendRequest(int playerId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
                return;
            if (manager.IsServer)
            {
                // The host skips the message round trip and is checked under its own client id
                // like any other sender.
                HandleRequest(manager.LocalClientId, playerId);
                return;
            }
            // Four bytes hold exactly the one int player index.
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                manager.CustomMessagingManager.SendNamedMessage(
                    RequestMsg, NetworkManager.ServerClientId, writer,
                    NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnRequestMessage(ulong senderId, FastBufferReader reader)
        {
            // senderId comes from the messaging layer, not from the message body, and
            // HandleRequest's ownership check relies on that.
            reader.ReadValueSafe(out int playerId);
            HandleRequest(senderId, playerId);
        }

        private static void HandleRequest(ulong senderId, int playerId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsServer)
                return;

            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            // An out-of-range index from a message is dropped instead of indexing the array.
            if (playerId < 0 || playerId >= players.Length)
                return;
            PlayerControllerB player = players[playerId];
            if (player == null || player.isPlayerDead)
                return;
            // Only the player's own client may ask for their release.
            if (player.actualClientId != senderId)
                return;

            ForestGiantAI giant = FindGrabbingGiant(player);
            if (giant == null)
                return; // Not in the keeper's grasp (or an old button press).

            int limit = Plugin.UsesPerRound.Value;
            // Reads the host's own config; on the host, SavingGraceSync.UsesPerRound returns the
            // same value. A missing key leaves used at 0.
            Uses.TryGetValue(playerId, out int used);
            if (limit > 0 && used >= limit)
                return;
            // The use is counted before anything is sent, so a second request arriving later sees
            // the new count.
            Uses[playerId] = used + 1;

            float stun = Plugin.StunSeconds.Value;
            // Sixteen bytes fit the int index (4), the ulong giant id (8) and the float stun
            // seconds (4). OnReleaseMessage reads them back in that order.
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(playerId);
                writer.WriteValueSafe(giant.NetworkObjectId);
                writer.WriteValueSafe(stun);
                manager.CustomMessagingManager.SendNamedMessageToAll(
                    ReleaseMsg, writer, NetworkDelivery.ReliableSequenced);
            }
            // The host applies the release after broadcasting it; OnReleaseMessage skips the host
            // so it isn't applied twice.
            ApplyRelease(player, giant, stun);
        }

        private static void OnReleaseMessage(ulong senderId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int playerId);
            reader.ReadValueSafe(out ulong giantId);
            reader.ReadValueSafe(out float stun);

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.IsServer)
                return; // The host applied it in HandleRequest.

            PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
            if (playerId < 0 || playerId >= players.Length)
                return;
            // The use is counted before the giant lookup, so this client's count matches the
            // host's even when the giant isn't spawned here.
            Uses.TryGetValue(playerId, out int used);
            Uses[playerId] = used + 1; // Everyone agrees on when an escape is used up.

            // The giant is found by network object id, the value the host wrote into the message.
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(giantId, out NetworkObject obj))
                return;
            var giant = obj.GetComponent<ForestGiantAI>();
            if (giant == null)
                return;
            ApplyRelease(players[playerId], giant, stun);
        }

        // Writes a field by name and logs when it can't (a rename after a game update).
        private static void SetField(object target, string name, object value)
        {
            // A missing field is logged and skipped, so one renamed field doesn't stop the rest of
            // the release.
            FieldInfo field = AccessTools.Field(target.GetType(), name);
            if (field == null)
            {
                Plugin.Log.LogWarning(
                    $"Field '{name}' not found on {target.GetType().Name}; check its name in dnSpy.");
                return;
            }
            field.SetValue(target, value);
        }

        internal static ForestGiantAI FindGrabbingGiant(PlayerControllerB player)
        {
            // With the registry active, only the registered giants are inspected
            // instead of searching the whole scene.
            if (ForestGiantRegistry.Active)
            {
                List<ForestGiantAI> giants = ForestGiantRegistry.All;
                // Walks backwards so RemoveAt doesn't shift entries still to be visited; this also
                // prunes the registry's shared list.
                for (int i = giants.Count - 1; i >= 0; i--)
                {
                    ForestGiantAI giant = giants[i];
                    // Unity objects compare equal to null once destroyed, so this catches giants
                    // removed from the scene.
                    if (giant == null)
                    {
                        giants.RemoveAt(i); // destroyed
                        continue;
                    }
                    if (giant.inSpecialAnimationWithPlayer == player)
                        return giant;
                }
                return null;
            }
            // Without the registry, every giant in the scene is scanned in no set order, and the
            // first one holding the player is returned.
            foreach (ForestGiantAI giant in
                     UnityEngine.Object.FindObjectsByType<ForestGiantAI>(
                         FindObjectsSortMode.None))
            {
                if (giant.inSpecialAnimationWithPlayer == player)
                    return giant;
            }
            return null;
        }

        // The whole state change, identical on host and clients.
        private static void ApplyRelease(
            PlayerControllerB player, ForestGiantAI giant, float stunSeconds)
        {
            if (player == null || giant == null)
                return;

            // Stop the keeper's eat coroutine.
            FieldInfo coroutine = typeof(ForestGiantAI).GetField(
                "eatPlayerCoroutine",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (coroutine != null)
            {
                // Only a running coroutine is stopped, and the field is then cleared so it no
                // longer refers to the stopped coroutine.
                if (coroutine.GetValue(giant) is Coroutine running)
                {
                    giant.StopCoroutine(running);
                    coroutine.SetValue(giant, null);
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    "Couldn't find the keeper's eat coroutine field; check its name in dnSpy.");
            }

            // Free the player and clear the giant's bookkeeping.
            SetField(giant, "inEatingPlayerAnimation", false);
            SetField(giant, "inSpecialAnimationWithPlayer", null);
            SetField(player, "inSpecialInteractAnimation", false);
            SetField(player, "inAnimationWithEnemy", null);

            // Zero or negative seconds skips the stun, and the animator is then only pulled out of
            // the eat states.
            if (stunSeconds > 0f)
                giant.SetEnemyStunned(true, stunSeconds, player);

            InterruptEatAnimation(giant, stunSeconds > 0f);
        }

        private static void InterruptEatAnimation(ForestGiantAI giant, bool stunned)
        {
            Animator animator = giant.creatureAnimator;
            if (animator == null)
                return;

            if (!loggedAnimatorInfo)
            {
                // Logs each parameter as name(type) and then each clip name.
                loggedAnimatorInfo = true;
                var parameters = new List<string>();
                foreach (AnimatorControllerParameter p in animator.parameters)
                    parameters.Add($"{p.name}({p.type})");
                Plugin.Log.LogInfo(
                    "Forest keeper animator parameters: " + string.Join(", ", parameters));
                var clips = new List<string>();
                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                if (controller != null)
                    foreach (AnimationClip clip in controller.animationClips)
                        clips.Add(clip.name);
                Plugin.Log.LogInfo(
                    "Forest keeper animation clips: " + string.Join(", ", clips));
            }

            // Matches by lower-cased substring, so any bool or trigger whose name contains "eat"
            // or "grab" is cleared; float and int parameters are left alone.
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                string name = param.name.ToLowerInvariant();
                if (!name.Contains("eat") && !name.Contains("grab"))
                    continue;
                if (param.type == AnimatorControllerParameterType.Bool)
                    animator.SetBool(param.name, false);
                else if (param.type == AnimatorControllerParameterType.Trigger)
                    animator.ResetTrigger(param.name);
            }
            if (!stunned)
                return;

            // Show the stun: set the flag if there is one and cross-fade into a stun state.
            foreach (AnimatorControllerParameter param in animator.parameters)
            {
                // Only a bool named exactly "stunned" is set, and the loop stops at the first
                // match.
                if (param.name == "stunned" && param.type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool("stunned", true);
                    break;
                }
            }
            int stun = FindStunState(animator);
            if (stun != 0)
                animator.CrossFadeInFixedTime(stun, 0.1f);
            else
                Plugin.Log.LogWarning(
                    "Couldn't find a stun state on the keeper's animator; " +
                    "it will finish its eat animation first.");
        }

        private static int FindStunState(Animator animator)
        {
            // These fixed names are tried last.
            var candidates = new List<string> { "Stunned", "Stun", "stunned", "stun" };
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller != null)
            {
                // Each clip whose name contains "stun" in any case is put at the front. Clip names
                // are therefore tried before the fixed names, and later clips before earlier ones.
                foreach (AnimationClip clip in controller.animationClips)
                {
                    if (clip.name.IndexOf("stun", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        candidates.Insert(0, clip.name);
                }
            }
            foreach (string name in candidates)
            {
                // Only layer 0 is checked, and a name matches only if a state there has exactly
                // that name. Returns the first hit; 0 means none was found.
                int hash = Animator.StringToHash(name);
                if (animator.HasState(0, hash))
                    return hash;
            }
            return 0;
        }
    }
}
