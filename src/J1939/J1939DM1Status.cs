/*
 * Decodes and encodes diagnostic status payloads made of a lamp byte, a filler byte, then
 * four-byte fault entries. Each entry packs a 19-bit suspect parameter number, a 5-bit failure
 * mode and a 7-bit occurrence count. J1939DM1Status either splits received bytes into J1939DM1
 * entries or builds itself from entries and lamp states, and its Data property joins everything
 * back into bytes, padded to at least 8. Both constructors drop entries whose fields are all zero,
 * so the zero padding written for an empty list is not read back as a fault. Both classes build
 * their read-only views on first access and keep them afterward.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace J1939
{
    /// <summary>
    /// Holds one fault entry. Its fields are written only by the constructors, so the cached Data
    /// bytes never go stale.
    /// </summary>
    public class J1939DM1
    {
		#region Constants


		/// <summary>
		/// bytes in a DM1 entry
		/// </summary>
		public const byte Count = 4;


		#endregion


		#region Members


		/// <summary>
		/// suspect parameter number of this message
		/// </summary>
		private UInt32 mu32_spn;

		/// <summary>
		/// failure mode indicator
		/// </summary>
		private byte mu8_fmi;

		/// <summary>
		/// occurence count
		/// </summary>
		private byte mu8_occurence;

        /// <summary>
        /// Read only data for accessor
        /// </summary>
        private ReadOnlyCollection<byte> mc_rodata;

        #endregion


        #region Constructors


        public J1939DM1(IEnumerable<byte> oc_data = null)
        {
            if(oc_data != null)
            {
                for(int i = 0; i < Count; i++)
                {
                    // Missing bytes read as zero, so a short sequence yields an entry with its
                    // upper fields zero instead of failing.
                    byte u8 = (i < oc_data.Count() ? oc_data.ElementAt(i) : (byte)0x0);

                    switch(i)
                    {
                        case(0):
                            {
                                mu32_spn = u8;
                            }
                            break;
                        case(1):
                            {
                                mu32_spn |= (uint)u8 << 8;
                            }
                            break;
                        case(2):
                            {
                                // Only the top three bits of byte 2 belong to the parameter
                                // number, as its bits 16 to 18. Example: bytes 34 12 A3 05 (hex)
                                // give SPN 0x51234, FMI 3 and occurrence 5.
                                mu32_spn |= ((uint)(u8 & 0xE0) << 11);
                                mu8_fmi = (byte)(u8 & 0x1F);
                            }
                            break;
                        case(3):
                            {
                                // Bit 7 of byte 3 is dropped, so Data writes it back as zero.
                                mu8_occurence = (byte)(u8 & 0x7F);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public J1939DM1(uint ou32_spn, byte ou8_fmi, byte ou8_occurence)
        {
            // The masks keep each field within its bit width (19, 5 and 7 bits), so Data can pack
            // them without spilling into neighbouring fields.
            mu32_spn = ou32_spn & 0x7FFFF;
            mu8_fmi = (byte)(ou8_fmi & 0x1F);
            mu8_occurence = (byte)(ou8_occurence & 0x7F);
        }

        public J1939DM1(J1939DM1 oc_copy)
        {
            mu32_spn = oc_copy.mu32_spn;
            mu8_fmi = oc_copy.mu8_fmi;
            mu8_occurence = oc_copy.mu8_occurence;
            // Shares the cached byte view, which holds the same field values as the copy.
            mc_rodata = oc_copy.mc_rodata;
        }


        #endregion
        

        #region Properties


        public UInt32 SPN { get { return mu32_spn; } }

        public byte FMI { get { return mu8_fmi; } }

        public byte OCC { get { return mu8_occurence; } }

        /// <summary>
        /// True if this entry holds no data
        /// </summary>
        public bool NULL { get { return mu32_spn == 0 && mu8_fmi == 0 && mu8_occurence == 0; } }

        public ReadOnlyCollection<byte> Data
        {
            get
            {
                if (mc_rodata == null)
                {
                    // Reverses the byte constructor by putting parameter number bits 16 to 18 back
                    // into the top of byte 2 beside the failure mode. For SPN 0x51234 and FMI 3,
                    // (0x51234 >> 11) & 0xE0 is 0xA0, so byte 2 is 0xA3.
                    List<byte> c_data = new List<byte>(4)
                    {
                        (byte)(mu32_spn & 0xFF),
                        (byte)((mu32_spn >> 8) & 0xFF),
                        (byte)(((mu32_spn >> 11) & 0xE0) | mu8_fmi),
                        mu8_occurence
                    };

                    // Built once and reused; the fields cannot change afterward.
                    mc_rodata = new ReadOnlyCollection<byte>(c_data);
                }
                return mc_rodata;
            }
            
        }
        #endregion 
    }

    public class J1939DM1Status
    {
		#region Constants


        /// <summary>
        /// 16-bit parameter number
        /// </summary>
        public const ushort PgnDm1 = 0xFECA;

        /// <summary>
        /// 1 Hz DM1 broadcast interval
        /// </summary>
        public const ushort DM1IntervalMs = 1000;


		#endregion

        #region Members


		/// <summary>
		/// suspect parameter number list
		/// </summary>
        private List<J1939DM1> mc_dm1List = new List<J1939DM1>();


		/// <summary>
		/// Indicator lamps, two bits per lamp
		/// </summary>
		private byte mu8_lamps = 0xFF;

        /// <summary>
        /// Read-only version of dm1 list
        /// </summary>
        private ReadOnlyCollection<J1939DM1> mc_roList = null;

        /// <summary>
        /// Read-only version of data
        /// </summary>
        private ReadOnlyCollection<byte> mc_roData = null;


		#endregion


		#region Constructors


        public J1939DM1Status(IEnumerable<byte> oc_data)
        {
            // Byte 0 carries the lamps and byte 1 is skipped, matching the 0xFF filler that Data
            // writes there. With fewer than two bytes the lamps stay 0xFF, which every lamp
            // property reads as null.
            if(oc_data.Count() > 1)
            {
                mu8_lamps = oc_data.ElementAt(0);
            }

            // i marks the end of an entry that starts at i - 4, so entries begin at byte 2 and
            // only complete four-byte groups are read. Ten bytes give entries at 2-5 and 6-9;
            // eight bytes give one entry and ignore the last two.
            for(int i = 6; i <= oc_data.Count(); i += 4)
            {
                J1939DM1 c_dm1 = new J1939DM1(oc_data.Skip(i - 4).Take(4).ToList());

                // do not add a null dm1
                if(!c_dm1.NULL)
                {
                    mc_dm1List.Add(c_dm1);
                }
            }
        }

        public J1939DM1Status(List<J1939DM1> oc_dm1List = null, bool? oq_malfunction = null, bool? oq_red = null, bool? oq_amber = null, bool? oq_protect = null)
        {
            // Each lamp takes two bits, with malfunction in the highest pair: null encodes 11,
            // true 01 and false 00. All null gives 0xFF, and malfunction on with the rest off
            // gives 0x40.
            mu8_lamps = (byte)((oq_malfunction == null ? 0xC0 : (bool)oq_malfunction ? 0x40 : 0x00));
            mu8_lamps |= (byte)((oq_red == null ? 0x30 : (bool)oq_red ? 0x10 : 0x00));
            mu8_lamps |= (byte)((oq_amber == null ? 0x0C : (bool)oq_amber ? 0x04 : 0x00));
            mu8_lamps |= (byte)((oq_protect == null ? 0x03 : (bool)oq_protect ? 0x01 : 0x00));

            if (oc_dm1List != null)
            {
                foreach(J1939DM1 c_entry in oc_dm1List)
                {
                    if(!c_entry.NULL) // do not add empty entries
                    {
                        mc_dm1List.Add(c_entry);
                    }
                }
            }
        }

        public J1939DM1Status(J1939DM1Status oc_copy)
        {
            mu8_lamps = oc_copy.mu8_lamps;
            // Both objects refer to the same entry list and cached views rather than to copies.
            mc_dm1List = oc_copy.mc_dm1List;
            mc_roList = oc_copy.mc_roList;
            mc_roData = oc_copy.mc_roData;
        }


        #endregion


        #region Properties
        
        public bool? MalfunctionLamp
        {
            get
            {
                // A set upper bit in the pair reads as null, so 10 and 11 both mean no state, 01
                // is true and 00 is false. The other lamp properties apply the same rule to their
                // own pairs.
                if ((mu8_lamps & 0x80) == 0)
                {
                    return ((mu8_lamps & 0xC0) == 0x40);
                }
                return null;
            }
        }

        public bool? RedStopLamp
        {
            get
            {
                if ((mu8_lamps & 0x20) == 0)
                {
                    return ((mu8_lamps & 0x30) == 0x10);
                }
                return null;
            }
        }

        public bool? AmberWarningLamp
        {
            get
            {
                if ((mu8_lamps & 0x08) == 0)
                {
                    return ((mu8_lamps & 0x0C) == 0x04);
                }
                return null;
            }
        }

        public bool? ProtectLamp
        {
            get
            {
                if ((mu8_lamps & 0x02) == 0)
                {
                    return ((mu8_lamps & 0x03) == 0x01);
                }
                return null;
            }
        }

        public ReadOnlyCollection<J1939DM1> DM1List
        {
            get
            {
                // Wraps the live list on first use and reuses that wrapper.
                return mc_roList ?? (mc_roList = new ReadOnlyCollection<J1939DM1>(mc_dm1List));
            }
        }

        public ReadOnlyCollection<byte> Data
        {
            get
            {
                if(mc_roData == null)
                {
                    // Starts with the lamp byte, then an 0xFF filler in byte 1.
                    List<byte> c_data = new List<byte>(2)
                    {
                        mu8_lamps,
                        0xFF
                    };

                    foreach(J1939DM1 c_dm1 in mc_dm1List)
                    {
                        c_data = c_data.Concat(c_dm1.Data).ToList();
                    }

                    // With no entries, four zero bytes stand in as an empty entry, which the byte
                    // constructor later skips as NULL.
                    if(c_data.Count == 2)
                    {
                        c_data.AddRange(Enumerable.Repeat((byte)0x00, 4));
                    }

                    // Pads a single entry, or the empty filler, to 8 bytes, the most one CAN frame
                    // carries. With two or more entries the payload is 10, 14 and so on, and it is
                    // left unpadded.
                    if(c_data.Count == 6)
                    {
                        c_data.AddRange(Enumerable.Repeat((byte)0xFF, 2));
                    }

                    // Cached for later calls. This class changes the entry list only during
                    // construction, so the bytes stay current.
                    mc_roData = new ReadOnlyCollection<byte>(c_data);
                }

                return mc_roData;
            }
        }
        #endregion 
    }
}
