/*
 * Runs as a helper process for a target process described by a payload read through ACActionLib.
 * It shows a configured HTML message in a browser form and can request, refresh and consume
 * approvals and record user justifications with the local agent. Main first wires the assembly
 * resolver, then OnStartupEx fills the static target-process fields and reads the /actionId and
 * /policyId arguments. The constructor then loads the action definition, Run shows the form, and
 * OnExit consumes any granted approval and sets the exit code. A background task watches the
 * target process and ends the helper if that process exits first. Most state lives in static
 * fields that the startup, metadata, approval and error-reporting methods all read and write.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Windows.Forms;
using Arellia.Agent.ApplicationControl;
using Arellia.Agent.ApplicationControl.Services;
using Thycotic.Security.Cryptography.Algorithms;
using Arellia.Diagnostics;
using Arellia.Data.Contracts.Agent.Approval;
using Arellia.Agent;
using Thycotic.Data.Contracts.Constants;
using Arellia.Parameters;
using System.Xml.Linq;
using Thycotic.Diagnostics;
using System.Net;
using System.ServiceModel;
using Arellia.Agent.Security.Cryptography.Algorithms;
using Arellia.ServiceLocation;
using Arellia.Agent.ApplicationControl.Utils;
using Arellia.Agent.ApplicationControl.Models;
using Thycotic.Serialization;
using PrivilegeManager.AdvMessageAction.Helpers;
using Arellia.Data.Contracts.Agent.ApplicationControl;
using Arellia.Data.Contracts.Agent.ApplicationControl.Actions;
using Arellia.Agent.ApplicationControl.Reporting;

namespace PrivilegeManager.AdvMessageAction
{
    /// <summary>
    /// Holds the per-run state as static fields, so only one helper run per process is expected;
    /// the instance itself only owns the action definition and the process-monitor task.
    /// </summary>
    public class AdvMessageActionProgram : IDisposable
    {
        #region "Constants"
        /// <summary>
        /// Exit code for every failure path; OnExit replaces it with 0 only when IsSuccess is still
        /// true after any approval has been consumed.
        /// </summary>
        private static readonly int ErrorExitCode = 100;
        #endregion
        #region Local/Static
        /// <summary>
        /// Cancelled in Dispose so the monitor loop in StartMonitoringForTargetProcessBeingAlive
        /// stops within about one second.
        /// </summary>
        protected System.Threading.CancellationTokenSource ProcessMonitorTokenSource = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Copied from _targetProcessProgramFileSpec by setTargetProcessFilePath before each
        /// metadata or justification build, and used as the primary file to hash.
        /// </summary>
        private static string targetProcessFilePath;
        /// <summary>
        /// User-entered reason, sent as UserReason metadata in GetMetadata and as the Justification
        /// in SendUserJustificationEx.
        /// </summary>
        public static string reasonText;
        private static string _commandLine;
        public static string Errorstr;
        private static string _policyId;
        /// <summary>
        /// Target-process values below are filled by OnStartupEx from the helper payload and read
        /// by monitoring, metadata and consumption code.
        /// </summary>
        private static int _targetProcessID = 0;
        private static IntPtr _targetProcessHandle = IntPtr.Zero;
        private static string _targetProcessProgramFileSpec = String.Empty;
        private static string _targetProcessCommandLine = String.Empty;
        private static int _targetProcessParentID = 0;
        private static string _targetProcessParentProgramFileSpec = String.Empty;
        /// <summary>
        /// Event handle that OnExit signals with SetEvent only on success; it stays IntPtr.Zero
        /// when no payload supplied one.
        /// </summary>
        private static IntPtr _secureExitEventHandle = IntPtr.Zero;

        /// <summary>
        /// Set by Run from the loaded action; InitiateApprovalRequest gives up when it is null, and
        /// GetExistingApproval reads its Value.
        /// </summary>
        public static Guid? _approvalTypeId = null;
        /// <summary>
        /// Id of the request currently tracked; RefreshApproval cannot run without it.
        /// </summary>
        private static Guid? _approvalRequestId = new Guid?();
        private DisplayAdvancedMessageContract _action;
        /// <summary>
        /// Last approval request created, found or refreshed; its Status drives CheckApproval and
        /// OnExit consumes it on success.
        /// </summary>
        public static ApprovalRequest _approvalRequest = null;
        /// <summary>
        /// Assigned on a background task in SetupAgentServices, so it is null until that task
        /// finishes; SendUserJustificationEx checks for null before use.
        /// </summary>
        private static ILocalAcsControl _localAcsControl = null;
        private static IHashAlgorithmFactory _hashFactory;
        private static SecurityIdentifier UserSid;

        /// <summary>
        /// Short text shown to the user; FillShortErrorMessage replaces it only while it reads
        /// "NoError" and FirstError is empty, otherwise it appends.
        /// </summary>
        public static string ShortDisplayError = "";
        public static string FirstError = "";
        /// <summary>
        /// Long diagnostic text built by appending messages and stack traces from the failing
        /// methods.
        /// </summary>
        public static string DetailedError = "";
        /// <summary>
        /// Raw command-line arguments stored by Main and scanned by GetArgumentValue.
        /// </summary>
        public static string[] Arguments;
        public static bool IsPendingOnlineApproval = false;
        private static string _actionId;
        public static bool _isOfflineGeneratedApproval = false;
        /// <summary>
        /// Prevents OnExit from consuming the same approval twice.
        /// </summary>
        private static bool bConsumed = false;
        public static bool bChangeHeight = false;
        public static bool bOkError = false;
        public static bool _isEndpointApproval = false;
        private static bool _offlineFallbackAllowed = false;
        /// <summary>
        /// Combined with _offlineFallbackAllowed in AddAdditionalProcessInfo to decide whether the
        /// offline-fallback flag is added to request metadata.
        /// </summary>
        private static readonly bool _offlineAlwaysAllowed = false;

        /// <summary>
        /// Metadata keys in a shared XML namespace, used when building approval metadata.
        /// </summary>
        internal static readonly XName OfflineRequestFallbackEnabledXName = XName.Get("{urn://metadata.arellia.com/}OfflineFallbackEnabled");
        internal static readonly XName OfflineRequestGeneratePinEnabledXName = XName.Get("{urn://metadata.arellia.com/}OfflineGeneratePinEnabled");
        internal static readonly XName OfflineRequestChallengeV1PinXName = XName.Get("{urn://metadata.arellia.com/}ChallengeV1");
        internal static readonly XName OfflineRequestVerifyFailureMessageXName = XName.Get("{urn://metadata.arellia.com/}OfflineRequestVerifyFailureMessage");
        internal static readonly XName AsyncSendApprovalRequestXName = "{urn://metadata.arellia.com/}AsyncSendApprovalRequest";
        internal static readonly XName ApproverSid = "{urn://metadata.arellia.com/}ApproverSid";
        internal static readonly XName ApproverName = "{urn://metadata.arellia.com/}ApproverName";
        internal static readonly XName IsEndpointApproval = "{urn://metadata.arellia.com/}IsEndpointApproval";
        /// <summary>
        /// Whether Narrator was running at startup; passed through to the form.
        /// </summary>
        private static bool _bnarratorrunning;

        /// <summary>
        /// Marks the helper application as unsuccessful, then terminates the process.
        /// </summary>
        internal static void ExitApplication()
        {
            IsSuccess = false;

            // Application.MessageLoop reports only on the calling thread, so a call from the
            // monitor task takes the Environment.Exit path, while a call on the UI thread closes
            // the forms and lets Application.Run return.
            if (Application.MessageLoop)
            {
                Application.Exit();
            }
            else
            {
                System.Environment.Exit(ErrorExitCode);
            }
        }

        /// <summary>
        /// Gets an IProcessUtils implementation that supports process creation and termination.
        /// </summary>
        public static IProcessUtils processUtils
        {
            get
            {
                // A new parser and ProcessUtils are created on every read of this property.
                ICommandLineParser parser = new CommandLineParser();
                return new ProcessUtils(parser);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the helper application user has approved the actions being taken by the helper application.
        /// </summary>
        public static bool IsSuccess { get; set; }
        #endregion
        #region Cleanup methods
        /// <summary>
        /// Called when the helper application is terminating.
        /// </summary>
        /// <remarks>Consumes any approvals that were granted if the user approved the actions being taken by the helper application.</remarks>
        public static void OnExit()
        {
            try
            {
                // Consumes only when the user succeeded, a request exists and it has not yet been
                // consumed.
                if (IsSuccess && _approvalRequest != null && !bConsumed)
                {
                    MetadataValueCollection metadata = new MetadataValueCollection();
                    // Records which process and executable used the approval.
                    metadata.Add(ApprovalMetadata.ApprovalConsumedByProcessId, _targetProcessID);
                    metadata.Add(ApprovalMetadata.ApprovalConsumedByProcessPath, _targetProcessProgramFileSpec);

                    AgentController.GetLocalControl().ConsumeApproval(_approvalRequest.ApprovalRequestId, metadata);
                    bConsumed = true;
                }
            }
            catch (Exception ex)
            {
                // A failed consumption downgrades the run to failure, so the exit code stays 100
                // and the secure exit event is not signalled.
                InternalReportError(string.Format("Failed to consume approval, will not report success.{0}", ex.Message));
                IsSuccess = false;
            }

            // Starts from failure; only the success branch changes it to 0.
            int exitCode = ErrorExitCode;

            if (IsSuccess)
            {
                exitCode = 0;

                try
                {
                    if (_secureExitEventHandle != IntPtr.Zero)
                    {
                        // A return value of 0 means success; any other value is logged in hex as
                        // an NTSTATUS, and the exit code stays 0.
                        var signalEventResult = Delinea.PrivMan.Agent.ACActionLib.SetEvent(_secureExitEventHandle);
                        if (signalEventResult != 0)
                        {
                            Logger.Error($"Called SetEvent() for Secure Exit Event Handle; Target Process ID = {_targetProcessID}, NTSTATUS = 0x{signalEventResult:x8}.");
                        }
                    }
                    else
                    {
                        Logger.Warning($"Secure Exit Event Handle is 'IntPtr.Zero'.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, $"Failed to signal successful exit!");
                }
            }

            // Main returns Environment.ExitCode after OnExit, so this value becomes the process
            // result.
            System.Environment.ExitCode = exitCode;
        }
        #endregion

        #region Nested Actions
        /// <summary>
        /// Gets the approval request status.
        /// </summary>
        /// <returns>returns the ApprovalRequestStatus if there is a valid approval or null if there is no approval</returns>
        public static ApprovalRequestStatusEnum? GetApprovalStatus()
        {
            // A null result means no request has been created, found or refreshed yet.
            if (_approvalRequest == null)
            {
                return null;
            }
            return _approvalRequest.Status;
        }

        public static void FillShortErrorMessage(string str)
        {
            // For example, from "NoError" with FirstError empty, adding "A" sets both to "A";
            // adding "B" next gives ShortDisplayError "A\nB" while FirstError stays "A".
            if (ShortDisplayError == "NoError" && FirstError == "")
            {
                ShortDisplayError = str;
                FirstError = str;
            }
            else
            {
                ShortDisplayError += "\n";
                ShortDisplayError += str;
            }
        }

        /// <summary>
        /// Setup required agent controller and services
        /// </summary>
        private void SetupAgentServices()
        {
            // start agent control 
            ApplicationControlAgent.EnsureInitialised();
            // Resolves the ACS control and hash factory on a thread-pool task so the constructor
            // does not wait; both fields remain null until the task completes.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                _localAcsControl = LocalAcsControlFactory.GetLocalACSControl(true);

                _hashFactory = ServiceLocator.Resolve<IHashAlgorithmFactory>();
            });
        }

        /// <summary>
        /// Loads the action by the static _actionId that OnStartupEx set, so OnStartupEx must run
        /// before construction; new Guid throws on a null or malformed id.
        /// </summary>
        public AdvMessageActionProgram(string actionId, string policyId, int processId, bool bnarrator)
        {
            _bnarratorrunning = bnarrator;
            SetupAgentServices();
            // The loader gets the contract serializer and the default signing algorithm, both from
            // the service locator, to read the stored action.
            IDataContractSerializer serializer = ServiceLocator.Resolve<IDataContractSerializer>();
            IXmlSignatureAlgorithm algo = ServiceLocator.Resolve<ISignatureAlgorithmProvider>().GetDefaultSigningAlgorithm();
            XmlLoader xmlLoader = new XmlLoader(serializer, algo);

            Guid actionGuid = new Guid(_actionId);
            _action = xmlLoader.LoadAdvancedMessageAction(actionGuid);
            // The action's offline-fallback setting feeds AddAdditionalProcessInfo, which adds the
            // offline flag to request metadata.
            _offlineFallbackAllowed = _action.OfflineApprovalFallbackAllowed;

            if (_action.OfflineApprovalFallbackAllowed)
            {
                _isOfflineGeneratedApproval = true;
            }
        }

        /// <summary>
        /// Determines if approval has been granted and will automatically permit the associated activity depending on the property settings.
        /// </summary>
        public static void CheckApproval()
        {
            // Approved sets success and Denied sets failure; any other status leaves IsSuccess as
            // it was.
            if (_approvalRequest.Status == ApprovalRequestStatusEnum.Approved)
            {
                IsSuccess = true;
                return;
            }

            if (_approvalRequest.Status == ApprovalRequestStatusEnum.Denied)
            {
                IsSuccess = false;
            }
        }

        /// <summary>
        /// Refreshes the currently pending approval request.
        /// </summary>
        public static void RefreshApproval(bool interactive = false)
        {
            // Without a stored request id there is nothing to look up, so the error fields are
            // filled and the method returns.
            if (!_approvalRequestId.HasValue)
            {
                InternalReportError("Do not have a pending ApprovalRequest");
                FillShortErrorMessage("_approvalRequestId is NULL");
                DetailedError += "\n _approvalRequestId is NULL \n ";
                return;
            }

            try
            {
                // Looks up only the stored id; a null or empty result leaves the previous
                // _approvalRequest in place.
                ApprovalRequest approvalRequest = AgentController.GetLocalControl().GetApprovalRequests(new Guid[] { _approvalRequestId.Value })?.FirstOrDefault();

                if (approvalRequest != null)
                {
                    _approvalRequest = approvalRequest;

                    // Interactive refreshes update the stored request but leave IsSuccess alone
                    // for the caller to decide.
                    if (!interactive)
                    {
                        CheckApproval();
                    }
                }
            }

            catch (ServerTooBusyException)
            {
                // A busy server is only recorded here; any retry is up to the caller.
                InternalReportError("Server is too busy. Will reattempt to contact server shortly...");
                FillShortErrorMessage("Server is too busy. Will reattempt to contact server shortly...");
                DetailedError += "\n Server is too busy. Will reattempt to contact server shortly...\n ";
            }
            catch (EndpointNotFoundException ex)
            {
                // When the endpoint failure carries an HTTP response, the server name and numeric
                // status are reported, e.g. HttpStatusCode.NotFound formatted with {1:D} gives
                // 404.
                WebException wex = ex.InnerException as WebException;

                if (wex != null)
                {
                    HttpWebResponse response = wex.Response as HttpWebResponse;

                    if (response != null)
                    {
                        InternalReportError(string.Format("Unable to contact server {0} for approval status. (Error {1:D})", response.Server, response.StatusCode));
                        return;
                    }
                }

                // Without an HTTP response, the inner exception's message is preferred through
                // GetExceptionMessage.
                InternalReportError(string.Format("RefreshApproval failed: {0}", GetExceptionMessage(ex)));
            }
            catch (Exception ex)
            {
                InternalReportError("RefreshApproval failed: " + ex.ToString());
                FillShortErrorMessage(string.Format("RefreshApproval failed: {0}", ex.Message));
                DetailedError += "\n InitiateApprovalRequest failed setparentProcessFilePath failed \n ";
                DetailedError += ex.StackTrace;
            }
        }

        /// <summary>
        /// Returns the inner exception's message when it is non-empty, else the outer message, and
        /// null for a null exception.
        /// </summary>
        protected static string GetExceptionMessage(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            if (ex.InnerException != null &&
                !string.IsNullOrEmpty(ex.InnerException.Message))
            {
                return ex.InnerException.Message;
            }

            return ex.Message;
        }

        public void Run()
        {
            // Monitoring starts before the form is shown so that the helper also closes if the
            // target exits while the message is open.
            StartMonitoringForTargetProcessBeingAlive(_targetProcessHandle);

            String filePath;

            try
            {
                _commandLine = _targetProcessCommandLine;
            }
            catch (Exception ex)
            {
                InternalReportError("Failed to parse command line \"" + ex.Message + "\".");
            }

            filePath = _targetProcessProgramFileSpec;
            // Fills tokens in the action's HTML message using the target file path before display.
            var formatteddata = HtmlTokenReplacer.reformatHtml(_action.Message, filePath);

            //Get the form body text from the <p> </p>
            int pStart = formatteddata.IndexOf("<p>");
            int pEnd = formatteddata.IndexOf("</p>", pStart);
            // Takes the text between the first <p> and the next </p>, e.g. "<p>Hi</p>" gives
            // pStart 0, pEnd 5 and Substring(3, 2) = "Hi".
            string bodyText = formatteddata.Substring(pStart + 3, pEnd - pStart - 3);

            //populate _approvalTypeID the DenyActionProgram overrides the _approvalTypeID
            //DO NOT remove it
            _approvalTypeId = _action.ApprovalTypeId;

            // Blocks until the form closes or Application.Exit is called on this thread.
            Application.Run(new DenyWarningBrowserForm(formatteddata, _action.Title, _action.MessageType, _bnarratorrunning, bodyText));
        }

        public void Dispose()
        {
            // Waits for the task before disposing it because Task.Dispose throws on a task that
            // has not completed.
            ProcessMonitorTokenSource?.Cancel();
            ProcessMonitorTask?.Wait();
            ProcessMonitorTask?.Dispose();
            ProcessMonitorTokenSource?.Dispose();
        }
        /// <summary>
        /// Null when no target handle was available, which is why Dispose uses null-conditional
        /// calls.
        /// </summary>
        protected Task ProcessMonitorTask;

        private void StartMonitoringForTargetProcessBeingAlive(IntPtr processHandle)
        {
            // Without a handle there is nothing to wait on, so no monitor task is started.
            if (processHandle == IntPtr.Zero)
            {
                return;
            }

            // LongRunning gives the loop its own thread instead of holding a pool thread.
            ProcessMonitorTask = Task.Factory.StartNew(() =>
            {
                CancellationToken ct = ProcessMonitorTokenSource.Token;

                Boolean signaledProcessHandle = false;

                // Uses one-second waits so cancellation is noticed within about one second.
                while (!signaledProcessHandle && !ct.IsCancellationRequested)
                {
                    var WaitForSingleObjectResult = Delinea.PrivMan.Agent.ACActionLib.WaitForSingleObject(processHandle, false, 1000);  // 1000 ms = 1 second
                    // A result of 0 means the handle is signalled and the process has exited; a
                    // timeout returns another value and the loop continues.
                    signaledProcessHandle = WaitForSingleObjectResult == 0; // WAIT_OBJECT_0 = 0                  
                }

                // Exits the helper only when the target ended, not when the loop stopped through
                // cancellation.
                if (signaledProcessHandle)
                {
                    Logger.Info("AdvMessageAction - TargetProcess Exited - Exting Helper App...");

                    ExitApplication();
                }
            }
            , TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Returns the value of a command line argument specified in the form /name:value
        /// </summary>
        /// <param name="argumentName">Name of the argument to locate</param>
        /// <param name="required">True if the argument must be specified</param>
        /// <returns>Value of the argument if specified, otherwise null</returns>
        protected static string GetArgumentValue(string argumentName, bool required = false)
        {
            // Normalises the wanted name, e.g. "/actionId" becomes "actionid", so either prefix
            // matches case-insensitively.
            string argNameLower = argumentName.TrimStart('/', '-').ToLower();

            foreach (string arg in Arguments)
            {
                // Uses a prefix test, so the first argument that starts with the name wins.
                if (arg.ToLower().StartsWith("/" + argNameLower) ||
                    arg.ToLower().StartsWith("-" + argNameLower))
                {
                    // The value is the text between the first and second colon, e.g.
                    // "/policyId:abc" gives "abc" and "/x:a:b" gives "a".
                    string[] splitArgs = arg.Split(':');

                    // An argument with no colon is skipped and the search continues.
                    if (splitArgs.Length > 1)
                    {
                        return splitArgs[1];
                    }
                }
            }

            if (required)
            {
                // A missing required argument throws, and Main catches it and exits with 100.
                throw new ArgumentNullException(argumentName, $"Parameter missing");
            }

            return null;
        }

        public static ApprovalRequest GetExistingApproval()
        {
            try
            {
                // Builds the lookup metadata without parent-process hashes.
                MetadataValueCollection metadata = GetMetadata(false);
                // Reading Value throws when no approval type is set, and the catch below reports
                // it.
                _approvalRequest = AgentController.GetLocalControl().GetExistingApproval(_approvalTypeId.Value, metadata);
                if (_approvalRequest != null)
                {
                    _approvalRequestId = _approvalRequest.ApprovalRequestId;
                }

            }
            catch (Exception ex)
            {
                InternalReportError(string.Format("Failed to get existing approval.{0}\n", ex.Message));
            }

            // After a failure, whatever _approvalRequest held before is returned.
            return _approvalRequest;
        }

        /// <summary>
        /// Performs default process parsing logic for the default helper application.
        /// </summary>
        protected static void OnStartupEx()
        {
            // Keeps the failure code until OnExit decides success.
            System.Environment.ExitCode = ErrorExitCode;

            // Target info is taken from the helper application payload
            if (Delinea.PrivMan.Agent.ACActionLib.HasHelperApplicationPayload())
            {
                // Every payload value is checked and logged before the single throw, so one run
                // reports all bad values.
                bool allOkToContinue = true;

                _targetProcessID = (int)Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessID();
                if (_targetProcessID == 0)
                {
                    Logger.Error($"_targetProcessID is zero.");
                    allOkToContinue = false;
                }

                _targetProcessHandle = Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessHandle();
                if (_targetProcessHandle == IntPtr.Zero)
                {
                    Logger.Error($"_targetProcessHandle is 'IntPtr.Zero'.");
                    allOkToContinue = false;
                }

                _targetProcessProgramFileSpec = Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessProgramFileSpec();
                if (string.IsNullOrEmpty(_targetProcessProgramFileSpec))
                {
                    Logger.Error($"_targetProcessProgramFileSpec is \"{_targetProcessProgramFileSpec}\".");
                    allOkToContinue = false;
                }

                // The command line is not validated and may be empty.
                _targetProcessCommandLine = Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessCommandLine();

                _targetProcessParentID = (int)Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessParentID();
                if (_targetProcessParentID == 0)
                {
                    Logger.Error($"_targetProcessParentID is zero.");
                    allOkToContinue = false;
                }

                _targetProcessParentProgramFileSpec = Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationTargetProcessParentProgramFileSpec();
                if (string.IsNullOrEmpty(_targetProcessParentProgramFileSpec))
                {
                    Logger.Error($"_targetProcessParentProgramFileSpec is \"{_targetProcessParentProgramFileSpec}\".");
                    allOkToContinue = false;
                }

                _secureExitEventHandle = Delinea.PrivMan.Agent.ACActionLib.GetHelperApplicationSecureExitEventHandle();
                if (_secureExitEventHandle == IntPtr.Zero)
                {
                    Logger.Error($"_secureExitEventHandle is 'IntPtr.Zero'.");
                    allOkToContinue = false;
                }

                if (!allOkToContinue)
                {
                    var ExceptionData = "One or more Helper Application Payload values were invalid.  Exiting...";
                    Logger.Error(ExceptionData);
                    // Main catches this, logs it to the event log and leaves the exit code at 100.
                    throw new Exception(ExceptionData);
                }
            }
            else
            {
                Logger.Error("Called HasHelperApplicationPayload(); Result = false.");
                throw new Exception("Called HasHelperApplicationPayload(); Result = false.");
            }

            // Both arguments are required, so a missing one stops startup with an exception.
            _actionId = GetArgumentValue("actionId", true);
            _policyId = GetArgumentValue("policyId", true);
        }
        #endregion

        /// <summary>
        /// Matches by process name without extension; returns false when the lookup throws
        /// InvalidOperationException.
        /// </summary>
        private static bool CheckRunningProcess(string processName)
        {
            try
            {
                if (Process.GetProcessesByName(processName).Length >= 1)
                {
                    return true;
                }
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // This value holds only until OnStartupEx or the catch sets 100, and the early return
            // below returns its own code.
            Environment.ExitCode = 4558;
            // The resolver must be wired before agent assemblies are needed.
            Initialise();
            Boolean bnarrator = false;

            //Check if the Narrator is running and if running set the flag to true to notify the caller
            bnarrator = CheckRunningProcess("Narrator");

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Arguments = args;

                // With no arguments the helper returns at once, without OnExit.
                if (args.Length == 0)
                {
                    return ErrorExitCode;
                }

                // Order matters: payload and arguments first, then the user SID, then
                // construction, which relies on _actionId.
                OnStartupEx();
                UserSid = GetUserId();

                // The using block makes Dispose stop and wait for the monitor task once Run
                // returns.
                using (AdvMessageActionProgram program = new AdvMessageActionProgram("", "", 0, bnarrator))
                {
                    program.Run();
                }
            }
            catch (Exception ex)
            {
                Environment.ExitCode = ErrorExitCode;

                // Failures whose text mentions a process id are logged as warnings rather than
                // errors.
                if (ex.ToString().IndexOf("Process with an Id of", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    InternalReportError($"The target process has terminated or is otherwise invalid.  This can be caused by some system applications which can be ignored.  It can also be caused by using both a Deny Execute and Deny Execute Message in the same policy.\r\n{ex}", EventLogEntryType.Warning);
                }
                else
                {
                    InternalReportError(ex.ToString());
                }
            }

            // Runs after both success and failure so the approval is consumed and the exit code is
            // set.
            OnExit();

            return Environment.ExitCode;
        }

        private static SecurityIdentifier GetUserId()
        {
            // When the User property throws NotImplementedException, a SID string is built from
            // the token handle value instead.
            var user = WindowsIdentity.GetCurrent();
            try
            {
                return user.User;
            }
            catch (NotImplementedException)
            {
                return new SecurityIdentifier("S-1-22-1-" + user.Token);
            }
        }

        /// <summary>
        /// Kicks resolver to load dependencies
        /// </summary>
        private static void Initialise()
        {
            //here automagically resolve missing assemblies/ wire new resolver
            try
            {
                // Reading Current sets up the resolver; failures are ignored because logging is
                // not yet available.
                AcsAgentAssemblyResolver resolver = AcsAgentAssemblyResolver.Current;
            }
            catch (Exception)
            {
                //no logging until streams are up and working
            }
        }

        #region Logging
        /// <summary>
        /// Writes a message to the Arellia event log, if that log exists.
        /// </summary>
        /// <param name="message">The text of the message to write.</param>
        /// <param name="messageType">The type of the event log entry.</param>
        internal static void InternalReportError(string message, EventLogEntryType messageType = EventLogEntryType.Error)
        {
            // Writes only when the named event log exists; each write opens and disposes its own
            // EventLog, and write errors are swallowed.
            if (EventLog.Exists("Arellia"))
            {
                EventLog eventLog = new EventLog("Arellia");

                eventLog.Source = "Arellia Agent";

                try
                {
                    eventLog.WriteEntry(message, messageType);
                }
                catch (Exception)
                {
                }
                finally
                {
                    eventLog.Dispose();
                }
            }
        }
        #endregion

        private static void setTargetProcessFilePath()
        {
            targetProcessFilePath = _targetProcessProgramFileSpec;
        }

        /// <summary>
        /// To send User Justification of an Approved Start event 
        /// </summary>
        public static bool SendUserJustificationEx()
        {
            // Stays false unless the justification is passed to the ACS control.
            bool bResult = false;

            try
            {
                setTargetProcessFilePath();

                var eventData = new ACJustificationInternal();

                // Hashes the target, parent and any secondary file from the command line;
                // FileHahes is the contract's own spelling.
                eventData.FileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, targetProcessFilePath);

                if (!string.IsNullOrEmpty(_targetProcessParentProgramFileSpec))
                {
                    eventData.ParentFileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, _targetProcessParentProgramFileSpec);
                }

                if (!string.IsNullOrEmpty(_commandLine))
                {
                    eventData.Arguments = _commandLine;
                    // Finds a second file named on the command line other than the target itself,
                    // for example a script passed to an interpreter.
                    string fpath = ProcUtils.GetSecondaryFilePathFromCommandline(_commandLine, new string[] { targetProcessFilePath });

                    if (!string.IsNullOrEmpty(fpath))
                    {
                        eventData.SecondaryFileHahes = FileUtils.ComputeAllHashesForFilePath(_hashFactory, fpath);
                    }
                }

                // Needs the ACS control that SetupAgentServices fills in the background; if it is
                // still null only the error fields are filled.
                if (_localAcsControl != null)
                {
                    // new Guid throws on a malformed policy id, which the catch turns into error
                    // text.
                    eventData.PolicyId = new Guid(_policyId);
                    eventData.FilePath = targetProcessFilePath;
                    eventData.UserSid = UserSid.ToString();
                    eventData.Justification = reasonText;

                    _localAcsControl.RecordJustifcation(eventData);

                    bResult = true;
                }
                else
                {
                    InternalReportError("NotifyUserJustification failed, unable to record justification");

                    string errorText = "NotifyUserJustification failed, unable to record justification";
                    FillShortErrorMessage(errorText);
                    DetailedError += "\n ";
                    DetailedError += errorText;
                }
            }
            catch (System.Exception ex)
            {
                InternalReportError("NotifyUserJustification failed:" + ex.ToString());
                FillShortErrorMessage(ex.Message);

                DetailedError += "\n NotifyUserJustification failed \n ";
                DetailedError += ex.StackTrace;
            }

            return bResult;
        }

        /// <summary>
        /// Adds six version fields, storing null values as empty strings; errors from the lookup or
        /// its Exception property are logged, but fields already added stay in the metadata.
        /// </summary>
        private static void GetFileVersionInfo(string path, MetadataValueCollection metadata)
        {
            Exception exp = null;

            try
            {
                FileVersionInformation fvi = FileVersionInfoUtil.GetFileVersionInformation(path);
                exp = fvi.Exception;
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}OriginalFilename"), fvi.OriginalFilename ?? String.Empty);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}FileDescription"), fvi.FileDescription ?? String.Empty);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}FileVersion"), fvi.FileVersion ?? String.Empty);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}ProductName"), fvi.ProductName ?? String.Empty);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}ProductVersion"), fvi.ProductVersion ?? String.Empty);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/fvi/}CompanyName"), fvi.CompanyName ?? String.Empty);

            }
            catch (Exception ex)
            {
                exp = ex;
            }

            if (exp != null)
            {
                InternalReportError(string.Format("Failed to get file version info for {0}.", exp.Message));
            }
        }

        private static void AddHashesToMetadata(MetadataValueCollection metadata, string filepath, string legacySha1Name = "sha1", string prepend = "")
        {
            var files = FileUtils.ComputeAllHashesForFilePath(_hashFactory, filepath);
            // SHA-1 is also stored under a legacy name such as "sha1" or "ParentSha1".
            if (files.ContainsKey(HashAlgorithms.SHA1Id))
            {
                metadata.Add(XName.Get("{urn://metadata.arellia.com/}" + legacySha1Name), files[HashAlgorithms.SHA1Id]);
            }

            foreach (var item in files)
            {
                metadata.Add(XName.Get(string.Format("{{urn://metadata.arellia.com/}}{0}Hash.{1}", prepend, item.Key)), item.Value);
            }
        }

        private static void AddAdditionalProcessInfo(MetadataValueCollection metadata, bool includeParent = false)
        {
            // Parent hashes are added only when asked for and a parent path is known.
            if (includeParent)
            {
                if (!string.IsNullOrEmpty(_targetProcessParentProgramFileSpec))
                {
                    AddHashesToMetadata(metadata, _targetProcessParentProgramFileSpec, "ParentSha1", "Parent");
                }
            }

            // The command line and any secondary file's hashes are added only when a command line
            // was captured.
            if (!string.IsNullOrEmpty(_commandLine))
            {
                metadata.Add(XName.Get("{urn://metadata.arellia.com/}Commandline"), _commandLine);
                string fpath = ProcUtils.GetSecondaryFilePathFromCommandline(_commandLine, new string[] { targetProcessFilePath });

                if (!string.IsNullOrEmpty(fpath))
                {
                    AddHashesToMetadata(metadata, fpath, "SecondarySha1", "Secondary");
                }
            }

            if (_offlineFallbackAllowed || _offlineAlwaysAllowed)
                metadata.Add(OfflineRequestFallbackEnabledXName, true);
        }
        /// <summary>
        /// If a step throws, the partly filled collection is returned and the error fields record
        /// why.
        /// </summary>
        private static MetadataValueCollection GetMetadata(bool includeParent)
        {
            MetadataValueCollection metadata = null;

            try
            {
                setTargetProcessFilePath();
                metadata = new MetadataValueCollection();
                metadata.Add(XName.Get("{urn://metadata.arellia.com/}PolicyId"), _policyId);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/}UserReason"), reasonText);
                metadata.Add(XName.Get("{urn://metadata.arellia.com/}FilePath"), targetProcessFilePath);

                // Target hashes use the default "sha1" legacy name and no prefix.
                AddHashesToMetadata(metadata, targetProcessFilePath);
                GetFileVersionInfo(targetProcessFilePath, metadata);

                AddAdditionalProcessInfo(metadata, includeParent);
            }
            catch (Exception ex)
            {
                FillShortErrorMessage("GetMetaData: " + ex.Message);
                DetailedError += "\n ";
                DetailedError += ex.StackTrace;
                InternalReportError("GetMetaData Aborting.");
            }

            return metadata;
        }

        /// <summary>
        /// One-shot timer: each tick stops it before running the action and then the optional
        /// completion handler; ticks only fire while the creating thread's dispatcher is pumping.
        /// </summary>
        public static System.Windows.Threading.DispatcherTimer PerformActionAfterDelay(TimeSpan delay, Action action, EventHandler completionEventHandler = null)
        {
            var timer = new System.Windows.Threading.DispatcherTimer()
            {
                Interval = delay
            };
            timer.Tick += (t, args) =>
            {
                ((System.Windows.Threading.DispatcherTimer)t).Stop();
                action();
                if (completionEventHandler != null)
                {
                    completionEventHandler(t, EventArgs.Empty);
                }
            };
            timer.Start();

            return timer;
        }
        /// <summary>
        /// Every failure path records error text and returns null, so callers only check for null.
        /// </summary>
        private static ApprovalRequest CreateApprovalRequest(Guid approvalTypeId, MetadataValueCollection metadata)
        {
            string Error;
            try
            {
                return AgentController.GetLocalControl().RequestApproval(approvalTypeId, metadata);
            }
            catch (ServerTooBusyException)
            {
                InternalReportError("Server is too busy. Please try again in a few minutes.");

                string errorText = "Server is too busy. Please try again in a few minutes.";
                FillShortErrorMessage(errorText);
                DetailedError += "\n ";
                DetailedError += errorText;

                PerformActionAfterDelay(System.TimeSpan.FromSeconds(10),
                    () =>
                    {
                        Error = "Error";
                    });
                return null;
            }

            catch (EndpointNotFoundException ex)
            {
                WebException wex = ex.InnerException as WebException;
                if (wex != null)
                {
                    HttpWebResponse response = wex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        InternalReportError(string.Format("Unable to contact server {0} to request approval (Error {1:D}). Check your connection to the server and retry this operation.", response.Server, response.StatusCode));

                        PerformActionAfterDelay(System.TimeSpan.FromSeconds(10),
                             () =>
                             {
                                 Error = string.Empty;
                             });
                    }
                }

                // Reached after the HTTP-specific report as well, so both messages are logged.
                FillShortErrorMessage(ex.Message);

                DetailedError += "\n CreateApprovalRequest failed \n ";
                DetailedError += ex.StackTrace;

                InternalReportError(string.Format("CreateApprovalRequest failed: {0}", GetExceptionMessage(ex)));
                return null;
            }
            catch (System.Exception ex)
            {
                InternalReportError("CreateApprovalRequest failed: " + ex.ToString());
                FillShortErrorMessage(ex.Message);

                DetailedError += "\n CreateApprovalRequest failed 1 \n ";
                DetailedError += ex.StackTrace;
                return null;
            }
        }

        /// <summary>
        /// Initiates an approval request if required and subsequently shows the approval user interface if an existing approval is not already granted.
        /// </summary>
        public static void ProcessApproval()
        {
            // Checks the status only when a new request was actually created.
            if (InitiateApprovalRequest())
            {
                CheckApproval();
            }
        }

        /// <summary>
        /// Initiates an approval request using the approval type GUID stored in the approvalTypeId field.
        /// </summary>
        /// <returns>True if an approval request was determined to be required or otherwise, False.</returns>
        private static bool InitiateApprovalRequest()
        {
            // abort early if there's no approval type defined
            if (_approvalTypeId == null)
            {
                // Nothing is requested without an approval type; callers see false.
                InternalReportError("InitiateApprovalRequest failed: Do not have an approvalType");
                return false;
            }

            try
            {
                // The request metadata includes parent-process hashes, unlike the lookup in
                // GetExistingApproval.
                MetadataValueCollection metadata = GetMetadata(true);
                _approvalRequest = CreateApprovalRequest(_approvalTypeId.Value, metadata);

                if (_approvalRequest != null)
                {
                    // Stores the id so RefreshApproval can poll this request later.
                    _approvalRequestId = _approvalRequest.ApprovalRequestId;
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                FillShortErrorMessage(ex.Message);

                DetailedError += "\n InitiateApprovalRequest failed InitiateApprovalRequest failed \n ";
                DetailedError += ex.StackTrace;
                // return early.
                InternalReportError("InitiateApprovalRequest failed: " + ex.ToString());

                return false;
            }
        }
    }
}
