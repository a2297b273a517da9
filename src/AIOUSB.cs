/*
 * Wraps the AIOUSB.dll driver so each native function becomes a managed static method that
 * addresses a device by a small integer index. GetDevices fills the shared devices array. Every
 * method that takes a DeviceIndex validates it against that array, either directly or through the
 * method it delegates to. Wrappers that need pointers allocate unmanaged memory with Marshal, call
 * the driver, copy results back and free the memory in finally blocks; only then is the status
 * code checked, so a nonzero code becomes an exception after cleanup. Bulk ADC acquisition keeps
 * one unmanaged buffer per device in static arrays so later polls can copy data out. The EEPROM
 * and serial-number search helpers re-enumerate and close each device they inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace ConsoleApplication1 {
    /// <summary>
    /// Static facade over the driver; all state lives in static fields, so every caller in the
    /// process shares one device list and one set of acquisition buffers.
    /// </summary>
    static class AIOUSB {
        // Not for documentation purposes - these match unmanaged functions in AIOUSB.dll with the "_" prefix.
        [DllImport("AIOUSB.dll", EntryPoint = "GetDevices", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _GetDevices();
        /// <summary>
        /// Pointer parameters in these imports take unmanaged blocks that the public wrappers
        /// allocate, fill and free; the "In, Out" ones are read and written back by the driver,
        /// such as size fields that hold a capacity on entry and a length on return.
        /// </summary>
        [DllImport("AIOUSB.DLL", EntryPoint = "AIOUSB_CloseDevice", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _CloseDevice(UInt32 DeviceIndex);
        [DllImport("AIOUSB.DLL", EntryPoint = "ClearDevices", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ClearDevices();
        [DllImport("AIOUSB.DLL", EntryPoint = "GetDeviceUniqueStr", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _GetDeviceUniqueStr(UInt32 DeviceIndex, [In, Out] IntPtr pIIDSize, [In, Out] IntPtr pIID);
        [DllImport("AIOUSB.DLL", EntryPoint = "QueryDeviceInfo", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _QueryDeviceInfo(UInt32 DeviceIndex, [Out] IntPtr pPID, [In, Out] IntPtr pNameSize, [Out] IntPtr pName, [Out] IntPtr pDIOBytes, [Out] IntPtr pCounters);
        [DllImport("AIOUSB.DLL", EntryPoint = "CustomEEPROMRead", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _CustomEEPROMRead(UInt32 DeviceIndex, UInt32 StartAddress, [In, Out] IntPtr DataSize, [Out] IntPtr Data);
        [DllImport("AIOUSB.DLL", EntryPoint = "CustomEEPROMWrite", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _CustomEEPROMWrite(UInt32 DeviceIndex, UInt32 StartAddress, UInt32 DataSize, IntPtr Data);
        [DllImport("AIOUSB.DLL", EntryPoint = "GetDeviceSerialNumber", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _GetDeviceSerialNumber(UInt32 DeviceIndex, [Out] IntPtr pSerialNumber);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_Configure", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_Configure(UInt32 DeviceIndex, byte bTristate, [In] [Out] IntPtr pOutMask, [In] [Out] IntPtr pData);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_WriteAll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_WriteAll(UInt32 DeviceIndex, [Out] IntPtr pData);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_Write8", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_Write8(UInt32 DeviceIndex, UInt32 ByteIndex, byte Data);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_Write1", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_Write1(UInt32 DeviceIndex, UInt32 BitIndex, byte Data);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_ReadAll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_ReadAll(UInt32 DeviceIndex, [In] [Out] IntPtr pData);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_Read8", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_Read8(UInt32 DeviceIndex, UInt32 ByteIndex, [In] [Out] IntPtr pData);
        [DllImport("AIOUSB.DLL", EntryPoint = "DIO_Read1", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _DIO_Read1(UInt32 DeviceIndex, UInt32 BitIndex, [In] [Out] IntPtr pData);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_SetCal", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_SetCal(UInt32 DeviceIndex, IntPtr CalFileName);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_SetConfig", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_SetConfig(UInt32 DeviceIndex, [In] IntPtr pConfigBuf, [In] IntPtr ConfigBufSize);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_BulkAcquire", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_BulkAcquire(UInt32 DeviceIndex, UInt32 BufSize, [In,Out] IntPtr pBuf);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_BulkPoll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_BulkPoll(UInt32 DeviceIndex, [Out] IntPtr BytesLeft);
        /// <summary>
        /// The ADCallback delegate is marshaled as a cdecl function pointer; this wrapper keeps no
        /// reference to it, so the caller must hold the delegate until ADC_BulkContinuousEnd or the
        /// garbage collector may reclaim it while native code still calls it.
        /// </summary>
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_BulkContinuousCallbackStart", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_BulkContinuousCallbackStart(UInt32 DeviceIndex, UInt32 BufSize, UInt32 BaseBufCount, UInt32 Context, ADCallback pCallback);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_BulkContinuousCallbackStartClocked", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_BulkContinuousCallbackStartClocked(UInt32 DeviceIndex, UInt32 BufSize, UInt32 BaseBufCount, UInt32 Context, ADCallback pCallback, [In] [Out] IntPtr pHz);
        [DllImport("AIOUSB.DLL", EntryPoint = "ADC_BulkContinuousEnd", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _ADC_BulkContinuousEnd(UInt32 DeviceIndex, [Out] IntPtr pIOStatus);
        [DllImport("AIOUSB.DLL", EntryPoint = "CTR_StartOutputFreq", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)] static extern UInt32 _CTR_StartOutputFreq(UInt32 DeviceIndex, UInt32 BlockIndex, [In] IntPtr pHz);

        // API constants:
        static int[] devices = GetDevices();
        /// <summary>
        /// EEPROM capacity in bytes, used as the upper bound by the string read and by the byte
        /// read and write helpers.
        /// </summary>
        const int eepromSize = 256;
        /// <summary>
        /// Indexed directly by DeviceIndex, so one slot per device. checkIndex only admits indices
        /// 0 to 31, one for each bit of the driver's mask.
        /// </summary>
        static IntPtr[] pAcquireBuffers = new IntPtr[32];
        /// <summary>
        /// Byte size of the buffer in the same slot of pAcquireBuffers; 0 means no buffer has been
        /// allocated for that device yet, because arrays start zeroed.
        /// </summary>
        static int[] AcquireBufferSizes = new int[32];

        // Callback object.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ADCallback(IntPtr pBuf, uint BufSize, uint Flags, uint Context);

        // Keeps track of error messages.
        static string _errorMessage;
        /// <summary>
        /// Set only by GetDevices when the native enumeration call throws; otherwise it keeps the
        /// last message, or null if none has been recorded.
        /// </summary>
        public static string ErrorMessage {
            get {
                return _errorMessage;
            }
            private set {
                _errorMessage = value;
            }
        }

        // Internal functions

        private static void checkIndex(int DeviceIndex) {
            // Checks membership in the cached list rather than the 0 to 31 range, so an index
            // whose bit was clear at the last enumeration is refused before any native call or
            // array access.
            if (!devices.Contains(DeviceIndex)) {
                throw new Exception("Invalid device index requested.");
            }
        }

        /// <summary>
        /// Zero means success. Any other code is cast to the WinError enum for its name; a value
        /// with no enum member prints as its number, since Enum.ToString falls back to the numeric
        /// value.
        /// </summary>
        private static void checkReturnCode(uint ReturnCode) {
            if (ReturnCode != 0) {
                throw new Exception("Error " + ReturnCode + ": " + ((WinError)ReturnCode).ToString());
            }
        }

        /// <summary>
        /// Turns the driver's bitmask of present devices into a list of indices, caches it in
        /// devices and returns it. Example: a mask of 5 (binary 101) yields [0, 2].
        /// </summary>
        public static int[] GetDevices() {
            List<int> IndexList = new List<int>(0);
            uint AvailableDevices = 0x00;
            try {
                // A failure to call the DLL at all, such as a missing library, is caught here and
                // treated as no devices, leaving the reason in ErrorMessage instead of throwing
                // from the static initializer.
                AvailableDevices = AIOUSB._GetDevices();
            }
            catch (Exception e) {
                ErrorMessage = e.Message;
                AvailableDevices = 0;
            }
            // All 32 bits of the driver's mask are checked. A set bit n means device index n is
            // present.
            for (int i = 0; i < 32; i++) {
                // 1u keeps the shift unsigned, so bit 31 is tested without sign trouble.
                if ((AvailableDevices & (1u << i)) != 0) {
                    IndexList.Add(i);
                }
            }
            // Store the results in the devices list.
            devices = IndexList.ToArray();
            // Return the list as an array (the standard in C#).
            return devices;
        }

        /// <summary>
        /// Passes the driver status through checkReturnCode, so a failed close throws after the
        /// index check has passed.
        /// </summary>
        public static void CloseDevice(int DeviceIndex) {
            checkIndex(DeviceIndex);
            checkReturnCode(AIOUSB._CloseDevice((uint)DeviceIndex));
        }

        /// <summary>
        /// Takes no index and so skips checkIndex; the cached devices array is not refreshed
        /// afterwards.
        /// </summary>
        public static void ClearDevices() {
            checkReturnCode(AIOUSB._ClearDevices());
        }

        /// <summary>
        /// Returns the device's unique identifier string, read as ANSI using the length the driver
        /// writes back.
        /// </summary>
        public static string GetDeviceUniqueString(int DeviceIndex) {
            checkIndex(DeviceIndex);
            IntPtr pIIDSize = Marshal.AllocHGlobal(4);
            IntPtr pIID = Marshal.AllocHGlobal(16 * 1024);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            string returnString = string.Empty;
            try {
                // The size cell holds the 16 KiB capacity on entry; on success the driver replaces
                // it with the string length, which bounds the conversion below.
                Marshal.WriteInt32(pIIDSize, 16 * 1024);
                rCode = _GetDeviceUniqueStr((uint)DeviceIndex, pIIDSize, pIID);
                if (rCode == 0) {
                    int stringLength = Marshal.ReadInt32(pIIDSize);
                    returnString = Marshal.PtrToStringAnsi(pIID, stringLength);
                }
            }
            finally {
                Marshal.FreeHGlobal(pIID);
                Marshal.FreeHGlobal(pIIDSize);
            }
            // Runs after both blocks are freed, so a failure throws without leaking; the empty
            // default string is returned only on success.
            checkReturnCode(rCode);
            return returnString;
        }

        /// <summary>
        /// Plain result record filled by QueryDeviceInfo; its fields keep their default values
        /// unless the driver call succeeds.
        /// </summary>
        public struct DeviceInfo {
            public int ProductID;
            public string ProductName;
            public int DIOBytes;
            public int Counters;
        }

        /// <summary>
        /// Queries product ID, name, digital I/O byte count and counter count in one driver call,
        /// copying each output cell into a DeviceInfo.
        /// </summary>
        public static DeviceInfo QueryDeviceInfo(int DeviceIndex) {
            checkIndex(DeviceIndex);
            DeviceInfo currentInfo = new DeviceInfo();
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pPID = Marshal.AllocHGlobal(4);
            IntPtr pNameSize = Marshal.AllocHGlobal(4);
            IntPtr pName = Marshal.AllocHGlobal(2 * 1024);
            IntPtr pDIOBytes = Marshal.AllocHGlobal(4);
            IntPtr pCounters = Marshal.AllocHGlobal(4);
            try {
                // Name capacity of 2 KiB goes in; the driver rewrites the cell with the actual
                // name length used by PtrToStringAnsi below.
                Marshal.WriteInt32(pNameSize, 2 * 1024);
                rCode = _QueryDeviceInfo((uint)DeviceIndex, pPID, pNameSize, pName, pDIOBytes, pCounters);
                if (rCode == 0) {
                    currentInfo.ProductID = Marshal.ReadInt32(pPID);
                    currentInfo.ProductName = Marshal.PtrToStringAnsi(pName, Marshal.ReadInt32(pNameSize));
                    currentInfo.DIOBytes = Marshal.ReadInt32(pDIOBytes);
                    currentInfo.Counters = Marshal.ReadInt32(pCounters);
                }
            }
            finally {
                Marshal.FreeHGlobal(pPID);
                Marshal.FreeHGlobal(pName);
                Marshal.FreeHGlobal(pNameSize);
                Marshal.FreeHGlobal(pDIOBytes);
                Marshal.FreeHGlobal(pCounters);
            }
            checkReturnCode(rCode);
            return currentInfo;
        }

        /// <summary>
        /// Reads from StartAddress to the first zero byte, never beyond the end of the EEPROM. Only
        /// the upper bound is checked here.
        /// </summary>
        public static string CustomEEPROMReadString(int DeviceIndex, int StartAddress) {
            checkIndex(DeviceIndex);
            if (StartAddress >= eepromSize) {
                throw new Exception("Physical size of EEPROM is only " + eepromSize + " bytes. Can't read beyond that.");
            }
            IntPtr pSize = Marshal.AllocHGlobal(4);
            // One extra byte beyond the readable range. Example: StartAddress 250 asks the driver
            // for 6 bytes into a 7-byte buffer.
            IntPtr pString = Marshal.AllocHGlobal(eepromSize - StartAddress + 1);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            string returnString = string.Empty;
            try {
                Marshal.WriteInt32(pSize, eepromSize - StartAddress);
                // Puts a zero in that extra byte so PtrToStringAnsi stops at the end of the buffer
                // even when the EEPROM bytes contain no terminator.
                Marshal.WriteByte(pString, eepromSize - StartAddress, 0);
                rCode = _CustomEEPROMRead((uint)DeviceIndex, (UInt32)StartAddress, pSize, pString);
                if (rCode == 0) {
                    returnString = Marshal.PtrToStringAnsi(pString);
                }
            }
            finally {
                Marshal.FreeHGlobal(pSize);
                Marshal.FreeHGlobal(pString);
            }
            checkReturnCode(rCode);
            return returnString;
        }

        /// <summary>
        /// Returns exactly NumBytes bytes copied out of the driver's buffer. Example: StartAddress
        /// 250 with NumBytes 6 ends at 256 and is allowed; NumBytes 7 throws.
        /// </summary>
        public static byte[] CustomEEPROMReadBytes(int DeviceIndex, int StartAddress, int NumBytes) {
            checkIndex(DeviceIndex);
            if (NumBytes < 1) {
                throw new Exception("Can't read less than one byte.");
            }
            if (StartAddress + NumBytes > eepromSize) {
                throw new Exception("Physical size of EEPROM is only " + eepromSize + " bytes. Can't read beyond that.");
            }
            IntPtr pSize = Marshal.AllocHGlobal(4);
            IntPtr pData = Marshal.AllocHGlobal(NumBytes);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            byte[] returnBytes = new byte[NumBytes];
            try {
                Marshal.WriteInt32(pSize, NumBytes);
                rCode = _CustomEEPROMRead((uint)DeviceIndex, (UInt32)StartAddress, pSize, pData);
                if (rCode == 0) {
                    // Copies byte by byte into a managed array allocated before the call, so on
                    // failure the array stays zeroed and checkReturnCode throws before it is
                    // returned.
                    for (int i = 0; i < NumBytes; i++) {
                        returnBytes[i] = Marshal.ReadByte(pData, i);
                    }
                }
            }
            finally {
                Marshal.FreeHGlobal(pSize);
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
            return returnBytes;
        }

        /// <summary>
        /// Single-byte form of CustomEEPROMReadBytes, inheriting its index and range checks.
        /// </summary>
        public static byte CustomEEPROMReadByte(int DeviceIndex, int Address) {
            return CustomEEPROMReadBytes(DeviceIndex, Address, 1)[0];
        }

        /// <summary>
        /// Writes the string's ANSI bytes followed by a zero terminator starting at StartAddress,
        /// so CustomEEPROMReadString can later stop there.
        /// </summary>
        public static void CustomEEPROMWriteString(int DeviceIndex, int StartAddress, string Data) {
            checkIndex(DeviceIndex);
            // Length plus one counts the terminating zero that StringToHGlobalAnsi appends.
            UInt32 Size = (UInt32)(Data.Length + 1);
            IntPtr pData = Marshal.StringToHGlobalAnsi(Data);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                rCode = _CustomEEPROMWrite((uint)DeviceIndex, (UInt32)StartAddress, Size, pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Copies Data into unmanaged memory and writes it in one driver call after checking it is
        /// non-empty and ends within the EEPROM size. Example: StartAddress 254 with 2 bytes is
        /// allowed; 3 bytes throws.
        /// </summary>
        public static void CustomEEPROMWriteBytes(int DeviceIndex, int StartAddress, byte[] Data) {
            checkIndex(DeviceIndex);
            if (Data.Count() < 1) {
                throw new Exception("Can't write less than one byte.");
            }
            if ((StartAddress + Data.Count()) > eepromSize) {
                throw new Exception("Physical size of EEPROM is only " + eepromSize + " bytes. Can't write beyond that.");
            }
            UInt32 Size = (UInt32)(Data.Count());
            IntPtr pData = Marshal.AllocHGlobal(Data.Count());
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                for (int i = 0; i < Size; i++) {
                    Marshal.WriteByte(pData, i, Data[i]);
                }
                rCode = _CustomEEPROMWrite((uint)DeviceIndex, (UInt32)StartAddress, Size, pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Reads the 8-byte serial number and formats it as an unsigned decimal string, which is
        /// the form GetDeviceBySerialNumber compares against.
        /// </summary>
        public static string GetDeviceSerialNumber(int DeviceIndex) {
            checkIndex(DeviceIndex);
            IntPtr pSerialNumber = Marshal.AllocHGlobal(8);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            string returnString = string.Empty;
            try {
                rCode = _GetDeviceSerialNumber((uint)DeviceIndex, pSerialNumber);
                if (rCode == 0) {
                    // ReadInt64 is signed; the cast back to UInt64 keeps values with the top bit
                    // set printing as positive numbers.
                    UInt64 serialNumber = (UInt64)Marshal.ReadInt64(pSerialNumber);
                    returnString = serialNumber.ToString();
                }
            }
            finally {
                Marshal.FreeHGlobal(pSerialNumber);
            }
            checkReturnCode(rCode);
            return returnString;
        }

        /// <summary>
        /// Re-enumerates devices, then keeps each index whose EEPROM byte 0 equals Data. Every
        /// inspected device is closed afterwards, and an exception from any read ends the scan.
        /// </summary>
        public static int[] GetDevicesByEEPROMByte(byte Data) {
            List<int> DeviceList = new List<int>(0);
            foreach (int CurrentIndex in GetDevices()) {
                if (CustomEEPROMReadByte(CurrentIndex, 0) == Data) {
                    DeviceList.Add(CurrentIndex);
                }
                CloseDevice(CurrentIndex);
            }
            return DeviceList.ToArray();
        }

        /// <summary>
        /// Same scan as GetDevicesByEEPROMByte but compares a run of Data.Count() bytes from
        /// StartAddress element by element with SequenceEqual.
        /// </summary>
        public static int[] GetDevicesByEEPROMData(int StartAddress, byte[] Data) {
            List<int> DeviceList = new List<int>(0);
            foreach (int CurrentIndex in GetDevices()) {
                if (CustomEEPROMReadBytes(CurrentIndex, StartAddress, Data.Count()).SequenceEqual(Data)) {
                    DeviceList.Add(CurrentIndex);
                }
                CloseDevice(CurrentIndex);
            }
            return DeviceList.ToArray();
        }

        /// <summary>
        /// Matches the whole string read from StartAddress up to the first zero byte, so Data must
        /// equal it exactly, not just be a prefix.
        /// </summary>
        public static int[] GetDevicesByEEPROMString(int StartAddress, string Data) {
            List<int> DeviceList = new List<int>(0);
            foreach (int CurrentIndex in GetDevices()) {
                if (CustomEEPROMReadString(CurrentIndex, StartAddress) == Data) {
                    DeviceList.Add(CurrentIndex);
                }
                CloseDevice(CurrentIndex);
            }
            return DeviceList.ToArray();
        }

        /// <summary>
        /// Returns the first enumerated index whose serial string matches, closing every device it
        /// touched, and throws if none matches.
        /// </summary>
        public static int GetDeviceBySerialNumber(string SerialNumber) {
            foreach (int CurrentIndex in GetDevices()) {
                if (GetDeviceSerialNumber(CurrentIndex) == SerialNumber) {
                    CloseDevice(CurrentIndex);
                    return CurrentIndex;
                }
                CloseDevice(CurrentIndex);
            }
            throw new Exception("Device with specified serial number not found.");
        }

        /// <summary>
        /// Forwards the tristate flag as 0xFF or 0x00, the 32-bit output mask and the Data bytes to
        /// the driver, each through an unmanaged copy; the values written back into those buffers
        /// are discarded.
        /// </summary>
        public static void DIO_Configure(int DeviceIndex, bool TristateAll, int isOutMask, byte[] Data) {
            checkIndex(DeviceIndex);
            IntPtr pOutMask = Marshal.AllocHGlobal(4);
            IntPtr pData = Marshal.AllocHGlobal(Data.Length);
            byte bTristateAll = (byte)((TristateAll) ? 0xFF : 0x00);
            uint rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                Marshal.WriteInt32(pOutMask, isOutMask);
                Marshal.Copy(Data, 0, pData, Data.Length);
                rCode = _DIO_Configure((uint)DeviceIndex, bTristateAll, pOutMask, pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
                Marshal.FreeHGlobal(pOutMask);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Writes the 32-bit value through a 4-byte unmanaged cell, least significant byte first in
        /// memory on little-endian hosts.
        /// </summary>
        public static void DIO_WriteAll(int DeviceIndex, int Data) {
            checkIndex(DeviceIndex);
            IntPtr pData = Marshal.AllocHGlobal(4);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                Marshal.WriteInt32(pData, Data);
                rCode = _DIO_WriteAll((uint)DeviceIndex, pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Packs bytes little-endian into one 32-bit value, element 0 lowest. Example: {0x12, 0x34}
        /// becomes 0x3412, and bytes not supplied are sent as zero.
        /// </summary>
        public static void DIO_WriteAll(int DeviceIndex, byte[] Data) {
            int i = 0;
            UInt32 valueData = 0;
            foreach (byte b in Data) {
                valueData |= (UInt32)(b << (i * 8));
                i++;
            }
            DIO_WriteAll(DeviceIndex, (int)valueData);
        }

        /// <summary>
        /// If the native call throws, the empty catch leaves rCode at ERROR_GEN_FAILURE, so
        /// checkReturnCode still reports a failure.
        /// </summary>
        public static void DIO_Write8(int DeviceIndex, int ByteIndex, byte Data) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                rCode = _DIO_Write8((uint)DeviceIndex, (UInt32)ByteIndex, Data);
            }
            catch { }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// The Boolean is sent as byte 1 or 0. A native exception is absorbed and reported through
        /// checkReturnCode as ERROR_GEN_FAILURE.
        /// </summary>
        public static void DIO_Write1(int DeviceIndex, int BitIndex, Boolean Data) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                rCode = _DIO_Write1((uint)DeviceIndex, (UInt32)BitIndex, (byte)((Data) ? 1 : 0));
            }
            catch { }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// The output cell is read before the status is checked, but checkReturnCode throws on
        /// failure, so callers only receive the value on success.
        /// </summary>
        public static int DIO_ReadAll(int DeviceIndex) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pData = Marshal.AllocHGlobal(4);
            int returnVal = 0;
            try {
                rCode = _DIO_ReadAll((uint)DeviceIndex, pData);
                returnVal = Marshal.ReadInt32(pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
            return returnVal;
        }

        /// <summary>
        /// Splits the 32-bit readout into 1 to 4 bytes, lowest byte first. Example: readout
        /// 0x00AB12CD with a 3-byte array gives {0xCD, 0x12, 0xAB}.
        /// </summary>
        public static void DIO_ReadAll(int DeviceIndex, [In][Out] byte[] Data) {
            if (Data.Count() < 1) {
                throw new Exception("Cannot read into empty array.");
            }
            if (Data.Count() > 4) {
                throw new Exception("Cannot read more than 32 input bits.");
            }
            int fullReadout = DIO_ReadAll(DeviceIndex);
            for (int i = 0; i < Data.Count(); i++) {
                Data[i] = (byte)(fullReadout >> (i * 8));
            }
        }

        /// <summary>
        /// Reads one byte of inputs through a 1-byte unmanaged cell; the value reaches the caller
        /// only if the status is zero.
        /// </summary>
        public static byte DIO_Read8(int DeviceIndex, int ByteIndex) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pData = Marshal.AllocHGlobal(1);
            byte returnVal = 0;
            try {
                rCode = _DIO_Read8((uint)DeviceIndex, (UInt32)ByteIndex, pData);
                returnVal = Marshal.ReadByte(pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
            return returnVal;
        }

        public static Boolean DIO_Read1(int DeviceIndex, int BitIndex) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pData = Marshal.AllocHGlobal(1);
            byte returnVal = 0;
            try {
                rCode = _DIO_Read1((uint)DeviceIndex, (UInt32)BitIndex, pData);
                returnVal = Marshal.ReadByte(pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
            // Any nonzero byte from the driver counts as true.
            return (returnVal == 0) ? false : true;
        }

        /// <summary>
        /// Passes the file name as an ANSI string pointer that is freed after the call returns.
        /// </summary>
        public static void ADC_SetCal(int DeviceIndex, String CalFileName) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pCalFileName = Marshal.StringToHGlobalAnsi(CalFileName);
            try {
                rCode = _ADC_SetCal((uint)DeviceIndex, pCalFileName);
            }
            finally {
                Marshal.FreeHGlobal(pCalFileName);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Copies ConfigBuf to unmanaged memory and passes its length through a pointer to a 4-byte
        /// cell rather than by value, as the import declares.
        /// </summary>
        public static void ADC_SetConfig(int DeviceIndex, byte[] ConfigBuf) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pConfigBuf = Marshal.AllocHGlobal(ConfigBuf.Length);
            IntPtr pConfigBufSize = Marshal.AllocHGlobal(4);
            try {
                Marshal.WriteInt32(pConfigBufSize, ConfigBuf.Length);
                for (int i = 0; i < ConfigBuf.Length; i++) {
                    Marshal.WriteByte(pConfigBuf, i, ConfigBuf[i]);
                }
                rCode = _ADC_SetConfig((uint)DeviceIndex, pConfigBuf, pConfigBufSize);
            }
            finally {
                Marshal.FreeHGlobal(pConfigBuf);
                Marshal.FreeHGlobal(pConfigBufSize);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Reuses the device's buffer while BufSize stays the same and reallocates only when it
        /// changes. The buffer is not freed on return, so getBulkBytes and getBulkInt16 can copy
        /// the acquired data out later.
        /// </summary>
        public static void ADC_BulkAcquire(int DeviceIndex, int BufSize) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                // Slots start at size 0 with a null pointer, so the first call with a positive
                // size always allocates and nothing is freed.
                if (AcquireBufferSizes[DeviceIndex] != BufSize) {
                    if (pAcquireBuffers[DeviceIndex] != IntPtr.Zero) {
                        Marshal.FreeHGlobal(pAcquireBuffers[DeviceIndex]);
                    }
                    pAcquireBuffers[DeviceIndex] = Marshal.AllocHGlobal(BufSize);
                    AcquireBufferSizes[DeviceIndex] = BufSize;
                }
                rCode = _ADC_BulkAcquire((uint)DeviceIndex, (UInt32)BufSize, pAcquireBuffers[DeviceIndex]);
            }
            catch { }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Returns the driver's count of bytes still outstanding for the current bulk acquisition;
        /// getBulkBytes and getBulkInt16 subtract it from the buffer size.
        /// </summary>
        public static int ADC_BulkPol(int DeviceIndex) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pData = Marshal.AllocHGlobal(4);
            int returnVal;
            try {
                rCode = _ADC_BulkPoll((uint)DeviceIndex, pData);
                returnVal = Marshal.ReadInt32(pData);
            }
            finally {
                Marshal.FreeHGlobal(pData);
            }
            checkReturnCode(rCode);
            return returnVal;
        }

        /// <summary>
        /// Copies the bytes acquired so far, buffer size minus bytes left, from the start of the
        /// device's buffer. It depends on ADC_BulkAcquire having allocated that buffer.
        /// </summary>
        public static byte[] getBulkBytes(int DeviceIndex) {
            int BytesLeft = AIOUSB.ADC_BulkPol(DeviceIndex);
            byte[] returnData = new byte[AcquireBufferSizes[DeviceIndex] - BytesLeft];
            Marshal.Copy(pAcquireBuffers[DeviceIndex], returnData, 0, returnData.Length);
            return returnData;
        }

        public static Int16[] getBulkInt16(int DeviceIndex) {
            int BytesLeft = AIOUSB.ADC_BulkPol(DeviceIndex);
            // Halves the acquired byte count and rounds down. Example: a 1000-byte buffer with 200
            // bytes left gives 400 samples of 16 bits.
            Int16[] returnData = new Int16[(AcquireBufferSizes[DeviceIndex] - BytesLeft) / 2];
            Marshal.Copy(pAcquireBuffers[DeviceIndex], returnData, 0, returnData.Length);
            return returnData;
        }

        /// <summary>
        /// Starts continuous acquisition with callback delivery; Context is passed through to the
        /// driver unchanged, and a native exception is reported as ERROR_GEN_FAILURE.
        /// </summary>
        public static void ADC_BulkContinuousCallbackStart(int DeviceIndex, int BufSize, int BaseBufCount,
            int Context, ADCallback pCallback) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            try {
                rCode = _ADC_BulkContinuousCallbackStart((uint)DeviceIndex, (UInt32)BufSize, (UInt32)BaseBufCount, (UInt32)Context, pCallback);
            }
            catch { }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Like ADC_BulkContinuousCallbackStart but also passes the requested rate as a pointer to
        /// an 8-byte double; any value the driver writes back is discarded when the cell is freed.
        /// </summary>
        public static void ADC_BulkContinuousCallbackStartClocked(int DeviceIndex, int BufSize, int BaseBufCount,
            int Context, ADCallback pCallback, double Hz) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pHz = Marshal.AllocHGlobal(8);
            try {
                double[] hzArray = { Hz };
                Marshal.Copy(hzArray, 0, pHz, 1);
                rCode = _ADC_BulkContinuousCallbackStartClocked((uint)DeviceIndex, (UInt32)BufSize, (UInt32)BaseBufCount, (UInt32)Context, pCallback, pHz);
            }
            finally {
                Marshal.FreeHGlobal(pHz);
            }
            checkReturnCode(rCode);
        }

        /// <summary>
        /// Stops continuous acquisition and returns the I/O status the driver writes into a 4-byte
        /// cell, only if the call succeeds.
        /// </summary>
        public static int ADC_BulkContinuousEnd(int DeviceIndex) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pIOStatus = Marshal.AllocHGlobal(4);
            int returnVal;
            try {
                rCode = _ADC_BulkContinuousEnd((uint)DeviceIndex, pIOStatus);
                returnVal = Marshal.ReadInt32(pIOStatus);
            }
            finally {
                Marshal.FreeHGlobal(pIOStatus);
            }
            checkReturnCode(rCode);
            return returnVal;
        }

        /// <summary>
        /// Starts output on counter block BlockIndex, passing the frequency as a pointer to an
        /// 8-byte double built with Marshal.Copy.
        /// </summary>
        public static void CTR_StartOutputFreq(int DeviceIndex, int BlockIndex, double Hz) {
            checkIndex(DeviceIndex);
            UInt32 rCode = (uint)WinError.ERROR_GEN_FAILURE;
            IntPtr pHz = Marshal.AllocHGlobal(8);
            try {
                double[] hzArray = { Hz };
                Marshal.Copy(hzArray, 0, pHz, 1);
                rCode = _CTR_StartOutputFreq((uint)DeviceIndex, (UInt32)BlockIndex, pHz);
            }
            finally {
                Marshal.FreeHGlobal(pHz);
            }
            checkReturnCode(rCode);
        }

    }
}
