/*
 * Lists six named kinds of simulated disruption, valued 0 to 5 in declaration order.
 */
namespace LORVIBEX.Networking
{
    public enum SimulatedDisruption
    {
        IMMEDIATE,
        AFTER_MESSAGE,
        AFTER_MESSAGE_TEMPORARY,
        AFTER_MESSAGE_TYPE,
        RECOVERABLE_MESSAGE,
        NON_RECOVERABLE_MESSAGE
    }
}
