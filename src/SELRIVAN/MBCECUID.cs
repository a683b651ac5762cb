/*
 * Exposes the string fields parsed by the base class at fixed positions: part number 0, serial
 * number 1, location 2, type 3, manufacturer 4, hardware id 5.
 */
using System;
using System.Linq;

namespace SELRIVAN
{
    public class MBCECUID : SELRIVANStringArray
    {
        public MBCECUID(J1939.J1939Msg oc_msg = null) : base(oc_msg)
        {
            // All parameters are stored within its super class.
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the index is past the parsed fields,
        /// e.g. index 5 with only three fields.
        /// </summary>
        private string getValue(int osn_index)
        {
            if(osn_index >= 0 && osn_index < Values.Count()) return Values[osn_index];
            return "";
        }

        public string HardwareId
        {
            get { return getValue(5); }
        }
        public string Location
        {
            get { return getValue(2); }
        }
        public string Mfg
        {
            get { return getValue(4); }
        }
        public string PartNumber
        {
            get { return getValue(0); }
        }
        public string SerialNumber
        {
            get { return getValue(1); }
        }
        public string Type
        {
            get { return getValue(3); }
        }
    }
}
