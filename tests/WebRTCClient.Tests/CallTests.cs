/*
 * xUnit tests that run two or three peers against a fresh Net, which is disposed at the end of
 * each test. Ring leaves a call unanswered, and Call carries it on until both sides report
 * OnCallConnected. Each test then acts through a peer's Client or Signal and waits for the event
 * text it expects, or checks video frames, stats counts or received data. Several tests finish by
 * placing another call to show that both peers can take a new call afterwards.
 */
using System.Threading;
using WebRTCClient.Evritra;
using Xunit;

namespace WebRTCClient.Tests
{
    public class CallTests
    {
        /// <summary>
        /// Leaves the callee ringing but unanswered. Tests use this state for busy, reject and
        /// cancel.
        /// </summary>
        static void Ring(Peer caller, Peer callee)
        {
            caller.Client.makeCall(callee.Id, Peer.Ice, true, RTCCallType.P2P);
            // The expected text carries the video flag True and the call type P2P passed to
            // makeCall just above.
            callee.WaitFor($"OnCallIncoming {caller.Id}  True P2P");
        }

        internal static void Call(Peer caller, Peer callee)
        {
            Ring(caller, callee);
            callee.Client.answerCall(Peer.Ice);
            // Both sides are awaited, because each raises its own OnCallConnected naming the other
            // peer.
            caller.WaitFor("OnCallConnected " + callee.Id);
            callee.WaitFor("OnCallConnected " + caller.Id);
        }

        [Fact]
        public void MakeCall_Answered_BothSidesConnected()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                alice.WaitFor("OnMakeCall bob success");
                bob.WaitFor("OnAnswerCall success");
            }
        }

        [Fact]
        public void MakeCall_CalleeInCall_Busy()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                // Bob is only ringing here and has not answered, yet a second caller is still
                // expected to get busy.
                Ring(alice, bob);
                carol.Client.makeCall("bob", Peer.Ice, true, RTCCallType.P2P);
                carol.WaitFor("OnMakeCall bob busy");
            }
        }

        [Fact]
        public void AnswerCall_NoIncomingCall_Fails()
        {
            using (Net net = new Net())
            {
                Peer bob = net.Connect("bob");
                // Bob has no incoming call at all, so answering is expected to report failure.
                bob.Client.answerCall(Peer.Ice);
                bob.WaitFor("OnAnswerCall failure");
            }
        }

        [Fact]
        public void RejectCall_BothSidesClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Ring(alice, bob);
                bob.Client.rejectCall();
                alice.WaitFor("OnCallClosed bob reject");
                bob.WaitFor("OnCloseCall reject success");
                // Calling back in the opposite direction checks that the reject left both peers
                // free for a new call.
                Call(bob, alice);
            }
        }

        [Fact]
        public void CancelCall_BothSidesClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Ring(alice, bob);
                // The caller withdraws the call before bob answers it.
                alice.Client.cancelCall("bob");
                bob.WaitFor("OnCallClosed alice cancel");
                alice.WaitFor("OnCloseCall cancel success");
                Call(bob, alice);
            }
        }

        [Fact]
        public void HangupCall_BothSidesClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                alice.Client.hangupCall();
                bob.WaitFor("OnCallClosed alice hangup");
                alice.WaitFor("OnCloseCall hangup success");
                Assert.True(bob.RemoteFramesStop());
            }
        }

        [Fact]
        public void RemoteVideo_CameraFramesReachPeerAtCaptureSize()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                // The capture size is set before the call starts, and bob is expected to report
                // frames from alice at exactly that size.
                alice.Client.SetVideoCaptureParameter(320, 240, 15, false);
                Call(alice, bob);
                Peer.WaitUntil(() => bob.RemoteFrames > 2, "frames at bob");
                Assert.Equal("alice 320x240", bob.LastRemoteSize);
            }
        }

        [Fact]
        public void LocalVideo_DisabledThenEnabled_PeerFramesStopAndResume()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                Peer.WaitUntil(() => bob.RemoteFrames > 0, "frames at bob");
                alice.Client.disableLocalVideo();
                Assert.True(bob.RemoteFramesStop());
                alice.Client.enablLocalVideo();
                Assert.True(bob.RemoteFramesFlow());
            }
        }

        [Fact]
        public void DataChannel_TextAndBinaryBothWays_EmptyBinaryNotSent()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                // The count is 0 with one byte in the array. Bob is later asserted to have neither
                // an event with 9 nor an empty one.
                alice.Client.sendBinData(new byte[] { 9 }, 0, "bob");
                alice.Client.sendData("hello bob", "bob");
                bob.Client.sendBinData(new byte[] { 1, 2, 3 }, 3, "alice");
                bob.WaitFor("OnMessageReceived alice hello bob");
                alice.WaitFor("OnDataBinaryReceived bob 1,2,3");
                // These checks run only after bob has the text that alice sent later, which gives
                // the zero-count send time to arrive if it were ever sent.
                Assert.False(bob.Has("OnDataBinaryReceived alice 9"));
                Assert.False(bob.Has("OnDataBinaryReceived alice "));
            }
        }

        [Fact]
        public void RemoteData_OnlyInConnectedCall()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                // Before any call exists, remote data is expected to fail on the sender's side.
                alice.Client.sendRemoteData("early", "bob");
                alice.WaitFor("OnDrawRemote failure");
                Call(alice, bob);
                // Even with a null destination, the data is expected at bob, the peer in the
                // connected call.
                alice.Client.sendRemoteData("line 1,2", null);
                bob.WaitFor("OnRemoteData alice line 1,2");
                alice.WaitFor("OnDrawRemote success");
            }
        }

        [Fact]
        public void ShareFile_OnlyInConnectedCall()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                // File sharing before a call is expected to fail on the sharer's side.
                alice.Client.shareFile("http://files/a.pdf", false, new[] { "bob" });
                alice.WaitFor("OnShareFileFailure");
                Call(alice, bob);
                bob.Client.shareFile("http://files/b.pdf", false, new[] { "alice" });
                alice.WaitFor("OnFileShared bob http://files/b.pdf");
                bob.WaitFor("OnShareFileSuccess");
            }
        }

        [Fact]
        public void Stats_ArriveWhenEnabledAndStopWhenDisabled()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                int count = 0;
                // Only reports for bob with both counters above zero and a host candidate type are
                // counted. The handler runs on another thread, hence the Interlocked increment.
                alice.Client.OnPeerConnectionStats += (n, r, s, t) =>
                {
                    if (n == "bob" && r > 0 && s > 0 && t == "host")
                    {
                        Interlocked.Increment(ref count);
                    }
                };
                alice.Client.enableStats();
                // Allows up to 4500 ms for the first counted report after stats are enabled.
                Peer.WaitUntil(() => count > 0, "stats", 4500);
                alice.Client.disableStats();
                int stopped = count;
                // No new report may be counted during 3500 ms after disabling stats.
                Thread.Sleep(3500);
                Assert.Equal(stopped, count);
            }
        }

        [Fact]
        public void PeerGoesOffline_CallResetAndNewCallPossible()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                Call(alice, bob);
                // Only bob's signaling is closed, without a hangup. Alice must see bob go offline
                // and must still be able to call carol.
                bob.Signal.Disconnect();
                alice.WaitFor("OnUserOffline bob");
                Call(alice, carol);
            }
        }

        [Fact]
        public void ServerGoesAway_CallClosedAndNewCallAfterReconnect()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                // Stop drops every connection without a close message, and both clients are
                // expected to notice through OnWebSocketClose.
                net.Server.Stop();
                alice.WaitFor("OnWebSocketClose");
                bob.WaitFor("OnWebSocketClose");
                Assert.True(bob.RemoteFramesStop());

                // A new server on the same port. The same signal managers reconnect, and
                // ConnectServer replaces their dropped sockets.
                SignalServer.Server again = new SignalServer.Server();
                again.Start("127.0.0.1:" + net.Port);
                try
                {
                    alice.Signal.ConnectServer(net.Url, "alice");
                    bob.Signal.ConnectServer(net.Url, "bob");
                    Call(alice, bob);
                }
                finally
                {
                    // Stops the second server even if the reconnect or the call fails.
                    again.Stop();
                }
            }
        }

        [Fact]
        public void Release_PeerFramesStop()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Call(alice, bob);
                Peer.WaitUntil(() => bob.RemoteFrames > 0, "frames at bob");
                // Releasing alice in the middle of a call, without a hangup, is expected to stop
                // her frames at bob.
                alice.Client.release();
                Assert.True(bob.RemoteFramesStop());
            }
        }
    }
}
