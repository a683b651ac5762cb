namespace SELRIVAN
{
    #region USING

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    #endregion

    /// <summary>
    ///     The main SELRIVAN configuration class, containing all configurable inputs.
    /// </summary>
    public class SELRIVANConfig
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 172;

        /// <summary>
        ///     Multiplexer index which the configuration parameters are sent at and expected from.
        /// </summary>
        public const byte Multiplexer = 0x60;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        /// <summary>
        /// Raw 40-bit identifier, stored as received. Bytes 1..5 of the block hold it
        /// little-endian.
        /// </summary>
        private ulong mu64_id;
        /// <summary>
        /// Supply voltage kept in millivolts, so it serialises unchanged into bytes 7..8.
        /// </summary>
        private ushort mu16_sensorSupplyMv;
        private ReadOnlyCollection<MFI> mc_romfi;
        private ReadOnlyCollection<FBridge> mc_rofbridge;
        private ReadOnlyCollection<HBridge> mc_rohbridge;
        private ReadOnlyCollection<Bool> mc_rooutputs;

        /// <summary>
        /// The list sizes are fixed by the block layout: 4 inputs of 10 bytes, 2 full bridges and 4
        /// half bridges of 20 bytes, and 3 outputs. Data() indexes these positions directly.
        /// </summary>
        private readonly List<MFI> mc_mfi = new List<MFI>(4) {new MFI(), new MFI(), new MFI(), new MFI()};

        private readonly List<FBridge> mc_fbridge = new List<FBridge>(2) {new FBridge(), new FBridge()};

        private readonly List<HBridge> mc_hbridge = new List<HBridge>(4) {new HBridge(), new HBridge(), new HBridge(), new HBridge()};
        /// <summary>
        /// Bool is a reference type, so Outputs[i].Value can be changed through the read-only
        /// collection.
        /// </summary>
        private readonly List<Bool> mc_outputs = new List<Bool>(3) {new Bool(false), new Bool(false), new Bool(false)};

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the SELRIVAN configuration class.
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="Count" />.
        /// </param>
        public SELRIVANConfig(IEnumerable<byte> oc_data = null)
        {
            // Check if there is data.
            if (oc_data != null)
            {
                // Temporary variables.
                ushort _u16_temp = 0;
                // Collects the bytes of the current sub-block until its last index is reached. It
                // is cleared at each block start.
                var _c_list = new List<byte>();

                // Iterate over the configured amount of bytes.
                for (int _i_index = 0; _i_index < Count; _i_index++)
                {
                    // Read one byte. Check if data is shorter than the expected amount. If so add zeroes.
                    byte _u8_datum = (_i_index < oc_data.Count()) ? oc_data.ElementAt(_i_index) : (byte) 0x00;

                    // Assign value based on index.
                    switch (_i_index)
                    {
                        // Byte layout: 0 multiplexer, 1-5 Id, 6 Index, 7-8 supply, 9-48 inputs,
                        // 49-88 full bridges, 89-168 half bridges, 169-171 outputs.
                        case 0:
                            // Multiplexer byte, ignore.
                            break;

                        // Plain assignment rather than OR, so any earlier Id value is replaced.
                        case 1:
                            // Id low.
                            Id = _u8_datum;
                            break;

                        case 2:
                            // Id low, mid.
                            Id |= (ulong) _u8_datum << 8;
                            break;

                        case 3:
                            // Id low, mid, high.
                            Id |= (ulong) _u8_datum << 16;
                            break;

                        case 4:
                            // Id low, mid, high, highest.
                            Id |= (ulong) _u8_datum << 24;
                            break;

                        // Fifth byte gives at most 0xFFFFFFFFFF, which always passes the Id setter
                        // limit.
                        case 5:
                            // Id low highest.
                            Id |= (ulong) _u8_datum << 32;
                            break;

                        case 6:
                            // Index.
                            Index = _u8_datum;
                            break;

                        case 7:
                            // Sensor Supply Voltage low.
                            _u16_temp = _u8_datum;
                            break;

                        case 8:
                            // Sensor Supply Voltage high.
                            _u16_temp |= (ushort) (_u8_datum << 8);
                            // Goes through the setter. A value outside 2..12 V (other than 0)
                            // leaves the supply at its default. For example, 0x88 0x13 is 5000 mV,
                            // which is 5 V.
                            SensorSupplyV = _u16_temp * 0.001;
                            break;

                        // Start of MFI and bridge data blocks.
                        case 9:
                        // Block starts: input blocks every 10 bytes from 9, bridge blocks every 20
                        // bytes from 49.
                        case 19:
                        case 29:
                        case 39:
                        case 49:
                        case 69:
                        case 89:
                        case 109:
                        case 129:
                        case 149:
                            // First byte of a block.
                            _c_list.Clear();
                            _c_list.Add(_u8_datum);
                            break;

                        case 18:
                        case 28:
                        case 38:
                        case 48:
                            // MFI threshold high.
                            _c_list.Add(_u8_datum);
                            // Maps the last byte to its slot: (18-18)/10 = 0 up to (48-18)/10 = 3.
                            mc_mfi[(_i_index - 18)/MFI.Count] = new MFI(_c_list);
                            break;

                        // End of FBridge data.
                        case 68:
                        case 88:
                            // FB data.
                            _c_list.Add(_u8_datum);
                            // (68-68)/20 = 0 and (88-68)/20 = 1.
                            mc_fbridge[(_i_index - 68)/FBridge.Count] = new FBridge(_c_list);
                            break;

                        // End of HBridge data.
                        case 108:
                        case 128:
                        case 148:
                        case 168:
                            // HB data.
                            _c_list.Add(_u8_datum);
                            // FBridge.Count and the half-bridge block size are both 20.
                            // (168-108)/20 = 3 selects the last half bridge.
                            mc_hbridge[(_i_index - 108)/FBridge.Count] = new HBridge(_c_list);
                            break;

                        // Only bit 0 is read, so 0xFD becomes true and 0xFC becomes false,
                        // matching what Data() writes.
                        case Count - 3:
                            // Output 0.
                            mc_outputs[0].Value = ((_u8_datum & 0x01) == 0x01);
                            break;

                        case Count - 2:
                            // Output 1.
                            mc_outputs[1].Value = ((_u8_datum & 0x01) == 0x01);
                            break;

                        case Count - 1:
                            // Output 2.
                            mc_outputs[2].Value = ((_u8_datum & 0x01) == 0x01);
                            break;

                        default:
                            // Any other index. Read PGN etc.
                            if (_i_index < Count)
                                _c_list.Add(_u8_datum);
                            // Middle bytes of a block accumulate here between its start and end
                            // cases.
                            break;
                    } // switch
                } // for
            } // if (oc_data != null)
        } // SELRIVANConfig(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public SELRIVANConfig(SELRIVANConfig oc_copy)
        {
            // Copy values.
            mu64_id = oc_copy.mu64_id;
            // Index goes through the auto-property. The other scalars copy the backing fields, so
            // no range checks run.
            Index = oc_copy.Index;
            mu16_sensorSupplyMv = oc_copy.mu16_sensorSupplyMv;
            // Each element is copied, so the copies share no mutable objects with the source.
            mc_mfi = oc_copy.mc_mfi.ConvertAll(item => new MFI(item));
            mc_fbridge = oc_copy.mc_fbridge.ConvertAll(item => new FBridge(item));
            mc_hbridge = oc_copy.mc_hbridge.ConvertAll(item => new HBridge(item));
            mc_outputs = oc_copy.mc_outputs.ConvertAll(item => new Bool(item));
        }

        #endregion CTOR

        #region PUBLIC METHODS

        /// <summary>
        ///     Enable frequency control for one of the full bridge outputs
        /// </summary>
        /// <param name="osn_index">
        ///     Full bridge index (0 or 1)
        /// </param>
        /// <param name="ou16_freq">
        ///     Frequency in Hz (0..20 000)
        /// </param>
        public void EnableFB(int osn_index, ushort ou16_freq)
        {
            // Check if index is valid.
            if ((osn_index < mc_fbridge.Count) && (ou16_freq > 0))
            {
                // Enable frequency for the selected output.
                mc_fbridge[osn_index].Frequency = ou16_freq;

                // Disable H bridge frequency output for this FB pair.
                mc_hbridge[(osn_index*2) + 0].Frequency = 0;
                // Full bridge n shares its pins with half bridges 2n and 2n+1. Only one of the two
                // modes may carry a frequency.
                mc_hbridge[(osn_index*2) + 1].Frequency = 0;
            }
        } // EnableFB(int, ushort)

        /// <summary>
        ///     Enable frequency control for one of the half bridge outputs.
        /// </summary>
        /// <param name="osn_index">
        ///     Half bridge index (0, 1, 2 or 3)
        /// </param>
        /// <param name="ou16_freq">
        ///     Frequency in Hz (0..20 000)
        /// </param>
        public void EnableHB(int osn_index, ushort ou16_freq)
        {
            // Check if index is valid.
            if ((osn_index < mc_hbridge.Count) && (ou16_freq > 0))
            {
                // Enable frequency for the selected output.
                mc_hbridge[osn_index].Frequency = ou16_freq;

                // Disable FB frequency output for this HB pair.
                mc_fbridge[osn_index/2].Frequency = 0;
            }
        } // EnableHB(int, ushort)

        /// <summary>
        ///     Get the serialized data for this configuration.
        /// </summary>
        /// <returns>
        ///     Byte list of size <see cref="Count" />.
        /// </returns>
        public List<byte> Data()
        {
            // Disable H bridge frequency output for FB pairs which are used as FB.
            for (var _i_index = 0; _i_index < mc_fbridge.Count; _i_index++)
            {
                // Check if a frequency is used for the FB pair.
                if (mc_fbridge[_i_index].Frequency != 0)
                {
                    // Disable the H bridge frequency output.
                    EnableFB(_i_index, mc_fbridge[_i_index].Frequency);
                }
            } // for

            // Get initialization data.
            IEnumerable<byte> _c_data = new List<byte>(9)
            {
                Multiplexer,
                (byte) (Id & 0xFF),
                (byte) ((Id >> 8) & 0xFF),
                (byte) ((Id >> 16) & 0xFF),
                (byte) ((Id >> 24) & 0xFF),
                (byte) ((Id >> 32) & 0xFF),
                Index,
                (byte) (mu16_sensorSupplyMv & 0xFF),
                (byte) ((mu16_sensorSupplyMv >> 8) & 0xFF)
            }.Concat(mc_mfi[0].Data()).Concat(mc_mfi[1].Data()).Concat(mc_mfi[2].Data()).Concat(mc_mfi[3].Data()).Concat(mc_fbridge[0].Data()).Concat(mc_fbridge[1].Data()).Concat(mc_hbridge[0].Data()).Concat(mc_hbridge[1].Data()).Concat(mc_hbridge[2].Data()).Concat(mc_hbridge[3].Data());

            // Add outputs and return.
            return _c_data.Concat(new List<byte>(3)
            {
                (byte) (Outputs[0].Value ? 0xFD : 0xFC),
                (byte) (Outputs[1].Value ? 0xFD : 0xFC),
                (byte) (Outputs[2].Value ? 0xFD : 0xFC)
            }).ToList();
        } // Data()

        #endregion PUBLIC METHODS

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     ECU identification
        /// </summary>
        public ulong Id
        {
            get { return mu64_id; }
            // Values wider than 40 bits are ignored and the previous Id is kept, because only 5
            // bytes are serialised.
            set { mu64_id = ((value <= 0xFFFFFFFFFF) ? value : mu64_id); }
        }

        /// <summary>
        ///     SELRIVAN Index
        /// </summary>
        public byte Index { get; set; }

        /// <summary>
        ///     Sensor supply voltage in volts (2V .. 12V)
        /// </summary>
        public double SensorSupplyV
        {
            get { return mu16_sensorSupplyMv/1000.0; }
            // 0 is accepted besides 2..12 V. Anything else keeps the old value. For example, 5 V
            // stores 5000.
            set { mu16_sensorSupplyMv = ((value == 0) || ((value >= 2.0) && (value <= 12.0))) ? (ushort) Math.Round(value*1000) : mu16_sensorSupplyMv; }
        }

        /// <summary>
        ///     MFI list with length 4
        /// </summary>
        public ReadOnlyCollection<MFI> MFInputs
        {
            // Created once and then reused. The wrapper reflects later element replacements made
            // by the constructor.
            get { return mc_romfi ?? (mc_romfi = new ReadOnlyCollection<MFI>(mc_mfi)); }
        }

        /// <summary>
        ///     FBridge list with length 2
        /// </summary>
        public ReadOnlyCollection<FBridge> FBridges
        {
            get { return mc_rofbridge ?? (mc_rofbridge = new ReadOnlyCollection<FBridge>(mc_fbridge)); }
        }

        /// <summary>
        ///     HBridge list with length 4
        /// </summary>
        public ReadOnlyCollection<HBridge> HBridges
        {
            get { return mc_rohbridge ?? (mc_rohbridge = new ReadOnlyCollection<HBridge>(mc_hbridge)); }
        }

        /// <summary>
        ///     Boolean list with length 3. Active High.
        /// </summary>
        public ReadOnlyCollection<Bool> Outputs
        {
            get { return mc_rooutputs ?? (mc_rooutputs = new ReadOnlyCollection<Bool>(mc_outputs)); }
        }

        #endregion PUBLIC PROPERTIES
    } // class SELRIVANConfig
} // namespace SELRIVAN
