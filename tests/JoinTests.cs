/*
 * Checks the mod marker added to the connection data. A client appends it once, and a host that
 * requires the mod approves only a matching marker. A machine that is not hosting strips the
 * marker and leaves approval to the game.
 */
using System.Text;
using Unity.Netcode;
using Xunit;

namespace SavingGrace.Tests
{
    public class JoinTests
    {
        /// <summary>
        /// Connects a client with the given ASCII connection data and returns the host's approval
        /// response.
        /// </summary>
        private static NetworkManager.ConnectionApprovalResponse Join(ulong clientId, string data)
            => Game.Network.ConnectClient(clientId, Encoding.ASCII.GetBytes(data));

        [Fact]
        public void JoinCheck_ClientAddsTheMarkerOnce()
        {
            Game.NewRound(host: false);
            GameNetworkManager.Instance.SetConnectionDataBeforeConnecting();
            // Calling it twice shows that the marker is not appended a second time.
            GameNetworkManager.Instance.SetConnectionDataBeforeConnecting();
            Assert.Equal(GameNetworkManager.JoinData + ",SavingGrace:1",
                Encoding.ASCII.GetString(Game.Network.NetworkConfig.ConnectionData));
        }

        [Fact]
        public void JoinCheck_HostStripsTheMarker_RefusesMissingOrOtherRevision()
        {
            Game.NewRound();
            Assert.True(Join(1, GameNetworkManager.JoinData + ",SavingGrace:1").Approved);

            var refused = Join(2, GameNetworkManager.JoinData);
            // A missing marker is refused with no player object and the game's generic reason.
            Assert.Equal((false, false, "An error Occurred!"), (refused.Approved, refused.CreatePlayerObject, refused.Reason));
            foreach (string revision in new[] { "2", "x" })
            {
                refused = Join(3, GameNetworkManager.JoinData + ",SavingGrace:" + revision);
                Assert.Equal((false, "Saving Grace version mismatch: update the mod to match the host."),
                    (refused.Approved, refused.Reason));
            }
            // The marker alone is not enough: after stripping, the game's own join data check
            // still refuses the client.
            Assert.False(Join(4, "other game,SavingGrace:1").Approved);
            // The host's own connection is approved without the marker.
            Assert.True(Join(NetworkManager.ServerClientId, GameNetworkManager.JoinData).Approved);

            Plugin.RequireModForAllPlayers.Value = false;
            Assert.True(Join(5, GameNetworkManager.JoinData).Approved);
        }

        [Fact]
        public void JoinCheck_NotHosting_StripsAndLetsTheGameDecide()
        {
            Game.NewRound(host: false);
            foreach (string data in new[] { ",SavingGrace:1", ",SavingGrace:2", "" })
            {
                var request = new NetworkManager.ConnectionApprovalRequest
                {
                    ClientNetworkId = 3, Payload = Encoding.ASCII.GetBytes(GameNetworkManager.JoinData + data),
                };
                var response = new NetworkManager.ConnectionApprovalResponse();
                GameNetworkManager.Instance.ConnectionApproval(request, response);
                Assert.True(response.Approved);
            }
        }
    }
}
