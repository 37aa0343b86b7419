/*
 * Runs one VNC viewer session as a separate process and follows its state through a named pipe.
 * ConnectAsync opens a message-mode pipe server under a new GUID, starts a background reader on
 * it, launches the viewer with the same GUID, and waits up to 30 seconds for the reader to report
 * a handled message. The reader turns "TYPE:MESSAGE" frames into calls to HandleMessageAsync,
 * which sets clientState; connectSuccess and connectMessage carry the outcome back to
 * ConnectAsync. The watchdog, reader errors, exit and exception messages and process exit all end
 * in Close, which unregisters from VNCClientManager and releases the token source, pipe and
 * process.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Siemens.Welrator.Hmi.RDA.RDACore.VNCClients
{
    /// <summary>
    /// Result of ConnectAsync: Success with a null Error, or a failure with a user-facing or
    /// exception message.
    /// </summary>
    public class ConnectResult
    {
        public ConnectResult(bool success, string error)
        {
            Success = success;
            Error = error;
        }

        public bool Success
        {
            get;
        }
        public string Error
        {
            get;
        }
    }

    public class VNCClient
    {
        /// <summary>
        /// Codes sent after "EXCEPTION:". Member names are parsed from that text and also used as
        /// resource keys through ToString(), so renaming one changes both the parse and the message
        /// lookup. Enum.TryParse also accepts the numeric value, so "3" maps to
        /// CONNECTION_TIMED_OUT.
        /// </summary>
        private enum VNCExceptions
        { 
            CONNECTION_CLOSED = 0,
            ERROR_DURING_AUTHENTICATION = 1,
            ERROR_CREATING_SOCKET = 2,
            CONNECTION_TIMED_OUT = 3,
            CLIENT_LIST_OVERFLOW = 4,
            FAILED_TO_CONNECT_TO_SERVER = 5,
            FAILED_TO_GET_SERVER_ADDRESS = 6,
            FAILED_TO_CREATE_EVENT = 7,
            SOCKET_ERROR_WHILE_READING = 8,
            SOCKET_ERROR_WHILE_WRITING = 9,
            REQUESTED_BUFFER_SIZE_IS_TOO_BIG = 10,
            REQUESTED_ZLIB_BUFFER_SIZE_IS_TOO_BIG= 11
        }

        /// <summary>
        /// States sent after "STATE:". INITIATED marks the session connected, EXIT ends it, and the
        /// pipe reader drops INITIATING before it reaches HandleMessageAsync.
        /// </summary>
        private enum VNCStates
        { 
            INITIATED = 0,
            EXIT = 1,
            INITIATING = 2
        }

        private const string CLIENT_PATH = "./VNC/VNCClient.exe";
        private VNCClientManager manager;
        private VNCClientState clientState;
        private DateTime lastHeartBeatTime;
        private NamedPipeServerStream pipeServerStream;
        private CancellationTokenSource receiveMsgTokenSource;
        private Process smartClient;
        private string identity;
        private bool isLocal;
        /// <summary>
        /// Seconds; used both as the connect wait limit and as the heartbeat age at which the
        /// watchdog closes a connected session.
        /// </summary>
        private const int TIMEOUT = 30;

        /// <summary>
        /// Written by the pipe reader task and read by ConnectAsync after the connect event fires;
        /// connectMessage keeps only the first message of an attempt.
        /// </summary>
        private bool connectSuccess;
        private string connectMessageType;
        private string connectMessage;
        /// <summary>
        /// True while ConnectAsync runs, so HandleMessageAsync skips user notifications and
        /// ConnectAsync reports the failure through its result instead.
        /// </summary>
        private bool isLogining;

        internal VNCClient(VNCClientManager manager,string identity, bool isLocal)
        {
            this.manager = manager;
            clientState = VNCClientState.DisConnected;
            this.identity = identity;
            this.isLocal = isLocal;
        }

        public VNCClientState State
        {
            get 
            {
                return clientState;
            }
        }

        public bool IsLocal
        {
            get
            {
                return isLocal;
            }
        }

        /// <summary>
        /// Failures come back as a result instead of an exception. After a timeout or cancellation
        /// connectSuccess stays false, so the failure path below runs.
        /// </summary>
        public async Task<ConnectResult> ConnectAsync(string ip, string password, string port, string option, CancellationToken cancellationToken = default)
        {
            // Only a Connected client is refused; a disconnected instance is reused for a new
            // attempt.
            if (clientState == VNCClientState.Connected) 
            {
                return new ConnectResult(false, VNCClientTextResource.ALREADY_CONNECT);
            }
            // Reset before the reader starts, so the first message of this attempt is recorded and
            // not one left from an earlier attempt.
            isLogining = true;
            connectSuccess = false;
            connectMessageType = string.Empty;
            connectMessage = string.Empty;
            ManualResetEvent connectManualResetEvent = null;
            try
            {
                // Drops any pipe, token source and viewer process left from an earlier attempt,
                // without unregistering from the manager.
                ReleaseResources();
                Guid pipeGuid = Guid.NewGuid();
                string idStr = pipeGuid.ToString().ToUpperInvariant();

                // The same GUID string goes to the viewer as /id. The pipe allows up to 20 server
                // instances and has 1024-byte buffers, matching the reader's frame size.
                pipeServerStream = new NamedPipeServerStream("SLAVNC_" + idStr, PipeDirection.InOut, 20, PipeTransmissionMode.Message, PipeOptions.WriteThrough, 1024, 1024);
                receiveMsgTokenSource = new CancellationTokenSource();
                connectManualResetEvent = new ManualResetEvent(false);

                // Awaiting a StartNew of an async lambda only waits until the reader reaches its
                // first await, so this returns while the pipe is still listening, and the viewer
                // is started after that.
                await WaitForPipeClientAsync(connectManualResetEvent, ip);
                StartVNCClient(ip, password, port, option, idStr);
                
                // Blocks a pool thread until the reader signals, the caller cancels or 30 seconds
                // pass; the WaitAny result is ignored. Example: the viewer never writes, so the
                // wait ends after 30 s, Close runs, and the empty connectMessage matches no branch
                // below and ends in CONNECT_FAILED.
                await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { connectManualResetEvent, cancellationToken.WaitHandle }, TimeSpan.FromSeconds(TIMEOUT)));
                string identityName = isLocal ? VNCClientTextResource.LOCAL_DEVICE_IDENTITY_NAME : VNCClientTextResource.REMOTE_DEVICE_IDENTITY_NAME;

                if (connectSuccess)
                {
                    // Watchdog: every 5 seconds it closes a connected session whose
                    // lastHeartBeatTime, stamped when INITIATED arrives, is more than TIMEOUT old.
                    // It stops once ReleaseResources cancels or nulls receiveMsgTokenSource.
                    // Awaiting StartNew only waits for the first Task.Delay, so the method returns
                    // at once.
                    await Task.Factory.StartNew(async () => 
                    {
                        while (receiveMsgTokenSource != null && !receiveMsgTokenSource.IsCancellationRequested)
                        {
                            if (DateTime.UtcNow - lastHeartBeatTime > TimeSpan.FromSeconds(TIMEOUT) && clientState == VNCClientState.Connected)
                            {
                                string deviceUnresponsiveMsg = string.Format(VNCClientTextResource.DEVICE_UNRESPONSIVE, identityName, isLocal ? ip : identity);
                                LogMessageHelper.Instance.WriteMessage(isLocal, LogTypeEnum.Info, deviceUnresponsiveMsg, "", true);
                                Close();
                            }
                            await Task.Delay(TimeSpan.FromSeconds(5));
                        }
                    });

                    return new ConnectResult(true, null);
                }
                else
                {
                    // This covers timeout, cancellation and a first message that did not set
                    // Connected.
                    Close();
                }
                string result = string.Empty;
                // A case-sensitive parse of the first message; a match selects the resource string
                // of that name, which is filled with the device kind and its IP (local) or
                // identity (remote).
                if (Enum.TryParse(connectMessage, out VNCExceptions exception))
                {
                    result = string.Format(VNCClientTextResource.ResourceManager.GetString(exception.ToString()), identityName, isLocal ? ip : identity);
                }
                else if (connectMessage.Contains("password check failed", StringComparison.OrdinalIgnoreCase)
                    || connectMessage.Contains("Authentication failed", StringComparison.OrdinalIgnoreCase))
                {
                    result = VNCClientTextResource.PASSWORD_INCORRECT;
                }
                else if (connectMessage.Contains("No authentication mode is registered", StringComparison.OrdinalIgnoreCase))
                {
                    result = VNCClientTextResource.NO_AUTHENTICATION_MODE;
                }
                else if (connectMessage.Contains("Connection denied, please retry in", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "Connection denied, please retry in 5 minutes." loses the leading
                    // phrase by its length, then the dot and spaces, leaving "5 minutes".
                    // "minutes" is replaced before "minute" so no stray "s" is left. Because the
                    // phrase is cut by length, it is expected at the start of the message.
                    string time = connectMessage.Substring("Connection denied, please retry in".Length).TrimEnd('.').Trim();
                    time = time.Replace("minutes", VNCClientTextResource.TIME_MINUTES).Replace("minute", VNCClientTextResource.TIME_MINUTES).Replace("seconds", VNCClientTextResource.TIME_SECONDS);
                    result = string.Format(VNCClientTextResource.CONNECTION_DENIED, time);
                }
                else
                {
                    result = string.Format(VNCClientTextResource.CONNECT_FAILED, isLocal ? ip : identity);
                }
                return new ConnectResult(false, result);
            }
            catch (Exception ex)
            {
                // Covers failures such as pipe creation, process start, or a null password
                // reaching Encoding.GetBytes.
                LogFileHelper.Instance.WriteLog(isLocal, ex, "");
                Close();
                return new ConnectResult(false, ex.Message);
            }
            finally
            {
                // Disposing closes the event's handle; the reader checks for this, so later
                // messages stop signaling it.
                if (connectManualResetEvent != null)
                {
                    connectManualResetEvent.Dispose();
                    connectManualResetEvent = null;
                }
                isLogining = false;
            }
        }

        /// <summary>
        /// Asks the viewer to quit by writing ASCII "exit" to a connected pipe. Write errors are
        /// only logged, and the client is marked disconnected and closed in every case.
        /// </summary>
        public async Task DisConnectAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                byte[] buffer = Encoding.ASCII.GetBytes("exit");
                if (pipeServerStream?.IsConnected == true)
                {
                    await pipeServerStream?.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                string message = "Disconnect vnc connection failed！The device is " + identity + " The message is :" + ex.ToString() + "\ntrace:" + ex.StackTrace;
                LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Error, message);
            }
            finally
            {
                clientState = VNCClientState.DisConnected;
                Close();
            }
        }

        /// <summary>
        /// Runs synchronously. Only STATE and EXCEPTION messages whose text parses
        /// case-insensitively as a member have any effect, and other input is ignored. The reader
        /// still signals the connect event after any handled message.
        /// </summary>
        private Task HandleMessageAsync(string messageType, string message, string ip)
        {
            string identityName = isLocal ? VNCClientTextResource.LOCAL_DEVICE_IDENTITY_NAME : VNCClientTextResource.REMOTE_DEVICE_IDENTITY_NAME;
            if (string.Equals(messageType, "STATE") && Enum.TryParse(message, true, out VNCStates state))
            {
                if (state == VNCStates.INITIATED)
                {
                    clientState = VNCClientState.Connected;
                    // The watchdog measures the session's age from this time.
                    lastHeartBeatTime = DateTime.UtcNow;
                }
                else if (state == VNCStates.EXIT)
                {
                    clientState = VNCClientState.DisConnected;
                    Close();
                    string connectClosedMsg = string.Format(VNCClientTextResource.CONNECTION_CLOSED, identityName, isLocal ? ip : identity);
                    if (!isLogining)
                    {
                        LogMessageHelper.Instance.WriteMessage(isLocal, LogTypeEnum.Info, connectClosedMsg, connectClosedMsg, true);
                    }
                }
            }
            else if (string.Equals(messageType, "EXCEPTION") && Enum.TryParse(message, true, out VNCExceptions exception))
            {
                Close();
                string result = string.Empty;
                // Six codes use the resource string of the same name, socket read and write errors
                // show as a closed connection, and the socket-creation, event and buffer-size
                // codes show as a failed connection.
                switch (exception)
                {
                    case VNCExceptions.CONNECTION_CLOSED:
                    case VNCExceptions.ERROR_DURING_AUTHENTICATION:
                    case VNCExceptions.CONNECTION_TIMED_OUT:
                    case VNCExceptions.CLIENT_LIST_OVERFLOW:
                    case VNCExceptions.FAILED_TO_CONNECT_TO_SERVER:
                    case VNCExceptions.FAILED_TO_GET_SERVER_ADDRESS:
                        {
                            result = VNCClientTextResource.ResourceManager.GetString(exception.ToString());
                            break;
                        }
                    case VNCExceptions.SOCKET_ERROR_WHILE_READING:
                    case VNCExceptions.SOCKET_ERROR_WHILE_WRITING:
                        {
                            result = VNCClientTextResource.CONNECTION_CLOSED;
                            break;
                        }
                    default:
                        {
                            result = VNCClientTextResource.FAILED_TO_CONNECT_TO_SERVER;
                            break;
                        }
                }
                LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Error, "Received the exception code from vnc client! the exception code is " + exception.ToString());
                if (!string.IsNullOrEmpty(result))
                {
                    result = string.Format(result, identityName, isLocal ? ip : identity);
                    if (!isLogining)
                    {
                        LogMessageHelper.Instance.WriteMessage(isLocal, LogTypeEnum.Info, result, result, true);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Raised on a thread-pool thread because EnableRaisingEvents is set. It reports to the log
        /// file only, not to the user.
        /// </summary>
        private void SmartClientProcess_Exited(object sender, EventArgs e)
        {
            Close();
            string message = string.Empty;
            string identityName = isLocal ? VNCClientTextResource.LOCAL_DEVICE_IDENTITY_NAME : VNCClientTextResource.REMOTE_DEVICE_IDENTITY_NAME;
            message = string.Format(VNCClientTextResource.CONNECTION_CLOSED, identityName, identity);
            LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Info, message);
        }

        /// <summary>
        /// Can run several times from different paths. TryRemove ignores a missing key, and
        /// ReleaseResources skips fields that are already null.
        /// </summary>
        private void Close()
        {
            clientState = VNCClientState.DisConnected;
            manager.Remove(identity);
            ReleaseResources();
        }

        /// <summary>
        /// Each resource is released in its own try block, so a failure in one still disposes the
        /// rest, and each field is nulled afterwards. Cancelling first tells the reader loop and
        /// the watchdog to stop before the pipe goes away.
        /// </summary>
        private void ReleaseResources()
        {
            try
            {
                receiveMsgTokenSource?.Cancel(false);
            }
            catch (Exception ex)
            {
                LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Warning, "Token cancel failed！The message is :" + ex.ToString() + "\ntrace:" + ex.StackTrace);
            }
            finally
            {
                receiveMsgTokenSource?.Dispose();
                receiveMsgTokenSource = null;
            }
            try
            {
                pipeServerStream?.Disconnect();
            }
            catch (Exception ex)
            {
                LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Warning, "Pipe line disconnect failed！The message is :" + ex.ToString() + "\ntrace:" + ex.StackTrace);
            }
            finally
            {
                pipeServerStream?.Dispose();
                pipeServerStream = null;
            }
            try
            {
                smartClient?.Kill();
            }
            catch (Exception ex)
            {
                LogFileHelper.Instance.WriteLog(isLocal, LogTypeEnum.Warning, "Kill smartClient failed！The message is :" + ex.ToString() + "\ntrace:" + ex.StackTrace);
            }
            finally
            {
                smartClient?.Dispose();
                smartClient = null;
            }

        }

        /// <summary>
        /// Waits for the viewer to connect, then reads one message per frame until it is cancelled,
        /// the pipe disconnects or a read or parse fails; each of these also closes the session.
        /// The token is captured once because ReleaseResources later nulls the field.
        /// </summary>
        private Task WaitForPipeClientAsync(ManualResetEvent connectResetEvent, string ip)
        {
            return Task.Factory.StartNew(async () =>
            {
                CancellationToken cancelToken = receiveMsgTokenSource.Token;
                await pipeServerStream.WaitForConnectionAsync(cancelToken);
                while (!cancelToken.IsCancellationRequested)
                {
                    if (pipeServerStream?.IsConnected == true)
                    {
                        byte[] frame = new byte[1024];
                        try
                        {
                            int length = await pipeServerStream.ReadAsync(frame, 0, frame.Length);
                            if (length > 0)
                            {
                                string messageStr = Encoding.ASCII.GetString(frame, 0, length);
                                // Example: "STATE:INITIATED\0" splits into "STATE", "INITIATED"
                                // and ""; trailing NUL characters become empty parts that are
                                // never read.
                                string[] messageStrs = messageStr.Split(new char[] { ':', '\0' });
                                string messageType = messageStrs[0].Trim();
                                string message = messageStrs[1].Trim();

                                // Skipped without signaling, so ConnectAsync keeps waiting for the
                                // next message.
                                if (message == VNCStates.INITIATING.ToString())
                                {
                                    continue;
                                }
                                await HandleMessageAsync(messageType, message, ip);
                                // Only while ConnectAsync still holds the open event.
                                // connectSuccess follows the latest state, but connectMessage
                                // keeps the first text.
                                if (connectResetEvent != null && !connectResetEvent.SafeWaitHandle.IsClosed)
                                {
                                    connectSuccess = (clientState == VNCClientState.Connected);
                                    if (string.IsNullOrEmpty(connectMessage))
                                    {
                                        connectMessageType = messageType;
                                        connectMessage = message;
                                    }
                                    connectResetEvent.Set();
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            LogFileHelper.Instance.WriteLog(isLocal, ex, "");
                            Close();
                            break;
                        }
                    }
                    else
                    {
                        Close();
                        break;
                    }
                }
            });
        }

        private void StartVNCClient(string ip, string password, string port, string option, string idStr)
        {
            // Example: option "low" for a remote device gives "ip:port /password <Base64> /id
            // <GUID> /notoolbar /fitwindow /restricted /devicecode <identity> /encoding tight
            // /compresslevel 1 /quality 1". The password is Base64 of its UTF-8 bytes, which has
            // no spaces, so it stays one argument.
            string arguments = $"{ip}:{port} /password {Convert.ToBase64String(Encoding.UTF8.GetBytes(password))} /id {idStr} /notoolbar /fitwindow /restricted ";
            if (!isLocal)
            {
                arguments += $"/devicecode {identity} ";
            }
            if (string.Equals(option, "high", StringComparison.OrdinalIgnoreCase))
            {
                arguments += "/encoding hextile /quality 6";
            }
            else if (string.Equals(option,"low", StringComparison.OrdinalIgnoreCase))
            {
                arguments += "/encoding tight /compresslevel 1 /quality 1";
            }
            else
            {
                // Any option other than "high" or "low", null included, ends here.
                arguments += "/encoding tight /quality 6";
            }

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = CLIENT_PATH,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };
            smartClient = new Process();
            // Required for Exited to be raised. The handler is attached before Start so that an
            // early exit is not missed.
            smartClient.EnableRaisingEvents = true;
            smartClient.StartInfo = startInfo;
            smartClient.Exited += SmartClientProcess_Exited;
            smartClient.Start();
        }
    }
}
