/*
 * Declares three structs, each bundling related status readings into one value: bridge readings,
 * MFI readings and output readings. None has methods or constructors, so callers fill and read the
 * fields directly.
 */
using CANIO;

namespace SELRIVAN
{
    public struct SELRIVANBridgeOperatingStatus
    {
        /// <summary>
        /// The three fb fields and the three hb fields follow the same current, duty, status order.
        /// </summary>
        public MBCFBBridgeCurrent c_fbCurrent;
        public MBCFBBridgeDuty c_fbDuty;
        public MBCFBBridgeStatus c_fbStatus;
        public MBCHBBridgeCurrent c_hbCurrent;
        public MBCHBBridgeDuty c_hbDuty;
        public MBCHBBridgeStatus c_hbStatus;
    }

    public struct MBCMFIOperatingStatus
    {
        /// <summary>
        /// Counter and frequency share one value type.
        /// </summary>
        public MBCMFIU16Value c_counter;
        public MBCMFICurrent c_current;
        public MBCMFIU16Value c_frequency;
        public MBCMFIStatusValue c_digital;
        public MBCMFIVoltage c_voltage;
    }

    public struct SELRIVANOutputOperatingStatus
    {
        public SELRIVANOutputCurrent c_outputCurrent;
        public SELRIVANOutputStatus c_outputStatus;
        public MBCD03Status c_d03Status;
        public SELRIVANPowerCurrent c_powerCurrent;
        public SELRIVANPowerVoltage c_powerVoltage;
        public SELRIVANSensorVoltage c_sensorVoltage;
        public SELRIVANHistory c_history;
    }
}
