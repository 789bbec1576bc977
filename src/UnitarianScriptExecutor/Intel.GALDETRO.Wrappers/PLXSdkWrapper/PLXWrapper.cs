/*
 * Wraps a small part of the PLX SDK native API so callers can find a PCI device, open it by bus,
 * slot and function, read bytes from one of its BAR spaces, map a BAR, and close it. Each native
 * function is imported twice, once from a 32-bit DLL and once from a 64-bit DLL, and the
 * constructor records which set matches the running process. Every public method builds or copies
 * the interop structs, calls the matching import, and returns true only when the native status
 * equals ApiSuccess. Output parameters are written only on success. Callers open a device first,
 * pass the returned object to the read and map methods, and close it afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Intel.GALDETRO.Wrappers.PLXSdkWrapper
{
    /// <summary>
    /// Chosen by the constructor from the process pointer size, and used by each public method to
    /// pick which DLL's import to call.
    /// </summary>
    public enum OS_TYPE
    {
        X32,
        X64
    }

    /*************************************************
     *            PLX Status Codes
     ************************************************/
    public enum PLX_STATUS : uint
    {
        /// <summary>
        /// Values count up from 0x200, so ApiFailed is 0x201 and ApiNullParam is 0x202; the wrapper
        /// compares native return codes only against ApiSuccess.
        /// </summary>
        ApiSuccess = 0x200,
        ApiFailed,
        ApiNullParam,
        ApiUnsupportedFunction,
        ApiNoActiveDriver,
        ApiConfigAccessFailed,
        ApiInvalidDeviceInfo,
        ApiInvalidDriverVersion,
        ApiInvalidOffset,
        ApiInvalidData,
        ApiInvalidSize,
        ApiInvalidAddress,
        ApiInvalidAccessType,
        ApiInvalidIndex,
        ApiInvalidPowerState,
        ApiInvalidIopSpace,
        ApiInvalidHandle,
        ApiInvalidPciSpace,
        ApiInvalidBusIndex,
        ApiInsufficientResources,
        ApiWaitTimeout,
        ApiWaitCanceled,
        ApiDmaChannelUnavailable,
        ApiDmaChannelInvalid,
        ApiDmaDone,
        ApiDmaPaused,
        ApiDmaInProgress,
        ApiDmaCommandInvalid,
        ApiDmaInvalidChannelPriority,
        ApiDmaSglPagesGetError,
        ApiDmaSglPagesLockError,
        ApiMuFifoEmpty,
        ApiMuFifoFull,
        ApiPowerDown,
        ApiHSNotSupported,
        ApiVPDNotSupported,
        ApiDeviceInUse,
        ApiDeviceDisabled,
        ApiLastError            // Last entry
    }

    /**********************************************
     *                  PCI Access IDs
     *********************************************/
    public enum ACCESS_TYPE
    {
        /// <summary>
        /// Cast to int and passed as the native accessType argument, so BitSize8 is 0, BitSize16 is
        /// 1, BitSize32 is 2 and BitSize64 is 3.
        /// </summary>
        BitSize8,
        BitSize16,
        BitSize32,
        BitSize64
    }

    public class PLXWrapper
    {
        #region PLX Sdk dll functions declarations

        /// <summary>
        /// Each bool field marshals by default as a 4-byte Win32 BOOL, so the struct size depends
        /// on that default.
        /// </summary>
        public struct PLX_PCI_BAR_PROP
        {
            uint BarValue;
            ulong Physical;
            ulong Size;
            bool bIoSpace;
            bool bPrefetchable;
            bool b64bit;
        }

        public struct PLX_PHYSICAL_MEM
        {
            ulong UserAddr;
            UInt64 PhysicalAddr;
            UInt64 CpuPhysical;
            ulong Size;
        }

        /// <summary>
        /// Filled by InitPlxDeviceKey with all-ones values before each native call, then
        /// overwritten by the native side.
        /// </summary>
        public struct PLX_DEVICE_KEY
        {
            public uint IsValidTag;
            public byte bus;
            public byte slot;
            public byte function;

            public ushort VendorId;
            public ushort DeviceId;
            public ushort SubVendorId;
            public ushort SubDeviceId;

            public byte Revision;
            public ushort PlxChip;
            public byte PlxRevision;

            public byte ApiIndex;
            public byte DeviceNumber;
            public byte ApiMode;
            public byte PlxPort;

            public byte NTPortType;
            public byte NTPortNum;

            /// <summary>
            /// The marshaler expects an array of exactly this length, which is why InitPlxDeviceKey
            /// allocates two elements.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public uint[] ApiInternal; // Internal usage
        }

        /// <summary>
        /// Every array field has a fixed SizeConst, and InitPlxDeviceObject allocates each one at
        /// that length before the object is passed to native code.
        /// </summary>
        public struct PLX_DEVICE_OBJECT
        {
            public uint IsValidTag;
            public PLX_DEVICE_KEY key;

            /// <summary>
            /// IntPtr is 4 or 8 bytes depending on the process, so the layout differs between the
            /// two DLLs.
            /// </summary>
            public IntPtr hDevice;  // Windows driver device handle
        
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public PLX_PCI_BAR_PROP[] PciBar;
         
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public UInt64[] PciBarVa;
           
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] BarMapRef;

            public PLX_PHYSICAL_MEM CommonBuffer;                // Common buffer

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public uint[] Reserved;
        }

        public const string DLL_PATH64 = "C:\\Plx\\PlxSdk\\Windows\\PlxApi\\Output\\x64\\Debug\\PlxApi620_x64.dll";
        public const string DLL_PATH32 = "C:\\Plx\\PlxSdk\\Windows\\PlxApi\\Debug\\PlxApi631.dll";

        [DllImport(DLL_PATH32)]
        static extern uint PlxPci_DeviceFind(ref PLX_DEVICE_KEY pKey, byte deviceNum);

        [DllImport(DLL_PATH32)]
        static extern uint PlxPci_DeviceOpen(ref PLX_DEVICE_KEY pKey, ref PLX_DEVICE_OBJECT Device);

        [DllImport(DLL_PATH32)]
        static extern uint PlxPci_DeviceClose(ref PLX_DEVICE_OBJECT Device);

        [DllImport(DLL_PATH32)]
        static extern uint PlxPci_PciBarSpaceRead(ref PLX_DEVICE_OBJECT Device, byte barIndex, uint offset, IntPtr voidPointer, uint byteCount, int accessType, bool bOffsetAsLocalAddr);

        [DllImport(DLL_PATH32)]
        static extern uint PlxPci_PciBarMap(ref PLX_DEVICE_OBJECT Device, byte barIndex, IntPtr[] voidPointer);

        /// <summary>
        /// The 64-bit imports use EntryPoint to bind the same native export names under different
        /// managed names. A DllImport target is resolved only on first call, so the DLL for the
        /// other bitness is not loaded.
        /// </summary>
        [DllImport(DLL_PATH64, EntryPoint = "PlxPci_DeviceFind")]
        static extern uint PlxPci_DeviceFind64(ref PLX_DEVICE_KEY pKey, byte deviceNum);

        [DllImport(DLL_PATH64, EntryPoint = "PlxPci_DeviceOpen")]
        static extern uint PlxPci_DeviceOpen64(ref PLX_DEVICE_KEY pKey, ref PLX_DEVICE_OBJECT Device);

        [DllImport(DLL_PATH64, EntryPoint = "PlxPci_DeviceClose")]
        static extern uint PlxPci_DeviceClose64(ref PLX_DEVICE_OBJECT Device);

        [DllImport(DLL_PATH64, EntryPoint = "PlxPci_PciBarSpaceRead")]
        static extern uint PlxPci_PciBarSpaceRead64(ref PLX_DEVICE_OBJECT Device, byte barIndex, uint offset, IntPtr voidPointer, uint byteCount, int accessType, bool bOffsetAsLocalAddr);

        [DllImport(DLL_PATH64, EntryPoint = "PlxPci_PciBarMap")]
        static extern uint PlxPci_PciBarMap64(ref PLX_DEVICE_OBJECT Device, byte barIndex, IntPtr[] voidPointer);

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public PLXWrapper(stlibs.stlibs m)
        {
            this.m = m;

            // An 8-byte IntPtr means a 64-bit process; any other size, such as 4, selects the
            // 32-bit imports.
            if (IntPtr.Size == 8)
                osType = OS_TYPE.X64;
            else
                osType = OS_TYPE.X32;
        }

        /// <summary>
        /// Searches with a freshly initialised key rather than the caller's key; deviceNumber goes
        /// straight to the native call.
        /// </summary>
        public bool PlxPciDeviceFind(ref PLX_DEVICE_KEY key, byte deviceNumber)
        {
            uint retval = 0;

            try
            {
                // retval starts at 0, which is not ApiSuccess (0x200), so an osType matching
                // neither case also ends in false.
                PLX_DEVICE_KEY loc_key = InitPlxDeviceKey();

                switch (this.osType)
                {
                    case OS_TYPE.X32:
                        retval = PlxPci_DeviceFind(ref loc_key, deviceNumber);
                        break;
                    case OS_TYPE.X64:
                        retval = PlxPci_DeviceFind64(ref loc_key, deviceNumber);
                        break;
                }
                
                if (retval != (uint)PLX_STATUS.ApiSuccess)
                    return false;

                // The caller's key changes only here; on failure it keeps its old contents.
                key = loc_key;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Device is passed by value, so the native call gets a ref to this method's copy and the
        /// caller's struct does not see any changes it makes.
        /// </summary>
        public bool PlxPciDeviceClose(PLX_DEVICE_OBJECT Device)
        {
            uint retval = 0;

            try
            {
                switch (this.osType)
                {
                    case OS_TYPE.X32:
                        retval = PlxPci_DeviceClose(ref Device);
                        break;
                    case OS_TYPE.X64:
                        retval = PlxPci_DeviceClose64(ref Device);
                        break;
                }

                if (retval != (uint)PLX_STATUS.ApiSuccess)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the opened object through Device only on success; keep it for the BAR read, map
        /// and close calls.
        /// </summary>
        public bool PlxPciDeviceOpen(ref PLX_DEVICE_OBJECT Device, byte bus, byte device, byte function)
        {
            uint retval = 0;

            try
            {
                // Only bus, slot and function are set; every other key field keeps the all-ones
                // value from InitPlxDeviceKey.
                PLX_DEVICE_KEY key = InitPlxDeviceKey();
                key.bus = bus;
                key.slot = device;
                key.function = function;

                // The object's arrays must be allocated at their SizeConst lengths before
                // marshaling, which InitPlxDeviceObject does.
                PLX_DEVICE_OBJECT loc_dv = InitPlxDeviceObject();
                switch (this.osType)
                {
                    case OS_TYPE.X32:
                        retval = PlxPci_DeviceOpen(ref key, ref loc_dv);
                        break;
                    case OS_TYPE.X64:
                        retval = PlxPci_DeviceOpen64(ref key, ref loc_dv);
                        break;
                }

                if (retval != (uint)PLX_STATUS.ApiSuccess)
                    return false;

                Device = loc_dv;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads byteCount bytes into a new array that replaces buffer only on success; on failure
        /// buffer is left as it was.
        /// </summary>
        public bool PlxPciPciBarSpaceRead(PLX_DEVICE_OBJECT Device,
                                          ref byte[] buffer, 
                                          byte barIndex, 
                                          uint offset, 
                                          uint byteCount, 
                                          ACCESS_TYPE accessType, 
                                          bool offsetAsLocalAddress)
        {
            uint retval = 0;
            byte[] loc_buffer = null;
            IntPtr ptr = IntPtr.Zero;

            try
            {
                loc_buffer = new byte[byteCount];
                // The native side writes into this unmanaged block of byteCount bytes; for
                // example, byteCount 4 with BitSize32 passes accessType 2 and a 4-byte block.
                ptr = Marshal.AllocHGlobal(loc_buffer.Length);

                switch (osType)
                {
                    case OS_TYPE.X32:
                        retval = PlxPci_PciBarSpaceRead(ref Device, barIndex, offset, ptr, byteCount, (int)accessType, offsetAsLocalAddress);   
                        break;
                    case OS_TYPE.X64:
                        retval = PlxPci_PciBarSpaceRead64(ref Device, barIndex, offset, ptr, byteCount, (int)accessType, offsetAsLocalAddress);
                        break;
                }
                    
                if (retval != (uint)PLX_STATUS.ApiSuccess)
                    return false;

                // Copies the whole block back only after a successful status, because on failure
                // its contents are not defined.
                Marshal.Copy(ptr, loc_buffer, 0, loc_buffer.Length);
                buffer = loc_buffer;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success, failure and exceptions. ptr starts as IntPtr.Zero, and
                // FreeHGlobal does nothing for that value if allocation never happened.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Passes a six-element pointer array to the native map call and returns its first element
        /// as the virtual address.
        /// </summary>
        public bool PlxPciPciBarMap(PLX_DEVICE_OBJECT Device, ref ulong virtualAddress, byte barIndex)
        {
            uint retval = 0;

            // Matches the six BAR slots in PLX_DEVICE_OBJECT.
            int barCount = 6;
            IntPtr[] ptr = null;

            try
            {
                ptr = new IntPtr[barCount];

                switch (osType)
                {
                    case OS_TYPE.X32:
                        retval = PlxPci_PciBarMap(ref Device, barIndex, ptr);
                        break;
                    case OS_TYPE.X64:
                        retval = PlxPci_PciBarMap64(ref Device, barIndex, ptr);
                        break;
                }

                if (retval != (uint)PLX_STATUS.ApiSuccess)
                    return false;

                // ToInt64 widens the pointer on both 32-bit and 64-bit processes before it is
                // converted to ulong.
                virtualAddress = (ulong)ptr[0].ToInt64();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sets every field to all ones: 0xFF for byte fields, 0xFFFF for ushort fields and
        /// 0xFFFFFFFF for uint fields, including both ApiInternal slots.
        /// </summary>
        private PLX_DEVICE_KEY InitPlxDeviceKey()
        {
            PLX_DEVICE_KEY key = new PLX_DEVICE_KEY();

            key.ApiIndex = 0xFF;
            key.ApiMode = 0xFF;
            key.bus = 0xFF;
            key.DeviceId = 0xFFFF;
            key.DeviceNumber = 0xFF;
            key.function = 0xFF;
            key.IsValidTag = 0xFFFFFFFF;
            key.NTPortNum = 0xFF;
            key.NTPortType = 0xFF;
            key.PlxChip = 0xFFFF;
            key.PlxPort = 0xFF;
            key.PlxRevision = 0xFF;
            key.Revision = 0xFF;
            key.slot = 0xFF;
            key.SubDeviceId = 0xFFFF;
            key.SubVendorId = 0xFFFF;
            key.VendorId = 0xFFFF;

            key.ApiInternal = new uint[2];
            key.ApiInternal[0] = 0xFFFFFFFF;
            key.ApiInternal[1] = 0xFFFFFFFF;

            return key;
        }

        /// <summary>
        /// Allocates BarMapRef, PciBar and PciBarVa with six elements and Reserved with eight,
        /// matching the SizeConst values the marshaler requires, and embeds an all-ones key.
        /// </summary>
        private PLX_DEVICE_OBJECT InitPlxDeviceObject()
        {
            PLX_DEVICE_OBJECT loc_dev = new PLX_DEVICE_OBJECT();

            loc_dev.BarMapRef = new byte[6];
            loc_dev.key = InitPlxDeviceKey();
            loc_dev.PciBar = new PLX_PCI_BAR_PROP[6];
            for (int i = 0; i < loc_dev.PciBar.Length; i++)
            {
                loc_dev.PciBar[i] = new PLX_PCI_BAR_PROP();
            }
            loc_dev.PciBarVa = new UInt64[6];
            loc_dev.CommonBuffer = new PLX_PHYSICAL_MEM();
            loc_dev.Reserved = new uint[8];

            return loc_dev;
        }

        private stlibs.stlibs m;

        /// <summary>
        /// Set once in the constructor and read by every public method to choose between the 32-bit
        /// and 64-bit imports.
        /// </summary>
        private OS_TYPE osType;
    }
}
