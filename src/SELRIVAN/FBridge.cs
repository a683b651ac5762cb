namespace SELRIVAN
{
    #region USING

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    ///     Configuration data for a full bridge.
    /// </summary>
    public class FBridge
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 20;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        private ushort mu16_frequency;
        /// <summary>
        /// Protected so that HBridge can apply its own non-negative range checks to the same
        /// fields.
        /// </summary>
        protected int ms32_setPoint;
        private int ms32_P;
        private ushort mu16_I;
        private ushort mu16_D;
        private ushort mu16_sampleTime;
        protected short ms16_OutMin;
        protected short ms16_OutMax;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the full bridge class.
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="Count" />.
        /// </param>
        public FBridge(IEnumerable<byte> oc_data = null)
        {
            // Check if there is data.
            if (oc_data != null)
            {
                // Temporary variables.
                ushort _u16_temp = 0;
                // Little-endian two's complement. The fourth byte shifted by 24 sets the sign.
                int _s32_temp = 0;
                // The high byte shifted into a short carries the sign. For example, 0x9C 0xFF is
                // -100, which is -1.00 %.
                short _s16_temp = 0;
                // The minimum is kept until the maximum is known.
                short _s16_min = 0;

                // Iterate over the configured amount of bytes.
                for (int _i_index = 0; _i_index < Count; _i_index++)
                {
                    // Read one byte. Check if data is shorter than the expected amount. If so add zeroes.
                    byte _u8_datum = (_i_index < oc_data.Count()) ? oc_data.ElementAt(_i_index) : (byte) 0x00;

                    // Assign value based on index.
                    switch (_i_index)
                    {
                        case 0:
                            // Frequency low.
                            _u16_temp = _u8_datum;
                            break;

                        case 1:
                            // Frequency high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            // Values above 20000 are rejected, leaving 0.
                            Frequency = _u16_temp;
                            break;

                        case 2:
                            // Setbyte low.
                            _s32_temp = _u8_datum;
                            break;

                        case 3:
                            // Setbyte low, mid.
                            _s32_temp |= _u8_datum << 8;
                            break;

                        case 4:
                            // Setbyte low, mid, high.
                            _s32_temp |= _u8_datum << 16;
                            break;

                        case 5:
                            // Setbyte all bytes.
                            _s32_temp |= _u8_datum << 24;
                            // The sample time is still 0 here, so IsDuty holds. Scaling by 0.01
                            // and then by 100 in the setter gives back the raw integer.
                            SetPoint = _s32_temp*0.01;
                            break;

                        case 6:
                            // P value low.
                            _s32_temp = _u8_datum;
                            break;

                        case 7:
                            // P value low, mid.
                            _s32_temp |= _u8_datum << 8;
                            break;

                        case 8:
                            // P value low, mid, high.
                            _s32_temp |= _u8_datum << 16;
                            break;

                        case 9:
                            // P value all bytes.
                            _s32_temp |= _u8_datum << 24;
                            // Scaling by 1e-3 and then by 1e3 in the setter round-trips any 32-bit
                            // raw value.
                            P = _s32_temp*1e-3;
                            break;

                        case 10:
                            // I value low.
                            _u16_temp = _u8_datum;
                            break;

                        case 11:
                            // I value  high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            I = _u16_temp*1e-3;
                            break;

                        case 12:
                            // D value low.
                            _u16_temp = _u8_datum;
                            break;

                        case 13:
                            // D value  high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            D = _u16_temp*1e-3;
                            break;

                        case 14:
                            // Sample time low.
                            _u16_temp = _u8_datum;
                            break;

                        case 15:
                            // Sample time high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            // Parsed after the set point. The stored set point is raw, so its
                            // meaning follows the sample time from here on.
                            SampleTime = _u16_temp*1e-3;
                            break;

                        case 16:
                            // Output min low.
                            _s16_temp = _u8_datum;
                            break;

                        case 17:
                            // Output min high.
                            _s16_temp |= (short) (_u8_datum << 8);
                            // Checked against the current maximum, which is still 0 here, so
                            // only a minimum up to 0 is taken now; it is applied again once the
                            // maximum is known.
                            _s16_min = _s16_temp;
                            LimitMinPct = _s16_temp*0.01;
                            break;

                        case 18:
                            // Output max low.
                            _s16_temp = _u8_datum;
                            break;

                        case 19:
                            // Output max high.
                            _s16_temp |= (short) (_u8_datum << 8);
                            LimitMaxPct = _s16_temp*0.01;
                            LimitMinPct = _s16_min*0.01;
                            break;

                        default:
                            break;
                    } // switch
                } // for
            } // if (oc_data != null)
        } // FBridge(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public FBridge(FBridge oc_copy)
        {
            // A null source gives a bridge with all fields zero.
            if (oc_copy != null)
            {
                // Copy values
                mu16_frequency = oc_copy.mu16_frequency;
                ms32_setPoint = oc_copy.ms32_setPoint;
                ms32_P = oc_copy.ms32_P;
                mu16_I = oc_copy.mu16_I;
                mu16_D = oc_copy.mu16_D;
                mu16_sampleTime = oc_copy.mu16_sampleTime;
                ms16_OutMin = oc_copy.ms16_OutMin;
                ms16_OutMax = oc_copy.ms16_OutMax;
            }
        } // FBridge(FBridge)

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
            // Twenty bytes in the same order and little-endian layout the constructor parses.
            return new List<byte>(Count)
            {
                (byte) (mu16_frequency & 0xFF),
                (byte) ((mu16_frequency >> 8) & 0xFF),
                (byte) (ms32_setPoint & 0xFF),
                (byte) ((ms32_setPoint >> 8) & 0xFF),
                (byte) ((ms32_setPoint >> 16) & 0xFF),
                (byte) ((ms32_setPoint >> 24) & 0xFF),
                (byte) (ms32_P & 0xFF),
                (byte) ((ms32_P >> 8) & 0xFF),
                (byte) ((ms32_P >> 16) & 0xFF),
                (byte) ((ms32_P >> 24) & 0xFF),
                (byte) (mu16_I & 0xFF),
                (byte) ((mu16_I >> 8) & 0xFF),
                (byte) (mu16_D & 0xFF),
                (byte) ((mu16_D >> 8) & 0xFF),
                (byte) (mu16_sampleTime & 0xFF),
                (byte) ((mu16_sampleTime >> 8) & 0xFF),
                (byte) (ms16_OutMin & 0xFF),
                (byte) ((ms16_OutMin >> 8) & 0xFF),
                (byte) (ms16_OutMax & 0xFF),
                (byte) ((ms16_OutMax >> 8) & 0xFF)
            };
        } // Data()

        #endregion PUBLIC METHODS

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     Frequency (Hz) (0 .. 20 000). Disables SetPoint if 0, enables otherwise.
        /// </summary>
        public ushort Frequency
        {
            get { return mu16_frequency; }
            // Zero disables the channel (see IsEnabled). Values above 20000 keep the old
            // frequency.
            set { mu16_frequency = (value <= 20000) && (value >= 0) ? value : mu16_frequency; }
        }

        /// <summary>
        ///     Setpoint (-100% .. 100%) or Period (s) (0 .. 2147s)..
        /// </summary>
        public virtual double SetPoint
        {
            // Same raw value, two units: hundredths of a percent in duty mode, microseconds
            // otherwise. For example, raw 5000 is 50 % or 0.005 s.
            get { return !IsDuty ? ms32_setPoint*1e-6 : ms32_setPoint*0.01; }
            // The unit is chosen from the current sample time, so set SampleTime before SetPoint.
            set { ms32_setPoint = (int) Math.Round((IsDuty ? value*100.0 : value*1e6)); }
        }

        /// <summary>
        ///     Proportional annotation for the PID regulator (-2147483.648 .. 2147483.647).
        /// </summary>
        public double P
        {
            get { return ms32_P*1e-3; }
            // Stored in thousandths. This range is exactly what fits in an int after scaling.
            set { ms32_P = (value >= -2147483.648) && (value <= 2147483.647) ? (int) Math.Round(value*1e3) : ms32_P; }
        }

        /// <summary>
        ///     Integral annotation for the PID regulator (0 .. 32.767).
        /// </summary>
        public double I
        {
            get { return mu16_I*1e-3; }
            set { mu16_I = (value >= 0.0) && (value <= 32.767) ? (ushort) Math.Round(value*1e3) : mu16_I; }
        }

        /// <summary>
        ///     Derivative annotation for the PID regulator (0 .. 32.767).
        /// </summary>
        public double D
        {
            get { return mu16_D*1e-3; }
            set { mu16_D = (value >= 0.0) && (value <= 32.767) ? (ushort) Math.Round(value*1e3) : mu16_D; }
        }

        /// <summary>
        ///     Target execution time of the PID calculation in seconds (0 .. 32.767s). Makes PID controlled outputs duty mode
        ///     outputs.
        /// </summary>
        public double SampleTime
        {
            get { return mu16_sampleTime*1e-3; }
            set { mu16_sampleTime = (value >= 0.0) && (value <= 32.767) ? (ushort) Math.Round(value*1e3) : mu16_sampleTime; }
        }

        /// <summary>
        ///     Output limit in percent (-100 .. 100).
        /// </summary>
        public virtual double LimitMinPct
        {
            get { return ms16_OutMin*0.01; }
            // The setters keep min ≤ max. When raising both, set the maximum first.
            set { ms16_OutMin = (value >= -100.0) && (value <= 100.0) && (value <= LimitMaxPct) ? (short) Math.Round(value*1e2) : ms16_OutMin; }
        }

        /// <summary>
        ///     Output limit in percent (-100 .. 100).
        /// </summary>
        public virtual double LimitMaxPct
        {
            get { return ms16_OutMax*0.01; }
            // Stored in hundredths of a percent. For example, 75 % stores 7500.
            set { ms16_OutMax = (value >= -100.0) && (value <= 100.0) && (value >= LimitMinPct) ? (short) Math.Round(value*1e2) : ms16_OutMax; }
        }

        /// <summary>
        ///     Read-only: Checks if the channel is currently enabled (Frequency != 0)
        /// </summary>
        public bool IsEnabled
        {
            get { return mu16_frequency != 0; }
        }

        /// <summary>
        ///     Read-only: Checks if the channel is in duty mode (sample time = 0), setpoint given in percent -100 .. 100%)
        /// </summary>
        public bool IsDuty
        {
            // A sample time of 0 means the set point is a duty cycle in percent. Otherwise it is a
            // period.
            get { return mu16_sampleTime == 0; }
        }

        #endregion PUBLIC PROPERTIES
    } // class FBridge
} // namespace SELRIVAN
