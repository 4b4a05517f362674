/*
 * Owns the connection to the alarm provider. The constructor resolves a comma-separated primary
 * and secondary server. Startup launches a thread running a TcpSocketClientThread, which holds the
 * socket, stream, keep-alive timer and negotiation flag, plus a separate keep-alive thread;
 * Shutdown signals both threads, closes the socket and waits for them to finish. Sends, messages
 * and thread flags are guarded by lock(this), the same monitor Lormerel holds while building alarm
 * packets, and sends return false before Startup and after Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace nsLormerelNET
{
    /// <summary>
    /// Client connection to the alarm provider
    /// </summary>
    public class TcpSocketClient
    {

        /// <summary>
        /// // alarm source packets
        /// </summary>
        public const int MAX_ALARMSOURCE_PACKET_LENGTH = 20480;
        /// <summary>
        /// Packet types pack four nibbles: bits 12–15 hold the group, bits 8–11 the subgroup, then
        /// two lower nibbles. For example, ALARMOBJECT is 7&lt;&lt;12 + 2&lt;&lt;8 + 1&lt;&lt;4 =
        /// 29200 (0x7210).
        /// </summary>
        public const int ALARMSOURCE_PACKET_TYPE_KEEPALIVE = (6 << 12) + (0 << 8);
        public const int ALARMSOURCE_PACKET_TYPE_WELCOME = (6 << 12) + (1 << 8) + 0;
        public const int ALARMSOURCE_PACKET_TYPE_ALARMSOURCESTATUS = (6 << 12) + (1 << 8) + 1;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ENABLE = (6 << 12) + (1 << 8) + (1 << 4) + 0;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DISABLE = (6 << 12) + (1 << 8) + (1 << 4) + 1;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACK = (6 << 12) + (1 << 8) + (1 << 4) + 2;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_ACTIVATE = (6 << 12) + (1 << 8) + (1 << 4) + 3;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_INACTIVATE = (6 << 12) + (1 << 8) + (1 << 4) + 4;
        public const int ALARMSOURCE_PACKET_TYPE_ALARM_DELETE = (6 << 12) + (1 << 8) + (1 << 4) + 5;
        public const int ALARMSOURCE_PACKET_TYPE_RELOADALLOBJECTS = (6 << 12) + (1 << 8) + (2 << 4) + 0;
        public const int ALARMSOURCE_PACKET_TYPE_IDENTIFY = (7 << 12) + (1 << 8);
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_BEGIN = (7 << 12) + (2 << 8) + (0 << 4);
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT = (7 << 12) + (2 << 8) + (1 << 4);
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_END = (7 << 12) + (2 << 8) + (2 << 4);
        public const int ALARMSOURCE_PACKET_TYPE_ALARMOBJECT_REMOVE = (7 << 12) + (2 << 8) + (3 << 4);
        public const int ALARMSOURCE_PACKET_TYPE_NEW_EVENT = (7 << 12) + (2 << 8) + (8 << 4) + 0;
        public const int ALARMSOURCE_PACKET_TYPE_STATUS = (7 << 12) + (3 << 8) + (0 << 4) + 0;
        /// <summary>
        /// The minimum and maximum are the same value, 3&lt;&lt;12 + 2 = 12290 (0x3002).
        /// </summary>
        public const int ALARM_SOURCE_PROTOCOL_MIN_VERSION = (3 << 12) + 2;
        public const int ALARM_SOURCE_PROTOCOL_MAX_VERSION = (3 << 12) + 2;

        /// <summary>
        // Event types for new event packets
        /// </summary>
        public const int EVENTTYPE_UNKNOWN = -1;
        public const int EVENTTYPE_INACTIVE = 0;
        public const int EVENTTYPE_ACTIVE = 1;
        public const int EVENTTYPE_ACKED = 2;
        public const int EVENTTYPE_DISABLE = 3;
        public const int EVENTTYPE_ENABLE = 4;

        /// <summary>
        // Statuses for alarm objects in status packets
        /// </summary>
        public const int ALARM_STATUS_UNKNOWN = -1;
        public const int ALARM_STATUS_NORMAL = 0;
        public const int ALARM_STATUS_ACTIVE_UNACKED = 1;
        public const int ALARM_STATUS_ACTIVE_ACKED = 2;
        public const int ALARM_STATUS_INACTIVE_UNACKED = 3;
        public const int ALARM_STATUS_DISABLED = 4;
				
        #region member variables
        /// <summary>
        /// member variables
        /// </summary>
        public int KeepAliveInterval = 0; // in ms
        public int ReconnectInterval = 0; // in ms
        public string Description = null;
        /// <summary>
        /// The should-run flags ask a thread to stop. Startup sets the is-running flags before each
        /// thread starts, they are cleared when the thread ends, and Shutdown waits on them.
        /// </summary>
        public bool bReceiveThreadShouldRun = false;
        public bool bReceiveThreadIsRunning = false;
        private bool bKeepAliveThreadShouldRun = false;
        private bool bKeepAliveThreadIsRunning = false;
        public TcpClient tcpClient = null;
        private TcpSocketClientThread ClientThread = null;
        public string AlarmSourceName = null;
        public IPAddress PrimaryServerAddress = null;
        public int PrimaryServerPort = 0;
        public IPAddress SecondaryServerAddress = null;
        public int SecondaryServerPort = 0;
        /// <summary>
        /// Queue of text messages for the host, filled by PushMessage and emptied oldest-first by
        /// PopMessage, both under lock(this).
        /// </summary>
        private List<string> Messages = new List<string>();

        #endregion

        #region constructor ~destructor 
        /// <summary>
        /// constructor 
        /// </summary>
        public TcpSocketClient(string sServerAddress, int iKeepAliveInterval, int iReconnectInterval, string sAlarmSourceName)
        {
            // store parameters
            KeepAliveInterval = iKeepAliveInterval;
            ReconnectInterval = iReconnectInterval;
            AlarmSourceName = sAlarmSourceName;

            // resolve server address
            string[] sStringArray = sServerAddress.Split(',');
            if (sStringArray.GetLength(0) > 0)
            {
                if (!TCPHelper.ResolveAddress(sStringArray[0], out PrimaryServerAddress, out PrimaryServerPort))
                {
                    // Resolution failures are reported through the message queue instead of being
                    // thrown, and Startup later refuses to start without a valid primary.
                    PushMessage("ERRLOG\tACASDLL Lormerel primary server address is invalid or could not be resolved");
                }
                if(sStringArray.GetLength(0) > 1)
                if (!TCPHelper.ResolveAddress(sStringArray[1], out SecondaryServerAddress, out SecondaryServerPort))
                {
                    PushMessage("ERRLOG\tACASDLL Lormerel secondary server address is invalid or could not be resolved");
                }
            }

            // done
            return;
        }

        /// <summary>
        /// Destructor 
        /// </summary>
        ~TcpSocketClient()
        {
            // Stops the threads and closes the socket if the object is finalized while still
            // running.
            Shutdown();
            return;
        }

               #endregion

        #region interface to ccEvents
        /// <summary>
        /// SendPacketToAlarmProvider()
        /// </summary>
        public bool SendPacketToAlarmProvider(int iPacketType, Byte[] pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection)
        {
            bool bSuccessfullySent = false;
            // The lock is held across the send so that the keep-alive thread and Shutdown cannot
            // swap or close the connection in the middle of a packet.
            lock (this)
            {
                if (ClientThread != null)
                {
                    bSuccessfullySent = ClientThread.SendPacketToAlarmProvider(
                        iPacketType,
                        pPacket,
                        iPacketLength,
                        bSendEvenIfWehaveNotNegotiatedConnection);
                }
            }
            return bSuccessfullySent;
        }


        /// <summary>
        /// PushMessage()
        /// </summary>
        public void PushMessage(string sMessage)
        {
            lock (this)
            {
                Messages.Add(sMessage);
            }
        }

        /// <summary>
        /// PopMessage()
        /// </summary>
        public string PopMessage()
        {
            lock (this)
            {
                // Returns the oldest message first, or "" when the queue is empty.
                if (Messages.Count > 0)
                {
                    string sMessage = Messages[0];
                    Messages.RemoveAt(0);
                    return sMessage;
                }
                else
                {
                    return "";
                }
            }
        }

        #endregion


        /// <summary>
        /// Startup 
        ///
        ///  Start the client connection thread
        /// </summary>
        public bool Startup()
        {
            // Only the primary server is checked; without a valid primary nothing starts and the
            // method returns false.
            if ((PrimaryServerPort > 0) &&
                (PrimaryServerPort < 65536) &&
                (PrimaryServerAddress != null))
            {
                lock (this)
                {
                    if (!bReceiveThreadIsRunning)
                    {
                        // The flags are set under the lock before the threads start, so a second
                        // Startup while they run starts no duplicates.
                        bReceiveThreadIsRunning = true;
                        bReceiveThreadShouldRun = true;

                        // A new TcpSocketClientThread is created on each start, so connection
                        // state from an earlier run is not reused.
                        ClientThread = new TcpSocketClientThread(this);
                        new Thread(ClientThread.RunThread).Start();
                    }

                    if (!bKeepAliveThreadIsRunning)
                    {
                        bKeepAliveThreadShouldRun = true;
                        bKeepAliveThreadIsRunning = true;

                        new Thread(KeepAliveThread).Start();
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shutdown 
        ///
        ///  breaks connection and kills the receive thread 
        /// </summary>
        public void Shutdown()
        {
            // Close socket in order to abort TcpClient's Receive
            bReceiveThreadShouldRun = false;
            // Both flags are cleared before taking the lock, so the loops see the stop request
            // even while Shutdown waits for the lock.
            bKeepAliveThreadShouldRun = false;

            lock (this) // needed to keep tcpClient from being deleted while KeepAliveThread is using it
            {
                if(ClientThread != null)
                    CloseAndDeleteStreamAndSocket(ref ClientThread.networkStream, ref ClientThread.tcpClient);
            }

            // Waits in 10 ms steps until both running flags are false. KeepAliveThread needs
            // lock(this) to clear its flag, so calling Shutdown while another thread holds this
            // lock never returns.
            while (bReceiveThreadIsRunning || bKeepAliveThreadIsRunning)
            {
                System.Threading.Thread.Sleep(10);
            }

            lock (this)
            {
                // ClientThread is cleared only after both threads have stopped, so later sends and
                // IsConnectedAndFine find no client thread.
                ClientThread = null;
            }

        }

        /// <summary>
        /// True only when a socket and stream exist and the connection is negotiated.
        /// </summary>
        public bool IsConnectedAndFine()
        {
            bool b = false;
            lock (this)
            {
                if ((ClientThread != null) && (ClientThread.tcpClient != null) && (ClientThread.networkStream != null))
                {
                    b = ClientThread.ConnectionIsNegotiated;
                }
            }
            return b;
        }


        /// <summary>
        /// Thread 2 : KeepAliveThread
        /// 
        /// This thread is used to send keep alive packets to the alarm source. 
        /// </summary>
        private void KeepAliveThread()
        {
            while (bKeepAliveThreadShouldRun)
            {
                // Sleeps outside the lock so that senders are blocked only briefly on each tick.
                Thread.Sleep(100);
                lock (this)
                {
                    if ((ClientThread != null) && (ClientThread.tcpClient != null) &&
                        (ClientThread.networkStream != null) && (KeepAliveInterval > 0))
                    {
                        // The timer counts in 100 ms steps and only while connected, so an
                        // interval of 250 is reached on the third tick, at 300.
                        ClientThread.KeepAliveTimer += 100;
                        if (ClientThread.KeepAliveTimer >= KeepAliveInterval)
                        {
                            // Keep-alive packets carry no payload, and the timer restarts after
                            // each one.
                            ClientThread.SendPacketToAlarmProvider(
                                TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE, null, 0, false);
                            ClientThread.KeepAliveTimer = 0;
                        }
                    }
                }
            }

            lock (this)
            {
                // The flag is cleared under the lock after the loop ends, and this is the change
                // Shutdown's wait observes.
                bKeepAliveThreadIsRunning = false;
            }
        }

        #region general helper functions

        /// <summary>
        /// CloseAndDeleteStreamAndSocket 
        /// </summary>
        public void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
            // Performs the same steps as TCPHelper.CloseAndDeleteStreamAndSocket. Shutdown passes
            // ClientThread's own fields by ref, so those fields become null when each Close
            // returns normally.
            if (networkStream != null)
            {
                try
                {
                    networkStream.Close();
                    networkStream = null;
                }
                catch
                {
                }
            }

            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                catch
                {
                }
            }
        }
        #endregion

    }
}
