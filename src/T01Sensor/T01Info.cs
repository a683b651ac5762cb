namespace T01Sensor
{
    #region USING

    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    ///     T01's internal information.
    /// </summary>
    public class T01Info
    {
        #region PUBLIC FIELDS

        /// <summary>
        ///     Expected number of bytes in the initialization array
        /// </summary>
        public const int Count = 8;

        #endregion PUBLIC FIELDS

        #region PRIVATE FIELDS

        /// <summary>
        /// The checksum is held as the raw 16-bit value the device reports in bytes 6..7.
        /// </summary>
        private ushort mu16_crc;

        #endregion PRIVATE FIELDS

        #region CTOR

        /// <summary>
        ///     Constructor for the T01 Info class
        /// </summary>
        /// <param name="oc_data">
        ///     Reply on the info PGN. Can be null, in which case the CRC stays 0. Data shorter
        ///     than <see cref="Count" /> is padded with zeroes.
        /// </param>
        public T01Info(IEnumerable<byte> oc_data = null)
        {
            if (oc_data != null)
            {
                // CRC low and high.
                mu16_crc = (ushort) ((oc_data.Count() > 6) ? oc_data.ElementAt(6) : 0);
                mu16_crc |= (ushort) (((oc_data.Count() > 7) ? oc_data.ElementAt(7) : 0) << 8);
            }
        } // T01Info(IEnumerable<byte>)

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public T01Info(T01Info oc_copy)
        {
            mu16_crc = oc_copy.mu16_crc;
        } // T01Info(T01Info)

        #endregion CTOR

        #region PUBLIC PROPERTIES

        /// <summary>
        ///     CRC of the configuration parameters.
        /// </summary>
        public ushort Crc
        {
            get { return mu16_crc; }
        }

        #endregion PUBLIC PROPERTIES
    } // class T01Info
} // namespace T01Sensor
