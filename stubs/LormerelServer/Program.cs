// A plain stand-in for the alarm server that LormerelNET connects to; it is not that server.
// It listens on 127.0.0.1:PORT, serves one client at a time, prints every frame it receives
// ("0x7280<TAB>field<TAB>..."), answers the hello with a welcome, and sends each line of its
// standard input ("TYPE<TAB>field<TAB>...", TYPE decimal or 0x hex) as one frame.
//   dotnet run --project stubs/LormerelServer -- PORT [VERSION [NAME...]]
// VERSION (default 0x3002) is offered as both lowest and highest version; with NAMEs given,
// only those alarm source names are accepted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using nsLormerelNET;

int iPort = int.Parse(args[0]);
string sVersion = (args.Length > 1 ? ParseNumber(args[1]) : TCPConstants.LORMEREL_PROTOCOL_REQUESTED_VERSION).ToString();
string[] acceptedNames = args.Skip(2).ToArray();
NetworkStream stream = null;
object sendLock = new object();

new Thread(() =>
{
    for (string sLine; (sLine = Console.ReadLine()) != null;)
    {
        string[] parts = sLine.Split('\t');
        try
        {
            if (stream == null)
                Console.WriteLine("not sent: no client is connected");
            else
                Send(ParseNumber(parts[0]), parts.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            Console.WriteLine("not sent: " + e.Message);
        }
    }
}) { IsBackground = true }.Start();

var listener = new TcpListener(IPAddress.Loopback, iPort);
listener.Start();
Console.WriteLine("listening on 127.0.0.1:" + iPort);
while (true)
{
    using (TcpClient client = listener.AcceptTcpClient())
    {
        stream = client.GetStream();
        Console.WriteLine("client connected");
        try
        {
            byte[] header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                stream.ReadExactly(body);
                int iType = BitConverter.ToInt32(header, 4);
                var fields = new List<string>();
                for (int pos = 0; pos < body.Length;)
                {
                    TCPHelper.PacketStringToString(ref body, ref pos, body.Length, out string sField, "");
                    fields.Add(sField);
                }
                Console.WriteLine(string.Join("\t", fields.Prepend("0x" + iType.ToString("x"))));

                if (iType == TCPConstants.LORMEREL_PACKET_NEW_CLIENT)
                {
                    bool bAccepted = acceptedNames.Length == 0 || acceptedNames.Contains(fields[2]);
                    Send(TCPConstants.WELCOME_PACKET_RESP_ACCEPTED, sVersion, sVersion, bAccepted ? "1" : "0",
                        bAccepted ? "" : "alarm source " + fields[2] + " is not served here");
                }
            }
        }
        catch (Exception)
        {
        }
        stream = null;
        Console.WriteLine("client left");
    }
}

int ParseNumber(string sNumber)
{
    return sNumber.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(sNumber.Substring(2), 16) : int.Parse(sNumber);
}

void Send(int iType, params string[] fields)
{
    byte[] body = new byte[TcpSocketClient.MAX_ALARMSOURCE_PACKET_LENGTH];
    int n = 0;
    foreach (string sField in fields)
        TCPHelper.StringtoStringPacket(ref body, ref n, sField);
    lock (sendLock)
    {
        stream.Write(BitConverter.GetBytes(n));
        stream.Write(BitConverter.GetBytes(iType));
        stream.Write(body, 0, n);
    }
}
