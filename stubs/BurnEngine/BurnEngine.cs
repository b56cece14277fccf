// Stand-in for the WiX Burn engine (the native bundle host program, which cannot run here). It creates the
// bootstrapper application through BootstrapperCore's factory, as Burn's managed host does, keeps the string
// variables (command-line "Name=Value" pairs included), and runs Detect, Plan and Apply over the bundle's package
// chain by raising the application's callbacks on its own thread. Installing a package only records it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public class BurnEngine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int NotFound = unchecked((int)0x80070490);
        private const int MoreData = unchecked((int)0x800700EA);
        private const int UserExit = unchecked((int)0x80070642);

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
        private readonly IList<string> _chain;
        private readonly ManualResetEvent _quit = new ManualResetEvent(false);
        private readonly object _phase = new object();
        private IBootstrapperApplication _application;

        public BurnEngine(IEnumerable<string> chain)
        {
            _chain = chain.ToList();
        }

        public IBootstrapperApplication Application => _application;

        public List<string> LogLines { get; } = new List<string>();

        /// <summary>
        /// The state the application asked for each package when the engine planned it.
        /// </summary>
        public Dictionary<string, RequestState> PlannedPackages { get; } = new Dictionary<string, RequestState>();

        public List<string> InstalledPackages { get; } = new List<string>();

        /// <summary>
        /// What applying reports once every planned package is installed (0, or an HRESULT for a failed install).
        /// </summary>
        public int ApplyStatus { get; set; }

        public int? ExitCode { get; private set; }

        /// <summary>
        /// Starts the application with Burn's command line ("/s", "/q", "/quiet" or "/silent" show no UI, "/passive"
        /// a progress UI, "/uninstall" removes; "Name=Value" sets a variable) and waits until it quits.
        /// </summary>
        public int? Run(string[] args, TimeSpan timeout)
        {
            var display = Display.Full;
            var action = LaunchAction.Install;
            // Switches other than these, such as /norestart, /repair or /layout, are ignored here,
            // whereas Burn honors them.
            foreach (var arg in args)
            {
                var option = arg.TrimStart('/', '-').ToLowerInvariant();
                var separator = arg.IndexOf('=');
                if (separator > 0)
                {
                    _variables[arg.Substring(0, separator)] = arg.Substring(separator + 1);
                }
                else if (option == "s" || option == "q" || option == "quiet" || option == "silent")
                {
                    display = Display.None;
                }
                else if (option == "passive")
                {
                    display = Display.Passive;
                }
                else if (option == "uninstall")
                {
                    action = LaunchAction.Uninstall;
                }
            }

            object command = new Command();
            SetField(command, "action", action);
            SetField(command, "display", display);
            SetField(command, "restart", Restart.Prompt);
            SetField(command, "wzCommandLine", string.Join(" ", args));
            var unboxed = (Command)command;
            _application = new BootstrapperApplicationFactory().Create(this, ref unboxed);
            _application.OnStartup();
            // Unlike Burn, which keeps running until the application calls Quit, this gives up
            // after the timeout and then returns null if Quit was never called.
            _quit.WaitOne(timeout);
            _application.OnShutdown();
            return ExitCode;
        }

        public void Detect(IntPtr hwndParent)
        {
            Post(() =>
            {
                // Every package is reported absent and the bundle as not installed, whatever is on
                // the machine, unlike Burn, which detects their real state.
                _application.OnDetectBegin(false, _chain.Count);
                foreach (var id in _chain)
                {
                    _application.OnDetectPackageBegin(id);
                    _application.OnDetectPackageComplete(id, 0, PackageState.Absent);
                }
                _application.OnDetectComplete(0);
            });
        }

        public void Plan(LaunchAction action)
        {
            Post(() =>
            {
                var status = 0;
                PlannedPackages.Clear();
                _application.OnPlanBegin(_chain.Count);
                foreach (var id in _chain)
                {
                    var state = action == LaunchAction.Install ? RequestState.Present : RequestState.Absent;
                    if (_application.OnPlanPackageBegin(id, ref state) == Result.Cancel)
                    {
                        status = UserExit;
                        break;
                    }
                    PlannedPackages[id] = state;
                    _application.OnPlanPackageComplete(id, 0, PackageState.Absent, state,
                        state == RequestState.Present ? ActionState.Install : ActionState.None, ActionState.None);
                }
                _application.OnPlanComplete(status);
            });
        }

        public void Apply(IntPtr hwndParent)
        {
            Post(() =>
            {
                var status = ApplyStatus;
                // Burn also caches packages and raises cache and progress callbacks while
                // applying; this stub raises only the apply and execute callbacks.
                _application.OnApplyBegin();
                var packages = PlannedPackages.Where(p => p.Value == RequestState.Present).Select(p => p.Key).ToList();
                _application.OnExecuteBegin(packages.Count);
                foreach (var id in packages)
                {
                    if (_application.OnExecutePackageBegin(id, true) == Result.Cancel)
                    {
                        status = UserExit;
                        break;
                    }
                    InstalledPackages.Add(id);
                    _application.OnExecutePackageComplete(id, 0, ApplyRestart.None, 0);
                }
                _application.OnExecuteComplete(status);
                _application.OnApplyComplete(status, ApplyRestart.None);
            });
        }

        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            _quit.Set();
        }

        public void Log(LogLevel level, string message)
        {
            lock (LogLines)
            {
                LogLines.Add(level + ": " + message);
            }
        }

        /// <summary>
        /// Copies the value and its terminating NUL into the caller's buffer of <paramref name="pcchValue"/>
        /// characters, or asks for a larger one.
        /// </summary>
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            lock (_variables)
            {
                if (!_variables.TryGetValue(wzVariable, out var value))
                {
                    return NotFound;
                }
                if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
                {
                    pcchValue = value.Length + 1;
                    return MoreData;
                }
                var chars = (value + "\0").ToCharArray();
                Marshal.Copy(chars, 0, wzValue, chars.Length);
                return 0;
            }
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            lock (_variables)
            {
                if (wzValue == IntPtr.Zero)
                {
                    _variables.Remove(wzVariable);
                }
                else
                {
                    _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
                }
            }
        }

        public void GetPackageCount(out int pcPackages) => pcPackages = _chain.Count;

        /// <summary>
        /// The numeric, version, format, escape, condition, embedded, update, source and
        /// approved-exe calls throw here, whereas Burn carries them out.
        /// </summary>
        public int GetVariableNumeric(string wzVariable, out long pllValue) => throw new NotImplementedException();
        public int GetVariableVersion(string wzVariable, out long pqwValue) => throw new NotImplementedException();
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotImplementedException();
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) => throw new NotImplementedException();
        public void EvaluateCondition(string wzCondition, out bool pf) => throw new NotImplementedException();
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) => throw new NotImplementedException();
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) => throw new NotImplementedException();
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) => throw new NotImplementedException();
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) => throw new NotImplementedException();
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) => throw new NotImplementedException();
        public void SetVariableNumeric(string wzVariable, long llValue) => throw new NotImplementedException();
        public void SetVariableVersion(string wzVariable, long qwValue) => throw new NotImplementedException();
        /// <summary>
        /// Does nothing here, whereas Burn closes its splash screen.
        /// </summary>
        public void CloseSplashScreen() { }
        /// <summary>
        /// Reports success at once and starts no elevated engine process, unlike Burn.
        /// </summary>
        public int Elevate(IntPtr hwndParent) => 0;
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) => throw new NotImplementedException();

        /// <summary>
        /// Burn runs each phase on its engine thread, one after another, and returns to the caller at once.
        /// </summary>
        private void Post(Action phase)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_phase)
                {
                    phase();
                }
            });
        }

        private static void SetField(object command, string name, object value)
        {
            typeof(Command).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, value);
        }
    }
}
