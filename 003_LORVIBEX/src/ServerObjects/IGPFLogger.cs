using System;

namespace LORVIBEX.ServerObjects;
/// <summary>
/// Logging sink handed to hooks through IHookContext.Logger.
/// </summary>
public interface IGPFLogger
{
    void Log(string message);
    void Error(string message);
    void Warning(string message);
    void Exception(Exception exception);
}
