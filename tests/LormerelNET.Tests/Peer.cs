/*
 * Plays the alarm server for one test over a loopback socket. The constructor starts a listener on
 * a free port, Accept takes the client's connection, and Read, Write and Frame move whole frames
 * across it. Accept, reads and WaitFor each give up after 5 seconds, so a silent client fails the
 * test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace nsLormerelNET.Tests
{
    /// <summary>
    /// The alarm server's side of one test: listens on 127.0.0.1 port 0 and speaks the client's
    /// frames (Int32 length, Int32 type, then text fields each ended by a zero byte).
    /// </summary>
    public sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and Address reports the port it chose.
        /// </summary>
        public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        public NetworkStream Stream;

        public Peer()
        {
            Listener.Start();
        }

        public string Address
        {
            get { return "127.0.0.1:" + ((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public void Accept()
        {
            var accept = Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000), "the client did not connect");
            Stream = accept.Result.GetStream();
            // After this, Read and AssertClosed fail after 5 seconds instead of blocking.
            Stream.ReadTimeout = 5000;
        }

        public (int Type, string[] Fields) Read()
        {
            byte[] header = new byte[8];
            Stream.ReadExactly(header);
            // The length in the header counts only the body.
            byte[] body = new byte[BitConverter.ToInt32(header, 0)];
            Stream.ReadExactly(body);
            // Every field ends with a zero byte, so Split leaves one empty string at the end,
            // which [..^1] drops: "1\0" gives {"1", ""} and then {"1"}, and an empty body gives no
            // fields.
            string[] fields = Encoding.Latin1.GetString(body).Split('\0');
            return (BitConverter.ToInt32(header, 4), fields[..^1]);
        }

        public void AssertClosed()
        {
            // A read of zero bytes means the client closed the connection; incoming data or
            // silence fails the test.
            Assert.Equal(0, Stream.Read(new byte[1], 0, 1));
        }

        public static byte[] Frame(int iType, params string[] fields)
        {
            var body = new MemoryStream();
            foreach (string field in fields)
            {
                body.Write(Encoding.Latin1.GetBytes(field + "\0"));
            }
            byte[] frame = new byte[8 + body.Length];
            // The header is the body length followed by the type, each written by BitConverter in
            // the machine's byte order.
            BitConverter.GetBytes((int)body.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(iType).CopyTo(frame, 4);
            body.ToArray().CopyTo(frame, 8);
            return frame;
        }

        public void Write(int iType, params string[] fields)
        {
            Stream.Write(Frame(iType, fields));
        }

        public static void WaitFor(Func<bool> condition, string sWhat)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 10 ms and fails the test once 5 seconds have passed.
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out waiting for " + sWhat);
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Stream is still null if Accept was never called.
            Stream?.Dispose();
            Listener.Stop();
            Listener.Dispose();
        }
    }
}
