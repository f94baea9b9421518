/*
 * Net starts a signal server on a free loopback port and connects Peers to it. Peer wraps one
 * client and its signal connection and turns every library event into a text line in a locked log.
 * Tests act through Peer.Client and Peer.Signal, then block in WaitFor until an exact line shows
 * up, or poll counters with WaitUntil. Render callbacks only bump counters and keep the last
 * frame. The assembly attribute runs tests one at a time, so the static Ice list and process-wide
 * calls such as WebRTCManaged.SetMicMute in MediaTests are never used by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SignalManager;
using WebRTCClient.Evritra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebRTCClient.Tests
{
    /// <summary>
    /// One server stand-in on a free port and the users connected to it; disposing drops them all.
    /// </summary>
    class Net : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly SignalServer.Server Server = new SignalServer.Server();
        /// <summary>
        /// Server.Start takes host:port alone, while peers connect with this ws URL.
        /// </summary>
        public string Url => "ws://127.0.0.1:" + Port + "/";
        readonly List<Peer> peers = new List<Peer>();

        public Net()
        {
            Server.Start("127.0.0.1:" + Port);
        }

        /// <summary>
        /// takenBeforeConnecting picks whether InitializeConnectManager runs before or after
        /// ConnectServer. Every peer made here is kept so that Dispose can tear it down.
        /// </summary>
        public Peer Connect(string id, bool takenBeforeConnecting = true)
        {
            Peer peer = new Peer(id);
            if (takenBeforeConnecting)
            {
                peer.Client.InitializeConnectManager(peer.Signal);
            }
            peer.Signal.ConnectServer(Url, id);
            if (!takenBeforeConnecting)
            {
                peer.Client.InitializeConnectManager(peer.Signal);
            }
            peers.Add(peer);
            return peer;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS assign a free loopback port, which is read back and then released
            // for the server to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            foreach (Peer peer in peers)
            {
                // Each client is released before its connection is dropped, and the server stops
                // only after all peers are gone.
                peer.Client.release();
                peer.Signal.Disconnect();
            }
            Server.Stop();
        }
    }

    /// <summary>
    /// A user of the library: its client, its connection, and every event it got, as text.
    /// </summary>
    class Peer
    {
        public readonly string Id;
        public readonly WebRTCClientEvritra Client = new WebRTCClientEvritra();
        public readonly SignalConnectManager Signal = new SignalConnectManager();
        /// <summary>
        /// An empty ICE server list, shared by all peers.
        /// </summary>
        public static readonly List<IceServerConfig> Ice = new List<IceServerConfig>();
        /// <summary>
        /// Holds every event as one formatted line, for example "OnMakeCall bob success". Lines are
        /// matched whole, so these formats must match the tests' strings exactly, including empty
        /// values that leave two spaces.
        /// </summary>
        readonly List<string> events = new List<string>();
        /// <summary>
        /// Render callbacks bump these with Interlocked while test threads read them in WaitUntil.
        /// </summary>
        public int RemoteFrames, LocalFrames, AudioFrames;
        public byte[] LastRemoteFrame;
        public string LastRemoteSize, LastLocalSize;

        public Peer(string id)
        {
            Id = id;
            Client.SetVideoCaptureParameter(64, 48, 30, false);
            Signal.OnWebSocketError += e => Add("OnWebSocketError");
            Signal.OnWebSocketOverride += () => Add("OnWebSocketOverride");
            Signal.OnWebSocketClose += () => Add("OnWebSocketClose");
            Client.OnContactUpdate += (u, online) => Add($"OnContactUpdate {u} {online}");
            Client.OnMakeCall += (u, s) => Add($"OnMakeCall {u} {s}");
            Client.OnCallIncoming += (u, owner, video, type) => Add($"OnCallIncoming {u} {owner} {video} {type}");
            Client.OnAnswerCall += s => Add($"OnAnswerCall {s}");
            Client.OnCallConnected += n => Add($"OnCallConnected {n}");
            Client.OnCallClosed += (n, a) => Add($"OnCallClosed {n} {a}");
            Client.OnCloseCall += (a, s) => Add($"OnCloseCall {a} {s}");
            Client.OnMessageReceived += (n, m) => Add($"OnMessageReceived {n} {m}");
            Client.OnDataBinaryReceived += (n, d) => Add($"OnDataBinaryReceived {n} {string.Join(",", d)}");
            Client.OnRemoteData += (u, m) => Add($"OnRemoteData {u} {m}");
            Client.OnDrawRemote += s => Add($"OnDrawRemote {s}");
            Client.OnFileShared += (u, url) => Add($"OnFileShared {u} {url}");
            Client.OnShareFileSuccess += () => Add("OnShareFileSuccess");
            Client.OnShareFileFailure += () => Add("OnShareFileFailure");
            Client.OnUserOffline += u => Add($"OnUserOffline {u}");
            Client.OnIceBlocked += n => Add($"OnIceBlocked {n}");
            Client.OnCallDisconnected += () => Add("OnCallDisconnected");
            Client.OnJoinedGroupCallSuccess += l => Add($"OnJoinedGroupCallSuccess {string.Join(",", l)}");
            Client.OnNewUserJoined += u => Add($"OnNewUserJoined {u}");
            Client.OnUserLeftGroupCall += u => Add($"OnUserLeftGroupCall {u}");
            Client.OnInviteUser += (u, s) => Add($"OnInviteUser {u} {s}");
            Client.OnInviteAccepted += u => Add($"OnInviteAccepted {u}");
            Client.OnInviteRejected += u => Add($"OnInviteRejected {u}");
            Client.OnInviteTimeout += u => Add($"OnInviteTimeout {u}");
            Client.OnLocalVideoEnabled += (u, e) => Add($"OnLocalVideoEnabled {u} {e}");
            Client.OnRecordStatus += s => Add($"OnRecordStatus {s}");
            Client.OnCancelInvite += s => Add($"OnCancelInvite {s}");
            Client.OnRenderRemote += (n, f, w, h, r) =>
            {
                // Keeps only the first w*h*3/2 bytes, the size of one I420 frame. For 4x2 that is
                // 12 bytes, the length MediaTests compares against.
                LastRemoteFrame = f.Take((int)(w * h * 3 / 2)).ToArray();
                LastRemoteSize = $"{n} {w}x{h}";
                Interlocked.Increment(ref RemoteFrames);
            };
            Client.OnRenderLocal += (n, f, w, h, r) =>
            {
                LastLocalSize = $"{w}x{h}";
                Interlocked.Increment(ref LocalFrames);
            };
            Client.OnRenderRemoteAudio += (n, d, bits, rate, channels, frames) => Interlocked.Increment(ref AudioFrames);
        }

        void Add(string e)
        {
            lock (events)
            {
                events.Add(e);
                // Wakes any WaitFor blocked on the log so it can recheck at once.
                Monitor.PulseAll(events);
            }
        }

        public bool Has(string e)
        {
            lock (events)
            {
                return events.Contains(e);
            }
        }

        public void WaitFor(string e, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (events)
            {
                while (!events.Contains(e) && DateTime.Now < end)
                {
                    // Wait releases the lock while it sleeps, so Add can append. The 50 ms timeout
                    // makes it recheck the deadline even without a pulse.
                    Monitor.Wait(events, 50);
                }
                // The failure message lists every event logged so far.
                Assert.True(events.Contains(e), Id + " waited for '" + e + "', got: " + string.Join(" | ", events));
            }
        }

        public static void WaitUntil(Func<bool> condition, string what, int ms = 5000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            // The condition is checked once more after the loop, so a timeout fails the test.
            Assert.True(condition(), "waited for " + what);
        }

        /// <summary>
        /// Waits until no remote frame has arrived for a while, then that none arrives for another.
        /// </summary>
        public bool RemoteFramesStop()
        {
            Thread.Sleep(300);
            // The first sleep is not checked. Only the 500 ms window after it decides the result.
            int before = RemoteFrames;
            Thread.Sleep(500);
            return RemoteFrames == before;
        }

        public bool RemoteFramesFlow()
        {
            // Returns true if at least one remote frame arrives within 500 ms.
            int before = RemoteFrames;
            Thread.Sleep(500);
            return RemoteFrames > before;
        }
    }
}
