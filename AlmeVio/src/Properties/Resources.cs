using System.IO;

namespace RenneRel.Properties
{
    /// <summary>
    /// Resources embedded in AlmeVio.exe by its build.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The bytes of the elevated helper, HDAppLauncherUAC.exe.
        /// </summary>
        internal static byte[] HDAppLauncherUAC
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("HDAppLauncherUAC.exe"))
                using (MemoryStream bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
