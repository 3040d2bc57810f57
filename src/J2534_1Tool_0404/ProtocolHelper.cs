/*
 * Sorts J2534 protocol IDs into families, maps each CAN variant to its ISO15765 partner and back,
 * and builds and parses channel UID strings such as "CAN_PS - 0x0102". getProt and getPins split a
 * UID into protocol and pin field, getUID joins them again, and the CAN/ISO UID converters run
 * those three in turn. It also turns a PassThruMsg into display strings, holds SConfig parameter
 * lists, wraps an unmanaged message buffer that must be released with Destroy after Init, and
 * imports kernel32 calls for loading a DLL and finding its exports.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Management;
using System.Linq;

namespace J2534_1Tool_0404
{
	static class J2534Protocols
	{
		/// <summary>
		/// Tests the numeric enum value, so any ProtocolId cast from a number inside the range
		/// counts as pin-selected, named member or not.
		/// </summary>
		public static bool isPSProt(ProtocolId prot)
        {
			uint protVal = (uint)prot;

			// The pin-selected (_PS) protocols occupy 0x8000 to 0x8013. KW82_PS is tested on its own.
			if (((protVal >= 0x8000) && (protVal <= 0x8013)) || (prot == ProtocolId.KW82_PS))
				return true;
			else
				return false;
        }
		//FD_CAN_PS, FD_ISO15765_PS
		public static bool requiresDataPhaseRate(ProtocolId prot)
        {
			switch(prot)
            {
				case ProtocolId.FD_CAN_PS:
				case ProtocolId.FD_ISO15765_PS:
					return true;
				default:
					return false;
            }
        }

		public static bool isSWProt(ProtocolId prot)
        {
			switch (prot)
			{
				case ProtocolId.SW_CAN_PS:
				case ProtocolId.SW_ISO15765_PS:
					return true;
				default:
					return false;
            }
        }

		public static bool isISO15765(ProtocolId prot)
		{
			switch (prot)
			{
				case ProtocolId.ISO15765:
				case ProtocolId.ISO15765_PS:
				case ProtocolId.SW_ISO15765_PS:
				case ProtocolId.FT_ISO15765_PS:
				case ProtocolId.FD_ISO15765_PS:
					return true;
				default:
					return false;
			}
		}

		public static bool isCan(ProtocolId prot)
        {
			switch (prot)
			{
				case ProtocolId.CAN:
				case ProtocolId.CAN_PS:
				case ProtocolId.SW_CAN_PS:
				case ProtocolId.FT_CAN_PS:
				case ProtocolId.FD_CAN_PS:
					return true;
				default:
					return false;
			}
		}

		public static bool isISO9141(ProtocolId prot)
		{
			if ((prot == ProtocolId.ISO9141_PS) || (prot == ProtocolId.ISO9141))
				return true;
			else
				return false;
		}

		public static bool isISO14230(ProtocolId prot)
		{
			if ((prot == ProtocolId.ISO14230) || (prot == ProtocolId.ISO14230_PS))
				return true;
			else
				return false;
		}

		public static bool isUEB(ProtocolId prot)
		{
			if (prot == ProtocolId.UART_ECHO_BYTE_PS)
				return true;
			else
				return false;
		}

		public static bool isKW82(ProtocolId prot)
		{
			if (prot == ProtocolId.KW82_PS)
				return true;
			else
				return false;
		}

		public static bool isJ1850PWM(ProtocolId prot)
		{
			if ((prot == ProtocolId.J1850PWM) || (prot == ProtocolId.J1850PWM_PS))
				return true;
			else
				return false;
		}

		/// <summary>
		/// Works only for the five ISO15765 variants; getCANUIDFromISO checks isISO15765 before
		/// calling it.
		/// </summary>
		public static ProtocolId getCANProtFromISO(ProtocolId isoProt)
		{
			switch (isoProt)
			{
				case ProtocolId.ISO15765:
					return ProtocolId.CAN;
				case ProtocolId.ISO15765_PS:
					return ProtocolId.CAN_PS;
				case ProtocolId.SW_ISO15765_PS:
					return ProtocolId.SW_CAN_PS;
				case ProtocolId.FT_ISO15765_PS:
					return ProtocolId.FT_CAN_PS;
				case ProtocolId.FD_ISO15765_PS:
					return ProtocolId.FD_CAN_PS;
			}
			// Any other input falls through to the zero ProtocolId value.
			return 0;
		}

		public static ProtocolId getISOProtFromCAN(ProtocolId canProt)
		{
			switch (canProt)
			{
				case ProtocolId.CAN:
					return ProtocolId.ISO15765;
				case ProtocolId.CAN_PS:
					return ProtocolId.ISO15765_PS;
				case ProtocolId.SW_CAN_PS:
					return ProtocolId.SW_ISO15765_PS;
				case ProtocolId.FT_CAN_PS:
					return ProtocolId.FT_ISO15765_PS;
				case ProtocolId.FD_CAN_PS:
					return ProtocolId.FD_ISO15765_PS;
			}
			// Non-CAN input falls through to the zero ProtocolId value, as in getCANProtFromISO.
			return 0;
		}

		/// <summary>
		/// Swaps the protocol part of a UID and keeps its pin field. For "ISO15765_PS - 0x0A0B",
		/// getProt gives ISO15765_PS, getPins gives "0x0A0B", and getUID rebuilds the string around
		/// CAN_PS. The pins appear in the result only if CAN_PS is pin-selected.
		/// </summary>
		public static string getCANUIDFromISO(string isoUID)
        {
			string canUID = null;
			ProtocolId prot = getProt(isoUID);

			if(!isISO15765(prot))
            {
				return null;
            }

			ProtocolId canProt = getCANProtFromISO(prot);
			string pins = getPins(isoUID);
			// An empty pin string means a non-PS UID with no suffix, so 0 is passed, and getUID
			// ignores it for such protocols. Convert.ToUInt32 with base 16 accepts the leading
			// "0x".
			canUID = getUID(canProt, pins == "" ? 0 : Convert.ToUInt32(pins, 16));

			Console.WriteLine("getCANUIDFromISO: =========================");
			return canUID;
        }

		public static string getISOUIDFromCAN(string canUID)
		{
			string isoUID = null;
			ProtocolId prot = getProt(canUID);

			if (!isCan(prot))
			{
				return null;
			}

			ProtocolId isoProt = getISOProtFromCAN(prot);
			string pins = getPins(canUID);
			isoUID = getUID(isoProt, pins == "" ? 0 : Convert.ToUInt32(pins, 16));

			Console.WriteLine("getISOUIDFromCAN: =========================");
			return isoUID;
		}

		/// <summary>
		/// Pins are written as exactly four upper-case hex digits, so 0x1F becomes "0x001F".
		/// getPins and getProt look for a fixed 9-character suffix, so pins must fit in 16 bits to
		/// parse back.
		/// </summary>
		public static string getUID(ProtocolId prot, uint pins)
        {
			string uID;

			if (isPSProt(prot))
				uID = string.Format("{0} - 0x{1:X4}", prot, pins);
			else
				uID = prot.ToString();

			return uID;
			
		}

		/// <summary>
		/// For "CAN_PS - 0x0102" the last six characters give "0x0102". A pin-selected UID without
		/// a suffix gets "0x0000", and a plain one gets "". The middle branch calls getProt, so a
		/// UID whose name is not a ProtocolId member throws there.
		/// </summary>
		public static string getPins(string uID)
        {
			string pinStr = "";

			int strLen = uID.Length;

			//Check if last 9 characters is " - 0x" + 4 Hex Digits'
			if((strLen > 9) && (uID.Substring(uID.Length-9,5) == " - 0x"))
            {
				pinStr = uID.Substring(uID.Length-6);
			}
			//if prottocol is PS, return default pins, else return empty string
			else if (isPSProt(getProt(uID)))
            {
				pinStr = "0x0000";
            }
			else
				pinStr = "";

			return pinStr;
        }

		/// <summary>
		/// Null or empty input returns the zero value. Otherwise any " - 0xNNNN" suffix is removed
		/// and the rest is parsed by Enum.Parse, which is case-sensitive and throws
		/// ArgumentException for unknown names.
		/// </summary>
		public static ProtocolId getProt(string channelUID)
        {
			if((channelUID == null) || (channelUID == ""))
            {
				return 0;
            }
			//Check if last 9 characters is " - 0x" + 4 Hex Digits'
			if ((channelUID.Length > 9) && (channelUID.Substring(channelUID.Length - 9, 5) == " - 0x"))
			{
				channelUID = channelUID.Substring(0, channelUID.Length - 9);
			}

			return (ProtocolId)Enum.Parse(typeof(ProtocolId), channelUID);
        }
	}

	public class PassThruMsgTxt
    {
		public string protocolId;
		public string rxStatus;
		public string txFlags;
		public string timestamp;
		public string deltaT;
		public string data;
		public string extraData;
		public string address;
		public string CANdata;

		/// <summary>
		/// lastTimestamp is the previous message's timestamp, used only to compute deltaT.
		/// </summary>
		public PassThruMsgTxt(PassThruMsg inMsg, uint lastTimestamp)
        {
			this.protocolId = inMsg.protocolId.ToString();
			this.rxStatus = string.Format("0x{0:X8}", inMsg.rxStatus);
			this.txFlags = string.Format("0x{0:X8}", inMsg.txFlags);
			this.timestamp = inMsg.timeStampToStr();
			this.deltaT = inMsg.timeStampDelta(lastTimestamp);
			this.data = "";
			this.CANdata = "";

			// The first four data bytes are read big-endian as an address: bytes 00 00 07 E8 give
			// "7E8", since {0:X} adds no zero padding. With three or fewer bytes, address stays
			// empty.
			if (inMsg.dataSize > 3)
			{
				UInt32 addTemp = (UInt32)inMsg.data[0]<<24;
				addTemp += (UInt32)inMsg.data[1] << 16;
				addTemp += (UInt32)inMsg.data[2] << 8;
				addTemp += (UInt32)inMsg.data[3];
				address = String.Format("{0:X}", addTemp);
			}
			else
				address = "";
				
				

			this.extraData = "";
			// Bytes before extraDataIndex go to data and the rest go to extraData, each as two hex
			// digits and a space.
			for (int i = 0; i < inMsg.dataSize; i++)
			{
				if (i < inMsg.extraDataIndex)
					data += string.Format("{0:X2} ", inMsg.data[i]);
				else
					extraData += string.Format("{0:X2} ", inMsg.data[i]);
			}
			// CANdata is the payload after the 4-byte address, up to extraDataIndex. It stays
			// empty when extraDataIndex is 4 or less.
			for (int i = 4; i < inMsg.extraDataIndex; i++)
				CANdata += string.Format("{0:X2} ", inMsg.data[i]);
		}

		/// <summary>
		/// Blank row: only the flag fields show a value, formatted as zero.
		/// </summary>
		public PassThruMsgTxt()
        {
			this.protocolId = "";
			this.rxStatus = "0x00000000";
			this.txFlags = "0x00000000";
			this.timestamp = "";
			this.deltaT = "";
			this.data = "";
			this.extraData = "";
			this.address = "";
			this.CANdata = "";

		}
	}

	/// <summary>
	/// numOfParams is a separate counter, and the constructor sets it to 0 with an empty list.
	/// Callers set it themselves.
	/// </summary>
	public class SConfigList
	{
		public List<SConfig> configList;
		public uint numOfParams;

		public SConfigList()
        {
			configList = new List<SConfig>();
			numOfParams = 0;
        }
	}

	public class SConfig
    {
		public ConfigParamId parameter;
		public UInt32 value;

		/// <summary>
		/// value keeps its default of 0 until assigned.
		/// </summary>
		public SConfig(ConfigParamId param)
        {
			this.parameter = param;
        }

		public SConfig()
		{
			this.parameter = 0;
			this.value = 0;
		}
	}

	[Serializable]
	public struct MPASSTHRU_RO_MSG
	{
		public uint ProtocolID;
		public uint RxStatus;
		public uint TxFlags;
		public uint Timestamp;
		public uint DataSize;
		public uint ExtraDataIndex;
		public System.IntPtr Data;

		/// <summary>
		/// Allocates an unmanaged block the size of values and copies the bytes into it. Only Data
		/// is set here, so DataSize and the other fields are left to the caller.
		/// </summary>
		public void Init(byte[] values)
		{
			this.Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(values.Length);
			System.Runtime.InteropServices.Marshal.Copy(
			  values, 0, this.Data, values.Length);
		}

		/// <summary>
		/// Resetting Data to Zero makes a repeat Destroy on this copy harmless, because FreeHGlobal
		/// ignores Zero. Copies of this struct hold the same pointer and are not cleared.
		/// </summary>
		public void Destroy()
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(this.Data);
			this.Data = System.IntPtr.Zero;
		}
	}

	// Declaration of Kernel32's functions.
	class KernelFunctions
	{
		// Loads the specified module into the address space of the calling process.
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern IntPtr LoadLibrary(string dllToLoad);

		// Retrieves the address of an exported function or variable from the specified dynamic-link library (DLL).
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		// Retrieves the address of an exported function or variable from the specified dynamic-link library (DLL) using ordinal.
		[System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern IntPtr GetProcAddressOrdinal(IntPtr hModule, int ordinalNumber);

		// Frees the loaded dynamic-link library (DLL) module and, if necessary, decrements its reference count.
		[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		public static extern bool FreeLibrary(IntPtr hModule);

	}
}
