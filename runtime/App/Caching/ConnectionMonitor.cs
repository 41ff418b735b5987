/*
 * Paces reconnection attempts. Each RunAsync call first waits on a pause gate. If the platform
 * reports internet and the session state is not Interrupted, it then applies a Fibonacci backoff
 * delay. Otherwise it clears the failure count and polls until both conditions recover. Pause and
 * Resume close and open the gate by swapping and completing a TaskCompletionSource, and
 * ResetRetries restarts the backoff.
 */
using System;
using System.Threading.Tasks;
using LORVIBEX;
using LORVIBEX.ServerObjects;

namespace App.Caching
{
    class ConnectionMonitor
    {
        int failedAttemptsCount;
        ITimeService _timeService;
        public SyncSession.SessionState ConnectionState;
        private TaskCompletionSource<bool> timeToRunSource;

        public ConnectionMonitor(ITimeService timeService)
        {
            _timeService = timeService;
            // Starts out completed, so the first RunAsync does not block until Resume is
            // called.
            this.timeToRunSource = new TaskCompletionSource<bool>();
            this.timeToRunSource.SetResult(true);
        }

        public async Task RunAsync()
        {
            await this.timeToRunSource.Task;
            if (LORVIBEX.Platform.Instance.IsInternetReachable && this.ConnectionState != SyncSession.SessionState.Interrupted)
            {
                // Post-increment means the first call after a reset sees 0 and runs without delay.
                // Later calls wait 1 s, 1 s, 2 s, 3 s, 5 s, and then 8 s from the seventh call on,
                // because the index is capped at the array's last slot.
                var failCount = failedAttemptsCount++;
                if (failCount != 0)
                {
                    var delayMilliseconds = FIBONACCI[Math.Min(failCount, FIBONACCI.Length -1)] * 1000;
                    await _timeService.Delay(delayMilliseconds);
                }
            }
            else
            {
                //Internet is not reachable wait!
                failedAttemptsCount = 0;
                await WaitUntilReachableAsync();
            }
        }

        private async Task WaitUntilReachableAsync()
        {
            // Polls every 500 ms and only returns once both conditions hold, so RunAsync never
            // completes while offline or interrupted.
            while (!LORVIBEX.Platform.Instance.IsInternetReachable || this.ConnectionState == SyncSession.SessionState.Interrupted)
            {
                await this._timeService.Delay(500);
            }
        }
        
        public void ResetRetries()
        {
            failedAttemptsCount = 0; 
        }

        private static int[] FIBONACCI = { 0, 1, 1, 2, 3, 5, 8 };

        public void Resume()
        {
            if(!this.timeToRunSource.Task.IsCompleted) {
                this.timeToRunSource.SetResult(true);
            }
        }

        public void Pause()
        {
            if(this.timeToRunSource.Task.IsCompleted) {
                // A fresh, uncompleted source makes later RunAsync calls block until Resume
                // completes it. Pausing twice keeps the same pending source.
                this.timeToRunSource = new TaskCompletionSource<bool>();
            }
        }

        public bool IsPaused => !this.timeToRunSource.Task.IsCompleted;
    }
}
