/*
 * Routes IGPFLogger calls to Unity's Debug log, mapping each method to the matching level: Log,
 * LogError, LogWarning or LogException.
 */
using System;
using LORVIBEX.ServerObjects;
using UnityEngine;
using UnityEngine.Assertions;

namespace LORVIBEX.SyncerInternal
{
    public class UnityLogger : IGPFLogger
    {
        public void Log(string message)
        {
            Debug.Log(message);
        }

        public void Error(string message)
        {
            Debug.LogError(message);
        }

        public void Warning(string message)
        {
            Debug.LogWarning(message);
        }

        /// <summary>
        /// LogException reports the exception together with its stack trace in the Unity console.
        /// </summary>
        public void Exception(Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
