/*
 * Runs a Lormerel against a loopback Peer, driving it only through its public properties and, for
 * the connection state, its private tcpSocketClient field. xUnit builds a fresh instance for each
 * test, so every test gets its own Peer and Lormerel. Run or Negotiate starts the client, and the
 * helpers then play the server's half of the handshake. AssertFrame reads the frames the client
 * sends, in the order they arrive. WaitMessage pops the Message queue until the wanted text
 * appears, so any messages before it are discarded. Dispose sends STOP before it closes the peer.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace nsLormerelNET.Tests
{
    /// <summary>
    /// Drives Lormerel through its properties, as the SCADA host does, against a Peer.
    /// </summary>
    public class LormerelTests : IDisposable
    {
        readonly Peer peer = new Peer();
        /// <summary>
        /// ConnectInterval is kept short so that reconnects happen well within the 5-second waits.
        /// KeepAliveInterval is kept long so that no keep-alive frame turns up among the frames
        /// AssertFrame reads, except in KeepAliveIsSentAfterInterval, which lowers it.
        /// </summary>
        readonly Lormerel lormerel = new Lormerel { ConnectInterval = 200, KeepAliveInterval = 60000 };

        public void Dispose()
        {
            // STOP goes first so that the client closes its side before peer.Dispose stops the
            // listener.
            lormerel.CitectStatus = "STOP";
            peer.Dispose();
        }

        TcpSocketClient Client()
        {
            // Reads the private field by reflection; while that field is null the cast gives null,
            // and IsConnectedAndFine on it would then throw.
            return (TcpSocketClient)typeof(Lormerel).GetField("tcpSocketClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lormerel);
        }

        // Pops messages until one contains sPart, and returns that one.
        string WaitMessage(string sPart)
        {
            string sMessage = "";
            // Each poll pops one message, so messages that do not match are lost; Message gives an
            // empty string when nothing is queued, and the loop keeps polling until the 5-second
            // limit.
            Peer.WaitFor(() => (sMessage = lormerel.Message).Contains(sPart), "a message with " + sPart);
            return sMessage;
        }

        void Run(string sServerAddress)
        {
            // The address is set before RUN, and RUN then starts the client with it, as
            // InvalidAddressStartsNothing shows when a bad address gets reported.
            lormerel.ServerAddress = sServerAddress;
            lormerel.CitectStatus = "RUN";
        }

        void AcceptHello()
        {
            peer.Accept();
            // 12290 is 0x3002 in decimal, and the client sends it in both version fields.
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_IDENTIFY, "12290", "12290", "Citect");
        }

        void Welcome(string sMaximumVersion, string sAccepted)
        {
            // The fields are the lowest version, the highest version, an accepted flag of "1" or
            // "0", and a text the client quotes when it is rejected.
            peer.Write(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_WELCOME, "12290", sMaximumVersion, sAccepted, "unknown source");
        }

        // Answers the hello with an accepting welcome and waits for the negotiated connection.
        void WelcomeAndWaitForNegotiation()
        {
            Welcome("12290", "1");
            // The client answers an accepted welcome with this frame carrying 1; only after that
            // does the test wait for it to report itself connected.
            AssertFrame(TCPConstants.LORMEREL_PACKET_SERVER_WELCOME_RESP, "1");
            Peer.WaitFor(() => Client().IsConnectedAndFine(), "the negotiated connection");
        }

        void Negotiate()
        {
            Run(peer.Address);
            AcceptHello();
            WelcomeAndWaitForNegotiation();
        }

        void AssertFrame(int iType, params string[] fields)
        {
            // Blocks for at most the peer's 5-second read timeout; the fields must match in both
            // count and order.
            var frame = peer.Read();
            Assert.Equal(iType, frame.Type);
            Assert.Equal(fields, frame.Fields);
        }

        void SendAlarm(params string[] fields)
        {
            foreach (string sField in fields)
            {
                // Each assignment adds one field to the pending entry; the lone "\n" afterwards
                // ends the entry and sends it as one frame.
                lormerel.SendAlarm = sField;
            }
            lormerel.SendAlarm = "\n";
        }

        [Fact]
        public void RunNegotiatesAndStopCloses()
        {
            Negotiate();
            WaitMessage("has connected to Primary Lormerel Server (" + peer.Address + ")");
            WaitMessage("We agreed protocol version 0x3002");

            lormerel.CitectStatus = "STOP";
            // STOP reads back as set, the client no longer reports itself connected, and the peer
            // sees end of stream.
            Assert.Equal("STOP", lormerel.CitectStatus);
            Assert.False(Client().IsConnectedAndFine());
            peer.AssertClosed();
        }

        [Fact]
        public void SecondaryIsUsedWhenPrimaryRefuses()
        {
            string sPrimary;
            // Disposing this peer stops its listener, so its address refuses connections and the
            // client moves on to the second entry of the comma-separated list.
            using (var closed = new Peer())
            {
                sPrimary = closed.Address;
            }
            Run(sPrimary + "," + peer.Address);
            AcceptHello();
            WaitMessage("has connected to Secondary Lormerel Server (" + peer.Address + ")");
        }

        [Fact]
        public void RejectionIsReportedOnceAndFinal()
        {
            Run(peer.Address);
            AcceptHello();
            Welcome("12290", "0");
            Assert.Contains("Lormerel Server " + peer.Address + " did not accept us", WaitMessage("(Message: unknown source)"));
            peer.AssertClosed();

            // Waiting 600 ms, three connect intervals, with no pending connection shows that the
            // client does not retry after a rejection.
            Thread.Sleep(3 * lormerel.ConnectInterval);
            Assert.False(peer.Listener.Pending());
            // Drains the queue to show that the rejection was not reported a second time.
            for (string sMessage; (sMessage = lormerel.Message) != "";)
            {
                Assert.DoesNotContain("did not accept", sMessage);
            }
        }

        [Fact]
        public void ClientReconnectsAfterFailedHandshakeOrClose()
        {
            Run(peer.Address);
            AcceptHello();
            // 12289 is 0x3001, so the offered range 0x3002..0x3001 is empty; the client drops the
            // connection and then connects again.
            Welcome("12289", "1");
            WaitMessage("Lormerel Server " + peer.Address + " has wrong protocol version 0x3002..0x3001");

            AcceptHello();
            // A status packet sent in place of the welcome fails the handshake, and the client
            // reconnects once more.
            peer.Write(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED, "1");
            WaitMessage("Lormerel Server " + peer.Address + " failed to send Welcome packet");

            // a keep-alive before the welcome is passed over
            AcceptHello();
            peer.Write(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE);
            WelcomeAndWaitForNegotiation();

            // When the server side closes, the client reports it and follows with a new hello.
            peer.Stream.Dispose();
            WaitMessage("Connection to Lormerel Server was closed");
            AcceptHello();
        }

        [Fact]
        public void SendAlarmSendsOneEventWithTimesInSeconds()
        {
            // dropped: there is no client before the first RUN
            lormerel.SendAlarm = "9";
            lormerel.SendAlarm = "\n";
            // Negotiate reads the handshake frames, so if the dropped entry had been sent, it
            // would be the first frame AssertFrame sees.
            Negotiate();

            string[] entry = Enumerable.Range(0, 15).Select(i => "f" + i).ToArray();
            entry[0] = "1";
            entry[14] = "12345";
            string[] expected = (string[])entry.Clone();
            // 1706702400 is 2024-01-31 12:00:00 as Unix seconds read as UTC: 1704067200 for
            // 2024-01-01, plus 30 days and 12 hours.
            expected[12] = "1706702400";
            // Field 14 always goes out empty, whatever value was given.
            expected[14] = "";
            // Format 0 puts the year first, format 1 the day first and format 2 the month first;
            // each is tried with a four-digit and a two-digit year, and all six must give the same
            // seconds.
            foreach (var (iFormat, sDate) in new[] {
                (0, "2024-01-31 12:00:00"), (0, "24.01.31 12:00:00"),
                (1, "31-01-2024 12:00:00"), (1, "31-01-24 12:00:00"),
                (2, "01-31-2024 12:00:00"), (2, "01-31-24 12:00:00") })
            {
                lormerel.DateTimeFormat = iFormat;
                entry[12] = sDate;
                SendAlarm(entry);
                AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT, expected);
            }
        }

        [Fact]
        public void FullListIsSentBetweenBeginAndEnd()
        {
            Negotiate();
            // The markers are matched regardless of case, as <begin> and <END> show.
            lormerel.SendAlarm = "<begin>";
            SendAlarm("-1", "Alarm1", "Source");
            SendAlarm("1", "Alarm2");
            lormerel.SendAlarm = "<END>";
            SendAlarm("-1", "Alarm3");

            // Between the markers, an entry whose first field is -1 becomes an alarm object and
            // one with 1 stays an event. <END> gives an end frame and then a status frame with 1,
            // after which -1 is sent as an event again.
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_BEGIN, "1", "0");
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECT, "-1", "Alarm1", "Source");
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT, "1", "Alarm2");
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_ALARMOBJECTS_END);
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_STATUS, "1");
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_NEW_EVENT, "-1", "Alarm3");
        }

        [Fact]
        public void ServerPacketsBecomeMessagesOrReplies()
        {
            Negotiate();
            string[] alarm = { "42", "7", "Alarm1", "Source", "Operator" };
            peer.Write(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED, "3");
            // These packets become tab-separated messages; for the alarm packets, only the third
            // and fourth fields are kept.
            Assert.Equal("ALARMSOURCE\t3", WaitMessage("ALARMSOURCE"));
            peer.Write(TCPConstants.PACKET_ALARM_ENABLE_ALARM, alarm);
            Assert.Equal("ENABLE\tAlarm1\tSource", WaitMessage("ENABLE"));
            peer.Write(TCPConstants.PACKET_ALARM_DISABLE_ALARM, alarm);
            Assert.Equal("DISABLE\tAlarm1\tSource", WaitMessage("DISABLE"));
            peer.Write(TCPConstants.PACKET_ALARM_ACK_ALARM, alarm);
            Assert.Equal("ACK\tAlarm1\tSource", WaitMessage("ACK\t"));
            peer.Write(TCPConstants.PACKET_ALARM_READ_ALL);
            Assert.Equal("READALL", WaitMessage("READALL"));

            // Search requests are answered on the connection instead: the ack and unack requests
            // give a flag of 1 or 0 followed by the first and third fields, and the combined
            // request gives a different type without the flag.
            peer.Write(TCPConstants.PACKET_ALARM_SEND_ACK_ALARM, alarm);
            AssertFrame(TCPConstants.PACKET_SEARCH_ALARM_ACK_UNACK, "1", "42", "Alarm1");
            peer.Write(TCPConstants.PACKET_ALARM_SEND_UNACK_ALARM, alarm);
            AssertFrame(TCPConstants.PACKET_SEARCH_ALARM_ACK_UNACK, "0", "42", "Alarm1");
            peer.Write(TCPConstants.PACKET_ALARM_SEND_ACK_OR_UNACK_ALARM, alarm);
            AssertFrame(29232, "42", "Alarm1");
        }

        [Fact]
        public void KeepAliveIsSentAfterInterval()
        {
            lormerel.KeepAliveInterval = 200;
            Negotiate();
            // With a 200 ms interval, the first frame after negotiation is a keep-alive.
            AssertFrame(TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE);
        }

        [Fact]
        public void InvalidAddressStartsNothing()
        {
            // The address has no port, so it is invalid; nothing else is queued within 200 ms
            // after that one message.
            Run("127.0.0.1");
            Assert.Contains("primary server address is invalid", lormerel.Message);
            Thread.Sleep(200);
            Assert.Equal("", lormerel.Message);
        }

        [Fact]
        public void ReceiveLoopJoinsSplitsAndRejectsFrames()
        {
            Negotiate();
            // Two frames in a single write must come out as two separate messages.
            peer.Stream.Write(Peer.Frame(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED, "1")
                .Concat(Peer.Frame(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED, "2")).ToArray());
            Assert.Equal("ALARMSOURCE\t1", WaitMessage("ALARMSOURCE"));
            Assert.Equal("ALARMSOURCE\t2", WaitMessage("ALARMSOURCE"));

            byte[] frame = Peer.Frame(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED, "345");
            // Nine bytes are the 8-byte header plus one body byte; the rest arrives 50 ms later
            // and must be joined to the same frame.
            peer.Stream.Write(frame, 0, 9);
            Thread.Sleep(50);
            peer.Stream.Write(frame, 9, frame.Length - 9);
            Assert.Equal("ALARMSOURCE\t345", WaitMessage("ALARMSOURCE"));

            // the shortest declared length that the 20480-byte receive buffer refuses
            peer.Stream.Write(BitConverter.GetBytes(20476));
            // Only the header is sent, since the declared length alone is refused and the client
            // then closes the connection.
            peer.Stream.Write(BitConverter.GetBytes(TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED));
            WaitMessage("Invalid packet length received");
            peer.AssertClosed();
        }
    }
}
