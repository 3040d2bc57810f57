/*
 * Managed mirrors of J2534 constants and structures, in a shape that is passed straight to the
 * vendor library through J2534Api. The enum numbers and the field order of PassThruMsg, SPARAM and
 * SPARAM_LIST must match the C definitions exactly, because the marshaller copies them byte for
 * byte. J2534Channel only records how an open channel was connected.
 */
using System;
using System.Runtime.InteropServices;

namespace J2534_1Tool_0404
{
    // SAE J2534-1 04.04 and J2534-2 values.
    public enum ProtocolId : uint
    {
        J1850VPW = 1,
        J1850PWM = 2,
        ISO9141 = 3,
        ISO14230 = 4,
        CAN = 5,
        ISO15765 = 6,
        J1850VPW_PS = 0x8000,
        J1850PWM_PS = 0x8001,
        ISO9141_PS = 0x8002,
        ISO14230_PS = 0x8003,
        CAN_PS = 0x8004,
        ISO15765_PS = 0x8005,
        SW_ISO15765_PS = 0x8007,
        SW_CAN_PS = 0x8008,
        UART_ECHO_BYTE_PS = 0x800A,
        FT_CAN_PS = 0x800F,
        FT_ISO15765_PS = 0x8010,
        FD_CAN_PS = 0x8011,
        FD_ISO15765_PS = 0x8012,
        KW82_PS = 0x80BC
    }

    public enum J2534Err
    {
        /// <summary>
        /// Members take the implicit values 0 through 26 in order, matching the driver's return
        /// codes; inserting or reordering a member shifts every later code.
        /// </summary>
        STATUS_NOERROR,
        ERR_NOT_SUPPORTED,
        ERR_INVALID_CHANNEL_ID,
        ERR_INVALID_PROTOCOL_ID,
        ERR_NULL_PARAMETER,
        ERR_INVALID_IOCTL_VALUE,
        ERR_INVALID_FLAGS,
        ERR_FAILED,
        ERR_DEVICE_NOT_CONNECTED,
        ERR_TIMEOUT,
        ERR_INVALID_MSG,
        ERR_INVALID_TIME_INTERVAL,
        ERR_EXCEEDED_LIMIT,
        ERR_INVALID_MSG_ID,
        ERR_DEVICE_IN_USE,
        ERR_INVALID_IOCTL_ID,
        ERR_BUFFER_EMPTY,
        ERR_BUFFER_FULL,
        ERR_BUFFER_OVERFLOW,
        ERR_PIN_INVALID,
        ERR_CHANNEL_IN_USE,
        ERR_MSG_PROTOCOL_ID,
        ERR_INVALID_FILTER_ID,
        ERR_NO_FLOW_CONTROL,
        ERR_NOT_UNIQUE,
        ERR_INVALID_BAUDRATE,
        ERR_INVALID_DEVICE_ID
    }

    public enum FilterDef : uint
    {
        PASS_FILTER = 1,
        BLOCK_FILTER = 2,
        FLOW_CONTROL_FILTER = 3
    }

    public enum IoctlId : uint
    {
        READ_VBATT = 3,
        CLEAR_TX_BUFFER = 7,
        CLEAR_RX_BUFFER = 8,
        READ_PROG_VOLTAGE = 0x0E,
        GET_DEVICE_INFO = 0x800C,
        READ_PIN_VOLTAGE = 0x800E
    }

    public enum SParamParameters : uint
    {
        SERIAL_NUMBER = 1,
        SHORT_TO_GND_J1962 = 0x17,
        PGM_VOLTAGE_J1962 = 0x18
    }

    public enum ConfigParamId : uint
    {
    }

    /// <summary>
    /// Sequential layout so that PassThruGetDeviceInfo can copy it field for field into unmanaged
    /// memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SPARAM
    {
        public uint Parameter;
        public uint Value;
        public uint Supported;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SPARAM_LIST
    {
        public uint NumOfParameters;
        public IntPtr SParamPtr;
    }

    public struct SByteArray
    {
        public uint numOfBytes;
        public byte[] data;
    }

    // J2534's PASSTHRU_MSG.
    [StructLayout(LayoutKind.Sequential)]
    public class PassThruMsg
    {
        public ProtocolId protocolId;
        public uint rxStatus;
        public uint txFlags;
        public uint timestamp;   // microseconds
        public uint dataSize;
        public uint extraDataIndex;
        /// <summary>
        /// Fixed 4128-byte inline array, so every message marshals at the same size whatever
        /// dataSize is; only the first dataSize bytes carry data.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        public byte[] data = new byte[4128];

        /// <summary>
        /// Setting extraDataIndex equal to the size places no extra data after the payload.
        /// </summary>
        public PassThruMsg(uint size)
        {
            dataSize = size;
            extraDataIndex = size;
        }

        public string timeStampToStr()
        {
            return timestamp.ToString();
        }

        public string timeStampDelta(uint previous)
        {
            // unchecked lets the subtraction wrap when the counter rolls over; for example,
            // previous 0xFFFFFFF0 and timestamp 0x10 give 32.
            return unchecked(timestamp - previous).ToString();
        }
    }

    /// <summary>
    /// Form1 reads channelId from the device's channels array and uses it to address all ECU
    /// traffic.
    /// </summary>
    class J2534Channel
    {
        public J2534Device device;
        public uint channelId;
        public ProtocolId protocol;
        public uint flags;
        public uint baud;
        public string uID;

        public J2534Channel(J2534Device device, uint channelId, ProtocolId protocol, uint flags, uint baud, string uID)
        {
            this.device = device;
            this.channelId = channelId;
            this.protocol = protocol;
            this.flags = flags;
            this.baud = baud;
            this.uID = uID;
        }
    }
}
