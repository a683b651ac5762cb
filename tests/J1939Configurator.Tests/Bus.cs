using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CANIO;
using J1939;
using Xunit;

// One adapter stand-in serves every test, so the tests take the bus one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace J1939Configurator.Tests
{
    /// <summary>
    /// The program's side joined as the window joins it (CANHandler with the default driver,
    /// Bitrate(250), J1939Handler at 0xF9), and the other nodes of the bus through the driver
    /// stand-in's test exports.
    /// </summary>
    public sealed class Bus : IDisposable
    {
        public const byte Us = 0xF9;

        [DllImport("stwpeak2.dll")]
        private static extern int CANstub_Put(ref CANMsg_ext ot_msg);

        [DllImport("stwpeak2.dll")]
        private static extern int CANstub_Take(out CANMsg_ext ot_msg);

        public readonly CANHandler Can;
        public readonly J1939Handler J1939;

        public Bus()
        {
            Can = new CANHandler("stwpeak2.dll");
            Assert.True(Can.Bitrate(250));
            J1939 = new J1939Handler(Us, Can);
            // Frames left by an earlier test are dropped.
            while (Take() != null) { }
            Can.Cycle();
            while (Can.GetMessage() != null) { }
        }

        public void Dispose()
        {
            Can.Close();
        }

        /// <summary>
        /// Another node puts a single frame on the bus.
        /// </summary>
        public static void Put(CANMsg oc_msg)
        {
            CANMsg_ext t_raw = oc_msg.Raw();
            Assert.Equal(0, CANstub_Put(ref t_raw));
        }

        public static void Put(J1939Msg oc_msg)
        {
            Put(oc_msg.GetMessage());
        }

        public static void Put(ushort ou16_pgn, byte ou8_src, params byte[] oau8_data)
        {
            Put(new J1939Msg(ou16_pgn, ou8_src, J1939Msg.AddrBcast, oau8_data));
        }

        /// <summary>
        /// The next frame the program sent, or null.
        /// </summary>
        public static CANMsg Take()
        {
            return (CANstub_Take(out CANMsg_ext t_raw) == 0) ? new CANMsg(ref t_raw) : null;
        }

        public static J1939Msg TakeJ1939()
        {
            CANMsg c_msg = Take();
            return (c_msg == null) ? null : new J1939Msg(c_msg);
        }

        /// <summary>
        /// Every frame the program sent so far.
        /// </summary>
        public static List<J1939Msg> TakeAll()
        {
            List<J1939Msg> c_list = new List<J1939Msg>();
            for (J1939Msg c_msg = TakeJ1939(); c_msg != null; c_msg = TakeJ1939())
            {
                c_list.Add(c_msg);
            }
            return c_list;
        }

        /// <summary>
        /// One pass of the window's timer: Cycle, then every message it queued.
        /// </summary>
        public List<J1939Msg> Cycle()
        {
            J1939.Cycle();
            List<J1939Msg> c_list = new List<J1939Msg>();
            for (J1939Msg c_msg = J1939.GetMessage(); c_msg != null; c_msg = J1939.GetMessage())
            {
                c_list.Add(c_msg);
            }
            return c_list;
        }

        /// <summary>
        /// A node sends a long message by the transport protocol: to us by RTS/CTS, announcing at
        /// most ou8_burst packets per CTS and sending the packets each CTS asks for, or to all by
        /// BAM. The CTS frames go to oc_cts when given. Returns what the program queued once the
        /// transfer ended.
        /// </summary>
        public List<J1939Msg> Transfer(byte ou8_node, ushort ou16_pgn, IList<byte> oc_data, bool oq_broadcast = false,
            byte ou8_burst = 0xFF, List<J1939Msg> oc_cts = null)
        {
            byte u8_dest = oq_broadcast ? J1939Msg.AddrBcast : Us;
            byte u8_packets = (byte)((oc_data.Count + 6) / 7);
            Put(new J1939Msg(0xEC00, ou8_node, u8_dest, new byte[]
            {
                (byte)(oq_broadcast ? 0x20 : 0x10), (byte)oc_data.Count, (byte)(oc_data.Count >> 8), u8_packets, ou8_burst,
                (byte)ou16_pgn, (byte)(ou16_pgn >> 8), 0
            }, 7));
            List<J1939Msg> c_result = Cycle();
            J1939Msg c_reply;
            int sn_ctsCount = 0;
            for (c_reply = oq_broadcast ? null : TakeJ1939(); c_reply != null && c_reply.Data[0] == 0x11; c_reply = TakeJ1939())
            {
                oc_cts?.Add(c_reply);
                sn_ctsCount++;
                PutPackets(ou8_node, u8_dest, oc_data, c_reply.Data[2] - 1, c_reply.Data[1]);
                c_result.AddRange(Cycle());
            }
            if (oq_broadcast)
            {
                PutPackets(ou8_node, u8_dest, oc_data, 0, u8_packets);
                c_result.AddRange(Cycle());
            }
            else
            {
                Assert.Equal((u8_packets + ou8_burst - 1) / ou8_burst, sn_ctsCount);
                Assert.NotNull(c_reply);
                Assert.Equal(0x13, c_reply.Data[0]);
            }
            return c_result;
        }

        /// <summary>
        /// DT frames of packets osn_first (0-based) onwards, osn_count of them.
        /// </summary>
        private static void PutPackets(byte ou8_node, byte ou8_dest, IList<byte> oc_data, int osn_first, int osn_count)
        {
            for (int i = osn_first; i < osn_first + osn_count; i++)
            {
                IEnumerable<byte> c_chunk = oc_data.Skip(i * 7).Take(7).Concat(Enumerable.Repeat((byte)0xFF, 7)).Take(7);
                Put(new J1939Msg(0xEB00, ou8_node, ou8_dest, new[] { (byte)(i + 1) }.Concat(c_chunk), 7));
            }
        }

        /// <summary>
        /// The node's side of a long message the program sends: takes the RTS, answers with one
        /// CTS for every packet and returns the data of the DT frames.
        /// </summary>
        public List<byte> Receive(byte ou8_node, ushort ou16_pgn)
        {
            Cycle();
            Cycle();
            J1939Msg c_rts = TakeJ1939();
            Assert.Equal(0x10, c_rts.Data[0]);
            Assert.Equal(ou16_pgn, (ushort)(c_rts.Data[5] | (c_rts.Data[6] << 8)));
            int sn_bytes = c_rts.Data[1] | (c_rts.Data[2] << 8);
            byte u8_packets = c_rts.Data[3];
            Put(new J1939Msg(0xEC00, ou8_node, Us, new byte[] { 0x11, u8_packets, 1, 0xFF, 0xFF, (byte)ou16_pgn, (byte)(ou16_pgn >> 8), 0 }, 7));
            Cycle();
            List<byte> c_data = new List<byte>();
            foreach (J1939Msg c_dt in TakeAll().Where(c_msg => c_msg.Pgn == 0xEB00))
            {
                Assert.Equal(ou8_node, c_dt.Dest);
                c_data.AddRange(c_dt.Data.Skip(1));
            }
            Assert.Equal(u8_packets * 7, c_data.Count);
            return c_data.Take(sn_bytes).ToList();
        }
    }
}
