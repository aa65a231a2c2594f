/*
 * These xUnit tests check the mod's networking between host and client through the fake game in
 * Game. Game.Receive injects an incoming Request, Release, Hello or Welcome message from a given
 * sender. Game.Sent collects the messages sent out, and EngineLoop.Run and Step advance game time.
 * Each test begins with Game.NewRound, and two tests call it again partway through to start a
 * fresh host or client session with their own settings.
 */
using System;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SavingGrace.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The host gives this reason when it removes a client whose Hello carries a different
        /// revision.
        /// </summary>
        private const string Mismatch = "Saving Grace version mismatch: update the mod to match the host.";

        /// <summary>Client 1 joins the host with the plug-in's join data.</summary>
        private static void Join(ulong clientId = 1)
            => Assert.True(Game.Network.ConnectClient(clientId,
                Encoding.ASCII.GetBytes(GameNetworkManager.JoinData + ",SavingGrace:1")).Approved);

        /// <summary>This client is welcomed by the host with these numbers.</summary>
        private static void Welcomed(int presses = 25, int uses = 2, float decay = 0f)
        {
            // Starts a round as a client, so the Welcome below arrives before the bar can appear.
            Game.NewRound(host: false);
            // The Welcome arguments are revision 1, then presses, uses and decay, in the same
            // order the host's Welcome is checked further down.
            Game.Receive(Game.Welcome, NetworkManager.ServerClientId, 1, presses, uses, decay);
        }

        [Fact]
        public void HostAnswersClientRequest_FreesThatPlayerAndTellsAll()
        {
            Game.NewRound();
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Players[1]);
            Game.Receive(Game.Request, 1, 1);

            Assert.Null(keeper.inSpecialAnimationWithPlayer);
            Assert.False(Game.Players[1].inSpecialInteractAnimation);
            Assert.Equal(5f, keeper.StunSeconds);
            // The null recipient marks a broadcast to every client, and the message carries the
            // player index, the keeper's id and 5 seconds of stun.
            Game.AssertMessage(Assert.Single(Game.Sent(Game.Release)), null, 1, keeper.NetworkObjectId, 5f);
        }

        [Fact]
        public void HostAnswersClientRequest_RefusesWrongSenderIndexDeadUnheldOrUsedUp()
        {
            Game.NewRound();
            Plugin.UsesPerRound.Value = 1;
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Players[1]);

            // Client 2 asks to free player 1 here, and the next lines send a wrong index, a
            // negative index, a dead player and index 0. Each of these must leave the grab in
            // place and send no Release.
            Game.Receive(Game.Request, 2, 1);
            Game.Receive(Game.Request, 1, 2);
            Game.Receive(Game.Request, 1, -1);
            Game.Players[1].isPlayerDead = true;
            Game.Receive(Game.Request, 1, 1);
            Game.Players[1].isPlayerDead = false;
            Game.Receive(Game.Request, 1, 0);
            Assert.Same(Game.Players[1], keeper.inSpecialAnimationWithPlayer);
            Assert.Empty(Game.Sent(Game.Release));

            // This is the first valid request, so it succeeds and uses up the single use allowed
            // per round.
            Game.Receive(Game.Request, 1, 1);
            Game.Grab(keeper, Game.Players[1]);
            // After a fresh grab, a second request is refused because no uses are left.
            Game.Receive(Game.Request, 1, 1);
            Assert.Same(Game.Players[1], keeper.inSpecialAnimationWithPlayer);
            Assert.Single(Game.Sent(Game.Release));
            keeper.inSpecialAnimationWithPlayer = null;
            UnityEngine.Object.FindObjectOfType<RoundManager>().FinishGeneratingNewLevelClientRpc();
            // After the level finishes generating, the keeper holds no one, so this request is
            // refused as unheld and no second Release goes out.
            Game.Receive(Game.Request, 1, 1);
            Assert.Single(Game.Sent(Game.Release));
        }

        [Fact]
        public void ClientFreed_RequestGoesToHost_UnansweredEmpties_ReleaseFrees()
        {
            Welcomed(presses: 2, uses: 1);
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            // Two presses fill the two-press bar and send one Request for player 1 to the server,
            // and the bar stays full while it waits.
            Game.Press(2);
            Game.AssertMessage(Assert.Single(Game.Sent(Game.Request)), NetworkManager.ServerClientId, 1);
            Assert.Equal(1f, Game.Fill);

            // With no answer, the bar still reads full at 1.4 seconds but is empty by 1.6 seconds.
            // After that, pressing again sends a new Request.
            EngineLoop.Run(1.4f);
            Assert.Equal(1f, Game.Fill);
            EngineLoop.Run(0.2f);
            Assert.Equal(0f, Game.Fill);
            Game.Press(2);
            Assert.Equal(2, Game.Sent(Game.Request).Count);

            // The host's Release frees the local player, stops the eating coroutine, stuns the
            // keeper for 5 seconds and uses up the one allowed use.
            Game.Receive(Game.Release, NetworkManager.ServerClientId, 1, keeper.NetworkObjectId, 5f);
            Assert.Null(keeper.inSpecialAnimationWithPlayer);
            Assert.Null(keeper.eatPlayerCoroutine);
            Assert.Equal(5f, keeper.StunSeconds);
            Assert.False(SavingGraceNet.HasUseLeft(1));
        }

        [Fact]
        public void ClientFreed_ReleaseForAnotherPlayerOrUnknownKeeper_CountsTheUseOnly()
        {
            Welcomed(uses: 1);
            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            // The Release names an unknown keeper (id plus 100), so the grab stays in place, but
            // the use is still counted.
            Game.Receive(Game.Release, NetworkManager.ServerClientId, 1, keeper.NetworkObjectId + 100, 5f);
            Assert.Same(Game.Local, keeper.inSpecialAnimationWithPlayer);
            Assert.False(SavingGraceNet.HasUseLeft(1));
            // This Release is for player index 5, so the local player stays held.
            Game.Receive(Game.Release, NetworkManager.ServerClientId, 5, keeper.NetworkObjectId, 5f);
            Assert.Same(Game.Local, keeper.inSpecialAnimationWithPlayer);
        }

        [Fact]
        public void Handshake_ClientSaysHello_WelcomeSetsTheNumbers()
        {
            Game.NewRound(host: false);
            // The client sends Hello with revision 1 to the server as soon as its round starts.
            Game.AssertMessage(Assert.Single(Game.Sent(Game.Hello)), NetworkManager.ServerClientId, 1);

            var keeper = Game.Keeper();
            Game.Grab(keeper, Game.Local);
            EngineLoop.Step();
            // Until a Welcome arrives, no bar appears even while the local player is held.
            Assert.Null(Game.Bar);

            Game.Receive(Game.Welcome, NetworkManager.ServerClientId, 1, 3, 1, 0f);
            Game.Press(2);
            // The Welcome set presses to 3, so two presses give a fill of 2/3 and send nothing,
            // and the third press sends the Request.
            Assert.Equal(2f / 3f, Game.Fill, 4);
            Assert.Empty(Game.Sent(Game.Request));
            Game.Press(1);
            Assert.Single(Game.Sent(Game.Request));
        }

        [Fact]
        public void Handshake_HostWelcomesHello_RemovesOtherRevision()
        {
            Game.NewRound();
            Plugin.PressesRequired.Value = 7;
            Join(1);
            Join(2);
            Game.Receive(Game.Hello, 1, 1);
            // The Welcome carries revision 1, the configured 7 presses, 2 uses and decay 0.
            Game.AssertMessage(Assert.Single(Game.Sent(Game.Welcome)), 1, 1, 7, 2, 0f);

            Game.Receive(Game.Hello, 2, 2);
            // Hello with revision 2 gets client 2 removed with the mismatch reason and no Welcome.
            Assert.Equal((2ul, Mismatch), Assert.Single(Game.Network.Removed));
            Assert.Single(Game.Sent(Game.Welcome));

            // Client 1 answered Hello, so 31 seconds pass without the missing-plugin removal
            // touching it.
            EngineLoop.Run(31f);
            Assert.Single(Game.Network.Removed);
        }

        [Fact]
        public void Handshake_WelcomeOfOtherRevision_ClientLeavesWithPopUp()
        {
            Game.NewRound(host: false);
            Game.Receive(Game.Welcome, NetworkManager.ServerClientId, 2, 25, 2, 0f);
            Assert.False(Game.Network.IsListening);
            EngineLoop.Step();
            var menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
            Assert.Equal(("Saving Grace version mismatch: this lobby's host has a different version of the mod.", "[ Back ]"),
                (menu.Notification, menu.NotificationButton));
        }

        [Fact]
        public void MissingPlugin_HostRemovesSilentClient_OnlyWhenRequired()
        {
            Game.NewRound();
            Join(1);
            Join(2);
            Game.Network.ClientLeft(2);
            // Client 1 never says Hello and is not removed at 29 seconds but is removed by 31.
            // Client 2 left earlier, so it is not removed.
            EngineLoop.Run(29f);
            Assert.Empty(Game.Network.Removed);
            EngineLoop.Run(2f);
            Assert.Equal((1ul, "This lobby requires the Saving Grace mod."), Assert.Single(Game.Network.Removed));

            Game.NewRound();
            Plugin.RequireModForAllPlayers.Value = false;
            Join(1);
            // With the requirement turned off, a silent client stays connected past the timeout.
            EngineLoop.Run(31f);
            Assert.Empty(Game.Network.Removed);
            Assert.Contains(1ul, Game.Network.ConnectedClientsIds);
        }

        [Fact]
        public void MissingPlugin_ClientWithoutWelcome_LeavesWithPopUp_OrStaysWithoutBar()
        {
            Game.NewRound(host: false);
            // With no Welcome, the client is still connected at 14.5 seconds but has disconnected
            // by 15.5. The pop-up is shown after a further half second.
            EngineLoop.Run(14.5f);
            Assert.True(Game.Network.IsListening);
            EngineLoop.Run(1f);
            Assert.False(Game.Network.IsListening);
            EngineLoop.Run(0.5f);
            var menu = UnityEngine.Object.FindObjectOfType<MenuManager>();
            Assert.Equal(("This lobby's host doesn't have the Saving Grace mod. Everyone needs it to play together.", "[ Back ]"),
                (menu.Notification, menu.NotificationButton));

            Game.NewRound(host: false);
            Plugin.RequireModForAllPlayers.Value = false;
            // With the requirement turned off, the client stays connected without a Welcome. No
            // bar ever shows, and presses send no Request.
            EngineLoop.Run(16f);
            Assert.True(Game.Network.IsListening);
            Game.Grab(Game.Keeper(), Game.Local);
            Game.Press(25);
            Assert.Null(Game.Bar);
            Assert.Empty(Game.Sent(Game.Request));
        }
    }
}
