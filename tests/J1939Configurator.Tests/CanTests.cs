using System;
using System.IO;
using System.Linq;
using CANIO;
using J1939;
using Xunit;

namespace J1939Configurator.Tests
{
    /// <summary>
    /// Jobs 1 to 5: driver loading, CAN start and stop, configure, discover.
    /// </summary>
    public class CanTests
    {
        [Fact]
        public void LoadDriver_DefaultDllOpensWithItsPath_LibraryWithoutExportsDoesNot()
        {
            CANHandler c_can = new CANHandler();
            Assert.True(c_can.IsOpen);
            Assert.True(c_can.IsSetup);
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "stwpeak2.dll"), c_can.DllLoaded);
            c_can.Close();
            Assert.False(c_can.IsOpen);

            Assert.False(new CANHandler(Path.Combine(AppContext.BaseDirectory, "msvcrt.dll.so")).IsOpen);
            Assert.False(new CANHandler("missing.dll").IsOpen);
        }

        [Fact]
        public void Configure_ReturnsWhatTheDriverSetupReturns()
        {
            using (Bus c_bus = new Bus())
            {
                Assert.Equal(1, c_bus.Can.Setup());
            }
        }

        [Fact]
        public void CanStartStop_FramesPassBothWaysOnlyWhileStarted()
        {
            using (Bus c_bus = new Bus())
            {
                Assert.True(c_bus.Can.IsGood);
                Assert.True(c_bus.Can.SendMessage(new CANMsg(0x18FF0012, true, new byte[] { 1, 2, 3 })));
                CANMsg c_sent = Bus.Take();
                Assert.Equal(" 18FF0012 [3] 01 02 03", c_sent.ToString());
                Assert.True(c_sent.Ext);

                Bus.Put(0xFECA, 0x21, 9, 8, 7);
                Bus.Put(0xFECA, 0x22, 6);
                c_bus.Can.Cycle();
                Assert.Equal(2, c_bus.Can.Count);
                Assert.Equal(" 18FECA21 [3] 09 08 07", c_bus.Can.GetMessage().ToString());
                Assert.Equal(0x18FECA22u, c_bus.Can.GetMessage().Id);
                Assert.Null(c_bus.Can.GetMessage());

                Assert.True(c_bus.Can.Stop());
                Assert.False(c_bus.Can.SendMessage(new CANMsg(0x123, false, new byte[] { 1 })));
                Assert.False(c_bus.J1939.AddrRequest(255));
                Assert.Null(Bus.Take());

                // Another driver than the default is started with Start().
                Assert.True(c_bus.Can.Start());
                Assert.True(c_bus.Can.SendMessage(new CANMsg(0x123, false, new byte[] { 1 })));
                Assert.Equal("      123 [1] 01", Bus.Take().ToString());
            }
        }

        [Fact]
        public void Discover_AddressClaimsFillTheNodeList()
        {
            using (Bus c_bus = new Bus())
            {
                Assert.True(c_bus.J1939.AddrRequest(255));
                Assert.Equal(" 18EAFFF9 [3] 00 EE 00", Bus.Take().ToString());

                // Manufacturer code 0x0AB spans bytes 2 and 3: byte 3 = 0x15.
                byte[] au8_name = { 0x01, 0x02, 0x63, 0x15, 0x28, 0x81, 0x12, 0xA5 };
                Bus.Put(J1939Handler.PgnAddrClaim, 0x80, au8_name);
                Bus.Put(J1939Handler.PgnAddrClaim, 0xFE, au8_name);
                c_bus.Cycle();

                Assert.Equal(new byte[] { 0x80 }, c_bus.J1939.NodeList());
                J1939Name c_name = c_bus.J1939.GetName(0x80);
                Assert.Equal(au8_name, c_name.Data());
                Assert.Equal(0x0AB, c_name.MFGCode);
                Assert.Equal(0x30201u, c_name.IdNumber);
                Assert.True(c_name.AddressClaiming);
                Assert.Null(c_bus.J1939.GetName(0x81));
            }
        }

        [Fact]
        public void Cycle_QueuesOnlyFramesForUsOrForAll()
        {
            using (Bus c_bus = new Bus())
            {
                Bus.Put(new J1939Msg(0xEF00, 0x21, 0x33, new byte[] { 1 }));
                Bus.Put(new J1939Msg(0xEF00, 0x21, Bus.Us, new byte[] { 2 }));
                Bus.Put(0xFF69, 0x21, 3);
                // A standard frame is no J1939 frame.
                Bus.Put(new CANMsg(0x123, false, new byte[] { 4 }));
                Assert.Equal(new byte[] { 2, 3 }, c_bus.Cycle().Select(c_msg => c_msg.Data[0]));
            }
        }

        [Fact]
        public void J1939Msg_FrameAndTextLayout()
        {
            J1939Msg c_pdu1 = new J1939Msg(0xEF00, 0x80, 0x21, new byte[] { 0xAB }, 6);
            Assert.Equal(0x18EF2180u, c_pdu1.GetMessage().Id);
            Assert.Equal("6 0 EF00 21 80 | AB", c_pdu1.ToString());
            J1939Msg c_pdu2 = new J1939Msg(new CANMsg(0x0CFECA00, true, new byte[] { 1, 2 }));
            Assert.Equal(0xFECA, c_pdu2.Pgn);
            Assert.Equal(J1939Msg.AddrBcast, c_pdu2.Dest);
            Assert.Equal(3, c_pdu2.Priority);
            Assert.Equal("3 0 FECA    00 | 01 02", c_pdu2.ToString());
        }
    }
}
