/*
 * Discovers devices on the local IPv4 networks by UDP broadcast and collects their replies into a
 * shared list. start asks Util for the local addresses that can bind the discovery ports, then
 * runs one Broadcast thread per address. Each thread sends a fixed 16-byte request to the
 * broadcast address on port 8097 and polls its socket for replies. RecvTSMessage turns each reply
 * into a NasInfo by reading a MAC header and a tag-length-value body, then appends it to
 * nasInfoList under thisLock. getNasInfoList hands out copies, and stop clears the state and
 * lowers the active flag that ends every thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Finder
{
    public class Finder
    {
        /// <summary>
        /// Raised by start and lowered by stop. Each Broadcast thread checks it on every loop pass,
        /// and RecvTSMessage checks it again under the lock before adding a device.
        /// </summary>
        bool active = false;
        /// <summary>
        /// Guards nasInfoList and the lowering of active in stop.
        /// </summary>
        object thisLock = new object();
        /// <summary>
        /// Created on first access to Instance. Because the constructor is private, that property
        /// is the only way to get an object.
        /// </summary>
        static Finder instance;
        public static Finder Instance
        {
            get
            {
                return instance ?? (instance = new Finder());
            }
        }

        /// <summary>
        /// Filled by Util.CheckNetworkInterface with addresses whose discovery ports could be bound
        /// (accept) or could not (deny). That method only appends, so stop empties both lists to
        /// keep the next start from spawning duplicate threads.
        /// </summary>
        List<string> acceptIPList = new List<string>();
        List<string> denyIPList = new List<string>();
        /// <summary>
        /// Holds one entry per responding IP address, in arrival order.
        /// </summary>
        List<NasInfo> nasInfoList = new List<NasInfo>();
        private Finder()
        {
        }

        /// <summary>
        /// Returns a copy, taken under the lock, so callers can iterate it while receive threads keep
        /// adding to the list.
        /// </summary>
        public List<NasInfo> getNasInfoList()
        {
            lock (thisLock)
            {
                return new List<NasInfo>(nasInfoList);
            }
        }

        public void start()
        {
            // A second start while running returns here, so the threads are not spawned twice.
            if (active == true)
                return;
            active = true;
            Util.CheckNetworkInterface(ref acceptIPList, ref denyIPList);
            for (int i = 0; i < acceptIPList.Count; ++i)
            {
                // Threads are created with default settings, so they are foreground threads and
                // keep running until stop lowers active. Each thread gets its own interface
                // address as the argument.
                ParameterizedThreadStart ts = new ParameterizedThreadStart(Broadcast);
                Thread thread = new Thread(ts);
                thread.Start(acceptIPList[i]);
            }
        }

        public void stop()
        {
            // stop only clears state and lowers the flag. Each thread closes its own socket on its
            // next loop pass. The list is cleared and the flag lowered under the lock, so no reply
            // still being parsed is added after stop.
            acceptIPList.Clear();
            denyIPList.Clear();
            lock (thisLock)
            {
                nasInfoList.Clear();
                active = false;
            }
        }

        private void Broadcast(object o)
        {
            // This is the address start passed in. It is bound below so the request leaves through
            // that interface and replies arrive on this socket.
            string ip = o as string;

            byte[] sendbuf = new byte[16];
            Util.SetPackage(ref sendbuf);

            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint iep1 = new IPEndPoint(IPAddress.Parse(ip), 8097);
            IPEndPoint iep2 = new IPEndPoint(IPAddress.Broadcast, 8097);
            // Broadcast must be enabled before sending to 255.255.255.255. ReuseAddress lets this
            // socket bind port 8097 alongside other sockets already using it.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            sock.Bind(iep1);
            // The same request is sent three times back to back. A device that answers more than
            // once still adds only one entry, because RecvTSMessage drops repeated IP addresses.
            sock.SendTo(sendbuf, iep2);
            sock.SendTo(sendbuf, iep2);
            sock.SendTo(sendbuf, iep2);

            while (true)
            {
                if (active == false)
                {
                    sock.Close();
                    return;
                }
                // Poll waits at most 2 microseconds, so the loop spins rapidly and notices active
                // going false almost at once.
                if (sock.Poll(2, SelectMode.SelectRead))
                {
                    RecvTSMessage(ref sock, ref iep1, ref sock, ref iep1);
                }
            }
        }

        private bool RecvTSMessage(ref Socket sock, ref IPEndPoint iep1, ref Socket responseSock, ref IPEndPoint responseIep1)
        {
            // The reply layout read here is: bytes 0-5 hold the sender's MAC, bytes 6-15 are
            // skipped, and tag-length-value fields start at byte 16. Each field is a tag byte, a
            // length byte and that many value bytes.
            byte[] recvBuf = new byte[2048];
            byte[] emptyMAC = { 0, 0, 0, 0, 0, 0 };
            EndPoint endPoint = iep1;
            NasInfo nasInfo = new NasInfo();
            try
            {
                // endPoint starts as the bound local endpoint, and ReceiveFrom replaces it with
                // the sender's address.
                int recvCount = sock.ReceiveFrom(recvBuf, ref endPoint);

                byte[] MAC = new byte[6];
                Buffer.BlockCopy(recvBuf, 0, MAC, 0, 6);
                // A MAC of six zero bytes is dropped. The request from SetPackage starts with six
                // zero bytes, so a copy of it received on this socket stops here.
                if (MAC.SequenceEqual(emptyMAC))
                {
                    return false;
                }
                nasInfo.MAC = BitConverter.ToString(MAC).Replace("-", ":");

                // Replies of 100 bytes or fewer are dropped after the datagram has been consumed.
                if (recvCount <= 100)
                { return false; }

                var splits = endPoint.ToString().Split(':');
                nasInfo.IP = splits[0];
                // Every per-interface thread writes to the shared list. The duplicate check and
                // the add happen under one lock so the same address is never added twice, and
                // nothing is added once stop has lowered the flag.
                lock (thisLock)
                {
                    if (active == false)
                    {
                        return false;
                    }
                    for (int j = 0; j < nasInfoList.Count; ++j)
                    {
                        if (nasInfoList[j].IP == nasInfo.IP)
                        {
                            return false;
                        }
                    }

                    List<string> subNet = new List<string>();
                    int tag = 0;
                    int len = 0;
                    int idx = 0;
                    int readCnt = 0;
                    byte storageVersion = 0x01;
                    bool end = false;

                    tag = recvBuf[16];
                    idx = 16;
                    // readCnt counts recognized fields. The loop ends after 13 of them, or when
                    // skipping an unlisted tag reaches or passes recvCount. Example: tag 0x01,
                    // length 5, value NAS01 sets name to NAS01 and moves idx forward by 7 to the
                    // next tag.
                    while (readCnt < 13 && !end)
                    {
                        switch (tag)
                        {
                            case 0x1:
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;
                                    nasInfo.name = System.Text.Encoding.ASCII.GetString(recvBuf, idx, len);
                                    idx = idx + len;

                                    readCnt += 1;
                                    tag = recvBuf[idx];
                                }
                                break;


                            case 0x5:
                            case 0x17:
                            case 0x96:
                            case 0x97:
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;

                                    byte[] szIP = new byte[len];
                                    Buffer.BlockCopy(recvBuf, idx, szIP, 0, len);
                                    string subIP = Util.ParseHexToIP(szIP);
                                    if (subIP != "0.0.0.0" && subIP != nasInfo.IP)
                                    {
                                        subNet.Add(subIP);
                                    }
                                    idx = idx + len;

                                    readCnt += 1;
                                    tag = recvBuf[idx];
                                }
                                break;

                            case 0x35:     //Admin Port
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;

                                    // Reads four bytes in the machine's byte order regardless of
                                    // len, then advances idx by len.
                                    nasInfo.adminPort = BitConverter.ToInt32(recvBuf, idx);
                                    idx = idx + len;

                                    readCnt += 1;
                                    tag = recvBuf[idx];
                                }
                                break;

                            case 0x49:    //Model Name
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;

                                    // The final byte of the value is left out of the model name.
                                    nasInfo.modelName = System.Text.Encoding.ASCII.GetString(recvBuf, idx, len - 1);
                                    idx = idx + len;

                                    readCnt += 1;
                                    tag = recvBuf[idx];
                                }
                                break;

                            case 0x02:    //TS Firmware Version
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;

                                    // Always copies exactly 8 bytes into the 8-byte firmware
                                    // array, while idx still advances by len.
                                    Buffer.BlockCopy(recvBuf, idx, nasInfo.firmware, 0, 8);
                                    idx = idx + len;

                                    readCnt += 1;
                                    tag = recvBuf[idx];
                                }
                                break;
                            case 0xCA:
                                {
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;

                                    // The value starts with a 4-byte sub-key, and that sub-key's
                                    // data is read at idx+5, one byte past it. Only the five
                                    // listed sub-keys count toward readCnt; any other sub-key is
                                    // skipped by len alone.
                                    int subKey = BitConverter.ToInt32(recvBuf, idx);
                                    if (subKey == 0x234)
                                    {
                                        storageVersion = recvBuf[idx + 4 + 1];
                                        readCnt += 1;
                                    }
                                    else if (subKey == 0x27a)
                                    {
                                        nasInfo.subtype = BitConverter.ToInt32(recvBuf, idx + 4 + 1);
                                        readCnt += 1;
                                    }
                                    else if (subKey == 0x103)
                                    {
                                        nasInfo.enableHTTPS = Convert.ToBoolean(BitConverter.ToInt32(recvBuf, idx + 4 + 1));
                                        readCnt += 1;
                                    }
                                    else if (subKey == 0x107)
                                    {
                                        nasInfo.secureAdminPort = BitConverter.ToInt32(recvBuf, idx + 4 + 1);
                                        readCnt += 1;
                                    }
                                    else if (subKey == 0x26D)
                                    {
                                        nasInfo.forceEnableHTTPS = Convert.ToBoolean(BitConverter.ToInt32(recvBuf, idx + 4 + 1));
                                        readCnt += 1;
                                    }

                                    idx = idx + len;
                                    tag = recvBuf[idx];
                                }
                                break;
                            default:
                                {
                                    // Unlisted tags are skipped by their length and not counted.
                                    // This is the only branch that checks for the end of the
                                    // received data.
                                    idx = idx + 1;
                                    len = recvBuf[idx];
                                    idx = idx + 1;
                                    idx = idx + len;

                                    if (idx >= recvCount)
                                    {
                                        end = true;
                                    }
                                    else
                                    {
                                        tag = recvBuf[idx];
                                    }
                                }
                                break;
                        }
                    }
                    // sfirmware is derived from the 8 firmware bytes. storageVersion stays 1
                    // unless a 0xCA field with sub-key 0x234 was seen.
                    nasInfo.subNet = subNet;
                    nasInfo.sfirmware = Util.convertVersion(nasInfo.firmware);
                    nasInfo.storageVersion = storageVersion;
                    // A reply without a model-name field is not added to the list.
                    if (nasInfo.modelName == null)
                    { return false; }

                    nasInfoList.Add(nasInfo);
                }
            }
            catch (SocketException)
            {
            }
            catch (System.Exception)
            {

            }
            // Exceptions from receiving or from reading past the buffer end are swallowed above. A
            // malformed reply therefore drops only itself, and the thread keeps polling.
            return false;
        }
    }
}
