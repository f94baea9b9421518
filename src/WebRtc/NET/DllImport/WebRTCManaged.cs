/*
 * Wraps a native real-time communication object behind a managed class, so callers use ordinary
 * methods and events instead of raw handles and function pointers. The constructor creates the
 * native object and registers one managed callback per native event. Each callback checks for a
 * subscriber and for the quit flag, copies any native memory into managed arrays and raises the
 * matching public event. Process-wide setup and device listing are static. Every instance method
 * forwards the stored handle to the native library. Dispose, or the finalizer, sets the quit flag
 * and then releases the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;


namespace WebRtc.NET.DllImport
{
    /// <summary>
    /// Owns one native object through objectModel from construction until Dispose, and turns its
    /// callbacks into the public events below.
    /// </summary>
    public class WebRTCManaged : IDisposable
    {
        // 必须实现声明的委托类型（且需与c中的函数指针定义类型匹配）
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnRenderCallback(IntPtr frame_buffer, int w, int h, int r);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnErrorCallback();

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnIceConnectedCallback();

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnIceDisconnectedCallback();

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnIceFailedCallback();

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnSuccessCallback(string type, string sdp);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnFailureCallback(string error);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnDataMessageCallback(string msg);

        /// <summary>
        /// The native side passes a raw pointer and a byte count; onDataBinaryMessage copies
        /// exactly that many bytes before the memory leaves managed reach.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnDataBinaryMessageCallback(IntPtr msg, int size);

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnIceCandidateCallback(string sdp_mid, int sdp_mline_index, string sdp);

        /// <summary>
        /// Reports traffic rates and the local candidate type; nothing is copied, and the values go
        /// straight to OnPeerConnectionStats.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnPeerConnectionStatsCallback(int received_kbps, int sent_kbps, string local_candidate_type);

        /// <summary>
        /// Passes one frame of remote audio; onRenderAudio copies bits_per_sample / 8 *
        /// number_of_channels * number_of_frames bytes, as onDataBinaryMessage copies its size.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void _OnRenderAudioCallback(IntPtr data, int bits_per_sample, int sample_rate, int number_of_channels, int number_of_frames);


        #region  Dll
        /// <summary>
        /// Returns the handle that every instance-level import below takes as its first argument.
        /// </summary>
        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr CreateRTCManaged();

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void DisposeRTCManaged(IntPtr pRTCObject);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void WebRTCInitializeSSL();
        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void WebRTCCleanupSSL();
        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void WebRTCInitialize();

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void WebRTCUninitialize();

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr WebRTCGetVideoDevices();

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool CreatePeerConnection(IntPtr pRTCObject);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool InitializePeerConnection(IntPtr pRTCObject);
        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void CreateOffer(IntPtr pRTCObject, [MarshalAs(UnmanagedType.Bool)] bool receivevideo, [MarshalAs(UnmanagedType.Bool)] bool receiveaudio);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void enableLocalVideo(IntPtr pRTCObject);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void disableLocalVideo(IntPtr pRTCObject);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenVideoCaptureDevice(IntPtr pRTCObject, string name);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void OnOfferReply(IntPtr pRTCObject, string type, string sdp);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void OnOfferRequest(IntPtr pRTCObject, string sdp);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool AddIceCandidate(IntPtr pRTCObject, string sdp_mid, int sdp_mlineindex, string sdp);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void AddServerConfig(IntPtr pRTCObject, string uri, string username, string password);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void CreateDataChannel(IntPtr pRTCObject, string label);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void DataChannelSendText(IntPtr pRTCObject, string text);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void DataChannelSendData(IntPtr pRTCObject, byte[] pBuf, int size);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetAudio(IntPtr pRTCObject, [MarshalAs(UnmanagedType.Bool)] bool enable);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetVideo(IntPtr pRTCObject, [MarshalAs(UnmanagedType.Bool)] bool enable);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void SetVideoCapturer(IntPtr pRTCObject, int width, int height, int caputureFps,bool barcodeEnabled);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void PushFrame(IntPtr pRTCObject, byte[] pBuf, int size);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool RunStunServer(IntPtr pRTCObject, string bindIp);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern bool RunTurnServer(IntPtr pRTCObject, string bindIp, string ip, string realm, string authFile);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetMute(bool enable);

        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void GetStats(IntPtr pRTCObject);

        /// <summary>
        /// Registers all thirteen callbacks in one call; the argument order must match the native
        /// parameter order, because a swapped pair would route native events to the wrong managed
        /// handler.
        /// </summary>
        [DllImport("WebRtc.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void setWebRtcCallBack(IntPtr pRTCObject,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnRenderCallback onRenderLocal,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnRenderCallback onRenderRemote,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnErrorCallback onError,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnIceConnectedCallback onIceConnected,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnIceDisconnectedCallback onIceDisconnected,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnIceFailedCallback onIceFailed,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnSuccessCallback onSuccess,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnFailureCallback onFailure,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnDataMessageCallback onDataMessage,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnDataBinaryMessageCallback onDataBinaryMessage,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnIceCandidateCallback onIceCandidate,
            [MarshalAs(UnmanagedType.FunctionPtr)] _OnPeerConnectionStatsCallback OnPeerConnectionStats,
             [MarshalAs(UnmanagedType.FunctionPtr)] _OnRenderAudioCallback onRenderAudio
             );

        #endregion

        #region 回调参数

        public delegate void OnCallBackRenderAudio(byte[] data, int bits_per_sample, int sample_rate,
            int number_of_channels,  int number_of_frames);
        public delegate void OnCallbackSdp(string sdp);
        public delegate void OnCallbackIceCandidate(string sdp_mid, int sdp_mline_index, string sdp);
        public delegate void OnCallbackError(string error);
        public delegate void OnCallbackDataMessage(string msg);
        public delegate void OnCallbackDataBinaryMessage(byte[] msg);
        /// <summary>
        /// Render handlers receive a shared buffer that may be longer than the frame; only the
        /// first w*h*3/2 bytes belong to the current frame.
        /// </summary>
        public delegate void OnCallbackRender(byte[] frame_buffer,uint w, uint h, uint r);
        public delegate void OnCallbackPeerConnectionStats(int received_kbps, int sent_kbps, string local_candidate_type);

        #endregion

        #region 回调
        /// <summary>
        /// Raised from native callbacks, so handlers run on whatever thread the native library
        /// calls back on.
        /// </summary>
        public event OnCallbackSdp OnSuccessOffer;
        public event OnCallbackSdp OnSuccessAnswer;
        public event OnCallbackIceCandidate OnIceCandidate;
        public event Action OnError;
        public event Action OnIceConnected;
        public event Action OnIceDisconnected;
        public event Action OnIceFailed;
        public event OnCallbackError OnFailure;
        public event OnCallbackDataMessage OnDataMessage;
        public event OnCallbackDataBinaryMessage OnDataBinaryMessage;
        public event OnCallBackRenderAudio OnRenderAudio;
        public event OnCallbackRender OnRenderLocal;
        public event OnCallbackRender OnRenderRemote;
        public event OnCallbackPeerConnectionStats OnPeerConnectionStats;
     

        #endregion

        #region Private Members

        /// <summary>
        /// Native handle; IntPtr.Zero means not yet created or already released, and the render
        /// callbacks check it before touching native memory.
        /// </summary>
        IntPtr objectModel = IntPtr.Zero;

        /// <summary>
        /// Reusable frame buffers that grow and never shrink, so steady video does not allocate a
        /// new array per frame; the length fields track the current array size.
        /// </summary>
        byte[] mRenderLocal;
        int mRenderLocalLength;
        byte[] mRenderRemote;
        int mRenderRemoteLength;


        /// <summary>
        /// Kept as fields so the delegates stay reachable for the object's lifetime, since the
        /// native side holds only function pointers to them and a collected delegate would leave
        /// those pointers dangling.
        /// </summary>
        _OnRenderCallback onRenderLocal;
        _OnRenderCallback onRenderRemote;
        _OnErrorCallback onError;
        _OnIceConnectedCallback onIceConnected;
        _OnIceDisconnectedCallback onIceDisconnected;
        _OnIceFailedCallback onIceFailed;
        _OnSuccessCallback onSuccess;
        _OnFailureCallback onFailure;
        _OnDataMessageCallback onDataMessage;
        _OnDataBinaryMessageCallback onDataBinaryMessage;
        _OnIceCandidateCallback onIceCandidate;
        _OnPeerConnectionStatsCallback onPeerConnectionStats;
        _OnRenderAudioCallback onRenderAudio;

        /// <summary>
        /// Set at the start of Dispose so callbacks arriving during or after teardown raise no
        /// events.
        /// </summary>
        private bool mIsQuit = false;

        #endregion

        #region 构造 析构
        /// <summary>
        /// Creates the native object and wires its callbacks immediately; subscribing to events
        /// later still works, because each callback reads the event field when it fires.
        /// </summary>
        public WebRTCManaged()
        {
            createRTC();
        }

        /// <summary>
        /// Runs only when Dispose was never called, since Dispose(true) suppresses finalization; it
        /// releases the native handle from the finalizer thread.
        /// </summary>
        ~WebRTCManaged()
        {
            Console.WriteLine("WebRTCManaged：~WebRTCManaged ");
            Dispose(false);
        }
        #endregion

        #region 方法
        private void createRTC()
        {
            objectModel = CreateRTCManaged();
            // Must follow handle creation, because callback registration passes objectModel to the
            // native side.
            initWebRtcCallBack();
        }

        private void DisposeRTCManaged()
        {
            DisposeRTCManaged(objectModel);
        }

        private void initWebRtcCallBack()
        {
            // 1280*720*3/2 = 1,382,400 bytes, a 1280x720 frame at 1.5 bytes per pixel,
            // preallocated so the first frames at or below this size need no allocation.
            int h_BUF_SIZE = 1280 * 720 * 3 / 2;
            if (mRenderLocal == null)
            {
                mRenderLocal = new byte[h_BUF_SIZE];
                mRenderLocalLength = h_BUF_SIZE;
            }

            // The remote buffer is also reallocated when it is smaller than the default, while the
            // local buffer is only allocated when missing.
            if (mRenderRemote == null|| mRenderRemoteLength< h_BUF_SIZE)
            {
                mRenderRemote = new byte[h_BUF_SIZE];
                mRenderRemoteLength = h_BUF_SIZE;
            }

            #region  赋值 回调方法

            onRenderLocal = (framebuffer, w, h, r) =>
            {
               
                // Skipped when nobody listens, when the handle is released or when quitting, so a
                // late native frame after Dispose is never copied.
                if ( OnRenderLocal != null && objectModel!=IntPtr.Zero && framebuffer != IntPtr.Zero && !mIsQuit)
                {
                    // Frame size at 1.5 bytes per pixel with integer division, e.g. 640x480 gives
                    // 460,800 bytes and 3x3 gives 27/2 = 13.
                    int frameSize = w * h * 3 / 2;
                   
                    // Grows the buffer only when a frame is larger; after a 1280x720 frame, a
                    // 640x480 frame reuses the 1,382,400-byte array and fills only its first
                    // 460,800 bytes.
                    if (mRenderLocal == null || mRenderLocalLength < frameSize)
                    {
                        mRenderLocal = new byte[frameSize];
                        mRenderLocalLength = frameSize;
                    }
                    Marshal.Copy(framebuffer, mRenderLocal, 0, frameSize);
                    // Convert.ToUInt32 throws OverflowException for negative values, so a negative
                    // width, height or r would throw inside the native callback.
                    OnRenderLocal(mRenderLocal , Convert.ToUInt32(w), Convert.ToUInt32(h), Convert.ToUInt32(r));
                }
            };

            // Same copy-and-grow logic as the local renderer, using the separate remote buffer so
            // the two streams never overwrite each other's frame.
            onRenderRemote = (framebuffer, w, h, r) =>
            {
                if (OnRenderRemote != null && objectModel != IntPtr.Zero && framebuffer != IntPtr.Zero && !mIsQuit)
                {
                    int frameSize = w * h * 3 / 2;
                    if (mRenderRemote == null||mRenderRemoteLength< frameSize)
                    {
                        mRenderRemote = new byte[frameSize];
                        mRenderRemoteLength = frameSize;
                    }
                    Marshal.Copy(framebuffer, mRenderRemote, 0, frameSize);
                    OnRenderRemote(mRenderRemote, Convert.ToUInt32(w), Convert.ToUInt32(h), Convert.ToUInt32(r));
                }
            };

            // The error, connection-state and failure callbacks carry no data to copy; they only
            // log and raise the matching event when it is subscribed and not quitting.
            onError = () =>
            {
                Console.WriteLine("onError:webrtc--------------------------------------------------------------------------------");
                if (OnError != null && !mIsQuit)
                {
                    OnError();
                }
            };

            onIceConnected = () =>
            {
                Console.WriteLine("onIceConnected:webrtc-------------------------------------------------------------------------------- ");
                if (OnIceConnected != null && !mIsQuit)
                {
                    OnIceConnected();
                }
            };

            onIceDisconnected = () =>
            {
                Console.WriteLine("onIceDisconnected：webrtc --------------------------------------------------------------------------------");
                if (OnIceDisconnected != null && !mIsQuit)
                {
                    OnIceDisconnected();
                }
            };

            onIceFailed = () =>
            {
                Console.WriteLine("onIceFailed ：webrtc--------------------------------------------------------------------------------");
                if (OnIceFailed != null && !mIsQuit)
                {
                    OnIceFailed();
                }
            };
           
            // Routes a completed session description by its type string: "offer" goes to
            // OnSuccessOffer, "answer" goes to OnSuccessAnswer, and any other type raises nothing.
            onSuccess = (type, sdp) =>
            {
                Console.WriteLine("onSuccess：webrtc-------------------------------------------------------------------------------- ");
                if (!mIsQuit)
                {
                    if (type == "offer")
                    {
                        if (OnSuccessOffer != null)
                        {
                            OnSuccessOffer(sdp);
                        }
                    }
                    else if (type == "answer")
                    {
                        OnSuccessAnswer?.Invoke(sdp);
                    }
                }
            };

            onFailure = (eror) =>
            {
                Console.WriteLine("onFailure：webrtc--------------------------------------------------------------------------------");
                if (OnFailure != null && !mIsQuit)
                {
                    OnFailure(eror);
                }
            };

            onDataMessage = (msg) =>
            {
                 Console.WriteLine("onDataMessage：webrtc--------------------------------------------------------------------------------", msg);
                
                if (OnDataMessage != null && !mIsQuit)
                {
                    OnDataMessage(msg);
                }
            };

            // Unlike the render buffers, each binary message gets a fresh array of exactly size
            // bytes, so handlers may keep it; a size of zero yields an empty array.
            onDataBinaryMessage = (msg, size) =>
            {
                Console.WriteLine("onDataBinaryMessage：webrtc--------------------------------------------------------------------------------");
                if (OnDataBinaryMessage != null && !mIsQuit)
                {
                    byte[] data = new byte[size];
                    Marshal.Copy(msg, data, 0, size);
                    OnDataBinaryMessage(data);
                }
            };

            onIceCandidate = (sdp_mid, sdp_mline_index, sdp) =>
            {
                Console.WriteLine("onIceCandidate ：webrtc--------------------------------------------------------------------------------");
                if (OnIceCandidate != null && !mIsQuit)
                {
                    OnIceCandidate(sdp_mid, sdp_mline_index, sdp);
                }
            };

            onPeerConnectionStats = (received_kbps, sent_kbps, local_candidate_type) =>
            {
                if (OnPeerConnectionStats != null && !mIsQuit)
                {
                    OnPeerConnectionStats(received_kbps, sent_kbps, local_candidate_type);
                }
            };

            onRenderAudio = (data, bits_per_sample, sample_rate, number_of_channels, number_of_frames) =>
            {
                if (OnRenderAudio != null && !mIsQuit)
                {
                    byte[] audioData = new byte[bits_per_sample / 8 * number_of_channels * number_of_frames];
                    Marshal.Copy(data, audioData, 0, audioData.Length);
                    OnRenderAudio(audioData, bits_per_sample, sample_rate, number_of_channels, number_of_frames);
                }
            };

            #endregion

            // The thirteen delegate fields are passed here rather than the lambdas directly, so the
            // same delegate instances that the fields keep alive are the ones the native side
            // calls.
            setWebRtcCallBack(objectModel, onRenderLocal, onRenderRemote, onError, onIceConnected,
                              onIceDisconnected, onIceFailed, onSuccess, onFailure, onDataMessage,
                              onDataBinaryMessage, onIceCandidate,  onPeerConnectionStats, onRenderAudio);
        }

        // 静态方法  
        public static void InitializeSSL()
        {
            WebRTCInitializeSSL();
        }

        public static void CleanupSSL()
        {
            WebRTCCleanupSSL();
        }

        public static void Initialize()
        {
            WebRTCInitialize();
        }

        public static void Uninitialize()
        {
            Console.WriteLine("WebRTCManaged：Uninitialize ");
            WebRTCUninitialize();
        }

        /// <summary>
        /// Returns null when the native call yields no pointer; otherwise returns a list, possibly
        /// empty, of non-empty device names.
        /// </summary>
        public static List<string> GetVideoDevices()
        {
            List<string> arrayDevices = null;
            IntPtr data = WebRTCGetVideoDevices();
            if (data!=IntPtr.Zero)
            {
                // Reads an ANSI string up to its terminating zero byte from native memory.
                string _data = Marshal.PtrToStringAnsi(data);
                // Splits on the literal separator "#,*#,"; e.g. "CamA#,*#,CamB#,*#," gives "CamA",
                // "CamB" and a trailing "", and the empty entry is dropped below.
                string[] _arrayDevices = Regex.Split(_data, "\\#\\,\\*\\#\\,", RegexOptions.IgnoreCase);

                // Regex.Split always returns an array of at least one element, so this branch is
                // taken whenever a string was read.
                if (_arrayDevices!=null && _arrayDevices.Length>0)
                {
                    arrayDevices = new List<string>();
                    foreach(string str in _arrayDevices)
                    {
                        if (!string.IsNullOrEmpty(str))
                        {
                            arrayDevices.Add(str);
                        }
                    }
                }

            }
            return arrayDevices;
        }

        /// <summary>
        /// Every instance method below forwards objectModel unchanged; after Dispose that value is
        /// IntPtr.Zero, and the native call receives it as is.
        /// </summary>
        public bool CreatePeerConnection()
        {
           return CreatePeerConnection(objectModel);
        }

        public bool InitializePeerConnection()
        {
           return InitializePeerConnection(objectModel);
        }

        /// <summary>
        /// The two flags tell the native side whether the offer should ask to receive video and
        /// audio; the resulting offer arrives later through onSuccess.
        /// </summary>
        public void CreateOffer(bool receivevideo, bool receiveaudio)
        {
             CreateOffer(objectModel,receivevideo,receiveaudio);
        }

        public void enableLocalVideo()
        {
             enableLocalVideo(objectModel);
        }

        public void disableLocalVideo()
        {
            disableLocalVideo(objectModel);
        }

        public bool OpenVideoCaptureDevice(string name)
        {
           return OpenVideoCaptureDevice(objectModel, name);
        }

        /// <summary>
        /// Passes a remote description together with its type string to the native object;
        /// OnOfferRequest passes only the description.
        /// </summary>
        public void OnOfferReply(string type,  string sdp)
        {
            OnOfferReply(objectModel, type,  sdp);
        }

        public void OnOfferRequest(string sdp)
        {
            OnOfferRequest(objectModel,  sdp);
        }

        /// <summary>
        /// Returns the native result for a single remote candidate, whose three values match the
        /// ones OnIceCandidate reports locally.
        /// </summary>
        public bool AddIceCandidate(string sdp_mid,  int sdp_mlineindex, string sdp)
        {
            return AddIceCandidate(objectModel, sdp_mid,  sdp_mlineindex, sdp);
        }

        public void AddServerConfig(string uri, string username, string password)
        {
            AddServerConfig(objectModel,  uri,  username,  password);
        }

        public void CreateDataChannel(string label)
        {
            CreateDataChannel(objectModel, label);
        }

        public void DataChannelSendText(string text)
        {
            DataChannelSendText(objectModel, text);
        }

        /// <summary>
        /// size is passed separately from the array, so it must not exceed pBuf.Length.
        /// </summary>
        public void DataChannelSendData(byte[] pBuf, int size)
        {
            DataChannelSendData(objectModel, pBuf, size);
        }

        public void SetAudio(bool enable)
        {
            SetAudio(objectModel, enable);
        }

        public void SetVideo(bool enable)
        {
            SetVideo(objectModel, enable);
        }

        /// <summary>
        /// Forwards the capture width, height, frame rate and flag as given; nothing here checks
        /// their ranges.
        /// </summary>
        public void SetVideoCapturer(int width, int height,int caputureFps, bool barcodeEnabled)
        {
            SetVideoCapturer(objectModel, width, height, caputureFps, barcodeEnabled);
        }

        /// <summary>
        /// Returns true only when the native call returns 0, whichever status was requested, so the
        /// result reports the native return code rather than the resulting mute state.
        /// </summary>
        public static bool SetMicMute(bool status)
        {
            bool bMute = false;
            int ret = SetMute(status);
            if (ret == 0)
            {
                bMute = true;
            }
            return bMute;
        }

        /// <summary>
        /// As with DataChannelSendData, size tells the native side how many bytes of pBuf to read.
        /// </summary>
        public void PushFrame(byte[] pBuf, int size)
        {
            PushFrame(objectModel, pBuf, size);
        }

        public bool RunStunServer(string bindIp)
        {
            return RunStunServer(objectModel, bindIp);
        }

        public bool RunTurnServer(string bindIp, string ip, string realm, string authFile)
        {
            return RunTurnServer(objectModel, bindIp, ip, realm, authFile);
        }

        /// <summary>
        /// Explicit release path; it also suppresses the finalizer through Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Console.WriteLine("Dispose");
            Dispose(true);
        }

        /// <summary>
        /// Safe to call more than once, because the handle is released only while non-zero and is
        /// zeroed right after.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            Console.WriteLine("Dispose：" + bDisposing.ToString());
            // Set before the handle is released so any callback racing with teardown sees the quit
            // flag and returns without raising events.
            mIsQuit = true;
            if (objectModel != IntPtr.Zero)
            {
                this.DisposeRTCManaged();
                objectModel = IntPtr.Zero;
            }

            // Only the explicit Dispose path suppresses finalization; the finalizer path passes
            // false and skips this.
            if (bDisposing)//GC进行回收。
            {
                //此函数的作用是告诉GC不要调用批定对象的析构函数。
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Asks the native object for statistics; the values arrive later through
        /// onPeerConnectionStats rather than as a return value.
        /// </summary>
        public void GetStats()
        {
            GetStats(objectModel);
        }

        #endregion
    }
}
