/*
 * Bridges a host that writes string properties to a TCP alarm provider. Setting CitectStatus to
 * "RUN" creates a TcpSocketClient from the configured address, intervals and source name the first
 * time, then starts it. "STOP" shuts the client down but keeps the object for the next RUN. Alarm
 * data arrives one field per write to SendAlarm: each field is appended as NUL-terminated text to
 * a shared buffer, and a "\n" write sends the buffered packet and resets the field counter. Writes
 * of "<begin>" and "<end>" frame a full resend of alarm objects, and Message drains text queued by
 * the client.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace nsLormerelNET
{
	/// <summary>
	/// Summary description for Lormerel.
	/// </summary>
	public class Lormerel
	{
		#region member variables
        // configurable objects
        private int iConnectInterval = 5000; 
        /// <summary>
        /// Passed as the client's keep-alive interval in ms; the client counts it in 100 ms ticks,
        /// and a value of 0 turns keep-alives off.
        /// </summary>
        private int iKeepAliveInterval = 10000; 
        /// <summary>
        /// Chooses the date order for time fields: 1 is day-first, 2 is month-first and any other
        /// value is year-first (see TCPHelper.CitectTime2TimeT).
        /// </summary>
        private int iDateTimeFormat = 0;
        private string sAlarmSourceName = "Citect";
        /// <summary>
        /// Comma-separated list of "host:port" entries; the first is the primary server and the
        /// second the secondary.
        /// </summary>
        private string sServerAddress = "127.0.0.1:45002";

        /// <summary>
        /// Both flags are sent as the two fields of the ALARMOBJECTS_BEGIN packet, as 1 for true
        /// and 0 for false.
        /// </summary>
        private bool bAllObjectsAlsoNormalWillBeSent = true; 
        private bool bDeleteAllHistoryForMissingObjects = false; 
        private bool bCitectIsRunning = false;

        // variables to keep track of the alarm queue
        private byte[] bAlarmQueueSendBuffer = new byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
        /// <summary>
        /// Number of bytes of the current packet written so far into bAlarmQueueSendBuffer; it is
        /// reset to 0 after each send.
        /// </summary>
        private int iAlarmQueueSendBufferLength = 0;
        /// <summary>
        /// Event type parsed from the first field of the current entry. A value of -1 while
        /// bIsSendingAllAlarms is set marks the entry as an alarm object rather than an event. It
        /// is not reset between entries.
        /// </summary>
        private int iAlarmQueueEventType = -1;
        /// <summary>
        /// Position of the next field within the current entry; 0 means the next write is an event
        /// type or a "&lt;begin&gt;"/"&lt;end&gt;" marker.
        /// </summary>
        private int iAlarmQueueIndex = 0;
        /// <summary>
        /// True between a "&lt;begin&gt;" write and an "&lt;end&gt;" write.
        /// </summary>
        private bool bIsSendingAllAlarms = false;

        /// <summary>
        /// Created by the first "RUN" and never cleared, so later changes to the address, intervals
        /// or source name do not reach an existing client.
        /// </summary>
        private TcpSocketClient tcpSocketClient = null;    



        /// <summary>
        /// properties
        /// </summary>
        public int ConnectInterval
        {
            get
            {
                return iConnectInterval;
            }
            set
            {
                iConnectInterval = value;
            }
        }

        public int KeepAliveInterval
        {
            get
            {
                return iKeepAliveInterval;
            }
            set
            {
                iKeepAliveInterval = value;
            }
        }


        public int DateTimeFormat
        {
            get
            {
                return iDateTimeFormat;
            }
            set
            {
                iDateTimeFormat = value;
            }
        }

        public string AlarmSourceName
        {

            get
            {
                return sAlarmSourceName;
            }
            set
            {
                sAlarmSourceName = value;
            }
        }

        public string ServerAddress
        {

            get
            {
                return sServerAddress;
            }
            set
            {
                sServerAddress = value;
            }
        }

        /// <summary>
        /// Exposed as an int for the host: reads return 1 or 0, and any nonzero write means true.
        /// </summary>
        public int AllObjectsAlsoNormalWillBeSent
        {
            get
            {
                if (bAllObjectsAlsoNormalWillBeSent)
                    return 1;
                else
                    return 0;
            }
            set
            {
                bAllObjectsAlsoNormalWillBeSent = (value != 0);
            }
        }


        public int DeleteAllHistoryForMissingObjects
        {
            get
            {
                if (bDeleteAllHistoryForMissingObjects)
                    return 1;
                else
                    return 0;
            }
            set
            {
                bDeleteAllHistoryForMissingObjects = (value != 0);
            }
        }

        /// <summary>
        /// Values are matched case-insensitively; anything other than "STOP" or "RUN" is ignored
        /// and leaves the state unchanged.
        /// </summary>
        public string CitectStatus
        {
            set
            {
                switch (value.ToUpper())
                {
                    case "STOP":
                        bCitectIsRunning = false;
                        // Shutdown blocks until the client's receive and keep-alive threads have
                        // stopped.
                        if(tcpSocketClient != null)
                            tcpSocketClient.Shutdown();
                        break;
                    case "RUN":
                        bCitectIsRunning = true;
                        if (tcpSocketClient == null)
                            tcpSocketClient = new TcpSocketClient(sServerAddress, iKeepAliveInterval, iConnectInterval, sAlarmSourceName);
                        
                        // Startup starts threads only if they are not already running, so repeated
                        // "RUN" writes start no duplicates; it starts nothing if the primary
                        // address did not resolve.
                        tcpSocketClient.Startup();
                        break;
                }
            }
            get
            {
                if (bCitectIsRunning == false)
                {
                    return "STOP";
                }
                else
                {
                    return "RUN";
                }
            }
        }

        /// <summary>
        /// Returns the oldest queued client message, or "" when the queue is empty or no client
        /// exists yet.
        /// </summary>
        public string Message 
        {
           get 
            {
               if (tcpSocketClient == null)
               {
                   return "";
               }
              
               return tcpSocketClient.PopMessage();

           }
        }



        /// <summary>
        /// Send an alarm event 
        /// </summary>
        public string SendAlarm
        {
            // Each write is one step of an entry: a framing marker or event type first, then
            // fields in a fixed order, then "\n" to send. Writes are silently dropped until the
            // first "RUN" has created the client.
            set
            {
                if (tcpSocketClient != null)
                {
                    // Locks the same object that TcpSocketClient locks internally, so building and
                    // sending an entry does not interleave with the client's own sends,
                    // keep-alives or message queue.
                    lock (tcpSocketClient)
                    {
                        if (value == "\n")
                        {
                            // An entry whose first field was "-1" during a "<begin>"…"<end>" run
                            // goes out as an alarm object; every other entry goes out as a new
                            // event.
                            if ((iAlarmQueueEventType == -1) && (bIsSendingAllAlarms == true))
                            {
                                SendPacketToAlarmProvider(
                                    TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECT,
                                    bAlarmQueueSendBuffer,
                                    iAlarmQueueSendBufferLength,
                                    false);
                            }
                            else
                            {
                                SendPacketToAlarmProvider(
                                    TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT,
                                    bAlarmQueueSendBuffer,
                                    iAlarmQueueSendBufferLength,
                                    false);
                            }

                            // We are done with this entry, restart
                            iAlarmQueueIndex = 0;
                            iAlarmQueueSendBufferLength = 0;

                        }
                        else
                        {
                            // At index 0 the value is either a framing marker or the event type
                            // that opens a new entry.
                            if (iAlarmQueueIndex == 0)
                            {
                                if (String.Compare(value, "<begin>", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // With the default settings, the BEGIN packet carries "1\0"
                                    // then "0\0", which gives a 4-byte payload.
                                    TCPHelper.Int32toStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength,
                                        (bAllObjectsAlsoNormalWillBeSent == true) ? 1 : 0);
                                    TCPHelper.Int32toStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength,
                                        (bDeleteAllHistoryForMissingObjects == true) ? 1 : 0);
                                        
                                    SendPacketToAlarmProvider(
                                        TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_BEGIN,
                                        bAlarmQueueSendBuffer,
                                        iAlarmQueueSendBufferLength,
                                        false);

                                    // We are done with this entry, restart
                                    iAlarmQueueIndex = 0;
                                    iAlarmQueueSendBufferLength = 0;

                                    bIsSendingAllAlarms = true;
                                }
                                else if (String.Compare(value, "<end>", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // END carries no payload and is followed by a STATUS packet
                                    // whose single field is "1".
                                    SendPacketToAlarmProvider(
                                           TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_END,
                                           null,
                                           0,
                                           false);

                                    // Clears the buffer length so the STATUS payload starts at
                                    // offset 0.
                                    iAlarmQueueSendBufferLength = 0;
                                    TCPHelper.Int32toStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength, 1);
                                    SendPacketToAlarmProvider(
                                        TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS,
                                        bAlarmQueueSendBuffer,
                                        iAlarmQueueSendBufferLength,
                                        false);

                                    // We are done with this entry, restart
                                    iAlarmQueueIndex = 0;
                                    iAlarmQueueSendBufferLength = 0;

                                    bIsSendingAllAlarms = false;
                                }
                                else
                                {
                                    // A value that is not a number leaves the event type at 0. For
                                    // example, "3" is written as "3\0", the length grows by 2 and
                                    // the index becomes 1.
                                    Int32.TryParse(value, out iAlarmQueueEventType);
                                    TCPHelper.Int32toStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength, iAlarmQueueEventType);
                                    iAlarmQueueIndex++;
                                }
                            }
                            else
                            {
                                // Fields after the event type are counted from 1, and positions
                                // 12, 14 and 16 hold time stamps.
                                switch (iAlarmQueueIndex)
                                {
                                    case 12: // ulActiveTime
                                    case 14: // ulUnackTime
                                    case 16: // ulInactiveTime
                                        int undefinedNumber;
                                        // A time field that parses as a whole number, such as "0",
                                        // is sent as an empty field. Any other text is converted
                                        // to seconds since the 1970 epoch and sent as its decimal
                                        // digits.
                                        if (Int32.TryParse(value, out undefinedNumber))
                                            TCPHelper.StringtoStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength, "");
                                        else
                                            TCPHelper.UInt32toStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength,
                                                TCPHelper.CitectTime2TimeT(value, iDateTimeFormat));
                                        break;

                                    default:
                                        // Every other field is copied as text; a null value writes
                                        // only the terminating NUL.
                                        TCPHelper.StringtoStringPacket(ref bAlarmQueueSendBuffer, ref iAlarmQueueSendBufferLength, value);
                                        break;
                                }
                                iAlarmQueueIndex++;
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region  interface to the alarm source socket client 

        /// <summary>
        /// SendPacketToAlarmProvider()
        /// </summary>
        bool SendPacketToAlarmProvider(int iPacketType, Byte[] pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection)
        {
            // Returns false when no client exists, and otherwise the client's result. Every call
            // in this class passes false as the last argument.
            bool bSuccessfullySent = false;
            if (tcpSocketClient != null)
            {
                bSuccessfullySent = tcpSocketClient.SendPacketToAlarmProvider(
                    iPacketType,
                    pPacket, 
                    iPacketLength,
                    bSendEvenIfWehaveNotNegotiatedConnection);
            }
            return bSuccessfullySent;
            
        }

        #endregion

	}
}
