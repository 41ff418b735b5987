/*
 * Abstracts the clock and waiting behind ITimeService, with local and UTC time, four Delay
 * overloads and an IsRealTime flag, while TimeService.Current holds one shared instance.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORVIBEX.ServerObjects
{
    public interface ITimeService
    {
        /// <summary>
        /// Local time
        /// </summary>
        System.DateTime Now { get; }

        /// <summary>
        ///  UTC time
        /// </summary>
        System.DateTime UtcNow { get; }

        Task Delay(int milliseconds);
        Task Delay(int milliseconds, CancellationToken cancellationToken);
        Task Delay(System.TimeSpan timespan);
        Task Delay(System.TimeSpan timespan, CancellationToken cancellationToken);

        bool IsRealTime { get; }
    }

    public static class TimeService
    {
        /// <summary>
        /// Public static field, so it stays null until some code assigns it.
        /// </summary>
        public static ITimeService Current;
    }
}
