using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AldeLix.Tests
{
    /// <summary>
    /// The one thread with the message loop that holds the tray, as Program runs it. The tests' tray, balloons and
    /// dialogs all run on it: Mono's WinForms keeps one caret for every thread, and a dialog's text box on another
    /// thread while a balloon painted here crashed the test host.
    /// </summary>
    internal static class TrayThread
    {
        private static readonly Lazy<Control> Loop = new Lazy<Control>(() =>
        {
            Control loop = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                loop = new Control();
                _ = loop.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return loop;
        });

        /// <summary>
        /// Runs the call on the tray's thread and waits for its result.
        /// </summary>
        internal static T Invoke<T>(Func<T> call) => (T)Loop.Value.Invoke(call);

        /// <summary>
        /// Starts the call on the tray's thread (a dialog runs its own loop there) and returns at once.
        /// </summary>
        internal static Task Post(Action call)
        {
            var done = new TaskCompletionSource<bool>();
            Loop.Value.BeginInvoke(new Action(() =>
            {
                try
                {
                    call();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }));
            return done.Task;
        }
    }
}
