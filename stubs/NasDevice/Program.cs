// Stand-in for a NAS device: answers the Finder's query on UDP port 8097 with the reply that
// Finder.RecvTSMessage reads. Every value of the reply comes from the command line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NasDevice
{
    class Program
    {
        const string Usage = "usage: NasDevice.exe ADDRESS[,ADDRESS...] MAC NAME MODEL_NAME FIRMWARE_HEX ADMIN_PORT SECURE_ADMIN_PORT HTTPS FORCE_HTTPS STORAGE_VERSION SUBTYPE\n"
            + "  the first address is the device's own; an empty value leaves its field out";

        static int Main(string[] args)
        {
            if (args.Length != 11)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            string[] addresses = args[0].Split(',');
            byte[] reply = BuildReply(args, addresses);

            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(IPAddress.Any, 8097));
            Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            sender.Bind(new IPEndPoint(IPAddress.Parse(addresses[0]), 0));
            Console.WriteLine("NAS device {0} listening on UDP port 8097", addresses[0]);

            byte[] query = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count = listener.ReceiveFrom(query, ref from);
                if (count == 16 && query.Take(6).All(b => b == 0))
                {
                    sender.SendTo(reply, from);
                }
            }
        }

        // MAC in bytes 0 to 5, then from byte 16 tag-length-value fields.
        static byte[] BuildReply(string[] args, string[] addresses)
        {
            List<byte> reply = args[1].Split(':').Select(b => Convert.ToByte(b, 16)).ToList();
            reply.AddRange(new byte[10]);
            AddField(reply, 0x01, Encoding.ASCII.GetBytes(args[2]));
            AddField(reply, 0x02, Hex(args[4]));
            AddField(reply, 0x49, args[3] == "" ? new byte[0] : Encoding.ASCII.GetBytes(args[3] + "\0"));
            AddField(reply, 0x35, Number(args[5]));
            byte[] addressTags = { 0x05, 0x17, 0x96, 0x97 };
            for (int i = 0; i < addresses.Length; ++i)
            {
                AddField(reply, addressTags[i], IPAddress.Parse(addresses[i]).GetAddressBytes());
            }
            AddSetting(reply, 0x234, args[9]);
            AddSetting(reply, 0x27A, args[10]);
            AddSetting(reply, 0x103, args[7]);
            AddSetting(reply, 0x107, args[6]);
            AddSetting(reply, 0x26D, args[8]);
            return reply.ToArray();
        }

        static void AddField(List<byte> reply, byte tag, byte[] value)
        {
            if (value.Length == 0)
            {
                return;
            }
            reply.Add(tag);
            reply.Add((byte)value.Length);
            reply.AddRange(value);
        }

        // A 0xCA field: 4-byte key, one byte, 4-byte value.
        static void AddSetting(List<byte> reply, int key, string value)
        {
            if (value == "")
            {
                return;
            }
            AddField(reply, 0xCA, BitConverter.GetBytes(key).Concat(new byte[1]).Concat(Number(value)).ToArray());
        }

        static byte[] Number(string value)
        {
            return value == "" ? new byte[0] : BitConverter.GetBytes(int.Parse(value));
        }

        static byte[] Hex(string value)
        {
            return Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
