using System.Collections.Generic;

namespace SELRIVAN
{
    #region USING

    using System;

    #endregion

    /// <summary>
    ///     Configuration data for a half bridge.
    /// </summary>
    public class HBridge : FBridge
    {
        #region CTOR

        /// <summary>
        ///     Constructor for the half bridge class
        /// </summary>
        /// <param name="oc_data">
        ///     Data array that contains the values for the configurable parameters.
        ///     Can be null, in which case the parameters will stay at default.
        ///     Length of data has to match <see cref="FBridge.Count" />.
        /// </param>
        public HBridge(IEnumerable<byte> oc_data = null) : base(oc_data)
        {
        }

        /// <summary>
        ///     Copy constructor
        /// </summary>
        /// <param name="oc_copy">
        ///     Instance which values should be copied.
        /// </param>
        public HBridge(HBridge oc_copy) : base(oc_copy)
        {
        }

        #endregion CTOR

        /// <summary>
        ///     Convert negative values to positive values.
        /// </summary>
        private void ConvertToHbridge()
        {
            // Keeps only non-negative values in the half-bridge range, using the overridden
            // setters.
            if (SetPoint < 0)
            {
                SetPoint = 0;
            }
            if ((LimitMaxPct < 0.0) && (LimitMinPct < 0.0))
            {
                // The maximum is set before the minimum so that the min ≤ max check passes at each
                // step.
                LimitMaxPct = 0;
                LimitMinPct = 0;
            }
            else
            {
                if (LimitMinPct < 0.0)
                {
                    LimitMinPct = 0;
                }
                else if (LimitMaxPct < 0.0)
                {
                    // The minimum is non-negative here, so max = min is accepted.
                    LimitMaxPct = LimitMinPct;
                }
            }
        }

        #region ACCESSORS

        /// <summary>
        ///     Setpoint (0% .. 100%) or Period (s) (0 .. 2 147 s).
        /// </summary>
        public override double SetPoint
        {
            get { return !IsDuty ? ms32_setPoint*1e-6 : ms32_setPoint*0.01; }
            // Negative set points are ignored. The unit follows IsDuty, as in the base class.
            set { ms32_setPoint = (value >= 0.0) ? (int) Math.Round(IsDuty ? value*100.0 : value*1e6) : ms32_setPoint; }
        }

        /// <summary>
        ///     Output limit in percent (0 .. 100).
        /// </summary>
        public override double LimitMinPct
        {
            get { return ms16_OutMin*0.01; }
            set
            {
                // Same as the base class but with a floor of 0 %. The base constructor parses
                // through these overrides.
                ms16_OutMin = (value >= 0.0) && (value <= 100.0) && (value <= LimitMaxPct) ? (short) Math.Round(value*1e2) : ms16_OutMin;
            }
        }

        /// <summary>
        ///     Output limit in percent (0 .. 100).
        /// </summary>
        public override double LimitMaxPct
        {
            get { return ms16_OutMax*0.01; }
            set
            {
                // Must stay ≥ the current minimum. Values outside 0..100 keep the old maximum.
                ms16_OutMax = (value >= 0.0) && (value <= 100.0) && (value >= LimitMinPct) ? (short) Math.Round(value*1e2) : ms16_OutMax;
            }
        }

        #endregion ACCESSORS
    } // class HBridge
} // namespace SELRIVAN
