using System;
using System.Diagnostics;
using System.Windows;

namespace AlmeVio
{
    /// <summary>
    /// Interaction logic for App.xaml: the session comes on the command line as Name=value, one argument each.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Taken from the helper app so both processes read and write under the same
        /// LocalApplicationData\Temp folder.
        /// </summary>
        public static string dataPath = HDAppLauncherUAC.App.dataPath;
        public static string RPCInstallationPath = string.Empty;
        public static string Zippath = string.Empty;
        public static string ProgramDataPath = string.Empty;
        public static ProcessStartInfo processStartInfo;
        public static Process viewerProcess;
        public static string AppLauncherprotocol = "CALVABEX";

        public static string ConnectionID = string.Empty;
        public static string HostStatus = string.Empty;
        public static string HostDescription = string.Empty;
        public static string HostOS = string.Empty;
        public static string TokenOwner = string.Empty;
        public static string CustomerName = string.Empty;
        public static string EmailID = string.Empty;
        public static string Description = string.Empty;
        public static string GroupID = string.Empty;
        public static string Assignme = string.Empty;
        public static string HostBestProxy1 = string.Empty;
        public static string HostBestProxy2 = string.Empty;
        public static string HostBestProxy3 = string.Empty;
        public static string HostBestProxy4 = string.Empty;
        public static string HostBestProxy5 = string.Empty;
        public static string HostBestProxyCount = string.Empty;
        // The line handed on to HelpDeskLauncher.exe; strCmdLine is the same line.
        public static string ApiResult = string.Empty;
        public static string strCmdLine = string.Empty;

        /// <summary>
        /// Each entry must match a public static field of App exactly, or GetField below returns
        /// null and the SetValue call throws.
        /// </summary>
        private static readonly string[] SessionNames = { "ConnectionID", "HostStatus", "HostDescription", "HostOS", "TokenOwner", "CustomerName", "EmailID", "Description", "GroupID", "Assignme",
            "HostBestProxy1", "HostBestProxy2", "HostBestProxy3", "HostBestProxy4", "HostBestProxy5", "HostBestProxyCount", "ApiResult" };

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            foreach (string arg in e.Args)
            {
                int eq = arg.IndexOf('=');
                // Only listed names are set, and unknown arguments are skipped. eq > 0 rejects
                // "=x". The value is everything after the first '=', so "HostOS=a=b" sets "a=b". A
                // repeated name keeps its last value.
                if (eq > 0 && Array.IndexOf(SessionNames, arg.Substring(0, eq)) >= 0)
                    typeof(App).GetField(arg.Substring(0, eq)).SetValue(null, arg.Substring(eq + 1));
            }
            // Copied after the loop so it holds ApiResult's final value. It is empty when no
            // ApiResult argument came.
            strCmdLine = ApiResult;

            MainWindow main = new MainWindow();
            // The animation window is shown before the viewer is set up and the download starts.
            main.Am = new AnimationWindow();
            main.Am.Show();
            main.InitializePerformaceViewer(main);
            main.DownloadPerformanceHelpDeskZip();
        }
    }
}
