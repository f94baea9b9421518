/*
 * Wraps one native WebRTCManaged peer connection and re-raises its callbacks as events tagged with
 * this connection's name, so one set of handlers can serve several peers. Setup calls (ICE
 * servers, capture size, data-channel flag) only store values in fields, which are read when
 * CreateRTCOffer or CreateRTCAnswer builds a fresh connection on a background task. The local
 * offer or answer SDP, ICE candidates, media frames, audio, data-channel messages and stats then
 * come back through the handlers. The caller in turn feeds in the remote reply, remote candidates
 * and virtual-camera frames. Every method that touches the native object takes pcLock and does
 * nothing while the connection is null, so calls made before creation or after ClosePeerConnection
 * are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Threading.Tasks;
using WebRtc.NET.DllImport;

namespace WebRTCClient.Evritra
{
    class PeerConnectionClient
    {
        /// <summary>
        /// Label for this connection: null until CreateRTCOffer or CreateRTCAnswer sets it, then
        /// passed as the first argument of every forwarded event and used as the data-channel
        /// label.
        /// </summary>
        private string _name;
        /// <summary>
        /// Native connection; null before creation and after ClosePeerConnection, and read or
        /// replaced only under pcLock.
        /// </summary>
        private WebRTCManaged peerconnection;
        /// <summary>
        /// Device names enumerated once in the constructor; CreatePeerConnection only ever opens
        /// the first entry.
        /// </summary>
        public List<string> devices;
        /// <summary>
        /// Copied from ConfigureIceServers and registered, in list order, on each connection when
        /// it is created.
        /// </summary>
        private List<IceServerConfig> _iceservers;

        /// <summary>
        /// When set, a capturer is configured but no device is opened, and frames are supplied
        /// through UpdateBuffer.
        /// </summary>
        private bool bVirtualCam;
        /// <summary>
        /// Tracks whether statsTimer is running; enableStatsEvents compares against it to ignore
        /// repeated requests.
        /// </summary>
        private bool bEnableStats;
        private System.Timers.Timer statsTimer;
        /// <summary>
        /// Read only inside CreatePeerConnection, so it must be set before the connection is built.
        /// </summary>
        private bool bEnableDataChannel;

        public delegate void OnDataBinaryReceivedHandle(string name, byte[] data);
        public event OnDataBinaryReceivedHandle OnDataBinaryReceived;
        public delegate void OnMessageReceivedHandle(string name, string msg);
        public event OnMessageReceivedHandle OnMessageReceived;
        public delegate void OnPeerConnectionStatsHandle(string name, int received_kbps, int sent_kbps, string local_candidate_type);
        public event OnPeerConnectionStatsHandle OnPeerConnectionStats;

        #region callback events
        public delegate void PeerConnectionClientIceEventDelegate(string name, string sdp_mid, int sdp_mline_index, string sdp);
        public event PeerConnectionClientIceEventDelegate OnIceCandidate;

        public delegate void OnRenderBufferHandle(string name, byte[] frame_buffer, uint w, uint h, uint r);
        public event OnRenderBufferHandle OnRenderRemote;
        public event OnRenderBufferHandle OnRenderLocal;

        public delegate void OnCallBackRenderAudio(string name, byte[] data, int bits_per_sample, int sample_rate, int number_of_channels, int number_of_frames);
        public event OnCallBackRenderAudio OnRenderAudio;
        #endregion

        public event Action<string, string> OnOfferCreatedSuccess;
        public event Action<string, string> OnAnswerCreatedSuccess;
        public event Action<string> OnSDPFailure;

        public event Action<string> OnICEDisconnected;
        public event Action<string> OnICEFailed;
        public event Action<string> OnICEConnected;

        /// <summary>
        /// Serializes access to peerconnection across caller threads, the stats timer thread and
        /// the background creation and close tasks.
        /// </summary>
        private object pcLock { get; set; } = new object();

        /// <summary>
        /// Send flags, set from the media direction and read when the connection is created; audio
        /// is always sent in the sending directions, and video follows the videocall argument.
        /// </summary>
        private bool audio = true;
        private bool video = true;
        /// <summary>
        /// Capture size and rate used only when a capturer is set up; SetVideoCaptureParameter
        /// overrides these defaults of 1280x720 at 15 fps.
        /// </summary>
        private int videoWidth = 1280;
        private int videoHeight = 720;

        private int captureFps = 15;

        private bool bReceiveAudioVideo = true;
        /// <summary>
        /// Receive flags computed from the media direction and passed to the library's CreateOffer.
        /// </summary>
        private bool bReceiveAudio = true;
        private bool bReceiveVideo = true;

        /// <summary>
        /// Devices are enumerated only here, so a camera attached later is not seen by this
        /// instance.
        /// </summary>
        public PeerConnectionClient()
        {
            _name = null;
            bVirtualCam = false;

            devices = WebRTCManaged.GetVideoDevices();

            _iceservers = new List<IceServerConfig>();
        }


        #region WebRTC Events

        /// <summary>
        /// Each handler in this region only adds _name and re-raises, without taking pcLock or
        /// changing any state.
        /// </summary>
        private void WebRTCClient_OnSuccessOffer(string sdp)
        {

            OnOfferCreatedSuccess?.Invoke(_name, sdp);

        }

        private void WebRTCClient_OnIceCandidate(string sdp_mid, int sdp_mline_index, string sdp)
        {
            OnIceCandidate?.Invoke(_name, sdp_mid, sdp_mline_index, sdp);
        }

        private void WebRTCClient_OnSuccessAnswer(string sdp)
        {
            OnAnswerCreatedSuccess?.Invoke(_name, sdp);
        }

        /// <summary>
        /// Subscribers learn which connection failed, but the error string is not passed on.
        /// </summary>
        private void WebRTCClient_OnFailure(string error)
        {
            OnSDPFailure?.Invoke(_name);

        }

        private void WebRTCClient_OnError()
        {
            Console.WriteLine("OnError");
        }


        private void WebRTCClient_OnIceConnected()
        {
            Console.WriteLine("OnIceConnected");
            OnICEConnected?.Invoke(_name);
        }

        /// <summary>
        /// The text is logged and forwarded only when a subscriber is attached.
        /// </summary>
        private void WebRTCClient_OnDataMessage(string dmsg)
        {
            Console.WriteLine("OnDataMessage:" + dmsg);
            if (OnMessageReceived != null)
            {
                OnMessageReceived(_name, dmsg);
            }
        }

        private void WebRTCClient_OnDataBinaryMessage(byte[] dmsg)
        {
            Console.WriteLine("OnDataBinaryMessage:" + dmsg.Length);
            if (OnDataBinaryReceived != null)
            {
                OnDataBinaryReceived(_name, dmsg);
            }
        }

        private void WebRTCClient_OnRenderRemote(byte[] frame_buffer, uint w, uint h, uint r)
        {
            if (OnRenderRemote != null)
            {
                OnRenderRemote(_name, frame_buffer, w, h, r);
            }
        }

        private void WebRTCClient_OnRenderLocal(byte[] frame_buffer, uint w, uint h, uint r)
        {
            if (OnRenderLocal != null)
            {
                OnRenderLocal(_name, frame_buffer, w, h, r);
            }
        }

        /// <summary>
        /// Answers to the GetStats calls made by the stats timer arrive here.
        /// </summary>
        private void WebRTCClient_OnPeerConnectionStats(int received_kbps, int sent_kbps, string local_candidate_type)
        {
            if (OnPeerConnectionStats != null)
            {
                OnPeerConnectionStats(_name, received_kbps, sent_kbps, local_candidate_type);
            }
        }
        #endregion



        /// <summary>
        /// Acts only on the current connection; the change is not stored, so a connection created
        /// later starts again from the video flag.
        /// </summary>
        public void enableLocalVideo()
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.enableLocalVideo();
                }
            }
        }

        public void disableLocalVideo()
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.disableLocalVideo();
                }
            }

        }

        /// <summary>
        /// Pushes one externally produced frame into the connection, the frame path that pairs with
        /// the virtual camera; frames that arrive before creation or after close are dropped.
        /// </summary>
        public void UpdateBuffer(byte[] buffer, int length)
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.PushFrame(buffer, length);
                }
            }
        }

        /// <summary>
        /// Remote candidates that arrive before the background task has created the connection, or
        /// after close, are dropped rather than queued.
        /// </summary>
        public void AddIceCandidate(string sdp_mid, int sdp_mlineindex, string sdp)
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    Console.WriteLine("AddIceCandidate,will set candidate,sdp_mid:" + sdp_mid + ",sdp:" + sdp);
                    peerconnection.AddIceCandidate(sdp_mid, sdp_mlineindex, sdp);
                }
            }
        }

        /// <summary>
        /// Passes the remote side's reply type and SDP to the connection after this side has
        /// offered; it is skipped when no connection exists.
        /// </summary>
        public void OnOfferReply(string type, string sdp)
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.OnOfferReply(type, sdp);
                }
            }
        }

        /// <summary>
        /// As an async void method it returns to the caller before disposal finishes and cannot be
        /// awaited; disposal runs on a thread-pool task under pcLock.
        /// </summary>
        public async void ClosePeerConnection()
        {
            Console.WriteLine("ClosePeerConnection");
            // Stops the stats timer first, synchronously, so no further GetStats ticks are
            // scheduled; periodMs is ignored when disabling, which is why 0 is passed.
            enableStatsEvents(false, 0);
            await Task.Run(() =>
            {
                lock (pcLock)
                {
                    if (peerconnection != null)
                    {
                        peerconnection.Dispose();
                        // Clearing the field turns every other locked method into a no-op from
                        // here on.
                        peerconnection = null;
                    }
                }
            });
        }

        /// <summary>
        /// No lock is taken and the connection is not touched; the values take effect at the next
        /// CreatePeerConnection, and only when video is sent.
        /// </summary>
        public void SetVideoCaptureParameter(int width, int height, int fps)
        {
            videoWidth = width;
            videoHeight = height;
            captureFps = fps;

        }

        /// <summary>
        /// Replaces any earlier list by copying the caller's entries, so later edits to that list
        /// (not to the entries themselves) have no effect; an empty list leaves no servers
        /// configured.
        /// </summary>
        public void ConfigureIceServers(List<IceServerConfig> iceservers)
        {
            _iceservers.Clear();

            foreach (var v in iceservers)
            {
                _iceservers.Add(v);
            }
        }


        /// <summary>
        /// Creata inner PeerConnection
        /// </summary>
        /// <returns></returns>
        private bool CreatePeerConnection()
        {
            //create PeerConnection
            lock (pcLock)
            {
                // Every handler is attached before InitializePeerConnection, so callbacks raised
                // during initialization or the following offer or answer reach this class.
                peerconnection = new WebRTCManaged();
                peerconnection.OnIceCandidate += WebRTCClient_OnIceCandidate;
                peerconnection.OnSuccessOffer += WebRTCClient_OnSuccessOffer;
                peerconnection.OnSuccessAnswer += WebRTCClient_OnSuccessAnswer;
                peerconnection.OnFailure += WebRTCClient_OnFailure;
                peerconnection.OnError += WebRTCClient_OnError;
                peerconnection.OnIceConnected += WebRTCClient_OnIceConnected;
                peerconnection.OnIceFailed += Peerconnection_OnIceFailed;
                peerconnection.OnIceDisconnected += Peerconnection_OnIceDisconnected;
                peerconnection.OnDataMessage += WebRTCClient_OnDataMessage;
                peerconnection.OnDataBinaryMessage += WebRTCClient_OnDataBinaryMessage;
                peerconnection.OnRenderRemote += WebRTCClient_OnRenderRemote;
                peerconnection.OnRenderLocal += WebRTCClient_OnRenderLocal;
                peerconnection.OnRenderAudio += Peerconnection_OnRenderAudio;                   //audio
                peerconnection.OnPeerConnectionStats += WebRTCClient_OnPeerConnectionStats;


                Console.WriteLine("kpm----CreatePeerConnection()");

                // ICE servers are registered before initialization, in the order
                // ConfigureIceServers received them.
                foreach (var v in _iceservers)
                {
                    peerconnection.AddServerConfig(v.ice_url, v.ice_username, v.ice_password);
                }

                // The send flags chosen by CreateRTCOffer or CreateRTCAnswer are applied here,
                // before any capturer is set.
                peerconnection.SetAudio(audio);
                peerconnection.SetVideo(video);


                if (video)
                {
                    if (!bVirtualCam)
                    {
                        // Without a virtual camera, a capturer is set up only when at least one
                        // device was found at construction; with an empty list video stays enabled
                        // but nothing is captured.
                        if (devices != null && devices.Count() > 0)
                        {
                            peerconnection.SetVideoCapturer(videoWidth, videoHeight, captureFps, false);
                            peerconnection.OpenVideoCaptureDevice(devices[0]);
                            Console.WriteLine("OpenVideoCaptureDevice:" + devices[0]);
                        }
                    }
                    else
                    {
                        // With a virtual camera the capturer is sized, but no device is opened.
                        peerconnection.SetVideoCapturer(videoWidth, videoHeight, captureFps, false);
                    }
                }
                var bResult = peerconnection.InitializePeerConnection();
                // The data channel is requested after initialization, labelled with _name, whether
                // or not initialization reported success.
                if (bEnableDataChannel)
                {
                    peerconnection.CreateDataChannel(_name);
                }

                // Callers go on to create an offer or answer only when this is true.
                return bResult;
            }
           
        }

        /// <summary>
        /// Audio buffers are forwarded with their format fields unchanged.
        /// </summary>
        private void Peerconnection_OnRenderAudio(byte[] data, int bits_per_sample, int sample_rate, int number_of_channels, int number_of_frames)
        {
            OnRenderAudio?.Invoke(_name, data, bits_per_sample, sample_rate, number_of_channels, number_of_frames);
        }

        /// <summary>
        /// ICE failure and disconnection are reported with the connection name only.
        /// </summary>
        private void Peerconnection_OnIceFailed()
        {
            OnICEFailed?.Invoke(_name);
        }

        private void Peerconnection_OnIceDisconnected()
        {
            OnICEDisconnected?.Invoke(_name);
        }

        /// <summary>
        /// 创建Offer
        /// </summary>
        private async void CreateOffer()
        {
            // Creation and the offer run on a thread-pool task, so CreateRTCOffer returns at once
            // and the SDP arrives later through OnOfferCreatedSuccess.
            await Task.Run(() =>
            {
                if (CreatePeerConnection())
                {
                    //create offer 
                    // Inside this method the PeerConnectionClient
                    // will tell libWebRTC to create an offer for us.
                    // This is done asynchronously, meaning the PeerConnectionClient has to listen for an answer event os something
                    lock (pcLock)
                    {
                        // pcLock is released between creation and this point, so the null check
                        // skips the offer if ClosePeerConnection ran in between.
                        if (peerconnection != null)
                        {
                            // Argument order is video then audio; for MODE_RECVONLY_AUDIO this
                            // passes (false, true).
                            peerconnection.CreateOffer(bReceiveVideo, bReceiveAudio);
                        }
                    }
                }
            });


        }

        /// <summary>
        /// Turns the media direction into receive and send flags, stores them with the name and
        /// virtual-camera choice, then starts offer creation in the background; the fields set here
        /// are read later on that task.
        /// </summary>
        public void CreateRTCOffer(string name, MediaContentDirection mediaDirection,  bool videocall, bool virtualcam_enable)
        {
            _name = name;


            // MODE_RECVONLY and MODE_SENDRECV ask for both remote audio and video,
            // MODE_RECVONLY_AUDIO only for audio, and any other direction for neither.
            if (mediaDirection == MediaContentDirection.MODE_RECVONLY || mediaDirection == MediaContentDirection.MODE_SENDRECV)
            {
                bReceiveAudio = true;
                bReceiveVideo = true;
            }
            else if (mediaDirection == MediaContentDirection.MODE_RECVONLY_AUDIO)
            {
                bReceiveAudio = true;
                bReceiveVideo = false;
            }
            else
            {
                bReceiveAudio = false;
                bReceiveVideo = false;
            }

            // Local media is sent only for MODE_SENDONLY and MODE_SENDRECV; for example,
            // MODE_SENDRECV with videocall false sends audio only while still receiving video.
            if (mediaDirection == MediaContentDirection.MODE_SENDONLY || mediaDirection == MediaContentDirection.MODE_SENDRECV)
            {
                audio = true;
                video = videocall;
            }
            else
            {
                audio = false;
                video = false;
            }


            bVirtualCam = virtualcam_enable;

            // Not awaited: failures inside the background task do not reach this caller.
            CreateOffer();


        }

        /// <summary>
        /// 创建Answer
        /// </summary>
        /// <param name="remoteOffer"></param>
        private async void CreateAnswer(string remoteOffer)
        {
            // Follows the same background pattern as CreateOffer; the answer SDP comes back later
            // through OnAnswerCreatedSuccess.
            await Task.Run(() =>
           {
               if (CreatePeerConnection())
               {
                   lock (pcLock)
                   {
                       //create answer 
                       // Inside this method the PeerConnectionClient
                       // will automatically set the remote offer and then proceed to create an answer of our own
                       // this is done asynchronously, meaning the PeerConnectionClient has to listen for an answer event o()
                       
                       if (peerconnection != null)
                       {
                           // The receive flags computed by CreateRTCAnswer are not passed on this
                           // path; only the send flags applied in CreatePeerConnection and the
                           // remote offer reach the library.
                           peerconnection.OnOfferRequest(remoteOffer);
                       }
                   }
               }
           });

        }

        /// <summary>
        /// Repeats the direction mapping of CreateRTCOffer, so the two blocks must change together;
        /// remoteOffer is handed to the background task unchanged.
        /// </summary>
        public void CreateRTCAnswer(string name, string remoteOffer, MediaContentDirection mediaDirection, bool videocall, bool virtualcam_enable)
        {
            _name = name;

            if (mediaDirection == MediaContentDirection.MODE_RECVONLY || mediaDirection == MediaContentDirection.MODE_SENDRECV)
            {
                bReceiveAudio = true;
                bReceiveVideo = true;
            }
            else if (mediaDirection == MediaContentDirection.MODE_RECVONLY_AUDIO)
            {
                bReceiveAudio = true;
                bReceiveVideo = false;
            }
            else
            {
                bReceiveAudio = false;
                bReceiveVideo = false;
            }

            if (mediaDirection == MediaContentDirection.MODE_SENDONLY || mediaDirection == MediaContentDirection.MODE_SENDRECV)
            {
                audio = true;
                video = videocall;
            }
            else
            {
                audio = false;
                video = false;
            }

            // Read on the background task when the capturer is chosen.
            bVirtualCam = virtualcam_enable;

            CreateAnswer(remoteOffer);

        }


        private string PreferCodec(string sdpDescription, string codec)
        {
           
            char[] delimiterChars = { '\r', '\n' };
            string[] sdpLines = sdpDescription.Split(delimiterChars);


            int mLineIndex = -1;
            String codecRtpMap = null;
            // a=rtpmap:205 H264/90000
            String regex = "^a=rtpmap:(\\d+) " + codec + "(/\\d+)+[\r]?$";
            System.Text.RegularExpressions.Regex codecPattern = new System.Text.RegularExpressions.Regex(regex);

            String mediaDescription = "m=video ";
            for (int i = 0; (i < sdpLines.Length) && (mLineIndex == -1 || codecRtpMap == null); i++)
            {
                if (sdpLines[i].StartsWith(mediaDescription))
                {
                    mLineIndex = i;
                    continue;
                }
                System.Text.RegularExpressions.Match codecMatcher = codecPattern.Match(sdpLines[i]);
                if (codecMatcher.Success)
                {
                    codecRtpMap = codecMatcher.Groups[1].ToString();
                    continue;
                }
            }
            if (mLineIndex == -1)
            {
                Console.WriteLine("No " + mediaDescription + " line, so can't prefer " + codec);
                return sdpDescription;
            }
            if (codecRtpMap == null)
            {
                Console.WriteLine("No rtpmap for " + codec);
                return sdpDescription;
            }
            string[] origMLineParts = sdpLines[mLineIndex].Split(' ');
            if (origMLineParts.Length > 3)
            {
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                int origPartIndex = 0;
                // Format is: m=<media> <port> <proto> <fmt> ...
               
                strBuilder.Append(origMLineParts[origPartIndex++]).Append(" ");
               
                strBuilder.Append(origMLineParts[origPartIndex++]).Append(" ");
                
                strBuilder.Append(origMLineParts[origPartIndex++]).Append(" ");
                
                // Put target codec first
                strBuilder.Append(codecRtpMap);
                for (; origPartIndex < origMLineParts.Length; origPartIndex++)
                {
                    if (!origMLineParts[origPartIndex].Equals(codecRtpMap))
                    {
                        strBuilder.Append(" ").Append(origMLineParts[origPartIndex]);
                    }
                }
                sdpLines[mLineIndex] =  strBuilder.ToString();
                Console.WriteLine("Change media description: " + sdpLines[mLineIndex]);
            }
            else
            {
                Console.WriteLine("Wrong SDP media description format: " + sdpLines[mLineIndex]);
            }
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            for(int i = 0; i< sdpLines.Length; i++)
            {
                if (!sdpLines[i].Equals(""))
                {
                    stringBuilder.Append(sdpLines[i]).Append("\r\n");
                }
            }

            return stringBuilder.ToString();
        }

        #region GetStats
        /// <summary>
        /// Starts or stops a repeating timer that asks the connection for stats every periodMs; the
        /// results come back through OnPeerConnectionStats.
        /// </summary>
        public void enableStatsEvents(bool enable, int periodMs)
        {
            Console.WriteLine("[enableStatsEvents] enable:" + enable + " time:" + DateTime.Now.ToString());

            // Repeated calls with the same enable value are ignored, so (true, 1000) followed by
            // (true, 500) keeps the 1000 ms period; disable first to change it.
            if (enable == bEnableStats)
                return;

            if (enable)
            {
                bEnableStats = true;

                // Stops any timer still held before a new one is created.
                if (statsTimer != null)
                {
                    statsTimer.Stop();
                    statsTimer = null;
                }
                statsTimer = new System.Timers.Timer();
                statsTimer.Elapsed += getStats;
                // When enabling, periodMs must be positive, because System.Timers.Timer rejects an
                // interval of zero or less.
                statsTimer.Interval = periodMs;
                statsTimer.Enabled = true;
                // AutoReset makes the timer fire on every period rather than once.
                statsTimer.AutoReset = true;

                statsTimer.Start();
            }
            else
            {
                bEnableStats = false;
                if (statsTimer != null)
                {
                    statsTimer.Stop();
                    statsTimer = null;
                }
                Console.WriteLine("[enableStatsEvents] statstimer stopped!");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread on each tick; pcLock keeps it from reaching a connection
        /// that ClosePeerConnection is disposing, and after close it does nothing.
        /// </summary>
        private void getStats(Object sender, ElapsedEventArgs e)
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.GetStats();
                }
            }
        }
        #endregion


        /// <summary>
        /// The text goes over the data channel, which exists only if enableDataChannel was called
        /// before the connection was built; with no connection the message is dropped.
        /// </summary>
        public void sendData(string msg)
        {
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.DataChannelSendText(msg);
                }
            }
        }

        /// <summary>
        /// A size of zero or less returns before the lock is taken; otherwise the size is passed
        /// along with the buffer.
        /// </summary>
        public void sendBinData(byte[] pBuf, int size)
        {
            if (size <= 0)
                return;
            lock (pcLock)
            {
                if (peerconnection != null)
                {
                    peerconnection.DataChannelSendData(pBuf, size);
                }
            }
        }

        /// <summary>
        /// Affects only connections created after this call; an existing connection keeps whatever
        /// channel it was built with.
        /// </summary>
        public void enableDataChannel()
        {
            bEnableDataChannel = true;
        }

        public void disableDataChannel()
        {
            bEnableDataChannel = false;
        }
    }
}
