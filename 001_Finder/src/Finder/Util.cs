/*
 * Helpers for the discovery code. They choose which local IPv4 addresses to broadcast from, build
 * the fixed request packet, and decode reply fields such as packed addresses, firmware bytes and
 * model names. CheckNetworkInterface feeds start's thread list, SetPackage fills each thread's
 * request, and ParseHexToIP and convertVersion are used while a reply is parsed. CheckSupportNAS
 * and isNasProduct classify a device by its model-name prefix or its subtype value.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using System.Net.NetworkInformation;

namespace Finder
{
    class Util
    {

        /// <summary>
        /// Binds to the C runtime's memcmp, which compares count bytes and returns 0 when they are
        /// all equal. convertVersion uses it on 8-byte arrays.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(byte[] b1, byte[] b2, long count);

        /// <summary>
        /// Tests each IPv4 unicast address on every interface by briefly binding UDP ports 8097 and
        /// 9500 on it. Addresses that bind both ports go to acceptIPList and all others to
        /// denyIPList. Both lists are appended to, not cleared, and the probe sockets are closed
        /// right away.
        /// </summary>
        public static void CheckNetworkInterface(ref List<string> acceptIPList, ref List<string> denyIPList)
        {
            bool isValidIP = true;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in interfaces)
            {
                IPInterfaceProperties ipProps = ni.GetIPProperties();
                foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                {
                    if (ip.Address.AddressFamily.ToString() != "InterNetwork")
                    {
                        continue;
                    }

                    // IsValidIP rejects addresses whose first octet is 0, such as 0.0.0.0.
                    isValidIP = Util.IsValidIP(ip.Address.ToString());
                    if (isValidIP == false)
                    {
                        continue;
                    }
                    if (ip.Address.ToString() == "127.0.0.1")
                    {
                        continue;
                    }

                    // Link-local 169.254.x.x addresses are skipped.
                    if (ip.Address.ToString().StartsWith("169.254."))
                    {
                        continue;
                    }

                    Socket telnetSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    IPEndPoint endPoint = new IPEndPoint(ip.Address, 8097);

                    Socket httpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    IPEndPoint endPoint2 = new IPEndPoint(ip.Address, 9500);
                    try
                    {
                        telnetSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        httpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        // If the first bind fails, the second is not tried, and the address goes
                        // to the deny list either way.
                        telnetSocket.Bind(endPoint);
                        httpSocket.Bind(endPoint2);
                        acceptIPList.Add(ip.Address.ToString());
                    }
                    catch
                    {
                        denyIPList.Add(ip.Address.ToString());

                    }
                    telnetSocket.Close();
                    httpSocket.Close();
                }
            }
        }

        public static bool IsValidIP(string strIP)
        {
            string sPattern = "^([1-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])(\\.([0-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-5])){3}$";
            return Regex.IsMatch(strIP, sPattern);
        }

        /// <summary>
        /// Formats the first four bytes as dotted decimal by going through their hex text. For
        /// example, {0xC0, 0xA8, 0x01, 0x05} becomes C0-A8-01-05 and then 192.168.1.5. Bytes after
        /// the fourth are ignored.
        /// </summary>
        public static string ParseHexToIP(byte[] hexIP)
        {
            string hexString = BitConverter.ToString(hexIP);
            string[] hexBytes = hexString.Split('-');
            List<int> octets = new List<int>();
            foreach (string str in hexBytes)
            {
                octets.Add(System.Convert.ToInt32(str, 16));
            }
            return string.Format("{0}.{1}.{2}.{3}", octets[0], octets[1], octets[2], octets[3]);
        }


        /// <summary>
        /// Writes fixed values into the first 16 bytes, so buff needs at least 16 elements;
        /// Broadcast passes a 16-byte array. Always returns 0.
        /// </summary>
        public static int SetPackage(ref byte[] buff)
        {
            buff[0] = 0x00;
            buff[1] = 0x00;
            buff[2] = 0x00;
            buff[3] = 0x00;
            buff[4] = 0x00;
            buff[5] = 0x00;

            buff[6] = 0x43;
            buff[7] = 0x6c;
            buff[8] = 0x00;
            buff[9] = 0x00;
            buff[10] = 0x01;
            buff[11] = 0x00;
            buff[12] = 0x00;
            buff[13] = 0x00;

            buff[14] = 0x25;
            buff[15] = 0x04;

            return 0;
        }

        /// <summary>
        /// Returns true only when the capital-letter prefix of modelName is one of the listed
        /// families. A name with no such prefix gets null from GetModelType and falls through to
        /// false.
        /// </summary>
        public static bool CheckSupportNAS(string modelName)
        {
            switch (GetModelType(modelName))
            {
                case "TS":
                case "IS":
                case "SS":
                case "TVS":
                case "TDS":
                case "TBS":
                case "ES":
                case "TES":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts only the five listed subtype values, so the -1 that NasInfo starts with returns
        /// false.
        /// </summary>
        public static bool isNasProduct(int subtype)
        {
            switch (subtype)
            {
                case 0x00:
                case 0x01:
                case 0x02:
                case 0x10000:
                case 0x40000:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Takes the run of capitals before the first non-capital and requires at least one more
        /// character after that non-capital. For example, TS-453 gives TS and TVS-h1288 gives TVS,
        /// while a name starting with a non-capital gives null.
        /// </summary>
        protected static string GetModelType(string modelName)
        {
            Regex pattern = new Regex("^([A-Z]+)[^A-Z].+$");
            var result = pattern.Matches(modelName);
            if (result.Count > 0)
            {
                return result[0].Groups[1].Value;
            }
            return null;
        }

        /// <summary>
        /// Maps the 8 firmware bytes to a version string. Exact matches against the listed patterns
        /// are checked first; otherwise the text is built from nibbles and bytes.
        /// </summary>
        public static string convertVersion(byte[] checkversion)
        {
            string version = "";
            byte[] ver390 = { 0x39, 0xfe, 0x30, 0, 0, 0, 0, 0 };
            byte[] ver3841 = { 0x38, 0xfe, 0x31, 0, 0, 0, 0, 0 };
            byte[] ver3840 = { 0x38, 0xfe, 0x30, 0, 0, 0, 0, 0 };
            byte[] ver3842 = { 0x38, 0xfe, 0x32, 0, 0, 0, 0, 0 };
            byte[] ver351 = { 0x35, 0xfe, 0x31, 0, 0, 0, 0, 0 };
            byte[] ver361 = { 0x36, 0xfe, 0x31, 0, 0, 0, 0, 0 };
            byte[] ver4533 = { 0x45, 0x05, 0x33, 0, 0, 0, 0, 0 };
            byte[] ver4000 = { 0x40, 0xfe, 0x30, 0, 0, 0, 0, 0 };
            if (memcmp(checkversion, ver390, 8) == 0)
            {
                version = "3.9.0";
            }
            else if (memcmp(checkversion, ver3840, 8) == 0)
            {
                version = "3.8.0";
            }
            else if (memcmp(checkversion, ver4533, 8) == 0)
            {
                version = "4.533";
            }
            else if (memcmp(checkversion, ver3841, 8) == 0)
            {
                version = "3.8.1";
            }
            else if (memcmp(checkversion, ver3842, 8) == 0)
            {
                version = "3.8.2";
            }
            else if (memcmp(checkversion, ver351, 8) == 0)
            {
                version = "3.5.1";
            }
            else if (memcmp(checkversion, ver361, 8) == 0)
            {
                version = "3.6.1";
            }
            else if (memcmp(checkversion, ver4000, 8) == 0)
            {
                version = "4.0.0";
            }
            else
            {
                // Example: bytes 0x42, 0x01, 0x05 give 4, a dot, then 2, 1 and 5, so the result is
                // 4.215. With 0xFE as the second byte, 0x42, 0xFE, 0x33 give 4.2.3.
                if (checkversion[1] != 0xfe)
                {
                    version = Convert.ToString(checkversion[0] >> 4) + "."
                          + Convert.ToString(checkversion[0] & 0x0f)
                          + Convert.ToString(checkversion[1])
                          + Convert.ToString(checkversion[2] & 0x0f);
                }
                else
                {
                    version = Convert.ToString(checkversion[0] >> 4) + "."
                            + Convert.ToString(checkversion[0] & 0x0f) + "."
                            + Convert.ToString(checkversion[2] & 0x0f);
                }
            }
            return version;
        }
    }
}
