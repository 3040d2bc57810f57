using System;
using System.Linq;
using J2534_1Tool_0404;
using Xunit;

namespace ATPE83SS.Tests
{
    // The J2534 layer on the stand-in device, loaded from the registry entry's FunctionLibrary.
    public class J2534Tests
    {
        /// <summary>
        /// No bench here, so tests using only Open need no image.
        /// </summary>
        static J2534Device Open()
        {
            J2534Device device = new J2534Device(Bancada.StubDll());
            device.PTOpen();
            return device;
        }

        static void Close(J2534Device device)
        {
            device.PTClose();
            // The library is unloaded only after the device is closed.
            device.unloadDll();
        }

        [Fact]
        public void OpenAndClose()
        {
            J2534Device device = Open();
            Assert.True(device.isOpen);
            Assert.Equal("J2534 Box " + device.deviceId, device.name);
            Assert.Equal(J2534Err.STATUS_NOERROR, device.PTClose());
            Assert.False(device.isOpen);
            device.unloadDll();
        }

        [Fact]
        public void ReadRequestGetsTheEcuAnswer()
        {
            using (Bancada bancada = new Bancada())
            {
                byte[] expected = bancada.Put(0x1000, 16, 1);
                J2534Device device = Open();
                string uid;
                int idx = device.reqChannelArrayIdx(ProtocolId.ISO15765, out uid);
                device.PTConnect(idx, ProtocolId.ISO15765, 0, 500000, uid);
                uint channel = device.channels[idx].channelId, filterId;
                // ISO15765 flow control filter: mask FFFFFFFF, pattern 7E8 (the ECU's replies),
                // flow control frames sent on 7E0. Flag 0x40 is ISO15765_FRAME_PAD.
                device.PTStartMsgFilter(channel, FilterDef.FLOW_CONTROL_FILTER,
                    J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, 0x40, "FFFFFFFF"),
                    J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, 0x40, "000007E8"),
                    J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, 0x40, "000007E0"), out filterId);
                // Request on 7E0: service 0x23 (read memory by address), format 0x24 (2 size
                // bytes, 4 address bytes), address 0x00001000, size 0x0010 = 16. The positive
                // reply is 0x23 + 0x40 = 0x63 followed by those 16 bytes.
                Assert.Equal(1u, device.PTWriteMsgs(channel, J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, 0x40, "000007E0232400001000" + "0010"), 100));
                uint n = 2;
                PassThruMsg[] msgs = device.PTReadMsgs(channel, ref n, 100);
                Assert.Equal(2u, n);
                Assert.Equal(0x08u, msgs[0].rxStatus);  // TX_INDICATION first
                Assert.Equal(new byte[] { 0, 0, 7, 0xE8, 0x63 }.Concat(expected), msgs[1].data.Take((int)msgs[1].dataSize));
                n = 1;
                // A timeout of 0 returns at once. With nothing waiting the result is empty and the
                // error is ERR_BUFFER_EMPTY.
                Assert.Empty(device.PTReadMsgs(channel, ref n, 0));
                Assert.Equal(J2534Err.ERR_BUFFER_EMPTY, device.get_error());
                Close(device);
            }
        }

        [Fact]
        public void ChannelSlots()
        {
            J2534Device device = Open();
            string isoUid, canUid;
            device.PTConnect(device.reqChannelArrayIdx(ProtocolId.ISO15765, out isoUid), ProtocolId.ISO15765, 0, 500000, isoUid);
            int canIdx = device.reqChannelArrayIdx(ProtocolId.CAN, out canUid);
            // ISO15765 holds slot 0, so CAN gets the next free slot, 1.
            Assert.Equal(1, canIdx);
            device.PTConnect(canIdx, ProtocolId.CAN, 0, 500000, canUid);
            Assert.True(device.MoveChannel(1, 3));
            // Slot 3 is now taken, so a second move into it fails.
            Assert.False(device.MoveChannel(0, 3));
            Assert.Equal(3, device.getChannelIdx(ProtocolId.CAN));
            Assert.Same(device.channels[3], device.getChannel("CAN"));
            // The move freed slot 1, so it is handed out again.
            Assert.Equal(1, device.reqChannelArrayIdx(ProtocolId.CAN, out canUid));
            device.PTDisconnect(0);
            Assert.Equal(-1, device.getChannelIdx("ISO15765"));
            // The device stays connected while any channel remains.
            Assert.True(device.isConnected);
            device.PTDisconnect(3);
            Assert.False(device.isConnected);
            // Reconnected in slot 0 so that PTClose is seen to clear every slot, not just the
            // original ones.
            device.PTConnect(0, ProtocolId.CAN, 0, 500000, canUid);
            device.PTClose();
            Assert.Null(device.getChannel("CAN"));
            Assert.All(device.channels, Assert.Null);
            device.unloadDll();
        }

        [Fact]
        public void SerialBatteryAndProgrammingVoltage()
        {
            J2534Device device = Open();
            Assert.Equal(0x00E83E84, device.ReadSerial());
            Assert.Equal(12000, device.ReadVBatt());
            device.SetPinOptions();
            // Pin 12 is the programmable one; 18000 mV = 18 V. ReadVProg returns the same value.
            device.SetPinVoltage(12, 18000);
            Assert.Equal(18000, device.ReadVProg());
            uint val;
            // The raw ioctl on the device id agrees with ReadVProg.
            device.PassThruIoctl(device.deviceId, IoctlId.READ_PROG_VOLTAGE, out val);
            Assert.Equal(18000u, val);
            Close(device);
        }

        [Fact]
        public void Pins()
        {
            J2534Device device = Open();
            device.SetPinOptions();
            Assert.True(device.pins[12].canSetVoltage);
            Assert.False(device.pins[1].canSetVoltage);
            Assert.True(device.pins[15].canShortToGround);
            Assert.False(device.pins[12].canShortToGround);
            // 0xFFFFFFFF is the J2534 "voltage off" value, the state before any SetPinVoltage.
            Assert.Equal(0xFFFFFFFFu, device.pins[12].pinVoltage);
            device.SetPinVoltage(12, 18000u);
            Assert.True(device.pins[12].isSetVoltage);
            Assert.Equal(18000u, device.ReadPinVoltage(12));
            // 0xFFFFFFFE is the J2534 short-to-ground value, allowed only on pin 15.
            device.SetPinVoltage(15, 0xFFFFFFFEu);
            Assert.True(device.pins[15].isShorted);
            device.RemovePinVoltage(12);
            Assert.False(device.pins[12].isSetVoltage);
            // Once removed, the pin reads "off" again.
            Assert.Equal(0xFFFFFFFFu, device.ReadPinVoltage(12));
            Close(device);
        }

        [Fact]
        public void ClearBuffersDropWaitingMessages()
        {
            J2534Device device = Open();
            string uid;
            int idx = device.reqChannelArrayIdx(ProtocolId.CAN, out uid);
            device.PTConnect(idx, ProtocolId.CAN, 0, 500000, uid);
            uint channel = device.channels[idx].channelId;
            device.PTWriteMsgs(channel, J2534Device.CreatePTMsgFromString(ProtocolId.CAN, 0, "000007E0"), 100);
            // Both buffers are cleared, so the zero-timeout read finds nothing, including any
            // loopback of the write.
            device.ClearTxBuffer(channel);
            device.ClearRxBuffer(channel);
            uint n = 1;
            Assert.Empty(device.PTReadMsgs(channel, ref n, 0));
            Close(device);
        }

        [Fact]
        public void MessageHelpers()
        {
            // Hex text becomes bytes: 14 characters give 7 bytes, the first four being the CAN ID.
            PassThruMsg msg = J2534Device.CreatePTMsgFromString(ProtocolId.ISO15765, 0x40, "000007E8630102");
            Assert.Equal(7u, msg.dataSize);
            Assert.Equal(0x40u, msg.txFlags);
            PassThruMsg copy = J2534Device.CreatePTMsgFromDataBytes(ProtocolId.CAN, 0, new byte[] { 0, 0, 7, 0xE8, 0x63, 1, 2 });
            Assert.Equal(msg.data, copy.data);
            msg.timestamp = 5000;
            // Index 6 splits the data: bytes 0–5 go to data and byte 6 to extraData. CANdata drops
            // the 4 ID bytes.
            msg.extraDataIndex = 6;
            // 3500 is the previous timestamp, so deltaT = 5000 − 3500 = 1500.
            PassThruMsgTxt txt = new PassThruMsgTxt(msg, 3500);
            Assert.Equal("7E8", txt.address);
            Assert.Equal("00 00 07 E8 63 01 ", txt.data);
            Assert.Equal("02 ", txt.extraData);
            Assert.Equal("63 01 ", txt.CANdata);
            Assert.Equal("5000", txt.timestamp);
            Assert.Equal("1500", txt.deltaT);
            // Only numOfBytes bytes are taken; the third byte is dropped.
            Assert.Equal(new byte[] { 9, 8 }, J2534Device.CreateByteArrayFromSByteArray(new SByteArray { numOfBytes = 2, data = new byte[] { 9, 8, 7 } }));
        }

        [Fact]
        public void ProtocolHelpers()
        {
            // Only the protocol name changes; the " - 0x1234" suffix carries over.
            Assert.Equal("CAN_PS - 0x1234", J2534Protocols.getCANUIDFromISO("ISO15765_PS - 0x1234"));
            Assert.Equal("ISO15765_PS - 0x1234", J2534Protocols.getISOUIDFromCAN("CAN_PS - 0x1234"));
            Assert.Equal("CAN", J2534Protocols.getCANUIDFromISO("ISO15765"));
            Assert.Equal("ISO15765", J2534Protocols.getISOUIDFromCAN("CAN"));
            // Input that is not ISO15765 gives null.
            Assert.Null(J2534Protocols.getCANUIDFromISO("CAN"));
            // A name with no pin suffix gives "0x0000".
            Assert.Equal("0x0000", J2534Protocols.getPins("SW_CAN_PS"));
            Assert.Equal(ProtocolId.SW_CAN_PS, J2534Protocols.getProt("SW_CAN_PS - 0x0001"));
            Assert.True(J2534Protocols.isPSProt(ProtocolId.KW82_PS));
            Assert.False(J2534Protocols.isPSProt(ProtocolId.ISO15765));
        }

        [Fact]
        public void RefusedProtocolThrowsWithCodeAndText()
        {
            J2534Device device = Open();
            J2534Exception ex = Assert.Throws<J2534Exception>(() => device.PTConnect(0, ProtocolId.J1850VPW, 0, 10400, "J1850VPW"));
            Assert.Equal(J2534Err.ERR_INVALID_PROTOCOL_ID, ex.j2534ErrorCode);
            Assert.Equal("only CAN and ISO15765", ex.lastErrorString);
            Assert.Null(device.channels[0]);
            Close(device);
        }
    }
}
