/*
 * Holds one client's call state (call type, role, call, invite and group-call progress, and room
 * ownership), starting from idle defaults.
 */
namespace WebRTCClient.Evritra
{
    public class ClientStatus
    {
        public RTCCallType rtcType;
        public ClientRole clientRole;
        public CallProgressStatus callProgressStatus;
        public InviteProgressStatus inviteProgressStatus;
        public GroupCallStatus groupCallStatus;
        public bool roomOwner;

        public ClientStatus()
        {
            clientRole = ClientRole.NOTHING;
            callProgressStatus = CallProgressStatus.IDLE;
            groupCallStatus = GroupCallStatus.IDLE;
            rtcType = RTCCallType.OTHER;
            inviteProgressStatus = InviteProgressStatus.IDLE;
            roomOwner = false;
        }
        
        /// <summary>
        /// Restores exactly the values the constructor sets, so a reused instance matches a new
        /// one; a field added to one of these two blocks must be added to the other.
        /// </summary>
        public void reset()
        {
            clientRole = ClientRole.NOTHING;
            callProgressStatus = CallProgressStatus.IDLE;
            groupCallStatus = GroupCallStatus.IDLE;
            rtcType = RTCCallType.OTHER;
            inviteProgressStatus = InviteProgressStatus.IDLE;
            roomOwner = false;
        }
    }
}
