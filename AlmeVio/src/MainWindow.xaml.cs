/*
 * Downloads, unpacks and starts a remote-support viewer, trying a performance viewer first and a
 * classic viewer second. InitializePerformaceViewer and DownloadPerformanceHelpDeskZip fetch the
 * performance zip. Its completion handler extracts and launches that viewer, then
 * InitializeRPCOpener starts the classic download, which ends in InstallCalvaBex. Two background
 * threads started in the constructor wait on global named events that report a performance failure
 * or a success/failure result. They share volatile flags with InstallCalvaBex, so whichever side
 * finishes last picks the follow-up: exit, start the classic launcher, or show the offline box.
 * Settings reach other processes through INI files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using HDAppLauncherUAC;


namespace AlmeVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Member names are turned into command-line text with Enum.GetName in
        /// LaunchPerformanceWithOutUAC, so renaming a member changes the arguments the performance
        /// launcher receives; for example SystemMode.user yields "systemMode=user".
        /// </summary>
        public enum SystemMode
        {
            admin,
            user
        }
        /// <summary>
        /// Only viewer is used by the shown calls, where it becomes "appMode=viewer".
        /// </summary>
        public enum AppMode
        {
            host,
            viewer
        }
        /// <summary>
        /// start is sent when launching the performance viewer and stop when ClosePerformance asks
        /// it to close.
        /// </summary>
        public enum LaunchMode
        {
            start,
            stop
        }

        #region properties

        /// <summary>
        /// Exe name looked up inside the performance extract folder: PerformanceExtractPath when
        /// launching, or the perfpath read back from the INI in ClosePerformance.
        /// </summary>
        private string PerformanceLauncherExeName = "HelpDeskPerformanceLauncher.exe";
        /// <summary>
        /// Full URL of the performance zip, set in InitializePerformaceViewer by joining a base
        /// path and an architecture-specific file name. It is empty until then, and new Uri throws
        /// on an empty string, so DownloadPerformanceHelpDeskZip needs that call first.
        /// </summary>
        public string PerformanceHelpDeskZipLink = string.Empty;

        /// <summary>
        /// Base folder and zip name for each architecture; the chosen pair is concatenated as is,
        /// so each base must end with a slash.
        /// </summary>
        private string Perf64BitDownloadPath = "https://downloads.helpdesk.example/downloads/helpdesk_perf/";
        private string Perf64BitZipFileName = "HelpDeskPerformanceViewer_x64.zip";
        private string Perf32BitDownloadPath = "https://downloads.helpdesk.example/downloads/helpdesk_perf/";
        private string Perf32BitZipFileName = "HelpDeskPerformanceViewer_x86.zip";
        /// <summary>
        /// Set to App.dataPath by InitializePerformaceViewer; the performance zip is saved directly
        /// under it.
        /// </summary>
        private string DownloadPath = string.Empty;
        /// <summary>
        /// Random-suffix folder that the performance zip is extracted into and from which the
        /// launcher exe runs; LaunchPerformance treats a missing folder as a failed launch.
        /// </summary>
        public static string PerformanceExtractPath = string.Empty;
        public static string PerformanceZipFileName = string.Empty;

        // ********** HelpDesk ********************//
        public string HelpDeskZipServerDownloadPath = "https://downloads.helpdesk.example/downloads/ziptest/AppLauncher/290820235PM/";
        /// <summary>
        /// One of these two names is appended to HelpDeskZipServerDownloadPath in
        /// InitializeHelpDeskZipPath and also stored in HelpDeskZipFileName, which names the local
        /// file.
        /// </summary>
        public string HelpDesk32BitZipName = "HelpDeskViewer32.zip";
        public string HelpDesk64BitZipName = "HelpDeskViewer64.zip";
        /// <summary>
        /// Static, so the name chosen in the constructor is the same one that InitializeRPCOpener
        /// and Client_OPenerDownloadFileCompleted pass on later.
        /// </summary>
        public static string HelpDeskZipFileName = string.Empty;

        // ********** HelpDesk ********** //
        public string m_proxyName = "";
        public string m_proxyUsername = "";
        public string m_proxyPwd = "";
        public int m_proxyPort;

        public int HTTPTIMEOUT = 12000;
        /// <summary>
        /// Replaced on each ConnectToPipe call and null until the first one.
        /// </summary>
        private PipeConnectionHelper pipeClient;
        /// <summary>
        /// Copied from HelpDeskZipFileName in InitializeRPCOpener and used only as the local file
        /// name of the classic download.
        /// </summary>
        private string Setupname = string.Empty;

        /// <summary>
        /// Shared by RandomString and seeded from the clock ticks cast to int, so only the low 32
        /// bits of the tick count vary the seed.
        /// </summary>
        public static Random random = new Random((int)DateTime.Now.Ticks);
        public AnimationWindow Am;
        /// <summary>
        /// Mirrors the PerfSuccessOrFailFromUAC entry of RPCSettings.ini. The success/failure
        /// thread compares it with "true" and "false" to choose between exiting and falling back to
        /// the classic viewer.
        /// </summary>
        public volatile string PerfSuccessOrFailFromUAC = "true";
        /// <summary>
        /// Set when the performance download, extraction or launch fails, or when a "false" result
        /// arrives before classic installation finishes; InstallCalvaBex reads it to start the
        /// classic launcher itself.
        /// </summary>
        public volatile bool IsHelpDeskPerformanceViewerFailed = false;
        /// <summary>
        /// Set only by the success/failure thread, when a "true" result arrives before classic
        /// installation finishes; InstallCalvaBex then ends the process right after writing its
        /// settings.
        /// </summary>
        public volatile bool IsPerformanceViewerConnectionSuccess = false;
        /// <summary>
        /// Set by InstallCalvaBex once extraction and settings are done. The waiting threads use it
        /// to decide whether to act now or leave the follow-up to InstallCalvaBex.
        /// </summary>
        public volatile bool IsClassicInstallationSuccess = false;
        /// <summary>
        /// Shared by both waiting threads, so only the first event received, of either kind, is
        /// acted on; later signals are only logged.
        /// </summary>
        public volatile bool IsEventRaised = false;

        /// <summary>
        /// Set from the argument of InitializePerformaceViewer. The success/failure thread closes
        /// Am through it, and a null value there is swallowed by the surrounding empty catch.
        /// </summary>
        private MainWindow objMainWindow;

        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        #endregion

        #region constructor

        /// <summary>
        /// Builds a fresh install folder and the local zip path, then starts the two event-waiting
        /// threads. They are background threads, so they do not keep the process alive on their
        /// own.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();

            // The random 4-character suffix (for example "k3x9") gives each run its own folder, so
            // extraction normally lands in an empty directory.
            App.RPCInstallationPath = App.dataPath + "\\HelpDesk Viewer\\" + "HelpDeskViewer_" + MainWindow.RandomString(4) + "\\";
            Log.WriteErrorLog("RPCInstallationPath = " + App.RPCInstallationPath);
            if (!Directory.Exists(App.RPCInstallationPath))
            {
                Directory.CreateDirectory(App.RPCInstallationPath);
            }

            // Must run before App.Zippath is built below, because it fills HelpDeskZipFileName.
            InitializeHelpDeskZipPath();

            // InstallCalvaBex extracts from this path, so it has to name the same file that
            // StartDownloadViewerSetup writes.
            App.Zippath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "Temp\\HelpDesk Viewer\\" + HelpDeskZipFileName;

            Log.WriteErrorLog("Zippath =" + App.Zippath);

            // Waits on the global performance-failed event for the life of the process.
            Thread WaitForPerfFailedEventThread = new Thread(WaitForPerformanceFailedEvent);
            WaitForPerfFailedEventThread.SetApartmentState(ApartmentState.STA);
            WaitForPerfFailedEventThread.IsBackground = true;
            WaitForPerfFailedEventThread.Start();

            // Waits on the global success/failure event and shares IsEventRaised with the thread
            // above.
            Thread WaitForPerfSuccessOrFailFromUACThread = new Thread(WaitForPerfSuccessOrFailureFromUACEvent);
            WaitForPerfSuccessOrFailFromUACThread.SetApartmentState(ApartmentState.STA);
            WaitForPerfSuccessOrFailFromUACThread.IsBackground = true;
            WaitForPerfSuccessOrFailFromUACThread.Start();
        }

        #endregion
        #region methods

        #region common path
        /// <summary>
        /// Each call appends a file name to HelpDeskZipServerDownloadPath, so it is run once, from
        /// the constructor; a second call would produce a URL containing two file names.
        /// </summary>
        private void InitializeHelpDeskZipPath()
        {
            try
            {

                if (EnvironmentHelper.Is64BitOperatingSystem())
                {

                    HelpDeskZipFileName = HelpDesk64BitZipName;
                    HelpDeskZipServerDownloadPath += HelpDesk64BitZipName;
                }
                else
                {
                    HelpDeskZipFileName = HelpDesk32BitZipName;
                    HelpDeskZipServerDownloadPath += HelpDesk32BitZipName;
                }
                Log.WriteErrorLog("HelpDeskZip ServerDownloadPath = " + HelpDeskZipServerDownloadPath);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ InitializeHelpDeskZipPath " + ex.ToString());
            }
        }
        #endregion

        #region General Functions

        /// <summary>
        /// Reads ProductName from the HKLM CurrentVersion key and checks its prefix, so "Windows 10
        /// Pro" returns true and "Windows 8.1" returns false.
        /// </summary>
        private static bool IsWindows10()
        {
            var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            string productName = (string)reg.GetValue("ProductName");

            return productName.StartsWith("Windows 10");
        }

        /// <summary>
        /// Starts the core viewer exe from App.RPCInstallationPath with cmdLine as its arguments,
        /// first choosing a Program Files folder when that path is empty. TrimEnd makes a path made
        /// only of backslashes count as empty too. On failure Am is closed and the error logged;
        /// the started process is not kept.
        /// </summary>
        public void LauchRPCCoreViewer(string cmdLine)
        {
            try
            {
                if (string.IsNullOrEmpty(App.RPCInstallationPath.TrimEnd('\\')))
                {
                    string programFiles = string.Empty;
                    programFiles = Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
                    if (string.IsNullOrEmpty(programFiles))
                    {
                        App.RPCInstallationPath = Environment.ExpandEnvironmentVariables("%ProgramW6432%") + "\\HelpDesk Viewer\\";
                    }
                    else
                        App.RPCInstallationPath = programFiles + "\\HelpDesk Viewer\\";
                    if (!Directory.Exists(App.RPCInstallationPath))
                    {
                        App.RPCInstallationPath = programFiles + "\\HelpDesk Viewer\\";
                    }
                    Log.WriteErrorLog("LauchRPCCoreViewer 1 from [" + App.RPCInstallationPath + "RPCHelpdeskCoreViewer.exe]" + "and CMD [" + cmdLine + "]");
                }
                else
                {
                    Log.WriteErrorLog("LauchRPCCoreViewer 2 from [" + App.RPCInstallationPath + "RPCHelpdeskCoreViewer.exe]" + "and CMD [" + cmdLine + "]");
                }

                // With UseShellExecute off, the exe path is started directly instead of through
                // the shell.
                ProcessStartInfo processStartInfo = new ProcessStartInfo(App.RPCInstallationPath + "RPCHelpdeskCoreViewer.exe", cmdLine) { UseShellExecute = false };

                Process.Start(processStartInfo);

            }
            catch (Exception ex)
            {
                Am.Close();
                Log.WriteErrorLog("Exception while launching HelpdeskCoreViewer " + ex.ToString());
            }
        }

        /// <summary>
        /// Everything runs inside Dispatcher.Invoke because Am belongs to the UI thread, while this
        /// method is also called from the waiting threads and from download callbacks. When there
        /// is no Application.Current, the method does nothing.
        /// </summary>
        public void LauchHelpDeskLauncher(string cmdLine)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        try
                        {
                            if (Am != null)
                            {
                                Am.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorLog("Exception @ Closing Animation Window " + ex.ToString());
                        }
                        Log.WriteErrorLog("LauchCalvaBexLauncher from [" + App.RPCInstallationPath + "HelpDeskLauncher.exe]" + "and CMD [" + cmdLine + "]");
                        // FromInstaller=1 is written before the launch, so it is already in the
                        // file when the launcher starts.
                        IniFile m_iniFile = new IniFile("RPCSettings" + ".ini", false);
                        m_iniFile.Write("FromInstaller", "1", "General Settings");
                        App.processStartInfo = new ProcessStartInfo(App.RPCInstallationPath + "HelpDeskLauncher.exe", cmdLine) { LoadUserProfile = true };
                        App.viewerProcess = Process.Start(App.processStartInfo);

                        // WorkThreadFunction waits for the launcher's close event and then ends
                        // this process. It is a foreground thread, so it keeps the process alive
                        // while it waits.
                        Thread thread = new Thread(WorkThreadFunction);
                        thread.Start();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("Exception while launching RPCViewer " + ex.ToString());
                        // Retries from a "HelpDesk Viewer\" subfolder of the install path. Unlike
                        // the first attempt, this path starts no WorkThreadFunction thread.
                        try
                        {
                            Log.WriteErrorLog("trying from this path LauchCalvaBexLauncher from [" + App.RPCInstallationPath + "HelpDesk Viewer\\" + "HelpDeskLauncher.exe]" + "and CMD [" + cmdLine + "]");
                            App.processStartInfo = new ProcessStartInfo(App.RPCInstallationPath + "HelpDesk Viewer\\" + "HelpDeskLauncher.exe", cmdLine)
                            {
                                LoadUserProfile = true
                            };
                            App.viewerProcess = Process.Start(App.processStartInfo);
                        }
                        catch (Exception exe)
                        {
                            Log.WriteErrorLog("Exception while launching RPCViewer " + exe.ToString());
                            Am.Close();
                        }
                    }

                });
            }
        }

        /// <summary>
        /// Ends the whole process with exit code 0 on the first tick, without closing any windows
        /// first.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Log.WriteErrorLog("With Timer Closing Applauncher ");
            Environment.Exit(0);
        }

        private bool IsAppLauncherSupportVersion(string AppDataPath)
        {
            try
            {
                IniFile RPCComIni = new IniFile(AppDataPath + "RPCSettings.ini", true);
                Log.WriteErrorLog("IsAppLauncherSupportVersion : Application is Data path [" + AppDataPath + "]");
                string strAppVersion = RPCComIni.Read("WebProductVersion", "General Settings");
                string[] vers = strAppVersion.Split('.');
                int First = Convert.ToInt32(vers[0]);
                int Second = Convert.ToInt32(vers[1]);
                int Third = Convert.ToInt32(vers[2]);

                if (new Version(First, Second, Third) > new Version(2, 0, 0))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Copies the session details held in App into RPCSettings.ini, under the section named by
        /// App.HostDescription, then starts the classic zip download. Both branches of
        /// Client_DownloadPerformanceFileCompleted call it, so the classic download starts whether
        /// the performance viewer worked or not. Any exception closes Am and ends the process.
        /// </summary>
        public void InitializeRPCOpener()
        {
            try
            {
                Log.WriteErrorLog("InitializeRPCOpener - start");
                IniFile path = new IniFile("Path" + ".INI", false);
                App.ProgramDataPath = path.Read("path", "Path");
                IniFile m_iniFile = new IniFile("RPCSettings" + ".ini", false);
                m_iniFile.Write("TokenOwner", App.TokenOwner, App.HostDescription);
                Log.WriteErrorLog(" App.TokenOwner " + App.TokenOwner);
                m_iniFile.Write("CustName", App.CustomerName, App.HostDescription);
                Log.WriteErrorLog("App.CustomerName " + App.CustomerName);
                m_iniFile.Write("EmailID", App.EmailID, App.HostDescription);
                m_iniFile.Write("EmailID", App.EmailID, App.HostDescription);
                m_iniFile.Write("Description", App.Description, App.HostDescription);
                m_iniFile.Write("GroupID", App.GroupID, App.HostDescription);
                m_iniFile.Write("Assignme", App.Assignme, App.HostDescription);
                m_iniFile.Write("HostBestProxy1", App.HostBestProxy1, App.HostDescription);
                m_iniFile.Write("HostBestProxy2", App.HostBestProxy2, App.HostDescription);
                m_iniFile.Write("HostBestProxy3", App.HostBestProxy3, App.HostDescription);
                m_iniFile.Write("HostBestProxy4", App.HostBestProxy4, App.HostDescription);
                m_iniFile.Write("HostBestProxy5", App.HostBestProxy5, App.HostDescription);
                m_iniFile.Write("HostBestProxyCount", App.HostBestProxyCount, App.HostDescription);


                // The download keeps the architecture-specific name chosen in
                // InitializeHelpDeskZipPath.
                Setupname = HelpDeskZipFileName;
                Log.WriteErrorLog("InitializeRPCOpener - end ");
                Log.WriteErrorLog("Remote Download url: " + HelpDeskZipServerDownloadPath);

                StartDownloadViewerSetup(Setupname);
            }
            catch (Exception ex)
            {
                Am.Close();
                Log.WriteErrorLog("Exception in InitializeRPCOpener" + ex.ToString());
                Environment.Exit(0);
            }
        }


        /// <summary>
        /// Copies the launcher and its two libraries into a per-user roaming folder, records paths
        /// in two INI files, and registers an uninstall entry plus a URL protocol under
        /// HKEY_CURRENT_USER. The protocol's open command is the copied exe followed by "%1", so
        /// opening a link with that scheme starts the launcher with the link as its argument. All
        /// errors are logged, not thrown.
        /// </summary>
        private void CreateCustomProtocol()
        {
            try
            {
                Log.WriteErrorLog("CreateCustomProtocol start");
                // Both variables point at HKEY_CURRENT_USER, so neither the uninstall entry nor
                // the protocol key needs administrator rights.
                var root = Microsoft.Win32.Registry.CurrentUser;
                var software = Microsoft.Win32.Registry.CurrentUser;
                var filepath = "SOFTWARE" + @"\Microsoft\Windows\CurrentVersion\Uninstall\" + "HelpDesk AppLauncher";
                string path = string.Empty;
                string UserFilePath = string.Empty;
                string localDataPath = string.Empty;
                string localDataBinPath = string.Empty;
                UserFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\HelpDesk\\";

                if (!Directory.Exists(UserFilePath))
                {
                    Directory.CreateDirectory(UserFilePath);
                }
                try
                {
                    // path is assigned before the copies, so the registry entries below still
                    // point at the roaming copy even when a copy fails and the inner catch is
                    // taken.
                    path = UserFilePath + "HelpDeskLauncher.exe";
                    localDataBinPath = UserFilePath + "websocket-sharp.dll";
                    localDataPath = UserFilePath + "Newtonsoft.Json.dll";
                    File.Copy(App.RPCInstallationPath + "HelpDeskLauncher.exe", path, true);
                    Log.WriteErrorLog("Copyed HelpDeskLauncher.exe sucessfully");
                    File.Copy(App.RPCInstallationPath + "websocket-sharp.dll", localDataBinPath, true);
                    Log.WriteErrorLog("Copyed websocket-sharp.dll sucessfully");
                    File.Copy(App.RPCInstallationPath + "Newtonsoft.Json.dll", localDataPath, true);
                    Log.WriteErrorLog("Copyed Newtonsoft.Json.dll sucessfully");

                    IniFile App_iniFile = new IniFile("AppLauncher" + ".INI", false);
                    App_iniFile.Write("ZipPath", App.RPCInstallationPath, "Path");
                    IniFile path_iniFile = new IniFile("Path" + ".INI", false);
                    // Path.INI receives the base viewer folder without the random suffix, while
                    // AppLauncher.INI above receives the full per-run folder.
                    path_iniFile.Write("path", App.dataPath + "\\HelpDesk Viewer\\", "Path");
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("System.IO.File.Copy" + ex.ToString());
                }
                // Quoted so the path stays one argument if the folder contains spaces. The
                // uninstall string passes "2" to the launcher as its argument.
                var displayIcon = "\"" + path + "\"";
                new ModifyRegistry().Write("DisplayIcon", displayIcon, software, filepath);
                new ModifyRegistry().Write("UninstallString", displayIcon + " 2", software, filepath);
                new ModifyRegistry().Write("Publisher", "Example Vendor Ltd.", software, filepath);
                new ModifyRegistry().Write("Publisher", "Example Vendor Ltd.", software, filepath);
                new ModifyRegistry().Write("DisplayVersion", "1.0", software, filepath);
                new ModifyRegistry().Write("DisplayName", "HelpDesk AppLauncher", software, filepath);
                // An empty "URL Protocol" value is what marks this class key as a URL scheme in
                // Windows.
                new ModifyRegistry().Write("URL Protocol", "", root, "Software\\Classes\\" + App.AppLauncherprotocol);
                new ModifyRegistry().Write("", "HELPDESK", root, "Software\\Classes\\" + App.AppLauncherprotocol);
                new ModifyRegistry().Write("", displayIcon, root, "Software\\Classes\\" + App.AppLauncherprotocol + "\\DefaultIcon");
                new ModifyRegistry().Write("", "", root, "Software\\Classes\\" + App.AppLauncherprotocol + "\\Shell");
                new ModifyRegistry().Write("", "", root, "Software\\Classes\\" + App.AppLauncherprotocol + "\\Shell\\Open");
                new ModifyRegistry().Write("", displayIcon + " %1", root, "Software\\Classes\\" + App.AppLauncherprotocol + "\\Shell\\Open\\command");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception in CreateCustomProtocol " + ex.ToString());
            }
        }

        /// <summary>
        /// Deletes a fixed-name class tree under HKEY_CLASSES_ROOT. Any error, such as a missing
        /// key or lacking rights, is ignored.
        /// </summary>
        private void RemoveCustomProtocol()
        {
            var keyRoot = Microsoft.Win32.Registry.ClassesRoot;
            try
            {
                keyRoot.DeleteSubKeyTree("CALVABEX");
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Starts the classic zip download and returns at once; Client_OPenerDownloadFileCompleted
        /// continues the work. The URL always comes from HelpDeskZipServerDownloadPath, while
        /// Setupname only names the saved file under App.dataPath.
        /// </summary>
        public void StartDownloadViewerSetup(string Setupname)
        {
            // Sets the allowed TLS versions for the whole process, so every later WebClient
            // request is affected too.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                                                               | System.Net.SecurityProtocolType.Tls11
                                                               | System.Net.SecurityProtocolType.Tls12;
            WebClient webClient = new WebClient();
            Uri DownloadLink = new Uri(HelpDeskZipServerDownloadPath);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(Client_OPenerDownloadFileCompleted);

            webClient.DownloadFileAsync(DownloadLink, App.dataPath + "\\HelpDesk Viewer\\" + Setupname);

            return;
        }
        /// <summary>
        /// Builds a string of length characters, each drawn from 26 lowercase letters and 10
        /// digits. Length 4 gives one of 36^4 = 1,679,616 values, such as "q07z", and length 0
        /// gives an empty string.
        /// </summary>
        public static string RandomString(int length)
        {

            return new string(Enumerable.Range(0, length)
               .Select(x => "abcdefghijklmnopqrstuvwxyz0123456789"[random.Next(0, "abcdefghijklmnopqrstuvwxyz0123456789".Length)]).ToArray());
        }

        /// <summary>
        /// On error, the handler is detached, the error is logged and the flow stops there. On
        /// success, work goes on to extraction and setup through callOnDownloadComplete. Detaching
        /// with a new delegate works because delegates compare equal by target and method.
        /// </summary>
        private void Client_OPenerDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    if (sender is WebClient)
                    {
                        ((WebClient)sender).DownloadFileCompleted -= new AsyncCompletedEventHandler(Client_OPenerDownloadFileCompleted);
                    }
                    Log.WriteErrorLog("Error while downloading zip [" + e.Error.ToString() + "]");
                }
                else
                {
                    callOnDownloadComplete(HelpDeskZipFileName);
                    Log.WriteErrorLog("RPCHelpDeskAppLauncher work done Successfully");
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception in Client_OPenerDownloadFileCompleted [" + ex.ToString() + "]");
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Wraps InstallCalvaBex so its exceptions are logged here instead of reaching the
        /// completion handler.
        /// </summary>
        private void callOnDownloadComplete(string exeName)
        {
            try
            {
                InstallCalvaBex(exeName);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog(" Exception in - Client_DownloadFileCompleted" + ex.ToString());
            }
        }
        #endregion

        #region Custom Functions

        /// <summary>
        /// Runs on its own thread after the launcher starts. The fourth space-separated token of
        /// App.strCmdLine is Base64-decoded as UTF-8 and appended to a global event name, so any
        /// process that opens that name can signal it. The wait ends on the signal or after 45
        /// seconds, and either way the process shuts down. Fewer than four tokens, or invalid
        /// Base64, throws and also ends the process.
        /// </summary>
        public void WorkThreadFunction()
        {
            try
            {
                byte[] data = Convert.FromBase64String(App.strCmdLine.Split(' ')[3]);
                string result = System.Text.Encoding.UTF8.GetString(data);
                EventWaitHandleSecurity securitySettings = new EventWaitHandleSecurity();

                // Everyone gets full control, so a process running under another account or
                // session can open and set this global event.
                securitySettings.AddAccessRule(
                    new EventWaitHandleAccessRule("Everyone", EventWaitHandleRights.FullControl, AccessControlType.Allow));
                var createdNew = false;
                // Manual-reset and initially unsignaled. createdNew is only logged, so an event
                // that already exists is simply reused.
                EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\WaitForAppLauncherClose" + result, out createdNew, securitySettings);
                Log.WriteErrorLog("Created value " + createdNew.ToString());
                Log.WriteErrorLog(result);
                _event.WaitOne(45000);
                Log.WriteErrorLog("Event Recevied Global\\WaitForAppLauncherClose - closing " + result);
                try
                {
                    Am.Close();
                }
                catch (Exception)
                {
                }
                // Shutdown and Exit run on the UI thread through the dispatcher. If there is no
                // current application, nothing here exits and the thread just ends.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                    Environment.Exit(0);
                });
            }
            catch (Exception ex)
            {

                Log.WriteErrorLog("error wait for event " + ex.Message);
                Environment.Exit(0);
            }


        }

        /// <summary>
        /// Extracts the classic zip, registers the launcher, writes settings, and then uses the
        /// shared flags to decide what follows. If the performance viewer already reported success,
        /// the process ends. If it already failed, the classic launcher starts for host status "1"
        /// or "2", or the offline box shows otherwise. IsClassicInstallationSuccess is then set, so
        /// later events are handled by the waiting threads.
        /// </summary>
        private void InstallCalvaBex(string exename)
        {
            try
            {

                if (File.Exists(App.Zippath))
                {
                    try
                    {
                        // A failed extraction ends the process before any registry or settings
                        // work is done.
                        System.IO.Compression.ZipFile.ExtractToDirectory(App.Zippath, App.RPCInstallationPath);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("E @ Extract zip [" + ex.ToString() + "]");
                        Environment.Exit(0);
                    }
                    Log.WriteErrorLog("ApplicationPath [" + App.RPCInstallationPath + "]");

                    Log.WriteErrorLog("Creating CustomProtocol");
                    CreateCustomProtocol();
                    Log.WriteErrorLog("CustomProtocol creation done");
                    IniFile path = new IniFile("Path" + ".INI", false);
                    App.ProgramDataPath = path.Read("path", "Path");
                    IniFile RPCComIni = new IniFile("RPCSettings.ini", false);
                    RPCComIni.Write("TokenOwner", App.TokenOwner, App.HostDescription);
                    Log.WriteErrorLog(" App.TokenOwner" + App.TokenOwner);
                    RPCComIni.Write("CustName", App.CustomerName, App.HostDescription);
                    Log.WriteErrorLog("App.CustomerName" + App.CustomerName);
                    RPCComIni.Write("EmailID", App.EmailID, App.HostDescription);
                    RPCComIni.Write("Description", App.Description, App.HostDescription);
                    RPCComIni.Write("GroupID", App.GroupID, App.HostDescription);
                    RPCComIni.Write("Assignme", App.Assignme, App.HostDescription);
                    RPCComIni.Write("HostOS", App.HostOS, App.HostDescription);
                    RPCComIni.Write("HostBestProxy1", App.HostBestProxy1, App.HostDescription);
                    RPCComIni.Write("HostBestProxy2", App.HostBestProxy2, App.HostDescription);
                    RPCComIni.Write("HostBestProxy3", App.HostBestProxy3, App.HostDescription);
                    RPCComIni.Write("HostBestProxy4", App.HostBestProxy4, App.HostDescription);
                    RPCComIni.Write("HostBestProxy5", App.HostBestProxy5, App.HostDescription);
                    RPCComIni.Write("HostBestProxyCount", App.HostBestProxyCount, App.HostDescription);
                    // These three entries are constants, written on every install whatever the App
                    // values are.
                    RPCComIni.Write("Pipe", "ViewerVie", "General Settings");
                    RPCComIni.Write("DownloaderLaunch", "1", "General Settings");
                    RPCComIni.Write("ispkdefault", "true", App.HostDescription);
                    PerfSuccessOrFailFromUAC = RPCComIni.Read("PerfSuccessOrFailFromUAC", "General Settings");
                    // Checked after all settings are written, so the INI content is complete even
                    // when the process exits here.
                    if(IsPerformanceViewerConnectionSuccess)
                    {
                        Environment.Exit(0);
                    }
                    if (IsHelpDeskPerformanceViewerFailed)
                    {
                        Log.WriteErrorLog("HelpDeskPerformanceViewer Launch Failed - Launched HelpDesk Viewer");
                        if (App.HostStatus == "1" || App.HostStatus == "2")
                        {
                            LauchHelpDeskLauncher(App.ApiResult);
                        }
                        else
                        {
                            Log.WriteErrorLog("Remote Host in Offline State - Classic");
                            ShowHostOfflineMessageBox();
                        }
                    }

                    // Set only after the flag checks above, so from here on a late performance
                    // event is handled by the waiting threads rather than by this method.
                    IsClassicInstallationSuccess = true;

                    string HostStatus = App.HostStatus;

                    Log.WriteErrorLog("Download & Installation Completed Both Perf & Classic - Host Status : " + HostStatus);

                    // Any status other than "1" or "2" ends the process here, even when the
                    // offline box was already shown above.
                    if (!(HostStatus.Trim() == "1" || HostStatus.Trim() == "2"))
                    {
                        Log.WriteErrorLog("Installation Completed Both Perf & Classic but Remote Host in Offline State - Classic ,initiated Environment.Exit(0)");
                        Environment.Exit(0);
                    }
                    else
                    {
                        Log.WriteErrorLog("Host status is online/Insession, so we are proceeding");
                    }
                }
                else
                {
                    Log.WriteErrorLog(" Download error in - Install HelpDesk Viewer");
                }
            }

            catch (Exception ex)
            {
                Log.WriteErrorLog(" Exception in - Install HelpDesk Viewer" + ex.ToString());
                Environment.Exit(0);
            }
        }

        #endregion

        #region WebClient Helper

        private void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            string downloadPercent = "Downloading  " + e.ProgressPercentage + "%";
        }
        /// <summary>
        /// Looks for an existing install in HKLM, first under the native key and then under a
        /// fallback key. It returns true only when InstallPath exists and the version in the
        /// AppDataPath folder is above 2.0.0. InstallPath is copied into App.RPCInstallationPath
        /// whenever it exists, even if the version check then fails, so the shared path can change
        /// on a false result. Exceptions are logged and give false.
        /// </summary>
        public bool IsRpcApplicationInstalled()
        {
            bool result = false;
            try
            {
                bool x64Process = false;
                // A 4-byte pointer means a 32-bit process; otherwise the process is treated as
                // 64-bit.
                if (System.IntPtr.Size == 4)
                {
                    x64Process = false;
                }
                else
                {
                    x64Process = true;
                }

                if (x64Process)
                {
                    string subkey64 = @"SOFTWARE\\HelpDesk Viewer";
                    // WOW6432Node holds 32-bit registrations; this key is read only when the
                    // native key gave no usable install.
                    string subkey32 = @"SOFTWARE\\Wow6432Node\\HelpDesk Viewer";
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey64))
                    {
                        if (key != null)
                        {
                            Object val = key.GetValue("InstallPath");
                            if (val != null)
                            {
                                App.RPCInstallationPath = val.ToString() + "\\";
                            }
                            Object AppDataPath = key.GetValue("AppDataPath");
                            if (val != null && IsAppLauncherSupportVersion(AppDataPath.ToString()))
                            {
                                Log.WriteErrorLog("Application is installed path [" + App.RPCInstallationPath + "]");
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                    if (!result)
                    {
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey32))
                        {
                            if (key != null)
                            {
                                Object val = key.GetValue("InstallPath");
                                Object AppDataPath = key.GetValue("AppDataPath");
                                if (val != null)
                                {
                                    App.RPCInstallationPath = val.ToString() + "\\";
                                }
                                if (val != null && IsAppLauncherSupportVersion(AppDataPath.ToString()))
                                {
                                    Log.WriteErrorLog("Application is installed path [" + App.RPCInstallationPath + "]");
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                }
                            }
                        }
                    }

                }
                else
                {
                    string subkey64 = @"SOFTWARE\\HelpDesk Viewer";
                    string subkey32 = @"SOFTWARE\\HelpDesk Viewer";
                    using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey64))
                    {
                        if (key != null)
                        {
                            Object val = key.GetValue("InstallPath");
                            Object AppDataPath = key.GetValue("AppDataPath");
                            if (val != null)
                            {
                                App.RPCInstallationPath = val.ToString() + "\\";
                            }
                            if (val != null && IsAppLauncherSupportVersion(AppDataPath.ToString()))
                            {
                                Log.WriteErrorLog("Application is installed path [" + App.RPCInstallationPath + "]");
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                    if (!result)
                    {
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey32))
                        {
                            if (key != null)
                            {
                                Object val = key.GetValue("InstallPath");
                                Object AppDataPath = key.GetValue("AppDataPath");
                                if (val != null)
                                {
                                    App.RPCInstallationPath = val.ToString() + "\\";
                                }
                                if (val != null && IsAppLauncherSupportVersion(AppDataPath.ToString()))
                                {
                                    Log.WriteErrorLog("Application is installed path [" + App.RPCInstallationPath + "]");
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception in IsRpcApplication  [" + ex.ToString() + "]");
            }
            return result;
        }

        #endregion


        /// <summary>
        /// Initializes the performace viewer.
        /// </summary>
        /// <param name="objMain">The object main.</param>
        public void InitializePerformaceViewer(MainWindow objMain)
        {
            try
            {
                // Keeps the window passed in, so the success/failure thread can later close
                // objMainWindow.Am.
                objMainWindow = objMain;
                Log.WriteErrorLog("InitializePerformaceViewer Called");
                DownloadPath = App.dataPath;
                Log.WriteErrorLog("InitializePerformaceViewer : DownloadPath " + DownloadPath);
                // A separate random 4-character suffix for the performance folder, independent of
                // the classic folder's suffix; for example "a1b2".
                PerformanceExtractPath = DownloadPath + @"\HelpDeskPerformanceViewer\HelpDeskPerformanceViewer_" + (MainWindow.RandomString(4)) + @"\";
                Log.WriteErrorLog("InitializePerformaceViewer : PerformanceExtractPath " + PerformanceExtractPath);
                if (!Directory.Exists(PerformanceExtractPath))
                {
                    Directory.CreateDirectory(PerformanceExtractPath);
                    Log.WriteErrorLog("InitializePerformaceViewer : Directory Created " + PerformanceExtractPath);
                }
                if (EnvironmentHelper.Is64BitOperatingSystem())
                {
                    PerformanceZipFileName = Perf64BitZipFileName;
                    PerformanceHelpDeskZipLink = Perf64BitDownloadPath + Perf64BitZipFileName;
                }
                else
                {
                    PerformanceZipFileName = Perf32BitZipFileName;
                    PerformanceHelpDeskZipLink = Perf32BitDownloadPath + Perf32BitZipFileName;

                }
                Log.WriteErrorLog("InitializePerformaceViewer : PerformanceHelpDeskZipLink= " + PerformanceHelpDeskZipLink);
                // Records the extract folder and the connection ID. ClosePerformance later reads
                // perfpath to find the launcher exe.
                IniFile ini = new IniFile(DownloadPath + @"\HelpDeskPerformanceViewer\" + @"PerformanceViewer.INI", true);
                ini.Write("perfpath", PerformanceExtractPath, "Path");
                ini.Write("ConnectionID", App.ConnectionID, "Connection_ID");

                Log.WriteErrorLog("InitializePerformaceViewer : perfpath= " + PerformanceExtractPath);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ PerformaceHelper Constructor " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        /// <summary>
        /// Downloads the performance help desk zip.
        /// </summary>
        public void DownloadPerformanceHelpDeskZip()
        {
            Log.WriteErrorLog("DownloadPerformanceHelpDeskZip Initiated ");
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                               SecurityProtocolType.Tls11 |
                                                               SecurityProtocolType.Tls12;
            // Counts WebException retries. Attempts continue while the count is below 2, so there
            // are at most three tries. Only exceptions thrown while setting up or starting the
            // async download arrive here; errors during the transfer itself reach
            // Client_DownloadPerformanceFileCompleted.
            int nRetryCount = 0;
            try
            {
                // A leftover zip from an earlier run is removed first. A failed delete is only
                // logged, and the download still starts.
                if (File.Exists(DownloadPath + "\\" + PerformanceZipFileName))
                {
                    File.Delete(DownloadPath + "\\" + PerformanceZipFileName);
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ File delete [" + ex.ToString() + "]");
            }
            while (true)
            {
                try
                {
                    // A new WebClient per attempt, with handlers attached before DownloadFileAsync
                    // starts so the completion event is not missed.
                    WebClient client = new WebClient();
                    Uri DownloadLink = new Uri(PerformanceHelpDeskZipLink);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(Client_DownloadPerformanceFileCompleted);
                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                    string strPath = DownloadPath + "\\" + PerformanceZipFileName;
                    Log.WriteErrorLog("DownloadPerformanceHelpDeskZip : Path= " + strPath);
                    client.DownloadFileAsync(DownloadLink, strPath);
                    Log.WriteErrorLog("DownloadPerformanceHelpDeskZip - DownloadPath = " + strPath);

                }
                catch (WebException webex)
                {
                    if (nRetryCount != 2)
                    {
                        Log.WriteErrorLog("WebException while  DownloadPerformanceHelpDeskZip [" + webex.ToString() + "] nRetryCount : " + nRetryCount);
                        nRetryCount++;
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("Exception while DownloadPerformanceHelpDeskZip [" + ex.ToString() + "]");
                }
                // Any pass that did not hit a retriable WebException ends the loop, including a
                // successful start.
                break;
            }
        }
        /// <summary>
        /// H the download file completed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="AsyncCompletedEventArgs" /> instance containing the event data.</param>
        private void Client_DownloadPerformanceFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // On error, the classic download is started and the performance-failed event is
                // signaled, so either InstallCalvaBex or the waiting thread falls back to the
                // classic launcher.
                if (e.Error != null)
                {
                    Log.WriteErrorLog("Error while Client_DownloadFileCompleted  [" + e.Error.Message + "]" + Environment.NewLine + e.Error.InnerException);
                    if (sender is WebClient)
                    {
                        ((WebClient)sender).DownloadFileCompleted -= new AsyncCompletedEventHandler(Client_DownloadPerformanceFileCompleted);
                        ((WebClient)sender).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                    }
                    InitializeRPCOpener();
                    // InstallCalvaBex checks this flag if classic installation finishes later; the
                    // event below covers the case where it has already finished.
                    IsHelpDeskPerformanceViewerFailed = true;
                    // Opens or creates the global manual-reset event by name. Set leaves it
                    // signaled until the waiting thread resets it.
                    EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfFailedWait");
                    _event.Set();
                }
                else
                {
                    //Performance zip downloaded and Extraxted, initiate Application launcher to connect another HelpDesk Performance Exe

                    Log.WriteErrorLog("After Performance zip downloaded ");
                    // Extraction also launches the performance viewer when the host status allows,
                    // so that launch has already been attempted before InitializeRPCOpener runs
                    // below.
                    ExtractHelpdeskPerformaceZip();
                    if (sender is WebClient)
                    {
                        ((WebClient)sender).DownloadFileCompleted -= new AsyncCompletedEventHandler(Client_DownloadPerformanceFileCompleted);
                        ((WebClient)sender).DownloadProgressChanged -= new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                    }
                    Log.WriteErrorLog("ExtractHelpdeskPerformaceZip and Luanching Performance Completed");
                    Log.WriteErrorLog("Initiated HelpDesk Classic Download And Extract");
                    InitializeRPCOpener();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception while Client_DownloadFileCompleted  [" + ex.ToString() + "]");
            }
        }
        /// <summary>
        /// Extracts the helpdesk performace zip.
        /// </summary>
        public void ExtractHelpdeskPerformaceZip()
        {
            // Extracts into PerformanceExtractPath and, for host status "1" or "2", launches the
            // performance viewer; any other status shows the offline box instead. A failed
            // extraction or launch call marks the viewer as failed and signals the global failure
            // event, which leads to the classic fallback.
            try
            {
                try
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(DownloadPath + "\\" + PerformanceZipFileName, PerformanceExtractPath);
                    if (App.HostStatus == "1" || App.HostStatus == "2")
                    {
                        LaunchPerformance();
                    }
                    else
                    {
                        Log.WriteErrorLog("Remote Host in Offline State");
                        ShowHostOfflineMessageBox();
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteErrorLog("Exception @ Performance ZipFile ExtractToDirectory into path App.ApplicationPath [" + App.RPCInstallationPath + "]" + Environment.NewLine + ex.StackTrace);
                    IsHelpDeskPerformanceViewerFailed = true;
                    EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfFailedWait");
                    _event.Set();
                }
                Log.WriteErrorLog("App.ApplicationPath [" + App.RPCInstallationPath + "]");
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ ExtractPerformaceHelpdeskZip " + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        /// <summary>
        /// Launches the performance.
        /// </summary>
        public void LaunchPerformance()
        {
            // Admin users go through the embedded elevation helper, and others start the launcher
            // directly. If writing or starting the helper throws, the direct start is used
            // instead. A missing extract folder, or any exception including one from
            // IsUserInAdminGroup or the direct start, marks the viewer as failed and signals the
            // failure event.
            try
            {

                if (Directory.Exists(PerformanceExtractPath))
                {
                    if (IsUserInAdminGroup())
                    {
                        try
                        {
                            ExtractHDAppLauncherUACExeAndRun("HDAppLauncherUAC.exe");
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorLog("Exception @ HDAppLauncherUAC.exe " + ex.ToString());
                            LaunchPerformanceWithOutUAC();
                        }
                    }
                    else
                    {
                        LaunchPerformanceWithOutUAC();
                    }
                }
                else
                {
                    IsHelpDeskPerformanceViewerFailed = true;
                    EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfFailedWait");
                    _event.Set();
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ LaunchPerformance " + Environment.NewLine + ex.ProcessException() + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().Name);
                IsHelpDeskPerformanceViewerFailed = true;
                EventWaitHandle _event = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfFailedWait");
                _event.Set();
            }
        }

        /// <summary>
        /// Starts the performance launcher with arguments such as "appMode=viewer launchMode=start
        /// connectionId=42 systemMode=user", then opens the named-pipe connection. It does not wait
        /// for the process, and exceptions from Start propagate to the caller.
        /// </summary>
        private void LaunchPerformanceWithOutUAC()
        {
            Log.WriteErrorLog("LaunchPerformanceWithOut UAC Initiated ");
            string arguments = @"appMode=" + Enum.GetName(typeof(AppMode), AppMode.viewer) +
                " launchMode=" + Enum.GetName(typeof(LaunchMode), LaunchMode.start) +
                " connectionId=" + App.ConnectionID +
                " systemMode=" + Enum.GetName(typeof(SystemMode), SystemMode.user);
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = PerformanceExtractPath + PerformanceLauncherExeName;
            Log.WriteErrorLog("Launch " + PerformanceLauncherExeName);
            Log.WriteErrorLog("path " + startInfo.FileName);
            Log.WriteErrorLog("arguments " + arguments);
            Process p = new Process();
            p.StartInfo = startInfo;
            p.StartInfo.Arguments = arguments;

            p.Start();
            Log.WriteErrorLog("Launched Successfully  WithOut UAC " + PerformanceLauncherExeName);
            Log.WriteErrorLog("Before Initiate the Pipe Connection.");
            //Initiate the Named Pipe Connection
            ConnectToPipe();

        }
        /// <summary>
        /// Extracts the exe and run.
        /// </summary>
        /// <param name="exeName">Name of the exe.</param>
        public static void ExtractHDAppLauncherUACExeAndRun(string exeName)
        {
            // Writes the embedded helper's bytes into the classic install folder and starts the
            // file. FileMode.CreateNew throws if the file already exists; LaunchPerformance
            // catches that and switches to a direct launch without the helper.
            string folderPath = App.RPCInstallationPath;
            if (!System.IO.Directory.Exists(folderPath))
            {
                System.IO.Directory.CreateDirectory(folderPath);
            }

            String exePath = Path.Combine(folderPath, exeName);

            using (var file = new FileStream(exePath, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] resource = RenneRel.Properties.Resources.HDAppLauncherUAC;
                file.Write(resource, 0, resource.Length);
            }

            // Started with no arguments, and the call does not wait for the helper to finish.
            System.Diagnostics.Process.Start(exePath);
        }

        /// <summary>
        /// Connects to pipe.
        /// </summary>
        private void ConnectToPipe()
        {
            // Closes any earlier pipe client before creating a new one. On the first call
            // pipeClient is null, and the resulting exception is swallowed. The new client is
            // started with App.ConnectionID, and only after Start is its MessageNotify event wired
            // to its own onMessageRecieved handler.
            try
            {
                pipeClient.ClosePipe();
            }
            catch (Exception)
            { }
            pipeClient = new PipeConnectionHelper(this);
            pipeClient.Start(App.ConnectionID);

            pipeClient.MessageNotify += pipeClient.onMessageRecieved;
        }
        /// <summary>
        /// Closes the performance.
        /// </summary>
        public void ClosePerformance()
        {
            try
            {
                // Asks the performance launcher to stop by starting it again with "appMode=viewer
                // launchMode=stop". The folder comes from perfpath in PerformanceViewer.INI rather
                // than from the in-memory field. Failures are only logged.
                Log.WriteErrorLog("ClosePerformance Initiated ");
                IniFile renneRelIni = new IniFile(@"PerformanceViewer.INI", false);
                string perfPath = renneRelIni.Read("perfpath", "Path");
                string arguments = @"appMode=" + Enum.GetName(typeof(AppMode), AppMode.viewer) +
               " launchMode=" + Enum.GetName(typeof(LaunchMode), LaunchMode.stop);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = perfPath + PerformanceLauncherExeName;
                Log.WriteErrorLog("Launch " + PerformanceLauncherExeName);
                Log.WriteErrorLog("path " + startInfo.FileName);
                Log.WriteErrorLog("arguments " + arguments);
                Process p = new Process();
                p.StartInfo = startInfo;
                p.StartInfo.Arguments = arguments;
                p.Start();
                Log.WriteErrorLog("Launched Successfully " + PerformanceLauncherExeName);
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ ClosePerformance " + Environment.NewLine + ex.ProcessException() + Environment.NewLine + System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
        }
        /// <summary>
        /// Returns whether the current user belongs to Administrators, even when the process runs
        /// with a filtered token, because for a limited token the linked elevated token is checked
        /// instead. Native failures become Win32Exception and are not caught here, while the
        /// finally block frees tokens and buffers on every path.
        /// </summary>
        internal static bool IsUserInAdminGroup()
        {
            bool fInAdminGroup = false;
            SafeTokenHandle hToken = null;
            SafeTokenHandle hTokenToCheck = null;
            IntPtr pElevationType = IntPtr.Zero;
            IntPtr pLinkedToken = IntPtr.Zero;
            int cbSize = 0;

            try
            {
                // Open the access token of the current process for query and duplicate.
                if (!NativeMethod.OpenProcessToken(Process.GetCurrentProcess().Handle, NativeMethod.TOKEN_QUERY | NativeMethod.TOKEN_DUPLICATE, out hToken))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Determine whether system is running Windows Vista or later (major version >= 6) 
                // because they support linked tokens, but previous versions (major version < 6) do not.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // Running Windows Vista or later (major version >= 6). 
                    // Determine token type: limited, elevated, or default. 

                    // Allocate a buffer for the elevation type information.
                    cbSize = sizeof(int);
                    pElevationType = Marshal.AllocHGlobal(cbSize);
                    if (pElevationType == IntPtr.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());

                    // Retrieve token elevation type information.
                    if (!NativeMethod.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenElevationType, pElevationType, cbSize, out cbSize))
                        throw new Win32Exception(Marshal.GetLastWin32Error());

                    // Marshal the TOKEN_ELEVATION_TYPE enum from native to .NET.
                    TOKEN_ELEVATION_TYPE elevType = (TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(pElevationType);

                    // If limited, get the linked elevated token for further check.
                    // #define TokenElevationTypeLimited 3
                    if (elevType == TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited)
                    {
                        // Allocate a buffer for the linked token.
                        cbSize = IntPtr.Size;
                        pLinkedToken = Marshal.AllocHGlobal(cbSize);
                        if (pLinkedToken == IntPtr.Zero)
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        // Get the linked token.
                        if (!NativeMethod.GetTokenInformation(hToken, TOKEN_INFORMATION_CLASS.TokenLinkedToken, pLinkedToken, cbSize, out cbSize))
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        // Marshal the linked token value from native to .NET.
                        IntPtr hLinkedToken = Marshal.ReadIntPtr(pLinkedToken);
                        // Wrapping the linked token in an owning handle lets the finally block
                        // close it.
                        hTokenToCheck = new SafeTokenHandle(hLinkedToken);
                    }
                }

                // CheckTokenMembership requires an impersonation token. If we just got a linked token, 
                // it already is an impersonation token.  If we didn't get a linked token, 
                // duplicate the original into an impersonation token for CheckTokenMembership.
                if (hTokenToCheck == null && !NativeMethod.DuplicateToken(hToken, SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, out hTokenToCheck))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Check if the token to be checked contains admin SID.
                // http://msdn.microsoft.com/en-us/library/aa376389(VS.85).aspx:
                // To determine whether a SID is enabled in a token, that is, whether it has the SE_GROUP_ENABLED attribute, 
                // call CheckTokenMembership with the SID to check and the token that was returned by the GetTokenInformation function. 
                // CheckTokenMembership checks if the SID is enabled in the token.
                WindowsIdentity id = new WindowsIdentity(hTokenToCheck.DangerousGetHandle());
                WindowsPrincipal principal = new WindowsPrincipal(id);

                fInAdminGroup = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            finally
            {
                // Centralized cleanup for all allocated resources.
                if (hToken != null)
                {
                    hToken.Close();
                    hToken = null;
                }
                if (hTokenToCheck != null)
                {
                    hTokenToCheck.Close();
                    hTokenToCheck = null;
                }
                if (pElevationType != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pElevationType);
                    pElevationType = IntPtr.Zero;
                }
                if (pLinkedToken != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pLinkedToken);
                    pLinkedToken = IntPtr.Zero;
                }
            }

            return fInAdminGroup;
        }


        // Wait for Performance Failed Event. If event fired we will launch default HelpDesk Viewer
        /// <summary>
        /// Waits for performance failed event.
        /// </summary>
        private void WaitForPerformanceFailedEvent()
        {
            // The outer loop retries opening the event after a one-second pause. nRetryCount
            // reaches 5 on the fifth failure, so there are at most five tries before the thread
            // gives up.
            int nRetryCount = 0;
            while (true)
            {
                try
                {
                    EventWaitHandle _eventPerfFailed = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfFailedWait");

                    while (true)
                    {
                        try
                        {
                            Log.WriteErrorLog("HelpDeskPerfFailedWait: Waiting");

                            // Blocks with no timeout. The manual-reset event is reset right after
                            // waking, so the next pass waits again instead of returning at once.
                            _eventPerfFailed.WaitOne();
                            _eventPerfFailed.Reset();
                            if (!IsEventRaised)
                            {
                                IsEventRaised = true;
                                Log.WriteErrorLog("HelpDeskPerfFailedWait event Received");
                                // Before classic installation finishes, nothing more happens here.
                                // When the failed flag was set along with the event,
                                // InstallCalvaBex sees it and launches the classic viewer itself.
                                if (IsClassicInstallationSuccess)
                                {
                                    if (App.HostStatus == "1" || App.HostStatus == "2")
                                    {
                                        LauchHelpDeskLauncher(App.ApiResult);
                                    }
                                    else
                                    {
                                        Log.WriteErrorLog("Remote Host in Offline State - Classic Event");
                                        ShowHostOfflineMessageBox();
                                    }
                                }
                            }
                            else
                            {
                                Log.WriteErrorLog("Event already raised - PFE");
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            // An aborted thread closes its handle and leaves both loops.
                            _eventPerfFailed.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorLog("Exception at WaitForPerformanceFailedEvent: " + ex.Message);
                        }
                    }
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Thread.Sleep(1000);
                    nRetryCount++;
                    Log.WriteErrorLog("Exception while creating WaitForPerformanceFailedEvent (" + nRetryCount + ") at WaitForPerformanceFailedEvent: " + ex.Message);
                    if (nRetryCount < 5)
                        continue;
                    else
                        break;
                }
            }
        }

        // Wait for the performance viewer's success or failure result. On failure we will launch default HelpDesk Viewer
        private void WaitForPerfSuccessOrFailureFromUACEvent()
        {
            // Same retry scheme as the failure thread: at most five attempts to open the event,
            // one second apart.
            int nRetryCount = 0;
            while (true)
            {
                try
                {
                    // The event carries no result itself. After a signal, the result is read from
                    // PerfSuccessOrFailFromUAC in RPCSettings.ini.
                    EventWaitHandle PerformanceSucessOrFailureEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\HelpDeskPerfSuccessOrFailWaitEvent");

                    while (true)
                    {
                        try
                        {
                            Log.WriteErrorLog("HelpDeskPerfSuccessOrFailFromUACEvent: Waiting");

                            PerformanceSucessOrFailureEvent.WaitOne();
                            PerformanceSucessOrFailureEvent.Reset();
                            if (!IsEventRaised)
                            {
                                IsEventRaised = true;
                                Log.WriteErrorLog("HelpDeskPerfSuccessOrFailFromUACEvent event Received");
                                IniFile RPCComIni = new IniFile("RPCSettings.ini", false);
                                PerfSuccessOrFailFromUAC = RPCComIni.Read("PerfSuccessOrFailFromUAC", "General Settings");
                                // A "true" result first closes Am on the UI thread, through the
                                // window stored by InitializePerformaceViewer.
                                if (PerfSuccessOrFailFromUAC == "true")
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        try
                                        {
                                            objMainWindow.Am.Close();
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    });
                                }
                                // With classic installation done, "true" exits the process and any
                                // other value falls back to the classic launcher or the offline
                                // box. Without it, the result is stored in a flag for
                                // InstallCalvaBex, and a value other than "true" or "false" sets
                                // neither flag.
                                if (IsClassicInstallationSuccess)
                                {
                                    if (PerfSuccessOrFailFromUAC.ToLower() == "true")
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            Environment.Exit(0);
                                            Application.Current.Shutdown();
                                        });
                                    }
                                    else
                                    {
                                        if (App.HostStatus == "1" || App.HostStatus == "2")
                                        {
                                            LauchHelpDeskLauncher(App.ApiResult);
                                        }
                                        else
                                        {

                                            Log.WriteErrorLog("Remote Host in Offline State - Classic Event");
                                            ShowHostOfflineMessageBox();


                                        }
                                    }
                                }
                                else
                                {
                                    if (PerfSuccessOrFailFromUAC == "false")
                                    {
                                        IsHelpDeskPerformanceViewerFailed = true;
                                    }
                                    else if (PerfSuccessOrFailFromUAC == "true")
                                    {
                                        IsPerformanceViewerConnectionSuccess = true;
                                    }
                                }
                            }
                            else
                            {
                                Log.WriteErrorLog("Event already raised - SOF");
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            PerformanceSucessOrFailureEvent.Close();
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteErrorLog("Exception at WaitForPerformanceFailedEvent: " + ex.Message);
                        }
                    }
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Thread.Sleep(1000);
                    nRetryCount++;
                    Log.WriteErrorLog("Exception while creating HelpDeskPerfSuccessOrFailWaitEvent  (" + nRetryCount + ") at HelpDeskPerfSuccessOrFailWaitEvent: " + ex.Message);
                    if (nRetryCount < 5)
                        continue;
                    else
                        break;
                }
            }
        }


        /// <summary>
        /// Show returns immediately instead of waiting for the box to close, so callers such as
        /// InstallCalvaBex carry on and may still end the process afterwards.
        /// </summary>
        public void ShowHostOfflineMessageBox()
        {
            try
            {
                HostOfflineStateMessageBox hostOfflineState = new HostOfflineStateMessageBox(this);
                hostOfflineState.Show();
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception  @ ShowHostOfflineMessageBox" + ex.ToString());
            }
        }



        #endregion
    }
}
