/*
 * Tests for connecting to the signal server through Net and Peer: taking the connection manager
 * before or after connecting, an unreachable server, a second login under the same ID, presence
 * updates, and makeCall refused for a null user or with no connection. Each test waits for the
 * event text a Peer records.
 */
using SignalManager;
using WebRTCClient.Evritra;
using Xunit;

namespace WebRTCClient.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Connect_TakenBeforeOrAfterConnecting_ClientKnowsItsId()
        {
            using (Net net = new Net())
            {
                Peer before = net.Connect("alice");
                // With false, the client takes the manager only after ConnectServer has been
                // called.
                Peer after = net.Connect("bob", false);
                // Each leaves its own ID out of the group's members.
                GroupCallTests.Group(before, after);
                after.WaitFor("OnJoinedGroupCallSuccess alice");
                // Has does not wait, so this checks only what alice has logged by the time bob's
                // event arrived.
                Assert.False(before.Has("OnJoinedGroupCallSuccess alice"));
            }
        }

        [Fact]
        public void Connect_UnreachableServer_RaisesError()
        {
            Peer peer = new Peer("alice");
            // No Net is used here, so no server listens on the port from FreePort and the connect
            // attempt must fail.
            peer.Client.InitializeConnectManager(peer.Signal);
            peer.Signal.ConnectServer("ws://127.0.0.1:" + Net.FreePort() + "/", "alice");
            peer.WaitFor("OnWebSocketError");
            Assert.False(peer.Signal.ServerConnected());
        }

        [Fact]
        public void Connect_SameIdAgain_OverridesOlderConnection()
        {
            using (Net net = new Net())
            {
                Peer first = net.Connect("alice");
                // This bare manager has no client or handlers and logs in as alice. It is not in
                // the Net's list, so it is disconnected by hand below.
                SignalConnectManager second = new SignalConnectManager();
                second.ConnectServer(net.Url, "alice");
                first.WaitFor("OnWebSocketOverride");
                first.WaitFor("OnWebSocketClose");
                Assert.True(second.ServerConnected());
                second.Disconnect();
            }
        }

        [Fact]
        public void Presence_OtherUserConnectsAndLeaves_ContactUpdates()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice");
                Peer bob = net.Connect("bob");
                alice.WaitFor("OnContactUpdate bob True");
                bob.Signal.Disconnect();
                alice.WaitFor("OnContactUpdate bob False");
            }
        }

        [Fact]
        public void MakeCall_NullUserOrNoConnection_Fails()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice");
                alice.Client.makeCall(null, Peer.Ice, true, RTCCallType.P2P);
                // The null user formats as nothing, which leaves two spaces in the line.
                alice.WaitFor("OnMakeCall  failure");

                Peer offline = new Peer("bob");
                offline.Client.InitializeConnectManager(offline.Signal);
                // bob took the manager but never called ConnectServer.
                offline.Client.makeCall("alice", Peer.Ice, true, RTCCallType.P2P);
                offline.WaitFor("OnMakeCall alice failure");
            }
        }
    }
}
