/*
 * Specialises the bit-field array for particular signals by fixing the bit width, the gap, the
 * number of values and the 8-byte payload size, then adds scaled accessors. Each class with a
 * double constructor stores readings as rounded raw integers, passing null to the base so no bytes
 * are decoded, and its accessor applies the inverse scale. Accessors return 0.0, or for the status
 * class a sentinel, whenever IsValueGood fails. Callers must check the matching good flag to tell
 * a real zero from a stale, missing or out-of-range value.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SELRIVAN
{
    /// <summary>
    /// Data for these types is padded or cut to 8 bytes.
    /// </summary>
    public class MBCMFIArrayValue : MBCCANArrayValue
    {
        public MBCMFIArrayValue(byte ou8_bitsize, byte ou8_bitspace, IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(ou8_bitsize, ou8_bitspace, oc_data, oc_timeout, 4, 8)
        {
            // mc_values has a set array size of 4.
        }
    }

    /// <summary>
    /// Four 16-bit values fill exactly the 8-byte payload, low byte first.
    /// </summary>
    public class MBCMFIU16Value : MBCMFIArrayValue
    {
        public MBCMFIU16Value(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(16, 0, oc_data, oc_timeout)
        {
            // mc_values are all uint16's in size.
        }
    }

    public class MBCMFICurrent : MBCMFIU16Value
    {
        public MBCMFICurrent(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout)
        {
        }
        /// <summary>
        /// Readings in amperes are scaled by one million and rounded, e.g. 0.0125 becomes 12500.
        /// </summary>
        public MBCMFICurrent(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan)) : base(null, oc_timeout)
        {
            // A null sequence leaves the list empty, so every index reads as not good.
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    mc_values.Add((UInt16)Math.Round(d_x * 1e6));

                    // ArrayMax is 4 here, so the loop stops once four readings are stored.
                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Reverses the scaling, so 12500 reads back as 0.0125; the largest good raw value, 65534,
        /// gives 0.065534.
        /// </summary>
        public double Current(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = mc_values[osn_index] * 1e-6;
            }

            return d_retval;
        }
    }

    public class MBCMFIVoltage : MBCMFIU16Value
    {
        public MBCMFIVoltage(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout)
        {
        }
        /// <summary>
        /// Volts are scaled by 1000, e.g. 12.5 becomes 12500, and input past the fourth reading is
        /// ignored.
        /// </summary>
        public MBCMFIVoltage(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan)) : base(null, oc_timeout)
        {
            // Range goes up to 65.535.
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    mc_values.Add((UInt16)Math.Round(d_x * 1e3));

                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Good raw values top out at 65534, i.e. 65.534.
        /// </summary>
        public double Voltage(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = mc_values[osn_index] * 1e-3;
            }

            return d_retval;
        }
    }

    /// <summary>
    /// Four 2-bit values come from the first payload byte, lowest bits first; a raw 3 exceeds
    /// MaxValue of 2 and reads as not good.
    /// </summary>
    public class MBCMFIStatusValue : MBCMFIArrayValue
    {
        public MBCMFIStatusValue(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(2, 0, oc_data, oc_timeout)
        {
            // mc_values are all 2 bits in size.
        }
    }

    public class MBCFBArrayValue : MBCCANArrayValue
    {
        public MBCFBArrayValue(byte ou8_bitsize, byte ou8_bitspace, IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(ou8_bitsize, ou8_bitspace, oc_data, oc_timeout, 2, 8)
        {
            // mc_values has a set array size of 2.
        }
    }
    public class MBCHBArrayValue : MBCCANArrayValue
    {
        public MBCHBArrayValue(byte ou8_bitsize, byte ou8_bitspace, IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(ou8_bitsize, ou8_bitspace, oc_data, oc_timeout, 4, 8)
        {
            // mc_values has a set array size of 4.
        }
    }
    /// <summary>
    /// Signed currents are stored with an offset of 32.127 and a scale of 1000, so -2.0 is stored
    /// as 30127 and 0.0 as 32127.
    /// </summary>
    public class SELRIVANBridgeCurrent : MBCCANArrayValue
    {
        public SELRIVANBridgeCurrent(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(16, 0, oc_data, oc_timeout, ou16_arraySize, 8)
        {
            // mc_values are all uint16's in size.
        }
        /// <summary>
        /// With an ArrayMax of 0, every input reading is kept.
        /// </summary>
        public SELRIVANBridgeCurrent(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(16, 0, null, oc_timeout, ou16_arraySize, 8)
        {
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    // Math.Round rounds halfway cases to the even count by default.
                    mc_values.Add((UInt16)Math.Round((d_x + 32.127)*1e3));

                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Subtracts the offset after scaling; good raw values span -32.127 to 33.407.
        /// </summary>
        public double Current(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = (mc_values[osn_index] * 1e-3) - 32.127;
            }

            return d_retval;
        }
    }
    /// <summary>
    /// ArrayMax of 2 means only the first four payload bytes are decoded.
    /// </summary>
    public class MBCFBBridgeCurrent : SELRIVANBridgeCurrent
    {
        public MBCFBBridgeCurrent (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 2)
        {
            // mc_values has a set array size of 2.
        }
    }
    public class MBCHBBridgeCurrent : SELRIVANBridgeCurrent
    {
        public MBCHBBridgeCurrent (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 4)
        {
            // mc_values has a set array size of 4.
        }
    }
    /// <summary>
    /// Duty is offset by 100 and scaled by 100, so 25.0 is stored as 12500 and -100.0 as 0.
    /// </summary>
    public class SELRIVANBridgeDuty : MBCCANArrayValue
    {
        public SELRIVANBridgeDuty(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(16, 0, oc_data, oc_timeout, ou16_arraySize, 8)
        {
            // mc_values are all uint16's in size.
        }
        public SELRIVANBridgeDuty(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(16, 0, null, oc_timeout, ou16_arraySize, 8)
        {
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    mc_values.Add((UInt16)Math.Round((d_x + 100.0)*1e2));

                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Good raw values span -100.0 to 555.34.
        /// </summary>
        public double Duty(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = (mc_values[osn_index] * 1e-2) - 100.0;
            }

            return d_retval;
        }
    }
    /// <summary>
    /// ArrayMax of 2 means only the first four payload bytes are decoded.
    /// </summary>
    public class MBCFBBridgeDuty : SELRIVANBridgeDuty
    {
        public MBCFBBridgeDuty (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 2)
        {
            // mc_values has a set array size of 2.
        }
    }
    public class MBCHBBridgeDuty : SELRIVANBridgeDuty
    {
        public MBCHBBridgeDuty (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 4)
        {
            // mc_values has a set array size of 4.
        }
    }

    /// <summary>
    /// Two 3-bit values are read from the low six bits of the first byte; MaxValue is 6, so a raw 7
    /// reads as not good.
    /// </summary>
    public class MBCFBBridgeStatus : MBCFBArrayValue
    {
        public MBCFBBridgeStatus(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(3, 0, oc_data, oc_timeout)
        {
            // mc_values are all 3 bits in size.
        }
    }
    /// <summary>
    /// Four 3-bit values take twelve bits, so the third spans the first and second bytes.
    /// </summary>
    public class MBCHBBridgeStatus : MBCHBArrayValue
    {
        public MBCHBBridgeStatus(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(3, 0, oc_data, oc_timeout)
        {
            // mc_values are all 3 bits in size.
        }
    }

    /// <summary>
    /// With the default array size of 0, every 16-bit value in the payload is decoded.
    /// </summary>
    public class MBCU16Value : MBCCANArrayValue
    {
        public MBCU16Value(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(16, 0, oc_data, oc_timeout, ou16_arraySize, 8)
        {
            // mc_values are all uint16's in size.
        }
    }

    public class MBCOPCurrent : MBCU16Value
    {
        public MBCOPCurrent(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(oc_data, oc_timeout, ou16_arraySize)
        {
        }
        /// <summary>
        /// Amperes are scaled by 1000, e.g. 3.25 becomes 3250; with ArrayMax 0 no reading is
        /// dropped.
        /// </summary>
        public MBCOPCurrent(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(null, oc_timeout, ou16_arraySize)
        {
            // Range goes up to 65.535.
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    mc_values.Add((UInt16)Math.Round(d_x * 1e3));

                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Raw 3250 reads back as 3.25; good values reach 65.534.
        /// </summary>
        public double Current(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = mc_values[osn_index] * 1e-3;
            }

            return d_retval;
        }
    }

    public class MBCOPVoltage : MBCU16Value
    {
        public MBCOPVoltage(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(oc_data, oc_timeout, ou16_arraySize)
        {
        }
        /// <summary>
        /// Volts are scaled by 20, i.e. 0.05 V per count, so 13.8 becomes 276.
        /// </summary>
        public MBCOPVoltage(IEnumerable<double> oc_data, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(null, oc_timeout, ou16_arraySize)
        {
            // Range goes up to 3276.75.
            if(oc_data != null)
            {
                foreach(double d_x in oc_data)
                {
                    mc_values.Add((UInt16)Math.Round(d_x * 20));

                    if(ArrayMax == mc_values.Count) break;
                }
            }
        }

        /// <summary>
        /// Raw 276 reads back as 13.8, and 65534 gives 3276.7.
        /// </summary>
        public double Voltage(int osn_index)
        {
            double d_retval = 0.0;

            if(IsValueGood(osn_index))
            {
                d_retval = mc_values[osn_index] * 5e-2;
            }

            return d_retval;
        }
    }

    /// <summary>
    /// Decodes two currents from the first four payload bytes.
    /// </summary>
    public class SELRIVANOutputCurrent : MBCOPCurrent
    {
        public SELRIVANOutputCurrent (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 2)
        {
        }
    }

    /// <summary>
    /// Decodes two 2-bit statuses from the low four bits of the first byte.
    /// </summary>
    public class SELRIVANOutputStatus : MBCCANArrayValue
    {
        public SELRIVANOutputStatus(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(2, 0, oc_data, oc_timeout, 2, 8)
        {
            // mc_values are all 2 bits in size.
        }
    }

    /// <summary>
    /// Decodes a single 2-bit status from the low bits of the first byte.
    /// </summary>
    public class MBCD03Status : MBCCANArrayValue
    {
        public MBCD03Status(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(2, 0, oc_data, oc_timeout, 1, 8)
        {
        }
        public bool D03IsGood
        {
            get { return IsValueGood(0); }
        }
        /// <summary>
        /// Returns the raw status 0 to 2 when good, otherwise MaxValue + 1, which is 3, so a stale
        /// value and a raw 3 look alike.
        /// </summary>
        public UInt32 D03Status
        {
            get
            {
                if(D03IsGood == false) return MaxValue + 1;
                return mc_values[0];
            }
        }
    }

    public class SELRIVANPowerCurrent : MBCOPCurrent
    {
        public SELRIVANPowerCurrent (IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 2)
        {
        }
        /// <summary>
        /// Each accessor reads one of the first two 16-bit values; the current is 0.0 whenever the
        /// matching good flag is false.
        /// </summary>
        public double UB1Current
        {
            get { return Current(0); }
        }
        public bool UB1IsGood
        {
            get { return IsValueGood(0); }
        }
        public double UB2Current
        {
            get { return Current(1); }
        }
        public bool UB2IsGood
        {
            get { return IsValueGood(1); }
        }
    }

    /// <summary>
    /// Four voltages come from the 8 bytes, ordered by index as UE, Ign, UB1, UB2.
    /// </summary>
    public class SELRIVANPowerVoltage : MBCOPVoltage
    {
        public SELRIVANPowerVoltage(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 4)
        {
        }
        public double IgnVoltage
        {
            get { return Voltage(1); }
        }
        public bool IgnIsGood
        {
            get { return IsValueGood(1); }
        }
        public double UB1Voltage
        {
            get { return Voltage(2); }
        }
        public bool UB1IsGood
        {
            get { return IsValueGood(2); }
        }
        public double UB2Voltage
        {
            get { return Voltage(3); }
        }
        public bool UB2IsGood
        {
            get { return IsValueGood(3); }
        }
        public double UEVoltage
        {
            get { return Voltage(0); }
        }
        public bool UEIsGood
        {
            get { return IsValueGood(0); }
        }
    }

    /// <summary>
    /// Four voltages are decoded but only the first is exposed.
    /// </summary>
    public class SELRIVANSensorVoltage : MBCOPVoltage
    {
        public SELRIVANSensorVoltage(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 4)
        {
        }
        public double SensorVoltage
        {
            get{ return Voltage(0); }
        }
        public bool SensorIsGood
        {
            get{ return IsValueGood(0); }
        }
    }

    /// <summary>
    /// With an array size of 2, an 8-byte payload yields two values.
    /// </summary>
    public class MBCU32Value : MBCCANArrayValue
    {
        public MBCU32Value(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan), UInt16 ou16_arraySize = 0) : base(32, 0, oc_data, oc_timeout, ou16_arraySize, 8)
        {
            // mc_values are all uint32's in size.
        }
    }

    public class SELRIVANHistory : MBCU32Value
    {
        public SELRIVANHistory(IEnumerable<byte> oc_data = null, TimeSpan oc_timeout = default(TimeSpan)) : base(oc_data, oc_timeout, 2)
        {
        }
        /// <summary>
        /// Distance is stored at 8 counts per kilometre and hours at 20 per hour, e.g. 1000.5 km
        /// becomes 8004 and 12.3 h becomes 246.
        /// </summary>
        public SELRIVANHistory(double of64_distance, double of64_hours, TimeSpan oc_timeout = default(TimeSpan)) : base(null, oc_timeout, 2)
        {
            mc_values.Add((uint)Math.Round(of64_distance * 8.0));
            mc_values.Add((uint)Math.Round(of64_hours * 20.0));
        }

        /// <summary>
        /// Index 0 must be fresh and at most 4294967294.
        /// </summary>
        public bool DistanceGood
        {
            get{ return IsValueGood(0); }
        }
        /// <summary>
        /// Reverses the scale at 0.125 km per count, returning 0.0 when DistanceGood fails.
        /// </summary>
        public double DistanceKm
        {
            get
            {
                if(false == DistanceGood) return 0.0;
                return mc_values[0] * 0.125;
            }
        }
        public bool RuntimeGood
        {
            get{ return IsValueGood(1); }
        }
        /// <summary>
        /// Uses 0.05 h per count, so 246 reads back as 12.3.
        /// </summary>
        public double RuntimeHr
        {
            get
            {
                if(false == RuntimeGood) return 0.0;
                return mc_values[1] * 0.05;
            }
        }
    }
}
