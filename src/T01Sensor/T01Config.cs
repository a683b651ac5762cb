namespace T01Sensor
{
    #region USING

    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    ///     The T01 temperature sensor's configuration: its identity, its network settings and the
    ///     parameter group in which it transmits its temperature.
    /// </summary>
    public class T01Config
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 39;

        /// <summary>
        ///     Multiplexer index which the configuration parameters are sent at and expected from.
        /// </summary>
        public const byte Multiplexer = 0x40;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        private byte mu8_netNode;
        private byte mu8_pgPriority;
        private ushort mu16_pgPgn;
        private byte mu8_pgPage;
        private byte mu8_pgDest;
        private byte mu8_pgDlc;
        private byte mu8_pgStartByte;
        private uint mu32_spnNumber;
        private byte mu8_spnLen;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the T01 configuration class.
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Data shorter than <see cref="Count" /> is padded with zeroes.
        /// </param>
        public T01Config(IEnumerable<byte> oc_data = null)
        {
            // Check if there is data.
            if (oc_data != null)
            {
                // Byte layout, little-endian: 0 multiplexer, 1-4 Id, 5 Index, 6 NetMgmt, 7 NetNode,
                // 8 NetAddrRange, 9 PgPriority, 10-11 PgPgn, 12 PgPage, 13 PgDest, 14-15
                // PgTxCycleMs, 16 PgDlc, 17 PgStartByte, 18-21 SpnNumber, 22 SpnLen, 23-24
                // SpnScalingNum, 25-26 SpnScalingDen, 27-30 SpnOffset, 31-34 SpnMinTemp, 35-38
                // SpnMaxTemp.
                byte[] _au8_data = oc_data.Concat(Enumerable.Repeat((byte) 0x00, Count)).Take(Count).ToArray();

                Id = Read(_au8_data, 1, 4);
                Index = _au8_data[5];
                NetMgmt = _au8_data[6];
                NetNode = _au8_data[7];
                NetAddrRange = _au8_data[8];
                PgPriority = _au8_data[9];
                // The PGN goes before the destination, because a PDU2 PGN fixes the destination.
                PgPgn = (ushort) Read(_au8_data, 10, 2);
                PgPage = _au8_data[12];
                PgDest = _au8_data[13];
                PgTxCycleMs = (ushort) Read(_au8_data, 14, 2);
                PgDlc = _au8_data[16];
                PgStartByte = _au8_data[17];
                SpnNumber = Read(_au8_data, 18, 4);
                SpnLen = _au8_data[22];
                SpnScalingNum = (ushort) Read(_au8_data, 23, 2);
                SpnScalingDen = (ushort) Read(_au8_data, 25, 2);
                SpnOffset = Read(_au8_data, 27, 4);
                SpnMinTemp = (int) Read(_au8_data, 31, 4);
                SpnMaxTemp = (int) Read(_au8_data, 35, 4);
            } // if (oc_data != null)
        } // T01Config(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public T01Config(T01Config oc_copy)
        {
            // The fields are copied raw, so no range check or PDU rule runs again.
            Id = oc_copy.Id;
            Index = oc_copy.Index;
            NetMgmt = oc_copy.NetMgmt;
            mu8_netNode = oc_copy.mu8_netNode;
            NetAddrRange = oc_copy.NetAddrRange;
            mu8_pgPriority = oc_copy.mu8_pgPriority;
            mu16_pgPgn = oc_copy.mu16_pgPgn;
            mu8_pgPage = oc_copy.mu8_pgPage;
            mu8_pgDest = oc_copy.mu8_pgDest;
            PgTxCycleMs = oc_copy.PgTxCycleMs;
            mu8_pgDlc = oc_copy.mu8_pgDlc;
            mu8_pgStartByte = oc_copy.mu8_pgStartByte;
            mu32_spnNumber = oc_copy.mu32_spnNumber;
            mu8_spnLen = oc_copy.mu8_spnLen;
            SpnScalingNum = oc_copy.SpnScalingNum;
            SpnScalingDen = oc_copy.SpnScalingDen;
            SpnOffset = oc_copy.SpnOffset;
            SpnMinTemp = oc_copy.SpnMinTemp;
            SpnMaxTemp = oc_copy.SpnMaxTemp;
        } // T01Config(T01Config)

        #endregion CTOR

        #region PUBLIC METHODS

        /// <summary>
        ///     Get the serialized data for this configuration.
        /// </summary>
        /// <returns>
        ///     Byte list of size <see cref="Count" />.
        /// </returns>
        public List<byte> Data()
        {
            List<byte> _c_data = new List<byte>(Count) {Multiplexer};
            Write(_c_data, Id, 4);
            _c_data.AddRange(new List<byte>() {Index, NetMgmt, NetNode, NetAddrRange, PgPriority});
            Write(_c_data, PgPgn, 2);
            _c_data.AddRange(new List<byte>() {PgPage, PgDest});
            Write(_c_data, PgTxCycleMs, 2);
            _c_data.AddRange(new List<byte>() {PgDlc, PgStartByte});
            Write(_c_data, SpnNumber, 4);
            _c_data.Add(SpnLen);
            Write(_c_data, SpnScalingNum, 2);
            Write(_c_data, SpnScalingDen, 2);
            Write(_c_data, SpnOffset, 4);
            Write(_c_data, (uint) SpnMinTemp, 4);
            Write(_c_data, (uint) SpnMaxTemp, 4);
            return _c_data;
        } // Data()

        #endregion PUBLIC METHODS

        #region PRIVATE METHODS

        /// <summary>
        ///     Little-endian value of osn_count bytes from osn_index.
        /// </summary>
        private static uint Read(byte[] oau8_data, int osn_index, int osn_count)
        {
            uint _u32_value = 0;
            for (int _i_byte = osn_count - 1; _i_byte >= 0; _i_byte--)
            {
                _u32_value = (_u32_value << 8) | oau8_data[osn_index + _i_byte];
            }
            return _u32_value;
        }

        /// <summary>
        ///     Appends osn_count bytes of the value, little-endian.
        /// </summary>
        private static void Write(List<byte> oc_data, uint ou32_value, int osn_count)
        {
            for (int _i_byte = 0; _i_byte < osn_count; _i_byte++)
            {
                oc_data.Add((byte) ((ou32_value >> (8 * _i_byte)) & 0xFF));
            }
        }

        #endregion PRIVATE METHODS

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     Unique identification
        /// </summary>
        public uint Id { get; set; }

        /// <summary>
        ///     Cluster index
        /// </summary>
        public byte Index { get; set; }

        /// <summary>
        ///     Address claim (0 off, otherwise on)
        /// </summary>
        public byte NetMgmt { get; set; }

        /// <summary>
        ///     Own address (0 .. 253), the source of the temperature PG.
        /// </summary>
        public byte NetNode
        {
            get { return mu8_netNode; }
            set { mu8_netNode = (value <= J1939.J1939Msg.AddrMax) ? value : mu8_netNode; }
        }

        /// <summary>
        ///     Address range
        /// </summary>
        public byte NetAddrRange { get; set; }

        /// <summary>
        ///     Priority of the temperature PG (0 .. 7).
        /// </summary>
        public byte PgPriority
        {
            get { return mu8_pgPriority; }
            set { mu8_pgPriority = (value <= J1939.J1939Msg.PriMax) ? value : mu8_pgPriority; }
        }

        /// <summary>
        ///     PGN of the temperature PG. A PDU1 PGN (high byte up to 0xEF) drops its low byte,
        ///     which is the destination; a PDU2 PGN sets the destination to broadcast.
        /// </summary>
        public ushort PgPgn
        {
            get { return mu16_pgPgn; }
            set
            {
                if ((value & J1939.J1939Msg.PDU1Mask) <= J1939.J1939Msg.PDU1Max)
                {
                    mu16_pgPgn = (ushort) (value & J1939.J1939Msg.PDU1Mask);
                }
                else
                {
                    mu16_pgPgn = value;
                    mu8_pgDest = J1939.J1939Msg.AddrBcast;
                }
            }
        }

        /// <summary>
        ///     Extended data page of the temperature PG (0 .. 3).
        /// </summary>
        public byte PgPage
        {
            get { return mu8_pgPage; }
            set { mu8_pgPage = (value <= J1939.J1939Msg.PageMax) ? value : mu8_pgPage; }
        }

        /// <summary>
        ///     Destination of the temperature PG. Stays broadcast while the PGN is PDU2.
        /// </summary>
        public byte PgDest
        {
            get { return mu8_pgDest; }
            set { mu8_pgDest = (IsPDU1) ? value : mu8_pgDest; }
        }

        /// <summary>
        ///     Transmit interval of the temperature PG in ms.
        /// </summary>
        public ushort PgTxCycleMs { get; set; }

        /// <summary>
        ///     Data length of the temperature PG (1 .. 8).
        /// </summary>
        public byte PgDlc
        {
            get { return mu8_pgDlc; }
            set { mu8_pgDlc = ((value >= 1) && (value <= 8)) ? value : mu8_pgDlc; }
        }

        /// <summary>
        ///     First byte of the temperature in the PG (0 .. 7).
        /// </summary>
        public byte PgStartByte
        {
            get { return mu8_pgStartByte; }
            set { mu8_pgStartByte = (value <= 7) ? value : mu8_pgStartByte; }
        }

        /// <summary>
        ///     Suspect parameter number of the temperature (19 bits).
        /// </summary>
        public uint SpnNumber
        {
            get { return mu32_spnNumber; }
            set { mu32_spnNumber = (value <= 0x7FFFF) ? value : mu32_spnNumber; }
        }

        /// <summary>
        ///     Length of the temperature in bytes (1 .. 4).
        /// </summary>
        public byte SpnLen
        {
            get { return mu8_spnLen; }
            set { mu8_spnLen = ((value >= 1) && (value <= 4)) ? value : mu8_spnLen; }
        }

        /// <summary>
        ///     Scaling numerator: a bit is SpnScalingNum / SpnScalingDen thousandths of a °C.
        /// </summary>
        public ushort SpnScalingNum { get; set; }

        /// <summary>
        ///     Scaling denominator
        /// </summary>
        public ushort SpnScalingDen { get; set; }

        /// <summary>
        ///     Offset in thousandths of a °C, subtracted from the scaled value.
        /// </summary>
        public uint SpnOffset { get; set; }

        /// <summary>
        ///     Minimum temperature in thousandths of a °C.
        /// </summary>
        public int SpnMinTemp { get; set; }

        /// <summary>
        ///     Maximum temperature in thousandths of a °C.
        /// </summary>
        public int SpnMaxTemp { get; set; }

        /// <summary>
        ///     29-bit identifier of the temperature PG, laid out as J1939Msg lays it out: priority,
        ///     page, PGN, the destination for PDU1 and NetNode as source. Setting it sets all five;
        ///     a part that does not fit its field keeps its old value.
        /// </summary>
        public uint CANId
        {
            get { return new J1939.J1939Msg(PgPgn, NetNode, PgDest, null, PgPriority, PgPage).GetMessage().Id; }
            set
            {
                byte _u8_format = (byte) (value >> 16);
                byte _u8_specific = (byte) (value >> 8);
                PgPriority = (byte) ((value >> 26) & 0x07);
                PgPage = (byte) ((value >> 24) & 0x03);
                PgPgn = (ushort) ((_u8_format << 8) | _u8_specific);
                PgDest = _u8_specific;
                NetNode = (byte) value;
            }
        }

        /// <summary>
        ///     Read-only: the PGN is PDU1, so the PG has a destination.
        /// </summary>
        private bool IsPDU1
        {
            get { return (mu16_pgPgn & J1939.J1939Msg.PDU1Mask) <= J1939.J1939Msg.PDU1Max; }
        }

        #endregion PUBLIC PROPERTIES
    } // class T01Config
} // namespace T01Sensor
