namespace DRAROLIO.Communication.Contracts.Pipeline
{
    /// <summary>
    /// Why a client's link to the host ended: the WebSocket close status and its description, or the exception.
    /// </summary>
    public class DisconnectEventInfo
    {
        public DisconnectEventInfo()
        {
        }

        public DisconnectEventInfo(ushort closeStatus, string reason)
        {
            CloseStatus = closeStatus;
            Reason = reason;
        }

        public ushort? CloseStatus { get; set; }
        public string Reason { get; set; }
    }
}
