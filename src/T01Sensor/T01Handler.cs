using System;
using System.Diagnostics;

namespace T01Sensor
{
    public class T01Handler
    {
        #region Protocol PGNs

        // The T01 answers on the same request PGNs as the SELRIVAN, so one request reaches either
        // device and the reply decides which handler takes it.
        private const ushort PgnConfig = 0xEF00;
        private const ushort PgnInfo = 0xFF69;

        private const byte AddressMax = 0xFD;
        private const byte AddressNull = 0xFE;

        #endregion Protocol PGNs

        #region IVar

        byte mu8_src;

        T01Config mc_config;

        T01Info mc_info;

        // Temperature in thousandths of a °C, valid while mq_temped
        Int32 ms32_tempMilliC;
        bool mq_temped;
        Stopwatch mc_watchTemp = new Stopwatch();

        #endregion IVar

        #region Construction or Destruction

        public T01Handler(byte ou8_src = 0)
        {
            Src = ou8_src;
        }

        #endregion Construction or Destruction

        #region Process Received J1939
        /// <summary>
        /// Takes one received frame from this sensor's source address: its configuration, its
        /// information, or, once configured, the temperature PG that the configuration describes.
        /// The return value says whether it was taken; a null frame, or one from another node,
        /// changes nothing and returns false.
        /// </summary>
        public bool Process(J1939.J1939Msg oc_jMsg = null)
        {
            bool q_processed = false;

            if ((oc_jMsg != null) && (oc_jMsg.Src == Src))
            {
                if (IsT01Config(oc_jMsg))
                {
                    mc_config = new T01Config(oc_jMsg.Data);
                    q_processed = true;
                }
                else if (IsT01Info(oc_jMsg))
                {
                    mc_info = new T01Info(oc_jMsg.Data);
                    q_processed = true;
                }
                else if (IsConfigured && (oc_jMsg.Pgn == Config.PgPgn))
                {
                    q_processed = true;

                    // The raw value is SpnLen bytes little-endian from PgStartByte. A frame too
                    // short for it, or a zero denominator, gives no reading.
                    if ((oc_jMsg.Data.Count >= Config.PgStartByte + Config.SpnLen) && (Config.SpnScalingDen != 0))
                    {
                        long s64_raw = 0;
                        for (int sn_byte = Config.SpnLen - 1; sn_byte >= 0; sn_byte--)
                        {
                            s64_raw = (s64_raw << 8) | oc_jMsg.Data[Config.PgStartByte + sn_byte];
                        }

                        // Example: Num 125, Den 4, offset 273000 and raw 10000 give 39500, which
                        // is 39.5 °C.
                        ms32_tempMilliC = (Int32)((s64_raw * Config.SpnScalingNum / Config.SpnScalingDen) - Config.SpnOffset);
                        mq_temped = true;

                        mc_watchTemp.Restart();
                    }
                }
            }

            return q_processed;
        }
        #endregion Process Received J1939

        #region Request Methods
        /// <summary>
        /// Asks the node at Src for its configuration. The reply is accepted only once it arrives
        /// and passes IsT01Config, so the bool returned here only says the request was sent.
        /// </summary>
        public bool RequestConfig(J1939.J1939Handler oc_j1939)
        {
            return oc_j1939.Request(PgnConfig, Src, 0);
        }

        public bool RequestInfo(J1939.J1939Handler oc_j1939)
        {
            return oc_j1939.Request(PgnInfo, Src, 0);
        }
        #endregion

        #region Control Methods
        /// <summary>
        /// Needs a configuration to be present first and returns false without sending anything
        /// otherwise. The block goes out by the transport protocol, so true means it was queued.
        /// </summary>
        public bool Sendconfig(J1939.J1939Handler oc_j1939)
        {
            return IsConfigured && oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, Config.Data()));
        }
        #endregion Control Methods

        #region Recognition Methods

        /// <summary>
        /// Only a 39-byte frame starting with 0x40 counts as a configuration reply, so the
        /// SELRIVAN's 172-byte block on the same PGN never matches.
        /// </summary>
        static public bool IsT01Config(J1939.J1939Msg oc_jMsg)
        {
            return (oc_jMsg.Pgn == PgnConfig) && (oc_jMsg.Data.Count == T01Config.Count) && (oc_jMsg.Data[0] == T01Config.Multiplexer);
        }

        static public bool IsT01Info(J1939.J1939Msg oc_jMsg)
        {
            return (oc_jMsg.Pgn == PgnInfo) && (oc_jMsg.Data.Count == T01Info.Count);
        }

        #endregion Recognition Methods

        #region Public Properties

        /// <summary>
        /// Changing the address drops any stored configuration, since it belonged to the previous
        /// node. Values above 0xFD are clamped to 0xFD, so the null and global addresses can never
        /// be chosen.
        /// </summary>
        public byte Src
        {
            get { return mu8_src; }
            set
            {
                if (mu8_src != value)
                {
                    Config = null;
                }

                mu8_src = value > AddressMax ? AddressMax : value;
            }
        }

        public bool IsConfigured
        {
            get { return Config != null; }
        }

        public T01Config Config
        {
            get { return mc_config; }
            // A copy is stored; assigning null clears the configuration.
            set { mc_config = (value != null ? new T01Config(value) : null); } // Deep copy
        }

        public bool IsInfoed
        {
            get { return Info != null; }
        }

        public T01Info Info
        {
            get { return mc_info; }
            set { mc_info = (value != null ? new T01Info(value) : null); } // Deep copy
        }

        public bool IsTempGood
        {
            // A reading counts as good while it is younger than twice the configured transmit
            // interval.
            get { return IsConfigured && mq_temped && (mc_watchTemp.ElapsedMilliseconds < (Config.PgTxCycleMs * 2)); }
        }

        public Int16 TempC
        {
            // Whole degrees, truncated toward zero; 0 before any reading.
            get { return (Int16)(ms32_tempMilliC / 1000); }
        }

        public Int16 TempF
        {
            // Uses F = C × 1.8 + 32 on the reading in thousandths, truncated toward zero on the
            // cast. For example, 39.5 °C gives 103 °F.
            get { return (Int16)((ms32_tempMilliC * 0.0018) + 32.00); }
        }

        #endregion Public Properties
    }
}
