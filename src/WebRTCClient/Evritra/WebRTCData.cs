/*
 * Enumerations for the WebRTC client's call roles, signaling messages, call, invite and group
 * progress, recording and media direction; no member has an explicit value, so each one's number
 * is its zero-based position.
 */
namespace WebRTCClient.Evritra
{
    #region enum

    public enum ClientRole { CALLER, CALLEE, INVITER, NOTHING, INTERLOCUTOR }
    //P2P：点对点，N2N：群组，OTHER：其它
    public enum RTCCallType { P2P, N2N, OTHER }

    public enum RecordStatus { START, STOP }

    public enum CLOSECALLACTION { cancel, reject, hangup, timeout, offline }

    /// <summary>
    /// heartBeat is the thirteenth entry, so its value is 12; inserting a member earlier shifts it
    /// and every later value.
    /// </summary>
    public enum SIGNALINGTYPE { offer, answer, cancel, disconnect, reject, calling, offline, online, icecandidate, error, remotedraw,ok,heartBeat,timeout ,icedisconnected,sharefile }

    public enum CallResponse { ACCEPTED, REJECTED, TIMEOUT }

    public enum CONNECTSTATUS { connect, disconnect, failure }



    public enum CALLSTATUS { success, busy, failure,offline }

    public enum MediaContentDirection { MODE_INACTIVE, MODE_SENDONLY, MODE_RECVONLY, MODE_SENDRECV, MODE_RECVONLY_AUDIO, MODE_RECVONLY_VIDEO }

    public enum UserRole { OWNER , PARTICIPANT, OTHER}

    /// <summary>
    /// 用于一对一通话状态进度
    /// </summary>
    public enum CallProgressStatus { IDLE, CALLING, CALLED, ANSERED, CONNECTED, CLOSED, ANSWERING, REJECTING, CANCELING, HANGUPING }

    /// <summary>
    /// 用于多方通话中邀请他人状态进度
    /// </summary>
    public enum InviteProgressStatus { IDLE, INVITING, REPLYED, INVITED, REPLYING, CANCELING, CANCELED }

    /// <summary>
    /// IDLE comes last here, so default(GroupCallStatus) is JOINING, not IDLE.
    /// </summary>
    public enum GroupCallStatus { JOINING, JOINED, LEAVING, LEFT, IDLE }

    #endregion enum


}
