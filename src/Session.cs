using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Norbenor.Transfer
{
    /// <summary>Base class for File and Directory throughput test session</summary>
    public abstract class Session
    {
        #region Member-Data

        /// <summary>An ID for the client</summary>
        protected internal string id;

        /// <summary>Index of this process among the transfer processes</summary>
        protected internal int processIndex = 1;

        /// <summary>Unique identifier</summary>
        protected internal Guid xferId;
        /// <summary>Transfer retry id</summary>
        protected internal int xferRetry;

        /// <summary>Number of processes, main and subprocesses</summary>
        protected internal int nbProcesses = 1;

        /// <summary>Maintains the state of the Transfer Session</summary>
        protected internal SessionState state;

        /// <summary>List of registered listeners</summary>
        protected internal ArrayList _listenersList = new ArrayList();

        /// <summary>Server/Client Block read information</summary>
        protected internal string BlockInfo = "";

        /// <summary>Code value</summary>
        protected internal string Code = "";

        /// <summary>User string</summary>
        protected internal string Cookie = "";

        /// <summary>Adaptive transfer behavior</summary>
        protected internal Policy Adaptive;

        /// <summary>Error Description</summary>
        protected internal string errDescription = "";

        /// <summary>Direction</summary>
        protected internal string Direction = "";

        /// <summary>Server/Client Disk read information</summary>
        protected internal string DiskInfo = "";

        /// <summary>Elapsed time</summary>
        protected internal ulong ElapsedUsec;

        /// <summary>Encrypted or unencrypted data</summary>
        protected internal bool Encryption;

        /// <summary>Measured throughput</summary>
        protected internal uint BWMeasurement;

        /// <summary>Roundtrip Delay</summary>
        protected internal uint Delay;

        /// <summary>Operation</summary>
        protected internal string Operation = "";

        /// <summary>Remote host name or IP</summary>
        protected internal string Host = "";

        ///<summary>Passsword use for SSH authentication</summary>
        protected internal string Password = "";

        ///<summary>Bytes writtin so far</summary>
        protected internal ulong FileBytes;

        /// <summary>Human readable progress bar</summary>
        protected internal string Progress = "";

        ///<summary>Query being made</summary>
        protected internal string Query = "";

        ///<summary>Response for the query</summary>
        protected internal string QueryResponse = "";

        ///<summary>Bytes transferred so far</summary>
        protected internal ulong TransferBytes;

        ///<summary>Priority of the session</summary>
        protected internal uint priority;

        ///<summary>Service Level</summary>
        protected internal string ServiceLevel = "";

        ///<summary>Bandwidth limit, if set</summary>
        protected internal ulong bandwidthCapKbps;

        ///<summary>Session Id of the SSH Session</summary>
        protected internal string SessionId = "";

        ///<summary>Size of File</summary>
        protected internal string Size = "";

        ///<summary>Starting offset of File</summary>
        protected internal string StartByte = "";

        ///<summary>Transfer Token</summary>
        protected internal string Token = "";
        ///<summary>User of SSH Session</summary>
        protected internal string User = "";

        ///<summary>Server/Client version</summary>
        protected internal string version = "";

        /// <summary>Transfer direction</summary>
        protected internal bool IsUpload = true;

        /// <summary>Path of the transfer manifest file</summary>
        protected internal string manifestFilePath = "";

        /// <summary>First time flag</summary>
        protected bool firstTime = true;

        /// <summary>How many files to transfer, before starting to transfer</summary>
        protected internal ulong preTransferFiles;

        /// <summary>How many bytes to transfer, before starting to transfer</summary>
        protected internal ulong preTransferBytes;
        /// <summary>Error Code</summary>
        protected internal int errNum;

        internal bool IsRemote;
        internal bool IsOtherInitiated;

        /// <summary>Minimum transfer rate</summary>
        protected internal ulong minimumRateKbps;

        /// <summary>Round trip time in milliseconds</summary>
        protected internal int rttMs;

        ///<summary>At this rate if no congestion</summary> 
        protected internal ulong targetRateKbps;

        /// <summary>Between START and current state</summary>
        protected internal long totalElapsedMs;

        ///<summary>Lost Bytes</summary> 
        protected internal ulong totalLostBytes;

        /// <summary>Port used by ascp</summary>
        protected internal uint udpPort;

        //Total  info

        ///<summary>Total number of files failed</summary>
        protected internal ulong filesFailed;

        ///<summary>Total number of files completed</summary>
        protected internal ulong filesComplete;

        /// <summary>Partial mgmt messages, that are not terminated by "\n\n" are accumulated in
        /// this buffer, until a termination is received</summary>
        protected string msgBuffer;

        /// <summary>Channel belonging to the current client Fasp Session </summary>
        private Socket writeSocket;

        /// <summary>Job Order</summary>
        protected internal JobOrder _order;

        /// <summary>Start time, in milliseconds since the system started (System.Environment.TickCount)</summary>
        private int _startTime;

        //Debugging
        /// <summary>Enable or disable debugging for this transfer</summary>
        protected bool debugEnabled;

        //Persistent session support
        /// <summary>Does this session support session reuse?</summary>
        protected bool persistent;

        ///<summary>Is this session no more accepting adding more paths?</summary>
        protected bool persistentSessionLocked;

        //Transfer manifest status

        /// <summary>How many source files have been attempted?</summary>
        protected int transfersAttempted;

        /// <summary>Number of source files that have failed to transfer</summary>
        protected int transfersFailed;

        /// <summary>Number of source files that have passed</summary>
        protected int transfersPassed;

        /// <summary>Number of source files that have been skipped</summary>
        protected int transfersSkipped;

        /// <summary>Number of source paths scanned</summary>
        protected int sourcePathsScanAttempted;

        /// <summary>Number of source paths that failed scanning</summary>
        protected int sourcePathsScanFailed;

        /// <summary>Number of source paths which are irregular (e.g. special file)</summary>
        protected int sourcePathsScanIrregular;

        /// <summary>Number of source paths excluded from transfer</summary>
        protected int sourcePathsScanExcluded;

        ///<summary>Map to store transfer time statistics related to specific transfer</summary>
        protected JObject tags;

        /// <summary>Path MTU</summary>
        protected int pmtu;

        #endregion

        #region Constructors

        /// <summary> Constructor </summary>
        protected Session(JobOrder order, string jobId, bool debug)
        {
            _order = order;
            id = jobId;
            debugEnabled = debug;
            _startTime = System.Environment.TickCount;
        }

        /// <summary>
        /// Use for persistent mode, where the order is not known at construction time
        /// </summary>
        /// <param name="debug"></param>
        protected Session(bool debug)
        {
            _startTime = System.Environment.TickCount;
            debugEnabled = debug;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Launch of the transfer
        /// </summary>
        internal virtual void start(int port)
        {
        }

        /// <summary>
        /// Creates the FASP socket connection and the FASP message and
        /// formats the message before sending it to the ascp process to
        /// modifiy the transfer rate. 
        /// <para/>
        /// Can only be used for a file transfer session.
        /// </summary>
        /// <param name="targetRate">The desired target rate in Kbps.  0 sets the rate to Full.</param>
        /// <param name="minimumRate">Minimum transfer rate</param>
        /// <param name="policy">Transfer policy: FAIR, FIXED, HIGH or LOW</param>
        public virtual void setRate(int targetRate, int minimumRate, Policy policy)
        {
            Logger.Log(TraceEventType.Information, id + " - Setting rate parameters. target=" + targetRate + " minimum=" + minimumRate + " policy=" + policy);
            if (state == SessionState.FINISHED)
            {
                throw new FaspManagerException("Rate Change Failed: Transfer already completed");
            }

            // The socket is assigned only after the client connects to the management port. Before
            // that, rate changes are rejected.
            if (writeSocket != null)
            {
                FaspMessage message = new FaspMessage(id);
                message.setType("RATE");
                message.addField("Rate", targetRate.ToString());
                message.addField("MinRate", minimumRate.ToString());
                message.addField("Adaptive", PolicyHelper.getMgmtValue(policy));
                if (!sendMgmtMessage(message.constructMessage()))
                {
                    throw new FaspManagerException("Rate Change Failed: the message could not be sent");
                }
            }
            else
            {
                throw new FaspManagerException("\nTransfer has not started yet. It is too early to change the rate. ");
            }
        }

        /// <summary>
        /// Adds a TransferListener
        /// </summary>
        /// <param name="listener">The <see cref="TransferListener"/></param>
        public void addListener(TransferListener listener)
        {
            _listenersList.Add(listener);
        }

        /// <summary>
        /// Removes a <see cref="TransferListener"/>
        /// </summary>
        /// <param name="listener"></param>
        public void removeListener(TransferListener listener)
        {
            _listenersList.Remove(listener);
        }

        /// <summary>
        /// Closes the current client socket connection to the ascp process
        /// </summary>
        public void close()
        {
            // Closing the socket also triggers crash handling, which raises SESSION_ERROR unless
            // the session is already FINISHED. Throws NullReferenceException if no socket was set.
            writeSocket.Close();
            handleAscpCrash();
        }//close

        /// <summary>Cancels the file transfer session.</summary>
        /// <exception cref="FaspManagerException"></exception>
        public virtual void cancel()
        {
            Logger.Log(TraceEventType.Information, id + " - Cancelling the session");
            terminate();
        }

        /// <summary>Closes the file transfer session. 
        /// Can be used only for persistent transfers</summary>
        /// <exception cref="FaspManagerException"></exception> 
        public virtual void stop()
        {
            if (_order == null || !_order.getXferParams().persist)
            {
                throw new FaspManagerException("Not a persistent session. Use cancelTransfer");
            }
            Logger.Log(TraceEventType.Information, id + " - Stopping the session");
            terminate();
        }

        /// <summary>Terminates the file transfer session.</summary>
        /// <exception cref="FaspManagerException"></exception>
        public virtual void terminate()
        {
            Logger.Log(TraceEventType.Information, id + " - Terminating the session");

            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                // Ending an already-finished session is only logged and not treated as an error.
                // stopWhenIdle throws in the same case.
                Logger.Log(TraceEventType.Warning, "Transfer already completed. Cannot terminate it anymore.");
                return;
            }

            if (writeSocket != null)
            {
                FaspMessage message = new FaspMessage(id);
                // A persistent session is ended with DONE and a normal one with CANCEL.
                if (_order != null && _order.getXferParams().persist)
                {
                    message.setType("DONE");
                }
                else
                {
                    message.setType("CANCEL");
                }
                if (!sendMgmtMessage(message.constructMessage()))
                {
                    throw new FaspManagerException("The message could not be sent to the client.");
                }
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to terminate the job.");
            }
        }

        /// <summary>Stops the file transfer session after current job(s) is(are) complete. 
        /// Can be used only for persistent session mode.</summary>
        ///<exception cref="FaspManagerException"></exception>
        public virtual void stopWhenIdle()
        {
            Logger.Log(TraceEventType.Information, id + " - Stopping the session with 'linger' option");

            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot stop it anymore.");
            }

            if (writeSocket != null)
            {
                FaspMessage message = new FaspMessage(id);
                message.setType("DONE");
                message.addField("Operation", "Linger");
                if (!sendMgmtMessage(message.constructMessage()))
                {
                    throw new FaspManagerException("The message could not be sent to the client.");
                }
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to stop the job.");
            }

            // The lock is set once DONE/Linger has been sent.
            persistentSessionLocked = true;
        }

        public bool isFinished()
        {
            return (state == SessionState.FAILED || state == SessionState.FINISHED);
        }

        /// <summary>Gets the secret identifying the session. 
        /// This must be reported in all support requests (bug reports, help desk etc.)</summary>
        public string getId()
        {
            return id;
        }

        ////////////////////////////////////////////////////////////////
        /// Gets the Id of the transfer session. This is used with ///
        /// the cancel and start methods of the FaspManager class ///
        ////////////////////////////////////////////////////////////////
        /// <returns>A <see cref="System.Guid">System.Guid</see> </returns>
        public Guid getXferId()
        {
            return xferId;
        }

        protected internal void setXferId(Guid xferId)
        {
            this.xferId = xferId;
        }

        public int getXferRetry()
        {
            return xferRetry;
        }

        protected internal void setXferRetry(int xferRetry)
        {
            this.xferRetry = xferRetry;
        }

        public int getProcessIndex()
        {
            return processIndex;
        }

        protected internal void setProcessIndex(int processIndex)
        {
            this.processIndex = processIndex;
        }

        public int getNbProcesses()
        {
            return nbProcesses;
        }

        protected internal void setNbProcesses(int nbProcesses)
        {
            this.nbProcesses = nbProcesses;
        }

        public long getTotalTransferredBytes()
        {
            // Convert.ToInt64 throws OverflowException if the byte count exceeds long.MaxValue.
            return Convert.ToInt64(TransferBytes);
        }

        protected internal Socket getWriteSocket()
        {
            return writeSocket;
        }

        /// <summary>Session id for the SSH session</summary>
        public string getSessionId()
        {
            return SessionId;
        }

        /// <summary>Cookie value (used by telephony application) </summary>			
        public string getCookie()
        {
            return Cookie;
        }

        protected internal void setWriteSocket(Socket writeSocket)
        {
            this.writeSocket = writeSocket;
        }

        /// <summary>Processes the management message returned from the file transfer session.</summary>
        /// <param name="message">the management message</param>
        protected internal virtual void processReadData(String message)
        {
        }

        /// <summary>Sends the management message to Ascp and formats the message based on FASP management message protocol.</summary>
        /// <param name="msg">A <see cref="System.String">management message</see> to send over the management port to the ascp process.</param>
        /// <returns>true if the message was sent, false if sending failed</returns>
        protected virtual bool sendMgmtMessage(string msg)
        {
            // Encoding is strict UTF-8 without a byte order mark; a string with invalid surrogates
            // throws instead of being sent altered.
            byte[] byData = new UTF8Encoding(false, true).GetBytes(msg);

            try
            {
                // Socket and disposal failures are logged and turned into a false return, on which
                // the callers in this file throw FaspManagerException.
                writeSocket.Send(byData);

            }
            catch (SocketException exc)
            {
                Logger.Log(TraceEventType.Error, " - Failed sending the management message. " + exc.Message);
                return false;
            }
            catch (ObjectDisposedException exc2)
            {
                Logger.Log(TraceEventType.Error, id + " - Failed sending the management message. " + exc2.Message);
                return false;
            }
            return true;
        } // sendMgmtMessage

        /// <summary>Gets the bandwidth cap.</summary>
        public ulong getBandwidthCapKbps()
        {
            return bandwidthCapKbps;
        }

        /// <summary>Gets the error description.</summary>
        public string getErrDescription()
        {
            return errDescription;
        }

        /// <summary> Gets the error code.</summary>
        public int getErrCode()
        {
            return errNum;
        }

        /// <summary>Gets the remote server host</summary>
        public string getHost()
        {
            return Host;
        }

        /// <summary>Gets the minumum rate.</summary>
        public ulong getMinumumRateKbps()
        {
            return minimumRateKbps;
        }

        /// <summary>Gets the policy.</summary>
        public Policy getPolicy()
        {
            return Adaptive;
        }

        /// <summary>Gets the rtt in milliseconds.</summary>
        public int getRttMs()
        {
            // This returns the Delay value from the client's messages, not the rttMs field.
            return Convert.ToInt32(Delay);
        }

        /// <summary>Gets the time the session started.</summary>
        public int getStartTime()
        {
            return _startTime;
        }

        /// <summary>Gets the state of the transfer.</summary>
        public SessionState getState()
        {
            return state;
        }

        /// <summary>Gets the target rate.</summary>
        public ulong getTargetRateKbps()
        {
            return targetRateKbps;
        }

        /// <summary>Gets the token.</summary>
        public string getToken()
        {
            return Token;
        }

        /// <summary>Gets the total elapsed time in milliseconds.</summary>
        public long getTotalElapsedMs()
        {
            // ElapsedUsec is the microsecond value from the client's messages.
            return Convert.ToInt64(ElapsedUsec / 1000);
        }

        /// <summary>Gets the total lost bytes.</summary>
        public ulong getTotalLostBytes()
        {
            return totalLostBytes;
        }

        /// <summary>Gets the total written bytes.</summary>
        public ulong getTotalWrittenBytes()
        {
            return FileBytes;
        }

        /// <summary>Gets the user.</summary>
        public string getUser()
        {
            return User;
        }

        /// <summary>Gets the UDP port.</summary>
        public uint getUdpPort()
        {
            return udpPort;
        }

        /// <summary>Is Remote used</summary>
        public bool isRemote()
        {
            return IsRemote;
        }

        /// <summary>Is this session involves an upload</summary>
        public bool isUpload()
        {
            return IsUpload;
        }

        ///////////////////////////////////////////////////////////////////////////////
        /// Sets the Cookie value (used by telephony application) ///
        ///////////////////////////////////////////////////////////////////////////////
        /// <param name="userCookie">User cookie option</param>
        public void setCookie(string userCookie)
        {
            Cookie = userCookie;
        }

        /// <summary>Sets the user string.</summary>
        /// <param name="userStr">the user string</param>
        public void setUserStr(string userStr)
        {
            id = userStr;
        }

        ///////////////////////////////////////////////////////////////////////////////
        /// Adds a new source to an existing session ///
        /// This method is only useful in persistent transfer mode ///
        ///////////////////////////////////////////////////////////////////////////////
        /// <param name="sourcePath">A <see cref="System.String">A Source path </see>of the Server-side Files</param>
        /// <param name="destPath">A <see cref="System.String">A Destination path</see> of the Client-side Files</param>
        /// <param name="startByte"> Source file start byte</param>
        /// <param name="endByte"> Source file end byte</param>
        public void addSource(string sourcePath, string destPath, long startByte, long endByte)
        {
            Logger.Log(TraceEventType.Information, id + " - adding source: " + sourcePath + " dest: " + destPath);

            // The persistent flag checked here comes from setPersistent, while stop and terminate
            // read the order's persist setting instead.
            if (!persistent)
            {
                throw new FaspManagerException("Cannot add source path to a non persistent session");
            }

            if (state == SessionState.FINISHED || state == SessionState.FAILED)
            {
                throw new FaspManagerException("Transfer already completed. Cannot add path.");
            }

            if (writeSocket != null)
            {
                FaspMessage message = new FaspMessage(id);
                message.setType("START");
                message.addField("Source", sourcePath);
                message.addField("Destination", destPath);

                // A bound of zero is left empty in the pair. Examples: start 100 and end 0 give
                // "100:", start 0 and end 500 give ":500". With both zero the field is not sent.
                if (startByte != 0 || endByte != 0)
                {
                    string startEndBytePair = "";
                    startEndBytePair += startByte == 0 ? "" : startByte.ToString();
                    startEndBytePair += ":";
                    startEndBytePair += endByte == 0 ? "" : endByte.ToString();
                    message.addField("FileBytes", startEndBytePair);
                }

                if (!sendMgmtMessage(message.constructMessage()))
                {
                    throw new FaspManagerException("The message could not be sent to the client.");
                }
            }
            else
            {
                throw new FaspManagerException("The channel has not been connected. It is too early to add source path to the job.");
            }
        }

        public void setPersistent(bool persistent)
        {
            this.persistent = persistent;
        }

        public bool getPersistentSessionLocked()
        {
            return persistentSessionLocked;
        }

        //Abstract method to be implemented by subclass on what to do when ascp crashes
        public abstract void handleAscpCrash();

        #endregion

    } // Session

    /// <summary>A Fasp File Transfer Session</summary>
    /// <remarks> A Fasp File Transfer Session</remarks>
    public class FileTransferSession : Session
    {
        //State of the parser

        /// <summary>Whether the message being processed names a file not seen before</summary>
        private bool _newFileObserved;
        /// <summary>Table of all the files from last session</summary>
        private Hashtable _fileStatsList = new Hashtable();

        /// <summary>A pointer to temporary storage of file data, in Progress..</summary>
        private FileStats tempActiveFileStats;

        //Points to the current file the session is working on

        /// <summary>Current FileStats object(for file being transferred)</summary>
        private FileStats currentFileStats;

        /// <summary>The Type of the management message being processed</summary>
        private string currMsgType;

        /// <summary>Remote host destination path</summary>
        private string Destination = "";

        /// <summary>Start time of the FTS</summary>
        private DateTime startTime;

        /// <summary>
        /// Local host source path</summary>
        private string Source = "";

        //Backreference to parent FM - for doing cleanup on session complete

        /// <summary>The FaspManager owning this session</summary>
        private FaspManager _fm;

        #region Constructors

        /// <summary>
        /// Use in persistent mode
        /// </summary>
        /// <param name="debugEnabled"></param>
        public FileTransferSession(bool debugEnabled) : base(debugEnabled)
        {
            Operation = "Transfer";
            startTime = DateTime.Now;
        }

        ////////////////////////////////////////////////////////////////////
        /// Creates the File Transfer Session object.		         ///
        ////////////////////////////////////////////////////////////////////
        /// <param name="order">The <see cref="JobOrder"> Order</see>.</param>
        /// <param name="listener">The <see cref="FileTransferListener"/>.</param>
        public FileTransferSession(JobOrder order, FileTransferListener listener, string jobId, bool debugEnabled) : base(order, jobId, debugEnabled)
        {
            if (listener != null)
            {
                Logger.Log(TraceEventType.Verbose, id + " - Adding a job listener");
                addListener(listener);
            }
            Operation = "Transfer";
            startTime = DateTime.Now;
            state = SessionState.SUBMITTED;
        }

        #endregion

        #region Methods

        /// <summary>Sets the parent FaspManager</summary>
        /// <param name="fm">the FaspManager owning this session</param>
        internal void setFM(FaspManager fm)
        {
            _fm = fm;
        }

        public static string EscapeArguments(params string[] args)
        {
            StringBuilder arguments = new StringBuilder();
            // See http://msdn.microsoft.com/en-us/library/system.diagnostics.processstartinfo.arguments.aspx
            Regex needsQuotes = new Regex(@"\s|""");
            // NUL, CR and LF cannot be carried in a Windows command line, so such arguments are
            // rejected.
            Regex unsafeChars = new Regex(@"[\x00\n\r]");
            // Matches each run of backslashes that is followed by a quote or by the end of the
            // string. Those backslashes are doubled, and a quote is escaped as \" so it stays
            // inside the quoted argument. Example: a\b" c\ becomes "a\b\" c\\" .
            Regex escape = new Regex(@"(\\*)(""|$)");

            // A null array produces an empty string.
            for (int carg = 0; args != null && carg < args.Length; carg++)
            {
                if (args[carg] == null)
                {
                    throw new ArgumentNullException("args[" + carg + "]");
                }
                if (unsafeChars.IsMatch(args[carg]))
                {
                    throw new ArgumentOutOfRangeException(paramName: "args[" + carg + "]");
                }

                // An empty argument must be written as "" or it would vanish from the command
                // line.
                if (args[carg] == string.Empty)
                {
                    arguments.Append("\"\"");
                }
                else if (!needsQuotes.IsMatch(args[carg]))
                {
                    arguments.Append(args[carg]);
                }
                else
                {
                    arguments.Append('"');
                    arguments.Append(escape.Replace(args[carg], m =>
                       m.Groups[1].Value + m.Groups[1].Value +
                       (m.Groups[2].Value == "\"" ? "\\\"" : "")
                    ));
                    arguments.Append('"');
                }

                if (carg + 1 < args.Length)
                {
                    arguments.Append(' ');
                }
            }

            return arguments.ToString();
        }

        internal override void start(int mgmtPort)
        {
            try
            {

                List<string> argsForAscp = new List<string>();

                //Append -C option
                if (nbProcesses > 1)
                {
                    argsForAscp.Add("-C");
                    argsForAscp.Add(processIndex + ":" + nbProcesses);
                }

                // An environment variable overrides the management port. When it is unset,
                // Int32.Parse(null) throws and the error is logged, so the port passed in is kept.
                string altManagementPortStr = System.Environment.GetEnvironmentVariable("norbenor.altManagementPort");
                try
                {
                    mgmtPort = Int32.Parse(altManagementPortStr);
                }
                catch (Exception ex)
                {
                    Logger.Log(TraceEventType.Error, "Invalid: not setting the alternative management port: " + altManagementPortStr + " ex:" + ex);
                }

                // Append -M option 
                argsForAscp.Add("-M" + mgmtPort);

                //Append -D (debug) option
                if (debugEnabled)
                {
                    argsForAscp.Add("-DD");
                }

                //Append Session Id
                argsForAscp.Add("-u");
                argsForAscp.Add(id);
                // The session id is passed before the order's own arguments.
                argsForAscp.AddRange(_order.buildCommand(xferId, xferRetry));

                ProcessStartInfo pi = new ProcessStartInfo();
                pi.CreateNoWindow = true;
                // All arguments go through EscapeArguments so that paths with spaces or quotes
                // reach the client process as single arguments.
                pi.Arguments = EscapeArguments(argsForAscp.ToArray());
                pi.FileName = Environment.getFaspScpPath();
                // UseShellExecute must be false for standard error redirection and for the
                // environment variables below to take effect.
                pi.UseShellExecute = false;
                pi.RedirectStandardError = true;
                // Set the remote password
                string password;
                if (_order.isUpload())
                {
                    // The password comes from the remote side: the destination for an upload and
                    // the source for a download. The cast throws if that side is not a
                    // RemoteFileLocation.
                    password = ((RemoteFileLocation)_order.getDestination()).getPassword();
                }
                else
                {
                    password = ((RemoteFileLocation)_order.getSource()).getPassword();
                }

                // Credentials are passed through the child's environment, not its command line, so
                // they do not appear in the logged arguments.
                pi.EnvironmentVariables.Add("NORBENOR_SCP_PASS", password);
                // set cookie if avaiable
                if (_order.getXferParams().cookie != null && _order.getXferParams().cookie.Length > 0)
                {                     
                    pi.EnvironmentVariables.Add("NORBENOR_SCP_COOKIE", _order.getXferParams().cookie);
                }
                // set token if available
                if (_order.getXferParams().token != null && _order.getXferParams().token.Length > 0)
                {
                    pi.EnvironmentVariables.Add("NORBENOR_SCP_TOKEN", _order.getXferParams().token);
                }

                //Content protection
                if (_order.getXferParams().contentProtectionPassphrase != null)
                {
                    pi.EnvironmentVariables.Add("NORBENOR_SCP_FILEPASS", _order.getXferParams().contentProtectionPassphrase);
                }

                Logger.Log(TraceEventType.Information, id + " - Launching  " + pi.FileName + " " + pi.Arguments);
                try
                {
                    // The returned object is not kept; it watches the process on its own thread
                    // and deletes the temp file when the process exits.
                    new TempFileDeleter(Process.Start(pi), _order.getSource().TempFileName, this);
                }
                catch (Exception exc)
                {
                    throw new FaspManagerException("SessionID: " + id + "Failed to start the transfer. Check Environment::NorbenorScpPath", exc);
                }
            }
            catch (Exception e)
            {
                // Any failure before or during launch deletes the order's temp file, since no
                // watcher will exist to delete it.
                File.Delete(_order.getSource().TempFileName);
                // "throw e" resets the stack trace of the original exception.
                throw e;
            }
        } //start

        /// <summary>The name of the File currently in context (last parsed message)</summary>
        public string getCurrentFile()
        {
            if (currentFileStats == null)
            {
                return null;
            }
            else
            {
                return currentFileStats.name;
            }
        }

        public override void handleAscpCrash()
        {
            // Only FINISHED short-circuits. A FAILED session still raises SESSION_ERROR, which is
            // what the exit watcher relies on after it sets FAILED.
            if (state == SessionState.FINISHED)
            { // Nothing to do
                return;
            }

            if (currentFileStats != null && currentFileStats.state == FileState.TRANSFERRING)
            {
                //Ascp crashed while transferring the file. So mark it as FAILED
                currentFileStats.state = FileState.FAILED;
                // The error code and description are fixed values used for a file that was
                // interrupted when the client process ended.
                currentFileStats.errCode = 11;
                currentFileStats.errDescription = "Internal error";
            }

            //Let the user know the ascp process has crashed. This is to signal transfer complete
            invokeListener(TransferEvent.SESSION_ERROR);
        }

        /// <summary>Notify each listener, by invoking the corresponding call back function</summary>
        /// <param name="evnt">The transfer event which caused this callback</param>
        protected virtual void invokeListener(TransferEvent evnt)
        {
            // Listeners are copied first so a callback can add or remove listeners without
            // changing the collection being iterated.
            var transferListeners = new ArrayList(_listenersList);

            SessionStats sessionStats = getSessionStats();
            Logger.Log(TraceEventType.Verbose, id + " - Invoking listeners. Event: " + evnt);
            //For some callers, this could be file, dir or a link listener
            //Session Level event, assoc flags must be null
            for (int i = 0; i < transferListeners.Count; i++)
            {
                // A listener of another TransferListener type added through addListener is skipped.
                var listener = transferListeners[i] as FileTransferListener;
                if(listener!=null)
                    listener.fileSessionEvent(evnt, sessionStats.Clone(),
                        currentFileStats == null ? null : currentFileStats.Clone());
            }

            // Terminal events remove the session from the manager and clean up the order. This
            // runs after listeners have been notified, so they still see the session registered.
            if (evnt == TransferEvent.SESSION_STOP || evnt == TransferEvent.SESSION_ERROR)
            {
                _fm.removeCompletedSession(getWriteSocket());
                _order.cleanup();
            }
        }

        private void cleanFinishedFileStats()
        {
        }

        ////////////////////////////////////////////////////////////////////
        /// Get FileStats object for the file being transferred       ///
        ////////////////////////////////////////////////////////////////////
        /// <returns>A <see cref="FileStats">FileStats</see> </returns>
        public FileStats getCurrentFileStats()
        {
            // Null before any file message has been received, as with getCurrentFile.
            return currentFileStats == null ? null : currentFileStats.Clone();
        }

        /// <summary>Processes the raw management message string</summary>
        /// <param name="rawMsgString">management message</param>
        protected internal override void processReadData(string rawMsgString)
        {
            /*
            Raw Messages are processed one at a time using "\n\n" as delimiter
            */

            string singleMessage = null;

            // msgBuffer starts as null; string concatenation treats null as empty, so the first
            // chunk becomes the whole buffer.
            msgBuffer += rawMsgString;

            int endOfMsgIndex = 0;

            // Only complete messages ending in "\n\n" are consumed; any trailing fragment stays in
            // msgBuffer and is joined with the next chunk. Example: "Type: STATS\n\nType: ST"
            // processes one STATS message and keeps "Type: ST" buffered.
            while (msgBuffer.IndexOf("\n\n") != -1)
            {
                endOfMsgIndex = msgBuffer.IndexOf("\n\n");
                singleMessage = msgBuffer.Substring(0, endOfMsgIndex);
                // Skips the two delimiter characters so the next search starts at the following
                // message; leaving them would make IndexOf find the same delimiter again and loop
                // forever on an empty message.
                msgBuffer = msgBuffer.Substring(endOfMsgIndex + 2);
                processOneMessage(singleMessage);
            }//while
        }

        private void processOneMessage(string message)
        {
            int idx;
            string key, value;
            bool thereWereErrors = false;
            string[] fields = message.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            //This info is required, to handle partially available statitics info in events: STOP, ERROR, 
            tempActiveFileStats = new FileStats();

            //For SESSION_START and SESSION_STOP events, the caller should take care of filling in the
            //FileTransferInfo.FileStats member,
            // because that info is not available with mgmt port STATS message

            foreach (string field in fields)
            {
                idx = field.IndexOf(":");
                if (idx == -1)
                {
                    // A line without a colon is accepted only if it carries the version banner;
                    // any other such line marks the whole message as malformed.
                    if (field.Contains("FASPMGR"))
                    {
                        version = field;
                    }
                    else
                    {
                        thereWereErrors = true;
                    }
                    continue;
                }
                key = field.Substring(0, idx).Trim();
                // The value starts two characters after the colon, which assumes a single space
                // follows it. For "Rate: 1000" the value is "1000"; for "Rate:1000" the first
                // digit would be dropped. A field ending right at the colon makes Substring throw.
                value = field.Substring(idx + 2).Trim(); //1 spaces

                //Need a local state for the type of msg being processed
                //Copy out Type of the Message
                if (key == "Type") currMsgType = value;

                updateFASPSessionData(key, value);
            }//foreach

            Logger.Log(TraceEventType.Verbose, id + " - Processing " + currMsgType + " message\n" + message);
            // A malformed message is dropped after its fields have already been applied to session
            // data, so session fields may change even though no listener is notified and no file
            // stats are committed.
            if (thereWereErrors)
            {//has no listener assoc with it, so ignore silently

                Logger.Log(TraceEventType.Warning, id + " - Errors parsing the management message: " + message);
                return;
            }

            // The file stats must be committed before listeners are notified, because
            // invokeListener reports currentFileStats, which the commit updates.
            commitTempActiveFileStats();
            tempActiveFileStats = null;

            // notify listener- not notified for file open or error messages
            notifyListeners(currMsgType);

            // we had assigned this to the one noticed in current parse loop, but is no longer over now
            _newFileObserved = false;

            // Finished files are dropped from the table after listeners have seen them. A later
            // message naming the same file is treated as a new file again.
            cleanupFileStatsList();
        }

        private void cleanupFileStatsList()
        {
            //CleanUp File stats table keybased on fileName
            string[] keys = new string[_fileStatsList.Keys.Count];
            // The keys are copied first because removing entries from a Hashtable while
            // enumerating its Keys collection throws.
            _fileStatsList.Keys.CopyTo(keys, 0);
            foreach (var key in keys)
            {
                if (((FileStats)_fileStatsList[key]).state == FileState.FINISHED)
                {
                    _fileStatsList.Remove(key);
                }
            }
        }

        private void notifyListeners(string currMsgType)
        {
            TransferEvent evnt;
            switch (currMsgType)
            {
                case "INIT":
                    evnt = TransferEvent.CONNECTING;
                    break;
                case "SESSION":
                    evnt = TransferEvent.SESSION_START;
                    break;
                case "NOTIFICATION":
                    evnt = TransferEvent.RATE_MODIFICATION;
                    break;
                case "STATS":
                    // A STATS message for a file not yet in the table raises FILE_START instead of
                    // PROGRESS.
                    if (_newFileObserved)
                    {
                        evnt = TransferEvent.FILE_START;
                    }
                    else
                    {
                        evnt = TransferEvent.PROGRESS;
                    }
                    break;
                case "STOP":
                    evnt = TransferEvent.FILE_STOP;
                    filesComplete++;
                    break;
                case "FILEERROR":
                    evnt = TransferEvent.FILE_ERROR;
                    filesFailed++;
                    break;
                case "ERROR":
                    evnt = TransferEvent.SESSION_ERROR;
                    break;
                case "DONE":
                    evnt = TransferEvent.SESSION_STOP;
                    break;
                // Message types with no event, such as QUERY or START, update state but notify no
                // one.
                default:
                    return;
            }
            invokeListener(evnt);
        }

        private void updateFASPSessionData(string key, string value)
        {
            switch (key)
            {
                case "Adaptive":
                    Adaptive = PolicyHelper.policyFromMgmtValue(value);
                    break;
                case "BWMeasurement":
                    BWMeasurement = Convert.ToUInt32(value);
                    break;
                case "BlockInfo":
                    BlockInfo = value;
                    break;
                case "Bytescont":
                    updateTempActiveFileStats(key, value);
                    break;
                case "Code":
                    // Code and Description belong to the file in FILEERROR messages and to the
                    // session in all other messages. This relies on the Type field coming before
                    // them in the message.
                    if (currMsgType == "FILEERROR")
                    {
                        updateTempActiveFileStats(key, value);
                        break;
                    }
                    else
                    {
                        // The value is parsed as a 16-bit integer, so an error code outside
                        // -32768..32767 throws OverflowException.
                        errNum = Convert.ToInt16(value);
                        break;
                    }
                case "Cookie":
                    Cookie = value;
                    break;
                case "Delay":
                    Delay = Convert.ToUInt32(value);
                    break;
                case "Description":
                    if (currMsgType == "FILEERROR")
                    {
                        updateTempActiveFileStats(key, value);
                        break;
                    }
                    else
                    {
                        errDescription = value;
                        break;
                    }
                case "Destination":
                    Destination = value;
                    break;
                case "Direction":
                    Direction = value;
                    if (Direction == "Receive")
                    {
                        IsUpload = false;
                    }
                    else
                    {
                        IsUpload = true;
                    }
                    break;
                case "DiskInfo":
                    DiskInfo = value;
                    break;
                case "Elapsedusec":
                    ElapsedUsec = Convert.ToUInt64(value);
                    break;
                case "Encryption":
                    // Encryption is only ever set true here. A later "No" does not clear it.
                    if (value == "Yes")
                    {
                        Encryption = true;
                    }
                    break;
                case "EndByte":
                    updateTempActiveFileStats(key, value);
                    break;
                case "FileBytes":
                    FileBytes = Convert.ToUInt64(value);
                    break;
                case "File":
                    updateTempActiveFileStats(key, value);
                    break;
                case "Host":
                    Host = value;
                    break;
                case "Loss":
                    totalLostBytes = Convert.ToUInt64(value);
                    break;
                case "ManifestFile":
                    manifestFilePath = value;
                    break;
                case "MinRate":
                    // A non-numeric or negative rate is ignored, and the previous value is kept.
                    try
                    {
                        minimumRateKbps = Convert.ToUInt64(value);
                    }
                    catch (Exception) { }
                    break;
                case "Operation":
                    Operation = value;
                    break;
                case "Password":
                    Password = value;
                    break;
                case "PathScansAttempted":
                    sourcePathsScanAttempted = int.Parse(value);
                    break;
                case "PathScansExcluded":
                    sourcePathsScanExcluded = int.Parse(value);
                    break;
                case "PathScansFailed":
                    sourcePathsScanFailed = int.Parse(value);
                    break;
                case "PathScansIrregular":
                    sourcePathsScanIrregular = int.Parse(value);
                    break;
                case "PMTU":
                    pmtu = int.Parse(value);
                    break;
                case "Port":
                    udpPort = Convert.ToUInt32(value);
                    break;
                case "PreTransferBytes":
                    preTransferBytes = Convert.ToUInt64(value);
                    break;
                case "PreTransferFiles":
                    preTransferFiles = Convert.ToUInt64(value);
                    break;
                case "Priority":
                    priority = Convert.ToUInt32(value);
                    break;
                case "Progress":
                    Progress = value;
                    break;
                case "Query":
                    Query = value;
                    break;
                case "QueryResponse":
                    QueryResponse = value;
                    break;
                case "Rate":
                    try
                    {
                        targetRateKbps = Convert.ToUInt64(value);
                    }
                    catch (Exception) { }
                    break;
                case "Remote":
                    if (value == "Yes")
                    {
                        IsRemote = true;
                    }
                    else
                    {
                        IsRemote = false;
                    }
                    break;
                case "ServiceLevel": // = virtual link capacity
                    bandwidthCapKbps = Convert.ToUInt64(value);
                    break;
                case "SessionId":
                    // Only the first SessionId received is kept; later values are ignored.
                    if (SessionId == "")
                    {
                        SessionId = value;
                    }
                    break;
                case "Size":
                    updateTempActiveFileStats(key, value);
                    break;
                case "Source":
                    Source = value;
                    break;
                case "StartByte":
                    updateTempActiveFileStats(key, value);
                    break;
                case "Token":
                    Token = value;
                    break;
                case "TransferBytes":
                    TransferBytes = Convert.ToUInt64(value);
                    break;
                case "TransfersAttempted":
                    transfersAttempted = int.Parse(value);
                    break;
                case "TransfersFailed":
                    transfersFailed = int.Parse(value);
                    break;
                case "TransfersPassed":
                    transfersPassed = int.Parse(value);
                    break;
                case "TransfersSkipped":
                    transfersSkipped = int.Parse(value);
                    break;
                case "Type":
                    currMsgType = value;
                    // The Type field drives the session state. Types not listed leave the state
                    // unchanged.
                    if (value == "DONE")
                    {
                        state = SessionState.FINISHED;
                    }
                    else if (value == "ERROR")
                    {
                        state = SessionState.FAILED;
                    }
                    else if (value == "INIT")
                    {
                        state = SessionState.CONNECTING;
                    }
                    else if (value == "QUERY")
                    {
                        state = SessionState.AUTHENTICATING;
                    }
                    else if (value == "SESSION")
                    {
                        state = SessionState.STARTED;
                    }
                    else if (value == "STATS" || value == "STOP" || value == "START" || value == "FILEERROR")
                    {
                        state = SessionState.TRANSFERRING;
                    }

                    //Any message with type = error cannot be handled, so the using code(listener) should know 
                    //that the session is dead
                    if (value == "ERROR" || value == "DONE")
                    {
                        cleanUp();
                    }

                    // The Type is also passed to the per-file holder so that the file state
                    // follows the message type.
                    updateTempActiveFileStats(key, value);
                    break;
                case "User":
                    User = value;
                    break;
                case "UserStr":
                    // The id from the constructor wins; UserStr only fills an empty id.
                    if (id == null || id.Length == 0) id = value;
                    break;
                case "Written":
                    updateTempActiveFileStats(key, value);
                    break;
                case "XferId":
                    var rcvdXferId = Guid.Parse(value);
                    // A message carrying another transfer's id or retry number aborts processing
                    // with an exception instead of being applied to this session.
                    if (!rcvdXferId.Equals(xferId))
                    {
                        throw new FaspManagerException("Something is wrong: XferId received: " + rcvdXferId + " is different from xferId of this session: " + xferId);
                    }
                    break;
                case "XferRetry":
                    int rcvdXferRetry = int.Parse(value);
                    if (rcvdXferRetry != xferRetry)
                    {
                        throw new FaspManagerException("Something is wrong: XferRetry received: " + rcvdXferRetry + " is different from xferRetry of this session: " + xferRetry);
                    }
                    break;
                case "Tags":
                    tags = JObject.Parse(value);
                    break;
                case "ArgScansAttempted":
                case "ArgScansCompleted":
                case "FileScansCompleted":
                case "Policy":
                case "PreTransferDirs":
                case "PreTransferSpecial":
                    //Ignore these keys
                    break;
                // Unknown keys are logged but otherwise ignored.
                default:
                    Logger.Log(TraceEventType.Warning, id + " - Unknown key: " + key);
                    break;
            }
        }

        private void updateTempActiveFileStats(string key, string value)
        {
            switch (key)
            {
                case "Bytescont":
                    // Per-file numeric fields use Convert.ToInt64, so a non-numeric value throws
                    // FormatException and stops processing of the message.
                    tempActiveFileStats.contiguousBytes = Convert.ToInt64(value);
                    break;
                case "Code":
                    tempActiveFileStats.errCode = Convert.ToInt32(value);
                    break;
                case "Description":
                    tempActiveFileStats.errDescription = value;
                    break;
                case "File":
                    tempActiveFileStats.name = value;
                    break;
                case "Size":
                    tempActiveFileStats.sizeBytes = Convert.ToInt64(value);
                    break;
                case "StartByte":
                    tempActiveFileStats.startByte = Convert.ToInt64(value);
                    break;
                case "EndByte":
                    tempActiveFileStats.endByte = Convert.ToInt64(value);
                    break;
                case "Type":
                    if (value == "FILEERROR")
                    {
                        tempActiveFileStats.state = FileState.FAILED;
                    }
                    //All the code that updates status to Stop/Finished corresonding file should rely this tag as trigger
                    else if (value == "STOP")
                    {
                        tempActiveFileStats.state = FileState.FINISHED;
                    }
                    else if (value == "STATS")
                    {
                        tempActiveFileStats.state = FileState.TRANSFERRING;
                    }
                    break;
                case "Written":
                    tempActiveFileStats.writtenBytes = Convert.ToInt64(value);
                    break;
            }
        }

        private void commitTempActiveFileStats()
        {
            var tempFileStats = tempActiveFileStats;
            // Messages that name no file, such as session-level messages, leave the file table and
            // currentFileStats unchanged.
            if (tempFileStats.name == null || tempFileStats.name.Length == 0)
            {
                return;
            }

            //Check if fileName exists in table - note this is the Name of the file at the source
            if (_fileStatsList.ContainsKey(tempFileStats.name))
            {
                var activeFileStats = (FileStats)_fileStatsList[tempFileStats.name];
                //This is a message containing file update(STATS or STOP or ERROR)
                activeFileStats.name = tempFileStats.name;
                // The error code, its description and the state are always overwritten. Byte counts
                // are only overwritten when non-zero, so a later message that omits them keeps the
                // earlier values. A real value of zero cannot replace a non-zero one.
                activeFileStats.errCode = tempFileStats.errCode;
                activeFileStats.errDescription = tempFileStats.errDescription;
                activeFileStats.state = tempFileStats.state;
                if (tempFileStats.contiguousBytes != 0) activeFileStats.contiguousBytes = tempFileStats.contiguousBytes;
                if (tempFileStats.sizeBytes != 0) activeFileStats.sizeBytes = tempFileStats.sizeBytes;
                if (tempFileStats.startByte != 0) activeFileStats.startByte = tempFileStats.startByte;
                if (tempFileStats.endByte != 0) activeFileStats.endByte = tempFileStats.endByte;
                if (tempFileStats.writtenBytes != 0) activeFileStats.writtenBytes = tempFileStats.writtenBytes;
                currentFileStats = activeFileStats;
            }
            else
            {
                // The first message for a file inserts the holder itself, which then becomes the
                // entry that later messages for the same file update.
                _fileStatsList.Add(tempFileStats.name, tempFileStats);
                // will be reused for updates for the same file, until overwritten 
                _newFileObserved = true;
                currentFileStats = tempFileStats;
            }
        }

        private void cleanUp()
        {

        }

        ////////////////////////////////////////////////////////////////////
        /// Get the source path of the FASP Session                   ///
        ////////////////////////////////////////////////////////////////////
        /// <returns>A <see cref="System.String">System.String</see> </returns>
        /// <remarks> 
        /// Works, only at the time the first file based message type was received
        /// after session START
        /// </remarks>
        public string getSourcePath()
        {
            return Source;
        }

        ////////////////////////////////////////////////////////////////////
        /// Get the destination path of the FASP Session              ///
        ////////////////////////////////////////////////////////////////////
        /// <returns>A <see cref="System.String">System.String</see> </returns>
        /// <remarks> 
        /// Works, only at the time the first file based message type was received
        /// after session START
        /// </remarks>
        public string getDestinationPath()
        {
            return Destination;
        }

        /// <summary>Gets a snapshot of the session statistics</summary>
        public SessionStats getSessionStats()
        {
            SessionStats sessionStats = new SessionStats();

            sessionStats.BandwidthCapKbps = bandwidthCapKbps;
            sessionStats.Cookie = Cookie;
            sessionStats.DelayMs = Delay;
            sessionStats.DestPath = Destination;
            sessionStats.SourcePaths = Source;
            sessionStats.Direction = Direction;
            sessionStats.Encryption = Encryption;
            sessionStats.ErrorCode = errNum;
            sessionStats.ErrorDescription = errDescription;
            sessionStats.FilesComplete = filesComplete;
            sessionStats.FilesFailed = filesFailed;
            sessionStats.Host = Host;
            sessionStats.Id = this.id;
            sessionStats.SessionId = SessionId;
            sessionStats.XferId = xferId;
            sessionStats.XferRetry = xferRetry;
            sessionStats.MeasuredLinkRateKbps = BWMeasurement;
            sessionStats.MinRateKbps = minimumRateKbps;
            sessionStats.Policy = Adaptive;
            // A priority of 1 overrides the reported policy and shows HIGH.
            if (priority == 1)
            {
                sessionStats.Policy = Policy.HIGH;
            }
            sessionStats.PreCalcTotalBytes = preTransferBytes;
            sessionStats.PreCalcTotalFiles = preTransferFiles;
            sessionStats.Remote = IsRemote;
            sessionStats.StartTime = startTime;
            sessionStats.State = state;
            sessionStats.TargetRateKbps = targetRateKbps;
            sessionStats.Token = Token;
            sessionStats.TotalWrittenBytes = FileBytes;
            sessionStats.TotalLostBytes = totalLostBytes;
            sessionStats.TotalTransferredBytes = TransferBytes;
            sessionStats.UdpPort = udpPort;
            sessionStats.User = User;
            sessionStats.ElapsedUSec = ElapsedUsec;
            sessionStats.ManifestFilePath = manifestFilePath;
            sessionStats.OtherInitiated = IsOtherInitiated;
            sessionStats.TransfersAttempted = transfersAttempted;
            sessionStats.TransfersFailed = transfersFailed;
            sessionStats.TransfersPassed = transfersPassed;
            sessionStats.TransfersSkipped = transfersSkipped;
            sessionStats.SourcePathsScanAttempted = sourcePathsScanAttempted;
            sessionStats.SourcePathsScanExcluded = sourcePathsScanExcluded;
            sessionStats.SourcePathsScanFailed = sourcePathsScanFailed;
            sessionStats.SourcePathsScanIrregular = sourcePathsScanIrregular;
            sessionStats.Tags = tags;
            sessionStats.Pmtu = pmtu;

            return sessionStats;
        }

        #endregion
    } // FileTransferSession


    /// <summary> This class is used to clean up the temporary path after
    /// the ascp process is completed.  </summary>
    internal class TempFileDeleter
    {
        private readonly Process _ascp;
        private readonly string _tempFileName;
        private readonly FileTransferSession _session;

        public TempFileDeleter(Process process, string tempFileName, FileTransferSession session)
        {
            _ascp = process;
            _tempFileName = tempFileName;
            _session = session;
            // The constructor starts the watcher thread as a side effect; the caller does not need
            // to keep the object.
            new Thread(WaitForCleanup).Start();
        }

        private void WaitForCleanup()
        {
            // Runs on its own thread and blocks until the client process exits. The temp file is
            // deleted whether the transfer succeeded or not. Standard error is read while the
            // process runs, so that it cannot block on a full pipe.
            var standardError = _ascp.StandardError.ReadToEndAsync();
            _ascp.WaitForExit();
            File.Delete(_tempFileName);
            // A zero exit code raises no event here; normal completion is reported through the
            // DONE management message.
            if (_ascp.ExitCode != 0)
            {
                // A session that is already FAILED has raised SESSION_ERROR for the client's ERROR
                // message.
                bool reported = _session.state == SessionState.FAILED;
                _session.errNum = _ascp.ExitCode;
                _session.errDescription = standardError.Result;
                _session.state = SessionState.FAILED;
                Logger.Log(TraceEventType.Error, "ascp process exited with error: " + _session.errDescription + " (Exit value: " + _session.errNum + ")");
                if (!reported)
                {
                    _session.handleAscpCrash();
                }
            }
            _ascp.Dispose();
        }
    }
}
