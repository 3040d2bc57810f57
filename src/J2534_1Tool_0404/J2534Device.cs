/*
 * Wraps one J2534 pass-through device loaded from a vendor library: opening and closing it,
 * connecting up to four logical channels, sending and reading messages, filters, ioctl queries and
 * programming-voltage control on the J1962 pins. PTOpen fills deviceId, which every device-level
 * call then passes. PTConnect puts each channel in a slot of the channels array and records its
 * UID in a dictionary, so it can later be found by UID or protocol name. PTDisconnect, MoveChannel
 * and PTClose keep that array and dictionary in step. SetPinOptions builds the per-pin capability
 * table, which the SetPin methods then update after each voltage change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Collections.Generic;

namespace J2534_1Tool_0404
{
    class J2534Device
    {
        /// <summary>
        /// Library descriptor; the constructor loads its FunctionLibrary path into Japi.
        /// </summary>
        public J2534Dll Jdll;

        // device properties
        public J2534Api Japi;
        public J2534ApiMarshal JapiMarshal; // throws exceptions, easier
        /// <summary>
        /// Filled by PTOpen, so PTOpen must run before any ioctl, connect or voltage call that
        /// passes it.
        /// </summary>
        public uint deviceId;
        public string fileName = "";
        public string name;

        public System.Text.StringBuilder firmwareVersion = new System.Text.StringBuilder(100);
        public System.Text.StringBuilder dllVersion = new System.Text.StringBuilder(100);
        public System.Text.StringBuilder apiVersion = new System.Text.StringBuilder(100);

        public int serialNumber;
        /// <summary>
        /// Maps each connected channel's UID to its slot in channels. PTConnect adds entries,
        /// PTDisconnect removes them, MoveChannel repoints them and PTClose clears them, so UID
        /// lookups match the array.
        /// </summary>
        Dictionary<string, int> uIDChannels;

        public ProtocolId ConnectProtocol { get; set; }
        public uint ConnectFlags { get; set; }

        public uint ConnectBaud { get; set; }

        // other properties
        public long msgInCount;
        public long msgOutCount;
        public bool isOpen;
        /// <summary>
        /// Set by PTConnect; PTDisconnect clears it only once all four slots are null, and PTClose
        /// clears it outright.
        /// </summary>
        public bool isConnected;

        /// <summary>
        /// Keyed by J1962 pin number 0 to 16 and filled by SetPinOptions; the SetPinTo methods
        /// index it directly, so SetPinOptions must run before any voltage call.
        /// </summary>
        public Dictionary<uint, pinOpt> pins;

        // supported channels
        public J2534Channel[] channels;  // max four channels

        /// <summary>
        /// Japi makes raw calls with unmanaged buffers, and JapiMarshal wraps Japi for the typed
        /// calls; the channel array always has four slots.
        /// </summary>
        public J2534Device(J2534Dll jdll)
        {
            Jdll = jdll;
            Japi = new J2534Api(Jdll.FunctionLibrary);
            JapiMarshal = new J2534ApiMarshal(Japi);
            channels = new J2534Channel[4];
            uIDChannels = new Dictionary<string, int>();
        }

        public void unloadDll()
        {
            Japi.J2534ApiUnload();
        }


        /// <summary>
        /// Returns the value the device reports for SERIAL_NUMBER, or -1 when it marks
        /// that parameter unsupported. A reported value above 2147483647 wraps to a negative int,
        /// and 0xFFFFFFFF also comes back as -1.
        /// </summary>
        public int ReadSerial()
        {
            int _serialCode;
            // First create the out and in port. 
            // -Use SPARAM structure which is used for GET_DEVICE_INFO ioctl.
            SPARAM_LIST gdiOutPort = new SPARAM_LIST();  // GET_DEVICE_INFO structures
            SPARAM gdiInPort = new SPARAM();          // passed 
            // -First, create SPARAM to provide parameter to get serial value.
            //  Note that assigning to 0 is not a requirement as most compilers will
            //   init memory to 0 unless specified otherwise
            gdiInPort.Parameter = (uint)SParamParameters.SERIAL_NUMBER;
            gdiInPort.Value = 0;
            gdiInPort.Supported = 0;
            // -Second, create pointer and allocate memory, then convert to SPARAM pointer.
            IntPtr sparamPtrInPort = Marshal.AllocHGlobal(Marshal.SizeOf(gdiInPort));
            // The device fills Value and Supported through this pointer, which is why the SPARAM
            // is read back from sparamPtrInPort after the call.
            Marshal.StructureToPtr(gdiInPort, sparamPtrInPort, true);
            // -Then, create SPARAM_LIST and set appropriate values
            gdiOutPort.NumOfParameters = 1;
            gdiOutPort.SParamPtr = sparamPtrInPort;
            // -Create pointer for SPARAM_LIST
            IntPtr gdiOutPortPtr = Marshal.AllocHGlobal(Marshal.SizeOf(gdiOutPort));
            Marshal.StructureToPtr(gdiOutPort, gdiOutPortPtr, true);
            // - call PassThruIoctl
            Japi.PassThruIoctl(deviceId, IoctlId.GET_DEVICE_INFO, IntPtr.Zero, gdiOutPortPtr);
            // - convert now returned structures into SPARAM_LIST and SPARAM structures 
            gdiOutPort = (SPARAM_LIST)Marshal.PtrToStructure(gdiOutPortPtr, typeof(SPARAM_LIST));
            gdiInPort = (SPARAM)Marshal.PtrToStructure(sparamPtrInPort, typeof(SPARAM));
            // return serial number or -1 if not supported
            if (gdiInPort.Supported == 0)
            {
                _serialCode = -1;
            }
            else
            {
                _serialCode = (int)gdiInPort.Value;
            }
            // free memory from structures
            Marshal.DestroyStructure(sparamPtrInPort, gdiInPort.GetType());
            Marshal.FreeHGlobal(sparamPtrInPort);
            Marshal.DestroyStructure(gdiOutPortPtr, gdiOutPort.GetType());
            Marshal.FreeHGlobal(gdiOutPortPtr);
            return _serialCode;
        }




        // creates a PTMsg from a string message. Useful for testing and development
        // actual conversion is inline to functions calling this function, so can be used
        // for others.
        public static PassThruMsg CreatePTMsgFromString(ProtocolId protocol, uint flags, string msgString)
        {
            // Parses the string as hex digits into bytes; for example, "7E01" gives data {0x7E,
            // 0x01} and dataSize 2.
            SoapHexBinary shb = SoapHexBinary.Parse(msgString);
            uint msgLen = (uint)shb.Value.Length;
            PassThruMsg ptmsg = new J2534_1Tool_0404.PassThruMsg(msgLen);
            ptmsg.protocolId = protocol;
            ptmsg.txFlags = flags;
            ptmsg.dataSize = msgLen;
            for (uint i = 0; i < shb.Value.Length; i++)
            {
                ptmsg.data[i] = shb.Value[i];
            }
            return ptmsg;
        }

        public static PassThruMsg CreatePTMsgFromDataBytes(ProtocolId protocol, uint flags, byte[] dataBytes)
        {
            // The message is sized to the array, so an empty array gives a message with dataSize
            // 0.
            PassThruMsg ptmsg = new J2534_1Tool_0404.PassThruMsg((uint)dataBytes.Length);
            ptmsg.protocolId = protocol;
            ptmsg.txFlags = flags;
            ptmsg.dataSize = (uint)dataBytes.Length;
            for (int i = 0; i < dataBytes.Length; i++)
            {
                ptmsg.data[i] = dataBytes[i];
            }
            return ptmsg;
        }

        public static Byte[] CreateByteArrayFromSByteArray(SByteArray sb)
        {
            // Copies only the first numOfBytes entries of sb.data; numOfBytes 3 yields a
            // three-byte array whatever the buffer length.
            Byte[] k = new Byte[sb.numOfBytes];
            for (int i = 0; i < sb.numOfBytes; i++)
            {
                k[i] = sb.data[i];
            }
            return k;
        }

        public J2534Err get_error()
        {
            return JapiMarshal.get_lasterror();
        }

        /// <summary>
        /// With no name, the library opens its default device and the display name comes from the
        /// returned id, so id 1 gives "J2534 Box 1".
        /// </summary>
        public J2534Err PTOpen(string name = "")
        {
            if (name == "")
            {
                var e = JapiMarshal.PassThruOpen(out deviceId);
                this.name = "J2534 Box " + deviceId.ToString();
                // isOpen is set once the call returns, and the result code is handed back to the
                // caller.
                isOpen = true;
                return e;
            } else
            {
                // A trailing " (in use)" is dropped from the display name, so "Box A (in use)" is
                // stored as "Box A".
                if ( name.Length>9 && name.Substring(name.Length-9) == " (in use)")
                {
                    this.name = name.Substring(0, name.Length - 9);
                } else
                {
                    this.name = name;
                }
                // The library gets the name parameter unchanged, suffix included, while this.name
                // holds the trimmed form.
                var e= JapiMarshal.PassThruOpen(name, out deviceId);
                isOpen = true;
                return e;
            }
        }

        /// <summary>
        /// After closing, every slot and the UID map are emptied, so getChannel cannot reach a
        /// channel from the closed session.
        /// </summary>
        public J2534Err PTClose()
        {
            var e = JapiMarshal.PassThruClose(deviceId);
            for (int i=0;i<channels.Length;i++)
            {
                channels[i] = null;
            }
            uIDChannels.Clear();
            isOpen = false;
            isConnected = false;
            return e;
        }

        /// <summary>
        /// Stores the new channel at the slot the caller chose and writes the UID map only after
        /// PassThruConnect returns; an existing entry for the same UID is overwritten.
        /// </summary>
        public void PTConnect(int index, ProtocolId protocol, uint flags, uint baud, string channelUID)
        {
            uint channelId;
            JapiMarshal.PassThruConnect(deviceId, protocol, flags, baud, out channelId);
            channels[index] = new J2534Channel(this, channelId, protocol, flags,baud, channelUID);
            uIDChannels[channelUID] = index;
            isConnected = true;
        }

        /// <summary>
        /// The slot must hold a channel, because its channelId and uID are read before the slot is
        /// set to null.
        /// </summary>
        public void PTDisconnect(int index)
        {
            JapiMarshal.PassThruDisconnect(channels[index].channelId);
            uIDChannels.Remove(channels[index].uID);
            channels[index] = null;
            bool allEmpty = true;
            for(int i=0;i<channels.Length;i++)
            {
                if (channels[i] != null) allEmpty = false;
            }
            if (allEmpty)
            {
                isConnected = false;
            }
        }

        /// <summary>
        /// numMsgs goes in as 1 for the single message, and the value the library leaves in it, the
        /// count written, is returned.
        /// </summary>
        public uint PTWriteMsgs(uint channelId, PassThruMsg msg, uint timeout)
        {
            uint numMsgs = 1;
            JapiMarshal.PassThruWriteMsgs(channelId, msg, ref numMsgs, timeout);
            return numMsgs;
        }

        /// <summary>
        /// numMsgs goes in as the number of messages wanted and comes back as the number the
        /// library set.
        /// </summary>
        public PassThruMsg[] PTReadMsgs(uint channelId, ref uint numMsgs, uint timeout) 
        {
            PassThruMsg[] messages;
            JapiMarshal.PassThruReadMsgs(channelId, out messages, ref numMsgs, timeout);
            return messages;
        }


        // Filter functions
        public void PTStartMsgFilter(
            uint channelId,
            FilterDef filterType,
            PassThruMsg msgMask,
            PassThruMsg msgPattern,
            PassThruMsg msgFlow,
            out uint filterId)
        {
            // filterId comes back from the library and is the value PassThruStopMsgFilter needs
            // later.
            JapiMarshal.PassThruStartMsgFilter(channelId, filterType, msgMask, msgPattern, msgFlow, out filterId);
        }

        // stop on a channel a filter with filterID
        public void PassThruStopMsgFilter(uint channelId, uint filterId)
        {
            JapiMarshal.PassThruStopMsgFilter(channelId, filterId);
        }

        // Ioctlcommands
        // get configuration just returns the value
        public void PassThruIoctl(uint deviceId, IoctlId ioctlId, out uint val)
        {
            // Uses a 4-byte unmanaged buffer with no input and reinterprets the 32-bit result as
            // uint; the deviceId parameter hides the field of the same name.
            IntPtr outPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
            Japi.PassThruIoctl(deviceId, ioctlId, IntPtr.Zero, outPtr);
            val = (uint)Marshal.ReadInt32(outPtr);
            Marshal.FreeHGlobal(outPtr);
        }

        // set buffers
        public void ClearTxBuffer(uint channelId)
        {
            uint notUsedVal = 0;
            // Passes the channel id, not deviceId; a clear returns no useful value, so the out
            // value is discarded.
            JapiMarshal.PassThruIoctl(channelId, IoctlId.CLEAR_TX_BUFFER, out notUsedVal);
        }

        // set buffers
        public void ClearRxBuffer(uint channelId)
        {
            uint notUsedVal = 0;
            JapiMarshal.PassThruIoctl(channelId, IoctlId.CLEAR_RX_BUFFER, out notUsedVal);
        }

        /// <summary>
        /// Rebuilds the pin table for pins 0 to 16, asking the device which pins can be shorted to
        /// ground and which can take a programming voltage. Any query that throws is swallowed, and
        /// that capability stays false.
        /// </summary>
        public void SetPinOptions()
        {

            pins = new Dictionary<uint, pinOpt>();

            //add ground pin
            uint pinVal = 0x0001;
            try
            {
                // Pin 0 is queried with mask 0 rather than with a pin bit.
                pins[0] = new pinOpt();
                pins[0].isShorted = false;
                pins[0].canShortToGround = false;
                pins[0].canShortToGround = JapiMarshal.PassThruGetDeviceInfo(deviceId, SParamParameters.SHORT_TO_GND_J1962, 0) != 0;
            }
            catch (J2534Exception ex)
            {
                //nothing
            }
            catch (Exception ex)
            {
                //nothing
            }
            // Pins 1 to 16 are queried with a one-bit mask that shifts left each step: pin 1 uses
            // 0x0001, pin 3 uses 0x0004 and pin 16 uses 0x8000.
            for (uint csVal = 1; csVal < 17; csVal++)
            {
                // Each pinOpt is created before its query, so a pin whose query throws still
                // exists; the voltage loop below relies on that entry being present.
                try
                {
                    pins[csVal] = new pinOpt();
                    pins[csVal].isShorted = false;
                    pins[csVal].canShortToGround = false;
                    pins[csVal].canShortToGround = JapiMarshal.PassThruGetDeviceInfo(deviceId, SParamParameters.SHORT_TO_GND_J1962, pinVal) != 0;
                }
                catch (J2534Exception ex)
                {
                    //nothing
                }
                catch (Exception ex)
                {
                    //nothing
                }
                pinVal <<= 1;
            }

            // The mask restarts at pin 1 for the PGM_VOLTAGE_J1962 pass.
            pinVal = 0x0001;
            for (uint i = 1; i < 17; i++)
            {
                pins[i].isSetVoltage = false;
                // 0xFFFFFFFF marks a pin with no voltage applied, the same value SetPinToOff
                // writes.
                pins[i].pinVoltage = 0xFFFFFFFF;
                pins[i].canSetVoltage = false;
                try
                {
                    pins[i].canSetVoltage = JapiMarshal.PassThruGetDeviceInfo(deviceId, SParamParameters.PGM_VOLTAGE_J1962, pinVal) != 0;
                }
                catch (J2534Exception ex)
                {
                    //nothing
                }
                catch (Exception ex)
                {
                    //nothing
                }
                pinVal <<= 1;
            }

            try
            {
                pins[0].isSetVoltage = false;
                pins[0].pinVoltage = 0xFFFFFFFF;
                pins[0].canSetVoltage = false;
                pins[0].canSetVoltage = JapiMarshal.PassThruGetDeviceInfo(deviceId, SParamParameters.PGM_VOLTAGE_J1962, 0) != 0;
            }
            catch (J2534Exception ex)
            {
                //nothing
            }
            catch (Exception ex)
            {
                //nothing
            }
        }

        // returns lowest free channel array index and uid of channel
        internal int reqChannelArrayIdx(ProtocolId protocol, out string channelUID, uint pins = 0)
        {
            // The scan runs from slot 3 down to 0 and keeps the last null slot it sees, so openIdx
            // ends at the lowest free slot. With slots 0 and 2 taken it returns 1; with all four
            // taken it stays -1.
            int idx;
            int openIdx = -1;
            for (idx = 3; idx >= 0; idx--)
            {
                // keep track of last open
                if (channels[idx] == null)
                {
                    openIdx = idx;
                }
            }
            // get UID and Port index if desired
            channelUID = J2534Protocols.getUID(protocol, pins);
            return openIdx;
        }

        internal bool MoveChannel(int source, int destination)
        {
            // Moves only to an empty slot from an occupied one, both in range. source equal to
            // destination returns true without any check of the slot.
            if (source < 0 || destination < 0 || source >= channels.Length || destination >= channels.Length)
            {
                return false;
            }
            else if (source == destination) // may seem overt, but required when using 0
            {
                return true;
            }
            else if (channels[destination] != null || channels[source] == null)
            {
                return false; // wrong spot assignment, or no channel to assign, hyperconservative. source must exists though.
            }

            channels[destination] = channels[source];
            channels[source] = null;
            // The UID map is repointed so that getChannel finds the channel in its new slot.
            uIDChannels[channels[destination].uID] = destination;
            return true; // move succeeded
        }
        internal int getChannelIdx(string channelUID)
        {
            // The null test comes first because Dictionary.ContainsKey throws on a null key.
            if (channelUID != null && uIDChannels.ContainsKey(channelUID))
            {
                return uIDChannels[channelUID];
            } else
            {
                return -1;
            }
        }
        internal int getChannelIdx(ProtocolId protocol)
        {
            // Uses the protocol's enum name as the UID, so it finds only channels whose UID equals
            // that name.
            if (uIDChannels.ContainsKey(protocol.ToString()))
            {
                string channelUID = protocol.ToString();
                return getChannelIdx(channelUID);
            }
            else
            {
                return -1;
            }
        }
        internal J2534Channel getChannel(string channelUID)
        {
            int idx = getChannelIdx(channelUID);
            if (idx < 0)
                return null;
            return channels[idx];
        }
        public void SetPinVoltage(int pinNumber, int milliVolts)
        {
            // This overload passes milliVolts straight through and always records the pin as set
            // to that voltage, with no handling of the short or off codes.
            JapiMarshal.PassThruSetProgrammingVoltage(deviceId, (uint)pinNumber, (uint)milliVolts);
            SetPinToVoltage((uint)pinNumber,(uint) milliVolts);
        }

        public void SetPinVoltage(int pinNumber, uint val)
        {
            JapiMarshal.PassThruSetProgrammingVoltage(deviceId, (uint)pinNumber, val);
            // 0xFFFFFFFE is recorded as short to ground and 0xFFFFFFFF as off; any other value is
            // recorded as a voltage.
            if (val == 0xFFFFFFFE)
            {
                SetPinToShort((uint)pinNumber);
            }
            else if (val == 0xFFFFFFFF)
            {
                SetPinToOff((uint)pinNumber);
            }
            else
            {
                SetPinToVoltage((uint)pinNumber, val);
            }
        }

        public void RemovePinVoltage(int pinNumber)
        {
            // Sends the off code 0xFFFFFFFF, then marks the pin off in the table.
            JapiMarshal.PassThruSetProgrammingVoltage(deviceId, (uint)pinNumber, 0xFFFFFFFF);
            SetPinToOff((uint)pinNumber);
        }



        public void SetPinToOff(uint idx)
        {

            pins[idx].isSetVoltage = false;
            pins[idx].isShorted = false;
            pins[idx].pinVoltage = 0xFFFFFFFF;

        }
        public void SetPinToShort(uint pinNum)
        {

            pins[pinNum].isSetVoltage = false;
            pins[pinNum].isShorted = true;
            // A shorted pin records voltage 0, which is distinct from the 0xFFFFFFFF used for off.
            pins[pinNum].pinVoltage = 0;
        }
       
        public void SetPinToVoltage(uint pinNum, uint volt)
        {
            pins[pinNum].isSetVoltage = true;
            pins[pinNum].isShorted = false;
            pins[pinNum].pinVoltage = volt;

        }

        public int ReadVBatt()
        {
            uint val;
            // The uint reading is cast to int, so a value above 2147483647 comes out negative.
            JapiMarshal.PassThruIoctl(deviceId,IoctlId.READ_VBATT,out val);
            return (int)val;
        }
        public int ReadVProg()
        {
            uint val;
            JapiMarshal.PassThruIoctl(deviceId, IoctlId.READ_PROG_VOLTAGE, out val);
            return (int)val;
        }

        public uint ReadPinVoltage(uint pinNum)
        {
            uint val;
            // Uses the overload that also sends pinNum as the ioctl input.
            JapiMarshal.PassThruIoctl(deviceId, IoctlId.READ_PIN_VOLTAGE,pinNum, out val);
            return val;
        }
    }

    /// <summary>
    /// Holds per-pin state: the can fields keep what the device reported to SetPinOptions, while
    /// isShorted, isSetVoltage and pinVoltage track the last change made through SetPinVoltage or
    /// RemovePinVoltage.
    /// </summary>
    class pinOpt
    {
        internal uint pinVoltage;
        internal bool canShortToGround;
        internal bool canSetVoltage;
        internal bool isShorted;
        internal bool isSetVoltage;

        internal pinOpt()
        {
            canShortToGround = false;
            canSetVoltage = false;
            isShorted = false;
            isSetVoltage = false;
            // Starts at 0 here; SetPinOptions replaces it with 0xFFFFFFFF for every pin it sets
            // up.
            pinVoltage = 0;
        }
    }
}
