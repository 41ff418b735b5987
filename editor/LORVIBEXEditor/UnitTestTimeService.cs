/*
 * Simulated clock for timed code: Now starts at the current local time or a given start, and after
 * construction changes only when a Delay or Wait call adds its duration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIBEXEditor
{
	public class UnitTestTimeService : LORVIBEX.ServerObjects.ITimeService
	{
		private DateTime _Now;
		public DateTime Now { get { return _Now; } private set { _Now = value; } }
		/// <summary>
		/// ToUniversalTime converts Now unless its Kind is already Utc.
		/// </summary>
		public DateTime UtcNow { get { return Now.ToUniversalTime(); } }
		public bool IsRealTime { get { return false; } }

		public UnitTestTimeService()
		{
			this.Now = DateTime.Now;
		}

		public UnitTestTimeService(DateTime start)
		{
			this.Now = start;
		}

		public async Task Delay(int milliseconds)
		{
			// Yielding makes the returned task finish asynchronously, as a real delay would,
			// before the clock jumps by the full duration.
			await Task.Yield();
			this.Now += TimeSpan.FromMilliseconds(milliseconds);
		}

		public async Task Delay(int milliseconds, CancellationToken cancellationToken)
		{
			await Task.Yield();
			this.Now += TimeSpan.FromMilliseconds(milliseconds);
		}

		public async Task Delay(TimeSpan timespan)
		{
			await Task.Yield();
			this.Now += timespan;
		}

		public async Task Delay(TimeSpan timespan, CancellationToken cancellationToken)
		{
			await Task.Yield();
			this.Now += timespan;
		}

		/// <summary>
		/// Advances the clock at once, without yielding.
		/// </summary>
		public void Wait(int milliseconds)
		{
			this.Now += TimeSpan.FromMilliseconds(milliseconds);
		}

		public void Wait(TimeSpan timespan)
		{
			this.Now += timespan;
		}
	}
}
