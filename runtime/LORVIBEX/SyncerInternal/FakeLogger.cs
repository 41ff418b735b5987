/*
 * Implements IGPFLogger with methods that accept messages and exceptions and discard them.
 */
using System;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.SyncerInternal
{
    public class FakeLogger : IGPFLogger
    {
        public void Log(string message) { }
        public void Error(string message) { }
        public void Warning(string message) { }
        public void Exception(Exception exception) { }
    }
}
