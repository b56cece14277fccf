using AldeLix.Services.Singletones;
using Timer = System.Timers.Timer;

namespace AldeLix.Helpers
{
    /// <summary>
    /// Counts down to the next try to reach the Gateway after it could not be reached, then reloads the client.
    /// </summary>
    public static class ReconnectionTimerHelper
    {
        private const int ReconnectionDelaySeconds = 60;
        private static readonly object _locker = new object();
        private static Timer _timer;

        /// <summary>
        /// Seconds left before the next try.
        /// </summary>
        public static int CurrentTime { get; private set; }

        public static void StartTimer()
        {
            lock (_locker)
            {
                _timer?.Dispose();
                CurrentTime = ReconnectionDelaySeconds;
                _timer = new Timer(1000);
                _timer.Elapsed += (s, e) =>
                {
                    if (--CurrentTime <= 0)
                    {
                        StopTimerAndReloadClient();
                    }
                };
                _timer.Start();
            }
        }

        public static void StopTimerAndReloadClient()
        {
            lock (_locker)
            {
                _timer?.Dispose();
                _timer = null;
                CurrentTime = 0;
            }
            SetupService.IsServerEnable = true;
            SetupService.Instance.ForceReload();
        }
    }
}
