namespace SELRIVAN
{
    #region USING

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    ///     Contains configuration data for a multifunctional input.
    /// </summary>
    public class MFI
    {
        #region Public Enums

        /// <summary>
        ///     All available MFI types
        /// </summary>
        public enum MFITypes : byte
        {
            /// <summary>
            /// The numeric values are the wire type codes in byte 0. The setter rejects anything
            /// above 6.
            /// </summary>
            MFITypeDeactivated = 0,
            MFITypeVoltage10 = 1,
            MFITypeVoltage35 = 2,
            MFITypeDigital = 3,
            MFITypeCurrent = 4,
            MFITypeFrequency = 5,
            MFITypeCounter = 6
        };

        #endregion Public Enums

        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 10;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        private byte mu8_type;
        private ushort mu16_debounceTime;
        private ushort mu16_filterTimeConstant;
        private ushort mu16_threshShort;
        private ushort mu16_threshOpen;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the MFI class.
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="Count" />.
        /// </param>
        public MFI(IEnumerable<byte> oc_data = null)
        {
            // Check if there is data.
            if (oc_data != null)
            {
                // Reused for each 16-bit little-endian pair. The low byte case always resets it
                // before the high byte.
                ushort _u16_temp = 0;

                // Iterate over the configured amount of bytes.
                for (int _i_index = 0; _i_index < Count; _i_index++)
                {
                    // Read one byte. Check if data is shorter than the expected amount. If so add zeroes.
                    byte _u8_datum = (_i_index < oc_data.Count()) ? oc_data.ElementAt(_i_index) : (byte) 0x00;

                    // Assign value based on index.
                    switch (_i_index)
                    {
                        case 0:
                            // PGN Type
                            Type = (MFITypes) _u8_datum;
                            break;

                        case 1:
                            // PGN debounce low
                            _u16_temp = _u8_datum;
                            break;

                        case 2:
                            // PGN debounce high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            // Counter debounce is in microseconds, other types in milliseconds. An
                            // out-of-range time is rejected and stays 0.
                            DebounceTimeS = _u16_temp*((Type == MFITypes.MFITypeCounter) ? 1e-6 : 1e-3);
                            break;

                        case 3:
                            // PGN filter low.
                            _u16_temp = _u8_datum;
                            break;

                        case 4:
                            // PGN filter high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            // Unit is 0.5 ms. For example, raw 200 is 0.1 s.
                            FilterTimeS = _u16_temp*(0.0005);
                            break;

                        case 5:
                            // Settings.
                            ActiveLow = ((_u8_datum & 0x01) == 0x01);
                            // Bits 0, 2 and 4 are read. The other bits are ignored.
                            PullUp = ((_u8_datum & 0x04) == 0x04);
                            PullDown = ((_u8_datum & 0x10) == 0x10);
                            break;

                        case 6:
                            // Short threshold low.
                            _u16_temp = _u8_datum;
                            break;

                        case 7:
                            // Short threshold high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            ThresholdShortV = _u16_temp*(1e-3);
                            break;

                        case 8:
                            // Open threshold low.
                            _u16_temp = _u8_datum;
                            break;

                        case 9:
                            // Open threshold high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            ThresholdOpenV = _u16_temp*(1e-3);
                            break;

                        default:
                            break;
                    } // switch
                } // for
            } // if  (oc_data != null)
        } // MFI(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public MFI(MFI oc_copy)
        {
            // Copy value.
            mu8_type = oc_copy.mu8_type;
            // Fields are copied raw, so debounce keeps its unit together with the copied type.
            mu16_debounceTime = oc_copy.mu16_debounceTime;
            mu16_filterTimeConstant = oc_copy.mu16_filterTimeConstant;
            ActiveLow = oc_copy.ActiveLow;
            PullUp = oc_copy.PullUp;
            PullDown = oc_copy.PullDown;
            mu16_threshShort = oc_copy.mu16_threshShort;
            mu16_threshOpen = oc_copy.mu16_threshOpen;
        } // MFI(MFI)

        #endregion  CTOR

        #region  PUBLIC METHODS

        /// <summary>
        ///     Get the serialized data for this configuration.
        /// </summary>
        /// <returns>
        ///     Byte list of size <see cref="Count" />.
        /// </returns>
        public List<byte> Data()
        {
            return new List<byte>(Count)
            {
                mu8_type,
                (byte) (mu16_debounceTime & 0xFF),
                (byte) ((mu16_debounceTime >> 8) & 0xFF),
                (byte) (mu16_filterTimeConstant & 0xFF),
                (byte) ((mu16_filterTimeConstant >> 8) & 0xFF),
                (byte) (((ActiveLow ? 0x01 : 0x00) + (PullUp ? 0x04 : 0x00) + (PullDown ? 0x10 : 0x00)) + 0xC0),
                (byte) (mu16_threshShort & 0xFF),
                (byte) ((mu16_threshShort >> 8) & 0xFF),
                (byte) (mu16_threshOpen & 0xFF),
                (byte) ((mu16_threshOpen >> 8) & 0xFF)
            };
        } // Data()

        #endregion PUBLIC METHODS

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     MFI type.
        /// </summary>
        public MFITypes Type
        {
            get { return (MFITypes) mu8_type; }
            set
            {
                // Equal and out-of-range values do nothing, so the debounce is never rescaled
                // without a type change.
                if ((value <= MFITypes.MFITypeCounter) && (value != (MFITypes) mu8_type))
                {
                    if (value == MFITypes.MFITypeCounter)
                    {
                        // Counter stores microseconds in 16 bits, so the limit is 0.06 s, which is
                        // 60000. A longer time is clamped before conversion.
                        if (DebounceTimeS > 0.06)
                        {
                            // The type must change before the debounce is written, because the
                            // setter chooses its unit and range from the current type.
                            mu8_type = (byte) value;
                            DebounceTimeS = 0.06;
                        }
                        else
                        {
                            var _f64_temp = DebounceTimeS;
                            mu8_type = (byte) value;
                            DebounceTimeS = _f64_temp;
                        }
                    }
                    else if (mu8_type == (byte) MFITypes.MFITypeCounter)
                    {
                        // Leaving counter mode: the read is done in µs, then rewritten in ms. At
                        // most 0.06 s, which stays within 0.255.
                        var _f64_temp = DebounceTimeS;
                        mu8_type = (byte) value;
                        DebounceTimeS = _f64_temp;
                    }
                    else
                    {
                        mu8_type = (byte) value;
                    }
                }
            }
        }

        /// <summary>
        ///     Debounce time in seconds.
        ///     Frequency: 0 .. 0.255s, Counter: 0 .. 0.06s.
        /// </summary>
        public double DebounceTimeS
        {
            // Raw units depend on the type. For example, raw 50 is 0.05 s normally and 50 µs for a
            // counter.
            get { return mu16_debounceTime*(Type == MFITypes.MFITypeCounter ? 1e-6 : 1e-3); }
            set
            {
                // Out-of-range or negative values leave the stored time unchanged.
                if ((Type != MFITypes.MFITypeCounter) && (value >= 0.0) && (value <= 0.255))
                    mu16_debounceTime = (ushort) Math.Round(value*1e3);
                else if ((Type == MFITypes.MFITypeCounter) && (value >= 0.0) && (value <= 0.06))
                    mu16_debounceTime = (ushort) Math.Round(value*1e6);
            }
        }

        /// <summary>
        ///     Frequency calculation low pass filter constant in seconds (0 .. 0.327675s).
        /// </summary>
        public double FilterTimeS
        {
            get { return mu16_filterTimeConstant*0.0005; }
            // Stored in 0.5 ms steps. For example, 0.1 s stores 200.
            set { mu16_filterTimeConstant = ((value >= 0.0) && (value <= 0.327675)) ? (ushort) Math.Round(value*2e3) : mu16_filterTimeConstant; }
        }

        /// <summary>
        ///     Is signal negated?
        /// </summary>
        public bool ActiveLow { get; set; }

        /// <summary>
        ///     Enable pull up for open detection?
        /// </summary>
        public bool PullUp { get; set; }

        /// <summary>
        ///     Enable pull down for short detection?
        /// </summary>
        public bool PullDown { get; set; }

        /// <summary>
        ///     Threshold for short detection (0 .. 65.535V).
        /// </summary>
        public double ThresholdShortV
        {
            get { return mu16_threshShort*1e-3; }
            // Stored in millivolts. Values outside 0..65.535 V keep the previous threshold.
            set { mu16_threshShort = ((value >= 0.0) && (value <= 65.535)) ? (ushort) Math.Round(value*1e3) : mu16_threshShort; }
        }

        /// <summary>
        ///     Threshold for open detection (0 .. 65.535V).
        /// </summary>
        public double ThresholdOpenV
        {
            get { return mu16_threshOpen*1e-3; }
            set { mu16_threshOpen = ((value >= 0.0) && (value <= 65.535)) ? (ushort) Math.Round(value*1e3) : mu16_threshOpen; }
        }

        #endregion PUBLIC PROPERTIES
    } // class MFI
} // namespace SELRIVAN
