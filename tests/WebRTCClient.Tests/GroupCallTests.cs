/*
 * Tests for N2N group calls between several Peers on one Net: making and answering, busy and
 * offline callees, rejecting, inviting into a running call, invite timeouts, cancelling, leaving,
 * remote video control, recording, and sharing files and remote data with the group. The helpers
 * Group and Invite hold the handshakes the tests build on. Each step waits for the event the other
 * side must log before it acts, because calls such as answerCall take no user and act on what has
 * already arrived. WaitFor searches a peer's whole log, so an event logged during a helper still
 * satisfies a later wait.
 */
using WebRTCClient.Evritra;
using Xunit;

namespace WebRTCClient.Tests
{
    public class GroupCallTests
    {
        /// <summary>
        /// The owner starts an N2N call, and the invitee sees the owner as both caller and owner.
        /// The invitee answers, and each side waits to see the other connected. ConnectionTests
        /// also uses this helper.
        /// </summary>
        internal static void Group(Peer owner, Peer invitee)
        {
            owner.Client.makeCall(invitee.Id, Peer.Ice, true, RTCCallType.N2N);
            invitee.WaitFor($"OnCallIncoming {owner.Id} {owner.Id} True N2N");
            invitee.Client.answerCall(Peer.Ice);
            owner.WaitFor("OnCallConnected " + invitee.Id);
            invitee.WaitFor("OnCallConnected " + owner.Id);
        }

        /// <summary>
        /// Adds the invitee to the call owned by owner. The invitee's incoming event names the
        /// inviter as caller and the owner separately, so the inviter need not be the owner. Only
        /// the invitee's connection is waited for here.
        /// </summary>
        static void Invite(Peer inviter, Peer owner, Peer invitee)
        {
            inviter.Client.inviteUser(invitee.Id);
            inviter.WaitFor($"OnInviteUser {invitee.Id} success");
            invitee.WaitFor($"OnCallIncoming {inviter.Id} {owner.Id} True N2N");
            invitee.Client.answerCall(Peer.Ice);
            invitee.WaitFor($"OnCallConnected {inviter.Id}");
        }

        [Fact]
        public void GroupCall_Answered_JoinedAndVideoCrossesRelay()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Group(alice, bob);
                // These waits pass on events already logged while Group ran.
                alice.WaitFor("OnMakeCall bob success");
                bob.WaitFor("OnAnswerCall success");
                bob.WaitFor("OnJoinedGroupCallSuccess alice");
                alice.WaitFor("OnNewUserJoined bob");
                Peer.WaitUntil(() => bob.RemoteFrames > 0 && alice.RemoteFrames > 0, "frames both ways");
                // 64x48 is the capture size every Peer sets in its constructor.
                Assert.Equal("alice 64x48", bob.LastRemoteSize);
                Assert.Equal("bob 64x48", alice.LastRemoteSize);
            }
        }

        [Fact]
        public void GroupCall_InviteeBusyOrOffline()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                // carol's P2P call is left ringing at bob and never answered, which is what makes
                // bob busy for alice's N2N call. The P2P incoming event has an empty owner, which
                // leaves two spaces in the line.
                carol.Client.makeCall("bob", Peer.Ice, true, RTCCallType.P2P);
                bob.WaitFor("OnCallIncoming carol  True P2P");
                alice.Client.makeCall("bob", Peer.Ice, true, RTCCallType.N2N);
                alice.WaitFor("OnMakeCall bob busy");

                Peer dave = net.Connect("dave");
                // nobody never connected to the server.
                dave.Client.makeCall("nobody", Peer.Ice, true, RTCCallType.N2N);
                dave.WaitFor("OnMakeCall nobody offline");
            }
        }

        [Fact]
        public void GroupInvite_Rejected_BothSidesClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                alice.Client.makeCall("bob", Peer.Ice, true, RTCCallType.N2N);
                bob.WaitFor("OnCallIncoming alice alice True N2N");
                bob.Client.rejectCall();
                alice.WaitFor("OnCallClosed bob reject");
                bob.WaitFor("OnCloseCall reject success");
            }
        }

        [Fact]
        public void InviteUser_IntoRunningCall_JoinsEveryone_FailsWithoutCall()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                Group(alice, bob);
                Invite(alice, alice, carol);
                alice.WaitFor("OnNewUserJoined carol");
                bob.WaitFor("OnNewUserJoined carol");
                alice.WaitFor("OnInviteAccepted carol");
                // carol is told both existing members, in this order.
                carol.WaitFor("OnJoinedGroupCallSuccess alice,bob");

                Peer dave = net.Connect("dave");
                // dave is in no call, so he has nothing to invite into.
                dave.Client.inviteUser("alice");
                dave.WaitFor("OnInviteUser alice failure");
            }
        }

        [Fact]
        public void InviteUser_OfflineOrTimedOut_ReportedAsInvite_NextInviteGoesOut()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol"), dave = net.Connect("dave");
                Group(alice, bob);
                alice.Client.inviteUser("nobody");
                alice.WaitFor("OnInviteUser nobody offline");

                alice.Client.inviteUser("carol");
                carol.WaitFor("OnCallIncoming alice alice True N2N");
                // Instead of answering, carol sends a raw GroupCall_Reply with Response Timeout
                // addressed to alice, and alice reports it as OnInviteTimeout. The following
                // invite to dave shows alice can still invite after it.
                carol.Signal.SendTextMessage("{\"Headers\":{\"Destination\":\"alice\",\"Type\":\"GroupCall_Reply\"},\"Properties\":{\"Response\":\"Timeout\"}}");
                alice.WaitFor("OnInviteTimeout carol");
                alice.Client.inviteUser("dave");
                alice.WaitFor("OnInviteUser dave success");
                dave.WaitFor("OnCallIncoming alice alice True N2N");
            }
        }

        [Fact]
        public void CancelInvitation_InviteeClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                alice.Client.makeCall("bob", Peer.Ice, true, RTCCallType.N2N);
                bob.WaitFor("OnCallIncoming alice alice True N2N");
                // The call is cancelled before bob answers, and it is then set up again with bob
                // as owner.
                alice.Client.cancelCall("bob");
                bob.WaitFor("OnCallClosed alice cancel");
                alice.WaitFor("OnCloseCall cancel success");

                Group(bob, alice);
                bob.Client.inviteUser("carol");
                carol.WaitFor("OnCallIncoming bob bob True N2N");
                // carol has not answered yet, so this withdraws an invite into a running call
                // rather than a new call.
                bob.Client.cancelInvite("carol");
                carol.WaitFor("OnCallClosed bob cancel");
                bob.WaitFor("OnCancelInvite success");
            }
        }

        [Fact]
        public void LeaveGroupCall_OthersToldAndLastOneClosed()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                Group(alice, bob);
                Invite(alice, alice, carol);
                bob.WaitFor("OnNewUserJoined carol");
                carol.Client.hangupCall();
                carol.WaitFor("OnCloseCall hangup success");
                alice.WaitFor("OnUserLeftGroupCall carol");
                bob.WaitFor("OnUserLeftGroupCall carol");
                // With carol gone, bob's hangup leaves alice alone, and she gets OnCallClosed
                // rather than OnUserLeftGroupCall.
                bob.Client.hangupCall();
                bob.WaitFor("OnCloseCall hangup success");
                alice.WaitFor("OnCallClosed bob hangup");
            }
        }

        [Fact]
        public void RemoteVideoControl_TargetStopsAndResumesVideo()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Group(alice, bob);
                Peer.WaitUntil(() => alice.RemoteFrames > 0, "frames at alice");
                // Only bob is named, so only bob is told to stop his video. Whether it stopped is
                // judged by the frames arriving at alice.
                alice.Client.disableRemoteVideo(false, new[] { "bob" });
                bob.WaitFor("OnLocalVideoEnabled alice False");
                Assert.True(alice.RemoteFramesStop());
                // The user list is null here, and bob is still told.
                alice.Client.enableRemoteVideo(true, null);
                bob.WaitFor("OnLocalVideoEnabled alice True");
                Assert.True(alice.RemoteFramesFlow());
            }
        }

        [Fact]
        public void Record_StartThenStop()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                Group(alice, bob);
                alice.Client.record();
                alice.WaitFor("OnRecordStatus START");
                alice.Client.stopRecord();
                alice.WaitFor("OnRecordStatus STOP");
            }
        }

        [Fact]
        public void ShareFileAndRemoteData_ToWholeGroup()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob"), carol = net.Connect("carol");
                Group(alice, bob);
                Invite(alice, alice, carol);
                alice.WaitFor("OnNewUserJoined carol");
                // A null third argument here still reaches both bob and carol.
                alice.Client.shareFile("http://files/plan.pdf", true, null);
                bob.WaitFor("OnFileShared alice http://files/plan.pdf");
                carol.WaitFor("OnFileShared alice http://files/plan.pdf");
                alice.WaitFor("OnShareFileSuccess");
                alice.Client.sendRemoteData("circle 3,4", null);
                bob.WaitFor("OnRemoteData alice circle 3,4");
                carol.WaitFor("OnRemoteData alice circle 3,4");
                alice.WaitFor("OnDrawRemote success");
            }
        }
    }
}
