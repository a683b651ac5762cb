/*
 * Parses string fields through the base class, drops the first character of the first field, and
 * prefixes Data with the field count as one byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace SELRIVAN
{
    public class MBCECUSoftware : SELRIVANStringArray
    {
        private ReadOnlyCollection<byte> mc_rodata;
        public MBCECUSoftware(J1939.J1939Msg oc_msg = null) : base(oc_msg)
        {
            // A one-character first field is removed entirely; a longer one loses only its first
            // character.
            if(mc_values.Count > 0 && mc_values[0].Count() > 0)
            {
                if(mc_values[0].Count() == 1)
                {
                    mc_values.RemoveAt(0);
                }
                else
                {
                    mc_values[0] = mc_values[0].Remove(0, 1);
                }
            }
        }

        /// <summary>
        /// Hides rather than overrides the base Data, so a reference typed as SELRIVANStringArray
        /// gets the bytes without the count.
        /// </summary>
        public new ReadOnlyCollection<byte> Data
        {
            get
            {
                if(mc_rodata == null)
                {
                    List<byte> c_data = base.Data.ToList();
                    c_data.Insert(0, (byte)mc_values.Count);
                    mc_rodata = new ReadOnlyCollection<byte>(c_data);
                }
                return mc_rodata;
            }
        }
    }
}
