using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Clock abstraction so hooks can run against real or non-real time; IsRealTime tells which.
    /// </summary>
    public interface ITimeService
    {
        DateTime Now { get; }
        DateTime UtcNow { get; }
        Task Delay(int milliseconds);
        Task Delay(int milliseconds, CancellationToken cancellationToken);
        Task Delay(TimeSpan timespan);
        Task Delay(TimeSpan timespan, CancellationToken cancellationToken);
        bool IsRealTime { get; }
    }

    /// <summary>
    /// The timestamp member is lower-case, unlike the other properties.
    /// </summary>
    public interface ITimeStampReceiver
    {
        DateTime timestamp { get; set; }
    }
}
