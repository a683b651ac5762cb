using System;
using System.Collections.Generic;
using System.Linq;

namespace J1939
{
    /// <summary>
    /// Base for one multi-packet session between a source and destination pair. Outgoing frames are
    /// queued in mc_listMsgs and drained by GetMessage in order.
    /// </summary>
    internal abstract class J1939Connection
    {
        #region Constants
        public const ushort PgnCm = 0xEC00;
        public const byte CmRts = 0x10;
        public const byte CmCts = 0x11;
        public const byte CmEom = 0x13;
        public const byte CmAbort = 0xFF;
        public const byte CmBam = 0x20;

        public const ushort PgnDt = 0xEB00;

        public const byte DefaultPriority = 7;

        #endregion

        #region Properties
        /// <summary>
        /// Complete once the packet counter reaches the announced count. A transfer announcing zero
        /// packets is complete immediately.
        /// </summary>
        public bool IsComplete { get { return !mq_aborted && mu8_totalPacketCount == mu8_maxPackets; } }

        public bool IsAborted { get { return mq_aborted; } }
        
        public int Count { get { return mc_listMsgs.Count; } }
        public byte Src { get { return mu8_src; } }
        public byte Dest { get { return mu8_dest; } }

        #endregion 

        #region Protected Members

        /// <summary>
        /// Source address
        /// </summary>
        protected byte mu8_src;

        /// <summary>
        /// Destination address
        /// </summary>
        protected byte mu8_dest;

        /// <summary>
        /// Largest total number of data bytes
        /// </summary>
        protected ushort mu16_maxBytes;

        /// <summary>
        /// Largest total number of packets
        /// </summary>
        protected byte mu8_maxPackets;

        /// <summary>
        /// Largest number of packets that can be sent in a single burst (BAM packets are 0xFF)
        /// </summary>
        protected byte mu8_ctsLimit;

        /// <summary>
        /// Total number of packets sent/received
        /// </summary>
        protected byte mu8_totalPacketCount;
        
        /// <summary>
        /// Total number of packets sent/received in most recent CTS burst
        /// </summary>
        protected byte mu8_ctsPacketCount;

        /// <summary>
        /// Message being transferred over this connection
        /// </summary>
        protected J1939Msg mc_jMsg;

        /// <summary>
        /// Abort has been received from client
        /// </summary>
        protected bool mq_aborted;

        /// <summary>
        /// message list
        /// </summary>
        protected List<J1939Msg> mc_listMsgs = new List<J1939Msg>();
        #endregion 

        #region Constructors

        protected J1939Connection(byte ou8_src, byte ou8_dest = J1939Msg.AddrBcast)
        {
            mu8_src = ou8_src;
            mu8_dest = ou8_dest;
        }
        
        #endregion 


        public static bool IsConnection(J1939Msg oc_msg)
        {
            // Transport frames are recognised only with exactly 8 data bytes, which also makes
            // indexing Data[0..7] below stay in range.
            return (oc_msg.Pgn == PgnCm || oc_msg.Pgn == PgnDt) && oc_msg.Data.Count == 8;
        }

        /// <summary>
        /// A request to send must be addressed to one node, and a broadcast announce must go to
        /// broadcast.
        /// </summary>
        public static bool IsRxStart(J1939Msg oc_msg)
        {
            return IsConnection(oc_msg) &&
                (
                    (oc_msg.Data[0] == CmRts && oc_msg.Dest != J1939Msg.AddrBcast) ||
                    (oc_msg.Data[0] == CmBam && oc_msg.Dest == J1939Msg.AddrBcast)
                ); 
        }

        /// <summary>
        /// Returns the next message in the queue if there are any messages (returns null if no messages are left)
        /// </summary>
        /// <returns></returns>
        public J1939Msg GetMessage()
        {
            if(mc_listMsgs.Count > 0)
            {
                J1939Msg c_msg = mc_listMsgs[0];
                mc_listMsgs.RemoveAt(0);
                return c_msg;
            }
            return null;
        }


        /// <summary>
        /// Adds a CTS message to the message queue requesting the next burst of packets
        /// </summary>
        protected void SendCtS()
        {
            List<byte> c_data = new List<byte>(8)
            {
                CmCts,
                (byte)(mu8_maxPackets - mu8_totalPacketCount > mu8_ctsLimit ? mu8_ctsLimit : mu8_maxPackets - mu8_totalPacketCount),
                (byte)(mu8_totalPacketCount + 1),
                0xFF,
                0xFF,
                (byte)(mc_jMsg.Pgn & 0xFF),
                (byte)((mc_jMsg.Pgn >> 8) & 0xFF),
                (byte)((mc_jMsg.Pgn >> 16) & 0xFF)
            };

            // Source and destination are swapped so the control reply goes back to the sender of
            // the transfer.
            mc_listMsgs.Add(new J1939Msg(PgnCm, mc_jMsg.Dest, mc_jMsg.Src, c_data, DefaultPriority));
        }

        /// <summary>
        /// Adds an acknowledge message once the expected packet count is met
        /// </summary>
        protected void SendAck()
        {
            List<byte> c_data = new List<byte>(8)
            {
                CmEom,
                (byte)(mu16_maxBytes & 0xFF),
                (byte)((mu16_maxBytes >> 8) & 0xFF),
                mu8_maxPackets,
                0xFF,
                (byte)(mc_jMsg.Pgn & 0xFF),
                (byte)((mc_jMsg.Pgn >> 8) & 0xFF),
                (byte)((mc_jMsg.Pgn >> 16) & 0xFF)
            };

            mc_listMsgs.Add(new J1939Msg(PgnCm, mc_jMsg.Dest, mc_jMsg.Src, c_data, DefaultPriority));
        }

        /// <summary>
        /// Adds an RTS message to the message queue
        /// </summary>
        protected void SendRts()
        {
            List<byte> c_data = new List<byte>(8)
            {
                CmRts,
                (byte)(mu16_maxBytes & 0xFF),
                (byte)((mu16_maxBytes >> 8) & 0xFF),
                mu8_maxPackets,
                mu8_ctsLimit,
                (byte)(mc_jMsg.Pgn & 0xFF),
                (byte)((mc_jMsg.Pgn >> 8) & 0xFF),
                (byte)((mc_jMsg.Pgn >> 16) & 0xFF)
            };

            mc_listMsgs.Add(new J1939Msg(PgnCm, mc_jMsg.Dest, mc_jMsg.Src, c_data, DefaultPriority));
        }

        /// <summary>
        /// Adds a BAM message to the list of outgoing messages
        /// </summary>
        protected void SendBam()
        {
            List<byte> c_data = new List<byte>(8)
            {
                CmBam,
                (byte)(mu16_maxBytes & 0xFF),
                (byte)((mu16_maxBytes >> 8) & 0xFF),
                mu8_maxPackets,
                0xFF,
                (byte)(mc_jMsg.Pgn & 0xFF),
                (byte)((mc_jMsg.Pgn >> 8) & 0xFF),
                (byte)((mc_jMsg.Pgn >> 16) & 0xFF)
            };

            mc_listMsgs.Add(new J1939Msg(PgnCm, mc_jMsg.Dest, mc_jMsg.Src, c_data, DefaultPriority));
        }

        /// <summary>
        /// Adds the next set of cts_limit count data messages (does not check to see if a connection has been initiated)
        /// 
        /// Each packet carries a sequence number and 7 data bytes
        /// </summary>
        protected void SendDtBurst()
        {
            List<byte> c_data = new List<byte>(8);

            mu8_ctsPacketCount = 0;
            // Sends at most mu8_ctsLimit packets in one burst and never past mu8_maxPackets.
            // mu8_totalPacketCount is not advanced here; the caller moves it.
            while (mu8_ctsPacketCount < mu8_ctsLimit && (mu8_totalPacketCount + mu8_ctsPacketCount) < mu8_maxPackets)
            {
                c_data.Add((byte)(mu8_totalPacketCount + mu8_ctsPacketCount + 1));

                // The capacity of 8 acts as the frame size: one sequence byte plus 7 payload
                // bytes.
                while (c_data.Count < c_data.Capacity)
                {
                    // Example: packet 3 (index 2), slot c_data.Count 1 maps to payload byte 14.
                    // Slots past the payload are padded with 0xFF.
                    ushort u16_index = (ushort)(((mu8_totalPacketCount + mu8_ctsPacketCount) * 7) + c_data.Count - 1);
                    if (u16_index >= mc_jMsg.Data.Count)
                    {
                        c_data.Add(0xFF);
                    }
                    else
                    {
                        c_data.Add(mc_jMsg.Data[u16_index]);
                    }
                }

                mc_listMsgs.Add(new J1939Msg(PgnDt, mc_jMsg.Dest, mc_jMsg.Src, c_data, DefaultPriority));
                // Clearing keeps the capacity at 8, which the inner loop relies on as the frame
                // length; the queued message took its own copy through ToList.
                c_data.Clear();

                ++mu8_ctsPacketCount;
            }
        }

        public abstract bool Process(J1939Msg oc_msg = null);
        public abstract J1939Msg GetResult();
    }

    internal class J1939ConnectionCompare : IComparer<J1939Msg>
    {
        /// <summary>
        /// Orders by source, then destination, matching how connections are keyed per address pair.
        /// </summary>
        public int Compare(J1939Msg oc_first, J1939Msg oc_second)
        {
            if (oc_first.Src < oc_second.Src)
            {
                return -1;
            }
            if (oc_first.Src > oc_second.Src)
            {
                return 1;
            }
            if (oc_first.Dest < oc_second.Dest)
            {
                return -1;
            }
            if (oc_first.Dest > oc_second.Dest)
            {
                return 1;
            }
            return 0;
        }
    }

    internal class J1939Rx: J1939Connection
    {
        public J1939Rx(J1939Msg oc_msg) : base(oc_msg.Src, oc_msg.Dest)
        {
            if (!IsRxStart(oc_msg))
            {
                // needs to be a start message for a new connection
                mq_aborted = true;
            }
            else
            {
                // Announce layout: bytes 1-2 little-endian total size, byte 3 packet count, byte 4
                // burst limit, bytes 5-6 group number, byte 7 page.
                mu16_maxBytes = oc_msg.Data[2];
                mu16_maxBytes <<= 8;
                mu16_maxBytes |= oc_msg.Data[1];
                
                mu8_maxPackets = oc_msg.Data[3];
                mu8_ctsLimit = oc_msg.Data[4];

                ushort u16_pgn = oc_msg.Data[6];
                u16_pgn <<= 8;
                u16_pgn |= oc_msg.Data[5];

                byte u8_page = oc_msg.Data[7];

                mc_jMsg = new J1939Msg(u16_pgn, oc_msg.Src, oc_msg.Dest, null, oc_msg.Priority, u8_page);

                // Each packet carries 7 bytes, so a size above 7 times the count cannot be
                // delivered. Example: 15 bytes in 2 packets is rejected.
                if (mu16_maxBytes > 7 * mu8_maxPackets)
                {
                    // announced byte count does not fit into the announced packet count
                    mq_aborted = true;
                }
                else if (oc_msg.Dest != J1939Msg.AddrBcast)
                {
                    // A broadcast announce gets no clear-to-send; the sender streams without
                    // handshake.
                    SendCtS();
                }
            }
        }


        public override bool Process(J1939Msg oc_msg = null)
        {
            bool q_proc = false;
            if(!IsAborted)
            {
                if(oc_msg != null)
                {
                    if(IsConnection(oc_msg) && oc_msg.Dest == mu8_dest && oc_msg.Src == mu8_src)
                    {
                        q_proc = true;

                        if(oc_msg.Pgn == PgnDt)
                        {
                            if(!IsComplete)
                            {
                                // Only the next in-sequence packet is accepted, and duplicates or
                                // gaps are dropped silently. Packets are numbered 1..N across all
                                // bursts; mu8_ctsPacketCount counts the current burst only.
                                if(oc_msg.Data[0] == mu8_totalPacketCount + 1)
                                {
                                    ++mu8_ctsPacketCount;
                                    ++mu8_totalPacketCount;

                                    int i_max = 8;

                                    if(IsComplete)
                                    {
                                        if(mu8_dest != J1939Msg.AddrBcast)
                                        {
                                            SendAck();
                                        }

                                        // On the last packet the padding is trimmed. Example: 10
                                        // bytes in 2 packets gives 14 - 10 = 4 pad bytes, so only
                                        // 3 bytes are taken from the final frame.
                                        i_max -= 7 * mu8_maxPackets - mu16_maxBytes;                                        
                                    }
                                    else if(mu8_ctsPacketCount == mu8_ctsLimit)
                                    {
                                        mu8_ctsPacketCount = 0;
                                        if (mu8_dest != J1939Msg.AddrBcast)
                                        {
                                            SendCtS();
                                        }
                                    }

                                    for(int i = 1; i < i_max; i++)
                                    {
                                        mc_jMsg.Add(oc_msg.Data[i]);
                                    }
                                }


                            }
                        }
                        else if(oc_msg.Pgn == PgnCm)
                        {
                            if(oc_msg.Data[0] == CmAbort)
                            {
                                mq_aborted = true;
                            }
                        }
                    }
                }
            }

            return q_proc;
        }

        public override J1939Msg GetResult()
        {
            if(IsComplete)
            {
                return mc_jMsg; // possible to call repeatedly - the same message is returned each time
            }

            return null;
        }
    }

    internal class J1939Tx : J1939Connection
    {
        public J1939Tx(J1939Msg oc_msg): base(oc_msg.Src, oc_msg.Dest)
        {
            mc_jMsg = oc_msg;

            // 255 packets is the most a byte count allows, and 255 times 7 is 1785.
            if (oc_msg.Data.Count > 1785) // 255 packets of 7 bytes
            {
                mq_aborted = true;
            }
            else
            {
                mu16_maxBytes = (ushort)mc_jMsg.Data.Count;
                // Example: 10 bytes gives (10 + 6) / 7 = 2 packets.
                mu8_maxPackets = (byte)((mu16_maxBytes + 6) / 7); // always round up on message count
                mu8_ctsLimit = 255; // no burst limit until the recipient sets one

                // The handler queues the message as the peer sees it (source and destination
                // swapped, so replies match its connection key), so Src is the real destination:
                // a message to broadcast takes the announce path, any other the request-to-send.
                if (oc_msg.Src != J1939Msg.AddrBcast)
                {
                    SendRts();
                }
                else
                {
                    SendBam();
                    // Broadcast mode queues every packet at once, because the limit of 255 covers
                    // all packets. It then marks the transfer complete, since no replies come.
                    SendDtBurst();
                    mu8_totalPacketCount = mu8_maxPackets;
                }
            }
        }

        public override bool Process(J1939Msg oc_msg = null)
        {
            bool q_proc = false;
            if (!IsAborted)
            {
                if (oc_msg != null)
                {
                    if (IsConnection(oc_msg) && oc_msg.Dest == mu8_dest && oc_msg.Src == mu8_src)
                    {
                        q_proc = true;

                        if(oc_msg.Pgn == PgnCm)
                        {
                            if(!IsComplete)
                            {
                                if(oc_msg.Data[0] == CmCts)
                                {
                                    ushort u16_pgn = oc_msg.Data[6];
                                    u16_pgn <<= 8;
                                    u16_pgn |= oc_msg.Data[5];

                                    // A clear-to-send is honoured only if its page and group
                                    // number match the message being sent.
                                    if (oc_msg.Data[7] == mc_jMsg.Page && u16_pgn == mc_jMsg.Pgn)
                                    {
                                        mu8_ctsLimit = oc_msg.Data[1]; // recipient overwrites cts limit value
                                        // The receiver's 1-based next sequence becomes the 0-based
                                        // starting offset for the burst.
                                        mu8_totalPacketCount = (byte)(oc_msg.Data[2] - 1); // -1 because first packet is expected

                                        SendDtBurst();
                                    }
                                }
                                else if(oc_msg.Data[0] == CmEom)
                                {
                                    mu8_totalPacketCount = mu8_maxPackets; // receiver thinks it's finished - can end the connection now
                                }
                                else if(oc_msg.Data[0] == CmAbort)
                                {
                                    mq_aborted = true;
                                }
                            }
                        }
                    }
                }
            }

            return q_proc;
        }

        public override J1939Msg GetResult()
        {
            return null; // tx does not produce a result message
        }
    }
}
