/*
 * Connects to the local named pipe "RPC_DEEP_INTEGRATION_PIPE_" plus a connection id on its own
 * thread, reads newline-delimited status messages and turns them into a single success or failure
 * result. Start launches the thread, ConnectToPipe connects with a 20-second timeout, and ReadPipe
 * passes each non-blank line to MessageNotify. onMessageRecieved maps a status code to a result.
 * RaiseEventForSuccessOrFailure writes the result to RPCSettings.ini, signals a global named
 * event, and ends the process unless an owner window was supplied. ClosePipe sets the shared exit
 * flag first, so a read that stops because of the close is not reported as a failure.
 */
using System;
using System.IO;
using System.Threading;
using System.IO.Pipes;
namespace HDAppLauncherUAC
{
    /// <summary>
    /// One instance owns one pipe client and its reader thread; the exit flag and the client are
    /// shared between that thread and the caller's thread.
    /// </summary>
    public class PipeConnectionHelper
    {
        /// <summary>
        /// Set by ClosePipe and read by the reader thread; it tells a requested shutdown apart from
        /// a dropped connection.
        /// </summary>
        volatile bool IsPipeThreadExit;
        CancellationTokenSource pipeToken = new CancellationTokenSource();
        /// <summary>
        /// Created on the reader thread and closed and nulled by ClosePipe, which may run on
        /// another thread.
        /// </summary>
        volatile NamedPipeClientStream Client;
        // The launcher's window when the launcher reads the pipe itself; null in the helper.
        System.Windows.Window owner;
        private const string pipName = "RPC_DEEP_INTEGRATION_PIPE";
        /// <summary>
        /// Getting the Received Message from Codec
        /// </summary>
        public Action<string> MessageNotify { get; set; }
        public PipeConnectionHelper()
        {
        }
        /// <summary>
        /// In the launcher: the result is reported to the launcher's own waiter, and the launcher keeps running.
        /// </summary>
        public PipeConnectionHelper(System.Windows.Window owner)
        {
            this.owner = owner;
        }
        public void Start(string connectionID)
        {
            IsPipeThreadExit = false;
            // Example: connection id "42" gives the pipe name "RPC_DEEP_INTEGRATION_PIPE_42". The
            // thread is not marked as a background thread.
            Thread thread = new Thread(() => ConnectToPipe(pipName + "_" + connectionID));
            thread.Start();
        }
        private void ConnectToPipe(string pipeName)
        {
            try
            {
                Log.WriteErrorLog("Start Connecting pipe");
                try
                {
                    Client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Blocks this thread for at most 20000 ms while waiting for the server end to
                    // become available.
                    Client.Connect(20000);
                    Log.WriteErrorLog("After pipe connect");
                }
                catch (TimeoutException ex)
                {
                    Log.WriteErrorLog("TimeoutException @ connectToPipe [" + ex + "]");
                    try
                    {
                        Client.Close();
                    }
                    catch (Exception e)
                    {
                        Log.WriteErrorLog("Exception @ Client Close [" + e.ToString() + "]");
                    }

                    // A timeout counts as a failure, which in the helper ends the process.
                    RaiseEventForSuccessOrFailure(false);
                    return;
                }
                if (Client.IsConnected)
                {
                    Log.WriteErrorLog("Codec Pipe Connection Success");
                    ReadPipe();
                }
                else
                {
                    try
                    {
                        // If Connect returns without a connection, the client is closed and no
                        // result is reported.
                        Client.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteErrorLog("Exception @ Client Close at RPCPerformancePipe [" + ex.ToString() + "]");
                    }
                }

            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ connectToPipe  at Pipe [" + ex.ToString() + "]");
                // Any other error while setting up the connection is also reported as a failure.
                RaiseEventForSuccessOrFailure(false);
            }
        }
        private void ReadPipe()
        {
            try
            {
                StreamReader reader = new StreamReader(Client);
                // ReadLine returns null at end of stream, which counts as blank here, so the loop
                // sleeps 10 ms and then stops when IsConnected turns false. MessageNotify must be
                // set before Start; otherwise the first non-blank line throws and the catch below
                // reports a failure.
                while (!IsPipeThreadExit && Client.IsConnected)
                {
                    string receviedData = reader.ReadLine();
                    if (!string.IsNullOrWhiteSpace(receviedData))
                        MessageNotify.Invoke(receviedData);
                    else
                        Thread.Sleep(10);
                }
                // A loop that ends because the server disconnected, and not because ClosePipe ran,
                // counts as a failure.
                if (!IsPipeThreadExit && !Client.IsConnected)
                {
                    Log.WriteErrorLog("Thread not exited but connection closed so retry @ readPipe ");
                    RaiseEventForSuccessOrFailure(false);
                }
                    
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ ReadPipe  [" + ex.ToString() + "]");
                // Closing the stream from ClosePipe can make the blocked read throw; the exit flag
                // keeps that case from being reported as a failure.
                if (!IsPipeThreadExit)
                    RaiseEventForSuccessOrFailure(false);
            }
        }

        public void ClosePipe()
        {
            try
            {
                // The flag is set before the client is closed so the reader thread sees it when
                // its read fails.
                IsPipeThreadExit = true;
                if (Client != null)
                {
                    pipeToken.Cancel();
                    Client.Close();
                    Client = null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ closePipe  [" + ex.ToString() + "]");
            }
        }

        public bool IsPipeConnected()
        {
            try
            {
                // While Client is null the access throws; the exception is logged and the method
                // returns false.
                return Client.IsConnected;
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ IsPipeConnected [" + ex.ToString() + "]");
            }
            return false;
        }

        /// <summary>
        /// Expects messages of the form "status|macID", where the part after the first '|' is used
        /// only for logging. Example: "1004|AB12" parses to ConnectionSuccess and reports success.
        /// </summary>
        public void onMessageRecieved(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(message))
                {
                    Log.WriteErrorLog("onMessageRecieved Codec - empty string received");
                    return;
                }

                string[] msgToken = message.Split('|');
                string macID = string.Empty;
                if (msgToken.Length > 1)
                {
                    macID = msgToken[1];
                }
                // A status that is neither a member name nor a defined number makes Enum.Parse
                // throw; the catch logs it and no result is reported.
                ConnectionProgressStatus connStatusType = (ConnectionProgressStatus)Enum.Parse(typeof(ConnectionProgressStatus), msgToken[0]);
                Log.WriteErrorLog("onMessageRecieved Codec, MAC ID: " + macID + ", status Type: " + connStatusType.ToString() + ", protocol: " + msgToken[0]);

                switch (connStatusType)
                {
                    // Only this status reports success. The failure cases below end the wait, and
                    // every other status leaves the result pending.
                    case ConnectionProgressStatus.ConnectionSuccess:
                        {
                            RaiseEventForSuccessOrFailure(true);
                        }
                        break;

                    // InvalidToken is code 1016 and is reported as a failure.
                    case ConnectionProgressStatus.InvalidToken:
                        {
                            Log.WriteErrorLog("Received 1016 for Password Change from Performance Viewer - Ignore");
                            RaiseEventForSuccessOrFailure(false);
                        }
                        break;
                    case ConnectionProgressStatus.HostNotReady:
                    case ConnectionProgressStatus.BrokerNotReady:
                    case ConnectionProgressStatus.SwitchToRegularAsNoSuchHost:
                    case ConnectionProgressStatus.HostInConnectionStateAsHostOffine:
                    case ConnectionProgressStatus.Codec30TimeOutSwitchToRegular:
                    case ConnectionProgressStatus.CodecWebsocketNotReadySwitchToRegular:
                    case ConnectionProgressStatus.CodecInvalidTokenErrorSwitchToRegular:
                        {
                            RaiseEventForSuccessOrFailure(false);
                        }
                        break;

                    case ConnectionProgressStatus.Connecting:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.Authenticating:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.AuthenticationCancelled:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.AuthenticationSuccess:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.SendErrorReportStarted:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.PreviousErrorReportRequestInProgress:
                        {
                        }
                        break;

                    case ConnectionProgressStatus.Codecnoerrorreportstoupload:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.CodecErrorreportsendingfailed:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.Codecpercentage:
                        {

                        }
                        break;

                    case ConnectionProgressStatus.Codecuploadpath:
                        {

                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteErrorLog("Exception @ onMessageRecieved(): " + ex.ToString());
            }

        }
        /// <summary>
        /// If Connection success then value=true, else false.
        /// Read from Event("HelpDeskPerfSuccessOrFailWaitEvent") in launcher to know the Broker Connection Success/Failure.
        /// </summary>
        public void RaiseEventForSuccessOrFailure(bool SuccessOrFail)
        {
            // Writes "true" or "false" under the key PerfSuccessOrFailFromUAC in "General
            // Settings" before signaling, so a process woken by the event can read the value at
            // once.
            IniFile Ini = new IniFile("RPCSettings.ini", false);

            Ini.Write("PerfSuccessOrFailFromUAC", SuccessOrFail.ToString().ToLower(), "General Settings");
            // Opens the event if it already exists or creates it. The "Global\" prefix makes the
            // name visible across sessions, and manual reset keeps it signaled until it is reset,
            // so a waiter that starts later still sees it.
            EventWaitHandle PerfSuccessOrFailWaitEventGlobal = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\HelpDeskPerfSuccessOrFailWaitEvent");
            PerfSuccessOrFailWaitEventGlobal.Set();
            Log.WriteErrorLog("HelpDeskPerfSuccessOrFailWaitEvent Set [PerfSuccessOrFailFromUAC value]= " + SuccessOrFail.ToString());
            // Waits 100 ms before returning or exiting.
            Thread.Sleep(100);
            if (owner != null)
                return;
            // Without an owner window, Environment.Exit(0) ends the whole process here, including
            // the reader thread.
            Environment.Exit(0);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
