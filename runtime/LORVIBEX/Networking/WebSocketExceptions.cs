/*
 * Defines a WebSocketException base and three subclasses that differ only by type, so callers can
 * catch invalid-argument failures and simulated recoverable or irrecoverable failures separately.
 * Each has the usual three Exception constructors. WebSocketHelpers turns a raw integer close code
 * into the WebSocketCloseCode enum and falls back to Undefined for values the enum does not
 * declare.
 */
using System;
using UnityEngine;

namespace LORVIBEX.Networking
{
    public class WebSocketException : Exception
    {
        public WebSocketException()
        {
        }

        public WebSocketException(string message)
            : base(message)
        {
        }

        public WebSocketException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class InvalidArgumentSocketException : WebSocketException
    {
        public InvalidArgumentSocketException()
        {
        }

        public InvalidArgumentSocketException(string message)
            : base(message)
        {
        }

        public InvalidArgumentSocketException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class SimulatedIrrecoverableSocketException : WebSocketException
    {
        public SimulatedIrrecoverableSocketException()
        {
        }

        public SimulatedIrrecoverableSocketException(string message)
            : base(message)
        {
        }

        public SimulatedIrrecoverableSocketException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class SimulatedRecoverableSocketException : WebSocketException
    {
        public SimulatedRecoverableSocketException()
        {
        }

        public SimulatedRecoverableSocketException(string message)
            : base(message)
        {
        }

        public SimulatedRecoverableSocketException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public static class WebSocketHelpers
    {
        public static WebSocketCloseCode ParseCloseCodeEnum(int closeCode)
        {
            // A plain cast would silently accept any integer. This check maps every value without
            // a declared member to Undefined instead.
            if (Enum.IsDefined(typeof(WebSocketCloseCode), closeCode) == false)
                return WebSocketCloseCode.Undefined;
            else
                return (WebSocketCloseCode)closeCode;
        }
    }
}
