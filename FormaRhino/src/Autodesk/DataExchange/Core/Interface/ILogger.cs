using System;
using System.Runtime.CompilerServices;

namespace Autodesk.DataExchange.Core.Interface
{
    /// <summary>
    /// interface to write logs into log file
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Gets the location of log file in local system
        /// </summary>
        string LogPath { get; }
        /// <summary>
        /// Gets the location of log file for floor/level api calls in local system
        /// </summary>
        string RequestLogPath { get; }
        /// <summary>
        /// Set the debug logging level
        /// </summary>
        void SetDebugLogLevel();
        /// <summary>
        /// Fatal error loggging
        /// </summary>
        /// <param name="exception">The exception.</param>
        void Fatal(Exception exception);
        /// <summary>
        /// Common error logging 
        /// </summary>
        /// <param name="exception">The exception.</param>
        void Error(Exception exception, [CallerMemberName] string caller = null);
        /// <summary>
        /// Warns the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Warning(string message, [CallerMemberName] string caller = null);
        /// <summary>
        /// Errors the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Error(string message, [CallerMemberName] string caller = null);
        /// <summary>
        /// Fatals the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Fatal(string message, [CallerMemberName] string caller = null);
        /// <summary>
        /// Informations the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Information(string message, [CallerMemberName] string caller = null);
        /// <summary>
        /// Verboses the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Verbose(string message, [CallerMemberName] string caller = null);

        /// <summary>
        /// Debugs the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Debug(string message, [CallerMemberName] string caller = null);
        /// <summary>
        /// Debugs the specified message.
        /// </summary>
        /// <param name="logobject">Any object that needs to be logged</param>
        /// <param name="caller">Specify the method to be called inside the logger</param>
        void Debug(object logobject, [CallerMemberName] string caller = null);
    }
}
