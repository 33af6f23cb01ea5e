/*
 * Starts a separate viewer executable with administrator-mode arguments, then waits on a named
 * pipe for its connection result and reports that result to another process. OnStartup reads a
 * connection id from an INI file under dataPath and passes that id both on the viewer's command
 * line and to PipeConnectionHelper, which uses it to name the pipe. Each step writes a timestamped
 * line through Log.WriteErrorLog into a size-capped text file. The two enums list the numeric
 * codes used in pipe messages: ConnectionProgressStatus runs from 1000 upward and
 * CalvaBexPerformanceCommand from 1017 upward.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Windows;
namespace HDAppLauncherUAC
{
    /// <summary>
    /// The elevated helper: no window; starts the performance viewer as admin and reports its result.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Base folder for both the INI file and the log folder: the per-user local application
        /// data folder with "\Temp" appended.
        /// </summary>
        public static string dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Temp";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The same connection id is passed to the viewer and used to name the pipe, so both
            // sides meet on one pipe name.
            IniFile ini = new IniFile(dataPath + @"\HelpDeskPerformanceViewer\" + @"PerformanceViewer.INI", true);
            string connectionId = ini.Read("ConnectionID", "Connection_ID");
            PipeConnectionHelper pipeClient = new PipeConnectionHelper();
            try
            {
                string arguments = "appMode=viewer launchMode=start connectionId=" + connectionId + " systemMode=admin";
                Log.WriteErrorLog("Launch HelpDeskPerformanceLauncher.exe arguments " + arguments);
                // The executable path is the INI "perfpath" value with the file name appended
                // directly, so that value must already end with a path separator.
                Process.Start(new ProcessStartInfo(ini.Read("perfpath", "Path") + "HelpDeskPerformanceLauncher.exe", arguments));
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ Launch HelpDeskPerformanceLauncher.exe [" + ex.ToString() + "]");
                // With no owner window, reporting a result ends the process, so a failed launch
                // never reaches the pipe setup below.
                pipeClient.RaiseEventForSuccessOrFailure(false);
            }
            // The handler is attached before Start because the reader thread invokes MessageNotify
            // for each line it reads.
            pipeClient.MessageNotify += pipeClient.onMessageRecieved;
            pipeClient.Start(connectionId);
        }
    }
    /// <summary>
    /// Appends one line per call to HDAppLauncherUACLog.txt in the "HelpDesk Viewer" folder and
    /// swallows every exception, so logging never stops the caller.
    /// </summary>
    public static class Log
    {
        public static void WriteErrorLog(string sMessage)
        {
            try
            {
                StreamWriter sw = null;
                try
                {
                    // The log folder is created only when dataPath itself exists, and the current
                    // user is then given full control of the new folder.
                    if (Directory.Exists(App.dataPath))
                    {
                        if (!Directory.Exists(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer")))
                        {
                            Directory.CreateDirectory(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer"));
                            DirectorySecurity logPathDirSecurity = Directory.GetAccessControl(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer"));
                            logPathDirSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                            Directory.SetAccessControl(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer"), logPathDirSecurity);
                        }
                    }

                    // If the folder or the log file is a reparse point, nothing is written for
                    // this call.
                    if (IsReparsePoint(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer")) ||
                        IsReparsePoint(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer", "HDAppLauncherUACLog.txt")))
                    {
                        return;
                    }

                    if (!System.IO.File.Exists(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer", "HDAppLauncherUACLog.txt")))
                    {

                        sw = new StreamWriter(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer", "HDAppLauncherUACLog.txt"));
                    }
                    else
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer", "HDAppLauncherUACLog.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                            {
                                // if the size of the log file is more than one meg, then we copy the last half meg
                                // out and rewrite the file
                                if (fs != null)
                                {
                                    // Once the file exceeds 1048576 bytes, only its last 524288
                                    // bytes are kept. Example: a 1,200,000-byte file is read from
                                    // offset 675,712 to its end, truncated to zero and refilled
                                    // with those 524,288 bytes, and the new line is then appended.
                                    if (fs.Length > 1048576)
                                    {
                                        // Half a Meg - Keep the trace small... not sure what acceptable size should
                                        // be.
                                        int bufferSz = 1024 * 512;
                                        using (MemoryStream ms = new MemoryStream(bufferSz))
                                        {
                                            fs.Seek(-bufferSz, SeekOrigin.End);
                                            byte[] buffer = new byte[bufferSz];
                                            fs.Read(buffer, 0, bufferSz);
                                            ms.Write(buffer, 0, bufferSz);
                                            fs.SetLength(0);
                                            ms.WriteTo(fs);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                        sw = System.IO.File.AppendText(System.IO.Path.Combine(App.dataPath, "HelpDesk Viewer", "HDAppLauncherUACLog.txt"));
                    }

                    // The timestamp uses a 12-hour clock with milliseconds and AM/PM, for example
                    // "03-05-2024 02:07:09.123 PM".
                    sw.WriteLine("Data Time: " + DateTime.Now.ToString("MM-dd-yyyy hh:mm:ss.fff tt") + " --> " + sMessage);
                }
                catch (Exception) { }
                if (sw != null)
                    sw.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns false for a path that exists neither as a file nor as a folder, so a log file
        /// that has not been created yet does not block writing.
        /// </summary>
        private static bool IsReparsePoint(string path)
        {
            if (!System.IO.File.Exists(path) && !Directory.Exists(path))
                return false;
            return (System.IO.File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
    }
    /// <summary>
    /// Values count up from 1000 in declaration order, so ConnectionSuccess is 1004 and
    /// InvalidToken is 1016. A pipe message's first field may hold either the number or the member
    /// name.
    /// </summary>
    public enum ConnectionProgressStatus
    {
        Connecting = 1000,
        Authenticating,
        AuthenticationCancelled,
        AuthenticationSuccess,
        ConnectionSuccess,
        WaitingforthePermission,
        PermissionDenied,
        PermissionGranted,
        SetStartTime,
        ConnectionType,
        ChatStarted,
        ChatClosed,
        FTUStarted,
        FTUClosed,
        CodecClosed,
        ConnectionFlowUpdate,
        InvalidToken,
        HostNotReady,
        BrokerNotReady,
        FTUErrorLogOffState,
        SwitchToRegularAsNoSuchHost,
        PreviousConnectionRequestInProgress,
        PreviousHostConnectionExits,
        HostInConnectionStateAsHostOffine,
        HostConnectionRequestReceived,
        PreviousFTRequestInProgress,
        FTInSessiont,
        PreviousChatRequestInProgress,
        Codec30TimeOutSwitchToRegular,
        CodecWebsocketNotReadySwitchToRegular,
        CodecInvalidTokenErrorSwitchToRegular,
        SendErrorReportStarted,
        PreviousErrorReportRequestInProgress,
        Codecnoerrorreportstoupload,
        CodecErrorreportsendingfailed,
        Codecpercentage,
        Codecuploadpath
    }
    /// <summary>
    /// Values count up from 1017, so CancelFTConnection is 1025.
    /// </summary>
    public enum CalvaBexPerformanceCommand
    {
        ConnectToHost = 1017,
        ExitApp,
        ConnectToChat,
        ConnectToFTU,
        Restart,
        RestartSafeMode,
        CancelConnection,
        SendErrorReport,
        CancelFTConnection
    }
}
