/*
 * Unpacks a byte payload into a list of fixed-width unsigned values, least significant bit first,
 * with an optional run of unused bits after each value, and packs the list back into bytes on
 * demand. The byte constructor decodes once, and Value and Data build read-only views lazily and
 * cache them. Later additions by a subclass therefore appear in Value but not in a Data view
 * already built. IsGood and IsValueGood judge freshness from the creation time and reject raw
 * values above MaxValue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SELRIVAN
{
    public class MBCCANArrayValue
    {
        protected List<uint> mc_values = new List<uint>();
        private TimeSpan mc_timeout;
        private DateTime mc_created = DateTime.Now;
        private byte mu8_bitSize;
        private byte mu8_bitSpace;
        /// <summary>
        /// Maximum number of decoded values; 0 means no limit.
        /// </summary>
        private ushort mu16_arrayMax;
        /// <summary>
        /// Byte count that Data pads or truncates to; -1 removes the limit.
        /// </summary>
        private short ms16_dataSize;

        private ReadOnlyCollection<uint> mc_rolist;
        private ReadOnlyCollection<byte> mc_rodata;

        /// <summary>
        /// Worked example with 16-bit values and no gap: bytes 34 12 78 56 enter the buffer at
        /// offset donebits, and each time 16 bits are held the low 16 are taken, giving 0x1234 then
        /// 0x5678. Decoding ends with the data or once ArrayMax values are held.
        /// </summary>
        public MBCCANArrayValue(byte ou8_bitsize, byte ou8_bitspace, IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), ushort ou16_arraySize = 0, short os16_dataSize = 8)
        {
            this.mu8_bitSize = ou8_bitsize;
            this.mu8_bitSpace = ou8_bitspace;
            this.mc_timeout = oc_timeout;
            this.ms16_dataSize = os16_dataSize;
            this.mu16_arrayMax = ou16_arraySize;
            if(oc_data != null)
            {
                UInt64 buffer = 0;
                ushort donebits = 0;
                ushort skipbits = 0;
                UInt64 valuemask = ((UInt64)1 << this.mu8_bitSize) - 1;

                for(int p = 0; p < oc_data.Count() && (this.mu16_arrayMax == 0 || this.mu16_arrayMax > this.mc_values.Count); p++)
                {
                    // A byte is loaded only when the buffer lacks a whole value or still owes gap
                    // bits, and owed gap bits are dropped as soon as they arrive.
                    if(donebits < this.mu8_bitSize || donebits < skipbits)
                    {
                        buffer |= (UInt64)oc_data.ElementAt(p) << donebits;
                        donebits += 8;
                        if(skipbits > 0)
                        {
                            ushort max = (donebits < skipbits) ? donebits : skipbits;
                            buffer >>= max;
                            donebits -= max;
                            skipbits -= max;
                        }
                    }

                    while((donebits >= this.mu8_bitSize && skipbits == 0 && (this.mu16_arrayMax == 0 || this.mu16_arrayMax > this.mc_values.Count)))
                    {
                        this.mc_values.Add((uint)(buffer & valuemask));

                        buffer >>= this.mu8_bitSize;
                        donebits -= this.mu8_bitSize;

                        // Each value queues its gap; any part already buffered is dropped now, and
                        // the rest after the next byte loads.
                        skipbits += this.mu8_bitSpace;
                        if(skipbits > 0)
                        {
                            ushort max = (donebits < skipbits) ? donebits : skipbits;
                            buffer >>= max;
                            donebits -= max;
                            skipbits -= max;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for fresh data, an index in range and below ArrayMax, and a raw value at most
        /// MaxValue, so a 2-bit 3 or a 16-bit 0xFFFF is not good.
        /// </summary>
        public bool IsValueGood(int osn_index)
        {
            return this.IsGood && osn_index >= 0 && osn_index < this.mc_values.Count 
                && this.mc_values[osn_index] <= this.MaxValue && (this.mu16_arrayMax == 0 || osn_index < this.mu16_arrayMax);
        }

        public MBCCANArrayValue(byte ou8_bitsize, byte ou8_bitspace, IEnumerable<uint> oc_data, TimeSpan oc_timeout = default(TimeSpan))
        {
            this.mu8_bitSize = ou8_bitsize;
            this.mu8_bitSpace = ou8_bitspace;
            this.mc_timeout = oc_timeout;
            this.mc_values = oc_data.ToList();
            this.mu16_arrayMax = (ushort)oc_data.Count();
        }
        /// <summary>
        /// Shares the source's value list and cached views; the creation time is not copied, so the
        /// copy's Age starts at zero.
        /// </summary>
        public MBCCANArrayValue(MBCCANArrayValue oc_copy)
        {
            this.mu8_bitSize = oc_copy.mu8_bitSize;
            this.mu8_bitSpace = oc_copy.mu8_bitSpace;
            this.mu16_arrayMax = oc_copy.mu16_arrayMax;
            this.ms16_dataSize = oc_copy.ms16_dataSize;
            this.mc_timeout = oc_copy.mc_timeout;
            this.mc_values = oc_copy.mc_values;
            mc_rolist = oc_copy.mc_rolist;
            mc_rodata = oc_copy.mc_rodata;
        }

        public ReadOnlyCollection<uint> Value
        {
            get
            {
                if(mc_rolist == null) mc_rolist = new ReadOnlyCollection<uint>(mc_values);
                return mc_rolist;
            }
        }
        public TimeSpan Age
        {
                get{ return DateTime.Now.Subtract(mc_created); }
        }
        /// <summary>
        /// With the default zero timeout this is false unless the clock moves backwards.
        /// </summary>
        public bool IsGood
        {
            get { return (Age < mc_timeout); }
        }

        /// <summary>
        /// Two below all ones: 2 for 2-bit, 6 for 3-bit and 65534 for 16-bit values.
        /// </summary>
        public uint MaxValue
        {
            get{ return (uint)((1UL<<mu8_bitSize) - 2); }
        }

        /// <summary>
        /// Example with 2-bit values 1 and 2 and an 8-byte size: they pack to 0x9, the partial byte
        /// is topped with ones to 0xF9, and seven 0xFF bytes follow; gap bits are also written as
        /// ones.
        /// </summary>
        public ReadOnlyCollection<byte> Data
        {
            get
            {
                if(mc_rodata == null)
                {
                    List<byte> c_data = new List<byte>();
                    ulong u64_valuemask = ((UInt64)1 << this.mu8_bitSize) - 1;
                    ulong u64_skipmask = ((UInt64)1 << this.mu8_bitSpace) - 1;

                    ulong buffer = 0;
                    ushort bufferSize = 0;

                    for (int i = 0; i < this.mc_values.Count && (ms16_dataSize == -1 || c_data.Count < ms16_dataSize); i++)
                    {
                        if(bufferSize < 8)
                        {
                            buffer = buffer | ((this.mc_values[i] & u64_valuemask) << bufferSize);
                            bufferSize = (ushort)(bufferSize + mu8_bitSize);

                            buffer = buffer | ((u64_skipmask) << bufferSize);
                            bufferSize = (ushort)(bufferSize + mu8_bitSpace);
                        }

                        while(bufferSize >= 8 && (ms16_dataSize == -1 || c_data.Count < ms16_dataSize))
                        {
                            c_data.Add((byte)(buffer & 0xFF));
                            buffer >>= 8;
                            bufferSize -= 8;
                        }
                    }

                    if(bufferSize > 0)
                    {
                        if (ms16_dataSize == -1 || c_data.Count < ms16_dataSize)
                        {
                            c_data.Add((byte)(buffer | (uint)((0xFF) << bufferSize)));
                        }
                    }

                    if (c_data.Count < ms16_dataSize) c_data.AddRange(Enumerable.Repeat((byte)0xFF, ms16_dataSize - c_data.Count));

                    mc_rodata = new ReadOnlyCollection<byte>(c_data);
                }
                return mc_rodata;
            }
        }

        public ushort ArrayMax
        {
            get{ return mu16_arrayMax; }
        }
    }
}
