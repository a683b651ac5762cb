namespace SELRIVAN
{
    #region USING

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    #endregion

    /// <summary>
    ///     SELRIVAN's PCB and CPU temperature.
    /// </summary>
    public class SELRIVANTemp
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 8;

        #endregion PUBLIC FIELDS

        #region PRIVATE CONSTANTS

        /// <summary>
        ///     Temperature offset (-40C)
        /// </summary>
        private const short TempOffset = -40;

        #endregion PRIVATE CONSTANTS

        #region PRIVATE FIELDS

        /// <summary>
        /// Raw bytes offset by 40 °C. They are converted only when read.
        /// </summary>
        private byte mu8_cpuTemp;
        private byte mu8_boardTemp;

        private ReadOnlyCollection<byte> mc_rodata;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the SELRIVAN Temp class.
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="Count" />.
        /// </param>
        public SELRIVANTemp(IEnumerable<byte> oc_data = null)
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
                        // Byte 0 is CPU and byte 1 is board. The remaining bytes of the 8 are
                        // ignored.
                        case 0:
                            // CPU Temp.
                            mu8_cpuTemp = _u8_datum;
                            break;

                        case 1:
                            // Board temp.
                            mu8_boardTemp = _u8_datum;
                            break;

                        default:
                            break;
                    } // switch
                } // for
            } // if (oc_data != null)
        } // SELRIVANTemp(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public SELRIVANTemp(SELRIVANTemp oc_copy)
        {
            // Copies the raw bytes, so the offset is applied the same way on both instances.
            mu8_cpuTemp = oc_copy.mu8_cpuTemp;
            mu8_boardTemp = oc_copy.mu8_boardTemp;
        } // SELRIVANTemp(SELRIVANTemp)

        #endregion CTOR

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     CPU temperature.
        /// </summary>
        public short CPUC
        {
            // Raw 0 is -40 °C and raw 255 is 215 °C. Computing in int keeps this within short
            // range.
            get { return (short) (mu8_cpuTemp + TempOffset); }
        }

        /// <summary>
        ///     Board temperature.
        /// </summary>
        public short BoardC
        {
            get { return (short) (mu8_boardTemp + TempOffset); }
        }

        /// <summary>
        ///     Information as byte collection.
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            // Holds only the two raw temperature bytes, CPU first. It is cached because the fields
            // never change.
            get { return mc_rodata ?? (mc_rodata = new ReadOnlyCollection<byte>(new List<byte>(Count) {mu8_cpuTemp, mu8_boardTemp})); }
        }

        #endregion PUBLIC PROPERTIES
    } // class SELRIVANTemp
} // namespace SELRIVAN
