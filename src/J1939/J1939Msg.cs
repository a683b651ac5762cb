using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace J1939
{
    /// <summary>
    /// Holds one parameter-group message with an unbounded data list; payloads over 8 bytes have to
    /// go out through a J1939Tx transfer because a single CAN frame carries at most 8 bytes.
    /// </summary>
    public class J1939Msg
    {
        #region Constants
        /// <summary>
        /// Broadcast address (default source/destination)
        /// </summary>
        public const byte AddrBcast = 0xFF;

        /// <summary>
        /// Null address (default source/idle)
        /// </summary>
        public const byte AddrNull = 0xFE;

        /// <summary>
        /// Maximum address
        /// </summary>
        public const byte AddrMax = 0xFD;

        /// <summary>
        /// Default priority
        /// </summary>
        public const byte PriDefault = 6;

        /// <summary>
        /// Maximum priority
        /// </summary>
        public const byte PriMax = 7;

        /// <summary>
        /// Default extended data page
        /// </summary>
        public const byte PageDefault = 0;

        /// <summary>
        /// Maximum extended data page
        /// </summary>
        public const byte PageMax = 3;

        /// <summary>
        /// Maximum pdu1 pgn
        /// </summary>
        public const ushort PDU1Max = 0xEF00;

        /// <summary>
        /// pdu1 mask
        /// </summary>
        public const ushort PDU1Mask = 0xFF00;
        #endregion


        #region Properties

        /// <summary>
        /// Parameter group number
        /// </summary>
        public ushort Pgn
        {
            get { return mu16_pgn; }
        }

        /// <summary>
        /// Source address
        /// </summary>
        public byte Src
        {
            get { return mu8_src; }
        }

        /// <summary>
        /// Destination address
        /// </summary>
        public byte Dest
        {
            get { return mu8_dest; }
        }

        /// <summary>
        /// Priority
        /// </summary>
        public byte Priority
        {
            get { return mu8_priority; }
        }

        /// <summary>
        /// Extended data page
        /// </summary>
        public byte Page
        {
            get { return mu8_page; }
        }

        /// <summary>
        /// Read-only collection of data (up to 8 bytes will be stored on can message)
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            get
            {
                // The wrapper is created once and then tracks mc_data, so later Add calls show
                // through it without rebuilding it.
                if (mc_roData == null)
                {
                    mc_roData = new ReadOnlyCollection<byte>(mc_data);
                }
                return mc_roData;
            }
        }

        /// <summary>
        /// Returns true if this message will be formatted as a CANMsg (with 8 or less data bytes)
        /// </summary>
        internal bool IsCANMsg { get { return mc_data.Count <= 8; } }
                
        /// <summary>
        /// Returns true if all fields are within valid ranges
        /// </summary>
        internal bool IsValid
        {
            get
            {
                // The source may not be the broadcast address, and the destination may not be the
                // null address. A PDU1 group must have a zero low byte, and a PDU2 message must be
                // addressed to broadcast.
                return mu8_src != AddrBcast && mu8_dest != AddrNull && mu8_page <= PageMax && mu8_priority <= PriMax &&
                    (IsPDU1 ? ((mu16_pgn & PDU1Mask) == mu16_pgn) : (mu8_dest == AddrBcast));
            }
        }

        /// <summary>
        /// Returns true if this message uses the PDU1 specification, false if PDU2
        /// </summary>
        internal bool IsPDU1 { get { return (mu16_pgn & PDU1Mask) <= PDU1Max; } }
        #endregion


        #region Private Members


        /// <summary>
        /// Parameter group number
        /// </summary>
        private ushort mu16_pgn;

        /// <summary>
        /// source address
        /// </summary>
        private byte mu8_src;

        /// <summary>
        /// destination address
        /// </summary>
        private byte mu8_dest;
        
        /// <summary>
        /// Priority
        /// </summary>
        private byte mu8_priority;

        /// <summary>
        /// Extended data page
        /// </summary>
        private byte mu8_page;

        /// <summary>
        /// Contained data
        /// </summary>
        private List<byte> mc_data = new List<byte>();

        /// <summary>
        /// Read only collection of the data
        /// </summary>
        private ReadOnlyCollection<byte> mc_roData = null;

        #endregion


        #region Constructors


        /// <summary>
        /// constructor from can message
        /// </summary>
        /// <param name="oc_msg"></param>
        internal J1939Msg(CANIO.CANMsg oc_msg)
        {
            // A non-extended frame is marked invalid through the source and destination alone, so
            // IsValid fails. The PGN, page, priority and data stay at their defaults.
            if (!oc_msg.Ext) // standard CAN identifiers do not fit into J1939
            {
                mu8_src = AddrBcast;
                mu8_dest = AddrNull;
            }
            else
            {
                // Extended identifier layout: bits 0-7 source, 8-15 PDU specific, 16-23 PDU
                // format, 24-25 page, 26-28 priority.
                mu8_src = (byte)(oc_msg.Id);
                mu8_dest = (byte)(oc_msg.Id >> 8);
                // The PDU format byte decides PDU1 or PDU2, so IsPDU1 has to be evaluated only
                // after the PGN has its high byte set here.
                mu16_pgn = (ushort)((oc_msg.Id >> 8) & PDU1Mask);

                // Example: identifier 0x18FECA00 gives PDU format 0xFE (above 0xEF), so the PGN
                // becomes 0xFECA and the destination becomes broadcast.
                if (!IsPDU1)
                {
                    mu16_pgn |= mu8_dest; // mu8_dest is PDU2 group extension
                    mu8_dest = AddrBcast; // no destination address on pdu2
                }

                mu8_page = (byte)(oc_msg.Id >> 24 & 0x03);
                mu8_priority = (byte)(oc_msg.Id >> 26 & 0x7);
                Add(oc_msg.Data);
            }            
        }

        public J1939Msg
        (
            ushort ou16_pgn = 0xFFFF, byte ou8_src = AddrNull, byte ou8_dest = AddrBcast, IEnumerable<byte> oc_data = null, 
            byte ou8_priority = PriDefault, byte ou8_page = PageDefault
        )
        {
            mu16_pgn = ou16_pgn;
            mu8_src = ou8_src;
            mu8_dest = ou8_dest;

            if (oc_data != null)
            {
                mc_data = oc_data.ToList();
            }

            // Priority and page are masked to their 3 and 2 bit fields so GetMessage cannot spill
            // into neighbouring identifier bits.
            mu8_priority = (byte)(ou8_priority & 0x07);
            mu8_page = (byte)(ou8_page & 0x03);
        }

        public J1939Msg(J1939Msg oc_copy)
        {
            mu16_pgn = oc_copy.mu16_pgn;
            mu8_src = oc_copy.mu8_src;
            mu8_dest = oc_copy.mu8_dest;
            mu8_page = oc_copy.mu8_page;
            mu8_priority = oc_copy.mu8_priority;
            // The data list is duplicated, so changing the copy never changes the original; the
            // read-only wrapper is rebuilt lazily for the copy.
            mc_data = oc_copy.mc_data.ToList();
        }
        #endregion


        #region Methods


        /// <summary>
        /// adds another list of bytes to this J1939 message
        /// </summary>
        /// <param name="oc_data"></param>
        internal void Add(IEnumerable<byte> oc_data)
        {
            mc_data.AddRange(oc_data);
        }

        /// <summary>
        /// adds another byte of data to this J1939 message.
        /// </summary>
        /// <param name="u8_data"></param>
        internal void Add(byte u8_data)
        {
            mc_data.Add(u8_data);
        }

        /// <summary>
        /// returns a can message representing this J1939 message.
        /// </summary>
        /// <returns></returns>
        public CANIO.CANMsg GetMessage()
        {
            // The identifier is built high bits first: priority, page, then the 16-bit PGN, with
            // the destination ORed into the low byte only for PDU1, then the source appended.
            // Example: priority 6, page 0, PGN 0xEF00, dest 0x21, src 0x80 gives 0x18EF2180.
            uint dword = mu8_priority;
            dword = dword << 2 | mu8_page;
            dword = dword << 16 | mu16_pgn;

            if (IsPDU1)
            {
                // For PDU1 the PGN low byte is zero on a valid message, so the destination fills
                // it. For PDU2 that byte is already the group extension.
                dword |= mu8_dest;
            }

            dword = dword << 8 | mu8_src;

            // Every byte of mc_data is handed to the CAN frame; callers should check IsCANMsg
            // first, because longer data does not fit one frame.
            return new CANIO.CANMsg(dword, true, mc_data);
        }

        public override string ToString()
        {
            string c_str = mu8_priority.ToString() + " " +
                mu8_page.ToString() + " " +
                mu16_pgn.ToString("X").PadLeft(4, '0');

            if(IsPDU1)
            {
                c_str += " " + mu8_dest.ToString("X").PadLeft(2, '0');
            }
            else
            {
                // Three spaces keep the columns aligned with the space and two hex digits a PDU1
                // destination uses.
                c_str += "   "; // three spots
            }

            c_str += " " + mu8_src.ToString("X").PadLeft(2, '0') + " |";

            foreach(byte u8 in mc_data)
            {
                c_str += " " + u8.ToString("X").PadLeft(2, '0');
            }

            return c_str;
        }

        /// <summary>
        /// Reads characters from ou32_startIndex up to a '*' terminator and returns the index just
        /// past it. Zero means no terminator was found, and the partial text is still returned. A
        /// start of zero is indistinguishable from that failure result.
        /// </summary>
        public uint ASCIIGrabber(uint ou32_startIndex, ref string oc_resultString)
        {
            string c_thisString = "";

            uint u32_index = ou32_startIndex;
            while (u32_index < mc_data.Count)
            {
                if (mc_data[(int)u32_index] == '*')
                {
                    break;
                }

                c_thisString += ((char)mc_data[(int)u32_index]).ToString();
                ++u32_index;
            }

            oc_resultString = c_thisString;
            if (u32_index < mc_data.Count)
            {
                return u32_index + 1; // new start index
            }
            return 0; // string ended without terminator before end of message
        }
        #endregion
    }
}
