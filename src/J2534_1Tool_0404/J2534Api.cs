/*
 * Loads a vendor J2534 library at run time and exposes its functions to managed code. J2534Api
 * loads the module through KernelFunctions and binds each export to a stdcall delegate.
 * J2534ApiMarshal wraps those delegates: it copies PassThruMsg objects and parameter lists into
 * unmanaged memory, frees that memory in finally blocks, and turns error codes into J2534Exception
 * with the driver's own error text. A J2534Api must be built first and handed to J2534ApiMarshal.
 * After J2534ApiUnload, none of the bound delegates may be called.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace J2534_1Tool_0404
{
    // The vendor's J2534 library, loaded by name and bound function by function.
    class J2534Api
    {
        /// <summary>
        /// Each delegate mirrors one exported function, and CharSet.Ansi marks where strings are
        /// passed as ANSI.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate J2534Err PassThruOpenFunc(string name, out uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruCloseFunc(uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruConnectFunc(uint deviceId, ProtocolId protocolId, uint flags, uint baud, out uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruDisconnectFunc(uint channelId);
        /// <summary>
        /// Shared by read and write: msgs points to an unmanaged message array, and numMsgs holds
        /// the count requested or offered on entry and the count actually handled on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruMsgsFunc(uint channelId, IntPtr msgs, ref uint numMsgs, uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruStartMsgFilterFunc(uint channelId, FilterDef filterType, IntPtr mask, IntPtr pattern, IntPtr flow, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruStopMsgFilterFunc(uint channelId, uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruSetProgrammingVoltageFunc(uint deviceId, uint pinNumber, uint voltage);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate J2534Err PassThruReadVersionFunc(uint deviceId, StringBuilder firmwareVersion, StringBuilder dllVersion, StringBuilder apiVersion);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate J2534Err PassThruGetLastErrorFunc(StringBuilder errorDescription);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate J2534Err PassThruIoctlFunc(uint handleId, IoctlId ioctlId, IntPtr input, IntPtr output);

        /// <summary>
        /// Module handle, set to IntPtr.Zero once unloaded.
        /// </summary>
        IntPtr library;
        public PassThruOpenFunc PassThruOpen;
        public PassThruCloseFunc PassThruClose;
        public PassThruConnectFunc PassThruConnect;
        public PassThruDisconnectFunc PassThruDisconnect;
        public PassThruMsgsFunc PassThruReadMsgs;
        public PassThruMsgsFunc PassThruWriteMsgs;
        public PassThruStartMsgFilterFunc PassThruStartMsgFilter;
        public PassThruStopMsgFilterFunc PassThruStopMsgFilter;
        public PassThruSetProgrammingVoltageFunc PassThruSetProgrammingVoltage;
        public PassThruReadVersionFunc PassThruReadVersion;
        public PassThruGetLastErrorFunc PassThruGetLastError;
        public PassThruIoctlFunc PassThruIoctl;

        /// <summary>
        /// Throws J2534Exception with ERR_FAILED if the library will not load or if any of the
        /// twelve exports is missing, so a constructed instance has every delegate set.
        /// </summary>
        public J2534Api(string functionLibrary)
        {
            library = KernelFunctions.LoadLibrary(functionLibrary);
            if (library == IntPtr.Zero)
                throw new J2534Exception("LoadLibrary " + functionLibrary, J2534Err.ERR_FAILED);
            PassThruOpen = Bind<PassThruOpenFunc>("PassThruOpen");
            PassThruClose = Bind<PassThruCloseFunc>("PassThruClose");
            PassThruConnect = Bind<PassThruConnectFunc>("PassThruConnect");
            PassThruDisconnect = Bind<PassThruDisconnectFunc>("PassThruDisconnect");
            PassThruReadMsgs = Bind<PassThruMsgsFunc>("PassThruReadMsgs");
            PassThruWriteMsgs = Bind<PassThruMsgsFunc>("PassThruWriteMsgs");
            PassThruStartMsgFilter = Bind<PassThruStartMsgFilterFunc>("PassThruStartMsgFilter");
            PassThruStopMsgFilter = Bind<PassThruStopMsgFilterFunc>("PassThruStopMsgFilter");
            PassThruSetProgrammingVoltage = Bind<PassThruSetProgrammingVoltageFunc>("PassThruSetProgrammingVoltage");
            PassThruReadVersion = Bind<PassThruReadVersionFunc>("PassThruReadVersion");
            PassThruGetLastError = Bind<PassThruGetLastErrorFunc>("PassThruGetLastError");
            PassThruIoctl = Bind<PassThruIoctlFunc>("PassThruIoctl");
        }

        /// <summary>
        /// Looks up one export and wraps it as T; T must be one of the delegate types above for the
        /// as cast to give a non-null result.
        /// </summary>
        T Bind<T>(string function) where T : class
        {
            IntPtr address = KernelFunctions.GetProcAddress(library, function);
            if (address == IntPtr.Zero)
                throw new J2534Exception("GetProcAddress " + function, J2534Err.ERR_FAILED);
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>
        /// Frees the module and zeroes the handle, so a second call does nothing.
        /// </summary>
        public void J2534ApiUnload()
        {
            if (library != IntPtr.Zero)
                KernelFunctions.FreeLibrary(library);
            library = IntPtr.Zero;
        }
    }

    // The same calls with managed arguments; any code but STATUS_NOERROR throws a J2534Exception.
    class J2534ApiMarshal
    {
        J2534Api api;
        /// <summary>
        /// Code of the latest checked call, kept even on success and returned by get_lasterror.
        /// </summary>
        J2534Err lastError;

        public J2534ApiMarshal(J2534Api api)
        {
            this.api = api;
        }

        public J2534Err get_lasterror()
        {
            return lastError;
        }

        /// <summary>
        /// Records the code. For anything other than STATUS_NOERROR it reads the driver's
        /// description into a 256-character buffer before throwing, so the text belongs to the call
        /// that just failed.
        /// </summary>
        J2534Err Check(J2534Err code)
        {
            lastError = code;
            if (code != J2534Err.STATUS_NOERROR)
            {
                StringBuilder text = new StringBuilder(256);
                api.PassThruGetLastError(text);
                throw new J2534Exception(code, text);
            }
            return code;
        }

        public J2534Err PassThruOpen(out uint deviceId)
        {
            // A null name lets the driver open its default device.
            return Check(api.PassThruOpen(null, out deviceId));
        }

        public J2534Err PassThruOpen(string name, out uint deviceId)
        {
            return Check(api.PassThruOpen(name, out deviceId));
        }

        public J2534Err PassThruClose(uint deviceId)
        {
            return Check(api.PassThruClose(deviceId));
        }

        public J2534Err PassThruConnect(uint deviceId, ProtocolId protocol, uint flags, uint baud, out uint channelId)
        {
            return Check(api.PassThruConnect(deviceId, protocol, flags, baud, out channelId));
        }

        public J2534Err PassThruDisconnect(uint channelId)
        {
            return Check(api.PassThruDisconnect(channelId));
        }

        /// <summary>
        /// Allocates room for numMsgs messages and lets the driver overwrite numMsgs with the count
        /// it filled. Only that many are copied back as new PassThruMsg objects. ERR_BUFFER_EMPTY
        /// and ERR_TIMEOUT are returned rather than thrown, since they only mean fewer messages
        /// arrived. The buffer is freed on every path.
        /// </summary>
        public J2534Err PassThruReadMsgs(uint channelId, out PassThruMsg[] messages, ref uint numMsgs, uint timeout)
        {
            // 4152 bytes per message: six 32-bit fields plus the 4128-byte data array.
            int size = Marshal.SizeOf(typeof(PassThruMsg));
            IntPtr buffer = Marshal.AllocHGlobal(size * (int)numMsgs);
            try
            {
                J2534Err code = api.PassThruReadMsgs(channelId, buffer, ref numMsgs, timeout);
                messages = new PassThruMsg[numMsgs];
                for (int i = 0; i < numMsgs; i++)
                {
                    messages[i] = new PassThruMsg(0);
                    Marshal.PtrToStructure(buffer + i * size, messages[i]);
                }
                if (code == J2534Err.ERR_BUFFER_EMPTY || code == J2534Err.ERR_TIMEOUT)
                {
                    lastError = code;
                    return code;
                }
                return Check(code);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Marshals exactly one message, so numMsgs must be 1; the unmanaged copy is freed once the
        /// driver returns.
        /// </summary>
        public J2534Err PassThruWriteMsgs(uint channelId, PassThruMsg msg, ref uint numMsgs, uint timeout)
        {
            IntPtr buffer = ToPtr(msg);
            try
            {
                return Check(api.PassThruWriteMsgs(channelId, buffer, ref numMsgs, timeout));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public J2534Err PassThruStartMsgFilter(uint channelId, FilterDef filterType, PassThruMsg mask, PassThruMsg pattern, PassThruMsg flow, out uint filterId)
        {
            // A null mask, pattern or flow message becomes a null pointer. FreeHGlobal on a null
            // pointer does nothing, so the finally block treats all three alike.
            IntPtr maskPtr = ToPtr(mask), patternPtr = ToPtr(pattern), flowPtr = ToPtr(flow);
            try
            {
                return Check(api.PassThruStartMsgFilter(channelId, filterType, maskPtr, patternPtr, flowPtr, out filterId));
            }
            finally
            {
                Marshal.FreeHGlobal(maskPtr);
                Marshal.FreeHGlobal(patternPtr);
                Marshal.FreeHGlobal(flowPtr);
            }
        }

        /// <summary>
        /// The caller owns the returned block and must free it with FreeHGlobal; passing false
        /// tells StructureToPtr there is no earlier content to release.
        /// </summary>
        static IntPtr ToPtr(PassThruMsg msg)
        {
            if (msg == null)
                return IntPtr.Zero;
            IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PassThruMsg)));
            Marshal.StructureToPtr(msg, p, false);
            return p;
        }

        public J2534Err PassThruStopMsgFilter(uint channelId, uint filterId)
        {
            return Check(api.PassThruStopMsgFilter(channelId, filterId));
        }

        public J2534Err PassThruSetProgrammingVoltage(uint deviceId, uint pinNumber, uint voltage)
        {
            return Check(api.PassThruSetProgrammingVoltage(deviceId, pinNumber, voltage));
        }

        public J2534Err PassThruReadVersion(uint deviceId, StringBuilder firmwareVersion, StringBuilder dllVersion, StringBuilder apiVersion)
        {
            return Check(api.PassThruReadVersion(deviceId, firmwareVersion, dllVersion, apiVersion));
        }

        /// <summary>
        /// The output is zeroed first, so a driver that writes nothing yields 0. Check runs before
        /// the read, so a failure throws and value is never read.
        /// </summary>
        public J2534Err PassThruIoctl(uint handleId, IoctlId ioctlId, out uint value)
        {
            IntPtr output = Marshal.AllocHGlobal(sizeof(uint));
            try
            {
                Marshal.WriteInt32(output, 0);
                J2534Err code = Check(api.PassThruIoctl(handleId, ioctlId, IntPtr.Zero, output));
                value = (uint)Marshal.ReadInt32(output);
                return code;
            }
            finally
            {
                Marshal.FreeHGlobal(output);
            }
        }

        /// <summary>
        /// Same as the overload above, but one input value is passed to the driver by pointer.
        /// </summary>
        public J2534Err PassThruIoctl(uint handleId, IoctlId ioctlId, uint input, out uint value)
        {
            IntPtr inputPtr = Marshal.AllocHGlobal(sizeof(uint));
            IntPtr output = Marshal.AllocHGlobal(sizeof(uint));
            try
            {
                Marshal.WriteInt32(inputPtr, (int)input);
                Marshal.WriteInt32(output, 0);
                J2534Err code = Check(api.PassThruIoctl(handleId, ioctlId, inputPtr, output));
                value = (uint)Marshal.ReadInt32(output);
                return code;
            }
            finally
            {
                Marshal.FreeHGlobal(inputPtr);
                Marshal.FreeHGlobal(output);
            }
        }

        // GET_DEVICE_INFO for one parameter: the Value the device leaves, or ERR_NOT_SUPPORTED.
        public uint PassThruGetDeviceInfo(uint deviceId, SParamParameters parameter, uint value)
        {
            // Builds a one-entry SPARAM_LIST pointing at an unmanaged SPARAM whose Supported
            // starts at 0, so an entry the driver leaves alone counts as unsupported. value is
            // sent as the starting Value.
            SPARAM sparam = new SPARAM { Parameter = (uint)parameter, Value = value, Supported = 0 };
            IntPtr sparamPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SPARAM)));
            IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SPARAM_LIST)));
            try
            {
                Marshal.StructureToPtr(sparam, sparamPtr, false);
                Marshal.StructureToPtr(new SPARAM_LIST { NumOfParameters = 1, SParamPtr = sparamPtr }, listPtr, false);
                Check(api.PassThruIoctl(deviceId, IoctlId.GET_DEVICE_INFO, IntPtr.Zero, listPtr));
                // Reads back the same unmanaged SPARAM the driver wrote into.
                sparam = (SPARAM)Marshal.PtrToStructure(sparamPtr, typeof(SPARAM));
                if (sparam.Supported == 0)
                    throw new J2534Exception(J2534Err.ERR_NOT_SUPPORTED);
                return sparam.Value;
            }
            finally
            {
                Marshal.FreeHGlobal(sparamPtr);
                Marshal.FreeHGlobal(listPtr);
            }
        }
    }
}
