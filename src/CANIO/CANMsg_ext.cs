

/*
 * Holds one CAN frame as plain fields: a 32-bit identifier, a length, an overrun byte and eight
 * data bytes.
 */
namespace CANIO
{
    internal struct CANMsg_ext
    {
        public uint u32_id;

        public byte u8_length;
        public byte u8_overrun;

        public byte u8_d0;
        public byte u8_d1;
        public byte u8_d2;
        public byte u8_d3;
        public byte u8_d4;
        public byte u8_d5;
        public byte u8_d6;
        public byte u8_d7;
    }
}
