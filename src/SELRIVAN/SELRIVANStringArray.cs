/*
 * Holds a list of text fields taken from a J1939 message and rebuilds a byte form from them. The
 * message constructor collects one field per ASCIIGrabber call. The byte constructor wraps its
 * bytes in a J1939.J1939Msg with fixed parameters and parses it the same way. Values and Data are
 * built on first use and cached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SELRIVAN
{
    public class SELRIVANStringArray
    {
        protected List<string> mc_values = new List<string>();
        private ReadOnlyCollection<string> mc_rolist;
        private ReadOnlyCollection<byte> mc_rodata;
        public SELRIVANStringArray(J1939.J1939Msg oc_msg = null)
        {
            if(oc_msg != null)
            {
                string c_str = "";
                // Each call returns the position to continue from and sets c_str to the next
                // field; 0 ends the loop.
                uint dw_grabber = 0;
                while (0 != ( dw_grabber = oc_msg.ASCIIGrabber(dw_grabber, ref c_str))) mc_values.Add(c_str);

                // The field left in c_str by the call that returned 0 is kept only when non-empty.
                if (c_str != "") mc_values.Add(c_str);
            }
        }
        public SELRIVANStringArray(IEnumerable<byte> oc_data) : this(new J1939.J1939Msg(0xEF00, J1939.J1939Msg.AddrNull, J1939.J1939Msg.AddrNull, oc_data, J1939.J1939Msg.PriDefault, J1939.J1939Msg.PageDefault))
        {
        }
        /// <summary>
        /// Fields are stored as given, with no parsing.
        /// </summary>
        public SELRIVANStringArray(IEnumerable<string> oc_data)
        {
            foreach(string c_x in oc_data) mc_values.Add(c_x);
        }
        /// <summary>
        /// Shares the source's list and cached views instead of copying them.
        /// </summary>
        public SELRIVANStringArray(SELRIVANStringArray oc_copy)
        {
            mc_values = oc_copy.mc_values;
            mc_rolist = oc_copy.mc_rolist;
            mc_rodata = oc_copy.mc_rodata;
        }

        /// <summary>
        /// Writes each character's low byte followed by '*', including after the last field, e.g.
        /// AB and C give 41 42 2A 43 2A.
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            get
            {
                if(mc_rodata == null)
                {
                    List<byte> c_data = new List<byte>();
                    foreach(string c_str in mc_values)
                    {
                        for(int j = 0; j < c_str.Length; j++)
                        {
                            char c = c_str[j];
                            c_data.Add((byte)c);
                        }
                        c_data.Add((byte)'*');
                    }
                    mc_rodata = new ReadOnlyCollection<byte>(c_data);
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
