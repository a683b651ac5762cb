/*
 * Packs and unpacks an 8-byte identity value whose fields are bit ranges of different widths, with
 * the lowest-numbered bits in byte 0. The byte constructor spreads each byte over one or more
 * fields, setting most of them through property setters that mask to the field width. Data
 * reverses the layout into a new list on each call. The 21-bit identity number and the 11-bit
 * manufacturer code straddle bytes and are assembled across bytes 0 to 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace J1939
{
    public class J1939Name
    {
        #region Members


        /// <summary>
        /// Each backing field holds a value within its field width: 3, 4, 7, 5, 3, 11 and 21 bits
        /// in declaration order.
        /// </summary>
        private byte mu8_IG;

        private byte mu8_VSI;

        private byte mu8_VS;

        private byte mu8_FI;

        private byte mu8_ECUI;

        private ushort mu16_MfgCode;

        private uint mu32_IdNum;


        #endregion


        #region Properties
        /// <summary>
        /// Maps to bit 7 of byte 7 as a plain flag.
        /// </summary>
        public  bool AddressClaiming
        {
            get;
            set;
        }
        public byte IndustryGroup
        {
            get
            {
                return mu8_IG;
            }
            set
            {
                mu8_IG = (byte)(value & 0x7);
            }
        }
        public byte VehicleSysInst
        {
            get
            {
                return mu8_VSI;
            }
            set
            {
                mu8_VSI = (byte)(value & 0xF);
            }
        }
        public byte VehicleSys
        {
            get
            {
                return mu8_VS;
            }
            set
            {
                mu8_VS = (byte)(value & 0x7F);
            }
        }
        /// <summary>
        /// Fills all of byte 5, so it needs no mask.
        /// </summary>
        public byte Function
        {
            get;
            set;
        }
        public byte FunctionInst
        {
            get
            {
                return mu8_FI;
            }
            set
            {
                mu8_FI = (byte)(value & 0x1F);
            }
        }
        public byte ECUInst
        {
            get
            {
                return mu8_ECUI;
            }
            set
            {
                mu8_ECUI = (byte)(value & 0x07);
            }
        }
        public ushort MFGCode
        {
            get
            {
                return mu16_MfgCode;
            }
            set
            {
                mu16_MfgCode = (ushort)(value & 0x7FF);
            }
        }
        public uint IdNumber
        {
            get
            {
                return mu32_IdNum;
            }
            set
            {
                mu32_IdNum = value & 0x1FFFFF;
            }
        }

        #endregion
        

        #region Constructors

        public J1939Name(IEnumerable<byte> oc_data = null)
        {
            if(oc_data != null)
            {
                for(int i = 0; i < 8; i++)
                {
                    // Bytes past the end of a short sequence read as zero, which leaves those
                    // fields zero and AddressClaiming false.
                    byte u8 = (i < oc_data.Count() ? oc_data.ElementAt(i) : (byte)0x0);

                    switch(i)
                    {
                        case(0):
                            {
                                mu32_IdNum = u8;
                            }
                            break;
                        case(1):
                            {
                                mu32_IdNum |= (uint)u8 << 8;
                            }
                            break;
                        case(2):
                            {
                                // Byte 2 splits in two: its low 5 bits are identity number bits 16
                                // to 20, and its top 3 bits are manufacturer code bits 0 to 2.
                                mu32_IdNum |= (uint)(u8 & 0x1F) << 16;
                                mu16_MfgCode = (ushort)((u8 >> 5) & 0x7);
                            }
                            break;
                        case(3):
                            {
                                // Byte 3 is manufacturer code bits 3-10, the bits above the 3
                                // taken from byte 2; Data() writes them back as MFGCode >> 3.
                                mu16_MfgCode |= (ushort)(u8 << 3);
                            }
                            break;
                        case(4):
                            {
                                // The ECUInst setter keeps the low 3 bits, and FunctionInst gets
                                // the upper 5 bits after the shift.
                                ECUInst = u8;
                                FunctionInst = (byte)(u8 >> 3);
                            }
                            break;
                        case(5):
                            {
                                Function = u8;
                                
                            }
                            break;
                        case(6):
                            {
                                // The setter drops bit 7 of byte 6, so Data writes that bit back
                                // as zero.
                                VehicleSys = u8;
                            
                            }
                            break;
                        case(7):
                            {
                                // Byte 7 splits into the instance (bits 0-3), the industry group
                                // (bits 4-6, masked after the shift) and the flag in bit 7. For
                                // 0xA5 these are 5, 2 and true, and Data rebuilds 0xA5.
                                VehicleSysInst = u8;                            
                                IndustryGroup = (byte)(u8 >> 4);
                                AddressClaiming = (u8 & 0x80) != 0;
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public J1939Name(J1939Name oc_copy)
        {
            // Going through the setters re-applies the masks, which leave values that are already
            // in range unchanged.
            IdNumber = oc_copy.IdNumber;
            MFGCode = oc_copy.MFGCode;
            ECUInst = oc_copy.ECUInst;
            FunctionInst = oc_copy.FunctionInst;
            Function = oc_copy.Function;
            VehicleSys = oc_copy.VehicleSys;
            VehicleSysInst = oc_copy.VehicleSysInst;
            IndustryGroup = oc_copy.IndustryGroup;
            AddressClaiming = oc_copy.AddressClaiming;
        }

        #endregion


        #region Methods


        public List<byte> Data()
        {
            // Byte 2 combines identity bits 16-20 with the low 3 bits of the manufacturer code
            // shifted to the top. The & 0xFF drops the code's higher bits, which byte 3 carries as
            // MFGCode >> 3. Example: MFGCode 0x92 gives byte 2 = 0x40 and byte 3 = 0x12.
            List<byte> c_data = new List<byte>(8)
            { 
                (byte)(IdNumber & 0xFF),
                (byte)((IdNumber >> 8) & 0xFF),
                (byte)((((byte)(IdNumber >> 16) | MFGCode << 5)) & 0xFF),
                (byte)(MFGCode >> 3),
                (byte)(ECUInst | (FunctionInst << 3)),
                Function,
                VehicleSys,
                (byte)(VehicleSysInst | (IndustryGroup << 4) | (AddressClaiming ? 0x80 : 0x00))
            };
            
            // A new list is built on every call, so changing it does not affect this object.
            return c_data;
        }
    
        #endregion
    }
}
