/*
 * Declares a settable DateTime timestamp property for implementing types.
 */
using System;

namespace LORVIBEX.ServerObjects
{
    public interface ITimeStampReceiver
    {
        DateTime timestamp { get; set; }
    }
}
