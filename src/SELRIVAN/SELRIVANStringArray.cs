using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SELRIVAN
{
    /// <summary>
    /// List of text fields; on encoding each is followed by a '*'.
    /// </summary>
    public class SELRIVANStringArray
    {
        protected List<string> mc_values = new List<string>();
        private ReadOnlyCollection<string> mc_rolist;
        private ReadOnlyCollection<byte> mc_rodata;
        public SELRIVANStringArray(J1939.J1939Msg oc_msg = null)
        {
            if(oc_msg != null)
            {
                string co_str = "";
                // Each call returns the position to continue from and sets co_str to the next
                // field; 0 ends the loop.
                uint dw_grabber = 0;
                while (0 != ( dw_grabber = oc_msg.ASCIIGrabber(dw_grabber, ref co_str))) mc_values.Add(co_str);

                // The last field, read on the call that returns 0, is kept unless empty.
                if (co_str != "") mc_values.Add(co_str);
            }
        }
        public SELRIVANStringArray(IEnumerable<byte> oc_data) : this(new J1939.J1939Msg((UInt16)0xEF00, (byte)0xFE, (byte)0xFE, oc_data, (byte)6, (byte)0))
        {
        }
        public SELRIVANStringArray(IEnumerable<string> oc_data)
        {
            foreach(string co_x in oc_data) mc_values.Add(co_x);
        }
        /// <summary>
        /// Shares the list and cached collections with the source instead of copying them.
        /// </summary>
        public SELRIVANStringArray(SELRIVANStringArray oc_copy)
        {
            mc_values = oc_copy.mc_values;
            mc_rolist = oc_copy.mc_rolist;
            mc_rodata = oc_copy.mc_rodata;
        }

        public ReadOnlyCollection<byte> Data
        {
            get
            {
                if(mc_rodata == null)
                {
                    List<byte> co_data = new List<byte>();
                    foreach(string co_str in mc_values)
                    {
                        for(int j = 0; j < co_str.Length; j++)
                        {
                            char c = co_str[j];
                            // Keeps only the low byte of each char, so text outside that range is
                            // not kept.
                            co_data.Add((byte)c);
                        }
                        co_data.Add((byte)'*');
                    }
                    mc_rodata = new ReadOnlyCollection<byte>(co_data);
                }
                return mc_rodata;
            }
        }

        public ReadOnlyCollection<string> Values
        {
            get
            {
                if(mc_rolist == null) mc_rolist = new ReadOnlyCollection<string>(mc_values);
                return mc_rolist;
            }
        }
        public int Count
        {
            get{ return mc_values.Count; }
        }
    }
}
