/*
 * Implements the logger interface by forwarding each message or exception to the matching
 * UnityEngine.Debug call: Log, LogError, LogWarning or LogException.
 */
using System;
using LORVIBEX.ServerObjects;

namespace LORVIBEX.Unity
{
  public class UnityLogger : IGPFLogger
  {
    public void Log(string message)
    {
      UnityEngine.Debug.Log(message);
    }
    public void Error(string message)
    {
      UnityEngine.Debug.LogError(message);
    }
    public void Warning(string message)
    {
      UnityEngine.Debug.LogWarning(message);
    }
    public void Exception(Exception exception)
    {
      UnityEngine.Debug.LogException(exception);
    }
  }
}
