using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AlmeVio
{
    /// <summary>
    /// Zero and -1 both count as invalid, so such handles are never passed to CloseHandle.
    /// </summary>
    class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        #region Methods

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Parameterless constructor lets the marshaller build the handle when a P/Invoke returns
        /// one.
        /// </summary>
        private SafeTokenHandle()
            : base(true)
        {
        }

        internal SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        /// <summary>
        /// Returning false here reports a failed CloseHandle to the SafeHandle machinery.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }

        #endregion
    }
}
