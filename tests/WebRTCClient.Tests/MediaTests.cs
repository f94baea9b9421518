/*
 * Media tests cover local preview size, frames pushed into a virtual camera arriving unchanged at
 * the peer, remote audio stopping while the mic is muted, and a dropped link raising OnIceBlocked.
 * They also use WebRTCManaged directly for device listing, offer creation and its STUN and TURN
 * servers. The call-based tests set up alice and bob with CallTests.Call and read the frame and
 * audio counters Peer keeps.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using WebRtc.NET.DllImport;
using Xunit;

namespace WebRTCClient.Tests
{
    public class MediaTests
    {
        [Fact]
        public void LocalPreview_FramesAtCaptureSize()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                // Set after Connect, overriding the 64x48 the Peer constructor chose.
                alice.Client.SetVideoCaptureParameter(80, 60, 15, false);
                CallTests.Call(alice, bob);
                Peer.WaitUntil(() => alice.LocalFrames > 2, "local frames");
                Assert.Equal("80x60", alice.LastLocalSize);
            }
        }

        [Fact]
        public void VirtualCamera_PushedFramesReachPeer_RgbAsI420()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                alice.Client.SetVideoCaptureParameter(4, 2, 15, true);
                CallTests.Call(alice, bob);

                // A 4x2 I420 frame holds 8 luma bytes plus two 2x1 chroma planes, 12 bytes in all.
                byte[] first = Enumerable.Range(1, 12).Select(i => (byte)i).ToArray();
                alice.Client.updateVirtualCam_I420(first, first.Length);
                // LastRemoteFrame is null until bob renders a remote frame. Later waits skip the
                // fallback because one has arrived by then.
                Peer.WaitUntil(() => first.SequenceEqual(bob.LastRemoteFrame ?? new byte[0]), "first frame");

                byte[] second = Enumerable.Range(100, 12).Select(i => (byte)i).ToArray();
                alice.Client.updateVirtualCam_I420(second, 4, 2);
                Peer.WaitUntil(() => second.SequenceEqual(bob.LastRemoteFrame), "second frame");

                // Eight pixels of three bytes each, 24 bytes for 4x2.
                byte[] red = Enumerable.Repeat(new byte[] { 255, 0, 0 }, 8).SelectMany(p => p).ToArray();
                alice.Client.updateVirtualCam_RGB(red, 4, 2);
                // Expected I420 bytes after the conversion, again 12 for 4x2.
                byte[] redI420 = { 82, 82, 82, 82, 82, 82, 82, 82, 90, 90, 240, 240 };
                Peer.WaitUntil(() => redI420.SequenceEqual(bob.LastRemoteFrame), "red frame");
                Assert.Equal("alice 4x2", bob.LastRemoteSize);
            }
        }

        [Fact]
        public void RemoteAudio_StopsWhileMicMuted()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                CallTests.Call(alice, bob);
                Peer.WaitUntil(() => bob.AudioFrames > 0, "audio at bob");
                try
                {
                    // Mute is process-wide, so the finally block unmutes even if an assertion
                    // fails.
                    Assert.True(WebRTCManaged.SetMicMute(true));
                    // The 300 ms lets audio already in flight arrive. Then bob's count must not
                    // move during a 500 ms window.
                    System.Threading.Thread.Sleep(300);
                    int muted = bob.AudioFrames;
                    System.Threading.Thread.Sleep(500);
                    Assert.Equal(muted, bob.AudioFrames);
                }
                finally
                {
                    WebRTCManaged.SetMicMute(false);
                }
                int unmuted = bob.AudioFrames;
                Peer.WaitUntil(() => bob.AudioFrames > unmuted, "audio after unmute");
            }
        }

        [Fact]
        public void LinkDropped_PeerGetsIceBlocked()
        {
            using (Net net = new Net())
            {
                Peer alice = net.Connect("alice"), bob = net.Connect("bob");
                CallTests.Call(alice, bob);
                // Only bob's client is released, and his signal connection stays up.
                bob.Client.release();
                alice.WaitFor("OnIceBlocked bob");
            }
        }

        [Fact]
        public void VideoDevices_ListTheCamera()
        {
            // Static SSL setup brackets the device query, and no server or peer is needed.
            WebRTCManaged.InitializeSSL();
            Assert.Equal(new[] { "Stand-in camera" }, WebRTCManaged.GetVideoDevices());
            WebRTCManaged.CleanupSSL();
        }

        [Fact]
        public void CreateOffer_ReachesAnOfferOnlySubscriber()
        {
            using (WebRTCManaged engine = new WebRTCManaged())
            {
                string offer = null;
                engine.OnSuccessOffer += sdp => offer = sdp;
                // The peer connection must be set up before CreateOffer. The offer arrives in the
                // callback, which the test polls for.
                Assert.True(engine.InitializePeerConnection());
                engine.CreateOffer(true, true);
                Peer.WaitUntil(() => offer != null, "the offer");
            }
        }

        [Fact]
        public void StunServer_AnswersBindingWithSenderAddress_TurnNeedsAuthFile()
        {
            using (WebRTCManaged engine = new WebRTCManaged())
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = FreeUdpPort();
                // The servers bind to ports from FreeUdpPort. TURN start fails with an auth file
                // that does not exist.
                Assert.True(engine.RunStunServer("127.0.0.1:" + port));
                Assert.False(engine.RunTurnServer("127.0.0.1:" + FreeUdpPort(), "127.0.0.1", "realm", "/no/such/auth/file"));

                // Builds a 20-byte STUN Binding request header: type 1, zero length, the magic
                // cookie at bytes 4-7 and a random 12-byte transaction ID.
                byte[] request = new byte[20];
                request[1] = 0x01;
                new byte[] { 0x21, 0x12, 0xA4, 0x42 }.CopyTo(request, 4);
                new Random().NextBytes(new Span<byte>(request, 8, 12));
                udp.Client.ReceiveTimeout = 3000;
                udp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, port));
                IPEndPoint from = null;
                byte[] reply = udp.Receive(ref from);

                // The reply must be a Binding success response that echoes the cookie and
                // transaction ID, with an XOR-MAPPED-ADDRESS attribute first.
                Assert.Equal(new byte[] { 0x01, 0x01 }, reply.Take(2));
                Assert.Equal(request.Skip(4).Take(16), reply.Skip(4).Take(16));
                Assert.Equal(new byte[] { 0x00, 0x20 }, reply.Skip(20).Take(2));
                IPEndPoint local = (IPEndPoint)udp.Client.LocalEndPoint;
                // The mapped port at bytes 26-27 is the client's port XORed with the cookie's top
                // 16 bits. Bytes 28-31 XORed with the cookie give the address.
                Assert.Equal(local.Port ^ 0x2112, reply[26] << 8 | reply[27]);
                byte[] address = reply.Skip(28).Take(4).Select((b, i) => (byte)(b ^ request[4 + i])).ToArray();
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, address);
            }
        }

        static int FreeUdpPort()
        {
            // Binding port 0 gets a free UDP port, which is released when the client is disposed.
            using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
            }
        }
    }
}
