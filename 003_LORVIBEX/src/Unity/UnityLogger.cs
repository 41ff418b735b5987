using System;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Unity;

/// <summary>
/// Every member throws NotSupportedException, so any call through this logger fails at runtime.
/// </summary>
public class UnityLogger : LORVIBEX.ServerObjects.IGPFLogger
{
    public void Log(string message)
    {
        throw new NotSupportedException();
    }

    public void Error(string message)
    {
        throw new NotSupportedException();
    }

    public void Warning(string message)
    {
        throw new NotSupportedException();
    }

    public void Exception(Exception exception)
    {
        throw new NotSupportedException();
    }
}
