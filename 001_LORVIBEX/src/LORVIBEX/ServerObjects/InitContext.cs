namespace LORVIBEX.ServerObjects
{
    public class InitContext
    {
        /// <summary>
        /// Time source handed to syncers while they initialise.
        /// </summary>
        public ITimeService timeService;
    }
}
