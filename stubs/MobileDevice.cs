// Stand-in for the Windows library loader and Apple's device driver DLL, which can't be had
// here: it hands out handles and lets them go, so that CConnect.FreeMemoryDevice runs.
using System;
using System.Threading;

namespace SolroNo
{
    public static class MobileDevice
    {
        /// <summary>
        /// The handle of the loaded driver library.
        /// </summary>
        public static IntPtr LibraryHandle;

        private static long lastHandle;

        internal static IntPtr NewHandle()
        {
            return new IntPtr(Interlocked.Increment(ref lastHandle));
        }

        public static IntPtr LoadLibrary(String name)
        {
            return NewHandle();
        }

        public static bool FreeLibrary(IntPtr handle)
        {
            return handle != IntPtr.Zero;
        }

        public static int AMDeviceStopSession(ref IntPtr device)
        {
            return device != IntPtr.Zero ? 0 : 1;
        }

        public static int AMDeviceDisconnect(ref IntPtr device)
        {
            return device != IntPtr.Zero ? 0 : 1;
        }

        /// <summary>
        /// Lets the device go: its handle is no longer valid.
        /// </summary>
        public static int AMDeviceRelease(ref IntPtr device)
        {
            if (device == IntPtr.Zero)
                return 1;
            device = IntPtr.Zero;
            return 0;
        }
    }
}
