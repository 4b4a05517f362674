namespace nsLormerelNET
{
    /// <summary>
    /// Protocol versions and packet types used by TcpSocketClientThread; where TcpSocketClient
    /// already names the same value, the constant is defined as that one.
    /// </summary>
    public class TCPConstants
    {
        public const int LORMEREL_PROTOCOL_REQUESTED_VERSION = TcpSocketClient.ALARM_SOURCE_PROTOCOL_MAX_VERSION;
        public const int LORMEREL_PROTOCOL_AGREED_VERSION = TcpSocketClient.ALARM_SOURCE_PROTOCOL_MIN_VERSION;

        // handshake
        public const int LORMEREL_PACKET_NEW_CLIENT = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_IDENTIFY;
        public const int WELCOME_PACKET_RESP_ACCEPTED = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_WELCOME;
        public const int LORMEREL_PACKET_SERVER_WELCOME_RESP = (7 << 12) + (1 << 8) + 1;
        public const int SERVER_WELCOME_PACKET_RESP_VERSION = 1;

        // packets from the server
        public const int PACKET_ALARMSOURCE_STATUS_CHANGED = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMSOURCESTATUS;
        public const int PACKET_ALARM_ENABLE_ALARM = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE;
        public const int PACKET_ALARM_DISABLE_ALARM = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE;
        public const int PACKET_ALARM_ACK_ALARM = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARM_ACK;
        public const int PACKET_ALARM_READ_ALL = TcpSocketClient.ALARMSOURCE_PACKET_TYPE_RELOADALLOBJECTS;
        public const int PACKET_ALARM_SEND_ACK_ALARM = (6 << 12) + (1 << 8) + (3 << 4) + 0;
        public const int PACKET_ALARM_SEND_UNACK_ALARM = (6 << 12) + (1 << 8) + (3 << 4) + 1;
        public const int PACKET_ALARM_SEND_ACK_OR_UNACK_ALARM = (6 << 12) + (1 << 8) + (3 << 4) + 2;

        // our answer to PACKET_ALARM_SEND_ACK_ALARM and PACKET_ALARM_SEND_UNACK_ALARM
        public const int PACKET_SEARCH_ALARM_ACK_UNACK = (7 << 12) + (2 << 8) + (4 << 4);
    }
}
