/*
 * Implements ILogger as a private type nested in the static partial FormaClient class, so only
 * FormaClient code can create it; its calls have no effect, so callers need no setup or call
 * order.
 */
using Autodesk.DataExchange.Core.Interface;
using System;
using System.Runtime.CompilerServices;
using Forma;

namespace FormaRhinoCore;

public static partial class FormaClient
{
    /// <summary>
    /// Silent logger: every message is discarded and no log paths are reported.
    /// </summary>
    private class Logger : ILogger
    {
        /// <summary>
        /// Callers reading either log path get null rather than a file location.
        /// </summary>
        public string LogPath => null;
        public string RequestLogPath => null;
        public void Debug(string message, [CallerMemberName] string caller = null)
        {

        }
        /// <summary>
        /// The object overload ignores logobject entirely, so it is never formatted or inspected.
        /// </summary>
        public void Debug(object logobject, [CallerMemberName] string caller = null)
        {

        }
        public void Error(Exception exception, [CallerMemberName] string caller = null)
        {
        }
        public void Error(string message, [CallerMemberName] string caller = null)
        {

        }
        /// <summary>
        /// This overload takes no caller parameter because the interface declares none for it.
        /// </summary>
        public void Fatal(Exception exception)
        {
        }
        public void Fatal(string message, [CallerMemberName] string caller = null)
        {

        }
        public void Information(string message, [CallerMemberName] string caller = null)
        {

        }
        /// <summary>
        /// No level is stored, so this changes nothing.
        /// </summary>
        public void SetDebugLogLevel()
        {

        }
        public void Verbose(string message, [CallerMemberName] string caller = null)
        {

        }
        public void Warning(string message, [CallerMemberName] string caller = null)
        {

        }
    }
}
