using System;
using System.Runtime.InteropServices;

namespace AlmeVio
{
    /// <summary>
    /// The advapi32 token functions that IsUserInAdminGroup calls.
    /// </summary>
    internal static class NativeMethod
    {
        /// <summary>
        /// OpenProcessToken rights: query is needed for GetTokenInformation, duplicate for
        /// DuplicateToken.
        /// </summary>
        public const UInt32 TOKEN_DUPLICATE = 0x0002;
        public const UInt32 TOKEN_QUERY = 0x0008;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr hProcess, UInt32 desiredAccess, out SafeTokenHandle hToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetTokenInformation(SafeTokenHandle hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr pTokenInfo, Int32 tokenInfoLength, out Int32 returnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateToken(SafeTokenHandle existingTokenHandle, SECURITY_IMPERSONATION_LEVEL impersonationLevel, out SafeTokenHandle duplicateTokenHandle);
    }

    /// <summary>
    /// Values follow the Windows numbering and must not change. Only the classes queried here are
    /// listed.
    /// </summary>
    internal enum TOKEN_INFORMATION_CLASS
    {
        TokenElevationType = 18,
        TokenLinkedToken = 19
    }

    internal enum TOKEN_ELEVATION_TYPE
    {
        /// <summary>
        /// A limited token is the filtered one under UAC. Its linked token carries the full rights.
        /// </summary>
        TokenElevationTypeLimited = 3
    }

    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        /// <summary>
        /// A duplicate at this level can be queried but not impersonated.
        /// </summary>
        SecurityIdentification = 1
    }
}
