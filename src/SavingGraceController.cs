/*
 * Runs the escape minigame from one Update. Each frame it checks whether a Forest Keeper is
 * holding the local player, shows the widget while an escape is still allowed, turns spacebar
 * presses into progress, and sends one request when the bar fills. A pending request freezes
 * progress until RequestTimeout runs out, and then the bar starts again from empty.
 * DisableForTesting skips all of this, and LogPerformance wraps the same work in a timer.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SavingGrace
{
    /// <summary>
    /// Runs the escape minigame for the local player while a Forest Keeper holds them.
    ///
    /// Each round every player gets up to UsesPerRound escapes (host-authoritative).
    /// </summary>
    internal class SavingGraceController : MonoBehaviour
    {
        private const float RequestTimeout = 1.5f;

        /// <summary>Fast reader for the player's special-interact animation flag.</summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, bool> InSpecialAnimation = MakeFlagReader();

        private static AccessTools.FieldRef<PlayerControllerB, bool> MakeFlagReader()
        {
            // FieldRefAccess builds a direct accessor to the private field. If that fails, the
            // null result makes Run treat the player as never being in an animation.
            try { return AccessTools.FieldRefAccess<PlayerControllerB, bool>("inSpecialInteractAnimation"); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't set up the animation flag reader; falling back to slower searching. " + e.Message);
                return null;
            }
        }

        // How often to search for a grabbing keeper when the keeper list is not available
        // (often while the player is in a special animation, rarely otherwise).
        private const float ScanInterval = 0.25f;
        private const float IdleScanInterval = 2f;

        private readonly SavingGraceUI ui = new SavingGraceUI();
        private readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

        private ForestGiantAI grabber;
        private float progress;
        private bool requestSent;
        private float requestTimer;
        private float lastScanTime;
        private bool uiShown;
        private bool profile;
        private bool disabled;

        private double totalMs;
        private double worstMs;
        private int frames;
        private float nextReport;

        private void Start()
        {
            // Both flags are read only once, when the controller starts, so later config changes
            // don't reach this object.
            profile = Plugin.LogPerformance.Value;
            disabled = Plugin.DisableForTesting.Value;
        }

        private void Update()
        {
            if (disabled) return; // testing mode: the mod is fully out of the way

            if (!profile) { Run(); return; }

            watch.Restart();
            Run();
            watch.Stop();
            double ms = watch.Elapsed.TotalMilliseconds;
            totalMs += ms;
            if (ms > worstMs) worstMs = ms;
            frames++;
            // nextReport starts at 0, so the first report comes on the first profiled frame, and
            // later reports come every 10 seconds of unscaled time.
            if (Time.unscaledTime >= nextReport)
            {
                Plugin.Log.LogInfo(string.Format("[performance] SavingGrace used {0:F4} ms per frame on average ",
                    totalMs / Math.Max(1, frames)) +
                    string.Format("(worst single frame {0:F3} ms) over {1} frames; keepers tracked: {2}",
                    worstMs, frames, ForestGiantRegistry.All.Count));
                totalMs = 0; worstMs = 0; frames = 0;
                nextReport = Time.unscaledTime + 10f;
            }
        }

        private void Run()
        {
            SavingGraceSync.Tick();

            var round = StartOfRound.Instance;
            var local = round != null ? round.localPlayerController : null;
            if (local == null || local.isPlayerDead)
            {
                ResetState();
                return;
            }

            // Drops the grabber as soon as its special-animation target is no longer the local
            // player, for example once it lets go.
            if (grabber != null && grabber.inSpecialAnimationWithPlayer != local)
                grabber = null;

            if (grabber == null && round.shipHasLanded)
            {
                bool inAnimation = InSpecialAnimation != null && InSpecialAnimation(local);
                // With the registry active, the interval is 0 and the search runs every frame.
                // Otherwise it runs every 0.25 s while the player is in a special animation and
                // every 2 s at other times.
                float interval = ForestGiantRegistry.Active ? 0f : (inAnimation ? ScanInterval : IdleScanInterval);
                if (Time.unscaledTime - lastScanTime >= interval)
                {
                    lastScanTime = Time.unscaledTime;
                    grabber = SavingGraceNet.FindGrabbingGiant(local);
                }
            }

            int localId = (int)local.playerClientId;
            bool active = grabber != null && SavingGraceSync.IsActive;
            // This also hides the widget when this player has no escapes left, so a held player
            // with none left sees nothing.
            if (!active || !SavingGraceNet.HasUseLeft(localId))
            {
                ResetState();
                return;
            }

            if (!uiShown)
            {
                uiShown = true;
                ui.SetVisible(true);
            }

            var kb = Keyboard.current;
            bool pressed = kb != null && kb.spaceKey.wasPressedThisFrame;
            if (pressed) SavingGraceAudio.PlayPress();

            ui.Tick(Time.deltaTime, pressed);

            // While a request is pending, presses still play the sound and animate the key but add
            // no progress. When the timer runs out, the bar empties and filling starts over.
            if (requestSent)
            {
                requestTimer -= Time.deltaTime;
                if (requestTimer <= 0f)
                {
                    requestSent = false;
                    progress = 0f;
                    ui.SetFill(0f);
                }
                return;
            }

            progress -= SavingGraceSync.DecayPerSecond * Time.deltaTime;
            // Each press adds 1/PressesRequired, so with 25 presses each one adds 0.04; Max(1, …)
            // keeps a value of 0 from dividing by zero.
            if (pressed)
                progress += 1f / Mathf.Max(1, SavingGraceSync.PressesRequired);
            progress = Mathf.Clamp01(progress);
            ui.SetFill(progress);

            // requestSent is set together with the send, so a full bar sends exactly one request
            // until the timeout clears it.
            if (progress >= 1f)
            {
                requestSent = true;
                requestTimer = RequestTimeout;
                SavingGraceNet.SendRequest(localId);
            }
        }

        private void ResetState()
        {
            grabber = null;
            progress = 0f;
            requestSent = false;
            if (uiShown)
            {
                uiShown = false;
                ui.SetVisible(false);
                ui.SetFill(0f);
            }
        }
    }
}
