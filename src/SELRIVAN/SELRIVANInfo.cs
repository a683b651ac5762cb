namespace SELRIVAN
{
    #region USING

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    #endregion

    /// <summary>
    ///     SELRIVAN's internal information.
    /// </summary>
    public class SELRIVANInfo
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 8;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        private ulong mu64_id;
        private byte mu8_index;
        /// <summary>
        /// The checksum is held as the raw 16-bit value the device reports. It is not computed
        /// here.
        /// </summary>
        private ushort mu16_crc;

        private ReadOnlyCollection<byte> mc_rolist;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the SELRIVAN Info class
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="Count" />.
        /// </param>
        public SELRIVANInfo(IEnumerable<byte> oc_data = null)
        {
            // Check if there is data.
            if (oc_data != null)
            {
                // Iterate over the configured amount of bytes.
                for (int _i_index = 0; _i_index < Count; _i_index++)
                {
                    // Read one byte. Check if data is shorter than the expected amount. If so add zeroes.
                    byte _u8_datum = (_i_index < oc_data.Count()) ? oc_data.ElementAt(_i_index) : (byte) 0x00;

                    // Assign value based on index.
                    switch (_i_index)
                    {
                        case 0:
                            // Id low.
                            mu64_id = _u8_datum;
                            break;

                        case 1:
                            // Id low, mid.
                            mu64_id |= (ulong) _u8_datum << 8;
                            break;

                        case 2:
                            // Id low, mid, high.
                            mu64_id |= (ulong) _u8_datum << 16;
                            break;

                        case 3:
                            // Id low, mid, high, highest.
                            mu64_id |= (ulong) _u8_datum << 24;
                            break;

                        case 4:
                            // Id low, mid, high, highest, highest.
                            mu64_id |= (ulong) _u8_datum << 32;
                            break;

                        // Unlike SELRIVANConfig, this block has no multiplexer byte, so the Id starts
                        // at byte 0.
                        case 5:
                            // Index.
                            mu8_index = _u8_datum;
                            break;

                        case 6:
                            // CRC low.
                            mu16_crc = _u8_datum;
                            break;

                        case 7:
                            // CRC high.
                            mu16_crc |= (ushort) (_u8_datum << 8);
                            break;

                        default:
                            break;
                    } // switch
                } // for
            } // if (oc_data != null)
        } // SELRIVANInfo(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public SELRIVANInfo(SELRIVANInfo oc_copy)
        {
            // All fields are read-only after construction, so copying the three scalars is a
            // complete copy.
            mu64_id = oc_copy.mu64_id;
            mu8_index = oc_copy.mu8_index;
            mu16_crc = oc_copy.mu16_crc;
        } // SELRIVANInfo(SELRIVANInfo)

        #endregion CTOR

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     ECU Id.
        /// </summary>
        public ulong Id
        {
            get { return mu64_id; }
        }

        /// <summary>
        ///     SELRIVAN index.
        /// </summary>
        public byte Index
        {
            get { return mu8_index; }
        }

        /// <summary>
        ///     CRC of the configuration parameters.
        /// </summary>
        public ushort Crc
        {
            get { return mu16_crc; }
        }

        /// <summary>
        ///     Information as byte collection.
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            get
            {
                // Built once and cached. This is sound because no member changes the fields after
                // construction.
                return mc_rolist ??
                       (mc_rolist =
                           new ReadOnlyCollection<byte>(new List<byte>(8)
                           {
                               (byte) (mu64_id & 0xFF),
                               (byte) ((mu64_id >> 8) & 0xFF),
                               (byte) ((mu64_id >> 16) & 0xFF),
                               (byte) ((mu64_id >> 24) & 0xFF),
                               (byte) ((mu64_id >> 32) & 0xFF),
                               mu8_index,
                               (byte) (mu16_crc & 0xFF),
                               (byte) ((mu16_crc >> 8) & 0xFF)
                           }));
            }
        }

        #endregion PUBLIC PROPERTIES
    } // class SELRIVANInfo
} // namespace SELRIVAN
