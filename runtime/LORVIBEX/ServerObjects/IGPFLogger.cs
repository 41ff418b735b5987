namespace LORVIBEX.ServerObjects
{
    /// <summary>
    /// Logging interface used on server and client.
    /// </summary>
    public interface IGPFLogger
    {
        /// <summary>
        /// General logging output.
        /// </summary>
        /// <param name="message">Message to output.</param>
        void Log(string message);

        /// <summary>
        /// Error output.
        /// </summary>
        /// <param name="message">Message to output.</param>
        void Error(string message);

        /// <summary>
        /// Warning output.
        /// </summary>
        /// <param name="message">Message to output.</param>
        void Warning(string message);

        /// <summary>
        /// Exception handler.
        /// </summary>
        /// <param name="exception">Exception to handle.</param>
        void Exception(System.Exception exception);
    }

    /// <summary>
    /// Levels rise in verbosity, with TRACE logging every message between client and server.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Numeric order matters if levels are compared to filter output; do not reorder.
        /// </summary>
        NORMAL,   // throws messages normal messages to the logger.
        DEBUG,    // throw error and debug exceptions only to the logger.
        INTERNAL, // throw debuggging logs + extra debugging logs that will be used when users make reports.
        TRACE     // Log every message between client and server.
    }
}
