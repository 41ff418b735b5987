/*
 * Implements ITimeService over the system clock and Task.Delay, so callers get wall-clock time and
 * real waits, and IsRealTime reports true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIBEX.ServerObjects
{
    public class RealTimeService : ITimeService
    {
        public DateTime Now => DateTime.Now;
        public DateTime UtcNow => DateTime.UtcNow;
        
        public bool IsRealTime => true;

        public async Task Delay(int milliseconds) => await Task.Delay(milliseconds);
        public async Task Delay(TimeSpan timespan) => await Task.Delay(timespan);
        /// <summary>
        /// Cancelling the token ends the wait with a TaskCanceledException instead of letting it
        /// complete normally.
        /// </summary>
        public async Task Delay(int milliseconds, CancellationToken cancellationToken) => await Task.Delay(milliseconds, cancellationToken);
        public async Task Delay(TimeSpan timespan, CancellationToken cancellationToken) => await Task.Delay(timespan, cancellationToken);
    }
}
