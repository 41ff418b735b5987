using System.Collections.Generic;

namespace LORVIBEX.ServerObjects
{
    public class SOUpdateResult
    {
        // true if the update succeeded, false if the retry attempts were exceeded.
        public bool Success; 
    }

    // This class provides the interface for a region and app defined class to send
    // messages during start.  Occurs after the system is loaded.
    // All functions should be overridden by the inheriting class if they are to be used.
    public abstract class Startup
    {
        // Called after the system is booted and loaded.
        public abstract void Start(IGPFLogger logger, ServerEnv env, ITimeService timeService);

        // messages to send during startup.  Populated by the Send() function
        List<Outcome> outcomes = new List<Outcome>();
        private void AddOutcome(Outcome outcome)
        {
            outcomes.Add(outcome);
        }

        protected void Send(SOID soid, ServerObjectMessage obj)
        {
            // A fresh hop budget of 10 limits how many times the message can be forwarded between
            // regions.
            obj.remainingHops = ServerObject.DefaultMaxHops;
            // The message is serialized right away, so changes made to obj after Send are not
            // sent.
            byte[] value = ServerObjectMessage.SerializeToBytes(obj);
            AddOutcome(new Outcome() { target = MessageDest.CreateFromSOID(soid), delaySeconds = 0, value = value });
        }

        /// <summary>
        /// This returns the live list, not a copy.
        /// </summary>
        public static List<Outcome> GetOutcomes(Startup startup)
        {
            return startup.outcomes;
        }
    }
}
