using System.Collections.Generic;
using System.Linq;
using System.Threading;
using J1939;
using SELRIVAN;
using T01Sensor;
using Xunit;

namespace J1939Configurator.Tests
{
    /// <summary>
    /// Jobs 6, 7, 9, 10 and 11 for a T01 temperature sensor at node 0x21.
    /// </summary>
    public class T01Tests
    {
        const byte Node = 0x21;

        /// <summary>
        /// Id 0x12345678, index 3, address claim on, node 0x21, range 4, priority 6, PGN 0xFF10,
        /// page 0, destination all, every 100 ms, DLC 8, start byte 2, SPN 110 of 2 bytes,
        /// scaling 125/4, offset 273000, -40000 .. 125000.
        /// </summary>
        public static readonly byte[] Block =
        {
            0x40, 0x78, 0x56, 0x34, 0x12, 3, 1, Node, 4, 6, 0x10, 0xFF, 0, 0xFF, 100, 0, 8, 2,
            110, 0, 0, 0, 2, 125, 0, 4, 0, 0x68, 0x2A, 0x04, 0x00, 0xC0, 0x63, 0xFF, 0xFF, 0x48, 0xE8, 0x01, 0x00
        };

        [Fact]
        public void Read_ConfigReplyByTransportConfiguresOnlyTheT01()
        {
            using (Bus c_bus = new Bus())
            {
                T01Handler c_t01 = new T01Handler(Node);
                SELRIVANHandler c_selrivan = new SELRIVANHandler(Node);
                Assert.True(c_t01.RequestConfig(c_bus.J1939));
                Assert.Equal(" 18EA21F9 [3] 00 EF 00", Bus.Take().ToString());

                // The SELRIVAN's block on the same PGN is not the T01's.
                foreach (J1939Msg c_msg in c_bus.Transfer(Node, 0xEF00, SelrivanTests.Block()))
                {
                    Assert.False(c_t01.Process(c_msg));
                }
                Assert.False(c_t01.IsConfigured);

                List<J1939Msg> c_msgs = c_bus.Transfer(Node, 0xEF00, Block);
                Assert.Single(c_msgs);
                Assert.True(c_t01.Process(c_msgs[0]));
                Assert.False(c_selrivan.Process(c_msgs[0]));
                Assert.True(c_t01.IsConfigured);
                Assert.False(c_selrivan.IsConfigured);

                T01Config c_config = c_t01.Config;
                Assert.Equal(0x12345678u, c_config.Id);
                Assert.Equal(0xFF10, c_config.PgPgn);
                Assert.Equal(100, c_config.PgTxCycleMs);
                Assert.Equal(125, c_config.SpnScalingNum);
                Assert.Equal(4, c_config.SpnScalingDen);
                Assert.Equal(273000u, c_config.SpnOffset);
                Assert.Equal(-40000, c_config.SpnMinTemp);
                Assert.Equal(125000, c_config.SpnMaxTemp);
                Assert.Equal(0x18FF1021u, c_config.CANId);
                Assert.Equal(Block, c_config.Data());

                // Another address drops the configuration.
                c_t01.Src = 0x22;
                Assert.False(c_t01.IsConfigured);
            }
        }

        [Fact]
        public void Edit_CANIdSetsItsFiveFields_PDU2FixesTheDestination()
        {
            T01Config c_config = new T01Config(Block);
            c_config.CANId = 0x0DEF3345;
            Assert.Equal(3, c_config.PgPriority);
            Assert.Equal(1, c_config.PgPage);
            Assert.Equal(0xEF00, c_config.PgPgn);
            Assert.Equal(0x33, c_config.PgDest);
            Assert.Equal(0x45, c_config.NetNode);
            Assert.Equal(0x0DEF3345u, c_config.CANId);

            c_config.PgPgn = 0xFEEE;
            Assert.Equal(0xFF, c_config.PgDest);
            c_config.PgDest = 0x10;
            Assert.Equal(0xFF, c_config.PgDest);
            Assert.Equal(0x0DFEEE45u, c_config.CANId);

            // A PDU1 PGN drops its low byte, and the destination can be set again.
            c_config.PgPgn = 0xE812;
            Assert.Equal(0xE800, c_config.PgPgn);
            c_config.PgDest = 0x10;
            Assert.Equal(0x0DE81045u, c_config.CANId);
        }

        [Fact]
        public void Edit_SettersKeepTheOldValueWhenItDoesNotFit()
        {
            T01Config c_config = new T01Config(Block);
            c_config.PgPriority = 8;
            c_config.PgPage = 4;
            c_config.NetNode = 0xFE;
            c_config.PgDlc = 0;
            c_config.PgStartByte = 8;
            c_config.SpnLen = 5;
            c_config.SpnNumber = 0x80000;
            c_config.CANId = 0x18FF10FE;
            c_config.PgDlc = 9;
            c_config.SpnLen = 0;
            Assert.Equal(Block, c_config.Data());
        }

        [Fact]
        public void Write_SendsTheBlockByRtsCts()
        {
            using (Bus c_bus = new Bus())
            {
                T01Handler c_t01 = new T01Handler(Node);
                Assert.False(c_t01.Sendconfig(c_bus.J1939));

                T01Config c_config = new T01Config(Block);
                c_config.SpnScalingNum = 31;
                c_config.SpnScalingDen = 1;
                c_t01.Config = c_config;
                Assert.True(c_t01.Sendconfig(c_bus.J1939));
                Assert.Equal(c_config.Data(), c_bus.Receive(Node, 0xEF00));
            }
        }

        [Fact]
        public void Checksum_InfoReplySetsTheCrc()
        {
            using (Bus c_bus = new Bus())
            {
                T01Handler c_t01 = new T01Handler(Node);
                Assert.True(c_t01.RequestInfo(c_bus.J1939));
                Assert.Equal(" 18EA21F9 [3] 69 FF 00", Bus.Take().ToString());

                Bus.Put(0xFF69, Node, 1, 2, 3, 4, 5, 6, 0xEF, 0xBE);
                Assert.True(c_t01.Process(c_bus.Cycle().Single()));
                Assert.Equal(0xBEEF, c_t01.Info.Crc);
            }
        }

        [Fact]
        public void Temperature_DecodedFromTheConfiguredPG_StaleAfterTwoIntervals()
        {
            using (Bus c_bus = new Bus())
            {
                T01Handler c_t01 = new T01Handler(Node);
                Bus.Put(0xFF10, Node, 0xFF, 0xFF, 0x10, 0x27, 0xFF, 0xFF, 0xFF, 0xFF);
                Assert.False(c_t01.Process(c_bus.Cycle().Single()));

                c_t01.Config = new T01Config(Block);
                // Too short for the SPN: no reading.
                Bus.Put(0xFF10, Node, 0xFF, 0xFF, 0x10);
                // Raw 10000 * 125 / 4 - 273000 = 39500.
                Bus.Put(0xFF10, Node, 0xFF, 0xFF, 0x10, 0x27, 0xFF, 0xFF, 0xFF, 0xFF);
                List<J1939Msg> c_msgs = c_bus.Cycle();
                Assert.True(c_t01.Process(c_msgs[0]));
                Assert.False(c_t01.IsTempGood);
                Assert.True(c_t01.Process(c_msgs[1]));
                Assert.True(c_t01.IsTempGood);
                Assert.Equal(39, c_t01.TempC);
                Assert.Equal(103, c_t01.TempF);

                Thread.Sleep(250);
                Assert.False(c_t01.IsTempGood);
            }
        }
    }
}
