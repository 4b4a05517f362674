/*
 * Runs a client connection to a primary server, or a secondary one if the primary connect fails,
 * on its own loop. RunThread keeps connecting, sends a hello packet, agrees a protocol version
 * from the welcome reply, then reads framed packets until the connection drops or
 * socketClient.bReceiveThreadShouldRun turns false. Each packet is an 8-byte header of two
 * BitConverter Int32 values, length then type, followed by that many payload bytes. After
 * negotiation, ProcessPacketFromAlarmProvider turns packets into tab-separated text for
 * socketClient.PushMessage or answers through SendPacketToAlarmProvider. ConnectionIsNegotiated
 * gates ordinary sends and picks handshake or normal handling.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Text;

namespace nsLormerelNET
{

internal class TcpSocketClientThread
{
	public TcpSocketClient socketClient;
	public string sClientIP = "";

	public TcpClient tcpClient;
	public NetworkStream networkStream;

	/// <summary>
	/// Fixed-size receive buffer; inBufferLength counts the bytes at its start that were received
	/// but not yet consumed.
	/// </summary>
	byte []inBuffer = new byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
	int inBufferLength;

	/// <summary>
	/// Starts at the minimum acceptable version and is replaced by the negotiated one when a
	/// welcome packet is accepted.
	/// </summary>
	public int LormerelServerProtocolAgreedVersion = TCPConstants.LORMEREL_PROTOCOL_AGREED_VERSION;

	/// <summary>
	/// Both timers are reset to zero on each new connection.
	/// </summary>
	public int TimeoutTimer;
	public int KeepAliveTimer;
	/// <summary>
	/// Milliseconds left before the next connect attempt; RunThread counts it down by 100 per 100
	/// ms sleep.
	/// </summary>
	public int iReconnectTimer;
	public Encoding encoding;
	/// <summary>
	/// False until the server's welcome is accepted; while false, SendPacketToAlarmProvider refuses
	/// sends not forced by its last argument, and RunThread treats incoming packets as handshake
	/// replies.
	/// </summary>
	public bool ConnectionIsNegotiated;
	
	enum ConnectedServer
	{
		None,
		Primary,
		Secondary
	};
	/// <summary>
	/// Which server the current attempt reached; None means neither connect succeeded.
	/// </summary>
	ConnectedServer connectedServer;

	public TcpSocketClientThread(TcpSocketClient socketClient)
	{
		this.socketClient = socketClient;
	}

#region communication

	// encode and send packet to connected Lormerel Server
	public bool SendPacketToAlarmProvider(int iPacketType, byte[]pPacket, int iPacketLength, bool bSendEvenIfWehaveNotNegotiatedConnection)
	{
		bool Result = false;

		// Before negotiation only forced handshake packets go out; otherwise the call returns
		// false without touching the stream.
		if (!ConnectionIsNegotiated && !bSendEvenIfWehaveNotNegotiatedConnection)
			return Result;
		// The lock keeps one packet's header and payload from interleaving with another thread's
		// packet on the same stream.
		lock (this)
			if (networkStream != null)
			{
				try
				{
					// send data
					byte[] pOutBuffer = new byte[8];
					// Header is 8 bytes in BitConverter's native byte order: payload length at
					// offset 0, type at offset 4; a null packet or zero length sends the header
					// alone.
					System.BitConverter.GetBytes(iPacketLength).CopyTo(pOutBuffer, 0);
					System.BitConverter.GetBytes(iPacketType).CopyTo(pOutBuffer, 4);
					networkStream.Write(pOutBuffer, 0, pOutBuffer.GetLength(0));
					if (pPacket != null && iPacketLength > 0)
					{
						networkStream.Write(pPacket, 0, iPacketLength);
					}
					Result = true;
				}
				catch (Exception)
				{
					// timeout or any error situation, close streams
					TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
				}
			}
		// True only when the header and any payload were written without an exception.
		return Result;
	}

#endregion // communication


	/// <summary>
	/// Outer loop makes one connection attempt per reconnect interval until the owner clears
	/// bReceiveThreadShouldRun or the server rejects this client.
	/// </summary>
	public void RunThread()
	{
		int iPacketLength;
		int iPacketType;

		bool Stop_Trying_To_Reconnect = false;

		while	(socketClient.bReceiveThreadShouldRun && !Stop_Trying_To_Reconnect)
		{
			ConnectionIsNegotiated = false;
			connectedServer = ConnectedServer.None;
			Thread.Sleep(100);
			// Example: with ReconnectInterval 3000 the timer takes 30 passes of 100 ms, about 3 s.
			// It starts at 0, so the first attempt follows one sleep; it is not counted down while
			// connected, so a disconnect waits the full interval.
			if (iReconnectTimer > 0)
			{
				iReconnectTimer -= 100;
				continue; // not time to retry yet
			}
			iReconnectTimer = socketClient.ReconnectInterval;
			try
			{
				tcpClient = new TcpClient();
				// connect to primary alarm server first, if fails, connect to secondary alarm server
				try
				{
					socketClient.PushMessage("ERRLOG\tACASDLL LocalClientThread is trying Primary Lormerel Server (" + socketClient.PrimaryServerAddress.ToString() + ":" + socketClient.PrimaryServerPort.ToString() + ")");
					tcpClient.Connect(socketClient.PrimaryServerAddress, socketClient.PrimaryServerPort);  
					socketClient.PushMessage("ERRLOG\tACASDLL has connected to Primary Lormerel Server (" + socketClient.PrimaryServerAddress.ToString() + ":" + socketClient.PrimaryServerPort.ToString() + ")");
					connectedServer = ConnectedServer.Primary;
				}
				catch
				{
					try
					{
						// connect to secondary alarm source on a new socket; one whose connect failed may not be reused
						tcpClient.Close();
						tcpClient = new TcpClient();
						socketClient.PushMessage("ERRLOG\tACASDLL LocalClientThread could not connect to Primary Lormerel Server, trying Secondary Lormerel Server (" + socketClient.SecondaryServerAddress.ToString() + ":" + socketClient.SecondaryServerPort.ToString() + ")");
						tcpClient.Connect(socketClient.SecondaryServerAddress, socketClient.SecondaryServerPort);  
						socketClient.PushMessage("ERRLOG\tACASDLL has connected to Secondary Lormerel Server (" + socketClient.SecondaryServerAddress.ToString() + ":" + socketClient.SecondaryServerPort.ToString() + ")");
						connectedServer = ConnectedServer.Secondary;
					}
					catch
					{
					}
				}
				// Reached when both connects threw; the secondary's exception is swallowed above.
				if (connectedServer == ConnectedServer.None)
				{
					socketClient.PushMessage("ERRLOG\tACASDLL LocalClientThread could not connect to any Lormerel Server, retrying in about " + socketClient.ReconnectInterval.ToString() + " msecs");
					TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
					continue;
				}

				// sClientIP holds the address and port of the server actually reached and appears
				// in the log messages below.
				sClientIP = (connectedServer == ConnectedServer.Primary) ? socketClient.PrimaryServerAddress + ":" + socketClient.PrimaryServerPort : socketClient.SecondaryServerAddress + ":" + socketClient.SecondaryServerPort;
				TimeoutTimer = 0;
				KeepAliveTimer = 0;
				networkStream = tcpClient.GetStream();
				if (networkStream != null)
				{
					try
					{
						// set string encoding for local code table; if it fails, default encoding will be used
						encoding = Encoding.GetEncoding("IBM437");
					}
					catch
					{
					}
					// send our Hello.
					byte []pOutBuffer = new byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
					int n = 0;
					// Hello payload: requested version, minimum version, then the source name,
					// each written at offset n, which TCPHelper advances.
					TCPHelper.Int32toStringPacket(ref pOutBuffer, ref n, TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION);		// our preferred protocol version
					TCPHelper.Int32toStringPacket(ref pOutBuffer, ref n, TCPConstants.LORMEREL_PROTOCOL_AGREED_VERSION);			// minimum acceptable protocol version
					TCPHelper.StringtoStringPacket(ref pOutBuffer, ref n, socketClient.AlarmSourceName);
					// Forced, because ConnectionIsNegotiated is still false here.
					SendPacketToAlarmProvider(TCPConstants.LORMEREL_PACKET_NEW_CLIENT,
						pOutBuffer, n, true);
					
					// Bytes left from a previous connection are discarded.
					inBufferLength = 0;
					while (socketClient.bReceiveThreadShouldRun && !Stop_Trying_To_Reconnect)
					{
						int iReceived = 0;
						try
						{
							// Each read appends after the unconsumed bytes, up to the free space
							// left in the buffer.
							iReceived = networkStream.Read(inBuffer, inBufferLength, inBuffer.Length-inBufferLength);
							// Zero bytes means the server closed the connection; this and any read
							// exception leave the loop, and the socket is closed at the end of the
							// outer iteration.
							if (iReceived <= 0)
							{
								socketClient.PushMessage("ERRLOG\tACASDLL Connection to Lormerel Server was closed");
								break;
							}
						}
						catch (Exception)
						{
							break;
						}
						// we have received some bytes, parse, if there are some complete packets
						inBufferLength += iReceived;
						// Parses as many complete packets as the buffer holds; a partial packet
						// stays at the front until more bytes arrive.
						while (inBufferLength >= 8)
						{
							iPacketLength = System.BitConverter.ToInt32(inBuffer, 0);
							iPacketType = System.BitConverter.ToInt32(inBuffer, 4);
							if (iPacketLength >= (inBuffer.Length - 4))
							{
								// something wrong happened. We should disconnect and connect again.
								socketClient.PushMessage("ERRLOG\tACASDLL Invalid packet length received, closing connection to Lormerel Server");
								TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
								break;
							}
							// Example: with 20 bytes buffered and a header length of 5, the packet
							// needs 13 bytes; the header is dropped leaving 12, the 5 payload
							// bytes are handled, and the other 7 move to the front.
							if (iPacketLength + 8 > inBufferLength)
							{
								break;
							}
							// Do something with packet and move remaining characters to the buffer beginning.
							inBufferLength -= 8;
							if (inBufferLength > 0)
							{
								System.Buffer.BlockCopy(inBuffer, 8, inBuffer, 0, inBufferLength);
							}
							if (ConnectionIsNegotiated)
							{
								ProcessPacketFromAlarmProvider(iPacketType, ref inBuffer, iPacketLength);
							}
							else
							{
								// During the handshake only keep-alive and the welcome reply are
								// allowed; any other type closes the connection.
								int pos = 0;
								n = 0;
								switch (iPacketType)
								{
									case TcpSocketClient.ALARMSOURCE_PACKET_TYPE_KEEPALIVE:
										break;
									case TCPConstants.WELCOME_PACKET_RESP_ACCEPTED:
									{
										int iInt32Minimum_protocol_Version;
										int iInt32Maximum_protocol_Version;
										int accepted;
										string sMessage;
										// Welcome fields in order: server minimum version, server
										// maximum version, accepted flag, message.
										TCPHelper.PacketStringToInt32(ref inBuffer, ref pos, iPacketLength, out iInt32Minimum_protocol_Version, 0);
										TCPHelper.PacketStringToInt32(ref inBuffer, ref pos, iPacketLength, out iInt32Maximum_protocol_Version, 0);
										TCPHelper.PacketStringToInt32(ref inBuffer, ref pos, iPacketLength, out accepted, 0);
										TCPHelper.PacketStringToString(ref inBuffer, ref pos, iPacketLength, out sMessage, "");
										// decide protocol version: maximum version supported by server, but not greater than ours
										if (accepted != 0)
										{
											// Lormerel Server should have sent less or equal of our version
											if (iInt32Maximum_protocol_Version < TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION)
											{
												LormerelServerProtocolAgreedVersion = iInt32Maximum_protocol_Version;
											}
											else
											{
												LormerelServerProtocolAgreedVersion = TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION;
											}
											// Example with requested 5 and minimum 3: a server
											// maximum of 4 agrees on 4, a maximum of 7 is capped
											// at 5, and a maximum of 2 falls below 3 and closes
											// the connection.
											if (LormerelServerProtocolAgreedVersion < TCPConstants.LORMEREL_PROTOCOL_AGREED_VERSION)
											{
												socketClient.PushMessage(string.Format("ERRLOG\tACASDLL Lormerel Server {0} has wrong protocol version 0x{1:x}..0x{2:x}, we support only 0x{3:x}..0x{4:x}", sClientIP, iInt32Minimum_protocol_Version, iInt32Maximum_protocol_Version, TCPConstants.LORMEREL_PROTOCOL_AGREED_VERSION, TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION));
												TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
												ConnectionIsNegotiated = false;
											}
											else
											{
												// common protocol version established; send our Welcome response
												n=0;
												TCPHelper.Int32toStringPacket(ref pOutBuffer, ref n, TCPConstants.SERVER_WELCOME_PACKET_RESP_VERSION);
												SendPacketToAlarmProvider(TCPConstants.LORMEREL_PACKET_SERVER_WELCOME_RESP,
													pOutBuffer, n, true);
												socketClient.PushMessage(string.Format("ERRLOG\tACASDLL We agreed protocol version 0x{0:x} (we support 0x{1:x}..0x{2:x})", LormerelServerProtocolAgreedVersion, TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION, TCPConstants.LORMEREL_PROTOCOL_AGREED_VERSION));
												// From here on packets go to
												// ProcessPacketFromAlarmProvider and ordinary sends
												// are allowed.
												ConnectionIsNegotiated = true;
											}
										}
										else
										{
											socketClient.PushMessage(string.Format("ERRLOG\tACASDLL Lormerel Server {0} did not accept us, check Lormerel logs to determine what problem there is (Message: {1}). We will NOT try to reconnect", sClientIP, sMessage));
											TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
											ConnectionIsNegotiated = false;
											// A rejection stops both loops, so the thread ends
											// instead of retrying.
											Stop_Trying_To_Reconnect = true;
										}
										break;
									}
									default:
										socketClient.PushMessage(string.Format("ERRLOG\tACASDLL Lormerel Server {0} failed to send Welcome packet",sClientIP));
										TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
										break;
								}
							}
							// Drops the handled payload; the buffer then starts with the next
							// packet's header, if any.
							inBufferLength -= iPacketLength;
							if (inBufferLength > 0)
							{
								System.Buffer.BlockCopy(inBuffer, iPacketLength, inBuffer, 0, inBufferLength);
							}
						}
						// A buffer filled without a complete packet cannot be parsed further, so
						// the connection is closed.
						if (inBufferLength == inBuffer.Length)
						{
							socketClient.PushMessage("ERRLOG\tACASDLL Too many characters in one packet!");
							TCPHelper.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
						}
					}
				}
			}
			catch
			{
			}
			// Runs after every iteration, including after a dropped or rejected connection.
			socketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);
		}

		socketClient.CloseAndDeleteStreamAndSocket(ref networkStream, ref tcpClient);

		// The running flag is cleared under a lock on socketClient as the very last step, after
		// the socket is closed.
		lock (socketClient)
		{
			socketClient.bReceiveThreadIsRunning = false;
		}
	}


	/// <summary>
	/// Handles one packet after negotiation; its payload is iPacketLength bytes at offset 0 of
	/// inBuffer, read field by field as pos advances. Unlisted types are ignored.
	/// </summary>
	public void ProcessPacketFromAlarmProvider(int iPacketType, ref byte[] inBuffer, int iPacketLength)
	{
		int pos=0;
		byte []pOutBuffer = new byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];		// output buffer.


		switch (iPacketType)
		{
			case TCPConstants.PACKET_ALARMSOURCE_STATUS_CHANGED:
			{
				int iStatus;
				TCPHelper.PacketStringToInt32(ref inBuffer, ref pos, iPacketLength, out iStatus, 0);		// Status
				// The status is pushed twice: as an ALARMSOURCE message and as a log line.
				socketClient.PushMessage("ALARMSOURCE\t" + iStatus.ToString());
				socketClient.PushMessage("ERRLOG\tACASDLL AlarmSourceStatus changed: " + iStatus.ToString());
				break;
			}
			
			case TCPConstants.PACKET_ALARM_ENABLE_ALARM:
			case TCPConstants.PACKET_ALARM_DISABLE_ALARM:
			case TCPConstants.PACKET_ALARM_ACK_ALARM:
			case TCPConstants.PACKET_ALARM_SEND_ACK_ALARM:						// <-- DEPRECATED
			case TCPConstants.PACKET_ALARM_SEND_UNACK_ALARM:					// <-- DEPRECATED
			case TCPConstants.PACKET_ALARM_SEND_ACK_OR_UNACK_ALARM:
			{
				int n1 = 0;
				uint uiActionId;
				int iAlarmSourceId;
				string sAlarmName;
				string sAlarmSourceName;
				string sOperatorName;

				// All six alarm types share this field layout, parsed before the inner switch
				// picks the action.
				TCPHelper.PacketStringToUInt32(ref inBuffer, ref pos, iPacketLength, out uiActionId, 0);		// Action Id
				TCPHelper.PacketStringToInt32(ref inBuffer, ref pos, iPacketLength, out iAlarmSourceId, 0);			// AlarmSource Id (redundant)
				TCPHelper.PacketStringToString(ref inBuffer, ref pos, iPacketLength, out sAlarmName, "");		// Alarm name
				TCPHelper.PacketStringToString(ref inBuffer, ref pos, iPacketLength, out sAlarmSourceName, "");		// AlarmSource name (redundant)
				TCPHelper.PacketStringToString(ref inBuffer, ref pos, iPacketLength, out sOperatorName, "");		// Operator name
				switch (iPacketType)
				{
					// Enable, disable and ack become tab-separated messages of alarm name and
					// source name, with no reply.
					case TCPConstants.PACKET_ALARM_ENABLE_ALARM:
						socketClient.PushMessage(String.Format("ENABLE\t{0}\t{1}", sAlarmName, sAlarmSourceName));
						break;
					case TCPConstants.PACKET_ALARM_DISABLE_ALARM:
						socketClient.PushMessage(String.Format("DISABLE\t{0}\t{1}", sAlarmName, sAlarmSourceName));
						break;
					case TCPConstants.PACKET_ALARM_ACK_ALARM:
						socketClient.PushMessage(String.Format("ACK\t{0}\t{1}", sAlarmName, sAlarmSourceName));
						break;

					// Replies echo the received action id and alarm name and are not forced, so
					// they go out only on a negotiated connection.
					case TCPConstants.PACKET_ALARM_SEND_ACK_ALARM:						// <-- DEPRECATED
					{
						TCPHelper.Int32toStringPacket(ref pOutBuffer, ref n1, 1);												// 1 means Ack
						TCPHelper.UInt32toStringPacket(ref pOutBuffer, ref n1, uiActionId);										// Action Id
						TCPHelper.StringtoStringPacket(ref pOutBuffer, ref n1, sAlarmName);										// Alarm name
						SendPacketToAlarmProvider(TCPConstants.PACKET_SEARCH_ALARM_ACK_UNACK, pOutBuffer, n1, false);
						break;
					}
					case TCPConstants.PACKET_ALARM_SEND_UNACK_ALARM:						// <-- DEPRECATED
					{
						TCPHelper.Int32toStringPacket(ref pOutBuffer, ref n1, 0);												// 0 means unAck
						TCPHelper.UInt32toStringPacket(ref pOutBuffer, ref n1, uiActionId);										// Action Id
						TCPHelper.StringtoStringPacket(ref pOutBuffer, ref n1, sAlarmName);										// Alarm name
						SendPacketToAlarmProvider(TCPConstants.PACKET_SEARCH_ALARM_ACK_UNACK, pOutBuffer, n1, false);
						break;
					}
					case TCPConstants.PACKET_ALARM_SEND_ACK_OR_UNACK_ALARM:
					{
						// Same reply without the ack flag, sent under its own packet type.
						TCPHelper.UInt32toStringPacket(ref pOutBuffer, ref n1, uiActionId);										// Action Id
						TCPHelper.StringtoStringPacket(ref pOutBuffer, ref n1, sAlarmName);										// Alarm name
						SendPacketToAlarmProvider(29232, pOutBuffer, n1, false);
						break;
					}
				}
				break;
			}

			case TCPConstants.PACKET_ALARM_READ_ALL:
			{
				// No payload fields are read for this type.
				socketClient.PushMessage("READALL");
				break;
			}

		}
	}


}
}
