/*
 * Holds the state of one outstanding request: the message sent, completion sources for its
 * response and its send, timing and stale-check flags, and a sequence number that IsStale and
 * IsTimedOut read.
 */
using LORVIBEX.ServerObjects;
using System.Threading.Tasks;
using System;

namespace App.Caching
{
    internal class PendingRequest
    {
        public TaskCompletionSource<ServerObjectMessage> ResponseSource;
        public Task StaleCheckTask;
        public ServerObjectMessage Message;
		public bool MissedStaleCheck;
        public bool IsTimerStarted;
        public DateTime StartedAt;

        public TaskCompletionSource<bool> SendCompletionSource;
        public Task TimeoutTask;
        public bool Flagged;

        /// <summary>
        /// IsStale compares this against a caller-supplied sequence, and a higher value makes the
        /// request not stale.
        /// </summary>
        public ulong Sequence;

        /// <summary>
        /// A request newer than the given sequence is never stale; older or equal ones are stale
        /// once they missed a stale check or timed out.
        /// </summary>
        public bool IsStale(ITimeService timeService, ulong sequence)
        {
            if(Sequence > sequence)
            {
                return false;
            }
            if (MissedStaleCheck)
            {
                return true;
            }
            return IsTimedOut(timeService);
        }

	    public bool IsTimedOut(ITimeService timeService)
	    {
	        // Before IsTimerStarted is set, a request never times out. After that, only elapsed
	        // time strictly greater than staleCallTimeout counts.
	        if (!IsTimerStarted)
	        {
                return false;
            }
			if(timeService.Now - StartedAt > ServerObjectSyncer.staleCallTimeout )
			{
				return true;
			}
			return false;
		}

		public override string ToString()
		{
			return string.Format(global::App.Text.StringTable.GetString213(),
			                     Message.GetType().Name,ResponseSource.Task.IsCompleted);
		}
	}
}
