/*
 * Hosts a Windows service that runs signed installers when a local client asks over IPCServer. On
 * start it launches the server's accept loop on a separate thread. Each received message is read
 * as an installer path, optionally followed by arguments after a semicolon. Install checks that
 * the file's signer certificate builds a chain, that its subject contains an allowed name, and
 * that WinVerifyTrust accepts the file. It then runs the installer silently and waits for it to
 * finish. Replies are frames whose leading number marks their kind: 9 for log lines, 0 for
 * success, 1 or 2 for a signature failure, and 3 for an installer failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Configuration.Install;
using MelroRex;

namespace MelroRex
{
    public class MelroRex : ServiceBase
    {
        /// <summary>
        /// Created in the constructor. Every reply to the client goes through its SendMessage.
        /// </summary>
        private IPCServer server;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The constructor replaces the instance built by InitializeComponent, so the log actually
        /// used is the one given the custom source and log name.
        /// </summary>
        private System.Diagnostics.EventLog eventLog1;

        /// <summary>
        /// The values match the Windows service state codes, so they can be passed straight to
        /// SetServiceStatus.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        };

        /// <summary>
        /// Success is encoded as an empty message: wasOk is true exactly when the text is empty. A
        /// failure therefore needs non-empty text to be seen as one.
        /// </summary>
        private class Result
        {
            private string message;

            public static Result fail(string msg)
            {
                return new Result(msg);
            }
            public static Result ok()
            {
                return new Result("");
            }

            public Boolean wasOk()
            {
                return message.Length == 0;
            }
            public String getErrorMessage()
            {
                return message;
            }

            private Result(string msg)
            {
                message = msg;
            }
        }

        /// <summary>
        /// Filled in by ExecuteCommand. ExitCode stays -1 when the process could not be started or
        /// waited on.
        /// </summary>
        private class CommandResult
        {
            public int ExitCode { get; set; }
            public string Output { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// The sequential layout mirrors the native SERVICE_STATUS record, which SetServiceStatus
        /// reads by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// The path is marshalled as a Unicode string. VerifyFileSignature copies this struct into
        /// unmanaged memory and points WinTrustData.pFile at it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        };

        /// <summary>
        /// Field order and sizes must match the native WINTRUST_DATA record, because cbStruct is
        /// computed from this struct and passed to WinVerifyTrust.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        };

        /// <summary>
        /// These are native WinTrust values used to build WinTrustData: no UI, no revocation check,
        /// a file target, and the hash-only provider flag.
        /// </summary>
        private const int WTD_UI_NONE = 2;
        private const int WTD_REVOKE_NONE = 0;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_HASH_ONLY_FLAG = 0x200;
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);


        /// <summary>
        /// Used only for the start-up event log entry.
        /// </summary>
        private int eventId = 1;

        /// <summary>
        /// The message and connect handlers are wired here, before OnStart starts the server
        /// thread, so they are set before any client can connect.
        /// </summary>
        public MelroRex()
        {
            this.InitializeComponent();
            eventLog1 = new System.Diagnostics.EventLog();

            eventLog1.Source = "devioushelper";
            eventLog1.Log = "NordeTia";

            // create event source if it does not exists
            if (!System.Diagnostics.EventLog.SourceExists(eventLog1.Source))
            {
                // Registers the source under the custom log only when it does not exist yet; later
                // runs reuse it.
                System.Diagnostics.EventLog.CreateEventSource(eventLog1.Source, eventLog1.Log);
            }

            server = new IPCServer(eventLog1);
            // Set up the message received handler
            server.OnMessageReceived = Install;
            server.OnClientConnected = SendVersionOnConnect;
        }

        private void SendVersionOnConnect()
        {
            // Send version info as first log message
            SendLog("Helper version: " + GetVersion());
        }

        /// <summary>
        /// Log frames are prefixed with 9 and "; ", for example "9; Checking signature...". This
        /// keeps them apart from the result codes 0 to 3.
        /// </summary>
        private void SendLog(String message)
        {
            server.SendMessage("9" + "; " + message);
        }

        /// <summary>
        /// Runs on the server thread for every received frame. The client therefore gets all
        /// progress frames before the final result frame, and the next frame is read only after the
        /// installer exits.
        /// </summary>
        private void Install(string executableFile)
        {
            // Send initial log message
            SendLog("Received install request: " + executableFile);

            // Removes every NUL character before the text is split and checked.
            executableFile = executableFile.Replace("\0", string.Empty);
            // Splits at the first semicolon. "C:\app\setup.exe;/DIR=x" gives the path
            // "C:\app\setup.exe" and the arguments "/DIR=x". Without a semicolon the arguments are
            // empty.
            int colPos = executableFile.IndexOf(';');
            string arguments = "";
            if (colPos != -1)
            {
                arguments = executableFile.Substring(colPos + 1);
                executableFile = executableFile.Substring(0, colPos);
                eventLog1.WriteEntry("Arguments: " + arguments);
            }

            SendLog("Executable: " + executableFile);
            SendLog("Arguments: " + arguments);

            // The silent switch is always put first, so the example above runs with "/VERYSILENT
            // /DIR=x".
            arguments = "/VERYSILENT " + arguments;

            SendLog("Checking signature...");

            // These subjects are compared with the signer certificate by substring match in
            // CheckSignature.
            string[] allowedSubjects = { "Zaltebex Technical Limited", "NordeTia Limited" };
            MelroRex.Result signature_check_result = CheckSignature(executableFile, allowedSubjects);

            if (!signature_check_result.wasOk())
            {
                // Code 1 is sent for a subject mismatch, the one failure text here that starts
                // with "Invalid certificate". The missing-file, chain, WinVerifyTrust and
                // exception failures get 2.
                int errorCode = signature_check_result.getErrorMessage().StartsWith("Invalid certificate") ? 1 : 2;
                SendLog("Signature check failed: " + signature_check_result.getErrorMessage());
                server.SendMessage(errorCode.ToString() + "; " + signature_check_result.getErrorMessage());
                return;
            }

            SendLog("Signature OK, executing installer...");

            // Blocks until the installer exits. An ExitCode of -1 from a start failure also goes
            // to the failure branch.
            CommandResult result = ExecuteCommand(executableFile, arguments);
            if (result.ExitCode == 0)
            {
                eventLog1.WriteEntry("Success: " + result.Output + " running " + executableFile + " " + arguments, EventLogEntryType.Information);
                SendLog("Installer completed successfully");
                server.SendMessage("0" + "; " + "success");
            }
            else
            {
                eventLog1.WriteEntry("Error: " + result.Output + " running " + executableFile + " " + arguments, EventLogEntryType.Error);
                SendLog("Installer failed with exit code " + result.ExitCode + ": " + result.Error);
                // Result frame 3 carries the captured stderr, or the exit-code line made up when
                // stderr was empty, followed by the command line.
                server.SendMessage("3" + "; " + result.Error + " running " + executableFile + " " + arguments);
            }
        }

        /// <summary>
        /// Returns ok only after four checks pass in this order: the file exists, its embedded
        /// signer certificate builds a chain, the certificate subject contains an allowed name, and
        /// WinVerifyTrust returns 0. Any exception, such as loading a certificate from an unsigned
        /// file, becomes a failure Result instead of propagating.
        /// </summary>
        private MelroRex.Result CheckSignature(string executableFile, string[] allowedSubjects)
        {
            try
            {
                if (!File.Exists(executableFile))
                {
                    string msg = "File not found: " + executableFile;
                    SendLog(msg);
                    return MelroRex.Result.fail(msg);
                }

                var fileInfo = new FileInfo(executableFile);
                SendLog("File exists: " + executableFile + " | Size: " + fileInfo.Length + " bytes");

                SendLog("Loading certificate from: " + executableFile);
                // create the certificate object from the executable file
                var certificate = new X509Certificate2(executableFile);

                // The full certificate details go only to the event log; the client gets just the
                // subject.
                string certificateInfo = "Subject: " + certificate.Subject +
                    "\nIssuer: " + certificate.Issuer +
                    "\nValid from: " + certificate.NotBefore.ToString() +
                    "\nValid until: " + certificate.NotAfter.ToString() +
                    "\nThumbprint: " + certificate.Thumbprint +
                    "\n";

                eventLog1.WriteEntry(certificateInfo, EventLogEntryType.Information);
                SendLog("Certificate subject: " + certificate.Subject);

                // create the X509 certificate chain object - this does all the heavy lifting
                var chainPolicy = new X509ChainPolicy
                {
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid,
                    VerificationTime = DateTime.Now
                };

                // The policy skips revocation checks and ignores validity periods, so expired or
                // not-yet-valid certificates do not make Build fail.
                var chain = new X509Chain();
                chain.ChainPolicy = chainPolicy;

                // this is where all the heavy-lifting happens, so we'll stick this within a try/catch. 
                if (chain.Build(certificate))
                {
                    // chain built correctly, so now let's extract the subject part of the certificate
                    // to compare as a string
                    foreach (string allowed in allowedSubjects)
                    {
                        // This is a substring test on the full distinguished name. For example,
                        // the subject "CN=Example Ltd, O=Example Ltd" matches the allowed name
                        // "Example Ltd". The first match decides the outcome.
                        if (certificate.Subject.Contains(allowed))
                        {
                            // the certificate only names the signer; the signature over the file's contents must hold too
                            int trust = VerifyFileSignature(executableFile);
                            // Any nonzero WinVerifyTrust status fails the check and is reported as
                            // eight hex digits.
                            if (trust != 0)
                            {
                                string error = "Could not verify the signature of: " + executableFile + " | WinVerifyTrust: 0x" + trust.ToString("X8");
                                SendLog(error);
                                return MelroRex.Result.fail(error);
                            }
                            // certificate chain checks out OK and subject is what we're expecting... success!
                            return MelroRex.Result.ok();
                        }
                    }
                    // Reached only when the chain built but no allowed name matched. Install maps
                    // this prefix to code 1.
                    string msg = "Invalid certificate. Found: " + certificate.Subject + " | Expected one of: " + String.Join(", ", allowedSubjects);
                    SendLog(msg);
                    return MelroRex.Result.fail(msg);
                }
                else
                {
                    // error building cert chain - this is an easy way to get the overall error for the chain build, you can also iterate the chainstatus
                    // collection and get the individual status for each certificate in the chain
                    string chainStatus = "";
                    // Joins every chain status as "Status: information; " so the client can see
                    // why the build failed.
                    foreach (var status in chain.ChainStatus)
                    {
                        chainStatus += status.Status.ToString() + ": " + status.StatusInformation + "; ";
                    }
                    string msg = "Could not build certificate chain for: " + certificate.Subject + " | Chain status: " + chainStatus;
                    SendLog(msg);
                    return MelroRex.Result.fail(msg);
                }
            }
            catch (Exception ex)
            {
                // The full details, including the stack trace, go to the event log and a log
                // frame. The returned failure keeps only the message, HResult and path.
                string innerEx = ex.InnerException != null ? ex.InnerException.Message : "none";
                string msg = "Exception: " + ex.Message + " | HResult: 0x" + ex.HResult.ToString("X8") + " | Inner: " + innerEx + " | Path: " + executableFile + " | Stack: " + ex.StackTrace;
                eventLog1.WriteEntry(msg, EventLogEntryType.Error);
                SendLog(msg);
                return MelroRex.Result.fail(ex.Message + " | HResult: 0x" + ex.HResult.ToString("X8") + " | Path: " + executableFile);
            }
        }

        // Authenticode check of the file's digest and signature; the chain is checked in CheckSignature
        static private int VerifyFileSignature(string executableFile)
        {
            // Copies the file info into unmanaged memory, including a native copy of the path
            // string, because WinTrustData refers to it by pointer.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = executableFile };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            Marshal.StructureToPtr(fileInfo, pFile, false);
            // Fields that are not set stay zero, including dwStateAction and hWVTStateData. No
            // verification state is kept, so none has to be released afterwards.
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf(typeof(WinTrustData)),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = pFile,
                dwProvFlags = WTD_HASH_ONLY_FLAG
            };
            try
            {
                // Returns 0 when the file's signature is accepted; any other value is a trust
                // provider status code.
                return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
            }
            finally
            {
                // DestroyStructure frees the native path string made by StructureToPtr. It must
                // run before FreeHGlobal, because the pointer to that string is stored inside the
                // block.
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Starts the file directly without the shell, with stdout and stderr redirected and
        /// collected line by line through events, then blocks until the process exits.
        /// </summary>
        static private CommandResult ExecuteCommand(string command, string arguments)
        {
            var process = new Process();
            process.StartInfo.FileName = command;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            StringBuilder outputBuilder = new StringBuilder();
            StringBuilder errorBuilder = new StringBuilder();
            int exitCode = -1;
            try
            {
                // The handlers run on pool threads. Null lines, which mark the end of a stream,
                // and empty lines are skipped.
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                        outputBuilder.AppendLine(e.Data);
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                        errorBuilder.AppendLine(e.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless WaitForExit also waits until the redirected streams reach end
                // of data, so both builders are complete after it returns.
                process.WaitForExit();

                // Wait for async output to complete
                process.WaitForExit();
                exitCode = process.ExitCode;

                // Ensure complete output capture
                if (process.ExitCode != 0 && errorBuilder.Length == 0)
                {
                    // Makes sure a nonzero exit always has error text. For example, exit code 5
                    // with no stderr output gives "Process exited with error code: 5".
                    errorBuilder.AppendLine(String.Format("Process exited with error code: {0}", process.ExitCode));
                }
            }
            catch (Exception ex)
            {
                // A start failure, such as a path that cannot be executed, leaves exitCode at -1
                // and puts the exception details in Error.
                errorBuilder.AppendLine("Exception: " + ex.Message);
                errorBuilder.AppendLine(ex.StackTrace);
                errorBuilder.AppendLine("Source: " + ex.Source);
            }
            return new CommandResult
            {
                ExitCode = exitCode,
                Output = outputBuilder.ToString(),
                Error = errorBuilder.ToString()
            };
        }

        /// <summary>
        /// Runs a command line through cmd.exe by writing it to standard input; closing the input
        /// lets cmd exit after the command. Any stderr text marks failure, and stdout is read and
        /// discarded.
        /// </summary>
        private MelroRex.Result Execute(string command)
        {
            var process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();

            // NUL characters are removed after cmd.exe has started and before the command is
            // written.
            command = command.Replace("\0", string.Empty);

            eventLog1.WriteEntry("Cmd started to run task: " + command);

            MelroRex.Result result;
            try
            {
                process.StandardInput.WriteLine(command);
                process.StandardInput.Flush();
                process.StandardInput.Close();
                process.WaitForExit();
                // stderr is read in full only after the process has exited.
                var stderr = process.StandardError.ReadToEnd();
                if (stderr != "")
                {
                    result = MelroRex.Result.fail(stderr);
                }
                else
                {
                    result = MelroRex.Result.ok();
                }
                process.StandardOutput.ReadToEnd();
            }
            catch (Exception e)
            {
                result = MelroRex.Result.fail(e.ToString());
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// The same value is logged at start and sent to each new client.
        /// </summary>
        private string GetVersion()
        {
            return HelperVersion.Value;
        }

        /// <summary>
        /// The accept loop runs on its own thread so OnStart can return to the service controller.
        /// The server writes its port file and starts listening there, independently of the status
        /// updates below.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            string currentVersion = GetVersion();
            eventLog1.WriteEntry("OnStart called - service starting. Version: " + currentVersion, EventLogEntryType.Information, eventId);

            var t = new Thread(server.run);
            t.Start();

            // Update the service state to Start Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // The wait hint is 100000 milliseconds, the time the service controller allows before
            // it expects the next status update.
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // Set up a timer to trigger every minute.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = 60000; // 60 seconds
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
            timer.Start();

            // Update the service state to Running.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        protected override void OnStop()
        {
            eventLog1.WriteEntry("In OnStop.");

            // Update the service state to Stop Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // Updat the service state to Stopped.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);

            // The listener is stopped after STOPPED has been reported, which ends the accept loop
            // on the run thread.
            server.stop();
        }

        protected override void OnContinue()
        {
            eventLog1.WriteEntry("In OnContinue.");
        }

        public void OnTimer(object sender, System.Timers.ElapsedEventArgs args)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // MelroRex
            // 
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            // 
            // MelroRex
            // 
            this.ServiceName = "MelroRex";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }

        #endregion
    }
}
