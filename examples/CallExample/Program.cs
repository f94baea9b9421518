/*
 * Both clients are wired, given handlers and a capture size before their signaling connections are
 * opened. After that the run is driven by callbacks: bob's incoming-call handler answers at once,
 * and alice's callbacks set the three events that Main waits on in turn, each with a timeout. Main
 * waits for the connection, sends one data message and waits for it, then hangs up and waits for
 * the close. If the call never connects, the message and hangup steps are skipped, but disconnect
 * and release still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SignalManager;
using WebRTCClient.Evritra;

namespace CallExample
{
    /// <summary>
    /// Connects alice and bob to the signaling server given on the command line, makes a video call
    /// from alice to bob, sends a data-channel message, hangs up and disconnects.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set from the clients' callback threads and waited on by Main. They are never reset, so
        /// each one marks only the first time its event happens.
        /// </summary>
        static ManualResetEvent connected = new ManualResetEvent(false);
        static ManualResetEvent received = new ManualResetEvent(false);
        static ManualResetEvent closed = new ManualResetEvent(false);

        static void Main(string[] args)
        {
            string serverUrl = args.Length > 0 ? args[0] : "ws://127.0.0.1:8089/";
            // The same empty list is passed to makeCall and to answerCall, so no ICE server is
            // configured on either side.
            List<IceServerConfig> iceServers = new List<IceServerConfig>();

            SignalConnectManager aliceSignal = new SignalConnectManager();
            SignalConnectManager bobSignal = new SignalConnectManager();
            WebRTCClientEvritra alice = new WebRTCClientEvritra();
            WebRTCClientEvritra bob = new WebRTCClientEvritra();
            alice.InitializeConnectManager(aliceSignal);
            bob.InitializeConnectManager(bobSignal);
            alice.SetVideoCaptureParameter(320, 240, 15, false);
            bob.SetVideoCaptureParameter(320, 240, 15, false);

            alice.OnMakeCall += (user, status) => Print("alice", "OnMakeCall " + user + " " + status);
            alice.OnCallConnected += name => { Print("alice", "OnCallConnected " + name); connected.Set(); };
            alice.OnCloseCall += (action, status) => { Print("alice", "OnCloseCall " + action + " " + status); closed.Set(); };
            bob.OnCallIncoming += (user, owner, video, type) =>
            {
                Print("bob", "OnCallIncoming " + user + " video:" + video + " " + type);
                // Answering from inside the handler means bob accepts every incoming call without
                // any action from Main.
                bob.answerCall(iceServers);
            };
            bob.OnAnswerCall += status => Print("bob", "OnAnswerCall " + status);
            bob.OnCallConnected += name => Print("bob", "OnCallConnected " + name);
            bob.OnMessageReceived += (name, msg) => { Print("bob", "OnMessageReceived " + name + ": " + msg); received.Set(); };
            bob.OnCallClosed += (name, action) => Print("bob", "OnCallClosed " + name + " " + action);

            aliceSignal.ConnectServer(serverUrl, "alice");
            bobSignal.ConnectServer(serverUrl, "bob");
            // ConnectServer only returns after the socket has opened or failed, so this check
            // needs no wait. A failed connect never sets the socket, so ServerConnected reports
            // false.
            if (!aliceSignal.ServerConnected() || !bobSignal.ServerConnected())
            {
                Print("example", "cannot reach " + serverUrl);
                return;
            }

            alice.makeCall("bob", iceServers, true, RTCCallType.P2P);
            // Waits up to 10 seconds. If alice's OnCallConnected never fires, the data and hangup
            // steps are skipped.
            if (connected.WaitOne(10000))
            {
                Thread.Sleep(500);
                alice.sendData("hello from alice", "bob");
                // The results of these waits are ignored. A lost message or close only costs the
                // 5-second timeout, and the run carries on.
                received.WaitOne(5000);
                alice.hangupCall();
                closed.WaitOne(5000);
            }
            Thread.Sleep(500);
            // Signaling is closed before the clients are released. Each Disconnect only starts the
            // close handshake and returns.
            aliceSignal.Disconnect();
            bobSignal.Disconnect();
            alice.release();
            bob.release();
            Print("example", "done");
        }

        static void Print(string who, string text)
        {
            Console.WriteLine("[" + who + "] " + text);
        }
    }
}
