/*
 * Drives the escape bar end to end on a host. A keeper grabs the local player, simulated space
 * presses fill the bar, and a full bar sends a release message, clears the hold and stuns the
 * keeper. Further cases cover the bar hiding and emptying when the hold ends, no bar before
 * landing, the per-round use limit and its reset on a new level, and the keeper lookup with and
 * without the registry.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SavingGrace.Tests
{
    public class EscapeTests
    {
        [Fact]
        public void EscapeBar_HeldOnLandedShip_ShowsFillsDecaysAndFrees()
        {
            Game.NewRound();
            Plugin.PressesRequired.Value = 4;
            var keeper = Game.Keeper();
            EngineLoop.Step();
            // No keeper holds anyone yet, so the bar has not even been created.
            Assert.Null(Game.Bar);

            Game.Grab(keeper, Game.Local);
            EngineLoop.Step();
            Assert.True(Game.BarShown);
            foreach (string part in new[] { "Inner", "Fill", "MashLabel", "KeyPrompt" })
                Assert.NotNull(Game.Bar.Find(part));
            Assert.Equal("MASH!", Game.Bar.Find("MashLabel").GetComponent<TMPro.TMP_Text>().text);
            var key = (RectTransform)Game.Bar.Find("KeyPrompt").Find("KeyTop");
            // Resting height of the key cap, compared after the presses to see it pushed down.
            float rest = key.anchoredPosition.y;

            var played = UnityEngine.Object.FindObjectOfType<SavingGraceController>().GetComponent<AudioSource>().Played;
            int sounds = played.Count;
            Game.Press(2);
            // Two of the four required presses give a fill of 2 / 4 = 0.5.
            Assert.Equal(0.5f, Game.Fill, 4);
            Assert.Equal(sounds + 2, played.Count);
            Assert.True(key.anchoredPosition.y < rest);

            Plugin.DecayPerSecond.Value = 0.25f;
            EngineLoop.Run(1f);
            // One second of decay at 0.25 per second takes the fill from 0.5 to 0.25.
            Assert.Equal(0.25f, Game.Fill, 2);
            Plugin.DecayPerSecond.Value = 0f;

            // From 0.25, three presses of 0.25 each reach a full bar, which frees the player.
            Game.Press(3);
            Assert.Single(Game.Sent(Game.Release));
            Assert.Null(keeper.inSpecialAnimationWithPlayer);
            // One more step lets the controller see the freed player, after which the bar is
            // hidden and emptied.
            EngineLoop.Step();
            Assert.False(Game.BarShown);
            Assert.Equal(0f, Game.Fill);
        }

        [Fact]
        public void EscapeBar_LetGoOrDead_HidesAndEmpties()
        {
            Game.NewRound();
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            Game.Press(2);
            keeper.inSpecialAnimationWithPlayer = null;
            EngineLoop.Step();
            Assert.False(Game.BarShown);
            Assert.Equal(0f, Game.Fill);

            keeper.inSpecialAnimationWithPlayer = Game.Local;
            // A fill of 1/25 rather than 3/25 shows that the earlier progress was discarded when
            // the hold ended.
            Game.Press(1);
            Assert.True(Game.BarShown);
            Assert.Equal(1f / 25f, Game.Fill, 4);
            Game.Local.isPlayerDead = true;
            EngineLoop.Step();
            Assert.False(Game.BarShown);
            Assert.Equal(0f, Game.Fill);
        }

        [Fact]
        public void EscapeBar_ShipNotLanded_NoBar()
        {
            Game.NewRound();
            Game.Round.shipHasLanded = false;
            Game.Grab(Game.Keeper(), Game.Local);
            Game.Press(3);
            // Null rather than hidden: the bar is never built while the ship has not landed.
            Assert.Null(Game.Bar);
        }

        [Fact]
        public void HostFreesOwnPlayer_StopsEatingClearsHoldAndStuns()
        {
            Game.NewRound();
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            // Twenty-five presses match the PressesRequired value that NewRound sets.
            Game.Press(25);

            Assert.Null(keeper.eatPlayerCoroutine);
            Assert.False(keeper.inEatingPlayerAnimation);
            Assert.Null(keeper.inSpecialAnimationWithPlayer);
            Assert.False(Game.Local.inSpecialInteractAnimation);
            Assert.Null(Game.Local.inAnimationWithEnemy);
            Assert.Equal(5f, keeper.StunSeconds);
            Assert.Same(Game.Local, keeper.StunnedBy);
            var animator = keeper.creatureAnimator;
            Assert.False(animator.GetBool("inEatingAnimation"));
            Assert.False(animator.GetBool("GrabPlayer"));
            Assert.True(animator.GetBool("stunned"));
            Assert.Equal(Animator.StringToHash("Stunned"), animator.CurrentState);

            // The release goes to every machine and carries an int 0, the keeper's network object
            // id and the stun length in seconds.
            Game.AssertMessage(Assert.Single(Game.Sent(Game.Release)), null, 0, keeper.NetworkObjectId, 5f);

            // Four seconds outlast the three-second eat coroutine, so a living player shows that
            // the coroutine was stopped.
            EngineLoop.Run(4f);
            Assert.False(Game.Local.isPlayerDead);
        }

        [Fact]
        public void HostFreesOwnPlayer_StunSecondsZero_FreedWithoutStun()
        {
            Game.NewRound();
            Plugin.StunSeconds.Value = 0f;
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            Game.Press(25);

            Assert.Null(keeper.inSpecialAnimationWithPlayer);
            Assert.False(keeper.creatureAnimator.GetBool("inEatingAnimation"));
            Assert.Equal((0f, null), (keeper.StunSeconds, keeper.StunnedBy));
            Assert.False(keeper.creatureAnimator.GetBool("stunned"));
            // With no stun, the animator is never switched to the Stunned state.
            Assert.Equal(0, keeper.creatureAnimator.CurrentState);
        }

        private static void Escape(ForestGiantAI keeper)
        {
            Game.Grab(keeper, Game.Local);
            Game.Press(Plugin.PressesRequired.Value);
            // The extra step lets the controller see the freed player before the next grab.
            EngineLoop.Step();
        }

        [Fact]
        public void UsesPerRound_LimitStopsTheBar_NewLevelRestores()
        {
            Game.NewRound();
            Plugin.PressesRequired.Value = 2;
            var keeper = Game.Keeper();
            // NewRound allows two uses per round, so these two escapes use them up.
            Escape(keeper);
            Escape(keeper);
            Assert.Equal(2, Game.Sent(Game.Release).Count);

            Game.Grab(keeper, Game.Local);
            Game.Press(2);
            // With no uses left, the bar stays hidden and the presses send no release.
            Assert.False(Game.BarShown);
            Assert.Equal(2, Game.Sent(Game.Release).Count);

            // A new level restores the uses, and the keeper still holds the player, so the bar
            // comes back.
            UnityEngine.Object.FindObjectOfType<RoundManager>().FinishGeneratingNewLevelClientRpc();
            EngineLoop.Step();
            Assert.True(Game.BarShown);
        }

        [Fact]
        public void UsesPerRound_Zero_IsUnlimited()
        {
            Game.NewRound();
            Plugin.PressesRequired.Value = 1;
            Plugin.UsesPerRound.Value = 0;
            var keeper = Game.Keeper();
            // With one press required, each escape sends a release and none is refused.
            for (int i = 0; i < 3; i++) Escape(keeper);
            Assert.Equal(3, Game.Sent(Game.Release).Count);
        }

        [Fact]
        public void KeeperList_ListsStartedKeepers_DropsDestroyed_FallsBackToSceneSearch()
        {
            Game.NewRound();
            var gone = Game.Keeper();
            var keeper = Game.Keeper();
            Assert.Contains(keeper, ForestGiantRegistry.All);
            UnityEngine.Object.Destroy(gone.gameObject);
            // Nobody is held yet, so the lookup finds no keeper.
            Assert.Null(SavingGraceNet.FindGrabbingGiant(Game.Local));
            Assert.DoesNotContain(ForestGiantRegistry.All, g => ReferenceEquals(g, gone));
            Assert.Contains(keeper, ForestGiantRegistry.All);
            keeper.inSpecialAnimationWithPlayer = Game.Local;
            Assert.Same(keeper, SavingGraceNet.FindGrabbingGiant(Game.Local));

            var active = typeof(ForestGiantRegistry).GetProperty("Active");
            // Turning the registry off and emptying it forces the lookup to search the scene
            // instead.
            active.SetValue(null, false);
            try
            {
                ForestGiantRegistry.All.Clear();
                Assert.Same(keeper, SavingGraceNet.FindGrabbingGiant(Game.Local));
                // Player 1 is not held, so the scene search also returns null for them.
                Assert.Null(SavingGraceNet.FindGrabbingGiant(Game.Players[1]));
            }
            finally { active.SetValue(null, true); }
        }
    }
}
