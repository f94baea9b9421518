/*
 * Runs one client's WebRTC calls, either one-to-one (P2P) or group (N2N), by trading JSON
 * signalling messages over a SignalConnectManager and keeping one PeerConnectionClient per remote
 * party in webrtcList. Public methods such as makeCall, answerCall, inviteUser, cancelCall,
 * rejectCall and hangupCall check and update clientStatus, send a signalling message, and create
 * or close peer connections. Incoming socket text goes through parseMsg, which switches on
 * Headers.Type and updates the same fields. Outgoing messages that ask for an ack or a status
 * report store their MessageId and action in messageList, so a later __Acknowledge or
 * __Status_Report that carries that id in ReplyTo is routed to parseAcknowledgeMsg or
 * parseStatusReport. Peer connection callbacks forward SDP and candidates back over signalling and
 * re-raise media, stats and data as this class's public events, so InitializeConnectManager must
 * run before any method that sends.
 */
#define USE_JSEP
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using WebRtc.NET;
using WebRtc.NET.DllImport;
using SignalManager;
using LitJson;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using System.Timers;


namespace WebRTCClient.Evritra
{
    /// <summary>
    /// State lives in plain instance fields shared by the public methods, the signalling handlers
    /// and the peer connection callbacks; makeCall and answerCall do part of their P2P work inside
    /// a started Task, and only webrtcList and messageList are concurrent collections.
    /// </summary>
    public class WebRTCClientEvritra
    {
        /// <summary>
        /// Pairs a WebRTCManaged instance with its own CancellationTokenSource; both are created
        /// together in the constructor and exposed as readonly fields, so a session's objects
        /// cannot be swapped after construction.
        /// </summary>
        public class WebRtcSession
        {
            public readonly WebRTCManaged WebRtc;
            public readonly CancellationTokenSource Cancel;

            public WebRtcSession()
            {
                WebRtc = new WebRTCManaged();                
                Cancel = new CancellationTokenSource();
            }
        }
        /// <summary>
        /// Holds one ICE candidate as its media id, m-line index and candidate line so it can wait
        /// in a queue: candidates holds local ones produced before the remote side is ready, and
        /// remoteCandidates holds received ones that arrive before the local description exists.
        /// </summary>
        public class CandidateInfo
        {
            public string sdp_info;
            public string sdp_mid_info;
            public int sdp_mline_index_info;

            /// <summary>
            /// Argument order is mid, index, candidate line; the second parameter fills
            /// sdp_mline_index_info, so every caller passes the m-line index there.
            /// </summary>
            public CandidateInfo(string sdp_mid, int sdp_mid_index, string sdp)
            {
                sdp_mid_info = sdp_mid;
                sdp_mline_index_info = sdp_mid_index;
                sdp_info = sdp;
            }
        }

        /// <summary>
        /// Data channel binary payloads, raised with the name of the peer connection they came from
        /// by PeerConnectionClient_OnDataBinaryReceived.
        /// </summary>
        public delegate void OnDataBinaryReceivedHandle(string name, byte[] data);

        public event OnDataBinaryReceivedHandle OnDataBinaryReceived;

        public delegate void OnMessageReceivedHandle(string name, string msg);

        public event OnMessageReceivedHandle OnMessageReceived;

        /// <summary>
        /// Raised from PeerConnectionClient_OnPeerConnectionStats only while stats events are
        /// enabled on a connection, either at creation through bEnableStats or later through
        /// enableStats.
        /// </summary>
        public delegate void OnPeerConnectionStatsHandle(string name, int received_kbps, int sent_kbps, string local_candidate_type);

        public event OnPeerConnectionStatsHandle OnPeerConnectionStats;

        /// <summary>
        /// Raised after a Video_Control message has already switched local video on or off, with
        /// the sender's id as user.
        /// </summary>
        public delegate void OnLocalVideoEnabledHandle(string user, bool enable);

        public event OnLocalVideoEnabledHandle OnLocalVideoEnabled;

        /// <summary>
        /// Raised for a SHARE_FILE message received from another user, with the sender and the
        /// shared url.
        /// </summary>
        public delegate void OnFileSharedHandle(string user, string url);

        public event OnFileSharedHandle OnFileShared;

        /// <summary>
        /// Raised with START or STOP from two paths: the ack of a record or stopRecord request, and
        /// the server's __GroupCall_Record_Start or __GroupCall_Record_Stop reply whose Status is
        /// OK.
        /// </summary>
        public delegate void OnRecordHandle(RecordStatus status);

        public event OnRecordHandle OnRecordStatus;

        /// <summary>
        /// Reports the outcome of inviting a user into a running group call: failure from
        /// inviteUser's guards, and success, busy or offline from status reports and invite acks.
        /// </summary>
        public delegate void OnInviteHandle(string user, CALLSTATUS status);

        public event OnInviteHandle OnInviteUser;

        public delegate void OnInviteUserBusyHandle(string name);

        public event OnInviteUserBusyHandle OnInviteUserBusy;

        public delegate void OnCallUserBusyHandle(string name);

        public event OnCallUserBusyHandle OnCallUserBusy;

        /// <summary>
        /// Raised when the remote side ends or refuses the call, with the remote id and the reason
        /// (cancel, reject, hangup or timeout).
        /// </summary>
        public delegate void OnCallClosedHandle(string name, CLOSECALLACTION closeAction);

        public event OnCallClosedHandle OnCallClosed;

        public delegate void OnContactUpdateHandle(string user, bool online);

        public event OnContactUpdateHandle OnContactUpdate;

        public delegate void OnRemoteDataHandle(string user, string drawInfo);

        public event OnRemoteDataHandle OnRemoteData;

        public delegate void OnMakeCallHandle(string user, CALLSTATUS status);

        public event OnMakeCallHandle OnMakeCall;

        /// <summary>
        /// Raised when a close started locally has finished: after the server acks the close, or at
        /// once when the signalling server is disconnected and no ack can come.
        /// </summary>
        public delegate void OnCloseCallHandle(CLOSECALLACTION closeAction, CALLSTATUS status);

        public event OnCloseCallHandle OnCloseCall;

        public delegate void OnCancelInvitelHandle(CALLSTATUS status);

        public event OnCancelInvitelHandle OnCancelInvite;

        public delegate void OnAnswerCallHandle(CALLSTATUS status);

        public event OnAnswerCallHandle OnAnswerCall;

        public delegate void OnDrawRemoteHandle(CALLSTATUS status);

        public event OnDrawRemoteHandle OnDrawRemote;

        /// <summary>
        /// groupOwner is null for P2P offers and holds the group's creator for group invites; type
        /// tells the receiver which of answerCall's two paths will run.
        /// </summary>
        public delegate void OnCallIncomingHandle(string user, string groupOwner, bool videoCall, RTCCallType type);

        public event OnCallIncomingHandle OnCallIncoming;

        public delegate void OnCallConnectedHandle(string name);

        /// <summary>
        /// Raised when ICE connects: for the peer in P2P, and in group mode for the connection
        /// whose name equals userID.
        /// </summary>
        public event OnCallConnectedHandle OnCallConnected;
        /// <summary>
        /// Frames from remote peers; P2P and group calls raise it the same way, with the connection
        /// name identifying whose video it is.
        /// </summary>
        public delegate void OnRenderRemoteHandle(string name, byte[] frame_buffer, uint w, uint h, uint r);

        public event OnRenderRemoteHandle OnRenderRemote;
        /// <summary>
        /// Local preview frames, forwarded from the P2P connection or from the group's own
        /// send-only connection.
        /// </summary>
        public delegate void OnRenderLocalHandle(string name, byte[] frame_buffer, uint w, uint h, uint r);

        public event OnRenderLocalHandle OnRenderLocal;
        /// <summary>
        /// Decoded remote audio with its format fields passed straight through from the peer
        /// connection.
        /// </summary>
        public delegate void OnCallBackRenderAudio(string name,
            byte[] data, int bits_per_sample, int sample_rate, int number_of_channels, int number_of_frames);

        public event OnCallBackRenderAudio OnRenderRemoteAudio;
        /// <summary>
        /// Raised after joining a group with the ids of the participants that were already there,
        /// and only when that list has at least one id.
        /// </summary>
        public event Action<List<string>> OnJoinedGroupCallSuccess;
        public event Action<string> OnNewUserJoined;
        public event Action<string> OnUserLeftGroupCall;
        public event Action<string> OnUserOffline;
        public event Action<string> OnInviteAccepted;
        public event Action<string> OnInviteRejected;
        public event Action<string> OnInviteTimeout;
        /// <summary>
        /// Raised when a connection reports ICE disconnected; nothing is closed at that point,
        /// unlike ICE failure.
        /// </summary>
        public event Action<string> OnIceBlocked;
        public event Action OnShareFileSuccess;
        public event Action OnShareFileFailure;
        /// <summary>
        /// Raised after an ICE failure has already torn the call down.
        /// </summary>
        public event Action OnCallDisconnected;
        private bool stoprtc = true;

        /// <summary>
        /// SDP offer received in RTC_OFFER, kept until answerCall builds the answer from it.
        /// </summary>
        private string remoteOffer;
        /// <summary>
        /// P2P flag: true once the remote side has sent its offer or answer; until then local
        /// candidates are queued in candidates instead of sent. It also gates sendRemoteData in P2P
        /// mode.
        /// </summary>
        private bool remoteReady;
        /// <summary>
        /// This client's id from the signalling connection; used as the sender of most messages
        /// and, in group calls, as the key of the own send-only connection in webrtcList.
        /// </summary>
        private string ownerID;
        /// <summary>
        /// The remote party: the callee or caller in P2P, and in group calls the inviter, the first
        /// invitee, or the last source of a candidate.
        /// </summary>
        private string userID;
        private List<string> devices;
        /// <summary>
        /// Local candidates generated before remoteReady; parseRtcOffer and parseRtcAnswer send and
        /// clear them, and closeAllCall clears them.
        /// </summary>
        private List<CandidateInfo> candidates;
        /// <summary>
        /// Candidates received before localready; PeerConnectionClient_OnAnswerCreatedSuccess
        /// applies and clears them once the answer exists.
        /// </summary>
        private List<CandidateInfo> remoteCandidates;
        /// <summary>
        /// Set when the local offer or answer SDP has been created (in group mode only for the own
        /// connection); it gates virtual camera input and whether received candidates are applied
        /// at once or queued.
        /// </summary>
        private bool localready;
        private bool virtualcam_enable;
        /// <summary>
        /// Capture size and frame rate default to 1280x720 at 15 until SetVideoCaptureParameter
        /// changes them; the virtual camera RGB path also sizes its I420 buffer from the first two.
        /// </summary>
        private int screenWidth = 1280;
        private int screenHeight = 720;
        private int captureFps = 15;

        /// <summary>
        /// Remembers whether this client accepted or rejected a group invite, so invitedReceived
        /// knows which event the GroupCall_Reply ack stands for, and parseMsg can tell a
        /// GroupCall_Cancel that follows our own rejection.
        /// </summary>
        private CallResponse callResponse;
        private const bool audio = true;
        private const bool barCodeScreen = false;
        /// <summary>
        /// Keyed by remote name: P2P holds one entry under userID; a group call holds the own
        /// send-only connection under ownerID plus one receive-only connection per other
        /// participant.
        /// </summary>
        private ConcurrentDictionary<string, PeerConnectionClient> webrtcList = new ConcurrentDictionary<string, PeerConnectionClient>();
        /// <summary>
        /// MessageId to action type for every message sent with EnableAck or EnableStatusReport, so
        /// the reply's ReplyTo can be mapped back to what was sent.
        /// </summary>
        private ConcurrentDictionary<string, string> messageList = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Sender of the GroupCall_Invite being answered; GroupCall_Reply is addressed to it.
        /// </summary>
        private string callInviter;

        private bool bInviteAction;
        /// <summary>
        /// Becomes true when the own group connection reaches ICE connected and false again in
        /// leaveRoom; record() does nothing without it.
        /// </summary>
        private bool canRecord;
        private bool bRecording;
        /// <summary>
        /// Set by makeCall; in group mode the first ICE connect of the own connection clears it and
        /// sends the first pending invite, so the invitee is only invited once the room link is up.
        /// </summary>
        private bool bMakeCall;
        /// <summary>
        /// Picks the P2P or N2N branch throughout; set by makeCall, parseRtcOffer and
        /// processGroupCallInvite.
        /// </summary>
        private RTCCallType rtcCallType;
        /// <summary>
        /// The group's creator, sent as GroupOwner in every invite; taken from the join reply's
        /// body or from a received invite.
        /// </summary>
        private string groupRoomOwner;
        /// <summary>
        /// Id of the user with an outstanding group invite; cleared when that user connects,
        /// replies, times out, is reported busy or offline, or the invite is cancelled.
        /// </summary>
        private string currentInvited;
        /// <summary>
        /// bMakeGroupCall and bInviteUser tell invitingReceived whether an invite success belongs
        /// to makeCall (OnMakeCall) or to inviteUser (OnInviteUser).
        /// </summary>
        private bool bMakeGroupCall;
        private bool bInviteUser;
        private bool bNoHangupEvent;
        /// <summary>
        /// Group id from the create or join reply, or from a received invite; used as __GroupId and
        /// as the "group:" broadcast destination.
        /// </summary>
        private string groupRoom;
        /// <summary>
        /// Other participants currently in the group call; many handlers treat an empty list as
        /// being alone in the room and end the call.
        /// </summary>
        private List<string> groupUserList;
        private List<IceServerConfig> _iceservers;
        /// <summary>
        /// Users makeCall wants to invite; only its first entry is invited, once the own connection
        /// is connected.
        /// </summary>
        private List<string> inviteList;
        private bool bReceiveAllVideo;

        System.Timers.Timer incomingCallTimer = null;
        System.Timers.Timer serverHeartBeatTimer = null;

        private string cancledInviteUser;

        /// <summary>
        /// Role and progress of the call and invite; public methods check it to refuse requests
        /// made in the wrong state.
        /// </summary>
        ClientStatus clientStatus;
        /// <summary>
        /// Defaults to true and is overwritten by makeCall, by an incoming offer's VideoCall and by
        /// an incoming invite's VideoCall.
        /// </summary>
        bool videoCall;

        SignalConnectManager signalConnectManager;

        /// <summary>
        /// Initialises the native WebRTC layer and reads the video device list once per instance;
        /// release() calls Uninitialize to pair with this.
        /// </summary>
        public WebRTCClientEvritra()
        {
            WebRTCManaged.Initialize();
            devices = WebRTCManaged.GetVideoDevices();
            
            _iceservers = new List<IceServerConfig>();
            bMakeCall = false;
            callResponse = CallResponse.ACCEPTED;
            serverHeartBeatTimer = null;
            clientStatus = new ClientStatus();
            videoCall = true;
        }

        /// <summary>
        /// Detaches every handler from any previous manager before attaching to the new one, so one
        /// socket message is never handled twice. If the new manager is already connected its
        /// connected event has no new occasion to fire, so the handler is called directly to set
        /// ownerID.
        /// </summary>
        public void InitializeConnectManager(SignalConnectManager connectManager)
        {
            if (signalConnectManager != null)
            {
                signalConnectManager.OnWebSocketMessage -= RTC_OnWebSocketMessage;
                signalConnectManager.OnWebSocketConnected -= RTC_OnWebSocketConnected;
                signalConnectManager.OnWebSocketClose -= RTC_OnWebSocketClosed;
                signalConnectManager.OnWebSocketError -= RTC_OnWebSocketError;
                signalConnectManager.OnWebSocketOverride -= RTC_OnWebSocketOverride;
                signalConnectManager = null;
            }

            signalConnectManager = connectManager;
            signalConnectManager.OnWebSocketMessage += RTC_OnWebSocketMessage;
            signalConnectManager.OnWebSocketConnected += RTC_OnWebSocketConnected;
            signalConnectManager.OnWebSocketClose += RTC_OnWebSocketClosed;
            signalConnectManager.OnWebSocketError += RTC_OnWebSocketError;
            signalConnectManager.OnWebSocketOverride += RTC_OnWebSocketOverride;

            if (signalConnectManager.ServerConnected())
            {
                RTC_OnWebSocketConnected(signalConnectManager.GetConnectedID());
            }
        }
        /// <summary>
        /// parseMsg contains no await, so the whole message is handled synchronously on the thread
        /// that raised this event before the handler returns.
        /// </summary>
        private async void RTC_OnWebSocketMessage(string message)
        {
            Console.WriteLine("RTC_OnWebSocketMessage,receive data: " + message);
            await parseMsg(message);
        }
        /// <summary>
        /// Without signalling no negotiation or close message can go through, so every peer
        /// connection is closed and status and the pending invite are dropped at once.
        /// </summary>
        private void RTC_OnWebSocketClosed()
        {
            closeAllCall();
            clientStatus.reset();
            currentInvited = null;
            Thread.Sleep(20);
        }
        /// <summary>
        /// The id given here becomes ownerID, the sender of later messages and the key of the own
        /// group connection.
        /// </summary>
        private void RTC_OnWebSocketConnected(string ID)
        {
            Console.WriteLine("RTC_OnWebSocketConnected");
            ownerID = ID;
        }
        private void RTC_OnWebSocketOverride()
        {
            Console.WriteLine("RTC_OnWebSocketOverride");
        }
        /// <summary>
        /// Closes all peer connections like a socket close does, but leaves clientStatus and
        /// currentInvited as they are.
        /// </summary>
        private void RTC_OnWebSocketError(string error)
        {
            Console.WriteLine("websocket error:" + error);
            closeAllCall();
            Thread.Sleep(20);
        }
        /// <summary>
        /// Appends a fresh GUID to input, so each sent message gets a distinct id for messageList;
        /// for input "alice" the id is "alice" followed by the 36-character GUID text.
        /// </summary>
        private string getMessageID(string input)
        {
            string guid = System.Guid.NewGuid().ToString();
            return input + guid;
        }

        /// <summary>
        /// Adds a user to the running group call, one invite at a time: it fails while another
        /// invite is in progress, when signalling is down, or when there is no groupRoom or user.
        /// On success the status stays INVITING until a reply, status report, cancel or connect
        /// clears it.
        /// </summary>
        public void inviteUser(string user)
        {
            if (clientStatus.inviteProgressStatus != InviteProgressStatus.IDLE)
            {
                OnInviteUser?.Invoke(user, CALLSTATUS.failure);
                return;
            }
            if (!signalConnectManager.ServerConnected())
            {
                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                OnInviteUser?.Invoke(user, CALLSTATUS.failure);
                return;
            }
            if (groupRoom != null)
            {
                if (user != null)
                {                    
                    clientStatus.inviteProgressStatus = InviteProgressStatus.INVITING;
                    currentInvited = user;
                    groupCallInviteUser(user, groupRoom, videoCall);
                    bMakeGroupCall = false;
                    bInviteUser = true;
                    return;
                }
            }
            clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
            OnInviteUser?.Invoke(user, CALLSTATUS.failure);
        }

        /// <summary>
        /// Copies the entries into the class's own list, so later changes to the caller's list do
        /// not reach connections created afterwards.
        /// </summary>
        public void ConfigureIceServers(List<IceServerConfig> iceservers)
        {
            _iceservers.Clear();
            foreach (IceServerConfig iceserver in iceservers)
            {
                _iceservers.Add(iceserver);
            }
        }

        /// <summary>
        /// Only stored; each PeerConnectionClient created later reads these values, and the virtual
        /// camera RGB path sizes its buffer from width and height.
        /// </summary>
        public void SetVideoCaptureParameter(int width, int height, int fps, bool virtualcam)
        {
            screenWidth = width;
            screenHeight = height;
            captureFps = fps;
            virtualcam_enable = virtualcam;
        }

        /// <summary>
        /// P2P caller path: builds a send-and-receive connection with the stored ICE servers and
        /// capture settings, wires every callback to this class, then asks for an offer.
        /// PeerConnectionClient_OnOfferCreatedSuccess sends that offer as RTC_OFFER.
        /// </summary>
        private void makeCallInternel()
        {
            Console.WriteLine("enter makeCallInternel");

            clientStatus.clientRole = ClientRole.CALLER;
            clientStatus.callProgressStatus = CallProgressStatus.CALLING;

            PeerConnectionClient peerConnection = new PeerConnectionClient();
            peerConnection.ConfigureIceServers(_iceservers);
            peerConnection.SetVideoCaptureParameter(screenWidth, screenHeight, captureFps);

            peerConnection.OnIceCandidate += PeerConnectionClient_OnIceCandidate;
            peerConnection.OnOfferCreatedSuccess += PeerConnectionClient_OnOfferCreatedSuccess;
            peerConnection.OnSDPFailure += PeerConnectionClient_OnSDPFailure;
            peerConnection.OnICEConnected += PeerConnectionClient_OnICEConnected;
            peerConnection.OnICEDisconnected += PeerConnectionClient_OnICEDisconnected;
            peerConnection.OnICEFailed += PeerConnectionClient_OnICEFailed;

            peerConnection.OnRenderRemote += PeerConnectionClient_OnRenderRemote;
            peerConnection.OnRenderAudio += PeerConnectionClient_OnRenderAudio;
            peerConnection.OnRenderLocal += PeerConnectionClient_OnRenderLocal;
            peerConnection.OnPeerConnectionStats += PeerConnectionClient_OnPeerConnectionStats;

            peerConnection.OnMessageReceived += PeerConnectionClient_OnMessageReceived;
            peerConnection.OnDataBinaryReceived += PeerConnectionClient_OnDataBinaryReceived;
            // bEnableStats carries enableStats()/disableStats() over to connections created later.
            peerConnection.enableStatsEvents(bEnableStats, 3000);
            peerConnection.enableDataChannel();

            peerConnection.CreateRTCOffer(userID, MediaContentDirection.MODE_SENDRECV, videoCall,virtualcam_enable);
            // Stored under userID, the key that enablLocalVideo, updateVirtualCam and
            // parseRtcAnswer look up in P2P mode.
            webrtcList[userID] = peerConnection;
        }
        private void PeerConnectionClient_OnRenderAudio(string name,
            byte[] data, int bits_per_sample, int sample_rate, int number_of_channels, int number_of_frames)
        {
            OnRenderRemoteAudio?.Invoke(name, data, bits_per_sample, sample_rate, number_of_channels, number_of_frames);
        }
        private void PeerConnectionClient_OnRenderLocal(string name, byte[] frame_buffer, uint w, uint h, uint r)
        {
            OnRenderLocal?.Invoke(name, frame_buffer, w, h, r);
        }
        /// <summary>
        /// -1 means the next remote frame starts a new FPS window; ICE connect sets it back to -1
        /// so each call measures from its first frame.
        /// </summary>
        private int renderRemoteCount = -1;
        private bool bEnableStats;
        private bool bPrintRenderFPS;
        private DateTime lastRenderRemote;
        /// <summary>
        /// Both call types forward the frame the same way; when bPrintRenderFPS is on, frames are
        /// counted over windows of at least 3 seconds, so 45 frames over 3.0 s logs 15 and the
        /// window restarts.
        /// </summary>
        private void PeerConnectionClient_OnRenderRemote(string name, byte[] frame_buffer, uint w, uint h, uint r)
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                OnRenderRemote?.Invoke(name, frame_buffer, w, h, r);
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                OnRenderRemote?.Invoke(name, frame_buffer, w, h, r);
            }
            if(bPrintRenderFPS)
            {
                if (renderRemoteCount == -1)
                {
                    renderRemoteCount = 0;
                    lastRenderRemote = System.DateTime.Now;
                    Console.WriteLine("[PeerConnectionClient_OnRenderRemote] lastRenderRemote:" + lastRenderRemote.ToString());
                }
                else
                {
                    renderRemoteCount++;
                    TimeSpan span = System.DateTime.Now - lastRenderRemote;
                    double secs = span.TotalSeconds;
                    if (secs >= 3)
                    {
                        Console.WriteLine("[PeerConnectionClient_OnRenderRemote] render FPS:" + ((int)(renderRemoteCount / secs)).ToString() + " Time:" + System.DateTime.Now.ToString());
                        renderRemoteCount = 0;
                        lastRenderRemote = System.DateTime.Now;
                    }
                }
            }
        }
        /// <summary>
        /// In P2P the failed connection is the whole call, so everything closes and status resets;
        /// in group mode the failure of any one connection clears the participant list and leaves
        /// the room. Either way OnCallDisconnected follows.
        /// </summary>
        private void PeerConnectionClient_OnICEFailed(string name)
        {
            Console.WriteLine("[PeerConnectionClient_OnICEFailed] name:" + name + "time:" + System.DateTime.Now.ToString());
            if (rtcCallType == RTCCallType.P2P)
            {
                closeAllCall();
                updateCallStatus(false);
                clientStatus.reset();
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                if(groupUserList != null)
                {
                    groupUserList.Clear();
                }                
                leaveRoom();
                updateCallStatus(false);
            }
            Thread.Sleep(20);
            OnCallDisconnected?.Invoke();
        }
        private void PeerConnectionClient_OnICEDisconnected(string name)
        {
            Console.WriteLine("WebRTCClient:PeerConnectionClient_OnICEDisconnected,name:" + name + " time:" + System.DateTime.Now.ToString());
            OnIceBlocked?.Invoke(name);
        }
        /// <summary>
        /// In group mode the order matters: the own connection connecting enables recording and,
        /// for a call started by makeCall, sends the invite for inviteList[0]; the connection
        /// matching userID marks the call connected unless an invite is being cancelled; the
        /// invitee's connection clears currentInvited.
        /// </summary>
        private void PeerConnectionClient_OnICEConnected(string name)
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                clientStatus.callProgressStatus = CallProgressStatus.CONNECTED;
                OnCallConnected?.Invoke(name);

                renderRemoteCount = -1;
            }
            else if(rtcCallType == RTCCallType.N2N)
            {                
                if(name.Equals(ownerID))
                {
                    canRecord = true;
                }
                if (bMakeCall)
                {
                    if(name.Equals(ownerID))
                    {
                        bMakeCall = false;
                        if (inviteList != null)
                        {
                            if (inviteList.Count > 0)
                            {
                                currentInvited = inviteList[0];
                                clientStatus.inviteProgressStatus = InviteProgressStatus.INVITING;
                                groupCallInviteUser(currentInvited, groupRoom, videoCall);
                            }
                        }                        
                    }
                }
                if (userID != null)
                {
                    if (name.Equals(userID))
                    {
                        if (clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                        {
                            clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                            clientStatus.callProgressStatus = CallProgressStatus.CONNECTED;
                            OnCallConnected?.Invoke(name);

                            renderRemoteCount = -1;
                        }
                    }
                }
                if (currentInvited != null)
                {
                    if (name.Equals(currentInvited))
                    {
                        currentInvited = null;
                    }
                }
            }
        }

        private void PeerConnectionClient_OnSDPFailure(string error)
        {
        }
        /// <summary>
        /// In P2P the offer goes straight to userID and the client reports itself in a call. In
        /// group mode each connection's offer goes to the server as __GroupCall_Connect with
        /// ConnectTo set to that connection's name, and only the own connection sets localready.
        /// </summary>
        private void PeerConnectionClient_OnOfferCreatedSuccess(string name, string sdp)
        {
            Console.WriteLine("[PeerConnectionClient_OnOfferCreatedSuccess] Sending offer.");
            if (rtcCallType == RTCCallType.P2P)
            {
                localready = true;
                sendOfferSDP(sdp, ownerID, userID, videoCall);
                updateCallStatus(true);
            }
            else
            {
                sendGroupCallOfferSDP(sdp, name);
                if(name.Equals(ownerID))
                {
                    localready = true;
                }                
            }
        }
        /// <summary>
        /// In P2P a candidate is sent only after the remote side is known to be ready: on the
        /// caller remoteReady stays false until the answer arrives, so candidates from offer
        /// creation wait in candidates until parseRtcAnswer sends them. In group mode the server is
        /// the other end and gets each candidate at once.
        /// </summary>
        private void PeerConnectionClient_OnIceCandidate(string name, string sdp_mid, int sdp_mline_index, string sdp)
        {
            if(rtcCallType == RTCCallType.P2P)
            {
                if (remoteReady)
                {
                    Console.WriteLine("will call sendCandidate");
                    sendCandidate(sdp_mid, sdp_mline_index, sdp, ownerID, userID);
                }
                else
                {
                    if (candidates == null)
                    {
                        candidates = new List<CandidateInfo>();
                        CandidateInfo candidateInfo = new CandidateInfo(sdp_mid, sdp_mline_index, sdp);
                        candidates.Add(candidateInfo);
                    }
                    else
                    {
                        CandidateInfo candidateInfo = new CandidateInfo(sdp_mid, sdp_mline_index, sdp);
                        candidates.Add(candidateInfo);
                    }
                }
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                sendGroupCallLocalIceCandidate(sdp_mid, sdp_mline_index, sdp, name);
            }
        }
        /// <summary>
        /// Logs each report and forwards it unchanged to OnPeerConnectionStats.
        /// </summary>
        private void PeerConnectionClient_OnPeerConnectionStats(string name,int received_kbps, int sent_kbps,string local_candidate_type)
        {
            Console.WriteLine("[" + System.DateTime.Now.ToString() + "] [PeerConnectionClient_OnPeerConnectionStats] name=" + name + " received_kbps=" + received_kbps.ToString() + " sent_kbps=" + sent_kbps.ToString() + " local_candidate_type=" + local_candidate_type);
            OnPeerConnectionStats?.Invoke(name, received_kbps, sent_kbps, local_candidate_type);
        }
        private void PeerConnectionClient_OnMessageReceived(string name, string msg)
        {
            Console.WriteLine("[PeerConnectionClient_OnMessageReceived] name:" + name + " msg:" + msg);
            OnMessageReceived?.Invoke(name, msg);
        }
        private void PeerConnectionClient_OnDataBinaryReceived(string name, byte[] data)
        {
            OnDataBinaryReceived?.Invoke(name, data);
        }
        /// <summary>
        /// Builds a room id from ownerID and a random number below 100000000; for ownerID "u1" and
        /// a draw of 4821 it returns "u1:4821".
        /// </summary>
        private string getRoomID()
        {
            Random random = new Random();
            int randomNumber = random.Next(100000000);

            string roomID = ownerID + ":" + randomNumber.ToString();
            return roomID;
        }
        /// <summary>
        /// Starts a call only from an idle state with no role. P2P creates the connection and offer
        /// on a started Task. Group mode runs a chain: createGroupCall, the __GroupCall_Create
        /// reply joins the room, the __GroupCall_Join reply creates the connections, and the own
        /// connection's ICE connect invites the user.
        /// </summary>
        public void makeCall(string user, List<IceServerConfig> iceservers, bool videocall, RTCCallType callType)
        {
            Console.WriteLine("devA---------------------[makeCall] user:"+user+",time:"+System.DateTime.Now.ToString());
            if (clientStatus.clientRole != ClientRole.NOTHING)
            {
                OnMakeCall?.Invoke(user, CALLSTATUS.failure);
                return;
            }
            if (clientStatus.callProgressStatus != CallProgressStatus.IDLE)
            {
                OnMakeCall?.Invoke(user, CALLSTATUS.failure);
                return;
            }
            // A null user is refused after the state checks, so it never reaches userID or the P2P
            // task.
            if (user == null)
            {
                clientStatus.clientRole = ClientRole.NOTHING;
                clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                Console.WriteLine("makeCall 2,will call OnMakeCall failure");
                OnMakeCall?.Invoke(user, CALLSTATUS.failure);
                return;
            }

            userID = user;
            remoteReady = false;
            videoCall = videocall;
            bMakeCall = true;
            rtcCallType = callType;

            // The ICE server list must be set before the connection is created, because
            // makeCallInternel and the join handler copy _iceservers into each new connection.
            ConfigureIceServers(iceservers);
            if (rtcCallType == RTCCallType.P2P)
            {
                if (!signalConnectManager.ServerConnected())
                {
                    Console.WriteLine("makeCall 3,will call OnMakeCall failure");
                    OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
                    return;
                }
                // makeCall returns before the connection and offer exist; OnMakeCall success or
                // busy/offline comes later from the RTC_OFFER status report or ack.
                new System.Threading.Tasks.Task(() =>
                {
                    clientStatus.rtcType = RTCCallType.P2P;
                    makeCallInternel();
                    updateCallStatus(true);
                }).Start();
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                if (!signalConnectManager.ServerConnected())
                {
                    Console.WriteLine("makeCall 4,will call OnMakeCall failure");
                    OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
                    return;
                }
                // inviteList is reused between calls and holds only this call's user, which the
                // own connection's ICE connect invites.
                bInviteAction = false;
                if (inviteList == null)
                {
                    inviteList = new List<string>();
                }
                else
                {
                    inviteList.Clear();
                }
                if (user != null)
                {
                    inviteList.Add(user);
                }
                else
                {
                    Console.WriteLine("makeCall 5,will call OnMakeCall failure,user is null");
                    OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
                    return;
                }
                clientStatus.rtcType = RTCCallType.N2N;
                clientStatus.roomOwner = true;
                clientStatus.clientRole = ClientRole.CALLER;
                clientStatus.callProgressStatus = CallProgressStatus.CALLING;
                clientStatus.groupCallStatus = GroupCallStatus.JOINING;
                updateCallStatus(true);

                // Status is set before the create request goes out, so the create reply and later
                // handlers see this client as room owner and caller.
                createGroupCall();
                bMakeGroupCall = true;
                bInviteUser = false;
            }
        }

        /// <summary>
        /// P2P callee path: builds a send-and-receive connection and creates the answer from
        /// remoteOffer, which parseRtcOffer stored; the answer callback then sends RTC_ANSWER.
        /// </summary>
        private void answerCallInternel()
        {
            Console.WriteLine("enter answerCallInternel");
            clientStatus.callProgressStatus = CallProgressStatus.ANSWERING;

            PeerConnectionClient peerConnection = new PeerConnectionClient();
            peerConnection.ConfigureIceServers(_iceservers);
            peerConnection.SetVideoCaptureParameter(screenWidth, screenHeight, captureFps);

            peerConnection.OnIceCandidate += PeerConnectionClient_OnIceCandidate;
            peerConnection.OnAnswerCreatedSuccess += PeerConnectionClient_OnAnswerCreatedSuccess;
            peerConnection.OnSDPFailure += PeerConnectionClient_OnSDPFailure;
            peerConnection.OnICEConnected += PeerConnectionClient_OnICEConnected;
            peerConnection.OnICEDisconnected += PeerConnectionClient_OnICEDisconnected;
            peerConnection.OnICEFailed += PeerConnectionClient_OnICEFailed;
            peerConnection.OnRenderRemote += PeerConnectionClient_OnRenderRemote;
            peerConnection.OnRenderAudio += PeerConnectionClient_OnRenderAudio;
            peerConnection.OnRenderLocal += PeerConnectionClient_OnRenderLocal;
            peerConnection.OnPeerConnectionStats += PeerConnectionClient_OnPeerConnectionStats;

            peerConnection.OnMessageReceived += PeerConnectionClient_OnMessageReceived;
            peerConnection.OnDataBinaryReceived += PeerConnectionClient_OnDataBinaryReceived;
            peerConnection.enableStatsEvents(bEnableStats, 3000);

            peerConnection.enableDataChannel();

            peerConnection.CreateRTCAnswer(userID, remoteOffer, MediaContentDirection.MODE_SENDRECV, videoCall, virtualcam_enable);
            webrtcList[userID] = peerConnection;
            Console.WriteLine("devB-------answerCallInternel()");
        }

        /// <summary>
        /// Only P2P answers come here. Candidates that arrived before the answer existed are
        /// applied first, then the answer is sent, and localready is set last so candidates
        /// received from then on go straight to the connection in parseIceCandidate.
        /// </summary>
        private void PeerConnectionClient_OnAnswerCreatedSuccess(string name, string sdp)
        {
            
            if (rtcCallType == RTCCallType.P2P)
            {
                PeerConnectionClient webRtcClient = webrtcList[name];
                
                Console.WriteLine("[PeerConnectionClient_OnAnswerCreatedSuccess]");
                if (remoteCandidates != null)
                {
                    foreach (CandidateInfo candidateInfo in remoteCandidates)
                    {
                        Console.WriteLine("WebRTCClient:OnAnswerCreatedSuccess，sdp_mid_info：" +
                            candidateInfo.sdp_mid_info + ",sdp_mline_index_info:" +
                            candidateInfo.sdp_mline_index_info.ToString() + ",sdp_info:" + candidateInfo.sdp_info);
                        
                        webRtcClient.AddIceCandidate(candidateInfo.sdp_mid_info,
                            candidateInfo.sdp_mline_index_info,
                            candidateInfo.sdp_info);
                    }
                    remoteCandidates.Clear();
                }
                sendAnswerSDP(sdp, ownerID, userID, videoCall);

                localready = true;                
            }
        }

        /// <summary>
        /// Group only: sends Video_Control with Enable true to the whole room when all is true,
        /// otherwise to users joined with commas; when all is false users must hold at least one
        /// id, since the destination starts from users[0].
        /// </summary>
        public void enableRemoteVideo(bool all, string[] users)
        {
            if (rtcCallType == RTCCallType.N2N)
            {
                sendRemoteVideoControl(true, all, users);
            }
        }

        public void disableRemoteVideo(bool all, string[] users)
        {
            if (rtcCallType == RTCCallType.N2N)
            {
                sendRemoteVideoControl(false, all, users);
            }
        }

        /// <summary>
        /// Turns local video on for the connection that carries it: the single connection under
        /// userID in P2P, or the own send-only connection under ownerID in group mode; it does
        /// nothing when that connection does not exist.
        /// </summary>
        public void enablLocalVideo()
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                if (userID != null)
                {
                    PeerConnectionClient peerConnectionClient = getSession(userID);
                    if (peerConnectionClient != null)
                    {
                        peerConnectionClient.enableLocalVideo();
                    }
                }
            }
            else
            {
                if (ownerID != null)
                {
                    PeerConnectionClient peerConnectionClient = getSession(ownerID);
                    if (peerConnectionClient != null)
                    {
                        peerConnectionClient.enableLocalVideo();
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of enablLocalVideo, with the same choice of connection by call type.
        /// </summary>
        public void disableLocalVideo()
        {
            if(rtcCallType == RTCCallType.P2P)
            {
                if (userID != null)
                {
                    PeerConnectionClient peerConnectionClient = getSession(userID);
                    if (peerConnectionClient != null)
                    {
                        peerConnectionClient.disableLocalVideo();
                    }
                }
            }
            else
            {
                if(ownerID != null)
                {
                    Console.WriteLine("disableLocalVideo,ownerID:" + ownerID);
                    PeerConnectionClient peerConnectionClient = getSession(ownerID);
                    if (peerConnectionClient != null)
                    {
                        peerConnectionClient.disableLocalVideo();
                    }
                }
            }
        }
        /// <summary>
        /// Accepts only an incoming call whose status is CALLED. P2P builds the answer on a started
        /// Task. Group mode replies Accepted to the inviter and joins the room; the join reply then
        /// creates the connections as on the caller side, and the reply's ack raises OnAnswerCall
        /// through invitedReceived.
        /// </summary>
        public void answerCall(List<IceServerConfig> iceservers)
        {
            if (!signalConnectManager.ServerConnected())
            {
                clientStatus.clientRole = ClientRole.NOTHING;
                OnAnswerCall?.Invoke(CALLSTATUS.failure);
                return;
            }
            if (clientStatus.callProgressStatus != CallProgressStatus.CALLED)
            {
                OnAnswerCall?.Invoke(CALLSTATUS.failure);
                return;
            }
            ConfigureIceServers(iceservers);
            if (rtcCallType == RTCCallType.P2P)
            {
                new System.Threading.Tasks.Task(() =>
                {
                    callResponse = CallResponse.ACCEPTED;
                    answerCallInternel();
                }).Start();
            }
            else
            {
                callResponse = CallResponse.ACCEPTED;
                clientStatus.callProgressStatus = CallProgressStatus.ANSWERING;
                sendInvitedResponse(ownerID, callInviter, true);
                clientStatus.groupCallStatus = GroupCallStatus.JOINING;
                joinGroupCall(ownerID, groupRoom, "participant");
                bMakeGroupCall = false;
                bInviteUser = false;
            }
        }

        /// <summary>
        /// Sends the record request only after the own group connection has connected; bRecording
        /// is set at once, not on the server's reply.
        /// </summary>
        public void record()
        {
            if (canRecord)
            {
                record(ownerID);
                bRecording = true;
            }
        }
        /// <summary>
        /// Only sends a stop when record() ran since the last stop; bRecording is cleared at once.
        /// </summary>
        public void stopRecord()
        {
            if (bRecording)
            {
                stopRecord(ownerID);
                bRecording = false;
            }
        }

        /// <summary>
        /// Needs a connected call; P2P sends to userID, group mode to the room or the listed users.
        /// Success arrives as the SHARE_FILE ack, which raises OnShareFileSuccess.
        /// </summary>
        public void shareFile(string url, bool toAll, string[] userList)
        {
            if (clientStatus.callProgressStatus != CallProgressStatus.CONNECTED)
            {
                OnShareFileFailure?.Invoke();
                return;
            }
            if (rtcCallType == RTCCallType.P2P)
            {
                sendSharedFile(url, ownerID, userID);
            }
            if(rtcCallType == RTCCallType.N2N)
            {
                sendShareFileMsg(url, toAll, userList);
            }
        }

        /// <summary>
        /// Feeds the outgoing connection (userID in P2P, ownerID in group) once its local
        /// description exists and the virtual camera is enabled. The I420 buffer is sized from the
        /// configured capture size: at 1280x720 it is 3840*720/2 = 1,382,400 bytes, the
        /// 921,600-byte Y plane plus two 230,400-byte chroma planes.
        /// </summary>
        public void updateVirtualCam_RGB(byte[] buffer, int width, int height)
        {
            if (localready && virtualcam_enable)
            {
                if (rtcCallType == RTCCallType.P2P)
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(userID) && webrtcList.TryGetValue(userID, out peerConnection))
                    {
                        byte[] buf = new byte[(screenWidth * 3) * screenHeight / 2];
                        convertRGBToI420(buffer, buf, width, height);
                        peerConnection.UpdateBuffer(buf, (screenWidth * 3) * screenHeight / 2);
                    }
                }
                else
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(ownerID) && webrtcList.TryGetValue(ownerID, out peerConnection))
                    {
                        byte[] buf = new byte[(screenWidth * 3) * screenHeight / 2];
                        convertRGBToI420(buffer, buf, width, height);
                        peerConnection.UpdateBuffer(buf, (screenWidth * 3) * screenHeight / 2);
                    }
                }
            }
        }

        /// <summary>
        /// Converts packed RGB (3 bytes a pixel, R G B) into I420 with the BT.601 coefficients; each
        /// 2x2 block takes its U and V from its top-left pixel.
        /// </summary>
        private static void convertRGBToI420(byte[] rgb, byte[] i420, int width, int height)
        {
            // Planes follow one another: Y fills width*height bytes, U starts right after it, and
            // V follows a quarter-size U plane; for 4x2 pixels Y takes bytes 0 to 7, U starts at 8
            // and V at 8 + 2*1 = 10. rgb needs width*height*3 bytes and i420 width*height*3/2.
            int uOffset = width * height;
            int vOffset = uOffset + (width / 2) * (height / 2);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixel (x, y) starts at byte (y*width + x)*3 of the packed input; in a
                    // 4-pixel-wide image, pixel (1, 1) starts at byte 15.
                    int i = (y * width + x) * 3;
                    int r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
                    // Integer form with rounding: white (255, 255, 255) gives ((220*255 + 128) >>
                    // 8) + 16 = 219 + 16 = 235, and black gives (128 >> 8) + 16 = 16.
                    i420[y * width + x] = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if (y % 2 == 0 && x % 2 == 0)
                    {
                        // One chroma sample per 2x2 block; in a 4-pixel-wide image, pixel (2, 2)
                        // writes chroma index 1*2 + 1 = 3.
                        int c = (y / 2) * (width / 2) + x / 2;
                        // The U and V weights each sum to zero, so any gray pixel gives 128 for
                        // both; pure red gives U = ((-9690 + 128) >> 8) + 128 = -38 + 128 = 90 and
                        // V = ((28560 + 128) >> 8) + 128 = 112 + 128 = 240.
                        i420[uOffset + c] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        i420[vOffset + c] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                }
            }
        }

        /// <summary>
        /// For frames already in I420; the caller gives the byte length and the buffer goes to the
        /// same connection the RGB path uses.
        /// </summary>
        public void updateVirtualCam_I420(byte[] buffer, int length)
        {
            if (localready && virtualcam_enable)
            {
                if (rtcCallType == RTCCallType.P2P)
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(userID) && webrtcList.TryGetValue(userID, out peerConnection))
                    {
                        peerConnection.UpdateBuffer(buffer, length);
                    }
                }
                else
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(ownerID) && webrtcList.TryGetValue(ownerID, out peerConnection))
                    {
                        peerConnection.UpdateBuffer(buffer, length);
                    }
                }
            }
        }

        /// <summary>
        /// Closes every connection before Uninitialize, the counterpart of the constructor's
        /// Initialize.
        /// </summary>
        public void release()
        {
            Console.WriteLine("WebRTCClient release!");
            closeAllCall();
            Thread.Sleep(10);
            WebRTCManaged.Uninitialize();
        }

        /// <summary>
        /// Computes the I420 length from the given size instead of taking it: 640x480 gives
        /// 1920*480/2 = 460,800 bytes.
        /// </summary>
        public void updateVirtualCam_I420(byte[] buffer, int width, int height)
        {
            if (localready && virtualcam_enable)
            {
                if (rtcCallType == RTCCallType.P2P)
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(userID) && webrtcList.TryGetValue(userID, out peerConnection))
                    {
                        peerConnection.UpdateBuffer(buffer, (width * 3) * height / 2);
                    }
                }
                else
                {
                    PeerConnectionClient peerConnection;
                    if (webrtcList.ContainsKey(ownerID) && webrtcList.TryGetValue(ownerID, out peerConnection))
                    {
                        peerConnection.UpdateBuffer(buffer, (width * 3) * height / 2);
                    }
                }
            }
        }
        /// <summary>
        /// Clears queued local candidates, closes every connection and empties the map; any
        /// exception from a close ends the loop and is discarded, so callers go on with their own
        /// teardown.
        /// </summary>
        private void closeAllCall()
        {
            candidates?.Clear();
            if (webrtcList == null)
            {
                return;
            }
            try
            {
                foreach (KeyValuePair<string, PeerConnectionClient> item in webrtcList)
                {
                    item.Value.ClosePeerConnection();
                }
                webrtcList.Clear();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Removes the entry first and closes only what was removed, so a name that is not in the
        /// map does nothing.
        /// </summary>
        private void closeCall(string name)
        {
            if (webrtcList == null)
            {
                return;
            }
            PeerConnectionClient peerConnection;
            if (webrtcList.ContainsKey(name) && webrtcList.TryRemove(name, out peerConnection))
            {
                peerConnection.ClosePeerConnection();
            }
        }
        /// <summary>
        /// Returns null when no connection is stored under name; callers check for null before use.
        /// </summary>
        private PeerConnectionClient getSession(string name)
        {
            PeerConnectionClient peerConnection;
            if (webrtcList.ContainsKey(name) && webrtcList.TryGetValue(name, out peerConnection))
            {
                return peerConnection;
            }
            return null;
        }

        /// <summary>
        /// P2P sends CANCEL_CALL with an ack and closes connections; the final reset and
        /// OnCloseCall come from the CANCEL_CALL ack, or here at once if signalling is down. Group
        /// mode sends GroupCall_Cancel and sets CANCELING: its ack reaches cancelReceived, which
        /// leaves the room when alone, and the leave ack in leaveReceived raises OnCloseCall
        /// cancel.
        /// </summary>
        public void cancelCall(string name)
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                Console.WriteLine("enter cancelCall,ownerID:" + ownerID + ",userID:" + userID);
                clientStatus.callProgressStatus = CallProgressStatus.CANCELING;
                sendCallClose("cancel", ownerID, userID);
                updateCallStatus(false);
                remoteReady = false;
                localready = false;
                stoprtc = true;
                closeAllCall();
                updateCallStatus(false);
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.cancel, CALLSTATUS.success);
                }
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                string[] users = new string[]{name};
                clientStatus.inviteProgressStatus = InviteProgressStatus.CANCELING;
                sendCancelInvite(ownerID, users, groupRoom);
                bMakeGroupCall = false;
                bInviteUser = false;
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    clientStatus.groupCallStatus = GroupCallStatus.IDLE;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.cancel, CALLSTATUS.success);
                }
            }
        }
        /// <summary>
        /// Withdraws an invite made while others are already in the call, so it refuses when
        /// groupUserList is null or empty. The GroupCall_Cancel ack reaches cancelReceived, which
        /// sees a non-empty list, raises OnCancelInvite and sets the invite status back to idle.
        /// </summary>
        public void cancelInvite(string name)
        {
            if(rtcCallType == RTCCallType.N2N)
            {
                if(groupUserList == null)
                {
                    Console.WriteLine("cancelInvite,wrong operation!!!");
                    return;
                }
                if(groupUserList.Count == 0)
                {
                    Console.WriteLine("cancelInvite,wrong operation!!!");
                    return;
                }
                string[] users = new string[] { name };
                clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                clientStatus.inviteProgressStatus = InviteProgressStatus.CANCELING;
                sendCancelInvite(ownerID, users, groupRoom);

                currentInvited = null;
                bMakeGroupCall = false;
                bInviteUser = false;
            }
        }

        /// <summary>
        /// P2P sends HANGUP_CALL and closes connections; its ack raises OnCloseCall hangup. Group
        /// mode first cancels an outstanding invite, then sends the leave request; HANGUPING is set
        /// first so leaveReceived, run on the leave ack, raises OnCloseCall hangup.
        /// </summary>
        public void hangupCall()
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                clientStatus.callProgressStatus = CallProgressStatus.HANGUPING;
                sendCallClose("hangup", ownerID, userID);
                updateCallStatus(false);
                remoteReady = false;
                localready = false;
                stoprtc = true;
                closeAllCall();
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.hangup, CALLSTATUS.success);
                }
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                clientStatus.callProgressStatus = CallProgressStatus.HANGUPING;
                if(clientStatus.inviteProgressStatus == InviteProgressStatus.INVITING)
                {
                    if (currentInvited != null)
                    {
                        string[] invitedUsers = new string[] { currentInvited };
                        sendCancelInvite(ownerID, invitedUsers, groupRoom);
                    }
                }
                leaveGroupCall();
                updateCallStatus(false);
                closeAllCall();
                bMakeGroupCall = false;
                bInviteUser = false;
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    clientStatus.groupCallStatus = GroupCallStatus.LEFT;
                    clientStatus.groupCallStatus = GroupCallStatus.IDLE;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    clientStatus.roomOwner = false;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.hangup, CALLSTATUS.success);
                }
            }
        }
        /// <summary>
        /// P2P sends REJECT_CALL, whose ack raises OnCloseCall reject. Group mode replies Rejected
        /// with status REPLYING and callResponse REJECTED, which makes parseMsg ignore a
        /// GroupCall_Cancel that follows; the reply's ack runs invitedReceived, which resets status
        /// and raises OnCloseCall reject.
        /// </summary>
        public void rejectCall()
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                clientStatus.callProgressStatus = CallProgressStatus.REJECTING;
                callResponse = CallResponse.REJECTED;
                sendCallClose("reject", ownerID, userID);
                updateCallStatus(false);
                remoteReady = false;
                stoprtc = true;
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.reject, CALLSTATUS.success);
                }
            }
            else if(rtcCallType == RTCCallType.N2N)
            {
                callResponse = CallResponse.REJECTED;
                clientStatus.callProgressStatus = CallProgressStatus .REJECTING;
                clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYING;
                sendInvitedResponse(ownerID,callInviter,false);
                updateCallStatus(false);
                if (!signalConnectManager.ServerConnected())
                {
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.reject, CALLSTATUS.success);
                }
            }
        }

        /// <summary>
        /// Needs a connected call and signalling; success is the REMOTE_CONTROL ack, which raises
        /// OnDrawRemote. A null or empty user means the current peer in P2P and the whole room
        /// ("group:" plus groupRoom) in group mode; in P2P nothing is sent and no event is raised
        /// while remoteReady is false.
        /// </summary>
        public void sendRemoteData(string msg, string user)
        {
            if (msg == null)
            {
                Console.WriteLine("[sendRemoteData] msg is null");
                return;
            }
            if (clientStatus.callProgressStatus != CallProgressStatus.CONNECTED)
            {
                Console.WriteLine("[sendRemoteData] callProgressStatus:" + clientStatus.callProgressStatus.ToString());
                OnDrawRemote?.Invoke(CALLSTATUS.failure);
                return;
            }
            if (!signalConnectManager.ServerConnected())
            {
                Console.WriteLine("[sendRemoteData] ServerConnected:false");
                OnDrawRemote?.Invoke(CALLSTATUS.failure);
                return;
            }
            if (rtcCallType == RTCCallType.P2P)
            {
                if (remoteReady)
                {
                    if (user == null || user.Equals(""))
                    {
                        sendRemoteDraw(msg, ownerID, userID);
                    }
                    else
                    {
                        sendRemoteDraw(msg, ownerID, user);
                    }
                }
                else
                {
                    Console.WriteLine("[sendRemoteData] failed, remoteReady:" + remoteReady.ToString());
                }
            }
            else
            {
                if (user == null || user.Equals(""))
                {
                    sendGroupRemoteDrawMsg(msg, ownerID, "group:" + groupRoom);
                }
                else
                {
                    sendGroupRemoteDrawMsg(msg, ownerID, user);
                }
            }
        }
        
        /// <summary>
        /// Sends over the named peer's data channel; a name not in webrtcList does nothing, and
        /// user must not be null because ConcurrentDictionary rejects a null key.
        /// </summary>
        public void sendData(string msg,string user)
        {
            PeerConnectionClient peerConnectionClient;
            if (webrtcList.TryGetValue(user, out peerConnectionClient))
            {
                if (peerConnectionClient != null)
                {
                    peerConnectionClient.sendData(msg);
                }
            }
        }

        public void sendBinData(byte[] pBuf, int size, string user)
        {
            PeerConnectionClient peerConnectionClient;
            if (webrtcList.TryGetValue(user, out peerConnectionClient))
            {
                if (peerConnectionClient != null)
                {
                    peerConnectionClient.sendBinData(pBuf, size);
                }
            }
        }
        /// <summary>
        /// Stores the flag for connections created later and turns stats on for every existing
        /// connection with the same 3000 value used at creation.
        /// </summary>
        public void enableStats()
        {
            bEnableStats = true;
            if (webrtcList == null)
            {
                return;
            }
            foreach (KeyValuePair<string, PeerConnectionClient> item in webrtcList)
            {
                if (item.Value != null)
                {
                    item.Value.enableStatsEvents(true, 3000);
                }
            }
        }

        /// <summary>
        /// Stores the flag and turns stats off on every existing connection, passing 0 as the
        /// second value.
        /// </summary>
        public void disableStats()
        {
            bEnableStats = false;
            if (webrtcList == null)
            {
                return;
            }
            foreach (KeyValuePair<string, PeerConnectionClient> item in webrtcList)
            {
                if (item.Value != null)
                {
                    item.Value.enableStatsEvents(false, 0);
                }
            }
        }
        /// <summary>
        /// P2P callee path: stores the offer and the caller's id, sends any local candidates
        /// already queued, and sets CALLED so answerCall will accept. The server is told this
        /// client is in a call before OnCallIncoming reaches the application.
        /// </summary>
        private void parseRtcOffer(string source, JsonData msg)
        {
            remoteOffer = msg["SdpOffer"].ToString();
            videoCall = (bool)msg["VideoCall"];
            remoteReady = true;
            userID = source;
            rtcCallType = RTCCallType.P2P;
            remoteCandidates?.Clear();

            // send cached candidates
            if (candidates != null)
            {
                // After sending, the queue is emptied so the same candidates are not sent again by
                // parseRtcAnswer or a later offer.
                if (candidates.Count() > 0)
                {
                    foreach (CandidateInfo candidateInfo in candidates)
                    {
                        sendCandidate(candidateInfo.sdp_mid_info,
                            candidateInfo.sdp_mline_index_info,
                            candidateInfo.sdp_info, ownerID, userID);
                    }
                    candidates.Clear();
                }
            }

            clientStatus.rtcType = RTCCallType.P2P;
            clientStatus.clientRole = ClientRole.CALLEE;
            clientStatus.callProgressStatus = CallProgressStatus.CALLED;

            updateCallStatus(true);

            Console.WriteLine("parseRtcOffer will call OnCallIncoming");
            System.Threading.Thread.Sleep(20);
            OnCallIncoming?.Invoke(userID, null, videoCall, RTCCallType.P2P);
        }
        /// <summary>
        /// A P2P userID is only filled if empty, so a stray candidate cannot change the peer; group
        /// mode takes every source. Once the local description exists the candidate goes straight
        /// to the connection named by source; before that it waits in remoteCandidates.
        /// </summary>
        private void parseIceCandidate(string source, JsonData msgJson)
        {
            JsonData candidateJson = msgJson["candidate"];
            if (candidateJson != null)
            {
                if (rtcCallType == RTCCallType.P2P)
                {
                    if (string.IsNullOrEmpty(userID))
                    {
                        userID = source;
                    }
                }
                else
                {
                    userID = source;
                }

                int sdp_mline_index = (int)candidateJson["sdpMLineIndex"];
                string sdp_mid = candidateJson["sdpMid"].ToString();
                string sdp = candidateJson["candidate"].ToString();
                if (localready)
                {
                    PeerConnectionClient peerConnection = getSession(source);
                    if (peerConnection != null)
                    {
                        peerConnection.AddIceCandidate(sdp_mid, sdp_mline_index, sdp);
                    }
                }
                else
                {
                    if (remoteCandidates == null)
                    {
                        remoteCandidates = new List<CandidateInfo>();
                        CandidateInfo candidateInfo = new CandidateInfo(sdp_mid, sdp_mline_index, sdp);
                        remoteCandidates.Add(candidateInfo);
                    }
                    else
                    {
                        CandidateInfo candidateInfo = new CandidateInfo(sdp_mid, sdp_mline_index, sdp);
                        remoteCandidates.Add(candidateInfo);
                    }
                }
            }
        }
        /// <summary>
        /// P2P caller path: the answer marks the remote side ready, so queued local candidates are
        /// sent now and later ones go out directly; the answer SDP is then handed to the connection
        /// stored under source.
        /// </summary>
        private void parseRtcAnswer(string source, JsonData msgJson)
        {
            remoteReady = true;
            clientStatus.callProgressStatus = CallProgressStatus.ANSERED; 

            string jsepAnswerStr = msgJson["SdpAnswer"].ToString();

            // send cached candidates
            if (candidates != null)
            {
                if (candidates.Count() > 0)
                {
                    foreach (CandidateInfo candidateInfo in candidates)
                    {
                        sendCandidate(candidateInfo.sdp_mid_info,
                            candidateInfo.sdp_mline_index_info,
                            candidateInfo.sdp_info, ownerID, userID);
                    }
                    candidates.Clear();
                }
            }
            Console.WriteLine("parseRtcAnswer,source:" + source + ",userID:" + userID);
            PeerConnectionClient peerConnection = getSession(source);
            if (peerConnection != null)
            {
                Console.WriteLine("parseRtcAnswer,will call OnOfferReply");
                peerConnection.OnOfferReply("answer", jsepAnswerStr);
            }
        }

        /// <summary>
        /// Handled only while an invite is outstanding. A null or empty groupUserList means the
        /// invitee was the only other party, as in a call started by makeCall: Accepted then only
        /// changes status, since ICE connect raises OnCallConnected, while Rejected or Timeout
        /// leaves the room and raises OnCallClosed. With others present, accept, reject and timeout
        /// each raise their own invite event.
        /// </summary>
        private void parseGroupCallReply(string source, JsonData msgJson)
        {
            if(clientStatus.inviteProgressStatus != InviteProgressStatus.INVITING)
            {
                Console.WriteLine("parseGroupCallReply inviteProgressStatus:" + clientStatus.inviteProgressStatus.ToString());
                return;
            }
            string response = (string)msgJson["Response"];
            if (response != null)
            {
                if (response.Equals("Accepted"))
                {
                    if(groupUserList == null)
                    {
                        clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                        if(clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                        {
                            clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                            clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                        }                        
                    }
                    else
                    {
                        if (groupUserList.Count == 0)
                        {
                            clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                            if (clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                            {
                                clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                            }                            
                        }
                        else
                        {
                            if (clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                            {
                                clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                            }
                            clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                            OnInviteAccepted?.Invoke(source);
                        }
                    }
                }
                else if (response.Equals("Rejected"))
                {
                    if(clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                    {
                        if (groupUserList == null)
                        {
                            clientStatus.clientRole = ClientRole.NOTHING;
                            clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                            clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                            clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                            clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                            clientStatus.groupCallStatus = GroupCallStatus.LEAVING;
                            leaveRoom();
                            updateCallStatus(false);
                            Thread.Sleep(20);
                            OnCallClosed?.Invoke(source, CLOSECALLACTION.reject);                            
                        }
                        else
                        {
                            if (groupUserList.Count == 0)
                            {
                                clientStatus.clientRole = ClientRole.NOTHING;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                                clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                                clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                                clientStatus.groupCallStatus = GroupCallStatus.LEAVING;
                                leaveRoom();
                                updateCallStatus(false);
                                Thread.Sleep(20);
                                OnCallClosed?.Invoke(source, CLOSECALLACTION.reject);
                            }
                            else
                            {
                                clientStatus.clientRole = ClientRole.INTERLOCUTOR;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.REPLYED;
                                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                                OnInviteRejected?.Invoke(source);
                            }
                        }
                    }                    
                }
                else if(response.Equals("Timeout"))
                {
                    if (groupUserList == null)
                    {
                        leaveRoom();
                        updateCallStatus(false);
                        Thread.Sleep(20);
                        OnCallClosed?.Invoke(source, CLOSECALLACTION.timeout);
                    }
                    else
                    {
                        if (groupUserList.Count == 0)
                        {
                            leaveRoom();
                            updateCallStatus(false);
                            Thread.Sleep(20);
                            OnCallClosed?.Invoke(source, CLOSECALLACTION.timeout);
                        }
                        else
                        {
                            currentInvited = null;
                            clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                            OnInviteTimeout?.Invoke(source);
                        }
                    }                    
                }
            }
        }
        /// <summary>
        /// Passes the Data field through unchanged, with the sender's id, to OnRemoteData.
        /// </summary>
        private void parseRemoteControl(string source, JsonData msgJson)
        {
            string drawMsg = msgJson["Data"].ToString();
            OnRemoteData?.Invoke(source, drawMsg);
        }

        /// <summary>
        /// A successful create gives the group id and joins it as owner; any other Status reports
        /// makeCall failure.
        /// </summary>
        private void parseGroupCallCreateMsg(JsonData msgJson)
        {
            string status = msgJson["Status"].ToString();
            if (status != null && status.Equals("OK"))
            {
                groupRoom = msgJson["GroupId"].ToString();
                joinGroupCall(ownerID, groupRoom, "owner");
            }
            else
            {
                Console.WriteLine("parseGroupCallCreateMsg,will call OnMakeCall failure");
                OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
            }
        }

        private void parseGroupCallIceCandidateAddMsg(JsonData msgJson)
        {
            string status = msgJson["Status"].ToString();
        }

        /// <summary>
        /// Raises START only when Status is OK.
        /// </summary>
        private void parseGroupCallRecordStartMsg(JsonData msgJson)
        {
            string status = msgJson["Status"].ToString();
            if (status != null)
            {
                if (status.Equals("OK"))
                {
                    OnRecordStatus?.Invoke(RecordStatus.START);                    
                }
            }
        }

        private void parseGroupCallRecordStopMsg(JsonData msgJson)
        {
            string status = msgJson["Status"].ToString();
            if (status != null)
            {
                if (status.Equals("OK"))
                {
                    OnRecordStatus?.Invoke(RecordStatus.STOP);
                }
            }
        }

        /// <summary>
        /// action is the type stored in messageList when the acked message was sent, not the Type
        /// of the ack itself.
        /// </summary>
        private void parseAcknowledgeMsg(string action)
        {
            Console.WriteLine("parseAcknowledgeMsg,action:" + action);
            switch (action)
            {
                // The call itself is not connected yet; this only confirms the offer was delivered
                // to userID.
                case "RTC_OFFER":
                    if (OnMakeCall != null)
                    {
                        OnMakeCall(userID, CALLSTATUS.success);
                    }
                    break;
                case "RTC_ANSWER":
                    if (OnAnswerCall != null)
                    {
                        OnAnswerCall(CALLSTATUS.success);
                    }
                    break;
                // Our leave request was acked; leaveReceived finishes the status reset and raises
                // any close event still due.
                case "__GroupCall_Leave":
                    leaveReceived();
                    break;
                // The local cancel is confirmed, so all status goes back to idle and the
                // application learns the cancel finished.
                case "CANCEL_CALL":
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.reset();
                    Thread.Sleep(20);
                    if (OnCloseCall != null)
                    {
                        OnCloseCall(CLOSECALLACTION.cancel, CALLSTATUS.success);
                    }
                    break;
                case "REJECT_CALL":
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    Thread.Sleep(20);
                    if (OnCloseCall != null)
                    {
                        OnCloseCall(CLOSECALLACTION.reject, CALLSTATUS.success);
                    }
                    break;
                case "HANGUP_CALL":
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    if (OnCloseCall != null)
                    {
                        OnCloseCall(CLOSECALLACTION.hangup, CALLSTATUS.success);
                    }
                    break;
                case "SHARE_FILE":
                    if(OnShareFileSuccess != null)
                    {
                        OnShareFileSuccess();
                    }
                    break;
                case "Video_Control":

                    break;
                case "REMOTE_CONTROL":
                    if (OnDrawRemote != null)
                    {
                        OnDrawRemote(CALLSTATUS.success);
                    }
                    break;
                case "GroupCall_Invite":

                    break;
                // Ack of an invite cancellation this client sent; cancelReceived decides between
                // leaving the room and reporting OnCancelInvite.
                case "GroupCall_Cancel":
                    cancelReceived();
                    break;
                // Ack of our own accept or reject of a group invite; invitedReceived reads
                // callResponse to tell which.
                case "GroupCall_Reply":
                    invitedReceived();
                    break;
                case "__GroupCall_Record_Start":
                    recordReceived();
                    break;
                case "__GroupCall_Record_Stop":
                    stopRecordReceived();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Server candidates for the connection named by ConnectTo are applied at once, without the
        /// localready queue used in P2P; a name not in webrtcList is ignored.
        /// </summary>
        private void parseGroupCallEventIceCandidateMsg(JsonData msgJson)
        {
            string connectTo = msgJson["ConnectTo"].ToString();
            JsonData candidateJson = msgJson["candidate"];

            if (connectTo != null && candidateJson != null)
            {
                int sdp_mline_index = (int)candidateJson["sdpMLineIndex"];
                string sdp_mid = candidateJson["sdpMid"].ToString();
                string sdp = candidateJson["candidate"].ToString();
                PeerConnectionClient peerConnectionClient;
                if (webrtcList.ContainsKey(connectTo) && webrtcList.TryGetValue(connectTo, out peerConnectionClient))
                {
                    if(peerConnectionClient != null)
                    {
                        peerConnectionClient.AddIceCandidate(sdp_mid, sdp_mline_index, sdp);
                    }
                }
            }
        }
        /// <summary>
        /// The server's answer to one __GroupCall_Connect offer; ConnectTo names which of this
        /// client's connections it belongs to. A non-OK Status raises OnMakeCall failure whichever
        /// connection it was for.
        /// </summary>
        private void parseGroupCallConnectMsg(JsonData msgJson)
        {
            string status = msgJson["Status"].ToString();
            if (status != null && status.Equals("OK"))
            {
                string groupID = msgJson["GroupId"].ToString();
                string connectTo = msgJson["ConnectTo"].ToString();
                string answerSdp = msgJson["SdpAnswer"].ToString();

                PeerConnectionClient peerConnectionClient;
                if (webrtcList.ContainsKey(connectTo) && webrtcList.TryGetValue(connectTo, out peerConnectionClient))
                {
                    Console.WriteLine("receiveVideoAnswer,set answer to " + connectTo);
                    peerConnectionClient.OnOfferReply("answer", answerSdp);
                }                    
            }
            else
            {
                Console.WriteLine("parseGroupCallConnectMsg,will call OnMakeCall failure");
                OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
            }
        }

        /// <summary>
        /// Reply to a message sent with EnableStatusReport, split into Blocked, Offline and SentTo
        /// id arrays. For RTC_OFFER only the first id of each array is compared with userID. For
        /// GroupCall_Invite every id is examined and the result depends on whether others are
        /// already in the call.
        /// </summary>
        private void parseStatusReport(string action,JsonData msgJson)
        {
            JsonData blockedJson = msgJson["Blocked"];
            JsonData offlineJson = msgJson["Offline"];
            JsonData sentJson = msgJson["SentTo"];

            if (action.Equals("RTC_OFFER"))
            {
                if (blockedJson.Count > 0)
                {
                    string blockUser = blockedJson[0].ToString();
                    if (userID != null)
                    {
                        if (userID.Equals(blockUser))
                        {
                            closeAllCall();
                            updateCallStatus(false);
                            // Busy and offline both end the attempt, so userID is dropped along
                            // with the connection and status.
                            userID = null;
                            clientStatus.reset();
                            Thread.Sleep(20);
                            OnMakeCall?.Invoke(blockUser, CALLSTATUS.busy);
                        }
                    }
                }
                if (offlineJson.Count > 0)
                {
                    string offlineUser = offlineJson[0].ToString();
                    if (userID != null)
                    {
                        if (userID.Equals(offlineUser))
                        {
                            closeAllCall();
                            updateCallStatus(false);
                            userID = null;
                            clientStatus.reset();
                            Thread.Sleep(20);
                            OnMakeCall?.Invoke(offlineUser, CALLSTATUS.offline);
                        }
                    }
                }
                if (sentJson.Count > 0)
                {
                    string sentUser = sentJson[0].ToString();
                    if (userID != null)
                    {
                        if (userID.Equals(sentUser))
                        {
                            // Delivery to the callee counts as makeCall success, even though
                            // nobody has answered yet.
                            OnMakeCall?.Invoke(sentUser, CALLSTATUS.success);
                        }
                    }
                }
            }
            else if(action.Equals("GroupCall_Invite"))
            {
                if (blockedJson.Count > 0)
                {
                    for (int i = 0; i < blockedJson.Count; i++)
                    {
                        string blockedUser = blockedJson[i].ToString();
                        // With others in the call, a busy invitee only fails that invite; alone in
                        // the room, the whole call started by makeCall ends. A null groupUserList
                        // skips the id.
                        if (groupUserList != null)
                        {
                            if (groupUserList.Count > 0)
                            {
                                Console.WriteLine("parseStatusReport,Count>0");
                                if(currentInvited != null)
                                {
                                    if(currentInvited.Equals(blockedUser))
                                    {
                                        currentInvited = null;
                                        clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                                        OnInviteUser?.Invoke(blockedUser, CALLSTATUS.busy);
                                    }
                                }
                            }
                            else
                            {
                                clientStatus.groupCallStatus = GroupCallStatus.LEAVING;
                                leaveRoom();
                                updateCallStatus(false);
                                currentInvited = null;
                                Thread.Sleep(20);
                                Console.WriteLine("parseStatusReport,OnCallUserBusy");
                                OnMakeCall?.Invoke(blockedUser, CALLSTATUS.busy);
                            }
                        }
                    }
                }
                if (offlineJson.Count > 0)
                {
                    for (int i = 0; i < offlineJson.Count; i++)
                    {
                        string offlineUser = offlineJson[i].ToString();
                        if (groupUserList != null)
                        {
                            if (groupUserList.Count > 0)
                            {
                                Console.WriteLine("parseStatusReport,Count>0");
                                if(currentInvited != null)
                                {
                                    if(currentInvited.Equals(offlineUser))
                                    {
                                        currentInvited = null;
                                        clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                                        OnInviteUser?.Invoke(offlineUser, CALLSTATUS.offline);
                                    }
                                }                                    
                            }
                            else
                            {
                                clientStatus.groupCallStatus = GroupCallStatus.LEAVING;
                                leaveRoom();
                                updateCallStatus(false);
                                currentInvited = null;
                                Thread.Sleep(20);
                                Console.WriteLine("parseStatusReport,OnUserOffline");
                                OnMakeCall?.Invoke(offlineUser, CALLSTATUS.offline);
                            }
                        }
                    }
                }
                // SentTo means the invite was delivered: OnInviteUser when adding to a running
                // call, OnMakeCall when it is the first invite.
                if (sentJson.Count > 0)
                {
                    for (int i = 0; i < sentJson.Count; i++)
                    {
                        string sentUser = sentJson[i].ToString();
                        if (groupUserList != null)
                        {
                            if (groupUserList.Count > 0)
                            {
                                Console.WriteLine("parseStatusReport,Count>0");
                                OnInviteUser?.Invoke(sentUser, CALLSTATUS.success);
                            }
                            else
                            {
                                OnMakeCall?.Invoke(sentUser, CALLSTATUS.success);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On OK, builds the own connection under ownerID as send-only, whose offer goes to the
        /// server as __GroupCall_Connect, and one receive-only connection without local audio or
        /// video for every other participant. For participants [me, bob, carol] it creates two
        /// receive-only connections and groupUserList becomes [bob, carol];
        /// OnJoinedGroupCallSuccess is raised only when that list is not empty.
        /// </summary>
        private void parseGroupCallJoinMsg(JsonData msgJson,JsonData bodyJson)
        {
            string status = msgJson["Status"].ToString();
            if (status != null && status.Equals("OK"))
            {
                groupRoom = msgJson["GroupId"].ToString();
                groupRoomOwner = bodyJson["creator"].ToString();
                JsonData participants = bodyJson["participants"];

                List<string> newUserList = new List<string>();
                PeerConnectionClient ownerPeerConnectionClient = new PeerConnectionClient();
                ownerPeerConnectionClient.ConfigureIceServers(_iceservers);
                ownerPeerConnectionClient.SetVideoCaptureParameter(screenWidth, screenHeight, captureFps);

                ownerPeerConnectionClient.OnIceCandidate += PeerConnectionClient_OnIceCandidate;
                ownerPeerConnectionClient.OnOfferCreatedSuccess += PeerConnectionClient_OnOfferCreatedSuccess;
                ownerPeerConnectionClient.OnSDPFailure += PeerConnectionClient_OnSDPFailure;
                ownerPeerConnectionClient.OnICEConnected += PeerConnectionClient_OnICEConnected;
                ownerPeerConnectionClient.OnICEDisconnected += PeerConnectionClient_OnICEDisconnected;
                ownerPeerConnectionClient.OnICEFailed += PeerConnectionClient_OnICEFailed;
                // The own connection forwards only local preview frames, while participant
                // connections forward remote video and audio instead.
                ownerPeerConnectionClient.OnRenderLocal += PeerConnectionClient_OnRenderLocal;

                ownerPeerConnectionClient.OnPeerConnectionStats += PeerConnectionClient_OnPeerConnectionStats;

                ownerPeerConnectionClient.OnMessageReceived += PeerConnectionClient_OnMessageReceived;
                ownerPeerConnectionClient.OnDataBinaryReceived += PeerConnectionClient_OnDataBinaryReceived;
                ownerPeerConnectionClient.enableStatsEvents(bEnableStats, 3000);
                ownerPeerConnectionClient.CreateRTCOffer(ownerID, MediaContentDirection.MODE_SENDONLY, videoCall, virtualcam_enable);
                webrtcList[ownerID] = ownerPeerConnectionClient;
                clientStatus.groupCallStatus = GroupCallStatus.JOINED;

                if (groupUserList == null)
                {
                    groupUserList = new List<string>();
                }
                else
                {
                    groupUserList.Clear();
                }
                for (int i = 0; i < participants.Count; i++)
                {
                    string participant = participants[i].ToString();
                    // The participant list can include this client, which is skipped so no receive
                    // connection is made to itself.
                    if (!participant.Equals(ownerID))
                    {
                        PeerConnectionClient participantPeerConnectionClient = new PeerConnectionClient();
                        participantPeerConnectionClient.ConfigureIceServers(_iceservers);
                        participantPeerConnectionClient.SetVideoCaptureParameter(screenWidth, screenHeight, captureFps);

                        participantPeerConnectionClient.OnIceCandidate += PeerConnectionClient_OnIceCandidate;
                        participantPeerConnectionClient.OnOfferCreatedSuccess
                            += PeerConnectionClient_OnOfferCreatedSuccess;
                        participantPeerConnectionClient.OnSDPFailure += PeerConnectionClient_OnSDPFailure;
                        participantPeerConnectionClient.OnICEConnected += PeerConnectionClient_OnICEConnected;
                        participantPeerConnectionClient.OnICEDisconnected
                            += PeerConnectionClient_OnICEDisconnected;
                        participantPeerConnectionClient.OnICEFailed += PeerConnectionClient_OnICEFailed;
                        participantPeerConnectionClient.OnRenderRemote += PeerConnectionClient_OnRenderRemote;
                        participantPeerConnectionClient.OnRenderAudio += PeerConnectionClient_OnRenderAudio;
                        participantPeerConnectionClient.OnPeerConnectionStats
                            += PeerConnectionClient_OnPeerConnectionStats;

                        participantPeerConnectionClient.OnMessageReceived += PeerConnectionClient_OnMessageReceived;
                        participantPeerConnectionClient.OnDataBinaryReceived
                            += PeerConnectionClient_OnDataBinaryReceived;
                        participantPeerConnectionClient.enableStatsEvents(bEnableStats, 3000);
                        Console.WriteLine("will create offer for receive video");
                        participantPeerConnectionClient.CreateRTCOffer(participant,
                            MediaContentDirection.MODE_RECVONLY, false, false);
                        webrtcList[participant] = participantPeerConnectionClient;
                        newUserList.Add(participant);
                        groupUserList.Add(participant);
                    }
                }
                if (newUserList.Count > 0)
                {
                    OnJoinedGroupCallSuccess?.Invoke(newUserList);
                }
            }
            else
            {
                OnMakeCall?.Invoke(userID, CALLSTATUS.failure);
            }
        }

        /// <summary>
        /// P2P: the three branches cover every case where at least one of localready and
        /// remoteReady is set, and each one clears both flags, so only the first match runs; with
        /// both false nothing happens. Group mode: a participant who goes offline is dropped, and
        /// the room is left when nobody remains; an invitee going offline before joining ends the
        /// call only if this client is alone.
        /// </summary>
        private void processUserOffline(string user)
        {
            if (rtcCallType == RTCCallType.P2P)
            {
                if(localready && remoteReady)
                {
                    if (user.Equals(userID))
                    {
                        remoteReady = false;
                        localready = false;
                        stoprtc = true;
                        closeCall(user);
                        updateCallStatus(false);
                        clientStatus.reset();
                        Thread.Sleep(20);
                        OnUserOffline?.Invoke(user);
                    }
                }
                if(localready && !remoteReady)
                {
                    if (user.Equals(userID))
                    {
                        remoteReady = false;
                        localready = false;
                        stoprtc = true;
                        closeCall(user);
                        updateCallStatus(false);
                        clientStatus.reset();
                        Thread.Sleep(20);
                        OnUserOffline?.Invoke(user);
                    }
                }
                if(!localready && remoteReady)
                {
                    if (user.Equals(userID))
                    {
                        remoteReady = false;
                        localready = false;
                        stoprtc = true;
                        closeCall(user);
                        updateCallStatus(false);
                        clientStatus.reset();
                        Thread.Sleep(20);
                        OnUserOffline?.Invoke(user);
                    }
                }
            }
            else
            {
                if (groupUserList != null)
                {
                    if (groupUserList.Contains(user))
                    {
                        groupUserList.Remove(user);
                        if (groupUserList.Count > 0)
                        {
                            closeCall(user);
                            Thread.Sleep(20);
                            OnUserOffline?.Invoke(user);
                        }
                        else
                        {
                            leaveRoom();
                            updateCallStatus(false);
                            Thread.Sleep(20);
                            OnUserOffline?.Invoke(user);
                        }
                    }
                    else
                    {
                        if (currentInvited != null)
                        {
                            if (user.Equals(currentInvited))
                            {
                                if (groupUserList.Count == 0)
                                {
                                    leaveRoom();
                                    updateCallStatus(false);
                                    Thread.Sleep(20);
                                    OnUserOffline?.Invoke(user);
                                }
                                else
                                {
                                    OnUserOffline?.Invoke(user);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (currentInvited != null)
                    {
                        if (user.Equals(currentInvited))
                        {
                            leaveRoom();
                            updateCallStatus(false);
                            Thread.Sleep(20);
                            OnUserOffline?.Invoke(user);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A participant joining an existing room gets its own receive-only connection, with no
        /// local audio or video, and its offer goes to the server; the list is created on first
        /// use.
        /// </summary>
        private void processNewJoin(string name)
        {
            PeerConnectionClient participantPeerConnectionClient = new PeerConnectionClient();
            participantPeerConnectionClient.ConfigureIceServers(_iceservers);
            participantPeerConnectionClient.SetVideoCaptureParameter(screenWidth, screenHeight, captureFps);

            participantPeerConnectionClient.OnIceCandidate += PeerConnectionClient_OnIceCandidate;
            participantPeerConnectionClient.OnOfferCreatedSuccess += PeerConnectionClient_OnOfferCreatedSuccess;
            participantPeerConnectionClient.OnSDPFailure += PeerConnectionClient_OnSDPFailure;
            participantPeerConnectionClient.OnICEConnected += PeerConnectionClient_OnICEConnected;
            participantPeerConnectionClient.OnICEDisconnected += PeerConnectionClient_OnICEDisconnected;
            participantPeerConnectionClient.OnICEFailed += PeerConnectionClient_OnICEFailed;
            participantPeerConnectionClient.OnRenderRemote += PeerConnectionClient_OnRenderRemote;
            participantPeerConnectionClient.OnRenderAudio += PeerConnectionClient_OnRenderAudio;
            participantPeerConnectionClient.OnPeerConnectionStats += PeerConnectionClient_OnPeerConnectionStats;

            participantPeerConnectionClient.OnMessageReceived += PeerConnectionClient_OnMessageReceived;
            participantPeerConnectionClient.OnDataBinaryReceived += PeerConnectionClient_OnDataBinaryReceived;
            participantPeerConnectionClient.enableStatsEvents(bEnableStats, 3000);

            participantPeerConnectionClient.CreateRTCOffer(name, MediaContentDirection.MODE_RECVONLY, false, false);
            Console.WriteLine("devB-------processNewJoin()   " + name + " ownerId "+ ownerID + "userID " + userID);
            webrtcList[name] = participantPeerConnectionClient;
            if (groupUserList != null)
            {
                groupUserList.Add(name);
            }
            else
            {
                groupUserList = new List<string>();
                groupUserList.Add(name);
            }
            OnNewUserJoined?.Invoke(name);
        }
        /// <summary>
        /// Leaves the room and clears the in-call flag without setting HANGUPING, so the leave
        /// ack's leaveReceived resets state but raises OnCloseCall only if a hangup or cancel was
        /// already in progress.
        /// </summary>
        public void updateCallStatusWhenLeft()
        {
            leaveRoom();
            updateCallStatus(false);
        }
        /// <summary>
        /// Closes and removes the leaver's connection. When nobody else remains, a pending invite
        /// is cancelled, the room is left and OnCallClosed hangup is raised unless this client was
        /// cancelling. With others still present, the leave of the user whose invite is being
        /// cancelled is not reported.
        /// </summary>
        private void processParticipantLeft(string name)
        {
            PeerConnectionClient peerConnectionClient;
            if (webrtcList.ContainsKey(name) && webrtcList.TryRemove(name, out peerConnectionClient))
            {
                peerConnectionClient.ClosePeerConnection();
            }

            if (groupUserList != null)
            {
                groupUserList.Remove(name);
                if (groupUserList.Count == 0)
                {
                    if(clientStatus.inviteProgressStatus == InviteProgressStatus.INVITING)
                    {
                        if(currentInvited != null)
                        {
                            string[] invitedUsers = new string[] { currentInvited };
                            sendCancelInvite(ownerID, invitedUsers, groupRoom);
                        }
                    }
                    leaveRoom();
                    updateCallStatus(false);
                    Thread.Sleep(20);
                    if (clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                    {
                        OnCallClosed?.Invoke(name, CLOSECALLACTION.hangup);
                    }                    
                }
                else
                {
                    if (clientStatus.inviteProgressStatus != InviteProgressStatus.CANCELING)
                    {
                        OnUserLeftGroupCall?.Invoke(name);
                    }
                    else
                    {
                        if(currentInvited != null)
                        {
                            if (!currentInvited.Equals(name))
                            {
                                OnUserLeftGroupCall?.Invoke(name);
                            }
                        }
                        else
                        {
                            OnUserLeftGroupCall?.Invoke(name);
                        }
                    }                    
                }
            }
            else
            {
                if (clientStatus.inviteProgressStatus == InviteProgressStatus.INVITING)
                {
                    if (currentInvited != null)
                    {
                        string[] invitedUsers = new string[] { currentInvited };
                        sendCancelInvite(ownerID, invitedUsers, groupRoom);
                    }
                }
                leaveRoom();
                updateCallStatus(false);
                Thread.Sleep(20);
                OnCallClosed?.Invoke(name, CLOSECALLACTION.hangup);
            }
        }

        /// <summary>
        /// The local camera is switched first, then the application is told who asked.
        /// </summary>
        private void processVideoControl(string user, bool enable)
        {
            if (enable)
            {
                enablLocalVideo();
            }
            else
            {
                disableLocalVideo();
            }
            OnLocalVideoEnabled?.Invoke(user, enable);
        }

        /// <summary>
        /// Group callee path: records who invited and which room, sets CALLED and INVITED so
        /// answerCall and rejectCall take their group branches, and reports in-call before raising
        /// OnCallIncoming. videoCall was already set from the invite by parseMsg.
        /// </summary>
        private void processGroupCallInvite(string inviter, string creater, string group)
        {
            callInviter = inviter;
            groupRoom = group;
            groupRoomOwner = creater;
            userID = inviter;
            remoteReady = true;
            rtcCallType = RTCCallType.N2N;

            clientStatus.rtcType = RTCCallType.N2N;
            clientStatus.clientRole = ClientRole.CALLEE;
            clientStatus.callProgressStatus = CallProgressStatus.CALLED;
            clientStatus.inviteProgressStatus = InviteProgressStatus.INVITED;
            clientStatus.roomOwner = false;
            
            updateCallStatus(true);
            OnCallIncoming?.Invoke(inviter, creater, videoCall,RTCCallType.N2N);
        }

        /// <summary>
        /// Every message carries Headers with a Type; most types also need Properties, and a
        /// message lacking them is dropped without any event.
        /// </summary>
        private async Task parseMsg(string msg)
        {
            JsonData jsonMsg = JsonMapper.ToObject(msg);
            JsonData headerJson = jsonMsg["Headers"];
            string type = headerJson["Type"].ToString();

            if (type == null)
            {
                return;
            }
            string source = null;
            JsonData propertiesJson = null;
            JsonData bodyJson = null;
            Console.WriteLine($"devA------------{this}-----parseMsg()-------typeSingal={type}");
            switch (type)
            {
                case "RTC_OFFER":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseRtcOffer(source, propertiesJson);
                    break;
                case "RTC_ANSWER":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseRtcAnswer(source, propertiesJson);
                    break;
                case "RTC_CANDIDATE":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseIceCandidate(source, propertiesJson);
                    break;
                // The caller withdrew before this client answered; status goes back to idle, and
                // unlike REJECT_CALL and HANGUP_CALL no connections are closed here.
                case "CANCEL_CALL":
                    source = headerJson["Source"].ToString();
                    remoteReady = false;
                    localready = false;
                    stoprtc = true;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    updateCallStatus(false);
                    Thread.Sleep(20);
                    if (OnCallClosed != null)
                    {
                        OnCallClosed(source, CLOSECALLACTION.cancel);
                    }
                    break;
                case "REJECT_CALL":
                    source = headerJson["Source"].ToString();
                    remoteReady = false;
                    localready = false;
                    stoprtc = true;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    closeAllCall();
                    updateCallStatus(false);
                    Thread.Sleep(20);
                    if (OnCallClosed != null)
                    {
                        OnCallClosed(source, CLOSECALLACTION.reject);
                    }
                    break;
                case "HANGUP_CALL":
                    source = headerJson["Source"].ToString();
                    remoteReady = false;
                    localready = false;
                    stoprtc = true;
                    clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                    clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                    clientStatus.clientRole = ClientRole.NOTHING;
                    clientStatus.rtcType = RTCCallType.OTHER;
                    closeAllCall();
                    updateCallStatus(false);
                    Thread.Sleep(20);
                    if (OnCallClosed != null)
                    {
                        OnCallClosed(source, CLOSECALLACTION.hangup);
                    }
                    break;
                // Ignored right after this client rejected the invite, since the reject's own ack
                // closes the call; also ignored in group mode when others are already in the call.
                // Otherwise the invite is treated as withdrawn.
                case "GroupCall_Cancel":
                    if(clientStatus.inviteProgressStatus == InviteProgressStatus.REPLYING && callResponse == CallResponse.REJECTED)
                    {

                    }
                    else
                    {
                        if(rtcCallType == RTCCallType.N2N)
                        {
                            if (groupUserList != null)
                            {
                                if (groupUserList.Count > 0)
                                {
                                    break;
                                }
                            }
                        }
                        source = headerJson["Source"].ToString();
                        clientStatus.rtcType = RTCCallType.OTHER;
                        clientStatus.clientRole = ClientRole.NOTHING;
                        clientStatus.callProgressStatus = CallProgressStatus.CLOSED;
                        clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                        clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                        if (groupUserList != null)
                        {
                            if (groupUserList.Count > 0)
                            {
                                leaveRoom();
                            }
                        }
                        updateCallStatus(false);
                        Thread.Sleep(20);
                        OnCallClosed?.Invoke(source, CLOSECALLACTION.cancel);
                    }                    
                    break;
                case "GroupCall_Reply":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallReply(source, propertiesJson);
                    break;
                case "REMOTE_CONTROL":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseRemoteControl(source, propertiesJson);
                    break;
                case "__GroupCall_Create":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallCreateMsg(propertiesJson);
                    break;
                case "__GroupCall_Join":
                    Console.WriteLine("__GroupCall_Join,msg:" + msg);
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    bodyJson = jsonMsg["Body"];
                    if(bodyJson == null)
                    {
                        return;
                    }
                    parseGroupCallJoinMsg(propertiesJson, bodyJson);
                    break;
                case "__GroupCall_Leave":
                    propertiesJson = jsonMsg["Properties"];
                    break;
                case "__GroupCall_Connect":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallConnectMsg(propertiesJson);
                    break;
                // Looked up by ReplyTo and removed, so each sent message's report is handled once;
                // ids not in messageList are ignored.
                case "__Status_Report":
                    Console.WriteLine("parseMsg,__Status_Report message:" + msg + " time:" + System.DateTime.Now.ToString());
                    string replyTo = headerJson["ReplyTo"].ToString();
                    string action;
                    if (messageList.ContainsKey(replyTo))
                    {
                        if (messageList.TryRemove(replyTo, out action))
                        {
                            propertiesJson = jsonMsg["Properties"];
                            if (propertiesJson == null)
                            {
                                return;
                            }
                            parseStatusReport(action, propertiesJson);
                        }
                    }
                    break;
                case "__GroupCall_Ice_Candidate_Add":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallIceCandidateAddMsg(propertiesJson);
                    break;
                case "__GroupCall_Record_Start":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallRecordStartMsg(propertiesJson);
                    break;
                case "__GroupCall_Record_Stop":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallRecordStopMsg(propertiesJson);
                    break;
                case "__GroupCall_Record_Pause":
                    propertiesJson = jsonMsg["Properties"];
                    break;
                case "__Event_GroupCall_Ice_Candidate":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    parseGroupCallEventIceCandidateMsg(propertiesJson);
                    break;
                // replyTo and action were declared in the __Status_Report section; all switch
                // sections share one scope, so this section only assigns them.
                case "__Acknowledge":
                    replyTo = headerJson["ReplyTo"].ToString();
                    if (messageList.ContainsKey(replyTo))
                    {
                        if (messageList.TryRemove(replyTo, out action))
                        {
                            parseAcknowledgeMsg(action);
                        }
                    }
                    break;
                // When Metadata contains productType, only the value "1" raises OnContactUpdate;
                // metadata without that key, or none at all, always raises it.
                case "__Event_User_Online":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    string onlineUser = propertiesJson["UserId"].ToString();
                    JsonData onlineMeta = propertiesJson["Metadata"];
                    if (onlineMeta == null)
                    {
                        OnContactUpdate?.Invoke(onlineUser, true);
                    }
                    else
                    {
                        if (onlineMeta.ToString().Contains("productType"))
                        {
                            string productType = onlineMeta["productType"].ToString();
                            if (productType.Equals("1"))
                            {
                                OnContactUpdate?.Invoke(onlineUser, true);
                            }
                        }
                        else
                            OnContactUpdate?.Invoke(onlineUser, true);
                    }
                    break;
                // Same productType filter as the online case; call cleanup in processUserOffline
                // runs before the contact update is raised.
                case "__Event_User_Offline":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    string offlineUser = propertiesJson["UserId"].ToString();
                    
                    JsonData offlineMeta = propertiesJson["Metadata"];
                    Console.WriteLine($"devA-----------------{this}---parseMsg()------offlineMeta={offlineMeta}");
                    if (offlineMeta == null)
                    {
                        processUserOffline(offlineUser);
                        OnContactUpdate?.Invoke(offlineUser, false);
                    }
                    else
                    {
                        Console.WriteLine($"devA-----------------{this}---parseMsg()-----Contains(productType)={offlineMeta.ToString().Contains("productType")}");
                        if (offlineMeta.ToString().Contains("productType"))
                        {

                            string productType = offlineMeta["productType"].ToString();
                            Console.WriteLine($"devA-----------------{this}---parseMsg()----offlineProducttype={productType}");
                            if (productType.Equals("1"))
                            {
                                processUserOffline(offlineUser);
                                OnContactUpdate?.Invoke(offlineUser, false);
                            }
                        }
                        else
                        {
                            processUserOffline(offlineUser);
                            OnContactUpdate?.Invoke(offlineUser, false);
                        }
                    }
                    break;
                case "__Event_GroupCall_Participant_Join":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    string newUser = propertiesJson["UserId"].ToString();
                    processNewJoin(newUser);

                    break;
                case "__Event_GroupCall_Participant_Left":
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    string user = propertiesJson["UserId"].ToString();
                    processParticipantLeft(user);

                    break;
                case "GroupCall_Invite":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    // This local groupRoom hides the field of the same name;
                    // processGroupCallInvite copies it into the field.
                    string groupRoom = propertiesJson["GroupId"].ToString();
                    string groupCreate = propertiesJson["GroupOwner"].ToString();
                    videoCall = (bool)propertiesJson["VideoCall"];
                    processGroupCallInvite(source, groupCreate, groupRoom);

                    break;
                case "SHARE_FILE":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    string url = propertiesJson["Url"].ToString();
                    OnFileShared?.Invoke(source, url);
                    break;
                // Enable must be a JSON boolean; processVideoControl switches the local camera and
                // then raises OnLocalVideoEnabled.
                case "Video_Control":
                    source = headerJson["Source"].ToString();
                    propertiesJson = jsonMsg["Properties"];
                    if (propertiesJson == null)
                    {
                        return;
                    }
                    bool enable = (bool)propertiesJson["Enable"];
                    processVideoControl(source, enable);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Reads a connection name and candidate from the message and applies the candidate to that
        /// connection; an unknown name is ignored, and a message without a candidate is only
        /// logged.
        /// </summary>
        private void iceCandidate(string msg)
        {
            JsonData jsonMsg = JsonMapper.ToObject(msg);
            string name = jsonMsg["name"].ToString();
            JsonData candidateJson = jsonMsg["candidate"];
            if (candidateJson != null)
            {
                int sdp_mline_index = (int)candidateJson["sdpMLineIndex"];
                string sdp_mid = candidateJson["sdpMid"].ToString();
                string sdp = candidateJson["candidate"].ToString();
                PeerConnectionClient peerConnectionClient;
                if (webrtcList.ContainsKey(name) && webrtcList.TryGetValue(name, out peerConnectionClient))
                {
                    if(peerConnectionClient != null)
                    {
                        peerConnectionClient.AddIceCandidate(sdp_mid, sdp_mline_index, sdp);
                    }
                    
                }
            }
            else
            {
                Console.WriteLine("candidate failure");
            }
        }

        /// <summary>
        /// Goes to the server with no ack entry; the reply arrives as __GroupCall_Connect and is
        /// matched by ConnectTo, not by MessageId.
        /// </summary>
        private void sendGroupCallOfferSDP(string sdp, string name)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(name);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Connect";
            JsonData properties = new JsonData();
            properties["__GroupId"] = groupRoom;
            properties["SdpOffer"] = sdp;
            properties["ConnectTo"] = name;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            Console.WriteLine("sendGroupCallOfferSDP,msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Group candidates go to the server tagged with the group and the connection name
        /// (ConnectTo) they belong to.
        /// </summary>
        private void sendGroupCallLocalIceCandidate(string sdp_mid, int sdp_mline_index, string sdp, string userName)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(userName);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Ice_Candidate_Add";

            JsonData properties = new JsonData();
            JsonData candidateJson = new JsonData();

            properties["__GroupId"] = groupRoom;

            candidateJson["sdpMLineIndex"] = sdp_mline_index;
            candidateJson["sdpMid"] = sdp_mid;
            candidateJson["candidate"] = sdp;
            properties["candidate"] = candidateJson;
            properties["ConnectTo"] = userName;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            Console.WriteLine("sendGroupCallLocalIceCandidate,msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Acked REMOTE_CONTROL, so the ack raises OnDrawRemote success; to is either a user id or
        /// "group:" plus the room.
        /// </summary>
        private void sendGroupRemoteDrawMsg(string drawMsg, string from, string to)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "REMOTE_CONTROL";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            properties["Data"] = drawMsg;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "REMOTE_CONTROL";
            Console.WriteLine("sendGroupRemoteDrawMsg,drawMsg.Length:" + drawMsg.Length.ToString() + " msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// The ack runs recordReceived and the server's own reply runs
        /// parseGroupCallRecordStartMsg; each of them can raise START.
        /// </summary>
        private void record(String userName)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(userName);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Record_Start";
            headerJson["EnableAck"] = true;
            JsonData properties = new JsonData();
            properties["__GroupId"] = groupRoom;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "__GroupCall_Record_Start";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        private void stopRecord(String userName)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(userName);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Record_Stop";
            headerJson["EnableAck"] = true;
            JsonData properties = new JsonData();
            properties["__GroupId"] = groupRoom;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "__GroupCall_Record_Stop";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        /// <summary>
        /// Same shape as record, tracked in messageList as __GroupCall_Record_Pause.
        /// </summary>
        private void pauseRecord(string userName)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(userName);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Record_Pause";
            headerJson["EnableAck"] = true;
            JsonData properties = new JsonData();
            properties["__GroupId"] = groupRoom;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "__GroupCall_Record_Pause";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// When not sending to all, userList must hold at least one id; ["a", "b", "c"] becomes the
        /// destination "a,b,c".
        /// </summary>
        private void sendShareFileMsg(string url, bool toAll, string[] userList)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            string destination;
            
            if(toAll)
            {
                headerJson["Destination"] = "group:" + groupRoom;
            }
            else
            {
                destination = userList[0];
                for(int i = 1;i < userList.Length;i++)
                {
                    destination += ",";
                    destination += userList[i];
                }
                headerJson["Destination"] = destination;
            }
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(ownerID);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "SHARE_FILE";
            headerJson["EnableAck"] = true;
            JsonData properties = new JsonData();
            properties["Url"] = url;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "SHARE_FILE";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Same destination rule as sendShareFileMsg; receivers switch their own local video in
        /// processVideoControl.
        /// </summary>
        private void sendRemoteVideoControl(bool enable,bool toAll,string[] userList)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            string destination;
            if (toAll)
            {
                headerJson["Destination"] = "group:" + groupRoom;
            }
            else
            {
                destination = userList[0];
                for (int i = 1; i < userList.Length; i++)
                {
                    destination += ",";
                    destination += userList[i];
                }
                headerJson["Destination"] = destination;
            }
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(ownerID);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "Video_Control";
            headerJson["EnableAck"] = true;
            JsonData properties = new JsonData();
            properties["Enable"] = enable;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "Video_Control";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        /// <summary>
        /// Sent with an ack whose reply invitedReceived handles; the Response field is only
        /// "Accepted" or "Rejected".
        /// </summary>
        private void sendInvitedResponse(string from, string to, bool bAccepted)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "GroupCall_Reply";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            if (bAccepted)
            {
                properties["Response"] = "Accepted";
            }
            else
            {
                properties["Response"] = "Rejected";
            }

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "GroupCall_Reply";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Joins several ids into one destination; the DestinationSelector text is passed to the
        /// server as it stands, and the outcome comes back as a status report.
        /// </summary>
        private void groupCallInviteUsers(string[] users,string room,bool videocall)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            string destination = users[0];
            for(int i = 1;i < users.Length;i++)
            {
                destination += ",";
                destination += users[i];
            }
            headerJson["Destination"] = destination;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            headerJson["DestinationSelector"] = "destination.isInCall() == false";
            string msgID = getMessageID(destination);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "GroupCall_Invite";
            headerJson["EnableStatusReport"] = true;

            JsonData properties = new JsonData();
            properties["GroupId"] = room;
            properties["VideoCall"] = videocall;
            properties["GroupOwner"] = groupRoomOwner;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "GroupCall_Invite";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// The ack reaches cancelReceived; users must hold at least one id.
        /// </summary>
        private void sendCancelInvite(string inviter,string[] users,string room)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            string destination = users[0];
            for (int i = 1; i < users.Length; i++)
            {
                destination += ",";
                destination += users[i];
            }
            headerJson["Destination"] = destination;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(inviter);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "GroupCall_Cancel";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            properties["GroupId"] = room;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "GroupCall_Cancel";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Single-user invite with a status report, which parseStatusReport turns into busy,
        /// offline or success.
        /// </summary>
        private void groupCallInviteUser(string user,string room, bool videocall)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = user;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            headerJson["DestinationSelector"] = "destination.isInCall() == false";
            string msgID = getMessageID(user);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "GroupCall_Invite";
            headerJson["EnableStatusReport"] = true;

            JsonData properties = new JsonData();
            properties["GroupId"] = room;
            properties["GroupOwner"] = groupRoomOwner;
            properties["VideoCall"] = videocall;

            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "GroupCall_Invite";
            Console.WriteLine("devA-----------------groupCallInviteUser(),send msg:"+msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Sends no Properties and is not stored in messageList; the server's reply is recognised
        /// by its Type, __GroupCall_Create.
        /// </summary>
        private void createGroupCall()
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(ownerID);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Create";
            msg["Headers"] = headerJson;

            Console.WriteLine("createGroupCall,will send msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// The reply __GroupCall_Join carries the participant list that parseGroupCallJoinMsg needs
        /// to build connections.
        /// </summary>
        private void joinGroupCall(string userNname, string roomName, string role)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(userNname);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Join";

            JsonData properties = new JsonData();
            properties["__GroupId"] = roomName;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            Console.WriteLine("joinGroupCall,will send msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Acked, so leaveReceived runs when the server confirms the leave.
        /// </summary>
        private void leaveGroupCall()
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();

            headerJson["Destination"] = "__SYSTEM__";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(ownerID);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__GroupCall_Leave";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            properties["__GroupId"] = groupRoom;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            Console.WriteLine("leaveGroupCall,messageList.Count:" + messageList.Count.ToString());
            messageList[msgID] = "__GroupCall_Leave";
            Console.WriteLine("send msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        /// <summary>
        /// Clears localready first so the virtual camera stops feeding, sends the leave, closes all
        /// connections and forgets the inviter and peer; clientStatus is left for leaveReceived to
        /// reset on the ack.
        /// </summary>
        private void leaveRoom()
        {
            localready = false;
            leaveGroupCall();
            closeAllCall();
            canRecord = false;
            callInviter = null;
            userID = null;
        }

        /// <summary>
        /// Reports an invite as successful to whichever flow started it, using bMakeGroupCall and
        /// bInviteUser.
        /// </summary>
        private void invitingReceived()
        {
            Console.WriteLine("invitingReceived,invite:" + bInviteUser.ToString() + ",user:" + currentInvited);
            if (bMakeGroupCall)
            {
                if (currentInvited != null)
                {
                    OnMakeCall?.Invoke(currentInvited, CALLSTATUS.success);
                }
            }
            else if (bInviteUser)
            {
                if (currentInvited != null)
                {
                    Console.WriteLine("will call OnInviteUser");
                    OnInviteUser?.Invoke(currentInvited, CALLSTATUS.success);
                }
            }
        }

        /// <summary>
        /// Acting on the ack of this client's own GroupCall_Reply; the ACCEPTED case raises
        /// OnAnswerCall success, REJECTED resets status and reports the close.
        /// </summary>
        private void invitedReceived()
        {
            switch (callResponse)
            {
                case CallResponse.ACCEPTED:
                    currentInvited = null;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    Thread.Sleep(20);
                    OnAnswerCall?.Invoke(CALLSTATUS.success);
                    break;
                case CallResponse.REJECTED:
                    currentInvited = null;
                    callInviter = null;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    clientStatus.reset();
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.reject, CALLSTATUS.success);
                    break;
                case CallResponse.TIMEOUT:
                    currentInvited = null;
                    callInviter = null;
                    clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    Thread.Sleep(20);
                    OnCloseCall?.Invoke(CLOSECALLACTION.timeout, CALLSTATUS.success);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acting on the ack of a GroupCall_Cancel this client sent. With others in the call only
        /// the invite is dropped; alone in the room, the room is left and the leave ack finishes
        /// the close.
        /// </summary>
        private void cancelReceived()
        {
            if (clientStatus.inviteProgressStatus != InviteProgressStatus.INVITING)
            {
                if(groupUserList != null)
                {
                    if(groupUserList.Count > 0)
                    {
                        OnCancelInvite?.Invoke(CALLSTATUS.success);
                        clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                    }
                    else
                    {
                        leaveRoom();
                        updateCallStatus(false);
                        Thread.Sleep(20);
                    }
                }
                else
                {
                    leaveRoom();
                    updateCallStatus(false);
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// Both close checks can run in one pass; afterwards status is reset and messageList is
        /// cleared, so acks or reports still outstanding for earlier messages are ignored.
        /// </summary>
        private void leaveReceived()
        {
            Console.WriteLine("leaveReceived,clientStatus.callProgressStatus is " + clientStatus.callProgressStatus.ToString());
            clientStatus.clientRole = ClientRole.NOTHING;
            clientStatus.groupCallStatus = GroupCallStatus.LEFT;
            clientStatus.groupCallStatus = GroupCallStatus.IDLE;
            clientStatus.roomOwner = false;
            if (groupUserList != null)
            {
                groupUserList.Clear();
            }
            if (clientStatus.callProgressStatus == CallProgressStatus.HANGUPING)
            {
                clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                Thread.Sleep(20);
                OnCloseCall?.Invoke(CLOSECALLACTION.hangup, CALLSTATUS.success);
            }
            if(clientStatus.inviteProgressStatus == InviteProgressStatus.CANCELING)
            {
                clientStatus.inviteProgressStatus = InviteProgressStatus.IDLE;
                clientStatus.callProgressStatus = CallProgressStatus.IDLE;
                Thread.Sleep(20);
                OnCloseCall?.Invoke(CLOSECALLACTION.cancel, CALLSTATUS.success);
            }
            clientStatus.callProgressStatus = CallProgressStatus.IDLE;
            clientStatus.reset();

            messageList.Clear();
            currentInvited = null;

            userID = null;
        }

        private void recordReceived()
        {
            OnRecordStatus?.Invoke(RecordStatus.START);            
        }
        private void stopRecordReceived()
        {
            OnRecordStatus?.Invoke(RecordStatus.STOP);
        }
        /// <summary>
        /// to is either an array of ids, in which case the event fires only if ownerID is among
        /// them, or the string "ALL".
        /// </summary>
        private void parseSendMsg(string msg)
        {
            JsonData jsonMsg = JsonMapper.ToObject(msg);
            string room = jsonMsg["room"].ToString();
            string from = jsonMsg["from"].ToString();
            JsonData to = jsonMsg["to"];
            string url = jsonMsg["url"].ToString();
            if (to.IsArray)
            {
                bool bto = false;
                for (int i = 0; i < to.Count; i++)
                {
                    if (to[i].ToString().Equals(ownerID))
                    {
                        bto = true;
                        break;
                    }
                }
                if (bto)
                {
                    OnFileShared?.Invoke(from, url);
                }
            }
            else if (to.IsString)
            {
                string sto = to.ToString();
                if (sto.Equals("ALL"))
                {
                    OnFileShared?.Invoke(from, url);
                }
            }
        }

        /// <summary>
        /// Same addressing rule as parseSendMsg; when addressed, local video is switched before
        /// OnLocalVideoEnabled is raised.
        /// </summary>
        private void parseRemoteVideoControl(string msg)
        {
            JsonData jsonMsg = JsonMapper.ToObject(msg);
            string room = jsonMsg["room"].ToString();
            string from = jsonMsg["from"].ToString();
            JsonData to = jsonMsg["to"];
            bool enable = (bool)jsonMsg["enable"];
            if (to.IsArray)
            {
                bool bto = false;
                for (int i = 0; i < to.Count; i++)
                {
                    if (to[i].ToString().Equals(ownerID))
                    {
                        bto = true;
                        break;
                    }
                }
                if (bto)
                {
                    if (enable)
                    {
                        enablLocalVideo();
                    }
                    else
                    {
                        disableLocalVideo();
                    }
                    OnLocalVideoEnabled?.Invoke(from, enable);
                }
            }
            else if (to.IsString)
            {
                string sto = to.ToString();
                if (sto.Equals("ALL"))
                {
                    if (enable)
                    {
                        enablLocalVideo();
                    }
                    else
                    {
                        disableLocalVideo();
                    }
                    OnLocalVideoEnabled?.Invoke(from, enable);
                }
            }
        }

        /// <summary>
        /// Tells the server whether this client is in a call through isInCall, the same name the
        /// DestinationSelector on offers and invites tests.
        /// </summary>
        private void updateCallStatus(bool bInCall)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = "__SYSTEM__";
            string msgID = getMessageID(ownerID);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "__User_Update";
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            msg["Headers"] = headerJson;

            JsonData propertiesJson = new JsonData();
            propertiesJson["isInCall"] = bInCall;
            msg["Properties"] = propertiesJson;
            Console.WriteLine("[updateCallStatus] time:" + System.DateTime.Now.ToString() + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        /// <summary>
        /// Uses a status report instead of an ack, so parseStatusReport with action RTC_OFFER
        /// handles busy, offline or delivered callees.
        /// </summary>
        private void sendOfferSDP(string sdp, string from, string to, bool videocall)
        {
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "RTC_OFFER";
            headerJson["EnableStatusReport"] = true;
            headerJson["DestinationSelector"] = "destination.isInCall() == false";
            JsonData msg = new JsonData();
            msg["Headers"] = headerJson;

            JsonData properties = new JsonData();
            properties["connecttype"] = "p2p";
            properties["SdpOffer"] = sdp;
            properties["VideoCall"] = videocall;
            msg["Properties"] = properties;

            messageList[msgID] = "RTC_OFFER";
            Console.WriteLine("[sendOfferSDP] send:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }
        /// <summary>
        /// Acked, so the RTC_ANSWER ack raises OnAnswerCall success.
        /// </summary>
        private void sendAnswerSDP(string sdp, string from, string to, bool videocall)
        {
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "RTC_ANSWER";
            headerJson["EnableAck"] = true;
            JsonData msg = new JsonData();
            msg["Headers"] = headerJson;

            JsonData properties = new JsonData();
            properties["connecttype"] = "p2p";
            properties["SdpAnswer"] = sdp;
            properties["VideoCall"] = videocall;
            msg["Properties"] = properties;

            messageList[msgID] = "RTC_ANSWER";
            Console.WriteLine("[sendAnswerSDP] answer:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Sent without ack or status report and not stored in messageList, so no reply is
        /// expected.
        /// </summary>
        private void sendCandidate(string sdp_mid, int sdp_mline_index, string sdp, string from, string to)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "RTC_CANDIDATE";
            msg["Headers"] = headerJson;

            JsonData properties = new JsonData();
            JsonData candidateJson = new JsonData();

            candidateJson["sdpMLineIndex"] = sdp_mline_index;
            candidateJson["sdpMid"] = sdp_mid;
            candidateJson["candidate"] = sdp;
            properties["candidate"] = candidateJson;
            msg["Properties"] = properties;
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Maps the reason to a message Type: "hangup" becomes HANGUP_CALL, and any unknown reason
        /// becomes "DEFAULT"; the ack is routed by that same Type in parseAcknowledgeMsg.
        /// </summary>
        private void sendCallClose(string reason, string from, string to)
        {
            JsonData msg = new JsonData();
            string type;
            switch (reason)
            {
                case "cancel":
                    type = "CANCEL_CALL";
                    break;
                case "reject":
                    type = "REJECT_CALL";
                    break;
                case "hangup":
                    type = "HANGUP_CALL";
                    break;
                case "timeout":
                    type = "TIMEOUT_CALL";
                    break;
                default:
                    type = "DEFAULT";
                    break;
            }

            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = type;
            headerJson["EnableAck"] = true;
            msg["Headers"] = headerJson;
            messageList[msgID] = type;
            Console.WriteLine("sendCallClose,msg:" + msg.ToJson());
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// P2P counterpart of sendGroupRemoteDrawMsg, addressed to one user and acked as
        /// REMOTE_CONTROL.
        /// </summary>
        private void sendRemoteDraw(string msg, string from, string to)
        {
            JsonData msgJson = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "REMOTE_CONTROL";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            properties["Data"] = msg;
            msgJson["Headers"] = headerJson;
            msgJson["Properties"] = properties;
            messageList[msgID] = "REMOTE_CONTROL";
            Console.WriteLine("[sendRemoteDraw] msg.Length:" + msg.Length.ToString() + " msg:" + msgJson.ToJson());
            signalConnectManager.SendTextMessage(msgJson.ToJson());
        }

        /// <summary>
        /// Acked as SHARE_FILE, so the ack raises OnShareFileSuccess.
        /// </summary>
        private void sendSharedFile(string url, string from, string to)
        {
            JsonData msg = new JsonData();
            JsonData headerJson = new JsonData();
            headerJson["Destination"] = to;
            headerJson["Timestamp"] = DateTime.Now.Ticks;
            string msgID = getMessageID(from);
            headerJson["MessageId"] = msgID;
            headerJson["Type"] = "SHARE_FILE";
            headerJson["EnableAck"] = true;

            JsonData properties = new JsonData();
            properties["Url"] = url;
            msg["Headers"] = headerJson;
            msg["Properties"] = properties;
            messageList[msgID] = "SHARE_FILE";
            signalConnectManager.SendTextMessage(msg.ToJson());
        }

        /// <summary>
        /// Builds a sample message and only prints it; nothing is sent.
        /// </summary>
        private void testJson()
        {
            JsonData jSonMsg = new JsonData();
            jSonMsg["connectionType"] = "p2p";
            jSonMsg["fromUserId"] = "user1";
            jSonMsg["toUserId"] = "user2";
            jSonMsg["msg"] = new JsonData();
            jSonMsg["msg"]["type"] = "offer";
            jSonMsg["msg"]["sdp"] = "this is a test for json";
            jSonMsg["type"] = 0;
            Console.WriteLine("json data: " + jSonMsg.ToJson());
        }
        /// <summary>
        /// Builds a sample candidate-style message and only prints it.
        /// </summary>
        private void testJson1()
        {
            JsonData jSonMsg = new JsonData();
            jSonMsg["connectionType"] = "p2p";
            jSonMsg["fromUserId"] = "user1";
            jSonMsg["toUserId"] = "user2";
            jSonMsg["msg"] = new JsonData();
            jSonMsg["msg"]["type"] = "candidate";
            jSonMsg["msg"]["label"] = 2;
            jSonMsg["msg"]["id"] = "sdp_mid";
            jSonMsg["msg"]["candidate"] = "this is test for json";
            jSonMsg["type"] = 8;
            Console.WriteLine("json string test fromUserId: " + jSonMsg["fromUserId"].ToString());
            Console.WriteLine("json data: " + jSonMsg.ToJson());
        }
    }
}
