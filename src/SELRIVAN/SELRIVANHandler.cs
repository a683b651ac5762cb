/*
 * Tracks one module on a J1939 bus, picked out by the source address in Src, and drives it through
 * the J1939Handler handed to each call. Process checks each received frame against the static
 * recognisers and replaces the matching stored status object with one built from the frame data.
 * The public properties expose those objects, and stopwatches restarted when frames arrive let
 * IsTempGood and DM1 judge how old they are. Every command goes out on PgnConfig to Src with a
 * leading multiplexer byte. Operate registers with the module, starts it, and runs a background
 * thread that repeats the keep-alive and polls power values until Operate(false) or the finalizer
 * stops it. MBCDM1Text turns a DM1 entry into readable text using a static table keyed by SPN and
 * FMI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SELRIVAN
{
    public class SELRIVANHandler
    {
        #region Protocol PGNs

        /// <summary>
        /// Every registration, keep-alive, start and set command is sent on this PGN, and the
        /// configuration reply is accepted on it; the first data byte, a multiplexer, tells them
        /// apart.
        /// </summary>
        private const ushort PgnConfig = 0xEF00;
        private const ushort PgnInfo = 0xFF69;
        private const ushort PgnTemp = 0xFFE6;
        /// <summary>
        /// Doubled in IsTempGood: once the last temperature frame is older than 10000 ms the
        /// reading counts as stale, though Temp itself is kept.
        /// </summary>
        private const ushort TempIntervalMs = 5000;

        /// <summary>
        /// The registration frame is this byte followed by RegistrationCode, in that order; both
        /// Sendconfig and Operate send it before anything else.
        /// </summary>
        private const byte RegisterMultiplexer = 0x19;
        private const byte RegistrationCode = 0x50;

        /// <summary>
        /// Sleep between passes of the keep-alive loop; the real period is this plus the time spent
        /// sending the keep-alive and any power requests.
        /// </summary>
        private const UInt16 KeepAliveTimeMs = 100;
        /// <summary>
        /// A keep-alive frame is this byte followed by the 16-bit counter, low byte first.
        /// </summary>
        private const byte KeepAliveMultiplexer = 0x1A;

        /// <summary>
        /// The start frame is this single byte, and Operate sends it only after registration and a
        /// first keep-alive have both gone out.
        /// </summary>
        private const byte StartMultiplexer = 0x18;


        /// <summary>
        /// The MFI status PGNs are recognised by PGN alone, with no length check on the data.
        /// </summary>
        private const UInt16 PgnMFICounter = 0xFF2C;
        private const UInt16 PgnMFICurrent = 0xFF3C;
        private const UInt16 PgnMFIFrequency = 0xFF24;
        private const UInt16 PgnMFIDigital = 0xFF23;
        private const UInt16 PgnMFIVoltage = 0xFF34;

        /// <summary>
        /// Each MFI value is built with twice this span, 400 ms.
        /// </summary>
        private const ushort MFIStatusIntervalMs = 200;

        /// <summary>
        /// Full-bridge status PGNs, also recognised by PGN alone.
        /// </summary>
        private const UInt16 PgnFBCurrent = 0xFF21;
        private const UInt16 PgnFBDuty = 0xFF0C;
        private const UInt16 PgnFBStatus = 0xFF66;

        private const UInt16 PgnHBCurrent = 0xFF1E;
        private const UInt16 PgnHBDuty = 0xFF09;
        private const UInt16 PgnHBStatus = 0xFF65;

        /// <summary>
        /// Each full- and half-bridge value is built with twice this span, 400 ms.
        /// </summary>
        private const ushort BridgeStatusIntervalMs = 200;

        private const UInt16 PgnOutputCurrent = 0xFF0E;
        private const UInt16 PgnOutputStatus = 0xFF00;
        private const UInt16 PgnD03Status = 0xFF0F;

        /// <summary>
        /// Output current, output status and D03 values are built with twice this span, 400 ms.
        /// </summary>
        private const ushort OutputStatusIntervalMs = 200;

        /// <summary>
        /// These three PGNs, together with PgnECUHistory, are requested in each power round of the
        /// keep-alive thread, and the replies are stored in mt_outputStatus.
        /// </summary>
        private const UInt16 PgnPowerCurrent = 0xFF68;
        private const UInt16 PgnPowerVoltage = 0xFFE0;
        private const UInt16 PgnSensorVoltage = 0xFD9D;

        /// <summary>
        /// Paces the power rounds in KeepAliveThread; doubled to 2000 ms, it is also the span given
        /// to the power values and the history.
        /// </summary>
        private const ushort PowerStatusIntervalMs = 1000;

        /// <summary>
        /// History is requested in the power round, while ID and software are requested by
        /// RequestSoftware.
        /// </summary>
        private const UInt16 PgnECUHistory = 0xFEB1;
        private const UInt16 PgnECUID = 0xFDC5;
        private const UInt16 PgnECUSoftware = 0xFEDA;

        private const UInt16 PgnDM1 = 0xFECA;
        /// <summary>
        /// Once this much time passes without a DM1 frame, the DM1 getter replaces the stored
        /// status with an empty one.
        /// </summary>
        private const ushort DM1TimeoutMs = 2000;

        /// <summary>
        /// Src is clamped to this value, so the null and global addresses can never be stored as
        /// the module address.
        /// </summary>
        private const byte AddressMax = 0xFD;
        private const byte AddressNull = 0xFE;
        /// <summary>
        /// Target of the periodic power and history requests in KeepAliveThread.
        /// </summary>
        private const byte AddressGlobal = 0xFF;


        /// <summary>
        /// An output switch frame is this byte, then the output index 0 to 2, then 1 for on or 0
        /// for off.
        /// </summary>
        private const byte OutputMultiplexer = 0x10;

        /// <summary>
        /// A half-bridge duty frame has five bytes: multiplexer, bridge index, value low byte,
        /// value high byte and slew byte. The current frame under the next multiplexer uses the
        /// same layout.
        /// </summary>
        private const byte HBridgeDutyMultiplexer = 0x13;
        private const byte HBridgeCurrentMultiplexer = 0x14;

        /// <summary>
        /// The full-bridge frames use the same five-byte layout as the half-bridge ones, but only
        /// bridge indices 0 and 1 are accepted.
        /// </summary>
        private const byte FBridgeDutyMultiplexer = 0x15;
        private const byte FBridgeCurrentMultiplexer = 0x16;



        #endregion Protocol PGNs

        #region IVar

        /// <summary>
        /// Module address; every write goes through Src, so the clamp and the Config reset always
        /// apply.
        /// </summary>
        byte mu8_src;

        /// <summary>
        /// The last configuration, either from a received reply or from the Config setter; while it
        /// is null, Sendconfig sends nothing.
        /// </summary>
        SELRIVANConfig mc_config;

        /// <summary>
        /// The last info reply; null until one is processed or Info is set.
        /// </summary>
        SELRIVANInfo mc_info;

        // Temperature
        SELRIVANTemp mc_temp;
        /// <summary>
        /// Restarted at construction and on each temperature frame; IsTempGood compares its elapsed
        /// time with twice TempIntervalMs.
        /// </summary>
        Stopwatch mc_watchTemp = new Stopwatch();

        /// <summary>
        /// Sent in every keep-alive frame. Operate resets it to 0 at start, and it is incremented
        /// only after a successful send. As a ushort in the default unchecked context, it wraps
        /// from 65535 to 0.
        /// </summary>
        UInt16 mu16_keepAliveCounter;

        /// <summary>
        /// Non-null exactly while the module is operating. IsOperating tests it and the keep-alive
        /// thread sends through it. Operate sets it just before starting the thread and clears it
        /// only after the thread has been joined.
        /// </summary>
        J1939.J1939Handler mc_operateJ1939;
        /// <summary>
        /// Created anew for each Operate(true) that succeeds; joined on stop and in the finalizer.
        /// </summary>
        Thread mc_threadKeepAlive;
        /// <summary>
        /// Setting it makes the keep-alive thread leave its loop; Operate resets it after the join
        /// so the next session's thread is not stopped at once.
        /// </summary>
        ManualResetEvent mc_shutdownKeepAlive = new ManualResetEvent(false);
        /// <summary>
        /// Created in the set state, so the thread's WaitOne at the top of each pass returns
        /// immediately; if it were reset, the thread would block before its next pass.
        /// </summary>
        ManualResetEvent mc_pauseKeepAlive = new ManualResetEvent(true);

        // DM1
        J1939.J1939DM1Status mc_dm1Status = new J1939.J1939DM1Status();
        /// <summary>
        /// Restarted at construction and on each DM1 frame; the DM1 getter measures its elapsed
        /// time against DM1TimeoutMs.
        /// </summary>
        Stopwatch mc_watchDm1 = new Stopwatch();

        // MFI Status
        MBCMFIOperatingStatus mt_mfiStatus = new MBCMFIOperatingStatus()
        {
            c_counter = new MBCMFIU16Value(),
            c_current = new MBCMFICurrent(),
            c_frequency = new MBCMFIU16Value(),
            c_digital = new MBCMFIStatusValue(),
            c_voltage = new MBCMFIVoltage()
        };

        /// <summary>
        /// Shared by all instances and exposed read-only through BridgeStatusText. It has positions
        /// 0 to 6: 0 Off, 1 Positive, 2 Negative, 3 to 5 Unknown, and 6 Error.
        /// </summary>
        static List<string> mc_bridgeStatusText = new List<string>()
        {
            "Off",
            "Positive",
            "Negative",
            "Unknown",
            "Unknown",
            "Unknown",
            "Error"
        };
        /// <summary>
        /// Built on the first read of BridgeStatusText and reused after that.
        /// </summary>
        ReadOnlyCollection<string> mc_roBridgeStatusText;

        // Bridge Status
        SELRIVANBridgeOperatingStatus mt_bridgeStatus = new SELRIVANBridgeOperatingStatus()
        {
            c_fbCurrent = new MBCFBBridgeCurrent(),
            c_fbDuty = new MBCFBBridgeDuty(),
            c_fbStatus = new MBCFBBridgeStatus(),
            c_hbCurrent = new MBCHBBridgeCurrent(),
            c_hbDuty = new MBCHBBridgeDuty(),
            c_hbStatus = new MBCHBBridgeStatus()
        };

        // Outputs Status
        SELRIVANOutputOperatingStatus mt_outputStatus = new SELRIVANOutputOperatingStatus()
        {
            c_outputCurrent = new SELRIVANOutputCurrent(),
            c_outputStatus = new SELRIVANOutputStatus(),
            c_d03Status = new MBCD03Status(),
            c_powerCurrent = new SELRIVANPowerCurrent(),
            c_powerVoltage = new SELRIVANPowerVoltage(),
            c_sensorVoltage = new SELRIVANSensorVoltage(),
            c_history = new SELRIVANHistory()
        };
        /// <summary>
        /// Paces the power rounds in KeepAliveThread. It starts in the constructor, so the first
        /// round goes out on the first loop pass once 1000 ms have passed since construction.
        /// </summary>
        Stopwatch mc_watchPower = new Stopwatch();

        /// <summary>
        /// When an ID frame arrives, this is replaced with an object built from the whole message,
        /// not only its data; the same applies to software below.
        /// </summary>
        MBCECUID mc_ecuId = new MBCECUID();
        MBCECUSoftware mc_ecuSoftware = new MBCECUSoftware();

        #endregion IVar

        #region Construction or Destruction

        /// <summary>
        /// The address defaults to 0, and assigning it through Src applies the clamp. All three
        /// stopwatches start here, so their age checks count from construction until the first
        /// matching frame arrives.
        /// </summary>
        public SELRIVANHandler(byte ou8_src = 0)
        {
            Src = ou8_src;
            
            mc_watchTemp.Restart();
            mc_watchDm1.Restart();
            mc_watchPower.Restart();
        }

        /// <summary>
        /// If the object is finalized while still operating, this signals the keep-alive thread and
        /// waits for it to finish its current pass.
        /// </summary>
        ~SELRIVANHandler()
        {
            if (IsOperating)
            {
                mc_shutdownKeepAlive.Set();

                mc_threadKeepAlive.Join();
            }
        }
        #endregion Construction or Destruction

        #region Process Received J1939
        /// <summary>
        /// Routes one received frame into the matching status field. A frame counts only if it
        /// comes from this module's source address and its PGN is one listed in IsSELRIVANUs; the return
        /// value says whether it was taken. A null frame, or one from another node, leaves every
        /// field unchanged and returns false.
        /// </summary>
        public bool Process(J1939.J1939Msg oc_jMsg = null)
        {
            // Stays false for a null frame or an unrecognised one, so callers can try other
            // handlers with the same frame.
            bool q_processed = false;
            
            // IsSELRIVANUs runs the same recognisers as the chain below, so any frame that passes here
            // lands in exactly one branch. A new PGN has to be added to both places, or it is
            // either dropped here or accepted with no branch to store it.
            if ((oc_jMsg != null) && IsSELRIVANUs(oc_jMsg))
            {
                // Set before the branch chain runs, so the result is true for every frame that
                // IsSELRIVANUs accepts.
                q_processed = true;
                
                // Temp, Info and Config come first. Their recognisers also check the data length,
                // and for Config the first byte, so a frame of the wrong size on those PGNs is
                // refused at the gate above.
                if (IsSELRIVANTemp(oc_jMsg))
                {
                    mc_temp = new SELRIVANTemp(oc_jMsg.Data);

                    // The age for IsTempGood is counted from this point; setting Temp through its
                    // property does not restart this stopwatch.
                    mc_watchTemp.Restart();
                }
                else if (IsSELRIVANInfo(oc_jMsg))
                {
                    mc_info = new SELRIVANInfo(oc_jMsg.Data);
                }
                else if (IsSELRIVANConfig(oc_jMsg))
                {
                    mc_config = new SELRIVANConfig(oc_jMsg.Data);
                }
                else if (IsMBCDM1(oc_jMsg))
                {
                    // Built from the frame data; the stopwatch restart that follows keeps the DM1
                    // getter from clearing it for the next 2000 ms.
                    mc_dm1Status = new J1939.J1939DM1Status(oc_jMsg.Data);

                    mc_watchDm1.Restart();
                }
                else if (IsMBCMFICounter(oc_jMsg))
                {
                    // Each MFI branch replaces only its own field, built with a span of 2 × 200 =
                    // 400 ms; the other MFI fields keep their earlier objects.
                    mt_mfiStatus.c_counter = new MBCMFIU16Value(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, MFIStatusIntervalMs * 2));
                }
                else if (IsMBCMFICurrent(oc_jMsg))
                {
                    mt_mfiStatus.c_current = new MBCMFICurrent(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, MFIStatusIntervalMs * 2));
                }
                else if (IsMBCMFIFrequency(oc_jMsg))
                {
                    mt_mfiStatus.c_frequency = new MBCMFIU16Value(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, MFIStatusIntervalMs * 2));
                }
                else if (IsMBCMFIDigital(oc_jMsg))
                {
                    mt_mfiStatus.c_digital = new MBCMFIStatusValue(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, MFIStatusIntervalMs * 2));
                }
                else if (IsMBCMFIVoltage(oc_jMsg))
                {
                    mt_mfiStatus.c_voltage = new MBCMFIVoltage(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, MFIStatusIntervalMs * 2));
                }
                else if (IsMBCFBCurrent(oc_jMsg))
                {
                    // The bridge branches work the same way, each with a span of 2 × 200 = 400 ms.
                    mt_bridgeStatus.c_fbCurrent = new MBCFBBridgeCurrent(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsMBCFBDuty(oc_jMsg))
                {
                    mt_bridgeStatus.c_fbDuty = new MBCFBBridgeDuty(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsMBCFBStatus(oc_jMsg))
                {
                    mt_bridgeStatus.c_fbStatus = new MBCFBBridgeStatus(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsMBCHBCurrent(oc_jMsg))
                {
                    mt_bridgeStatus.c_hbCurrent = new MBCHBBridgeCurrent(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsMBCHBDuty(oc_jMsg))
                {
                    mt_bridgeStatus.c_hbDuty = new MBCHBBridgeDuty(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsMBCHBStatus(oc_jMsg))
                {
                    mt_bridgeStatus.c_hbStatus = new MBCHBBridgeStatus(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, BridgeStatusIntervalMs * 2));
                }
                else if (IsSELRIVANOutputCurrent(oc_jMsg))
                {
                    // The output current, output status and D03 branches use 2 × 200 = 400 ms.
                    mt_outputStatus.c_outputCurrent = new SELRIVANOutputCurrent(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, OutputStatusIntervalMs * 2));
                }
                else if (IsSELRIVANOutputStatus(oc_jMsg))
                {
                    mt_outputStatus.c_outputStatus = new SELRIVANOutputStatus(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, OutputStatusIntervalMs * 2));
                }
                else if (IsMBCD03Status(oc_jMsg))
                {
                    mt_outputStatus.c_d03Status = new MBCD03Status(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, OutputStatusIntervalMs * 2));
                }
                else if (IsSELRIVANPowerCurrent(oc_jMsg))
                {
                    // The power values use 2 × 1000 = 2000 ms, matching the one-second polling in
                    // KeepAliveThread.
                    mt_outputStatus.c_powerCurrent = new SELRIVANPowerCurrent(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, PowerStatusIntervalMs * 2));
                }
                else if (IsSELRIVANPowerVoltage(oc_jMsg))
                {
                    mt_outputStatus.c_powerVoltage = new SELRIVANPowerVoltage(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, PowerStatusIntervalMs * 2));
                }
                else if (IsSELRIVANSensorVoltage(oc_jMsg))
                {
                    mt_outputStatus.c_sensorVoltage = new SELRIVANSensorVoltage(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, PowerStatusIntervalMs * 2));
                }
                else if (IsMBCECUHistory(oc_jMsg))
                {
                    // History is stored in the output group but gets the power span, because it is
                    // requested in the same polling round.
                    mt_outputStatus.c_history = new SELRIVANHistory(oc_jMsg.Data, new TimeSpan(0, 0, 0, 0, PowerStatusIntervalMs * 2));
                }
                else if (IsMBCECUID(oc_jMsg))
                {
                    // The ID and software objects receive the whole message, not just Data.
                    mc_ecuId = new MBCECUID(oc_jMsg);
                }
                else if (IsMBCECUSoftware(oc_jMsg))
                {
                    mc_ecuSoftware = new MBCECUSoftware(oc_jMsg);
                }
            }

            return q_processed;
        }
        #endregion Process Received J1939

        #region Request Methods
        /// <summary>
        /// Asks the module at Src for its configuration. The reply is accepted only once it arrives
        /// and passes IsSELRIVANConfig, so the bool returned here only says the request was sent.
        /// </summary>
        public bool RequestConfig(J1939.J1939Handler oc_j1939)
        {
            return oc_j1939.Request(PgnConfig, Src, 0);
        }

        /// <summary>
        /// Sends the request only; Process stores the reply in Info once it passes IsSELRIVANInfo.
        /// </summary>
        public bool RequestInfo(J1939.J1939Handler oc_j1939)
        {
            return oc_j1939.Request(PgnInfo, Src, 0);
        }

        public bool RequestSoftware(J1939.J1939Handler oc_j1939)
        {
            // The && short-circuits, so the software request goes out only if the ID request was
            // sent; false means at least one request was not sent.
            return oc_j1939.Request(PgnECUID, Src, 0) && oc_j1939.Request(PgnECUSoftware, Src, 0);
        }
        #endregion

        #region Control Methods
        /// <summary>
        /// Sends the stored Config back to the module: first the registration frame, then
        /// Config.Data(). Nothing is sent without a Config, and IsOperating is not required.
        /// Because changing Src clears Config, after a change a reply to RequestConfig, or a Config
        /// assignment, is needed before this can send.
        /// </summary>
        public bool Sendconfig(J1939.J1939Handler oc_j1939)
        {
            bool q_configured = false;

            if (IsConfigured)
            {
                // The && short-circuits, so the configuration frame goes out only if registration
                // was sent; a failure after the first frame still returns false.
                if (oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, new List<byte>()
                {
                    RegisterMultiplexer,
                    RegistrationCode
                })) &&
                oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, Config.Data())))
                {
                    q_configured = true;
                }
            }

            return q_configured;
        }

        /// <summary>
        /// Switches output 0, 1 or 2. An index of 3 or more, or calling while not operating, sends
        /// nothing and returns false. Example: switching index 1 on sends 0x10, 0x01, 0x01.
        /// </summary>
        public bool SetOutput(J1939.J1939Handler oc_j1939, byte ou8_outputIndex, bool oq_state)
        {
            bool q_set = false;

            if ((ou8_outputIndex < 3) && IsOperating)
            {
                q_set = oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, new List<byte>()
                {
                    OutputMultiplexer,
                    ou8_outputIndex,
                    (oq_state ? (byte)0x01 : (byte)0x00)
                }));
            }

            return q_set;
        }

        /// <summary>
        /// Sends a duty in percent, 0 to 100, to one of half bridges 0 to 3, with a slew of 0 to
        /// 250. Any value out of range, or calling while not operating, sends nothing and returns
        /// false. Example: 37.5 % becomes 3750 = 0x0EA6, sent as 0xA6 then 0x0E.
        /// </summary>
        public bool SetHBDuty(J1939.J1939Handler oc_j1939, byte ou8_bridgeIndex, double of64_duty, double of64_slew)
        {
            bool q_set = false;

            if ((ou8_bridgeIndex < 4) && IsOperating
             && (of64_duty >= 0.00) && (of64_duty <= 100.00)
             && (of64_slew >= 0.00) && (of64_slew <= 250.00))
            {
                ushort u16_duty = (ushort)Math.Round(of64_duty * 100); // Range 0 - 10000
                // Math.Round rounds halves to even by default, so a slew of 2.5 becomes 2 and 3.5
                // becomes 4.
                byte u8_rate = (byte)Math.Round(of64_slew); 
                
                List<byte> c_data = new List<byte>()
                    {
                        HBridgeDutyMultiplexer,
                        ou8_bridgeIndex,
                        (byte)((u16_duty & 0xFF)),
                        (byte)((u16_duty >> 8) & 0xFF),
                        u8_rate
                    };

                q_set = oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, c_data));
            }

            return q_set;
        }

        /// <summary>
        /// Here of64_duty carries a current from 0 to 32.127. It is shifted by 32.127 and scaled by
        /// 1000, so the value on the wire runs from 32127 to 64254. Example: 1.5 becomes 33627 =
        /// 0x835B, sent as 0x5B then 0x83.
        /// </summary>
        public bool SetHBCurrent(J1939.J1939Handler oc_j1939, byte ou8_bridgeIndex, double of64_duty, double of64_slew)
        {
            bool q_set = false;

            if ((ou8_bridgeIndex < 4) && IsOperating
             && (of64_duty >= 0) && (of64_duty <= 32.127)
             && (of64_slew >= 0) && (of64_slew <= 50))
            {
                ushort u16_duty = (ushort)Math.Round((of64_duty + 32.127) * 1000); // Range 32127 - 64254
                // The slew is scaled by 5, so the accepted 0 to 50 fills 0 to 250 in one byte; for
                // example, 2.0 becomes 10.
                byte u8_slew = (byte)Math.Round(of64_slew * 5);

                List<byte> c_data = new List<byte>()
                    {
                        HBridgeCurrentMultiplexer,
                        ou8_bridgeIndex,
                        (byte)((u16_duty & 0xFF)),
                        (byte)((u16_duty >> 8) & 0xFF),
                        u8_slew
                    };

                q_set = oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, c_data));
            }

            return q_set;
        }

        /// <summary>
        /// Sends a signed duty, -100 to 100 percent, to full bridge 0 or 1. The duty is shifted by
        /// 100 and sent in hundredths, 0 to 20000, which fits in a short. Example: -25 % becomes
        /// 7500 = 0x1D4C, sent as 0x4C then 0x1D, and 0 % becomes 10000.
        /// </summary>
        public bool SetFBDuty(J1939.J1939Handler oc_j1939, byte ou8_bridgeIndex, double of64_duty, double of64_slew)
        {
            bool q_set = false;

            if ((ou8_bridgeIndex < 2) && IsOperating
             && (of64_duty >= -100.00) && (of64_duty <= 100.00)
             && (of64_slew >= 0.00) && (of64_slew <= 250.00))
            {
                short i16_duty = (short)Math.Round((of64_duty + 100.00) * 100); // Range 0 - 20000
                byte u8_rate = (byte)Math.Round(of64_slew);

                List<byte> c_data = new List<byte>()
                    {
                        FBridgeDutyMultiplexer,
                        ou8_bridgeIndex,
                        (byte)((i16_duty & 0xFF)),
                        (byte)((i16_duty >> 8) & 0xFF),
                        u8_rate
                    };

                q_set = oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, c_data));
            }

            return q_set;
        }

        /// <summary>
        /// Sends a signed current of -32.127 to 32.127, shifted by 32.127 and scaled by 1000, so 0
        /// to 64254 goes on the wire. Zero current becomes 32127 = 0x7D7F, sent as 0x7F then 0x7D.
        /// The slew is scaled by 5, as in SetHBCurrent.
        /// </summary>
        public bool SetFBCurrent(J1939.J1939Handler oc_j1939, byte ou8_bridgeIndex, double of64_duty, double of64_slew)
        {
            bool q_set = false;

            if ((ou8_bridgeIndex < 2) && IsOperating
             && (of64_duty >= -32.127) && (of64_duty <= 32.127)
             && (of64_slew >= 0.00) && (of64_slew <= 50))
            {
                ushort u16_duty = (ushort)Math.Round((of64_duty + 32.127) * 1000); // Range 0 - 64254
                byte u8_rate = (byte)Math.Round(of64_slew * 5);

                List<byte> c_data = new List<byte>()
                    {
                        FBridgeCurrentMultiplexer,
                        ou8_bridgeIndex,
                        (byte)((u16_duty & 0xFF)),
                        (byte)((u16_duty >> 8) & 0xFF),
                        u8_rate
                    };

                q_set = oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, c_data));
            }

            return q_set;
        }

        /// <summary>
        /// Moves the module into or out of operation and returns whether the state now matches
        /// oq_operate. Asking for the current state therefore sends nothing and returns true.
        /// </summary>
        public bool Operate(J1939.J1939Handler oc_j1939, bool oq_operate = true)
        {
            if (oq_operate != IsOperating)
            {
                if (oq_operate)
                {
                    // Each session's counter starts at 0; the direct KeepAlive call below sends 0
                    // and leaves 1 for the thread's first frame.
                    mu16_keepAliveCounter = 0;

                    // The order is fixed: registration, one keep-alive, then the start byte. If
                    // any send fails, the chain stops, mc_operateJ1939 stays null and the method
                    // returns false; frames already sent are not withdrawn.
                    if (oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, new List<byte>()
                        {
                            RegisterMultiplexer,
                            RegistrationCode
                        })))
                    {
                        if (KeepAlive(oc_j1939))
                        {
                            if (oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, new List<byte>()
                                {
                                    StartMultiplexer
                                })))
                            {
                                // Assigned before Start because the thread sends through this
                                // field from its first pass; this assignment is also what makes
                                // IsOperating true.
                                mc_operateJ1939 = oc_j1939;

                                mc_threadKeepAlive = new Thread(KeepAliveThread);

                                mc_threadKeepAlive.Start();
                            }
                        }
                    }
                }
                else
                {
                    // The thread sees the signal at the top of its next pass, so Join can wait up
                    // to one KeepAliveTimeMs sleep plus any sends in progress.
                    mc_shutdownKeepAlive.Set();

                    mc_threadKeepAlive.Join();

                    // Without this reset, the thread of a later Operate(true) would see the old
                    // signal and exit on its first pass.
                    mc_shutdownKeepAlive.Reset();

                    // Cleared only after Join, so the thread has finished before the handler it
                    // uses is removed; IsOperating becomes false here.
                    mc_operateJ1939 = null;
                }
            }

            return oq_operate == IsOperating;
        }

        /// <summary>
        /// Sends one keep-alive with the current counter, low byte first; a counter of 0x0102 gives
        /// 0x1A, 0x02, 0x01. A null handler or a failed send returns false and leaves the counter
        /// as it was, so the next attempt repeats the same value.
        /// </summary>
        private bool KeepAlive(J1939.J1939Handler oc_j1939)
        {
            bool q_keptAlive = false;

            if (oc_j1939 != null)
            {
                if (oc_j1939.SendMessage(new J1939.J1939Msg(PgnConfig, AddressNull, Src, new List<byte>()
                {
                    KeepAliveMultiplexer,
                    (byte)(mu16_keepAliveCounter & 0xFF),
                    (byte)((mu16_keepAliveCounter >> 8) & 0xFF)
                })))
                {
                    mu16_keepAliveCounter++;

                    q_keptAlive = true;
                }
            }

            return q_keptAlive;
        }

        /// <summary>
        /// Body of the thread started by Operate. Each pass waits on the pause event, leaves if
        /// shutdown is signalled, sends a keep-alive, may send a power round, then sleeps. A failed
        /// keep-alive is ignored, and the loop carries on.
        /// </summary>
        private void KeepAliveThread()
        {
            while (mc_pauseKeepAlive.WaitOne())
            {
                // A zero timeout tests the shutdown event without blocking.
                if (mc_shutdownKeepAlive.WaitOne(0))
                {
                    break;
                }

                KeepAlive(mc_operateJ1939);

                // Roughly once per second, power current, power voltage, sensor voltage and
                // history are requested from the global address. Replies are still accepted only
                // from Src by IsSELRIVANUs.
                if (mc_watchPower.ElapsedMilliseconds >= PowerStatusIntervalMs)
                {
                    // Restarted before the requests, so rounds are timed from here; with passes of
                    // about 100 ms, a round goes out every 1000 to about 1100 ms.
                    mc_watchPower.Restart();

                    mc_operateJ1939.Request(PgnPowerCurrent, AddressGlobal, 0);
                    mc_operateJ1939.Request(PgnPowerVoltage, AddressGlobal, 0);
                    mc_operateJ1939.Request(PgnSensorVoltage, AddressGlobal, 0);

                    mc_operateJ1939.Request(PgnECUHistory, AddressGlobal, 0);
                }

                // This sleep sets the keep-alive rate and the longest wait that Operate(false) has
                // to sit through.
                Thread.Sleep(KeepAliveTimeMs);
            }
        }
        #endregion Control Methods


        #region Recognition Methods

        /// <summary>
        /// A configuration reply must match the PGN, have exactly SELRIVANConfig.Count bytes, and
        /// carry SELRIVANConfig.Multiplexer in byte 0. The &amp;&amp; checks the length before byte
        /// 0 is read.
        /// </summary>
        static public bool IsSELRIVANConfig(J1939.J1939Msg oc_jMsg)
        {
            return (oc_jMsg.Pgn == PgnConfig) && (oc_jMsg.Data.Count == SELRIVANConfig.Count) && (oc_jMsg.Data[0] == SELRIVANConfig.Multiplexer);
        }

        /// <summary>
        /// An info frame must have exactly SELRIVANInfo.Count bytes, and a temperature frame below
        /// exactly SELRIVANTemp.Count; frames of any other length on those PGNs are refused.
        /// </summary>
        static public bool IsSELRIVANInfo(J1939.J1939Msg oc_jMsg)
        {
            return (oc_jMsg.Pgn == PgnInfo) && (oc_jMsg.Data.Count == SELRIVANInfo.Count);
        }

        static public bool IsSELRIVANTemp(J1939.J1939Msg oc_jMsg)
        {
            return (oc_jMsg.Pgn == PgnTemp) && (oc_jMsg.Data.Count == SELRIVANTemp.Count);
        }

        /// <summary>
        /// This recogniser and all that follow test only the PGN, so data of any length reaches the
        /// status constructors in Process.
        /// </summary>
        static public bool IsMBCDM1(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnDM1;
        }

        static public bool IsMBCMFICounter(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnMFICounter;
        }

        static public bool IsMBCMFICurrent(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnMFICurrent;
        }

        static public bool IsMBCMFIFrequency(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnMFIFrequency;
        }

        static public bool IsMBCMFIVoltage(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnMFIVoltage;
        }

        static public bool IsMBCMFIDigital(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnMFIDigital;
        }

        /// <summary>
        /// The full- and half-bridge recognisers below pair one to one with the bridge branches in
        /// Process.
        /// </summary>
        static public bool IsMBCFBCurrent(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnFBCurrent;
        }

        static public bool IsMBCFBDuty(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnFBDuty;
        }

        static public bool IsMBCFBStatus(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnFBStatus;
        }

        static public bool IsMBCHBCurrent(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnHBCurrent;
        }

        static public bool IsMBCHBDuty(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnHBDuty;
        }

        static public bool IsMBCHBStatus(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnHBStatus;
        }

        /// <summary>
        /// The output and power recognisers below feed mt_outputStatus in Process.
        /// </summary>
        static public bool IsSELRIVANOutputCurrent(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnOutputCurrent;
        }

        static public bool IsSELRIVANOutputStatus(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnOutputStatus;
        }

        static public bool IsMBCD03Status(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnD03Status;
        }

        static public bool IsSELRIVANPowerCurrent(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnPowerCurrent;
        }

        static public bool IsSELRIVANPowerVoltage(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnPowerVoltage;
        }

        static public bool IsSELRIVANSensorVoltage(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnSensorVoltage;
        }

        static public bool IsMBCECUHistory(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnECUHistory;
        }

        /// <summary>
        /// The ID and software recognisers match the two PGNs that RequestSoftware asks for.
        /// </summary>
        static public bool IsMBCECUID(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnECUID;
        }

        static public bool IsMBCECUSoftware(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Pgn == PgnECUSoftware;
        }



        /// <summary>
        /// The gate for Process: the source address must equal Src, then any recogniser must match,
        /// and || stops at the first match. The static recognisers do not look at the source, so
        /// code that calls them alone accepts frames from any node. A null frame is not handled
        /// here; Process checks for it before calling.
        /// </summary>
        public bool IsSELRIVANUs(J1939.J1939Msg oc_jMsg)
        {
            return oc_jMsg.Src == Src
                   && (
                       IsSELRIVANConfig(oc_jMsg)
                    || IsSELRIVANInfo(oc_jMsg)
                    || IsSELRIVANTemp(oc_jMsg)
                    || IsMBCDM1(oc_jMsg)
                    || IsMBCMFICounter(oc_jMsg)
                    || IsMBCMFICurrent(oc_jMsg)
                    || IsMBCMFIFrequency(oc_jMsg)
                    || IsMBCMFIDigital(oc_jMsg)
                    || IsMBCMFIVoltage(oc_jMsg)
                    || IsMBCFBCurrent(oc_jMsg)
                    || IsMBCFBDuty(oc_jMsg)
                    || IsMBCFBStatus(oc_jMsg)
                    || IsMBCHBCurrent(oc_jMsg)
                    || IsMBCHBDuty(oc_jMsg)
                    || IsMBCHBStatus(oc_jMsg)
                    || IsSELRIVANOutputCurrent(oc_jMsg)
                    || IsSELRIVANOutputStatus(oc_jMsg)
                    || IsMBCD03Status(oc_jMsg)
                    || IsSELRIVANPowerCurrent(oc_jMsg)
                    || IsSELRIVANPowerVoltage(oc_jMsg)
                    || IsSELRIVANSensorVoltage(oc_jMsg)
                    || IsMBCECUHistory(oc_jMsg)
                    || IsMBCECUID(oc_jMsg)
                    || IsMBCECUSoftware(oc_jMsg)
                   );
        }


        #region DM1 Resolution

        // Source:
        // 5.2.16 Table 16 shows the description of the SPNs and FMIs in detail
        static SortedDictionary<uint, MBCDM1TextEntry> mc_SELRIVANDm1Names = new SortedDictionary<uint, MBCDM1TextEntry>()
        {
            {
                520300,
                new MBCDM1TextEntry("Safety relay group 1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot switch on the safety relay group 1" }
                    })
            },
            {
                520301,
                new MBCDM1TextEntry("Safety relay group 2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot switch on the safety relay group 2" }
                    })
            },
            {
                520302,
                new MBCDM1TextEntry("Sensor Supply Voltage", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot activate the requested voltage" }
                    })
            },
            {
                520303,
                new MBCDM1TextEntry("MFI1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration requested from the ESX-SELRIVAN is invalid" }
                    })
            },
            {
                520304,
                new MBCDM1TextEntry("MFI2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration requested from the ESX-SELRIVAN is invalid" }
                    })
            },
            {
                520305,
                new MBCDM1TextEntry("MFI3", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration requested from the ESX-SELRIVAN is invalid" }
                    })
            },
            {
                520306,
                new MBCDM1TextEntry("MFI4", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration requested from the ESX-SELRIVAN is invalid" }
                    })
            },
            {
                520307,
                new MBCDM1TextEntry("PWM Mode HB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of half bridge output 1" }
                    })
            },
            {
                520308,
                new MBCDM1TextEntry("PWM Mode HB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of half bridge output 2" }
                    })
            },
            {
                520309,
                new MBCDM1TextEntry("PWM Mode HB3", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of half bridge output 3" }
                    })
            },
            {
                520310,
                new MBCDM1TextEntry("PWM Mode HB4", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of half bridge output 4" }
                    })
            },
            {
                520311,
                new MBCDM1TextEntry("Frequency HB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on half bridge output 1 failed" }
                    })
            },
            {
                520312,
                new MBCDM1TextEntry("Frequency HB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on half bridge output 2 failed" }
                    })
            },
            {
                520313,
                new MBCDM1TextEntry("Frequency HB3", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on half bridge output 3 failed" }
                    })
            },
            {
                520314,
                new MBCDM1TextEntry("Frequency HB4", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on half bridge output 4 failed" }
                    })
            },
            {
                520315,
                new MBCDM1TextEntry("I-Regulator HB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration of the I-Regulator on half bridge output 1 is invalid" }
                    })
            },
            {
                520316,
                new MBCDM1TextEntry("I-Regulator HB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration of the I-Regulator on half bridge output 2 is invalid" }
                    })
            },
            {
                520317,
                new MBCDM1TextEntry("I-Regulator HB3", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration of the I-Regulator on half bridge output 3 is invalid" }
                    })
            },
            {
                520318,
                new MBCDM1TextEntry("I-Regulator HB4", new SortedDictionary<byte, string>()
                    {
                         {  31, "The configuration of the I-Regulator on half bridge output 4 is invalid" }
                    })
            },
            {
                520319,
                new MBCDM1TextEntry("PWM Mode FB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of full bridge output 1" }
                    })
            },
            {
                520320,
                new MBCDM1TextEntry("PWM Mode FB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The ESX-SELRIVAN cannot configure the PWM mode of full bridge output 2" }
                    })
            },
            {
                520321,
                new MBCDM1TextEntry("Frequency FB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on full bridge output 1 failed" }
                    })
            },
            {
                520322,
                new MBCDM1TextEntry("Frequency FB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The PWM frequency setting on full bridge output 2 failed" }
                    })
            },
            {
                520323,
                new MBCDM1TextEntry("I-Regulator FB1", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration of the I-Regulator on full bridge output 1 is invalid" }
                    })
            },
            {
                520324,
                new MBCDM1TextEntry("I-Regulator FB2", new SortedDictionary<byte, string>()
                    {
                        {  31, "The configuration of the I-Regulator on full bridge output 2 is invalid" }
                    })
            },
            {
                520325,
                new MBCDM1TextEntry("Network Management error", new SortedDictionary<byte, string>()
                    {
                        {  19, "The ESX-SELRIVAN has no valid node address after Address Claim" }
                    })
            },
            {
                520326,
                new MBCDM1TextEntry("Registered node timeout", new SortedDictionary<byte, string>()
                    {
                        {  19, "The ESX-SELRIVAN is in operation mode and detected an Rx timeout for the registered node." }
                    })
            },
            {
                520327,
                new MBCDM1TextEntry("Safety relay group 1", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage of +UB1 is too high, the safety relay group 1 is switched off" },
                        {  05, "The potential of applicable GND of +UB1 is too high, the safety relay group 1 is switched off" },
                        {  06, "An over-current condition occurred on safety relay group 1, the ESX-SELRIVAN switched off the safety relay group 1" }
                    })
            },
            {
                520328,
                new MBCDM1TextEntry("Safety relay group 2", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage of +UB1 is too high, the safety relay group 2 is switched off" },
                        {  05, "The potential of applicable GND of +UB1 is too high, the safety relay group 2 is switched off" },
                        {  06, "An over-current condition occurred on safety relay group 2, the ESX-SELRIVAN switched off the safety relay group 2" }
                    })
            },
            {
                520329,
                new MBCDM1TextEntry("Digital output high‑side low power, output current 200mA, DO3", new SortedDictionary<byte, string>()
                    {
                        {  04, "Short circuit to GND" },
                        {  03, "Short circuit to +UB1 and / or +UB2" },
                        {  11, "Unknown error" }
                    })
            },
            {
                520330,
                new MBCDM1TextEntry("4 A digital output high side 1, DO1", new SortedDictionary<byte, string>()
                    {
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" },
                        {  04, "Short circuit to GND" },
                        {  06, "Overcurrent detected" },
                        {  11, "Unknown error"}
                    })
            },
            {
                520331,
                new MBCDM1TextEntry("4 A digital output high side 2, DO2", new SortedDictionary<byte, string>()
                    {
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" },
                        {  04, "Short circuit to GND" },
                        {  06, "Overcurrent detected" },
                        {  11, "Unknown error"}
                    })
            },
            {
                520332,
                new MBCDM1TextEntry("HB Output 1, HB1", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" },
                    })
            },
            {
                520333,
                new MBCDM1TextEntry("HB Output 2, HB2", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" }
                    })
            },
            {
                520334,
                new MBCDM1TextEntry("HB Output 3, HB3", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" }
                    })
            },
            {
                520335,
                new MBCDM1TextEntry("HB Output 4, HB4", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  05, "Open load detected" }
                    })
            },

            {
                520336,
                new MBCDM1TextEntry("FB Output 1, FB1", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  11, "Unknown error"}
                    })
            },
            {
                520337,
                new MBCDM1TextEntry("FB Output 2, FB2", new SortedDictionary<byte, string>()
                    {
                        {  06, "Overcurrent detected" },
                        {  03, "Overvoltage detected (short circuit to +UB1 and / or +UB2)" },
                        {  11, "Unknown error"}
                    })
            },
            {
                520338,
                new MBCDM1TextEntry("NAMUR Input 1, MFI1", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage is too high" },
                        {  04, "The voltage is too low" }
                    })
            },
            {
                520339,
                new MBCDM1TextEntry("NAMUR Input 2, MFI2", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage is too high" },
                        {  04, "The voltage is too low" }
                    })
            },
            {
                520340,
                new MBCDM1TextEntry("NAMUR Input 3, MFI3", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage is too high" },
                        {  04, "The voltage is too low" }
                    })
            },
            {
                520341,
                new MBCDM1TextEntry("NAMUR Input 4, MFI4", new SortedDictionary<byte, string>()
                    {
                        {  03, "The voltage is too high" },
                        {  04, "The voltage is too low" }
                    })
            },

            {
                3509,
                new MBCDM1TextEntry("Sensor supply, UEXT", new SortedDictionary<byte, string>()
                    {
                        {  03, "Short circuit to +UB1 and / or to +UB2" },
                        {  04, "Short circuit to GND" }
                    })
            },
            {
                520192,
                new MBCDM1TextEntry("CAN bus error", new SortedDictionary<byte, string>()
                    {
                        { 11, "Error detected on the CAN bus" }
                    })
            },
            {
                520198,
                new MBCDM1TextEntry("EEPROM Error", new SortedDictionary<byte, string>()
                    {
                        { 11, "An read / write error occurred on the EEPROM" }
                    })
            },
            {
                520203,
                new MBCDM1TextEntry("Electronic supply voltage +UE1", new SortedDictionary<byte, string>()
                    {
                        { 03, "Supply voltage > 16.5V (12V)|Supply voltage > 32.5V (24V)" },
                        { 04, "Supply voltage < 8.5V (12V)|Supply voltage < 17.5V (24V)" }
                    })
            },
            {
                520205,
                new MBCDM1TextEntry("Power supply voltage, +UB1", new SortedDictionary<byte, string>()
                    {
                        { 03, "Supply voltage > 16.5V (12V)|Supply voltage > 32.5V (24V)" },
                        { 04, "Supply voltage < 8.5V (12V)|Supply voltage < 17.5V (24V)" }
                    })
            },
            {
                520206,
                new MBCDM1TextEntry("Power supply voltage, +UB1", new SortedDictionary<byte, string>()
                    {
                        { 03, "Supply voltage > 16.5V (12V)|Supply voltage > 32.5V (24V)" },
                        { 04, "Supply voltage < 8.5V (12V)|Supply voltage < 17.5V (24V)" }
                    })
            },
            {
                520223,
                new MBCDM1TextEntry("Temperature of the CPU", new SortedDictionary<byte, string>()
                    {
                        { 11, "The CPU is overheated" }
                    })
            },
            {
                520228,
                new MBCDM1TextEntry("Temperature of the ECU", new SortedDictionary<byte, string>()
                    {
                        { 11, "The CPU is overheated" }
                    })
            }
        };

        /// <summary>
        /// Formats one DM1 entry using the static table keyed by SPN, where each entry holds a
        /// component name and the texts for each FMI. A known SPN and FMI give "component, text"; a
        /// known SPN with an unlisted FMI gives "component, FMI:n". Example: SPN 520338 with FMI 3
        /// gives "NAMUR Input 1, MFI1, The voltage is too high", and with FMI 7 gives "NAMUR Input
        /// 1, MFI1, FMI:7". Texts that contain '|' are returned as they are.
        /// </summary>
        static public string MBCDM1Text(J1939.J1939DM1 oc_dm1)
        {
            // A null entry gets back this literal text rather than a null reference.
            string c_text = "null";

            if (oc_dm1 != null)
            {
                // Looked up twice, once with ContainsKey and once with the indexer, so a missing
                // SPN never throws.
                if(mc_SELRIVANDm1Names.ContainsKey(oc_dm1.SPN))
                {
                    MBCDM1TextEntry c_entry = mc_SELRIVANDm1Names[oc_dm1.SPN];

                    c_text = c_entry.Component;

                    if(c_entry.FmiDictionary.ContainsKey(oc_dm1.FMI))
                    {
                        c_text += ", " + c_entry.FmiDictionary[oc_dm1.FMI];
                    }
                    else
                    {
                        c_text += ", FMI:" + oc_dm1.FMI.ToString();
                    }
                }
                else
                {
                    // An SPN missing from the table gives both numbers; for example, SPN 100 with
                    // FMI 2 gives "SPN:100, FMI:2".
                    c_text = "SPN:" + oc_dm1.SPN.ToString() + ", FMI:" + oc_dm1.FMI.ToString();
                }
            }

            return c_text;
        }
        #endregion DM1 Resolution

        #endregion Recognition Methods


        #region Public Properties

        /// <summary>
        /// The address that incoming frames are filtered on and that every command and request is
        /// sent to.
        /// </summary>
        public byte Src
        {
            get { return mu8_src; }
            set
            {
                // Compared before clamping, so any change of the raw value drops Config, since it
                // belonged to the previous address.
                if (mu8_src != value)
                {
                    Config = null;
                }

                // Values above AddressMax are clamped, so 0xFE and 0xFF are both stored as 0xFD.
                mu8_src = value > AddressMax ? AddressMax : value;
            }
        }




        /// <summary>
        /// Sendconfig sends nothing until this is true.
        /// </summary>
        public bool IsConfigured
        {
            get { return Config != null; }
        }

        public SELRIVANConfig Config
        {
            get { return mc_config; }
            // Null clears the configuration, which makes IsConfigured false; Process stores
            // replies straight into the field without going through this setter.
            set { mc_config = (value != null ? new SELRIVANConfig(value) : null); } // Deep copy
        }




        public bool IsInfoed
        {
            // True once an info reply has been processed or Info has been assigned.
            get { return Info != null; }
        }

        public SELRIVANInfo Info
        {
            get { return mc_info; }
            set { mc_info = (value != null ? new SELRIVANInfo(value) : null); } // Deep copy
        }





        public bool IsTemped
        {
            // True once any temperature has been stored, however old it is; IsTempGood adds the
            // age check.
            get { return Temp != null; }
        }

        public SELRIVANTemp Temp
        {
            get { return mc_temp; }
            set { mc_temp = (value != null ? new SELRIVANTemp(value) : null); } // Deep copy
        }



        public bool IsTempGood
        {
            // Needs a stored reading whose temperature frame arrived within the last 10000 ms; a
            // value assigned through Temp does not reset that age.
            get { return IsTemped && (mc_watchTemp.ElapsedMilliseconds < (TempIntervalMs * 2)); }
        }

        public Int32 TempMilliC
        {
            // Example: 25 °C gives 25000; the result is 0 while no reading is stored.
            get { return TempC * 1000; }
        }

        public Int16 TempC
        {
            // Returns 0 when Temp is null, which looks the same as a real 0 °C; check IsTemped to
            // tell them apart.
            get { return IsTemped ? Temp.BoardC : (Int16)0; }
        }

        public Int16 TempF
        {
            // The cast truncates toward zero: 25 gives 77, 21 gives 69.8 and then 69, and -40
            // gives -40.
            get { return (Int16)((TempC * 1.8) + 32.00); }
        }


        public bool IsOperating
        {
            // True from a successful Operate(true) until Operate(false); every set command checks
            // it.
            get { return mc_operateJ1939 != null; }
        }





        public J1939.J1939DM1Status DM1
        {
            get
            {
                // This getter has a side effect: after 2000 ms without a DM1 frame, the stored
                // status is replaced by an empty one. The stopwatch is not restarted here, so
                // every later read builds a fresh empty status until a DM1 frame arrives.
                if (mc_watchDm1.ElapsedMilliseconds >= DM1TimeoutMs)
                {
                    mc_dm1Status = new J1939.J1939DM1Status();
                }

                return mc_dm1Status;
            }
        }

        public MBCMFIOperatingStatus MFIStatus
        {
            // Process replaces each field inside as its frame arrives; a frame for one field
            // leaves the others as they were.
            get { return mt_mfiStatus; }
        }

        public SELRIVANBridgeOperatingStatus BridgeStatus
        {
            get { return mt_bridgeStatus; }
        }

        public SELRIVANOutputOperatingStatus OutputStatus
        {
            // Besides the output values, this also holds power current, power voltage, sensor
            // voltage and history from the polled rounds.
            get { return mt_outputStatus; }
        }

        public MBCECUID ECUID
        {
            // Holds the default object built at construction until an ID reply is processed.
            get { return mc_ecuId; }
        }

        public MBCECUSoftware ECUSoftware
        {
            get { return mc_ecuSoftware; }
        }

        public ReadOnlyCollection <string> BridgeStatusText
        {
            get
            {
                if (mc_roBridgeStatusText == null)
                {
                    // A read-only wrapper over the shared static list, created once per instance
                    // and then reused.
                    mc_roBridgeStatusText = new ReadOnlyCollection<string>(mc_bridgeStatusText);
                }

                return mc_roBridgeStatusText;
            }
        }

        #endregion Public Properties
    }
}
