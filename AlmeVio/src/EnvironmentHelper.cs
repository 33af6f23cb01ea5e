using System;
using System.Runtime.InteropServices;

namespace AlmeVio
{
    public static class EnvironmentHelper
    {
        #region Methods

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetModuleHandle(String moduleName);

        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String procName);

        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process([In] IntPtr hProcess, [Out] out bool wow64Process);

        public static bool Is64BitOperatingSystem()
        {
            //Check if this is a 64-bit OS (32-bit programs run on both 32-bit and 64-bit Windows).
            if (IntPtr.Size == 8)
            {
                //Running on a 64-bit OS as a 64-bit program
                return true;
            }

            //Running on 64-bit Windows as a 32-bit program (WoW64 -Windows 32-bit on windows 64-bit )
            IntPtr moduleHandle = GetModuleHandle("kernel32");

            // IsWow64Process is looked up first so that on systems whose kernel32 lacks it, the
            // P/Invoke call is never made; without the export the process cannot be under WoW64.
            if (moduleHandle != IntPtr.Zero &&
                GetProcAddress(moduleHandle, "IsWow64Process") != IntPtr.Zero)
            {
                bool isWow64;

                // Both the call's success and the out flag must be true; a failed call counts as
                // 32-bit.
                if (IsWow64Process(GetCurrentProcess(), out isWow64) && isWow64)
                {
                    return true;
                }
            }

            // A 32-bit process outside WoW64 means a 32-bit OS.
            return false;
        }
        #endregion
    }
}
