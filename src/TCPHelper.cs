/*
 * Static helpers shared by the alarm classes. ResolveAddress turns "host:port" text into an
 * address and a port, while CitectTime2TimeT and GetCstyleTimeFormat turn date strings into
 * seconds since the 1970 epoch. The packet functions write and read ISO-8859-1 text fields, each
 * ended by a NUL byte, at a running offset passed by ref, so successive calls build or consume a
 * packet one field at a time. The remaining functions close a stream and socket and collapse
 * repeated spaces.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace nsLormerelNET
{
    /// <summary>
    /// Helper functions for addresses, time stamps and string packets
    /// </summary>
    public class TCPHelper
    {
        /// <summary>
        /// ResolveAddress
        /// </summary>
        static public bool ResolveAddress(string sServerAddress, out System.Net.IPAddress ServerAddress, out int ServerPort)
        {
            // The outputs start at null and 0, so every failure path leaves them in a state that
            // the final range check rejects.
            ServerAddress = null;
            ServerPort = 0;

            try
            {
                ServerAddress = System.Net.IPAddress.Parse(sServerAddress.Split(':')[0]);
            }
            catch
            {
                try
                {
                    // When the host is not a literal address it is looked up by name. The loop
                    // keeps the last IPv4 entry in the list, and a lookup error leaves the address
                    // null.
                    foreach (System.Net.IPAddress address in System.Net.Dns.GetHostEntry(sServerAddress.Split(':')[0]).AddressList)
                    {
                        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ServerAddress = address;
                        }
                    }
                }
                catch { }
            }

            try
            {
                // A missing or non-numeric port leaves ServerPort at 0, which fails the check
                // below.
                ServerPort = int.Parse(sServerAddress.Split(':')[1]);
            }
            catch { }

            // True only when an address was found and the port lies between 1 and 65535.
            if ((ServerAddress != null) &&
                (ServerPort > 0) && (ServerPort < 65536))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// CitectTime2TimeT 
        /// </summary>
        static public uint CitectTime2TimeT(string sDateAndTime, int iDateTimeFormat)
        {
            System.DateTime dtTimeStamp;

            // Dashes and dots become colons so that one pattern set covers several separators; for
            // example, "HH.mm.ss" becomes "HH:mm:ss".
            sDateAndTime = sDateAndTime.Replace('-', ':');
            sDateAndTime = sDateAndTime.Replace('.', ':');

            // Empty input means no time and maps to 0.
            if (sDateAndTime == "")
            {
                return 0;
            }

            try
            {
                System.IFormatProvider culture = new System.Globalization.CultureInfo("en-US");
                switch(iDateTimeFormat)
                {
                    case 1:
                        // A 19-character string is taken to have a four-digit year, since
                        // "dd:MM:yyyy HH:mm:ss" is 19 characters long; any other length is parsed
                        // with a two-digit year.
                        if (sDateAndTime.Length == 19)
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "dd:MM:yyyy HH:mm:ss", culture);
                        else
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "dd:MM:yy HH:mm:ss", culture);
                        break;

                    case 2:
                        if (sDateAndTime.Length == 19)
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "MM:dd:yyyy HH:mm:ss", culture);
                        else
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "MM:dd:yy HH:mm:ss", culture);
                        break;

                    // Format 1 is day-first, format 2 is month-first, and any other value falls
                    // here as year-first.
                    default:
                        if (sDateAndTime.Length == 19)
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "yyyy:MM:dd HH:mm:ss", culture);
                        else
                            dtTimeStamp = System.DateTime.ParseExact(sDateAndTime, "yy:MM:dd HH:mm:ss", culture);
                        break;
                }
            }
            catch
            {
                // Text that does not match the chosen pattern is stamped with the current local
                // time instead of failing.
                dtTimeStamp = System.DateTime.Now;
            }

            return GetCstyleTimeFormat(dtTimeStamp);
        }



        /// <summary>
        /// DateTimeToUnixTimestamp 
        /// </summary>
        static public uint DateTimeToUnixTimestamp(System.DateTime dateTime)
        {
            // The value is converted to UTC first, so local times are shifted by the machine's
            // offset; GetCstyleTimeFormat does no such conversion.
            double dblTimeStamp = (System.TimeZoneInfo.ConvertTimeToUtc(dateTime) -
                new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc)).TotalSeconds;
 
            uint seconds;
            try
            {
                // The checked cast drops the fractional part, and times before the epoch or beyond
                // the uint range give 0.
                seconds = checked((uint)dblTimeStamp);
            }
            catch
            {
                seconds = 0;
            }
            return seconds;

        }

        /// <summary>
        /// GetCstyleTimeFormat is based on the c-source code for computing a sec time stamp
        /// </summary>
        static public uint GetCstyleTimeFormat(System.DateTime dtTimeStamp)
        {
            uint dwSec;
            try
            {
                // Counts seconds from the epoch using the DateTime's fields as they stand, with no
                // time-zone conversion. Convert.ToUInt32 rounds to the nearest whole second and
                // throws on negative values, which therefore become 0.
                dwSec = System.Convert.ToUInt32((dtTimeStamp - new System.DateTime(1970, 1, 1)).TotalSeconds);
            }
            catch
            {
                dwSec = 0;
            }
            return dwSec;
        }

        static public bool PacketStringToUInt32(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out uint ulValue, uint ulDefault)
        {
            ulValue = ulDefault;
            string sText;
            // Returns true whenever a non-empty field was read, even if it is not a number; in
            // that case TryParse writes 0 over the default.
            if (PacketStringToString(ref ReceiveBuffer, ref iPacketPosition, iPacketLength, out sText, ""))
            {
                UInt32.TryParse(sText, out ulValue);
                return true;
            }
            return false;
        }

        static public bool PacketStringToInt32(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out int iValue, int ulDefault)
        {
            iValue = ulDefault;
            string sText;
            if (PacketStringToString(ref ReceiveBuffer, ref iPacketPosition, iPacketLength, out sText, ""))
            {
                Int32.TryParse(sText, out iValue);
                return true;
            }
            return false;
        }


        static public bool PacketStringToString(ref byte[] ReceiveBuffer, ref int iPacketPosition, int iPacketLength, out string sText, string sDefault)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");
            int iFieldLength = 0;

            // Scans for the terminating NUL without reading past iPacketLength.
            while ((iFieldLength < (iPacketLength - iPacketPosition)) && (ReceiveBuffer[iPacketPosition + iFieldLength] != 0))
            {
                iFieldLength++;
            }

            // This branch is reached only when a NUL was found inside the packet. For example, the
            // buffer "12\0ab\0" with length 6 and position 0 yields "12" and moves the position to
            // 3.
            if (iFieldLength < (iPacketLength - iPacketPosition))
            {
                if (iFieldLength > 0)
                {
                    sText = enc.GetString(ReceiveBuffer, iPacketPosition, iFieldLength);
                    // The literal text "null", in any letter case, is read as an empty string.
                    if(String.Compare(sText,"null",StringComparison.OrdinalIgnoreCase) == 0)  {
                        sText = "";
                    }
                    iPacketPosition += iFieldLength;
                    iPacketPosition++; // for terminating null
                    return true;
                }
                else
                {
                    // An empty field returns the default and false, but still steps over its NUL
                    // so that the next field can be read.
                    sText = sDefault;
                    iPacketPosition++; // for terminating null
                    return false;
                }
            }
            else
            {
                sText = sDefault;
                // When no NUL appears before the end, the position moves to the end so that later
                // reads fail as well.
                iPacketPosition = iPacketLength;
                return false;
            }
        }

        /// <summary>
        /// Writes the decimal text followed by a NUL; for example, -5 adds "-5\0" and increases
        /// iPacketLength by 3. CopyTo throws if the buffer lacks room.
        /// </summary>
        static public void Int32toStringPacket(ref byte[] SendBuffer, ref int iPacketLength, int iValue)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");

            byte[] pucValue = enc.GetBytes(iValue.ToString());

            pucValue.CopyTo(SendBuffer, iPacketLength);
            iPacketLength += pucValue.GetLength(0);
            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength); // write terminating null
            iPacketLength++;
        }

        static public void UInt32toStringPacket(ref byte[] SendBuffer, ref int iPacketLength, uint uiValue)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");

            byte[] pucValue = enc.GetBytes(uiValue.ToString());

            pucValue.CopyTo(SendBuffer, iPacketLength);
            iPacketLength += pucValue.GetLength(0);
            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength); // write terminating null
            iPacketLength++;
        }

        /// <summary>
        /// A null string writes only the NUL, exactly as an empty string does.
        /// </summary>
        static public void StringtoStringPacket(ref byte[] SendBuffer, ref int iPacketLength, string sText)
        {
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("ISO-8859-1");

            // copy parts of packet to send buffer
            if (sText != null)
            {
                enc.GetBytes(sText).CopyTo(SendBuffer, iPacketLength);
                iPacketLength += enc.GetBytes(sText).GetLength(0);
            }
            enc.GetBytes("\0").CopyTo(SendBuffer, iPacketLength); // write terminating null
            iPacketLength++;
        }

        /// <summary>
        /// Closes the stream before the client; each reference is set to null only when its Close
        /// returns normally.
        /// </summary>
        static public void CloseAndDeleteStreamAndSocket(ref NetworkStream networkStream, ref TcpClient tcpClient)
        {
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

        /// <summary>
        /// Trims both ends and collapses each run of spaces to a single space; for example, "  a
        /// b " becomes "a b".
        /// </summary>
        static public string TrimSpace(string InString)
        {
            string sTrimmedString = InString.Trim();
            int index = sTrimmedString.IndexOf("  ");
            while (index >= 0)
            {
                sTrimmedString = sTrimmedString.Substring(0, index) + sTrimmedString.Substring(index + 1);
                index = sTrimmedString.IndexOf("  ");
            }
            return sTrimmedString;
        }


    }
}
