/*
 * Starts an executable inside an interactive user's Windows session from the service.
 * ExecuteAppAsLoggedOnUser first enables SeIncreaseQuotaPrivilege in the service's own token. It
 * then treats each explorer.exe process as a logged-on session, drops sessions where the target
 * already runs and, if asked, all but one session. For the first remaining session it duplicates
 * that explorer's token into a primary token, builds the user's environment block and calls
 * CreateProcessAsUser. Each failing step is written to the event log and returns false. The
 * structs, enums and constants mirror Win32 layouts and flags for the P/Invoke calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using log4net;
using RenmeMex.Client.Service;
using RenmeMex.Service.Constants;

namespace RenmeMex.Service.Helpers
{
    using Service = RenmeMex.Client.Service.Service;

    public static class RunProcessHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RunProcessHelper));
        /// <summary>
        /// Matches a TOKEN_PRIVILEGES holding one privilege: a count, a 64-bit LUID and attributes.
        /// Pack = 1 keeps the LUID right after the 4-byte count, giving 16 bytes with no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }
        internal const int SE_PRIVILEGE_ENABLED = 2;
        internal const int TOKEN_QUERY = 8;
        internal const int TOKEN_ADJUST_PRIVILEGES = 32;
        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);
        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen );


        internal const int TOKEN_ASSIGN_PRIMARY = 0x00000001;
        internal const int TOKEN_DUPLICATE = 0x00000002;
        internal const int TOKEN_IMPERSONATE = 0x00000004;
        internal const int TOKEN_ADJUST_DEFAULT = 0x00000080;
        internal const int TOKEN_ADJUST_SESSIONID = 0x00000100;
        internal const int MAXIMUM_ALLOWED = 0x2000000;

        internal const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        internal const int NORMAL_PRIORITY_CLASS = 0x00000020;
        internal const int CREATE_NEW_CONSOLE = 0x00000010;
        /// <summary>
        /// Closes the Win32 handles from OpenProcessToken and DuplicateTokenEx.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const string SE_TCB_NAME = "SeTcbPrivilege";
        internal const string SE_RESTORE_NAME = "SeRestorePrivilege";
        private const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        private enum SECURITY_IMPERSONATION_LEVEL { SecurityAnonymous, SecurityIdentification, SecurityImpersonation, SecurityDelegation }

        /// <summary>
        /// Starts at 1 so that TokenPrimary and TokenImpersonation carry the Win32 values 1 and 2.
        /// </summary>
        private enum TOKEN_TYPE { TokenPrimary = 1, TokenImpersonation }

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phToken);

        [DllImport("advapi32.dll")]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, int dwDesiredAccess,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            int impersonationLevel, int dwTokenType, ref IntPtr phNewToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes, ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// All members stay zero or null except cb, which ExecuteAppAsLoggedOnUser sets to the
        /// struct's size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            public uint cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Returns true once a process is created in one session. With the default sessionId of -1
        /// any eligible session may be used; otherwise only that session can be. It returns false
        /// when no session lacks the target, including when the target already runs in every
        /// explorer session.
        /// </summary>
        public static bool ExecuteAppAsLoggedOnUser(string appName, string cmdLineArgs, int sessionId = -1)
        {
            Service.EventLogger.WriteEntry("In ExecuteAppAsLoggedOnUser for all users.",
               EventLogEntryType.Information);

            //----------------------- Setting the security privilege for CreateProcessAsUser -----------------------
            var hT = IntPtr.Zero;
            var hPToken = IntPtr.Zero;
            var hUserToken = IntPtr.Zero;

            // CreateProcessAsUser usually needs SeIncreaseQuotaPrivilege enabled on the caller.
            // This token is therefore opened only to adjust privileges and is closed before the
            // user's token is used.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES, ref hT))
            {
                Service.EventLogger.WriteEntry("OpenProcessToken failed: " + Marshal.GetLastWin32Error(),
                    EventLogEntryType.Error);
                return false;
            }

            // A count of 1 means the struct carries exactly one privilege; LookupPrivilegeValue
            // fills its LUID in place.
            var tkp = new TokPriv1Luid();
            tkp.Count = 1;
            tkp.Luid = 0;
            if (!LookupPrivilegeValue(null, SE_INCREASE_QUOTA_NAME, ref tkp.Luid))
            {
                Service.EventLogger.WriteEntry("LookupPrivilegeValue failed: " + Marshal.GetLastWin32Error(),
                    EventLogEntryType.Error);
                CloseHandle(hT);
                return false;
            }

            tkp.Attr = SE_PRIVILEGE_ENABLED;
            // A buffer length of 0 with null pointers asks for no copy of the previous privilege
            // state.
            if (!AdjustTokenPrivileges(hT, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                Service.EventLogger.WriteEntry("OpenProcessToken failed: " + Marshal.GetLastWin32Error(),
                    EventLogEntryType.Error);
                CloseHandle(hT);
                return false;
            }

            CloseHandle(hT);

            

            //----------------------- Finding which user is currently logged into the system -----------------------
            var userProcesses = new List<Process>();
            // Derives the bare file name by dropping the folder and the last four characters. For
            // C:\App\Client.exe, the last separator is at index 6, so the name starts at 7 and is
            // 17 - 6 - 5 = 6 characters long, giving Client.
            var processName = appName.Substring(appName.LastIndexOf("\\", StringComparison.Ordinal) + 1,
                    appName.Length - appName.LastIndexOf("\\", StringComparison.Ordinal) - 5);
            // Each explorer process is taken as one logged-on session, so two explorer processes
            // in one session give two entries.
            var explorerProcesses = Process.GetProcessesByName("explorer").ToList();
            LogAllSessionId(explorerProcesses, "After getting all sessions with explorer process.");
            if (explorerProcesses.Count > 0)
            {
                foreach (var process in explorerProcesses)
                {
                    var isSessionAlreadyUse = false;
                    // Marks the session as taken when any process with the target's name shares
                    // its session id.
                    foreach (var appProcesse in Process.GetProcessesByName(processName))
                    {
                        if (process.SessionId == appProcesse.SessionId)
                        {
                            Service.EventLogger.WriteEntry(processName + " is already running for user SessionId " + process.SessionId,
                                EventLogEntryType.Information);
                            isSessionAlreadyUse = true;
                            break;
                        }
                    }
                    // The && binds first. On versions above 5, session 0, which holds services
                    // there, is skipped; on version 5 every session counts, and lower versions add
                    // nothing.
                    if (Environment.OSVersion.Version.Major > 5 && process.SessionId > 0 || (Environment.OSVersion.Version.Major == 5))
                    {
                        if(!isSessionAlreadyUse)
                        {
                            Service.EventLogger.WriteEntry(processName + " is not running for user SessionId " + process.SessionId, EventLogEntryType.Information);
                            userProcesses.Add(process);
                        }
                    }
                }
            }
            // A value of -1 keeps every candidate; any other id narrows the list to that session,
            // which may leave it empty.
            if(sessionId != ServiceConstants.InvalidSessionId)
            {
                Service.EventLogger.WriteEntry(string.Format("ExecuteAppAsLoggedOnUser for the session with Id: {0}", sessionId), EventLogEntryType.Information);
                userProcesses = userProcesses.Where(process => process.SessionId == sessionId).ToList();
                LogAllSessionId(userProcesses, "After deleting redundant sessions from the list.");
            }
            if (userProcesses.Count > 0)
            {
                // Each pass either returns false or breaks after a launch, so only the first
                // candidate is ever tried.
                foreach (var userProcess in userProcesses)
                {
                    userProcess.StartInfo.LoadUserProfile = true;

                    //----------------------- Unsafe call -------------------------
                    try
                    {
                        // MAXIMUM_ALLOWED asks for whatever access the service can get on the
                        // explorer's token.
                        if (!OpenProcessToken(userProcess.Handle, MAXIMUM_ALLOWED, ref hUserToken))
                        {
                            Service.EventLogger.WriteEntry("Unable to OpenProcessToken " + Marshal.GetLastWin32Error(),
                                EventLogEntryType.Error);
                            return false;
                        }

                        var sec = new SECURITY_ATTRIBUTES();
                        sec.nLength = Marshal.SizeOf(sec);

                        // CreateProcessAsUser takes a primary token, so the explorer's token is
                        // duplicated as TokenPrimary.
                        if (!DuplicateTokenEx(hUserToken, MAXIMUM_ALLOWED, ref sec,
                            (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, (int)TOKEN_TYPE.TokenPrimary, ref hPToken))
                        {
                            Service.EventLogger.WriteEntry("Unable to duplicate token " + Marshal.GetLastWin32Error(),
                                EventLogEntryType.Error);
                            return false;
                        }

                        // Logs the service's own identity, not that of the session's user.
                        _log.Info("Duplicated the token " + WindowsIdentity.GetCurrent().Name);
                        var si = new STARTUPINFO();
                        si.cb = (uint)Marshal.SizeOf(si);

                        var sa = new SECURITY_ATTRIBUTES();
                        var tSa = new SECURITY_ATTRIBUTES();

                        PROCESS_INFORMATION pi;

                        //----------------------- Needed only if a Console Process is to be created --------------------
                        var dwCreationFlags = (uint)(NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE);

                        // The environment is built from the user's token so the child sees that
                        // user's variables; if this fails, the launch still goes ahead, only
                        // without the Unicode flag.
                        if (!CreateEnvironmentBlock(out var lpEnvironment, hUserToken, true))
                        {
                            Service.EventLogger.WriteEntry("Unable to create user's enviroment block " + Marshal.GetLastWin32Error(),
                                EventLogEntryType.Error);
                        }
                        else
                        {
                            // CreateEnvironmentBlock builds a Unicode block, and this flag tells
                            // CreateProcessAsUser to read it that way.
                            dwCreationFlags |= CREATE_UNICODE_ENVIRONMENT;
                        }

                        // The working directory is the executable's folder, e.g.
                        // "C:\App\Client.exe" runs in "C:\App". The command line starts with the
                        // program's name, as the child reads its arguments only after that.
                        if (!CreateProcessAsUser(hPToken, appName, "\"" + appName + "\" " + cmdLineArgs,
                            ref sa, ref tSa, true, dwCreationFlags, lpEnvironment,
                            appName.Substring(0, appName.LastIndexOf('\\')), ref si, out pi))
                        {
                            var lastError = Marshal.GetLastWin32Error();
                            Service.EventLogger.WriteEntry("Unable to create process " + lastError,
                                EventLogEntryType.Error);
                            // 740 is the Win32 error for an operation that requires elevation, so
                            // it gets an extra hint in the log.
                            if (lastError == 740)
                            {
                                Service.EventLogger.WriteEntry("Please check the installation as some elevated permissions is required to execute the binaries", EventLogEntryType.Error);
                            }
                            return false;
                        }


                        // Looks up the new process by the id CreateProcessAsUser reported. This
                        // throws if that process has already exited, and the finally block still
                        // closes the tokens.
                        var process = Process.GetProcessById(Convert.ToInt32(pi.dwProcessId));
                        process.StartInfo.LoadUserProfile = true;
                        break;
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early returns, so both
                        // token handles are closed each time.
                        CloseHandle(hUserToken);
                        CloseHandle(hPToken);
                    }
                }
            }
            else
            {
                Service.EventLogger.WriteEntry("No user has been identified to have logged into the system.",
                    EventLogEntryType.Error);
                return false;
            }

            Service.EventLogger.WriteEntry("Finished ExecuteAppAsLoggedOnUser for all users.",
               EventLogEntryType.Information);
            return true;
        }

        /// <summary>
        /// Joins the session ids into one event-log entry after the stage message; for example,
        /// sessions 1 and 3 give " SessionId: 1;  SessionId: 3; ".
        /// </summary>
        private static void LogAllSessionId(List<Process> processes, string message)
        {
            var sessionIds = processes.Select(process => process.SessionId);
            var allsesioonId = string.Empty;
            foreach (var sessionId in sessionIds)
            {
                allsesioonId += " " + $"SessionId: {sessionId}" + "; ";
            }
            Service.EventLogger.WriteEntry($"Stage: {message}{Environment.NewLine}All session id: {allsesioonId}", EventLogEntryType.Information);
        }
    }
}
